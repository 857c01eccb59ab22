/*
 * Builds and runs a pause and options overlay with UI Toolkit. Escape opens it; opening stops game
 * time (when the setting asks for it), frees the cursor and blocks camera and mayor input, and
 * closing restores all of that and saves the settings. Every page is rebuilt from scratch by Show,
 * which clears the overlay, makes a fresh card and picks a builder method by page name; buttons on
 * those pages call Show again to navigate or to redraw after a change. The options page uses the
 * tab and sub fields to pick a settings group, and the Slider, Toggle and Choice helpers bind each
 * control to getter and setter lambdas over GameSettings.Data, applying after every change. In
 * menuMode only the options window is shown, opened through OpenOptions, and closing it runs the
 * given callback.
 */
using QuaveLor.Core;
using QuaveLor.Building;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>
    /// Pausenmenü (UI-Toolkit): Weiterspielen, Speichern, Laden, Optionen, Beenden.
    /// </summary>
    [DefaultExecutionOrder(5000)]
    [RequireComponent(typeof(UIDocument))]
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// May be left unassigned: the save and load lists then come out empty, and the calls
        /// written with ?. do nothing. The overwrite, load and delete lambdas call it without a
        /// null check, but they are only built for listed slots, which requires it to be set.
        /// </summary>
        [SerializeField] SaveSystem saveSystem;
        /// <summary>
        /// Only read in Close, to decide whether the cursor is locked again; when null the cursor
        /// stays free after closing.
        /// </summary>
        [SerializeField] ViewModeManager viewModes;
        /// <summary>
        /// Optional; its InputEnabled is remembered in Open and written back in Close.
        /// </summary>
        [SerializeField] QuaveLor.Player.MayorController mayor;
        /// <summary>
        /// Changes Escape handling in Update, skips the main page in Open, and makes the header
        /// back button and "Fertig" close the window instead of returning to the main page.
        /// </summary>
        [Tooltip("Im Hauptmenü: nur die Optionen, Esc/Zurück schließt (kein Pausenmenü)")] [SerializeField] bool menuMode;
        /// <summary>
        /// Set only by OpenOptions and cleared by Close, so a plain Escape open never carries a
        /// callback from an earlier options session.
        /// </summary>
        System.Action onClosed;

        /// <summary>
        /// Assigned in Awake without any check, so with several instances the last one to wake is
        /// the one returned.
        /// </summary>
        public static PauseMenu Instance { get; private set; }
        void Awake() { Instance = this; }

        /// <summary>
        /// Entry point for other code that wants just the options window. Outside menuMode, Open
        /// first builds the main page and Show("Optionen") immediately replaces it.
        /// </summary>
        public void OpenOptions(System.Action closed)
        {
            onClosed = closed;
            Open();
            Show("Optionen");
        }

        /// <summary>
        /// Shared palette for all page builders; ColorOf maps the button looks onto ButtonColor,
        /// Accent and DangerColor.
        /// </summary>
        static readonly Color Panel = new Color(0.07f, 0.09f, 0.12f, 0.97f);
        static readonly Color Accent = new Color(0.98f, 0.78f, 0.32f);
        static readonly Color Dim = new Color(0.7f, 0.74f, 0.8f);
        static readonly Color ButtonColor = new Color(0.17f, 0.2f, 0.26f);
        static readonly Color ButtonActive = new Color(0.3f, 0.35f, 0.44f);
        static readonly Color DangerColor = new Color(0.5f, 0.17f, 0.15f);
        static readonly Color GoodColor = new Color(0.22f, 0.5f, 0.3f);

        /// <summary>
        /// Static so it can be read without the instance; GoToMenu also clears it, since a static
        /// keeps its value across scene loads.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Name of the page currently on the card. Update reads it to decide whether Escape goes
        /// back or closes, and it must match one of the names in the switch in Show.
        /// </summary>
        string page = "Hauptmenü";
        /// <summary>
        /// Together with sub it selects the settings group as "tab/sub" in Settings. Both survive
        /// page changes and reopening, so the options reopen where they were left. sub must be one
        /// of SubTabs[tab], or the pane stays empty.
        /// </summary>
        string tab = "Grafik";
        string sub = "Anzeige";
        /// <summary>
        /// Written only when Open actually pauses the game; the default of 1 is what Close restores
        /// if nothing was captured.
        /// </summary>
        float timeScaleBefore = 1f;
        bool mayorInputBefore = true;

        /// <summary>
        /// root is fetched lazily from the UIDocument and overlay is created once and then only
        /// shown or hidden; card is replaced on every Show.
        /// </summary>
        UnityEngine.UIElements.VisualElement root;
        UnityEngine.UIElements.VisualElement overlay;
        UnityEngine.UIElements.VisualElement card;

        /// <summary>
        /// The keys make the top tab bar and each value the sidebar entries for that tab. Switching
        /// tabs selects the value's first entry, and every tab/entry pair needs a matching case in
        /// Settings.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string[]> SubTabs =
            new System.Collections.Generic.Dictionary<string, string[]>
        {
            { "Grafik", new[] { "Anzeige", "Qualität", "Schatten & Licht", "Effekte", "Welt" } },
            { "Sound", new[] { "Lautstärke", "Ausgabe" } },
            { "Allgemein", new[] { "Region & Sprache", "Spiel", "Steuerung" } },
            { "Barrierefreiheit", new[] { "Sehen", "Hören", "Steuerung", "Spielhilfen" } },
        };

        /// <summary>
        /// Shortcut for the translation lookup; every visible text is passed as its German source
        /// string.
        /// </summary>
        static string T(string s) => GameSettings.T(s);

        /// <summary>
        /// With DefaultExecutionOrder(5000) this Update runs after components with a lower order,
        /// so they can consume Escape first, and this method then skips the press. Trace in game:
        /// closed, then Escape opens; on "Laden", Escape goes back to the main page; on the main
        /// page, Escape closes.
        /// </summary>
        void Update()
        {
            var kb = Keyboard.current;
            if (kb == null || !kb.escapeKey.wasPressedThisFrame || EscapeKey.Consumed) return;
            if (menuMode && !IsOpen) return; // im Hauptmenü nur das Optionen-Fenster
            // Consumed before acting, so handlers that run later in the frame do not react to the
            // same press.
            EscapeKey.Consume();
            if (menuMode) { Close(); return; }
            if (!IsOpen)
            {
                Open();
                return;
            }
            if (page == "Hauptmenü") Close();
            else Show("Hauptmenü");
        }

        /// <summary>
        /// If the UIDocument has no root yet, the method returns before setting IsOpen, so nothing
        /// is blocked. The overlay is a full-screen absolute element with a dimmed background that
        /// centres the card; the "blocks-input" class is added to it.
        /// </summary>
        public void Open()
        {
            if (root == null) root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null) return;
            IsOpen = true;
            if (overlay == null)
            {
                overlay = new VisualElement();
                overlay.AddToClassList("blocks-input");
                overlay.style.position = Position.Absolute;
                overlay.style.left = overlay.style.right = overlay.style.top = overlay.style.bottom = 0;
                overlay.style.backgroundColor = new Color(0, 0, 0, 0.55f);
                overlay.style.alignItems = Align.Center;
                overlay.style.justifyContent = Justify.Center;
                root.Add(overlay);
            }
            overlay.style.display = DisplayStyle.Flex;
            // Moves the overlay to the end of the root's children, so it draws above elements
            // added to the root after it was created.
            overlay.BringToFront();
            if (GameSettings.Data.pauseInMenus)
            {
                // A time scale of 0 is not stored, so Close resumes at 1 instead of staying
                // frozen. Example: at 2 the value 2 is stored and later restored; at 0 the value 1
                // is stored.
                timeScaleBefore = Time.timeScale > 0 ? Time.timeScale : 1f;
                Time.timeScale = 0f;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            QuaveLor.Cameras.ThirdPersonCamera.InputBlocked = true;
            if (mayor != null)
            {
                mayorInputBefore = mayor.InputEnabled;
                mayor.InputEnabled = false;
            }
            // In menuMode no page is built here; OpenOptions builds the options page itself.
            if (!menuMode) Show("Hauptmenü");
        }

        public void Close()
        {
            IsOpen = false;
            // The callback is copied and cleared before it is invoked. This way it runs at most
            // once, even if it reopens the options and sets a new callback. It is invoked last, so
            // such a reopen is not undone by the rest of the close.
            var left = onClosed;
            onClosed = null;
            if (overlay != null) overlay.style.display = DisplayStyle.None;
            // Restores time only while it is stopped, so when pausing in menus is off, the running
            // time scale is left alone.
            if (Time.timeScale == 0f) Time.timeScale = timeScaleBefore;
            QuaveLor.Cameras.ThirdPersonCamera.InputBlocked = false;
            if (mayor != null) mayor.InputEnabled = mayorInputBefore;
            // The cursor is locked and hidden again only in walk mode with the navigation map
            // closed; in the other view modes it stays visible.
            if (viewModes != null && viewModes.Mode == ViewMode.Walk
                && !NavigationHud.MapOpen)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            // Settings are written on every close, so option changes persist even without pressing
            // "Fertig".
            GameSettings.Save();
            left?.Invoke();
        }

        /// <summary>
        /// Every page is drawn through here. Clearing the overlay drops the old card together with
        /// its buttons and callbacks, so page builders always start from an empty card.
        /// </summary>
        void Show(string p)
        {
            page = p;
            overlay.Clear();
            card = new VisualElement();
            UiKit.Window(card);
            // The "ds-enter" class is removed 30 ms after the card is built, so the card starts
            // with that class's styles and then switches to its normal ones.
            card.AddToClassList("ds-enter");
            card.schedule.Execute(() => card.RemoveFromClassList("ds-enter")).ExecuteLater(30);
            card.style.paddingLeft = card.style.paddingRight = 24;
            card.style.paddingTop = card.style.paddingBottom = 20;
            overlay.Add(card);
            // A page name with no case here leaves an empty, padded card.
            switch (p)
            {
                case "Hauptmenü": MainPage(); break;
                case "Speichern": SavePage(); break;
                case "Laden": LoadPage(); break;
                case "Optionen": OptionsPage(); break;
                case "Beenden": QuitPage(); break;
                case "Hauptmenü verlassen": ToMenuPage(); break;
            }
        }

        /// <summary>
        /// Main page: title, accent bar, city status line, the six navigation buttons and an
        /// autosave note.
        /// </summary>
        void MainPage()
        {
            card.style.width = 380;
            var title = Label("Dream City", 28, Color.white);
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            card.Add(title);
            var accent = new VisualElement();
            accent.style.width = 40;
            accent.style.height = 3;
            accent.style.marginTop = 2;
            accent.style.marginBottom = 6;
            accent.style.backgroundColor = Accent;
            Round(accent, 2);
            card.Add(accent);
            card.Add(Label(CityLine(), 12, Dim));

            var col = new VisualElement();
            col.style.marginTop = 12;
            card.Add(col);
            // Each entry holds a German label, an action and a look. Only "Weiterspielen" closes;
            // the others rebuild the card with another page, and "Hauptmenü" goes to the
            // confirmation page, not to the main page.
            var items = new (string, System.Action, Look)[]
            {
                ("Weiterspielen", Close, Look.Primary),
                ("Speichern", () => Show("Speichern"), Look.Normal),
                ("Laden", () => Show("Laden"), Look.Normal),
                ("Optionen", () => Show("Optionen"), Look.Normal),
                ("Hauptmenü", () => Show("Hauptmenü verlassen"), Look.Normal),
                ("Beenden", () => Show("Beenden"), Look.Normal),
            };
            foreach (var (text, act, look) in items)
            {
                var b = MenuButton(T(text), act, false, look);
                // The primary entry gets a taller button (46 instead of 40) and larger text (17
                // instead of 15).
                b.style.height = look == Look.Primary ? 46 : 40;
                b.style.fontSize = look == Look.Primary ? 17 : 15;
                b.style.marginTop = 7;
                col.Add(b);
            }
            // With 0 the note says autosave is off; with 5 it reads "Automatisch alle 5 Min.",
            // followed by the last-save suffix when a save exists.
            int min = GameSettings.Data.autosaveMinutes;
            var info = Label((min > 0 ? string.Format(T("Automatisch alle {0} Min."), min)
                : T("Automatisches Speichern aus")) + LastSaveText(), 11, Dim);
            info.style.marginTop = 14;
            card.Add(info);
            card.Add(Label(T("Esc: weiterspielen"), 11, new Color(Dim.r, Dim.g, Dim.b, 0.6f)));
        }

        /// <summary>
        /// Builds the status line only from the systems present: padded day.month.year from the
        /// clock, the current milestone name, the population (always) and the formatted money,
        /// joined by " · ".
        /// </summary>
        static string CityLine()
        {
            var clock = GameClock.Instance;
            var ms = MilestoneSystem.Instance;
            var econ = Object.FindAnyObjectByType<CityEconomy>();
            var parts = new System.Collections.Generic.List<string>();
            if (clock != null) parts.Add($"{clock.Day:00}.{clock.Month:00}.{clock.Year}");
            if (ms != null) parts.Add(ms.Current.Name);
            parts.Add($"{CityStats.Population:N0} {T("Einwohner")}");
            if (econ != null) parts.Add(GameSettings.Money(econ.Money));
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Uses the first slot ListSaves returns and prefixes the separator, so the text can be
        /// appended to the autosave note; without a save system or any slot it adds nothing.
        /// </summary>
        string LastSaveText()
        {
            if (saveSystem == null) return "";
            var slots = saveSystem.ListSaves();
            return slots.Count > 0 ? "  ·  " + string.Format(T("zuletzt gespeichert {0}"), Ago(slots[0].Modified)) : "";
        }

        /// <summary>
        /// Relative-time text with truncating casts. Example: 90 minutes ago gives TotalMinutes 90
        /// (not under 60) and TotalHours 1.5, so "vor 1 Std."; a timestamp in the future gives a
        /// negative span and falls into "gerade eben".
        /// </summary>
        static string Ago(System.DateTime t)
        {
            var span = System.DateTime.Now - t;
            if (span.TotalMinutes < 1) return T("gerade eben");
            if (span.TotalMinutes < 60) return string.Format(T("vor {0} Min."), (int)span.TotalMinutes);
            if (span.TotalHours < 24) return string.Format(T("vor {0} Std."), (int)span.TotalHours);
            return string.Format(T("vor {0} Tagen"), (int)span.TotalDays);
        }

        /// <summary>
        /// Every subpage header has a back action: in menuMode it closes the window, otherwise it
        /// returns to the main page.
        /// </summary>
        void PageHeader(string title, string subtitle) =>
            card.Add(UiKit.Header(T(title), subtitle,
                () => { if (menuMode) Close(); else Show("Hauptmenü"); }));

        /// <summary>
        /// One row per save slot. The info block grows to push the action buttons to the right, and
        /// the left border is blue for the "Schnellspeicher" slot and accent-coloured for all
        /// others.
        /// </summary>
        static VisualElement SlotCard(SaveSlot s, params Button[] actions)
        {
            var row = Row();
            row.style.alignItems = Align.Center;
            row.style.marginTop = 6;
            row.style.backgroundColor = new Color(1, 1, 1, 0.045f);
            Round(row, 8);
            row.style.paddingLeft = 12;
            row.style.paddingRight = 8;
            row.style.paddingTop = row.style.paddingBottom = 8;
            row.style.borderLeftWidth = 3;
            row.style.borderLeftColor = s.Name == "Schnellspeicher"
                ? new Color(0.4f, 0.6f, 0.95f) : Accent;
            var info = new VisualElement();
            info.style.flexGrow = 1;
            var name = Label(s.Name, 15, Color.white);
            name.style.unityFontStyleAndWeight = FontStyle.Bold;
            info.Add(name);
            info.Add(Label(s.SavedAt + "  ·  " + Ago(s.Modified), 11, Dim));
            row.Add(info);
            foreach (var a in actions)
            {
                a.style.marginLeft = 6;
                a.style.height = 32;
                row.Add(a);
            }
            return row;
        }

        /// <summary>
        /// Two-click confirmation. The first click arms the button, shows the confirm text in the
        /// danger colour and schedules a reset after 3000 ms; a second click inside that window
        /// runs the action. b is declared before it is assigned so the click lambda and the reset
        /// can refer to it.
        /// </summary>
        static Button ConfirmButton(string label, string confirm, System.Action action, Look look = Look.Normal)
        {
            Button b = null;
            bool armed = false;
            b = MenuButton(label, () =>
            {
                if (!armed)
                {
                    armed = true;
                    b.text = confirm;
                    b.style.backgroundColor = DangerColor;
                    b.schedule.Execute(() =>
                    {
                        if (b.panel == null) return; // Seite wurde gewechselt
                        armed = false;
                        b.text = label;
                        // Goes back to the colour of the original look, using the same mapping
                        // MenuButton used when it built the button.
                        b.style.backgroundColor = ColorOf(look);
                    }).ExecuteLater(3000);
                    return;
                }
                action();
            }, false, look);
            b.style.minWidth = 110;
            return b;
        }

        /// <summary>
        /// In an online session only a manual save to the quicksave slot is offered, and the page
        /// is rebuilt afterwards so the LastSync time below is current.
        /// </summary>
        void SavePage()
        {
            card.style.width = 540;
            if (QuaveLor.Online.OnlineSession.Active)
            {
                PageHeader("Speichern", T("Online-Stadt: gespeichert wird automatisch auf dem Server (jede Minute und beim Verlassen)."));
                var sync = MenuButton(T("Jetzt speichern"), () =>
                {
                    saveSystem?.Save("Schnellspeicher");
                    Show("Speichern");
                }, false, Look.Primary);
                sync.style.marginTop = 12;
                card.Add(sync);
                var last = QuaveLor.Online.OnlineSession.LastSync;
                // LastSync still at its default value means no save has happened in this session,
                // so a hint is shown instead of a time.
                card.Add(Note(last == default
                    ? T("Noch nicht gespeichert.")
                    : string.Format(T("Zuletzt gespeichert um {0}."), last.ToString("HH:mm:ss"))));
                return;
            }
            PageHeader("Speichern", T("Neuen Spielstand anlegen oder einen vorhandenen überschreiben."));
            var row = Row();
            row.style.marginTop = 10;
            row.style.alignItems = Align.Center;
            // Without a save system an empty list is used, so the page still builds and shows the
            // "no saves" note.
            var slots = saveSystem != null ? saveSystem.ListSaves() : new System.Collections.Generic.List<SaveSlot>();
            // Suggests the name of the first listed slot unless that is the quicksave slot, and
            // otherwise "Meine Stadt".
            var name = new TextField { value = slots.Count > 0 && slots[0].Name != "Schnellspeicher"
                ? slots[0].Name : "Meine Stadt" };
            name.style.flexGrow = 1;
            // Tippen darf WASD nicht steuern.
            name.RegisterCallback<FocusInEvent>(_ => UiFocus.IsTyping = true);
            // Losing focus clears the typing flag again, which lets movement keys through.
            name.RegisterCallback<FocusOutEvent>(_ => UiFocus.IsTyping = false);
            row.Add(name);
            // Shared by the Enter key and the button. Blank names are ignored and the name is
            // trimmed; the page is rebuilt only when Save reports success, so a failure leaves the
            // typed text in place.
            void Save()
            {
                if (saveSystem == null || string.IsNullOrWhiteSpace(name.value)) return;
                if (saveSystem.Save(name.value.Trim())) Show("Speichern");
            }
            name.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Save();
            });
            var save = MenuButton(T("Speichern"), Save, false, Look.Primary);
            save.style.height = 34;
            save.style.marginLeft = 8;
            save.style.minWidth = 120;
            row.Add(save);
            card.Add(row);
            card.Add(Note(T("Enter speichert. Vorhandene Spielstände:")));

            var scroll = new ScrollView();
            scroll.style.maxHeight = 340;
            card.Add(scroll);
            if (slots.Count == 0)
                scroll.Add(Note(T("Noch keine Spielstände vorhanden.")));
            foreach (var s in slots)
            {
                // Copies the slot name into the text field, so the next save writes to that slot
                // with no second confirmation.
                var load = MenuButton(T("Name übernehmen"), () => name.value = s.Name);
                // Overwriting needs the two-click confirmation and rebuilds the list only on
                // success.
                var overwrite = ConfirmButton(T("Überschreiben"), T("Wirklich?"), () =>
                {
                    if (saveSystem.Save(s.Name)) Show("Speichern");
                });
                scroll.Add(SlotCard(s, load, overwrite));
            }
        }

        /// <summary>
        /// In an online session only the header is shown, so no local slot can be loaded or
        /// deleted.
        /// </summary>
        void LoadPage()
        {
            card.style.width = 560;
            if (QuaveLor.Online.OnlineSession.Active)
            {
                PageHeader("Laden", T("Im Online-Spiel gibt es nur den Spielstand auf dem Server – Laden lokaler Spielstände ist gesperrt."));
                return;
            }
            PageHeader("Laden", T("Nicht gespeicherte Fortschritte gehen beim Laden verloren."));
            var scroll = new ScrollView();
            scroll.style.maxHeight = 440;
            scroll.style.marginTop = 6;
            card.Add(scroll);
            var slots = saveSystem != null ? saveSystem.ListSaves() : new System.Collections.Generic.List<SaveSlot>();
            if (slots.Count == 0)
                scroll.Add(Note(T("Noch keine Spielstände vorhanden.")));
            foreach (var s in slots)
            {
                var load = MenuButton(T("Laden"), () =>
                {
                    // Closing first releases the pause, the cursor and the input blocks and saves
                    // the settings before the save game is loaded.
                    Close();
                    saveSystem.Load(s.Name);
                }, false, Look.Primary);
                load.style.minWidth = 90;
                var del = ConfirmButton(T("Löschen"), T("Wirklich löschen?"), () =>
                {
                    // Deletion is confirmed by a second click, and the page is rebuilt so the
                    // removed slot disappears from the list.
                    saveSystem.Delete(s.Name);
                    Show("Laden");
                });
                scroll.Add(SlotCard(s, load, del));
            }
        }

        /// <summary>
        /// Quit confirmation: save to the quicksave slot and quit, quit without saving, or go back
        /// to the main page.
        /// </summary>
        void QuitPage()
        {
            card.style.width = 420;
            PageHeader("Beenden", T("Nicht gespeicherte Fortschritte gehen verloren."));
            var save = MenuButton(T("Speichern und beenden"), () =>
            {
                saveSystem?.Save("Schnellspeicher", true);
                Quit();
            }, false, Look.Primary);
            var quit = MenuButton(T("Ohne Speichern beenden"), Quit, false, Look.Danger);
            var back = MenuButton(T("Abbrechen"), () => Show("Hauptmenü"));
            foreach (var b in new[] { save, quit, back })
            {
                b.style.height = 38;
                b.style.marginTop = 8;
                card.Add(b);
            }
        }

        /// <summary>
        /// Same three-way choice as the quit page, but the two main actions lead to the main menu
        /// scene instead of quitting.
        /// </summary>
        void ToMenuPage()
        {
            card.style.width = 420;
            PageHeader("Hauptmenü", T("Nicht gespeicherte Fortschritte gehen verloren."));
            var save = MenuButton(T("Speichern und zum Hauptmenü"), () =>
            {
                saveSystem?.Save("Schnellspeicher", true);
                GoToMenu();
            }, false, Look.Primary);
            var go = MenuButton(T("Ohne Speichern zum Hauptmenü"), GoToMenu, false, Look.Danger);
            var back = MenuButton(T("Abbrechen"), () => Show("Hauptmenü"));
            foreach (var b in new[] { save, go, back })
            {
                b.style.height = 38;
                b.style.marginTop = 8;
                card.Add(b);
            }
        }

        /// <summary>
        /// Writes the settings first, so they are kept even though Close never runs on this path.
        /// </summary>
        static void Quit()
        {
            GameSettings.Save();
            Application.Quit();
        }

        /// <summary>
        /// Leaves the city by loading the menu scene without going through Close. Time.timeScale is
        /// global and survives the scene load, so it is reset to 1 here, and IsOpen is cleared
        /// because statics survive too.
        /// </summary>
        internal static void GoToMenu()
        {
            GameSettings.Save();
            Time.timeScale = 1f;
            IsOpen = false;
            // Nur die Sitzung verlassen – niemals den Spielstand auf dem Server löschen.
            QuaveLor.Online.OnlineSession.LeaveCity();
            SceneManager.LoadScene("Hauptmenue");
        }

        /// <summary>
        /// Options layout: header, tab bar, a body with a subcategory sidebar and a scrolling
        /// settings pane, and a bottom bar with reset and done. Every tab or sidebar click changes
        /// tab or sub and rebuilds the whole page.
        /// </summary>
        void OptionsPage()
        {
            card.style.width = 920;
            card.style.maxWidth = Length.Percent(94);
            card.style.height = Length.Percent(78);
            PageHeader("Optionen", T("Änderungen wirken sofort und werden beim Schließen gespeichert."));
            // Tab-Leiste.
            var tabs = Row();
            tabs.style.marginTop = 8;
            tabs.style.backgroundColor = new Color(0, 0, 0, 0.28f);
            Round(tabs, 10);
            tabs.style.paddingLeft = 3;
            tabs.style.paddingRight = 3;
            tabs.style.paddingTop = 3;
            tabs.style.paddingBottom = 3;
            foreach (var t in SubTabs.Keys)
            {
                string name = t;
                // A tab click also selects that tab's first subcategory, so sub always belongs to
                // the current tab.
                var b = MenuButton(T(name), () => { tab = name; sub = SubTabs[name][0]; Show("Optionen"); });
                b.style.flexGrow = 1;
                b.style.height = 34;
                b.style.fontSize = 14;
                b.style.marginRight = 2;
                // The active tab is drawn with a light background and accent text; the others are
                // transparent with dimmed text.
                b.style.backgroundColor = t == tab ? new Color(1, 1, 1, 0.14f) : Color.clear;
                b.style.color = t == tab ? Accent : Dim;
                tabs.Add(b);
            }
            card.Add(tabs);
            var body = Row();
            body.style.flexGrow = 1;
            body.style.marginTop = 12;
            card.Add(body);
            // Unterkategorien-Seitenleiste.
            var nav = new VisualElement();
            nav.style.width = 190;
            nav.style.marginRight = 16;
            body.Add(nav);
            // The sidebar lists only the current tab's entries; the selected one gets a highlight
            // and an accent left border.
            foreach (var s in SubTabs[tab])
            {
                string name = s;
                var b = MenuButton(T(name), () => { sub = name; Show("Optionen"); }, true);
                b.style.marginTop = 3;
                b.style.height = 32;
                b.style.backgroundColor = name == sub ? new Color(1, 1, 1, 0.09f) : Color.clear;
                b.style.color = name == sub ? Color.white : Dim;
                b.style.borderLeftWidth = 3;
                b.style.borderLeftColor = name == sub ? Accent : Color.clear;
                nav.Add(b);
            }
            var pane = new ScrollView();
            pane.style.flexGrow = 1;
            body.Add(pane);
            // Controls are added to the scroll view's content container, so long groups scroll
            // inside the fixed card height.
            Settings(pane.contentContainer);
            var bottom = Row();
            bottom.style.marginTop = 10;
            bottom.style.justifyContent = Justify.SpaceBetween;
            // Resetting needs the two-click confirmation, and the page is rebuilt so every control
            // shows the restored values.
            bottom.Add(ConfirmButton(T("Standard wiederherstellen"), T("Wirklich alles zurücksetzen?"),
                () => { GameSettings.ResetToDefaults(); Show("Optionen"); }));
            var done = MenuButton(T("Fertig"), () =>
            {
                // "Fertig" saves immediately and returns to the main page without closing the
                // menu; in the main menu, which has no main page, it closes the window.
                GameSettings.Save();
                if (menuMode) Close(); else Show("Hauptmenü");
            }, false, Look.Primary);
            done.style.minWidth = 120;
            bottom.Add(done);
            card.Add(bottom);
        }

        /// <summary>
        /// Picks the group by the string "tab/sub" and adds one control per setting; every getter
        /// and setter lambda reads or writes a field of s.
        /// </summary>
        void Settings(VisualElement c)
        {
            var s = GameSettings.Data;
            switch (tab + "/" + sub)
            {
                case "Grafik/Anzeige":
                    // Entry 0 is "Aktuell", so the stored index is the list position minus 1: -1
                    // means keep the current resolution, and picking list entry 3 stores 2, the
                    // third of Screen.resolutions.
                    var modes = Screen.resolutions;
                    var resNames = new System.Collections.Generic.List<string> { T("Aktuell") };
                    foreach (var r in modes)
                        resNames.Add($"{r.width} × {r.height} @ {Mathf.RoundToInt((float)r.refreshRateRatio.value)} Hz");
                    Choice(c, "Auflösung", resNames.ToArray(),
                        () => s.resolution + 1, v => s.resolution = v - 1);
                    Choice(c, "Fenstermodus",
                        new[] { T("Vollbild"), T("Rahmenloses Fenster"), T("Fenster") }, () => s.windowMode, v => s.windowMode = v);
                    Toggle(c, "Vertikale Synchronisation (VSync)", () => s.vSync, v => s.vSync = v);
                    Choice(c, "Bildrate begrenzen", new[] { T("Unbegrenzt"), "30", "60", "90", "120", "144", "240" },
                        () =>
                        {
                            // Maps the stored limit to its list position; a value not in the
                            // table, for example 75, shows as "Unbegrenzt" without changing the
                            // stored value until stepped.
                            int i = System.Array.IndexOf(new[] { 0, 30, 60, 90, 120, 144, 240 }, s.fpsLimit);
                            return i < 0 ? 0 : i;
                        },
                        v => s.fpsLimit = new[] { 0, 30, 60, 90, 120, 144, 240 }[v]);
                    // Render scale from 50 % to 200 %, shown as a rounded percentage.
                    Slider(c, "Renderauflösung", 0.5f, 2f, () => s.renderScale, v => s.renderScale = v,
                        v => $"{Mathf.RoundToInt(v * 100)} %");
                    Slider(c, "Sichtfeld (FOV)", 45, 100, () => s.fieldOfView, v => s.fieldOfView = v,
                        v => $"{Mathf.RoundToInt(v)}°");
                    Slider(c, "Helligkeit", -1, 1, () => s.brightness, v => s.brightness = v, SignedPercent);
                    Slider(c, "Kontrast", -1, 1, () => s.contrast, v => s.contrast = v, SignedPercent);
                    Slider(c, "Sättigung", -1, 1, () => s.saturation, v => s.saturation = v, SignedPercent);
                    break;
                case "Grafik/Qualität":
                    Choice(c, "Kantenglättung", new[] { T("Aus"), "FXAA", "SMAA", "TAA" },
                        () => s.antiAliasing, v => s.antiAliasing = v);
                    Choice(c, "Multisampling (MSAA)", new[] { T("Aus"), "2×", "4×", "8×" },
                        () => s.msaa, v => s.msaa = v);
                    Choice(c, "Texturqualität", new[] { T("Hoch"), T("Mittel"), T("Niedrig") },
                        () => s.textureQuality, v => s.textureQuality = v);
                    Choice(c, "Anisotrope Filterung", new[] { T("Aus"), T("An"), T("Erzwungen") },
                        () => s.anisotropic, v => s.anisotropic = v);
                    Slider(c, "Detailstufe (LOD)", 0.5f, 3f, () => s.lodBias, v => s.lodBias = v, v => v.ToString("0.0"));
                    Toggle(c, "HDR", () => s.hdr, v => s.hdr = v);
                    break;
                case "Grafik/Schatten & Licht":
                    Toggle(c, "Schatten", () => s.shadows, v => s.shadows = v);
                    Toggle(c, "Weiche Schatten", () => s.softShadows, v => s.softShadows = v);
                    Choice(c, "Schattenauflösung", new[] { "512", "1024", "2048", "4096" },
                        () => s.shadowResolution, v => s.shadowResolution = v);
                    Slider(c, "Schattenentfernung", 50, 600, () => s.shadowDistance, v => s.shadowDistance = v,
                        v => $"{Mathf.RoundToInt(v)} m");
                    Choice(c, "Schattenkaskaden", new[] { "1", "2", "3", "4" },
                        () => s.shadowCascades - 1, v => s.shadowCascades = v + 1);
                    // The slider is continuous, so the value is rounded before it is stored as a
                    // whole number of lights.
                    Slider(c, "Zusätzliche Lichter", 0, 32, () => s.additionalLights, v => s.additionalLights = Mathf.RoundToInt(v),
                        v => Mathf.RoundToInt(v).ToString());
                    Toggle(c, "Umgebungsverdeckung (SSAO)", () => s.ambientOcclusion, v => s.ambientOcclusion = v);
                    break;
                case "Grafik/Effekte":
                    Toggle(c, "Nachbearbeitung", () => s.postProcessing, v => s.postProcessing = v);
                    Toggle(c, "Bloom (Lichtschein)", () => s.bloom, v => s.bloom = v);
                    Toggle(c, "Vignette", () => s.vignette, v => s.vignette = v);
                    Toggle(c, "Bewegungsunschärfe", () => s.motionBlur, v => s.motionBlur = v);
                    Toggle(c, "Tiefenunschärfe", () => s.depthOfField, v => s.depthOfField = v);
                    Toggle(c, "Filmkorn", () => s.filmGrain, v => s.filmGrain = v);
                    Toggle(c, "Nebel", () => s.fog, v => s.fog = v);
                    Toggle(c, "Wettereffekte (Regen, Schnee, Wolken)", () => s.weatherEffects, v => s.weatherEffects = v);
                    Slider(c, "Niederschlagsdichte", 0.2f, 1.5f, () => s.precipitationDensity, v => s.precipitationDensity = v, Percent);
                    Toggle(c, "Wolkenschatten", () => s.cloudShadows, v => s.cloudShadows = v);
                    break;
                case "Grafik/Welt":
                    Slider(c, "Sichtweite", 800, 6000, () => s.viewDistance, v => s.viewDistance = v, v => GameSettings.Distance(v));
                    Slider(c, "Baum-Sichtweite", 300, 3000, () => s.treeDistance, v => s.treeDistance = v, v => GameSettings.Distance(v));
                    Slider(c, "Fahrzeug-Sichtweite", 150, 1500, () => s.vehicleDistance, v => s.vehicleDistance = v, v => GameSettings.Distance(v));
                    // The slider shows 9 minus the stored value: moving it to 8 stores 1, and a
                    // stored 3 appears as 6.
                    Slider(c, "Geländedetail", 1, 8, () => 9 - s.terrainDetail, v => s.terrainDetail = 9 - v, v => v.ToString("0.0"));
                    Slider(c, "Grasdichte", 0, 1, () => s.grassDensity, v => s.grassDensity = v, Percent);
                    break;
                case "Sound/Lautstärke":
                    Slider(c, "Gesamtlautstärke", 0, 1, () => s.masterVolume, v => s.masterVolume = v, Percent);
                    Slider(c, "Musik", 0, 1, () => s.musicVolume, v => s.musicVolume = v, Percent);
                    Slider(c, "Umgebung (Natur, Stadt)", 0, 1, () => s.ambienceVolume, v => s.ambienceVolume = v, Percent);
                    Slider(c, "Verkehr", 0, 1, () => s.trafficVolume, v => s.trafficVolume = v, Percent);
                    Slider(c, "Sirenen", 0, 1, () => s.sirensVolume, v => s.sirensVolume = v, Percent);
                    Slider(c, "Effekte", 0, 1, () => s.effectsVolume, v => s.effectsVolume = v, Percent);
                    Slider(c, "Stimmen", 0, 1, () => s.voicesVolume, v => s.voicesVolume = v, Percent);
                    Slider(c, "Oberfläche", 0, 1, () => s.uiVolume, v => s.uiVolume = v, Percent);
                    Toggle(c, "Alles stumm", () => s.muteAll, v => s.muteAll = v);
                    break;
                case "Sound/Ausgabe":
                    Choice(c, "Lautsprecher", new[] { "Stereo", "Mono", "Surround 5.1" }, () => s.speakerMode, v => s.speakerMode = v);
                    Toggle(c, "Stumm, wenn das Spiel im Hintergrund ist", () => s.muteInBackground, v => s.muteInBackground = v);
                    break;
                case "Allgemein/Region & Sprache":
                    Choice(c, "Sprache", new[] { "Deutsch", "English" },
                        () => (int)s.language, v => s.language = (Language)v);
                    Choice(c, "Währung", new[] { "Euro (€)", "Dollar ($)", "Pfund (£)", "Franken (CHF)", "Yen (¥)" },
                        () => (int)s.currency, v => s.currency = (Currency)v);
                    Choice(c, "Uhrzeit", new[] { "24 h", "12 h (AM/PM)" }, () => s.clock24h ? 0 : 1, v => s.clock24h = v == 0);
                    Choice(c, "Maßeinheiten", new[] { T("Metrisch (m, km)"), T("Imperial (ft, mi)") }, () => s.metric ? 0 : 1, v => s.metric = v == 0);
                    // A live preview of the money, distance and clock formats; Choice rebuilds the
                    // page after these settings change, so the preview follows.
                    c.Add(Note(T("Beispiel: ") + GameSettings.Money(1250) + " · " + GameSettings.Distance(1500)
                        + " · " + GameSettings.ClockText(18.5f)));
                    break;
                case "Allgemein/Spiel":
                    Choice(c, "Automatisch speichern", new[] { T("Aus"), "1 min", "5 min", "10 min", "15 min", "30 min" },
                        () =>
                        {
                            int[] v = { 0, 1, 5, 10, 15, 30 };
                            int i = System.Array.IndexOf(v, s.autosaveMinutes);
                            // An unknown interval shows as "5 min" (position 2), but nothing is
                            // stored until the user steps the choice.
                            return i < 0 ? 2 : i;
                        },
                        v => s.autosaveMinutes = new[] { 0, 1, 5, 10, 15, 30 }[v]);
                    Toggle(c, "Spiel im Menü pausieren", () => s.pauseInMenus, v => s.pauseInMenus = v);
                    Toggle(c, "Hinweise anzeigen", () => s.showHints, v => s.showHints = v);
                    Choice(c, "Wetter", new[] { T("Wechselnd (je nach Jahreszeit)"), T("Immer schön") },
                        () => s.dynamicWeather ? 0 : 1, v => s.dynamicWeather = v == 0);
                    break;
                case "Allgemein/Steuerung":
                    Slider(c, "Mausempfindlichkeit", 0.2f, 3, () => s.mouseSensitivity, v => s.mouseSensitivity = v, v => v.ToString("0.0") + "×");
                    Toggle(c, "Maus-Y umkehren", () => s.invertMouseY, v => s.invertMouseY = v);
                    Slider(c, "Kamerageschwindigkeit (Bauansicht)", 0.3f, 3, () => s.buildCameraSpeed, v => s.buildCameraSpeed = v, v => v.ToString("0.0") + "×");
                    Toggle(c, "Am Bildschirmrand scrollen", () => s.edgeScrolling, v => s.edgeScrolling = v);
                    break;
                case "Barrierefreiheit/Sehen":
                    var quick = SettingRow(c, "Oberflächengröße – Schnellwahl");
                    quick.Add(new VisualElement { style = { flexGrow = 1 } });
                    // Each preset sets the UI scale and resets the text scale to 1, so the product
                    // of both equals the preset. A preset is highlighted when that product is
                    // within 0.01 of it, so uiScale 1 with textScale 1.15 highlights "115 %".
                    foreach (var (lbl, v) in new[] { ("90 %", .9f), ("100 %", 1f), ("115 %", 1.15f), ("130 %", 1.3f), ("150 %", 1.5f) })
                    {
                        // Applied at once, then the page is rebuilt so both sliders below show the
                        // new values.
                        var b = MenuButton(lbl, () => { s.uiScale = v; s.textScale = 1f; Changed(); Show("Optionen"); });
                        b.style.width = 62;
                        b.style.marginLeft = 4;
                        if (Mathf.Abs(s.uiScale * s.textScale - v) < 0.01f)
                            b.style.backgroundColor = new Color(Accent.r, Accent.g, Accent.b, 0.3f);
                        quick.Add(b);
                    }
                    Slider(c, "Oberflächengröße", 0.75f, 1.75f, () => s.uiScale, v => s.uiScale = v, Percent);
                    Slider(c, "Zusätzlich: Text und Symbole", 0.8f, 1.6f, () => s.textScale, v => s.textScale = v, Percent);
                    Toggle(c, "Großer Mauszeiger", () => s.largeCursor, v => s.largeCursor = v);
                    Toggle(c, "Hoher Kontrast", () => s.highContrast, v => s.highContrast = v);
                    Choice(c, "Farbfehlsichtigkeit", new[] { T("Aus"), T("Protanopie (Rot)"), T("Deuteranopie (Grün)"), T("Tritanopie (Blau)"), T("Graustufen") },
                        () => (int)s.colorBlind, v => s.colorBlind = (ColorBlindMode)v);
                    Toggle(c, "Blinklichter beruhigen (Blaulicht, Warnblinker)", () => s.reduceFlashing, v => s.reduceFlashing = v);
                    Toggle(c, "Bewegung reduzieren (keine Unschärfe, kein Wackeln)", () => s.reduceMotion, v => s.reduceMotion = v);
                    break;
                case "Barrierefreiheit/Hören":
                    Toggle(c, "Visuelle Hinweise für Geräusche", () => s.visualSoundCues, v => s.visualSoundCues = v);
                    Toggle(c, "Mono-Ton (beide Ohren gleich)", () => s.monoAudio, v => s.monoAudio = v);
                    Slider(c, "Anzeigedauer von Meldungen", 0.5f, 3, () => s.messageDuration, v => s.messageDuration = v, v => v.ToString("0.0") + "×");
                    break;
                case "Barrierefreiheit/Steuerung":
                    Toggle(c, "Rennen umschalten statt halten", () => s.toggleRun, v => s.toggleRun = v);
                    Toggle(c, "Einrastende Tasten (Shift/Strg)", () => s.stickyKeys, v => s.stickyKeys = v);
                    Slider(c, "Doppelklick-Zeit", 0.2f, 1f, () => s.doubleClickTime, v => s.doubleClickTime = v, v => v.ToString("0.00") + " s");
                    break;
                case "Barrierefreiheit/Spielhilfen":
                    Slider(c, "Bedürfnisse sinken", 0.25f, 1.5f, () => s.needsSpeed, v => s.needsSpeed = v, Percent);
                    Toggle(c, "Bürgermeister kann nicht angefahren werden", () => s.mayorInvulnerable, v => s.mayorInvulnerable = v);
                    Toggle(c, "Bei Unfällen automatisch pausieren", () => s.autoPauseOnEvents, v => s.autoPauseOnEvents = v);
                    break;
            }
        }

        /// <summary>
        /// Example: 1.25 gives "125 %".
        /// </summary>
        static string Percent(float v) => $"{Mathf.RoundToInt(v * 100)} %";
        /// <summary>
        /// Adds a plus sign for zero and positive values: 0.3 gives "+30 %", -0.3 gives "-30 %" and
        /// 0 gives "+0 %".
        /// </summary>
        static string SignedPercent(float v) => (v >= 0 ? "+" : "") + Mathf.RoundToInt(v * 100) + " %";
        /// <summary>
        /// Applies the current settings through the instance; with no instance the change is only
        /// held in the data until it is applied later.
        /// </summary>
        static void Changed() => GameSettings.Instance?.Apply();

        /// <summary>
        /// Builds a settings row with a fixed 300-pixel translated label and a faint bottom border,
        /// adds it to the container and returns it so the caller can append the control.
        /// </summary>
        VisualElement SettingRow(VisualElement c, string label)
        {
            var row = Row();
            row.style.alignItems = Align.Center;
            row.style.minHeight = 38;
            row.style.borderBottomWidth = 1f;
            row.style.borderBottomColor = new Color(1, 1, 1, 0.06f);
            var l = Label(T(label), 14, Color.white);
            l.style.width = 300;
            row.Add(l);
            c.Add(row);
            return row;
        }

        /// <summary>
        /// The slider starts at get(). Each change writes the value, updates the formatted text on
        /// the right and applies the settings, so effects show while dragging.
        /// </summary>
        void Slider(VisualElement c, string label, float min, float max,
            System.Func<float> get, System.Action<float> set, System.Func<float, string> format)
        {
            var row = SettingRow(c, label);
            var slider = new Slider(min, max) { value = get() };
            slider.style.flexGrow = 1;
            var value = Label(format(get()), 13, Accent);
            value.style.width = 90;
            value.style.unityTextAlign = TextAnchor.MiddleRight;
            slider.RegisterValueChangedCallback(e =>
            {
                set(e.newValue);
                value.text = format(e.newValue);
                Changed();
            });
            row.Add(slider);
            row.Add(value);
        }

        /// <summary>
        /// The button is built with no click action, and the handler is attached through clicked.
        /// It flips the value with set(!get()) and then reads get() again for the text and colour,
        /// so the button shows whatever the setter actually stored.
        /// </summary>
        void Toggle(VisualElement c, string label, System.Func<bool> get, System.Action<bool> set)
        {
            var row = SettingRow(c, label);
            var b = MenuButton(get() ? T("An") : T("Aus"), null);
            b.style.width = 96;
            Round(b, 15);
            b.style.backgroundColor = get() ? GoodColor : ButtonColor;
            b.style.color = get() ? Color.white : Dim;
            b.clicked += () =>
            {
                set(!get());
                b.text = get() ? T("An") : T("Aus");
                b.style.backgroundColor = get() ? GoodColor : ButtonColor;
                b.style.color = get() ? Color.white : Dim;
                Changed();
            };
            var spacer = new VisualElement();
            spacer.style.flexGrow = 1;
            row.Add(spacer);
            row.Add(b);
        }

        /// <summary>
        /// Shows the option text between previous and next arrows. A stored index outside the list
        /// is clamped only for display, so -1 shows the first option.
        /// </summary>
        void Choice(VisualElement c, string label, string[] options,
            System.Func<int> get, System.Action<int> set)
        {
            var row = SettingRow(c, label);
            var spacer = new VisualElement();
            spacer.style.flexGrow = 1;
            row.Add(spacer);
            var value = Label(options[Mathf.Clamp(get(), 0, options.Length - 1)], 14, Accent);
            value.style.minWidth = 220;
            value.style.unityTextAlign = TextAnchor.MiddleCenter;
            void Step(int dir)
            {
                // Wraps both ways: with 3 options, stepping back from 0 gives (0 - 1 + 3) % 3 = 2,
                // and stepping forward from 2 gives 0.
                int i = (Mathf.Clamp(get(), 0, options.Length - 1) + dir + options.Length) % options.Length;
                set(i);
                value.text = options[i];
                Changed();
                // Sprache, Währung, Uhr und Maßeinheit wirken auf andere Einträge
                // – dann die Seite neu aufbauen, damit sofort alles im neuen Format steht.
                if (label == "Sprache" || label == "Währung" || label == "Uhrzeit" || label == "Maßeinheiten")
                    Show("Optionen");
            }
            // Both arrows go through Step, so the value text, the setting and the applied state
            // stay in step.
            var prev = MenuButton("◀", () => Step(-1));
            prev.style.width = 36;
            var next = MenuButton("▶", () => Step(1));
            next.style.width = 36;
            row.Add(prev);
            row.Add(value);
            row.Add(next);
        }

        /// <summary>
        /// A plain container that lays out its children left to right.
        /// </summary>
        static VisualElement Row() => new VisualElement
        {
            style = { flexDirection = FlexDirection.Row }
        };

        static Label Title(string text)
        {
            var l = Label(text, 24, Accent);
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.marginBottom = 6;
            return l;
        }

        /// <summary>
        /// Small dimmed explanatory text with top spacing, used for hints and empty-list messages.
        /// </summary>
        static Label Note(string text)
        {
            var l = Label(text, 12, Dim);
            l.style.marginTop = 10;
            return l;
        }

        /// <summary>
        /// Normal white space lets long texts wrap inside the card instead of overflowing it.
        /// </summary>
        static Label Label(string text, int size, Color color) =>
            new Label(text)
            {
                style =
                {
                    fontSize = size,
                    color = color,
                    whiteSpace = WhiteSpace.Normal,
                }
            };

        enum Look { Normal, Primary, Danger }

        /// <summary>
        /// Danger maps to DangerColor, Primary to Accent, and anything else to ButtonColor.
        /// </summary>
        static Color ColorOf(Look look) => look switch
        {
            Look.Danger => DangerColor,
            Look.Primary => Accent,
            _ => ButtonColor,
        };

        /// <summary>
        /// With a null click a plain button is built, and callers attach their own handler. Primary
        /// buttons get dark text on the accent colour, and left = true left-aligns the text with
        /// padding for sidebar entries; the result is passed through UiKit.Hover before it is
        /// returned.
        /// </summary>
        static Button MenuButton(string text, System.Action click, bool left = false, Look look = Look.Normal)
        {
            var b = click != null ? new Button(click) : new Button();
            b.text = text;
            b.style.backgroundColor = ColorOf(look);
            b.style.color = look == Look.Primary ? new Color(0.08f, 0.08f, 0.1f) : Color.white;
            b.style.fontSize = 14;
            b.style.minHeight = 30;
            b.style.borderLeftWidth = 0;
            b.style.borderRightWidth = 0;
            b.style.borderTopWidth = 0;
            b.style.borderBottomWidth = 0;
            Round(b, 6);
            if (left)
            {
                b.style.unityTextAlign = TextAnchor.MiddleLeft;
                b.style.paddingLeft = 12;
            }
            return UiKit.Hover(b);
        }

        Button BackButton()
        {
            var b = MenuButton(T("Zurück"), () => Show("Hauptmenü"));
            b.style.marginTop = 14;
            b.style.height = 34;
            return b;
        }

        /// <summary>
        /// Gives all four corners the same radius.
        /// </summary>
        static void Round(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        static void Toast(string text)
        {
            Debug.Log("[QuaveLor] " + text);
        }
    }
}
