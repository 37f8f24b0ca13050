// The rules of issues 2 and 3: CreditMath, MenuPageIdAllocator, node availability and its lock
// messages, the stat ordinal and the load migrations, called in process.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace REPOModSkillTree.Tests;

/// <summary>
/// Shares the one game started by GameFixture with every test in the "game" collection, and
/// parallel runs are off, so these tests take turns with the same state: each one loads its own
/// progress file first, and the availability test also leaves any room before and after.
/// </summary>
[Collection("game")]
public sealed class MenuRuleTests
{
    private readonly GameFixture _game;

    public MenuRuleTests(GameFixture game) => _game = game;

    /// <summary>
    /// The asserts expect the raw amount to be cut to whole thousands and floored at zero: 12345
    /// gives 12, and -5000 gives 0, not a negative.
    /// </summary>
    [Theory]
    [InlineData(12345, 12)]
    [InlineData(-5000, 0)]
    public void RecoveredAmountIsTruncatedToWholeK(long raw, long k) =>
        Assert.Equal(k, CreditMath.RecoveredAmountToK(raw));

    /// <summary>
    /// The asserts pin the carry rate to the range 100 to 200, then take 12345 as 12 K: 12 at 150%
    /// gives 18, and 500 is clamped to 200, so 12 at 200% gives 24.
    /// </summary>
    [Fact]
    public void CarryCreditsUseTheClampedRateAndHalfOfItInMultiplayer()
    {
        Assert.Equal(100, CreditMath.NormalizeCarryRate(40));
        Assert.Equal(160, CreditMath.NormalizeCarryRate(160));
        Assert.Equal(200, CreditMath.NormalizeCarryRate(260));
        Assert.Equal(18, CreditMath.CalculateCarryCredits(12345, 150));
        Assert.Equal(24, CreditMath.CalculateCarryCredits(12345, 500));
        // In multiplayer the rate is clamped first and then halved: 140 gives 70, 20 is raised to
        // 100 and gives 50, and 260 is lowered to 200 and gives 100.
        Assert.Equal(70, CreditMath.GetMultiplayerCarryRate(140));
        Assert.Equal(50, CreditMath.GetMultiplayerCarryRate(20));
        Assert.Equal(100, CreditMath.GetMultiplayerCarryRate(260));
        // 12 K at 65%: 7.8 K, floored.
        Assert.Equal(7, CreditMath.CalculateMultiplayerCarryCredits(12345, 130));
    }

    /// <summary>
    /// {0,1,3} gives 2 because 2 is the first gap; in the second case the negative ids and the
    /// duplicate 0 and 1 do not move the answer off 2.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 1, 3 }, 2)]
    [InlineData(new[] { -1, -2, 0, 0, 1, 1 }, 2)]
    public void PageIdIsTheSmallestFreeNonNegativeId(int[] reserved, int expected) =>
        Assert.Equal(expected, MenuPageIdAllocator.FindAvailable(reserved));

    [Fact]
    public void PageIdAllocatorRefusesNull() =>
        Assert.Throws<ArgumentNullException>(() => MenuPageIdAllocator.FindAvailable(null));

