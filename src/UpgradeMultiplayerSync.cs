using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOModSkillTree;

/// <summary>
/// Whether the run started from a new game or a loaded save. The load page selects ExistingSave and
/// the room property is read back as Continue: the two names are one value.
/// </summary>
internal enum UpgradeSaveOrigin
{
    Unknown,
    NewGame,
    ExistingSave,
    Continue = ExistingSave
}

internal static class UpgradeMultiplayerSync
{
    /// <summary>
    /// The V1 suffix and ProtocolVersion both version the format; a peer with a different format is
    /// treated as lacking the add-on.
    /// </summary>
    private const string LevelsKey = "repoSkillTreeLevelsV1";
    private const string OriginKey = "repoSkillTreeSaveOriginV1";
    private const int ProtocolVersion = 1;
    /// <summary>
    /// Upper bound for each upgrade slot, in order. A peer's report must have exactly one value per
    /// entry, each from 0 to this maximum, or the whole report is rejected.
    /// </summary>
    private static readonly int[] MaximumLevels =
    {
        UpgradeNodeCatalog.MaximumHealthLevel, UpgradeNodeCatalog.MaximumStaminaLevel,
        UpgradeNodeCatalog.MaximumStrengthLevel, UpgradeNodeCatalog.MaximumRangeLevel,
        UpgradeNodeCatalog.MaximumCrouchStaminaRecoveryLevel, UpgradeNodeCatalog.MaximumSpeedLevel,
        UpgradeNodeCatalog.MaximumExtraJumpLevel, UpgradeNodeCatalog.MaximumMapPlayerCountLevel
    };
    private static readonly HashSet<int> InvalidPlayerWarnings = new();
    private static UpgradeSaveOrigin _selectedOrigin;
    private static Room _room;
    private static float _joinedAt;
    private static float _nextUpdate;
    private static bool _hostWarningLogged;
    private static bool _receivingStats;
    private static bool _hostStatsChanged;
    private static string _restartedRoomName;
    private static bool _publishRestartOrigin;
    private static string _pendingRestartRoomName;
    private static int _pendingRestartTimestamp;

    internal static bool ShowHostRequiredWarning { get; private set; }
    internal static bool IsKnownNewGame
    {
        get { return TryGetSaveOrigin(out var origin) && origin == UpgradeSaveOrigin.NewGame; }
    }

    internal static void SelectOrigin(UpgradeSaveOrigin origin)
    {
        _selectedOrigin = origin;
        _restartedRoomName = null;
        _publishRestartOrigin = false;
        _pendingRestartRoomName = null;
    }

    /// <summary>
    /// Only the master client publishes the restart origin. _restartedRoomName makes this client
    /// report NewGame until the room property shows NewGame.
    /// </summary>
    internal static void OnHostRunRestarted()
    {
        _selectedOrigin = UpgradeSaveOrigin.NewGame;
        _restartedRoomName = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.Name : null;
        _publishRestartOrigin = !string.IsNullOrEmpty(_restartedRoomName) && PhotonNetwork.IsMasterClient;

        // Reset the saved current-HP marker during the game-over action.
        if (!CreditDataStore.ResetHealthBonusForNewGame())
        {
            Plugin.Logger.LogError("Could not reset the current-HP marker after game over.");
        }
    }

