/*
 * Builds a side panel of citizen statistics once, then rewrites the text and colors of its rows on
 * each Refresh call. The constructor creates fixed rows, stores their value labels in the values
 * dictionary under short keys, and adds four empty containers. Refresh fills the core rows from
 * the citizen system and fills further rows from the health, emergency, parking and housing
 * singletons, but only when each one exists. The complaint, neighborhood, career and life
 * containers are cleared and rebuilt from scratch on every refresh, so their rows never pile up.
 */
using System.Collections.Generic;
using QuaveLor.Citizens;
using UnityEngine;
using UnityEngine.UIElements;
using QuaveLor.World;
using QuaveLor.World.Heatmaps;
using QuaveLor.Traffic;
using CareerStats = QuaveLor.Citizens.CareerSystem.Stats;
using LifeStats = QuaveLor.Citizens.LifeCycleSystem.Stats;

namespace QuaveLor.UI
{
    /// <summary>
    /// Alles, was die Bürger treiben: Bevölkerung, Arbeit, Bildung, Wohnungsmarkt, gesundheit und Sicherheit. Dazu, welche
    /// Sorgen man den Leuten am häufigsten anhört.
    /// </summary>
    internal sealed class CitizenPanel : SidePanelView
    {
        /// <summary>
        /// Turns complaint keys from the citizens' complaint counts into display text. A key that
        /// has no entry here is shown as it is (see Refresh). A duplicate key would make the static
        /// initializer throw.
        /// </summary>
        internal static readonly Dictionary<string, string> ComplaintNames = new Dictionary<string, string>
        {
            { "arbeit", "Keine Arbeit" }, { "steuern", "Zu hohe Steuern" },
            { "kriminalitaet", "Kriminalität" }, { "wasser", "Kein Wasser/Abwasser" },
            { "laeden", "Leere Läden" }, { "strassen", "Kaputte Straßen" },
            { "laerm", "Lärm vom Nachtleben" }, { "park", "Kein Park in der Nähe" },
            { "schule", "Kein Schul-/Studienplatz" }, { "pendeln", "Langer Arbeitsweg" },
            { "krankenhaus", "Kein Krankenhaus" }, { "miete", "Hohe Mieten" },
            { "unterfordert", "Job unter Qualifikation" }, { "arzt", "Kein Arzttermin" },
            { "geburt", "Keine Hebamme" }, { "strom", "Kein Strom" },
            { "abwasser", "Gestank vom Abwasser" }, { "netz", "Kein Internet / Funkloch" },
            { "parken", "Keine Parkplätze" }, { "kultur", "Keine Kultur in der Nähe" },
            { "zustand", "Haus verfällt" }, { "viertel", "Problemviertel" },
            { "urlaub", "Lange kein Urlaub" }, { "karriere", "Ärger im Job oder Firmenpleite" },
            { "trauer", "Trauer oder Trennung" }, { "familie", "Familienglück" },
        };

        /// <summary>
        /// May be null, in which case Refresh returns before touching any row.
        /// </summary>
        private readonly CitizenSystem citizens;
        /// <summary>
        /// Holds the value labels of the fixed rows, filled in the constructor. Refresh indexes it
        /// directly, so any key read there but never added here throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, Label> values = new Dictionary<string, Label>();
        /// <summary>
        /// Like the three containers below, it is assigned only in the constructor and is emptied
        /// and refilled on each Refresh.
        /// </summary>
        private readonly VisualElement complaintList;
        private VisualElement lifeList;
        private VisualElement careerList;
        private VisualElement hoodList;

