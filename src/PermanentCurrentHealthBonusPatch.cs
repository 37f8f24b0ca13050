/*
 * Turns permanent Health upgrades into a full current-HP refill on a new game only, while loaded
 * saves keep their stored current HP. The save-menu prefixes record whether a game is new or
 * loaded before the avatar spawns. The wrapped LateStart coroutine runs the native routine first,
 * then waits up to ten seconds each for that record and for max health to reach its expected
 * value, and finally heals to max and saves it. RefreshLocalMultiplayerMaxHealth separately raises
 * the local player's max HP in multiplayer when saved stats exceed the native value. A ChangeLevel
 * patch tells the sync layer when the host's failed arena run ends in game over.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace REPOModSkillTree
{
    [HarmonyPatch(typeof(PlayerAvatar), "LateStart")]
    internal static class PermanentCurrentHealthBonusPatch
    {
        /// <summary>
        /// Raises max HP only and never lowers it, and leaves current HP alone. It acts only for
        /// the local avatar in multiplayer, once upgrade levels are known for its Steam ID, health
        /// has been set, and the health PhotonView is owned locally.
        /// </summary>
        internal static void RefreshLocalMultiplayerMaxHealth()
        {
            var avatar = PlayerAvatar.instance;
            var stats = StatsManager.instance;
            if (avatar == null || stats == null || !SemiFunc.IsMultiplayer() ||
                !UpgradeMultiplayerSync.TryGetLevels(SemiFunc.PlayerGetSteamID(avatar), out _))
            {
                return;
            }

            var playerHealth = PlayerHealthField?.GetValue(avatar) as PlayerHealth;
            if (playerHealth == null || HealthField == null || MaxHealthField == null ||
                HealthSetField == null || HealthSetField.GetValue(playerHealth) is not true)
            {
                return;
            }

            var healthView = HealthViewField?.GetValue(playerHealth) as Photon.Pun.PhotonView;
            if (healthView == null || !healthView.IsMine)
            {
                return;
            }

            var currentHealth = (int)HealthField.GetValue(playerHealth);
            var nativeMaxHealth = (int)MaxHealthField.GetValue(playerHealth);
            // The stats-manager value is a bonus on the base 100, so a stored 20 gives 120;
            // against a native 100 the field becomes 120, while a native 120 or higher means
            // nothing happens.
            var savedMaxHealth = 100 + stats.GetPlayerMaxHealth(SemiFunc.PlayerGetSteamID(avatar));
            if (currentHealth <= 0 || nativeMaxHealth <= 0 || savedMaxHealth <= nativeMaxHealth)
            {
                return;
            }

            MaxHealthField.SetValue(playerHealth, savedMaxHealth);
            // Broadcasts to all clients so they see the new max, passing the unchanged current HP
            // so no refill happens here.
            healthView.RPC(
                "UpdateHealthRPC",
                Photon.Pun.RpcTarget.All,
                currentHealth,
                savedMaxHealth,
                false,
                false);
            Plugin.Logger.LogInfo(
                $"Synchronized delayed permanent max HP: {nativeMaxHealth} -> {savedMaxHealth}; current HP preserved.");
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance, ref IEnumerator __result)
        {
            if (__result != null)
            {
                __result = ApplyAfterAvatarStart(__instance, __result);
            }
        }

        private static IEnumerator ApplyAfterAvatarStart(PlayerAvatar avatar, IEnumerator nativeRoutine)
        {
            // Forwards every value the native routine yields so its frame timing stays the same.
            while (nativeRoutine.MoveNext())
            {
                yield return nativeRoutine.Current;
            }

            // Only the local player's own avatar is adjusted.
            if (avatar == null || avatar != PlayerAvatar.instance)
            {
                yield break;
            }

            var steamId = SemiFunc.PlayerGetSteamID(avatar);
            // Runs before any health or origin check, so it also happens for loaded saves.
            NativeUpgradeLevelSynchronizer.EnsureAllLevels(StatsManager.instance, steamId);

            var playerHealth = PlayerHealthField?.GetValue(avatar) as PlayerHealth;
            if (playerHealth == null || HealthField == null || MaxHealthField == null)
            {
                yield break;
            }

            // Polls once per frame using unscaled time, so a zero time scale cannot stall the
            // ten-second limit.
            var originWait = 0f;
            while (!UpgradeMultiplayerSync.TryGetSaveOrigin(out _) &&
                   originWait < 10f)
            {
                originWait += Time.unscaledDeltaTime;
                yield return null;
            }

            // With no known origin nothing is changed, so current HP is whatever the game loaded.
            if (!UpgradeMultiplayerSync.TryGetSaveOrigin(out var origin))
            {
                Plugin.Logger.LogWarning("Could not determine whether this is a new game; preserving current HP.");
                yield break;
            }

            if (origin != UpgradeSaveOrigin.NewGame)
            {
                var loadedHealth = (int)HealthField.GetValue(playerHealth);
                var loadedMaxHealth = (int)MaxHealthField.GetValue(playerHealth);
                Plugin.Logger.LogInfo(
                    $"Preserving saved current HP for existing game save: current={loadedHealth}, max={loadedMaxHealth} ({steamId}).");
                yield break;
            }

            // The new-game marker must be stored before refilling; if that fails, the refill is
            // skipped.
            if (!UpgradeMultiplayerSync.PrepareNewGameHealth())
            {
                Plugin.Logger.LogError("Could not save the new-game HP marker; preserving current HP.");
                yield break;
            }

            var waitElapsed = 0f;
            // For example, Health level 3 with an increase of 20 per level expects a max of 160.
            var expectedMaxHealth = 100 + CreditDataStore.HealthLevel * UpgradeNodeCatalog.HpUpHealthIncrease;
            var healthInitialized = false;
            while (waitElapsed < 10f)
            {
                var maxHealth = (int)MaxHealthField.GetValue(playerHealth);
                var currentHealth = (int)HealthField.GetValue(playerHealth);
                // Both conditions are needed: max reaching the expected value shows upgrades are
                // applied, and positive current HP shows health was initialized.
                if (maxHealth >= expectedMaxHealth && currentHealth > 0)
                {
                    healthInitialized = true;
                    break;
                }

                waitElapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (!healthInitialized)
            {
                Plugin.Logger.LogWarning(
                    $"Could not apply new-game HP refill: max health did not reach {expectedMaxHealth} after spawn.");
                yield break;
            }

            // Without pending Health levels there is nothing to grant, so the spawn HP stays as
            // is.
            if (CreditDataStore.PendingHealthLevels <= 0)
            {
                yield break;
            }

            var maxHealthAfterSpawn = (int)MaxHealthField.GetValue(playerHealth);
            var currentHealthAfterSpawn = (int)HealthField.GetValue(playerHealth);
            if (maxHealthAfterSpawn <= 0 || currentHealthAfterSpawn <= 0)
            {
                Plugin.Logger.LogWarning(
                    "Could not apply permanent current-HP bonus: player health was not initialized after spawn.");
                yield break;
            }

            Plugin.Logger.LogInfo(
                $"Finalizing new-game HP after avatar spawn: current={currentHealthAfterSpawn}, max={maxHealthAfterSpawn}, pendingLevels={CreditDataStore.PendingHealthLevels}.");
            // Heals by the gap, e.g. 100 of 160 heals 60, then writes the field directly so
            // current equals max whatever Heal applied, and saves it for this Steam ID.
            var healthGain = maxHealthAfterSpawn - currentHealthAfterSpawn;
            if (healthGain > 0)
            {
                playerHealth.Heal(healthGain, false);
            }

            HealthField.SetValue(playerHealth, maxHealthAfterSpawn);
            StatsManager.instance?.SetPlayerHealth(steamId, maxHealthAfterSpawn, saveToFile: true);
            // Records the current Health level as applied for this run; if that fails, the refill
            // is kept and only an error is logged.
            if (CreditDataStore.TryMarkHealthBonusApplied(CreditDataStore.HealthLevel))
            {
                Plugin.Logger.LogInfo(
                    $"Applied new-game Health refill: {currentHealthAfterSpawn} -> {maxHealthAfterSpawn}; " +
                    $"permanent Health level is {CreditDataStore.HealthLevel}.");
            }
            else
            {
                Plugin.Logger.LogError(
                    "Health was refilled, but could not persist the per-run applied-level marker.");
            }
        }

        /// <summary>
        /// Resolved once by name; each may be null, so every use checks it first.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PlayerHealthField =
            AccessTools.Field(typeof(PlayerAvatar), "playerHealth");
        private static readonly System.Reflection.FieldInfo HealthField =
            AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly System.Reflection.FieldInfo MaxHealthField =
            AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        private static readonly System.Reflection.FieldInfo HealthSetField =
            AccessTools.Field(typeof(PlayerHealth), "healthSet");
        private static readonly System.Reflection.FieldInfo HealthViewField =
            AccessTools.Field(typeof(PlayerHealth), "photonView");
    }

    [HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.OnNewGame))]
    internal static class NewGameCurrentHealthResetPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // Recording the origin before the game starts lets the spawn coroutine tell this run
            // is new, and the marker reset allows the refill to apply again.
            UpgradeMultiplayerSync.SelectOrigin(UpgradeSaveOrigin.NewGame);
            if (!CreditDataStore.ResetHealthBonusForNewGame())
            {
                Plugin.Logger.LogError("Could not reset the current-HP marker for a new game save.");
            }
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.OnLoadGame))]
    internal static class ExistingSaveCurrentHealthPreservationPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // Marks the run as loaded, so the spawn coroutine keeps saved current HP.
            UpgradeMultiplayerSync.SelectOrigin(UpgradeSaveOrigin.ExistingSave);
            CreditDataStore.PreserveCurrentHealthForLoadedSave();
        }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    internal static class FailedRunHealthRestartPatch
    {
        [HarmonyPrefix]
        private static void Prefix(RunManager __instance, bool _levelFailed, bool ___restarting, out bool __state)
        {
            // Evaluated before ChangeLevel runs: true only for a failed arena level, not already
            // restarting, on the host or in singleplayer.
            __state = __instance != null && _levelFailed && !___restarting &&
                      SemiFunc.IsMasterClientOrSingleplayer() &&
                      __instance.levelCurrent != null &&
                      SemiFunc.IsLevelArena(__instance.levelCurrent);
        }

        [HarmonyPostfix]
        private static void Postfix(bool __state, bool ___gameOver)
        {
            // __state is true only for an actual explicit failed restart.
            if (__state && ___gameOver)
            {
                UpgradeMultiplayerSync.OnHostRunRestarted();
            }
        }
    }
}
