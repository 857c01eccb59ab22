using System.Linq;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using UnityEngine;
using Xunit;

namespace QuaveLor.Tests
{
    public class RoadTests
    {
        private static void NewCity()
        {
            Game.Start();
            Game.Run("click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3");
        }

        /// <summary>Clicks the ground at a, then at b, with the active tool.</summary>
        private static void Draw(float ax, float az, float bx, float bz)
        {
            Game.Run($"point {ax} {az}", "lmb", $"point {bx} {bz}", "frames 1", "lmb", "frames 1");
        }

        private static RoadGraph Graph => Game.Find<RoadGraph>();
        private static int Money => Game.Find<CityEconomy>().Money;

        [Fact]
        public void VerkehrCardDrawsAStraightRoadThatCtrlZTakesBack()
        {
            NewCity();
            Game.Run("click Verkehr", "click Stadtstraße", "frames 1");
            int before = Money;
            Draw(-60, 0, 60, 0);
            Assert.Equal(before - 120 * 20, Money);
            RoadSegment road = Assert.Single(Graph.Segments);
            Assert.Equal("Stadtstrasse", road.type.name);
            Assert.Equal(120f, road.length, 0);
            // Right click drops the piece being drawn: the next click only starts again.
            Game.Run("rmb", "point 0 60", "lmb", "rmb", "point 0 120", "lmb", "frames 1");
            Assert.Single(Graph.Segments);
            Game.Run("hold leftCtrl", "key z", "release leftCtrl");
            Assert.Empty(Graph.Segments);
            Assert.Equal(before, Money);
            // At the start a right click leaves the tool.
            Game.Run("rmb", "rmb");
            Assert.False(Game.Find<RoadTool>().IsActive);
        }

        [Fact]
        public void CurveGridBridgeAndUmwidmenBuildWhatTheyShow()
        {
            NewCity();
            Game.Run("click Verkehr", "click Stadtstraße", "frames 1");
            RoadTool tool = Game.Find<RoadTool>();
            // Straight road along z, then a bridge 8 m up across it: no junction.
            Draw(0, -80, 0, 80);
            Game.Run("rmb", "key pageUp", "key pageUp");
            Assert.Equal(8f, tool.Elevation);
            Draw(-80, 0, 80, 0);
            Assert.Equal(2, Graph.Segments.Count);
            Assert.All(Graph.Nodes, n => Assert.Single(n.segments));
            Game.Run("rmb", "key pageDown", "key pageDown");
            // T: curve with its bend point in between.
            Game.Run("key t");
            Assert.Equal(RoadTool.DrawMode.Kurve, tool.Mode);
            Game.Run("point -200 -100", "lmb", "point -150 -40", "lmb", "point -100 -100", "frames 1", "lmb", "frames 1");
            RoadSegment bow = Graph.Segments.Last();
            Assert.True(bow.length > 110f, "curve longer than its chord: " + bow.length);
            // T T: grid of 1 x 1 blocks of 64 m, then + makes them 72 m.
            Game.Run("rmb", "key t", "key t");
            Assert.Equal(RoadTool.DrawMode.Raster, tool.Mode);
            int segments = Graph.Segments.Count;
            int before = Money;
            Game.Run("point 100 -150", "lmb", "key equals", "point 172 -78", "frames 1", "lmb", "frames 1");
            Assert.Equal(segments + 4, Graph.Segments.Count);
            Assert.Equal(before - 4 * 72 * 20, Money);
            // U with the Gasse: the first road becomes a Gasse and half the difference comes back.
            Game.Run("rmb", "rmb", "click Gasse", "key u");
            Assert.Equal(RoadTool.DrawMode.Umwidmen, tool.Mode);
            before = Money;
            Game.Run("point 0 -50", "frames 1", "lmb", "frames 1");
            Assert.Equal("Gasse", Graph.Segments.First().type.name);
            Assert.Equal(before + 160 * (20 - 12) / 2, Money);
        }

        [Fact]
        public void RoadsAreRefusedThroughBuildingsOverWaterUpSlopesAndWithoutMoney()
        {
            NewCity();
            Game.Run("click Verkehr", "click Stadtstraße", "frames 1");
            RoadTool tool = Game.Find<RoadTool>();
            Draw(-60, 0, 60, 0);
            Game.Run("rmb", "rmb", "click Freizeit", "click Spielplatz", "point 0 14", "frames 1", "lmb", "frames 1");
            Game.Run("click Verkehr", "click Stadtstraße", "point -20 20", "lmb", "point 60 20", "frames 1");
            Assert.Equal("Spielplatz im Weg", tool.BlockReason);
            Game.Run("rmb", "point 700 -60", "lmb", "point 800 -200", "frames 1");
            Assert.StartsWith("Über Wasser", tool.BlockReason);
            Game.Run("rmb", "point 830 0", "lmb", "point 900 0", "frames 1");
            Assert.StartsWith("Zu steil", tool.BlockReason);
            Game.Run("rmb");
            CityEconomy economy = Game.Find<CityEconomy>();
            economy.TrySpend(economy.Money - 100);
            Game.Run("point -60 -40", "lmb", "point 60 -40", "frames 1", "lmb", "frames 1");
            Assert.Equal("Zu wenig Geld", tool.BlockReason);
            Assert.Single(Graph.Segments);
        }

