/*
 * Harmony patches that decide when the synchronizer runs. Marker dictionaries are created after
 * StatsManager.Start, and re-registered then emptied before LoadGame. Native levels for one player
 * are reconciled before max health is computed, before each listed native upgrade method runs, and
 * after a player avatar is added to the stats manager.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace REPOModSkillTree {
    [HarmonyPatch(typeof(StatsManager), "Start")]
    internal static class PermanentUpgradeSaveRegistrationPatch {
        [HarmonyPostfix]
        private static void Postfix(StatsManager __instance) =>
            NativeUpgradeLevelSynchronizer.RegisterSaveDictionaries(__instance);
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadGame))]
    internal static class PermanentUpgradeLoadPatch {
        [HarmonyPrefix]
        private static void Prefix(StatsManager __instance) {
            // Registering first guarantees every marker key exists; clearing then drops markers
            // held from before the load.
            NativeUpgradeLevelSynchronizer.RegisterSaveDictionaries(__instance);
            NativeUpgradeLevelSynchronizer.ClearSaveDictionaries(__instance);
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.GetPlayerMaxHealth))]
    internal static class PermanentHealthUpgradePatch {
        [HarmonyPrefix]
        private static void Prefix(StatsManager __instance, string __0) {
            // __0 is the method's first argument, used as the player id; only Health is reconciled
            // because only max health is being read.
            EnsureNativeHealthUpgradeLevel(__instance, __0);
        }

        internal static void EnsureNativeHealthUpgradeLevel(StatsManager manager, string steamId) {
            NativeUpgradeLevelSynchronizer.EnsureHealthLevel(manager, steamId);
        }
    }

    [HarmonyPatch]
    internal static class PermanentNativeUpgradeMethodsPatch {
        /// <summary>
        /// Names are resolved when patching; a method that cannot be found is logged and skipped so
        /// the others are still patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() {
            var methodNames = new[] {
                nameof(PunManager.UpgradePlayerHealth), nameof(PunManager.UpgradePlayerEnergy),
                nameof(PunManager.UpgradePlayerGrabStrength), nameof(PunManager.UpgradePlayerGrabRange),
                nameof(PunManager.UpgradePlayerCrouchRest), nameof(PunManager.UpgradePlayerSprintSpeed),
                nameof(PunManager.UpgradePlayerExtraJump)
            };

            foreach (var methodName in methodNames) {
                var method = AccessTools.Method(typeof(PunManager), methodName);
                if (method == null)
                    Plugin.Logger.LogError("Could not find native upgrade method " + methodName + ".");
                else
                    yield return method;
            }
        }

        [HarmonyPrefix]
        private static void Prefix(string __0) {
            // As a prefix this runs before the native method changes a level, so that change lands
            // on an already reconciled value.
            NativeUpgradeLevelSynchronizer.EnsureAllLevels(StatsManager.instance, __0);
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "AddToStatsManager")]
    internal static class PermanentHealthUpgradePlayerRegistrationPatch {
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance) {
            if (__instance != null) {
                var steamId = SemiFunc.PlayerGetSteamID(__instance);
                NativeUpgradeLevelSynchronizer.EnsureAllLevels(StatsManager.instance, steamId);
            }
        }
    }
}
