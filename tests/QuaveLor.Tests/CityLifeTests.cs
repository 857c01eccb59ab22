using System.Collections.Generic;
using System.Linq;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Goods;
using QuaveLor.Player;
using QuaveLor.Traffic;
using QuaveLor.World;
using QuaveLor.World.Heatmaps;
using Xunit;

namespace QuaveLor.Tests
{
    /// <summary>Jobs that need no town: budget and heatmaps in a freshly founded city.</summary>
    public class CityLifeTests
    {
        private static void NewCity()
        {
            Game.Start();
            Game.Run("click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 1");
        }

        [Fact]
        public void HaushaltSetsTaxesAndLoansAndTheMonthBooksTheForecast()
        {
            NewCity();
            var economy = Game.Find<CityEconomy>();
            Game.Run("click Haushalt", "click 9 (0..20)", "type 12", "click 100 (0..150)", "type 80");
            Assert.Equal(12, economy.ResidentialTax);
            Assert.Equal(80, economy.RoadMaintenance);

            int money = economy.Money;
            Game.Run("click Stadtsparkasse");
            Assert.Equal(money + 50000, economy.Money);
            Assert.Single(economy.Loans);
            Assert.Contains("Vorzeitig tilgen", Game.Ui);
            int forecast = economy.Forecast().Balance;
            Assert.True(forecast < 0);

            // The month's settlement books the forecast (the mayor's salary is paid from the treasury too).
            money = economy.Money;
            GameClock.Instance.Advance(30f);
            Assert.Equal(forecast, economy.LastMonth.Balance);
            Assert.True(economy.Money <= money + forecast);
            Assert.Equal(11, economy.Loans[0].monthsLeft);

            Game.Run("click Vorzeitig tilgen");
            Assert.Empty(economy.Loans);
            Assert.Contains("Darlehen bei der Stadtsparkasse abgelöst.", Game.Ui);
        }

        [Fact]
        public void AnsichtenShowsALayerWithItsLegendAndAusHidesIt()
        {
            NewCity();
            var heatmaps = HeatmapSystem.Instance;
            Game.Run("click Ansichten");
            Assert.Contains("UMWELT", Game.Ui);
            Game.Run("click Lärm", "frames 2");
            Assert.Equal("Lärm", heatmaps.Active.Name);
            Assert.Contains("ruhig", Game.Ui);
            Assert.True(UnityEngine.GameObject.Find("Heatmap").activeSelf);

            Game.Run("click Aus", "frames 2");
            Assert.Null(heatmaps.Active);
            Assert.False(UnityEngine.GameObject.Find("Heatmap")?.activeSelf ?? false);
            Assert.DoesNotContain("ruhig", Game.Ui);
            Game.Run("key h");
            Assert.DoesNotContain("UMWELT", Game.Ui);
        }
    }

    /// <summary>The scenario "Pleitestadt Brückhafen", built once: a town with roads, a bus line, research
    /// buildings and traffic. The calendar is paused with the top bar's button; tests advance it themselves.</summary>
    public class ScenarioTown
    {
        public ScenarioTown()
        {
            Game.Start();
            Game.Run("click Spielen", "click Szenarien", "click Pleitestadt", "click Weiter: Charakter erstellen",
                "click Stadt gründen", "seconds 5", "click Los geht's", "click II");
        }
    }

    /// <summary>Transit, traffic and people, and progress in the scenario town.</summary>
    public class ScenarioCityLifeTests : IClassFixture<ScenarioTown>
    {
        [Fact]
        public void LineToolMakesABusLineThatRunsAndTheLinienPanelSteersIt()
        {
            var transit = TransitSystem.Instance;
            int lines = transit.Lines.Count;
            // Space closes a celebration window that another test's new day may have opened.
            Game.Run("key space", "seconds 1", "click Nahverkehr", "click Bus & Tram", "click Buslinie",
                "point -324 50", "lmb", "point 226 150", "lmb", "key enter");
            Assert.Equal(lines + 1, transit.Lines.Count);
            TransitLine line = transit.Lines[^1];
            Assert.Equal(2, line.Stops.Count);
            Assert.Equal(TransitMode.Bus, line.Mode);

            Game.Run("key escape", "click Linien");
            Assert.Contains(line.Name + "  ·  2 Halte", Game.Ui);
            Game.Run("seconds 3");
            Assert.Contains(UnityEngine.Object.FindObjectsByType<UnityEngine.Transform>(UnityEngine.FindObjectsSortMode.None),
                t => t.name == "Bus" && t.gameObject.activeInHierarchy);

            // The panel's buttons act on the first line shown.
            TransitLine first = transit.Lines[0];
            Game.Run("click Nachts: halber Takt", "click +");
            Assert.False(first.NightService);
            Assert.True(first.Takt > 0f);
            Assert.Contains("Nötige Fahrzeuge", Game.Ui);
            Game.Run("click Linie auflösen");
            Assert.False(transit.HasLine(first));
            Assert.Equal(lines, transit.Lines.Count);
        }

