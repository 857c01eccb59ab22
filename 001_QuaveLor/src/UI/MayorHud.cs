/*
 * Runs the mayor's walk-mode HUD: a prompt line for the building nearby, a timed toast line, and a
 * phone panel with seven tabs built from the game's singletons. Update builds the UI lazily once
 * the UIDocument root has children. Each frame it then hides the HUD outside walk mode, toggles
 * the phone with H or Esc, and recomputes the prompt; ShopPrompt both chooses that text and acts
 * on E, F and R presses. Opening the phone frees the cursor and sets
 * ThirdPersonCamera.InputBlocked, and closing it or driving somewhere undoes this. Tab buttons set
 * tab and call Refresh, which clears body and redraws it; Refresh also reruns about once a second
 * while the phone is shown, and every action button calls it after changing state.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Cameras;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Politics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>Schrittmodus-Anzeige: Prompts für Tür/Einkaufen und das Bürgermeister-Handy (H).</summary>
    [RequireComponent(typeof(UIDocument))]
    public class MayorHud : MonoBehaviour
    {
        static readonly System.Globalization.CultureInfo German = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        /// <summary>
        /// Panel is the background of boxes made by Box; Accent colours the toast, phone title and
        /// highlighted rows; Dim, Good and Bad colour hints and status rows.
        /// </summary>
        static readonly Color Panel = new Color(0.07f, 0.09f, 0.12f, 0.92f), Accent = new Color(0.98f, 0.78f, 0.32f);
        static readonly Color Dim = new Color(0.7f, 0.74f, 0.8f), Good = new Color(0.45f, 0.85f, 0.45f), Bad = new Color(0.9f, 0.32f, 0.28f);

        /// <summary>
        /// Reach in metres for doors and flats found by BuildingInFront; it is measured to the
        /// nearest point of a building's footprint, not to its centre.
        /// </summary>
        const float InteractRange = 4f;

        [SerializeField] ViewModeManager viewModes;
        [SerializeField] MayorController mayor;
        [SerializeField] GameClock clock;
        /// <summary>
        /// phone is the panel, tabs holds the tab buttons and body is the ScrollView content that
        /// Refresh empties and refills.
        /// </summary>
        VisualElement phone, body, tabs;
        Label prompt, toast;
        /// <summary>
        /// Name of the active tab; Refresh switches on this exact German string, so the tab names
        /// in Build and the cases in Refresh must match.
        /// </summary>
        string tab = "Übersicht";
        /// <summary>
        /// refresh counts down to the next automatic phone redraw; toastUntil is the unscaled time
        /// at which the toast line hides again.
        /// </summary>
        float refresh, toastUntil;
        PlacedBuilding nearShop;
        /// <summary>
        /// A missing ViewModeManager counts as walk mode, so the HUD still works without one.
        /// </summary>
        bool Walking => viewModes == null || viewModes.Mode == ViewMode.Walk;

        void Start()
        {
            // Toast is subscribed to the Message events of whichever of these four singletons
            // exist when Start runs.
            if (MayorLife.Instance != null) MayorLife.Instance.Message += Toast;
            if (MayorHome.Instance != null) MayorHome.Instance.Message += Toast;
            if (LandlordSystem.Instance != null) LandlordSystem.Instance.Message += Toast;
            if (ShopVisit.Instance != null) ShopVisit.Instance.Message += Toast;
        }

        /// <summary>
        /// Creates every element once; Update calls it until prompt is set, so an early return here
        /// just means another try next frame.
        /// </summary>
        void Build()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            // Returning while the root is null or empty keeps prompt null, which makes Update
            // retry Build on the next frame.
            if (root == null || root.childCount == 0) return;

            prompt = Text("", 15, Color.white, true);
            prompt.style.position = Position.Absolute;
            // Sits 150 px above the bottom, stretched across the screen by left and right 0 so
            // that the centred text lines up in the middle.
            prompt.style.bottom = 150;
            prompt.style.left = 0;
            prompt.style.right = 0;
            prompt.style.unityTextAlign = TextAnchor.MiddleCenter;
            root.Add(prompt);

            toast = Text("", 14, Accent, true);
            toast.style.position = Position.Absolute;
            toast.style.top = 152;
            toast.style.left = 0;
            toast.style.right = 0;
            toast.style.unityTextAlign = TextAnchor.MiddleCenter;
            // Normal wrapping lets long messages from the subscribed systems break over several
            // lines instead of being cut off.
            toast.style.whiteSpace = WhiteSpace.Normal;
            root.Add(toast);

            // Box sets left 0; the next line switches left back to Auto so that right 24 anchors
            // the phone to the right edge.
            phone = Box(root, 0, 0, 440);
            phone.style.left = StyleKeyword.Auto;
            phone.style.right = 24;
            phone.style.top = 90;
            phone.style.maxHeight = Length.Percent(78);
            // The phone starts hidden; Update's H handling and OpenPhone are what show it.
            phone.style.display = DisplayStyle.None;
            UiKit.Window(phone);
            phone.Add(Text(GameSettings.T("📱 Handy"), 17, Accent, true));

            tabs = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, marginTop = 6 } };
            foreach (var name in new[] { "Übersicht", "Wohnen", "Arbeit", "Politik", "Auto", "Immobilien", "Möbel" })
            {
                // Each button's click handler keeps its own tab name in n.
                string n = name;
                var t = Button(GameSettings.T(name), () => { tab = n; Refresh(); });
                t.style.marginRight = 4;
                tabs.Add(t);
            }
            phone.Add(tabs);
            // flexShrink 1 lets the scroll view shrink inside the phone's 78 % max height, so long
            // tab contents scroll instead of overflowing.
            var scroll = new ScrollView { style = { marginTop = 8, flexShrink = 1 } };
            body = scroll.contentContainer;
            phone.Add(scroll);
        }

        /// <summary>
        /// Makes an absolutely positioned, rounded panel with padding, adds it to root and returns
        /// it so the caller can adjust its position further.
        /// </summary>
        VisualElement Box(VisualElement root, float left, float top, float width)
        {
            var box = new VisualElement();
            box.AddToClassList("blocks-input");
            box.style.position = Position.Absolute;
            box.style.left = left;
            box.style.top = top;
            box.style.width = width;
            box.style.backgroundColor = Panel;
            box.style.paddingLeft = 12;
            box.style.paddingRight = 12;
            box.style.paddingTop = 10;
            box.style.paddingBottom = 10;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius = box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 10;
            root.Add(box);
            return box;
        }

        /// <summary>
        /// Label factory; PickingMode.Ignore lets clicks pass through the text to whatever is
        /// underneath.
        /// </summary>
        static Label Text(string t, int size, Color c, bool bold = false)
        {
            return new Label(t)
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    fontSize = size, color = c,
                    unityFontStyleAndWeight = bold ? UnityEngine.FontStyle.Bold : UnityEngine.FontStyle.Normal,
                    whiteSpace = WhiteSpace.Normal, marginTop = 1
                }
            };
        }

        /// <summary>
        /// Flat, borderless button; the result of UiKit.Hover is what gets returned and added to
        /// the UI.
        /// </summary>
        static Button Button(string t, System.Action click)
        {
            var button = new Button(click) { text = t };
            button.style.backgroundColor = new Color(0.22f, 0.26f, 0.33f);
            button.style.color = Color.white;
            button.style.borderLeftWidth = button.style.borderRightWidth = button.style.borderTopWidth = button.style.borderBottomWidth = 0;
            button.style.marginTop = 3;
            return UiKit.Hover(button);
        }

        /// <summary>
        /// Messages that arrive before Build has run are dropped, because toast is still null.
        /// </summary>
        void Toast(string text)
        {
            if (toast == null) return;
            toast.text = text;
            // The display time scales with the messageDuration setting, for example 1 gives 5
            // seconds and 2 gives 10; unscaled time keeps it running while game time is paused.
            toastUntil = Time.unscaledTime + 5f * GameSettings.Data.messageDuration;
        }

        void Update()
        {
            if (prompt == null) Build();
            if (prompt == null) return;
            MayorLife life = MayorLife.Instance;
            // The prompt, the phone keys and the shop keys only work in walk mode and only while a
            // MayorLife instance exists.
            bool show = Walking && life != null;
            prompt.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            // The toast's visibility is checked on every frame, including outside walk mode, so a
            // running toast still fades on time there.
            toast.style.display = Time.unscaledTime < toastUntil ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show)
            {
                // Leaving walk mode frees the camera input; the cursor stays free for build mode.
                if (phone.style.display != DisplayStyle.None) ThirdPersonCamera.InputBlocked = false;
                phone.style.display = DisplayStyle.None;
                return;
            }
            var keyboard = Keyboard.current;
            // Esc schließt das geöffnete Handy – die Pause darunter bleibt zu.
            bool escClosed = phone.style.display != DisplayStyle.None && keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
            if (escClosed) EscapeKey.Consume();
            // H toggles the phone. Esc can only close it, since escClosed needs the phone open.
            // Neither works while the map or the pause menu is open.
            if (((keyboard != null && keyboard.hKey.wasPressedThisFrame) || escClosed) && !NavigationHud.MapOpen && !PauseMenu.IsOpen)
            {
                // open is true when the phone was hidden, so a single flag drives showing it,
                // unlocking and showing the cursor, and blocking camera input.
                bool open = phone.style.display == DisplayStyle.None;
                if (open) UiKit.Open(phone); else phone.style.display = DisplayStyle.None;
                if (open) Refresh();
                Cursor.lockState = open ? CursorLockMode.None : CursorLockMode.Locked;
                Cursor.visible = open;
                ThirdPersonCamera.InputBlocked = open;
            }
            // A prompt from MayorHome takes priority; ShopPrompt, and so its E, F and R handling,
            // only runs when MayorHome offers none.
            prompt.text = (MayorHome.Instance != null && MayorHome.Instance.Prompt != null) ? MayorHome.Instance.Prompt : ShopPrompt(keyboard);
            // Refresh resets refresh to 1, so while the phone is displayed its content is rebuilt
            // about every second of real time.
            if ((refresh -= Time.unscaledDeltaTime) <= 0f && phone.style.display == DisplayStyle.Flex) Refresh();
        }

        /// <summary>
        /// Works out the walk-mode prompt in order: inside a shop, then near a furniture store,
        /// then facing a shop door, then facing a flat to rent. It acts on that frame's key presses
        /// in the same pass.
        /// </summary>
        string ShopPrompt(Keyboard keyboard)
        {
            if (ShopVisit.Instance != null && ShopVisit.Instance.Inside) return ShopVisit.Instance.Prompt ?? "";
            MayorLife life = MayorLife.Instance;
            // Nothing is offered without a mayor, without MayorLife, or while the mayor is inside
            // their own home.
            if (mayor == null || life == null || (MayorHome.Instance != null && MayorHome.Instance.Inside)) return "";

            // NearBuilding caps the range at 6 m and ignores facing, so a furniture store within 6
            // m in any direction wins over doors and flats.
            PlacedBuilding moebelhaus = NearBuilding(BuildingRole.Moebelhaus, 14f);
            if (moebelhaus != null)
            {
                // E opens the phone straight on the furniture tab, where Furniture lists the
                // catalogue while the store is still near.
                if (keyboard != null && keyboard.eKey.wasPressedThisFrame) { tab = "Möbel"; OpenPhone(); }
                return "Möbelhaus: E = Katalog öffnen (jedes Möbelstück ist eine Kiste)";
            }
            // nearShop is cleared every frame and only set again when the building in front can be
            // entered.
            nearShop = null;
            // Candidates are enterable shops, or residential buildings with resident slots other
            // than the mayor's current home, within 4 m and roughly in front.
            PlacedBuilding wall = BuildingInFront(b => ShopVisit.Enterable(b) || (b.Definition.category == BuildCategory.Wohnen && b.Definition.residents > 0 && b != life.Home), InteractRange, true);
            if (wall != null && ShopVisit.Enterable(wall)) nearShop = wall;
            PlacedBuilding home = wall;
            if (nearShop != null)
            {
                // Food is sold when the building has food demand or is a kiosk; only then does F
                // work and appear in the prompt.
                bool sells = nearShop.Definition.foodDemand > 0 || ShopVisit.KindOf(nearShop) == ShopVisit.ShopKind.Kiosk;
                if (keyboard != null && keyboard.eKey.wasPressedThisFrame && ShopVisit.Instance != null) ShopVisit.Instance.Enter(nearShop);
                if (sells && keyboard != null && keyboard.fKey.wasPressedThisFrame)
                {
                    life.EatOut();
                    // Eating out credits the shop with the same 14 that the prompt shows as the
                    // price.
                    ShopVisit.AddRevenue(nearShop, 14);
                }
                return nearShop.Definition.displayName + " (" + ShopVisit.KindName(nearShop) + "): E = betreten"
                    + (sells ? " · F = etwas essen (" + GameSettings.Money(14) + ")" : "");
            }
            HousingMarket market = HousingMarket.Instance;
            // Only reached when the building in front is a residential one that cannot be entered,
            // because an enterable building has already returned as a shop.
            if (home != null && market != null)
            {
                int free = market.FreeSpace(home);
                if (free <= 0) return home.Definition.displayName + ": keine Wohnung frei";
                int rent = market.RentOf(home);
                if (keyboard != null && keyboard.rKey.wasPressedThisFrame) life.RentHome(home);
                // The deposit shown is two monthly rents, for example rent 450 gives a deposit of
                // 900; R calls RentHome with that building.
                return $"{home.Definition.displayName}: {free} {(free == 1 ? "Wohnung" : "Wohnungen")} frei · R = mieten ({GameSettings.Money(rent)}/Monat, Kaution {GameSettings.Money(rent * 2)})";
            }
            return "";
        }

        /// <summary>
        /// Mathf.Min caps the range at 6 m, so the 14 m passed by callers gives an effective 6 m;
        /// facing is not required.
        /// </summary>
        PlacedBuilding NearBuilding(BuildingRole role, float range) => BuildingInFront(x => x.Definition.Role == role, Mathf.Min(range, 6f), false);

        /// <summary>Waagerechter Abstand vom Punkt zur Grundfläche des Gebäudes; closest ist der nächste Punkt
        /// auf dieser Fläche (liegt der Punkt innerhalb, ist der Abstand 0).</summary>
        static float WallDistance(PlacedBuilding b, Vector3 p, out Vector3 closest)
        {
            // FootprintMeters.x spans local x and FootprintMeters.y spans local z, so the point is
            // clamped in the building's own frame.
            var half = b.Definition.FootprintMeters * 0.5f;
            Vector3 local = b.transform.InverseTransformPoint(p);
            // For example, with an unscaled 10 × 20 m footprint, a local point (8, y, 3) clamps to
            // (5, y, 3), 3 m from the wall; a point inside stays as it is, giving 0.
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), local.y,
                Mathf.Clamp(local.z, -half.y, half.y));
            closest = b.transform.TransformPoint(clamped);
            Vector3 delta = closest - p;
            // Height is dropped so that only horizontal distance counts, wherever the mayor stands
            // vertically.
            delta.y = 0;
            return delta.magnitude;
        }

        /// <summary>Nächstes fertiges Gebäude in Reichweite, das den Filter erfüllt. Mit needFacing muss es ab
        /// 1,2 m Abstand innerhalb von 70° voraus liegen.</summary>
        PlacedBuilding BuildingInFront(System.Func<PlacedBuilding, bool> filter, float range, bool needFacing = true)
        {
            if (mayor == null) return null;
            Vector3 pos = mayor.transform.position;
            Vector3 forward = mayor.transform.forward;
            forward.y = 0;
            PlacedBuilding best = null;
            float bestScore = float.MaxValue;
            // Picks the lowest score rather than the smallest distance, so a building slightly
            // farther away but straight ahead can win over a closer one off to the side.
            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null || b.Definition.kind != BuildingKind.Building) continue;
                // A cheap pre-filter on squared centre distance (90 m) skips the footprint maths
                // for buildings far away.
                if ((b.transform.position - pos).sqrMagnitude > 90f * 90f) continue;
                float distance = WallDistance(b, pos, out Vector3 closest);
                if (distance > range) continue;
                if (!filter(b)) continue;
                Vector3 to = closest - pos;
                to.y = 0;
                // Below 0.1 m, or when standing inside the footprint, the direction is not
                // reliable, so the angle counts as 0.
                float angle = to.sqrMagnitude > 0.01f ? Vector3.Angle(forward, to) : 0;
                // Within 1.2 m of a wall, any direction counts, so a mayor pressed against a
                // building still finds it even when turned away.
                if (needFacing && distance > 1.2f && angle > 70f) continue;
                // Each degree weighs 0.02 m. For example, 2 m at 50° scores 3.0 and 2.5 m at 0°
                // scores 2.5, so the second one is chosen.
                float score = distance + angle * 0.02f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = b;
                }
            }
            return best;
        }

        /// <summary>
        /// Shows the phone the same way the H key does; ShopPrompt uses it after setting the tab.
        /// </summary>
        void OpenPhone()
        {
            UiKit.Open(phone);
            Refresh();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            ThirdPersonCamera.InputBlocked = true;
        }

        void Refresh()
        {
            // The countdown is reset before the null checks, so Update's automatic redraw keeps
            // waiting a second even when nothing can be drawn.
            refresh = 1f;
            if (body == null) return;
            // Each redraw starts from an empty body; buttons are rebuilt with fresh closures over
            // the current state.
            body.Clear();
            MayorLife life = MayorLife.Instance;
            if (life == null) return;
            // A tab name that matches no case leaves body empty.
            switch (tab)
            {
                case "Übersicht": Overview(life); break;
                case "Wohnen": Housing(life); break;
                case "Arbeit": Work(life); break;
                case "Politik": PoliticsTab(); break;
                case "Auto": Car(life); break;
                case "Immobilien": Properties(life); break;
                case "Möbel": Furniture(life); break;
            }
        }

        void Row(string text, Color? c = null) => body.Add(Text(text, 13, c ?? Color.white));

        /// <summary>
        /// Section headings are upper-cased, smaller, dimmed, bold and spaced 10 px from the rows
        /// above.
        /// </summary>
        void Head(string text)
        {
            Label label = Text(text.ToUpperInvariant(), 11, Dim, true);
            label.style.marginTop = 10;
            body.Add(label);
        }

        void Overview(MayorLife life)
        {
            Head("Finanzen");
            Row("Kontostand: " + GameSettings.Money(life.Wallet));
            Row("Einkommen: " + GameSettings.Money(life.MonthlyIncome) + " im Monat" + (life.Job == MayorJob.Buergermeister ? " (Bürgermeistergehalt " + GameSettings.Money(life.NetSalary) + " netto)" : ""));
            // Rent is shown only when the mayor has a home they do not own.
            if (!life.HomeOwned && life.Home != null) Row("Miete: " + GameSettings.Money(life.HomeRent) + " im Monat");
            Head("Familie");
            // A SpouseId of 0 or more counts as married; a negative value means single.
            Row(life.SpouseId >= 0 ? "Verheiratet mit " + life.SpouseName : "Ledig – flirten Sie im Gespräch mit Bürgern (E).");
            Head("Vorräte");
            Row($"{life.Groceries} × Lebensmittel, {life.Drinks} × Getränke");
            Head("Tipp");
            Row("Wenn Sie in der Bauansicht sind, lebt der Bürgermeister von selbst: er schläft, isst, arbeitet und kauft ein.", Dim);
        }

        void Housing(MayorLife life)
        {
            HousingMarket market = HousingMarket.Instance;
            if (market == null) return;
            if (life.Home != null) Row("Sie wohnen im " + life.Home.Definition.displayName + " (" + (life.HomeOwned ? "Eigentum" : "Miete " + GameSettings.Money(life.HomeRent)) + ").", Accent);
            Head("Wohnungen zur Miete (Kaution: 2 Monatsmieten)");
            // Offered flats have at least one free unit and exclude the current home; they are
            // sorted by rent, cheapest first, and at most six are shown.
            List<PlacedBuilding> flats = new List<PlacedBuilding>();
            foreach (PlacedBuilding b in CityStats.Homes)
            {
                if (b == null) continue;
                if (market.FreeSpace(b) >= 1 && b != life.Home) flats.Add(b);
            }
            flats.Sort((a, b) => market.RentOf(a).CompareTo(market.RentOf(b)));
            if (flats.Count == 0) Row("Gerade ist keine Wohnung frei.", Dim);
            for (int i = 0; i < flats.Count && i < 6; i++)
            {
                PlacedBuilding flat = flats[i];
                // The click passes the captured building to RentHome and then redraws, so the list
                // reflects the new home and free space.
                body.Add(Button(flat.Definition.displayName + " – " + GameSettings.Money(market.RentOf(flat)) + " im Monat · mieten", () =>
                {
                    life.RentHome(flat);
                    Refresh();
                }));
            }
            Head("Häuser zu kaufen (Sie werden Vermieter)");
            LandlordSystem landlords = LandlordSystem.Instance;
            List<PlacedBuilding> houses = new List<PlacedBuilding>();
            foreach (PlacedBuilding b in CityStats.Homes)
            {
                if (b == null) continue;
                // Every residential building not already owned by the mayor is offered; without a
                // LandlordSystem none count as owned.
                bool mine = landlords != null && landlords.IsMayorOwned(b);
                if (!mine) houses.Add(b);
            }
            houses.Sort((a, b) => MayorLife.PriceOf(a).CompareTo(MayorLife.PriceOf(b)));
            for (int i = 0; i < houses.Count && i < 6; i++)
            {
                PlacedBuilding house = houses[i];
                body.Add(Button(house.Definition.displayName + " – " + GameSettings.Money(MayorLife.PriceOf(house)) + " · kaufen und einziehen", () =>
                {
                    // BuyHouse is called with true, matching the button's "buy and move in" label.
                    life.BuyHouse(house, true);
                    Refresh();
                }));
            }
            if (houses.Count == 0) Row("Noch keine Wohnhäuser in der Stadt.", Dim);
        }

        void Work(MayorLife life)
        {
            Row(life.Job == MayorJob.Buergermeister
                ? "Sie sind Bürgermeister. Das Gehalt kommt monatlich aus der Stadtkasse."
                : life.Job == MayorJob.Angestellt
                    ? "Sie arbeiten bei „" + life.Workplace?.Definition.displayName + "“ für " + GameSettings.Money(life.JobWage) + " netto."
                    : "Sie sind arbeitslos.", life.Job == MayorJob.Arbeitslos ? Bad : Color.white);
            // Mayors see no job market; employed and unemployed players both get the list of open
            // jobs, and employed ones also get a quit button.
            if (life.Job == MayorJob.Buergermeister) return;
            if (life.Job == MayorJob.Angestellt)
                body.Add(Button("Kündigen", () => { life.QuitJob(); Refresh(); }));
            Head("Freie Stellen");
            // OpenJobs is asked for at most six vacancies; the wage shown comes from WageFor for
            // each building.
            List<PlacedBuilding> jobs = life.OpenJobs(6);
            if (jobs.Count == 0) Row("Zurzeit gibt es keine freie Stelle in der Stadt.", Dim);
            foreach (PlacedBuilding job in jobs)
            {
                PlacedBuilding place = job;
                body.Add(Button(job.Definition.displayName + " – " + GameSettings.Money(MayorLife.WageFor(job)) + " netto", () =>
                {
                    life.TakeJob(place);
                    Refresh();
                }));
            }
            Row("Nach einem halben Jahr im Betrieb gibt es manchmal eine Gehaltserhöhung.", Dim);
        }

        void PoliticsTab()
        {
            PoliticsSystem politics = PoliticsSystem.Instance;
            PartySystem parties = PartySystem.Instance;
            if (politics == null || parties == null) return;
            // Both parties are looked up by Id in the catalogue; when there is no match, ?. gives
            // null and the name is simply left empty in the text.
            Party ruling = System.Array.Find(PolicyCatalog.Parties, p => p.Id == politics.RulingParty);
            Party mine = System.Array.Find(PolicyCatalog.Parties, p => p.Id == parties.PlayerParty);
            Row(politics.Ousted ? "Es regiert die " + ruling?.Name + "." : "Sie sind Bürgermeister.", politics.Ousted ? Bad : Good);
            Row("Ihre Partei: " + mine?.Name);
            // The month is padded to two digits, for example month 3 of year 12 shows as 03/12.
            Row($"Nächste Wahl: {politics.ElectionMonth:00}/{politics.ElectionYear}");
            // Standing as a candidate is only offered while ousted; the button flips Candidate and
            // its label follows after Refresh.
            if (politics.Ousted)
                body.Add(Button(politics.Candidate ? "Kandidatur zurückziehen" : "Bei der nächsten Wahl antreten", () =>
                {
                    politics.Candidate = !politics.Candidate;
                    Refresh();
                }));
            Head("Parteien");
            foreach (Party p in PolicyCatalog.Parties)
            {
                // The player's current party and the entry with Id "du" are left out of the join
                // list.
                if (p.Id == parties.PlayerParty || p.Id == "du") continue;
                body.Add(Button(p.Name + " beitreten", () =>
                {
                    Toast(parties.Join(p.Id));
                    Refresh();
                }));
            }
            // Leaving is offered whenever the player's party is not "du"; the string returned by
            // Leave, like that from Join, is shown as a toast.
            if (parties.PlayerParty != "du") body.Add(Button("Austreten (eigene Liste)", () =>
            {
                Toast(parties.Leave());
                Refresh();
            }));
            Row("Eigene Partei gründen, Anträge stellen und Bürgerbegehren: Fenster „Rathaus“ in der Bauansicht.", Dim);
        }

        void Car(MayorLife life)
        {
            Head(life.HasCar ? $"Ihr Auto: {life.CarType} ({life.Trunk.Count}/{life.TrunkCapacity} Kisten geladen)" : "Autohaus");
            for (int i = 0; i < MayorLife.Cars.Length; i++)
            {
                // A for loop shares one variable across all iterations, so index is copied for
                // each button's handler to buy the right car.
                int index = i;
                var car = MayorLife.Cars[i];
                // The model the mayor already drives is not offered again.
                if (life.CarType == car.name) continue;
                body.Add(Button($"{car.name} – {GameSettings.Money(car.price)} · Platz für {car.boxes} Möbelkisten" + (life.HasCar ? " (altes Auto wird angerechnet)" : ""), () =>
                {
                    life.BuyCar(index);
                    Refresh();
                }));
            }
            if (!life.HasCar) return;
            Head("Fahren");
            if (life.Home != null) body.Add(Button("Nach Hause fahren", () => Drive(life.Home)));
            // Employed players drive to their workplace; everyone else gets the first town hall
            // returned by CityStats.
            PlacedBuilding work = life.Job == MayorJob.Angestellt ? life.Workplace : FindByRole(BuildingRole.Rathaus);
            if (work != null) body.Add(Button(life.Job == MayorJob.Angestellt ? "Zur Arbeit fahren" : "Zum Rathaus fahren", () => Drive(work)));
            PlacedBuilding shop = NearestShop();
            if (shop != null) body.Add(Button("Zum Laden fahren (" + shop.Definition.displayName + ")", () => Drive(shop)));
        }

        static PlacedBuilding FindByRole(BuildingRole role)
        {
            return CityStats.First(role);
        }

        /// <summary>
        /// Closest completed building with food demand, by straight-line centre distance and with
        /// no range limit; used only for the drive button.
        /// </summary>
        PlacedBuilding NearestShop()
        {
            PlacedBuilding best = null;
            float bestScore = float.MaxValue;
            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null || b.Definition.foodDemand <= 0) continue;
                float d = Vector3.Distance(b.transform.position, mayor.transform.position);
                if (d < bestScore) { bestScore = d; best = b; }
            }
            return best;
        }

        void Drive(PlacedBuilding target)
        {
            if (target == null || mayor == null) return;
            // Fahrzeit bei ~40 km/h
            float km = Vector3.Distance(mayor.transform.position, target.transform.position) / 1000f;
            // Travel time at 40 km/h in hours, divided by 24. For example, 2000 m gives 2 km, 0.05
            // h, and an advance of about 0.0021; the toast shows 2 × 60 / 40 = 3 minutes.
            clock?.Advance(km / 40f / 24f);
            // The arrival point lies behind the building along its negative forward axis, half its
            // footprint depth plus 3 m from the centre.
            Vector3 spot = target.transform.position + target.transform.forward * -(target.Definition.FootprintMeters.y * 0.5f + 3f);
            // The height comes from RoadCurve.Ground plus 0.2 m, so the mayor is placed just above
            // the terrain.
            spot.y = QuaveLor.Roads.RoadCurve.Ground(spot) + 0.2f;
            // CharacterController kurz aus, damit die neue Position übernommen wird.
            CharacterController cc = mayor.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            mayor.transform.position = spot;
            if (cc != null) cc.enabled = true;
            Toast($"Angekommen: {target.Definition.displayName} ({km * 60f / 40f:0} Minuten Fahrt).");
            // Arriving closes the phone, locks the cursor and gives input back to the camera, as
            // walking away would need.
            phone.style.display = DisplayStyle.None;
            Cursor.lockState = CursorLockMode.Locked;
            ThirdPersonCamera.InputBlocked = false;
        }

        void Properties(MayorLife life)
        {
            LandlordSystem landlords = LandlordSystem.Instance;
            HousingMarket market = HousingMarket.Instance;
            CitizenSystem citizens = CitizenSystem.Instance;
            // The tab stays empty unless the landlord, housing market and citizen systems all
            // exist.
            if (landlords == null || market == null || citizens == null) return;
            bool any = false;
            foreach (PlacedBuilding b in landlords.MayorProperties())
            {
                any = true;
                LandlordSystem.Landlord info = landlords.OwnerOf(b);
                Head(b.Definition.displayName);
                Row($"Bewohner {citizens.Occupants(b)} von {b.Definition.residents} · Miete {GameSettings.Money(market.RentOf(b))} je Wohnung");
                DamageSystem damage = QuaveLor.Building.DamageSystem.Instance;
                if (damage != null)
                {
                    // The condition is a 0 to 1 fraction shown as a percentage: above 0.7 is
                    // green, above 0.3 amber, and lower red; for example 0.55 shows as 55 % in
                    // amber.
                    Row($"Zustand: {DamageSystem.Name(DamageSystem.StateOf(b.Condition))} ({b.Condition * 100f:0} %)", b.Condition > 0.7f ? Good : b.Condition > 0.3f ? Accent : Bad);
                    // A repair can only be ordered while none is running and the condition is
                    // below 0.9; the mayor is named as the payer.
                    if (damage.UnderRepair(b)) Row("Reparatur läuft …", Accent);
                    else if (b.Condition < 0.9f)
                    {
                        PlacedBuilding house = b;
                        body.Add(Button("Reparatur beauftragen (" + GameSettings.Money(DamageSystem.RepairCost(b)) + ")", () =>
                        {
                            Toast(damage.Commission(house, QuaveLor.Building.DamageSystem.Payer.Buergermeister));
                            Refresh();
                        }));
                    }
                }
                if (life.Home != b) body.Add(Button("Selbst einziehen", () => { life.MoveIntoOwned(b); Refresh(); }));
                // The label shows the current broker state, and a click flips it with SetBroker
                // and redraws.
                body.Add(Button(info.UseBroker ? "Makler beauftragt ✓ (Provision: 1 Monatsmiete je Vertrag) – beenden" : "Makler beauftragen (wählt Mieter ab Bonität C)", () =>
                {
                    landlords.SetBroker(b, !info.UseBroker);
                    Refresh();
                }));
                // A renovation request shows only when PendingRenovation is above zero; approving
                // it goes through ApproveRenovation.
                if (info.PendingRenovation > 0)
                {
                    Row("Die Bewohner wünschen eine Sanierung: " + GameSettings.Money(info.PendingRenovation), Accent);
                    body.Add(Button("Sanierung freigeben und bezahlen", () =>
                    {
                        landlords.ApproveRenovation(b);
                        Refresh();
                    }));
                }
            }
            if (!any) Row("Sie besitzen noch keine Häuser. Kaufen können Sie unter „Wohnen“ oder im Info-Fenster eines Hauses.", Dim);

            Head("Bewerbungen");
            if (landlords.Applications.Count == 0) Row("Keine offenen Bewerbungen.", Dim);
            // The loop runs over a copy of Applications, so the collection being enumerated is
            // separate from the landlord system's own list.
            foreach (var app in new List<LandlordSystem.Application>(landlords.Applications))
            {
                List<string> names = new List<string>();
                foreach (Citizen m in app.Members) names.Add($"{m.FirstName} ({m.Age}, {m.Occupation})");
                // Members[0] supplies the family name, so every application must have at least one
                // member.
                Row("Familie " + app.Members[0].LastName + " → " + app.Building.Definition.displayName, Accent);
                Row($"{app.Members.Count} Personen: {string.Join(", ", names)}");
                // A score of 50 or more shows the income line in green; below that it is red.
                Row("Einkommen " + GameSettings.Money(app.Income) + " · Miete " + GameSettings.Money(app.Rent) + " · Bonität " + app.Grade, app.Score >= 50 ? Good : Bad);
                VisualElement row = new VisualElement { style = { flexDirection = FlexDirection.Row } };
                var accept = Button("Annehmen", () => { landlords.Decide(app, true); Refresh(); });
                accept.style.marginRight = 6;
                row.Add(accept);
                row.Add(Button("Ablehnen", () => { landlords.Decide(app, false); Refresh(); }));
                body.Add(row);
            }
        }

        /// <summary>
        /// Shows what the mayor carries and trunk use; the catalogue is only listed while a
        /// furniture store is within NearBuilding's 6 m.
        /// </summary>
        void Furniture(MayorLife life)
        {
            Row("In den Händen: " + (life.Carried != null ? MayorHome.Catalog[life.Carried.Value].Name : "nichts") + (life.HasCar ? $" · im Kofferraum: {life.Trunk.Count}/{life.TrunkCapacity}" : " · ohne Auto passt nur eine Kiste"));
            if (NearBuilding(BuildingRole.Moebelhaus, 14f) == null)
            {
                Row("Möbel kaufen Sie im Möbelhaus (E am Möbelhaus). Zu Hause packen Sie die Kiste mit E aus.", Dim);
                return;
            }
            Row("Kontostand: " + GameSettings.Money(life.Wallet), Accent);
            foreach (var kv in MayorHome.Catalog)
            {
                FurnitureKind kind = kv.Key;
                MayorHome.Info info = kv.Value;
                body.Add(Button(info.Name + " – " + GameSettings.Money(info.Price) + (info.Action != null ? " (" + info.Action + ")" : " (Deko)"), () =>
                {
                    // The carrying and trunk capacity check comes first, before any payment is
                    // attempted.
                    if (life.Carried != null && !(life.HasCar && life.Trunk.Count < life.TrunkCapacity)) { life.TakeCrate(kind); return; }
                    // Pay decides whether the purchase goes ahead; only then is a crate taken and
                    // the price credited to the store.
                    if (life.Pay(info.Price, info.Name))
                    {
                        life.TakeCrate(kind);
                        // The store is looked up again at click time, so the revenue goes to
                        // whichever furniture store is within 6 m at that moment.
                        ShopVisit.AddRevenue(NearBuilding(BuildingRole.Moebelhaus, 14f), info.Price);
                    }
                    Refresh();
                }));
            }
        }
    }
}