        /// <summary>
        /// Rows appear on screen in the order of the AddRow calls, grouped under the preceding
        /// Section header. The citizens argument is stored without a null check.
        /// </summary>
        public CitizenPanel(CitizenSystem citizens)
        {
            this.citizens = citizens;
            Create("Bürger");
            VisualElement b = Body;
            b.Add(UiBlocks.Note("Jeder Einwohner lebt seinen Tag: Arbeit, Schule, Freizeit, Nachtleben, Schlaf. "
                + "Als Bürgermeister kannst du Passanten mit E ansprechen."));

            b.Add(UiBlocks.Section("Bevölkerung"));
            // AddRow returns the row's value label, which is kept so Refresh can change its text
            // and color later.
            values["Pop"] = UiBlocks.AddRow(b, "Einwohner");
            values["Happy"] = UiBlocks.AddRow(b, "Zufriedenheit (Durchschnitt)", bold: true);
            values["Retired"] = UiBlocks.AddRow(b, "Rentnerinnen und Rentner");

            b.Add(UiBlocks.Section("Arbeit"));
            values["Adults"] = UiBlocks.AddRow(b, "Erwerbsfähige");
            values["Employed"] = UiBlocks.AddRow(b, "Mit Job");
            values["Unemployment"] = UiBlocks.AddRow(b, "Arbeitslosenquote", bold: true);

            b.Add(UiBlocks.Section("Bildung"));
            values["Pupils"] = UiBlocks.AddRow(b, "Kinder, Schüler, Studierende");
            values["NoSeat"] = UiBlocks.AddRow(b, "Ohne Platz");
            values["Trips"] = UiBlocks.AddRow(b, "Wege heute");

            b.Add(UiBlocks.Section("Wohnungsmarkt"));
            values["Flats"] = UiBlocks.AddRow(b, "Wohnungen (frei)");
            values["Vacancy"] = UiBlocks.AddRow(b, "Leerstand", bold: true);
            values["Rent"] = UiBlocks.AddRow(b, "Durchschnittsmiete");
            values["Burden"] = UiBlocks.AddRow(b, "Mietbelastung (Anteil am Einkommen)", bold: true);
            values["Seekers"] = UiBlocks.AddRow(b, "Wohnungssuchende");
            values["Moves"] = UiBlocks.AddRow(b, "Zuzüge / Wegzüge / Umzüge (Monat)");
            values["Trucks"] = UiBlocks.AddRow(b, "Umzugswagen unterwegs");
            values["Brokers"] = UiBlocks.AddRow(b, "Maklerbüros");
            values["Attract"] = UiBlocks.AddRow(b, "Attraktivität der Stadt", bold: true);

            b.Add(UiBlocks.Section("Gesundheit, Sicherheit, Verkehr"));
            values["Beds"] = UiBlocks.AddRow(b, "Krankenhausbetten belegt");
            values["Doctor"] = UiBlocks.AddRow(b, "Arzttermine heute (ohne Termin)");
            values["Births"] = UiBlocks.AddRow(b, "Geburten diesen Monat");
            values["Prison"] = UiBlocks.AddRow(b, "Häftlinge / Haftplätze");
            values["Accidents"] = UiBlocks.AddRow(b, "Unfälle / Pannen (Monat)");
            values["Injured"] = UiBlocks.AddRow(b, "Verletzte (Monat)");
            values["Response"] = UiBlocks.AddRow(b, "Ø Anfahrt der Einsatzkräfte");
            values["Parking"] = UiBlocks.AddRow(b, "Geparkte Autos / Parksuche heute");
            values["ParkKm"] = UiBlocks.AddRow(b, "Umwege durch Parksuche (heute)");

            // The dynamic containers are added now so their place among the sections is fixed,
            // even though their contents arrive only on Refresh.
            b.Add(UiBlocks.Section("Häufigste Sorgen"));
            complaintList = new VisualElement();
            b.Add(complaintList);

            b.Add(UiBlocks.Section("Viertel"));
            hoodList = new VisualElement();
            b.Add(hoodList);

            b.Add(UiBlocks.Section("Arbeitsmarkt"));
            careerList = new VisualElement();
            b.Add(careerList);

            b.Add(UiBlocks.Section("Leben in der Stadt"));
            lifeList = new VisualElement();
            b.Add(lifeList);
        }

        /// <summary>
        /// Clears first, so when no CareerSystem instance exists the section stays empty rather
        /// than showing stale rows.
        /// </summary>
        private void RefreshCareer()
        {
            careerList.Clear();
            CareerSystem career = CareerSystem.Instance;
            if (career == null) return;
            CareerStats last = career.LastMonth, now = career.ThisMonth;
            // Shows the current month first and the previous month in brackets. For example,
            // Pair(3, 7) gives "7 (Vormonat 3)", with both numbers formatted as N0 in
            // UiBlocks.German.
            string Pair(int a, int b) => b.ToString("N0", UiBlocks.German) + " (Vormonat " + a.ToString("N0", UiBlocks.German) + ")";
            UiBlocks.AddRow(careerList, "Beförderungen").text = Pair(last.promotions, now.promotions);
            UiBlocks.AddRow(careerList, "Kündigungen").text = Pair(last.dismissals, now.dismissals);
            UiBlocks.AddRow(careerList, "Jobwechsel").text = Pair(last.quits, now.quits);
            // The closure row appears only when either month had one, so a city that never lost
            // jobs this way does not show it.
            if (last.closures + now.closures > 0)
                UiBlocks.AddRow(careerList, "Arbeitsplatz durch Abriss verloren")
                    .text = Pair(last.closures, now.closures);
            UiBlocks.AddRow(careerList, "Selbstständige").text = career.SelfEmployedCount.ToString("N0", UiBlocks.German);
            // Foundings and bankruptcies show the current month only, with no comparison to the
            // previous month.
            UiBlocks.AddRow(careerList, "Gründungen · Pleiten").text
                = now.founded.ToString("N0", UiBlocks.German) + " · " + now.bankrupt.ToString("N0", UiBlocks.German);
            Label unemployed = UiBlocks.AddRow(careerList, "Langzeitarbeitslose (über 1 Jahr)");
            unemployed.text = career.LongTermUnemployed.ToString("N0", UiBlocks.German);
            // The danger color is set only when the count is positive. The label is new on every
            // rebuild, so no color from an earlier refresh carries over.
            if (career.LongTermUnemployed > 0) unemployed.style.color = UiBlocks.Danger;
            careerList.Add(UiBlocks.Note("Ein Jobcenter verkürzt die Jobsuche. Gesetze wie "
                + "Kündigungsschutz, Weiterbildung und das Gründerzentrum verändern Kündigungen, "
                + "Beförderungen und Gründungen."));
        }

