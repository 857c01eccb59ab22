/*
 * Builds the city hall side panel from live singleton systems: mayor approval, party membership
 * and founding, scandals, council, referendums, the election campaign and the press feed. Refresh
 * clears the body and redraws every section in a fixed order. Each section returns early, drawing
 * nothing, when a system instance it needs is null. Buttons call those systems directly; calls
 * that return a message go through Say, which shows the message and redraws. The picker flags and
 * the party-founding form values are fields on the panel, so they survive the full rebuild that
 * follows each click.
 */
using System.Collections.Generic;
using QuaveLor.Core;
using QuaveLor.Politics;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>
    /// The mayor's seat: mood, scandals, party, council, referendum and
    /// re-election campaign. Every element reads a live system and every
    /// action goes through its public entry point.
    /// </summary>
    internal sealed class CityHallPanel : SidePanelView
    {
        /// <summary>
        /// Middle colour of the three-colour scales used below. Approval uses it for 40–60, council
        /// satisfaction for 30–50, and it also marks signatures, the decision phase, open promises
        /// and the running campaign.
        /// </summary>
        private static readonly Color Amber = new Color(0.95f, 0.75f, 0.3f, 1f);
        /// <summary>
        /// Receives the non-empty messages passed to Say. It may be null, because Say invokes it
        /// through ?. and skips it then.
        /// </summary>
        private readonly System.Action<string> toast;
        /// <summary>
        /// Whether campaign posters and speeches may fall back to the city treasury. The toggle at
        /// the end of Campaign sets it, and it is passed to campaign.Posters and campaign.Speech.
        /// It keeps its value across rebuilds.
        /// </summary>
        private bool cityMoney;
        /// <summary>
        /// True while the list of pledgeable laws is open. It is cleared when a pledge is chosen.
        /// </summary>
        private bool pickingPledge;
        /// <summary>
        /// True while the list of laws for a council-initiated referendum is open. It is cleared
        /// when one is started.
        /// </summary>
        private bool pickingReferendum;

        /// <summary>Founding a party: name, colour, short name, up to three laws.</summary>
        private bool founding;
        /// <summary>
        /// Refresh discards and recreates the TextFields, so typed values are kept here and copied
        /// back in as each field's initial value.
        /// </summary>
        private string foundName = "";
        private string foundShort = "";
        /// <summary>
        /// Index into PartyColors. It starts at the first colour and changes only through a swatch
        /// click.
        /// </summary>
        private int foundColor;
        /// <summary>
        /// Ids of the laws picked for the new party's programme. The pick handler keeps the set at
        /// three entries at most.
        /// </summary>
        private readonly HashSet<string> program = new HashSet<string>();
        /// <summary>
        /// True while the law list for a motion is open. It is drawn only while the player is
        /// ousted.
        /// </summary>
        private bool pickingMotion;
        /// <summary>
        /// Colours offered as swatches when founding a party. Their order is the same as the
        /// foundColor index.
        /// </summary>
        private static readonly Color[] PartyColors =
        {
            new Color(0.95f, 0.55f, 0.15f), new Color(0.6f, 0.3f, 0.85f),
            new Color(0.15f, 0.7f, 0.75f), new Color(0.9f, 0.3f, 0.55f),
            new Color(0.45f, 0.45f, 0.5f), new Color(0.2f, 0.45f, 0.85f),
        };

        /// <summary>
        /// Stores the message callback and creates the panel under its title through the base
        /// class.
        /// </summary>
        public CityHallPanel(System.Action<string> toast)
        {
            this.toast = toast;
            Create("Rathaus");
        }

        /// <summary>
        /// Reports true unconditionally.
        /// </summary>
        public override bool Live => true;

        /// <summary>
        /// Rebuilds the whole body from current system state. Each section method appends its own
        /// elements, so the call order below is also the order on screen.
        /// </summary>
        public override void Refresh()
        {
            // A rebuild while the cursor is in a field would steal focus
            // mid-typing; skip it until the field is left again.
            var focused = Root.panel?.focusController?.focusedElement as VisualElement;
            // Focus often lands on the inner input element rather than on the TextField itself, so
            // ancestors are checked as well. A focused field outside this panel does not block the
            // rebuild.
            if (focused != null && Root.Contains(focused) &&
                (focused is TextField || focused.GetFirstAncestorOfType<TextField>() != null))
                return;

            var body = Body;
            // Clearing first means every section is rebuilt from scratch; nothing from the
            // previous build is reused.
            body.Clear();
            Approval(body);
            PartySection(body);
            Scandals(body);
            Council(body);
            Referendum(body);
            Campaign(body);
            Press(body);
        }

        /// <summary>
        /// Common end of every action that returns a message: it shows the message if there is one,
        /// then redraws.
        /// </summary>
        private void Say(string text)
        {
            if (!string.IsNullOrEmpty(text))
                toast?.Invoke(text);
            // This runs even for a null or empty message, so state changes without a message still
            // show up. Handlers that close a picker clear their flag before calling Say, so the
            // list is already gone from this redraw.
            Refresh();
        }

        /// <summary>A horizontal bar with value out of 1.</summary>
        private static VisualElement Bar(float value01, Color color)
        {
            var back = new VisualElement
            {
                style =
                {
                    height = 12,
                    marginTop = 4,
                    backgroundColor = new Color(1f, 1f, 1f, 0.08f),
                },
            };
            UiBlocks.Radius(back, 4);
            var fill = new VisualElement();
            fill.style.height = 12;
            fill.style.width = Length.Percent(Mathf.Clamp01(value01) * 100f);
            fill.style.backgroundColor = color;
            UiBlocks.Radius(fill, 4);
            back.Add(fill);
            return back;
        }

        /// <summary>
        /// Lays buttons out in a wrapping row. It sets the right and bottom margins on each passed
        /// element, so callers should pass fresh elements.
        /// </summary>
        private static VisualElement ButtonRow(params VisualElement[] buttons)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.Wrap;
            row.style.marginTop = 4;
            foreach (var b in buttons)
            {
                b.style.marginRight = 6;
                b.style.marginBottom = 4;
                row.Add(b);
            }
            return row;
        }

        // ----------------------------------------------------------------
        // Sections
        // ----------------------------------------------------------------

        private static void Approval(VisualElement body)
        {
            // Approval is on a 0–100 scale. It is divided by 100 for the bar, and 60 and 40 split
            // green, amber and red, so 55 shows amber.
            var media = MediaSystem.Instance;
            if (media == null)
                return;
            body.Add(UiBlocks.Section("Ansehen des Bürgermeisters"));
            var v = media.Approval;
            var header = UiBlocks.AddRow(body, "Ansehen", false);
            // The vote bonus is appended only when its magnitude is at least 0.5. A positive bonus
            // gets an explicit plus and a negative one carries its own minus from formatting, so
            // 2.4 reads "+2" and -0.3 adds nothing.
            header.text = $"{v:0} %" +
                          (MediaSystem.VoteBonus >= 0.5f ? $"  ·  +{MediaSystem.VoteBonus:0} Punkte bei der Wahl"
                              : MediaSystem.VoteBonus <= -0.5f ? $"  ·  {MediaSystem.VoteBonus:0} Punkte bei der Wahl" : "");
            header.style.color = v >= 60f ? UiBlocks.Good : v >= 40f ? Amber : UiBlocks.Danger;
            body.Add(Bar(v / 100f, v >= 60f ? UiBlocks.Good : v >= 40f ? Amber : UiBlocks.Danger));
            body.Add(UiBlocks.Note("Folgt langsam der Zufriedenheit in der Stadt; Presseberichte und Skandale schieben es hoch oder runter."));
        }

        /// <summary>
        /// The whole section, heading included, is skipped when there is no active scandal.
        /// </summary>
        private void Scandals(VisualElement body)
        {
            var media = MediaSystem.Instance;
            if (media == null || media.Scandals.Count == 0)
                return;
            body.Add(UiBlocks.Section("Skandal"));
            foreach (var s in media.Scandals)
            {
                var title = UiBlocks.Text(s.Title, 14, UiBlocks.Danger, true);
                title.style.whiteSpace = WhiteSpace.Normal;
                body.Add(title);
                body.Add(UiBlocks.Note(s.Text));
                // Once answered, a scandal shows only how many weeks remain. Unanswered ones get
                // the three response buttons.
                if (s.Answered)
                {
                    body.Add(UiBlocks.Note(s.WeeksLeft > 0
                        ? $"Die Geschichte läuft noch etwa {s.WeeksLeft} Woche(n)."
                        : "Fast ausgestanden."));
                }
                else
                {
                    body.Add(UiBlocks.Note("Reagieren Sie binnen einer Woche – sonst gilt es als Aussitzen."));
                    // Each button passes the scandal from this iteration together with one
                    // response kind to media.Respond. The returned text is shown, and the panel
                    // redraws so the scandal moves to its answered form.
                    body.Add(ButtonRow(
                        UiBlocks.SmallButton("Entschuldigen",
                            () => Say(media.Respond(s, MediaSystem.Response.Entschuldigen))),
                        UiBlocks.SmallButton($"Untersuchung ({UiBlocks.FormatMoney(25000)})",
                            () => Say(media.Respond(s, MediaSystem.Response.Untersuchung))),
                        UiBlocks.SmallButton("Aussitzen",
                            () => Say(media.Respond(s, MediaSystem.Response.Aussitzen)))));
                }
            }
        }

        /// <summary>
        /// Shows the player's party, the out-of-office tools, and the join, leave and found
        /// controls, each behind its own unlock check.
        /// </summary>
        private void PartySection(VisualElement body)
        {
            var parties = PartySystem.Instance;
            var politics = PoliticsSystem.Instance;
            if (parties == null || politics == null)
                return;
            body.Add(UiBlocks.Section(politics.Ousted ? "Sie als Bürger" : "Ihre Partei"));
            // This is null when no catalogue party has the player's id; the row then shows a dash
            // and keeps the default colour.
            var my = System.Array.Find(PolicyCatalog.Parties, x => x.Id == parties.PlayerParty);
            // The label depends on whether the player is still under the default "du" party
            // without having founded one.
            var name = UiBlocks.AddRow(body,
                parties.PlayerParty == "du" && !parties.FoundedOwn ? "Sie treten an für" : "Mitglied der",
                false);
            name.text = my != null ? $"{my.Name} ({my.Short})" : "–";
            if (my != null)
                name.style.color = my.Color;

            // Only when ousted: it shows the ruling party, a toggle to run in the next election,
            // and a motion picker.
            if (politics.Ousted)
            {
                // Out of office: the opponent rules, and you can campaign back
                // in and still propose laws.
                var ruler = System.Array.Find(PolicyCatalog.Parties, x => x.Id == politics.RulingParty);
                var gone = UiBlocks.AddRow(body, "Es regiert", false);
                gone.text = ruler?.Name ?? "–";
                gone.style.color = UiBlocks.Danger;
                body.Add(UiBlocks.RuleToggle(
                    $"Bei der Wahl {politics.ElectionMonth:00}/{politics.ElectionYear} antreten",
                    politics.Candidate, v => politics.Candidate = v));
                body.Add(ButtonRow(
                    UiBlocks.SmallButton(pickingMotion ? "Antrag: abbrechen" : "Gesetz vorschlagen …",
                        () => { pickingMotion = !pickingMotion; Refresh(); })));
                if (pickingMotion)
                {
                    var council = CouncilSystem.Instance;
                    // If the player's party holds council seats, the motion goes to the council
                    // through SubmitMotion. Otherwise it becomes a player initiative through
                    // ReferendumSystem. When that system is missing, Say gets null and only
                    // redraws.
                    bool viaParty = council != null && council.SeatsOf(parties.PlayerParty) > 0;
                    body.Add(UiBlocks.Note(viaParty
                        ? $"Ihre Fraktion ({my?.Short}) bringt den Antrag in den Stadtrat."
                        : "Ihre Partei hat keinen Sitz – Sie starten ein Bürgerbegehren und sammeln Unterschriften."));
                    foreach (var p in PolicyCatalog.Policies)
                    {
                        // Active laws are always listed, as repeal options. Inactive laws are
                        // listed only once their "law." unlock is granted.
                        bool active = politics.IsActive(p.Id);
                        if (!active && !UnlockManager.IsUnlocked("law." + p.Id))
                            continue;
                        var policy = p;
                        var b = UiBlocks.SmallButton((active ? "Abschaffen: " : "Einführen: ") + p.Name,
                            () => { pickingMotion = false;
                                Say(viaParty
                                    ? parties.SubmitMotion(policy.Id, !active)
                                    : ReferendumSystem.Instance?.StartPlayerInitiative(policy.Id, !active)); });
                        b.style.marginTop = 2;
                        b.style.alignSelf = UnityEngine.UIElements.Align.FlexStart;
                        body.Add(b);
                    }
                }
            }

            // Join buttons list every catalogue party except "du" and the current party.
            // "Austreten" appears only when the player is in a party other than "du".
            if (UnlockManager.IsUnlocked("politik.partei_beitreten"))
            {
                var parts = new List<VisualElement>();
                foreach (var p in PolicyCatalog.Parties)
                {
                    if (p.Id == "du" || p.Id == parties.PlayerParty)
                        continue;
                    var target = p;
                    parts.Add(UiBlocks.SmallButton($"{p.Short} beitreten", () => Say(parties.Join(target.Id))));
                }

                if (parties.PlayerParty != "du")
                    parts.Add(UiBlocks.SmallButton("Austreten", () => Say(parties.Leave())));
                body.Add(ButtonRow(parts.ToArray()));
                body.Add(UiBlocks.Note(
                    "Ihre Stimmen zählen für Ihre Partei, sie spendet in die Wahlkampfkasse, ihre Fraktion stimmt mit Ihnen. "
                    + "Ein Wechsel im Amt kostet Ansehen."));
            }

            // The founding controls disappear for good once FoundedOwn is true.
            if (UnlockManager.IsUnlocked("politik.partei_gruenden") && !parties.FoundedOwn)
            {
                body.Add(ButtonRow(UiBlocks.SmallButton(
                    founding ? "Gründung: abbrechen" : $"Eigene Partei gründen ({UiBlocks.FormatMoney(5000)}) …",
                    () => { founding = !founding; Refresh(); })));
                if (founding)
                {
                    // Each field writes edits straight back to its field on the panel, so a
                    // rebuild triggered elsewhere keeps the typed text.
                    var nameField = new TextField("Name") { value = foundName };
                    nameField.RegisterValueChangedCallback(e => foundName = e.newValue);
                    // UiFocus.IsTyping is set on focus in and cleared on focus out, so it tracks
                    // whether this form's text field has focus.
                    nameField.RegisterCallback<FocusInEvent>(_ => UiFocus.IsTyping = true);
                    nameField.RegisterCallback<FocusOutEvent>(_ => UiFocus.IsTyping = false);
                    body.Add(nameField);
                    // The short-name field accepts at most five characters.
                    var shortField = new TextField("Kürzel") { value = foundShort, maxLength = 5 };
                    shortField.RegisterValueChangedCallback(e => foundShort = e.newValue);
                    shortField.RegisterCallback<FocusInEvent>(_ => UiFocus.IsTyping = true);
                    shortField.RegisterCallback<FocusOutEvent>(_ => UiFocus.IsTyping = false);
                    body.Add(shortField);
                    var swatches = new VisualElement();
                    swatches.style.flexDirection = FlexDirection.Row;
                    swatches.style.marginTop = 4;
                    for (int c = 0; c < PartyColors.Length; c++)
                    {
                        // The loop variable is shared by all closures of a for loop. Without this
                        // copy every swatch click would store PartyColors.Length, which is past
                        // the end of the array.
                        int index = c;
                        var swatch = new VisualElement();
                        swatch.style.width = swatch.style.height = 24;
                        swatch.style.marginRight = 6;
                        swatch.style.backgroundColor = PartyColors[c];
                        UiBlocks.Radius(swatch, 12);
                        // The selected swatch gets a white border; the others get a transparent
                        // border of the same width, so sizes stay equal.
                        UiBlocks.Border(swatch, 2, c == foundColor ? Color.white : Color.clear);
                        swatch.RegisterCallback<ClickEvent>(_ => { foundColor = index; Refresh(); });
                        swatches.Add(swatch);
                    }

                    body.Add(swatches);
                    body.Add(UiBlocks.Note($"Programm: bis zu drei Gesetze wählen ({program.Count}/3)."));
                    var picks = new List<VisualElement>();
                    // Only laws whose "law." unlock is granted can be put in the programme.
                    foreach (var p in PolicyCatalog.Policies)
                    {
                        if (!UnlockManager.IsUnlocked("law." + p.Id))
                            continue;
                        var target = p;
                        var b = UiBlocks.SmallButton(p.Name, () =>
                        {
                            // Remove succeeds for an already picked law, so a click toggles it
                            // off. A new law is added only while fewer than three are picked; with
                            // three picked, clicking a fourth does nothing.
                            if (!program.Remove(target.Id) && program.Count < 3)
                                program.Add(target.Id);
                            Refresh();
                        });
                        UiBlocks.SetSelected(b, program.Contains(p.Id));
                        picks.Add(b);
                    }

                    body.Add(ButtonRow(picks.ToArray()));
                    var found = UiBlocks.SmallButton("Partei gründen", () =>
                    {
                        // The programme is passed as a new list, not the panel's own set. The form
                        // closes only if FoundedOwn has become true, so a refused attempt keeps
                        // the entered name, short name, colour and picks.
                        string r = parties.Found(foundName, foundShort, PartyColors[foundColor],
                            new List<string>(program));
                        if (parties.FoundedOwn)
                            founding = false;
                        Say(r);
                    });
                    found.style.marginTop = 6;
                    found.style.alignSelf = UnityEngine.UIElements.Align.FlexStart;
                    body.Add(found);
                }
            }
        }

        /// <summary>
        /// Shows the seat distribution, the government's majority, per-party satisfaction with
        /// coalition buttons, and the pending motion with stance buttons.
        /// </summary>
        private void Council(VisualElement body)
        {
            var council = CouncilSystem.Instance;
            if (council == null)
                return;
            body.Add(UiBlocks.Section("Stadtrat"));
            if (!council.Active)
            {
                body.Add(UiBlocks.Note($"Unter {CouncilSystem.MinPopulation} Einwohnern gibt es keinen Stadtrat – Sie entscheiden allein."));
                return;
            }

            // Once active, the council may still have no seats until it first meets. This return
            // also keeps TotalSeats from being zero in the percentage division below.
            if (council.TotalSeats == 0)
            {
                body.Add(UiBlocks.Note("Der Stadtrat tritt zu Beginn des nächsten Monats zusammen."));
                return;
            }

            // The seat band: one segment per party; your own and the coalition are opaque, the rest dimmed.
            var band = new VisualElement();
            band.style.flexDirection = FlexDirection.Row;
            band.style.height = 16;
            band.style.marginTop = 4;
            UiBlocks.Radius(band, 4);
            band.style.overflow = UnityEngine.UIElements.Overflow.Hidden;
            foreach (var p in PolicyCatalog.Parties)
            {
                int n = council.SeatsOf(p.Id);
                if (n == 0)
                    continue;
                var seg = new VisualElement();
                // Each segment's width is that party's share of all seats, so 7 of 35 seats gives
                // 20 %. Parties without seats get no segment.
                seg.style.width = Length.Percent(n * 100f / council.TotalSeats);
                seg.style.backgroundColor = p.Color;
                // The "du" party and coalition partners are drawn at full opacity; all other
                // parties at 0.45.
                seg.style.opacity = p.Id == "du" || council.InCoalition(p.Id) ? 1f : 0.45f;
                band.Add(seg);
            }

            body.Add(band);
            var gov = UiBlocks.AddRow(body, "Regierung", false);
            gov.text = $"{council.GovernmentSeats} von {council.TotalSeats} Sitzen"
                       + (council.HasMajority ? " · Mehrheit" : " · keine Mehrheit");
            gov.style.color = council.HasMajority ? UiBlocks.Good : UiBlocks.Danger;

            // One row per seated party, in catalogue order, the same as the band above.
            foreach (var p in PolicyCatalog.Parties)
            {
                int n = council.SeatsOf(p.Id);
                if (n == 0)
                    continue;
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = UnityEngine.UIElements.Align.Center;
                row.style.marginTop = 3;
                var name = UiBlocks.Text(
                    $"{p.Short}  {n} {(n == 1 ? "Sitz" : "Sitze")}" +
                    (p.Id == "du" ? " (Sie)" : council.InCoalition(p.Id) ? " · Koalition" : ""),
                    12, p.Color, p.Id == "du" || council.InCoalition(p.Id));
                name.style.width = 170;
                row.Add(name);
                // Satisfaction and the coalition button are shown only for other parties.
                // Satisfaction turns green at 50, amber at 30 and red below.
                if (p.Id != "du")
                {
                    float satisfaction = council.Satisfaction(p.Id);
                    row.Add(UiBlocks.Text($"Zufriedenheit {satisfaction:0} %", 12,
                        satisfaction >= 50 ? UiBlocks.Good : satisfaction >= 30 ? Amber : UiBlocks.Danger));
                    // The button calls EndCoalition or OfferCoalition depending on coalition
                    // status when the row was built, then redraws to show the outcome.
                    var coalition = council.InCoalition(p.Id)
                        ? UiBlocks.SmallButton("Koalition beenden", () => { council.EndCoalition(p.Id); Refresh(); })
                        : UiBlocks.SmallButton("Koalition anbieten", () => { council.OfferCoalition(p.Id); Refresh(); });
                    coalition.style.marginLeft = 8;
                    row.Add(coalition);
                }

                body.Add(row);
            }

            var pending = council.Pending;
            if (pending != null)
            {
                // Party and law lookups may return null; the null-conditional access then leaves
                // their names empty in the headline.
                var mover = CouncilSystem.Find(pending.Party);
                var motion = PolicyCatalog.Find(pending.Policy);
                var head = UiBlocks.Text(
                    $"Antrag der {mover?.Short}: „{motion?.Name}“ " + (pending.Enact ? "einführen" : "abschaffen"),
                    13, Color.white, true);
                head.style.marginTop = 8;
                head.style.whiteSpace = WhiteSpace.Normal;
                body.Add(head);
                if (motion != null)
                    body.Add(UiBlocks.Note(motion.Description));
                // Days left are the vote day minus elapsed days, rounded up and never below 0.
                // Vote day 12.0 at elapsed 9.3 gives 2.7, shown as 3. Without a GameClock, elapsed
                // counts as 0.
                int left = Mathf.Max(0,
                    Mathf.CeilToInt((float)(pending.VoteDay -
                                    (GameClock.Instance != null ? GameClock.Instance.ElapsedDays : 0d))));
                body.Add(UiBlocks.Note($"Abstimmung in {left} Tagen. Ihre Fraktion und die Koalition folgen Ihrer Linie."
                    + (pending.MayorStance > 0 ? " Sie unterstützen den Antrag." :
                        pending.MayorStance < 0 ? " Sie lehnen den Antrag ab." : "")));
                // The buttons set a stance of +1 or -1; there is no button to go back to neutral
                // (0).
                body.Add(ButtonRow(
                    UiBlocks.SmallButton("Unterstützen", () => { council.SetStance(1); Refresh(); }),
                    UiBlocks.SmallButton("Ablehnen", () => { council.SetStance(-1); Refresh(); })));
            }
        }

        /// <summary>
        /// Shows the current referendum according to its phase, or else the starter for a council
        /// referendum, followed by the last result.
        /// </summary>
        private void Referendum(VisualElement body)
        {
            var referendum = ReferendumSystem.Instance;
            var politics = PoliticsSystem.Instance;
            if (referendum == null || politics == null)
                return;
            body.Add(UiBlocks.Section("Bürgerbegehren"));
            var ongoing = referendum.Current;
            if (ongoing != null)
            {
                // A set Initiator marks a citizen initiative and also adds an initiator row. A
                // null Initiator marks a council-initiated referendum.
                var head = UiBlocks.Text(
                    ongoing.Initiator != null
                        ? $"Bürgerbegehren: {ongoing.Title}"
                        : $"Ratsbegehren: {ongoing.Title}",
                    13, Color.white, true);
                head.style.whiteSpace = WhiteSpace.Normal;
                body.Add(head);
                var law = PolicyCatalog.Find(ongoing.Policy);
                if (law != null)
                    body.Add(UiBlocks.Note(law.Description));
                if (ongoing.Initiator != null)
                    UiBlocks.AddRow(body, "Initiative", false).text = ongoing.Initiator;
                // The remaining days are rounded up, so any fraction left counts as a whole day.
                int left = Mathf.CeilToInt(referendum.DaysLeft);
                if (ongoing.Phase == ReferendumSystem.Phase.Sammlung)
                {
                    // The signature bar uses Amber and gets clamped to full width by Bar.
                    int need = referendum.SignaturesNeeded;
                    UiBlocks.AddRow(body, "Unterschriften", false).text =
                        $"{ongoing.Signatures:N0} von {need:N0} · noch {left} Tage";
                    body.Add(Bar(ongoing.Signatures / need, Amber));
                }
                else if (ongoing.Phase == ReferendumSystem.Phase.Entscheidung)
                {
                    // In this phase the player has to choose: Adopt enacts the law, Reject sends
                    // it to a vote. Both show the returned message and redraw.
                    body.Add(UiBlocks.Text(
                        $"Quorum erreicht! Entscheiden Sie binnen {left} Tagen – sonst kommt der Bürgerentscheid.",
                        13, Amber, true));
                    body.Add(ButtonRow(
                        UiBlocks.SmallButton("Übernehmen (Gesetz beschließen)", () => Say(referendum.Adopt())),
                        UiBlocks.SmallButton("Ablehnen → Bürgerentscheid", () => Say(referendum.Reject()))));
                }
                else
                {
                    // Forecast returns fractions that are shown as percentages. The line turns
                    // green only when the yes share is above one half.
                    var (yes, turnout) = referendum.Forecast();
                    UiBlocks.AddRow(body, "Abstimmung", false).text = $"in {left} Tagen";
                    var fc = UiBlocks.AddRow(body, "Umfrage", false);
                    fc.text = $"{yes * 100f:0} % Ja · {turnout * 100f:0} % wollen abstimmen";
                    fc.style.color = yes > 0.5f ? UiBlocks.Good : UiBlocks.Danger;
                    body.Add(UiBlocks.Note($"Gültig, wenn die Mehrheit Ja sagt und das mindestens {20f:0} % aller Wahlberechtigten sind."));
                }

                // Recommendation buttons are offered while collecting and while voting, but not in
                // the decision phase.
                if (ongoing.Phase != ReferendumSystem.Phase.Entscheidung)
                {
                    string stance = ongoing.Recommendation > 0 ? "Ihre Empfehlung: Ja"
                        : ongoing.Recommendation < 0 ? "Ihre Empfehlung: Nein"
                        : "Keine Empfehlung";
                    body.Add(UiBlocks.Note(stance + " – Ihre Empfehlung zieht, wenn Ihr Ansehen hoch ist. Liegen Sie daneben, schadet es."));
                    body.Add(ButtonRow(
                        UiBlocks.SmallButton("Ja empfehlen", () => { referendum.Recommend(1); Refresh(); }),
                        UiBlocks.SmallButton("Nein empfehlen", () => { referendum.Recommend(-1); Refresh(); }),
                        UiBlocks.SmallButton("Neutral", () => { referendum.Recommend(0); Refresh(); })));
                }
            }
            else
            {
                // With no referendum running, the player can open a law list to start a council
                // referendum.
                body.Add(UiBlocks.Note($"Wollen viele Bürger ein Gesetz, sammeln sie Unterschriften ({7f:0} % der Wahlberechtigten nötig). Sie können auch selbst die Bürger entscheiden lassen."));
                body.Add(ButtonRow(
                    UiBlocks.SmallButton(pickingReferendum ? "Ratsbegehren: abbrechen" : "Ratsbegehren starten …",
                        () => { pickingReferendum = !pickingReferendum; Refresh(); })));
                if (pickingReferendum)
                {
                    // Same filter as the motion picker: active laws to repeal, inactive ones only
                    // when unlocked. StartCouncilReferendum receives only the law id.
                    foreach (var p in PolicyCatalog.Policies)
                    {
                        bool active = politics.IsActive(p.Id);
                        if (!active && !UnlockManager.IsUnlocked("law." + p.Id))
                            continue;
                        var policy = p;
                        var b = UiBlocks.SmallButton((active ? "Abschaffen: " : "Einführen: ") + p.Name,
                            () => { pickingReferendum = false; Say(referendum.StartCouncilReferendum(policy.Id)); });
                        b.style.marginTop = 2;
                        b.style.alignSelf = UnityEngine.UIElements.Align.FlexStart;
                        body.Add(b);
                    }
                }
            }

            // The last result is shown whether or not a new referendum is running.
            var last = referendum.Last;
            if (last != null)
            {
                var row = UiBlocks.AddRow(body, $"Letzter Entscheid ({last.Date})", false);
                // Passed is checked first, then QuorumMissed; any other result counts as rejected.
                row.text = $"{last.Title}: {last.Yes:N0} Ja / {last.No:N0} Nein – " +
                           (last.Passed ? "angenommen" : last.QuorumMissed ? "Quorum verfehlt" : "abgelehnt");
                row.style.color = last.Passed ? UiBlocks.Good : UiBlocks.Danger;
            }
        }

        /// <summary>
        /// Shows election timing, funds, campaign effect and open promise. The action buttons,
        /// pledge picker and treasury toggle appear only during the campaign.
        /// </summary>
        private void Campaign(VisualElement body)
        {
            var campaign = CampaignSystem.Instance;
            var politics = PoliticsSystem.Instance;
            if (campaign == null || politics == null)
                return;
            body.Add(UiBlocks.Section("Wahlkampf"));
            UiBlocks.AddRow(body, "Nächste Wahl", false).text =
                $"{politics.ElectionMonth:00}/{politics.ElectionYear} · in {campaign.MonthsToElection} Monat(en)";
            UiBlocks.AddRow(body, "Wahlkampfkasse", false).text = UiBlocks.FormatMoney(campaign.Funds);
            // The effect row appears only when its magnitude is at least 0.5. Non-negative values
            // get a plus sign and one decimal, so 1.26 reads "+1.3".
            if (Mathf.Abs(campaign.Boost) >= 0.5f)
            {
                var boost = UiBlocks.AddRow(body, "Wahlkampf-Effekt", false);
                boost.text = $"{(campaign.Boost >= 0f ? "+" : "")}{campaign.Boost:0.0} Punkte";
                boost.style.color = campaign.Boost >= 0f ? UiBlocks.Good : UiBlocks.Danger;
            }

            // An open promise is highlighted in amber, separately from a promise made during the
            // current campaign.
            if (campaign.PromiseToKeep != null)
            {
                var kept = UiBlocks.AddRow(body, "Versprechen offen", false);
                kept.text = $"„{PolicyCatalog.Find(campaign.PromiseToKeep)?.Name}“ – im Stadtrat beschließen!";
                kept.style.color = Amber;
            }

            // Outside the campaign the section stops here, so the buttons, pledge picker and
            // treasury toggle are not drawn.
            if (!campaign.InCampaign)
            {
                body.Add(UiBlocks.Note(
                    $"Der Wahlkampf beginnt {3} Monate vor der Wahl. Bis dahin sammelt die Kasse Spenden – mehr, wenn die Gewerbetreibenden zufrieden sind."));
                return;
            }

            body.Add(UiBlocks.Text("Der Wahlkampf läuft!", 13, Amber, true));
            // Posters and speeches pass the current cityMoney choice. The labels show used or
            // ready state, and the remaining days for the speech are rounded up.
            body.Add(ButtonRow(
                UiBlocks.SmallButton(
                    campaign.PostersUsed ? "Plakate hängen ✓" : $"Plakate ({UiBlocks.FormatMoney(12000)})",
                    () => Say(campaign.Posters(cityMoney))),
                UiBlocks.SmallButton(
                    campaign.SpeechReady ? $"Rede halten ({UiBlocks.FormatMoney(4000)})"
                        : $"Rede in {Mathf.CeilToInt(campaign.SpeechDaysLeft)} T.",
                    () => Say(campaign.Speech(cityMoney))),
                UiBlocks.SmallButton(campaign.DebateHeld ? "TV-Duell ✓" : "TV-Duell",
                    () => Say(campaign.Debate()))));
            // Once a pledge exists, it is shown as text and the picker is no longer offered.
            if (campaign.Promise != null)
                UiBlocks.AddRow(body, "Wahlversprechen", false).text =
                    $"„{PolicyCatalog.Find(campaign.Promise)?.Name}“";
            else
            {
                body.Add(ButtonRow(UiBlocks.SmallButton(
                    pickingPledge ? "Versprechen: abbrechen" : "Wahlversprechen geben …",
                    () => { pickingPledge = !pickingPledge; Refresh(); })));
                if (pickingPledge)
                {
                    foreach (var p in PolicyCatalog.Policies)
                    {
                        // Only laws that are not yet active and are unlocked can be pledged.
                        if (politics.IsActive(p.Id) || !UnlockManager.IsUnlocked("law." + p.Id))
                            continue;
                        var policy = p;
                        var b = UiBlocks.SmallButton(p.Name, () => { pickingPledge = false; Say(campaign.Pledge(policy.Id)); });
                        b.style.marginTop = 2;
                        b.style.alignSelf = UnityEngine.UIElements.Align.FlexStart;
                        body.Add(b);
                    }
                }
            }

            // The toggle writes only the panel's cityMoney field; nothing is charged until a
            // poster or speech action passes it on.
            body.Add(UiBlocks.RuleToggle("Notfalls aus der Stadtkasse bezahlen (riskant)",
                cityMoney, v => cityMoney = v));
        }

        /// <summary>
        /// Shows at most twelve headlines, in the order the media system enumerates them.
        /// </summary>
        private static void Press(VisualElement body)
        {
            var media = MediaSystem.Instance;
            if (media == null)
                return;
            body.Add(UiBlocks.Section("QuaveLor Kurier"));
            if (media.Headlines.Count == 0)
            {
                body.Add(UiBlocks.Note("Noch keine Schlagzeilen."));
                return;
            }

            int shown = 0;
            foreach (var h in media.Headlines)
            {
                // The counter is compared before it is incremented, so the thirteenth headline
                // sees 12 and ends the loop.
                if (shown++ >= 12)
                    break;
                var row = new VisualElement();
                row.style.marginTop = 6;
                // Tone above 0.15 colours the headline green, below -0.15 red; anything in between
                // stays white.
                var head = UiBlocks.Text(h.Date + "  " + h.Title, 13,
                    h.Tone > 0.15f ? UiBlocks.Good : h.Tone < -0.15f ? UiBlocks.Danger : Color.white, true);
                head.style.whiteSpace = WhiteSpace.Normal;
                row.Add(head);
                var text = UiBlocks.Text(h.Text, 12, UiBlocks.TextDim);
                text.style.whiteSpace = WhiteSpace.Normal;
                row.Add(text);
                body.Add(row);
            }
        }
    }
}
