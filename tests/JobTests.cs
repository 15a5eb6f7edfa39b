using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class JobTests : GameTest
{
    /// <summary>
    /// The screen names the music being played, so these lines show which of the title, ending and
    /// game-over tracks is current.
    /// </summary>
    private const string TitleMusic = "[再生中] res://assets/bgm/tunesmith_-_dream.mp3";
    private const string EndMusic = "[再生中] res://assets/bgm/happy_end.ogg";
    private const string GameOverMusic = "[再生中] res://assets/bgm/gameover.ogg";

    /// <summary>蜀 holds five territories and 魏 a weak 許昌; 成都, first in the list, has 諸葛亮 as governor.</summary>
    private void WriteFiveTerritorySave(int combatBonus, int politics) => WriteSave(3,
        new[] { SaveFaction("魏", 0), SaveFaction("呉", 0), SaveFaction("蜀", 300, SaveGeneral("諸葛亮", combatBonus, politics)) },
        SaveTerritory("成都", "蜀", 5000, "諸葛亮"), SaveTerritory("漢中", "蜀", 1000), SaveTerritory("鄴", "蜀", 1000),
        SaveTerritory("江夏", "蜀", 1000), SaveTerritory("建業", "蜀", 1000), SaveTerritory("許昌", "魏", 10));

    [Fact]
    public void Title_EnterStartsANewGame_AndTheLoadHintNeedsASave()
    {
        // With no lines typed, the screen stays on the title. No save exists yet, so the continue
        // hint must be absent.
        Start start = Play();
        string title = start.Screen();
        Assert.Contains("[Enter] / [Space] で開始", title);
        Assert.DoesNotContain("[L] 続きから", title);
        Assert.Contains(TitleMusic, title);

        start.Run("Enter");
        Assert.Contains("ラウンド 1    プレイヤー勢力: 蜀", start.Screen());
        // The title track carries on into round 1.
        Assert.Contains(TitleMusic, start.Screen());

        start.Run("S");
        Assert.Contains("[L] 続きから（セーブをロード）", Play().Screen());
    }

    [Fact]
    public void MapClick_LeftSelectsATerritory_RightDoesNot()
    {
        Start start = Play("Enter", "click 成都");
        Assert.Contains("対象: 成都（蜀）", start.Screen());
        Assert.Contains(" 成都　［蜀］", start.Screen());

        // Button 2 is not a selecting click, so 成都 stays the target.
        start.Run("click 許昌 2");
        Assert.Contains("対象: 成都（蜀）", start.Screen());
    }

    [Fact]
    public void DomesticCommands_DevelopAndRecruitOnlyOnOwnSelectedLand()
    {
        Start start = Play("Enter", "1");
        Assert.Contains("領地を選択してください（地図をクリック）", start.Screen());
        start.Run("click 許昌");
        // Domestic commands refuse an enemy territory such as 許昌.
        start.Run("1");
        Assert.Contains("自分の領地を選んでください", start.Screen());

        // 漢中 loses its governor first, so no critical doubles a gain.
        foreach (string line in new[] { "click 漢中", "6", "8", "1", "2", "3" })
            start.Run(line);
        // The log shows that "3" recruits twice, 3000 → 3200 troops for 100 gold, after the two
        // 100-gold developments. That leaves 0 gold.
        string screen = start.Screen();
        Assert.Contains(" 農業 : 65", screen);
        Assert.Contains(" 商業 : 60", screen);
        Assert.Contains(" 兵   : 3200", screen);
        Assert.Contains("蜀　資金 0", screen);
        Assert.Contains("[内政] 蜀 が 漢中 で徴兵 ×2 (兵数 3000→3200, 資金-100)", screen);
    }

    [Fact]
    public void Attack_ChoosesFromTargetAndForce_ThenShowsTheBattle()
    {
        Start start = Play("Enter", "4");
        Assert.Contains("【攻撃】 出撃元の領地を選べ", start.Screen());
        // "0" backs out of choosing a source and returns to the command menu.
        start.Run("0");
        Assert.Contains("【コマンド】 蜀の手番", start.Screen());

        // Source 1 is 成都 and target 4 is 江夏, as the heading checked next confirms.
        foreach (string line in new[] { "4", "1", "4" })
            start.Run(line);
        Assert.Contains("【攻撃】 成都 → 江夏(呉) 出撃兵力を選べ", start.Screen());
        Assert.Contains("[3] 全軍 (4000)", start.Screen());

        // Option 3 commits the whole 4000 troops. They lose against 江夏 and none return to 成都.
        start.Run("3");
        string screen = start.Screen();
        Assert.Contains("【守備側の勝ち】 江夏 は 呉 が防衛", screen);
        Assert.Contains("攻撃軍 4000 は全滅 (from には戻らない)", screen);
        Assert.Contains("【コマンド】 蜀の手番", screen);
    }

    [Fact]
    public void AssignGeneral_SeatsAGovernor_AndEightClearsIt()
    {
        Start start = Play("Enter", "click 成都", "6");
        // The list shows each general's current post, which is why choosing 関羽 reports a move from
        // 漢中.
        Assert.Contains("[1] 関羽(戦95/政62) 現在:漢中の太守", start.Screen());

        start.Run("1");
        string screen = start.Screen();
        Assert.Contains("関羽(戦95/政62) を 成都 の太守に配属 (漢中から移動)", screen);
        Assert.Contains("諸葛亮 は待機に戻った", screen);
        Assert.Contains(" 太守 : 関羽(戦95/政62)", screen);

        // In the general list, "8" removes the sitting governor instead of seating anyone.
        start.Run("6");
        start.Run("8");
        Assert.Contains("成都 の太守 関羽 を外し、待機に戻した", start.Screen());
        Assert.Contains(" 太守 : なし", start.Screen());
    }

    [Fact]
    public void EndTurn_RivalsActAndTheRoundSummaryIsLogged()
    {
        Start start = Play("Enter", "5");
        string screen = start.Screen();
        Assert.Contains("[AI] 魏 は攻め時ではないと判断し", screen);
        Assert.Contains("[AI] 呉 は攻め時ではないと判断し", screen);
        Assert.Contains("ラウンド 2    プレイヤー勢力: 蜀", screen);
        // The round 1 summary must be logged once, not once per faction that acts.
        Assert.Single(screen.Split('\n'), line => line == "ラウンド1 領地数 魏2/呉2/蜀2");

        start.Run("5");
        Assert.Contains("ラウンド2 領地数 魏2/呉2/蜀2", start.Screen());
    }

    [Fact]
    public void SaveThenLoadAtTheTitle_RestoresTheGame()
    {
        // This clears 漢中's governor so no critical can change the gain, develops agriculture, then
        // saves. A new Start loads the save with L.
        Start start = Play("Enter", "click 漢中", "6", "8", "1", "S");
        Assert.Contains("セーブしました（user://savegame.json）", start.Screen());

        string screen = Play("L", "click 漢中").Screen();
        Assert.Contains("セーブデータから再開した。", screen);
        // Loading restores the gold and agriculture left by the single 100-gold development.
        Assert.Contains("蜀　資金 200", screen);
        Assert.Contains(" 農業 : 65", screen);
        Assert.Contains(" 太守 : なし", screen);
    }

    [Fact]
    public void Victory_EndingLinesResultCreditsAndTitle_WithTheEndingMusic()
    {
        // The save puts 蜀's 5000 troops in 成都 against 許昌's 10. Attacking with the whole army
        // (options 1, 1, 3) takes the last rival territory.
        WriteFiveTerritorySave(0, 0);
        Start start = Play("L", "4", "1", "1", "3");
        string screen = start.Screen();
        Assert.Contains("天 下 統 一  ―  蜀 の勝利！", screen);
        Assert.Contains("天下統一を成し遂げた！", screen);
        Assert.Contains("【天下統一】", screen);

        // 0 and 5 during the fade-out to the result run no command: the round stays 4.
        foreach (string line in new[] { "wait 2.9", "0", "5", "wait 1" })
            start.Run(line);
        screen = start.Screen();
        // The save was made in round 3, so winning in the next round reads as 4.
        Assert.Contains("統一まで 4 ラウンド", screen);
        Assert.Contains(EndMusic, screen);
        Assert.DoesNotContain(TitleMusic, screen);

        // Enter moves from the result to the credits, and Space from the credits back to the
        // title.
        start.Run("Enter");
        Assert.Contains("ご清覧ありがとうございました", start.Screen());
        Assert.Contains(EndMusic, start.Screen());

        start.Run("Space");
        Assert.Contains("[Enter] / [Space] で開始", start.Screen());
        Assert.Contains(TitleMusic, start.Screen());

        // This wins a second time and waits until the result is shown; Escape then quits the game.
        foreach (string line in new[] { "L", "4", "1", "1", "3", "wait 3.3", "Escape" })
            start.Run(line);
        Assert.True(start.Tree.Quitting);
    }

    [Fact]
    public void Defeat_AfterTheLastTerritoryFalls_EnterPlaysAgain()
    {
        // 漢中's 100 troops are all 蜀 holds and every neighbour has 5000. Ending the turn lets the
        // rivals take it.
        WriteSave(0,
            new[] { SaveFaction("魏", 0), SaveFaction("呉", 0), SaveFaction("蜀", 0) },
            SaveTerritory("許昌", "魏", 5000), SaveTerritory("鄴", "魏", 1000), SaveTerritory("成都", "呉", 5000),
            SaveTerritory("建業", "呉", 5000), SaveTerritory("江夏", "呉", 5000), SaveTerritory("漢中", "蜀", 100));
        Start start = Play("L", "5");
        Assert.Contains("―― 蜀は最後の領地を失った ――", start.Screen());

        start.Run("wait 3.3");
        string screen = start.Screen();
        Assert.Contains("2 ラウンドで敗北", screen);
        Assert.Contains(GameOverMusic, screen);

        // After a defeat, Enter starts a new game at round 1 rather than going to the title.
        start.Run("Enter");
        Assert.Contains("蜀の指揮を執れ。数字キーでコマンドを選べ。", start.Screen());
        Assert.Contains("ラウンド 1    プレイヤー勢力: 蜀", start.Screen());
    }

    [Fact]
    public void Critical_ShowsItsAnimation_AndTheDecidingAttackWaitsForIt()
    {
        // Politics and combat of 400 make every critical certain.
        WriteFiveTerritorySave(400, 400);
        Start start = Play("L", "click 成都", "1");
        // A critical doubles the development gain of 5 + 400 / 20 = 25 to 50.
        Assert.Contains("諸葛亮 会心！\n農業+50！", start.Screen());
        // The critical sound starts only after half a second of the animation, and the banner is
        // gone once the animation ends.
        start.Run("wait 0.5");
        Assert.Contains("[再生中] res://assets/sfx/crit.mp3", start.Screen());
        start.Run("wait 1");
        Assert.DoesNotContain("会心！", start.Screen());

        // This is the same unifying attack as in the victory test, here with a critical, so the
        // result has to wait for the animation too.
        foreach (string line in new[] { "4", "1", "1", "3" })
            start.Run(line);
        Assert.Contains("諸葛亮 会心！\n会心の一撃！", start.Screen());
        // Without the animation's 1.3 s the result would show by now.
        start.Run("wait 3.3");
        Assert.DoesNotContain("統一まで", start.Screen());
        start.Run("wait 1.3");
        Assert.Contains("統一まで 4 ラウンド", start.Screen());
    }

    [Fact]
    public void F2_WritesAPngOfTheScreenToUserDir()
    {
        // F2 on the title writes exactly one screenshot file.
        Play("F2");
        byte[] png = File.ReadAllBytes(Assert.Single(Directory.GetFiles(UserDir, "screenshot_*.png")));
        // The first eight bytes must match a fixed signature. The big-endian numbers at offsets 16
        // and 20 are the width and height fields of a PNG's header chunk, so the image must be
        // 1500 × 1040.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        Assert.Equal(1500, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(1040, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public void Map_RegionsGetTerritoriesByPosition_AndTheirOwnersColours()
    {
        Start start = Play();
        // Regions are read back as MapRegion objects in the order the layer holds them.
        List<MapRegion> regions = start.Map.Layer.Regions.Select(v => (MapRegion)v.AsGodotObject()).ToList();
        // The stand-in lists the regions south-east, south-west, north-east, north-west, then the middle two.
        Assert.Equal(new[] { "建業", "成都", "鄴", "漢中", "江夏", "許昌" }, regions.Select(r => r.Data.GetTerritoryName()));

        start.Run("Enter");
        var owners = new Dictionary<string, string> { { "建業", "呉" }, { "成都", "蜀" }, { "鄴", "魏" }, { "漢中", "蜀" }, { "江夏", "呉" }, { "許昌", "魏" } };
        // Owners are set only once a game starts with Enter, so the colours are checked after
        // that.
        foreach (MapRegion region in regions)
            Assert.Equal(Main.FactionColor(owners[region.Data.GetTerritoryName()]), region.Color);
    }
}
