/*
 * Tracks each building's condition as a float, where 1 is new, and lowers it through daily wear,
 * random fires and nearby crime. It restores condition through timed repair orders paid by the
 * city, the owner or the mayor. On each game day OnDay first closes due repairs. Then, for every
 * complete non-road building, it applies decay, rolls for fire, may order a repair and runs the
 * 60-day ruin countdown. The repairs, shown and ruinSince dictionaries are keyed by building and
 * shared by the daily tick, the damage visuals and save/restore. Capture and Restore store repairs
 * and ruin deadlines by world position, and loading matches them back to buildings within 1 unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveLor.Core;
using QuaveLor.Citizens;
using QuaveLor.Player;
using QuaveLor.Politics;
using QuaveLor.Utilities;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Building
{
    /// <summary>
    /// Verschleiß, Schäden und Reparatur (Baulebenszyklus).
    /// Gebäude verschleißen jeden Spieltag wegen
    /// • fehlender Versorgung oder zu viel Verschmutzung,
    /// • Feuer, Vandalismus und Einbrüchen,
    /// • Finanznot der Stadt (öffentliche Gebäude).<br/>
    /// <b>Öffentliche</b> Gebäude (alles außer Wohnhäusern, Geschäften und Betrieben)
    /// werden von der Stadtverwaltung repariert: entweder automatisch, wenn sie unter
    /// einen einstellbaren Zustand sinken, oder auf Wunsch im Gebäude- oder Reparaturmenü.
    /// <b>Private</b> Häuser: der Eigentümer lässt reparieren, wenn er kann. Der
    /// Bürgermeister kann ein privates Haus auf seine Rechnung reparieren lassen.
    /// Während der Reparatur steht ein Gerüst am Gebäude; danach ist es wieder wie neu.
    /// Eine Ruine wird nach 60 Tagen ohne Reparatur abgerissen.
    /// </summary>
    public class DamageSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake wins.
        /// </summary>
        public static DamageSystem Instance { get; private set; }

        /// <summary>
        /// Any of these may be unassigned. The primitives then keep their default material but
        /// still get the tint from Part's property block.
        /// </summary>
        [SerializeField] private Material boardMaterial, rubbleMaterial, grimeMaterial, scaffoldMaterial, fenceMaterial;

        /// <summary>Städtische Reparaturen ohne Zutun des Spielers ein/aus.</summary>
        public bool AutoRepairCity = true;
        /// <summary>Ab diesem Zustand lässt die Stadt öffentliche Gebäude reparieren.</summary>
        public float AutoRepairBelow = 0.5f;

        /// <summary>
        /// Sum of repair costs charged to the city treasury since the last month change. Owner and
        /// mayor payments are not counted.
        /// </summary>
        public int MonthRepairCost { get; private set; }
        public int MonthFires { get; private set; }

        /// <summary>
        /// Message carries player-facing German text. Changed fires after each successful
        /// commission and at the end of every daily tick.
        /// </summary>
        public event Action<string> Message;
        public event Action Changed;

        /// <summary>
        /// Lower bounds are inclusive except for StarkBeschaedigt, which needs more than 0.1, so
        /// exactly 0.1 is a Ruine. For example 0.5 gives Abgenutzt and 0.49 gives Beschaedigt.
        /// Values above 1 or below 0 land in Neu or Ruine.
        /// </summary>
        public static ConditionState StateOf(float c)
        {
            if (c >= 0.9f) return ConditionState.Neu;
            if (c >= 0.7f) return ConditionState.Gut;
            if (c >= 0.5f) return ConditionState.Abgenutzt;
            if (c >= 0.3f) return ConditionState.Beschaedigt;
            if (c > 0.1f) return ConditionState.StarkBeschaedigt;
            return ConditionState.Ruine;
        }

        /// <summary>
        /// Any state not matched by the earlier checks falls through to the "Ruine" label.
        /// </summary>
        public static string Name(ConditionState s) =>
            s == ConditionState.Neu ? "Neu" :
            s == ConditionState.Gut ? "Gut" :
            s == ConditionState.Abgenutzt ? "Abgenutzt" :
            s == ConditionState.Beschaedigt ? "Beschädigt" :
            s == ConditionState.StarkBeschaedigt ? "Stark beschädigt" : "Ruine";

        /// <summary>Öffentliche Gebäude = werden von der Verwaltung repariert.</summary>
        public static bool IsPublic(BuildingDefinition d) =>
            d != null && !d.Growable &&
            d.category != BuildCategory.Wohnen && d.category != BuildCategory.Gewerbe &&
            d.category != BuildCategory.Industrie && d.category != BuildCategory.Religion &&
            d.category != BuildCategory.Landwirtschaft;

        // ------------------------------------------------------------------ Reparaturaufträge

        public sealed class Repair
        {
            /// <summary>
            /// The building this order belongs to. It is also the key in the repairs dictionary.
            /// </summary>
            public PlacedBuilding Building;
            /// <summary>
            /// Start and End are game days taken from GameClock.ElapsedDays.
            /// </summary>
            public double Start;
            public double End;
            public int Cost;
            /// <summary>
            /// Condition when the order was placed. Completion always sets condition to 1, whatever
            /// this value is.
            /// </summary>
            public float From;
            public Payer Payer;
            public GameObject Scaffold;
            /// <summary>
            /// Fraction of the scheduled time that has passed, clamped to 0..1. It returns 1 when
            /// the duration is zero or negative. Example: Start 10, End 20, now 15 gives 0.5.
            /// </summary>
            public float Progress(double now) => End <= Start ? 1f :
                Mathf.Clamp01((float)((now - Start) / (End - Start)));
        }

        /// <summary>
        /// Saved as an int in RepairState.payer, so changing the order of these members remaps
        /// saved games.
        /// </summary>
        public enum Payer { Stadt, Eigentuemer, Buergermeister }

        /// <summary>
        /// Holds at most one active order per building. While a building is a key here, it gets no
        /// decay, no fire rolls and no new commissions.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, Repair> repairs = new Dictionary<PlacedBuilding, Repair>();
        /// <summary>
        /// Last condition state drawn per building. A missing entry means no damage markers have
        /// been built for it yet.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, ConditionState> shown = new Dictionary<PlacedBuilding, ConditionState>();
        /// <summary>
        /// Game day on which a building was first seen as a Ruine. Demolition counts from this day.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, double> ruinSince = new Dictionary<PlacedBuilding, double>();
        /// <summary>
        /// Reusable buffer for keys that must be removed, because a dictionary cannot be changed
        /// while it is enumerated.
        /// </summary>
        private readonly List<PlacedBuilding> scratch = new List<PlacedBuilding>();

        private GameClock clock;
        private CityEconomy economy;
        private UtilityNetwork utilities;

        private void Awake() => Instance = this;

        /// <summary>
        /// Dependencies are looked up once. Without a GameClock, OnDay and OnMonth never run and
        /// Now stays 0.
        /// </summary>
        private void Start()
        {
            clock = GameClock.Instance;
            economy = FindAnyObjectByType<CityEconomy>();
            utilities = FindAnyObjectByType<UtilityNetwork>();
            if (clock != null)
            {
                clock.DayPassed += OnDay;
                clock.MonthPassed += OnMonth;
            }
            var crime = FindAnyObjectByType<CrimeSystem>();
            if (crime != null) crime.IncidentOccurred += OnCrime;
        }

        private void OnDestroy()
        {
            if (clock != null)
            {
                clock.DayPassed -= OnDay;
                clock.MonthPassed -= OnMonth;
            }
        }

        /// <summary>
        /// Falls back to day 0 when there is no clock, so repair start and end are then relative to
        /// 0.
        /// </summary>
        private double Now => clock != null ? clock.ElapsedDays : 0;

        /// <summary>
        /// Monthly statistics restart at every month change raised by the clock.
        /// </summary>
        private void OnMonth()
        {
            MonthRepairCost = 0;
            MonthFires = 0;
        }

        // ------------------------------------------------------------------ Kosten & Dauer

        /// <summary>Pauschale Instandsetzung bis zum Neuwert – richtet sich nach Größe/Funktion.</summary>
        public static int RepairCost(PlacedBuilding b)
        {
            // The base value is the definition's cost, or else 8000 plus 2500 per resident plus
            // 1500 per job. The missing condition times 0.6 is applied, the result is rounded to
            // hundreds, and the minimum is 400. Example: cost 50000 at condition 0.4 gives
            // 50000·0.6·0.6 = 18000. At condition 0.99 it gives 300, so 400 is charged.
            var d = b.Definition;
            int basis = d.cost > 0 ? d.cost : 8000 + d.residents * 2500 + d.jobs * 1500;
            return Mathf.Max(400, Mathf.RoundToInt(basis * (1f - b.Condition) * 0.6f / 100f) * 100);
        }

        /// <summary>Dauer wächst mit dem Schaden: von 2 Tagen bis zu 18 Tagen für ein Wrack.</summary>
        public static float RepairDays(PlacedBuilding b) => 2f + (1f - b.Condition) * 16f;

        /// <summary>
        /// Null-safe check. It is also used by the daily tick to skip buildings that are already
        /// being repaired.
        /// </summary>
        public bool UnderRepair(PlacedBuilding b) => b != null && repairs.ContainsKey(b);
        public Repair RepairOf(PlacedBuilding b) => b != null && repairs.TryGetValue(b, out Repair r) ? r : null;

        /// <summary>Ordnet eine Reparatur an und bucht das Geld beim Zahler ab.</summary>
        public string Commission(PlacedBuilding b, Payer payer)
        {
            // Returns null only for unusable input. Every refusal and every success returns a
            // message, so callers must not treat non-null as success.
            if (b == null || b.Definition == null) return null;
            if (repairs.ContainsKey(b)) return "Hier wird schon repariert.";
            // Nearly new buildings are refused, which also keeps orders at the 400 minimum from
            // being placed for trivial damage.
            if (b.Condition >= 0.98f) return "Das Gebäude ist in einwandfreiem Zustand.";

            // The price is fixed now, from the current condition. Later decay does not change it.
            int cost = RepairCost(b);
            switch (payer)
            {
                case Payer.Stadt:
                    // A missing economy counts as insufficient funds. TrySpend is expected to
                    // deduct the money only when it succeeds.
                    if (economy == null || !economy.TrySpend(cost))
                        return "Die Stadtkasse reicht nicht (" + GameSettings.Money(cost) + ").";
                    MonthRepairCost += cost;
                    break;
                case Payer.Buergermeister:
                    // The mayor's private money is used rather than the city treasury.
                    var life = MayorLife.Instance;
                    if (life == null || !life.Pay(cost, "Reparatur"))
                        return "Dafür fehlt Ihnen das Geld (" + GameSettings.Money(cost) + ").";
                    break;
                case Payer.Eigentuemer:
                    // If there is no LandlordSystem or no owner is found, the repair goes ahead
                    // without any charge.
                    var owner = LandlordSystem.Instance?.OwnerOf(b);
                    if (owner != null)
                    {
                        // The owner's funds are checked and deducted directly. A failed check
                        // returns before any order or scaffold exists.
                        if (owner.Funds < cost) return "Dem Eigentümer fehlt das Geld.";
                        owner.Funds -= cost;
                    }
                    break;
            }

            // Duration comes from RepairDays at the current condition. Example: condition 0.4
            // gives 2 + 0.6·16 = 11.6 days.
            var rep = new Repair
            {
                Building = b, Start = Now, End = Now + RepairDays(b),
                Cost = cost, From = b.Condition, Payer = payer
            };
            // The scaffold is built before the order is stored. BodyBounds leaves out the
            // "Reparaturgeruest" child, so it does not distort later measurements.
            rep.Scaffold = BuildScaffold(b);
            repairs[b] = rep;
            Changed?.Invoke();
            // The duration shown is rounded up. The 11.6-day example is announced as "etwa 12
            // Tage".
            return "Reparatur beauftragt: " + b.Definition.displayName + " – " +
                GameSettings.Money(cost) + ", etwa " + Mathf.CeilToInt((float)(rep.End - rep.Start)) + " Tage.";
        }

        // ------------------------------------------------------------------ Tageszyklus

        private void OnDay()
        {
            // Captured once so every check in this tick uses the same day.
            double now = Now;

            // fertige Aufträge zuerst
            scratch.Clear();
            // Collects finished orders and orders whose building was destroyed. For destroyed
            // buildings, Unity's overloaded null check makes the key compare equal to null.
            foreach (var kv in repairs)
                if (kv.Key == null || now >= kv.Value.End) scratch.Add(kv.Key);
            foreach (var b in scratch)
            {
                // The order is removed and its scaffold destroyed before the null check, so orders
                // of destroyed buildings are also cleaned up.
                var rep = repairs[b];
                repairs.Remove(b);
                if (rep.Scaffold != null) Destroy(rep.Scaffold);
                if (b == null) continue;
                // Every completed repair resets condition to fully new, whatever the damage was at
                // commission.
                b.Condition = 1f;
                // A repaired former ruin loses its demolition deadline.
                ruinSince.Remove(b);
                // Only city and mayor repairs announce completion. Owner repairs finish silently.
                if (rep.Payer == Payer.Buergermeister || rep.Payer == Payer.Stadt)
                    Message?.Invoke("Reparatur fertig: " + b.Definition.displayName + " ist wieder wie neu.");
            }

            var landlords = LandlordSystem.Instance;
            foreach (var b in CityStats.Complete)
            {
                if (b == null || b.Definition == null || b.Definition.kind == BuildingKind.Road) continue;
                var d = b.Definition;
                // Read once per building before decay. An order placed later in this same pass
                // does not stop the ruin handling below.
                bool underRepair = repairs.ContainsKey(b);

                // ------------------------- Verschleiß
                if (!underRepair) Decay(b);

                // Brandgefahr steigt mit Industriebetrieb und Verfall
                float fireRisk = 0.00003f * (1f + (1f - b.Condition) * 3f) * (d.category == BuildCategory.Industrie ? 2f : 1f);
                // The fire roll uses the condition after today's decay. The chance per day rises
                // from 0.00003 at condition 1 to 0.00012 at condition 0, and industry doubles it,
                // giving up to 0.00024.
                if (!underRepair && UnityEngine.Random.value < fireRisk) Fire(b);

                // ------------------------- Reparatur
                if (!underRepair)
                {
                    // The state is taken after decay and fire but before any commission below, so
                    // the ruin countdown still runs in the same pass.
                    var state = StateOf(b.Condition);
                    if (IsPublic(d))
                    {
                        // CanAfford is checked first so the automatic path does not reach
                        // Commission's refusal message when money is short.
                        if (AutoRepairCity && b.Condition < AutoRepairBelow
                            && economy != null && economy.CanAfford(RepairCost(b)))
                            Commission(b, Payer.Stadt);
                    }
                    else if (b.Condition < 0.45f)
                    {
                        // Private buildings owned by the mayor are never repaired automatically
                        // here. They need an explicit Commission.
                        if (landlords == null || !landlords.IsMayorOwned(b))
                        {
                            var owner = landlords?.OwnerOf(b);
                            // Schäden setzt der Eigentümer instand, damit er weiter Miete bekommt –
                            // aber nur, wenn er das Geld hat; ohne Geld sinkt der Wert weiter.
                            float chance = owner != null
                                ? (owner.Funds >= RepairCost(b) ? 0.04f : 0f)
                                : 0.025f;
                            // The daily chance is 4% for an owner who can pay the full cost, 0 for
                            // one who cannot, and 2.5% when no owner is known. In the last case
                            // Commission charges nothing.
                            if (UnityEngine.Random.value < chance) Commission(b, Payer.Eigentuemer);
                        }
                    }

                    // Ruinen: Frist anlaufen lassen, danach Abriss
                    if (state == ConditionState.Ruine)
                    {
                        // On the first ruined day the day is recorded and a warning sent.
                        // Demolition happens once more than 60 game days have passed since then.
                        // Leaving the Ruine band removes the entry below, so the countdown starts
                        // over.
                        if (!ruinSince.ContainsKey(b)) { ruinSince[b] = now; Message?.Invoke(d.displayName + " ist eine Ruine – ohne Reparatur wird es in 60 Tagen abgerissen."); }
                        else if (now - ruinSince[b] > 60) DemolishRuin(b);
                    }
                    else ruinSince.Remove(b);
                }
            }

            // Visuals are refreshed after all of this tick's condition changes, before listeners
            // are told.
            UpdateVisuals();
            Changed?.Invoke();
        }

        /// <summary>
        /// Per day, wear comes from lacking power (0.0012), lacking service (0.0015) and local
        /// pollution above 0.2 (0.001 times the pollution). These apply only to buildings with
        /// positive Demand. Example: a building with neither power nor service loses 0.0027 a day
        /// and needs about 185 days to fall from 1 to 0.5.
        /// </summary>
        private void Decay(PlacedBuilding b)
        {
            float wear = 0f;
            if (utilities != null && b.Demand > 0f)
            {
                if (!utilities.IsPowered(b)) wear += 0.0012f;
                if (!utilities.IsServed(b)) wear += 0.0015f;
                // Verschmutzung am Ort
                float pollution = utilities.PollutionAt(b.transform.position);
                // Example: pollution 0.5 adds 0.0005 per day. Values of 0.2 or less add nothing.
                if (pollution > 0.2f) wear += 0.001f * pollution;
            }
            // Finanznot: Stadtverwaltung spart an der Pflege öffentlicher Gebäude
            if (economy != null && economy.Money < 0 && IsPublic(b.Definition)) wear += 0.001f;
            // Condition is not clamped here, so it can fall below 0.
            if (wear > 0f) b.Condition -= wear;
        }

        /// <summary>
        /// A fire station within the 900 range passed to CityStats.Nearest cuts the damage to 45%.
        /// The damage range 0.25–0.55 then becomes about 0.11–0.25.
        /// </summary>
        private void Fire(PlacedBuilding b)
        {
            // Nähe zur Feuerwache bestimmt, wie schlimm es wird
            var station = CityStats.Nearest(BuildingRole.Feuerwache, b.transform.position, 900f);
            float dmg = UnityEngine.Random.Range(0.25f, 0.55f) * (station != null ? 0.45f : 1f);
            b.Condition -= dmg;
            MonthFires++;
            string msg = station != null
                ? "Brand in „" + b.Definition.displayName + "“ – die Feuerwehr war schnell da, der Schaden hält sich in Grenzen."
                : "Großbrand in „" + b.Definition.displayName + "“! Keine Feuerwache in der Nähe – das Gebäude ist schwer beschädigt.";
            Message?.Invoke(msg);
            // The media report gets 0 for a contained fire and -0.3 for a major one as its third
            // argument.
            MediaSystem.Instance?.Report(station != null ? "Feuer gelöscht" : "Großbrand", msg,
                station != null ? 0f : -0.3f, false);
        }

        /// <summary>
        /// Only incidents whose title contains "Vandalismus" or "Einbruch" cause damage. Incidents
        /// without a title are ignored.
        /// </summary>
        private void OnCrime(CrimeSystem.Incident inc)
        {
            if (inc.Title == null) return;
            if (!inc.Title.Contains("Vandalismus") && !inc.Title.Contains("Einbruch")) return;
            var near = new List<PlacedBuilding>();
            // Collects buildings within 25 units of the incident into a new list each time.
            CityStats.Within(inc.Position, 25f, near);
            foreach (var b in near)
            {
                if (b == null || b.Definition == null || b.Definition.kind == BuildingKind.Road) continue;
                b.Condition -= UnityEngine.Random.Range(0.01f, 0.04f);
                // Only the first usable building in the order returned by Within is damaged, by
                // 0.01 to 0.04.
                break;
            }
        }

        /// <summary>
        /// The name is read before Destroy so the messages can still use it. The ruin and visual
        /// bookkeeping is removed first.
        /// </summary>
        private void DemolishRuin(PlacedBuilding b)
        {
            string name = b.Definition.displayName;
            ruinSince.Remove(b);
            shown.Remove(b);
            Destroy(b.gameObject);
            Message?.Invoke(name + " wurde wegen Einsturzgefahr abgerissen.");
            MediaSystem.Instance?.Report("Abriss wegen Einsturzgefahr",
                "Die Ruine „" + name + "“ musste weichen. Nachbarn fragen, warum niemand rechtzeitig repariert hat.",
                -0.15f, false);
            // Tells CityStats that the building set has changed after the demolition.
            CityStats.NotifyChanged();
        }

        // ------------------------------------------------------------------ Sichtbarer Zustand

        private void UpdateVisuals()
        {
            // vergessene Gebäude aufräumen
            scratch.Clear();
            // Drops entries whose building was destroyed, using the shared scratch buffer for the
            // same enumeration reason as in OnDay.
            foreach (var b in shown.Keys) if (b == null) scratch.Add(b);
            foreach (var b in scratch) shown.Remove(b);

            foreach (var b in CityStats.Complete)
            {
                // Only real buildings get markers. Roads and other kinds are skipped.
                if (b == null || b.Definition == null || b.Definition.kind != BuildingKind.Building) continue;
                var state = StateOf(b.Condition);
                // Markers are rebuilt only when the state band changes, not on every small drop in
                // condition.
                if (shown.TryGetValue(b, out var prev) && prev == state) continue;
                // Buildings that were never marked and are still Gut or better are skipped. A
                // repaired building still has an entry, so returning to Neu rebuilds and clears
                // its old markers.
                if (!shown.TryGetValue(b, out _) && state <= ConditionState.Gut) continue;
                shown[b] = state;
                ApplyLook(b, state);
            }
        }

        /// <summary>Erzwingt die Darstellung nach dem Laden eines Spielstandes.</summary>
        public void RefreshLook(PlacedBuilding b)
        {
            // Ignores the cache and always rebuilds the markers for the current state.
            if (b == null) return;
            var state = StateOf(b.Condition);
            shown[b] = state;
            ApplyLook(b, state);
        }

        /// <summary>Quaderartige Hülle des eigentlichen Baukörpers.</summary>
        internal static Bounds BodyBounds(PlacedBuilding b)
        {
            // Builds a local-space box from child renderers. Renderers under the damage host or
            // the scaffold are left out, and so are renderers under 2.2 world units tall.
            var root = b.transform;
            bool hasBounds = false;
            Bounds bounds = new Bounds();
            foreach (var r in b.GetComponentsInChildren<Renderer>())
            {
                // HasAncestor stops at the building root, so only children are checked by name.
                if (HasAncestor(r.transform, root, "Zustand") || HasAncestor(r.transform, root, "Reparaturgeruest")) continue;
                var wb = r.bounds;
                if (wb.size.y < 2.2f) continue; // Beete, Stangen & Co. unterschlagen
                // alle vier Bodenecken + Oberseite übernehmen, dann lokal messen
                for (int i = 0; i < 4; i++)
                {
                    // i % 2 chooses min or max x, and i < 2 chooses min or max z, which together
                    // give all four bottom corners of the world box.
                    var c = new Vector3(i % 2 == 0 ? wb.min.x : wb.max.x, wb.min.y, i < 2 ? wb.min.z : wb.max.z);
                    var lc = root.InverseTransformPoint(c);
                    // The top point keeps the local x and z of the bottom corner and takes its
                    // local y from the matching world top point.
                    var top = lc; top.y = root.InverseTransformPoint(new Vector3(c.x, wb.max.y, c.z)).y;
                    // The first point seeds the box. A default Bounds sits at the origin and would
                    // otherwise pull the origin into the result.
                    if (!hasBounds) { bounds = new Bounds(lc, Vector3.zero); hasBounds = true; }
                    bounds.Encapsulate(lc);
                    bounds.Encapsulate(top);
                }
            }
            if (!hasBounds)
            {
                // Fallback when no renderer qualifies. Example: half size (5,4) and height 10 give
                // a box centered at (0,5,0) with size (8,10,6.4).
                var half = b.LocalHalfSize;
                bounds = new Bounds(new Vector3(0, b.Definition.height * 0.5f, 0),
                    new Vector3(half.x * 1.6f, b.Definition.height, half.y * 1.6f));
            }
            return bounds;
        }

        private static bool HasAncestor(Transform x, Transform stop, string name)
        {
            // Walks up the parents until it reaches stop, and stop itself is not checked.
            for (var t = x; t != null && t != stop; t = t.parent) if (t.name == name) return true;
            return false;
        }

        private void ApplyLook(PlacedBuilding b, ConditionState state)
        {
            // Only a direct child named "Zustand" is found and replaced. Destroy takes effect at
            // the end of the frame.
            var old = b.transform.Find("Zustand");
            if (old != null) Destroy(old.gameObject);
            // The early return depends on ConditionState ordering from Neu up to Ruine. Neu and
            // Gut end here with all markers removed.
            if (state <= ConditionState.Gut) return;

            var bounds = BodyBounds(b);
            var host = new GameObject("Zustand").transform;
            host.SetParent(b.transform, false);

            // gemeinsame Maße aus dem gemessenen Körper (lokal, zentriert um den Objektmittelpunkt)
            var c = bounds.center;
            var ext = bounds.extents;
            // Uses the smaller of the definition height and the measured height, times 0.9, with a
            // minimum of 2.5. Example: definition 12 and measured 10 give 9.
            float h = Mathf.Max(2.5f, (b.Definition.height > 0f ? Mathf.Min(b.Definition.height, bounds.size.y) : bounds.size.y) * 0.9f);

            // feste Zufallsfolge je Gebäude, damit Bretter & Schutt nicht zwischen zwei
            // Prüfungen hin- und herspringen
            var rnd = new System.Random(b.transform.position.GetHashCode());

            // Die vier Seiten an den Wänden entlang, in lokalen Achsen gemessen.
            var sides = new (Vector3 pos, Vector3 normal, float width)[]
            {
                (new Vector3(c.x, 0, bounds.min.z - 0.06f), Vector3.back, ext.x * 2f),
                (new Vector3(c.x, 0, bounds.max.z + 0.06f), Vector3.forward, ext.x * 2f),
                (new Vector3(bounds.min.x - 0.06f, 0, c.z), Vector3.left, ext.z * 2f),
                (new Vector3(bounds.max.x + 0.06f, 0, c.z), Vector3.right, ext.z * 2f),
            };
            // Every part is placed relative to the measured base height, not to local y 0.
            float y0 = bounds.min.y;

            // überall Schmutz am Sockel
            foreach (var s in sides)
                WallPart(host, "Schmutz", s.pos + Vector3.up * (y0 + 0.4f), s.normal, s.width, 0.8f,
                    grimeMaterial, new Color(0.22f, 0.21f, 0.18f));

            // Worn buildings show only the grime strip at the base.
            if (state == ConditionState.Abgenutzt) return;

            // vernagelte Fenster & Türen je Schadensstufe
            int boards = state == ConditionState.StarkBeschaedigt ? 2 : state == ConditionState.Beschaedigt ? 1 : 4;
            // Boards per wall: 1 for Beschaedigt, 2 for StarkBeschaedigt and 4 for Ruine, the only
            // other state that reaches this point.
            foreach (var s in sides)
            {
                for (int i = 0; i < boards; i++)
                {
                    // Board positions stay within ±35% of the wall width around its center.
                    float along = (float)(rnd.NextDouble() * 2 - 1) * s.width * 0.35f;
                    // Height starts 1.5 above the base and varies over h − 3, with at least 0.3.
                    float y = y0 + 1.5f + (float)rnd.NextDouble() * Mathf.Max(0.3f, h - 3f);
                    // The tangent is the wall's horizontal direction, so offsets along it stay on
                    // the wall.
                    var tangent = Vector3.Cross(Vector3.up, s.normal);
                    var g = WallPart(host, "Brett", s.pos + tangent * along + Vector3.up * y + s.normal * 0.04f,
                        s.normal, 1.2f, 1f, boardMaterial, new Color(0.42f, 0.3f, 0.19f));
                    // A tilt of up to ±8 degrees about the board's facing axis.
                    g.transform.localRotation *= Quaternion.Euler(0, 0, (float)(rnd.NextDouble() * 16 - 8));
                }
            }

            // Deckenausbrüche / Einstürze: Trümmer am Boden
            int pieces = state == ConditionState.StarkBeschaedigt ? 3
                : state == ConditionState.Beschaedigt ? 1 : 6;
            // Rubble count is 1 for Beschaedigt, 3 for StarkBeschaedigt and 6 for Ruine. Each
            // piece goes on a random wall.
            for (int i = 0; i < pieces; i++)
            {
                var s = sides[rnd.Next(sides.Length)];
                var tangent = Vector3.Cross(Vector3.up, s.normal);
                // The collider is removed so rubble does not block anything.
                var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(g.GetComponent<Collider>());
                g.name = "Schutt";
                g.transform.SetParent(host, false);
                // Each piece sits within ±40% of the wall width and 1 to 2 units out from the
                // wall, at base height.
                g.transform.localPosition = s.pos + tangent * (float)(rnd.NextDouble() * 2 - 1) * s.width * 0.4f
                    + s.normal * (1f + (float)rnd.NextDouble()) + Vector3.up * y0;
                g.transform.localScale = new Vector3(1.6f + (float)rnd.NextDouble(), 0.8f, 1.4f);
                if (rubbleMaterial != null) g.GetComponent<Renderer>().sharedMaterial = rubbleMaterial;
            }

            // Only StarkBeschaedigt and Ruine go on to the burn and soot marks.
            if (state == ConditionState.Beschaedigt) return;

            // Zerstörung: Brandspur oben, bei Ruinen Ruß über die ganze Wand
            foreach (var s in sides)
            {
                // A ruin gets soot over the full height and width. Heavy damage gets a burn mark
                // over the top 35% of h and 45% of the width.
                float bh = state == ConditionState.Ruine ? h : h * 0.35f;
                // The ruin strip is centered on half its height, and the burn mark hangs down from
                // the top edge at h.
                float cy = state == ConditionState.Ruine ? y0 + bh * 0.5f : y0 + h - bh * 0.5f;
                WallPart(host, state == ConditionState.Ruine ? "Russ" : "Brandspur",
                    s.pos + Vector3.up * cy + s.normal * 0.02f, s.normal,
                    state == ConditionState.Ruine ? s.width : s.width * 0.45f, bh,
                    grimeMaterial, state == ConditionState.Ruine ? new Color(0.2f, 0.18f, 0.17f) : new Color(0.15f, 0.13f, 0.12f));
            }
        }

        internal static GameObject WallPart(Transform parent, string name, Vector3 pos, Vector3 normal,
            float width, float height, Material mat, Color tint)
        {
            // A 0.05-thick cube whose width runs along local x.
            var g = Part(parent, name, pos, new Vector3(width, height, 0.05f), mat, tint);
            // LookRotation turns the thin z axis toward the wall normal so the panel lies flat
            // against the wall.
            g.transform.localRotation = Quaternion.LookRotation(normal);
            return g;
        }

        internal static GameObject Part(Transform parent, string name, Vector3 pos, Vector3 size,
            Material mat, Color tint)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Primitives come with a collider, which is removed so decorations do not block
            // anything.
            Destroy(g.GetComponent<Collider>());
            g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            var r = g.GetComponent<Renderer>();
            if (mat != null) r.sharedMaterial = mat;
            // A property block tints this renderer without creating a material instance, so the
            // shared material is left unchanged.
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", tint);
            r.SetPropertyBlock(mpb);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return g;
        }

        /// <summary>
        /// Poles and planks run along the two z-facing walls, 0.9 out, with construction fences 2.2
        /// out.
        /// </summary>
        private GameObject BuildScaffold(PlacedBuilding b)
        {
            var bounds = BodyBounds(b);
            var host = new GameObject("Reparaturgeruest").transform;
            host.SetParent(b.transform, false);
            // The host sits at the center of the measured base, so the loops below use offsets
            // around 0.
            host.localPosition = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            var half = new Vector2(bounds.extents.x, bounds.extents.z);
            // The scaffold stands 1 unit above the body, or reaches at least 4 units.
            float h = Mathf.Max(3f, bounds.size.y) + 1f;
            var gray = new Color(0.62f, 0.62f, 0.6f);
            // Pole spacing is at least 2.5, and the +0.01 tolerance keeps an end pole exactly at
            // half.x. Example: half.x 6 gives x = −6, −3.5, −1, 1.5, 4, so 5 poles per side.
            for (float x = -half.x; x <= half.x + 0.01f; x += Mathf.Max(2.5f, half.x / 3f))
                foreach (float z in new[] { -half.y - 0.9f, half.y + 0.9f })
                    Part(host, "Stange", new Vector3(x, h * 0.5f, z), new Vector3(0.1f, h, 0.1f), scaffoldMaterial, gray);
            // A plank level every 2 units from 2 up to just below h.
            for (float y = 2f; y < h; y += 2f)
                foreach (float z in new[] { -half.y - 0.9f, half.y + 0.9f })
                    Part(host, "Bohle", new Vector3(0, y, z), new Vector3(half.x * 2f + 0.4f, 0.08f, 0.7f),
                        boardMaterial, new Color(0.6f, 0.45f, 0.28f));
            // Bauzaun vor und hinter dem Gebäude
            foreach (var (px, size) in new[]
            {
                (new Vector3(0, 0.9f, -half.y - 2.2f), new Vector3(half.x * 2f + 3f, 1.8f, 0.05f)),
                (new Vector3(0, 0.9f, half.y + 2.2f), new Vector3(half.x * 2f + 3f, 1.8f, 0.05f)),
            })
                Part(host, "Bauzaun", px, size, fenceMaterial, Color.white);
            return host.gameObject;
        }

        // ------------------------------------------------------------------ Save
        [Serializable] public class RepairState
        {
            /// <summary>
            /// World position is the only key used to find the building again on load.
            /// </summary>
            public Vector3 position;
            public double start, end;
            public int cost;
            public float from;
            /// <summary>
            /// Stores the Payer enum as an int.
            /// </summary>
            public int payer;
        }
        [Serializable] public class RuinState { public Vector3 position; public double since; }
        [Serializable] public class State
        {
            public bool autoRepair = true;
            public float autoBelow = 0.5f;
            public List<RepairState> repairs = new List<RepairState>();
            public List<RuinState> ruins = new List<RuinState>();
        }

        /// <summary>
        /// Scaffold objects are not saved. Restore builds them again. Orders and ruins of destroyed
        /// buildings are skipped.
        /// </summary>
        public State Capture()
        {
            var s = new State { autoRepair = AutoRepairCity, autoBelow = AutoRepairBelow };
            foreach (var r in repairs.Values)
                if (r.Building != null)
                    s.repairs.Add(new RepairState
                    {
                        position = r.Building.transform.position, start = r.Start, end = r.End,
                        cost = r.Cost, from = r.From, payer = (int)r.Payer
                    });
            foreach (var kv in ruinSince)
                if (kv.Key != null) s.ruins.Add(new RuinState { position = kv.Key.transform.position, since = kv.Value });
            return s;
        }

        /// <summary>
        /// Replaces all current repair, ruin and visual state with the saved state. A null state
        /// leaves everything as it is.
        /// </summary>
        public void Restore(State s)
        {
            if (s == null) return;
            AutoRepairCity = s.autoRepair;
            AutoRepairBelow = s.autoBelow;
            // Current scaffolds are destroyed first because the restored orders build new ones.
            foreach (var r in repairs.Values) if (r.Scaffold != null) Destroy(r.Scaffold);
            repairs.Clear();
            ruinSince.Clear();
            shown.Clear();
            foreach (var rs in s.repairs)
            {
                // Saved entries with no building near their stored position are silently dropped.
                var b = Find(rs.position);
                if (b == null) continue;
                var rep = new Repair
                {
                    Building = b, Start = rs.start, End = rs.end, Cost = rs.cost,
                    From = rs.from, Payer = (Payer)rs.payer
                };
                rep.Scaffold = BuildScaffold(b);
                repairs[b] = rep;
            }
            foreach (var rs in s.ruins)
            {
                var b = Find(rs.position);
                if (b != null) ruinSince[b] = rs.since;
            }
            // With shown cleared, this redraws markers only for buildings worse than Gut.
            UpdateVisuals();
        }

        /// <summary>
        /// Returns the first building in CityStats.Buildings within 1 unit of p, measured as
        /// squared distance below 1. This list can include buildings that are not complete.
        /// </summary>
        private static PlacedBuilding Find(Vector3 p)
        {
            foreach (var b in CityStats.Buildings)
                if (b != null && (b.transform.position - p).sqrMagnitude < 1f) return b;
            return null;
        }
    }
}
