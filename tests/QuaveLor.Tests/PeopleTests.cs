using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Politics;
using QuaveLor.UI;
using QuaveLor.World;
using UnityEngine;
using Xunit;

namespace QuaveLor.Tests
{
    /// <summary>The scenario town "Stillstand in Steinfeld", built once for the people tests.</summary>
    public sealed class PeopleTown
    {
        public PeopleTown()
        {
            Game.Start();
            Game.Run("click Spielen", "click Szenarien", "click Weiter: Charakter erstellen", "click Stadt gründen",
                "seconds 3", "click Los geht");
        }
    }

    public class PeopleTests : IClassFixture<PeopleTown>
    {
        private static readonly CultureInfo German = new CultureInfo("de-DE");

        private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>The text shown after <paramref name="label"/>, looked up below <paramref name="section"/>.</summary>
        private static string Value(string section, string label)
        {
            var lines = Game.Ui.Split('\n').Select(l => l.Trim()).ToList();
            int i = lines.IndexOf(label, lines.IndexOf(section) + 1);
            return lines[i + 1];
        }

        private static void Days(float days)
        {
            GameClock.Instance.Advance(days);
            Game.Run("frames 2");
        }

        /// <summary>Closes the pause menu and the inspector, so each test starts on the open city.</summary>
        private static void Calm()
        {
            Game.Find<InfoInspector>().Close();
            if (Game.Ui.Contains("[Weiterspielen]")) Game.Run("click Weiterspielen");
        }

        /// <summary>Builds and finishes <paramref name="def"/> on a free lot near children without a school seat.</summary>
        private static PlacedBuilding Place(CitizenSystem cs, BuildingDefinition def)
        {
            var tool = Game.Find<BuildTool>();
            foreach (var home in cs.Homes.Where(h => cs.ResidentsOf(h).Any(c => c.NeedsSchool && c.School == null)))
                for (int i = 0; i < 16; i++)
                {
                    Vector3 p = home.transform.position + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * (20f + i / 8 * 20f);
                    if (tool.TryPlaceAt(def, p) != null) continue;
                    tool.LastPlaced.GetComponent<ConstructionSite>().SetProgress(1f);
                    return tool.LastPlaced;
                }
            throw new InvalidOperationException("no lot for " + def.name);
        }

        private static void Click(Vector3 p) => Game.Run($"point {F(p.x)} {F(p.z)}", "lmb", "frames 2");

        [Fact]
        public void CitizensMoveInWorkLearnAgeAndComeBackFromASave()
        {
            var cs = Game.Find<CitizenSystem>();
            // The finished homes filled up, and the adults found work as they moved in (day 0).
            Assert.True(cs.All.Count > 10000, cs.All.Count + " people");
            Assert.All(cs.Homes, h => Assert.InRange(cs.Occupants(h), 0, h.Definition.residents));
            Assert.True(cs.All.Count(c => c.Work != null && c.JobSince == 0) > cs.Adults * 0.6f, "jobs taken on moving in");
            Calm();
            Game.Run("click Bürger");
            Assert.Equal(cs.All.Count.ToString("N0", German), Value("BEVÖLKERUNG", "Einwohner"));
            Assert.Equal(cs.Employed.ToString("N0", German), Value("ARBEIT", "Mit Job"));

            // A new school takes in children without a seat, and the panel shows it.
            Game.Find<CityEconomy>().Add(100000);
            int without = cs.PupilsWithoutSeat;
            var school = Place(cs, Game.Find<SaveSystem>().Definitions.First(d => d.name == "Grundschule"));
            Game.Run("frames 2");
            Days(1f);
            Assert.True(cs.StudentsAt(school) > 0);
            Assert.True(cs.PupilsWithoutSeat < without);
            Game.Run("seconds 1");
            Assert.Equal(cs.PupilsWithoutSeat.ToString("N0", German), Value("BILDUNG", "Ohne Platz"));
            Assert.Equal(cs.All.Count.ToString("N0", German), Value("BEVÖLKERUNG", "Einwohner"));

            // On a birthday a 66-year-old worker retires and leaves the job; a 5-year-old starts school.
            int today = (int)GameClock.Instance.ElapsedDays;
            int Until(Citizen c) => ((-(today + c.Id * 97)) % LifeCycleSystem.DaysPerYear + LifeCycleSystem.DaysPerYear) % LifeCycleSystem.DaysPerYear;
            var retiree = cs.All.Where(c => c.Age == 66 && c.Stage == LifeStage.Erwachsener && c.Work != null && Until(c) > 0)
                .OrderBy(Until).First();
            var pupil = cs.All.Where(c => c.Age == 5 && c.Stage == LifeStage.Kitakind && Until(c) > 0).OrderBy(Until).First();
            Days(Math.Max(Until(retiree), Until(pupil)) + 0.1f);
            Assert.Equal(LifeStage.Rentner, retiree.Stage);
            Assert.Null(retiree.Work);
            Assert.Equal(LifeStage.Schulkind, pupil.Stage);

            // A save keeps everyone: after a household leaves, loading brings it back as it was.
            string People() => string.Join("|", cs.All.OrderBy(c => c.Id).Select(c => $"{c.Id} {c.FullName} {c.Age} {c.Home?.transform.position} {c.Work?.transform.position} {c.PartnerId}"));
            string before = People();
            Assert.True(SaveSystem.Instance.Save("leute"));
            cs.RemoveHousehold(cs.Households[0][0].HouseholdId);
            Assert.NotEqual(before, People());
            Assert.True(SaveSystem.Instance.Load("leute"));
            Game.Run("frames 2");
            Assert.Equal(before, People());
        }

