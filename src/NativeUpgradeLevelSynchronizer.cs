/*
 * Keeps the game's own per-player upgrade levels in StatsManager in step with the permanent levels
 * this mod tracks, by adding only the difference and remembering how much it added. Each native
 * upgrade is a reflected Dictionary<string, int> keyed by player id. Beside each one, two marker
 * dictionaries in the manager's dictionary-of-dictionaries record per player the levels already
 * added (applied) and the permanent levels assumed to be inside the native value when the player
 * was first seen (legacy). Expected levels arrive from UpgradeMultiplayerSync as an array paired
 * by index with NativeUpgrades, the same order GetLocalLevels produces.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace REPOModSkillTree {
    internal static class NativeUpgradeLevelSynchronizer {
        /// <summary>
        /// Binds a permanent stat to the StatsManager field holding its per-player levels. Field is
        /// null when the reflection lookup finds nothing; callers skip such a mapping, and
        /// RegisterSaveDictionaries logs it once.
        /// </summary>
        private sealed class NativeUpgradeMapping(PermanentUpgradeStat stat, string fieldName, string name) {
            internal readonly PermanentUpgradeStat Stat = stat;
            internal readonly FieldInfo Field = AccessTools.Field(typeof(StatsManager), fieldName);
            internal readonly string Name = name;
        }

        /// <summary>
        /// Array order is a contract: index i pairs with expectedLevels[i] and with the array
        /// GetLocalLevels builds, and EnsureHealthLevel reads index 0 as Health, so reordering or
        /// inserting entries shifts every pairing.
        /// </summary>
        private static readonly NativeUpgradeMapping[] NativeUpgrades = {
            new(PermanentUpgradeStat.Health, "playerUpgradeHealth", "Health"),
            new(PermanentUpgradeStat.Stamina, "playerUpgradeStamina", "Stamina"),
            new(PermanentUpgradeStat.Strength, "playerUpgradeStrength", "Strength"),
            new(PermanentUpgradeStat.Range, "playerUpgradeRange", "Range"),
            new(PermanentUpgradeStat.CrouchStaminaRecovery, "playerUpgradeCrouchRest", "Crouch stamina recovery"),
            new(PermanentUpgradeStat.Speed, "playerUpgradeSpeed", "Speed"),
            new(PermanentUpgradeStat.ExtraJump, "playerUpgradeExtraJump", "Extra jump"),
            new(PermanentUpgradeStat.MapPlayerCount, "playerUpgradeMapPlayerCount", "Map player count")
        };
        private static readonly FieldInfo DictionariesField = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        /// <summary>
        /// Keys of messages already logged, so each missing field, uninitialized dictionary or bad
        /// marker is reported once per process instead of on every call.
        /// </summary>
        private static readonly HashSet<string> MissingFieldWarnings = new();
        /// <summary>
        /// Marker keys are a prefix plus the native field name, e.g.
        /// repoSkillTreeApplied_playerUpgradeHealth; applied counts levels EnsureLevel has added,
        /// legacy counts permanent levels taken as already present in the native value.
        /// </summary>
        private const string AppliedPrefix = "repoSkillTreeApplied_";
        private const string LegacyPrefix = "repoSkillTreeLegacy_";

        internal static void EnsureAllLevels(StatsManager manager, string steamId) {
            // Players without a synced level array are left untouched; otherwise expectedLevels
            // needs at least as many entries as NativeUpgrades.
            if (!UpgradeMultiplayerSync.TryGetLevels(steamId, out var expectedLevels))
                return;

            for (var index = 0; index < NativeUpgrades.Length; index++)
                EnsureLevel(manager, steamId, NativeUpgrades[index], expectedLevels[index]);
        }

        internal static void EnsureHealthLevel(StatsManager manager, string steamId) {
            if (UpgradeMultiplayerSync.TryGetLevels(steamId, out var expectedLevels))
                EnsureLevel(manager, steamId, NativeUpgrades[0], expectedLevels[0]);
        }

        internal static int[] GetLocalLevels() {
            var levels = new int[NativeUpgrades.Length];
            for (var index = 0; index < NativeUpgrades.Length; index++)
                levels[index] = CreditDataStore.GetLevel(NativeUpgrades[index].Stat);

            return levels;
        }

        /// <summary>
        /// Idempotent: each marker dictionary is added only when its key is absent, so existing
        /// per-player entries survive repeated calls.
        /// </summary>
        internal static void RegisterSaveDictionaries(StatsManager manager) {
            var dictionaries = GetDictionaries(manager);
            if (dictionaries == null)
                return;

            foreach (var upgrade in NativeUpgrades) {
                if (upgrade.Field == null) {
                    if (MissingFieldWarnings.Add(upgrade.Name))
                        Plugin.Logger.LogError("Could not find the native " + upgrade.Name + " upgrade field.");
                    continue;
                }

                var appliedKey = AppliedPrefix + upgrade.Field.Name;
                var legacyKey = LegacyPrefix + upgrade.Field.Name;
                if (!dictionaries.ContainsKey(appliedKey)) dictionaries.Add(appliedKey, new Dictionary<string, int>());
                if (!dictionaries.ContainsKey(legacyKey)) dictionaries.Add(legacyKey, new Dictionary<string, int>());
            }
        }

        /// <summary>
        /// Empties the markers but keeps their keys, so the indexers in EnsureLevel still find
        /// them.
        /// </summary>
        internal static void ClearSaveDictionaries(StatsManager manager) {
            var dictionaries = GetDictionaries(manager);
            if (dictionaries == null)
                return;

            foreach (var upgrade in NativeUpgrades) {
                if (upgrade.Field == null)
                    continue;

                if (dictionaries.TryGetValue(AppliedPrefix + upgrade.Field.Name, out var applied))
                    applied.Clear();
                if (dictionaries.TryGetValue(LegacyPrefix + upgrade.Field.Name, out var legacy))
                    legacy.Clear();
            }
        }

        private static SortedDictionary<string, Dictionary<string, int>> GetDictionaries(StatsManager manager) {
            if (manager == null)
                return null;

            // Null when the field was not found or holds another type; the error is logged once.
            var dictionaries = DictionariesField?.GetValue(manager) as SortedDictionary<string, Dictionary<string, int>>;
            if (dictionaries == null && MissingFieldWarnings.Add("save dictionaries"))
                Plugin.Logger.LogError("Native upgrade save dictionaries are unavailable.");
            return dictionaries;
        }

        private static void EnsureLevel(StatsManager manager, string steamId, NativeUpgradeMapping upgrade, int permanentLevel) {
            if (manager == null || string.IsNullOrEmpty(steamId) || upgrade.Field == null)
                return;

            var nativeDictionary = upgrade.Field.GetValue(manager) as Dictionary<string, int>;
            var dictionaries = GetDictionaries(manager);
            if (nativeDictionary == null || dictionaries == null) {
                if (nativeDictionary == null && MissingFieldWarnings.Add(upgrade.Name + " dictionary"))
                    Plugin.Logger.LogWarning("Native " + upgrade.Name + " upgrades are not initialized yet.");
                return;
            }

            // Must run before the two indexers below, which throw KeyNotFoundException if the
            // marker keys are absent.
            RegisterSaveDictionaries(manager);
            var appliedByPlayer = dictionaries[AppliedPrefix + upgrade.Field.Name];
            var legacyByPlayer = dictionaries[LegacyPrefix + upgrade.Field.Name];
            // A player missing from the native dictionary reads as level 0.
            nativeDictionary.TryGetValue(steamId, out var currentLevel);
            // First sighting for this upgrade: a nonzero native level in a game not known to be
            // new is assumed to contain the permanent levels already. Example: native 3, permanent
            // 2 gives legacy 2, applied 0, a bonus of 0 below, and the level stays 3.
            if (!legacyByPlayer.TryGetValue(steamId, out var legacyLevel)) {
                legacyLevel = currentLevel > 0 && !UpgradeMultiplayerSync.IsKnownNewGame ? permanentLevel : 0;
                legacyByPlayer[steamId] = legacyLevel;
                appliedByPlayer[steamId] = 0;
                UpgradeMultiplayerSync.MarkHostStatsChanged();
                if (legacyLevel > 0)
                    Plugin.Logger.LogWarning("Preserving unmarked existing " + upgrade.Name + " level for " + steamId +
                        "; " + "the first " + legacyLevel +
                        " permanent levels cannot be distinguished from saved native levels.");
            }

            // The native level is left alone when the applied marker is missing or negative,
            // legacy is negative, or applied exceeds the current level, because subtracting
            // applied would then drop below zero.
            if (!appliedByPlayer.TryGetValue(steamId, out var appliedPermanentLevel) ||
                appliedPermanentLevel < 0 || appliedPermanentLevel > currentLevel || legacyLevel < 0) {
                if (MissingFieldWarnings.Add(upgrade.Name + " invalid marker " + steamId))
                    Plugin.Logger.LogError("Invalid saved " + upgrade.Name + " MOD marker for " + steamId + "; preserving the native level.");
                return;
            }

            // Only permanent levels beyond legacy are added. Trace: current 3, applied 0, legacy
            // 2, permanent 4 gives bonus 2 and 3 - 0 + 2 = 5, storing applied 2; a repeat call
            // gives 5 - 2 + 2 = 5, so calls are idempotent.
            var nonPermanentBonus = System.Math.Max(0, permanentLevel - legacyLevel);
            // Computed in long so the sum cannot wrap; it cannot go negative because applied <=
            // current was checked and the bonus is >= 0, leaving only the upper bound to test.
            var updatedLevel = (long)currentLevel - appliedPermanentLevel + nonPermanentBonus;
            if (updatedLevel > int.MaxValue) {
                Plugin.Logger.LogError("Native " + upgrade.Name + " upgrade level would overflow for " + steamId + ".");
                return;
            }

            if (currentLevel != (int)updatedLevel) {
                nativeDictionary[steamId] = (int)updatedLevel;
                Plugin.Logger.LogInfo("Synchronized native " + upgrade.Name + " upgrade level for " + steamId +
                    ": " + currentLevel + " -> " + updatedLevel + ".");
            }

            // Only a real change to the marker or the level flags host stats, so repeat calls stay
            // quiet.
            if (appliedPermanentLevel != nonPermanentBonus || currentLevel != (int)updatedLevel)
                UpgradeMultiplayerSync.MarkHostStatsChanged();
            // Stored last so the next call subtracts exactly what the native value now includes.
            appliedByPlayer[steamId] = nonPermanentBonus;
        }
    }
}
