/*
 * Shows the player's credit total in a small main-menu panel and controls when it appears.
 * Initialize builds the label once and hides the panel on its first call.
 * RevealForMainMenuActivation then waits six real-time seconds and fades alpha from 0 to 1, while
 * ShowImmediately and HideForGameplayStart jump straight to visible or hidden. Reveal, show and
 * hide each stop any running reveal first, so one coroutine at most drives the alpha. Refresh
 * rebuilds the text from the stored credit total and the save state, and RefreshAll does that for
 * every instance in a loaded scene.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace REPOModSkillTree;

internal sealed class CreditBalanceView : MonoBehaviour
{
    private TMP_Text _label;
    private CanvasGroup _canvasGroup;
    private bool _isInitialized;
    /// <summary>
    /// Handle of the running reveal; it is non-null only while RevealAfterMenuEntrance is in
    /// flight, and each path in this class that ends or stops it clears it.
    /// </summary>
    private Coroutine _revealCoroutine;

    internal bool IsRevealInProgress => _revealCoroutine != null;

    internal void Initialize(TMP_Text source)
    {
        // Initialize may run again on the same object, because the menu's Start postfix reuses an
        // existing panel; only the first call forces the panel hidden, so a later call leaves a
        // visible panel visible.
        bool isFirstInitialization = !_isInitialized;
        _canvasGroup = GetComponent<CanvasGroup>();
        if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        if (isFirstInitialization)
        {
            // Start hidden until the main-menu reveal runs.
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }

        // The label is built only once and fills the panel with 12 units of padding on each side.
        if (_label == null)
        {
            GameObject textObject = new("CreditBalanceLabel", typeof(RectTransform));
            textObject.transform.SetParent(transform, false);
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(12f, 0f);
            textRect.offsetMax = new Vector2(-12f, 0f);

            _label = textObject.AddComponent<TextMeshProUGUI>();
            if (source != null)
            {
                _label.font = source.font;
                _label.fontSharedMaterial = source.fontSharedMaterial;
                // Copies the menu font but keeps the size between 14 and 18: a 24-point source
                // gives 18 and a 10-point source gives 14.
                _label.fontSize = Mathf.Clamp(source.fontSize, 14f, 18f);
                _label.fontStyle = source.fontStyle;
            }
            else _label.fontSize = 18f;

            _label.color = Color.white;
            _label.alignment = TextAlignmentOptions.MidlineLeft;
            _label.textWrappingMode = TextWrappingModes.NoWrap;
            _label.raycastTarget = false;
        }

        Refresh();
        _isInitialized = true;
    }

    internal void RevealForMainMenuActivation()
    {
        // Before Initialize has run there is nothing to reveal, so the call does nothing.
        if (!_isInitialized || _canvasGroup == null)
            return;
        if (_revealCoroutine != null)
        {
            StopCoroutine(_revealCoroutine);
            _revealCoroutine = null;
        }

        // Alpha is forced to 0 before BeginReveal, so BeginReveal's fully-visible check cannot
        // skip the reveal from here; if BeginReveal's page checks fail, the panel stays hidden.
        _canvasGroup.alpha = 0f;
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;
        BeginReveal();
    }

    internal void HideForGameplayStart()
    {
        if (_revealCoroutine != null)
        {
            StopCoroutine(_revealCoroutine);
            _revealCoroutine = null;
        }
        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }
    }

    private void OnDisable()
    {
        if (_revealCoroutine != null)
        {
            StopCoroutine(_revealCoroutine);
            _revealCoroutine = null;
        }
    }

    internal void ShowImmediately()
    {
        if (_canvasGroup == null || !_isInitialized)
            return;
        if (_revealCoroutine != null)
        {
            StopCoroutine(_revealCoroutine);
            _revealCoroutine = null;
        }
        _canvasGroup.alpha = 1f;
        // The panel is display-only, so even when shown it takes no input and blocks no clicks.
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;
    }

    private void BeginReveal()
    {
        // Coroutines can start only on an active, enabled object, and the reveal runs only while
        // this panel's page is the Main page and is also the menu's current page.
        if (_canvasGroup == null || !isActiveAndEnabled)
            return;
        // A reveal already in progress is not restarted.
        if (_revealCoroutine != null)
            return;
        MenuPage currentPage = GetComponentInParent<MenuPage>();
        if (currentPage == null || currentPage.menuPageIndex != MenuPageIndex.Main ||
            UpgradeMenuPageRegistry.GetCurrentPage() != currentPage)
            return;
        if (_canvasGroup.alpha >= 0.999f)
            return;
        _canvasGroup.alpha = 0f;
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;
        _revealCoroutine = StartCoroutine(RevealAfterMenuEntrance());
    }

    private IEnumerator RevealAfterMenuEntrance()
    {
        // Wait for the menu's entrance before fading in.
        yield return new WaitForSecondsRealtime(6f);
        // The fade takes 0.35 s of unscaled time, so it still runs when the time scale is 0; after
        // 0.175 s alpha is 0.5. If the object is disabled mid-fade, the handle is cleared and
        // alpha stays where it was.
        float elapsed = 0f;
        while (elapsed < 0.35f)
        {
            if (!isActiveAndEnabled)
            {
                _revealCoroutine = null;
                yield break;
            }
            elapsed += Time.unscaledDeltaTime;
            _canvasGroup.alpha = Mathf.Clamp01(elapsed / 0.35f);
            yield return null;
        }
        _canvasGroup.alpha = 1f;
        _revealCoroutine = null;
    }

    internal void Refresh()
    {
        if (_label != null)
        {
            // Produces text such as "CREDITS : 120 K"; while rewards remain uncommitted, a second
            // line reads SAVE FAILED and the colour turns orange.
            _label.text = $"CREDITS : {CreditDataStore.TotalCredits} K" +
                (FloorHaulTracker.HasUncommittedRewards ? "\nSAVE FAILED" : string.Empty);
            _label.color = FloorHaulTracker.HasUncommittedRewards
                ? new Color(1f, 0.55f, 0.3f, 1f) : Color.white;
        }
    }

    internal static void RefreshAll()
    {
        // FindObjectsOfTypeAll also returns inactive objects and non-scene assets; the scene check
        // drops the assets, so hidden panels in the scene still get current text.
        foreach (CreditBalanceView view in Resources.FindObjectsOfTypeAll<CreditBalanceView>())
        {
            if (view != null && view.gameObject.scene.IsValid())
                view.Refresh();
        }
        UpgradeScreenView.RefreshAllCredits();
    }
}
