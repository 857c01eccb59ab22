/*
 * MonoBehaviour behind the build menu. It holds the scene references, the building and road
 * catalogs and the state shared by the other BuildMenu parts, wires game events to refresh and
 * toast handlers, and polls keys and timers every frame. OnEnable subscribes to the serialized
 * systems and OnDisable removes those same handlers. Start finds further tools and systems in the
 * scene, subscribes to them, and only then calls BuildLayout and the first refreshes. Update
 * handles the digit, demolish and undo keys, hides the HUD for the pause menu or an ousted mayor,
 * refreshes live panels each second and keeps the hint line current.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Utilities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>
    /// Legt die Bauleiste und ihre Fenster aus Code an – kein Editor-Setup nötig.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public partial class BuildMenu : MonoBehaviour
    {
        /// <summary>
        /// Scene references set in the inspector. buildTool and zoneTool are used without null
        /// checks in RefreshSelection and CancelAll, so they are expected to be assigned.
        /// </summary>
        [SerializeField] private BuildTool buildTool;
        [SerializeField] private Zoning.ZoneTool zoneTool;
        [SerializeField] private ViewModeManager viewModes;
        [SerializeField] private CityEconomy economy;
        [SerializeField] private GameClock clock;
        [SerializeField] private Zoning.ZoneGrowth growth;
        [SerializeField] private Zoning.ZoningRules rules;
        [SerializeField] private Roads.RoadTool roadTool;
        [SerializeField] private Roads.CrosswalkTool crosswalkTool;
        [SerializeField] private UtilityNetwork utilities;
        [SerializeField] private World.CrimeSystem crime;
        [SerializeField] private World.NightlifeSystem nightlife;
        [SerializeField] private Traffic.TrafficSystem traffic;
        [SerializeField] private Traffic.PedestrianSystem pedestrians;
        [SerializeField] private SaveSystem saveSystem;
        [SerializeField] private Goods.GoodsSystem goods;
        [SerializeField] private Citizens.CitizenSystem citizens;
        [SerializeField] private Politics.PoliticsSystem politics;

        /// <summary>
        /// Catalogs the cards are built from; RegisterDefinition and RegisterRoadType append to
        /// them at runtime.
        /// </summary>
        [SerializeField] private List<BuildingDefinition> catalog = new List<BuildingDefinition>();
        [SerializeField] private List<Roads.RoadTypeDefinition> roadTypes = new List<Roads.RoadTypeDefinition>();

        /// <summary>
        /// Fixed keys for cards without a definition. SelectedKey returns the same constants, which
        /// is how these cards get highlighted.
        /// </summary>
        private const string EraseKey = "zone-erase";
        private const string CrosswalkKey = "zebrastreifen";
        private readonly List<SidePanelView> sidePanels = new List<SidePanelView>();

        /// <summary>
        /// Asset names that CategoryTile looks up against BuildingDefinition.name to pick a tile
        /// icon. A name with no match leaves the coloured fallback.
        /// </summary>
        private static readonly Dictionary<BuildCategory, string> CategoryIcon =
            new Dictionary<BuildCategory, string>
            {
                { BuildCategory.Verkehr, "Parkhaus" },
                { BuildCategory.Wohnen, "Einfamilienhaus" },
                { BuildCategory.Gewerbe, "Laden" },
                { BuildCategory.Industrie, "Fabrik" },
                { BuildCategory.Versorgung, "Kraftwerk" },
                { BuildCategory.Dienste, "Polizeiwache" },
                { BuildCategory.Bildung, "Grundschule" },
                { BuildCategory.Religion, "Kirche" },
                { BuildCategory.Freizeit, "Kino" },
                { BuildCategory.Parks, "GrosserPark" },
                { BuildCategory.Landwirtschaft, "Bauernhof" },
                { BuildCategory.Nahverkehr, "SBahnStation" },
            };

        /// <summary>
        /// This order is the order of the tiles in the bar and of the digit shortcuts.
        /// </summary>
        private static readonly CategoryInfo[] Categories =
        {
            new CategoryInfo(BuildCategory.Verkehr, "Verkehr", new Color(0.6f, 0.62f, 0.66f)),
            new CategoryInfo(BuildCategory.Wohnen, "Wohnen", new Color(0.35f, 0.75f, 0.4f)),
            new CategoryInfo(BuildCategory.Gewerbe, "Gewerbe", new Color(0.33f, 0.58f, 0.95f)),
            new CategoryInfo(BuildCategory.Industrie, "Industrie", new Color(0.95f, 0.72f, 0.22f)),
            new CategoryInfo(BuildCategory.Versorgung, "Versorgung", new Color(0.95f, 0.5f, 0.2f)),
            new CategoryInfo(BuildCategory.Dienste, "Dienste", new Color(0.4f, 0.55f, 0.85f)),
            new CategoryInfo(BuildCategory.Bildung, "Bildung", new Color(0.65f, 0.45f, 0.9f)),
            new CategoryInfo(BuildCategory.Religion, "Religion", new Color(0.85f, 0.8f, 0.6f)),
            new CategoryInfo(BuildCategory.Freizeit, "Freizeit", new Color(0.95f, 0.4f, 0.7f)),
            new CategoryInfo(BuildCategory.Parks, "Parks", new Color(0.45f, 0.82f, 0.45f)),
            new CategoryInfo(BuildCategory.Landwirtschaft, "Agrar", new Color(0.8f, 0.65f, 0.35f)),
            new CategoryInfo(BuildCategory.Nahverkehr, "Nahverkehr", new Color(0.2f, 0.6f, 0.95f)),
        };

        /// <summary>Trägt ein weiteres Gebäude in die Karte ein.</summary>
        public void RegisterDefinition(BuildingDefinition def)
        {
            // Null and already listed definitions are ignored. Card sets already held in cardCache
            // are not rebuilt when a definition is added.
            if (def != null && !catalog.Contains(def)) catalog.Add(def);
        }

        /// <summary>Trägt eine weitere Straßenart in die Karte ein.</summary>
        public void RegisterRoadType(Roads.RoadTypeDefinition type)
        {
            // The same rules as RegisterDefinition, for road types.
            if (type != null && !roadTypes.Contains(type)) roadTypes.Add(type);
        }

        /// <summary>
        /// Subscribes to the inspector-assigned systems, each with a matching removal in OnDisable.
        /// These handlers may run before Start has built the layout, which is why they check their
        /// UI fields.
        /// </summary>
        private void OnEnable()
        {
            if (buildTool != null)
            {
                // Each tool gets IsPointerOverUI as a callback to ask whether the pointer is over
                // the interface.
                buildTool.IsPointerOverUI = IsPointerOverUI;
                // Tool Changed events re-highlight the card of whichever tool is now active.
                buildTool.Changed += RefreshSelection;
                buildTool.Message += ShowToast;
            }
            if (zoneTool != null)
            {
                zoneTool.IsPointerOverUI = IsPointerOverUI;
                zoneTool.Changed += RefreshSelection;
            }
            if (economy != null)
            {
                economy.MoneyChanged += OnMoneyChanged;
                economy.BudgetChanged += RefreshBudget;
            }
            if (viewModes != null) viewModes.ModeChanged += OnModeChanged;
            if (clock != null)
            {
                clock.DayPassed += RefreshTopBar;
                clock.SpeedChanged += RefreshSpeed;
            }
            if (growth != null) growth.DemandChanged += RefreshDemand;
            if (roadTool != null)
            {
                roadTool.IsPointerOverUI = IsPointerOverUI;
                roadTool.Changed += RefreshSelection;
            }
            if (crosswalkTool != null)
            {
                crosswalkTool.IsPointerOverUI = IsPointerOverUI;
                crosswalkTool.Changed += RefreshSelection;
            }
            if (utilities != null) utilities.Changed += RefreshUtilities;
            if (crime != null) crime.IncidentOccurred += OnIncident;
            if (saveSystem != null) saveSystem.Message += ShowToast;
            // ModManager and OnlineSession report through static events, subscribed whatever the
            // inspector holds.
            Modding.ModManager.Message += ShowToast;
            Online.OnlineSession.Message += ShowToast;
            if (politics != null)
            {
                politics.Message += ShowToast;
                politics.ElectionHeld += ShowElection;
            }
            // CityStats.Changed is static too; it refreshes the top bar, the cards and the budget.
            CityStats.Changed += OnStatsChanged;
        }

        /// <summary>
        /// Removes the event handlers added in OnEnable.
        /// </summary>
        private void OnDisable()
        {
            if (buildTool != null)
            {
                buildTool.Changed -= RefreshSelection;
                buildTool.Message -= ShowToast;
            }
            if (zoneTool != null) zoneTool.Changed -= RefreshSelection;
            if (economy != null)
            {
                economy.MoneyChanged -= OnMoneyChanged;
                economy.BudgetChanged -= RefreshBudget;
            }
            if (viewModes != null) viewModes.ModeChanged -= OnModeChanged;
            if (clock != null)
            {
                clock.DayPassed -= RefreshTopBar;
                clock.SpeedChanged -= RefreshSpeed;
            }
            if (growth != null) growth.DemandChanged -= RefreshDemand;
            if (roadTool != null) roadTool.Changed -= RefreshSelection;
            if (crosswalkTool != null) crosswalkTool.Changed -= RefreshSelection;
            if (utilities != null) utilities.Changed -= RefreshUtilities;
            if (crime != null) crime.IncidentOccurred -= OnIncident;
            if (saveSystem != null) saveSystem.Message -= ShowToast;
            Modding.ModManager.Message -= ShowToast;
            Online.OnlineSession.Message -= ShowToast;
            if (politics != null)
            {
                politics.Message -= ShowToast;
                politics.ElectionHeld -= ShowElection;
            }
            CityStats.Changed -= OnStatsChanged;
        }

        /// <summary>
        /// Locates the tools and systems that are not serialized and subscribes to them. It builds
        /// the UI last, so the tool fields already hold their scene objects when BuildLayout and
        /// the first refreshes run.
        /// </summary>
        private void Start()
        {
            if (World.EmergencyServices.Instance != null)
                World.EmergencyServices.Instance.Message += ShowToast;
            if (Citizens.HealthSystem.Instance != null)
                Citizens.HealthSystem.Instance.Message += ShowToast;
            lineTool = FindAnyObjectByType<Traffic.LineTool>();
            // The static instance is preferred, with a scene search as fallback.
            transit =
                Traffic.TransitSystem.Instance
                ?? FindAnyObjectByType<Traffic.TransitSystem>();
            if (lineTool != null)
            {
                lineTool.IsPointerOverUI = IsPointerOverUI;
                lineTool.Changed += RefreshSelection;
            }
            powerTool = FindAnyObjectByType<PowerLineTool>();
            if (powerTool != null)
            {
                powerTool.IsPointerOverUI = IsPointerOverUI;
                powerTool.Changed += RefreshSelection;
            }
            roundaboutTool = FindAnyObjectByType<Roads.RoundaboutTool>();
            if (roundaboutTool != null)
            {
                roundaboutTool.IsPointerOverUI = IsPointerOverUI;
                roundaboutTool.Changed += RefreshSelection;
                roundaboutTool.Message += ShowToast;
            }
            // When the scene has no interchange tool, one is added to this GameObject, so
            // interchangeTool is not null from here on.
            interchangeTool = FindAnyObjectByType<Roads.InterchangeTool>()
                              ?? gameObject.AddComponent<Roads.InterchangeTool>();
            // Setup gets the road types named "Stadtstrasse" and "Auffahrt" from roadTypes and the
            // roundabout's ring type. Any of these that is missing is passed as null.
            interchangeTool.Setup(
                roadTypes.Find(t => t != null && t.name == "Stadtstrasse"),
                roadTypes.Find(t => t != null && t.name == "Auffahrt"),
                roundaboutTool != null ? roundaboutTool.RingType : null);
            interchangeTool.IsPointerOverUI = IsPointerOverUI;
            interchangeTool.Changed += RefreshSelection;
            interchangeTool.Message += ShowToast;
            if (transit != null)
            {
                transit.Message += ShowToast;
                transit.Changed += RefreshLines;
            }
            var culture = FindAnyObjectByType<World.CultureSystem>();
            if (culture != null) culture.Message += ShowToast;
            var research = FindAnyObjectByType<Core.ResearchSystem>();
            if (research != null) research.Message += ShowToast;
            var prod = FindAnyObjectByType<Goods.ProductionSystem>();
            if (prod != null) prod.Message += ShowToast;
            var council = FindAnyObjectByType<Politics.CouncilSystem>();
            if (council != null) council.Message += ShowToast;
            var media = FindAnyObjectByType<Politics.MediaSystem>();
            if (media != null) media.Message += ShowToast;
            var campaign = FindAnyObjectByType<Politics.CampaignSystem>();
            if (campaign != null) campaign.Message += ShowToast;
            var unlocks = FindAnyObjectByType<UnlockManager>();
            if (unlocks != null)
            {
                unlocks.Message += ShowToast;
                // New unlocks recolour the current cards, then re-check the category tiles, which
                // also refills the open window.
                unlocks.Changed += () =>
                {
                    RefreshCards();
                    RefreshCategoryTiles();
                };
            }
            var milestones = FindAnyObjectByType<MilestoneSystem>();
            if (milestones != null)
            {
                // A milestone refreshes the same views and then opens the milestone window for it.
                milestones.Achieved += m =>
                {
                    RefreshCards();
                    RefreshTopBar();
                    RefreshCategoryTiles();
                    milestoneWindow?.Show(m);
                };
            }
            var referendum = FindAnyObjectByType<Politics.ReferendumSystem>();
            if (referendum != null) referendum.Message += ShowToast;
            BuildLayout();
            // Tiles of categories with nothing unlocked are hidden right away.
            RefreshCategoryTiles();
            // Applies the current view mode now instead of waiting for the next ModeChanged event.
            if (viewModes != null) OnModeChanged(viewModes.Mode);
            RefreshTopBar();
            RefreshSpeed();
            RefreshDemand();
            RefreshBudget();
            RefreshUtilities();
        }

        /// <summary>Zahlentasten: Kategorien. B: Abriss. Strg+Z: rückgängig.</summary>
        private void Update()
        {
            // Nothing runs until Start has built the layout.
            if (root == null) return;

            var keyboard = Keyboard.current;
            // Shortcuts act only while the bottom area is displayed, which OnModeChanged turns off
            // outside the build view. They are also off while a text field has focus.
            if (keyboard != null && bottomArea.style.display != DisplayStyle.None
                                 && !UiFocus.IsTyping)
            {
                // Only the first ten categories get a digit key, the same ten whose tiles carry a
                // hotkey label.
                var shortcuts = Categories.Length < 10 ? Categories.Length : 10;
                for (var i = 0; i < shortcuts; i++)
                {
                    // Gesperrte Kategorien lassen sich weder aufklappen noch per Taste.
                    if (keyboard[Key.Digit1 + i].wasPressedThisFrame
                        && categoryButtons.TryGetValue(Categories[i].Category, out var locked)
                        && locked.style.display != DisplayStyle.None)
                        ToggleCategory(i);
                }

                // B toggles demolition even with the item window open; ToggleDemolish closes the
                // window.
                if (keyboard.bKey.wasPressedThisFrame && buildTool != null)
                    ToggleDemolish();
                if (keyboard.zKey.wasPressedThisFrame && keyboard.ctrlKey.isPressed)
                {
                    // A null result means nothing was undone and selects the second toast text.
                    var undone = Building.BuildHistory.Undo();
                    ShowToast(undone != null ? "Rückgängig: " + undone : "Nichts mehr zum Rückgängigmachen");
                    RefreshTopBar();
                }
            }

            // Per-frame ticks for the cursor tip, the heatmap HUD and the milestone window.
            cursorTip?.Update();
            heatmapHud?.Tick();
            milestoneWindow?.Tick();

            var visibility = PauseMenu.IsOpen ? Visibility.Hidden : Visibility.Visible;
            // The style is written only when the pause state changes; the heatmap HUD follows the
            // top bar.
            if (topBar != null && topBar.Root.style.visibility != visibility)
            {
                topBar.Root.style.visibility = visibility;
                heatmapHud.Root.style.visibility = visibility;
            }

            // Edge detection: tools are cancelled and the window closed once, on the frame the
            // player becomes ousted, not on every frame after.
            var ousted = politics != null && politics.Ousted;
            if (ousted && !wasOusted)
            {
                CancelAll();
                CloseCategory();
            }
            wasOusted = ousted;
            // The bottom area hides for the pause menu or while ousted. This sets visibility,
            // separate from the display switch OnModeChanged uses, so the bar shows only when both
            // allow it.
            var hideHud = (PauseMenu.IsOpen || ousted) ? Visibility.Hidden : Visibility.Visible;
            if (bottomArea != null && bottomArea.style.visibility != hideHud)
                bottomArea.style.visibility = hideHud;
            if (citizenBanner != null)
            {
                // The banner shows only while ousted, with the pause menu closed, and in the build
                // view or when there is no view manager.
                var show = ousted
                           && !PauseMenu.IsOpen
                           && (viewModes == null || viewModes.Mode == ViewMode.Build);
                citizenBanner.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                if (show)
                {
                    // Uses the ruling party's short name, or "Opposition" when no catalog party
                    // has that id.
                    var rulingShort = System.Array.Find(
                        Politics.PolicyCatalog.Parties,
                        p => p.Id == politics.RulingParty)?.Short ?? "Opposition";
                    citizenBanner.text =
                        $"Sie sind nicht Bürgermeister – die {rulingShort} regiert. " +
                        $"Nächste Wahl {politics.ElectionMonth:00}/{politics.ElectionYear}. " +
                        "Partei, Kandidatur und Anträge: Fenster „Rathaus“ · " +
                        "Arbeit: Handy (Tab → H).";
                }
            }
            topBar?.Tick();

            // Open live side panels refresh at most once per unscaled second instead of every
            // frame.
            if (Time.unscaledTime >= nextUtilityRefresh)
            {
                nextUtilityRefresh = Time.unscaledTime + 1f;
                foreach (var panel in sidePanels)
                    if (panel.Live && panel.Visible) panel.Refresh();
            }
            // Hides the toast once the three seconds set by ShowToast have passed.
            if (toast != null && toast.style.display == DisplayStyle.Flex
                              && Time.unscaledTime > toastUntil)
                toast.style.display = DisplayStyle.None;

            // A hovered card's text takes precedence over the tool hint, and the label is written
            // only when the text changed.
            var info = hoverInfo ?? DefaultInfo();
            if (infoLabel != null && infoLabel.text != info)
                infoLabel.text = info;
        }

        private VisualElement root;
        private VisualElement bottomArea;
        private VisualElement itemPanel;
        private VisualElement demolishButton;
        private VisualElement feed;
        private VisualElement electionOverlay;
        private TopBar topBar;
        private CursorTip cursorTip;
        private BudgetPanel budget;
        private RulesPanel rulesPanel;
        private UtilityPanel utilityPanel;
        private SavePanel savePanel;
        private CitizenPanel citizenPanel;
        private PoliticsPanel politicsPanel;
        private TransitPanel linesPanel;
        private DevelopmentPanel developmentPanel;
        private CityHallPanel cityHallPanel;
        private TradePanel tradePanel;
        private HeatmapHud heatmapHud;
        private MilestoneWindow milestoneWindow;
        private Label citizenBanner;
        /// <summary>
        /// Ousted state of the previous frame, for the edge check in Update.
        /// </summary>
        private bool wasOusted;
        private Label toast;
        /// <summary>
        /// Unscaled time at which Update hides the toast.
        /// </summary>
        private float toastUntil;
        /// <summary>
        /// Unscaled time of the next side-panel refresh. It starts at 0, so the first frame
        /// refreshes.
        /// </summary>
        private float nextUtilityRefresh;

        private ScrollView itemScroll;
        private Label itemTitle;
        private Label infoLabel;
        private Label itemSummary;
        private TextField searchField;
        private Label emptyNote;
        /// <summary>
        /// Category tiles by category, filled in BuildLayout; the demolish tile is kept separately.
        /// </summary>
        private readonly Dictionary<BuildCategory, VisualElement> categoryButtons =
            new Dictionary<BuildCategory, VisualElement>();
        /// <summary>
        /// The card set currently shown in itemScroll, keyed by definition, road type, zone type or
        /// key string. EnsureCards swaps it out for a moment while building a cache entry.
        /// </summary>
        private readonly Dictionary<object, CardInfo> cards = new Dictionary<object, CardInfo>();
        /// <summary>
        /// Null while no category window is open.
        /// </summary>
        private BuildCategory? openCategory;
        /// <summary>
        /// Last chosen tab per category, reused by FillCategory while that tab is still offered.
        /// </summary>
        private readonly Dictionary<BuildCategory, string> lastTab =
            new Dictionary<BuildCategory, string>();
        /// <summary>
        /// Hint text of the hovered card, set on pointer enter and cleared on leave or when the
        /// window closes.
        /// </summary>
        private string hoverInfo;
        private VisualElement tabRow;
        private VisualElement detailCard;
        /// <summary>
        /// Kept next to openCategory so RefreshCategoryTiles can refill the open window from its
        /// full CategoryInfo.
        /// </summary>
        private CategoryInfo openCategoryInfo;

        /// <summary>
        /// Scene objects located in Start; lineTool, powerTool and roundaboutTool may stay null.
        /// </summary>
        private Traffic.LineTool lineTool;
        private PowerLineTool powerTool;
        private Roads.RoundaboutTool roundaboutTool;
        private const string RoundaboutKey = "kreisverkehr";
        private Roads.InterchangeTool interchangeTool;
        private const string InterchangeKey = "anschlussstelle";
        private const string PowerLineKey = "stromleitung";
        private Traffic.TransitSystem transit;

        /// <summary>
        /// Legt eine Karte an und merkt sie unter ihrem Schlüssel.
        /// </summary>
        private void AddCard(object key, string title, Texture2D icon, Color iconColor,
                             Color? strip, string badge,
                             string costText, int unlock, int cost, string description,
                             System.Action onClick,
                             IList<(string Label, string Value)> stats = null)
        {
            // Builds one card: an image or colour block with an optional strip, the lock overlay,
            // an optional badge, the title and price, and the hover and click handlers. The card
            // is added to itemScroll and stored in cards under key, replacing any card stored
            // there before.
            var card = new VisualElement();
            card.style.width = 134f;
            card.style.marginRight = 8f;
            card.style.alignItems = Align.Center;
            card.style.backgroundColor = UiBlocks.ButtonColor;
            UiBlocks.Padding(card, 5f, 5f);
            UiBlocks.Radius(card, 10f);
            // A transparent 2 px border is set from the start, so the highlight in
            // RefreshSelection changes only its colour and not the card's size.
            UiBlocks.Border(card, 2f, Color.clear);
            card.AddToClassList("ds-btn");
            card.userData = false; // Auswahlzustand

            var image = new VisualElement { pickingMode = PickingMode.Ignore };
            image.style.width = 124f;
            image.style.height = 86f;
            image.style.overflow = Overflow.Hidden;
            UiBlocks.Radius(image, 7f);
            if (icon != null)
            {
                image.style.backgroundImage = new StyleBackground(icon);
                image.style.backgroundSize =
                    new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            else
            {
                image.style.backgroundColor = iconColor;
            }

            if (strip != null)
            {
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.style.position = Position.Absolute;
                bar.style.left = 0;
                bar.style.right = 0;
                bar.style.bottom = 0;
                bar.style.height = 6;
                bar.style.backgroundColor = strip.Value;
                image.Add(bar);
            }

            // Über dem Bild erscheint ein Schleier mit dem Wort GESPERRT – eine
            // nur leicht ausgegraute Karte ist schlecht als gesperrt zu erkennen.
            var lockOverlay = new VisualElement { pickingMode = PickingMode.Ignore };
            lockOverlay.style.position = Position.Absolute;
            lockOverlay.style.left = 0;
            lockOverlay.style.right = 0;
            lockOverlay.style.top = 0;
            lockOverlay.style.bottom = 0;
            lockOverlay.style.backgroundColor = new Color(0.03f, 0.04f, 0.06f, 0.62f);
            lockOverlay.style.alignItems = Align.Center;
            lockOverlay.style.justifyContent = Justify.Center;
            UiBlocks.Padding(lockOverlay, 4f, 6f);
            var lockBadge = UiBlocks.Text("GESPERRT", 9, new Color(1, 1, 1, 0.6f), true);
            lockBadge.style.letterSpacing = 1.2f;
            lockOverlay.Add(lockBadge);
            // The reason is filled in at creation; RefreshCards overwrites it for locked cards.
            var lockText = UiBlocks.Text(UnlockManager.Reason(unlock),
                                         11, new Color(1f, 0.72f, 0.62f), true);
            lockText.name = "lock";
            lockText.style.whiteSpace = WhiteSpace.Normal;
            lockText.style.unityTextAlign = TextAnchor.MiddleCenter;
            lockText.style.marginTop = 2f;
            lockOverlay.Add(lockText);
            image.Add(lockOverlay);
            card.Add(image);

            if (!string.IsNullOrEmpty(badge))
            {
                var label = UiBlocks.Text(badge, 10, Color.black, true);
                label.style.position = Position.Absolute;
                label.style.top = 9;
                label.style.left = 9;
                label.style.backgroundColor = UiBlocks.Accent;
                UiBlocks.Padding(label, 1f, 5f);
                UiBlocks.Radius(label, 4f);
                card.Add(label);
            }

            // Titles stay on one line and are cut with an ellipsis at the image width.
            var name = UiBlocks.Text(title, 13, Color.white, true);
            name.style.marginTop = 5f;
            name.style.maxWidth = 124f;
            name.style.overflow = Overflow.Hidden;
            name.style.textOverflow = TextOverflow.Ellipsis;
            name.style.whiteSpace = WhiteSpace.NoWrap;
            name.style.unityTextAlign = TextAnchor.MiddleCenter;
            card.Add(name);

            var costLabel = UiBlocks.Text(costText, 11, UiBlocks.Accent);
            // RefreshCards finds this label by the name "cost" to colour it by affordability.
            costLabel.name = "cost";
            costLabel.style.maxWidth = 124f;
            costLabel.style.overflow = Overflow.Hidden;
            costLabel.style.textOverflow = TextOverflow.Ellipsis;
            costLabel.style.whiteSpace = WhiteSpace.NoWrap;
            card.Add(costLabel);

            UiBlocks.HookHover(card);
            // title, description, stats, unlock and cost are captured by these closures, so later
            // changes to the CardInfo fields do not reach the hover or click handlers.
            card.RegisterCallback<PointerEnterEvent>(_ =>
            {
                hoverInfo = title + ": " + description;
                // Die Werte erscheinen in einem Schwebefenster über der Karte,
                // damit alle Karten gleich hoch bleiben.
                ShowDetail(card, title, description, stats, unlock, cost, icon, iconColor);
            });
            card.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                hoverInfo = null;
                HideDetail();
            });
            card.RegisterCallback<ClickEvent>(_ =>
            {
                // A locked card does not run onClick; the click only shows the unlock reason as a
                // toast.
                if (!UnlockManager.Satisfied(unlock))
                {
                    ShowToast(UnlockManager.Reason(unlock));
                    return;
                }
                onClick();
            });

            // Stores the parts later refreshes use: RefreshCards reads Image, LockOverlay,
            // LockText, Unlock and Cost, RefreshSelection reads Element, and the search reads
            // Title.
            cards[key] = new CardInfo
            {
                Element = card, Image = image, LockOverlay = lockOverlay, LockText = lockText,
                Title = title, Unlock = unlock, Cost = cost, Description = description,
            };
            itemScroll.Add(card);
        }

        /// <summary>
        /// Tile definition: category, label, and the colour for the stripe and the icon fallback.
        /// </summary>
        private struct CategoryInfo
        {
            public BuildCategory Category;
            public string Label;
            public Color Color;

            public CategoryInfo(BuildCategory category, string label, Color color)
            {
                Category = category;
                Label = label;
                Color = color;
            }
        }

        /// <summary>
        /// Per-card record kept in cards and cardCache.
        /// </summary>
        private class CardInfo
        {
            public VisualElement Element;
            public VisualElement Image;
            public VisualElement LockOverlay;
            public Label LockText;
            public string Title;
            /// <summary>
            /// Unlock value passed to UnlockManager.Satisfied and Reason, also the sort key for
            /// locked cards.
            /// </summary>
            public int Unlock;
            public int Cost;
            public string Description;
        }
    }
}
