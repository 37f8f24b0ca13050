/*
 * Adds a credit-balance panel to the game's main menu, installs the upgrades entry and manages
 * when both appear. After the main page's Start, the postfix finds or creates the panel and places
 * it above the NEW UPDATE promotion. If the promotion cannot be measured yet, it uses fallback
 * offsets and re-measures for up to 120 frames. The static flags form a small state machine shared
 * with the activation and gameplay patches. The first Main activation, and the first one after
 * gameplay starts, trigger the six-second reveal; later activations show the add-ons at once, and
 * suppression overrides both. Positions are offsets from the page's bottom-right corner.
 */
using System.Collections;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOModSkillTree;

[HarmonyPatch(typeof(MenuPageMain), "Start")]
internal static class MainMenuCreditIntegration
{
    /// <summary>
    /// Name used to find an existing panel, so a repeated Start reuses that panel instead of
    /// creating a second one.
    /// </summary>
    private const string PanelName = "REPOModSkillTree_CreditBalance";
    /// <summary>
    /// Also spaces the upgrades button, which sits 54 + 10 = 64 units above the credit panel.
    /// </summary>
    private const float CreditPanelHeight = 54f;
    private const float AddonVerticalGap = 10f;

    private static Transform _addonParent;
    /// <summary>
    /// Set through SuppressMainMenuReveal and ResumeMainMenuReveal; while it is set, Main
    /// activations show the add-ons at once.
    /// </summary>
    private static bool _suppressMainMenuReveal;
    private static bool _initialMainRevealStarted;
    /// <summary>
    /// Set when gameplay starts, so the next Main activation plays the full delayed reveal again.
    /// </summary>
    private static bool _gameplayReturnRevealPending;

    internal static Vector2 CreditPanelPosition => _creditPanelPosition;
    internal static Vector2 UpgradeButtonPosition => _upgradeButtonPosition;
    internal static Transform AddonParent => _addonParent;

