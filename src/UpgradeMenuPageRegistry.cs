using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace REPOModSkillTree;

/// <summary>
/// Registers one extra MenuPage with MenuManager under an ID outside MenuPageIndex and every ID
/// already in use, and keeps the page template alive under an inactive host object.
/// </summary>
internal static class UpgradeMenuPageRegistry
{
    private static MenuPageIndex? _pageIndex;
    private static GameObject _pageTemplate;
    private static MenuManager _registeredManager;
    private static MenuManager.MenuPages _registeredEntry;
    private static GameObject _templateHost;

    /// <summary>
    /// Throws until EnsureRegistered has succeeded, so callers must register first or use
    /// IsUpgradePage, which does not throw.
    /// </summary>
    internal static MenuPageIndex PageIndex
    {
        get
        {
            if (_pageIndex == null)
            {
                throw new InvalidOperationException("The upgrade menu page has not been registered.");
            }
            return _pageIndex.Value;
        }
    }

    internal static bool IsCurrentPage()
    {
        return IsUpgradePage(GetCurrentPage());
    }

    /// <summary>
    /// Both the index and the marker must match, so a page from another source that takes the same
    /// numeric ID is not treated as the upgrade page.
    /// </summary>
    internal static bool IsUpgradePage(MenuPage page)
    {
        return page != null
            && _pageIndex != null
            && page.menuPageIndex == _pageIndex.Value
            && page.GetComponent<UpgradePageTemplateMarker>() != null;
    }

    internal static MenuPage GetCurrentPage()
    {
        // currentMenuPage is not public and is read by reflection; if the field is not found, the
        // result is null instead of an exception.
        var field = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
        return field?.GetValue(MenuManager.instance) as MenuPage;
    }

    /// <summary>
    /// Returns true only when the page ends up with positive width and height. The reference page's
    /// layout is copied when it has a measurable size; otherwise the fallbacks run in this order:
    /// keep the page's own size, stretch it over its parent, then fit it to the Canvas.
    /// </summary>
    internal static bool FitPageToCanvas(MenuPage page, MenuPage referencePage)
    {
        if (page == null || referencePage == null)
        {
            return false;
        }
        var pageRect = page.GetComponent<RectTransform>();
        var referenceRect = referencePage.GetComponent<RectTransform>();
        if (pageRect == null || referenceRect == null)
        {
            return false;
        }
        if (referenceRect.rect.width <= 0f || referenceRect.rect.height <= 0f)
        {
            // The page already has usable geometry, so it is left as it is rather than being
            // stretched to a zero-size reference.
            if (pageRect.rect.width > 0f && pageRect.rect.height > 0f)
            {
                var nativeCanvas = page.GetComponentInParent<Canvas>();
                Plugin.Logger.LogInfo(
                    "Main page has no measurable RectTransform; preserving the upgrade page's native Canvas geometry " +
                    $"(page={pageRect.rect.size}, canvas={(nativeCanvas != null ? nativeCanvas.name : "missing")}).");
                return true;
            }
            var parentRect = pageRect.parent as RectTransform;
            if (parentRect != null && parentRect.rect.width > 0f && parentRect.rect.height > 0f)
            {
                pageRect.anchorMin = Vector2.zero;
                pageRect.anchorMax = Vector2.one;
                pageRect.pivot = parentRect.pivot;
                pageRect.offsetMin = Vector2.zero;
                pageRect.offsetMax = Vector2.zero;
                pageRect.anchoredPosition = Vector2.zero;
                pageRect.localScale = Vector3.one;
                return pageRect.rect.width > 0f && pageRect.rect.height > 0f;
            }

            var canvas = page.GetComponentInParent<Canvas>();
            var canvasRect = canvas != null ? canvas.GetComponent<RectTransform>() : null;
            if (pageRect.parent == null || canvasRect == null || canvasRect.rect.width <= 0f || canvasRect.rect.height <= 0f)
            {
                Plugin.Logger.LogError("Neither the Main page, upgrade page, MenuHolder, nor Canvas has measurable geometry.");
                return false;
            }

            // The Canvas corners are mapped into the parent's local space so the page covers the
            // Canvas even when the parent is scaled or offset. For example, corners at local x
            // -960 and 960 give a width of 1920 and a center x of 0.
            var corners = new Vector3[4];
            canvasRect.GetWorldCorners(corners);
            var minX = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var minY = float.PositiveInfinity;
            var maxY = float.NegativeInfinity;
            foreach (var world in corners)
            {
                var local = pageRect.parent.InverseTransformPoint(world);
                minX = Mathf.Min(minX, local.x);
                maxX = Mathf.Max(maxX, local.x);
                minY = Mathf.Min(minY, local.y);
                maxY = Mathf.Max(maxY, local.y);
            }
            // A parent with zero scale collapses every corner to one point; without this check the
            // size would be zero or negative.
            if (maxX <= minX || maxY <= minY)
            {
                Plugin.Logger.LogError("Could not convert Canvas geometry to the upgrade page's parent space.");
                return false;
            }
            pageRect.anchorMin = new Vector2(0.5f, 0.5f);
            pageRect.anchorMax = new Vector2(0.5f, 0.5f);
            pageRect.pivot = new Vector2(0.5f, 0.5f);
            pageRect.sizeDelta = new Vector2(maxX - minX, maxY - minY);
            pageRect.localScale = Vector3.one;
            pageRect.localRotation = Quaternion.identity;
            // z is kept so the page's depth in the parent does not change.
            pageRect.localPosition = new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, pageRect.localPosition.z);
            Plugin.Logger.LogInfo($"Sized the independent upgrade page from Canvas geometry: {pageRect.rect.size}.");
            return pageRect.rect.width > 0f && pageRect.rect.height > 0f;
        }

