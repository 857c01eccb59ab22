/*
 * Builds a side panel titled "Entwicklung" from four game systems: milestones, culture, research
 * and production. Refresh empties the body and rebuilds every section from scratch in that fixed
 * order, reading each system through its static Instance. Each section except milestones adds its
 * header and then, if its system instance is null, a short note instead of data; the milestone
 * section is left out completely in that case. The research buttons are the only controls that
 * call Refresh, after choosing a project, while the import toggle writes its setting straight to
 * the production system.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Goods;
using QuaveLor.World;

namespace QuaveLor.UI
{
    /// <summary>
    /// Aufbaustufen, Kultur, Forschung und Produktionsketten.
    /// </summary>
    internal sealed class DevelopmentPanel : SidePanelView
    {
        /// <summary>
        /// Kept only to count the buildings that the next stage unlocks, through
        /// MilestoneSystem.UnlocksOf.
        /// </summary>
        private readonly IEnumerable<BuildingDefinition> catalog;

        public DevelopmentPanel(IEnumerable<BuildingDefinition> catalog)
        {
            this.catalog = catalog;
            Create("Entwicklung");
        }

        public override bool Live => true;

        /// <summary>
        /// Clearing first keeps repeated calls from stacking duplicate sections.
        /// </summary>
        public override void Refresh()
        {
            VisualElement body = Body;
            body.Clear();
            Milestones(body);
            Culture(body);
            Research(body);
            Production(body);
        }

        private void Milestones(VisualElement body)
        {
            // Without a milestone system the whole section, header included, is skipped.
            MilestoneSystem ms = MilestoneSystem.Instance;
            if (ms == null) return;
            body.Add(UiBlocks.Section("Stadtstufe"));
            // Reached is shown plus one, so Reached = 2 with eight milestones reads "Stufe 3 von
            // 8".
            body.Add(UiBlocks.Text(
                $"{ms.Current.Name}  ·  Stufe {ms.Reached + 1} von {MilestoneSystem.Milestones.Length}",
                15, Amber, true));
            MilestoneSystem.Milestone next = ms.Next;
            // A null Next means the top stage is reached; the note then replaces requirements,
            // reward and unlocks.
            if (next == null) {
                body.Add(UiBlocks.Note("Höchste Stufe erreicht – QuaveLor ist eine Megacity!"));
                return;
            }
            Label nextLabel = UiBlocks.Text("Nächste Stufe: " + next.Name, 13, Color.white, true);
            nextLabel.style.marginTop = 6;
            body.Add(nextLabel);
            // Each requirement gets a caption with a tick or circle and a 6-unit track whose inner
            // fill is the fraction clamped to 0..1, so 0.35 fills 35 % and 1.4 fills 100 %.
            foreach ((string label, bool done, float fraction) in ms.Requirements(next))
            {
                Label row = UiBlocks.Text((done ? "✓ " : "○ ") + label, 12, done ? UiBlocks.Good : UiBlocks.TextDim);
                row.style.marginTop = 4;
                body.Add(row);
                VisualElement bar = new VisualElement();
                bar.style.height = 6;
                bar.style.marginTop = 2;
                bar.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
                UiBlocks.Radius(bar, 3f);
                VisualElement inner = new VisualElement();
                inner.style.height = 6;
                inner.style.width = Length.Percent(Mathf.Clamp01(fraction) * 100f);
                inner.style.backgroundColor = done ? UiBlocks.Good : Amber;
                UiBlocks.Radius(inner, 3f);
                bar.Add(inner);
                body.Add(bar);
            }
            UiBlocks.AddRow(body, "Belohnung", false).text =
                "+" + UiBlocks.FormatMoney(next.Grant) + " vom Land";
            // UnlocksOf receives Reached + 1, the index of the next stage, so the count describes
            // what reaching it brings; with no unlocks the note is skipped.
            List<BuildingDefinition> unlocks = MilestoneSystem.UnlocksOf(ms.Reached + 1, catalog);
            if (unlocks.Count > 0)
                body.Add(UiBlocks.Note($"Mit dieser Stufe kommen {unlocks.Count} neue Gebäude dazu."));
        }

        private static void Culture(VisualElement body)
        {
            body.Add(UiBlocks.Section("Kultur"));
            CultureSystem cs = CultureSystem.Instance;
            if (cs == null) { body.Add(UiBlocks.Note("Kultur ist nicht eingerichtet.")); return; }
            UiBlocks.AddRow(body, "Theater · Museen · Bibliotheken", false).text =
                $"{cs.Theaters} · {cs.Museums} · {cs.Libraries}";
            // With no culture building at all only the hint is shown and the visitor and income
            // rows are skipped; the extra sentence appears only above 3000 inhabitants.
            if (cs.Theaters + cs.Museums + cs.Libraries == 0) {
                body.Add(UiBlocks.Note("Baumenü → Freizeit → Kultur: Theater und Museen machen Bewohner im Umkreis zufriedener und locken Touristen, Bibliotheken helfen Schülern."
                    + (CityStats.Population > 3000 ? " Ab 3.000 Einwohnern vermissen die Leute Kultur." : "")));
                return;
            }
            // Occupancy is a fraction shown without decimals, so 0.734 reads "73 %".
            if (cs.CurrentPlay != null)
                UiBlocks.AddRow(body, "Auf dem Spielplan", false).text =
                    $"„{cs.CurrentPlay}“ · {cs.TheaterOccupancy * 100f:0} % belegt";
            if (cs.CurrentExhibition != null)
                UiBlocks.AddRow(body, "Sonderausstellung", false).text = $"„{cs.CurrentExhibition}“";
            // Uses German number formatting, so thousands get dot separators.
            UiBlocks.AddRow(body, "Besucher heute", false).text = cs.VisitorsToday.ToString("N0", UiBlocks.German);
            UiBlocks.AddRow(body, "Besucher diesen Monat", false).text = cs.MonthVisitors.ToString("N0", UiBlocks.German);
            UiBlocks.AddRow(body, "Eintrittsgelder", false).text = "+" + UiBlocks.FormatMoney(cs.MonthIncome);
        }

        private void Research(VisualElement body)
        {
            body.Add(UiBlocks.Section("Forschung"));
            ResearchSystem research = ResearchSystem.Instance;
            if (research == null) { body.Add(UiBlocks.Note("Forschung ist nicht eingerichtet.")); return; }
            float pts = research.PointsPerMonth;
            // Zero or negative points read "keine" and add a hint on how to earn points.
            UiBlocks.AddRow(body, "Forschungspunkte", false).text = pts > 0f ? $"{pts:0} pro Monat" : "keine";
            if (pts <= 0f)
                body.Add(UiBlocks.Note("Forschungsinstitute (Baumenü → Bildung) bringen 12 Punkte im Monat, Universitäten 6, Bibliotheken 1."));
            if (research.Current != null) {
                ResearchSystem.Project current = ResearchSystem.Find(research.Current);
                Label row = UiBlocks.AddRow(body, "Aktuell", false);
                // Progress is divided by the project cost, so 45 of 150 points shows 30 %. An
                // infinite DaysLeft omits the days part; otherwise it is rounded up, so 3.2 reads
                // "noch 4 Tage".
                row.text = $"{current.Name} · {research.Progress / current.Cost * 100f:0} %"
                    + (float.IsInfinity(research.DaysLeft) ? "" : $" · noch {Mathf.CeilToInt(research.DaysLeft)} Tage");
                row.style.color = Amber;
            }
            // Every project is listed: green with a tick when done, white when available, dim
            // otherwise, and the cost only while not done.
            foreach (ResearchSystem.Project project in ResearchSystem.Projects)
            {
                bool done = research.IsDone(project.Id);
                bool ready = research.Available(project);
                VisualElement row = new VisualElement();
                row.style.marginTop = 6;
                row.Add(UiBlocks.Text((done ? "✓ " : "") + project.Name
                                      + (done ? "" : $"  ·  {project.Cost} Punkte"),
                                      13, done ? UiBlocks.Good : ready ? Color.white : UiBlocks.TextDim, true));
                string detail = project.Effect;
                // The prerequisite's name is added only for locked projects that have Requires
                // set.
                if (!done && !ready && project.Requires != null)
                    detail += " · erst nach „" + ResearchSystem.Find(project.Requires).Name + "“";
                row.Add(UiBlocks.Text(detail, 12, UiBlocks.TextDim));
                // A button appears for each available project other than the current one, with a
                // different caption while another project runs; clicking chooses it and calls
                // Refresh so the whole panel shows the new current project.
                if (ready && research.Current != project.Id) {
                    VisualElement pick = UiBlocks.SmallButton(
                        research.Current == null ? "Erforschen" : "Stattdessen erforschen",
                        () => { research.Choose(project.Id); Refresh(); });
                    pick.style.marginTop = 3;
                    pick.style.alignSelf = Align.FlexStart;
                    row.Add(pick);
                }
                body.Add(row);
            }
            if (research.Current != null)
                body.Add(UiBlocks.Note("Ein Wechsel verwirft den bisherigen Fortschritt."));
        }

        private void Production(VisualElement body)
        {
            body.Add(UiBlocks.Section("Produktionsketten"));
            ProductionSystem production = ProductionSystem.Instance;
            if (production == null) { body.Add(UiBlocks.Note("Produktion ist nicht eingerichtet.")); return; }
            // A filled dot marks chains reported as open, an empty circle the rest.
            foreach ((string name, bool open) in production.Chains())
            {
                Label row = UiBlocks.Text((open ? "● " : "○ ") + name, 13,
                                          open ? UiBlocks.Good : UiBlocks.TextDim);
                row.style.marginTop = 3;
                body.Add(row);
            }
            // With no plants the hint replaces all production figures, the import row and the
            // import toggle.
            if (production.Plants == 0)
                body.Add(UiBlocks.Note("Forstbetrieb und Steinbruch (Baumenü → Industrie bzw. Landwirtschaft) liefern Rohstoffe, Fabriken veredeln sie. Fertige Waren bringen beim Export viel mehr als Rohstoffe."));
            else {
                // Walks every Ware value except Lebensmittel and lists only those produced this
                // month or in stock.
                foreach (Ware ware in System.Enum.GetValues(typeof(Ware))) {
                    if (ware == Ware.Lebensmittel) continue;
                    int made = production.ProducedThisMonth(ware), stored = production.Stock(ware);
                    if (made == 0 && stored == 0) continue;
                    UiBlocks.AddRow(body, ProductionSystem.NameOf(ware), false).text =
                        $"{made:N0} hergestellt · Lager {stored:N0}";
                }
                // The construction speed row appears only from 20 units of Beton in stock.
                if (production.Stock(Ware.Beton) >= 20)
                    UiBlocks.AddRow(body, "Baustellen", false).text = "25 % schneller (eigener Beton)";
                // Shown only when at least one building has the Moebelhaus role, as supplied
                // stores out of that count.
                if (CityStats.WithRole(BuildingRole.Moebelhaus).Count > 0)
                    UiBlocks.AddRow(body, "Möbelhäuser beliefert", false).text =
                        $"{production.FurnitureStoresSupplied} von {CityStats.WithRole(BuildingRole.Moebelhaus).Count}";
                UiBlocks.AddRow(body, "Export diesen Monat", false).text = "+" + UiBlocks.FormatMoney(production.MonthExports);
                Label imports = UiBlocks.AddRow(body, "Einkauf Vorprodukte", false);
                imports.text = "−" + UiBlocks.FormatMoney(production.MonthImports);
                if (production.MonthImports > 0) imports.style.color = Amber;
                // The toggle sets AllowImports directly without calling Refresh.
                body.Add(UiBlocks.RuleToggle("Fehlende Vorprodukte einkaufen", production.AllowImports,
                    v => production.AllowImports = v));
            }
        }

        /// <summary>
        /// Shared accent for the stage headline, unfinished progress fills, the current research
        /// row and nonzero imports.
        /// </summary>
        private static readonly Color Amber = new Color(0.95f, 0.75f, 0.3f);
    }
}