        /// <summary>
        /// Each of the three sources is checked on its own, so a missing system leaves out just its
        /// rows while the others still render.
        /// </summary>
        private void RefreshLife()
        {
            lifeList.Clear();
            LifeCycleSystem life = LifeCycleSystem.Instance;
            HealthSystem health = HealthSystem.Instance;
            VacationSystem vac = VacationSystem.Instance;
            if (life != null)
            {
                // These counts are yearly, unlike the monthly birth and vacation figures below.
                LifeStats y = life.ThisYear;
                UiBlocks.AddRow(lifeList, "Todesfälle dieses Jahr").text = y.deaths.ToString("N0", UiBlocks.German);
                UiBlocks.AddRow(lifeList, "Neue Paare · Hochzeiten").text
                    = y.couples.ToString("N0", UiBlocks.German) + " · " + y.marriages.ToString("N0", UiBlocks.German);
                UiBlocks.AddRow(lifeList, "Trennungen").text = y.separations.ToString("N0", UiBlocks.German);
                UiBlocks.AddRow(lifeList, "Von zu Hause ausgezogen").text
                    = y.movedOut.ToString("N0", UiBlocks.German);
                // The row for people who left for lack of a flat is shown only when that count is
                // nonzero.
                if (y.leftCity > 0)
                    UiBlocks.AddRow(lifeList, "Mangels Wohnung weggezogen").text
                        = y.leftCity.ToString("N0", UiBlocks.German);
            }
            if (health != null)
                UiBlocks.AddRow(lifeList, "Geburten diesen Monat").text
                    = health.BirthsThisMonth.ToString("N0", UiBlocks.German);
            if (vac != null)
            {
                UiBlocks.AddRow(lifeList, "Gerade im Urlaub").text = vac.AwayNow.ToString("N0", UiBlocks.German);
                // Trips and the top destination are shown only once at least one trip happened
                // this month.
                if (vac.TripsThisMonth > 0)
                    UiBlocks.AddRow(lifeList, "Reisen diesen Monat").text
                        = vac.TripsThisMonth.ToString("N0", UiBlocks.German) + " · meist " + vac.TopDestination;
                // The note about using the neighboring city's airport appears only when that count
                // is positive.
                if (vac.FlyersElsewhereThisMonth > 0)
                    lifeList.Add(UiBlocks.Note(
                        vac.FlyersElsewhereThisMonth.ToString("N0", UiBlocks.German) + " Urlauber mussten zum Flughafen der "
                        + "Nachbarstadt – ein eigener Flughafen bringt Gebühren."));
            }
        }

