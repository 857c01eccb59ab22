/*
 * Builds an information window on the left of the screen in code. In build mode, a click selects
 * either a walking citizen or a building, and the window shows that selection as a row of summary
 * tiles above tabbed sections. Update handles picking and Escape, drives a floating selection
 * marker and calls Refresh every half second. Refresh clears everything and rebuilds it through
 * BuildingTiles/ShowBuilding or PersonTiles/ShowPerson. Those methods add content through Section,
 * Row, Note and Bar; each Section opens a block whose tab is chosen by TabOf. Action buttons and
 * the short Toast hint go into a footer below the scroll area.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using QuaveLor.Zoning;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    // Das Informationsfenster: Klick auf ein Gebäude öffnet links ein Fenster mit
    // dem, was den Inhaber interessiert. Klick auf einen Menschen: dasselbe für
    // Personen. Die Inhalte sind auf Reiter verteilt, die wichtigsten Zahlen
    // stehen oben in einer Kachelreihe.
    [RequireComponent(typeof(UIDocument))]
    public partial class InfoInspector : MonoBehaviour
    {
        /// <summary>
        /// Used where a decimal value is formatted directly, so experience and grades get a decimal
        /// comma, e.g. 2.5 is shown as "2,5".
        /// </summary>
        static readonly System.Globalization.CultureInfo German = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        static readonly Color PanelColor = new Color(0.07f, 0.09f, 0.12f, 0.95f);
        static readonly Color Accent = new Color(0.98f, 0.78f, 0.32f, 1f);
        static readonly Color TextDim = new Color(0.70f, 0.74f, 0.80f, 1f);
        static readonly Color Danger = new Color(0.90f, 0.32f, 0.28f, 1f);
        static readonly Color Good = new Color(0.45f, 0.85f, 0.45f, 1f);
        /// <summary>
        /// These names are the values TabOf can return for buildings and for people, so both lists
        /// have to stay in step with TabOf's switch.
        /// </summary>
        static readonly string[] BuildingTabs = { "Übersicht", "Menschen", "Wirtschaft", "Ausbau" };
        static readonly string[] PersonTabs = { "Übersicht", "Leben", "Politik" };

        [SerializeField] ViewModeManager viewModes;
        [SerializeField] BuildMenu menu;
        [SerializeField] BuildTool buildTool;
        [SerializeField] ZoneTool zoneTool;
        [SerializeField] RoadTool roadTool;
        [SerializeField] CrosswalkTool crosswalkTool;
        [SerializeField] PedestrianSystem pedestrians;
        [SerializeField] UtilityNetwork utilities;
        [SerializeField] Cameras.BuildCameraController buildCamera;
        [Tooltip("Klick-Radius um einen Menschen in Bildschirm-Pixeln")]
        [SerializeField] float personPickPixels = 22f;

        /// <summary>
        /// panel stays null until Build succeeds. body is the scroll view's content container that
        /// receives the tab blocks. footer sits outside the scroll view and holds the Toast hint
        /// and all action buttons.
        /// </summary>
        VisualElement panel, body, tiles, tabBar, content, footer;
        /// <summary>
        /// Each block opened by StartGroup is stored here with its tab name, in the same order as
        /// in body. Refresh clears the list before rebuilding.
        /// </summary>
        readonly List<(string tab, VisualElement el)> groups = new List<(string, VisualElement)>();
        VisualElement current;                          // der gerade befüllte Reiter-Block
        /// <summary>
        /// Keeps the chosen tab separately for buildings and for people, so switching between the
        /// two kinds does not reset the other; both start on "Übersicht".
        /// </summary>
        string buildingTab = "Übersicht", personTab = "Übersicht";
        Label title, subtitle;

        /// <summary>
        /// At most one of building and person is set, because each Select method clears the other.
        /// walker is only set when a person was picked on the street.
        /// </summary>
        PlacedBuilding building;
        Citizen person;
        PedestrianSystem.Walker walker;
        /// <summary>
        /// Computed once in SelectPerson, not on each refresh. It stays null for anyone under 18 or
        /// when no politics system exists.
        /// </summary>
        string vote;
        /// <summary>
        /// Counts down in unscaled seconds while the window is open; each Refresh sets it back to
        /// 0.5.
        /// </summary>
        float refreshTimer;

        /// <summary>
        /// The marker cube is created on first use in UpdateMarker and then reused; Close only
        /// hides it.
        /// </summary>
        Transform marker;
        /// <summary>
        /// flash is the Toast text, and flashUntil is the unscaled time up to which Refresh keeps
        /// showing it in the footer.
        /// </summary>
        string flash;
        float flashUntil;

        /// <summary>
        /// Counts as open only while the panel is built and displayed as Flex, so it is false
        /// before Build has run.
        /// </summary>
        public bool IsOpen => panel != null && panel.style.display == DisplayStyle.Flex;
        public PlacedBuilding SelectedBuilding => building;
        public Citizen SelectedPerson => person;

        /// <summary>
        /// The order matters: build the panel lazily, leave it alone outside build mode, handle
        /// Escape before the click, then move the marker, and refresh last.
        /// </summary>
        void Update()
        {
            // Build returns early while the UIDocument root is still empty, so it is retried every
            // frame until the panel exists.
            if (panel == null) Build();

            // Das Informationsfenster gehört zum Aufbauen; im Anzeigemodus lassen
            // wir den Klick in Ruhe (ein Gebäude gibt es dort nicht zum Anfassen).
            if (viewModes != null && viewModes.Mode != ViewMode.Build)
            {
                if (IsOpen) Close();
                return;
            }

            var mouse = Mouse.current;
            var keyboard = Keyboard.current;

            if (IsOpen && keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                // Esc schließt zuerst DIESES Fenster.
                EscapeKey.Consume();
                Close();
            }

            // A click only selects when no placement tool is active and the pointer is neither
            // over the build menu nor over this window. This keeps building, zoning and clicks
            // inside the window from also changing the selection.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame
                && !ToolActive() && !OverUI())
            {
                Pick(mouse.position.ReadValue());
            }

            UpdateMarker();
            // The timer only runs down while the window is open. With the 0.5 s reset in Refresh,
            // the content is rebuilt about twice a second, even if the game clock is paused.
            if (IsOpen && (refreshTimer -= Time.unscaledDeltaTime) <= 0f) Refresh();
        }

        /// <summary>
        /// Returns true as soon as any assigned tool reports itself active. Tools that are not
        /// assigned count as inactive.
        /// </summary>
        bool ToolActive()
        {
            return (buildTool != null && buildTool.IsActive) || (zoneTool != null && zoneTool.IsActive)
                || (roadTool != null && roadTool.IsActive) || (crosswalkTool != null && crosswalkTool.IsActive);
        }

        /// <summary>
        /// Checks the build menu first. This window can only cover the pointer when it is open and
        /// attached to a panel.
        /// </summary>
        bool OverUI()
        {
            if (menu != null && menu.IsPointerOverUI()) return true;
            if (!IsOpen || panel.panel == null || Mouse.current == null) return false;
            var p = Mouse.current.position.ReadValue();
            // The input system counts screen y from the bottom, while panel coordinates run from
            // the top, so y is flipped before converting.
            p.y = Screen.height - p.y;
            var local = RuntimePanelUtils.ScreenToPanel(panel.panel, p);
            return panel.worldBound.Contains(local);
        }

        // MARK: - Auswahl

        // Personen zuerst: ganz in der Nähe auch gewinnt – ein Mensch auf der
        // Straße soll nicht am Haus dahinter hängenbleiben.
        public void Pick(Vector2 screen)
        {
            // Without a main camera there is nothing to project or raycast against, so the click
            // is ignored and the current selection stays.
            var cam = Camera.main;
            if (cam == null) return;

            if (pedestrians != null)
            {
                PedestrianSystem.Walker pw = null;
                // Walkers are compared by their distance to the click in screen pixels; only one
                // closer than the current best replaces it, so the nearest walker within the
                // radius wins.
                float best = personPickPixels;
                foreach (var w in pedestrians.Walkers)
                {
                    if (w.Transform == null || !w.Transform.gameObject.activeInHierarchy) continue;
                    // The point tested is 0.9 units above the walker's transform, not its feet.
                    Vector3 sp = cam.WorldToScreenPoint(w.Transform.position + Vector3.up * 0.9f);
                    // A negative or zero depth means the point lies behind the camera, where the
                    // projected position would still fall near the click.
                    if (sp.z <= 0f) continue;
                    float d = Vector2.Distance(screen, sp);
                    if (d < best) { best = d; pw = w; }
                }
                if (pw != null && pw.Citizen != null)
                {
                    SelectPerson(pw.Citizen, pw);
                    return;
                }
            }

            // Reached only when no walker qualified. The ray reaches at most 5000 units, and the
            // building is found on the hit collider or on one of its parents.
            if (Physics.Raycast(cam.ScreenPointToRay(screen), out var hit, 5000f))
            {
                var b = hit.collider.GetComponentInParent<PlacedBuilding>();
                // Road pieces are also PlacedBuildings but are excluded, so a click on a street
                // falls through to Close.
                if (b != null && b.Definition != null && b.Definition.kind != BuildingKind.Road)
                {
                    SelectBuilding(b);
                    return;
                }
            }
            // Clicking empty ground, a road or a building without a definition closes the window
            // and clears the selection.
            Close();
        }

        /// <summary>
        /// Selecting a building drops any person and walker, so ShowBuilding runs on the next
        /// Refresh.
        /// </summary>
        public void SelectBuilding(PlacedBuilding b)
        {
            building = b; person = null; walker = null;
            Open();
        }

        public void SelectPerson(Citizen c, PedestrianSystem.Walker w = null)
        {
            person = c; walker = w; building = null;
            // Only adults get a vote. The value is fetched once here, so a change of opinion shows
            // only after selecting the person again.
            vote = Politics.PoliticsSystem.Instance != null && c.Age >= 18 ? Politics.PoliticsSystem.Instance.VoteOf(c) : null;
            Open();
        }

        void Open()
        {
            // Ist das Fenster schon offen, nicht erneut einblenden – die Tweens
            // starten sonst laufend neu.
            if (panel.style.display == DisplayStyle.Flex) panel.style.display = DisplayStyle.Flex;
            else UiKit.Open(panel);
            // Content is rebuilt right away instead of waiting for the timer, which also restarts
            // the half-second countdown.
            Refresh();
        }

        /// <summary>
        /// Clears all three selection fields, so a Refresh after this would also close. Both null
        /// checks allow a call before Build has run.
        /// </summary>
        public void Close()
        {
            building = null; person = null; walker = null;
            if (panel != null) panel.style.display = DisplayStyle.None;
            if (marker != null) marker.gameObject.SetActive(false);
        }

        // MARK: - Überblicksmarkierung

        void UpdateMarker()
        {
            // Nothing is done while the window is closed; Close has already hidden the marker.
            if (!IsOpen) return;

            Vector3? target = null;
            if (building != null)
            {
                // A building without a definition falls back to a height of 8, and the marker
                // floats 4 units above the roof, e.g. 24 units up for a height of 20.
                float h = building.Definition != null ? building.Definition.height : 8f;
                target = building.transform.position + Vector3.up * (h + 4f);
            }
            else if (walker != null && walker.Citizen == person
                     && walker.Transform != null && walker.Transform.gameObject.activeInHierarchy)
            {
                target = walker.Transform.position + Vector3.up * 2.6f;
            }

            // The marker is shown only when a target exists. A person selected through a link or
            // without a visible walker gets no marker.
            if (marker == null) marker = CreateMarker();
            marker.gameObject.SetActive(target.HasValue);
            if (!target.HasValue) return;

            // Schwebt sanft und dreht sich, damit man es von Weitem findet.
            float bob = Mathf.Sin(Time.unscaledTime * 3f) * 0.25f;
            // bob swings between -0.25 and +0.25 units at 3 radians per unscaled second, so the
            // marker keeps moving even while game time is stopped.
            marker.position = target.Value + Vector3.up * bob;
            // The cube turns 90 degrees per second around the vertical axis and is tilted 45
            // degrees on the other two axes, so it stands on a corner.
            marker.rotation = Quaternion.Euler(45f, Time.unscaledTime * 90f, 45f);
            // Buildings get a marker about five times as large as people: 2.2 against 0.45.
            float s = building != null ? 2.2f : 0.45f;
            marker.localScale = Vector3.one * s;
        }

        /// <summary>
        /// Creates the selection marker once as an unlit, shadowless cube coloured in the accent
        /// colour.
        /// </summary>
        Transform CreateMarker()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Auswahlmarkierung";
            // Without removing the collider, the cube floating above a selection could catch the
            // raycast in Pick.
            Destroy(go.GetComponent<Collider>());

            // Prefers the URP unlit shader and falls back to Sprites/Default when that shader is
            // not found.
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
            var mat = new Material(unlit != null ? unlit : Shader.Find("Sprites/Default"));
            // Both colour properties are set because the URP unlit shader reads _BaseColor while
            // Material.color writes _Color, which the fallback shader uses.
            mat.SetColor("_BaseColor", Accent);
            mat.color = Accent;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        // MARK: - Aufbau

        void Build()
        {
            // Builds the panel once: a header with title and close button, the tile row, the tab
            // bar, a scroll view for the body and a footer. It starts hidden.
            var doc = GetComponent<UIDocument>();
            var root = doc.rootVisualElement;
            // Leaves panel null while the document has no content yet, so Update calls Build again
            // on the next frame.
            if (root == null || root.childCount == 0) return;

            panel = new VisualElement { name = "info-inspector" };
            panel.AddToClassList("blocks-input");
            panel.style.position = Position.Absolute;
            panel.style.left = 16;
            panel.style.top = 96;
            panel.style.width = 380;
            // The height is capped at 72 % of the screen; the scroll view below shrinks to fit, so
            // longer content scrolls instead of growing the window.
            panel.style.maxHeight = Length.Percent(72);
            UiKit.Window(panel);
            panel.style.paddingLeft = 18; panel.style.paddingRight = 18;
            panel.style.paddingTop = 14; panel.style.paddingBottom = 16;
            panel.style.display = DisplayStyle.None;

            // Kopf
            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.justifyContent = Justify.SpaceBetween;
            var heads = new VisualElement(); heads.style.flexShrink = 1;
            title = Text("", 18, Accent, true);
            title.style.whiteSpace = WhiteSpace.Normal; // der Schließen-Knopf rückt nicht weg
            subtitle = Text("", 12, TextDim);
            subtitle.style.whiteSpace = WhiteSpace.Normal;
            heads.Add(title); heads.Add(subtitle);
            head.Add(heads);

            // The close button calls the same Close as Escape and clicks on empty ground.
            var close = new Button(Close) { text = "✕" };
            close.style.width = 28; close.style.height = 28;
            close.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
            close.style.color = Color.white;
            close.style.borderLeftWidth = close.style.borderRightWidth =
                close.style.borderTopWidth = close.style.borderBottomWidth = 0;
            Radius(close, 6);
            head.Add(close);
            panel.Add(head);

            // Oben: wichtigste Zahlen auf einen Blick.
            tiles = new VisualElement();
            tiles.style.flexDirection = FlexDirection.Row;
            // Tiles wrap onto a new row; at about a quarter of the width each, four of them fit on
            // one row.
            tiles.style.flexWrap = Wrap.Wrap;
            tiles.style.justifyContent = Justify.SpaceBetween;
            tiles.style.marginTop = 10;
            panel.Add(tiles);

            // Die Reiter sitzen direkt unter den Kacheln – werden die Kacheln
            // ausgeblendet, rückt die Leiste nach oben.
            tabBar = new VisualElement();
            tabBar.style.flexDirection = FlexDirection.Row;
            tabBar.style.marginTop = 6;
            tabBar.style.backgroundColor = new Color(0f, 0f, 0f, 0.28f);
            Radius(tabBar, 9);
            tabBar.style.paddingLeft = tabBar.style.paddingRight = 3;
            tabBar.style.paddingTop = tabBar.style.paddingBottom = 3;
            panel.Add(tabBar);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.marginTop = 4;
            scroll.style.flexShrink = 1;
            // Tab blocks go into the scroll view's content container, not into the scroll view
            // itself, so they scroll together.
            body = scroll.contentContainer;
            panel.Add(scroll);

            // The footer is added after the scroll view, so buttons and the hint stay visible
            // while the body scrolls.
            footer = new VisualElement();
            panel.Add(footer);

            root.Add(panel);
        }

        /// <summary>
        /// Rebuilds all content from the current selection. Tiles, body blocks, footer and the
        /// group list are cleared first, then refilled, and the tab bar is set up last.
        /// </summary>
        void Refresh()
        {
            // Reset before the early returns, so even a refresh that closes or does nothing waits
            // another half second.
            refreshTimer = 0.5f;
            if (body == null) return;
            // A selection that disappeared, e.g. through Close, hides the window here instead of
            // drawing empty content.
            if (building == null && person == null) { Close(); return; }

            body.Clear();
            tiles.Clear();
            footer.Clear();
            groups.Clear();
            current = null;

            // The hint is added before any button, so the first action button gets the smaller top
            // margin whenever a hint is shown.
            if (!string.IsNullOrEmpty(flash) && Time.unscaledTime < flashUntil)
            {
                var hint = Text(flash, 12, Accent, true);
                hint.style.whiteSpace = WhiteSpace.Normal;
                hint.style.marginTop = 8;
                footer.Add(hint);
            }

            if (person != null)
            {
                PersonTiles(person);
                ShowPerson(person);
            }
            else
            {
                BuildingTiles(building);
                ShowBuilding(building);
            }
            // Runs after the content exists, so the tab bar can work with the groups that
            // ShowPerson or ShowBuilding just created.
            ShowTabs(person != null ? PersonTabs : BuildingTabs);
        }

        // Jeder Abschnitt gehört zu einem Reiter.
        string TabOf(string section)
        {
            // For people, life, education, career and CV sections go to "Leben", and "Politik" to
            // its own tab; everything else, such as "Gerade" or "Bedürfnisse", stays on the
            // overview.
            if (person != null)
            {
                switch (section)
                {
                    case "Leben": case "Bildung": case "Lebenslauf": case "Karriere":
                        return "Leben";
                    case "Politik": return "Politik";
                }
                // The household heading contains the member count, e.g. "Haushalt (3 Personen)",
                // so it is matched by prefix.
                if (section.StartsWith("Haushalt")) return "Leben";
                return "Übersicht";
            }
            // For buildings, "Bildung" lands on "Menschen", while for a person the same name lands
            // on "Leben". Unlisted headings like "Baustelle", "Betrieb" or "Zustand" go to the
            // overview.
            switch (section)
            {
                case "Wohnen": case "Arbeit": case "Wer hier wohnt": case "Wohnung frei":
                case "Bildung": case "Kapazität":
                    return "Menschen";
                case "Kultur": case "Abfahrten": case "Forschung": case "Eigentümer":
                case "Produktion": case "Geschäft":
                    return "Wirtschaft";
                case "Ausbau": case "Bedürfnisse":
                    return "Ausbau";
                default:
                    return "Übersicht";
            }
        }

        /// <summary>
        /// Rows, notes and bars added before any Section go into a fresh "Übersicht" block. After
        /// that, everything goes into the most recently opened block, even without a heading of its
        /// own.
        /// </summary>
        VisualElement Target
        {
            get { if (current == null) StartGroup("Übersicht"); return current; }
        }

        // Öffnet einen neuen Reiter-Block.
        void StartGroup(string tab)
        {
            // Each call adds a new block to the end of the body, so the body order follows the
            // order in which sections are opened.
            current = new VisualElement();
            body.Add(current);
            groups.Add((tab, current));
        }

        // MARK: - Kacheln & Zeilen

        void Tile(string caption, string value, Color? color = null)
        {
            // Tiles go into the top row, not into a tab block, so they stay visible whichever tab
            // is selected.
            var box = new VisualElement();
            box.style.width = Length.Percent(24);
            box.style.marginBottom = 4;
            box.style.backgroundColor = new Color(1f, 1f, 1f, 0.05f);
            Radius(box, 7);
            box.style.paddingLeft = 7; box.style.paddingRight = 4;
            box.style.paddingTop = 5; box.style.paddingBottom = 5;

            var cap = Text(caption, 10, TextDim);
            cap.style.whiteSpace = WhiteSpace.NoWrap;
            cap.style.overflow = Overflow.Hidden;
            cap.style.textOverflow = TextOverflow.Ellipsis;
            box.Add(cap);
            var val = Text(value, 15, color ?? Color.white, true);
            val.style.whiteSpace = WhiteSpace.NoWrap;
            box.Add(val);

            tiles.Add(box);
        }

        /// <summary>
        /// Adds at most four tiles. The first four kinds are not capped, and every later kind is
        /// skipped once four are shown, e.g. a finished house with residents, happiness and jobs
        /// leaves room for only one of power, water, condition or upkeep.
        /// </summary>
        void BuildingTiles(PlacedBuilding b)
        {
            var def = b.Definition;
            var citizens = CitizenSystem.Instance;
            int shown = 0;

            // Unfinished buildings show construction progress first; a missing ConstructionSite
            // counts as 0 %.
            if (!b.IsComplete)
            {
                var site = b.GetComponent<ConstructionSite>();
                Tile("Baufortschritt", $"{(site != null ? site.Progress : 0f) * 100f:0} %", Accent);
                shown++;
            }
            if (def.residents > 0 && citizens != null)
            {
                // Occupants is only used for the count when no resident list is returned. Average
                // happiness needs at least one listed resident, otherwise that tile is left out.
                int n = citizens.Occupants(b);
                var list = citizens.ResidentsOf(b);
                float mood = 0f;
                if (list != null && list.Count > 0)
                {
                    foreach (var c in list) mood += c.Happiness;
                    mood /= list.Count;
                }
                Tile("Bewohner", list != null ? $"{list.Count}" : $"{n}");
                shown++;
                if (list != null && list.Count > 0)
                {
                    Tile("Zufrieden", $"{mood:0} %", Mood(mood));
                    shown++;
                }
            }
            if (def.jobs > 0 && citizens != null)
            {
                int w = citizens.WorkersAt(b);
                Tile("Arbeitsplätze", $"{w}/{def.jobs}", w >= def.jobs ? Good : (w > 0 ? Accent : TextDim));
                shown++;
            }
            // Power and water tiles only appear for finished buildings, since an unfinished one is
            // not expected to be supplied yet.
            if (utilities != null && b.IsComplete && UtilityNetwork.PowerDemandOf(b) > 0f && shown < 4)
            {
                bool on = utilities.IsPowered(b);
                Tile("Strom", on ? "an" : "aus", on ? Good : Danger);
                shown++;
            }
            if (utilities != null && b.IsComplete && (def.residents > 0 || def.jobs > 0) && shown < 4)
            {
                bool ok = utilities.IsServed(b);
                Tile("Wasser", ok ? "ok" : "fehlt", ok ? Good : Danger);
                shown++;
            }
            if (b.IsComplete && def.kind != BuildingKind.Road && shown < 4)
            {
                Tile("Zustand", $"{b.Condition * 100f:0} %",
                    b.Condition > 0.7f ? Good : (b.Condition > 0.4f ? Accent : Danger));
                shown++;
            }
            if (def.upkeep > 0 && shown < 4)
            {
                Tile("Unterhalt", Money(def.upkeep), TextDim);
                shown++;
            }

            // With no tiles the row is hidden, and the tab bar moves up into its place.
            tiles.style.display = shown > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// People always get the same four tiles, so the row is always shown.
        /// </summary>
        void PersonTiles(Citizen c)
        {
            Tile("Zufrieden", $"{c.Happiness:0} %", Mood(c.Happiness));
            Tile("Alter", $"{c.Age}", null);
            Tile("Einkommen", Money(HousingMarket.IncomeOf(c)), null);
            // A hospital stay overrides the health value: the tile reads "Klinik" in the danger
            // colour. Otherwise it shows the need value, red below 40, amber below 65, green
            // above.
            float hp = c.Needs[(int)NeedKind.Gesundheit];
            Tile("Gesundheit", c.HospitalDays > 0 ? "Klinik" : $"{hp:0} %",
                c.HospitalDays > 0 || hp < 40f ? Danger : (hp < 65f ? Accent : Good));
            tiles.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Fills title, subtitle and sections for one building. Each block is added only when its
        /// system exists and the building's definition or role calls for it, and action buttons go
        /// to the footer.
        /// </summary>
        void ShowBuilding(PlacedBuilding b)
        {
            var def = b.Definition;
            var citizens = CitizenSystem.Instance;
            var market = HousingMarket.Instance;

            title.text = def.displayName;
            // The density suffix is omitted for the "Keine" density; the neighbourhood name and
            // type are appended only when one is found at the building's position.
            subtitle.text = CategoryName(def.category)
                + (def.density != Density.Keine ? $" · {def.density}" : "");
            var ns = World.NeighborhoodSystem.Instance;
            var hood = ns != null ? ns.At(b.transform.position) : null;
            if (hood != null) subtitle.text += " · " + hood.Name + " (" + World.NeighborhoodSystem.TypeName(hood.Type) + ")";

            // MARK: Bau

            var site = b.GetComponent<ConstructionSite>();
            if (!b.IsComplete)
            {
                Section("Baustelle");
                Row("Baufortschritt", $"{(site != null ? site.Progress : 0f) * 100f:0} %", Accent);
            }

            // MARK: Ausbau

            if (def.lotSize > 0 && ZoneGrowth.Instance != null)
            {
                // Buildings on zoned lots show growth levels and needs; other buildings show their
                // description instead, but never both.
                ShowGrowth(b);
            }
            else if (!string.IsNullOrEmpty(def.description))
            {
                Note(def.description);
            }

            // MARK: Menschen

            if (def.residents > 0 && citizens != null)
            {
                Section("Wohnen");
                int occ = citizens.Occupants(b);
                // Flats are estimated as residents divided by 2.2, rounded, with at least one,
                // e.g. 10 residents give 5 flats and 1 resident still gives 1.
                int units = Mathf.Max(1, Mathf.RoundToInt(def.residents / 2.2f));
                Row("Bewohner", $"{occ} von {def.residents}",
                    occ >= def.residents ? Good : Accent);
                Row("Wohnungen", $"{units}", null);
                if (market != null)
                {
                    Row("Miete je Wohnung", $"{Money(market.RentOf(b))}/Monat", null);
                    int coming = market.IncomingTo(b);
                    // People on their way in take priority; free places are only shown when nobody
                    // is moving in and the building is finished.
                    if (coming > 0) Row("Im Umzugswagen unterwegs", $"{coming} Personen", Accent);
                    else if (b.IsComplete && occ < def.residents)
                        Row("Freie Plätze", $"{def.residents - occ}", Good);
                }

                var list = citizens.ResidentsOf(b);
                // Average happiness and average rent burden use the same resident list. Rent
                // burden is green below 30 %, amber below 40 %, red from 40 % up.
                if (list.Count > 0)
                {
                    float m = 0f, rb = 0f;
                    foreach (var c in list) { m += c.Happiness; rb += c.RentBurden; }
                    Row("Zufriedenheit", $"{m / list.Count:0} %", Mood(m / list.Count));
                    Row("Mietbelastung", $"{rb / list.Count * 100f:0} %",
                        rb / list.Count < 0.30f ? Good : rb / list.Count < 0.40f ? Accent : Danger);
                    Section("Wer hier wohnt");
                    int shownPeople = 0;
                    foreach (var c in list)
                    {
                        // Lists at most 14 residents. The 15th pass adds a note instead, e.g. 20
                        // residents show 14 links and "… und 6 weitere".
                        if (shownPeople++ >= 14) { Note($"… und {list.Count - 14} weitere"); break; }
                        PersonLink(c);
                    }
                }
                else if (b.IsComplete)
                {
                    Note("Noch steht alles leer. Neue Bürger ziehen zu, wenn die Stadt attraktiv ist – ein Maklerbüro hilft.");
                }
            }

            // MARK: Gesundheit & Sicherheit

            var health = HealthSystem.Instance;
            float healthLoad = 0f;
            string healthText = health != null ? health.CapacityText(b, out healthLoad) : null;
            // The emergency services are only asked when the health system gave no text, so one
            // building shows at most one capacity block. The bar turns amber from 75 % load and
            // red from 95 %.
            if (healthText == null && World.EmergencyServices.Instance != null)
                healthText = World.EmergencyServices.Instance.CapacityText(b, out healthLoad);
            if (healthText != null)
            {
                Section("Kapazität");
                Note(healthText);
                Bar(healthLoad, healthLoad < 0.75f ? Good : (healthLoad < 0.95f ? Accent : Danger));
            }

            // MARK: Eigentümer
            var landlords = LandlordSystem.Instance;
            var owner = landlords != null ? landlords.OwnerOf(b) : null;
            // Owner details only appear for finished buildings. Reserves, residents' wish and the
            // purchase button are for other owners; renovation approval and the broker switch are
            // for buildings the mayor owns.
            if (owner != null && b.IsComplete)
            {
                Section("Eigentümer");
                Row("Vermieter", owner.Name, owner.IsMayor ? (Color?)Accent : null);
                if (!owner.IsMayor)
                {
                    Row("Rücklagen", Money(owner.Funds));
                    Row("Bewohner wünschen Ausbau", LandlordSystem.ResidentsWish(b) ? "ja" : "nein", null);
                    int price = Player.MayorLife.PriceOf(b);
                    // Buttons run the action and then call Refresh, so the new state shows at once
                    // instead of after the timer.
                    ActionButton($"Haus kaufen ({Money(price)})", () =>
                        { Player.MayorLife.Instance?.BuyHouse(b, false); Refresh(); });
                }
                else
                {
                    if (owner.PendingRenovation > 0)
                    {
                        Note("Die Bewohner wünschen eine Sanierung für " + Money(owner.PendingRenovation) + ".");
                        ActionButton("Sanierung freigeben und bezahlen", () =>
                            { landlords.ApproveRenovation(b); Refresh(); });
                    }
                    // The same button switches the broker on and off, based on the owner's current
                    // setting, and its label shows which way it will switch.
                    ActionButton(owner.UseBroker ? "Makler beauftragt ✓ – beenden"
                                                  : "Makler beauftragen (wählt Mieter, 1 Monatsmiete Provision)", () =>
                        { landlords.SetBroker(b, !owner.UseBroker); Refresh(); });
                }
            }

            // MARK: Geschäfte & Möbelhäuser
            {
                // Furniture stores get the business block even when they are not enterable shops,
                // but only enterable shops list their range of goods.
                bool isShopKind = Player.ShopVisit.Enterable(b);
                bool isFurniture = def.Role == BuildingRole.Moebelhaus;
                if (isShopKind || isFurniture)
                {
                    Section("Geschäft");
                    int month = GameClock.Instance != null ? GameClock.Instance.Month : 0;
                    if (!isFurniture) Row("Sortiment", Player.ShopVisit.KindName(b));
                    // Der Inhaber – macht das Geschäft wieder zu einem Teil
                    // der Stadt statt zu einer Statistikzeile.
                    var cs = CareerSystem.Instance;
                    var shopOwner = cs != null ? cs.OwnerOf(b) : null;
                    var ownerCit = shopOwner != null && CitizenSystem.Instance != null
                        ? CitizenSystem.Instance.ById(shopOwner.owner) : null;
                    if (shopOwner != null)
                        Row("Inhaber", $"{shopOwner.name} · {CareerSystem.HealthName(shopOwner.health)}",
                            shopOwner.health > 0.5f ? Good : shopOwner.health > 0.3f ? Accent : Danger);
                    if (ownerCit != null) PersonLink(ownerCit);
                    Row("Umsatz diesen Monat", Money(b.RevenueThisMonth(month)));
                    Row("Umsatz gesamt", Money(b.RevenueTotal));
                }
            }

            // MARK: Wohnung mieten
            {
                var m = HousingMarket.Instance;
                var ml = Player.MayorLife.Instance;
                // Renting is offered only for finished residential buildings that are not already
                // the player's home, and only while the market reports free space. The deposit
                // shown is two monthly rents.
                if (def.category == BuildCategory.Wohnen && def.residents > 0
                    && b.IsComplete && m != null && ml != null && ml.Home != b)
                {
                    int free = m.FreeSpace(b);
                    if (free > 0)
                    {
                        int rent = m.RentOf(b);
                        Section("Wohnung frei");
                        Row("Freie Wohnungen", free.ToString(), null);
                        ActionButton($"Wohnung mieten ({Money(rent)}/Monat, Kaution {Money(rent * 2)})",
                            () => { ml.RentHome(b); Refresh(); });
                    }
                }
            }

            // Residential buildings with jobs are left out here, so the job count only appears as
            // a tile for them.
            if (def.jobs > 0 && def.category != BuildCategory.Wohnen && citizens != null)
            {
                Section("Arbeit");
                int w = citizens.WorkersAt(b);
                Row("Beschäftigte", $"{w} von {def.jobs}", w >= def.jobs ? Good : Accent);
                if (w < def.jobs && b.IsComplete)
                    Note("Offene Stellen – Arbeitssuchende aus der Umgebung bewerben sich.");
            }

            if (def.studentCapacity > 0 && citizens != null)
            {
                Section("Bildung");
                Row("Belegte Plätze", $"{citizens.StudentsAt(b)} von {def.studentCapacity}");
            }

            // MARK: Betrieb

            Section("Betrieb");
            // Rows from here to the parking block have no heading of their own, so they join
            // "Betrieb" or, when shown, the "Zustand" block that opens in between.
            if (utilities != null && (def.residents > 0 || def.jobs > 0))
                Row("Wasser & Abwasser", utilities.IsServed(b) ? "angeschlossen" : "nicht versorgt",
                    utilities.IsServed(b) ? Good : Danger);
            if (utilities != null && UtilityNetwork.PowerDemandOf(b) > 0f)
                Row("Strom", utilities.IsPowered(b) ? "angeschlossen" : "kein Strom",
                    utilities.IsPowered(b) ? Good : Danger);
            if (def.powerProduction > 0)
                Row("Leistung jetzt", $"{UtilityNetwork.CurrentOutput(def):N0} von {def.powerProduction:N0}");
            if (def.Role == BuildingRole.Umspannwerk)
                Row("Durchleitung", $"bis {(def.capacity > 0 ? def.capacity : 4000):N0} aus dem Verbund");
            // Counts every power line with this building at either end.
            if (PowerGrid.IsEndpoint(b) && PowerGrid.Instance != null)
            {
                int lineCount = 0;
                foreach (var ln in PowerGrid.Instance.Lines)
                    if (ln.A == b || ln.B == b) lineCount++;
                Row("Stromleitungen", lineCount.ToString());
            }
            if (utilities != null && def.Role == BuildingRole.Abwasserauslass)
            {
                float poll = utilities.PollutionOf(b);
                Row("Ungeklärtes Abwasser", poll > 0f ? $"{poll:N0} – stinkt und verschmutzt das Wasser" : "keins (alles geklärt)",
                    poll > 0f ? Danger : Good);
            }
            if (def.Role == BuildingRole.Klaerwerk)
                Row("Reinigt", $"bis {def.sewageCapacity:N0} Abwasser");

            // MARK: Zustand & Reparatur
            var damage = DamageSystem.Instance;
            // Condition is red below 30 % here, while the tile turns red below 40 %.
            if (damage != null && b.IsComplete && def.kind == BuildingKind.Building)
            {
                Section("Zustand");
                var state = DamageSystem.StateOf(b.Condition);
                Row("Zustand", $"{DamageSystem.Name(state)} ({b.Condition * 100f:0} %)",
                    b.Condition > 0.7f ? Good : (b.Condition > 0.3f ? Accent : Danger));
                Bar(b.Condition, b.Condition > 0.7f ? Good : (b.Condition > 0.3f ? Accent : Danger));

                var repair = damage.RepairOf(b);
                var clk = GameClock.Instance;
                // A running repair replaces the cost and buttons; repair options only appear below
                // 98 % condition.
                if (repair != null)
                {
                    Row("Reparatur läuft",
                        $"{repair.Progress(clk != null ? clk.ElapsedDays : 0) * 100f:0} % · bezahlt von "
                        + (repair.Payer == DamageSystem.Payer.Stadt ? "der Stadt" : repair.Payer == DamageSystem.Payer.Buergermeister ? "Ihnen" : "dem Eigentümer"),
                        Accent);
                }
                else if (b.Condition < 0.98f)
                {
                    int cost = DamageSystem.RepairCost(b);
                    Row("Reparatur", $"{Money(cost)} · etwa {Mathf.CeilToInt(DamageSystem.RepairDays(b))} Tage");
                    if (state == ConditionState.Ruine)
                        Note("Ruine: unbewohnbar, wird ohne Reparatur nach 60 Tagen abgerissen.");

                    var landlordSystem = LandlordSystem.Instance;
                    bool isMayor = landlordSystem != null && landlordSystem.IsMayorOwned(b);
                    // City-paid repair is offered unless the politics system reports the mayor as
                    // ousted; without that system it is always offered.
                    bool free = Politics.PoliticsSystem.Instance == null || !Politics.PoliticsSystem.Instance.Ousted;

                    if (isMayor)
                        ActionButton($"Reparatur beauftragen – privat ({Money(cost)})",
                            () => { Toast(damage.Commission(b, DamageSystem.Payer.Buergermeister)); Refresh(); });
                    if (free)
                        ActionButton(DamageSystem.IsPublic(def)
                            ? $"Reparatur beauftragen ({Money(cost)} aus der Stadtkasse)"
                            : $"Sanierung auf Stadtkosten ({Money(cost)})",
                            () => { Toast(damage.Commission(b, DamageSystem.Payer.Stadt)); Refresh(); });
                    if (!DamageSystem.IsPublic(def) && !isMayor)
                        Note("Private Eigentümer reparieren meist selbst, sobald es nötig ist und sie das Geld haben.");
                }
            }

            // Charge is shown against capacity, with the size floored at 1 so a zero size cannot
            // divide by zero. It is green above 20 % of the size.
            if (utilities != null && UtilityNetwork.IsStorage(def))
            {
                float size = UtilityNetwork.StorageSize(def);
                float ch = utilities.ChargeOf(b);
                float flow = utilities.FlowOf(b);
                Row("Ladestand", $"{ch / Mathf.Max(1f, size) * 100f:0} % von {size:N0}",
                    ch > size * 0.2f ? Good : Danger);
                // Flow above +1 counts as charging and below -1 as feeding in, e.g. -250 reads
                // "speist 250 ein". Anything in between counts as idle.
                Row("Gerade", flow > 1f ? $"lädt mit {flow:N0}" : flow < -1f ? $"speist {-flow:N0} ein" : "wartet");
                Row("Leistung", $"{def.capacity:N0} für {UtilityNetwork.StorageHours(def):0} Stunden");
            }

            // MARK: Telekommunikation

            var tele = TelecomSystem.Instance;
            // Mobile and fibre rows are only for buildings with residents or more than three jobs.
            if (tele != null && (def.residents > 0 || def.jobs > 3) && def.kind != BuildingKind.Road)
            {
                var mobile = tele.MobileAt(b);
                // Any signal that is not "Gut" is shown in the danger colour, including the slow
                // one.
                Row("Handynetz", mobile == TelecomSystem.Signal.Gut ? "gut"
                    : (mobile == TelecomSystem.Signal.Langsam ? "langsam (Mast überlastet)" : "Funkloch"),
                    mobile == TelecomSystem.Signal.Gut ? Good : Danger);
                Row("Glasfaser", tele.HasInternet(b) ? "angeschlossen" : "kein Anschluss",
                    tele.HasInternet(b) ? Good : Danger);
            }
            if (tele != null && def.Role == BuildingRole.Funkmast)
                Row("Auslastung", $"{tele.LoadOf(b) * 100f:0} % · Reichweite 900 m",
                    tele.LoadOf(b) > 1.15f ? Danger : Good);

            // MARK: Parken

            if (def.Role == BuildingRole.Parkplatz || def.Role == BuildingRole.Parkhaus)
            {
                var parking = ParkingSystem.Instance;
                if (parking != null)
                {
                    int cap = ParkingSystem.CapacityOf(b);
                    int free = parking.FreeIn(b);
                    // Shows occupied spaces as capacity minus free spaces, e.g. 40 spaces with 12
                    // free read "28 von 40 belegt".
                    Row("Stellplätze", $"{cap - free} von {cap} belegt",
                        free > 0 ? Good : Danger);
                }
            }

            // MARK: Produktion

            var pr = Goods.ProductionSystem.Instance;
            // TryGet fills recipe, both stocks and the starved flag in one call; the input row is
            // left out for recipes without an input.
            if (pr != null && pr.TryGet(b, out var rec, out int inputStock, out int outputStock, out bool starved))
            {
                Section("Produktion");
                if (rec.Input.HasValue)
                    Row("Braucht", $"{rec.InputPerDay} {Goods.ProductionSystem.NameOf(rec.Input.Value)}/Tag · Lager {inputStock}",
                        starved ? Danger : Good);
                Row("Stellt her", $"{rec.OutputPerDay} {Goods.ProductionSystem.NameOf(rec.Output)}/Tag · Lager {outputStock}");
                Row("Wert", Money(Goods.ProductionSystem.PriceOf(rec.Output)) + " je Einheit im Export");
                if (starved) Row("Hinweis", "Es fehlt Nachschub – Lieferanten bauen oder Einkauf erlauben", Danger);
            }

            // MARK: Kultur

            var culture = World.CultureSystem.Instance;
            if (culture != null && World.CultureSystem.IsCulture(def.Role))
            {
                Section("Kultur");
                if (def.Role == BuildingRole.Theater)
                {
                    // The play and exhibition rows only appear while the culture system names one;
                    // other cultural roles get the fixed school-effect row.
                    if (culture.CurrentPlay != null) Row("Auf dem Spielplan", "„" + culture.CurrentPlay + "“");
                    Row("Auslastung", $"{culture.TheaterOccupancy * 100f:0} %",
                        culture.TheaterOccupancy > 0.6f ? Good : Danger);
                    Row("Wirkt im Umkreis", "1000 m");
                }
                else if (def.Role == BuildingRole.Museum)
                {
                    if (culture.CurrentExhibition != null) Row("Sonderausstellung", "„" + culture.CurrentExhibition + "“");
                    Row("Wirkt im Umkreis", "800 m");
                }
                else
                {
                    Row("Schüler im Umkreis", "500 m lernen besser · +1 Forschungspunkt/Monat");
                }
            }

            // MARK: Forschung

            if (def.Role == BuildingRole.Forschungsinstitut && ResearchSystem.Instance != null)
            {
                Section("Forschung");
                string cur = ResearchSystem.Instance.Current;
                // Without a current project the row asks the player to pick one and is shown in
                // red.
                Row("Forscht an", cur != null ? ResearchSystem.Find(cur).Name : "nichts – im Fenster „Entwicklung“ wählen",
                    cur != null ? Good : Danger);
                Row("Beitrag", $"{12} Forschungspunkte/Monat");
            }

            // MARK: Abfahrten

            var transit = TransitSystem.Instance;
            var station = transit != null ? transit.StopOf(b) : null;
            if (station != null)
            {
                Section("Abfahrten");
                // Up to six departures are requested. An ETA under 20 s reads "jetzt", under 60 s
                // in seconds, otherwise in whole minutes rounded up, e.g. 75 s becomes "in 2 min".
                // A line is red when its average delay is over 60.
                var nextUp = transit.NextDepartures(station, 6);
                if (nextUp.Count == 0) Row("Keine Linie", "hält hier noch nicht");
                foreach (var dep in nextUp)
                    Row($"{dep.line.Name} → {dep.toward}",
                        dep.eta < 20f ? "jetzt"
                            : (dep.eta < 60f ? $"in {dep.eta:0} s" : $"in {Mathf.CeilToInt(dep.eta / 60f)} min"),
                        dep.line.AverageDelay > 60f ? Danger : Good);
            }
            if (def.Role == BuildingRole.Rechenzentrum)
                Row("Einnahmen", Money(2600) + "/Monat · +50 % Glasfaser-Kapazität");

            if (def.foodProduction > 0)
                Row("Produziert Lebensmittel", $"{def.foodProduction}/Tag · Vorrat {b.GoodsStock}");
            if (def.foodDemand > 0)
            {
                Row("Ware im Regal", $"{b.GoodsStock} von {b.GoodsCapacity}",
                    b.GoodsStock > 0 ? Good : Danger);
                // The restock note appears once stock falls below 30 % of capacity, e.g. below 6
                // of 20.
                if (b.GoodsStock < b.GoodsCapacity * 0.3f)
                    Note("Nachschub kommt per Lkw von Bauernhöfen, Feldern und Weiden (Bereich Agrar) – sonst als Import über die Autobahn oder den Güterbahnhof. Ein eigenes Lager muss man nicht bauen.");
            }
            if (def.upkeep > 0) Row("Unterhalt", Money(def.upkeep) + "/Monat");

            // Added last, so in the footer the camera button sits below all other actions.
            ActionButton("Kamera hierhin", () => buildCamera?.SetFocus(b.transform.position));
        }

        // Bewohnte Häuser wachsen und zeigen, was noch fehlt.
        void ShowGrowth(PlacedBuilding b)
        {
            // Shows the level, a progress bar toward the next level and every need. The bar is
            // green when the next level can already be reached.
            var def = b.Definition;
            Section("Ausbau");
            Row("Stufe", $"{def.level} von 5 · Grundstück {def.lotSize} × {def.lotSize}", Accent);

            var needs = ZoneGrowth.Instance.NeedsOf(b);
            if (def.level < 5)
            {
                bool ok = ZoneGrowth.Instance.CanReach(b, def.level + 1);
                Bar(b.Growth, ok ? Good : Danger);
                // The note adds that the lot will grow when the next level is 3 or more on a 1×1
                // lot, or 5 on a lot smaller than 3, e.g. level 2 on lot 1 growing to 3.
                Note(ok
                    ? $"Alle Bedürfnisse erfüllt – wächst bald auf Stufe {def.level + 1}"
                      + (((def.level + 1 >= 3 && def.lotSize < 2) || (def.level + 1 >= 5 && def.lotSize < 3))
                         ? " und wird größer, wenn nebenan Platz ist." : ".")
                    : $"Für Stufe {def.level + 1} fehlt noch etwas (siehe unten).");
            }
            else
            {
                Note("Höchste Stufe erreicht.");
            }

            Section("Bedürfnisse");
            foreach (var n in needs)
            {
                // A need counts as due once its level is at or below the current level. Missing
                // due needs are red with a hint; needs that are not due yet are only dimmed.
                bool due = n.Level <= def.level;
                Row((n.Met ? "✓ " : "✗ ") + n.Name,
                    n.Met ? "erfüllt" : (due ? $"fehlt (ab Stufe {n.Level + 1})" : $"für Stufe {n.Level + 1}"),
                    n.Met ? Good : (due ? Danger : TextDim));
                if (!n.Met && due) Note("   → " + n.Hint);
            }
        }

        /// <summary>
        /// Fills title, subtitle and sections for one citizen. It reads the game day once and uses
        /// it for holidays, grief, career and debt checks.
        /// </summary>
        void ShowPerson(Citizen c)
        {
            var citizens = CitizenSystem.Instance;

            title.text = c.FullName;
            subtitle.text = $"{c.Age} Jahre · {c.Occupation}";
            // Without a game clock the day is 0, so every comparison with stored days uses day 0.
            int today = (int)(GameClock.Instance != null ? GameClock.Instance.ElapsedDays : 0f);
            if (c.IsAway(today)) subtitle.text += " · im Urlaub (" + c.Trip + ")";

            Section("Gerade");
            string where = c.Location != null && c.Location.Definition != null
                ? c.Location.Definition.displayName : "unterwegs";
            Row(ActivityName(c.Activity), where);
            // The street note only appears while the stored walker still carries this citizen, not
            // after selecting them through a link.
            if (walker != null && walker.Citizen == c)
                Note("Ist gerade zu Fuß auf der Straße unterwegs.");

            Section("Zufriedenheit");
            Bar(c.Happiness / 100f, Mood(c.Happiness));
            // A complaint only counts when the build menu has a name for it; otherwise "keine" is
            // shown.
            if (c.Complaint != null && BuildMenu.ComplaintNames.TryGetValue(c.Complaint, out var why))
                Row("Größte Sorge", why, Danger);
            else
                Row("Größte Sorge", "keine", Good);

            Section("Leben");
            if (c.Home != null) BuildingLink("Wohnt in", c.Home);
            if (c.Work != null) BuildingLink("Arbeitet bei", c.Work);
            if (c.School != null) BuildingLink(c.Stage == LifeStage.Student ? "Studiert an" : "Geht zur", c.School);
            Row("Einkommen", $"{Money(HousingMarket.IncomeOf(c))}/Monat");
            // Marital status is shown for adults and for anyone with a partner, even under 18.
            if (c.Age >= 18 || c.PartnerId != 0) Row("Familienstand", c.RelationName);
            var partner = citizens != null ? citizens.ById(c.PartnerId) : null;
            if (partner != null) PersonLink(partner);
            // An ongoing holiday takes priority. The last holiday is shown only when a trip day
            // was recorded, and turns red after more than 540 days.
            if (c.IsAway(today)) Row("Urlaub", $"{c.Trip} – noch {c.AwayUntil - today} Tage", Good);
            else if (c.LastTripDay != int.MinValue && c.Trip != null)
            {
                int since = today - c.LastTripDay;
                Row("Letzter Urlaub", $"{c.Trip}, vor {since} Tagen",
                    since > 540 ? Danger : TextDim);
            }
            if (c.GriefUntil > today) Note("Trauert gerade oder hat eine Trennung hinter sich.");

            // MARK: Karriere

            if (c.WantsJob)
            {
                Section("Karriere");
                var business = CareerSystem.Instance?.BusinessOf(c);
                if (business != null)
                {
                    Row("Selbstständig", business.name);
                    Row("Geschäft", CareerSystem.HealthName(business.health),
                        business.health > 0.5f ? Good : business.health > 0.3f ? Accent : Danger);
                    Bar(business.health, business.health > 0.5f ? Good : business.health > 0.3f ? Accent : Danger);
                    Row("Gewinn zuletzt", $"{Money(business.lastIncome)}/Monat");
                    // Months since founding use 30-day months and are at least 1, so a business
                    // founded 10 days ago reads "vor 1 Monaten".
                    Row("Gegründet", $"vor {Mathf.Max(1, (today - business.founded) / 30)} Monaten");
                    if (business.monthsInRed > 0)
                        Note($"Seit {business.monthsInRed} Monaten in den roten Zahlen – nach vier Monaten droht die Pleite.");
                }
                else if (c.Work != null)
                {
                    // The position text names the highest level possible at the current employer,
                    // through LevelWord.
                    Row("Position", c.LevelName + " (höchstens " + LevelWord(CareerSystem.MaxLevel(c, c.Work)) + " möglich)");
                    Row("Beim Arbeitgeber seit", Days(today - c.JobSince));
                }
                else if (c.UnemployedSince >= 0)
                {
                    // Unemployment counts as long-term from 360 days on, when it turns red.
                    Row("Arbeitslos seit", Days(today - c.UnemployedSince),
                        today - c.UnemployedSince > 360 ? Danger : Accent);
                    if (c.JobSearchUntil > today)
                        Note($"Schreibt Bewerbungen – frühestens in {c.JobSearchUntil - today} Tagen eine neue Stelle.");
                }
                Row("Berufserfahrung", $"{c.Experience.ToString("0.0", German)} Jahre");
                // Performance is rated very good above 0.70, good above 0.55 and average above
                // 0.40, otherwise weak. Only the last two share the dim and danger colours.
                Row("Leistung", c.Performance > 0.70f ? "sehr gut" : c.Performance > 0.55f ? "gut"
                    : c.Performance > 0.40f ? "durchschnittlich" : "schwach",
                    c.Performance > 0.55f ? Good : c.Performance > 0.40f ? TextDim : Danger);
                if (c.DebtUntil > today) Row("Privatinsolvenz", "noch " + Days(c.DebtUntil - today) + " – ein Viertel des Einkommens wird gepfändet", Danger);
            }

            if (c.Log != null && c.Log.Count > 0)
            {
                Section("Lebenslauf");
                // Walks the log backwards, so the last entry is shown first.
                for (int k = c.Log.Count - 1; k >= 0; k--)
                    Note($"{c.Log[k].date}   {c.Log[k].text}");
            }

            // MARK: Bildung

            Section("Bildung");
            // Grades use the German 1–6 scale, so lower is better: green up to 2.5, amber up to
            // 3.8, red above. A grade of 0 or below means none yet.
            if (c.Stage == LifeStage.Schulkind || c.Stage == LifeStage.Student)
            {
                Row("Zeugnis (Durchschnitt)", c.Grade > 0f ? $"{c.Grade.ToString("0.0", German)} – {GradeWord(c.Grade)}" : "noch keine Note",
                    c.Grade <= 0f ? TextDim : (c.Grade <= 2.5f ? Good : (c.Grade <= 3.8f ? Accent : Danger)));
            }
            // Graduation is only shown from age 19.
            if (c.Age >= 19) Row("Abschluss", c.EducationName);
            Row("Begabung", c.Talent > 0.70f ? "sehr begabt" : c.Talent > 0.57f ? "begabt"
                : c.Talent > 0.43f ? "durchschnittlich" : c.Talent > 0.30f ? "eher praktisch" : "tut sich schwer");
            if (c.Work != null && c.WantsJob)
            {
                // The job is rated underqualified when the citizen's highest possible job tier is
                // above the tier of the current workplace.
                int over = c.MaxJobTier - CitizenSystem.JobTier(c.Work.Definition);
                Row("Job", over > 0 ? "unter Qualifikation" : "passt zur Ausbildung",
                    over > 0 ? Danger : Good);
            }

            // MARK: Bedürfnisse & Mobilität

            Section("Bedürfnisse");
            // One row for each value of NeedKind, read from the needs array by the enum's number.
            foreach (NeedKind kind in System.Enum.GetValues(typeof(NeedKind)))
            {
                float v = c.Needs[(int)kind];
                Row(NeedName(kind), $"{v:0} %", Mood(v));
            }
            Row("Fahrzeug", c.Vehicle == Vehicle.Auto ? "eigenes Auto"
                : (c.Vehicle == Vehicle.Motorrad ? "eigenes Motorrad" : "keins – zu Fuß"));
            Row("Charakter", PersonalityName(c.Personality));
            if (c.Religious) Row("Glaube", "geht sonntags in den Gottesdienst");
            if (c.Green) Row("Einstellung", "umweltbewusst");

            if (citizens != null)
            {
                var list = citizens.HouseholdOf(c);
                // The heading holds the member count, which TabOf matches by prefix. Household
                // income adds up the income of every member.
                Section($"Haushalt ({list.Count} Personen)");
                int income = 0;
                foreach (var m in list) income += HousingMarket.IncomeOf(m);
                Row("Haushaltseinkommen", $"{Money(income)}/Monat");
                Row("Mietbelastung", $"{c.RentBurden * 100f:0} %",
                    c.RentBurden < 0.30f ? Good : c.RentBurden < 0.40f ? Accent : Danger);
                foreach (var m in list)
                    if (m != c) PersonLink(m);
            }

            // MARK: Politik

            var groups = CitizenSystem.GroupsOf(c);
            // The local groups is the citizen's flag set, not the groups field; each named group
            // whose flag is set gets listed.
            var inGroups = new List<string>();
            foreach (var pair in Politics.PolicyCatalog.GroupNames)
                if ((groups & pair.Group) != 0) inGroups.Add(pair.Name);
            if (inGroups.Count > 0 || vote != null)
            {
                Section("Politik");
                if (inGroups.Count > 0) Note("Gehört zu: " + string.Join(", ", inGroups));
                if (vote != null)
                {
                    // The player's own party has the id "du" and is green with "(Sie)"; any other
                    // party choice is shown in red.
                    foreach (var p in Politics.PolicyCatalog.Parties)
                        if (p.Id == vote) Row("Würde heute wählen", p.Id == "du" ? p.Name + " (Sie)" : p.Name,
                            p.Id == "du" ? Good : Danger);
                }
                else if (c.Age < 18) Note("Noch nicht wahlberechtigt.");
            }

            // Prefers the walker's position while it still carries this citizen, else the place
            // they are at. People with neither get no camera button.
            if (walker != null && walker.Citizen == c && walker.Transform != null)
                ActionButton("Kamera hierhin", () => buildCamera?.SetFocus(walker.Transform.position));
            else if (c.Location != null)
                ActionButton("Kamera hierhin", () => buildCamera?.SetFocus(c.Location.transform.position));
        }

        // MARK: - Baustein-Helfer

        void Section(string text)
        {
            // Starts a new tab block before the heading, so the heading and every following row up
            // to the next Section share one tab.
            StartGroup(TabOf(text));
            var label = Text(text, 11, TextDim, true);
            UiKit.Section(label);
            current.Add(label);
        }

        /// <summary>
        /// Caption on the left, value on the right. Both may shrink and the value wraps, so long
        /// texts stay within the window's width.
        /// </summary>
        void Row(string caption, string value, Color? color = null)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.marginTop = 1;
            UiKit.RowStyle(row);
            row.style.alignItems = Align.Center;
            row.style.minHeight = 22;
            var cap = Text(caption, 12, new Color(0.74f, 0.78f, 0.85f));
            cap.style.flexShrink = 1;
            cap.style.marginRight = 10;
            row.Add(cap);
            var val = Text(value, 13, color ?? Color.white, true);
            val.style.unityTextAlign = TextAnchor.MiddleRight;
            val.style.whiteSpace = WhiteSpace.Normal;
            val.style.flexShrink = 1;
            row.Add(val);
            // Target opens an overview block when no section has been started yet.
            Target.Add(row);
        }

        void Note(string text)
        {
            // Notes wrap over several lines and use the dim colour; they go into the current block
            // like rows.
            var label = Text(text, 12, TextDim);
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.marginTop = 4;
            Target.Add(label);
        }

        /// <summary>
        /// Draws a bar with the value as a fraction and a percentage label below it, e.g. 0.8 fills
        /// 80 % and reads "80 %".
        /// </summary>
        void Bar(float value, Color color)
        {
            var back = new VisualElement();
            back.style.height = 10;
            back.style.marginTop = 4;
            back.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
            Radius(back, 4);
            var fill = new VisualElement();
            fill.style.height = 10;
            // The fill width is clamped to 0–100 %, but the label uses the raw value, so 1.2 shows
            // a full bar labelled "120 %".
            fill.style.width = Length.Percent(Mathf.Clamp01(value) * 100f);
            fill.style.backgroundColor = color;
            Radius(fill, 4);
            back.Add(fill);
            Target.Add(back);
            var pct = Text($"{value * 100f:0} %", 12, color, true);
            pct.style.marginTop = 2;
            Target.Add(pct);
        }

        void PersonLink(Citizen c)
        {
            // Clicking selects that citizen without a walker, so no marker appears for them.
            var btn = LinkButton($"{c.FullName}, {c.Age} – {c.Occupation}", () => SelectPerson(c));
            var dot = new VisualElement();
            dot.style.width = 8; dot.style.height = 8;
            dot.style.marginRight = 6;
            dot.style.backgroundColor = Mood(c.Happiness);
            Radius(dot, 4);
            // The button lays out its content in a row, so the dot inserted first sits left of the
            // name; its colour follows the person's happiness.
            btn.Insert(0, dot);
            Target.Add(btn);
        }

        void BuildingLink(string caption, PlacedBuilding target)
        {
            // Links replace the current selection with the target building through SelectBuilding.
            var btn = LinkButton(caption + ": " + target.Definition.displayName,
                () => SelectBuilding(target));
            Target.Add(btn);
        }

        /// <summary>
        /// Shared style for person and building links: flat, left-aligned, wrapping text and no
        /// borders.
        /// </summary>
        static Button LinkButton(string text, System.Action onClick)
        {
            var b = new Button(onClick) { text = text };
            b.style.flexDirection = FlexDirection.Row;
            b.style.alignItems = Align.Center;
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            b.style.backgroundColor = new Color(1f, 1f, 1f, 0.04f);
            b.style.color = Color.white;
            b.style.fontSize = 12;
            b.style.marginLeft = 0; b.style.marginRight = 0; b.style.marginTop = 2;
            b.style.borderLeftWidth = b.style.borderRightWidth =
                b.style.borderTopWidth = b.style.borderBottomWidth = 0;
            b.style.whiteSpace = WhiteSpace.Normal;
            Radius(b, 5);
            return b;
        }

        // Kurze Rückmeldung, die beim nächsten Auffrischen im Fuß des Fensters erscheint.
        void Toast(string text)
        {
            // Empty messages are ignored. Otherwise the text stays for 5 unscaled seconds and only
            // appears with the next Refresh.
            if (string.IsNullOrEmpty(text)) return;
            flash = text;
            flashUntil = Time.unscaledTime + 5f;
        }

        void ActionButton(string text, System.Action onClick)
        {
            // Buttons go to the footer, not the current tab block, so they stay visible on every
            // tab.
            var b = new Button(onClick) { text = text };
            // The first footer element gets a 12 px gap and later ones 6 px; a shown hint counts
            // as the first element.
            b.style.marginTop = footer.childCount == 0 ? 12 : 6;
            b.style.minHeight = 30;
            b.style.whiteSpace = WhiteSpace.Normal;
            b.style.marginLeft = 0; b.style.marginRight = 0;
            b.style.backgroundColor = new Color(0.22f, 0.26f, 0.33f, 1f);
            b.style.color = Color.white;
            b.style.borderLeftWidth = b.style.borderRightWidth =
                b.style.borderTopWidth = b.style.borderBottomWidth = 0;
            Radius(b, 6);
            footer.Add(UiKit.Hover(b));
        }

        static Label Text(string text, int size, Color color, bool bold = false)
        {
            // Labels ignore the pointer, so clicks on text reach the element below, such as a link
            // button.
            return new Label(text)
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    fontSize = size, color = color,
                    unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal,
                    marginLeft = 0, marginRight = 0, marginTop = 0, marginBottom = 0,
                    paddingLeft = 0, paddingRight = 0, paddingTop = 0, paddingBottom = 0
                }
            };
        }

        static void Radius(VisualElement e, float r)
        {
            // Sets the same radius on all four corners.
            e.style.borderTopLeftRadius = r; e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r; e.style.borderBottomRightRadius = r;
        }

        // MARK: - Formatierung

        static string GradeWord(float g)
        {
            // Maps the German grade scale with 0.5 bounds, e.g. 2.4 is "gut" and 2.5
            // "befriedigend"; 5.5 and above is "ungenügend".
            if (g < 1.5f) return "sehr gut";
            if (g < 2.5f) return "gut";
            if (g < 3.5f) return "befriedigend";
            if (g < 4.5f) return "ausreichend";
            if (g < 5.5f) return "mangelhaft";
            return "ungenügend";
        }

        /// <summary>
        /// Any kind not listed, including ones added later, is shown as "Versorgung".
        /// </summary>
        static string NeedName(NeedKind k)
        {
            switch (k)
            {
                case NeedKind.Wohnen: return "Wohnen";
                case NeedKind.Arbeit: return "Arbeit";
                case NeedKind.Bildung: return "Bildung";
                case NeedKind.Gesundheit: return "Gesundheit";
                case NeedKind.Sicherheit: return "Sicherheit";
                case NeedKind.Freizeit: return "Freizeit";
                default: return "Versorgung";
            }
        }

        /// <summary>
        /// The thresholds are on a 0–100 scale: above 65 is good, above 45 amber, else red, e.g. 50
        /// comes out amber.
        /// </summary>
        static Color Mood(float happiness)
        {
            if (happiness > 65f) return Good;
            if (happiness > 45f) return Accent;
            return Danger;
        }

        /// <summary>
        /// All money text goes through the game settings, so the format is the same everywhere.
        /// </summary>
        static string Money(int value)
        {
            return GameSettings.Money(value);
        }

        /// <summary>
        /// Only three categories have their own names; the rest show the enum name as written.
        /// </summary>
        static string CategoryName(BuildCategory c)
        {
            switch (c)
            {
                case BuildCategory.Dienste: return "Öffentliche Dienste";
                case BuildCategory.Versorgung: return "Versorgung";
                case BuildCategory.Landwirtschaft: return "Landwirtschaft";
                default: return c.ToString();
            }
        }

        /// <summary>
        /// Activities not listed fall back to their enum name.
        /// </summary>
        static string ActivityName(Activity a)
        {
            switch (a)
            {
                case Activity.Zuhause: return "Zu Hause";
                case Activity.Schlafen: return "Schläft";
                case Activity.Arbeit: return "Bei der Arbeit";
                case Activity.Schule: return "In Schule/Kita/Uni";
                case Activity.Freizeit: return "Freizeit";
                case Activity.Nachtleben: return "Im Nachtleben";
                case Activity.Gottesdienst: return "Im Gottesdienst";
                case Activity.Krankenhaus: return "Liegt im Krankenhaus";
                case Activity.Urlaub: return "Im Urlaub";
                default: return a.ToString();
            }
        }

        /// <summary>
        /// Levels 1 to 3 have names; 0 and any other value read "Einsteiger".
        /// </summary>
        static string LevelWord(int level)
        {
            switch (level) { case 1: return "Fachkraft"; case 2: return "Teamleitung"; case 3: return "Führungskraft"; }
            return "Einsteiger";
        }

        /// <summary>
        /// Under 60 days counts days, with negatives shown as 0. Under 720 it counts whole 30-day
        /// months, e.g. 400 is "13 Monaten"; above that whole 360-day years, e.g. 800 is "2
        /// Jahren".
        /// </summary>
        static string Days(int days)
        {
            if (days < 60) return $"{Mathf.Max(0, days)} Tagen";
            if (days < 720) return $"{days / 30} Monaten";
            return $"{days / 360} Jahren";
        }

        /// <summary>
        /// Any personality not listed reads "freundlich".
        /// </summary>
        static string PersonalityName(Personality p)
        {
            switch (p)
            {
                case Personality.Gespraechig: return "gesprächig";
                case Personality.Schuechtern: return "schüchtern";
                case Personality.Grantig: return "grantig";
                default: return "freundlich";
            }
        }
    }
}
