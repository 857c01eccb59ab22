/*
 * Runs talk-to-citizen conversations for the walking mayor in a UI Toolkit overlay. Update lazily
 * builds the overlay. Then, each frame, it either shows an "E" hint for the nearest demo leader or
 * pedestrian within range, or, while a dialogue is open, watches for conditions that end it and
 * maps digit keys to the options on screen. StartConversation and StartDemoConversation fill the
 * same panel and install a list of label/action pairs. Choose runs the chosen action, which
 * replaces the speech text or closes the panel. Citizen answers come from the citizen's happiness,
 * personality, activity, complaint and wish through Pick, which varies by citizen, topic and game
 * day, and the static IsOpen flag tells other code that a dialogue holds input.
 */
using System.Collections.Generic;
using QuaveLor.Cameras;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Politics;
using QuaveLor.Traffic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuaveLor.Citizens
{
    /// <summary>
    /// Mit jedem Einwohner kann man reden. Der Bürgermeister geht zu einem Bürger,
    /// drückt E, und dessen Alltäglein erscheint als Dialog – Freud, Sorgen, Wünsche.
    /// Keine KI: eine Sammlung von Gesprächsleitfäden, deren Worte sich nach Laune,
    /// Job, Wohnung, Alter und Tag zusammensetzen. Die Themen kommen direkt aus dem
    /// Simulationszustand der Person – beschweren sich also wirklich über das, was die
    /// Stadt ihnen aufzwingt.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class DialogueSystem : MonoBehaviour
    {
        /// <summary>
        /// Scene references. viewModes, mayor and politics are null-checked in Update and Close,
        /// while StartConversation expects pedestrians and mayor to be assigned.
        /// </summary>
        [SerializeField] private ViewModeManager viewModes;
        [SerializeField] private MayorController mayor;
        [SerializeField] private PedestrianSystem pedestrians;
        [SerializeField] private GameClock clock;
        [SerializeField] private CityEconomy economy;
        [SerializeField] private PoliticsSystem politics;
        /// <summary>
        /// Radius around the mayor for finding a pedestrian to talk to. Demo leaders are searched
        /// within this radius plus 1.5, so within 5 with the default of 3.5.
        /// </summary>
        [SerializeField] private float talkRange = 3.5f;

        /// <summary>
        /// Static so other components can see, without a reference, that a dialogue currently owns
        /// input; set in OpenPanel and cleared in Close.
        /// </summary>
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Current speech text, or null before Build has created the label.
        /// </summary>
        public string LastLine => speech?.text;

        /// <summary>
        /// Created once in Build and reused for every conversation; panel.userData holds the
        /// full-width container that is shown and hidden.
        /// </summary>
        private VisualElement root, panel, hint, options;
        private Label nameLabel, infoLabel, speech, hintLabel;
        private VisualElement moodFill;

        /// <summary>
        /// Palette shared by the hint, panel and buttons; ButtonHover replaces ButtonColor while
        /// the pointer is over an option.
        /// </summary>
        private static readonly Color PanelColor = new(0.07f, 0.09f, 0.12f, 0.94f);
        private static readonly Color ButtonColor = new(0.15f, 0.18f, 0.23f, 1f);
        private static readonly Color ButtonHover = new(0.22f, 0.26f, 0.33f, 1f);
        private static readonly Color Accent = new(0.98f, 0.78f, 0.32f);
        private static readonly Color TextDim = new(0.70f, 0.74f, 0.80f);

        /// <summary>Frage-Schalter im Gespräch. Die Reihenfolge setzt Ask voraus.</summary>
        private static readonly string[] Questions =
        {
            "Wie geht es Ihnen?",
            "Was stört Sie in unserer Stadt?",
            "Was wünschen Sie sich?",
            "Was halten Sie vom Bürgermeister?",
            "Auf Wiedersehen!"
        };

        /// <summary>
        /// Options currently on screen, in display order. An index into this list is the button
        /// number, the digit key, and in demo talks the index that Ask forwards.
        /// </summary>
        private readonly List<(string label, System.Action act)> currentOptions = new();
        /// <summary>
        /// Walker being talked to. It is null during a demo talk, and Update closes a citizen talk
        /// once this walker or its Transform is gone.
        /// </summary>
        private PedestrianSystem.Walker partner;
        private bool demoMode;   // Gespräch mit der Demo-Wortführung – dieselbe Box, andere Fragen.
        /// <summary>
        /// Set only after the UIDocument has a root, so Build is retried every frame until the
        /// document is ready.
        /// </summary>
        private bool built;

        /// <summary>
        /// Creates the hint bar and the dialogue panel once, and returns without setting built when
        /// the UIDocument or its root is missing. Both start hidden. The panel's outer container is
        /// stored in panel.userData so that OpenPanel and Close can toggle it without another
        /// field.
        /// </summary>
        private void Build()
        {
            if (built) return;
            var doc = GetComponent<UIDocument>();
            if (doc == null || doc.rootVisualElement == null) return;
            root = doc.rootVisualElement;
            built = true;

            /* Hinweis „E – ansprechen" */
            hint = Row(Position.Absolute);
            // Spans the screen width 120 pixels from the bottom, so the hint sits above the panel,
            // and centres the label.
            hint.style.left = 0; hint.style.right = 0; hint.style.bottom = 120;
            hint.style.justifyContent = Justify.Center;
            hintLabel = Text("", 16, Color.white, true);
            hintLabel.style.backgroundColor = PanelColor;
            Pad(hintLabel, 8f, 16f); Round(hintLabel, 8f);
            hint.Add(hintLabel);
            hint.style.display = DisplayStyle.None;
            root.Add(hint);

            /* Gesprächsbox */
            var screen = Row(Position.Absolute);
            // The box container also spans the full width, 40 pixels from the bottom. Like every
            // Row it ignores pointer events, so only the panel inside it catches clicks.
            screen.style.left = 0; screen.style.right = 0; screen.style.bottom = 40;
            screen.style.justifyContent = Justify.Center;

            panel = new VisualElement();
            panel.style.width = 760;
            panel.style.backgroundColor = PanelColor;
            Pad(panel, 16f, 20f); Round(panel, 12f);
            screen.Add(panel);
            root.Add(screen);

            var header = Row(Position.Relative);
            header.style.justifyContent = Justify.SpaceBetween;
            header.style.alignItems = Align.Center;
            nameLabel = Text("", 20, Accent, true);
            header.Add(nameLabel);

            // Mood bar: a fixed 160-pixel track whose fill width SetMood sets as a percentage.
            var bar = new VisualElement();
            bar.style.width = 160; bar.style.height = 10;
            bar.style.backgroundColor = new Color(1, 1, 1, 0.12f);
            Round(bar, 5f);
            moodFill = new VisualElement();
            moodFill.style.height = 10; Round(moodFill, 5f);
            bar.Add(moodFill);
            header.Add(bar);
            panel.Add(header);

            infoLabel = Text("", 13, TextDim);
            infoLabel.style.marginTop = 4; infoLabel.style.whiteSpace = WhiteSpace.Normal;
            panel.Add(infoLabel);

            speech = Text("", 17, Color.white);
            speech.style.marginTop = 12; speech.style.marginBottom = 12;
            speech.style.whiteSpace = WhiteSpace.Normal;
            speech.style.unityFontStyleAndWeight = FontStyle.Italic;
            panel.Add(speech);

            // Container for the option buttons, cleared and refilled by SetOptions.
            options = new VisualElement();
            panel.Add(options);

            // Hidden until OpenPanel; userData gives OpenPanel and Close access to this local
            // container.
            screen.style.display = DisplayStyle.None;
            panel.userData = screen;
        }

        /// <summary>
        /// Replaces the on-screen options with a new list, copying its entries so later changes to
        /// the caller's list don't affect the buttons. Each button shows its 1-based number, which
        /// matches the digit key Update checks.
        /// </summary>
        private void SetOptions(List<(string label, System.Action act)> list)
        {
            currentOptions.Clear();
            currentOptions.AddRange(list);
            options.Clear();

            for (var i = 0; i < currentOptions.Count; i++)
            {
                // The for-loop variable is shared across iterations, so the click handler captures
                // this copy. Without it every button would call Choose with the final count, which
                // Choose ignores.
                var index = i;
                var button = new VisualElement();
                button.style.backgroundColor = ButtonColor;
                button.style.marginTop = 4;
                Pad(button, 7f, 12f); Round(button, 6f);
                button.Add(Text($"{i + 1}.  {currentOptions[i].label}", 14, Color.white, true));
                // Hover colouring is done by hand because the options are plain VisualElements,
                // not Button controls.
                button.RegisterCallback<PointerEnterEvent>(_ => button.style.backgroundColor = ButtonHover);
                button.RegisterCallback<PointerLeaveEvent>(_ => button.style.backgroundColor = ButtonColor);
                button.RegisterCallback<ClickEvent>(_ => Choose(index));
                options.Add(button);
            }
        }

        /// <summary>
        /// Runs the action at index and ignores indices outside the current list, so stray digit
        /// keys do nothing.
        /// </summary>
        private void Choose(int index)
        {
            if (index >= 0 && index < currentOptions.Count) currentOptions[index].act?.Invoke();
        }

        /// <summary>
        /// Per-frame driver. While a dialogue is open it only handles closing and option keys.
        /// Otherwise, in walk mode with a mayor, it offers a demo leader first and a nearby citizen
        /// second, and starts the matching talk when E is pressed this frame.
        /// </summary>
        private void Update()
        {
            // Retries Build each frame until the UIDocument is ready; nothing else runs before
            // that.
            if (!built) Build();
            if (!built) return;
            var keyboard = Keyboard.current;
            var walking = viewModes != null && viewModes.Mode == ViewMode.Walk;

            if (IsOpen)
            {
                /* Der Wanderer kann weglaufen – der Dialog beendet sich dann von selbst. */
                var gone = !demoMode && (partner == null || partner.Transform == null);
                // A citizen talk ends when the walker or its Transform disappears, and a demo talk
                // ends when politics is missing or no demo is running. Either kind ends when the
                // view leaves walk mode.
                var endedDemo = demoMode && (politics == null || !politics.HasDemo);
                if (!walking || gone || endedDemo) { Close(); return; }
                if (keyboard == null) return;
                // Escape closes the dialogue; the press is handed to EscapeKey.Consume first.
                if (keyboard.escapeKey.wasPressedThisFrame) { EscapeKey.Consume(); Close(); return; }
                // Digit keys 1 to 9 map to the first nine options. Key.Digit1 + i relies on those
                // keys being consecutive, and the cap keeps i within them, so options past the
                // ninth can only be clicked.
                for (var i = 0; i < currentOptions.Count && i < 9; i++)
                    if (keyboard[Key.Digit1 + i].wasPressedThisFrame) Choose(i);
                return;
            }

            // Outside walk mode or without a mayor there is nothing to approach, so the hint is
            // hidden.
            if (!walking || mayor == null)
            {
                hint.style.display = DisplayStyle.None;
                return;
            }

            /* Laufende Demo: eigene Person, eigener Dialog. */
            if (politics != null &&
                politics.FindDemoLeader(mayor.transform.position, talkRange + 1.5f) != null)
            {
                // A demo leader within talkRange + 1.5 takes precedence over any pedestrian, so
                // the citizen search is skipped while a leader is near.
                hintLabel.text = $"E – Mit der Demo „{politics.DemoSlogan}“ sprechen";
                hint.style.display = DisplayStyle.Flex;
                if (keyboard != null && keyboard.eKey.wasPressedThisFrame) StartDemoConversation();
                return;
            }

            // Only a walker that carries a Citizen gets a hint; any other walker is treated as
            // nobody near.
            var near = pedestrians != null ? pedestrians.FindNearest(mayor.transform.position, talkRange) : null;
            if (near != null && near.Citizen != null)
            {
                hintLabel.text = $"E – {near.Citizen.FullName} ansprechen";
                hint.style.display = DisplayStyle.Flex;
                if (keyboard != null && keyboard.eKey.wasPressedThisFrame) StartConversation(near);
            }
            else
            {
                hint.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Switches into dialogue state. It blocks camera input, frees and shows the cursor so
        /// buttons can be clicked, disables mayor movement, and swaps the hint for the panel.
        /// </summary>
        private void OpenPanel()
        {
            IsOpen = true;
            ThirdPersonCamera.InputBlocked = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (mayor != null) mayor.InputEnabled = false;
            hint.style.display = DisplayStyle.None;
            ((VisualElement)panel.userData).style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Fills the mood bar with the value clamped to 0–100 percent. The colour is green above
        /// 65, accent above 40 up to 65, and red otherwise, so exactly 65 shows accent and the
        /// demo's 25 shows red.
        /// </summary>
        private void SetMood(float value)
        {
            moodFill.style.width = Length.Percent(Mathf.Clamp(value, 0f, 100f));
            moodFill.style.backgroundColor =
                value > 65f ? new Color(0.45f, 0.85f, 0.45f) :
                value > 40f ? Accent : new Color(0.9f, 0.32f, 0.28f);
        }

        /// <summary>
        /// Opens a talk with a walker and freezes it through pedestrians.SetFrozen at the mayor's
        /// position, a freeze that only Close releases. It shows name, age, occupation, home and
        /// happiness, then greets and lists the five fixed questions plus, for adults, flirting and
        /// possibly a proposal.
        /// </summary>
        public void StartConversation(PedestrianSystem.Walker walker)
        {
            if (!built) Build();
            partner = walker;
            demoMode = false;
            OpenPanel();
            pedestrians.SetFrozen(walker, true, mayor.transform.position);
            var c = walker.Citizen;

            nameLabel.text = $"{c.FullName}, {c.Age}";
            // A citizen without a home shows a dash instead of a building name, and happiness is
            // printed without decimals.
            infoLabel.text = $"{c.Occupation}  ·  wohnt: {(c.Home != null ? c.Home.Definition.displayName : "–")}  ·  " +
                             $"Zufriedenheit {c.Happiness:0} %";
            SetMood(c.Happiness);
            speech.text = Greeting(c);
            var options = new List<(string label, System.Action act)>();
            // Each question option calls Ask with its index, so the order of Questions decides
            // which answer it gets, and the last entry ends the talk.
            for (var i = 0; i < Questions.Length; i++)
            {
                var index = i;
                options.Add((Questions[i], () => Ask(index)));
            }

            /* Erwachsene kann man umwerben; bei genug Zuneigung und ohne
               eigenen Ehepartner ist auch ein Antrag möglich. */
            var life = MayorLife.Instance;
            // With the five questions and both extras a citizen talk has seven options, all within
            // the nine digit keys.
            if (life != null && c.Age >= 18)
            {
                options.Add(("(Flirten) Sie haben ein wunderbares Lächeln.",
                             () => speech.text = life.Flirt(c)));
                // The proposal appears only when affection is at least 6 and SpouseId is negative.
                // The replies to both flirting and proposing come from MayorLife.
                if (life.AffectionFor(c) >= 6 && life.SpouseId < 0)
                    options.Add(($"(Heiratsantrag) Willst du mich heiraten? (Hochzeit {GameSettings.Money(2500f, false)})",
                                 () => speech.text = life.Propose(c)));
            }

            SetOptions(options);
        }

        /// <summary>Gespräch mit der Wortführung einer Demo: dieselbe Box, andere Fragen.</summary>
        public void StartDemoConversation()
        {
            // Does nothing when no demo is running. partner is cleared so that Close unfreezes no
            // walker, and the mood bar is fixed at 25.
            if (!built) Build();
            if (politics == null || !politics.HasDemo) return;
            partner = null;
            demoMode = true;
            OpenPanel();

            nameLabel.text = $"Demo: „{politics.DemoSlogan}“";
            infoLabel.text = politics.PoliceAvailable
                                 ? "Die Wortführung der Demo wartet auf Ihre Antwort. Alles, was Sie sagen, hat Folgen."
                                 : "Die Wortführung der Demo wartet auf Ihre Antwort. (Keine Polizeiwache in der Stadt.)";
            SetMood(25f);
            speech.text = politics.DemoOpening();
            // Each answer comes from the politics system; the farewell entry calls Close directly
            // rather than through Ask.
            SetOptions(new List<(string label, System.Action act)>
            {
                ("Ich höre Ihnen zu. Erzählen Sie.", () => speech.text = politics.DemoListen()),
                ("Ich verspreche eine Lösung – in 30 Tagen.", () => speech.text = politics.DemoPromise()),
                ("Bitte gehen Sie nach Hause.", () => speech.text = politics.DemoSendHome()),
                ("Polizei: Demo auflösen lassen.", () => speech.text = politics.DemoPolice()),
                ("Auf Wiedersehen.", Close)
            });
        }

        /// <summary>
        /// Leaves dialogue state: it unfreezes the partner if there is one, clears the flags and
        /// camera blocking, and hides the panel. Mayor input and the locked, hidden cursor come
        /// back only when still in walk mode, which isn't the case when Update closed the talk
        /// because the view changed.
        /// </summary>
        private void Close()
        {
            // The walker is released with Vector3.zero as its position; in a demo talk partner is
            // null and this step is skipped.
            if (partner != null) pedestrians.SetFrozen(partner, false, Vector3.zero);
            partner = null;
            demoMode = false;
            IsOpen = false;
            ThirdPersonCamera.InputBlocked = false;
            if (mayor != null && viewModes != null && viewModes.Mode == ViewMode.Walk)
                mayor.InputEnabled = true;
            ((VisualElement)panel.userData).style.display = DisplayStyle.None;
            if (viewModes != null && viewModes.Mode == ViewMode.Walk)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Antwort auf eine der Fragen. Was die Person sagt, kommt aus ihrem Zustand:
        /// ein Arbeitsloser klagt wirklich über Jobs, eine Familie über Schule und Geburt.
        /// </summary>
        public void Ask(int index)
        {
            // In a demo talk the index refers to the demo option list, so it goes to Choose
            // instead of the citizen questions.
            if (demoMode) { Choose(index); return; }
            if (partner == null || partner.Citizen == null) return;
            var c = partner.Citizen;
            // Indices 0 to 3 pick an answer; any other index, including 4 for the farewell, closes
            // the talk.
            switch (index)
            {
                case 0: speech.text = HowAreYou(c); break;
                case 1: speech.text = Complaint(c); break;
                case 2: speech.text = Wish(c); break;
                case 3: speech.text = Opinion(c); break;
                default: Close(); break;
            }
        }

        /// <summary>
        /// Deterministic line choice: the same citizen, topic and day always give the same line,
        /// and the day term makes it change daily. Example: Id 4, topic 3 and day 10 give 124 + 51
        /// + 10 = 185, and 185 % 2 = 1 picks the second of two lines. Abs keeps the index
        /// non-negative if the sum is negative, and without a clock the day counts as 0.
        /// </summary>
        private string Pick(Citizen c, int topic, params string[] lines)
            => lines[Mathf.Abs(c.Id * 31 + topic * 17 + (clock != null ? clock.Day : 0)) % lines.Length];

        private string Greeting(Citizen c)
        {
            // Without a clock the hour is taken as noon, which gives "Guten Tag!". Hours before 5
            // get the late-night line, before 11 morning, before 18 day, and the rest evening.
            var hour = clock != null ? clock.TimeOfDay : 12f;
            var time = hour < 5f ? "Sie sind aber spät unterwegs, Bürgermeister!"
                     : hour < 11f ? "Guten Morgen!" : hour < 18f ? "Guten Tag!" : "Guten Abend!";
            // A grumpy personality or happiness below 35 wins over any other personality. TrimEnd
            // strips the exclamation mark so a full stop can follow the time greeting.
            if (c.Personality == Personality.Grantig || c.Happiness < 35f)
                return Pick(c, 0, time.TrimEnd('!') + ". Ach, Sie sind's. Was gibt's?",
                            "Hm. Der Bürgermeister persönlich. Hab nicht viel Zeit.",
                            "Na, auch mal unters Volk?");
            if (c.Personality == Personality.Schuechtern)
                return Pick(c, 0, "Oh … " + time + " Sie sind doch der Bürgermeister, oder?",
                            "Äh, hallo … ich hätte nicht gedacht, dass Sie mich ansprechen.");
            if (c.Personality == Personality.Gespraechig)
                return Pick(c, 0, time + " Wie schön, Sie mal persönlich zu treffen! Ich wollte Ihnen schon lange was sagen.",
                            time + " Na, das ist ja ein Zufall! Haben Sie kurz Zeit?");
            return Pick(c, 0, time + " Schön, Sie zu sehen, Bürgermeister.",
                        time + " Was kann ich für Sie tun?");
        }

        private string HowAreYou(Citizen c)
        {
            // Happiness above 70 gives a good mood line, above 45 a middling one, and 45 or below
            // a bad one. The errand sentence is appended, and the whole reply is wrapped in German
            // quotes.
            var mood = c.Happiness > 70f
                ? Pick(c, 1, "Richtig gut, danke!", "Bestens, ich kann nicht klagen.", "Super! Das Leben hier gefällt mir.")
                : c.Happiness > 45f
                ? Pick(c, 1, "Ganz okay.", "Es geht so, wie immer.", "Muss ja.")
                : Pick(c, 1, "Ehrlich gesagt nicht so gut.", "Schlecht. Wirklich schlecht.", "Fragen Sie lieber nicht.");

            // The errand depends on the current activity. Free time names the current building
            // only when it isn't the home, and unlisted activities fall back to job seeking when
            // the citizen wants a job but has none.
            var errand = c.Activity switch
            {
                Activity.Arbeit => c.Work != null ? $"Ich bin gerade auf dem Weg zur Arbeit – {c.Work.Definition.displayName}." : "Ich muss zur Arbeit.",
                Activity.Schule => c.Stage == LifeStage.Student ? "Ich hab gleich eine Vorlesung." : "Ich muss zur Schule, sonst gibt's Ärger.",
                Activity.Freizeit => c.Location != null && c.Location != c.Home
                    ? "Ich wollte noch kurz hierhin: " + c.Location.Definition.displayName + "."
                    : "Ich genieße einfach den Tag.",
                Activity.Nachtleben => Pick(c, 2, "Wir ziehen heute noch um die Häuser!", "Ich geh noch feiern, ist ja Wochenende."),
                Activity.Gottesdienst => "Ich bin auf dem Weg zum Gottesdienst.",
                Activity.Urlaub => "Ich bin eigentlich im Urlaub – " + c.Trip + "!",
                Activity.Schlafen => "Eigentlich sollte ich längst im Bett sein.",
                _ => c.WantsJob && !c.Employed ? "Ich suche immer noch Arbeit." : "Ich bin nur kurz draußen."
            };

            return "„" + mood + " " + errand + "“";
        }

        /// <summary>
        /// Maps the citizen's complaint key to two or three lines picked under topic 3; an unknown
        /// or null key gives a contented reply.
        /// </summary>
        private string Complaint(Citizen c)
        {
            string line;
            switch (c.Complaint)
            {
                case "arbeit":
                    line = Pick(c, 3, "Ich finde einfach keine Arbeit. Es gibt viel zu wenige Jobs in der Nähe.",
                                "Seit Wochen schreibe ich Bewerbungen. Bauen Sie mehr Gewerbe und Industrie!");
                    break;
                case "steuern":
                    // Without an economy reference the quoted tax falls back to 9.
                    line = Pick(c, 3, $"Die Steuern! {economy?.ResidentialTax ?? 9} Prozent – wovon soll man da noch leben?",
                                "Am Monatsende bleibt kaum was übrig. Die Steuern sind zu hoch.");
                    break;
                case "kriminalitaet":
                    line = Pick(c, 3, "Bei uns in der Straße wurde letzte Woche eingebrochen. Ich fühl mich nicht mehr sicher.",
                                "Nachts traue ich mich kaum noch raus. Wir brauchen mehr Polizei.");
                    break;
                case "wasser":
                    line = Pick(c, 3, "Bei uns kommt kein vernünftiges Wasser aus der Leitung!",
                                "Das Abwasser läuft nicht ab. Das ist eine Zumutung.");
                    break;
                case "laeden":
                    line = Pick(c, 3, "Im Laden sind die Regale leer. Wo soll ich denn einkaufen?",
                                "Gestern gab es kein Brot mehr. Da muss was passieren.");
                    break;
                case "strassen":
                    line = Pick(c, 3, "Die Straßen sind voller Schlaglöcher. Mein Auto leidet!",
                                "Wann werden die Straßen endlich repariert?");
                    break;
                case "laerm":
                    line = Pick(c, 3, "Die Disco nebenan! Jede Nacht Bässe bis vier Uhr früh.",
                                "Ich kann nachts nicht schlafen, so laut ist das Nachtleben hier.");
                    break;
                case "park":
                    line = Pick(c, 3, "Es gibt hier nirgends ein bisschen Grün. Nur Beton.",
                                "Meine Kinder haben keinen Platz zum Spielen.");
                    break;
                case "karriere":
                    // A career complaint with DebtUntil above 0 is about a failed business;
                    // otherwise it is about being fired or stuck.
                    line = c.DebtUntil > 0
                        ? Pick(c, 3, "Mein Laden ist pleite. Jetzt pfänden sie mir jeden Monat ein Viertel weg.",
                               "Selbstständig sein war mein Traum. Jetzt hab ich nur noch Schulden.")
                        : Pick(c, 3, "Man hat mich einfach rausgeworfen. Nach all den Jahren.",
                               "In meinem Job komme ich keinen Schritt weiter.");
                    break;
                case "urlaub":
                    line = Pick(c, 3, "Ich war seit zwei Jahren nicht mehr weg. Das Geld reicht einfach nicht.",
                                "Urlaub? Kenn ich nur noch aus dem Fernsehen.");
                    break;
                case "trauer":
                    line = Pick(c, 3, "Mir geht es gerade nicht gut. Wir haben jemanden verloren.",
                                "Es ist gerade alles etwas viel – privat, meine ich.");
                    break;
                case "viertel":
                    line = Pick(c, 3, "Hier liegt überall Müll, nachts traue ich mich nicht raus.",
                                "Unser Viertel hat einen miesen Ruf – das merkt man bei jeder Bewerbung.");
                    break;
                case "zustand":
                    line = Pick(c, 3, "Bei uns regnet es durchs Dach. Der Vermieter tut nichts.",
                                "Im Bad wächst Schimmel – das Haus ist völlig heruntergekommen.");
                    break;
                case "kultur":
                    line = Pick(c, 3, "So eine große Stadt und kein Theater, kein Museum. Abends ist hier nichts los.",
                                "Für jedes Konzert muss ich in die Nachbarstadt fahren.");
                    break;
                case "schule":
                    // Kita and school children ask for a school place; every other stage asks for
                    // a university place.
                    line = c.Stage == LifeStage.Kitakind || c.Stage == LifeStage.Schulkind
                        ? Pick(c, 3, "Ich hab keinen Schulplatz! Alle meine Freunde haben einen.",
                               "Mama sagt, es gibt keinen Platz für mich in der Schule.")
                        : Pick(c, 3, "Ich bekomme keinen Studienplatz. Die Stadt braucht eine Universität!",
                               "Ohne Uni muss ich bald wegziehen.");
                    break;
                case "pendeln":
                    line = Pick(c, 3, "Mein Arbeitsweg ist eine Ewigkeit. Jeden Tag Stau.",
                                "Ich pendle viel zu weit. Arbeit in der Nähe wäre schön.");
                    break;
                case "arzt":
                    line = Pick(c, 3, "Ich bin krank und bekomme einfach keinen Arzttermin.",
                                "Die Praxen sind voll. Wir brauchen mehr Ärzte!");
                    break;
                case "geburt":
                    line = Pick(c, 3, "Unser Kind kam ohne Hebamme zur Welt. Das war beängstigend.",
                                "Für werdende Eltern gibt es hier keine Hebamme.");
                    break;
                case "unterfordert":
                    // With no workplace the building name interpolates as empty text.
                    line = Pick(c, 3, $"Ich hab {c.EducationName} und arbeite trotzdem bei {c.Work?.Definition.displayName}. Das ist frustrierend.",
                                "Für meine Qualifikation gibt es hier einfach keine passenden Stellen.");
                    break;
                case "miete":
                    // RentBurden is printed times 100 without decimals, so 0.42 reads as 42
                    // percent.
                    line = Pick(c, 3, $"Die Miete frisst {c.RentBurden * 100f:0} Prozent von allem, was wir verdienen!",
                                "Noch eine Mieterhöhung, und wir müssen wegziehen.",
                                "Ich suche schon seit Wochen eine günstigere Wohnung.");
                    break;
                case "krankenhaus":
                    line = Pick(c, 3, "In meinem Alter braucht man einen Arzt in der Nähe. Es gibt kein Krankenhaus!",
                                "Wenn mir was passiert – wo soll ich denn hin?");
                    break;
                default:
                    line = Pick(c, 3, "Eigentlich nichts. Ich bin zufrieden.",
                                "Hm, mir fällt gerade nichts ein. Machen Sie weiter so.");
                    break;
            }
            return "„" + line + "“";
        }

        /// <summary>
        /// Unlike complaints, most wishes are fixed per key; only the default picks among three
        /// lines under topic 4.
        /// </summary>
        private string Wish(Citizen c)
        {
            string line;
            switch (c.Wish)
            {
                case "arbeit": line = "Mehr Arbeitsplätze in der Nähe – Läden, Büros, Werkstätten."; break;
                case "steuern": line = "Niedrigere Steuern. Wenigstens ein, zwei Prozent."; break;
                case "kriminalitaet": line = "Eine Polizeiwache in unserem Viertel."; break;
                case "wasser": line = "Endlich vernünftiges Wasser und Abwasser."; break;
                case "laeden": line = "Volle Regale. Vielleicht mehr Bauernhöfe in der Gegend?"; break;
                case "strassen": line = "Dass die Straßen repariert werden."; break;
                case "laerm": line = "Ruhe in der Nacht. Die Disco gehört nicht neben Wohnhäuser."; break;
                case "park": line = "Einen Park in der Nähe, mit Bäumen und Bänken."; break;
                case "karriere": line = "Mehr sichere Jobs – und Hilfe für Leute, die sich selbstständig machen."; break;
                case "urlaub": line = "Dass man sich hier auch mal einen Urlaub leisten kann."; break;
                case "trauer": line = "Einfach ein bisschen Ruhe und Menschen, die zuhören."; break;
                case "viertel": line = "Dass sich jemand um unser Viertel kümmert: Parks, Sauberkeit, Polizei."; break;
                case "zustand": line = "Dass das Haus endlich repariert wird."; break;
                case "kultur": line = "Ein Theater oder ein Museum – ein bisschen Kultur."; break;
                // Only students ask for a university here; every other stage asks for a school
                // place.
                case "schule": line = c.Stage == LifeStage.Student ? "Eine Universität in der Stadt." : "Einen Schulplatz – eine neue Schule wäre toll."; break;
                case "pendeln": line = "Einen Job in der Nähe. Oder wenigstens weniger Stau."; break;
                case "arzt": line = "Eine Arztpraxis in der Nähe."; break;
                case "geburt": line = "Ein Hebammenhaus für junge Familien."; break;
                case "unterfordert": line = "Anspruchsvolle Jobs: Büros, Krankenhäuser, Schulen, Hightech."; break;
                case "miete": line = "Bezahlbare Wohnungen. Eine Mietpreisbremse oder einfach mehr Wohnhäuser."; break;
                case "krankenhaus": line = "Ein Krankenhaus. Das ist für uns Ältere wichtig."; break;
                default: line = Pick(c, 4, "Vielleicht ein Kino? Oder ein Stadion!", "Mehr Feste auf dem Marktplatz!", "Ein Tierpark wäre schön für die Kinder."); break;
            }
            return "„" + line + "“";
        }

        private string Opinion(Citizen c)
        {
            // Four tiers by happiness (above 75, above 55, above 35, and 35 or below), each with
            // two lines under topic 5.
            var line = c.Happiness > 75f
                ? Pick(c, 5, "Sie machen einen tollen Job! Meine Stimme haben Sie.", "Bester Bürgermeister, den wir je hatten.")
                : c.Happiness > 55f
                ? Pick(c, 5, "Ganz ordentlich. Aber da geht noch was.", "Nicht schlecht. Ich bin gespannt, was noch kommt.")
                : c.Happiness > 35f
                ? Pick(c, 5, "Ehrlich? Ich bin enttäuscht.", "Viele Versprechen, wenig passiert.")
                : Pick(c, 5, "Bei der nächsten Wahl sind Sie weg, das sag ich Ihnen!", "Wenn das so weitergeht, gehen wir auf die Straße.");
            return "„" + line + "“";
        }

        /// <summary>
        /// Layout rows ignore pointer events so the full-width absolute containers don't catch
        /// clicks outside the panel.
        /// </summary>
        private static VisualElement Row(Position position) =>
            new() { pickingMode = PickingMode.Ignore, style = { position = position, flexDirection = FlexDirection.Row } };

        /// <summary>
        /// Labels ignore pointer events so clicks reach the option button beneath them. Margins are
        /// zeroed so spacing comes only from margins set explicitly afterwards.
        /// </summary>
        private static Label Text(string text, int size, Color color, bool bold = false)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.style.fontSize = size;
            label.style.color = color;
            label.style.unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal;
            label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom = 0;
            return label;
        }

        /// <summary>
        /// Sets padding v on top and bottom and padding h on left and right.
        /// </summary>
        private static void Pad(VisualElement e, float v, float h)
        {
            e.style.paddingTop = e.style.paddingBottom = v;
            e.style.paddingLeft = e.style.paddingRight = h;
        }

        /// <summary>
        /// Applies one radius r to all four corners.
        /// </summary>
        private static void Round(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
        }
    }
}
