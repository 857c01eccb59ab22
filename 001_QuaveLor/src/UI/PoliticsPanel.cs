/*
 * Builds the politics side panel: the constructor creates every element once, including one
 * toggle, one lock label and one description note per catalog policy, each named from the policy
 * id. Refresh later finds those elements again by name through Root.Q, so the name prefixes used
 * in both methods must stay in step. A toggle change goes to the council when
 * CouncilSystem.Instance exists and is otherwise applied directly; the panel then refreshes and
 * calls the policyChanged callback supplied by the caller. Each Refresh also rebuilds the poll
 * bars, the group happiness rows, the demonstration notice and the branch filter buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveLor.Core;
using QuaveLor.Politics;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    internal sealed class PoliticsPanel : SidePanelView
    {
        private readonly PoliticsSystem politics;
        private readonly Label electionInfo;
        private readonly Label demoInfo;
        private VisualElement branchRow;
        private readonly VisualElement pollList;
        private readonly VisualElement groupList;
        /// <summary>
        /// Currently selected branch filter; "Alle" shows every branch. Branch buttons set it, and
        /// Refresh compares it against Policy.Branch.
        /// </summary>
        private string branch = "Alle";
        public override bool Live => true;

        public PoliticsPanel(PoliticsSystem politics, Action policyChanged)
        {
            this.politics = politics;
            Create("Politik");
            VisualElement body = Body;
            body.Add(UiBlocks.Section("Wahl"));
            electionInfo = UiBlocks.Note("");
            body.Add(electionInfo);
            pollList = new VisualElement();
            body.Add(pollList);
            body.Add(UiBlocks.Section("Gesetze & Programme"));
            body.Add(UiBlocks.Note("Jedes Gesetz freut manche Gruppen und ärgert andere und wirkt auf die Stadt. Ab 200 Einwohnern stimmt der Stadtrat darüber ab (Fenster „Rathaus“)."));
            branchRow = new VisualElement();
            branchRow.style.flexDirection = FlexDirection.Row;
            branchRow.style.flexWrap = Wrap.Wrap;
            branchRow.style.marginTop = 6f;
            body.Add(branchRow);
            foreach (Policy policy in PolicyCatalog.Policies)
            {
                Policy p = policy;
                // Declared as null first so the handler below can refer to the toggle that
                // RuleToggle is still creating.
                Toggle toggle = null;
                toggle = UiBlocks.RuleToggle(p.Name, politics != null && politics.IsActive(p.Id), v =>
                {
                    if (politics == null) return;
                    if (CouncilSystem.Instance != null) CouncilSystem.Instance.Propose(p.Id, v);
                    else politics.SetActive(p.Id, v);
                    // The toggle is reset from IsActive rather than from v, so it shows whatever
                    // state the call actually left, which need not be v.
                    toggle.SetValueWithoutNotify(politics.IsActive(p.Id));
                    Refresh();
                    policyChanged();
                });
                // Refresh looks the toggle up by this exact name.
                toggle.name = "policy-" + p.Id;
                body.Add(toggle);
                // Starts empty, and Refresh hides it on every call.
                Label lockNote = UiBlocks.Note("");
                lockNote.name = "policy-lock-" + p.Id;
                lockNote.style.color = UiBlocks.Danger;
                lockNote.style.paddingLeft = 22f;
                body.Add(lockNote);
                var helped = new List<string>();
                var hurt = new List<string>();
                // Any effect above zero counts as support; zero or negative effects are listed as
                // opposition.
                foreach ((CitizenGroup group, float effect) in p.Effects)
                {
                    string name = GroupName(group);
                    if (effect > 0f) helped.Add(name);
                    else hurt.Add(name);
                }
                // With no supporters the text begins with the separator: one hurt group X gives "
                // ·  Dagegen: X".
                string extra = (helped.Count > 0 ? "Dafür: " + string.Join(", ", helped) : "")
                    + (hurt.Count > 0 ? "  ·  Dagegen: " + string.Join(", ", hurt) : "");
                if (p.Modifiers != null && p.Modifiers.Length > 0)
                {
                    var effects = new List<string>();
                    foreach (var mod in p.Modifiers) effects.Add(LawSystem.Describe(mod));
                    extra += "  ·  Wirkung: " + string.Join(", ", effects);
                }
                Label note = UiBlocks.Note(p.Description + "  " + extra);
                note.name = "policy-note-" + p.Id;
                note.style.paddingLeft = 22f;
                body.Add(note);
            }
            body.Add(UiBlocks.Section("Bürgergruppen"));
            groupList = new VisualElement();
            body.Add(groupList);
            body.Add(UiBlocks.Section("Demonstrationen"));
            demoInfo = UiBlocks.Note("");
            body.Add(demoInfo);
        }

        /// <summary>
        /// Linear search of the catalog's name table; a group missing from the table falls back to
        /// its enum name.
        /// </summary>
        private static string GroupName(CitizenGroup g)
        {
            foreach ((CitizenGroup group, string name) in PolicyCatalog.GroupNames)
                if (group == g) return name;
            return g.ToString();
        }

        public override void Refresh()
        {
            if (politics == null) return;
            // Takes a poll only when no results exist yet, so the first Refresh has bars to show.
            if (politics.LastPoll.Count == 0) politics.Poll();
            electionInfo.text = $"Nächste Wahl: {politics.ElectionMonth:00}/{politics.ElectionYear}. Gewählt wird, wer die meisten Stimmen hat. Letzte Umfrage:";
            pollList.Clear();
            foreach (Party party in PolicyCatalog.Parties)
            {
                float share;
                // Parties absent from the poll keep share 0 and are drawn as an empty bar at 0 %.
                politics.LastPoll.TryGetValue(party.Id, out share);
                pollList.Add(PartyBar(party, share));
            }
            groupList.Clear();
            foreach ((CitizenGroup group, string name) in PolicyCatalog.GroupNames)
            {
                int count = politics.GroupCount(group);
                // Groups with no members get no row.
                if (count == 0) continue;
                float happiness = politics.GroupHappiness(group);
                Label row = UiBlocks.AddRow(groupList, $"{name} ({count.ToString("N0", UiBlocks.German)})", false);
                row.text = $"{happiness:0} %";
                // Above 65 is good, above 45 up to 65 is accent, 45 and below is danger; 45 shows
                // red and 46 shows accent.
                row.style.color = happiness > 65f ? UiBlocks.Good : happiness > 45f ? UiBlocks.Accent : UiBlocks.Danger;
            }
            demoInfo.text = politics.HasDemo
                ? $"Gerade demonstrieren Bürger vor dem Rathaus: „{politics.DemoSlogan}“. Gehen Sie als Bürgermeister hin (Tab) und sprechen Sie mit ihnen (E)."
                : "Im Moment ist es ruhig. Teilen viele Bürger dieselbe Sorge, ziehen sie vor das Rathaus.";

            branchRow.Clear();
            // "Alle" always comes first; any other branch gets a button only if at least one of
            // its policies is unlocked or already active.
            foreach (string name in new[] { "Alle" }.Concat(LawSystem.Branches))
            {
                if (name != "Alle" && !Array.Exists(PolicyCatalog.Policies, x => x.Branch == name && (UnlockManager.IsUnlocked("law." + x.Id) || politics.IsActive(x.Id)))) continue;
                string current = name;
                // Clicking stores the branch and calls Refresh again, which clears and rebuilds
                // this row with the new selection marked.
                VisualElement button = UiBlocks.SmallButton(name, () => { branch = current; Refresh(); });
                button.style.marginBottom = 4f;
                UiBlocks.SetSelected(button, name == branch);
                branchRow.Add(button);
            }
            foreach (Policy p in PolicyCatalog.Policies)
            {
                // A policy is shown when it is unlocked or active and matches the selected branch;
                // active policies stay visible even while still locked.
                bool unlocked = (UnlockManager.IsUnlocked("law." + p.Id) || politics.IsActive(p.Id)) && (branch == "Alle" || p.Branch == branch);
                Toggle toggle = Root.Q<Toggle>("policy-" + p.Id);
                if (toggle != null)
                {
                    toggle.style.display = unlocked ? DisplayStyle.Flex : DisplayStyle.None;
                    toggle.SetValueWithoutNotify(politics.IsActive(p.Id));
                    // All toggles are disabled while politics.Ousted is true.
                    toggle.SetEnabled(!politics.Ousted);
                }
                VisualElement lockNote = Root.Q<Label>("policy-lock-" + p.Id);
                if (lockNote != null) lockNote.style.display = DisplayStyle.None;
                VisualElement note = Root.Q<Label>("policy-note-" + p.Id);
                if (note != null) note.style.display = unlocked ? DisplayStyle.Flex : DisplayStyle.None;
                // The "/Monat" check appends the cost only once across repeated refreshes, so a
                // later change in CostOf does not update the text.
                if (note is Label l && !l.text.Contains("/Monat") && politics.CostOf(p) > 0)
                    l.text += "  ·  " + GameSettings.Money(politics.CostOf(p), false) + "/Monat";
            }
        }

        /// <summary>Balken-Zeile einer Partei: Name, Balken im Parteifarbton, Anteil.</summary>
        internal static VisualElement PartyBar(Party party, float share)
        {
            // share is a fraction: 0.37 gives a fill 37 % as wide as the track and the label "37
            // %".
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 3f } };
            bool mine = PartySystem.IsPlayerParty(party.Id);
            Label name = UiBlocks.Text(mine ? party.Name + " (Sie)" : party.Name, 12, mine ? UiBlocks.Accent : Color.white, mine);
            name.style.width = 170f;
            row.Add(name);
            var track = new VisualElement();
            track.style.flexGrow = 1f;
            track.style.height = 12f;
            track.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
            UiBlocks.Radius(track, 4f);
            var fill = new VisualElement();
            fill.style.height = 12f;
            fill.style.width = Length.Percent(share * 100f);
            fill.style.backgroundColor = party.Color;
            UiBlocks.Radius(fill, 4f);
            track.Add(fill);
            row.Add(track);
            Label percent = UiBlocks.Text($"{share * 100f:0} %", 12, Color.white, true);
            percent.style.width = 46f;
            percent.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(percent);
            return row;
        }
    }
}