    [HarmonyPostfix]
    private static void Postfix(MenuPageMain __instance)
    {
        // Any exception is logged instead of being thrown back into the menu's Start.
        try
        {
            MenuPage page = __instance.GetComponent<MenuPage>();
            TextMeshProUGUI header = page != null ? page.menuHeader : null;
            // Prefers the header's canvas; without a header, uses the page's own parent canvas.
            Canvas canvas = header != null ? header.GetComponentInParent<Canvas>() : __instance.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                Plugin.Logger.LogWarning("Could not find a Canvas for the main-menu credit display.");
                return;
            }

            RectTransform canvasRect = canvas.GetComponent<RectTransform>();
            // False means the NEW UPDATE panel could not be measured yet and the fallback
            // positions are in effect.
            bool usedNativeLayout = ConfigureAddonPositions(__instance, canvasRect);

            // Search the complete menu page rather than requiring a direct
            // child.
            Transform row = FindPanel(__instance.transform);
            if (row == null)
            {
                GameObject panel = new(PanelName, typeof(RectTransform), typeof(Image), typeof(CreditBalanceView));
                row = panel.transform;
                // New panels go under the add-on parent, which is the page itself whenever the
                // page exists.
                row.SetParent(_addonParent != null ? _addonParent : __instance.transform, false);
                Image image = panel.GetComponent<Image>();
                image.color = new Color(0.025f, 0.035f, 0.05f, 0.78f);
                image.raycastTarget = false;
            }

            // Layout and sibling order are applied again to reused panels too.
            ConfigurePanelRect((RectTransform)row, _creditPanelPosition);
            PlacePanelBehindCursor(row, __instance.transform);
            TMP_Text fontSource = FindMenuFontSource(__instance, header);
            row.GetComponent<CreditBalanceView>().Initialize(fontSource);

            UpgradeShopView.Install(__instance, fontSource);
            // Retries the measurement on later frames, once the native layout has produced real
            // sizes.
            if (!usedNativeLayout)
                __instance.StartCoroutine(ConfigureAddonPositionsAfterLayout(__instance));
            // The page may already be current when Start runs, so activation is checked here as
            // well as from PageSetCurrent.
            NotifyMainPageActivation(page);
            Plugin.Logger.LogInfo("Main-menu credit balance display is ready.");
        }
        catch (System.Exception exception)
        {
            Plugin.Logger.LogError($"Could not create the main-menu credit display: {exception}");
        }
    }

    private static bool ConfigureAddonPositions(MenuPageMain mainPage, RectTransform canvasRect)
    {
        // Both positions are reset to the fallbacks on every call, so a failed measurement never
        // keeps values from an earlier page.
        _addonParent = mainPage != null ? mainPage.transform : null;
        // Fallback positions used until the NEW UPDATE panel can be measured.
        _creditPanelPosition = new Vector2(-42f, 230f);
        _upgradeButtonPosition = new Vector2(-42f, 294f);

        RectTransform pageRect = mainPage != null ? mainPage.GetComponent<RectTransform>() : null;
        if (pageRect == null)
            return false;

        Vector2 pageSize = pageRect.rect.size;
        // A page that has not been laid out yet may report zero size; in that case the canvas size
        // bounds the promotion search.
        if (pageSize.x <= 0f || pageSize.y <= 0f)
        {
            // Fall back to the canvas size when the page rect has no size yet.
            if (canvasRect != null) pageSize = canvasRect.rect.size;
        }

        RectTransform promotionPanel = MainMenuAddonLayout.FindNewUpdatePanel(mainPage.transform, pageSize);
        if (promotionPanel == null)
            return false;

        Vector3[] corners = new Vector3[4];
        promotionPanel.GetWorldCorners(corners);

        // Use the native panel edges as the reference for the add-ons.
        Vector3 topRight = pageRect.InverseTransformPoint(corners[2]);
        // Offsets are measured from the page's bottom-right corner to match ConfigurePanelRect's
        // anchors. For example, with the promotion's right edge 40 units inside the page edge, x
        // is -40; with its top 200 above the page bottom, credits sit at y 214 and upgrades at
        // 278.
        float x = topRight.x - pageRect.rect.xMax;
        float bottom = topRight.y - pageRect.rect.yMin;
        const float promotionClearance = 14f;

        _addonParent = mainPage.transform;
        _creditPanelPosition = new Vector2(x, bottom + promotionClearance);
        _upgradeButtonPosition = new Vector2(x, bottom + promotionClearance + CreditPanelHeight + AddonVerticalGap);
        Plugin.Logger.LogInfo(
            $"Placed CREDITS and UPGRADES above NEW UPDATE: promo={promotionPanel.rect.size}, " +
            $"parent={pageRect.name} {pageRect.rect.size}, credits={_creditPanelPosition}, upgrades={_upgradeButtonPosition}.");
        return true;
    }

    private static IEnumerator ConfigureAddonPositionsAfterLayout(MenuPageMain mainPage)
    {
        // The native menu layout completes after the postfix. Use a short,
        // bounded wait so the add-ons can use the rendered bounds of NEW UPDATE.
        for (int frame = 0; frame < 120; frame++)
        {
            yield return null;

            if (mainPage == null)
                yield break;

            Canvas canvas = mainPage.GetComponentInParent<Canvas>();
            RectTransform canvasRect = canvas != null ? canvas.GetComponent<RectTransform>() : null;
            if (!ConfigureAddonPositions(mainPage, canvasRect))
                continue;

            RectTransform panel = FindPanel(mainPage.transform) as RectTransform;
            if (panel != null)
            {
                // Reparents only when needed and keeps the local layout, since worldPositionStays
                // is false.
                if (_addonParent != null && panel.parent != _addonParent)
                    panel.SetParent(_addonParent, false);
                ConfigurePanelRect(panel, _creditPanelPosition);
            }

            mainPage.GetComponent<UpgradeShopView>()?.SetEntryLayout(_addonParent, _upgradeButtonPosition);
            yield break;
        }

        Plugin.Logger.LogWarning("The main-menu page did not expose a measurable NEW UPDATE panel after layout; keeping safe fallback addon positions.");
    }

    private static void ConfigurePanelRect(RectTransform rect, Vector2 position)
    {
        // Anchor and pivot sit at the bottom-right, so anchoredPosition places the panel's
        // bottom-right corner relative to the parent's bottom-right corner; the panel is 130 wide
        // and 54 tall.
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(1f, 0f);
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(130f, CreditPanelHeight);
    }

    internal static void NotifyMainPageActivation(MenuPage page)
    {
        // Ignores pages that are not the Main page or are not currently shown.
        if (page == null || page.menuPageIndex != MenuPageIndex.Main || UpgradeMenuPageRegistry.GetCurrentPage() != page)
            return;

        // The panel may be nested at any depth below the page and may be inactive; the shop
        // component sits on the page object itself.
        CreditBalanceView balance = page.GetComponentInChildren<CreditBalanceView>(true);
        UpgradeShopView shop = page.GetComponent<UpgradeShopView>();
        if (balance == null && shop == null)
            return;

        if (_suppressMainMenuReveal)
        {
            balance?.ShowImmediately();
            shop?.ShowImmediately();
            return;
        }

        // On the first activation ever, or the first after gameplay, both markers are cleared and
        // the delayed reveal plays.
        if (!_initialMainRevealStarted || _gameplayReturnRevealPending)
        {
            _initialMainRevealStarted = true;
            _gameplayReturnRevealPending = false;
            balance?.RevealForMainMenuActivation();
            shop?.RevealForMainMenuActivation();
            Plugin.Logger.LogInfo("Started Main-menu 6-second reveal for CREDITS and UPGRADES.");
            return;
        }

        // A reveal that is still running is left alone instead of being cut short.
        if (balance?.IsRevealInProgress == true || shop?.IsRevealInProgress == true)
            return;

        // Later visits to the Main page show the add-ons without a delayed reveal.
        balance?.ShowImmediately();
        shop?.ShowImmediately();
    }

    internal static void HideForGameplayStart()
    {
        // The flag is set before hiding, so the reveal replays on the return to the menu even if
        // no view exists now.
        _gameplayReturnRevealPending = true;
        foreach (CreditBalanceView view in Resources.FindObjectsOfTypeAll<CreditBalanceView>())
        {
            if (view != null && view.gameObject.scene.IsValid())
                view.HideForGameplayStart();
        }
        foreach (UpgradeShopView view in Resources.FindObjectsOfTypeAll<UpgradeShopView>())
        {
            if (view != null && view.gameObject.scene.IsValid())
                view.HideForGameplayStart();
        }
    }

    internal static void SuppressMainMenuReveal() => _suppressMainMenuReveal = true;

    internal static void ResumeMainMenuReveal() => _suppressMainMenuReveal = false;

    internal static void ShowCurrentMainMenuImmediately()
    {
        // Does nothing before MenuManager exists or while another page is current.
        if (MenuManager.instance == null)
            return;

        MenuPage page = UpgradeMenuPageRegistry.GetCurrentPage();
        if (page == null || page.menuPageIndex != MenuPageIndex.Main)
            return;

        page.GetComponentInChildren<CreditBalanceView>(true)?.ShowImmediately();
        page.GetComponent<UpgradeShopView>()?.ShowImmediately();
    }

    private static TMP_Text FindMenuFontSource(MenuPageMain page, TMP_Text fallback)
    {
        // Includes inactive children and matches a native button label, trimmed and ignoring case;
        // the first match wins, otherwise the header text is used.
        foreach (TMP_Text text in page.GetComponentsInChildren<TMP_Text>(true))
        {
            string value = text.text?.Trim();
            if (string.Equals(value, "PRIVATE GAME", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "SINGLEPLAYER", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "QUIT GAME", System.StringComparison.OrdinalIgnoreCase))
                return text;
        }
        return fallback;
    }

    private static Transform FindPanel(Transform root)
    {
        // Depth-first pre-order search that returns the first transform at any depth whose name
        // matches.
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name == PanelName) return child;
            Transform found = FindPanel(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Sorts the panel directly before the page's cursor so the cursor is drawn
    /// on top of it; otherwise the panel becomes the last sibling.
    /// </summary>
    internal static void PlacePanelBehindCursor(Transform panel, Transform pageRoot)
    {
        // Only a panel that is a direct child of the page can be ordered against the cursor; any
        // other panel is just moved last among its own siblings.
        Transform cursor = FindCursor(pageRoot);
        if (panel.parent != pageRoot)
        {
            panel.SetAsLastSibling();
            return;
        }

        Transform cursorChild = cursor;
        // Climbs from the cursor to the page's direct child that contains it. Example: with the
        // panel at index 1 and that branch at 4, removing the panel moves the branch to 3, so
        // index 3 puts the panel directly before it. If no cursor is found, the panel goes last.
        while (cursorChild != null && cursorChild.parent != pageRoot)
            cursorChild = cursorChild.parent;

        // A panel already before the cursor's branch takes the index just below it, since moving
        // it down shifts the cursor's branch up by one.
        if (cursorChild != null && cursorChild != panel)
            panel.SetSiblingIndex(cursorChild.GetSiblingIndex()
                - (panel.GetSiblingIndex() < cursorChild.GetSiblingIndex() ? 1 : 0));
        else panel.SetAsLastSibling();
    }

    private static Transform FindCursor(Transform root)
    {
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            // Returns the first child, searching depth-first, whose name contains "cursor" or
            // "mouse", ignoring case.
            if (child.name.IndexOf("cursor", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                child.name.IndexOf("mouse", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return child;
            Transform found = FindCursor(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Both positions start at the same fallback offsets that ConfigureAddonPositions uses.
    /// </summary>
    private static Vector2 _creditPanelPosition = new(-42f, 230f);
    private static Vector2 _upgradeButtonPosition = new(-42f, 294f);
}

internal static class MainMenuAddonLayout
{
    internal static RectTransform FindNewUpdatePanel(Transform root, Vector2 pageSize)
    {
        // Returns null when no candidate passes the size filter.
        RectTransform result = null;
        float largestArea = 0f;

        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null || text.text.IndexOf("NEW UPDATE", System.StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            // The native promotion is a bordered panel, not the text rectangle.
            // Climb the image-backed ancestors, reject sizes outside the page
            // bounds and keep the largest remaining one.
            for (Transform candidate = text.transform; candidate != null && candidate != root; candidate = candidate.parent)
            {
                // Starts at the text's own transform and stops below root; only transforms that
                // carry an Image are considered.
                RectTransform rect = candidate as RectTransform;
                if (rect == null || candidate.GetComponent<Image>() == null)
                    continue;

                Vector2 size = rect.rect.size;
                // For a 1920×1080 page, a candidate must be 230.4–1536 wide and 64.8–540 tall; on
                // an exact tie in area, the earlier candidate is kept.
                if (size.x < pageSize.x * 0.12f || size.y < pageSize.y * 0.06f ||
                    size.x > pageSize.x * 0.80f || size.y > pageSize.y * 0.50f)
                    continue;

                float area = size.x * size.y;
                if (area > largestArea)
                {
                    largestArea = area;
                    result = rect;
                }
            }
        }

        return result;
    }
}
