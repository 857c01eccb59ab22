/*
 * Renders the transit side panel by clearing and rebuilding its whole body on every Refresh, so
 * each button handler changes the TransitSystem and then calls Refresh to redraw. Freight, airport
 * and harbor sections are read from their static Instance objects and appear only when one exists
 * with a count above zero. For each line the panel shows riders, fares, interval, vehicle need,
 * punctuality and waiting riders, plus buttons that step the interval through a fixed table,
 * switch night service, add or remove vehicles, or dissolve the line. The constructor only creates
 * the panel, so content appears on the first Refresh.
 */
using QuaveLor.Core;
using QuaveLor.Traffic;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    internal sealed class TransitPanel : SidePanelView
    {
        /// <summary>
        /// Warning colour between good and danger for vehicle shortfalls and middling punctuality.
        /// </summary>
        private static readonly Color Amber = new Color(0.95f, 0.75f, 0.3f, 1f);
        /// <summary>
        /// Intervals in seconds, ordered from longest to shortest after index 0; 0 is the automatic
        /// setting, so "+" moves toward more frequent service and "−" from 300 reaches automatic.
        /// </summary>
        private static readonly float[] Takte = { 0f, 300f, 240f, 180f, 120f, 90f, 60f, 45f, 30f };
        private readonly TransitSystem transit;

        public TransitPanel(TransitSystem transit)
        {
            this.transit = transit;
            Create("Nahverkehr");
        }

        /// <summary>
        /// Takes the last table entry approximately equal to current and moves step places, clamped
        /// to the table: 180 with +1 gives 120, 30 with +1 stays 30, and a value like 75 that is
        /// not in the table counts as index 0, so +1 gives 300.
        /// </summary>
        private static float StepTakt(float current, int step)
        {
            int i = 0;
            for (int k = 0; k < Takte.Length; k++) if (Mathf.Approximately(Takte[k], current)) i = k;
            return Takte[Mathf.Clamp(i + step, 0, Takte.Length - 1)];
        }

        private static string Clock(float seconds)
        {
            // Under a minute shows seconds, otherwise minutes and padded seconds: 45 gives "45 s",
            // 90 gives "1:30 min".
            return seconds < 60f ? $"{seconds:0} s" : $"{Mathf.FloorToInt(seconds / 60f)}:{Mathf.FloorToInt(seconds % 60f):00} min";
        }

        public override void Refresh()
        {
            VisualElement body = Body;
            // Every element is recreated here, so no reference to an earlier row survives a
            // refresh.
            body.Clear();
            if (transit == null)
            {
                body.Add(UiBlocks.Note("Kein Nahverkehr eingerichtet."));
                return;
            }
            body.Add(UiBlocks.Section("Übersicht"));
            // AddRow returns the value label of the new row, whose text is set directly.
            UiBlocks.AddRow(body, "Fahrgäste heute", false).text = transit.RidersToday.ToString("N0", UiBlocks.German);
            UiBlocks.AddRow(body, "Fahrgeld diesen Monat", false).text = "+" + UiBlocks.FormatMoney(transit.MonthFares);
            UiBlocks.AddRow(body, "Unterhalt Fahrzeuge", false).text = "−" + UiBlocks.FormatMoney(transit.MonthlyUpkeep);
            // Güter- und Luftverkehr werden nur erwähnt, wenn es sie in dieser Stadt gibt.
            FreightSystem freight = FreightSystem.Instance;
            if (freight != null && freight.Stations > 0)
            {
                body.Add(UiBlocks.Section("Güterverkehr"));
                UiBlocks.AddRow(body, "Güterbahnhöfe", false).text = freight.Stations.ToString();
                UiBlocks.AddRow(body, "Güterzüge diesen Monat", false).text = freight.TrainsMonth.ToString();
                UiBlocks.AddRow(body, "Frachtgebühren", false).text = "+" + UiBlocks.FormatMoney(freight.MonthFees);
            }
            AirportSystem airport = AirportSystem.Instance;
            if (airport != null && airport.Count > 0)
            {
                body.Add(UiBlocks.Section("Flughafen"));
                UiBlocks.AddRow(body, "Flüge diesen Monat", false).text = airport.MonthFlights.ToString();
                UiBlocks.AddRow(body, "Passagiere", false).text = airport.MonthPassengers.ToString("N0", UiBlocks.German);
                UiBlocks.AddRow(body, "Touristen", false).text = airport.MonthTourists.ToString("N0", UiBlocks.German);
                UiBlocks.AddRow(body, "Einnahmen (Gebühren, Tourismus)", false).text = "+" + UiBlocks.FormatMoney(airport.MonthIncome);
            }
            HarborSystem harbor = HarborSystem.Instance;
            if (harbor != null && harbor.Ports > 0)
            {
                body.Add(UiBlocks.Section("Häfen"));
                UiBlocks.AddRow(body, "Häfen", false).text = harbor.Ports.ToString();
                UiBlocks.AddRow(body, "Schiffe diesen Monat", false).text = harbor.MonthShips.ToString();
                UiBlocks.AddRow(body, "Fährpassagiere", false).text = harbor.MonthPassengers.ToString("N0", UiBlocks.German);
                UiBlocks.AddRow(body, "Einnahmen", false).text = "+" + UiBlocks.FormatMoney(harbor.MonthIncome);
            }
            // This row has no section of its own and appears under whichever section was added
            // last.
            if (transit.Switches > 0) UiBlocks.AddRow(body, "Weichen im Gleisnetz", false).text = transit.Switches.ToString();
            body.Add(UiBlocks.Section("Linien"));
            if (transit.Lines.Count == 0)
                body.Add(UiBlocks.Note("Noch keine Linie. Baumenü → Nahverkehr → Buslinie wählen und Haltestellen anklicken."));
            foreach (TransitLine line in transit.Lines)
            {
                // Local copy captured by all the button handlers of this line.
                TransitLine l = line;
                var title = new VisualElement();
                title.style.flexDirection = FlexDirection.Row;
                title.style.alignItems = Align.Center;
                title.style.marginTop = 8f;
                var swatch = new VisualElement();
                swatch.style.width = 14f; swatch.style.height = 14f; swatch.style.marginRight = 8f;
                swatch.style.backgroundColor = l.Color; UiBlocks.Radius(swatch, 7f); title.Add(swatch);
                title.Add(UiBlocks.Text($"{l.Name}  ·  {l.Stops.Count} Halte", 14, Color.white, true));
                body.Add(title);
                UiBlocks.AddRow(body, "Fahrgäste (Monat)", false).text = l.RidersMonth.ToString("N0", UiBlocks.German);
                UiBlocks.AddRow(body, "Fahrgeld (Monat)", false).text = "+" + UiBlocks.FormatMoney(l.FaresMonth);
                // Takt 0 means automatic; the displayed interval always comes from
                // transit.Interval, not from Takt itself.
                UiBlocks.AddRow(body, "Takt", false).text = (l.Takt > 0f ? "" : "automatisch · ")
                    + "alle " + Clock(transit.Interval(l)) + (l.NightService ? " · nachts halb so oft" : "");
                // Vehicle need is shown only for a fixed interval.
                if (l.Takt > 0f)
                {
                    int need = transit.VehiclesFor(l, l.Takt);
                    Label cap = UiBlocks.AddRow(body, "Nötige Fahrzeuge", false);
                    // With need 5 and 3 vehicles this reads "5 – es fehlen 2" in amber.
                    cap.text = need <= l.Vehicles ? $"{need} (reicht)" : $"{need} – es fehlen {need - l.Vehicles}";
                    cap.style.color = need <= l.Vehicles ? UiBlocks.Good : Amber;
                }
                // Shown only once at least one on-time or late arrival has been counted; 0.9 and
                // above is good, 0.7 and above is amber, lower is danger.
                if (l.OnTime + l.Late > 0)
                {
                    Label punct = UiBlocks.AddRow(body, "Pünktlichkeit", false);
                    punct.text = $"{l.Punctuality * 100f:0} % · Ø {Clock(l.AverageDelay)} Verspätung";
                    punct.style.color = l.Punctuality >= 0.9f ? UiBlocks.Good : l.Punctuality >= 0.7f ? Amber : UiBlocks.Danger;
                }
                UiBlocks.AddRow(body, "Wartende an den Halten", false).text = transit.WaitingOn(l).ToString("N0", UiBlocks.German);
                var takt = new VisualElement();
                takt.style.flexDirection = FlexDirection.Row;
                takt.style.alignItems = Align.Center;
                takt.style.marginTop = 4f;
                takt.Add(UiBlocks.Text("Fahrplan:", 13, UiBlocks.TextDim, false));
                // Both buttons pass the stepped table value to SetTakt and then redraw the panel.
                VisualElement less = UiBlocks.SmallButton("−", () => { transit.SetTakt(l, StepTakt(l.Takt, -1)); Refresh(); });
                VisualElement more = UiBlocks.SmallButton("+", () => { transit.SetTakt(l, StepTakt(l.Takt, 1)); Refresh(); });
                VisualElement night = UiBlocks.SmallButton(l.NightService ? "Nachts: halber Takt" : "Nachts: voller Takt",
                    () => { transit.SetNightService(l, !l.NightService); Refresh(); });
                less.style.marginLeft = 10f; less.style.width = 30f; more.style.width = 30f;
                night.style.marginLeft = 12f;
                takt.Add(less); takt.Add(more); takt.Add(night);
                body.Add(takt);
                var fleet = new VisualElement();
                fleet.style.flexDirection = FlexDirection.Row;
                fleet.style.alignItems = Align.Center;
                fleet.style.marginTop = 4f;
                fleet.Add(UiBlocks.Text($"Fahrzeuge: {l.Vehicles}", 13, UiBlocks.TextDim, false));
                // The new count is passed to SetVehicles as the current count plus or minus one.
                VisualElement fewer = UiBlocks.SmallButton("−", () => { transit.SetVehicles(l, l.Vehicles - 1); Refresh(); });
                VisualElement extra = UiBlocks.SmallButton("+", () => { transit.SetVehicles(l, l.Vehicles + 1); Refresh(); });
                // Removes the line and redraws, so its block disappears from the list.
                VisualElement remove = UiBlocks.SmallButton("Linie auflösen", () => { transit.RemoveLine(l); Refresh(); });
                fewer.style.marginLeft = 10f; fewer.style.width = 30f; extra.style.width = 30f;
                remove.style.marginLeft = 12f;
                fleet.Add(fewer); fleet.Add(extra); fleet.Add(remove);
                body.Add(fleet);
            }
        }
    }
}
