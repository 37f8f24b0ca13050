// The rules behind jobs 7-11: the reward queue, the overflow guards, EnsureLevel's markers, the
// load path, the peer report checks and the save origin after a host restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

namespace REPOModSkillTree.Tests;

/// <summary>
/// Calls the plug-in's static parts directly, not through commands, to pin down the rules behind
/// run behaviour. These cover order and overflow in the reward queue, the native-level
/// synchroniser's arithmetic and markers, loading a save that lacks markers, checks on a peer's
/// published levels, and the save origin after a host restart. Tests still seed progress and reset
/// the run through the shared fixture, and they clean up in finally blocks or reset the tracker, so
/// queued rewards and pending hauls don't reach later tests. SaveDictionaries uses reflection to
/// reach the game's private map of save dictionaries, where the marker dictionaries are read and
/// edited.
/// </summary>
[Collection("game")]
public sealed class RunRuleTests
{
    private readonly GameFixture _game;

    public RunRuleTests(GameFixture game) => _game = game;

    /// <summary>The game's save dictionaries, where the plug-in keeps its markers.</summary>
    private static SortedDictionary<string, Dictionary<string, int>> SaveDictionaries() =>
        (SortedDictionary<string, Dictionary<string, int>>)typeof(StatsManager)
            .GetField("dictionaryOfDictionaries", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(StatsManager.instance);

    [Fact]
    public void RewardsAreBankedInOrderAndAFailingHeadHoldsBackTheRest()
    {
        _game.Run("leave", "menu");
        // One below long.MaxValue, so adding the 5K reward overflows.
        _game.Progress("\"totalCredits\":9223372036854775806");
        string retried;
        try
        {
            string log = _game.Logged(() =>
            {
                FloorHaulTracker.RecordSuccessfulExtraction(5000);
                FloorHaulTracker.CompleteSuccessfulFloor(3, false); // 5K would overflow the balance
                FloorHaulTracker.RecordSuccessfulExtraction(1000);
                FloorHaulTracker.CompleteSuccessfulFloor(4, false); // 1K would fit, but waits behind it
            });
            Assert.Contains("Credit total overflow; refusing to update saved balance.", log);
            Assert.True(FloorHaulTracker.HasUncommittedRewards);
            // Neither reward is applied: the balance is unchanged, and the highest floor stays 0
            // because the blocked head also holds back floor 4.
            Assert.Equal(long.MaxValue - 1, CreditDataStore.TotalCredits);
            Assert.Equal(0, CreditDataStore.HighestFloorReached);
        }
        finally
        {
            // With the balance at 0, the retry banks both rewards in order, 5K and then 1K, ending
            // at 6K with floor 4 as the highest.
            _game.Progress("\"totalCredits\":0");
            retried = _game.Logged(FloorHaulTracker.RetryUncommittedRewards);
        }
        Assert.Matches(new Regex(@"Banked 5K from 5000 recovered on cleared floor 3\. Balance: 5K\.[\s\S]*" +
                                 @"Banked 1K from 1000 recovered on cleared floor 4\. Balance: 6K\."), retried);
        Assert.False(FloorHaulTracker.HasUncommittedRewards);
        Assert.Equal(4, CreditDataStore.HighestFloorReached);
    }

    [Fact]
    public void AnOverflowingHaulDropsTheFloorsWholePendingHaul()
    {
        // Starts from an empty pending haul.
        FloorHaulTracker.ResetForNewRun();
        string log = _game.Logged(() =>
        {
            FloorHaulTracker.RecordSuccessfulExtraction(long.MaxValue);
            // long.MaxValue plus 1 overflows, so the whole pending amount, the earlier
            // long.MaxValue included, drops to 0, and the next extraction counts from zero.
            FloorHaulTracker.RecordSuccessfulExtraction(1);
        });
        Assert.Contains("Extracted haul overflow; discarding this floor's unbanked haul.", log);
        Assert.Equal(0, FloorHaulTracker.PendingRawRecovered);
        FloorHaulTracker.RecordSuccessfulExtraction(2000);
        Assert.Equal(2000, FloorHaulTracker.PendingRawRecovered);
        // Leaves no pending haul for the next test.
        FloorHaulTracker.ResetForNewRun();
    }

    [Fact]
    public void EnsureLevelReplacesWhatItAddedAndLeavesAnInvalidMarkerAlone()
    {
        _game.Run("leave", "menu");
        _game.Progress("\"healthLevel\":5");
        StatsManager stats = StatsManager.instance;
        // Both marker dictionaries are keyed by player id and named after the native upgrade, with
        // a plug-in prefix.
        Dictionary<string, int> applied = SaveDictionaries()["repoSkillTreeApplied_playerUpgradeHealth"];
        Dictionary<string, int> legacy = SaveDictionaries()["repoSkillTreeLegacy_playerUpgradeHealth"];

        // Permanent 5, legacy 2, applied 1, current 7: 7 - 1 + (5 - 2) = 9, and a second call keeps 9.
        stats.playerUpgradeHealth["rule-player"] = 7;
        legacy["rule-player"] = 2;
        applied["rule-player"] = 1;
        NativeUpgradeLevelSynchronizer.EnsureHealthLevel(stats, "rule-player");
        // The second call sees applied 3 and current 9: 9 - 3 + (5 - 2) = 9, so repeating the call
        // adds nothing.
        NativeUpgradeLevelSynchronizer.EnsureHealthLevel(stats, "rule-player");
        Assert.Equal(9, stats.playerUpgradeHealth["rule-player"]);
        Assert.Equal(3, applied["rule-player"]);

        // More applied than the native level holds: the native level is kept.
        stats.playerUpgradeHealth["rule-broken"] = 1;
        legacy["rule-broken"] = 0;
        applied["rule-broken"] = 2;
        // Subtracting applied 2 from native 1 would give -1, so the call logs the marker as
        // invalid and leaves the level at 1.
        string log = _game.Logged(() => NativeUpgradeLevelSynchronizer.EnsureHealthLevel(stats, "rule-broken"));
        Assert.Contains("Invalid saved Health MOD marker for rule-broken; preserving the native level.", log);
        Assert.Equal(1, stats.playerUpgradeHealth["rule-broken"]);
    }

    [Fact]
    public void LoadingASaveFromBeforeTheMarkersKeepsItsNativeLevels()
    {
        _game.Run("leave", "menu");
        _game.Progress("\"healthLevel\":3,\"staminaLevel\":2");
        _game.Run("newgame", "wait 0.5");

        // Saved as a version without markers would save; this session's markers stay in memory.
        SortedDictionary<string, Dictionary<string, int>> dictionaries = SaveDictionaries();
        var markers = dictionaries.Where(p => p.Key.StartsWith("repoSkillTree", StringComparison.Ordinal)).ToList();
        foreach (var marker in markers) dictionaries.Remove(marker.Key);
        // Writes the save with the markers removed, then adds them back, so the in-memory state is
        // as it was.
        StatsManager.instance.SaveGame(StatsManager.instance.saveFileCurrent);
        foreach (var marker in markers) dictionaries.Add(marker.Key, marker.Value);

        // The reloaded file has no markers, so the native levels 3 and 2 are kept as they are and
        // the permanent levels are not added on top.
        string log = _game.Run("menu", "loadgame", "wait 0.5", "stats");
        Assert.Contains("Preserving unmarked existing Health level for 76561190000000001; the first 3 permanent levels", log);
        Assert.Contains("Preserving unmarked existing Stamina level for 76561190000000001; the first 2 permanent levels", log);
        Assert.Contains("health 3, stamina 2, strength 0,", log);
    }

    [Fact]
    public void APeersReportNeedsVersionOneAndEightLevelsInRange()
    {
        _game.Run("leave", "menu", "newgame", "host nomod");
        Player peer = PhotonNetwork.PlayerListOthers[0];
        // Publishes the report as the peer's property, then reads it back by user id.
        bool Reads(object report, out int[] levels)
        {
            peer.SetCustomProperties(new Hashtable { { "repoSkillTreeLevelsV1", report } });
            return UpgradeMultiplayerSync.TryGetLevels(peer.UserId, out levels);
        }

        // Health 10 and stamina 11 are accepted, and the version element is left out of the levels
        // returned.
        Assert.True(Reads(new[] { 1, 10, 11, 4, 2, 1, 2, 1, 1 }, out int[] levels));
        Assert.Equal(new[] { 10, 11, 4, 2, 1, 2, 1, 1 }, levels);
        string log = _game.Logged(() =>
        {
            // Rejected: too few or too many elements, version 2, health 11, a negative last level,
            // and a string where an int array is expected.
            Assert.False(Reads(new[] { 1, 0, 0, 0, 0, 0, 0, 0 }, out _));
            Assert.False(Reads(new[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, out _));
            Assert.False(Reads(new[] { 2, 0, 0, 0, 0, 0, 0, 0, 0 }, out _));
            Assert.False(Reads(new[] { 1, 11, 0, 0, 0, 0, 0, 0, 0 }, out _));
            Assert.False(Reads(new[] { 1, 0, 0, 0, 0, 0, 0, 0, -1 }, out _));
            Assert.False(Reads("1,0,0,0,0,0,0,0,0", out _));
        });
        // Six rejections produce a single warning for this player.
        Assert.Single(Regex.Matches(log, "Ignoring invalid Skill Tree upgrade levels from player 2\\."));
        _game.Run("leave");
    }

    [Fact]
    public void AfterAHostRestartTheOriginIsNewGameUntilTheRoomShowsNewGame()
    {
        _game.Run("leave", "menu", "host nomod");
        Room room = PhotonNetwork.CurrentRoom;
        UpgradeSaveOrigin Origin()
        {
            Assert.True(UpgradeMultiplayerSync.TryGetSaveOrigin(out UpgradeSaveOrigin origin));
            return origin;
        }
        void RoomShows(UpgradeSaveOrigin origin) =>
            room.SetCustomProperties(new Hashtable { { "repoSkillTreeSaveOriginV1", (int)origin } });

        RoomShows(UpgradeSaveOrigin.Continue);
        Assert.Equal(UpgradeSaveOrigin.Continue, Origin());
        // Right after the restart, the Continue still shown by the room is read as NewGame.
        UpgradeMultiplayerSync.OnHostRunRestarted();
        Assert.Equal(UpgradeSaveOrigin.NewGame, Origin());
        RoomShows(UpgradeSaveOrigin.NewGame);
        Assert.Equal(UpgradeSaveOrigin.NewGame, Origin());
        // The restart is over once the room showed it: a later Continue is read as it is.
        RoomShows(UpgradeSaveOrigin.Continue);
        Assert.Equal(UpgradeSaveOrigin.Continue, Origin());
        _game.Run("leave");
    }
}
