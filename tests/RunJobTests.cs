// Jobs 7-11 (issues 4, 5 and 6), played through the example's commands on the shared game.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Photon.Pun;
using Xunit;

namespace REPOModSkillTree.Tests;

/// <summary>
/// Drives the shared game fixture through scripted commands and checks the log text, the progress
/// file and the Photon state that result. Each test first leaves any run and returns to the menu,
/// then seeds the progress file through Progress. Tests in the same xUnit collection run one after
/// another, so this reset keeps each test from seeing another's credits, levels or queued rewards.
/// Saved reads one field back from disk after the commands have run. HostSendsLevel calls the
/// level-change RPC as if the master client had sent it, which lets a guest see level changes that
/// the scripted commands can't produce.
/// </summary>
[Collection("game")]
public sealed class RunJobTests
{
    /// <summary>
    /// The fixture for the "game" collection, shared with every other test class in that
    /// collection, so anything one test leaves behind is visible to the next.
    /// </summary>
    private readonly GameFixture _game;

    public RunJobTests(GameFixture game) => _game = game;

    /// <summary>
    /// Parses the whole file again on each call, so it reports what was last written to disk rather
    /// than any in-memory balance; GetInt64 throws if the field is missing or not an integer.
    /// </summary>
    private long Saved(string field) =>
        JsonDocument.Parse(File.ReadAllText(_game.ProgressFile)).RootElement.GetProperty(field).GetInt64();

    /// <summary>
    /// Passes the level name, the completed-level count and the game-over flag, in that order,
    /// through the run manager's photon view, as the master client would.
    /// </summary>
    private static void HostSendsLevel(string level, int completed, bool gameOver) =>
        GameStandIn.SendFromMaster(RunManager.instance.GetComponent<RunManagerPUN>().photonView,
            nameof(RunManagerPUN.UpdateLevelRPC), level, completed, gameOver);

    [Fact]
    public void ClearedFloorsBankTheirHaulAtTheCarryRate()
    {
        _game.Run("leave", "menu");
        // A balance of 10K and a carry rate of 140%.
        _game.Progress("\"totalCredits\":10,\"carryRate\":140");

        // The extractions add up to 3000 + 500 + 1500 = 5000 recovered, and 5000 at 140% is 7000,
        // banked as 7K, so the balance goes from 10K to 17K and floor 1 becomes the highest
        // reached.
        string log = _game.Run("newgame", "extract 3000 500", "extract 1500 0", "complete");
        Assert.Contains("Banked 7K from 5000 recovered on cleared floor 1. Balance: 17K.", log);
        Assert.Equal(17, Saved("totalCredits"));
        Assert.Equal(1, Saved("highestFloorReached"));

        // A shop extraction records nothing; less than 1000 pays nothing but the floor still counts.
        log = _game.Run("extract 5000 0", "complete", "extract 900 0", "complete");
        // 900 makes no whole thousand, so nothing is banked, yet the highest floor still rises to
        // 2.
        Assert.Contains("Banked 0K from 900 recovered on cleared floor 2. Balance: 17K.", log);
        Assert.Equal(2, Saved("highestFloorReached"));

        // A failed level and a new run discard the haul.
        log = _game.Run("complete", "extract 4000 0", "fail");
        Assert.Contains("Discarding 4000 unbanked haul from an incomplete floor.", log);
        // A second newgame with 4000 pending drops it, and the new run's completion reports raw=0,
        // so none of the dropped haul carries over; the balance stays at 17K.
        log = _game.Run("newgame", "extract 4000 0", "newgame", "complete");
        Assert.Contains("Discarding 4000 unbanked haul", log);
        Assert.Contains("raw=0,", log);
        Assert.Equal(17, Saved("totalCredits"));

        // As the master client the rate is halved: 5K at 70% is 3K.
        log = _game.Run("host 0 0 0 0 0 0 0 0", "complete", "extract 5000 0", "complete", "leave");
        Assert.Contains("multiplayer=True, appliedCarryRate=70%, credited=3K.", log);
        // The 17K from before plus the 3K credited as host.
        Assert.Equal(20, Saved("totalCredits"));
        Assert.Equal(2, Saved("highestFloorReached")); // leaving a shop clears no floor
    }

