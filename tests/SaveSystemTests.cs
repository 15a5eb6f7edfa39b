using System.IO;
using System.Linq;
using Xunit;

public class SaveSystemTests : GameTest
{
    /// <summary>
    /// Writes every field that a save holds as plain text, so two games can be compared with one
    /// assert.
    /// </summary>
    private static string Describe(GameManager gm) =>
        $"{gm.TurnNumber} {gm.PlayerFactionName}\n"
        + string.Join("\n", gm.Factions.Select(f => $"{f.Name} {f.Gold} {f.Food} " + string.Join(",", f.Generals.Select(g => $"{g.Name}/{g.Faction}/{g.CombatBonus}/{g.Politics}"))))
        + "\n" + string.Join("\n", gm.Territories.Select(t => $"{t.Name} {t.Owner} {t.Agriculture} {t.Commerce} {t.Troops} {t.TerrainDefense} {t.TerrainName} {t.Governor?.Name}"));

    [Fact]
    public void Save_LoadsBackTheSameGame()
    {
        var gm = new GameManager();
        gm.SetupInitialData();
        gm.AdvanceTurn();
        // Advancing a turn and clearing 成都's governor give the save a state that differs from the
        // opening setup.
        gm.AssignGovernor(gm.GetTerritory("成都"), null);

        Assert.True(SaveSystem.Save(gm));
        var loaded = new GameManager();
        Assert.True(SaveSystem.Load(loaded));

        Assert.Equal(Describe(gm), Describe(loaded));
        // The loaded governors must be the same General objects as those in their owner's faction
        // list, not separate copies with the same fields.
        foreach (Territory t in loaded.Territories.Where(t => t.Governor != null))
            Assert.Contains(t.Governor, loaded.GetFaction(t.Owner).Generals);
    }

    [Fact]
    public void Load_OfAnotherVersionMalformedJsonOrNoFile_FailsAndLeavesTheGame()
    {
        var gm = new GameManager();
        gm.SetupInitialData();
        string before = Describe(gm);
        string path = Path.Combine(UserDir, "savegame.json");

        // No file has been written yet, so this first load has nothing to read.
        Assert.False(SaveSystem.Load(gm));
        File.WriteAllText(path, $"{{\"version\":{SaveSystem.CurrentVersion + 1},\"turnNumber\":5,\"factions\":[],\"territories\":[]}}");
        Assert.False(SaveSystem.Load(gm));
        File.WriteAllText(path, "{\"version\":");
        Assert.False(SaveSystem.Load(gm));

        // None of the three failed loads may change the game they were given.
        Assert.Equal(before, Describe(gm));
    }
}
