using System.Collections.Generic;
using QuaveLor.Roads;

namespace QuaveLor.Traffic
{
    public static partial class LaneMath
    {
        /// <summary>
        /// Bogenlängen-Tabelle der Kurve eines Segments, wie RoadCurve.TAtDistance sie liest.
        /// Je Segment-Id einmal gebaut und verworfen, sobald sich das Straßennetz ändert.
        /// </summary>
        private static List<float> Table(RoadGraph graph, RoadSegment s)
        {
            if (subscribed != graph)
            {
                // A new graph (new city or loaded save) invalidates every table of the old one.
                if (subscribed != null)
                {
                    subscribed.Changed -= DropTables;
                }
                tables.Clear();
                subscribed = graph;
                if (graph != null)
                {
                    graph.Changed += DropTables;
                }
            }

            if (!tables.TryGetValue(s.id, out var table))
            {
                table = new List<float>(65);
                graph.CurveOf(s).BuildArcTable(table, 64);
                tables[s.id] = table;
            }
            return table;
        }

        private static void DropTables()
        {
            tables.Clear();
        }
    }
}