    [Fact]
    public void AnUnsavedRewardIsQueuedShownRetriedAndReportedAtClose()
    {
        _game.Run("leave", "menu");
        _game.Progress("\"totalCredits\":5");
        _game.Run("newgame", "extract 3000 0");
        // A directory at the progress file's .tmp path makes every save attempt fail until it is
        // deleted, which keeps the 3K reward in the queue.
        string blocker = _game.ProgressFile + ".tmp";
        Directory.CreateDirectory(blocker);
        try
        {
            string log = _game.Run("complete", "screen");
            Assert.Contains("A cleared-floor reward could not be saved.", log);
            Assert.Contains("GUI box \"SKILL TREE: SAVE FAILED. Keep the game open while saving is retried.\"", log);
            // Seven seconds later the menu label still shows the saved 5K with a SAVE FAILED line,
            // and the file still holds 5, so the queued reward has not been counted yet.
            log = _game.Run("menu", "wait 7", "screen");
            Assert.Contains("\"CREDITS : 5 K\\nSAVE FAILED\" alpha 1", log);
            Assert.Equal(5, Saved("totalCredits"));

            // Closing now would lose it: the plug-in says so when Unity destroys it.
            var plugin = BepInEx.Bootstrap.Chainloader.ManagerObject.GetComponent<Plugin>();
            // OnDestroy is non-public, so it is invoked by reflection on the live plug-in
            // component, and Logged captures what it writes.
            log = _game.Logged(() => typeof(Plugin).GetMethod("OnDestroy", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic).Invoke(plugin, null));
            Assert.Contains("[Error:REPO Skill Tree] The game is closing while cleared-floor rewards are still unsaved.", log);

            Directory.Delete(blocker);
            // With the blocker gone, the retry within the next five seconds saves the reward: 3000
            // banks 3K and the balance goes from 5K to 8K.
            log = _game.Run("wait 5", "screen");
            Assert.Contains("Banked 3K from 3000 recovered on cleared floor 1. Balance: 8K.", log);
            Assert.Contains("\"CREDITS : 8 K\" alpha 1", log);
            // Only the output of the last screen command is checked, so the warning must be gone
            // from the screen as it is now.
            Assert.DoesNotContain("SAVE FAILED", log.Substring(log.LastIndexOf("> screen", StringComparison.Ordinal)));
            Assert.Equal(8, Saved("totalCredits"));
        }
        finally
        {
            // Nothing is left queued for the other tests.
            if (Directory.Exists(blocker)) Directory.Delete(blocker);
            // Runs once the blocker is gone, so the retry can succeed even when an assertion
            // failed partway through the test.
            FloorHaulTracker.RetryUncommittedRewards();
        }
    }

    [Fact]
    public void AGuestBanksItsHaulWhenTheHostMovesOneFloorOnIntoTheShop()
    {
        _game.Run("leave", "menu");
        _game.Progress("\"totalCredits\":0");

        // As a guest, the 4000 recovered on floor 1 is banked when the floor is completed and the
        // host moves on.
        string log = _game.Run("join 0 0 0 0 0 0 0 0", "extract 4000 0", "complete");
        Assert.Contains("Banked 2K from 4000 recovered on cleared floor 1. Balance: 2K.", log);

        // A jump of two floors and a game over both discard the haul.
        _game.Run("complete", "extract 4000 0");
        // The host reports the shop with a completed count of 3, which the guest treats as a jump
        // and not as the next floor, so the pending 4000 is dropped.
        log = _game.Logged(() => HostSendsLevel("Level - Shop", 3, false));
        Assert.Contains("Discarding 4000 unbanked haul", log);
        _game.Run("complete", "extract 4000 0");
        // The game-over flag drops the haul even though the level named is an ordinary level.
        log = _game.Logged(() => HostSendsLevel("Level - Warehouse", 0, true));
        Assert.Contains("Discarding 4000 unbanked haul", log);
        _game.Run("leave");
        // Only the 2K from floor 1 reached the file; both later hauls were dropped.
        Assert.Equal(2, Saved("totalCredits"));
    }

    [Fact]
    public void PermanentLevelsAreAddedToTheNativeLevelsOnce()
    {
        _game.Run("leave", "menu");
        _game.Progress("\"healthLevel\":3,\"staminaLevel\":2");

        // The permanent levels 3 and 2 show up as the native levels of the new run.
        string log = _game.Run("newgame", "wait 0.5", "stats");
        Assert.Contains("health 3, stamina 2, strength 0,", log);
        Assert.Contains("max HP 160,", log);
        // An in-run health item stacks on top: the level goes from 3 to 4 and max HP from 160 to
        // 180, so each health level here is worth 20 max HP.
        log = _game.Run("item health", "stats");
        Assert.Contains("health 4, stamina 2,", log);
        Assert.Contains("max HP 180,", log);

        // The level change saves; loading that save does not add the permanent levels again.
        log = _game.Run("complete", "menu", "loadgame", "wait 0.5", "stats");
        Assert.Contains("health 4, stamina 2,", log);
        Assert.Contains("max HP 180,", log);
    }

