using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Politics;
using QuaveLor.Roads;
using QuaveLor.Utilities;
using UnityEngine;

namespace QuaveLor.World.Heatmaps
{
    /// <summary>One overlay of the heatmap view.</summary>
    public abstract class HeatmapLayer
    {
        public abstract string Id { get; }
        public abstract string Name { get; }
        public abstract string Group { get; }
        public abstract string Description { get; }

        public abstract void Compute(HeatmapGrid grid);

        public virtual bool HigherIsBetter => false;
        /// <summary>
        /// By default only layers where low is good fade out their low values.
        /// </summary>
        public virtual bool FadeLow => !HigherIsBetter;
        public virtual string LowLabel => "niedrig";
        public virtual string HighLabel => "hoch";
        public virtual string Note => null;
    }

    /// <summary>Air, soil and ground water: industry, power plants, sewers and traffic.</summary>
    public sealed class PollutionLayer : HeatmapLayer
    {
        public override string Id => "verschmutzung";
        public override string Name => "Verschmutzung";
        public override string Group => "Umwelt";
        public override string Description => "Luft und Boden: Industrie, Kraftwerke, Abwasserauslässe und viel Verkehr.";
        public override string LowLabel => "sauber";
        public override string HighLabel => "stark belastet";

        public override void Compute(HeatmapGrid g)
        {
            UtilityNetwork util = HeatmapSystem.Utilities;
            foreach (PlacedBuilding b in CityStats.Complete)
            {
                BuildingDefinition d = b.Definition;
                if (d == null)
                    continue;
                Vector3 p = b.transform.position;
                switch (d.Role)
                {
                    case BuildingRole.Kraftwerk:
                        g.Splat(p, 550f, 1.6f);
                        break;
                    case BuildingRole.Gaskraftwerk:
                        g.Splat(p, 380f, 0.8f);
                        break;
                    case BuildingRole.Abwasserauslass:
                        // Scaled by the water network's pollution of the outlet.
                        if (util != null)
                            g.Splat(p, 320f, 3f * util.PollutionOf(b));
                        break;
                    default:
                        // Factories and heavy industry foul the air around them.
                        if (d.category == BuildCategory.Industrie)
                            g.Splat(p, (d.tags & BuildingTag.Schwerindustrie) != 0 ? 320f : 200f,
                                0.2f + d.jobs * ((d.tags & BuildingTag.Schwerindustrie) != 0 ? 0.02f : 0.008f));
                        break;
                }
            }
            // Traffic fouls the air under the roads it drives on.
            foreach ((Vector3 p, float cong) in HeatmapSystem.Traffic())
                g.Splat(p, 70f, 0.03f);

            // Environmental policy.
            float policy = LawSystem.Factor("verschmutzung");
            // The law factor scales the raw sum before saturation, so it bends the curve rather
            // than scaling the final 0-1 value.
            for (int i = 0; i < g.Value.Length; i++)
                g.Value[i] *= policy;
            g.Saturate(1.6f, 0.06f);
        }
    }

    /// <summary>Where crime has been recent. Older incidents weigh less over a month.</summary>
    public sealed class CrimeLayer : HeatmapLayer
    {
        public override string Id => "kriminalitaet";
        public override string Name => "Kriminalität";
        public override string Group => "Sicherheit";
        public override string Description => "Wo zuletzt Einbrüche, Diebstähle und Überfälle passiert sind. Polizei im Umkreis senkt sie.";
        public override string LowLabel => "sicher";
        public override string HighLabel => "gefährlich";
        public override string Note => HeatmapSystem.Crime == null || HeatmapSystem.Crime.Recent.Count == 0
            ? "Noch keine Straftaten gemeldet." : null;

        public override void Compute(HeatmapGrid g)
        {
            CrimeSystem crime = HeatmapSystem.Crime;
            if (crime == null)
                return;
            double now = GameClock.Instance != null ? GameClock.Instance.ElapsedDays : 0;
            foreach (CrimeSystem.Incident inc in crime.Recent)
            {
                // Without a game clock, now is 0 and ages turn negative; the clamp then treats
                // every incident as fresh.
                float age = (float)(now - inc.Day);
                // Weight falls linearly from 1 when new to 0.3 at 30 days and stays at 0.3 after
                // that.
                float fresh = Mathf.Lerp(1f, 0.3f, Mathf.Clamp01(age / 30f));
                g.Splat(inc.Position, 140f, fresh);
            }
            g.Saturate(1.6f, 0.04f);
        }
    }

    /// <summary>Night life, traffic, construction and industry are loud.</summary>
    public sealed class NoiseLayer : HeatmapLayer
    {
        public override string Id => "laerm";
        public override string Name => "Lärm";
        public override string Group => "Umwelt";
        public override string Description => "Nachtleben, Industrie, Autobahnen, Stadion, Flughafen, Baustellen und Verkehr.";
        public override string LowLabel => "ruhig";
        public override string HighLabel => "laut";