        /// <summary>
        /// Keeps only neighborhoods with at least three homes, sorts them by residents in
        /// descending order, and lists at most eight. If none qualify, it shows an explanatory note
        /// instead.
        /// </summary>
        private void RefreshHoods()
        {
            hoodList.Clear();
            NeighborhoodSystem hoods = NeighborhoodSystem.Instance;
            if (hoods == null) return;
            List<NeighborhoodSystem.Neighborhood> known
                = new List<NeighborhoodSystem.Neighborhood>();
            foreach (NeighborhoodSystem.Neighborhood hood in hoods.All)
                if (hood.Homes >= 3) known.Add(hood);
            if (known.Count == 0) { hoodList.Add(UiBlocks.Note("Viertel entstehen, sobald irgendwo mindestens drei Wohnhäuser stehen.")); return; }
            // List.Sort is not stable, so neighborhoods with equal resident counts may swap places
            // between refreshes.
            known.Sort((a, b) => b.Residents.CompareTo(a.Residents));
            for (int i = 0; i < known.Count && i < 8; i++)
            {
                NeighborhoodSystem.Neighborhood hood = known[i];
                Label row = UiBlocks.AddRow(hoodList, hood.Name + " (" + hood.Residents.ToString("N0", UiBlocks.German) + ")");
                // A trend of 0.5 shows ↑ and -0.5 shows ↓. Values from -0.3 to 0.3 inclusive show
                // no arrow.
                string trend = hood.Trend > 0.3f ? " ↑" : hood.Trend < -0.3f ? " ↓" : "";
                row.text = $"{NeighborhoodSystem.TypeName(hood.Type)} · {hood.Score:0}{trend}";
                // The score is divided by 100 before the color lookup, so a score of 75 is passed
                // as 0.75.
                row.style.color = HeatmapSystem.ColorFor(hood.Score / 100f);
            }
            hoodList.Add(UiBlocks.Note("Ansichten (H) → „Viertel-Qualität“ zeigt sie auf der Karte. "
                + "Besser werden Viertel durch Parks, Schulen, ÖPNV, Polizei, Reparaturen "
                + "und weniger Lärm und Schmutz."));
        }

        public override bool Live => true;

