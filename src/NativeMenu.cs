/*
 * Builds mod menu buttons from the game's own MenuButton and MenuSelectableElement components and
 * makes them respond to the pointer through screen hit tests. The factory builds an inactive host,
 * fills MenuButton fields by name through NativeMenuButtonAdapter, activates it, then writes
 * geometry and references again. Each factory host carries a NativeMenuButtonHitboxMarker, which
 * runs the click action behind a short repeat guard. On the frame the left button goes down, the
 * marker's Update runs that action itself when the pointer is inside the selection rect and the
 * page accepts input. Harmony prefixes replace RegisterHover for marked buttons and make
 * InputUIClick report no click while the shared static suppression flag is set.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace REPOModSkillTree;

/// <summary>
/// Builds a RectTransform with REPO's native MenuButton and MenuSelectableElement
/// components for MOD menu pages.
/// </summary>
internal static class NativeMenuButtonFactory
{
    /// <summary>
    /// Built on first use by GetCircleSprite and shared by every circular button after that.
    /// </summary>
    private static Sprite? _circleSprite;

    /// <summary>
    /// Returns null, with an error logged, when parent or ownerPage is missing; otherwise returns
    /// an adapter over the new MenuButton. onClick is wrapped by the marker, so Unity's Button path
    /// and the marker's Update fallback share one repeat guard. circleBackground switches to the
    /// generated circle sprite and a 13-point label instead of 17.
    /// </summary>
    internal static NativeMenuButtonAdapter? Create(
        Transform parent,
        MenuPage ownerPage,
        string objectName,
        string label,
        TMP_Text? fontSource,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 pivot,
        Vector2 position,
        Vector2 size,
        UnityAction onClick,
        Color backgroundColor,
        bool circleBackground = false,
        UnityAction? onHover = null)
    {
        if (parent == null || ownerPage == null)
        {
            Plugin.Logger.LogError($"Cannot create native menu control '{objectName}' without a parent MenuPage.");
            return null;
        }

        // Construct as an inactive host first (Image + Button, no children), and attach the
        // REPO components in a fixed order. Text, backgrounds, and the geometry correction
        // are added afterwards.
        var host = new GameObject(objectName, typeof(RectTransform));
        // Unity defers Awake and OnEnable of components added to an inactive object until
        // SetActive(true), so the game's components first run with the fields set below already in
        // place.
        host.SetActive(false);
        // With worldPositionStays false, the anchor, pivot and size values below are taken
        // relative to the parent, not kept from a world position.
        host.transform.SetParent(parent, false);
        var rect = (RectTransform)host.transform;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        var image = host.AddComponent<Image>();
        // The host image is invisible but still receives raycasts, so it gives the Button a hit
        // area while the colour the player sees comes from VisualBackground.
        image.color = Color.clear;
        image.raycastTarget = true;
        var button = host.AddComponent<Button>();
        button.targetGraphic = image;
        // Unity's own transition and navigation are switched off; hover comes from the
        // registration patch below and the colours from MenuButton's fields.
        button.transition = Selectable.Transition.None;
        button.navigation = new Navigation { mode = Navigation.Mode.None };

        // The selection child stretches over the host with zero offsets, so its rect matches the
        // host. It is stored as rectTransformSelection, the rectangle both hit tests compare
        // against the pointer.
        var selectionObject = new GameObject("MenuSelectableElement", typeof(RectTransform));
        selectionObject.transform.SetParent(host.transform, false);
        var selectionRect = (RectTransform)selectionObject.transform;
        selectionRect.anchorMin = Vector2.zero;
        selectionRect.anchorMax = Vector2.one;
        selectionRect.offsetMin = Vector2.zero;
        selectionRect.offsetMax = Vector2.zero;

        var selectable = selectionObject.AddComponent<MenuSelectableElement>();
        selectable.transition = Selectable.Transition.None;
        selectable.navigation = new Navigation { mode = Navigation.Mode.None };
        selectable.targetGraphic = image;
        // SetSelectableMember looks these members up by name at runtime; if neither a field nor a
        // writable property exists, it only logs and the member stays unset.
        SetSelectableMember(selectable, "parentPage", ownerPage);
        SetSelectableMember(selectable, "rectTransform", selectionRect);

        var menuButton = host.AddComponent<MenuButton>();

        // Attach the button-local listeners while the host is still inactive.
        var hitboxMarker = host.AddComponent<NativeMenuButtonHitboxMarker>();
        hitboxMarker.SetHoverAction(onHover);
        // The wrapper logs each accepted click before it runs onClick, and the ?. call tolerates a
        // null delegate.
        hitboxMarker.SetClickAction(() =>
        {
            Plugin.Logger.LogInfo($"Menu button '{objectName}' clicked.");
            onClick?.Invoke();
        });
        // A native Button click and the Update fallback for the same press both end in
        // InvokeClickAction, so the second one within 0.35 s is dropped instead of running the
        // action twice.
        button.onClick.AddListener(hitboxMarker.InvokeClickAction);

        var adapter = new NativeMenuButtonAdapter(menuButton);
        // MenuButton members are written by name through the adapter. customHoverArea false is
        // read back by both hit tests to widen the selection rect by HorizontalMousePadding on the
        // left and right; true would test the exact rect.
        adapter.SetValue("buttonTextString", label);
        adapter.SetValue("customColors", true);
        adapter.SetValue("colorNormal", Color.white);
        adapter.SetValue("colorHover", Color.white);
        adapter.SetValue("colorClick", new Color(1f, 0.77f, 0.12f, 1f));
        adapter.SetValue("doButtonEffect", false);
        adapter.SetValue("doHoverEffect", true);
        adapter.SetValue("resizeButton", false);
        adapter.SetValue("customHoverArea", false);
        // Hands MenuButton the Button, selectable, host rect and selection rect built here, so its
        // own logic works on these objects.
        adapter.SetValue("button", button);
        adapter.SetValue("menuSelectableElement", selectable);
        adapter.SetValue("rectTransform", rect);
        adapter.SetValue("rectTransformSelection", selectionRect);
        adapter.SetValue("parentPage", ownerPage);
        var background = new GameObject("VisualBackground", typeof(RectTransform), typeof(Image));
        background.transform.SetParent(host.transform, false);
        // As the first sibling it draws behind the label added later. Its raycastTarget is false,
        // which leaves the transparent host image as the only hit area.
        background.transform.SetAsFirstSibling();
        var backgroundRect = (RectTransform)background.transform;
        backgroundRect.anchorMin = Vector2.zero;
        backgroundRect.anchorMax = Vector2.one;
        backgroundRect.offsetMin = Vector2.zero;
        backgroundRect.offsetMax = Vector2.zero;
        var backgroundImage = background.GetComponent<Image>();
        backgroundImage.color = backgroundColor;
        backgroundImage.raycastTarget = false;
        // The selectable's target graphic moves from the transparent host image to this visible
        // background.
        selectable.targetGraphic = backgroundImage;
        if (circleBackground)
        {
            // preserveAspect keeps the disc round when the button's size is not square.
            backgroundImage.sprite = GetCircleSprite();
            backgroundImage.type = Image.Type.Simple;
            backgroundImage.preserveAspect = true;
        }

        var labelObject = new GameObject("Label", typeof(RectTransform));
        labelObject.transform.SetParent(host.transform, false);
        var labelRect = (RectTransform)labelObject.transform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        // Insets of 4 on each side and 3 at top and bottom keep text off the edge; for example, a
        // 100x30 button leaves a 92x24 label area.
        labelRect.offsetMin = new Vector2(4, 3);
        labelRect.offsetMax = new Vector2(-4, -3);
        var text = labelObject.AddComponent<TextMeshProUGUI>();
        // Copying font, shared material and style from fontSource matches existing menu text.
        // Without it, TextMeshPro's default font is used and only the colour is set.
        if (fontSource != null)
        {
            text.font = fontSource.font;
            text.fontSharedMaterial = fontSource.fontSharedMaterial;
            text.color = Color.white;
            text.fontStyle = fontSource.fontStyle;
        }
        else
        {
            text.color = Color.white;
        }
        text.fontSize = circleBackground ? 13 : 17;
        text.alignment = TextAlignmentOptions.Center;
        // Labels stay on one line and can spill past the inset rect rather than wrap.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        text.text = label;
        adapter.SetValue("buttonText", text);

        // Runs the deferred Awake and OnEnable of every component added above.
        host.SetActive(true);

        // REPO's OnEnable/Awake processing may normalise its selection transform or
        // text component. Reacquire and enforce our explicit geometry after that has
        // completed but before making it actionable.
        adapter.SetValue("button", button);
        adapter.SetValue("menuSelectableElement", selectable);
        adapter.SetValue("buttonText", text);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        adapter.SetValue("rectTransformSelection", selectionRect);
        // Text and size are set again through the adapter's reacquired text reference, in case
        // activation changed the component it points at.
        adapter.SetText(label);
        adapter.Text.fontSize = circleBackground ? 13 : 17;
        adapter.SetValue("rectTransformSelection", selectionRect);
        adapter.SetValue("rectTransform", rect);
        button.interactable = true;
        Plugin.Logger.LogDebug($"Created REPO menu button '{objectName}' with screen hitbox {size.x:0}x{size.y}.");
        return adapter;
    }

    /// <summary>
    /// Tries a field named memberName first, then a property setter found by name, including a
    /// non-public one (GetSetMethod(true)). If neither exists it only logs a warning, and the
    /// member stays unset.
    /// </summary>
    private static void SetSelectableMember(MenuSelectableElement selectable, string memberName, object value)
    {
        var field = AccessTools.Field(typeof(MenuSelectableElement), memberName);
        if (field != null)
        {
            field.SetValue(selectable, value);
            return;
        }

        var setter = AccessTools.Property(typeof(MenuSelectableElement), memberName)?.GetSetMethod(true);
        if (setter != null)
        {
            setter.Invoke(selectable, new[] { value });
            return;
        }

        Plugin.Logger.LogWarning($"Could not set MenuSelectableElement member '{memberName}' because no field or writable property exists.");
    }

    /// <summary>
    /// Builds a 96x96 white texture whose alpha gives a disc with a soft edge about one pixel wide.
    /// Pixels per unit equals the size, so the sprite is one unit across.
    /// </summary>
    private static Sprite GetCircleSprite()
    {
        if (_circleSprite != null)
        {
            return _circleSprite;
        }

        const int size = 96;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
        {
            name = "REPOModSkillTree_NodeCircle",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color[size * size];
        // With size 96 the centre is 47.5, so alpha = clamp01(46.75 - distance). A pixel 45.75
        // away is opaque, one 46.25 away gets 0.5, and corner (0,0), about 67.2 away, is fully
        // clear.
        float centre = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), new Vector2(centre, centre));
                float alpha = Mathf.Clamp01((centre - 0.75f) - distance);
                // The row-major index y * size + x matches the layout SetPixels expects, with row
                // 0 at the bottom.
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        texture.SetPixels(pixels);
        // Apply uploads the pixel array to the texture; without it the sprite would not show the
        // disc.
        texture.Apply();
        _circleSprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        _circleSprite.name = "REPOModSkillTree_NodeCircle";
        return _circleSprite;
    }
}

/// <summary>
/// Adds a direct mouse click fallback to a native button host and suppresses the
/// native UI click for the mouse press it has consumed.
/// </summary>
internal sealed class NativeMenuButtonHitboxMarker : MonoBehaviour
{
    /// <summary>
    /// Optional action run by the native OnHoverStart postfix.
    /// </summary>
    private UnityAction? _onHover;
    private UnityAction? _onClick;
    /// <summary>
    /// Last reason seen by RecordHitTest; null until the first hit test.
    /// </summary>
    private string? _lastHitTestReason;
    /// <summary>
    /// _hasClicked and _lastClickTime form the repeat guard in InvokeClickAction.
    /// </summary>
    private bool _hasClicked;
    private float _lastClickTime;
    /// <summary>
    /// Limits the missing-mouse warning to one message until a mouse is found again.
    /// </summary>
    private bool _missingMouseReported;
    /// <summary>
    /// Static, so a press claimed by any marker blocks InputUIClick for every menu until some
    /// active marker's Update sees the left button released.
    /// </summary>
    private static bool _suppressNativeMenuClick;

    internal static bool SuppressNativeMenuClick => _suppressNativeMenuClick;
    internal static void SuppressNativeMenuClickForCurrentMousePress()
        => _suppressNativeMenuClick = true;

    internal void SetHoverAction(UnityAction? onHover)
        => _onHover = onHover;

    internal void SetClickAction(UnityAction? onClick)
        => _onClick = onClick;

    internal void InvokeHoverAction()
        => _onHover?.Invoke();

    /// <summary>
    /// Ignores calls when no action is set or within 0.35 s of the last accepted call, measured in
    /// unscaled time so pausing or slowing time does not affect it. For example, with a click
    /// accepted at 10.00, a call at 10.20 is dropped and one at 10.40 runs.
    /// </summary>
    internal void InvokeClickAction()
    {
        if (_onClick == null || (_hasClicked && Time.unscaledTime - _lastClickTime < 0.35f))
        {
            return;
        }
        _hasClicked = true;
        _lastClickTime = Time.unscaledTime;
        _onClick();
    }

    /// <summary>
    /// Returns true only when reason differs from the stored one, so callers log changes of reason
    /// instead of repeating a message every frame.
    /// </summary>
    internal bool RecordHitTest(string reason)
    {
        if (_lastHitTestReason == reason)
        {
            return false;
        }
        _lastHitTestReason = reason;
        return true;
    }

    /// <summary>
    /// Per-frame fallback: on the frame the left button goes down, it checks the pointer against
    /// the selection rect, then page input, then button and CanvasGroup state. If all pass, it
    /// claims the press and runs the click action.
    /// </summary>
    private void Update()
    {
        if (_onClick == null || !isActiveAndEnabled)
        {
            return;
        }
        var mouse = Mouse.current;
        if (mouse == null)
        {
            // Only the upgrade entry button warns, and only once until a mouse appears again.
            if (!_missingMouseReported && gameObject.name == "REPOModSkillTree_UpgradeEntry")
            {
                _missingMouseReported = true;
                Plugin.Logger.LogWarning("UPGRADES direct-click fallback cannot find the current mouse.");
            }
            return;
        }
        _missingMouseReported = false;
        // Any marker seeing the button up clears the shared flag, so suppression lasts only until
        // the press that set it is released.
        if (!mouse.leftButton.isPressed)
        {
            _suppressNativeMenuClick = false;
        }

        // Only the press frame is handled; holding the button down does not repeat the click.
        if (!mouse.leftButton.wasPressedThisFrame)
        {
            return;
        }

        var button = GetComponent<MenuButton>();
        if (button == null)
        {
            return;
        }

        var ownerPage = GetComponentInParent<MenuPage>();
        var manager = MenuManager.instance;
        var adapter = new NativeMenuButtonAdapter(button);
        var rect = adapter.GetValue<RectTransform>(AccessTools.Field(typeof(MenuButton), "rectTransformSelection"));
        // Uses the same padding rule as the hover patch: 0 with customHoverArea, otherwise 10
        // units added on the left and right.
        if (rect == null || !NativeMenuButtonRegistrationPatch.IsPointerInside(rect, adapter.GetValue<bool>(AccessTools.Field(typeof(MenuButton), "customHoverArea")) ? 0f : NativeMenuButtonRegistrationPatch.HorizontalMousePadding))
        {
            return;
        }

        string? inputBlockReason = NativeMenuButtonRegistrationPatch.GetPageInputBlockReason(ownerPage, manager);
        if (inputBlockReason != null)
        {
            LogBlockedUpgradeClick(inputBlockReason);
            return;
        }

        // Alpha below 0.99 counts as hidden, the same rule IsVisibleAndInteractive uses for hover,
        // so a fading button does not take clicks.
        var canvasGroup = gameObject.GetComponent<CanvasGroup>();
        if (adapter.Disabled || adapter.Button == null || !adapter.Button.interactable || (canvasGroup != null && (canvasGroup.alpha < 0.99f || !canvasGroup.interactable || !canvasGroup.blocksRaycasts)))
        {
            LogBlockedUpgradeClick($"disabled={adapter.Disabled}, buttonInteractable={adapter.Button != null && adapter.Button.interactable}, " +
                                   $"canvasAlpha={(canvasGroup != null ? canvasGroup.alpha : 1f):0.00}, " +
                                   $"canvasInteractable={canvasGroup == null || canvasGroup.interactable}, " +
                                   $"canvasRaycasts={canvasGroup == null || canvasGroup.blocksRaycasts}");
            return;
        }

        Plugin.Logger.LogInfo($"Dispatched direct screen click fallback for {gameObject.name}.");
        // The flag is set before the action runs, so the game's InputUIClick reports no click for
        // the rest of this press.
        SuppressNativeMenuClickForCurrentMousePress();
        InvokeClickAction();
    }

    /// <summary>
    /// Logs the reason a press over the button was rejected.
    /// </summary>
    private void LogBlockedUpgradeClick(string reason)
    {
        // Keep ordinary navigation clicks silent.
        if (gameObject.name == "REPOModSkillTree_UpgradeEntry")
        {
            Plugin.Logger.LogWarning($"UPGRADES click was blocked because {reason}.");
        }
    }
}

/// <summary>
/// Suppresses REPO's UI click input while a MOD button has consumed the current
/// mouse press.
/// </summary>
[HarmonyPatch(typeof(SemiFunc), "InputUIClick")]
internal static class NativeMenuClickSuppressionPatch
{
    /// <summary>
    /// While suppression is set, returns false so Harmony skips the original InputUIClick and uses
    /// the false result; otherwise the original runs.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(ref bool __result)
    {
        if (!NativeMenuButtonHitboxMarker.SuppressNativeMenuClick)
        {
            return true;
        }

        __result = false;
        return false;
    }
}

/// <summary>
/// Forwards native hover starts to the MOD button's hover action.
/// </summary>
[HarmonyPatch(typeof(MenuButton), "OnHoverStart")]
internal static class NativeMenuButtonHoverActionPatch
{
    /// <summary>
    /// Runs after the game's own hover start; buttons without a marker are left alone through the
    /// null-conditional calls.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(MenuButton __instance)
        => __instance?.GetComponent<NativeMenuButtonHitboxMarker>()?.InvokeHoverAction();
}

/// <summary>
/// Replaces REPO's hover registration for MOD menu buttons with a screen hit test
/// limited to the button's current, interactable page.
/// </summary>
[HarmonyPatch(typeof(MenuButton), "RegisterHover")]
internal static class NativeMenuButtonRegistrationPatch
{
    /// <summary>
    /// Reflection handles are looked up once and may be null. Each use either checks them or uses
    /// ?., so a missing member stops that step instead of throwing.
    /// </summary>
    private static readonly FieldInfo? CurrentMenuPageField = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
    private static readonly FieldInfo? CurrentMenuIdField = AccessTools.Field(typeof(MenuManager), "currentMenuID");
    private static readonly FieldInfo? CurrentMenuIdTransformField = AccessTools.Field(typeof(MenuManager), "currentMenuIDTransform");
    private static readonly PropertyInfo? PageInteractableProperty = AccessTools.Property(typeof(MenuPage), "isInteractable");
    private static readonly FieldInfo? PagePriorityField = AccessTools.Field(typeof(MenuPage), "interactionPriority");
    private static readonly MethodInfo? HighestOpenPriorityMethod = AccessTools.Method(typeof(MenuManager), "HighestOpenPriority");
    private static bool _missingHudWarningLogged;
    private static bool _missingPageInteractivityReported;

    /// <summary>
    /// Added in the selection rect's local units to the left and right only; the top and bottom
    /// stay exact. For example, a rect spanning x from -50 to 50 accepts pointer x from -60 to 60.
    /// </summary>
    internal const float HorizontalMousePadding = 10f;

    /// <summary>
    /// Returns true for unmarked buttons so the game's RegisterHover runs unchanged. For marked
    /// buttons it always returns false, skipping the original. It either claims hover by writing
    /// this button's ID and rect into MenuManager, or clears hover. Checks run in order:
    /// visibility, required objects, current page, page input, pointer inside.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(MenuButton __instance)
    {
        if (__instance == null)
        {
            return true;
        }

        var marker = __instance.GetComponent<NativeMenuButtonHitboxMarker>();
        if (marker == null)
        {
            return true;
        }

        var adapter = new NativeMenuButtonAdapter(__instance);
        var rect = adapter.GetValue<RectTransform>(AccessTools.Field(typeof(MenuButton), "rectTransformSelection"));
        var ownerPage = __instance.GetComponentInParent<MenuPage>();
        var manager = MenuManager.instance;

        if (!IsVisibleAndInteractive(adapter, out _))
        {
            RecordUpgradeButtonHitTest(__instance, marker, "not-visible-or-interactive", false);
            ClearHover(adapter, manager);
            return false;
        }

        if (rect == null || ownerPage == null || manager == null || !rect.gameObject.activeInHierarchy)
        {
            // Names the first missing item; for example, with rect present and ownerPage null the
            // reason is "missing-page".
            string reason = rect == null ? "missing-selection-rect" : ownerPage == null ? "missing-page" : manager == null ? "missing-manager" : "inactive-selection-rect";
            RecordUpgradeButtonHitTest(__instance, marker, reason, false);
            ClearHover(adapter, manager);
            return false;
        }

        // The pattern also fails when the field was not found or holds null, not only when another
        // page is current.
        if (CurrentMenuPageField?.GetValue(manager) is not MenuPage currentPage || currentPage != ownerPage)
        {
            RecordUpgradeButtonHitTest(__instance, marker, "another-page-current", false);
            ClearHover(adapter, manager);
            return false;
        }

        string? pageInputBlockReason = GetPageInputBlockReason(ownerPage, manager);
        if (pageInputBlockReason != null)
        {
            RecordUpgradeButtonHitTest(__instance, marker, pageInputBlockReason, false);
            ClearHover(adapter, manager);
            return false;
        }

        float padding = adapter.GetValue<bool>(AccessTools.Field(typeof(MenuButton), "customHoverArea")) ? 0f : HorizontalMousePadding;
        bool isInside = IsPointerInside(rect, padding);
        RecordUpgradeButtonHitTest(__instance, marker, isInside ? "inside" : "outside", isInside);
        if (!isInside)
        {
            ClearHover(adapter, manager);
            return false;
        }

        var mouse = Mouse.current;
        // A press that starts over a marked button blocks the game's InputUIClick until release,
        // whether or not the marker's fallback later accepts the click.
        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            NativeMenuButtonHitboxMarker.SuppressNativeMenuClickForCurrentMousePress();
        }

        // Without an ID the manager has nothing to point at, so hover is not registered; this
        // error is logged on every such call.
        string? buttonId = adapter.EnsureSelectableMenuId();
        if (string.IsNullOrEmpty(buttonId))
        {
            Plugin.Logger.LogError("Could not register hover for a MOD menu button because its selectable ID is empty.");
            return false;
        }

        // Points MenuManager's current menu ID and transform at this button; ClearHover undoes
        // this only while they still match.
        CurrentMenuIdField?.SetValue(manager, buttonId);
        CurrentMenuIdTransformField?.SetValue(manager, rect);
        return false;
    }

    /// <summary>
    /// Returns false when the pointer cannot be mapped, which happens when the HUD canvas is
    /// missing. Bounds are inclusive on all four edges.
    /// </summary>
    internal static bool IsPointerInside(RectTransform rect, float xPadding)
    {
        if (!TryGetPointerLocal(rect, out var local))
        {
            return false;
        }
        Rect bounds = rect.rect;
        return local.x >= bounds.xMin - xPadding && local.x <= bounds.xMax + xPadding && local.y >= bounds.yMin && local.y <= bounds.yMax;
    }

    /// <summary>
    /// Returns null when the page may take input, otherwise a short reason used for logging. Checks
    /// run in order: missing page or manager, page inactive or not the registry's current page,
    /// reflection members missing, values of an unexpected type, page not interactable, a higher
    /// priority open, and the page's CanvasGroup blocking input.
    /// </summary>
    internal static string? GetPageInputBlockReason(MenuPage page, MenuManager manager)
    {
        if (page == null || manager == null)
        {
            return "missing-page-or-manager";
        }

        if (!page.gameObject.activeInHierarchy || UpgradeMenuPageRegistry.GetCurrentPage() != page)
        {
            return "page-not-active-or-current";
        }

        if (PageInteractableProperty == null || PagePriorityField == null || HighestOpenPriorityMethod == null)
        {
            // Logged once, then silent until a later call reads all three values successfully.
            if (!_missingPageInteractivityReported)
            {
                _missingPageInteractivityReported = true;
                Plugin.Logger.LogError("Cannot verify native menu page interactivity: required members are unavailable.");
            }
            return "missing-page-interactivity-members";
        }

        object? pageInteractable = PageInteractableProperty.GetValue(page);
        object? pagePriority = PagePriorityField.GetValue(page);
        object? highestOpenPriority = HighestOpenPriorityMethod.Invoke(manager, null);

        if (pageInteractable is not bool isInteractable
            || pagePriority is not int interactionPriority
            || highestOpenPriority is not int highestPriority)
        {
            if (!_missingPageInteractivityReported)
            {
                _missingPageInteractivityReported = true;
                Plugin.Logger.LogError("Cannot verify native menu page interactivity: unexpected member values.");
            }
            return "invalid-page-interactivity-values";
        }

        _missingPageInteractivityReported = false;

        if (!isInteractable)
        {
            return "native-page-not-interactable";
        }

        // A strictly higher open priority blocks, and equal passes. For example, highest 2 over
        // page 1 returns "higher-priority-page-2-over-1".
        if (highestPriority > interactionPriority)
        {
            return $"higher-priority-page-{highestPriority}-over-{interactionPriority}";
        }

        var canvasGroup = page.GetComponent<CanvasGroup>();
        if (canvasGroup != null && (!canvasGroup.interactable || !canvasGroup.blocksRaycasts))
        {
            return "page-canvas-not-interactable";
        }

        return null;
    }

    /// <summary>
    /// Maps the pointer into rect's local space through the HUD canvas. Returns false with a zero
    /// point when the HUD canvas is unavailable, warning once until it is found again.
    /// </summary>
    internal static bool TryGetPointerLocal(RectTransform rect, out Vector3 localPoint)
    {
        localPoint = Vector3.zero;
        var hud = HUDCanvas.instance;
        var hudRect = hud != null ? hud.GetComponent<RectTransform>() : null;
        if (hudRect == null)
        {
            if (!_missingHudWarningLogged)
            {
                _missingHudWarningLogged = true;
                Plugin.Logger.LogWarning("Cannot test MOD menu buttons while the HUD canvas is unavailable.");
            }
            return false;
        }

        _missingHudWarningLogged = false;
        // Convert the HUD mouse position through the HUD canvas into the selectable's local space.
        Vector2 uiMousePos = SemiFunc.UIMousePosToUIPos() + hudRect.rect.min;
        localPoint = rect.InverseTransformPoint(hudRect.TransformPoint(new Vector3(uiMousePos.x, uiMousePos.y, 0f)));
        return true;
    }

    /// <summary>
    /// Logs only for the upgrade entry, and only when the reason changes from the previous call.
    /// </summary>
    private static void RecordUpgradeButtonHitTest(MenuButton button, NativeMenuButtonHitboxMarker marker, string reason, bool isInside)
    {
        if (button.gameObject.name == "REPOModSkillTree_UpgradeEntry" && marker.RecordHitTest(reason))
        {
            Plugin.Logger.LogInfo($"UPGRADES screen hit test: inside={isInside}, reason={reason}.");
        }
    }

    private static bool IsVisibleAndInteractive(NativeMenuButtonAdapter button, out CanvasGroup? canvasGroup)
    {
        // A button without a CanvasGroup counts as visible and interactive.
        canvasGroup = button.GameObject.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            return true;
        }

        // Do not expose hidden buttons to hover.
        return canvasGroup.alpha >= 0.99f && canvasGroup.interactable && canvasGroup.blocksRaycasts;
    }

    /// <summary>
    /// Resets the button's own hover state, then clears the manager's current ID and transform only
    /// while they still point at this button. This way one button losing hover does not clear
    /// another button's hover.
    /// </summary>
    private static void ClearHover(NativeMenuButtonAdapter button, MenuManager? manager)
    {
        button.ResetHoverState();
        if (manager == null)
        {
            return;
        }

        string? buttonId = button.EnsureSelectableMenuId();
        if (!string.IsNullOrEmpty(buttonId) && CurrentMenuIdField?.GetValue(manager) is string currentId && currentId == buttonId)
        {
            CurrentMenuIdField?.SetValue(manager, string.Empty);
            CurrentMenuIdTransformField?.SetValue(manager, null);
        }
    }
}
