// Jobs 1 to 6 (load, CREDITS panel, UPGRADES entry, browsing, buying, BACK), played through the
// example host's commands as a player would; only checks look into the stand-in scene.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace REPOModSkillTree.Tests;

/// <summary>
/// All tests share one running game. Test parallelization is turned off for the assembly, so no two
/// tests drive it at once.
/// </summary>
[Collection("game")]
public sealed class MenuJobTests
{
    private const string Entry = "REPOModSkillTree_UpgradeEntry";
    private readonly GameFixture _game;

    public MenuJobTests(GameFixture game) => _game = game;

    [Fact]
    public void LoadCreatesMigratesOrLeavesABrokenFileAlone()
    {
        // The fixture's start was a first run.
        Assert.Contains("Plugin REPOModSkillTree is loaded; saved balance is 0K.", _game.Output);
        // With no file, Load writes a new current-schema file with the default 100% carry rate.
        File.Delete(_game.ProgressFile);
        CreditDataStore.Load();
        JsonElement created = SavedFile();
        Assert.Equal(7, created.GetProperty("version").GetInt32());
        Assert.Equal(100, created.GetProperty("carryRate").GetInt32());

        // A version 2 file is migrated. The test expects healthLevel 12 to be saved as 10, with
        // tier1_hp_up marked bought.
        string log = Load("{\"version\":2,\"totalCredits\":40,\"healthLevel\":12}");
        Assert.Contains("Migrated progress data to schema version 7.", log);
        Assert.Contains("Loaded 40K credits at 100% carry rate.", log);
        JsonElement migrated = SavedFile();
        Assert.Equal(7, migrated.GetProperty("version").GetInt32());
        Assert.Equal(10, migrated.GetProperty("healthLevel").GetInt32());
        Assert.Equal(40, migrated.GetProperty("totalCredits").GetInt64());
        Assert.Contains("tier1_hp_up", migrated.GetProperty("purchasedNodeIds").EnumerateArray().Select(e => e.GetString()));

        // The closing brace is missing, so the file cannot be parsed.
        const string broken = "{\"version\":7,\"totalCredits\":9";
        log = Load(broken);
        Assert.Contains("[Warning:REPO Skill Tree] Could not load credit data; using 0K.", log);
        Assert.Equal(0, CreditDataStore.TotalCredits);
        // The unreadable file must be left byte for byte.
        Assert.Equal(System.Text.Encoding.UTF8.GetBytes(broken), File.ReadAllBytes(_game.ProgressFile));

        // A floor reward in that session is not saved over the unread file.
        log = _game.Run("leave", "newgame", "extract 3000 0", "complete", "menu");
        Assert.Contains("A cleared-floor reward could not be saved.", log);
        Assert.Equal(System.Text.Encoding.UTF8.GetBytes(broken), File.ReadAllBytes(_game.ProgressFile));
        // Give the pending reward a readable file to land in, then load an empty save so it does
        // not carry into later tests.
        _game.LoadProgress("{\"version\":7}");
        FloorHaulTracker.RetryUncommittedRewards();
        _game.LoadProgress("{\"version\":7}");
    }

    [Theory]
    [InlineData("tutorial")]
    [InlineData("newgame")]
    public void CreditsPanelSitsAboveNewUpdateAndRevealsAgainAfterGameplay(string gameplay)
    {
        _game.LoadProgress("{\"version\":7,\"totalCredits\":321}");
        string playing = _game.Run("leave", gameplay, "screen");
        Assert.DoesNotContain(Texts(playing), t => t.Name == "CreditBalanceLabel" && t.Alpha != "0");

        // At 5.9 s the 6 s reveal has not finished, so both texts still have alpha 0.
        string early = _game.Run("menu", "wait 5.9", "screen");
        Assert.Equal("0", Shown(early, "CREDITS : 321 K"));
        Assert.Equal("0", Shown(early, "UPGRADES"));
        Vector3[] credits = Corners("REPOModSkillTree_CreditBalance"), update = Corners("New Update Panel");
        // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right. So this is
        // CREDITS' bottom edge against NEW UPDATE's top edge.
        Assert.True(credits[0].y >= update[1].y, $"CREDITS bottom {credits[0].y} below NEW UPDATE top {update[1].y}");
        // The right edges must line up within 0.01.
        Assert.Equal(update[2].x, credits[2].x, 0.01f);

        // 5.9 + 0.5 = 6.4 s, past the reveal.
        string late = _game.Run("wait 0.5", "screen");
        Assert.Equal("1", Shown(late, "CREDITS : 321 K"));
        Assert.Equal("1", Shown(late, "UPGRADES"));
    }

