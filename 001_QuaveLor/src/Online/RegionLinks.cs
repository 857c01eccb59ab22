/*
 * Finds where the city touches the edge of its square map, so the server can learn its road,
 * highway and rail connections. Scan looks for road nodes within 60 units of each edge and rail
 * exits at the border, and stores one EdgeLink for each of the four sides. ToJson turns that into
 * plain dictionaries for the sync body. ShowDelivery uses the chosen road node on a side to send
 * trucks between that edge and the node nearest the map centre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuaveLor.Online
{
    /// <summary>
    /// Connection flags for one side; node is the road node used for trucks, or -1 if there is
    /// none.
    /// </summary>
    public struct EdgeLink
    {
        public bool road, highway, rail;
        public int node;
        public bool Any => road || highway || rail;
    }

    /// <summary>
    /// Wie die Stadt ans Region-Netz andockt: Strassen und Autobahnen nahe am
    /// Rand sowie die Ausfahrten der Eisenbahn. Ankommende Lieferungen fahren
    /// als Lkw ueber die Strasse.
    /// </summary>
    public static class RegionLinks
    {
        public static readonly string[] Sides = { "n", "e", "s", "w" };

        /// <summary>
        /// Half the map width; together with EdgeBand, points beyond 1440 from the centre count as
        /// border points.
        /// </summary>
        public static float Half => 1500f;
        const float EdgeBand = 60f; // so nah an der Grenze zaehlt es als Uebergang

        /// <summary>
        /// Turns a neighbour offset into a side; diagonal or zero offsets give null.
        /// </summary>
        public static string SideOf(int dx, int dy) =>
            dx == 0 && dy == -1 ? "n" :
            dx == 1 && dy == 0 ? "e" :
            dx == 0 && dy == 1 ? "s" :
            dx == -1 && dy == 0 ? "w" : null;

        /// Auswaertige Richtung der Seite als Vektor.
        public static Vector3 Direction(string side) => side switch
        {
            "n" => Vector3.forward,
            "e" => Vector3.right,
            "s" => Vector3.back,
            _ => Vector3.left,
        };

        static string SideAt(Vector3 p)
        {
            // x is checked before z, so a corner point such as (1450, 0, 1470) counts as "e".
            var band = Half - EdgeBand;
            if (p.x > band) return "e";
            if (p.x < -band) return "w";
            if (p.z > band) return "n";
            if (p.z < -band) return "s";
            return null;
        }

        /// Wo die Stadt an einem Rand offen ist.
        public static Dictionary<string, EdgeLink> Scan()
        {
            var result = new Dictionary<string, EdgeLink>();
            // All four sides are always present, starting with no connection and node -1.
            foreach (var s in Sides) result[s] = new EdgeLink { node = -1 };

            var roads = QuaveLor.Roads.RoadGraph.Instance;
            if (roads != null)
                foreach (var node in roads.Nodes)
                {
                    var side = SideAt(node.position);
                    if (side == null) continue;
                    var any = false; var highway = false;
                    foreach (var seg in node.segments)
                    {
                        var s = roads.Segment(seg);
                        // Footpaths and segments without a type are not connections.
                        if (s == null || s.type == null || QuaveLor.Roads.RoadGraph.IsFootpath(s)) continue;
                        any = true;
                        // Only two-way highways set the highway flag.
                        if (s.type.isHighway && !s.type.oneWay) highway = true;
                    }
                    if (!any) continue;
                    var link = result[side];
                    link.road = true;
                    // Ein Autobahnknoten wird als Anschluss bevorzugt.
                    if (highway || link.node < 0) link.node = node.id;
                    link.highway |= highway;
                    result[side] = link;
                }

            var freight = QuaveLor.Traffic.FreightSystem.Instance;
            if (freight != null)
                foreach (var exit in freight.RailExits)
                {
                    // Die Seite ergibt sich aus der groesseren Koordinate der Ausfahrt.
                    var p = exit;
                    // The larger coordinate decides the side, and ties go to east or west: (-1480,
                    // 0, 200) gives "w".
                    var side = Mathf.Abs(p.x) >= Mathf.Abs(p.z) ? (p.x > 0f ? "e" : "w") : (p.z > 0f ? "n" : "s");
                    // Exits further in than 1440 on both axes do not count as border connections.
                    if (Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)) < Half - EdgeBand) continue;
                    var link = result[side];
                    link.rail = true;
                    result[side] = link;
                }
            return result;
        }

        /// <summary>
        /// Node ids are left out; only the three flags per side are sent.
        /// </summary>
        public static Dictionary<string, Dictionary<string, bool>> ToJson(Dictionary<string, EdgeLink> links)
        {
            var result = new Dictionary<string, Dictionary<string, bool>>();
            foreach (var kv in links)
                result[kv.Key] = new Dictionary<string, bool>
                {
                    ["road"] = kv.Value.road, ["highway"] = kv.Value.highway, ["rail"] = kv.Value.rail,
                };
            return result;
        }

        /// Eine Lieferung oder ein Auftrag: Lkw ueber die Strasse vom Rand zur
        /// Stadtmitte, beziehungsweise zurueck zur Ausfahrt.
        public static void ShowDelivery(string via, int amount, bool incoming)
        {
            // Expects the side letter first and the transport mode from the third character on;
            // the second character is not read.
            if (string.IsNullOrEmpty(via) || via.Length < 3) return;
            var side = via.Substring(0, 1);
            var how = via.Substring(2);
            // Rail deliveries show no trucks.
            if (how == "rail") return;
            // Runs a fresh Scan, so a side whose road link was removed shows no trucks.
            if (!Scan().TryGetValue(side, out var link) || link.node < 0) return;
            var traffic = UnityEngine.Object.FindAnyObjectByType<QuaveLor.Traffic.TrafficSystem>();
            var roads = QuaveLor.Roads.RoadGraph.Instance;
            if (traffic == null || roads == null) return;
            var target = -1; var best = float.MaxValue;
            foreach (var node in roads.Nodes)
            {
                // The target is the road node nearest the map centre on the flat plane, never the
                // edge node itself.
                var flat = QuaveLor.Roads.RoadCurve.Flat(node.position).sqrMagnitude;
                if (flat < best && node.id != link.node) { best = flat; target = node.id; }
            }
            if (target < 0) return;
            // One truck for every 40 units, from 1 to 4: 80 gives 2, 10 gives 1, 500 gives 4.
            var laden = Mathf.Clamp(amount / 40, 1, 4);
            for (var i = 0; i < laden; i++)
                if (incoming) traffic.SpawnTruck(link.node, target, null);
                else traffic.SpawnTruck(target, link.node, null);
        }
    }
}
