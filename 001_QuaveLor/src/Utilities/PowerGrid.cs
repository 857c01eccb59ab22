/*
 * Keeps the list of high-voltage lines between completed buildings that either produce power or
 * have the Umspannwerk role. It prices and validates new lines, charges the city economy and
 * registers an undo step, and gives each line a generated view of lattice pylons and sagging
 * cables. Build runs Check, spends the cost and calls Add. Add measures the line, builds its view,
 * stores it and raises Changed. Whenever CityStats changes, lines to destroyed buildings are
 * dropped. Capture saves lines as endpoint positions, and Restore finds endpoint buildings near
 * those positions and reconnects them.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Utilities
{
    /// <summary>
    /// Hochspannungsleitungen: Punkt-zu-Punkt-Verbindungen zwischen Kraftwerken
    /// und Umspannwerken. Der Bau kostet Geld pro Meter, der Unterhalt pro
    /// Kilometer und Monat.
    /// </summary>
    public class PowerGrid : MonoBehaviour
    {
        /// <summary>
        /// Used by CostOf, which rounds to whole hundreds: a 1,234 m line costs 1234 × 90 / 100 =
        /// 1110.6, rounded to 1111, times 100 = 111,100.
        /// </summary>
        public const float CostPerMeter = 90f;
        /// <summary>
        /// Applied to the summed length of all lines in MonthlyUpkeep.
        /// </summary>
        public const float UpkeepPerKm = 220f;
        /// <summary>
        /// Compared in Check against the horizontal distance in metres; the message shows it as 3.2
        /// km.
        /// </summary>
        public const float MaxLength = 3200f;
        /// <summary>
        /// The number of spans is ceil(Length / 85), at least 1, so the pylon spacing never exceeds
        /// this value.
        /// </summary>
        const float SpanLength = 85f; // weiteste Strecke zwischen zwei Masten
        /// <summary>
        /// Also sets the cable attachment point, which sits 2.5 m below the top at the upper cross
        /// arm.
        /// </summary>
        const float PylonHeight = 26f;

        /// <summary>
        /// One connection. Length is the horizontal distance, set only in Add. View is the root
        /// object of the generated pylons and cables, parented under this grid.
        /// </summary>
        public class Line
        {
            public PlacedBuilding A;
            public PlacedBuilding B;
            public float Length;
            public GameObject View;
        }

        /// <summary>
        /// Set in Awake. PowerLineTool falls back to it when it has no grid assigned.
        /// </summary>
        public static PowerGrid Instance { get; private set; }
        /// <summary>
        /// Kept in creation order. Entries are removed only through Remove, which DropOrphans, the
        /// undo step and Restore's clearing rely on.
        /// </summary>
        readonly List<Line> lines = new List<Line>();
        public IReadOnlyList<Line> Lines => lines;

        /// <summary>
        /// Raised after every Add and Remove, and once more at the end of Restore.
        /// </summary>
        public event System.Action Changed;

        /// <summary>Monatliche Wartung aller Leitungen (gerundet).</summary>
        public int MonthlyUpkeep
        {
            get
            {
                // Example: lines of 1,200 m and 800 m give 2.0 km × 220 = 440.
                float kilometres = 0f;
                // Sums kilometres; the total is rounded only once, after
                // multiplying by the rate.
                foreach (Line line in lines) kilometres += line.Length / 1000f;
                return Mathf.RoundToInt(kilometres * UpkeepPerKm);
            }
        }

        void Awake() => Instance = this;

        /// <summary>
        /// Orphan cleanup is active only while the component is enabled.
        /// </summary>
        void OnEnable() => CityStats.Changed += DropOrphans;

        void OnDisable() => CityStats.Changed -= DropOrphans;

        /// <summary>
        /// Safe on null. It requires a definition and a finished building, so an Umspannwerk still
        /// under construction cannot be connected.
        /// </summary>
        public static bool IsEndpoint(PlacedBuilding b) =>
            b != null && b.Definition != null && b.IsComplete &&
            (b.Definition.powerProduction > 0 || b.Definition.Role == BuildingRole.Umspannwerk);

        /// <summary>
        /// Linear scan that ignores direction, so A–B and B–A count as the same line.
        /// </summary>
        public bool Connected(PlacedBuilding a, PlacedBuilding b)
        {
            foreach (Line line in lines)
                if ((line.A == a && line.B == b) || (line.A == b && line.B == a)) return true;
            return false;
        }

        /// <summary>Was eine Leitung zwischen zwei Gebäuden kosten würde.</summary>
        public static int CostOf(PlacedBuilding a, PlacedBuilding b) =>
            Mathf.RoundToInt(Vector3.Distance(Flat(a.transform.position), Flat(b.transform.position))
                             * CostPerMeter / 100f) * 100;

        /// <summary>Grund, warum hier keine Leitung möglich ist; null = machbar.</summary>
        public string Check(PlacedBuilding a, PlacedBuilding b)
        {
            // Returns the first failing reason in this order: endpoints, same building, existing
            // line, length, money. When no CityEconomy exists, the money test is skipped.
            if (!IsEndpoint(a) || !IsEndpoint(b))
                return "Leitungen verbinden nur Kraftwerke und Umspannwerke";
            if (a == b) return "Start und Ziel sind dasselbe Gebäude";
            if (Connected(a, b)) return "Diese Leitung gibt es schon";
            // Height is ignored. Two endpoints 3,300 m apart on the map are rejected even if they
            // sit at different elevations.
            if (Vector3.Distance(Flat(a.transform.position), Flat(b.transform.position)) > MaxLength)
                return $"Zu lang (höchstens {MaxLength / 1000f:0.#} km)";
            var economy = Object.FindAnyObjectByType<CityEconomy>();
            if (economy != null && !economy.CanAfford(CostOf(a, b))) return "Zu wenig Geld";
            return null;
        }

        public bool Build(PlacedBuilding a, PlacedBuilding b, out string reason)
        {
            // Build repeats the whole Check, so callers do not need to check beforehand.
            reason = Check(a, b);
            if (reason != null) return false;

            // Computed again here so that the amount spent matches the amount refunded by the undo
            // step below.
            int cost = CostOf(a, b);
            var economy = Object.FindAnyObjectByType<CityEconomy>();
            // TrySpend is checked separately from CanAfford in Check. Without a CityEconomy the
            // line is free.
            if (economy != null && !economy.TrySpend(cost))
            {
                reason = "Zu wenig Geld";
                return false;
            }

            Line line = Add(a, b);
            // The undo closure captures this line, its cost and economy. It returns false when the
            // line is already gone, for example dropped as an orphan. Otherwise it removes the
            // line and refunds the full cost.
            BuildHistory.Push("Stromleitung", () =>
            {
                if (!lines.Contains(line)) return false;
                Remove(line);
                if (economy != null) economy.Add(cost);
                return true;
            });
            return true;
        }

        /// <summary>
        /// Performs no validation. Build relies on Check, and Restore relies on its own endpoint
        /// and same-building tests.
        /// </summary>
        Line Add(PlacedBuilding a, PlacedBuilding b)
        {
            var line = new Line
            {
                A = a,
                B = b,
                Length = Vector3.Distance(Flat(a.transform.position), Flat(b.transform.position))
            };
            // The view is built before the line is listed, so Changed listeners always see a line
            // with its View set.
            line.View = BuildView(line);
            lines.Add(line);
            Changed?.Invoke();
            return line;
        }

        /// <summary>
        /// Does nothing for a line that is not in the list, so a second removal, such as undo after
        /// DropOrphans, has no effect.
        /// </summary>
        public void Remove(Line line)
        {
            if (!lines.Remove(line)) return;
            if (line.View != null) Destroy(line.View);
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs backwards because Remove shrinks the list. Destroyed Unity objects compare equal to
        /// null, which is how torn-down endpoints are detected.
        /// </summary>
        void DropOrphans()
        {
            // Leitungen zu abgerissenen Gebäuden fallen weg.
            for (int i = lines.Count - 1; i >= 0; i--)
                if (lines[i].A == null || lines[i].B == null) Remove(lines[i]);
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // ------------------------------------------------------------------
        // Masten + Seile (prozedural, kein Asset):
        // Fachwerk-Gittermasten mit Querträgern, die Seile hängen durchgebogen.
        // ------------------------------------------------------------------

        [SerializeField] Material pylonMaterial;
        /// <summary>
        /// Both materials are shared by the renderers of every line this grid builds.
        /// </summary>
        [SerializeField] Material cableMaterial;

        /// <summary>
        /// No pylons are placed at the endpoints; the cables start and end at TopOf points above
        /// the two buildings. All intermediate pylons go into one combined mesh, and the three
        /// cables each use one LineRenderer.
        /// </summary>
        GameObject BuildView(Line line)
        {
            var view = new GameObject("Hochspannungsleitung");
            view.transform.SetParent(transform, false);

            Vector3 pa = line.A.transform.position, pb = line.B.transform.position;
            // along is the horizontal unit direction from A to B, and across is horizontal and
            // perpendicular to it; pylons and cable offsets are oriented by these two vectors.
            Vector3 along = Flat(pb - pa).normalized;
            Vector3 across = Vector3.Cross(Vector3.up, along);

            // Maststandorte: an den Enden die Anschlusspunkte der Gebäude, die Zwischenmasten auf dem Gelände.
            int spans = Mathf.Max(1, Mathf.CeilToInt(line.Length / SpanLength));
            // Example: a 300 m line gives ceil(3.53) = 4 spans, so three pylons stand at 1/4, 2/4
            // and 3/4 of the way. tops collects the cable suspension points in order from A to B.
            var tops = new List<Vector3>();
            tops.Add(TopOf(line.A, along));

            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 1; i < spans; i++)
            {
                Vector3 spot = Vector3.Lerp(pa, pb, i / (float)spans);
                // The interpolated height is replaced: the foot sits at height 0 over water and on
                // the terrain elsewhere.
                spot.y = WaterSurface.IsWater(spot) ? 0f : RoadCurve.Ground(spot);
                Pylon(spot, along, across, verts, tris);
                tops.Add(spot + Vector3.up * (PylonHeight - 2.5f)); // Seilaufhängung am Querträger
            }
            // The offset direction is reversed so that B's attachment point shifts toward A.
            tops.Add(TopOf(line.B, -along));

            // Each pylon adds 46 beams of 8 vertices, which is 368 vertices. From 177 pylons on,
            // the count passes 65,000 and 32-bit indices are chosen.
            var mesh = new Mesh { name = "Strommasten",
                indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var pylons = new GameObject("Masten");
            pylons.transform.SetParent(view.transform, false);
            pylons.AddComponent<MeshFilter>().sharedMesh = mesh;
            pylons.AddComponent<MeshRenderer>().sharedMaterial = pylonMaterial;

            // Drei Seile (rechts, mitte, links) als durchgehende, in jedem Feld durchhängende Linie.
            foreach (float side in new[] { -4.2f, 0f, 4.2f })
            {
                // The three cables sit at −4.2, 0 and +4.2 m sideways, inside the ±5 m cross arms.
                var cable = new GameObject("Seil");
                cable.transform.SetParent(view.transform, false);
                var lr = cable.AddComponent<LineRenderer>();
                lr.sharedMaterial = cableMaterial;
                lr.widthMultiplier = 0.12f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                var points = new List<Vector3>();
                // Each span is sampled at 9 points. Spans after the first skip step 0 so the
                // shared suspension point is not duplicated, so 4 spans give 9 + 3 × 8 = 33
                // positions.
                for (int i = 0; i < tops.Count - 1; i++)
                {
                    Vector3 a = tops[i] + across * side, b = tops[i + 1] + across * side;
                    // Sag is 4 % of the span, clamped to 0.5–4 m: an 85 m span sags 3.4 m, and a
                    // 120 m span would give 4.8 m, clamped to 4.
                    float sag = Mathf.Clamp(Vector3.Distance(a, b) * 0.04f, 0.5f, 4f);
                    for (int step = i == 0 ? 0 : 1; step <= 8; step++)
                    {
                        float t = step / 8f;
                        // 4t(1−t) is 0 at both ends and 1 at t = 0.5, so the midpoint hangs
                        // exactly sag metres below the straight chord.
                        points.Add(Vector3.Lerp(a, b, t) - Vector3.up * (sag * 4f * t * (1f - t)));
                    }
                }
                lr.positionCount = points.Count;
                lr.SetPositions(points.ToArray());
            }

            return view;
        }

        /// <summary>Anschlusspunkt am Gebäude: zur Leitung hin versetzt, knapp über dem Dach.</summary>
        static Vector3 TopOf(PlacedBuilding b, Vector3 towards)
        {
            // Height is capped at 18 m, or is 12 m without a definition. The point then sits 2 m
            // above that height.
            float h = b.Definition != null ? Mathf.Min(b.Definition.height, 18f) : 12f;
            Vector2 half = b.LocalHalfSize;
            // Shifted toward the other end by 60 % of the smaller half-extent of the footprint.
            return b.transform.position + towards * Mathf.Min(half.x, half.y) * 0.6f + Vector3.up * (h + 2f);
        }

        /// <summary>Fachwerkmast entlang der Leitung: vier Stützen, Querträger und Diagonalen.</summary>
        static void Pylon(Vector3 p, Vector3 dir, Vector3 side,
            List<Vector3> verts, List<int> tris)
        {
            // 26 m hoher Turm, Stützfüße 5,2 m auseinander; nach oben spitz zulaufend.
            Vector3 Corner(float sx, float sz, float y, float half) =>
                p + (side * sx + dir * sz) * half + Vector3.up * y;

            // Half-widths of the leg square: 2.6 m at the base, so the feet are 5.2 m apart, and
            // 0.7 m at the top.
            float bottom = 2.6f, top = 0.7f;
            // The corners are listed around the square, so entries i and (i+1) % 4 are always
            // adjacent.
            var feet = new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) };

            // Vier Stützen + Gitter (Strebendreieck in jedem Feld) + zwei Querträger.
            for (int i = 0; i < 4; i++)
            {
                (float f, float g) p0 = feet[i];
                Beam(Corner(p0.f, p0.g, 0, bottom), Corner(p0.f, p0.g, PylonHeight, top), 0.18f, verts, tris);
            }
            // Lattice levels sit at 4, 8.5, 13, 17.5 and 22 m, five rings of 4 braces and 4
            // diagonals each.
            for (float y = 4f; y < PylonHeight - 2f; y += 4.5f)
            {
                float half = Mathf.Lerp(bottom, top, y / PylonHeight);
                for (int i = 0; i < 4; i++)
                {
                    (float f, float g) p0 = feet[i], p1 = feet[(i + 1) % 4];
                    Beam(Corner(p0.f, p0.g, y, half), Corner(p1.f, p1.g, y, half), 0.1f, verts, tris);
                    // At 22 m, (22 + 4.5) / 26 exceeds 1. Mathf.Lerp clamps it, so the last
                    // diagonal ends at the 0.7 m top width, and its height is capped at 26.
                    float nextHalf = Mathf.Lerp(bottom, top, (y + 4.5f) / PylonHeight);
                    Beam(Corner(p0.f, p0.g, y, half),
                        Corner(p1.f, p1.g, Mathf.Min(y + 4.5f, PylonHeight), nextHalf), 0.07f, verts, tris);
                }
            }
            // Two cross arms, each 10 m wide, at 23.5 m (cable height) and 19 m.
            foreach (float y in new[] { PylonHeight - 2.5f, PylonHeight - 7f })
                Beam(p + Vector3.up * y - side * 5f, p + Vector3.up * y + side * 5f, 0.22f, verts, tris);
        }

        /// <summary>Einfacher quadratischer Stab von A nach B (4 Seitenflächen).</summary>
        static void Beam(Vector3 from, Vector3 to, float thickness,
            List<Vector3> verts, List<int> tris)
        {
            Vector3 axis = to - from;
            // Zero-length beams are skipped because LookRotation needs a direction.
            if (axis.sqrMagnitude < 0.0001f) return;
            // Near-vertical beams use forward as the up hint so the rotation stays well defined.
            // The legs lean only about 1.9 m over 26 m, so they take this branch.
            Quaternion rot = Quaternion.LookRotation(axis.normalized,
                Mathf.Abs(Vector3.Dot(axis.normalized, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up);
            Vector3 across = rot * Vector3.right * thickness * 0.5f, down = rot * Vector3.up * thickness * 0.5f;

            // The base index offsets this beam's triangle indices into the shared vertex list.
            int b = verts.Count;
            verts.Add(from - across - down); verts.Add(from + across - down); verts.Add(from + across + down); verts.Add(from - across + down);
            verts.Add(to - across - down); verts.Add(to + across - down); verts.Add(to + across + down); verts.Add(to - across + down);
            // 4 Seitenflächen = 8 Dreiecke.
            int[] faces = { 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            foreach (int f in faces) tris.Add(b + f);
        }

        // ------------------------------------------------------------------
        // Spielstand
        // ------------------------------------------------------------------

        [System.Serializable]
        public class State
        {
            /// <summary>
            /// Parallel lists: entry i of from and to describe one line by its endpoint building
            /// positions.
            /// </summary>
            public List<Vector3> from = new List<Vector3>();
            public List<Vector3> to = new List<Vector3>();
        }

        /// <summary>
        /// Lines with a destroyed endpoint are skipped. Positions are saved because building
        /// references do not survive a save.
        /// </summary>
        public State Capture()
        {
            var s = new State();
            foreach (Line line in lines)
            {
                if (line.A == null || line.B == null) continue;
                s.from.Add(line.A.transform.position);
                s.to.Add(line.B.transform.position);
            }
            return s;
        }

        /// <summary>
        /// Existing views are destroyed and the list is cleared without raising Changed per line.
        /// The rebuild calls Add directly, so no money is charged and no undo step is recorded.
        /// </summary>
        public void Restore(State s)
        {
            foreach (Line line in lines) if (line.View != null) Destroy(line.View);
            lines.Clear();
            if (s != null)
            {
                var buffer = new List<PlacedBuilding>();
                // Pairs are read only up to the shorter list.
                for (int i = 0; i < s.from.Count && i < s.to.Count; i++)
                {
                    PlacedBuilding a = EndpointAt(s.from[i], buffer), b = EndpointAt(s.to[i], buffer);
                    // Pairs whose endpoint is missing, or where both positions resolve to the same
                    // building, are skipped.
                    if (a != null && b != null && a != b) Add(a, b);
                }
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Fills the shared buffer through CityStats.Within with buildings within 3 units of p, and
        /// returns the first one that qualifies as an endpoint.
        /// </summary>
        static PlacedBuilding EndpointAt(Vector3 p, List<PlacedBuilding> buffer)
        {
            CityStats.Within(p, 3f, buffer);
            foreach (PlacedBuilding b in buffer) if (IsEndpoint(b)) return b;
            return null;
        }
    }
}
