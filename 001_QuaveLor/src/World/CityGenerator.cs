/*
 * Builds a complete demo city over several frames for one of four layouts. It lays a fixed road
 * grid, flattens the terrain, sets landmark buildings beside chosen road points, lines both sides
 * of every road segment with buildings chosen by position and layout, finishes all construction
 * sites and then opens transit lines. The static fields tool, graph, transit, defs, roads, rng and
 * placedCount are filled at the start of Build and read by every helper, so the helpers only work
 * after that setup. The treasury is topped up for the build and afterwards set back to its earlier
 * amount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using QuaveLor.Zoning;
using UnityEngine;

namespace QuaveLor.World
{
    public static class CityGenerator
    {
        /// <summary>
        /// Each value selects the road types, the landmark list, the building mix and the transit
        /// set, and its ordinal is added to the random seed.
        /// </summary>
        public enum Layout { Showcase, Stau, Pleite, Smog }

        /// <summary>
        /// Southern end of the road along x = 0, 90 m south of the grid edge at South = -300.
        /// </summary>
        private const float FeederZ = -390f;
        private const float West = -440f, East = 440f, South = -300f, North = 300f;
        /// <summary>
        /// Avenues are the z positions of the four east-west roads; Streets are the x positions of
        /// the eight north-south roads, which leave a gap around x = 0 where the feeder runs.
        /// </summary>
        private static readonly float[] Avenues = { -300f, -100f, 100f, 300f };
        private static readonly float[] Streets = { -440f, -330f, -220f, -110f, 110f, 220f, 330f, 440f };

        private static BuildTool tool;
        private static RoadGraph graph;
        private static TransitSystem transit;
        private static readonly Dictionary<string, BuildingDefinition> defs = new Dictionary<string, BuildingDefinition>();
        private static readonly Dictionary<string, RoadTypeDefinition> roads = new Dictionary<string, RoadTypeDefinition>();
        /// <summary>
        /// Every random choice in Pick and Any draws from this one generator, so the city depends
        /// on the seed and on the exact order of those calls.
        /// </summary>
        private static System.Random rng;
        /// <summary>
        /// Counts only successful placements; it sets the yield cadence for landmarks and feeds the
        /// final log line.
        /// </summary>
        private static int placedCount;

        /// <summary>
        /// A coroutine, so it must be driven by StartCoroutine or by stepping the enumerator.
        /// progress receives a fraction from 0 to 1 and a status text. Work is split by yields
        /// after the roads, during landmarks, every third segment and around transit.
        /// </summary>
        public static IEnumerator Build(Layout layout, Action<float, string> progress)
        {
            tool = UnityEngine.Object.FindAnyObjectByType<BuildTool>();
            graph = RoadGraph.Instance;
            transit = TransitSystem.Instance;
            var economy = UnityEngine.Object.FindAnyObjectByType<CityEconomy>();
            var save = SaveSystem.Instance;
            // Transit is not required here; BuildTransit and BuildBuses return early when it is
            // null.
            if (tool == null || graph == null || economy == null || save == null)
            {
                Debug.LogWarning("[QuaveLor] Stadtgenerator: Systeme fehlen");
                yield break;
            }
            defs.Clear(); roads.Clear();
            // Definitions are keyed by asset name and null entries are skipped; with duplicate
            // names the later entry wins.
            foreach (var d in save.Definitions) if (d != null) defs[d.name] = d;
            foreach (var r in save.RoadTypes) if (r != null) roads[r.name] = r;
            // The seed is fixed per layout: 1234 for Showcase, 1235 for Stau, 1236 for Pleite and
            // 1237 for Smog, so the same layout yields the same choices when the calls run in the
            // same order.
            rng = new System.Random(1234 + (int)layout);
            placedCount = 0;
            int moneyBefore = economy.Money;
            economy.Add(100000000);          // reiche Stadt für alle Szenarien
            progress?.Invoke(0.05f, "Straßen anlegen …");
            BuildRoads(layout);
            TerrainSculptor.FlattenAll(graph, Terrain.activeTerrain);
            Terrain.activeTerrain.Flush();
            graph.RebuildAll();
            UnityEngine.Object.FindAnyObjectByType<ZoneMap>()?.RebuildAllCells();
            yield return null;

            progress?.Invoke(0.2f, "Rathaus, Schulen und Versorgung …");
            foreach (var lm in Landmarks(layout))
            {
                PlaceBeside(lm.name, lm.x, lm.z, lm.side);
                // Yields whenever the running count is a multiple of six. Failed placements do not
                // raise the count, so a failure at such a count yields again.
                if (placedCount % 6 == 0) yield return null;
            }
            // Only Showcase gets station buildings; null here sends the code at the end to the
            // bus-only branch or to no transit.
            var stations = layout == Layout.Showcase ? PlaceStations() : null;
            yield return null;

            progress?.Invoke(0.35f, "Häuser bauen …");
            // The loop walks a copy taken now, so any segments that appear in the graph afterwards
            // are not filled.
            var segments = new List<RoadSegment>(graph.Segments);
            for (int i = 0; i < segments.Count; i++)
            {
                FillSegment(segments[i], layout);
                // Progress runs from 0.35 to 0.8; for example, with 30 segments, i = 15 reports
                // 0.35 + 0.45 * 15 / 30 = 0.575.
                if (i % 3 == 0) { progress?.Invoke(0.35f + 0.45f * i / segments.Count, "Häuser bauen …"); yield return null; }
            }

            progress?.Invoke(0.82f, "Nahverkehr eröffnen …");
            yield return null;
            // A copy is iterated, so the loop does not rely on Active staying unchanged while each
            // site is set to complete.
            foreach (var site in new List<ConstructionSite>(ConstructionSite.Active))
                if (site != null) site.SetProgress(1f);
            CityStats.Flush();
            yield return null;
            if (stations != null)
                BuildTransit(stations);
            else if (layout != Layout.Stau)
                BuildBuses();                 // der Stau braucht hier keinen Verkehr
            BuildHistory.Clear();
            // Restores the earlier balance. For example, 5,000 before, plus 100,000,000, minus
            // 2,000,000 spent leaves 98,005,000; adding 5,000 - 98,005,000 = -98,000,000 returns
            // it to 5,000.
            economy.Add(moneyBefore - economy.Money);   // knapp bleibt knapp in dem Szenario
            CityStats.Flush();

            progress?.Invoke(1f, "Fertig");
            Debug.Log($"[QuaveLor] Stadtgenerator ({layout}): {placedCount} Gebäude, {graph.Segments.Count} Straßenabschnitte.");
        }

        /// <summary>
        /// Snaps to an existing node within 4 m and keeps its elevation. Otherwise it attaches to a
        /// segment within 4 m at curve parameter t. With neither, it returns a free anchor at
        /// elevation 0.
        /// </summary>
        private static RoadAnchor At(float x, float z)
        {
            var p = new Vector3(x, 0f, z);
            int n = graph.FindNode(p, 4f);
            if (n >= 0)
                return new RoadAnchor { Position = graph.Node(n).position, Elevation = graph.Node(n).elevation, Node = n, Segment = -1 };
            int s = graph.FindSegment(p, 4f, out float t, out _);
            if (s >= 0)
                return new RoadAnchor { Position = p, Node = -1, Segment = s, T = t };
            return RoadAnchor.Free(p, 0f);
        }

        private static void Road(string type, float x0, float z0, float x1, float z1)
        {
            // Unknown types fall back to Stadtstrasse; if that name is also absent, the dictionary
            // indexer throws KeyNotFoundException.
            if (!roads.TryGetValue(type, out var rt)) rt = roads["Stadtstrasse"];
            graph.AddRoad(rt, At(x0, z0), Vector3.zero, At(x1, z1), true);
        }

        private static void BuildRoads(Layout layout)
        {
            // For Stau every grid road type is swapped: Allee and Hauptstrasse become Stadtstrasse
            // and the north-south Stadtstrasse become Gasse; the intermediate east-west roads are
            // left out.
            bool wide = layout == Layout.Stau;
            Road(wide ? "Stadtstrasse" : "Allee", 0f, FeederZ, 0f, 340f);
            foreach (float z in Avenues)
                Road(wide ? "Stadtstrasse" : "Hauptstrasse", West, z, East, z);
            foreach (float x in Streets)
                Road(wide ? "Gasse" : "Stadtstrasse", x, South, x, North);
            // South of the grid, an east-west road at z = -400 runs from x = 150 to 560 and
            // carries the utility landmarks. The x = 330 street is extended down to it, and the
            // southern avenue continues east to x = 560.
            Road("Stadtstrasse", 150f, -400f, 560f, -400f);
            Road("Stadtstrasse", 330f, South, 330f, -400f);
            Road("Hauptstrasse", East, South, 560f, South);
            if (!wide)
            {
                // Zwischenstraßen in jedem Feld, östlich bis x = 660 verlängert
                foreach (float z in new[] { -200f, 0f, 200f })
                    Road("Stadtstrasse", West, z, East, z);
                Road("Stadtstrasse", East, 100f, 660f, 100f);
            }
        }

        /// <summary>Was soll wohin (damit sich die Versorgung sinnvoll überlagert).</summary>
        private static IEnumerable<(string name, float x, float z, char side)> Landmarks(Layout layout)
        {
            // Versorgung am südlichen Zubringer
            yield return ("Kraftwerk", 430f, -400f, 'S');
            yield return ("Wasserwerk", 250f, -400f, 'S');
            yield return ("Klaerwerk", 510f, -400f, 'N');
            yield return ("Umspannwerk", 340f, -400f, 'S');
            // Verwaltung und Grundbedarf
            yield return ("Rathaus", 40f, 100f, 'N');
            yield return ("Polizeiwache", -160f, -100f, 'N');
            yield return ("Feuerwache", 160f, -100f, 'N');
            yield return ("Grundschule", -275f, 200f, 'N');
            yield return ("Kita", -385f, 100f, 'N');
            yield return ("Arztpraxis", -55f, 0f, 'S');
            yield return ("Kirche", -275f, 0f, 'N');
            yield return ("KleinerPark", -385f, -200f, 'N');

            // The twelve entries above are shared by every layout, and the switch appends the
            // rest. Repeated names such as GrosserPark in Showcase or Krankenhaus in Pleite place
            // two buildings of that kind.
            switch (layout)
            {
                case Layout.Showcase:
                    yield return ("Krankenhaus", 275f, 200f, 'N');
                    yield return ("Gymnasium", 385f, 200f, 'S');
                    yield return ("Universitaet", -385f, North, 'N');
                    yield return ("Theater", 70f, North, 'N');
                    yield return ("Museum", -75f, North, 'N');
                    yield return ("Bibliothek", -165f, 100f, 'N');
                    yield return ("GrosserPark", -165f, 200f, 'S');
                    yield return ("GrosserPark", 165f, 0f, 'S');
                    yield return ("Stadtplatz", 45f, 0f, 'N');
                    yield return ("Kino", 165f, 200f, 'N');
                    yield return ("Stadion", 560f, 100f, 'N');
                    yield return ("Solarpark", 250f, -400f, 'N');
                    yield return ("Moschee", 385f, 0f, 'N');
                    yield return ("Hebammenhaus", -385f, 0f, 'S');
                    break;
                case Layout.Pleite:
                    // zwei Krankenhäuser
                    yield return ("Krankenhaus", 275f, 200f, 'N');
                    yield return ("Krankenhaus", -275f, -200f, 'N');
                    yield return ("Universitaet", -385f, North, 'N');
                    yield return ("Theater", 70f, North, 'N');
                    yield return ("Museum", -75f, North, 'N');
                    yield return ("Stadion", 560f, 100f, 'N');
                    yield return ("Forschungsinstitut", 180f, -400f, 'N');
                    yield return ("Gefaengnis", -275f, South, 'S');
                    yield return ("Bibliothek", -165f, 100f, 'N');
                    break;
                case Layout.Stau:
                    yield return ("Krankenhaus", 275f, 200f, 'N');
                    yield return ("Gymnasium", 385f, 200f, 'S');
                    break;
                case Layout.Smog:
                    // ein Krankenhaus genügt, falls einmal wirklich etwas passiert
                    yield return ("Krankenhaus", 275f, 200f, 'N');
                    break;
            }
        }

        /// <summary>
        /// N pushes toward +z, S toward -z and O toward +x; any other character, W included, gives
        /// -x.
        /// </summary>
        private static Vector3 Dir(char side) => side switch
        {
            'N' => Vector3.forward, 'S' => Vector3.back, 'O' => Vector3.right, _ => Vector3.left
        };

        /// <summary>
        /// Moves the target off the road by half the road width plus half the footprint depth plus
        /// 1 m. For example, a 12 m road and a footprint 20 m deep give 6 + 10 + 1 = 17 m in the
        /// chosen direction.
        /// </summary>
        private static PlacedBuilding PlaceBeside(string name, float x, float z, char side)
        {
            if (!defs.TryGetValue(name, out var def)) { Debug.LogWarning($"[QuaveLor] Stadtgenerator: Gebäudeart {name} fehlt"); return null; }
            var target = new Vector3(x, 0f, z);
            int seg = graph.FindSegment(target, 8f, out _, out _);
            // When no segment lies within 8 m of the target, a half-width of 6 m is assumed.
            float roadHalf = seg >= 0 ? RoadGraph.Width(graph.Segment(seg)) * 0.5f : 6f;
            var p = target + Dir(side) * (roadHalf + def.FootprintMeters.y * 0.5f + 1f);
            return Place(name, p, important: true);
        }

        /// <summary>Gibt das Gebäude zurück (oder null).</summary>
        private static PlacedBuilding Place(string name, Vector3 point, bool important = false)
        {
            if (!defs.TryGetValue(name, out var def))
            {
                if (important) Debug.LogWarning($"[QuaveLor] Stadtgenerator: Gebäudeart {name} fehlt");
                return null;
            }
            // A null result means success, and the building is then read from tool.LastPlaced, so
            // nothing may be placed between the attempt and that read. Only important placements
            // log a failure; fill placements fail silently.
            var err = tool.TryPlaceAt(def, point, false);
            if (err != null && important)
                Debug.LogWarning($"[QuaveLor] Stadtgenerator: {name} bei {point.x:0}/{point.z:0} nicht gebaut: {err}");
            var b = err == null ? tool.LastPlaced : null;
            if (b == null) return null;
            placedCount++;
            // Any definition with residents gets Occupants set to -1 on the new building.
            if (def.residents > 0) b.Occupants = -1;
            return b;
        }

        private static void FillSegment(RoadSegment s, Layout layout)
        {
            // Untyped segments and the Autobahn and Auffahrt types get no buildings beside them.
            if (s.type == null || s.type.name == "Autobahn" || s.type.name == "Auffahrt") return;
            var c = graph.CurveOf(s);
            float length = c.ApproxLength(24);
            float half = RoadGraph.Width(s) * 0.5f;
            // Each side is walked from 14 m after the start to 14 m before the end; on a 100 m
            // segment attempts fall between 14 and 86 m.
            foreach (float side in new[] { -1f, 1f })
            {
                float dist = 14f;
                while (dist < length - 14f)
                {
                    float t = dist / length;
                    var center = c.PointFlat(t);
                    // Crossing up with the flat tangent gives the horizontal right-hand normal, so
                    // side -1 is left of the travel direction and +1 is right.
                    var right = Vector3.Cross(Vector3.up, c.TangentFlat(t).normalized);
                    // The building type is chosen at a probe point 10 m beyond the road edge, so
                    // the region tests in Pick see that point and not the road centre.
                    var kind = Pick(center + right * side * (half + 10f), layout);
                    // With no type or an unknown name, the walk moves on 12 m.
                    if (kind == null || !defs.TryGetValue(kind, out var def)) { dist += 12f; continue; }
                    var fp = def.FootprintMeters;
                    float depth = fp.y;
                    // The footprint centre sits 0.6 m off the road edge plus half its depth, so
                    // the front lines up with the road.
                    Vector3 p = center + right * side * (half + 0.6f + depth * 0.5f);
                    var b = Place(kind, p);
                    // On success the next attempt starts after the footprint width plus a 2.5 m
                    // gap; a 16 m wide building moves the walk on 18.5 m.
                    dist += b != null ? fp.x + 2.5f : 7f;   // nach fehlgeschlagenem Versuch weiter
                }
            }
        }

        /// <summary>Zufällige Auswahl aus den angegebenen Gebäudearten.</summary>
        private static string Any(params string[] names) => names[rng.Next(names.Length)];

        /// <summary>
        /// Maps a point to a building name, or null for no building. Outside z &gt;= -350 and |x|
        /// &lt;= 700 nothing is placed.
        /// </summary>
        private static string Pick(Vector3 p, Layout layout)
        {
            float x = p.x, z = p.z;
            // außerhalb der Stadt wird nichts gebaut
            if (z < -350f || Mathf.Abs(x) > 700f) return null;
            // The regions overlap, so the order of the checks below decides the result; in the
            // default layout north wins over downtown, then south, then core.
            bool downtown = Mathf.Abs(x) <= 215f && z > -110f && z < 320f;
            bool north = x > 300f && z < -60f;
            bool south = z <= -110f && Mathf.Abs(x) < 300f;
            bool core = Mathf.Abs(x) <= 445f && z >= -110f && z <= 320f;

            switch (layout)
            {
                case Layout.Stau:
                    // Wohnen im Westen, Arbeiten im Osten, der Handel zwischendrin
                    if (x < -60f) return Any("Wohnblock", "Mehrfamilienhaus_Gross", "Zone_WM_3x3_S4", "Wohnhochhaus", "Mehrfamilienhaus");
                    if (x > 60f) return Any("Buerohochhaus", "Buerohaus", "Geschaeftshaus", "Fabrik", "Lagerhalle", "Zone_GS_3x3_S4");
                    return Any("Laden", "Kaufhaus");
                case Layout.Smog:
                    // etwa jedes fünfte Haus ist Industrie
                    if (rng.NextDouble() < 0.2) return Any("Fabrik", "Verarbeitungswerk", "Lagerhalle", "Tanklager", "Zone_IS_3x3_S4");
                    if (south) return Any("Laden", "Geschaeftshaus");
                    return Any("Wohnblock", "Mehrfamilienhaus", "Zone_WM_2x2_S4", "Stadthaus", "Zone_WM_3x3_S3");
                case Layout.Pleite:
                    // In Pleite the areas named north and outside downtown stay partly empty: half
                    // and 30 percent of the attempts return null, and FillSegment then moves on 12
                    // m.
                    if (north) return rng.NextDouble() < 0.5 ? Any("Lagerhalle", "Werkstatt") : null;
                    if (downtown) return Any("Stadthaus", "Mehrfamilienhaus", "Laden", "Kaufhaus");
                    return rng.NextDouble() < 0.7 ? Any("Einfamilienhaus", "Doppelhaus", "Zone_WL_2x2_S3") : null;
                default:
                    if (north) return Any("Fabrik", "Lagerhalle", "Verarbeitungswerk", "Containerhof", "Zone_IS_3x3_S4", "Zone_IM_2x2_S4", "Werkstatt");
                    if (downtown)
                    {
                        // Distance from (0, 130). A single draw r serves all three tiers. At (50,
                        // 150) the distance is about 54 m: r below 0.06 gives Bankenturm, r = 0.3
                        // gives a high-rise, and r = 0.5 falls through to the mixed list.
                        float fromCore = new Vector2(x, z - 130f).magnitude;
                        double r = rng.NextDouble();
                        if (fromCore < 90f && r < 0.06) return "Bankenturm";
                        if (fromCore < 140f && r < 0.45) return Any("Buerohochhaus", "Wolkenkratzer", "Wohnhochhaus");
                        if (fromCore < 230f && r < 0.25) return Any("Buerohaus", "Zone_GS_3x3_S5", "Zone_WS_3x3_S5");
                        return Any("Geschaeftshaus", "Kaufhaus", "Zone_GS_2x2_S4", "Zone_WS_2x2_S4", "Zone_GM_3x3_S4", "Zone_WM_3x3_S5", "Restaurant", "Stadthaus");
                    }
                    if (south) return Any("Laden", "Restaurant", "Geschaeftshaus", "Kaufhaus", "Zone_GM_2x2_S4", "Zone_GL_2x2_S4", "Kneipe");
                    if (core)
                        return rng.NextDouble() < 0.15
                            ? "Wohnblock"
                            : Any("Mehrfamilienhaus_Gross", "Zone_WM_3x3_S4", "Zone_WM_2x2_S4", "Stadthaus", "Mehrfamilienhaus", "Zone_WM_2x2_S5", "Zone_WL_3x3_S4", "Zone_WM_1x1_S4");
                    return Any("Einfamilienhaus", "Doppelhaus", "Zone_WL_2x2_S4", "Zone_WL_3x3_S3", "Villa_1", "Villa_2");
            }
        }

        /// <summary>Legt die Stationsgebäude für U-Bahn, S-Bahn und Zug an.</summary>
        private static Dictionary<TransitMode, List<PlacedBuilding>> PlaceStations()
        {
            // Holds the stations placed for each mode; failed placements are left out, so a list
            // may be shorter than planned.
            var plan = new Dictionary<TransitMode, List<PlacedBuilding>>
            {
                { TransitMode.UBahn, new List<PlacedBuilding>() },
                { TransitMode.SBahn, new List<PlacedBuilding>() },
                { TransitMode.Zug, new List<PlacedBuilding>() },
            };
            // Local helper that records a station only when PlaceBeside returned a building.
            void Station(TransitMode mode, string name, float x, float z, char side)
            {
                var b = PlaceBeside(name, x, z, side);
                if (b != null) plan[mode].Add(b);
            }
            foreach (float x in new[] { -280f, -60f, 160f, 400f })
                Station(TransitMode.UBahn, "UBahnStation", x, 100f, 'S');       // an den Ost-West-Straßen
            foreach (var (x, z) in new (float, float)[] {
                (FeederZ, -100f), (-170f, North), (260f, North), (390f, -100f) })
                Station(TransitMode.SBahn, "SBahnStation", x, z, 'N');         // oben am Block
            Station(TransitMode.Zug, "Bahnhof", -60f, South, 'S');
            Station(TransitMode.Zug, "Bahnhof", 385f, North, 'N');
            // Güterbahnhof, ohne eigene Linie
            PlaceBeside("Gueterbahnhof", 490f, South, 'S');
            return plan;
        }

        /// <summary>
        /// Builds one line per mode from the station buildings that have a stop, then a tram line
        /// and the bus line.
        /// </summary>
        private static void BuildTransit(Dictionary<TransitMode, List<PlacedBuilding>> stations)
        {
            if (transit == null) return;
            CityStats.Flush();                        // die Stationen müssen liegen
            foreach (var kv in stations)
            {
                var stops = new List<TransitStop>();
                foreach (var b in kv.Value)
                {
                    var st = b != null ? transit.StopOf(b) : null;
                    if (st != null) stops.Add(st);
                }
                // A line is created only with at least two stops; a mode with fewer gets no line.
                if (stops.Count >= 2) transit.CreateLine(kv.Key, stops);
            }
            // Tram: eine Nord-Süd-Linie mit Haltestellen am Straßenrand
            var tram = new List<TransitStop>();
            foreach (float z in new[] { -350f, -150f, 50f, 250f })
            {
                // Tram stops sit 8 m east of the x = 0 feeder, from z = -350 to 250.
                var st = transit.AddRoadStop(TransitMode.Tram, new Vector3(8f, 0f, z));
                if (st != null) tram.Add(st);
            }
            if (tram.Count >= 2) transit.CreateLine(TransitMode.Tram, tram);
            BuildBuses();
        }

        /// <summary>
        /// Adds bus stops 6 m east and 20 m north of five grid points and links them into one line
        /// when at least two stops were created.
        /// </summary>
        private static void BuildBuses()
        {
            if (transit == null) return;
            var stops = new List<TransitStop>();
            foreach (var (x, z) in new (float, float)[] {
                (West, -200f), (-220f, -100f), (110f, 0f), (330f, 100f), (220f, North) })
            {
                var st = transit.AddRoadStop(TransitMode.Bus, new Vector3(x + 6f, 0f, z + 20f));
                if (st != null) stops.Add(st);
            }
            if (stops.Count >= 2) transit.CreateLine(TransitMode.Bus, stops);
        }
    }
}