        public override void Compute(HeatmapGrid g)
        {
            foreach (PlacedBuilding b in CityStats.Complete)
            {
                BuildingDefinition d = b.Definition;
                if (d == null)
                    continue;
                Vector3 p = b.transform.position;
                if ((d.tags & (BuildingTag.Nachtleben | BuildingTag.Rotlicht)) != 0 ||
                    d.Role == BuildingRole.Kneipe)
                    g.Splat(p, 160f, 1f);
                else if (d.Role == BuildingRole.Flughafen)
                    g.Splat(p, 950f, 3f);
                else if (d.name == "Stadion")
                    g.Splat(p, 420f, 2f);
                else if (d.category == BuildCategory.Industrie)
                    g.Splat(p, 180f, 0.5f);
            }
            foreach (ConstructionSite s in ConstructionSite.Active)
                if (s != null)
                    g.Splat(s.transform.position, 110f, 0.6f);
            // Roads: highways are loud, lesser roads barely so.
            RoadGraph graph = RoadGraph.Instance;
            if (graph != null)
                foreach (RoadSegment s in graph.Segments)
                {
                    if (s.type == null)
                        continue;
                    // Only highways and roads at least 12 m wide make noise; narrower roads are
                    // skipped.
                    float amount = s.type.isHighway ? 0.45f : s.type.width >= 12f ? 0.16f : 0f;
                    if (amount <= 0f)
                        continue;
                    RoadNode na = graph.Node(s.a), nb = graph.Node(s.b);
                    if (na == null || nb == null)
                        continue;
                    // One splat about every 45 m along the straight line between the end nodes. A
                    // 100 m segment gets 3 steps, so 4 splats including both ends.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(na.position, nb.position) / 45f));
                    for (int i = 0; i <= steps; i++)
                        g.Splat(Vector3.Lerp(na.position, nb.position, i / (float)steps),
                            s.type.isHighway ? 130f : 70f, amount);
                }
            foreach ((Vector3 p, float cong) in HeatmapSystem.Traffic())
                g.Splat(p, 60f, 0.05f);
            g.Saturate(1.1f, 0.04f);
        }
    }

    /// <summary>Where traffic crawls. Congestion right now, averaged out a little.</summary>
    public sealed class CongestionLayer : HeatmapLayer
    {
        private float[] average;

        public override string Id => "stau";
        public override string Name => "Verkehrsstau";
        public override string Group => "Verkehr";
        public override string Description => "Wo Autos stehen oder nur langsam vorankommen. Wird über einige Sekunden gemittelt.";
        public override string LowLabel => "fließt";
        public override string HighLabel => "Stau";

        public override void Compute(HeatmapGrid g)
        {
            foreach ((Vector3 p, float cong) in HeatmapSystem.Traffic())
                if (cong > 0.25f)
                    g.Splat(p, 45f, cong);
            // Exponential smoothing so a single stopped car does not light up a street.
            if (average == null || average.Length != g.Value.Length)
                average = new float[g.Value.Length];
            for (int i = 0; i < average.Length; i++)
            {
                // Each compute moves 35 % of the way towards the new value, so a one-off spike
                // shows at a third of its strength and fades over following computes.
                average[i] = Mathf.Lerp(average[i], g.Value[i], 0.35f);
                g.Value[i] = average[i];
            }
            g.Saturate(1.3f, 0.04f);
        }
    }

    /// <summary>An average over the citizens of each part of town.</summary>
    public abstract class CitizenAverageLayer : HeatmapLayer
    {
        protected abstract float? ValueOf(Citizen c);

        public override string Group => "Bürger";
        public override string Note => CitizenSystem.Instance == null || CitizenSystem.Instance.All.Count == 0
            ? "Noch keine Einwohner." : null;

        public override void Compute(HeatmapGrid g)
        {
            CitizenSystem cs = CitizenSystem.Instance;
            if (cs == null)
                return;
            // Averaged over a block's worth of cells so it reads as areas and
            // not as random chequering. Households that do not feed the value
            // (unemployment when everyone works) contribute nothing at all.
            foreach (Citizen c in cs.All)
            {
                // Citizens without a home have no position and are left out.
                if (c.Home == null)
                    continue;
                float? v = ValueOf(c);
                // A null value leaves the citizen out entirely, so they neither raise nor lower
                // the average.
                if (v.HasValue)
                    g.Sample(c.Home.transform.position, v.Value);
            }
            g.ResolveSamples();
        }
    }

    public sealed class HappinessLayer : CitizenAverageLayer
    {
        public override string Id => "glueck";
        public override string Name => "Zufriedenheit";
        public override string Description => "Durchschnittliche Zufriedenheit der Bewohner je Viertel.";
        public override bool HigherIsBetter => true;
        public override string LowLabel => "unzufrieden";
        public override string HighLabel => "glücklich";
        /// <summary>
        /// Happiness is read as 0-100.
        /// </summary>
        protected override float? ValueOf(Citizen c) => c.Happiness / 100f;
    }

