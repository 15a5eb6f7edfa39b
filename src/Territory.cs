/*
 * Holds one territory's mutable state as plain properties. The constructor sets every property
 * except Governor, and its optional terrain arguments default to the same values as the property
 * initializers, so both paths agree.
 */
using Godot;

public class Territory
{
    /// <summary>領土名</summary>
    public string Name { get; set; }

    /// <summary>所属勢力</summary>
    public string Owner { get; set; }
    /// <summary>総石高</summary>
    public int Agriculture { get; set; }

    /// <summary>商業</summary>
    public int Commerce { get; set; }

    /// <summary>兵数</summary>
    public int Troops { get; set; }

    /// <summary>防御倍率</summary>
    public double TerrainDefense { get; set; } = 1.0;

    /// <summary>地形名</summary>
    public string TerrainName { get; set; } = "平地";

    /// <summary>太守（任命中の武将。null = 無任所）</summary>
    public General Governor { get; set; }

    /// <summary>コンストラクタ</summary>
    public Territory(string name, string owner, int agriculture, int commerce,
                                            int troops, double terrainDefense = 1.0, string terrainName = "平地")
    {
        // Governor is not set here and stays null until it is assigned afterward, as SaveSystem
        // does for loaded territories.
        Name = name;
        Owner = owner;
        Agriculture = agriculture;
        Commerce = commerce;
        Troops = troops;
        TerrainDefense = terrainDefense;
        TerrainName = terrainName;
    }
}
