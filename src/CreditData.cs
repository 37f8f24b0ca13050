/*
 * Keeps a player's credit balance, upgrade levels and bought upgrade nodes in a JSON file in the
 * BepInEx config folder, and turns extraction hauls on cleared floors into credits. Harmony
 * patches capture each finished extraction's haul (goal plus surplus, skipping shop and tax-return
 * points) into a pending total in FloorHaulTracker. On a level change, the host or a guest either
 * discards that total or converts it at the carry rate (halved in multiplayer) into a queued
 * reward. Each queued reward is committed through CreditDataStore. Load must run first to set the
 * file path and record. Every store method that changes data saves right away and rolls its change
 * back if the save fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;

namespace REPOModSkillTree
{
    /// <summary>
    /// Plain serializable record read and written by Unity's JsonUtility; each public field is one
    /// key in the progress file.
    /// </summary>
    [Serializable]
    internal sealed class CreditProgressData
    {
        /// <summary>
        /// Stamped into every saved file; Load treats any lower value as a file that must be
        /// migrated and rewritten.
        /// </summary>
        public int version = CreditDataStore.CurrentDataVersion;
        public long totalCredits;
        public int highestFloorReached;
        public int healthLevel;
        public int staminaLevel;
        public int strengthLevel;
        public int rangeLevel;
        public int crouchStaminaRecoveryLevel;
        public int speedLevel;
        public int jumpLevel;
        public int mapPlayerCountLevel;
        /// <summary>
        /// Percentage applied to recovered haul: 100 pays one credit per thousand recovered, and
        /// CreditMath keeps it within 100 to 200.
        /// </summary>
        public int carryRate = CreditMath.MinimumCarryRate;
        /// <summary>
        /// How many of the bought health levels have already been added to current HP;
        /// PendingHealthLevels is healthLevel minus this value.
        /// </summary>
        public int healthAppliedLevel;
        /// <summary>
        /// Room of the last multiplayer run for which the applied-health marker was reset; a repeat
        /// call for the same room leaves the marker alone.
        /// </summary>
        public string healthRunRoomName = string.Empty;
        public string healthRestartRoomName = string.Empty;
        /// <summary>
        /// Server timestamp of the last handled restart in healthRestartRoomName; a restart counts
        /// as new only if its timestamp is later than this.
        /// </summary>
        public int healthRestartServerTimestamp;
        /// <summary>
        /// Ids of bought nodes in purchase order; the code here only appends to this array and
        /// replaces it whole.
        /// </summary>
        public string[] purchasedNodeIds = Array.Empty<string>();
    }

    internal static class CreditDataStore
    {
        private const string FileName = "RepoSkillTreeProgress.json";
        internal const int CurrentDataVersion = 7;

        /// <summary>
        /// The single in-memory record that every getter reads; Load and the failure paths replace
        /// it, and the other methods change it in place.
        /// </summary>
        private static CreditProgressData _data = new CreditProgressData();
        /// <summary>
        /// Null until Load runs; TrySave builds both the temporary and the final path from it.
        /// </summary>
        private static string? _filePath;
        // Set while the file on disk could not be loaded, so that no save replaces it.
        private static bool _loadFailed;

        internal static long TotalCredits => _data.totalCredits;
        /// <summary>
        /// Clamped again on read, so callers always get 100 to 200 even if the field was set
        /// outside that range.
        /// </summary>
        internal static int CarryRate => CreditMath.NormalizeCarryRate(_data.carryRate);
        internal static int HighestFloorReached => _data.highestFloorReached;
        internal static int HealthLevel => _data.healthLevel;
        internal static int StaminaLevel => _data.staminaLevel;
        /// <summary>
        /// Example: healthLevel 3 with healthAppliedLevel 1 gives 2 pending levels; a marker above
        /// the level gives 0, not a negative count.
        /// </summary>
        internal static int PendingHealthLevels => Math.Max(0, _data.healthLevel - _data.healthAppliedLevel);
        /// <summary>
        /// Held only in memory and never saved; Load and ResetHealthBonusForNewGame clear it, and
        /// PreserveCurrentHealthForLoadedSave sets it.
        /// </summary>
        internal static bool PreserveCurrentHealthOnLoadedSave { get; private set; }
        /// <summary>
        /// Before Load has run, this still reports the path that Load will use.
        /// </summary>
        internal static string FilePath => _filePath ?? Path.Combine(BepInEx.Paths.ConfigPath, FileName);

        /// <summary>
        /// Resets all state before reading, so a second call starts from defaults. A missing file
        /// is created from the defaults. An existing file has every field clamped or repaired, and
        /// `changed` records whether the repaired record must be written back.
        /// </summary>
        internal static void Load()
        {
            _filePath = Path.Combine(BepInEx.Paths.ConfigPath, FileName);
            _data = new CreditProgressData();
            _loadFailed = false;
            PreserveCurrentHealthOnLoadedSave = false;

            try
            {
                // Creates the config folder so the first-run save below has somewhere to write.
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);

                if (!File.Exists(_filePath))
                {
                    // The save result is ignored here: on failure the defaults stay in memory and
                    // the next successful save creates the file.
                    TrySave();
                    return;
                }

                CreditProgressData? loaded = JsonUtility.FromJson<CreditProgressData>(
                    File.ReadAllText(_filePath));
                // Empty or non-object JSON is treated like a parse error, so the catch below
                // blocks every later save.
                if (loaded == null) throw new InvalidDataException("Progress JSON did not contain an object.");

                // Any older schema is rewritten even if no field needs repair, so the file ends up
                // at the current version.
                bool changed = loaded.version < CurrentDataVersion;
                if (loaded.purchasedNodeIds == null)
                {
                    loaded.purchasedNodeIds = Array.Empty<string>();
                    changed = true;
                }
                if (loaded.highestFloorReached < 0)
                {
                    loaded.highestFloorReached = 0;
                    changed = true;
                }
                // Clamps to 0..MaximumHealthLevel; health and stamina are clamped inline, while
                // the other levels below use NormalizeLevel for the same effect.
                int normalizedHealthLevel = Math.Max(0, Math.Min(UpgradeNodeCatalog.MaximumHealthLevel, loaded.healthLevel));
                if (normalizedHealthLevel != loaded.healthLevel)
                {
                    loaded.healthLevel = normalizedHealthLevel;
                    changed = true;
                }
                int normalizedStaminaLevel = Math.Max(0, Math.Min(UpgradeNodeCatalog.MaximumStaminaLevel, loaded.staminaLevel));
                if (normalizedStaminaLevel != loaded.staminaLevel)
                {
                    loaded.staminaLevel = normalizedStaminaLevel;
                    changed = true;
                }
                // `|=` keeps `changed` true once any earlier check has set it.
                changed |= NormalizeLevel(ref loaded.strengthLevel, UpgradeNodeCatalog.MaximumStrengthLevel);
                changed |= NormalizeLevel(ref loaded.rangeLevel, UpgradeNodeCatalog.MaximumRangeLevel);
                changed |= NormalizeLevel(ref loaded.crouchStaminaRecoveryLevel, UpgradeNodeCatalog.MaximumCrouchStaminaRecoveryLevel);
                changed |= NormalizeLevel(ref loaded.speedLevel, UpgradeNodeCatalog.MaximumSpeedLevel);
                changed |= NormalizeLevel(ref loaded.jumpLevel, UpgradeNodeCatalog.MaximumExtraJumpLevel);
                changed |= NormalizeLevel(ref loaded.mapPlayerCountLevel, UpgradeNodeCatalog.MaximumMapPlayerCountLevel);
                // Files older than schema 3 get the marker reset to 0, so every bought health
                // level counts as pending again.
                if (loaded.version < 3)
                {
                    loaded.healthAppliedLevel = 0;
                    changed = true;
                }
                // Runs after healthLevel is clamped, so the marker ends in 0..healthLevel; for
                // example, level 2 with marker 5 becomes marker 2.
                int normalizedAppliedHealthLevel = Math.Max(0,
                    Math.Min(loaded.healthLevel, loaded.healthAppliedLevel));
                if (normalizedAppliedHealthLevel != loaded.healthAppliedLevel)
                {
                    loaded.healthAppliedLevel = normalizedAppliedHealthLevel;
                    changed = true;
                }

                // Keep purchase flags and levels consistent with each other.
                if (Array.IndexOf(loaded.purchasedNodeIds, UpgradeNodeCatalog.HpUpNodeId) >= 0 &&
                    loaded.healthLevel == 0)
                {
                    // A bought HP node means at least one health level.
                    loaded.healthLevel = 1;
                    changed = true;
                }
                // Runs after the step above, so afterwards the HP node is listed exactly when
                // healthLevel is above 0.
                if (loaded.healthLevel > 0 &&
                    Array.IndexOf(loaded.purchasedNodeIds, UpgradeNodeCatalog.HpUpNodeId) < 0)
                {
                    // A new, longer array replaces the old one, with the missing id appended at
                    // the end.
                    string[] migrated = new string[loaded.purchasedNodeIds.Length + 1];
                    Array.Copy(loaded.purchasedNodeIds, migrated, loaded.purchasedNodeIds.Length);
                    migrated[migrated.Length - 1] = UpgradeNodeCatalog.HpUpNodeId;
                    loaded.purchasedNodeIds = migrated;
                    changed = true;
                }
                // The same two-way repair as for health, applied to the stamina node and level.
                if (Array.IndexOf(loaded.purchasedNodeIds, UpgradeNodeCatalog.StaminaUpNodeId) >= 0 &&
                    loaded.staminaLevel == 0)
                {
                    loaded.staminaLevel = 1;
                    changed = true;
                }
                if (loaded.staminaLevel > 0 &&
                    Array.IndexOf(loaded.purchasedNodeIds, UpgradeNodeCatalog.StaminaUpNodeId) < 0)
                {
                    string[] migrated = new string[loaded.purchasedNodeIds.Length + 1];
                    Array.Copy(loaded.purchasedNodeIds, migrated, loaded.purchasedNodeIds.Length);
                    migrated[migrated.Length - 1] = UpgradeNodeCatalog.StaminaUpNodeId;
                    loaded.purchasedNodeIds = migrated;
                    changed = true;
                }

                // This fix and the carry-rate fix below do not set `changed`, so they reach disk
                // only if some other change or a later save writes the record.
                if (loaded.totalCredits < 0)
                {
                    Plugin.Logger.LogWarning("Saved totalCredits was negative; using 0K.");
                    loaded.totalCredits = 0;
                }
                // Non-positive rates become 100; other values are clamped, so 250 becomes 200 and
                // 50 becomes 100.
                if (loaded.carryRate <= 0)
                {
                    loaded.carryRate = CreditMath.MinimumCarryRate;
                }
                else
                {
                    loaded.carryRate = CreditMath.NormalizeCarryRate(loaded.carryRate);
                }
                if (loaded.version != CurrentDataVersion)
                {
                    loaded.version = CurrentDataVersion;
                    changed = true;
                }

                // Assigned only after every repair has run, so an exception during migration
                // leaves the fresh default record in place.
                _data = loaded;
                if (changed)
                {
                    // The log line below is written whether or not this save succeeded.
                    TrySave();
                    Plugin.Logger.LogInfo($"Migrated progress data to schema version {CurrentDataVersion}.");
                }
                Plugin.Logger.LogInfo(
                    $"Loaded {TotalCredits}K credits at {CarryRate}% carry rate.");
            }
            catch (Exception exception)
            {
                // Any read, parse or migration failure falls back to a fresh in-memory record, and
                // no save writes that record over the file until a later load succeeds.
                _data = new CreditProgressData();
                _loadFailed = true;
                Plugin.Logger.LogWarning("Could not load credit data; using 0K. " + exception.Message);
            }
        }

        /// <summary>
        /// Reads the stored level for a stat. Carry rate has no level field, so its level is
        /// derived from the rate.
        /// </summary>
        internal static int GetLevel(PermanentUpgradeStat stat)
        {
            switch (stat)
            {
                case PermanentUpgradeStat.Health:
                    return _data.healthLevel;
                case PermanentUpgradeStat.Stamina:
                    return _data.staminaLevel;
                case PermanentUpgradeStat.Strength:
                    return _data.strengthLevel;
                case PermanentUpgradeStat.Range:
                    return _data.rangeLevel;
                case PermanentUpgradeStat.CrouchStaminaRecovery:
                    return _data.crouchStaminaRecoveryLevel;
                case PermanentUpgradeStat.Speed:
                    return _data.speedLevel;
                case PermanentUpgradeStat.ExtraJump:
                    return _data.jumpLevel;
                case PermanentUpgradeStat.MapPlayerCount:
                    return _data.mapPlayerCountLevel;
                case PermanentUpgradeStat.CarryRate:
                    // Each carry-rate level is 20 points above 100, clamped to
                    // 0..MaximumCarryRateLevel; 160 gives level 3, and 150 gives level 2 because
                    // the division truncates.
                    return Math.Max(0, Math.Min(UpgradeNodeCatalog.MaximumCarryRateLevel,
                        (_data.carryRate - CreditMath.MinimumCarryRate) / 20));
                default:
                    throw new ArgumentOutOfRangeException(nameof(stat),
                        stat, "Unsupported permanent upgrade stat.");
            }
        }

        /// <summary>
        /// Linear search with ordinary string equality; the array never holds null because Load
        /// repairs a missing one.
        /// </summary>
        internal static bool IsNodePurchased(string nodeId)
        {
            return Array.IndexOf(_data.purchasedNodeIds, nodeId) >= 0;
        }

        /// <summary>
        /// Buys one node. Only the Available case goes on; every other availability maps to a
        /// failure result without changing state. The method snapshots the fields it changes,
        /// applies the purchase, saves, and restores the snapshot if the save fails.
        /// </summary>
        internal static NodePurchaseResult TryPurchaseNode(UpgradeNodeDefinition node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));

            // Cost and prerequisite checks come from UpgradeNodeService; this method does not
            // compare the cost with the balance again.
            switch (UpgradeNodeService.GetAvailability(node))
            {
                case NodeAvailability.Owned:
                    return NodePurchaseResult.AlreadyOwned;
                case NodeAvailability.Locked:
                    return NodePurchaseResult.Locked;
                case NodeAvailability.InsufficientCredits:
                    return NodePurchaseResult.InsufficientCredits;
                case NodeAvailability.MaximumReached:
                    return NodePurchaseResult.MaximumReached;
                case NodeAvailability.SinglePlayerOnly:
                    return NodePurchaseResult.SinglePlayerOnly;
                default:
                    throw new ArgumentOutOfRangeException(nameof(node), "Unknown node availability.");
                case NodeAvailability.Available:
                    break;
            }

            long previousCredits = _data.totalCredits;
            int previousUpgradeLevel = GetLevel(node.Stat);
            int previousCarryRate = _data.carryRate;
            string[] previousPurchases = _data.purchasedNodeIds;

            // Subtracted unchecked, so the balance stays non-negative only because Available has
            // already been returned.
            _data.totalCredits -= node.CostK;
            if (node.Stat == PermanentUpgradeStat.CarryRate)
            {
                // Adds 20 points and caps at 200; 180 becomes 200, and 200 stays 200.
                _data.carryRate = Math.Min(CreditMath.MaximumCarryRate,
                    _data.carryRate + 20);
            }
            else
            {
                SetLevel(node.Stat, previousUpgradeLevel + 1);
            }
            // A new array is built instead of changing the old one, so previousPurchases still
            // holds the exact old list for rollback.
            _data.purchasedNodeIds = new string[previousPurchases.Length + 1];
            Array.Copy(previousPurchases, _data.purchasedNodeIds, previousPurchases.Length);
            _data.purchasedNodeIds[_data.purchasedNodeIds.Length - 1] = node.Id;

            if (TrySave())
            {
                Plugin.Logger.LogInfo($"Purchased {node.Id} for {node.CostK}K.");
                return NodePurchaseResult.Purchased;
            }

            // SetLevel for CarryRate rebuilds the rate from a level (for example 150 becomes level
            // 2, then 140), so the exact old rate must be restored after it, on the next line but
            // one.
            _data.totalCredits = previousCredits;
            SetLevel(node.Stat, previousUpgradeLevel);
            _data.carryRate = previousCarryRate;
            _data.purchasedNodeIds = previousPurchases;
            return NodePurchaseResult.SaveFailed;
        }

        /// <summary>
        /// Clamps in place to 0..maximum and reports whether it changed anything; -1 becomes 0 and
        /// returns true.
        /// </summary>
        private static bool NormalizeLevel(ref int level, int maximum)
        {
            int normalized = Math.Max(0, Math.Min(maximum, level));
            if (normalized == level) return false;

            level = normalized;
            return true;
        }

        /// <summary>
        /// Writes a level to its field without clamping. Carry rate has no level field, so the
        /// level is turned back into a rate instead.
        /// </summary>
        private static void SetLevel(PermanentUpgradeStat stat, int level)
        {
            switch (stat)
            {
                case PermanentUpgradeStat.Health:
                    _data.healthLevel = level;
                    break;
                case PermanentUpgradeStat.Stamina:
                    _data.staminaLevel = level;
                    break;
                case PermanentUpgradeStat.Strength:
                    _data.strengthLevel = level;
                    break;
                case PermanentUpgradeStat.Range:
                    _data.rangeLevel = level;
                    break;
                case PermanentUpgradeStat.CrouchStaminaRecovery:
                    _data.crouchStaminaRecoveryLevel = level;
                    break;
                case PermanentUpgradeStat.Speed:
                    _data.speedLevel = level;
                    break;
                case PermanentUpgradeStat.ExtraJump:
                    _data.jumpLevel = level;
                    break;
                case PermanentUpgradeStat.MapPlayerCount:
                    _data.mapPlayerCountLevel = level;
                    break;
                case PermanentUpgradeStat.CarryRate:
                    // Level 3 gives 100 + 3 × 20 = 160.
                    _data.carryRate = CreditMath.MinimumCarryRate
                        + level * 20;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(stat),
                        stat, "Unsupported permanent upgrade stat.");
            }
        }

        /// <summary>
        /// Moves the applied-health marker up only, never past healthLevel. With marker 1 and level
        /// 3, an argument of 5 stores 3. An argument of 0 leaves 1 and returns true without saving.
        /// Returns false only when the save fails, after the marker is restored.
        /// </summary>
        internal static bool TryMarkHealthBonusApplied(int appliedLevel)
        {
            int normalized = Math.Max(_data.healthAppliedLevel,
                Math.Min(_data.healthLevel, appliedLevel));
            if (normalized == _data.healthAppliedLevel) return true;

            int previous = _data.healthAppliedLevel;
            _data.healthAppliedLevel = normalized;
            if (TrySave()) return true;

            _data.healthAppliedLevel = previous;
            return false;
        }

        /// <summary>
        /// Clears the preserve flag even when nothing needs saving. It then sets the marker to 0 so
        /// every bought health level is pending again for the new game.
        /// </summary>
        internal static bool ResetHealthBonusForNewGame()
        {
            PreserveCurrentHealthOnLoadedSave = false;
            if (_data.healthAppliedLevel == 0) return true;

            int previous = _data.healthAppliedLevel;
            _data.healthAppliedLevel = 0;
            if (TrySave())
            {
                Plugin.Logger.LogInfo(
                    $"Reset current-HP bonus marker for a new game save (previously applied level {previous}).");
                return true;
            }

            _data.healthAppliedLevel = previous;
            return false;
        }

        /// <summary>
        /// Sets the flag in memory only; nothing is saved, and the next Load or new-game reset
        /// clears it.
        /// </summary>
        internal static void PreserveCurrentHealthForLoadedSave()
        {
            PreserveCurrentHealthOnLoadedSave = true;
            Plugin.Logger.LogInfo("Existing REPO save selected; preserving its saved current HP.");
        }

        /// <summary>
        /// Resets the applied marker once per multiplayer room. A repeat call for the same room
        /// returns true without changes. A new room is stored together with a zero marker in one
        /// save, and both are rolled back if that save fails.
        /// </summary>
        internal static bool PrepareHealthBonusForMultiplayerRun(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
                throw new ArgumentException("A multiplayer room name is required.", nameof(roomName));

            if (_data.healthRunRoomName == roomName) return true;

            string previousRoomName = _data.healthRunRoomName;
            int previousAppliedLevel = _data.healthAppliedLevel;
            _data.healthRunRoomName = roomName;
            _data.healthAppliedLevel = 0;
            if (TrySave())
            {
                Plugin.Logger.LogInfo("Prepared the current-HP bonus for a new multiplayer run.");
                return true;
            }

            _data.healthRunRoomName = previousRoomName;
            _data.healthAppliedLevel = previousAppliedLevel;
            return false;
        }

        /// <summary>
        /// Resets the applied marker once per restart. A restart is new when the room differs or
        /// the timestamp is later than the stored one. isNewRestart is true only when this call
        /// saved such a reset.
        /// </summary>
        internal static bool PrepareHealthBonusForMultiplayerRestart(string roomName,
            int serverTimestamp, out bool isNewRestart)
        {
            if (string.IsNullOrEmpty(roomName))
                throw new ArgumentException("A multiplayer room name is required.", nameof(roomName));

            isNewRestart = false;
            // The unchecked difference compares timestamps across int wraparound: stored
            // 2147483000 and new -2147483000 differ by 1296, which is above 0, so the new value
            // counts as later.
            if (_data.healthRestartRoomName == roomName
                && unchecked(serverTimestamp - _data.healthRestartServerTimestamp) <= 0)
            {
                return true;
            }

            string previousRunRoom = _data.healthRunRoomName;
            string previousRestartRoom = _data.healthRestartRoomName;
            int previousRestartTimestamp = _data.healthRestartServerTimestamp;
            int previousAppliedLevel = _data.healthAppliedLevel;

            // Also records the run room, so a later PrepareHealthBonusForMultiplayerRun for this
            // room does not reset the marker a second time.
            _data.healthRunRoomName = roomName;
            _data.healthRestartRoomName = roomName;
            _data.healthRestartServerTimestamp = serverTimestamp;
            _data.healthAppliedLevel = 0;
            if (TrySave())
            {
                isNewRestart = true;
                Plugin.Logger.LogInfo(
                    "Prepared the current-HP bonus for a multiplayer restart after game over.");
                return true;
            }

            _data.healthRunRoomName = previousRunRoom;
            _data.healthRestartRoomName = previousRestartRoom;
            _data.healthRestartServerTimestamp = previousRestartTimestamp;
            _data.healthAppliedLevel = previousAppliedLevel;
            return false;
        }

        /// <summary>
        /// Adds a floor's credits and raises the highest floor reached, then saves. A call that
        /// changes neither value returns true without writing.
        /// </summary>
        internal static bool TryCommitClearedFloor(int floorReached, long creditedK)
        {
            if (floorReached <= 0)
                throw new ArgumentOutOfRangeException(nameof(floorReached));
            if (creditedK < 0)
                throw new ArgumentOutOfRangeException(nameof(creditedK));

            long newTotal;
            try
            {
                // A sum past long.MaxValue returns false with nothing changed; the caller keeps
                // the reward queued.
                newTotal = checked(_data.totalCredits + creditedK);
            }
            catch (OverflowException)
            {
                Plugin.Logger.LogError("Credit total overflow; refusing to update saved balance.");
                return false;
            }

            long previousTotal = _data.totalCredits;
            int previousFloor = _data.highestFloorReached;
            _data.totalCredits = newTotal;
            // The floor record only rises; clearing floor 2 after reaching 5 keeps 5.
            _data.highestFloorReached = Math.Max(previousFloor, floorReached);

            if (_data.totalCredits == previousTotal
                && _data.highestFloorReached == previousFloor)
            {
                return true;
            }
            if (TrySave()) return true;

            _data.totalCredits = previousTotal;
            _data.highestFloorReached = previousFloor;
            return false;
        }

        /// <summary>
        /// Writes the whole record to a .tmp file beside the progress file, then swaps it in with
        /// File.Replace, or moves it into place if no file exists yet. Returns false on any
        /// failure, including a blocked save after a failed load, and callers then restore their
        /// previous values.
        /// </summary>
        private static bool TrySave()
        {
            string temporaryPath = _filePath + ".tmp";
            try
            {
                // Thrown inside the try, so a blocked save takes the same logged, false-returning
                // path as an I/O error.
                if (_loadFailed)
                    throw new InvalidOperationException("The progress file could not be loaded, so it is not overwritten.");
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                File.WriteAllText(temporaryPath, JsonUtility.ToJson(_data, true));
                if (File.Exists(_filePath))
                {
                    File.Replace(temporaryPath, _filePath, null);
                }
                else
                {
                    File.Move(temporaryPath, _filePath);
                }
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Could not save credit data to '{_filePath}': {exception}");
                try
                {
                    // Removes a leftover partial temporary file; a failure here is only logged,
                    // and the save still reports false.
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
                catch (Exception cleanupException)
                {
                    Plugin.Logger.LogWarning(
                        "Could not remove temporary credit file: " + cleanupException.Message);
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Rates are percentages in which MinimumCarryRate, 100, stands for the base payout.
    /// </summary>
    internal static class CreditMath
    {
        internal const int MinimumCarryRate = 100;
        internal const int MaximumCarryRate = 200;

        /// <summary>
        /// Whole thousands, truncated: 2,999 gives 2, and zero or negative amounts give 0.
        /// </summary>
        internal static long RecoveredAmountToK(long rawAmount)
        {
            return rawAmount > 0 ? rawAmount / 1000L : 0L;
        }

        internal static int NormalizeCarryRate(int carryRate)
        {
            return Math.Max(MinimumCarryRate, Math.Min(MaximumCarryRate, carryRate));
        }

        internal static long CalculateCarryCredits(long rawAmount, int carryRate)
        {
            return CalculateCreditsAtRate(rawAmount, NormalizeCarryRate(carryRate));
        }

        internal static long CalculateMultiplayerCarryCredits(long rawAmount, int singlePlayerCarryRate)
        {
            int multiplayerCarryRate = GetMultiplayerCarryRate(singlePlayerCarryRate);
            return CalculateCreditsAtRate(rawAmount, multiplayerCarryRate);
        }

        /// <summary>
        /// Half the clamped personal rate: 100 gives 50, 160 gives 80, and 200 gives 100.
        /// </summary>
        internal static int GetMultiplayerCarryRate(int singlePlayerCarryRate)
        {
            return NormalizeCarryRate(singlePlayerCarryRate) / 2;
        }

        /// <summary>
        /// Pays whole thousands recovered times rate over 100, floored. Raw 12,345 at 160% gives 12
        /// × 160 / 100 = 19.2, so 19; at 80% it gives 9.6, so 9.
        /// </summary>
        private static long CalculateCreditsAtRate(long rawAmount, int carryRate)
        {
            long recoveredK = RecoveredAmountToK(rawAmount);
            decimal payout = (decimal)recoveredK * carryRate / MinimumCarryRate;
            return (long)decimal.Floor(payout);
        }
    }

    /// <summary>
    /// Adds up extracted haul for the current floor, turns it into a credited reward when the floor
    /// is cleared, and queues rewards until CreditDataStore has saved them in order.
    /// </summary>
    internal static class FloorHaulTracker
    {
        /// <summary>
        /// Immutable snapshot of one cleared floor's reward, kept so the same amounts are retried
        /// after a failed save.
        /// </summary>
        private sealed class ClearedFloorReward
        {
            internal int Floor { get; }
            internal long RawRecovered { get; }
            internal long CreditsK { get; }

            internal ClearedFloorReward(int floor, long rawRecovered, long creditsK)
            {
                Floor = floor;
                RawRecovered = rawRecovered;
                CreditsK = creditsK;
            }
        }

        /// <summary>
        /// Exists only in memory, so rewards still queued when the game closes are not kept.
        /// </summary>
        private static readonly Queue<ClearedFloorReward> UncommittedRewards =
            new Queue<ClearedFloorReward>();
        private static long _pendingRawRecovered;
        /// <summary>
        /// Makes a streak of failed saves log its error and refresh the view only once, until the
        /// queue drains.
        /// </summary>
        private static bool _saveFailureReported;

        internal static long PendingRawRecovered => _pendingRawRecovered;
        internal static bool HasUncommittedRewards => UncommittedRewards.Count > 0;

        /// <summary>
        /// Ignores non-positive amounts. On overflow the whole pending total for the floor is
        /// dropped, not just this amount.
        /// </summary>
        internal static void RecordSuccessfulExtraction(long rawRecovered)
        {
            if (rawRecovered <= 0) return;

            try
            {
                _pendingRawRecovered = checked(_pendingRawRecovered + rawRecovered);
                Plugin.Logger.LogInfo(
                    $"Recorded extracted haul for this floor: {rawRecovered}; pending total {_pendingRawRecovered}.");
            }
            catch (OverflowException)
            {
                Plugin.Logger.LogError(
                    "Extracted haul overflow; discarding this floor's unbanked haul.");
                _pendingRawRecovered = 0;
            }
        }

        /// <summary>
        /// Turns the pending haul into one queued reward and tries to commit it. An invalid floor
        /// number returns early and leaves the pending haul in place.
        /// </summary>
        internal static void CompleteSuccessfulFloor(int floorNumber, bool isMultiplayer)
        {
            if (floorNumber <= 0)
            {
                Plugin.Logger.LogError(
                    $"Cannot record an invalid cleared floor number: {floorNumber}.");
                return;
            }

            // Pending is cleared before any calculation or save, so a failed save can never count
            // the same haul into a second reward.
            long rawRecovered = _pendingRawRecovered;
            _pendingRawRecovered = 0;

            // The rate is read when the floor completes, so a carry-rate purchase made during the
            // floor already counts.
            int singlePlayerCarryRate = CreditDataStore.CarryRate;
            int appliedCarryRate = isMultiplayer
                ? CreditMath.GetMultiplayerCarryRate(singlePlayerCarryRate)
                : singlePlayerCarryRate;
            long credited = isMultiplayer
                ? CreditMath.CalculateMultiplayerCarryCredits(rawRecovered, singlePlayerCarryRate)
                : CreditMath.CalculateCarryCredits(rawRecovered, singlePlayerCarryRate);

            Plugin.Logger.LogInfo(
                $"Calculating floor reward: raw={rawRecovered}, personalCarryRate={singlePlayerCarryRate}%, " +
                $"multiplayer={isMultiplayer}, appliedCarryRate={appliedCarryRate}%, credited={credited}K.");

            UncommittedRewards.Enqueue(
                new ClearedFloorReward(floorNumber, rawRecovered, credited));
            // Also retries any older rewards still queued, oldest first, before this one.
            RetryUncommittedRewards();
        }

        /// <summary>
        /// Commits queued rewards in FIFO order and stops at the first failure, leaving that reward
        /// and all later ones queued so a later call keeps their order. Each success refreshes the
        /// balance view.
        /// </summary>
        internal static void RetryUncommittedRewards()
        {
            while (UncommittedRewards.Count > 0)
            {
                ClearedFloorReward reward = UncommittedRewards.Peek();
                if (!CreditDataStore.TryCommitClearedFloor(reward.Floor, reward.CreditsK))
                {
                    if (!_saveFailureReported)
                    {
                        _saveFailureReported = true;
                        Plugin.Logger.LogError(
                            "A cleared-floor reward could not be saved. It will be retried while the game remains open.");
                        CreditBalanceView.RefreshAll();
                    }
                    return;
                }

                UncommittedRewards.Dequeue();
                Plugin.Logger.LogInfo(
                    $"Banked {reward.CreditsK}K from {reward.RawRecovered} recovered on cleared floor {reward.Floor}. " +
                    $"Balance: {CreditDataStore.TotalCredits}K.");
                CreditBalanceView.RefreshAll();
            }

            // Reached only once the queue is empty, so the recovery message follows a fully
            // cleared backlog.
            if (_saveFailureReported)
            {
                _saveFailureReported = false;
                Plugin.Logger.LogInfo(
                    "All previously unsaved cleared-floor rewards have been saved.");
            }
        }

        /// <summary>
        /// Drops only the pending haul; rewards already queued for saving are kept.
        /// </summary>
        internal static void DiscardIncompleteFloor()
        {
            if (_pendingRawRecovered > 0)
            {
                Plugin.Logger.LogInfo(
                    $"Discarding {_pendingRawRecovered} unbanked haul from an incomplete floor.");
            }
            _pendingRawRecovered = 0;
        }

        internal static void ResetForNewRun()
        {
            DiscardIncompleteFloor();
        }
    }

    /// <summary>
    /// Runs before the game's run-start stats, so haul left from a previous run is never credited.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(StatsManager), "RunStartStats")]
    internal static class RunStartCreditResetPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix()
        {
            FloorHaulTracker.ResetForNewRun();
        }
    }

    /// <summary>
    /// The prefix reads private ExtractionPoint fields by reflection and passes the haul to the
    /// postfix through Harmony's __state. The postfix records it after the original StateComplete
    /// has run.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), "StateComplete")]
    internal static class ExtractionCompletePatch
    {
        private static readonly System.Reflection.FieldInfo StateStartField =
            HarmonyLib.AccessTools.Field(typeof(ExtractionPoint), "stateStart");
        private static readonly System.Reflection.FieldInfo CurrentStateField =
            HarmonyLib.AccessTools.Field(typeof(ExtractionPoint), "currentState");
        private static readonly System.Reflection.FieldInfo HaulSurplusField =
            HarmonyLib.AccessTools.Field(typeof(ExtractionPoint), "haulSurplus");
        private static readonly System.Reflection.FieldInfo IsShopField =
            HarmonyLib.AccessTools.Field(typeof(ExtractionPoint), "isShop");
        private static readonly System.Reflection.FieldInfo TaxReturnField =
            HarmonyLib.AccessTools.Field(typeof(ExtractionPoint), "taxReturn");

        private sealed class ExtractionCapture
        {
            internal readonly long RawRecovered;
            internal ExtractionCapture(long rawRecovered) { RawRecovered = rawRecovered; }
        }

        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(ExtractionPoint __instance, out ExtractionCapture? __state)
        {
            __state = null;
            // Only extractions during a level run count; a null __state makes the postfix do
            // nothing.
            if (__instance == null || !SemiFunc.RunIsLevel()) return;

            try
            {
                // Needs both stateStart true and a state named Complete; any other call returns
                // without a capture.
                bool finalizing = (bool)StateStartField.GetValue(__instance);
                if (!finalizing) return;
                string currentState = CurrentStateField.GetValue(__instance)?.ToString()
                                      ?? string.Empty;
                if (!string.Equals(currentState, "Complete", StringComparison.Ordinal))
                    return;

                bool isShop = (bool)IsShopField.GetValue(__instance);
                // Shop and tax-return extraction points never add to the haul.
                if (isShop) return;
                bool isTaxReturn = (bool)TaxReturnField.GetValue(__instance);
                if (isTaxReturn) return;

                // haulGoal is widened to long before adding, so goal 10000 plus surplus 2500 gives
                // 12500 without int overflow.
                long raw = (long)__instance.haulGoal + (int)HaulSurplusField.GetValue(__instance);
                if (raw <= 0) return;

                __state = new ExtractionCapture(raw);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning("Could not inspect completed extraction: " + exception.Message);
            }
        }

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(ExtractionCapture? __state)
        {
            if (__state == null) return;
            try
            {
                FloorHaulTracker.RecordSuccessfulExtraction(__state.RawRecovered);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning(
                    "Could not record completed extraction: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Host and single-player path for floor outcomes; guests leave here and are handled by
    /// GuestFloorCompletionPatch.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class FloorCompletionPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(RunManager __instance, bool _completedLevel, bool _levelFailed)
        {
            bool isMultiplayer = SemiFunc.IsMultiplayer();
            if (isMultiplayer && !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (__instance == null)
            {
                Plugin.Logger.LogError(
                    "RunManager.ChangeLevel received a null manager; floor outcome was not processed.");
                return;
            }
            // A failed level drops the pending haul, and nothing is credited.
            if (_levelFailed)
            {
                FloorHaulTracker.DiscardIncompleteFloor();
                return;
            }
            // A completed change outside a level run credits nothing and keeps the pending haul.
            if (!_completedLevel || !SemiFunc.RunIsLevel()) return;

            // Read before the original ChangeLevel runs, so 2 completed levels means floor 3 was
            // just cleared.
            int clearedFloor = __instance.levelsCompleted + 1;
            FloorHaulTracker.CompleteSuccessfulFloor(clearedFloor, isMultiplayer);
        }
    }

    /// <summary>
    /// Guest path: the prefix snapshots levelsCompleted before the host's update is applied, and
    /// the postfix credits only when that count rose by exactly one and the new level is a shop.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(RunManagerPUN), "UpdateLevelRPC")]
    internal static class GuestFloorCompletionPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(out int __state)
        {
            // -1 marks a missing RunManager; the postfix then treats the update as not advancing
            // and discards the haul.
            __state = RunManager.instance != null ? RunManager.instance.levelsCompleted : -1;
        }

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(string _levelName, int _levelsCompleted,
            bool _gameOver, PhotonMessageInfo _info, int __state)
        {
            // Runs only on guests, and only for messages that pass the master-only check.
            if (SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.MasterOnlyRPC(_info)) return;

            int previousCompleted = __state;
            Plugin.Logger.LogInfo(
                $"Received host level update: level={_levelName}, completed={_levelsCompleted}, " +
                $"previousCompleted={previousCompleted}, gameOver={_gameOver}, " +
                $"local pending haul={FloorHaulTracker.PendingRawRecovered}.");
            if (_gameOver)
            {
                // Restart handling runs before the haul is dropped.
                UpgradeMultiplayerSync.OnGuestRunRestarted(_info);
                FloorHaulTracker.DiscardIncompleteFloor();
                return;
            }
            if (previousCompleted < 0 || _levelsCompleted != previousCompleted + 1)
            {
                Plugin.Logger.LogInfo(
                    $"Not crediting host level update '{_levelName}': floor count did not advance by exactly one.");
                FloorHaulTracker.DiscardIncompleteFloor();
                return;
            }

            Level? currentLevel = RunManager.instance != null
                ? RunManager.instance.levelCurrent
                : null;
            // Floor number comes from the updated count (previous 2, new 3 gives floor 3, the
            // host's own levelsCompleted + 1). A non-shop destination only logs and keeps the
            // pending haul.
            if (_levelsCompleted > 0 && currentLevel != null && SemiFunc.IsLevelShop(currentLevel))
                FloorHaulTracker.CompleteSuccessfulFloor(_levelsCompleted, true);
            else
                Plugin.Logger.LogInfo(
                    $"Not crediting host level update '{_levelName}': destination is not a shop.");
        }
    }
}