    [Fact]
    public void ANewGameRefillsHpOnceAndAGameOverResetsTheMarker()
    {
        _game.Run("leave", "menu");
        _game.Progress("\"healthLevel\":3,\"healthAppliedLevel\":3");

        string log = _game.Run("newgame", "wait 0.5", "stats");
        // The new game fills HP to the full 160 and leaves the saved marker at 3.
        Assert.Contains("max HP 160, HP 160;", log);
        Assert.Equal(3, Saved("healthAppliedLevel"));

        // Hurt, the player keeps its HP on the next level and in the loaded save.
        PlayerAvatar.instance.GetPlayerHealth().UpdateHealthRPC(50, 160, false, false);
        log = _game.Run("complete", "wait 0.5", "stats", "menu", "loadgame", "wait 0.5", "stats");
        Assert.DoesNotContain("Applied new-game Health refill", log);
        // Counts the stats lines that read HP 50 out of 160: one for the next level and one after
        // the reload, so neither step refilled HP.
        Assert.Equal(2, log.Split("max HP 160, HP 50;").Length - 1);

        // A game over (a failed level, then the arena failed) starts a new run that is refilled again.
        log = _game.Run("fail", "fail", "wait 0.5", "stats");
        Assert.Contains("Reset current-HP bonus marker for a new game save (previously applied level 3).", log);
        Assert.Contains("max HP 160, HP 160;", log);
        // After the reset and the refill, the marker is back at 3.
        Assert.Equal(3, Saved("healthAppliedLevel"));
    }

    [Fact]
    public void TheHostPublishesAppliesThePeersLevelsAndPushesOnce()
    {
        _game.Run("leave", "menu");
        _game.Progress("\"staminaLevel\":1");
        _game.Run("newgame", "menu", "loadgame");
        // The delta-sync count before hosting, so the test can check that hosting pushes exactly
        // once.
        int pushes = PunManager.instance.syncAllDictionariesDeltaCount;

        // The eight numbers after host are the peer's levels, read back as health 1, stamina 2, …,
        // extra jump 1.
        string log = _game.Run("host 1 2 0 0 0 0 1 0", "wait 3", "stats");
        Assert.Contains("peer health 1, stamina 2, strength 0, range 0, crouch rest 0, speed 0, extra jump 1,", log);
        Assert.Equal(pushes + 1, PunManager.instance.syncAllDictionariesDeltaCount);
        // Its own levels and the loaded save's origin (Continue) are published for the peers.
        Assert.Equal(new[] { 1, 0, 1, 0, 0, 0, 0, 0, 0 }, PhotonNetwork.LocalPlayer.CustomProperties["repoSkillTreeLevelsV1"]);
        Assert.Equal((int)UpgradeSaveOrigin.Continue, PhotonNetwork.CurrentRoom.CustomProperties["repoSkillTreeSaveOriginV1"]);
        _game.Run("leave");
    }

    [Fact]
    public void AGuestAppliesItsOwnLevelsAfterTheHostsStatsAndRaisesItsMaxHp()
    {
        _game.Run("leave", "menu");
        _game.Progress("\"healthLevel\":3,\"staminaLevel\":2");
        // The number of RPCs sent before joining, so only the RPCs sent since then are searched.
        int sent = PhotonNetwork.SentRpcs.Count;

        // The host's stats (its own 1 and 1, the guest's 0) arrive after the guest spawned.
        string log = _game.Run("join 1 1 0 0 0 0 0 0", "wait 2", "stats", "leave");
        Assert.Contains("  health 3, stamina 2, strength 0,", log);
        Assert.Contains("max HP 160,", log);
        Assert.Contains("peer health 1, stamina 1, strength 0,", log);
        Assert.DoesNotContain("Invalid saved", log);
        // The guest sent a health RPC whose second argument, the maximum, is 160, so its own
        // health level 3 raised its max HP after the host's stats had arrived.
        Assert.Contains(PhotonNetwork.SentRpcs.Skip(sent), r => r.Method == "UpdateHealthRPC" && (int)r.Args[1] == 160);
    }

    [Fact]
    public void AGuestOfAHostWithoutTheModIsWarnedAfterEightSeconds()
    {
        _game.Run("leave", "menu");
        const string box = "GUI box \"SKILL TREE: host MOD required; permanent bonuses will not be added.\"";

        // No warning after six seconds; two seconds more make eight, and then the box and the log
        // line appear.
        Assert.DoesNotContain(box, _game.Run("join nomod", "wait 6", "screen"));
        string log = _game.Run("wait 2", "screen");
        Assert.Contains(box, log);
        Assert.Contains("The host has not published a compatible Skill Tree MOD protocol.", log);
        // Leaving the room removes the box.
        Assert.DoesNotContain(box, _game.Run("leave", "screen"));
    }

    [Fact]
    public void BuyingOnTheUpgradesPageIsSinglePlayerOnlyInARoom()
    {
        _game.Run("leave", "tutorial", "menu");
        _game.Progress("\"totalCredits\":1000");

        // Hosts a room without the mod, opens the upgrades page through its entry, then hovers and
        // clicks the tier-1 health node.
        string log = _game.Run("host nomod", "wait 7", "click REPOModSkillTree_UpgradeEntry",
            "hover Node_tier1_hp_up", "screen", "click Node_tier1_hp_up", "leave");
        Assert.Contains("\"SINGLE PLAYER ONLY\" alpha 1 (NodeStatus)", log);
        Assert.DoesNotContain("Purchased", log);
        // The click in a room neither made a purchase nor spent any of the 1000 credits.
        Assert.Equal(1000, Saved("totalCredits"));
    }
}
