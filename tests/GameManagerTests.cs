/*
 * Checks GameManager's rules directly, with no screen involved. Each test builds territories,
 * loads them through Game with 蜀 as the player, and calls one operation: a turn advance, a
 * development, a recruit, an attack, governor assignment or a rival faction's AI. It then asserts
 * the exact numbers that follow. The Territory objects passed in are the ones the manager changes,
 * so the asserts read them straight after the call. Expected values are worked through the game's
 * formulas, so changing a rate or a rounding rule there means recomputing the numbers here.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>The rules that the jobs rest on. Governors have no politics or combat, or there are none, so no critical happens.</summary>
public class GameManagerTests
{
    /// <summary>
    /// Loads round 0 with 蜀 as the player and three factions left at their constructor values,
    /// which the asserts below imply are 0 gold and 500 food. Territories keep the order they are
    /// passed in.
    /// </summary>
    private static GameManager Game(params Territory[] territories)
    {
        var gm = new GameManager();
        gm.LoadState(0, "蜀", new List<Faction> { new Faction("魏"), new Faction("呉"), new Faction("蜀") }, territories.ToList());
        return gm;
    }

    [Fact]
    public void AdvanceTurn_AddsCommerceAndFood_AndAShortfallMakesTroopsDesert()
    {
        var chengdu = new Territory("成都", "蜀", 40, 30, 4000);
        var hanzhong = new Territory("漢中", "蜀", 27, 20, 3000);
        var xuchang = new Territory("許昌", "魏", 80, 90, 5000);
        GameManager gm = Game(chengdu, hanzhong, xuchang);
        Faction shu = gm.GetFaction("蜀"), wei = gm.GetFaction("魏");
        // With food at 0, 蜀's agriculture of 40 + 27 = 67 falls short of what 7000 troops eat (one
        // food per 100 troops), so a shortfall of 3 food costs 300 troops.
        shu.Food = 0;

        gm.AdvanceTurn();

        Assert.Equal(1, gm.TurnNumber);
        // Gold grows by the commerce of each owned territory: 30 + 20 = 50 for 蜀 and 90 for 魏.
        Assert.Equal(50, shu.Gold);
        Assert.Equal(90, wei.Gold);
        // 許昌's 5000 troops eat 5000 / 100 = 50.
        Assert.Equal(500 + 80 - 50, wei.Food);
        // 蜀 grows 67 and eats 70: 300 desert, 171 and 128 in proportion, the last one from the larger garrison.
        Assert.Equal(0, shu.Food);
        // 300 × 4000 / 7000 = 171.4 and 300 × 3000 / 7000 = 128.6 both round down, which covers
        // only 299 of the 300.
        Assert.Equal(4000 - 171 - 1, chengdu.Troops);
        Assert.Equal(3000 - 128, hanzhong.Troops);
    }

    [Fact]
    public void Development_GainsFivePlusPoliticsOverTwenty_ForAHundredGold()
    {
        var governed = new Territory("成都", "蜀", 50, 50, 1000) { Governor = new General("諸葛亮", "蜀", 0, 60) };
        var plain = new Territory("漢中", "蜀", 50, 50, 1000);
        GameManager gm = Game(governed, plain);
        gm.GetFaction("蜀").Gold = 200;
        bool critical = false;
        // A governor with politics 60 may still land a critical, so the callback records whether
        // one happened and the assert accepts either result.
        gm.OnCritical = (general, effect) => critical = true;

        gm.DevelopAgriculture(governed);
        gm.DevelopCommerce(plain);

        // Politics 60 adds 3, which a critical doubles.
        Assert.Equal(critical ? 66 : 58, governed.Agriculture);
        // Without a governor, 漢中 gains only the base 5, and the two 100-gold developments take all
        // 200 gold.
        Assert.Equal(55, plain.Commerce);
        Assert.Equal(0, gm.GetFaction("蜀").Gold);
    }

    [Fact]
    public void Development_WithShortGold_IsRefusedAndChangesNothing()
    {
        var chengdu = new Territory("成都", "蜀", 50, 50, 1000);
        GameManager gm = Game(chengdu);
        // 99 is one short of the 100 gold a development costs, so commerce and gold must both stay
        // as they were.
        gm.GetFaction("蜀").Gold = 99;

        gm.DevelopCommerce(chengdu);

        Assert.Equal(50, chengdu.Commerce);
        Assert.Equal(99, gm.GetFaction("蜀").Gold);
    }

    [Fact]
    public void Recruit_TakesFiftyGoldForAHundredTroops_AndRepeatedlySpendsAllTheGold()
    {
        var chengdu = new Territory("成都", "蜀", 50, 50, 1000);
        GameManager gm = Game(chengdu);
        gm.GetFaction("蜀").Gold = 280;

        gm.Recruit(chengdu);
        Assert.Equal(1100, chengdu.Troops);
        Assert.Equal(230, gm.GetFaction("蜀").Gold);

        // RecruitRepeatedly keeps recruiting while 50 gold remains: 230 gold buys four more
        // recruits, 400 troops for 200 gold, which leaves 30.
        gm.RecruitRepeatedly(chengdu);
        Assert.Equal(1500, chengdu.Troops);
        Assert.Equal(30, gm.GetFaction("蜀").Gold);
    }

    [Fact]
    public void Attack_OnOwnLandOrWithABadTroopCount_IsRefused()
    {
        var chengdu = new Territory("成都", "蜀", 50, 50, 1000);
        var hanzhong = new Territory("漢中", "蜀", 50, 50, 1000);
        var xuchang = new Territory("許昌", "魏", 50, 50, 10);
        GameManager gm = Game(chengdu, hanzhong, xuchang);

        // Each call breaks one rule: a target owned by the attacker's own faction, zero troops,
        // and 1001 troops when 成都 holds 1000. None of them may start a combat or move any troops.
        gm.Attack(chengdu, hanzhong, 500);
        gm.Attack(chengdu, xuchang, 0);
        gm.Attack(chengdu, xuchang, 1001);

        Assert.False(gm.CombatThisRound);
        Assert.Equal(1000, chengdu.Troops);
        Assert.Equal(("蜀", 1000), (hanzhong.Owner, hanzhong.Troops));
        Assert.Equal(("魏", 10), (xuchang.Owner, xuchang.Troops));
    }

    [Fact]
    public void Attack_Won_MovesTheOwnerLeavesTheSurvivorsAndSeatsTheBestWaitingGeneral()
    {
        var caocao = new General("曹操", "魏", 80, 92);
        var guanyu = new General("関羽", "蜀", 95, 62);
        var zhangfei = new General("張飛", "蜀", 92, 25);
        var chengdu = new Territory("成都", "蜀", 50, 50, 10000);
        var hanzhong = new Territory("漢中", "蜀", 50, 50, 1000) { Governor = guanyu };
        var xuchang = new Territory("許昌", "魏", 50, 50, 100) { Governor = caocao };
        GameManager gm = Game(chengdu, hanzhong, xuchang);
        gm.GetFaction("魏").AddGeneral(caocao);
        // 関羽 already governs 漢中, so only 張飛 and 趙雲 are waiting. 張飛 is chosen despite having less
        // politics than 趙雲, so the choice does not go by politics.
        foreach (General general in new[] { guanyu, zhangfei, new General("趙雲", "蜀", 87, 58) })
            gm.GetFaction("蜀").AddGeneral(general);

        gm.Attack(chengdu, xuchang, 5000);

        Assert.Equal("蜀", xuchang.Owner);
        // 5000 against 100 × 1.8 × 1.4 = 252 leaves 5000 × (1 − 0.5 × 252 / 5000) = 4874.
        Assert.Equal(4874, xuchang.Troops);
        // Only the 5000 committed troops leave 成都. The survivors stay in 許昌 rather than going
        // home.
        Assert.Equal(5000, chengdu.Troops);
        Assert.Same(zhangfei, xuchang.Governor);
        // 曹操 loses his post along with the territory and goes back to 魏's waiting generals.
        Assert.Contains(caocao, gm.GetWaitingGenerals(gm.GetFaction("魏")));
    }

    [Fact]
    public void Attack_Lost_LosesTheCommittedTroopsAndThinsTheDefence()
    {
        var chengdu = new Territory("成都", "蜀", 50, 50, 1000);
        var xuchang = new Territory("許昌", "魏", 50, 50, 5000);
        GameManager gm = Game(chengdu, xuchang);

        gm.Attack(chengdu, xuchang, 1000);

        // A lost attack destroys every committed soldier, here all 1000 of 成都's troops.
        Assert.Equal(0, chengdu.Troops);
        Assert.Equal("魏", xuchang.Owner);
        // 1000 against 5000 × 1.4 = 7000 leaves 5000 × (1 − 1000 / 7000) = 4286.
        Assert.Equal(4286, xuchang.Troops);
    }

    [Fact]
    public void FactionAI_WithTightFood_FarmsWhenItHasTheGold_AndWaitsWhenNot()
    {
        // Runs the same setup twice: 100 gold pays for one development and 60 gold does not.
        foreach (int gold in new[] { 100, 60 })
        {
            var xuchang = new Territory("許昌", "魏", 80, 50, 5000);
            var ye = new Territory("鄴", "魏", 10, 50, 1000);
            GameManager gm = Game(xuchang, ye, new Territory("成都", "蜀", 50, 50, 10000));
            Faction wei = gm.GetFaction("魏");
            wei.Food = 0;
            wei.Gold = gold;

            gm.RunFactionAI(wei);

            // The farming goes to 鄴 (10 + 5 = 15), not to 許昌 with its 80 agriculture.
            Assert.Equal(gold == 100 ? 15 : 10, ye.Agriculture);
            Assert.Equal(gold == 100 ? 0 : 60, wei.Gold);
            // 許昌 keeps 5000 troops in both runs, so tight food leads to no attack on 成都's 10000.
            Assert.Equal(5000, xuchang.Troops);
        }
    }

    [Fact]
    public void FactionAI_WithAClearEdge_Attacks()
    {
        // 5000 against 100 is far past the margin, so 魏 attacks and takes 漢中.
        var hanzhong = new Territory("漢中", "蜀", 50, 50, 100);
        GameManager gm = Game(new Territory("許昌", "魏", 80, 50, 5000), hanzhong);

        gm.RunFactionAI(gm.GetFaction("魏"));

        Assert.Equal("魏", hanzhong.Owner);
    }

    [Fact]
    public void FactionAI_WithoutAClearEdge_DevelopsCommerceThenRecruits()
    {
        var xuchang = new Territory("許昌", "魏", 80, 50, 5000);
        // 3000 against 1864 × 1.4 = 2609.6 is an edge of 1.1496, not over 1.15.
        var chengdu = new Territory("成都", "蜀", 50, 50, 1864);
        GameManager gm = Game(xuchang, chengdu);
        Faction wei = gm.GetFaction("魏");
        wei.Gold = 300;

        gm.RunFactionAI(wei);

        Assert.Equal("蜀", chengdu.Owner);
        // Without an attack, 魏 spends 100 of its 300 gold on commerce (50 + 5 = 55). The remaining
        // 200 gold buys four recruits, taking troops from 5000 to 5400 and gold to 0.
        Assert.Equal(55, xuchang.Commerce);
        Assert.Equal(5400, xuchang.Troops);
        Assert.Equal(0, wei.Gold);
    }

    [Fact]
    public void Governors_AtSetup_PoliticiansGetTheRichHalfAndFightersTheRest()
    {
        var gm = new GameManager();
        gm.SetupInitialData();

        // Every territory must have a governor after setup, or the Governor.Name lookup in this
        // lambda throws.
        var governors = gm.Territories.ToDictionary(t => t.Name, t => t.Governor.Name);
        Assert.Equal(new Dictionary<string, string>
        {
            { "許昌", "司馬懿" }, { "鄴", "張遼" }, { "建業", "周瑜" }, { "江夏", "甘寧" }, { "成都", "諸葛亮" }, { "漢中", "関羽" },
        }, governors);
    }

    [Fact]
    public void AssignGovernor_MovesTheGeneralFromHisOldPost()
    {
        var guanyu = new General("関羽", "蜀", 95, 62);
        var chengdu = new Territory("成都", "蜀", 50, 50, 1000);
        var hanzhong = new Territory("漢中", "蜀", 50, 50, 1000) { Governor = guanyu };
        GameManager gm = Game(chengdu, hanzhong);

        // Moving 関羽 to 成都 empties his post at 漢中, so he does not hold both.
        gm.AssignGovernor(chengdu, guanyu);

        Assert.Same(guanyu, chengdu.Governor);
        Assert.Null(hanzhong.Governor);
    }

    [Fact]
    public void GameEnd_UnificationDefeatOrNeither()
    {
        // Each case gives two territories. Both owned by 蜀 means unification. Both owned by rivals
        // means the player has nothing left, which ends the game without unification. A split
        // keeps the game going.
        foreach (var (owners, ends, unified) in new[]
        {
            (new[] { "蜀", "蜀" }, true, true),
            (new[] { "魏", "呉" }, true, false),
            (new[] { "蜀", "魏" }, false, false),
        })
        {
            GameManager gm = Game(new Territory("成都", owners[0], 50, 50, 100), new Territory("許昌", owners[1], 50, 50, 100));
            Assert.Equal(ends, gm.CheckGameEnd());
            Assert.Equal(unified, gm.IsUnificationAchieved());
        }
    }
}