        pageRect.anchorMin = referenceRect.anchorMin;
        pageRect.anchorMax = referenceRect.anchorMax;
        pageRect.pivot = referenceRect.pivot;
        pageRect.sizeDelta = referenceRect.sizeDelta;
        pageRect.anchoredPosition = referenceRect.anchoredPosition;
        pageRect.localScale = referenceRect.localScale;

        return pageRect.rect.width > 0f && pageRect.rect.height > 0f;
    }

    internal static bool EnsureRegistered()
    {
        var instance = MenuManager.instance;
        if (instance == null || instance.menuPages == null)
        {
            Plugin.Logger.LogWarning("Cannot register the upgrade page before MenuManager is ready.");
            return false;
        }

        // The page object was destroyed, for example on a scene reload, but its entry is still in
        // this manager's list. The entry is removed so a new template can be registered instead of
        // pointing at a dead object.
        if (ReferenceEquals(_registeredManager, instance) && _registeredEntry != null && _registeredEntry.menuPage == null)
        {
            if (instance.menuPages.Remove(_registeredEntry))
            {
                Plugin.Logger.LogInfo($"Removed stale owned upgrade MenuPage registration (ID {(int)_registeredEntry.menuPageIndex}).");
            }
            _registeredEntry = null;
            _pageIndex = null;
        }

        // A template that is still live is reused only if its entry is still in the list.
        var existing = _pageTemplate != null ? instance.menuPages.Find(entry => entry != null && entry.menuPage == _pageTemplate) : null;
        if (existing != null)
        {
            var registeredPage = _pageTemplate.GetComponent<MenuPage>();
            // The entry is rejected if its ID has become a built-in enum value, is also used by
            // another entry, or no longer matches the page or its marker. In that case the index
            // is cleared, so PageIndex throws again.
            if (Enum.IsDefined(typeof(MenuPageIndex), existing.menuPageIndex)
                || instance.menuPages.Exists(entry => entry != null && !ReferenceEquals(entry, existing) && entry.menuPageIndex == existing.menuPageIndex)
                || registeredPage == null
                || registeredPage.menuPageIndex != existing.menuPageIndex
                || _pageTemplate.GetComponent<UpgradePageTemplateMarker>() == null)
            {
                _pageIndex = null;
                Plugin.Logger.LogError("The registered upgrade page is invalid or its menu page ID is in use.");
                return false;
            }
            _pageIndex = existing.menuPageIndex;
            return true;
        }

        // Reserving the enum values and every listed ID keeps the new ID from clashing with a
        // built-in page or a page added by another mod.
        var used = new HashSet<int>();
        foreach (MenuPageIndex value in Enum.GetValues(typeof(MenuPageIndex)))
        {
            used.Add((int)value);
        }
        foreach (var entry in instance.menuPages)
        {
            if (entry != null)
            {
                used.Add((int)entry.menuPageIndex);
            }
        }
        var pageIndex = (MenuPageIndex)MenuPageIdAllocator.FindAvailable(used);

        // The host is inactive, so the template and its children do not render or run until the
        // menu system instantiates the page.
        _templateHost = new GameObject("REPOModSkillTree_UpgradePageTemplateHost");
        _templateHost.transform.SetParent(MenuHolder.instance != null ? MenuHolder.instance.transform : null, false);
        _templateHost.SetActive(false);

        _pageTemplate = new GameObject("REPOModSkillTree_UpgradePageTemplate", typeof(RectTransform));
        _pageTemplate.transform.SetParent(_templateHost.transform, false);
        _pageTemplate.AddComponent<UpgradePageTemplateMarker>();
        var page = _pageTemplate.AddComponent<MenuPage>();
        var rect = (RectTransform)_pageTemplate.transform;
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
        rect.localScale = Vector3.one;

        page.menuPageIndex = pageIndex;
        page.menuHeaderName = "UPGRADES";
        page.disableIntroAnimation = false;
        page.disableOutroAnimation = false;
        page.menuHeader = null;
        page.onPageEnd = new UnityEngine.Events.UnityEvent();

        // The selection box is fully transparent and ignores raycasts; it exists only because the
        // menu page takes part in selection handling.
        var selectionGameObject = new GameObject("UpgradePageSelectionBox", typeof(RectTransform), typeof(RawImage));
        selectionGameObject.transform.SetParent(_pageTemplate.transform, false);
        var selectionRect = (RectTransform)selectionGameObject.transform;
        selectionRect.anchorMin = new Vector2(0.5f, 0.5f); selectionRect.anchorMax = new Vector2(0.5f, 0.5f);
        selectionRect.pivot = new Vector2(0.5f, 0.5f);
        selectionRect.sizeDelta = new Vector2(100f, 100f);
        selectionRect.anchoredPosition = Vector2.zero;
        selectionRect.localScale = Vector3.one;
        var image = selectionGameObject.GetComponent<RawImage>();
        image.color = new Color(1f, 1f, 1f, 0f);
        image.raycastTarget = false;
        var selectionBox = selectionGameObject.AddComponent<MenuSelectionBox>();
        selectionBox.pulsateInCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        selectionBox.pulsateOutCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        selectionGameObject.SetActive(true);

        _registeredEntry = new MenuManager.MenuPages { menuPageIndex = pageIndex, menuPage = _pageTemplate };
        instance.menuPages.Add(_registeredEntry);
        _registeredManager = instance;
        _pageIndex = pageIndex;
        Plugin.Logger.LogInfo($"Registered blank upgrade MenuPage (ID {(int)pageIndex}); SETTINGS UI was not cloned.");
        return true;
    }
}
