// Starts the stand-in game with the plug-in once, through the example host as a player does, and
// keeps what it prints (the plug-in's log and the host's answers).
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPOModSkillTree.Tests;

public sealed class GameFixture : IDisposable
{
    private readonly StringWriter _output = new StringWriter();

    internal string ConfigPath { get; } =
        Path.Combine(Path.GetTempPath(), "skilltree-tests-" + Guid.NewGuid().ToString("N"));

    internal string ProgressFile => Path.Combine(ConfigPath, "RepoSkillTreeProgress.json");

    /// <summary>Everything printed since the start.</summary>
    internal string Output => _output.ToString();

    public GameFixture()
    {
        Console.SetOut(_output);
        Program.Start(ConfigPath);
    }

    public void Dispose()
    {
        if (Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath, true);
    }

    /// <summary>Runs the example's command lines and returns what they printed.</summary>
    internal string Run(params string[] lines) => Logged(() =>
    {
        foreach (string line in lines) Program.Run(line);
    });

    /// <summary>What the game prints while the action runs (the host sending an RPC, say).</summary>
    internal string Logged(Action action)
    {
        int mark = _output.GetStringBuilder().Length;
        action();
        return _output.ToString().Substring(mark);
    }

    /// <summary>Loads a current-schema progress file with the given JSON fields.</summary>
    internal void Progress(string fields) => LoadProgress("{\"version\":7," + fields + "}");

    /// <summary>Writes a progress file and loads it as the plug-in does on start.</summary>
    internal void LoadProgress(string json)
    {
        File.WriteAllText(ProgressFile, json);
        CreditDataStore.Load();
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
