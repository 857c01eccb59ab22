/*
 * Covers the block signal of a rail line and the harbour count in the Linien panel. Each test
 * founds a fresh city through the menus, draws a street, places buildings with the build tool and
 * finishes them by setting construction progress to 1. The rail test puts two stations on one line
 * with two trains and samples the trains' leading cars over many frames. The harbour test scans a
 * street by the lake for a lot for a fishing harbour, then reads the HÄFEN section of the panel
 * text.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Traffic;
using UnityEngine;
using Xunit;

namespace QuaveLor.Tests
{
    /// <summary>The block signal of a rail line and the harbours in the Linien panel.</summary>
    public class RailHarborTests
    {
        /// <summary>
        /// First throws if no definition has this name, so a renamed building fails the test here.
        /// </summary>
        private static BuildingDefinition Def(string name) => Game.Find<SaveSystem>().Definitions.First(d => d.name == name);

        private static void NewCity()
        {
            Game.Start();
            Game.Run("click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3");
        }

        [Fact]
        public void TwoTrainsLeavingTogetherNeverShareTheSegmentInOneDirection()
        {
            NewCity();
            // A 400 m street along z = 0 from x = -200 to 200; the stations go beside it at z =
            // 15.
            Game.Run("key digit1", "click Stadtstra", "point -200 0", "lmb", "frames 2", "point 200 0", "lmb", "frames 2", "key escape");
            var tool = Game.Find<BuildTool>();
            Game.Find<CityEconomy>().Add(1000000);
            foreach (float x in new[] { -150f, 150f })
            {
                // TryPlaceAt returns null when the building was placed, so Assert.Null checks that
                // placement succeeded, and LastPlaced is the new building.
                Assert.Null(tool.TryPlaceAt(Def("Bahnhof"), new Vector3(x, 0f, 15f)));
                tool.LastPlaced.GetComponent<ConstructionSite>().SetProgress(1f);
            }
            Game.Run("frames 2");
            var transit = TransitSystem.Instance;
            // Sorted by x, stations[0] is the western one, so along points from west to east.
            var stations = transit.Stops.Where(s => s.Mode == TransitMode.Zug).OrderBy(s => s.Position.x).ToList();
            Assert.Equal(2, stations.Count);
            TransitLine line = transit.CreateLine(TransitMode.Zug, stations);
            // A takt of 10 s is shorter than the dwell: both trains wait at the first station and want to leave together.
            transit.SetTakt(line, 10f);
            transit.SetVehicles(line, 2);
            Vector3 along = stations[1].Position - stations[0].Position;

            var last = new Dictionary<GameObject, Vector3>();
            var wasMoving = new HashSet<GameObject>();
            int together = 0, moved = 0;
            // 1500 samples of two frames each, 3000 frames in all.
            for (int frame = 0; frame < 1500; frame++)
            {
                Game.Run("frames 2");
                var directions = new List<int>();
                foreach (GameObject train in line.Trains)
                {
                    // A train moving for two samples is on the segment; its leading car faces the way it
                    // travels (the car keeps its old heading for the first step after turning at the end).
                    Transform head = train.transform.GetChild(0);
                    // Moving means the leading car moved more than 0.01 m (squared 1e-4) since the
                    // previous sample.
                    bool moving = last.TryGetValue(train, out Vector3 before) && (head.position - before).sqrMagnitude > 1e-4f;
                    // A direction counts only on the second moving sample in a row; the sign of
                    // the dot product gives +1 eastward and -1 westward.
                    if (moving && wasMoving.Contains(train)) directions.Add(System.Math.Sign(Vector3.Dot(head.forward, along)));
                    if (moving) wasMoving.Add(train); else wasMoving.Remove(train);
                    last[train] = head.position;
                }
                moved += directions.Count;
                // Only both trains on the move the same way counts; passing in opposite directions
                // is allowed.
                if (directions.Count == 2 && directions[0] == directions[1]) together++;
            }
            Assert.Equal(2, line.Trains.Count);
            // Without enough moves, zero shared samples could just mean the trains never left.
            Assert.True(moved > 1000, moved + " train moves");
            Assert.Equal(0, together);
        }

        [Fact]
        public void AFishingHarbourAtTheLakeCountsInTheLinienPanel()
        {
            NewCity();
            Game.Find<Cameras.BuildCameraController>().SetFocus(new Vector3(500f, 0f, -170f), true);
            // A street along x = 570 from z = -130 to -190.
            Game.Run("frames 2", "key digit1", "click Stadtstra", "point 570 -130", "lmb", "frames 2",
                "point 570 -190", "lmb", "frames 2", "key escape");
            var tool = Game.Find<BuildTool>();
            BuildingDefinition def = Def("Fischereihafen");
            // The first lot on the lake side of a street along the eastern shore.
            bool placed = false;
            // Steps south in 5 m steps from z = -135 to -185, 15 m east of the street, and stops
            // at the first lot that takes the harbour.
            for (float z = -135f; z >= -185f && !placed; z -= 5f)
                placed = tool.TryPlaceAt(def, new Vector3(585f, 0f, z)) == null;
            Assert.True(placed, "no lot by the water");
            PlacedBuilding harbour = tool.LastPlaced;
            Assert.True(HarborSystem.HasWaterBehind(harbour.transform.position, harbour.transform.rotation, def.FootprintMeters, BuildingRole.Fischereihafen));
            harbour.GetComponent<ConstructionSite>().SetProgress(1f);
            Game.Run("frames 2", "click Linien");
            Assert.Equal(1, HarborSystem.Instance.Ports);
            string[] rows = Game.Ui.Split('\n').Select(l => l.Trim()).ToArray();
            int section = System.Array.IndexOf(rows, "HÄFEN");
            Assert.True(section >= 0, Game.Ui);
            // The row right after the heading is the label, and the one after that is the count.
            Assert.Equal("Häfen", rows[section + 1]);
            Assert.Equal("1", rows[section + 2]);
        }
    }
}
