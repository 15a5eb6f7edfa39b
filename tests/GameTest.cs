using System;
using System.IO;
using System.Text.Json;
using Xunit;

// The tests share the current directory (res://) and GODOT_USER_DIR (user://).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs each test from the project's folder, with its own empty user:// folder.</summary>
public abstract class GameTest : IDisposable
{
    protected readonly string UserDir = Directory.CreateTempSubdirectory("game-tests-").FullName;

    protected GameTest()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Game.csproj")))
            dir = Path.GetDirectoryName(dir);
        Directory.SetCurrentDirectory(dir);
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", UserDir);
    }

    public void Dispose() => Directory.Delete(UserDir, true);

    /// <summary>Starts the game as the README's start command does and types the lines.</summary>
    protected static Start Play(params string[] lines)
    {
        var start = new Start();
        foreach (string line in lines)
            start.Run(line);
        return start;
    }

    /// <summary>Writes user://savegame.json as the game would, for states that take long to reach by play.</summary>
    protected void WriteSave(int turnNumber, object[] factions, params object[] territories) =>
        File.WriteAllText(Path.Combine(UserDir, "savegame.json"), JsonSerializer.Serialize(new
        {
            version = SaveSystem.CurrentVersion,
            turnNumber,
            playerFactionName = "蜀",
            factions,
            territories,
        }));

    protected static object SaveFaction(string name, int gold, params object[] generals) =>
        new { name, gold, food = 500, generals };

    protected static object SaveGeneral(string name, int combatBonus, int politics) =>
        new { name, combatBonus, politics };

    protected static object SaveTerritory(string name, string owner, int troops, string governorName = null) =>
        new { name, owner, agriculture = 50, commerce = 50, troops, terrainDefense = 1.0, terrainName = "平地", governorName };
}