        [Fact]
        public void CarsDriveIncidentsAreAnsweredAndTheShopsKeepTheirGoods()
        {
            var traffic = Game.Find<TrafficSystem>();
            var emergency = Game.Find<EmergencyServices>();
            var goods = Game.Find<GoodsSystem>();
            GameClock.Instance.Advance(1f);
            Game.Run("seconds 10");
            Assert.True(traffic.CarCount > 0, "cars");
            Assert.True(Game.Find<PedestrianSystem>().PeopleCount > 0, "people");
            Assert.True(goods.TotalShops > 0 && goods.DemandPerDay > 0, "shops");
            Assert.True(goods.TrucksOnRoad > 0, "trucks");
            // The mayor steps onto the road right in front of a car near a hospital: the ambulance answers and
            // drives him there, and he is discharged.
            var mayor = Game.Find<MayorController>();
            var near = new List<TrafficSystem.VehicleSound>();
            for (int i = 0; i < 30 && !mayor.Downed; i++)
            {
                near.Clear();
                traffic.CollectSounds(CityStats.First(BuildingRole.Krankenhaus).transform.position, 250f, near);
                var car = near.Find(v => !v.Emergency && !v.Truck && v.Speed > 10f);
                if (car.Transform != null) mayor.Teleport(car.Transform.position + car.Transform.forward * 2f);
                Game.Run("frames 2");
            }
            Assert.True(mayor.Downed, "hit");
            // An emergency vehicle waits behind any wreck on its way until that wreck's job is closed, which the
            // game does within 600 s: so the wait goes up to that bound and the drive.
            for (int i = 0; i < 130 && mayor.Downed; i++) Game.Run("seconds 5");
            Assert.True(emergency.AverageResponse > 0f, "response");
            Assert.Equal("Aus dem Krankenhaus entlassen", MayorLife.Instance.Activity);

            // Households move away every day; their lorries stay within the moving-lorry allowance, so the
            // goods still go out and no shop runs dry.
            GameClock.Instance.Advance(12f);
            Assert.Equal(goods.TotalShops, goods.SuppliedShops);
        }

        [Fact]
        public void CitizensDriveTheirTripsAndTheBuergerPanelCountsTheParkedCars()
        {
            var parking = ParkingSystem.Instance;
            GameClock.Instance.Advance(1.1f);   // the next hour: the citizens set out, those with a car by car
            Game.Run("key space", "seconds 2");
            Assert.True(parking.ParkedNow > 0);
            Game.Run("click Bürger", "seconds 1");
            var lines = Game.Ui.Split('\n').Select(l => l.Trim()).ToList();
            Assert.True(int.Parse(lines[lines.IndexOf("Geparkte Autos / Parksuche heute") + 1].Split(' ')[0]) > 0);
        }

        [Fact]
        public void NewTierIsCelebratedWithItsGrantAndResearchAdvances()
        {
            var milestones = MilestoneSystem.Instance;
            var economy = Game.Find<CityEconomy>();
            int tier = milestones.Reached;
            MilestoneSystem.Milestone next = milestones.Next;
            int money = economy.Money;
            GameClock.Instance.Advance(1f);
            Game.Run("frames 2");
            Assert.Equal(tier + 1, milestones.Reached);
            Assert.Contains("NEUE STADTSTUFE ERREICHT", Game.Ui);
            Assert.Equal(money + next.Grant, economy.Money);
            Game.Run("click Weiter bauen", "seconds 1");
            Assert.DoesNotContain("NEUE STADTSTUFE ERREICHT", Game.Ui);

            var research = ResearchSystem.Instance;
            Game.Run("click Entwicklung", "click Erforschen");
            Assert.Equal(ResearchSystem.Elektrobusse, research.Current);
            Assert.Contains("Aktuell", Game.Ui);
            Assert.True(research.PointsPerMonth > 0f);
            GameClock.Instance.Advance(10f);
            Assert.True(research.Progress > 0f);
        }
    }
}
