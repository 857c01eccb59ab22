using System.Linq;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Zoning;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace QuaveLor.Tests
{
    public class ZProbe
    {
        private readonly ITestOutputHelper o;
        public ZProbe(ITestOutputHelper o) { this.o = o; }
        string F(string ui) => string.Join(" | ", ui.Split('\n').Where(l => l.Contains("Nicht") || l.Contains("Zelle") || l.Contains("Siedlung") || l.Contains("Rückg") || l.Contains("Wohngebiet")));

        [Fact]
        public void Probe()
        {
            Game.Start();
            Game.Run("click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3",
                "key digit1", "click Stadtstra", "point -60 0", "lmb", "frames 2", "point 60 0", "lmb", "frames 2", "key escape");
            var map = Game.Find<ZoneMap>();
            var zt = Game.Find<ZoneTool>();
            Game.Run("key digit2", "click Wohngebiet leicht", "key t", "key t", "point 0 10", "frames 2");
            o.WriteLine("zone: mode " + zt.Mode + " " + zt.Status + " | " + F(Game.Ui));
            Game.Run("lmb", "frames 2");
            o.WriteLine($"after: {F(Game.Ui)}");
            o.WriteLine($"cells: {map.All.Count()} zoned {map.All.Count(c => c.Zone != ZoneType.Keine)}");
            var growth = Game.Find<ZoneGrowth>();
            Game.Run("click 3×");
            for (int i = 0; i < 8; i++)
            {
                Game.Run("seconds 10");
                o.WriteLine($"day {GameClock.Instance.ElapsedDays:0.0} n={CityStats.Buildings.Count} pop={CityStats.Population} blocked={growth.BlockedByUtilities} | {F(Game.Ui)}");
            }
        }
    }
}
