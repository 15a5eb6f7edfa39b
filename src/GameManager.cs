/*
 * Runs the game state for a turn-based three-kingdoms strategy game. Factions and territories sit
 * in two lists and are linked only by a territory's Owner string matching a faction's Name, while
 * governors are General references stored on territories. SetupInitialData or LoadState must fill
 * that state before any other call. Commands spend faction gold, change territory values and may
 * roll critical boosts from one shared Random, and Attack moves troops and ownership. AdvanceTurn
 * then pays gold and food and applies desertion, CheckGameEnd decides victory or defeat, and every
 * message passes through Log.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class GameManager
{
    /// <summary>
    /// Owner strings in Territories must equal a Name here, because GetFaction, OwnedTerritories
    /// and the turn totals compare them exactly.
    /// </summary>
    public List<Faction> Factions { get; private set; } = new List<Faction>();

    public List<Territory> Territories { get; private set; } = new List<Territory>();

    /// <summary>
    /// One generator serves every critical roll, both domestic and combat.
    /// </summary>
    private readonly Random _rng = new Random();

    // ---- ターン進行 ----
    public int TurnNumber { get; private set; } = 0;

    // ---- プレイヤー勢力 ----
    public string PlayerFactionName { get; set; }

    // ---- ログ出力先 ----
    public Action<string> LogSink;

    // ---- 二重クリティカル確率 ----
    // 政治ボーナス / 武勇ボーナス 1 につき 0.25%
    //   内政系のクリティカル「太守の政治ボーナス = Politics」
    //   戦闘系のクリティカル「攻撃側の武勇ボーナス = General.CombatBonus」
    public const double DomesticCritPercentPerPolitics = 0.25; // %/政治1
    /// <summary>
    /// The chance is a straight percentage of the stat: combat bonus 95 gives 95 × 0.25 = 23.75%
    /// per attack, and politics 100 gives 25% per command.
    /// </summary>
    public const double CombatCritPercentPerCombat = 0.25; // %/武勇1

    /// <summary>
    /// The development gain is multiplied and then rounded, so a gain of 9 becomes 18.
    /// </summary>
    public const double DomesticCritMultiplier = 2.0;  // 内政ボーナス値の倍化
    /// <summary>
    /// Scales only the attacker's effective power after the governor bonus, never the defender's.
    /// </summary>
    public const double CombatCritMultiplier = 1.5;  // 攻撃側実効戦力の倍化

    // クリティカル発生時の通知
    public Action<General, string> OnCritical;

    // ---- 内政コスト ----
    public const int TroopsPerFood = 100;    // 兵100の食料消費

    // ---- 戦闘: 防御側ボーナス ----
    public bool CombatThisRound { get; set; }
    /// <summary>
    /// Applied to every defence on top of the territory's own TerrainDefense, so a defender on 平地
    /// (1.00) still gets ×1.4.
    /// </summary>
    public const double DefenseTerrainBonus = 1.4; // 守備側の防御倍率

    // ---- 二重クリティカル判定 ----
    // 内政系
    private bool RollDomesticCrit(General g)
    {
        // No governor means no critical, because callers pass t.Governor, which may be null.
        if (g == null) return false;
        // NextDouble is in [0,1), so the roll spans 0 to just under 100; politics 40 gives a 10%
        // chance (roll < 10).
        return _rng.NextDouble() * 100.0
             < g.Politics * DomesticCritPercentPerPolitics;
    }

    // 戦闘系
    private bool RollCombatCrit(General g)
    {
        if (g == null) return false;
        return _rng.NextDouble() * 100.0
             < g.CombatBonus * CombatCritPercentPerCombat;
    }

    private void Log(string msg)
    {
        GD.Print(msg);
        // LogSink is optional; with none attached, messages reach only the Godot console.
        LogSink?.Invoke(msg);
    }

    // ---- 永続化用: 状態の再注入 ----
    /// <summary>
    /// GameSave から取り出した状態で GameManager を初期化する。
    /// SetupInitialData() は呼ばれない。
    /// </summary>
    public void LoadState(int turnNumber,
                          string playerFactionName,
                          List<Faction> factions,
                          List<Territory> territories)
    {
        // The lists are taken by reference, not copied. Territory Governor objects must be the
        // same General instances held in the factions' lists, because GetAssignedTerritory
        // compares by reference.
        TurnNumber = turnNumber;
        PlayerFactionName = playerFactionName;
        Factions = factions;
        Territories = territories;
    }

    // ---- データ初期化 ----
    public void SetupInitialData()
    {
        // Clearing in place keeps the same list objects, and the turn goes back to 0.
        Factions.Clear();
        Territories.Clear();
        TurnNumber = 0;
        // --- 勢力 ---
        Faction wei = new Faction("魏");
        Faction wu  = new Faction("呉");
        Faction shu = new Faction("蜀");

        Factions.Add(wei);
        Factions.Add(wu);
        Factions.Add(shu);

        // 初期資金は開発・徴兵の前提を崩さない程度に与える(食料は現状値のまま)
        wei.Gold = 300;
        wu.Gold = 300;
        shu.Gold = 300;

        // CheckGameEnd reports defeat when no territory is owned by this name.
        PlayerFactionName = shu.Name;

        // --- 武将を勢力へ登録 ---
        wei.AddGeneral(new General("張遼",  wei.Name, combatBonus: 88, politics: 45));
        wei.AddGeneral(new General("曹操",  wei.Name, combatBonus: 80, politics: 92));
        wei.AddGeneral(new General("司馬懿", wei.Name, combatBonus: 58, politics: 95));
        wei.AddGeneral(new General("許褚",  wei.Name, combatBonus: 85, politics: 20));
        wei.AddGeneral(new General("夏侯惇", wei.Name, combatBonus: 72, politics: 60));

        wu.AddGeneral(new General("周瑜",  wu.Name, combatBonus: 78, politics: 90));
        wu.AddGeneral(new General("甘寧",  wu.Name, combatBonus: 84, politics: 30));
        wu.AddGeneral(new General("太史慈", wu.Name, combatBonus: 80, politics: 40));
        wu.AddGeneral(new General("孫権",  wu.Name, combatBonus: 62, politics: 85));
        wu.AddGeneral(new General("呂蒙",  wu.Name, combatBonus: 70, politics: 82));

        shu.AddGeneral(new General("関羽",   shu.Name, combatBonus: 95, politics: 62));
        shu.AddGeneral(new General("張飛",   shu.Name, combatBonus: 92, politics: 25));
        shu.AddGeneral(new General("趙雲",   shu.Name, combatBonus: 87, politics: 58));
        shu.AddGeneral(new General("諸葛亮", shu.Name, combatBonus: 35, politics: 100));
        shu.AddGeneral(new General("劉備",   shu.Name, combatBonus: 60, politics: 88));

        // --- 領地 ---
        Territories.Add(new Territory("許昌", wei.Name, agriculture: 80, commerce: 90, troops: 5000, terrainDefense: 1.00, terrainName: "平地"));
        Territories.Add(new Territory("鄴",   wei.Name, agriculture: 70, commerce: 75, troops: 4000, terrainDefense: 1.05, terrainName: "河川"));
        Territories.Add(new Territory("建業", wu.Name,  agriculture: 75, commerce: 85, troops: 4500, terrainDefense: 1.00, terrainName: "平地"));
        Territories.Add(new Territory("江夏", wu.Name,  agriculture: 65, commerce: 70, troops: 3500, terrainDefense: 1.00, terrainName: "平地"));
        Territories.Add(new Territory("成都", shu.Name, agriculture: 85, commerce: 70, troops: 4000, terrainDefense: 1.15, terrainName: "盆地"));
        Territories.Add(new Territory("漢中", shu.Name, agriculture: 60, commerce: 55, troops: 3000, terrainDefense: 1.30, terrainName: "山岳要害"));

        // --- 各勢力の武将を太守に任命 (商業の高い領地から政治重視、残りは武勇重視) ---
        AssignInitialGovernors();
    }

    /// <summary>
    /// 起動時に各勢力の太守を自動配置する。
    /// 領地を商業値(商業分が大きい方優先)降順に並べ、上位半数(奇数なら切り上げ)を
    /// 政治値の高い武将、残り(下位半数)を武勇の高い武将に割り当てる。
    /// </summary>
    private void AssignInitialGovernors()
    {
        // For 蜀, 成都 (commerce 70) ranks above 漢中 (55) and politicsSlots = (2+1)/2 = 1. 成都
        // therefore gets 諸葛亮 (politics 100), and 漢中 gets the highest combat bonus left, 関羽 (95).
        foreach (Faction f in Factions)
        {
            // OwnedTerritories returns a new list, so sorting it leaves the order of Territories
            // untouched.
            List<Territory> owned = OwnedTerritories(f);
            if (owned.Count == 0) continue;

            // 商業降順
            owned.Sort((a, b) => b.Commerce.CompareTo(a.Commerce));

            int politicsSlots = (owned.Count + 1) / 2; // 切り上げ

            // 武将プール (勢力の武将リストをコピー)
            List<General> pool = new List<General>(f.Generals);

            // The loop stops when the generals run out, and any lower-commerce territories left
            // over stay without a governor.
            for (int i = 0; i < owned.Count && pool.Count > 0; i++)
            {
                General g = (i < politicsSlots)
                    ? PickByPolitics(pool)
                    : PickByCombat(pool);
                if (g == null) break;

                owned[i].Governor = g;
                // Removing from the pool copy gives each general at most one territory without
                // touching f.Generals.
                pool.Remove(g);
            }
        }
    }

    /// <summary>
    /// Strict &gt; keeps the earliest general on ties, and an empty pool returns null.
    /// </summary>
    private General PickByPolitics(List<General> pool)
    {
        General best = null;
        foreach (General g in pool)
        {
            if (best == null || g.Politics > best.Politics)
                best = g;
        }
        return best;
    }

    /// <summary>
    /// Follows the same tie and empty-pool rules as PickByPolitics. It serves initial placement and
    /// also picks a conquered territory's new governor.
    /// </summary>
    private General PickByCombat(List<General> pool)
    {
        General best = null;
        foreach (General g in pool)
        {
            if (best == null || g.CombatBonus > best.CombatBonus)
                best = g;
        }
        return best;
    }

    /// <summary>指定勢力の所有領地一覧</summary>
    public List<Territory> OwnedTerritories(Faction f)
    {
        List<Territory> list = new List<Territory>();
        foreach (Territory t in Territories)
        {
            // Ownership is decided by name only.
            if (t.Owner == f.Name) list.Add(t);
        }
        return list;
    }

    /// <summary>武将に割り当て済みの太守領地(なければ null)</summary>
    public Territory GetAssignedTerritory(General g)
    {
        foreach (Territory t in Territories)
        {
            // Compares by reference and returns the first territory whose Governor is this exact
            // object, or null when the general governs nothing.
            if (t.Governor == g) return t;
        }
        return null;
    }

    /// <summary>
    /// 指定した勢力に属し、どの領地の太守にもなっていない「待機中」の武将の一覧。
    /// </summary>
    public List<General> GetWaitingGenerals(Faction f)
    {
        List<General> list = new List<General>();
        foreach (General g in f.Generals)
        {
            // A general counts as waiting when no territory holds it as Governor, which also
            // covers a governor displaced by a lost battle.
            if (GetAssignedTerritory(g) == null)
                list.Add(g);
        }
        return list;
    }

    /// <summary>
    /// 領地 t に武将 g を太守として任命する(g が待機中でも、別領地の太守でも可)。
    /// g が待機中になければ、g が現在務めている領地からは解任する(兼任防止)。
    /// g == null なら t の太守を解任するだけ。
    /// </summary>
    public void AssignGovernor(Territory t, General g)
    {
        if (t == null) return;
        // Moving a governor from territory A to territory B leaves A vacant rather than swapping
        // the two governors.
        if (g != null)
        {
            foreach (Territory other in Territories)
            {
                if (other != t && other.Governor == g)
                    other.Governor = null;
            }
        }
        t.Governor = g;
    }

    // ---- 兵糧(ターン終了時と分けて算出) ----
    public int TotalTroops(Faction f)
    {
        int sum = 0;
        foreach (Territory t in Territories)
        {
            if (t.Owner == f.Name) sum += t.Troops;
        }
        return sum;
    }

    public int FoodIncome(Faction f)
    {
        int sum = 0;
        foreach (Territory t in Territories)
        {
            if (t.Owner == f.Name) sum += t.Agriculture;
        }
        return sum;
    }

    public int FoodConsumption(Faction f)
    {
        // Integer division drops the remainder, so 7000 troops consume 70 and 7099 troops still
        // consume 70.
        return TotalTroops(f) / TroopsPerFood; // 兵100につき1消費
    }

    public int FoodBalance(Faction f)
    {
        // For 蜀 at the start, income is 85 + 60 = 145 and consumption is 7000 / 100 = 70, giving a
        // balance of +75.
        return FoodIncome(f) - FoodConsumption(f);
    }

    // ---- ターン進行 ----
    public void AdvanceTurn()
    {
        // The turn number is incremented first, so the round summary at the end shows the new
        // turn.
        TurnNumber++;

        // 資金(商業):勢力の所有領地の商業値の合計を加算
       
        foreach (Faction f in Factions)
        {
            // 魏 starts with 300 gold and gains 90 + 75 = 165 each turn while it holds 許昌 and 鄴.
            int sum = 0;
            foreach (Territory t in Territories)
            {
                if (t.Owner == f.Name) sum += t.Commerce;
            }
            f.Gold += sum;
        }

        // 兵糧(農業・消費): 食料 = 食料 + 農業収入 - 消費量(兵100につき1)
        foreach (Faction f in Factions)
        {
            int income = FoodIncome(f);
            int consumption = FoodConsumption(f);
            // Example: food 10, income 60 and consumption 100 give -30. Food is set to 0, and the
            // deficit of 30 becomes 3000 deserters.
            f.Food = f.Food + income - consumption;
            if (f.Food < 0)
            {
                int deficit = -f.Food;
                f.Food = 0;
                // 不足兵糧を兵力の脱走に回す(食料1に兵100相当)
                int deserters = deficit * TroopsPerFood;
                // Consumption was computed before desertion, so the troops lost here lower only
                // later turns' consumption.
                int lost = ApplyDesertion(f, deserters);
                if (lost > 0)
                {
                    Log($"[兵糧] {f.Name} は兵糧切れ！ {lost} の兵が脱走した "
                        + $"(食料収入{income} < 消費{consumption}, 備蓄尽きる)");
                }
            }
        }

        PrintRoundSummary();
    }

    /// <summary>
    /// 不足兵糧 → 勢力の領地ごとの兵力に按分して減らす(脱走)。
    /// 按分で切り捨てた端数の残りは、兵力最大の領地から削る。
    /// </summary>
    /// <returns>実際に減らした兵力の合計</returns>
    private int ApplyDesertion(Faction f, int deserters)
    {
        int total = TotalTroops(f);
        // With no troops or nothing to remove, the method returns 0 and the caller logs nothing.
        if (total <= 0 || deserters <= 0) return 0;
        if (deserters > total) deserters = total; // 総兵力が上限

        int removed = 0;
        Territory mostTroops = null;
        foreach (Territory t in Territories)
        {
            if (t.Owner != f.Name) continue;

            // Long arithmetic keeps deserters × troops from overflowing int. Each share is
            // floored, so 1000 deserters spread over three territories of 1000 troops remove 333
            // each, 999 in total.
            int share = (int)((long)deserters * t.Troops / total);
            t.Troops -= share;
            removed += share;

            // The largest territory is judged after its share is removed, and ties keep the first
            // one in list order.
            if (mostTroops == null || t.Troops > mostTroops.Troops)
                mostTroops = t;
        }

        // 端数吸収: 最大兵力領地からまとめて削る
        int rest = deserters - removed;
        // Continuing the example, the 1 leftover comes from the first of the three territories,
        // now at 667 troops. Capping take at that territory's troops keeps the count from going
        // negative.
        if (rest > 0 && mostTroops != null)
        {
            int take = Math.Min(rest, mostTroops.Troops);
            mostTroops.Troops -= take;
            removed += take;
        }

        return removed;
    }

    // ---- 内政コマンド（資金コスト / クリティカル対応）----
    // 開発増分(太守なし 5 → 太守の政治20ごとに +1、最大 +5)
    private int DevelopGain(Territory t)
    {
        // The gain rises in integer steps: politics 95 gives 5 + 4 = 9, while politics 19 or no
        // governor gives 5.
        int pol = t.Governor?.Politics ?? 0;
        return 5 + pol / 20;
    }

    private string GovernorNote(Territory t)
    {
        if (t.Governor == null) return " 太守なし(基本値)";
        return $" 太守:{t.Governor.Name}(政{t.Governor.Politics})";
    }


    /// <summary>
    /// 内政 - 農業開発 (資金100)
    /// クリティカル時は増分の2倍
    /// </summary>
    public void DevelopAgriculture(Territory t)
    {
        // 100 gold, matching the logged 資金-100. Nothing changes if gold is short.
        if (!TrySpend(t, 100, "農業開発")) return;

        int gain = DevelopGain(t);
        // The roll happens only after gold is paid, so a shortfall never uses up a roll.
        bool crit = RollDomesticCrit(t.Governor);
        // With politics 95, a critical turns the gain of 9 into 18.
        if (crit) gain = (int)Math.Round(gain * DomesticCritMultiplier);

        int before = t.Agriculture;
        t.Agriculture += gain;

        if (crit)
        {
            // t.Governor is non-null here, because RollDomesticCrit returns false when there is no
            // governor.
            Log($"[会心] {t.Governor.Name} の采配が冴える！ "
                + $"{t.Name} の農業 {before}→{t.Agriculture} (+{gain}) 資金-100");
            OnCritical?.Invoke(t.Governor, $"農業+{gain}！");
        }
        else
        {
            Log($"[内政] {t.Owner} が {t.Name} の農業を開発 "
                + $"(農業 {before}→{t.Agriculture}) 資金-100{GovernorNote(t)}");
        }
    }

    /// <summary>
    /// 内政 - 商業開発 (資金100)
    /// クリティカル時は増分の2倍
    /// </summary>
    public void DevelopCommerce(Territory t)
    {
        // Uses the same cost, gain and critical rules as DevelopAgriculture, but raises Commerce,
        // which AdvanceTurn pays out as gold each turn.
        if (!TrySpend(t, 100, "商業開発")) return;

        int gain = DevelopGain(t);
        bool crit = RollDomesticCrit(t.Governor);
        if (crit) gain = (int)Math.Round(gain * DomesticCritMultiplier);

        int before = t.Commerce;
        t.Commerce += gain;

        if (crit)
        {
            Log($"[会心] {t.Governor.Name} の采配が冴える！ "
                + $"{t.Name} の商業 {before}→{t.Commerce} (+{gain}) 資金-100");
            OnCritical?.Invoke(t.Governor, $"商業+{gain}！");
        }
        else
        {
            Log($"[内政] {t.Owner} が {t.Name} の商業を開発 "
                + $"(商業 {before}→{t.Commerce}) 資金-100{GovernorNote(t)}");
        }
    }

    /// <summary>
    /// 内政 - 徴兵 (資金50)
    /// クリティカル時 徴兵増分を +200（通常購入の2倍）
    /// </summary>
    public void Recruit(Territory t)
    {
        if (!TrySpend(t, 50, "徴兵")) return;

        // Unlike development, the gain does not depend on politics; politics only sets the chance
        // of getting 200 instead of 100.
        bool crit = RollDomesticCrit(t.Governor);
        int gain = crit
            ? 200 // 徴兵+200 = 通常購入の2倍
            : 100;  // 徴兵+100

        t.Troops += gain;

        if (crit)
        {
            Log($"[会心] {t.Governor.Name} の号令に兵が殺到！ "
                + $"{t.Name} 徴兵+{gain} → {t.Troops} 資金-50");
            OnCritical?.Invoke(t.Governor, $"徴兵+{gain}！");
        }
        else
        {
            Log($"[内政] {t.Owner} が {t.Name} で徴兵 "
                + $"(兵数+100 → {t.Troops}) 資金-50");
        }
    }

    /// <summary>
    /// Spends all gold in steps of 50 without TrySpend, so a missing faction ends silently and one
    /// critical roll covers the whole batch. Example: gold 230 gives 4 recruits, +400 troops and 30
    /// gold left, and a critical adds another 400.
    /// </summary>
    public void RecruitRepeatedly(Territory t)
    {
        Faction f = GetFaction(t.Owner);
        if (f == null) return;

        int plain = 0; // 実際に行った徴兵の回数
        int troopsBefore = t.Troops;
        while (f.Gold >= 50)
        {
            f.Gold -= 50;
            t.Troops += 100;
            plain++;
        }
        if (plain == 0) return; // 手持ち資金ではそもそも徴兵できない

        if (RollDomesticCrit(t.Governor))
        {
            int baseBonus = plain * 100; // 通常徴兵分
            int critBonus = baseBonus; // 会心「+1×通常徴兵分」
            t.Troops += critBonus;
            Log($"[会心] {t.Governor.Name} の号令に兵が殺到！ "
                + $"{t.Name} 兵数 {troopsBefore}→{t.Troops} "
                + $"(徴兵×{plain}＋会心ボーナス{critBonus}) 資金-{plain * 50}");
            // The notice reports the total gain, normal recruits plus the bonus.
            OnCritical?.Invoke(t.Governor, $"徴兵+{plain * 100 + critBonus}！");
        }
        else
        {
            Log($"[内政] {t.Owner} が {t.Name} で徴兵 ×{plain} "
                + $"(兵数 {troopsBefore}→{t.Troops}, 資金-{plain * 50})");
        }
    }

    // ---- 内政共通: 資金消費（不足時は中止） ----
    private bool TrySpend(Territory t, int cost, string commandName)
    {
        // Commands check and pay gold here before changing a territory, so a failed check leaves
        // the state as it was.
        Faction f = GetFaction(t.Owner);
        if (f == null)
        {
            Log($"[内政] 勢力「{t.Owner}」が見つからないため、{commandName} を実行できません");
            return false;
        }

        if (f.Gold < cost)
        {
            Log($"[内政] 資金不足: {f.Name} の {commandName} には資金{cost}が必要ですが、"
                + $"所持金は{f.Gold}です");
            return false;
        }

        f.Gold -= cost;
        return true;
    }

    // ---- 戦闘（戦闘ダメージ計算式） / 距離設定なし ----
    //   攻撃側補正率 = (100 + 攻撃側武将戦闘ボーナス) / 100  -> 攻撃力 = 攻撃兵数 × 攻撃側補正率
    //   防御側補正率 = (100+防御側武将戦闘ボーナス)/100 × 防御地形補正値(× DefenseTerrainBonus) -> 防御力 = 防御兵数 × 防御側補正率
    // ---- 戦闘予測: 兵の移動や領地状態へは触れない安全なプレビュー ----
    // (from 本体の Troops / Owner / Governor には触らず、算出だけを行う)
    public void ForecastBattle(Territory from, Territory to, int committedTroops,
                               out double attackPower, out double defensePower)
    {
        // Mirrors the formulas in Attack but skips the critical roll, so AI forecasts never
        // include the 1.5 boost.
        int atkBonus = from.Governor?.CombatBonus ?? 0;
        int defBonus = to.Governor?.CombatBonus ?? 0;
        attackPower = committedTroops * (100.0 + atkBonus) / 100.0;
        // Example: 3000 defenders with bonus 95 on terrain 1.30 give 3000 × 1.95 × 1.4 × 1.30 =
        // 10647, and 2400 attackers with bonus 95 give 4680.
        defensePower = to.Troops * (100.0 + defBonus) / 100.0
                           * DefenseTerrainBonus
                           * to.TerrainDefense;
    }

    /// <summary>
    /// 戦闘のクリティカル確率: 戦闘値 1 につき 0.25%
    /// クリティカル時 攻撃側「実効戦力 x 1.5」
    /// </summary>
    public void Attack(Territory from, Territory to, int committedTroops)
    {
        // Both checks run before any change, so a rejected attack only logs a message and returns.
        if (from.Owner == to.Owner)
        {
            Log($"[戦闘] 攻撃対象 {to.Name} は同じ {from.Owner} の領地です。"
                + $"他勢力の領地のみ攻撃できます");
            return;
        }
        if (committedTroops < 1 || committedTroops > from.Troops)
        {
            Log($"[戦闘] 出陣兵数 {committedTroops} が不正です "
                + $"(1〜{from.Troops} の範囲で指定してください)");
            return;
        }

        // Set only once the attack has passed both checks.
        CombatThisRound = true;
        Faction attacker = GetFaction(from.Owner);

        General atkGen = from.Governor;
        General defGen = to.Governor;

        int atkBonus = atkGen?.CombatBonus ?? 0;
        int defBonus = defGen?.CombatBonus ?? 0;

        // 出陣兵は攻撃側 from から抜く
        // 勝利:to に占領(生存兵で駐留) 
        // 敗北:全滅(from に戻らない)
        from.Troops -= committedTroops;

        // Uses to.Troops before any losses. The critical is applied afterwards, so it also widens
        // the margin that sets the survivors.
        double atkPower = committedTroops * (100.0 + atkBonus) / 100.0;
        double defPower = to.Troops * (100.0 + defBonus) / 100.0
                           * DefenseTerrainBonus
                           * to.TerrainDefense;

        // 攻撃側の武勇ボーナスによる二重クリティカル
        bool atkCrit = RollCombatCrit(atkGen);
        if (atkCrit) atkPower *= CombatCritMultiplier;

        // These logged bonus amounts include any critical boost for the attacker, and both terrain
        // factors for the defender.
        double atkGenAdd = atkPower - committedTroops;          // 補正で増えた分
        double defGenAdd = defPower - to.Troops;

        string atkGenName = atkGen?.Name ?? "(太守なし)";
        string defGenName = defGen?.Name ?? "(太守なし)";

        // --- 結果表示: 戦闘告知 ---
        Log("---------------- 戦闘 ----------------");
        Log($"  {from.Name}({from.Owner}) → {to.Name}({to.Owner})");
        Log($"  [攻撃側] 太守 {atkGenName}(戦闘+{atkBonus})");
        Log($"           兵数 {committedTroops}  →  実効戦力 {atkPower:F0}  (武将補正 +{atkGenAdd:F0})");
        Log($"  [守備側] 太守 {defGenName}(戦闘+{defBonus})  地形:{to.TerrainName}(防御×{to.TerrainDefense:F2})");
        Log($"           兵数 {to.Troops}  →  実効戦力 {defPower:F0}  (武将補正 +{defGenAdd:F0})");
        if (atkCrit)
        {
            Log($"  ★会心！ {atkGenName} の一撃が冴え渡る "
                + $"(与ダメージ約{CombatCritMultiplier:F1}倍)");
            // atkGen is non-null here, because a critical needs a governor.
            OnCritical?.Invoke(atkGen, "会心の一撃！");
        }

        // --- 勝敗判定 & 結果適用 ---
        if (atkPower > defPower)
        {
            // 攻撃側の勝ち
            string oldOwner = to.Owner;
            // 勝利損害: 元の出陣兵数 × (0.5 × 守備側実効戦力 ÷ 攻撃側実効戦力)
            // 後、合計10%の固定保証
            int survivors = (int)Math.Round(
                committedTroops * (1.0 - 0.5 * (defPower / atkPower)));
            // Example: 4000 sent with attack 6000 against defence 3000 gives 4000 × (1 − 0.5 ×
            // 0.5) = 3000 survivors. The floors keep at least 10% of the sent troops, and at least
            // 1.
            int minSurvivors = (int)Math.Round(committedTroops * 0.1);
            if (survivors < minSurvivors) survivors = minSurvivors;
            if (survivors < 1) survivors = 1;

            // 守備側太守は退き、待機に戻る
            General displaced = to.Governor;

            // to を占領(太守を外し、兵と所有者を変える)
            to.Governor = null;
            // Ownership changes by copying the attacker's name, and the survivors replace the old
            // garrison entirely.
            to.Owner = from.Owner;
            to.Troops = survivors;

            Log($"  【攻撃側の勝ち】 {to.Name} を {oldOwner} から {to.Owner} が奪取");
            Log($"  生存兵 {survivors} が {to.Name} に駐留 (損害: {committedTroops - survivors})");
            // The displaced general stays in the losing faction's Generals list, and with no
            // territory it now counts as waiting for that faction.
            if (displaced != null)
                Log($"  {oldOwner} の太守 {displaced.Name} は退き、待機に戻った");

            // --- 武将の赴任: 新領地に武将ボーナスが最も高い武将を太守に ---
            // 攻撃側勢力の待機中武将から選ぶ
            General newGov = PickByCombat(GetWaitingGenerals(attacker));
            // The new governor is the attacker's waiting general with the highest combat bonus;
            // with none waiting, the territory stays without a governor.
            if (newGov != null)
            {
                to.Governor = newGov;
                Log($"  {to.Owner} は {newGov.Name}(戦闘+{newGov.CombatBonus}) "
                    + $"を {to.Name} の太守に据えた");
            }
        }
        else
        {
            // 守備側の勝ち: 残存兵 = 兵数 × (1 − 攻撃力 ÷ 防御力)
            // 攻撃力が防御力に近いほど損害が増える(最低1人は残る)
            int newTroops = (int)Math.Round(to.Troops * (1.0 - atkPower / defPower));
            if (newTroops < 1) newTroops = 1;

            int lost = to.Troops - newTroops;
            to.Troops = newTroops;

            Log($"  【守備側の勝ち】 {to.Name} は {to.Owner} が防衛");
            // The committed troops were already taken from from, so none of them return.
            Log($"  攻撃軍 {committedTroops} は全滅 (from には戻らない)");
            Log($"  守備軍の損害: {lost}  残存兵: {newTroops}");
        }

        Log("--------------------------------------");
    }
    /// <summary>
    /// 同一勢力が全領地を所有する状態(天下統一：魏／呉／蜀のいずれか)を判定する
    /// </summary>
    public bool IsUnificationAchieved()
    {
        // Counts territories by owner name for each faction and returns true as soon as one
        // faction's count equals the territory total.
        foreach (Faction f in Factions)
        {
            int owned = 0;
            foreach (Territory t in Territories)
            {
                if (t.Owner == f.Name) owned++;
            }
            if (owned == Territories.Count) return true;
        }
        return false;
    }

    /// <summary>
    /// ゲーム終了判定: 勝敗をログに通知し、終了なら true(ターン更新を止める用途)
    /// </summary>
    public bool CheckGameEnd()
    {
        // Unification is checked before the player's loss, so when another faction takes every
        // territory the unification message is shown instead of the defeat.
        foreach (Faction f in Factions)
        {
            int owned = 0;
            foreach (Territory t in Territories)
            {
                if (t.Owner == f.Name) owned++;
            }
            if (owned == Territories.Count)
            {
                Log("");
                Log("########################################");
                Log("##                                    ##");
                Log($"##      天 下 統 一  ―  {f.Name} の勝利！      ##");
                Log($"##      {f.Name} が全 {Territories.Count} 領地を支配しました      ##");
                Log("##                                    ##");
                Log("########################################");
                return true;
            }
        }

        // Defeat depends only on PlayerFactionName owning no territory; any generals or gold left
        // do not matter.
        int playerOwned = 0;
        foreach (Territory t in Territories)
        {
            if (t.Owner == PlayerFactionName) playerOwned++;
        }
        if (playerOwned == 0)
        {
            Log("");
            Log("########################################");
            Log($"##   敗 北 ―  {PlayerFactionName} は全領地を失いました   ##");
            Log("##         GAME OVER                   ##");
            Log("########################################");
            return true;
        }

        return false;
    }

    // ---- CPU 行動ロジック ----
    //   1. 兵糧に余裕がなければ内政へ切り替える
    //   2. 他勢力の領地に対して戦闘優位 -> 攻撃
    //   3. 条件不成立 -> 資金を使って商業開発・徴兵(一連の繰り返し徴兵)
    public void RunFactionAI(Faction f)
    {
        // Example: with consumption 70, food below 210 counts as tight even when the balance is
        // positive.
        int balance = FoodBalance(f);
        bool foodIsTight = balance < 0
                           || f.Food < FoodConsumption(f) * 3;

        // Requiring 100 gold matches DevelopAgriculture's cost, so TrySpend succeeds. With less
        // gold the AI skips farming and still considers attacking.
        if (foodIsTight && f.Gold >= 100)
        {
            // Picks the territory with the lowest agriculture, the first in list order on ties.
            Territory farm = GetLowestAgricultureTerritory(f);
            if (farm != null)
            {
                Log($"[AI] {f.Name} は兵糧に余裕がないと判断し、{farm.Name} の農業を開発する "
                    + $"(食料 {f.Food}, 収支 {balance:+#;-#;0})");
                DevelopAgriculture(farm);
                return;
            }
        }

        // 攻撃候補探索
        Territory bestFrom = null;
        Territory bestTo = null;
        int bestCommit = 0;
        double bestRatio = 0;

        foreach (Territory a in Territories)
        {
            if (a.Owner != f.Name) continue;
            // The 40% garrison stays home and gates the attack: the territory needs at least 2500
            // troops. The other 60% is what gets forecast and sent. From 4000 troops, 2400 go out.
            int garrison = a.Troops * 4 / 10;
            int sent = a.Troops - garrison;
            if (sent < 1 || garrison < 1000) continue;

            foreach (Territory d in Territories)
            {
                if (d.Owner == f.Name) continue;

                // 本番の戦闘と同じ計算(領地状態には触らない)
                ForecastBattle(a, d, sent, out double atkPow, out double defPow);

                // 「攻撃力 > 防御力 × 1.15 = 十分優位」
                if (atkPow <= defPow * 1.15) continue;

                // Only pairs above the 1.15 margin reach here, and strict > keeps the first such
                // pair in list order on ties.
                double ratio = atkPow / defPow;
                if (ratio > bestRatio)
                {
                    bestRatio = ratio;
                    bestFrom = a;
                    bestTo = d;
                    bestCommit = sent;
                }
            }
        }

        // Makes at most one attack per call; the forecast leaves out the critical, which can only
        // add to the attacker's power.
        if (bestFrom != null)
        {
            Log($"[AI] {f.Name} は {bestFrom.Name} から {bestTo.Name}({bestTo.Owner}) "
                + $"へ攻撃を仕掛ける (戦力比 {bestRatio:F2})");
            Attack(bestFrom, bestTo, bestCommit);
            return;
        }

        // 攻める条件が整わないので内政
        Territory main = GetMainTerritory(f);
        // Reached when no attack is strong enough; with under 50 gold or no territory, the faction
        // only waits.
        if (main != null && f.Gold >= 50)
        {
            // When food is tight, gold stays unspent, so it can build up to the 100 that farming
            // needs on a later call.
            if (foodIsTight)
            {
                Log($"[AI] {f.Name} は兵糧難のため徴兵を控え、資金を蓄える "
                    + $"(食料 {f.Food}, 資金 {f.Gold})");
                return;
            }
            Log($"[AI] {f.Name} は攻め時ではないと判断し、{main.Name} で力を蓄える "
                + $"(資金 {f.Gold})");
            // Commerce is paid for first and all remaining gold then goes to recruits: gold 230
            // drops to 130 after commerce, pays for 2 recruits and leaves 30.
            if (f.Gold >= 200) DevelopCommerce(main);
            RecruitRepeatedly(main);
            return;
        }

        Log($"[AI] {f.Name} は待機 (有効な行動なし / 資金 {f.Gold})");
    }

    private Territory GetLowestAgricultureTerritory(Faction f)
    {
        Territory result = null;
        foreach (Territory t in Territories)
        {
            if (t.Owner != f.Name) continue;
            if (result == null || t.Agriculture < result.Agriculture)
                result = t;
        }
        return result;
    }

    /// <summary>
    /// Returns the territory with the most troops, the first on ties; it receives all development
    /// and recruiting in the AI's fallback step.
    /// </summary>
    private Territory GetMainTerritory(Faction f)
    {
        Territory result = null;
        foreach (Territory t in Territories)
        {
            if (t.Owner != f.Name) continue;
            if (result == null || t.Troops > result.Troops)
                result = t;
        }
        return result;
    }

    // ---- 補助メソッド ----
    public Faction GetFaction(string name)
    {
        // Matches the exact name and returns null when no faction has it; TrySpend logs that case
        // and RecruitRepeatedly just returns.
        foreach (Faction f in Factions)
        {
            if (f.Name == name) return f;
        }
        return null;
    }
    /// <summary>
    /// Searches in order and returns the first territory with the name, or null.
    /// </summary>
    public Territory GetTerritory(string name)
    {
        foreach (Territory t in Territories)
        {
            if (t.Name == name) return t;
        }
        return null;
    }

    public void PrintState()
    {
        Log("========================================");
        Log($"ターン {TurnNumber}  (プレイヤー勢力: {PlayerFactionName})");
        Log("----------------------------------------");
        Log("【領地】");
        foreach (Territory t in Territories)
        {
            string gov = t.Governor != null
                ? $"太守:{t.Governor.Name}(戦{t.Governor.CombatBonus}/政{t.Governor.Politics})"
                : "太守:なし";
            Log($"  {t.Name}（{t.Owner}） "
                + $"農業:{t.Agriculture} 商業:{t.Commerce} 兵数:{t.Troops} "
                + $"地形:{t.TerrainName}(防御×{t.TerrainDefense:F2}) {gov}");
        }
        Log("【勢力】");
        foreach (Faction f in Factions)
        {
            // The format +#;-#;0 prints positive balances with a plus sign (+75), negative ones
            // with a minus (-30) and zero as 0.
            Log($"  {f.Name} 資金:{f.Gold} 食料:{f.Food}(収支 {FoodBalance(f):+#;-#;0}) "
                + $"兵:{TotalTroops(f)} 武将数:{f.Generals.Count}");
        }
        Log("========================================");
    }

    /// <summary>
    /// 各ラウンド終了時コンソールに出す最小ログです
    /// 例:「ラウンドN 領地数 魏X/呉Y/蜀Z」
    /// </summary>
    public void PrintRoundSummary()
    {
        // Factions appear in list order, as in ラウンド3 領地数 魏2/呉2/蜀2, and a faction with no territory
        // still prints 0.
        StringBuilder sb = new StringBuilder();
        sb.Append($"ラウンド{TurnNumber} 領地数 ");
        bool first = true;
        foreach (Faction f in Factions)
        {
            int owned = 0;
            foreach (Territory t in Territories)
            {
                if (t.Owner == f.Name) owned++;
            }
            if (!first) sb.Append('/');
            sb.Append($"{f.Name}{owned}");
            first = false;
        }
        Log(sb.ToString());
    }
}