        [Fact]
        public void LawsPassTheCouncilAndTheYearlyElectionShowsItsResult()
        {
            var politics = PoliticsSystem.Instance;
            Calm();
            Game.Run("click Politik");
            Assert.Contains("Tempo 30 in der Stadt", Game.Ui);   // from Data/Gesetze.json
            Assert.Contains("BÜRGERGRUPPEN", Game.Ui);
            Assert.Contains("Familien (", Game.Ui);
            Game.Run("click Tempo 30");
            Assert.True(politics.IsActive("tempolimit"));
            Game.Run("click ✕", "click Rathaus");
            Assert.Contains("Stadtrat beschließt: Tempo 30 in der Stadt", Game.Ui);
            Assert.Contains("von 32 Sitzen", Game.Ui);
            Game.Run("click ✕");

            // The election is due this month: at the turn of the month the result overlay shows.
            var clock = GameClock.Instance;
            politics.Restore(politics.ActivePolicies.ToList(), clock.Year * 12 + clock.Month, false);
            Days(31.2f - clock.Day);
            Assert.Contains($"Kommunalwahl {clock.Year}", Game.Ui);
            Assert.Contains("Weiter regieren", Game.Ui);
            Game.Run("click Weiter regieren");
            Assert.DoesNotContain("Kommunalwahl", Game.Ui);
            Assert.Equal(1, clock.Speed);

            // A vote of no confidence ousts the mayor; the sandbox choice brings them back.
            politics.Oust("ssp", new Dictionary<string, float> { ["ssp"] = 0.6f, [PartySystem.PlayerPartyId] = 0.4f });
            Game.Run("frames 2");
            Assert.True(politics.Ousted);
            Assert.Contains("Misstrauensvotum im Stadtrat", Game.Ui);
            Assert.Contains("Als Bürger weiterleben", Game.Ui);
            Game.Run("click Weiterregieren (Sandkasten)");
            Assert.False(politics.Ousted);
        }

        [Fact]
        public void ALawsModifierReachesItsSystem()
        {
            var home = Game.Find<CitizenSystem>().Homes.First();
            Calm();
            Days(4f);   // a tier a day, and with the tier "Stadt" the law
            PoliticsSystem.Instance.SetActive("sozialwohnungen", false);   // not brought in by a council motion meanwhile
            int rent = HousingMarket.Instance.RentOf(home);
            Game.Run("click Politik", "click Sozialer Wohnungsbau");
            Assert.Contains("Wirkung: Mieten −8 %, Nachfrage Wohnen +5 %", Game.Ui);
            Assert.InRange(HousingMarket.Instance.RentOf(home), rent * 0.9f, rent * 0.94f);
            Game.Run("click ✕");
        }

