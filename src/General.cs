/// <summary>
/// 武将クラス
/// 名前 / 所属勢力 / 戦闘ボーナス / 政治値
/// </summary>
public class General
{
    /// <summary>
    /// Name and Faction are plain strings. Ownership checks compare Territory.Owner and
    /// Faction.Name, not this field.
    /// </summary>
    public string Name { get; set; }        // 武将名
    public string Faction { get; set; } // 所属勢力

    /// <summary>
    /// Adds percent to troop strength: 88 gives × 1.88. It also sets the crit chance at 0.25% per
    /// point.
    /// </summary>
    public int CombatBonus { get; set; }      // 戦闘ボーナス
    public int Politics { get; set; }       // 政治値

    public General(string name, string faction, int combatBonus, int politics)
    {
        Name = name;
        Faction = faction;
        CombatBonus = combatBonus;
        Politics = politics;
    }
}