    // Each case meets every check before the one it names, so the first unmet check must win.
    [Theory]
    [InlineData("host", "tier1_hp_up", 0, 0, 0, "tier1_hp_up", "SinglePlayerOnly", null)]
    [InlineData("", "tier1_hp_up", 0, 0, 10, "tier1_hp_up", "Owned", null)]
    [InlineData("", "", 0, 0, 10, "tier2_hp_up_ii", "MaximumReached", null)]
    [InlineData("", "", 1, 500, 0, "tier1_hp_up", "Locked", "UNLOCK AT FLOOR 2\nHIGHEST FLOOR: 1")]
    [InlineData("", "", 4, 0, 0, "tier2_hp_up_ii", "Locked", "UNLOCK AT FLOOR 5\nHIGHEST FLOOR: 4")]
    [InlineData("", "", 5, 0, 0, "both", "Locked", "REQUIRES HP UP")]
    [InlineData("", "tier1_hp_up", 5, 0, 0, "tier2_crouch_stamina_recovery", "Locked", "PURCHASE 2 TIER 1 NODE(S)")]
    [InlineData("", "tier1_hp_up,tier1_stamina_up", 5, 1499, 0, "tier2_crouch_stamina_recovery", "InsufficientCredits", null)]
    [InlineData("", "tier1_hp_up,tier1_stamina_up", 5, 1500, 0, "tier2_crouch_stamina_recovery", "Available", null)]
    public void AvailabilityChecksRunInOrderAndTheLockSaysWhich(string room, string owned, int floor, long credits,
        int health, string nodeId, string expected, string lockDescription)
    {
        // A node with both a prerequisite and a previous-tier count (the catalog has none).
        var both = new UpgradeNodeDefinition("both", "BOTH", "B", "E", 2, 10, requiredFloor: 5,
            stat: PermanentUpgradeStat.Strength, maximumLevel: 4, prerequisiteNodeIds: ["tier1_hp_up"],
            requiredPreviousTierPurchases: 2);
        // "both" picks the local definition above; any other id must match exactly one catalog
        // node, or Single throws.
        UpgradeNodeDefinition node = nodeId == "both" ? both : UpgradeNodeCatalog.All.Single(n => n.Id == nodeId);
        // Turns "a,b" into "a","b" so the list can sit inside the JSON array; an empty list gives
        // [].
        string ids = owned.Length == 0 ? "" : "\"" + owned.Replace(",", "\",\"") + "\"";
        // Leaves any room a previous test may have joined, so the single-player check starts from
        // a known state.
        _game.Run("leave");
        _game.LoadProgress($"{{\"version\":7,\"totalCredits\":{credits},\"highestFloorReached\":{floor}," +
                           $"\"healthLevel\":{health},\"purchasedNodeIds\":[{ids}]}}");
        // Joining "host" makes the first case fail on SinglePlayerOnly before any of the progress
        // fields are looked at.
        if (room.Length > 0) _game.Run(room);
        try
        {
            // Floor 1 with 500 credits still reads Locked, and 1499 against 1500 reads
            // InsufficientCredits, which shows the lock checks come before the credit check.
            Assert.Equal(expected, UpgradeNodeService.GetAvailability(node).ToString());
            if (lockDescription != null) Assert.Equal(lockDescription, UpgradeNodeService.GetLockDescription(node));
        }
        finally { _game.Run("leave"); }
    }

    /// <summary>
    /// The prerequisite id is not in the catalog, and floor 5 meets the required floor, so the lock
    /// text falls back to the raw id.
    /// </summary>
    [Fact]
    public void LockDescriptionFallsBackToTheRawIdOfAnUnknownPrerequisite()
    {
        _game.LoadProgress("{\"version\":7,\"highestFloorReached\":5}");
        var node = new UpgradeNodeDefinition("x", "X", "X", "E", 2, 10, requiredFloor: 5,
            stat: PermanentUpgradeStat.Range, maximumLevel: 2, prerequisiteNodeIds: ["missing_node"]);
        Assert.Equal("REQUIRES missing_node", UpgradeNodeService.GetLockDescription(node));
    }

    [Fact]
    public void StatOrdinalCountsNodesOfTheSameStatInCatalogOrder()
    {
        Assert.Equal(3, UpgradeNodeCatalog.GetStatOrdinal(UpgradeNodeCatalog.HpUpIII));
        Assert.Equal(1, UpgradeNodeCatalog.GetStatOrdinal(UpgradeNodeCatalog.StaminaUp));
        Assert.Equal(4, UpgradeNodeCatalog.GetStatOrdinal(UpgradeNodeCatalog.StrengthUpIV));
        Assert.Equal(5, UpgradeNodeCatalog.GetStatOrdinal(UpgradeNodeCatalog.CarryRateUpV));
        // The node is not in the catalog, so its ordinal is 0 even though it shares the Health
        // stat with catalog nodes.
        var stranger = new UpgradeNodeDefinition("stranger", "S", "S", "E", 1, 1, 0, PermanentUpgradeStat.Health, 10);
        Assert.Equal(0, UpgradeNodeCatalog.GetStatOrdinal(stranger));
    }

