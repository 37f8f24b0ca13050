/*
 * BepInEx entry point. Awake stores the logger, loads saved credits and applies every Harmony
 * patch in the assembly. Update drives multiplayer sync every frame and retries unsaved floor
 * rewards at most every 5 seconds of unscaled time, while OnGUI shows warning boxes for failed
 * saves or a missing host mod.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace REPOModSkillTree;

[BepInPlugin("REPOModSkillTree", "REPO Skill Tree", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned in Awake; every patch and helper logs through it, so it is null before Awake runs.
    /// </summary>
    internal static new BepInEx.Logging.ManualLogSource Logger;
    private float _nextRewardRetryAt;

    private void Awake()
    {
        Logger = base.Logger;
        CreditDataStore.Load();
        new Harmony("REPOModSkillTree").PatchAll(Assembly.GetExecutingAssembly());
        Logger.LogInfo($"Plugin REPOModSkillTree is loaded; saved balance is {CreditDataStore.TotalCredits}K.");
    }

    private void Update()
    {
        UpgradeMultiplayerSync.Update();
        if (FloorHaulTracker.HasUncommittedRewards && Time.unscaledTime >= _nextRewardRetryAt)
        {
            // The retry time starts at 0, so the first retry happens at once and later ones come
            // at least 5 seconds apart.
            _nextRewardRetryAt = Time.unscaledTime + 5f;
            FloorHaulTracker.RetryUncommittedRewards();
        }
    }

    private void OnGUI()
    {
        float y = 20f;
        if (FloorHaulTracker.HasUncommittedRewards)
        {
            // Boxes are 560 wide and centred horizontally; when both show, the second is drawn 45
            // units lower so they do not overlap.
            GUI.Box(new Rect((Screen.width - 560f) / 2f, y, 560f, 40f), "SKILL TREE: SAVE FAILED. Keep the game open while saving is retried.");
            y += 45f;
        }
        if (UpgradeMultiplayerSync.ShowHostRequiredWarning)
        {
            GUI.Box(new Rect((Screen.width - 560f) / 2f, y, 560f, 40f), "SKILL TREE: host MOD required; permanent bonuses will not be added.");
        }
    }

    private void OnDestroy()
    {
        if (FloorHaulTracker.HasUncommittedRewards)
        {
            Logger.LogError("The game is closing while cleared-floor rewards are still unsaved.");
        }
    }
}