        [Fact]
        public void ClickingAHomeOpensTheInspectorWithItsTabsPeopleAndActions()
        {
            var cs = Game.Find<CitizenSystem>();
            var inspector = Game.Find<InfoInspector>();
            Calm();
            Click(cs.Homes.First(h => cs.Occupants(h) > 3).transform.position);
            var home = inspector.SelectedBuilding;
            Assert.True(home != null && cs.Occupants(home) > 0);
            Assert.Contains("[Übersicht]", Game.Ui);
            Assert.Contains("[Wirtschaft]", Game.Ui);

            // Menschen: the residents; a name opens the person with their own tabs.
            Game.Run("click Menschen");
            Assert.Contains("WER HIER WOHNT", Game.Ui);
            var resident = cs.ResidentsOf(home)[0];
            Game.Run("click " + resident.FullName);
            Assert.Same(resident, inspector.SelectedPerson);
            Game.Run("click Leben");
            Assert.Contains("Wohnt in: " + home.Definition.displayName, Game.Ui);

            // Kamera hierhin moves the camera over the home.
            var cam = Camera.main.transform;
            float far = Vector3.Distance(cam.position, resident.Home.transform.position);
            Game.Run("click Kamera hierhin", "seconds 2");
            Assert.True(Vector3.Distance(cam.position, home.transform.position) < far);

            // Wirtschaft: buying the house makes the mayor its landlord, who may call in a broker.
            MayorLife.Instance.Earn(10000000);
            Game.Run("click Wohnt in: ", "click Wirtschaft", "click Haus kaufen");
            Assert.True(LandlordSystem.Instance.IsMayorOwned(home));
            Game.Run("click Makler beauftragen");
            Assert.True(LandlordSystem.Instance.OwnerOf(home).UseBroker);

            // A damaged house offers the repair (the panel shows it at its next refresh, every 0.5 s).
            home.Condition = 0.4f;
            Game.Run("click Übersicht", "seconds 1", "click Reparatur beauftragen – privat");
            Assert.True(DamageSystem.Instance.UnderRepair(home));

            // A household moving away frees a flat, which the mayor can rent.
            PlacedBuilding vacant = null;
            foreach (var h in cs.Homes.Where(h => h != home).Take(30))
            {
                Click(h.transform.position);
                vacant = inspector.SelectedBuilding;
                if (vacant != null && vacant != home && cs.Occupants(vacant) > 0) break;
            }
            cs.RemoveHousehold(cs.ResidentsOf(vacant)[0].HouseholdId);
            Game.Run("seconds 1");
            Assert.True(HousingMarket.Instance.FreeSpace(vacant) > 0);
            Game.Run("click Wirtschaft", "click Wohnung mieten");
            Assert.Same(vacant, MayorLife.Instance.Home);
        }

        [Fact]
        public void WeatherSnowNightCrimeNeighbourhoodsRepairAndAnimals()
        {
            var weather = WeatherSystem.Instance;
            var seasons = SeasonSystem.Instance;
            var layer = Terrain.activeTerrain.terrainData.terrainLayers[0];
            Vector4 summer = layer.diffuseRemapMax;

            // Snow: the top bar names it, roads get slower, the ground turns (SeasonSystem.Apply).
            // The clock stands still meanwhile, so a mild day of the random weather does not melt it first.
            Calm();
            int speed = GameClock.Instance.Speed;
            GameClock.Instance.SetSpeed(0);
            weather.ForceWeather("Schnee");
            seasons.SetSnow(1f);
            Game.Run("seconds 2");
            Assert.Contains("Schnee · ", Game.Ui);
            Assert.Contains("15 cm Schnee", Game.Ui);
            Assert.True(WeatherSystem.SpeedFactor < 0.8f);
            Assert.NotEqual(summer, layer.diffuseRemapMax);
            seasons.SetSnow(0f);
            Assert.Equal(summer, layer.diffuseRemapMax);
            GameClock.Instance.SetSpeed(speed);

            // Damage and repair: a commissioned repair restores the building within its days.
            var house = CityStats.Homes.Last();
            house.Condition = 0.5f;
            Game.Find<CityEconomy>().Add(200000);
            Assert.StartsWith("Reparatur beauftragt", DamageSystem.Instance.Commission(house, DamageSystem.Payer.Stadt));

            // Days pass: night falls, crimes happen, neighbourhoods form.
            bool dark = false;
            for (int h = 0; h < 24 * 11 && !dark; h++) { GameClock.Instance.Advance(1f / 24f); Game.Run("frames 1"); dark = DayNightCycle.Night > 0.5f; }
            Assert.True(dark);
            Days(DamageSystem.RepairDays(house) + 1f);
            Assert.True(house.Condition > 0.9f);
            Assert.False(DamageSystem.Instance.UnderRepair(house));
            Assert.NotEmpty(Game.Find<CrimeSystem>().Recent);
            Assert.True(Game.Find<CrimeSystem>().CrimeIndex > 0f);
            Assert.NotEmpty(NeighborhoodSystem.Instance.All);
            Assert.NotNull(NeighborhoodSystem.Instance.At(CityStats.Homes[0].transform.position));

            // Wild animals roam outside the town.
            Assert.True(Game.Find<WildlifeSystem>().Animals > 0);
        }
    }
}