    // A tier 1 flag without its level gets level 1; a level without its flag gets the flag.
    [Theory]
    [InlineData("tier1_hp_up", "healthLevel", 0, 1)]
    [InlineData("tier1_stamina_up", "staminaLevel", 0, 1)]
    [InlineData("", "healthLevel", 3, 3)]
    [InlineData("", "staminaLevel", 3, 3)]
    public void LoadKeepsPurchaseFlagsAndLevelsInStep(string flag, string levelField, int level, int expectedLevel)
    {
        string flags = flag.Length > 0 ? "\"" + flag + "\"" : "";
        // Load writes this JSON, runs the plug-in's load, and parses the file as the load left it;
        // a flag with level 0 expects level 1, and level 3 with no flag expects the flag to be
        // added.
        JsonElement file = Load($"{{\"version\":7,\"{levelField}\":{level},\"purchasedNodeIds\":[{flags}]}}", out _);
        Assert.Equal(expectedLevel, file.GetProperty(levelField).GetInt32());
        string node = levelField == "healthLevel" ? "tier1_hp_up" : "tier1_stamina_up";
        Assert.Equal(new[] { node }, file.GetProperty("purchasedNodeIds").EnumerateArray().Select(e => e.GetString()));
        // Checks the purchase in memory as well as in the rewritten file.
        Assert.True(CreditDataStore.IsNodePurchased(node));
    }

    [Theory]
    [InlineData(2, 4, 4, 0)]
    [InlineData(3, 4, 4, 4)]
    [InlineData(7, 2, 9, 2)]
    public void AppliedHealthMarkerIsResetBeforeSchema3AndNeverAboveTheLevel(int version, int level, int applied, int expectedApplied)
    {
        // Version 2 resets the applied marker of 4 to 0, leaving 4 pending; version 3 keeps it,
        // leaving 0; version 7 caps 9 at the level of 2, leaving 0.
        JsonElement file = Load($"{{\"version\":{version},\"healthLevel\":{level},\"healthAppliedLevel\":{applied}}}", out _);
        Assert.Equal(expectedApplied, file.GetProperty("healthAppliedLevel").GetInt32());
        Assert.Equal(level - expectedApplied, CreditDataStore.PendingHealthLevels);
    }

    // Schema 6 forces a rewrite, so the corrected values reach the file.
    [Theory]
    [InlineData(-5, 0, 0, 100, true)]
    [InlineData(7, -20, 7, 100, false)]
    [InlineData(7, 250, 7, 200, false)]
    [InlineData(7, 140, 7, 140, false)]
    public void NegativeCreditsAndOutOfRangeCarryRatesAreCorrected(long credits, int carry, long expectedCredits,
        int expectedCarry, bool warns)
    {
        // At schema 6 a credit total of -5 becomes 0 and logs the warning; a carry rate of -20
        // becomes 100 and 250 becomes 200, while 140 and a credit total of 7 stay as they are.
        JsonElement file = Load($"{{\"version\":6,\"totalCredits\":{credits},\"carryRate\":{carry}}}", out string log);
        Assert.Equal(expectedCredits, file.GetProperty("totalCredits").GetInt64());
        Assert.Equal(expectedCarry, file.GetProperty("carryRate").GetInt32());
        Assert.Equal(expectedCredits, CreditDataStore.TotalCredits);
        Assert.Equal(warns, log.Contains("[Warning:REPO Skill Tree] Saved totalCredits was negative; using 0K."));
    }

    /// <summary>
    /// Marks the output length before loading, so the log holds only what this one load printed.
    /// </summary>
    private JsonElement Load(string json, out string log)
    {
        int mark = _game.Output.Length;
        _game.LoadProgress(json);
        log = _game.Output.Substring(mark);
        return JsonDocument.Parse(File.ReadAllText(_game.ProgressFile)).RootElement;
    }
}