    [Fact]
    public void UpgradesEntryIsBlockedWhileHiddenAndOpensThePageOnceShown()
    {
        _game.Run("leave", "tutorial");
        _game.LoadProgress("{\"version\":7,\"totalCredits\":250}");
        string hidden = _game.Run("menu", "click " + Entry, "screen");
        Assert.Contains("UPGRADES click was blocked because", hidden);
        Assert.Null(Text(hidden, "UpgradePageTitle"));

        // 7 s is past the 6 s reveal, so the click is now accepted.
        string open = _game.Run("wait 7", "click " + Entry, "screen");
        Assert.Equal("UPGRADES", Text(open, "UpgradePageTitle"));
        Assert.Equal("250 K", Text(open, "UpgradeCreditsValue"));
        for (int tier = 1; tier <= 6; tier++) Assert.NotNull(Corners("TierRow_" + tier));
    }

    [Fact]
    public void BrowsingShowsReachedTiersSummaryAndNodeDetails()
    {
        // Reaching floor 10 shows tiers 1 to 3. Tiers 4 to 6 show their unlock floor instead.
        string page = OpenUpgrades("{\"version\":7,\"totalCredits\":450,\"highestFloorReached\":10,\"healthLevel\":10," +
                                   "\"staminaLevel\":1,\"purchasedNodeIds\":[\"tier1_hp_up\",\"tier1_stamina_up\"]}");
        var covers = Texts(page).Where(t => t.Name == "UnlockRequirement").Select(t => t.Text);
        Assert.Equal(new[] { "UNLOCK AT FLOOR 20", "UNLOCK AT FLOOR 50", "UNLOCK AT FLOOR 100" }, covers);
        // Tier 1 to 3 nodes with their icon and rank among nodes of their stat (carry rate has no icon).
        Assert.Equal(new[] { "I", "I", "II", "II", "III", "III", "I", "I", "I", "IV", "V", "IV", "V", "II", "I" },
            Texts(page).Where(t => t.Name == "NodeRank").Select(t => t.Text));
        Assert.NotNull(Corners("Node_tier2_crouch_stamina_recovery/NodeArtwork"));
        Assert.Null(Corners("Node_tier4_hp_up_vi"));
        Assert.Equal("0 CROUCH REST\\n0 EXTRA JUMP\\n10 HEALTH\\n0 MAP PLAYER COUNT\\n0 RANGE\\n0 SPRINT SPEED\\n" +
                     "1 STAMINA\\n0 STRENGTH\\n100% CARRY RATE", Text(page, "PermanentStatsSummary"));
        Assert.Equal("450 K", Text(page, "UpgradeCreditsValue"));

        string details = _game.Run("hover Node_tier2_stamina_up_ii", "screen");
        Assert.Equal("TIER 2  —  STAMINA UP II", Text(details, "NodeTitle"));
        Assert.Equal("MAX STAMINA  +10\\nPERMANENT UPGRADE", Text(details, "NodeDescription"));
        Assert.Equal("COST: 400 K\\nCLICK NODE TO PURCHASE", Text(details, "NodeStatus"));
        Assert.Equal("PURCHASED", Status("Node_tier1_hp_up"));
        Assert.Equal("REQUIRES STAMINA UP II", Status("Node_tier2_stamina_up_iii"));
        // The balance is 450 and 550 more is needed, so this node costs 1000.
        Assert.Equal("NEED 550 K MORE CREDITS", Status("Node_tier2_strength_up_i"));
        Assert.Equal("UPGRADE UNAVAILABLE", Status("Node_tier2_hp_up_ii"));
    }

    [Fact]
    public void BuyingTakesCreditsRaisesTheStatAndSavesOrChangesNothing()
    {
        // The 2000 carry-rate node leaves 2500 − 2000 = 500.
        OpenUpgrades("{\"version\":7,\"totalCredits\":2500,\"highestFloorReached\":10,\"healthLevel\":2,\"staminaLevel\":2," +
                     "\"purchasedNodeIds\":[\"tier1_hp_up\",\"tier1_stamina_up\",\"tier2_hp_up_ii\",\"tier2_stamina_up_ii\"]}");
        const string carry = "Node_tier3_carry_rate_up_i";
        Color before = NodeColor(carry);
        string bought = _game.Run("click " + carry, "screen");
        Assert.Contains("Purchased tier3_carry_rate_up_i for 2000K.", bought);
        Assert.Equal("PURCHASED", Text(bought, "NodeStatus"));
        Assert.Equal("500 K", Text(bought, "UpgradeCreditsValue"));
        Assert.NotNull(Shown(bought, "CREDITS : 500 K"));
        Assert.EndsWith("\\n120% CARRY RATE", Text(bought, "PermanentStatsSummary"));
        Assert.True(NodeColor(carry) != before && NodeColor(carry) == NodeColor("Node_tier1_hp_up"));
        JsonElement saved = SavedFile();
        Assert.Equal(500, saved.GetProperty("totalCredits").GetInt64());
        Assert.Equal(120, saved.GetProperty("carryRate").GetInt32());
        byte[] file = File.ReadAllBytes(_game.ProgressFile);

        string refused = _game.Run("click Node_tier3_hp_up_v", "screen");
        Assert.Equal("REQUIRES HP UP IV", Text(refused, "NodeStatus"));
        refused += _game.Run("click Node_tier3_carry_rate_up_ii", "screen");
        // 500 held plus 1700 short means carry rate II costs 2200.
        Assert.Equal("NEED 1700 K MORE CREDITS", Text(refused, "NodeStatus"));
        Assert.DoesNotContain("Purchased", refused);
        Assert.Equal("500 K", Text(refused, "UpgradeCreditsValue"));

        // A directory where the .tmp file goes makes the save fail, which lets the test check that
        // a failed purchase changes nothing.
        string blocker = Path.Combine(_game.ConfigPath, "RepoSkillTreeProgress.json.tmp");
        Directory.CreateDirectory(blocker);
        string failed;
        try { failed = _game.Run("click Node_tier2_stamina_up_iii", "screen"); }
        finally { Directory.Delete(blocker); }
        Assert.Contains("tier2_stamina_up_iii purchase did not complete: SaveFailed", failed);
        // The node still offers itself at 500 because the balance was not taken.
        Assert.Equal("COST: 500 K\\nCLICK NODE TO PURCHASE", Text(failed, "NodeStatus"));
        Assert.Equal(500, CreditDataStore.TotalCredits);
        Assert.Equal(2, CreditDataStore.StaminaLevel);
        Assert.False(CreditDataStore.IsNodePurchased("tier2_stamina_up_iii"));
        // The saved file is exactly the one written after the carry-rate purchase.
        Assert.Equal(file, File.ReadAllBytes(_game.ProgressFile));
    }