        /// <summary>
        /// Updates the fixed rows first, then the complaint list, and finally rebuilds the
        /// neighborhood, career and life sections. When an optional system is missing, its rows
        /// keep whatever text they last had.
        /// </summary>
        public override void Refresh()
        {
            if (citizens == null) return;
            values["Pop"].text = citizens.All.Count.ToString("N0", UiBlocks.German);
            values["Happy"].text = $"{citizens.AverageHappiness:0} %";
            // Above 65 is good and above 45 is accent; anything else is danger. So exactly 65 is
            // accent and exactly 45 is danger.
            values["Happy"].style.color = citizens.AverageHappiness > 65f ? UiBlocks.Good
                : citizens.AverageHappiness > 45f ? UiBlocks.Accent : UiBlocks.Danger;
            values["Retired"].text = citizens.Retired.ToString("N0", UiBlocks.German);
            values["Adults"].text = citizens.Adults.ToString("N0", UiBlocks.German);
            values["Employed"].text = citizens.Employed.ToString("N0", UiBlocks.German);
            // The rate is a fraction, so 0.083 is shown as "8.3 %". Interpolation uses the current
            // culture rather than UiBlocks.German, so the decimal separator depends on the system.
            values["Unemployment"].text = $"{citizens.UnemploymentRate * 100f:0.0} %";
            // Below 6 % is good and below 12 % is accent; 12 % and above is danger.
            values["Unemployment"].style.color = citizens.UnemploymentRate < 0.06f ? UiBlocks.Good
                : citizens.UnemploymentRate < 0.12f ? UiBlocks.Accent : UiBlocks.Danger;
            values["Pupils"].text = citizens.Pupils.ToString("N0", UiBlocks.German);
            values["NoSeat"].text = citizens.PupilsWithoutSeat.ToString("N0", UiBlocks.German);
            values["NoSeat"].style.color = citizens.PupilsWithoutSeat == 0 ? UiBlocks.Good : UiBlocks.Danger;
            values["Trips"].text = citizens.TripsToday.ToString("N0", UiBlocks.German);

            HealthSystem health = HealthSystem.Instance;
            if (health != null)
            {
                // Zero beds gives the no-hospital text, and both that case and a full hospital are
                // colored danger.
                values["Beds"].text = health.Beds > 0 ? $"{health.BedsUsed} / {health.Beds}" : "kein Krankenhaus";
                values["Beds"].style.color = health.Beds == 0 || health.BedsUsed >= health.Beds
                    ? UiBlocks.Danger : UiBlocks.Good;
                // The format is visits / capacity, followed by the number turned away in brackets.
                // Any turned-away patient turns the row red, even when there is no practice.
                values["Doctor"].text = health.PracticeCapacity > 0
                    ? $"{health.VisitsToday} / {health.PracticeCapacity} ({health.TurnedAwayToday})" : "keine Arztpraxis";
                values["Doctor"].style.color = health.TurnedAwayToday > 0 ? UiBlocks.Danger : UiBlocks.Good;
                // The birth count is shown either way; only the bracketed part depends on whether
                // midwife capacity exists.
                values["Births"].text = health.BirthCapacity > 0
                    ? $"{health.BirthsThisMonth} (Hebammen: {health.BirthCapacity})"
                    : $"{health.BirthsThisMonth} (kein Hebammenhaus)";
                values["Prison"].text = health.Cells > 0 ? $"{health.Prisoners} / {health.Cells}" : "kein Gefängnis";
                // The color comes from PrisonFull alone, independent of whether any cells exist.
                values["Prison"].style.color = health.PrisonFull ? UiBlocks.Danger : UiBlocks.Good;
            }
            EmergencyServices emergency = EmergencyServices.Instance;
            if (emergency != null)
            {
                values["Accidents"].text = $"{emergency.AccidentsThisMonth} / {emergency.BreakdownsThisMonth}";
                values["Injured"].text = emergency.InjuredThisMonth.ToString();
                // An average response of zero or less shows a dash instead of "0 s".
                values["Response"].text = emergency.AverageResponse > 0f
                    ? $"{emergency.AverageResponse:0} s" : "–";
            }
            ParkingSystem parking = ParkingSystem.Instance;
            if (parking != null)
            {
                values["Parking"].text = $"{parking.ParkedNow} / {parking.SearchesToday} (ohne Platz: {parking.FailedToday})";
                // The row is good only with no failed searches and fewer than 10 searches;
                // otherwise it is accent, never danger.
                values["Parking"].style.color = parking.FailedToday == 0 && parking.SearchesToday < 10
                    ? UiBlocks.Good : UiBlocks.Accent;
                values["ParkKm"].text = $"{parking.SearchKmToday:0.0} km";
            }
            HousingMarket market = HousingMarket.Instance;
            if (market != null)
            {
                values["Flats"].text = market.Apartments.ToString("N0", UiBlocks.German) + " (" + market.FreeApartments.ToString("N0", UiBlocks.German) + ")";
                values["Vacancy"].text = $"{market.VacancyRate * 100f:0.0} %";
                // Below 2 % vacancy is danger and above 20 % is accent; the band in between is
                // good.
                values["Vacancy"].style.color = market.VacancyRate < 0.02f ? UiBlocks.Danger
                    : market.VacancyRate > 0.2f ? UiBlocks.Accent : UiBlocks.Good;
                // The average rent is rounded to a whole number before money formatting.
                values["Rent"].text = UiBlocks.FormatMoney(Mathf.RoundToInt(market.AverageRent)) + "/Monat";
                values["Burden"].text = $"{market.AverageBurden * 100f:0} %";
                // A rent burden below 30 % of income is good and below 40 % is accent; higher is
                // danger.
                values["Burden"].style.color = market.AverageBurden < 0.30f ? UiBlocks.Good
                    : market.AverageBurden < 0.40f ? UiBlocks.Accent : UiBlocks.Danger;
                values["Seekers"].text = market.Seekers.ToString("N0", UiBlocks.German);
                values["Moves"].text = $"{market.ArrivalsThisMonth} / {market.DeparturesThisMonth} / {market.MovesThisMonth}";
                values["Trucks"].text = market.MovingTrucks.ToString("N0", UiBlocks.German);
                values["Brokers"].text = market.Brokers == 0 ? "keins – Suche dauert länger"
                    : market.Brokers.ToString();
                // Text and color share the same thresholds: above 0.4 is high, above 0 is medium,
                // and 0 or below is low.
                values["Attract"].text = market.Attractiveness > 0.4f ? "hoch"
                    : market.Attractiveness > 0f ? "mittel" : "gering – Leute ziehen weg";
                values["Attract"].style.color = market.Attractiveness > 0.4f ? UiBlocks.Good
                    : market.Attractiveness > 0f ? UiBlocks.Accent : UiBlocks.Danger;
            }

            complaintList.Clear();
            // Copies the counts into a list so they can be sorted by number of people in
            // descending order; only the top five are shown.
            List<KeyValuePair<string, int>> complaints
                = new List<KeyValuePair<string, int>>(citizens.ComplaintCounts);
            complaints.Sort((a, b) => b.Value.CompareTo(a.Value));
            // With no counts yet, only the note is added and the loop below runs zero times.
            if (complaints.Count == 0)
                complaintList.Add(UiBlocks.Note("Noch keine Umfrage – das passiert einmal am Tag."));
            for (int i = 0; i < complaints.Count && i < 5; i++)
            {
                // Unknown keys fall back to the raw key as the label.
                string name = ComplaintNames.TryGetValue(complaints[i].Key, out string n) ? n : complaints[i].Key;
                UiBlocks.AddRow(complaintList, name).text
                    = complaints[i].Value.ToString("N0", UiBlocks.German) + " Personen";
            }
            RefreshHoods();
            RefreshCareer();
            RefreshLife();
        }
    }
}
