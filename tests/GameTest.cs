using System;
using System.IO;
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
}