        [Fact]
        public void ACrossingGetsTrafficLightsAndACarWaitsAtRedUntilGreen()
        {
            NewCity();
            Game.Run("click Verkehr", "click Stadtstraße", "frames 1");
            Draw(0, -210, 0, -90);
            Game.Run("rmb");
            Draw(-60, -150, 60, -150);
            Game.Run("rmb", "rmb");
            TrafficLight lights = Graph.JunctionAt(Graph.FindNode(new Vector3(0f, 0f, -150f), 1f)).Lights;
            Assert.NotNull(lights);
            int west = Graph.FindSegment(new Vector3(-30f, 0f, -150f), 5f, out _, out _);
            for (int i = 0; i < 900 && lights.StateForSegment(west) != SignalState.Gelb; i++) Game.Run("frames 1");
            for (int i = 0; i < 900 && lights.StateForSegment(west) != SignalState.Rot; i++) Game.Run("frames 1");

            // Sent from the west end just as its light turns red, the car stands at the line and drives on at green.
            var traffic = Game.Find<TrafficSystem>();
            bool arrived = false;
            Assert.True(traffic.SpawnCar(Graph.FindNode(new Vector3(-60f, 0f, -150f), 1f),
                Graph.FindNode(new Vector3(60f, 0f, -150f), 1f), () => arrived = true));
            Game.Run("seconds 11");
            Assert.Equal(SignalState.Rot, lights.StateForSegment(west));
            var cars = new System.Collections.Generic.List<TrafficSystem.VehicleSound>();
            traffic.CollectSounds(new Vector3(0f, 0f, -150f), 70f, cars);
            // The first car of the eastbound lane west of the crossing.
            var first = cars.Where(c => c.Transform.position.z < -150f && c.Transform.position.x < 0f).OrderBy(c => -c.Transform.position.x).First();
            Assert.InRange(first.Transform.position.x, -20f, -3f);
            Assert.Equal(0f, first.Speed, 1);
            Game.Run("seconds 15");
            Assert.True(arrived);
        }

        [Fact]
        public void CrosswalkRoundaboutAndInterchangeRebuildTheJunctions()
        {
            NewCity();
            Game.Run("click Verkehr", "click Stadtstraße", "frames 1");
            // A crossing at (0, -150) with four arms of 60 m, and a road of 100 m on to the west.
            Draw(0, -210, 0, -90);
            Game.Run("rmb");
            Draw(-160, -150, -60, -150);
            Game.Run("rmb");
            Draw(-60, -150, 60, -150);
            Game.Run("rmb", "rmb");
            int node = Graph.FindNode(new Vector3(0f, 0f, -150f), 1f);
            Assert.Equal(4, Graph.Node(node).segments.Count);

            Game.Run("click Zebrastreifen", "point 0 -110", "frames 1", "lmb", "frames 1");
            Assert.Contains(Graph.Crosswalks, c => c.manual);
            Game.Run("rmb", "rmb");

            // A car from the west road across the crossing: the ring takes its next step away, which ends its trip.
            var traffic = Game.Find<TrafficSystem>();
            Assert.True(traffic.SpawnCar(Graph.FindNode(new Vector3(-160f, 0f, -150f), 1f), Graph.FindNode(new Vector3(60f, 0f, -150f), 1f), null));
            var log = new System.IO.StringWriter();
            System.IO.TextWriter console = System.Console.Out;
            System.Console.SetOut(log);
            // The Kreisverkehr card waits for 500 inhabitants; the tool is what it selects.
            int before = Money;
            Game.Find<RoundaboutTool>().Select();
            Game.Run("point 0 -150", "frames 1");
            Assert.Null(Game.Find<RoundaboutTool>().BlockReason);
            Game.Run("lmb", "frames 1");
            Assert.Equal(before - RoundaboutTool.Cost, Money);
            Assert.Contains(Graph.Segments, s => s.type.roundabout);
            Game.Run("seconds 10");
            System.Console.SetOut(console);
            Assert.DoesNotContain("Exception", log.ToString());
            Game.Run("rmb");

            // An Autobahn (unlocked at 2500 inhabitants) along z = 150, then Anschlussstelle on it.
            Game.Find<RoadTool>().Select(Resources.Load<RoadTypeDefinition>("Strassen/Autobahn"));
            Draw(-300, 150, 300, 150);
            Game.Run("rmb", "rmb");
            int count = Graph.Segments.Count;
            Game.Run("click Autobahn", "click Anschlussstelle", "point 0 150", "frames 1");
            InterchangeTool interchange = Game.Find<InterchangeTool>();
            Assert.Null(interchange.BlockReason);
            Game.Run("lmb", "frames 1");
            Assert.Contains(Graph.Segments, s => s.type.name == "Auffahrt");
            Assert.True(Graph.Segments.Count(s => s.type.roundabout) >= 8 + 4, "two more rings");
            Assert.True(Graph.Segments.Count > count + 10);
        }
    }
}