    internal static void OnGuestRunRestarted(PhotonMessageInfo info)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
            || string.IsNullOrEmpty(PhotonNetwork.CurrentRoom.Name))
        {
            Plugin.Logger.LogError("Cannot identify the multiplayer room after game over; preserving current HP.");
            return;
        }

        var roomName = PhotonNetwork.CurrentRoom.Name;
        var timestamp = info.SentServerTimestamp;
        // The unchecked subtraction compares server timestamps correctly across int wraparound.
        // Only a newer restart for the same room replaces the pending one, so a late or repeated
        // RPC cannot roll it back.
        if (_pendingRestartRoomName != roomName || unchecked(timestamp - _pendingRestartTimestamp) > 0)
        {
            _pendingRestartRoomName = roomName;
            _pendingRestartTimestamp = timestamp;
        }
        TryPrepareGuestRestart();
    }

    private static void TryPrepareGuestRestart()
    {
        // The guest waits until the host publishes compatible levels; Update calls this again
        // every second until it succeeds.
        if (string.IsNullOrEmpty(_pendingRestartRoomName) || !IsHostAvailable())
        {
            return;
        }

        var roomName = _pendingRestartRoomName;
        if (!CreditDataStore.PrepareHealthBonusForMultiplayerRestart(
            roomName, _pendingRestartTimestamp, out var isNewRestart))
        {
            Plugin.Logger.LogError("Could not save the multiplayer restart HP marker; retrying.");
            return;
        }

        _pendingRestartRoomName = null;
        // The restart origin is overridden locally only when a marker was actually reset.
        if (isNewRestart)
        {
            _restartedRoomName = roomName;
        }
    }

    internal static void BeginStatsSync() { _receivingStats = true; }
    /// <summary>
    /// Sync data can arrive in chunks; levels are held back until the final chunk so partial stats
    /// are never read.
    /// </summary>
    internal static void EndStatsSync(bool finalChunk) { if (finalChunk) _receivingStats = false; }
    internal static void MarkHostStatsChanged()
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            _hostStatsChanged = true;
        }
    }

    internal static void Update()
    {
        // Leaving a room clears all per-room state so none of it carries into the next room.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            _room = null;
            _receivingStats = false;
            _hostStatsChanged = false;
            _hostWarningLogged = false;
            _restartedRoomName = null;
            _publishRestartOrigin = false;
            _pendingRestartRoomName = null;
            ShowHostRequiredWarning = false;
            return;
        }

        if (!ReferenceEquals(_room, PhotonNetwork.CurrentRoom))
        {
            _room = PhotonNetwork.CurrentRoom;
            _joinedAt = Time.unscaledTime;
            _nextUpdate = 0f;
            _receivingStats = false;
            _hostWarningLogged = false;
            InvalidPlayerWarnings.Clear();
            // A pending restart survives only a reconnect to the same room name.
            if (_pendingRestartRoomName != _room.Name)
            {
                _pendingRestartRoomName = null;
            }
        }
        if (Time.unscaledTime < _nextUpdate)
        {
            return;
        }
        // Properties are published at most once per second to limit network traffic.
        _nextUpdate = Time.unscaledTime + 1f;
        PublishLocalLevels();
        PublishSaveOrigin();

        var hostAvailable = IsHostAvailable();
        if (!PhotonNetwork.IsMasterClient && hostAvailable)
        {
            TryPrepareGuestRestart();
        }
        // The 8-second grace period after joining gives the host time to publish before the
        // warning is shown.
        ShowHostRequiredWarning = !PhotonNetwork.IsMasterClient && !hostAvailable
            && Time.unscaledTime - _joinedAt >= 8f;
        if (ShowHostRequiredWarning && !_hostWarningLogged)
        {
            _hostWarningLogged = true;
            Plugin.Logger.LogWarning("The host has not published a compatible Skill Tree MOD protocol. Permanent upgrades will not be added by this guest.");
        }

        // Levels are applied only once the host protocol is confirmed and native stats are fully
        // synced; otherwise incoming sync data could overwrite them or they could land on stale
        // data.
        if (!hostAvailable || _receivingStats || StatsManager.instance == null
            || GameDirector.instance == null || !AreGuestStatsReady())
        {
            return;
        }
        if (PhotonNetwork.IsMasterClient)
        {
            var players = SemiFunc.PlayerGetList();
            if (players == null)
            {
                return;
            }
            foreach (var player in players)
            {
                if (player != null)
                {
                    NativeUpgradeLevelSynchronizer.EnsureAllLevels(StatsManager.instance, SemiFunc.PlayerGetSteamID(player));
                }
            }
            // Only the master client sends changed dictionaries, and at most once per tick after a
            // change was flagged.
            if (_hostStatsChanged && PunManager.instance != null)
            {
                _hostStatsChanged = false;
                PunManager.instance.SyncAllDictionariesDelta();
            }
        }
        else if (PlayerAvatar.instance != null)
        {
            NativeUpgradeLevelSynchronizer.EnsureAllLevels(
                StatsManager.instance, SemiFunc.PlayerGetSteamID(PlayerAvatar.instance));
        }
        PermanentCurrentHealthBonusPatch.RefreshLocalMultiplayerMaxHealth();
    }

    internal static bool TryGetLevels(string steamId, out int[] levels)
    {
        levels = null;
        if (string.IsNullOrEmpty(steamId))
        {
            return false;
        }
        if (!SemiFunc.IsMultiplayer())
        {
            levels = NativeUpgradeLevelSynchronizer.GetLocalLevels();
            return true;
        }
        if (!PhotonNetwork.InRoom || !IsHostAvailable() || _receivingStats || !AreGuestStatsReady())
        {
            return false;
        }
        var localPlayer = PlayerAvatar.instance;
        if (localPlayer != null && SemiFunc.PlayerGetSteamID(localPlayer) == steamId)
        {
            levels = NativeUpgradeLevelSynchronizer.GetLocalLevels();
            return true;
        }
        // Only the host reads other players' levels; a guest sees only its own.
        if (!PhotonNetwork.IsMasterClient || GameDirector.instance == null)
        {
            return false;
        }
        var roster = SemiFunc.PlayerGetList();
        if (roster == null)
        {
            return false;
        }
        foreach (var player in roster)
            if (player != null && SemiFunc.PlayerGetSteamID(player) == steamId)
                return TryReadLevels(player.photonView != null ? player.photonView.Owner : null, out levels);
        return false;
    }

    internal static bool TryGetSaveOrigin(out UpgradeSaveOrigin origin)
    {
        origin = UpgradeSaveOrigin.Unknown;
        if (!SemiFunc.IsMultiplayer())
        {
            origin = _selectedOrigin;
            return origin != UpgradeSaveOrigin.Unknown;
        }
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !IsHostAvailable())
        {
            return false;
        }
        if (!string.IsNullOrEmpty(_restartedRoomName)
            && PhotonNetwork.CurrentRoom.Name == _restartedRoomName)
        {
            // While the host has not yet published NewGame after a restart, NewGame is reported
            // locally so the stale Continue value is ignored.
            var stillPublished = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(OriginKey, out var restartedValue)
                && restartedValue is int restartedInt && restartedInt == (int)UpgradeSaveOrigin.NewGame;
            if (!stillPublished)
            {
                origin = UpgradeSaveOrigin.NewGame;
                return true;
            }
            _restartedRoomName = null;
        }
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(OriginKey, out var value)
            && value is int originInteger
            && (originInteger == (int)UpgradeSaveOrigin.Continue || originInteger == (int)UpgradeSaveOrigin.NewGame))
        {
            origin = (UpgradeSaveOrigin)originInteger;
            return true;
        }
        // This lets the host use its selection before its own room property write has come back.
        if (PhotonNetwork.IsMasterClient && _selectedOrigin != UpgradeSaveOrigin.Unknown)
        {
            origin = _selectedOrigin;
            return true;
        }
        return false;
    }

    internal static bool PrepareNewGameHealth()
    {
        if (!SemiFunc.IsMultiplayer())
        {
            return true;
        }
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
            || string.IsNullOrEmpty(PhotonNetwork.CurrentRoom.Name))
        {
            Plugin.Logger.LogError("Cannot identify the multiplayer room for the new-game HP marker.");
            return false;
        }
        return CreditDataStore.PrepareHealthBonusForMultiplayerRun(PhotonNetwork.CurrentRoom.Name);
    }

    private static bool AreGuestStatsReady()
    {
        return PhotonNetwork.IsMasterClient || (StatsManager.instance != null && StatsManager.instance.statsSynced);
    }

    private static bool IsHostAvailable()
    {
        // The host counts as available when it has published a valid, same-version levels report.
        return PhotonNetwork.IsMasterClient || TryReadLevels(PhotonNetwork.MasterClient, out _);
    }

    private static void PublishLocalLevels()
    {
        var player = PhotonNetwork.LocalPlayer;
        if (player == null) return;
        var levels = NativeUpgradeLevelSynchronizer.GetLocalLevels();
        // Writes are skipped when the published value already matches, to avoid sending the same
        // property every second.
        if (TryReadLevels(player, out var existing) && LevelsEqual(levels, existing))
        {
            return;
        }
        // The layout is [ProtocolVersion, level0, level1, ...], so the array is one longer than
        // the level count.
        var encoded = new int[levels.Length + 1];
        encoded[0] = ProtocolVersion;
        Array.Copy(levels, 0, encoded, 1, levels.Length);
        var properties = new Hashtable { { LevelsKey, encoded } };
        if (!player.SetCustomProperties(properties))
        {
            Plugin.Logger.LogWarning("Could not publish local permanent upgrade levels; retrying.");
        }
    }

    private static void PublishSaveOrigin()
    {
        if (!PhotonNetwork.IsMasterClient || _selectedOrigin == UpgradeSaveOrigin.Unknown)
        {
            return;
        }
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(OriginKey, out var value)
            && value is int valueInteger
            && (valueInteger == (int)UpgradeSaveOrigin.NewGame || valueInteger == (int)UpgradeSaveOrigin.Continue)
            && (!_publishRestartOrigin || valueInteger == (int)UpgradeSaveOrigin.NewGame))
        {
            _publishRestartOrigin = false;
            return;
        }
        var properties = new Hashtable { { OriginKey, (int)_selectedOrigin } };
        if (!PhotonNetwork.CurrentRoom.SetCustomProperties(properties))
        {
            Plugin.Logger.LogWarning("Could not publish the save origin; retrying.");
        }
    }

    private static bool TryReadLevels(Player player, out int[] levels)
    {
        levels = null;
        if (player == null || !player.CustomProperties.TryGetValue(LevelsKey, out var raw)) return false;
        if (!(raw is int[] report) || report.Length != MaximumLevels.Length + 1 || report[0] != ProtocolVersion)
        {
            WarnInvalidLevels(player);
            return false;
        }
        var parsed = new int[MaximumLevels.Length];
        for (var i = 0; i < parsed.Length; i++)
        {
            if (report[i + 1] < 0 || report[i + 1] > MaximumLevels[i])
            {
                WarnInvalidLevels(player);
                return false;
            }
            parsed[i] = report[i + 1];
        }
        levels = parsed;
        return true;
    }

    private static void WarnInvalidLevels(Player player)
    {
        // Each actor is warned only once per room, since this check runs every second.
        if (InvalidPlayerWarnings.Add(player.ActorNumber))
            Plugin.Logger.LogWarning($"Ignoring invalid Skill Tree upgrade levels from player {player.ActorNumber}.");
    }

    private static bool LevelsEqual(int[] left, int[] right)
    {
        if (left.Length != right.Length) return false;
        for (var i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }
}

[HarmonyPatch(typeof(PunManager), "ReceiveSyncData")]
internal static class UpgradeNativeStatsSyncPatch
{
    [HarmonyPrefix]
    private static void Prefix() { UpgradeMultiplayerSync.BeginStatsSync(); }
    /// <summary>
    /// __1 is the second argument of ReceiveSyncData and is passed on as the final-chunk flag.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(bool __1) { UpgradeMultiplayerSync.EndStatsSync(__1); }
}
