using System.Collections;
using TMPro;
using UnityEngine;

namespace REPOModSkillTree;

/// <summary>
/// UPGRADES entry on the main menu. It reveals like the credit panel, but once shown it takes
/// clicks, and a click opens the UPGRADES page on top of the Main page.
/// </summary>
internal sealed class UpgradeShopView : MonoBehaviour
{
    private const string EntryName = "REPOModSkillTree_UpgradeEntry";

    private MenuPage _page;
    private TMP_Text _font;
    private NativeMenuButtonAdapter _entry;
    private CanvasGroup _canvasGroup;
    private Coroutine _revealCoroutine;

    internal bool IsRevealInProgress => _revealCoroutine != null;

    internal static void Install(MenuPageMain mainPage, TMP_Text font)
    {
        UpgradeShopView view = mainPage.GetComponent<UpgradeShopView>();
        if (view == null) view = mainPage.gameObject.AddComponent<UpgradeShopView>();
        view._page = mainPage.GetComponent<MenuPage>();
        view._font = font;
        // The entry is built only once per page.
        if (view._entry != null && view._entry.Component != null)
            return;

        Transform parent = MainMenuCreditIntegration.AddonParent != null
            ? MainMenuCreditIntegration.AddonParent : mainPage.transform;
        // Anchored and pivoted at the bottom-right like the CREDITS panel, and as wide.
        view._entry = NativeMenuButtonFactory.Create(parent, view._page, EntryName, "UPGRADES", font,
            new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f),
            MainMenuCreditIntegration.UpgradeButtonPosition, new Vector2(130f, 54f),
            view.OpenUpgradePage, new Color(0.08f, 0.10f, 0.13f, 0.98f));
        if (view._entry == null)
            return;

        // Start hidden until the main-menu reveal runs.
        view._canvasGroup = view._entry.GameObject.AddComponent<CanvasGroup>();
        view.SetShown(0f, false);
    }

    internal void SetEntryLayout(Transform parent, Vector2 position)
    {
        if (_entry == null || _entry.Component == null)
            return;
        RectTransform rect = (RectTransform)_entry.GameObject.transform;
        if (parent != null && rect.parent != parent)
            rect.SetParent(parent, false);
        rect.anchoredPosition = position;
    }

    internal void RevealForMainMenuActivation()
    {
        if (_canvasGroup == null)
            return;
        StopReveal();
        SetShown(0f, false);
        BeginReveal();
    }

    internal void ShowImmediately()
    {
        if (_canvasGroup == null)
            return;
        StopReveal();
        SetShown(1f, true);
    }

    internal void HideForGameplayStart()
    {
        StopReveal();
        if (_canvasGroup != null)
            SetShown(0f, false);
    }

    /// <summary>
    /// Unity stops a disabled object's coroutines itself; the handle is cleared with them.
    /// </summary>
    private void OnDisable() => StopReveal();

    private void StopReveal()
    {
        if (_revealCoroutine != null)
        {
            StopCoroutine(_revealCoroutine);
            _revealCoroutine = null;
        }
    }

    private void SetShown(float alpha, bool shown)
    {
        _canvasGroup.alpha = alpha;
        _canvasGroup.interactable = shown;
        _canvasGroup.blocksRaycasts = shown;
    }

    private void BeginReveal()
    {
        // The caller has hidden the entry and stopped any earlier reveal; the reveal runs only while
        // this entry's page is the current Main page.
        if (!isActiveAndEnabled || _page == null || _page.menuPageIndex != MenuPageIndex.Main ||
            UpgradeMenuPageRegistry.GetCurrentPage() != _page)
            return;
        _revealCoroutine = StartCoroutine(RevealAfterMenuEntrance());
    }

    private IEnumerator RevealAfterMenuEntrance()
    {
        yield return new WaitForSecondsRealtime(6f);
        float elapsed = 0f;
        while (elapsed < 0.35f)
        {
            if (!isActiveAndEnabled)
            {
                _revealCoroutine = null;
                yield break;
            }
            elapsed += Time.unscaledDeltaTime;
            // The entry stays blocked until the fade has finished.
            _canvasGroup.alpha = Mathf.Clamp01(elapsed / 0.35f);
            yield return null;
        }
        SetShown(1f, true);
        _revealCoroutine = null;
    }

    private void OpenUpgradePage()
    {
        if (!UpgradeMenuPageRegistry.EnsureRegistered())
        {
            Plugin.Logger.LogError("Could not open UPGRADES: the upgrade page could not be registered.");
            return;
        }
        MenuManager manager = MenuManager.instance;
        if (manager == null)
        {
            Plugin.Logger.LogError("Could not open UPGRADES: MenuManager is unavailable.");
            return;
        }

        // Opened on top of Main, so BACK can reactivate the page under it.
        manager.PageOpen(UpgradeMenuPageRegistry.PageIndex, true);
        if (!UpgradeMenuPageRegistry.IsCurrentPage())
        {
            Plugin.Logger.LogError("Could not open UPGRADES: the upgrade page did not become the current page.");
            return;
        }
        MenuPage page = UpgradeMenuPageRegistry.GetCurrentPage();
        if (!UpgradeMenuPageRegistry.FitPageToCanvas(page, _page))
        {
            Plugin.Logger.LogError("Could not open UPGRADES: the upgrade page has no measurable size.");
            return;
        }
        UpgradeScreenView.Install(page, _font);
    }
}
