/*
 * Builds and runs an upgrade screen as a component added to a menu page registered to the mod.
 * Install checks the page, adds or reuses the component and calls Initialize. Initialize builds,
 * in order, the background, sidebar summary, credits panel, content root, back button, tabs,
 * panels and details card. Each stats node button is passed ShowNodeDetails as its hover callback.
 * A click buys the node when it is available, then refreshes the summary, other credit views,
 * details text and node colors. Icon sprites are cached in static collections shared by all
 * instances, and closing goes through MenuManager by reflection while the main menu reveal is held
 * back.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace REPOModSkillTree
{
    /// <summary>
    /// Holds references to the generated widgets so later refresh calls can rewrite text and colors
    /// without searching the hierarchy.
    /// </summary>
    internal sealed class UpgradeScreenView : MonoBehaviour
    {
        // Only the STATS page is shown; the WEAPONS and SPECIAL pages stay hidden.
        private static readonly bool ShowUnfinishedCategories = false;

        /// <summary>
        /// Template text whose font and material are copied onto every label and button; when null,
        /// new labels keep TextMeshPro defaults.
        /// </summary>
        private TMP_Text _font;
        /// <summary>
        /// The MenuPage on this same GameObject, handed to every button the factory creates.
        /// </summary>
        private MenuPage _ownerPage;
        /// <summary>
        /// Parent for tabs, panels and the details card, so it must be assigned before MakeTabs,
        /// MakeStatsPanel, MakePlaceholder or MakeDetailsCard run.
        /// </summary>
        private Transform _contentRoot;
        /// <summary>
        /// One panel per visible tab, at the same index as its tab; SetTab activates only the
        /// matching entry.
        /// </summary>
        private GameObject[] _panels;
        /// <summary>
        /// Entries stay null when a tab button could not be created or has no second Image; SetTab
        /// skips those.
        /// </summary>
        private Image[] _tabBackgrounds;
        /// <summary>
        /// The three details-card texts are assigned in MakeDetailsCard and written without null
        /// checks, so the card must exist before any node callback fires.
        /// </summary>
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _description;
        private TextMeshProUGUI _status;
        /// <summary>
        /// Sidebar summary and credit label; their refresh methods null-check them, so refreshing
        /// before the build is harmless.
        /// </summary>
        private TextMeshProUGUI _statsSummary;
        private TextMeshProUGUI _creditsValue;
        /// <summary>
        /// Set only after every piece is built, so an early return for a missing MenuPage leaves it
        /// false and a later call can retry.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Node id to button, filled by AddNodeButton and read by RefreshNodeButtonColors; a
        /// repeated id replaces the earlier button.
        /// </summary>
        private readonly Dictionary<string, NativeMenuButtonAdapter> _nodeButtons =
            new Dictionary<string, NativeMenuButtonAdapter>();

        /// <summary>
        /// Half a row's height in anchor units, so each row spans its centre ±0.0475; tier 1 runs
        /// from 0.771 to 0.866.
        /// </summary>
        private const float TierRowHalfHeight = 0.0475f;
        /// <summary>
        /// Row centres step down by 0.115. With 0.095-tall rows this leaves a 0.02 gap, and tier 6
        /// ends at 0.196, just above the details card's top at 0.17.
        /// </summary>
        private static readonly float[] TierY = { 0.8185f, 0.7035f, 0.5885f, 0.4735f, 0.3585f, 0.2435f };
        private static readonly string[] TierLabels =
            { "TIER 1", "TIER 2", "TIER 3", "TIER 4", "TIER 5", "TIER 6" };
        /// <summary>
        /// Floors[i] is the highest-floor value needed to open tier i+1; tier 1 ignores its entry.
        /// </summary>
        private static readonly int[] Floors = { 2, 5, 10, 20, 50, 100 };
        /// <summary>
        /// Stats with no entry here always use their text label instead of artwork.
        /// </summary>
        private static readonly Dictionary<PermanentUpgradeStat, string> NodeIconFiles =
            new Dictionary<PermanentUpgradeStat, string>
            {
                { PermanentUpgradeStat.Health, "HEALTH.png" },
                { PermanentUpgradeStat.Stamina, "STAMINA.png" },
                { PermanentUpgradeStat.Strength, "STRENGTH.png" },
                { PermanentUpgradeStat.Range, "RANGE.png" },
                { PermanentUpgradeStat.CrouchStaminaRecovery, "REST.png" },
                { PermanentUpgradeStat.Speed, "SPEED.png" },
                { PermanentUpgradeStat.ExtraJump, "Jump.png" },
                { PermanentUpgradeStat.MapPlayerCount, "Map Player Count.png" }
            };
        /// <summary>
        /// Shared by every view, so each stat's sprite is decoded at most once per process.
        /// </summary>
        private static readonly Dictionary<PermanentUpgradeStat, Sprite> NodeIconSprites =
            new Dictionary<PermanentUpgradeStat, Sprite>();
        /// <summary>
        /// Records stats whose load failed only to limit logging; failures are not cached, so later
        /// calls try loading again.
        /// </summary>
        private static readonly HashSet<PermanentUpgradeStat> MissingNodeIcons =
            new HashSet<PermanentUpgradeStat>();

        internal void Initialize(TMP_Text font)
        {
            if (_initialized)
            {
                return;
            }

            _font = font;
            // Without a MenuPage on this object nothing is built and the buttons would have no
            // owner page.
            var ownerPage = GetComponent<MenuPage>();
            if (ownerPage == null)
            {
                return;
            }

            _ownerPage = ownerPage;
            ownerPage.menuHeaderName = "UPGRADES";
            if (ownerPage.menuHeader != null)
            {
                // Native PageUpdateHeader can run during page resume; make the title authoritative.
                ownerPage.menuHeader.text = "UPGRADES";
            }
            // The background is moved to first sibling, so the sidebar and credits panel added
            // next draw above it.
            MakeBackground();
            MakeSidebar();
            MakeCreditsPanel();
            // The content area spans x 0.17–0.985, just right of the sidebar, which ends at 0.15.
            _contentRoot = MakePanelRoot("UpgradeMainContent").transform;
            Stretch((RectTransform)_contentRoot, new Vector2(0.17f, 0.055f), new Vector2(0.985f, 0.940f));
            MakeBackButton();
            MakeTabs();

            // Panel order must match the tab order in MakeTabs, because SetTab pairs them by
            // index.
            _panels = ShowUnfinishedCategories
                ? new[] { MakeStatsPanel(), MakePlaceholder("WEAPON UPGRADES", "WEAPON UPGRADES WILL BE ADDED IN A LATER PHASE."), MakePlaceholder("SPECIAL UPGRADES", "SPECIAL UPGRADES WILL BE ADDED IN A LATER PHASE.") }
                : new[] { MakeStatsPanel() };
            // Added after the panels, so as a later sibling the card draws above them.
            MakeDetailsCard(_contentRoot);
            _initialized = true;
            // Shows the stats panel and gives its tab the highlight color.
            SetTab(0);

            // Gathered only for the diagnostic log line below.
            var background = transform.Find("UpgradeScreenBackground")?.GetComponent<Image>();
            var canvas = GetComponentInParent<Canvas>();
            Plugin.Logger.LogInfo(
                $"Upgrade screen built: page={ownerPage.GetInstanceID()}, active={gameObject.activeInHierarchy}, " +
                $"canvas={(canvas != null ? canvas.name : "missing")}, " +
                $"background={(background != null ? background.color.ToString() : "missing")}, " +
                $"childCount={transform.childCount}.");
        }

        /// <summary>
        /// Entry point: a second call on the same page reuses the existing component, whose
        /// Initialize then returns without rebuilding.
        /// </summary>
        internal static void Install(MenuPage page, TMP_Text font)
        {
            if (!UpgradeMenuPageRegistry.IsUpgradePage(page))
            {
                Plugin.Logger.LogError("Refusing to install the upgrade screen on a page not owned by this mod.");
                return;
            }

            var view = page.GetComponent<UpgradeScreenView>() ?? page.gameObject.AddComponent<UpgradeScreenView>();
            view.Initialize(font);
        }

        /// <summary>
        /// Full-page translucent tint; raycastTarget is off so it never takes clicks meant for
        /// widgets above it.
        /// </summary>
        private void MakeBackground()
        {
            var background = new GameObject("UpgradeScreenBackground", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(transform, false);
            background.transform.SetAsFirstSibling();
            Stretch((RectTransform)background.transform, Vector2.zero, Vector2.one);
            var image = background.GetComponent<Image>();
            image.color = new Color(0.20f, 0.21f, 0.23f, 0.72f);
            image.raycastTarget = false;
        }

        /// <summary>
        /// Placed in the lower left, below the credits panel, which starts at y 0.165.
        /// </summary>
        private void MakeBackButton()
        {
            MakeButton(transform, "UpgradeBack", "BACK", new Vector2(0.0265f, 0.086f), new Vector2(0.1265f, 0.146f), new Vector2(0f, 0f), Vector2.zero, Vector2.zero,
                ClosePage, new Color(0.08f, 0.10f, 0.13f, 0.98f));
        }

        private void MakeSidebar()
        {
            var sidebar = new GameObject("UpgradeSidebar", typeof(RectTransform), typeof(Image));
            sidebar.transform.SetParent(transform, false);
            // The sidebar covers x 0.02–0.15 and y 0.315–0.94; the credits panel fills the
            // 0.165–0.29 band beneath it.
            Stretch((RectTransform)sidebar.transform, new Vector2(0.02f, 0.315f), new Vector2(0.15f, 0.94f));
            sidebar.GetComponent<Image>().color = new Color(0.035f, 0.045f, 0.060f, 0.94f);
            MakeText(sidebar.transform, "UpgradePageTitle", "UPGRADES", 22f, TextAlignmentOptions.Center,
                new Vector2(0.05f, 0.84f), new Vector2(0.95f, 0.97f), new Color(1f, 0.62f, 0.08f, 1f));
            _statsSummary = MakeText(sidebar.transform, "PermanentStatsSummary", string.Empty,
                12f, TextAlignmentOptions.Left, new Vector2(0.10f, 0.08f), new Vector2(0.95f, 0.76f),
                new Color(1f, 0.69f, 0.12f, 1f));
            // Auto-sizing between 8 and 12 points lets all nine summary lines fit the fixed box.
            _statsSummary.enableAutoSizing = true;
            _statsSummary.fontSizeMin = 8f;
            _statsSummary.fontSizeMax = 12f;
            // Safe to call here because _statsSummary was assigned just above.
            RefreshStatsSummary();
        }

        private void MakeCreditsPanel()
        {
            var credits = new GameObject("UpgradeCreditsPanel", typeof(RectTransform), typeof(Image));
            credits.transform.SetParent(transform, false);
            Stretch((RectTransform)credits.transform, new Vector2(0.02f, 0.165f), new Vector2(0.15f, 0.29f));
            var background = credits.GetComponent<Image>();
            background.color = new Color(0.035f, 0.045f, 0.060f, 0.94f);
            background.raycastTarget = false;
            MakeText(credits.transform, "UpgradeCreditsTitle", "CREDITS", 13f, TextAlignmentOptions.Center,
                new Vector2(0.05f, 0.50f), new Vector2(0.95f, 0.95f), new Color(1f, 0.62f, 0.08f, 1f));
            _creditsValue = MakeText(credits.transform, "UpgradeCreditsValue", string.Empty, 16f,
                TextAlignmentOptions.Center, new Vector2(0.05f, 0.05f), new Vector2(0.95f, 0.50f), Color.white);
            // No wrapping plus auto-sizing down to 3 points keeps a long balance on one line by
            // shrinking it.
            _creditsValue.textWrappingMode = TextWrappingModes.NoWrap;
            _creditsValue.enableAutoSizing = true;
            _creditsValue.fontSizeMin = 3f;
            _creditsValue.fontSizeMax = 16f;
            RefreshCredits();
        }

        /// <summary>
        /// Tabs are 0.32 wide from x 0.02: tab 0 spans 0.02–0.34, tab 1 0.34–0.66 and tab 2
        /// 0.66–0.98. Their anchors sit on the top edge of tier 1 (0.866), and with a bottom pivot
        /// and 42-pixel height they rise above that row.
        /// </summary>
        private void MakeTabs()
        {
            string[] tabs = { "STATS", "WEAPONS", "SPECIAL" };
            int tabCount = ShowUnfinishedCategories ? tabs.Length : 1;
            _tabBackgrounds = new Image[tabCount];
            for (var i = 0; i < tabCount; i++)
            {
                // A for-loop variable is shared across iterations, so without this copy every
                // lambda would see the final value of i.
                var tab = i;
                var button = MakeButton(_contentRoot, $"Tab_{tabs[i]}", tabs[i],
                    new Vector2(0.02f + i * 0.32f, TierY[0] + TierRowHalfHeight),
                    new Vector2(0.02f + (i + 1) * 0.32f, TierY[0] + TierRowHalfHeight),
                    new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 42f), () => SetTab(tab),
                    i == 0 ? new Color(0.16f, 0.34f, 0.44f, 0.98f) : new Color(0.08f, 0.10f, 0.13f, 0.98f));
                // The factory can return null, in which case the tab has no tracked background.
                if (button != null)
                {
                    // The adapter's first Image is the hidden native focus outline;
                    // only the final opaque Image is the visible tab fill.
                    var images = button.GameObject.GetComponentsInChildren<Image>(true);
                    if (images.Length > 1)
                    {
                        _tabBackgrounds[i] = images[images.Length - 1];
                    }
                }
            }
        }

        /// <summary>
        /// Lock states are read from CreditDataStore once, when the panel is built.
        /// </summary>
        private GameObject MakeStatsPanel()
        {
            var panel = MakePanelRoot("StatsPanel", _contentRoot);
            for (var i = 0; i < TierY.Length; i++)
            {
                var y = TierY[i];
                var row = new GameObject($"TierRow_{i + 1}", typeof(RectTransform), typeof(Image));
                row.transform.SetParent(panel.transform, false);
                Stretch((RectTransform)row.transform, new Vector2(0.02f, y - TierRowHalfHeight), new Vector2(0.98f, y + TierRowHalfHeight));
                // The first row gets a lighter fill than the rest.
                row.GetComponent<Image>().color = i == 0 ? new Color(0.08f, 0.12f, 0.16f, 0.88f) : new Color(0.045f, 0.055f, 0.070f, 0.72f);
                var configuredNodes = UpgradeNodeCatalog.GetNodesForTier(i + 1);
                // Tier 1 always shows its nodes. Any other tier needs configured nodes and a
                // highest floor at least Floors[i]. With a highest floor of 12, tiers 2–4 open
                // (floors 2, 5, 10) and tiers 5–6 stay covered.
                if (i == 0 || (configuredNodes.Length > 0 && CreditDataStore.HighestFloorReached >= Floors[i]))
                {
                    for (var j = 0; j < configuredNodes.Length; j++)
                    {
                        var node = configuredNodes[j];
                        // Spreads nodes evenly across 0.08–0.92; with three nodes, x = 0.08 +
                        // 0.84·(j+1)/4 gives 0.29, 0.50 and 0.71.
                        var normalX = 0.08f + 0.84f * (j + 1) / (configuredNodes.Length + 1f);
                        AddNodeButton(row.transform, node, new Vector2(normalX, 0.5f));
                    }
                }
                else
                {
                    // Completed-but-empty tiers are placeholders, not new locks.
                    var unavailableText = configuredNodes.Length == 0 && CreditDataStore.HighestFloorReached >= Floors[i]
                        ? "MORE NODES WILL BE ADDED LATER"
                        : $"UNLOCK AT FLOOR {Floors[i]}";
                    // An opaque cover hides the whole row; raycastTarget is off so it blocks no
                    // input.
                    var cover = new GameObject($"TierUnlockCover_{i + 1}", typeof(RectTransform), typeof(Image));
                    cover.transform.SetParent(row.transform, false);
                    Stretch((RectTransform)cover.transform, Vector2.zero, Vector2.one);
                    cover.GetComponent<Image>().color = new Color(0.035f, 0.043f, 0.055f, 1f);
                    cover.GetComponent<Image>().raycastTarget = false;
                    MakeText(cover.transform, "UnlockRequirement", unavailableText, 14f,
                        TextAlignmentOptions.Center, Vector2.zero, Vector2.one, new Color(0.72f, 0.76f, 0.81f, 1f));
                }
            }

            return panel;
        }

        /// <summary>
        /// With artwork the text label is blank and an icon plus a numeral badge is overlaid;
        /// without it the node's IconLabel is shown. Clicking buys or shows details, and
        /// ShowNodeDetails is also passed as the hover callback.
        /// </summary>
        private void AddNodeButton(Transform parent, UpgradeNodeDefinition node, Vector2 position)
        {
            var icon = GetNodeIcon(node.Stat);
            var label = icon != null ? string.Empty : node.IconLabel;
            var nodeSize = new Vector2(32f, 32f);
            var button = MakeButton(parent, $"Node_{node.Id}", label, position, position,
                new Vector2(0.5f, 0.5f), Vector2.zero, nodeSize,
                () => HandleNodeClick(node), NodeColor(node), true, () => ShowNodeDetails(node));
            if (button != null)
            {
                // Registered so RefreshNodeButtonColors can recolor it after purchases.
                _nodeButtons[node.Id] = button;
                if (icon != null)
                {
                    // The node's ordinal within its stat becomes the badge text, for example 4
                    // becomes "IV"; zero or less leaves the badge empty.
                    AddNodeIcon(button.GameObject.transform, icon, ToRomanNumeral(UpgradeNodeCatalog.GetStatOrdinal(node)));
                }
            }
        }

        /// <summary>
        /// Checks the file map, then the cache, then loads the embedded resource; a null return
        /// makes the caller fall back to text.
        /// </summary>
        private static Sprite GetNodeIcon(PermanentUpgradeStat stat)
        {
            string fileName;
            if (!NodeIconFiles.TryGetValue(stat, out fileName))
            {
                return null;
            }

            Sprite loaded;
            if (NodeIconSprites.TryGetValue(stat, out loaded))
            {
                return loaded;
            }

            // Manifest resource names join the root namespace, folder and file name with dots.
            var resourceName = $"REPOModSkillTree.Images.{fileName}";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    LogMissingNodeIcon(stat, resourceName);
                    return null;
                }

                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    // The 2×2 size is only a placeholder; LoadImage replaces it with the decoded
                    // image's dimensions.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!texture.LoadImage(memory.ToArray()))
                    {
                        // The empty texture is destroyed so a failed decode leaves no stray object
                        // behind.
                        Destroy(texture);
                        LogMissingNodeIcon(stat, resourceName);
                        return null;
                    }

                    texture.name = $"REPOModSkillTree_{stat}_Icon";
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // Covers the whole texture with a centred pivot at 100 pixels per unit.
                    var sprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
                    sprite.name = texture.name;
                    // Add cannot collide here because the cache lookup above already returned for
                    // an existing key.
                    NodeIconSprites.Add(stat, sprite);
                    return sprite;
                }
            }
        }

        private static void LogMissingNodeIcon(PermanentUpgradeStat stat, string resourceName)
        {
            // HashSet.Add returns false for a stat already present, so each stat logs at most one
            // error.
            if (MissingNodeIcons.Add(stat))
            {
                Plugin.Logger.LogError(
                    $"Could not load node icon resource '{resourceName}' for {stat}; the text label will be used instead.");
            }
        }

        /// <summary>
        /// Adds artwork, a dark badge strip along the bottom and a bold numeral, each moved to last
        /// sibling so they draw above the button's own children. None take raycasts, so clicks
        /// still reach the button.
        /// </summary>
        private void AddNodeIcon(Transform parent, Sprite sprite, string ordinal)
        {
            var artwork = new GameObject("NodeArtwork", typeof(RectTransform), typeof(Image));
            artwork.transform.SetParent(parent, false);
            artwork.transform.SetAsLastSibling();
            Stretch((RectTransform)artwork.transform, new Vector2(0.18f, 0.11f), new Vector2(0.82f, 0.89f));
            var image = artwork.GetComponent<Image>();
            image.sprite = sprite;
            image.color = Color.white;
            image.preserveAspect = true;
            image.raycastTarget = false;

            var badge = new GameObject("NodeRankBackground", typeof(RectTransform), typeof(Image));
            badge.transform.SetParent(parent, false);
            badge.transform.SetAsLastSibling();
            Stretch((RectTransform)badge.transform, new Vector2(0.13f, 0.03f), new Vector2(0.87f, 0.31f));
            var badgeImage = badge.GetComponent<Image>();
            badgeImage.color = new Color(0.025f, 0.035f, 0.05f, 0.90f);
            badgeImage.raycastTarget = false;

            var numberObject = new GameObject("NodeRank", typeof(RectTransform));
            numberObject.transform.SetParent(badge.transform, false);
            Stretch((RectTransform)numberObject.transform, Vector2.zero, Vector2.one);
            var number = numberObject.AddComponent<TextMeshProUGUI>();
            // Unlike MakeText, the template's font style is not copied; the numeral is forced to
            // bold below.
            if (_font != null)
            {
                number.font = _font.font;
                number.fontSharedMaterial = _font.fontSharedMaterial;
            }

            number.color = Color.white;
            number.fontStyle = FontStyles.Bold;
            number.fontSize = 9f;
            number.alignment = TextAlignmentOptions.Center;
            number.textWrappingMode = TextWrappingModes.NoWrap;
            number.raycastTarget = false;
            number.text = ordinal;
        }

        /// <summary>
        /// Greedy subtraction from the largest pair down; for 14, "X" leaves 4, which matches "IV",
        /// giving "XIV". Zero and negatives return an empty string.
        /// </summary>
        private static string ToRomanNumeral(int value)
        {
            if (value <= 0)
            {
                return string.Empty;
            }

            var symbols = new (int Value, string Symbol)[]
            {
                (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"),
                (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"),
                (5, "V"), (4, "IV"), (1, "I")
            };
            var result = new StringBuilder();
            foreach (var pair in symbols)
            {
                while (value >= pair.Value)
                {
                    result.Append(pair.Symbol);
                    value -= pair.Value;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Used only when ShowUnfinishedCategories is on. It builds a heading, a message and two
        /// disabled "?" nodes per tier at x 0.24 and 0.46.
        /// </summary>
        private GameObject MakePlaceholder(string title, string message)
        {
            var panel = MakePanelRoot(title.Replace(' ', '_'), _contentRoot);
            MakeText(panel.transform, "CategoryHeading", title, 23f, TextAlignmentOptions.Center,
                new Vector2(0.08f, 0.78f), new Vector2(0.92f, 0.84f), Color.white);
            MakeText(panel.transform, "CategoryMessage", message, 15f, TextAlignmentOptions.Center,
                new Vector2(0.08f, 0.70f), new Vector2(0.92f, 0.76f), new Color(0.67f, 0.73f, 0.79f, 1f));
            for (var i = 0; i < TierY.Length; i++)
            {
                // Copied per iteration so each closure keeps its own tier number.
                var tierNumber = i + 1;
                var centre = TierY[i];
                MakeText(panel.transform, $"CategoryTier_{i}", TierLabels[i], 12f, TextAlignmentOptions.Center,
                    new Vector2(0.02f, centre - 0.035f), new Vector2(0.18f, centre + 0.035f), new Color(0.54f, 0.59f, 0.64f, 1f));
                MakeButton(panel.transform, $"CategoryNode_{i}", "?", new Vector2(0.24f, centre), new Vector2(0.24f, centre),
                    new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(56f, 56f), () => ShowPlannedNodeDetails(title, tierNumber, "PRIMARY"),
                    new Color(0.15f, 0.18f, 0.22f, 0.94f), true, () => ShowPlannedNodeDetails(title, tierNumber, "PRIMARY"))
                    ?.SetDisabled(true);
                MakeButton(panel.transform, $"CategorySecondNode_{i}", "?", new Vector2(0.46f, centre), new Vector2(0.46f, centre),
                    new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48f, 48f), () => ShowPlannedNodeDetails(title, tierNumber, "SECONDARY"),
                    new Color(0.15f, 0.18f, 0.22f, 0.94f), true, () => ShowPlannedNodeDetails(title, tierNumber, "SECONDARY"))
                    ?.SetDisabled(true);
            }

            return panel;
        }

        /// <summary>
        /// A bottom strip at y 0.035–0.17 of the content area, with title and description on the
        /// left and status text on the right.
        /// </summary>
        private void MakeDetailsCard(Transform parent)
        {
            var card = new GameObject("NodeDetails", typeof(RectTransform), typeof(Image));
            card.transform.SetParent(parent, false);
            Stretch((RectTransform)card.transform, new Vector2(0.02f, 0.035f), new Vector2(0.98f, 0.17f));
            card.GetComponent<Image>().color = new Color(0.04f, 0.052f, 0.07f, 0.96f);
            _title = MakeText(card.transform, "NodeTitle", string.Empty, 16f, TextAlignmentOptions.TopLeft,
                new Vector2(0.02f, 0.55f), new Vector2(0.35f, 0.95f), Color.white);
            _description = MakeText(card.transform, "NodeDescription", string.Empty, 12f, TextAlignmentOptions.TopLeft,
                new Vector2(0.02f, 0.08f), new Vector2(0.40f, 0.53f), new Color(0.72f, 0.78f, 0.84f, 1f));
            _status = MakeText(card.transform, "NodeStatus", string.Empty, 11f, TextAlignmentOptions.TopLeft,
                new Vector2(0.44f, 0.10f), new Vector2(0.97f, 0.90f), new Color(0.68f, 0.77f, 0.84f, 1f));
        }

        private void SetTab(int tab)
        {
            // Before Initialize builds the panels there is nothing to switch.
            if (_panels == null)
            {
                return;
            }
            // An index outside the panel range hides every panel.
            for (var i = 0; i < _panels.Length; i++)
            {
                _panels[i].SetActive(i == tab);
            }

            if (_tabBackgrounds != null)
            {
                for (var i = 0; i < _tabBackgrounds.Length; i++)
                {
                    if (_tabBackgrounds[i] != null)
                    {
                        // These are the same two colors MakeTabs uses for the selected and
                        // unselected tabs.
                        _tabBackgrounds[i].color = i == tab
                            ? new Color(0.16f, 0.34f, 0.44f, 0.98f)
                            : new Color(0.08f, 0.10f, 0.13f, 0.98f);
                    }
                }
            }
        }

        private void ShowPlannedNodeDetails(string category, int tier, string nodeName)
        {
            _title.text = $"TIER {tier}  —  {nodeName}";
            _description.text = $"{category} UPGRADE";
            _status.text = "NOT IMPLEMENTED YET";
        }

        /// <summary>
        /// Fills the card from the node's current availability. Node colors are refreshed
        /// afterwards, because a purchase or a balance change can alter availability.
        /// </summary>
        private void ShowNodeDetails(UpgradeNodeDefinition node)
        {
            _title.text = $"TIER {node.Tier}  —  {node.DisplayName}";
            _description.text = $"{node.EffectDescription}\nPERMANENT UPGRADE";
            switch (UpgradeNodeService.GetAvailability(node))
            {
                case NodeAvailability.Owned:
                    _status.text = "PURCHASED";
                    break;
                case NodeAvailability.Locked:
                    _status.text = UpgradeNodeService.GetLockDescription(node);
                    break;
                case NodeAvailability.InsufficientCredits:
                    // For a cost of 25 K with 10 K held, this reads "NEED 15 K MORE CREDITS".
                    _status.text = $"NEED {node.CostK - CreditDataStore.TotalCredits} K MORE CREDITS";
                    break;
                case NodeAvailability.MaximumReached:
                    _status.text = "UPGRADE UNAVAILABLE";
                    break;
                case NodeAvailability.SinglePlayerOnly:
                    _status.text = "SINGLE PLAYER ONLY";
                    break;
                // Covers Available and any availability value not listed above.
                default:
                    _status.text = $"COST: {node.CostK} K\nCLICK NODE TO PURCHASE";
                    break;
            }

            RefreshNodeButtonColors();
        }

        private void HandleNodeClick(UpgradeNodeDefinition node)
        {
            // Any state other than Available only shows details, so clicking a locked or owned
            // node never calls Purchase.
            if (UpgradeNodeService.GetAvailability(node) == NodeAvailability.Available)
            {
                PurchaseNode(node);
                return;
            }

            ShowNodeDetails(node);
        }

        /// <summary>
        /// On success the sidebar summary and other credit views are refreshed. The details are
        /// redrawn either way, so the status shows the outcome.
        /// </summary>
        private void PurchaseNode(UpgradeNodeDefinition node)
        {
            var result = UpgradeNodeService.Purchase(node);
            if (result == NodePurchaseResult.Purchased)
            {
                Plugin.Logger.LogInfo($"Purchased {node.Id}.");
                RefreshStatsSummary();
                CreditBalanceView.RefreshAll();
            }
            else
            {
                Plugin.Logger.LogWarning($"{node.Id} purchase did not complete: {result}");
            }

            ShowNodeDetails(node);
        }

        /// <summary>
        /// Closes the page through MenuManager members found by reflection, falling back to closing
        /// every page and reopening Main when PageClose(MenuPageIndex) is missing.
        /// </summary>
        private void ClosePage()
        {
            var manager = MenuManager.instance;
            if (manager == null)
            {
                return;
            }

            // Captured before closing, so the page that was current is still known when
            // reactivating the one beneath it.
            var currentPage = UpgradeMenuPageRegistry.GetCurrentPage();
            var pageClose = AccessTools.Method(
                typeof(MenuManager), "PageClose", new[] { typeof(MenuPageIndex) });
            // Hold back the main menu reveal for the whole close transition.
            MainMenuCreditIntegration.SuppressMainMenuReveal();
            try
            {
                if (pageClose != null)
                {
                    pageClose.Invoke(manager, new object[] { UpgradeMenuPageRegistry.PageIndex });
                }
                else
                {
                    manager.PageCloseAll();
                }

                var reactivate = AccessTools.Method(
                    typeof(MenuManager), "PageReactivatePageUnderThisPage");
                // When PageClose was found but reactivation is not possible, nothing else is
                // opened.
                if (reactivate != null && currentPage != null)
                {
                    reactivate.Invoke(manager, new object[] { currentPage });
                }
                else if (pageClose == null)
                {
                    manager.PageOpen(MenuPageIndex.Main, false);
                }
            }
            finally
            {
                // The nested finally makes ResumeMainMenuReveal run even if
                // ShowCurrentMainMenuImmediately throws, so the reveal is not left suppressed.
                try
                {
                    MainMenuCreditIntegration.ShowCurrentMainMenuImmediately();
                }
                finally
                {
                    MainMenuCreditIntegration.ResumeMainMenuReveal();
                }
            }
        }

        /// <summary>
        /// Panels default to the page transform and fill their parent completely.
        /// </summary>
        private GameObject MakePanelRoot(string name, Transform parent = null)
        {
            var panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(parent != null ? parent : transform, false);
            Stretch((RectTransform)panel.transform, Vector2.zero, Vector2.one);
            return panel;
        }

        /// <summary>
        /// Adds the owner page and template font to every factory call; the result may be null.
        /// </summary>
        private NativeMenuButtonAdapter MakeButton(
            Transform parent,
            string name,
            string label,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Vector2 pivot,
            Vector2 position,
            Vector2 size,
            UnityAction action,
            Color color,
            bool circle = false,
            UnityAction onHover = null)
        {
            return NativeMenuButtonFactory.Create(
                parent,
                _ownerPage,
                name,
                label,
                _font,
                anchorMin,
                anchorMax,
                pivot,
                position,
                size,
                action,
                color,
                circle,
                onHover);
        }

        /// <summary>
        /// Green for owned, blue for available, grey for every other state.
        /// </summary>
        private static Color NodeColor(UpgradeNodeDefinition node)
        {
            switch (UpgradeNodeService.GetAvailability(node))
            {
                case NodeAvailability.Owned:
                    return new Color(0.18f, 0.38f, 0.25f, 1f);
                case NodeAvailability.Available:
                    return new Color(0.18f, 0.34f, 0.48f, 1f);
                default:
                    return new Color(0.21f, 0.23f, 0.26f, 1f);
            }
        }

        /// <summary>
        /// Catalog nodes in covered tiers have no button and are skipped.
        /// </summary>
        private void RefreshNodeButtonColors()
        {
            foreach (var node in UpgradeNodeCatalog.All)
            {
                NativeMenuButtonAdapter button;
                if (_nodeButtons.TryGetValue(node.Id, out button))
                {
                    SetNodeButtonColor(button, node);
                }
            }
        }

        /// <summary>
        /// Depends on the factory creating a child named VisualBackground; if it is absent, the
        /// node keeps its old color and a warning is logged.
        /// </summary>
        private static void SetNodeButtonColor(NativeMenuButtonAdapter button, UpgradeNodeDefinition node)
        {
            if (button == null)
            {
                return;
            }

            var background = button.GameObject.transform.Find("VisualBackground")?.GetComponent<Image>();
            if (background == null)
            {
                Plugin.Logger.LogWarning($"Could not refresh the background color for node {node.Id}.");
                return;
            }

            background.color = NodeColor(node);
        }

        /// <summary>
        /// Nine lines; health and stamina come from their own properties, and the last line is a
        /// percentage.
        /// </summary>
        private void RefreshStatsSummary()
        {
            if (_statsSummary == null)
            {
                return;
            }

            _statsSummary.text =
                $"{CreditDataStore.GetLevel(PermanentUpgradeStat.CrouchStaminaRecovery)} CROUCH REST\n" +
                $"{CreditDataStore.GetLevel(PermanentUpgradeStat.ExtraJump)} EXTRA JUMP\n" +
                $"{CreditDataStore.HealthLevel} HEALTH\n" +
                $"{CreditDataStore.GetLevel(PermanentUpgradeStat.MapPlayerCount)} MAP PLAYER COUNT\n" +
                $"{CreditDataStore.GetLevel(PermanentUpgradeStat.Range)} RANGE\n" +
                $"{CreditDataStore.GetLevel(PermanentUpgradeStat.Speed)} SPRINT SPEED\n" +
                $"{CreditDataStore.StaminaLevel} STAMINA\n" +
                $"{CreditDataStore.GetLevel(PermanentUpgradeStat.Strength)} STRENGTH\n" +
                $"{CreditDataStore.CarryRate}% CARRY RATE";
        }
        /// <summary>
        /// Writes the current total with a "K" suffix, so 1200 shows as "1200 K".
        /// </summary>
        private void RefreshCredits()
        {
            if (_creditsValue != null)
            {
                _creditsValue.text = $"{CreditDataStore.TotalCredits} K";
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets; the scene check keeps
        /// only views that are in a scene.
        /// </summary>
        internal static void RefreshAllCredits()
        {
            var views = Resources.FindObjectsOfTypeAll<UpgradeScreenView>();
            foreach (var view in views)
            {
                if (view != null && view.gameObject.scene.IsValid())
                {
                    view.RefreshCredits();
                }
            }
        }

        /// <summary>
        /// Labels stretch to their anchor box, wrap normally and ignore raycasts so they never
        /// block buttons.
        /// </summary>
        private TextMeshProUGUI MakeText(
            Transform parent,
            string name,
            string content,
            float size,
            TextAlignmentOptions alignment,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Color color)
        {
            var textObject = new GameObject(name, typeof(RectTransform));
            textObject.transform.SetParent(parent, false);
            Stretch((RectTransform)textObject.transform, anchorMin, anchorMax);
            var text = textObject.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                text.font = _font.font;
                text.fontSharedMaterial = _font.fontSharedMaterial;
                text.fontStyle = _font.fontStyle;
            }

            text.color = color;
            text.fontSize = size;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
            text.text = content;
            return text;
        }

        /// <summary>
        /// Zero offsets make the rect exactly the anchor fractions of its parent; for example,
        /// (0,0)–(1,1) fills it completely.
        /// </summary>
        private static void Stretch(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
