using System.IO;
using Xunit;

namespace REPOModSkillTree.Tests;

[Collection("game")]
public sealed class MenuJobTests
{
    private readonly GameFixture _game;

    public MenuJobTests(GameFixture game) => _game = game;

    [Fact]
    public void FirstRunCreatesTheProgressFileAndLogsTheBalance()
    {
        Assert.True(File.Exists(_game.ProgressFile));
        Assert.Contains("Plugin REPOModSkillTree is loaded; saved balance is 0K.", _game.Output);
    }
}