    public sealed class UnemploymentLayer : CitizenAverageLayer
    {
        public override string Id => "arbeitslosigkeit";
        public override string Name => "Arbeitslosigkeit";
        public override string Description => "Anteil der Arbeitssuchenden unter den Erwerbsfähigen je Viertel.";
        public override bool FadeLow => false;
        public override string LowLabel => "alle in Arbeit";
        public override string HighLabel => "viele arbeitslos";
        /// <summary>
        /// Only job seekers count, so the value is the share of seekers without work.
        /// </summary>
        protected override float? ValueOf(Citizen c) => c.WantsJob ? (c.Employed ? 0f : 1f) : (float?)null;
    }

    public sealed class HealthLayer : CitizenAverageLayer
    {
        public override string Id => "gesundheit";
        public override string Name => "Gesundheit";
        public override string Description => "Wie gut es den Bewohnern gesundheitlich geht – Kranke und Wartende auf einen Arzttermin ziehen den Wert herunter.";
        public override bool HigherIsBetter => true;
        public override string LowLabel => "krank";
        public override string HighLabel => "gesund";

        protected override float? ValueOf(Citizen c)
        {
            bool sick = c.HospitalDays > 0 || c.WaitingForDoctor;
            // Sick citizens or those waiting for a doctor count as 0.15 whatever their need level.
            return sick ? 0.15f : c.Needs[(int)NeedKind.Gesundheit] / 100f;
        }
    }

    public sealed class EducationLayer : CitizenAverageLayer
    {
        public override string Id => "bildung";
        public override string Name => "Bildungsniveau";
        public override string Description => "Abschlüsse der Erwachsenen: ohne, Ausbildung, Abitur, Studium.";
        public override bool HigherIsBetter => true;
        public override string LowLabel => "ohne Abschluss";
        public override string HighLabel => "Studium";
        /// <summary>
        /// Under-19s are left out. The education level cast to int is divided by 3, so levels 0-3
        /// map to 0-1.
        /// </summary>
        protected override float? ValueOf(Citizen c) => c.Age < 19 ? (float?)null : (int)c.Education / 3f;
    }

    /// <summary>Land value per district, derived from what housing is worth there.</summary>
    public sealed class LandValueLayer : HeatmapLayer
    {
        public override string Id => "bodenwert";
        public override string Name => "Grundstückswerte";
        public override string Group => "Bürger";
        public override string Description => "Was Wohnraum hier wert ist: Lage, Parks, Ruhe und Nähe zum Zentrum. Abgeleitet aus den Mieten.";
        public override bool HigherIsBetter => true;
        public override string LowLabel => "günstig";
        public override string HighLabel => "teuer";

        public override void Compute(HeatmapGrid g)
        {
            HousingMarket market = HousingMarket.Instance;
            if (market == null)
                return;
            // Normalise rents across the city so the map shows where
            // housing is dear, not the absolute level.
            List<(Vector3 p, int rent)> rents = new List<(Vector3, int)>();
            // hi starts at 0, which is safe because only positive rents are kept.
            int lo = int.MaxValue, hi = 0;
            foreach (PlacedBuilding b in CityStats.Homes)
            {
                if (b == null)
                    continue;
                int r = market.RentOf(b);
                // Homes without a positive rent are left out of both the range and the samples.
                if (r <= 0)
                    continue;
                rents.Add((b.transform.position, r));
                lo = Mathf.Min(lo, r);
                hi = Mathf.Max(hi, r);
            }
            // A floor of 50 keeps a city with nearly equal rents from showing large differences.
            // For rents of 400-420 the span is 50, so the dearest home shows 0.4.
            float span = Mathf.Max(50f, hi - lo);
            foreach ((Vector3 p, int r) in rents)
                g.Sample(p, (r - lo) / span, 1f, 2);
            g.ResolveSamples();
        }
    }

    /// <summary>Per-district score, shown district by district like the rest.</summary>
    public sealed class NeighborhoodLayer : HeatmapLayer
    {
        public override string Id => "viertel";
        public override string Name => "Viertel-Qualität";
        public override string Group => "Bürger";
        public override string Description => "Wie gut die Viertel sind: Grundstückswert, Einkommen, Gebäudezustand, Sicherheit, Ruhe, Sauberkeit, Parks, Schulen, ÖPNV und Dienste.";
        public override bool HigherIsBetter => true;
        public override string LowLabel => "Problemviertel";
        public override string HighLabel => "Villenviertel";
        public override string Note => NeighborhoodSystem.Instance == null ? "Viertel sind nicht eingerichtet." : null;

        public override void Compute(HeatmapGrid g)
        {
            NeighborhoodSystem ns = NeighborhoodSystem.Instance;
            if (ns == null)
                return;
            // Averaged out like the other person-based layers, a block's
            // worth of cells around each district, so the map reads as
            // areas rather than as random chequering.
            foreach (NeighborhoodSystem.Neighborhood nb in ns.All)
            {
                // Districts with fewer than 3 homes are skipped.
                if (nb.Homes < 3)
                    continue;
                foreach (PlacedBuilding b in nb.Buildings)
                    if (b != null)
                        g.Sample(b.transform.position, nb.Score / 100f, 1f, 2);
            }
            g.ResolveSamples();
        }
    }
}
