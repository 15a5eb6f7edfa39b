/*
 * Holds one faction's name, its generals and its gold and food stock; a new faction starts with no
 * generals, 0 gold and 500 food.
 */
using System.Collections.Generic;

public class Faction
{
    // 勢力名 (魏 / 呉 / 蜀 など)
    public string Name { get; set; }

    // 所属武将リスト
    public List<General> Generals { get; set; }

    // 資金
    public int Gold { get; set; }

    // 兵糧(食料)
    public int Food { get; set; }

    public Faction(string name)
    {
        Name = name;
        Generals = new List<General>();
        Gold = 0;
        Food = 500;
    }

    // 武将を追加
    public void AddGeneral(General general)
    {
        Generals.Add(general);
    }
}
