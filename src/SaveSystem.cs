using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

/// <summary>
/// セーブ / ロード。
///
/// ゲーム状態を独立した生データクラスに落としてから user://savegame.json に JSON で保存し、
/// ロード時は勢力・武将・領土を組み立て直して GameManager に渡す。
/// </summary>
public static class SaveSystem
{
    const string SavePath = "user://savegame.json";
    /// <summary>
    /// Written into every save; Load rejects any file whose version differs.
    /// </summary>
    public const int CurrentVersion = 1;

    public static bool SaveExists() => FileAccess.FileExists(SavePath);

    /// <summary>現在のゲーム状態を user://savegame.json に保存する。成功なら true。</summary>
    public static bool Save(GameManager gm)
    {
        if (gm is null) return false;

        var data = new SaveData
        {
            version = CurrentVersion,
            turnNumber = gm.TurnNumber,
            playerFactionName = gm.PlayerFactionName,
        };
        foreach (var f in gm.Factions)
        {
            var fd = new FactionData { name = f.Name, gold = f.Gold, food = f.Food, };
            foreach (var g in f.Generals)
                fd.generals.Add(new GeneralData { name = g.Name, combatBonus = g.CombatBonus, politics = g.Politics });
            data.factions.Add(fd);
        }
        foreach (var t in gm.Territories)
        {
            // The governor is saved by name only, and the name is null when no governor is
            // appointed.
            data.territories.Add(new TerritoryData
            {
                name = t.Name, owner = t.Owner, agriculture = t.Agriculture, commerce = t.Commerce,
                troops = t.Troops, terrainDefense = t.TerrainDefense, terrainName = t.TerrainName,
                governorName = t.Governor?.Name,
            });
        }

        // Keys are written exactly as the data class properties are declared, which matches the
        // case-sensitive default names that Load reads.
        string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        // Opening in write mode replaces any existing save, and using closes the file when the
        // method returns.
        using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Write);
        if (file is null)
        {
            GD.PrintErr($"[SAVE] 書き込みに失敗: {FileAccess.GetOpenError()}");
            return false;
        }
        file.StoreString(json);
        GD.Print($"[SAVE] 保存しました → {ProjectSettings.GlobalizePath(SavePath)}");
        return true;
    }

    /// <summary>user://savegame.json から状態を復元する。GameManager 側で状態を上書きする。成功なら true。</summary>
    public static bool Load(GameManager gm)
    {
        if (gm is null || !SaveExists()) return false;
        using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Read);
        if (file is null)
        {
            GD.PrintErr($"[LOAD] 読み込みに失敗: {FileAccess.GetOpenError()}");
            return false;
        }
        string json = file.GetAsText();

        SaveData data;
        // Malformed JSON is reported and turned into a false result instead of propagating.
        try { data = JsonSerializer.Deserialize<SaveData>(json); }
        catch (Exception e) { GD.PrintErr($"[LOAD] JSON 解析に失敗: {e.Message}"); return false; }
        // A file containing only the JSON literal null deserializes to null.
        if (data is null) { GD.PrintErr("[LOAD] セーブデータが空です"); return false; }
        if (data.version != CurrentVersion)
        {
            GD.PrintErr($"[LOAD] 未対応のセーブ形式 version={data.version}(対応={CurrentVersion})");
            return false;
        }

        var factions = new List<Faction>();
        foreach (var fd in data.factions)
        {
            var f = new Faction(fd.name) { Gold = fd.gold, Food = fd.food };
            foreach (var gd in fd.generals)
            {
                f.AddGeneral(new General(gd.name, fd.name, gd.combatBonus, gd.politics));
            }
            factions.Add(f);
        }

        var territories = new List<Territory>();
        foreach (var td in data.territories)
        {
            var t = new Territory(td.name, td.owner, td.agriculture, td.commerce,
                                   td.troops, td.terrainDefense, td.terrainName);
            if (!string.IsNullOrEmpty(td.governorName))
            {
                // The governor is searched for only in the owning faction. If that faction or a
                // general with that name is missing, the territory loads with no governor.
                var owner = factions.Find(x => x.Name == td.owner);
                t.Governor = owner?.Generals.Find(g => g.Name == td.governorName);
            }
            territories.Add(t);
        }

        // GameManager state is overwritten only after every check above has passed.
        gm.LoadState(data.turnNumber, data.playerFactionName, factions, territories);
        // The log shows TurnNumber + 1 as the round.
        GD.Print($"[LOAD] 復元しました(ラウンド {gm.TurnNumber + 1})");
        return true;
    }

    /// <summary>
    /// The lowercase property names are the JSON keys, so renaming one changes the file format and
    /// stops existing saves from loading.
    /// </summary>
    class SaveData
    {
        public int version { get; set; }
        public int turnNumber { get; set; }
        public string playerFactionName { get; set; }
        /// <summary>
        /// Lists start empty, so keys missing from a file still leave usable empty collections.
        /// </summary>
        public List<FactionData> factions { get; set; } = new();
        public List<TerritoryData> territories { get; set; } = new();
    }

    class FactionData
    {
        public string name { get; set; }
        public int gold { get; set; }
        public int food { get; set; }
        public List<GeneralData> generals { get; set; } = new();
    }

    class GeneralData
    {
        public string name { get; set; }
        public int combatBonus { get; set; }
        public int politics { get; set; }
    }

    class TerritoryData
    {
        public string name { get; set; }
        public string owner { get; set; }
        public int agriculture { get; set; }
        public int commerce { get; set; }
        public int troops { get; set; }
        public double terrainDefense { get; set; }
        public string terrainName { get; set; }
        public string governorName { get; set; }
    }
}