    [Fact]
    public void BackReturnsToMainWithCreditsAndUpgradesShownAtOnce()
    {
        OpenUpgrades("{\"version\":7,\"totalCredits\":300,\"highestFloorReached\":2}");
        // The tier 1 HP node costs 200, so 300 − 200 = 100.
        string main = _game.Run("click Node_tier1_hp_up", "click UpgradeBack", "screen");
        Assert.Null(Text(main, "UpgradePageTitle"));
        Assert.Equal("1", Shown(main, "CREDITS : 100 K"));
        Assert.Equal("1", Shown(main, "UPGRADES"));
        // Main is current and the entry takes a click at once.
        Assert.Equal("UPGRADES", Text(_game.Run("click " + Entry, "screen"), "UpgradePageTitle"));
    }

    /// <summary>Main after gameplay with the progress loaded and the 6 s reveal over, then a click on UPGRADES.</summary>
    private string OpenUpgrades(string json)
    {
        _game.Run("leave", "tutorial");
        _game.LoadProgress(json);
        return _game.Run("menu", "wait 7", "click " + Entry, "screen");
    }

    private string Load(string json)
    {
        // Only lines printed by this load are returned.
        int mark = _game.Output.Length;
        _game.LoadProgress(json);
        return _game.Output.Substring(mark);
    }

    private JsonElement SavedFile() => JsonDocument.Parse(File.ReadAllText(_game.ProgressFile)).RootElement;

    private string Status(string node) => Text(_game.Run("hover " + node, "screen"), "NodeStatus");

    /// <summary>The texts a `screen` printed: text (newlines as \n), effective alpha and object name.</summary>
    private static List<(string Text, string Alpha, string Name)> Texts(string screen) =>
        Regex.Matches(screen, "^  \"(.*)\" alpha (\\S+) \\((.*)\\)$", RegexOptions.Multiline)
            .Select(m => (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value)).ToList();

    /// <summary>
    /// Take the last match, because a run can print several screens. Returns null when no text has
    /// that name.
    /// </summary>
    private static string Text(string screen, string name) => Texts(screen).LastOrDefault(t => t.Name == name).Text;

    private static string Shown(string screen, string text) => Texts(screen).LastOrDefault(t => t.Text == text).Alpha;

    /// <summary>World corners of the active object at this path of names (a/b for child b of a), or null.</summary>
    private static Vector3[] Corners(string path)
    {
        string[] names = path.Split('/');
        // FindObjectsOfTypeAll also returns inactive objects, so only active ones count.
        foreach (RectTransform rect in Resources.FindObjectsOfTypeAll<RectTransform>())
        {
            if (rect.name != names[0] || !rect.gameObject.activeInHierarchy) continue;
            // Only one level of child is looked up; a path deeper than a/b is not followed.
            Transform found = names.Length > 1 ? rect.Find(names[1]) : rect;
            if (found == null) continue;
            var corners = new Vector3[4];
            ((RectTransform)found).GetWorldCorners(corners);
            return corners;
        }
        return null;
    }

    /// <summary>
    /// First throws if no active node has this name.
    /// </summary>
    private static Color NodeColor(string node) =>
        Resources.FindObjectsOfTypeAll<RectTransform>().First(r => r.name == node && r.gameObject.activeInHierarchy)
            .Find("VisualBackground").GetComponent<Image>().color;
}
