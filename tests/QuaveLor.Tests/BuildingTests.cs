/*
 * Drives the game through player commands (clicks, keys, pointer positions in world metres, waits)
 * and reads the results from `CityStats`, objects found with `Game.Find` and the printed UI text.
 * It checks building placement, zoning, utilities, construction speed, complaints, city statistics
 * and undo. `NewCityWithRoad` and `NewCityByTheWater` found a city through the menus and lay out
 * streets and buildings for the tests that follow. `Put` skips the build tool and creates a
 * building directly. Every test starts from `Game.Start`, through a helper or directly, except the
 * undo test, which only clears `BuildHistory`.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using QuaveLor.Zoning;
using UnityEngine;
using Xunit;

namespace QuaveLor.Tests
{
    public class BuildingTests
    {
        /// <summary>
        /// Founds a city, waits 3 s, then draws one street with the road tool from x -60 to x 60
        /// along z 0, so the street passes the origin and buildings at about z ±17 sit beside it.
        /// </summary>
        private static void NewCityWithRoad()
        {
            Game.Start();
            Game.Run("click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3",
                "key digit1", "click Stadtstra", "point -60 0", "lmb", "frames 2", "point 60 0", "lmb", "frames 2", "key escape");
        }

        /// <summary>A street by the lake in the east with water tower, sewage outlet and wind turbine on it.</summary>
        private static void NewCityByTheWater()
        {
            Game.Start();
            Game.Run("click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3");
            // Moves the build camera's focus to the lake area near x 500, z -170 before any
            // pointer positions there are used.
            Game.Find<Cameras.BuildCameraController>().SetFocus(new Vector3(500f, 0f, -170f), true);
            Game.Run("frames 2", "key digit1", "click Stadtstra", "point 420 -150", "lmb", "frames 2",
                "point 585 -150", "lmb", "frames 2", "key escape",
                "key digit5", "click Abwasserauslass", "point 575 -138", "lmb", "frames 2",
                "click Wasserturm", "point 520 -138", "lmb", "frames 2",
                "click Strom", "click Windkraftanlage", "point 500 -138", "lmb", "frames 2", "key escape", "key digit5");
            // Finishes every building placed so far, so water, sewage and power work without
            // waiting for construction; the two frames after it let the game pick up the change.
            foreach (var b in CityStats.Buildings) b.GetComponent<ConstructionSite>().SetProgress(1f);
            Game.Run("frames 2");
        }

        /// <summary>
        /// Returns the trimmed UI line right after the first line equal to label. A missing label
        /// gives IndexOf -1, so the first line comes back instead of an error.
        /// </summary>
        private static string Line(string label)
        {
            var lines = Game.Ui.Split('\n').Select(l => l.Trim()).ToList();
            return lines[lines.IndexOf(label) + 1];
        }

        [Fact]
        public void BuildingIsPlacedAlongTheRoadBuiltCountedDemolishedAndUndone()
        {
            NewCityWithRoad();
            var economy = Game.Find<CityEconomy>();
            var tool = Game.Find<BuildTool>();

            // Dienste: the town hall is open, the rest shows locked with its reason.
            Game.Run("key digit6");
            Assert.Contains("GESPERRT", Game.Ui);
            Assert.Contains("Benötigt 100 Einwohner", Game.Ui);
            int money = economy.Money;
            // The town hall card is clicked by its price; point 3 17 lies beside the street, and
            // the game pulls the building onto the road's edge.
            Game.Run("click 100.000 €", "point 3 17", "lmb", "frames 2");
            PlacedBuilding hall = tool.LastPlaced;
            Assert.Equal(money - 100000, economy.Money);
            Assert.Single(CityStats.Buildings);
            Assert.True(hall.RoadSegmentId >= 0);
            Assert.Equal(14.4f, hall.transform.position.z, 1);   // flush behind the road's edge
            Assert.False(hall.IsComplete);
            Game.Run("hold leftShift", "point 3 17", "frames 2");   // Shift: free, no pull to the neighbour
            Assert.Contains("Rathaus im Weg", Game.Ui);
            // Releasing Shift and pointing at z 200, far from the only street, shows the placement
            // message for a lot without road access.
            Game.Run("release leftShift", "point 0 200", "frames 2");
            Assert.Contains("Kein Straßenanschluss", Game.Ui);

            // R turns it; it stays on the cursor's side of the road; Ctrl+Z takes it back.
            Game.Run("key r", "point -30 -17", "lmb", "frames 2");
            Assert.Equal(2, CityStats.Buildings.Count);
            // The cursor at z -17 is on the other side of the road, so the second hall ends up at
            // negative z.
            Assert.True(tool.LastPlaced.transform.position.z < 0f);
            Assert.Equal(270f, tool.LastPlaced.transform.eulerAngles.y, 0);
            Game.Run("hold leftCtrl", "key z", "release leftCtrl");
            Assert.Contains("Rückgängig: Rathaus gebaut", Game.Ui);
            Assert.Single(CityStats.Buildings);
            // Placing the second hall cost another 100,000 (money - 200,000); undoing it returns
            // that cost, leaving money - 100,000.
            Assert.Equal(money - 100000, economy.Money);

            // The site advances with game time; once done its jobs reach the top bar.
            var site = hall.GetComponent<ConstructionSite>();
            Game.Run("key escape", "seconds 5");
            // After 5 s the site has moved but not finished, so the job count still reads 0 until
            // progress is forced to 1.
            Assert.InRange(site.Progress, 0.01f, 0.99f);
            Assert.Equal("0", Line("Arbeitsplätze"));
            site.SetProgress(1f);
            Game.Run("frames 2");
            Assert.True(hall.IsComplete);
            Assert.Equal(hall.Definition.jobs, CityStats.Jobs);
            Assert.Equal(hall.Definition.jobs.ToString(), Line("Arbeitsplätze"));

            // B demolishes the building at half refund, Ctrl+Z restores it, then a road goes.
            money = economy.Money;
            Game.Run("key b", "point 3 17", "frames 2", "lmb", "frames 2");
            Assert.Single(CityStats.Buildings);   // a costly building asks for a second click
            Game.Run("lmb", "frames 2");
            Assert.Contains("Rathaus abgerissen (+50.000 €)", Game.Ui);
            Assert.Empty(CityStats.Buildings);
            // The refund is half the 100,000 price: money + 50,000.
            Assert.Equal(money + 50000, economy.Money);
            Game.Run("hold leftCtrl", "key z", "release leftCtrl");
            Assert.Contains("Rückgängig: Abriss von Rathaus", Game.Ui);
            Assert.Single(CityStats.Buildings);
            // Undoing the demolition also takes the refund back, so money returns to the value
            // before demolition.
            Assert.Equal(money, economy.Money);
            // The demolish tool is still active, so clicking the street at x 40 removes the city's
            // only segment.
            Game.Run("point 40 0", "frames 2", "lmb", "frames 2");
            Assert.Contains("Straße abgerissen", Game.Ui);
            Assert.Empty(Game.Find<RoadGraph>().Segments);

            // Search narrows the open category's cards.
            Game.Run("key escape", "key digit6", "type Polizei");
            Assert.Contains("Polizeiwache", Game.Ui);
            Assert.DoesNotContain("Feuerwache", Game.Ui);
        }
    

        [Fact]
        public void ZonedStreetGrowsHomesAndTheZoningPlanSetsRules()
        {
            NewCityByTheWater();
            var map = Game.Find<ZoneMap>();
            var rules = Game.Find<ZoningRules>();

            // Wohnen → Zonen: whole street (T twice), both sides, four rows deep.
            Game.Run("key digit2", "click Wohngebiet leicht", "key t", "key t", "point 450 -140", "lmb", "frames 2");
            int zoned = map.All.Count(c => c.Zone == ZoneType.WohnenLeicht);
            // A whole street, both sides and four rows deep gives well over 20 cells.
            Assert.True(zoned > 20);
            Game.Run("click Zone aufheben", "point 450 -140", "lmb", "frames 2");
            // Clearing one cell of the street clears the zoning of the whole street on both sides.
            Assert.Equal(0, map.All.Count(c => c.Zone != ZoneType.Keine));
            Game.Run("hold leftCtrl", "key z", "release leftCtrl");
            Assert.Contains("Rückgängig: Zone aufgehoben", Game.Ui);
            // Undo brings back exactly the cells the clear removed.
            Assert.Equal(zoned, map.All.Count(c => c.Zone == ZoneType.WohnenLeicht));

            // Once water, sewage and power are done, homes grow on the zone day by day.
            Game.Run("key escape", "click 3×", "seconds 15");
            // Growing and moving in go by chance: a slow start gets up to 30 s more (about 4 days at 3×).
            for (int i = 0; i < 30 && CityStats.Population == 0; i++) Game.Run("seconds 1");
            var homes = CityStats.Buildings.Where(b => b.Grown).ToList();
            Assert.NotEmpty(homes);
            // Each grown building has a category of the residential zone kind.
            Assert.All(homes, h => Assert.Equal(ZoneKind.Wohnen, Zones.KindOf(h.Definition.category)));
            Assert.True(CityStats.Population > 0);
            // The Einwohner line holds more after the count, so only its first word is compared.
            Assert.Equal(CityStats.Population.ToString(), Line("Einwohner").Split(' ')[0]);

            // Bebauungsplan: switching a distance rule off reaches ZoningRules.
            Game.Run("click Bebauungsplan");
            // Clicking the rule's label in the Bebauungsplan panel toggles the same object held in
            // `ZoningRules`.
            var rule = rules.DistanceRules[0];
            Assert.True(rule.enabled);
            Game.Run("click " + rule.label);
            Assert.False(rule.enabled);
        }

        [Fact]
        public void AFinishedFarmBlocksANewBuildingOnItAndAClickOpensItsInspector()
        {
            NewCityWithRoad();
            Game.Run("click Agrar", "click Bauernhof", "point 0 15", "lmb", "frames 2");
            PlacedBuilding farm = Game.Find<BuildTool>().LastPlaced;
            farm.GetComponent<ConstructionSite>().SetProgress(1f);
            // A Kita onto the farmhouse (the house stands in the lot's front left corner).
            Game.Run("frames 2", "key escape", "key digit7", "click Kita", "point -14 12", "frames 2");
            Assert.Contains("Bauernhof im Weg", Game.Ui);
            // With the tool closed, a click on the finished farm opens its inspector, which shows
            // the farm's description.
            Game.Run("key escape", "point 0 15", "lmb", "frames 2");
            Assert.Contains("Hof mit Stall und Scheune", Game.Ui);
        }

        [Fact]
        public void UtilitiesSupplyTheirStreetOnlyAndThePanelShowsThem()
        {
            NewCityByTheWater();
            var net = Game.Find<UtilityNetwork>();
            var graph = Game.Find<RoadGraph>();
            // All three utility buildings stand on the lake street, so the first building's
            // segment is that street.
            int lakeStreet = CityStats.Buildings[0].RoadSegmentId;
            Assert.Equal(600f, net.WaterProduction);
            Assert.Equal(2000f, net.SewageCapacity);
            Assert.True(net.PowerProduction > 0f);
            Assert.True(net.CanSupply(lakeStreet, 10f));

            // A second street, not joined to the first, has no water, sewage or power.
            Game.Run("key digit1", "click Stadtstra", "point 430 -40", "lmb", "frames 2", "point 560 -40", "lmb", "frames 2", "key escape");
            Assert.Equal(2, graph.Segments.Count);
            int other = graph.Segments.First(s => s.id != lakeStreet).id;
            Assert.False(net.CanSupply(other, 1f));
            // A segment with no utility building has no grid at all.
            Assert.Null(net.GridOfSegment(other));

            Game.Run("click Versorgung");
            Assert.Equal("600", Line("Förderung"));
            // StartsWith is used because the line also carries the rated output after the current
            // value.
            Assert.StartsWith(Mathf.RoundToInt(net.PowerProduction).ToString(), Line("Erzeugung jetzt (Nennleistung)"));
            Assert.Equal("0", Line("Hochspannungsleitungen"));
        }
    

        [Fact]
        public void ABauamtMakesConstructionFaster()
        {
            NewCityWithRoad();
            var tool = Game.Find<BuildTool>();
            // A null result means placement succeeded; `LastPlaced` then holds the new shop.
            Assert.Null(tool.TryPlaceAt(Resources.Load<BuildingDefinition>("Gebaeude/Laden"), new Vector3(-30f, 0f, 17f)));
            var shop = tool.LastPlaced.GetComponent<ConstructionSite>();
            Game.Run("frames 2");
            // Progress over a tenth of a day.
            float Step()
            {
                float before = shop.Progress;
                GameClock.Instance.Advance(0.1f);
                Game.Run("frames 2");
                return shop.Progress - before;
            }
            // The first step runs with no Bauamt in the city and gives the base progress per step.
            float without = Step();
            // A finished Bauamt is created directly at z -60, away from the shop's lot.
            Put("Bauamt", new Vector3(0f, 0f, -60f), true);
            Game.Run("frames 2");
            // With the Bauamt a site builds in 75 % of the time: a step of 0.03 without becomes
            // 0.04 with it, compared to 4 decimal places.
            Assert.Equal(without / 0.75f, Step(), 4);
        }

        [Fact]
        public void ResidentsComplainAboutNoParkingAndUntreatedSewageUntilBothAreFixed()
        {
            NewCityByTheWater();
            var cs = Game.Find<CitizenSystem>();
            var tool = Game.Find<BuildTool>();
            // The extra million pays for the three large buildings placed next.
            Game.Find<CityEconomy>().Add(1000000);
            // Two Wohnblocks and a Kaufhaus line the lake street's far side at x 440, 470 and 510.
            foreach (var (name, x) in new[] { ("Wohnblock", 440f), ("Wohnblock", 470f), ("Kaufhaus", 510f) })
            {
                Assert.Null(tool.TryPlaceAt(Resources.Load<BuildingDefinition>("Gebaeude/" + name), new Vector3(x, 0f, -165f)));
                tool.LastPlaced.Occupants = -1;   // moves in full, as in a generated town
                tool.LastPlaced.GetComponent<ConstructionSite>().SetProgress(1f);
            }
            Game.Run("frames 2");
            // From 13:00 on hour by hour, as the store's staff drive home; the poll is once a day, about once an hour.
            while ((int)GameClock.Instance.TimeOfDay != 13) GameClock.Instance.Advance(0.5f);
            // Advances the clock at most three times, each followed by one second of frames, and
            // stops early once done holds. A failure message lists each complaint key with its
            // count.
            void Hours(System.Func<bool> done)
            {
                for (int h = 0; h < 3 && !done(); h++) { GameClock.Instance.Advance(1.05f); Game.Run("seconds 1"); }
                Assert.True(done(), string.Join(", ", cs.ComplaintCounts.Select(kv => kv.Key + " " + kv.Value)));
            }

            // The outlet lets the sewage out untreated; every space within reach is taken, so who drives home finds none.
            var parking = ParkingSystem.Instance;
            var taken = new List<ParkingSystem.Spot>();
            // Reserves spots near the first home until `Reserve` returns null, keeping each one so
            // none is left free for drivers arriving there.
            for (var s = parking.Reserve(cs.Homes[0].transform.position); s != null; s = parking.Reserve(cs.Homes[0].transform.position)) taken.Add(s);
            Hours(() => cs.ComplaintCounts.ContainsKey("parken") && cs.ComplaintCounts.ContainsKey("abwasser"));

            // Free spaces and a treatment plant end both complaints.
            foreach (var s in taken) parking.Release(s);
            Assert.Null(tool.TryPlaceAt(Resources.Load<BuildingDefinition>("Gebaeude/Klaerwerk"), new Vector3(560f, 0f, -165f)));
            tool.LastPlaced.GetComponent<ConstructionSite>().SetProgress(1f);
            Hours(() => !cs.ComplaintCounts.ContainsKey("parken") && !cs.ComplaintCounts.ContainsKey("abwasser"));
        }

        /// <summary>
        /// Builds a building without the build tool, road check or cost, at the given position and
        /// completion state.
        /// </summary>
        private static PlacedBuilding Put(string name, Vector3 at, bool complete)
        {
            var def = Resources.Load<BuildingDefinition>("Gebaeude/" + name);
            var placed = BuildingFactory.Create(def, null).GetComponent<PlacedBuilding>();
            placed.transform.position = at;
            placed.IsComplete = complete;
            // Moves the physics colliders to the new transform positions, so overlap queries such
            // as `BuildGrid.IsFree` see the building where it was put.
            Physics.SyncTransforms();
            return placed;
        }

        [Fact]
        public void CityStatsCountFinishedBuildingsAndGridSeesTheirWalls()
        {
            Game.Start();
            var home = Put("Einfamilienhaus", new Vector3(0f, 0f, 0f), true);
            var shop = Put("Laden", new Vector3(100f, 0f, 0f), true);
            // Only finished buildings count toward population and jobs; upkeep counts all three.
            Put("Fabrik", new Vector3(200f, 0f, 0f), false);   // still a construction site
            Assert.Equal(3, CityStats.Buildings.Count);
            Assert.Equal(2, CityStats.Complete.Count);
            // Population comes only from the house, and jobs only from the shop, since the factory
            // is unfinished; no industrial jobs follow.
            Assert.Equal(home.Definition.residents, CityStats.Population);
            Assert.Equal(shop.Definition.jobs, CityStats.Jobs);
            Assert.Equal(shop.Definition.jobs, CityStats.CommercialJobs);
            Assert.Equal(0, CityStats.IndustrialJobs);
            Assert.Single(CityStats.Homes);
            Assert.Equal(CityStats.Buildings.Sum(b => b.Definition.upkeep), CityStats.Upkeep);

            // 12 × 16 m house: a box 4 m beside its centre touches its walls, one 20 m away does not.
            var buffer = new Collider[16];
            Assert.False(BuildGrid.IsFree(home.transform.position + new Vector3(4f, 0f, 0f), Vector3.one * 1.5f, Quaternion.identity, buffer));
            Assert.True(BuildGrid.IsFree(home.transform.position + new Vector3(20f, 0f, 0f), Vector3.one * 1.5f, Quaternion.identity, buffer));
        }

        [Fact]
        public void UndoTakesTheNewestStepAndSkipsStepsWithNothingLeft()
        {
            // Clears history left by earlier tests so only the three steps below are on the stack.
            BuildHistory.Clear();
            var undone = new System.Collections.Generic.List<string>();
            BuildHistory.Push("A", () => { undone.Add("A"); return true; });
            BuildHistory.Push("B", () => { undone.Add("B"); return false; });   // already gone
            BuildHistory.Push("C", () => { undone.Add("C"); return true; });
            // Undo runs C first, as the newest step, and returns its label because its action
            // returned true.
            Assert.Equal("C", BuildHistory.Undo());
            // B's action runs but returns false, so Undo goes on to A in the same call and returns
            // "A".
            Assert.Equal("A", BuildHistory.Undo());
            // With the history empty, Undo returns null.
            Assert.Null(BuildHistory.Undo());
            Assert.Equal(new[] { "C", "B", "A" }, undone);
        }
    }
}
