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
    internal string Run(params string[] lines)
    {
        int mark = _output.GetStringBuilder().Length;
        foreach (string line in lines) Program.Run(line);
        return _output.ToString().Substring(mark);
    }

    /// <summary>Writes a progress file and loads it as the plug-in does on start.</summary>
    internal void LoadProgress(string json)
    {
        File.WriteAllText(ProgressFile, json);
        CreditDataStore.Load();
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
