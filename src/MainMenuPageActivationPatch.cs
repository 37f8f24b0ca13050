/*
 * Hooks menu and gameplay events to drive the main-menu add-ons: each switch to the Main page runs
 * the activation check again, and the tutorial's start, or a player avatar starting in a level,
 * hides them.
 */
using HarmonyLib;

namespace REPOModSkillTree;

[HarmonyPatch(typeof(MenuManager), "PageSetCurrent")]
internal static class MainMenuPageActivationPatch
{
    [HarmonyPostfix]
    private static void Postfix(MenuPageIndex __0, MenuPage __1)
    {
        if (__0 == MenuPageIndex.Main && __1 != null)
            MainMenuCreditIntegration.NotifyMainPageActivation(__1);
    }

    [HarmonyPatch(typeof(TutorialDirector), "Start")]
    internal static class TutorialMainMenuUiHidePatch
    {
        [HarmonyPrefix]
        private static void Prefix() => MainMenuCreditIntegration.HideForGameplayStart();
    }

    [HarmonyPatch(typeof(PlayerAvatar), "LateStart")]
    internal static class GameplayMainMenuUiHidePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            if (SemiFunc.RunIsLevel())
                MainMenuCreditIntegration.HideForGameplayStart();
        }
    }
}
