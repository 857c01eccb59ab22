/*
 * Drives the game through Game.Start and Game.Run command scripts (clicks, keys, typed text, waits
 * in seconds or frames), then checks the UI text in Game.Ui and live scene objects. Four facts
 * cover the custom map setup, a scenario's loss and win, the walk view with its panels, shop and
 * dialogue, and the audio channels. Helpers find the map preview texture, start a scenario through
 * the menus, and ask whether a building stands in the city. Several tests stop the clock with
 * SetSpeed(0) and then move it only through Restore, so the checks see a fixed state.
 */
using System.Linq;
using QuaveLor.Audio;
using QuaveLor.Building;
using QuaveLor.Cameras;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using QuaveLor.World;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace QuaveLor.Tests
{
    /// <summary>Custom map, scenarios, walk mode, sound and music.</summary>
    public class WorldStartTests
    {
        /// <summary>
        /// Searches every UIDocument's element tree for the first background texture whose name
        /// starts with "Vorschau". FirstOrDefault yields null if there is none, so a caller's
        /// GetPixels then throws instead of passing.
        /// </summary>
        static Texture2D MapPreview() =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .SelectMany(d => d.rootVisualElement.Query<VisualElement>().ToList())
                .Select(e => e.style.backgroundImage.value.texture)
                .FirstOrDefault(t => t != null && t.name.StartsWith("Vorschau"));

        /// <summary>
        /// The title goes into a click command, so it must be the text of the scenario's button;
        /// the remaining clicks and the four-second wait lead from the menu into the running city.
        /// </summary>
        static void StartScenario(string title)
        {
            Game.Start();
            Game.Run("click Spielen", "click Szenarien", "click " + title, "click Weiter: Charakter erstellen",
                "click Stadt gründen", "seconds 4", "click Los geht's");
        }

        /// <summary>
        /// Null entries in CityStats.Buildings are skipped before Definition is read; a building
        /// matches by its definition's name.
        /// </summary>
        static bool Built(string name) => CityStats.Buildings.Any(b => b != null && b.Definition.name == name);

        [Fact]
        public void CustomMapSlidersRedrawThePreviewAndTheCityIsBuiltOnIt()
        {
            Game.Start();
            Game.Run("click Spielen", "click Selbst definieren");
            // The pixels are taken before the slider moves, so the later inequality shows that the
            // preview was redrawn.
            Color[] before = MapPreview().GetPixels();
            Game.Run("click Meer", "type 0.95", "seconds 0.5");
            Assert.Contains("Meer: 0.95", Game.Ui);
            Assert.NotEqual(before, MapPreview().GetPixels());
            Game.Run("click Neu würfeln", "click Insel");
            // The trailing newline makes this match only a line that reads exactly "Zufallszahl:
            // 0"; a seed such as 0123 would not trip it.
            Assert.DoesNotContain("Zufallszahl: 0\n", Game.Ui);
            Assert.Contains("[x] Insel", Game.Ui);
            // Taken after Insel is ticked, this preview is later compared with one generated
            // afresh from the founded map's settings.
            Color[] island = MapPreview().GetPixels();
            Game.Run("click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3");
            Assert.True(MapGenerator.Current.island);
            Assert.Equal(0.95f, MapGenerator.Current.sea);
            // The terrain is the previewed map: sea at the rim, land in the middle, as the preview's corner and centre.
            Terrain t = Terrain.activeTerrain;
            // SampleHeight is relative to the terrain, so the terrain's y is added to get world
            // height. A corner below 0 shows that the rim is under water.
            float rim = t.SampleHeight(new Vector3(-1450f, 0f, -1450f)) + t.transform.position.y;
            Assert.True(rim < 0f, "rim " + rim);
            // A size-160 preview rebuilt from MapGenerator.Current must match the menu preview
            // pixel for pixel, so the same settings give the same map.
            Assert.Equal(island, MapGenerator.Preview(MapGenerator.Current, 160).GetPixels());
        }

        [Fact]
        public void ScenarioBuildsItsTownShowsItsGoalsAndEndsInWinOrLoss()
        {
            StartScenario("Pleitestadt Brückhafen");
            var scenarios = ScenarioSystem.Instance;
            Assert.Equal("pleite", scenarios.Active.Id);
            // More than 20 road segments right after the start show that the scenario's town was
            // built in advance.
            Assert.True(RoadGraph.Instance.Segments.Count > 20);
            foreach (string landmark in new[] { "Rathaus", "Krankenhaus", "Universitaet", "Stadion", "Theater" })
                Assert.True(Built(landmark), landmark);
            Assert.Contains("Kontostand mindestens 150.000 €", Game.Ui);
            Assert.Contains("Noch 1080 Tage", Game.Ui);

            // Lost by its rule: the treasury far in the red.
            var economy = Game.Find<CityEconomy>();
            var clock = GameClock.Instance;
            // With the speed at 0, only the Restore calls below move time.
            clock.SetSpeed(0);
            // The treasury becomes -200000 and the three other values become 5; passing
            // economy.RoadMaintenance keeps that value unchanged.
            economy.Restore(-200000, 5, 5, 5, economy.RoadMaintenance);
            // Adding one elapsed day, followed by one frame, is what brings up the failure screen.
            clock.Restore(2, 1, 2026, 8f, clock.ElapsedDays + 1);
            Game.Run("frames 1");
            Assert.Contains("Szenario gescheitert", Game.Ui);
            Assert.Contains("[Hauptmenü]", Game.Ui);
            // Neu versuchen restarts the scenario, so the economy and clock are fetched again
            // below instead of reusing the old references.
            Game.Run("click Neu versuchen", "seconds 4", "click Los geht's");
            Assert.Equal("pleite", ScenarioSystem.Instance.Active.Id);
            Assert.DoesNotContain("Szenario gescheitert", Game.Ui);

            // Won: every goal held for 30 days.
            economy = Game.Find<CityEconomy>();
            clock = GameClock.Instance;
            clock.SetSpeed(0);
            // 400000 lies above the 150.000 € goal, and every goal is asserted Met before any time
            // passes.
            economy.Restore(400000, 25, 25, 25, economy.RoadMaintenance);
            Assert.All(ScenarioSystem.Instance.Active.Goals, g => Assert.True(g.Met, g.Text));
            double day = clock.ElapsedDays;
            clock.Restore(2, 1, 2026, 8f, day + 1);
            clock.Restore(3, 1, 2026, 8f, day + 2);
            // After two single-day steps with all goals met, the UI shows 29 of the 30 days still
            // to hold.
            Assert.Contains("noch 29 Tage halten", Game.Ui);
            // Jumping to 31 days past the start covers the rest of the hold; the frame that
            // follows lets the win screen appear.
            clock.Restore(2, 2, 2026, 8f, day + 31);
            Game.Run("frames 1");
            Assert.Contains("Szenario geschafft!", Game.Ui);
            // A won scenario offers no retry, only the way back to the menu.
            Assert.DoesNotContain("[Neu versuchen]", Game.Ui);
            Game.Run("click Hauptmenü", "frames 2");
            Assert.Equal("Hauptmenue", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void WalkModeMovesTheMayorAndItsPanelsBlockTheCamera()
        {
            StartScenario("Stillstand in Steinfeld");
            var view = Game.Find<ViewModeManager>();
            var build = Game.Find<BuildCameraController>();
            var mayor = Game.Find<MayorController>();
            Transform cam = Camera.main.transform;

            // Build view: it looks at the ground; W/A/S/D pan, the wheel zooms.
            Vector3 focus = build.Focus;
            // Taking world ground height the same way, the focus must lie within 1 m of the
            // terrain surface.
            Assert.InRange(focus.y - Terrain.activeTerrain.SampleHeight(focus) - Terrain.activeTerrain.transform.position.y, -1f, 1f);
            Game.Run("hold d", "seconds 1", "release d");
            Assert.True(build.Focus.x - focus.x > 20f);
            float far = Vector3.Distance(cam.position, build.Focus);
            // The wheel is set for one frame and then reset to 0, so the zoom stops; the camera
            // must end more than 5 m closer.
            EngineHost.Scroll(1f);
            Game.Run("frames 1");
            EngineHost.Scroll(0f);
            Assert.True(Vector3.Distance(cam.position, build.Focus) < far - 5f);

            // Walk view: the mayor walks, the camera follows, the needs gauge shows.
            Game.Run("key tab", "seconds 1");
            Assert.Equal(ViewMode.Walk, view.Mode);
            Assert.Contains("Hunger", Game.Ui);
            Vector3 start = mayor.transform.position;
            Game.Run("hold w", "seconds 2", "release w", "seconds 0.5");
            Assert.True(Vector3.Distance(start, mayor.transform.position) > 2f);
            // A distance of 4 to 9 m from the mayor shows that the camera followed him.
            Assert.InRange(Vector3.Distance(cam.position, mayor.transform.position), 4f, 9f);
            // Past 09:00 on a workday: in the walk view the mayor stays where he was walked.
            Vector3 walked = mayor.transform.position;
            GameClock.Instance.Advance(1.5f);
            Game.Run("frames 1");
            // After the clock advance, the mayor must stay within 0.5 m of where he was walked.
            Assert.True(Vector3.Distance(walked, mayor.transform.position) < 0.5f);

            // Phone and map block the camera until closed.
            Game.Run("key h", "click Wohnen");
            Assert.True(ThirdPersonCamera.InputBlocked);
            Assert.Contains("HÄUSER ZU KAUFEN", Game.Ui);
            Quaternion look = cam.rotation;
            // Mouse moves while input is blocked must leave the camera rotation exactly unchanged.
            Game.Run("mouse 300 300", "mouse 900 600");
            Assert.Equal(look, cam.rotation);
            Game.Run("key h");
            Assert.False(ThirdPersonCamera.InputBlocked);
            Game.Run("key m", "type gewerbe", "frames 2");
            Assert.True(ThirdPersonCamera.InputBlocked);
            Assert.Contains("Kein Marker gesetzt", Game.Ui);
            // The map search for "gewerbe" must not report Nichts gefunden.
            Assert.DoesNotContain("Nichts gefunden", Game.Ui);
            Game.Run("key escape");
            Assert.False(ThirdPersonCamera.InputBlocked);

            // E at a shop enters it, E at its door leaves; F eats out.
            PlacedBuilding shop = CityStats.Buildings.First(ShopVisit.Enterable);
            // The point lies half the footprint depth plus 1 m behind the shop's centre along its
            // forward axis; a depth of 8 m gives 5 m. Facing along shop.transform.forward then
            // faces the shop.
            Vector3 front = shop.transform.position - shop.transform.forward * (shop.Definition.FootprintMeters.y * 0.5f + 1f);
            // Set 0.1 m above the ground so the teleported mayor does not start inside the
            // terrain.
            front.y = RoadCurve.Ground(front) + 0.1f;
            mayor.transform.rotation = Quaternion.LookRotation(shop.transform.forward);
            mayor.Teleport(front);
            Game.Run("frames 2");
            Assert.Contains("E = betreten", Game.Ui);
            int wallet = MayorLife.Instance.Wallet;
            Game.Run("key f");
            // F takes exactly 14 from the wallet.
            Assert.Equal(wallet - 14, MayorLife.Instance.Wallet);
            Game.Run("key e", "frames 2");
            Assert.True(ShopVisit.Instance.Inside);
            // Inside: a basket at the entrance, a product from the first shelf, paid at the till.
            Vector3 room = mayor.transform.position - new Vector3(0f, 0f, -4.3f);
            foreach (Vector3 spot in new[] { new Vector3(-4.9f, 0f, -4.5f), new Vector3(-3.3f, 0f, -1.75f), new Vector3(4f, 0f, -4.9f) })
            {
                mayor.Teleport(room + spot);
                // Two frames let the spot register before E is pressed; the three spots are
                // basket, shelf and till, in that order.
                Game.Run("frames 2", "key e");
            }
            Assert.Contains("Bezahlt:", Game.Ui);
            // room + (0, 0, -4.3) is the position the mayor had right after entering, so E there
            // leaves the shop.
            mayor.Teleport(room + new Vector3(0f, 0f, -4.3f));
            Game.Run("frames 2", "key e", "frames 2");
            Assert.False(ShopVisit.Instance.Inside);
            // The same E also greets a passer-by who happens to stand at the door.
            if (DialogueSystem.IsOpen) Game.Run("key escape");

            // E beside a citizen opens the dialogue, which blocks the camera; Esc ends it.
            var people = Game.Find<PedestrianSystem>();
            // The chosen walker has a citizen and is its own nearest match from a point 1 m to its
            // right within 3.5 m, so the mayor placed there addresses that walker.
            var walker = people.Walkers.First(w => w.Citizen != null && people.FindNearest(w.Transform.position + Vector3.right, 3.5f) == w);
            mayor.Teleport(walker.Transform.position + Vector3.right);
            Game.Run("frames 1");
            Assert.Contains("ansprechen", Game.Ui);
            Game.Run("key e");
            Assert.True(DialogueSystem.IsOpen);
            Assert.True(ThirdPersonCamera.InputBlocked);
            Game.Run("key escape");
            Assert.False(DialogueSystem.IsOpen);
            Assert.False(ThirdPersonCamera.InputBlocked);

            // Tab back: the build view centred on the mayor; a save and reload keep its focus.
            Game.Run("key tab", "seconds 1");
            Assert.Equal(ViewMode.Build, view.Mode);
            Vector3 m = mayor.transform.position;
            // Only x and z are compared: the build focus must sit within 1 m of the mayor on the
            // ground plane.
            Assert.True(Vector2.Distance(new Vector2(build.Focus.x, build.Focus.z), new Vector2(m.x, m.z)) < 1f);
            Vector3 saved = build.Focus;
            Game.Run("key f5", "hold a", "seconds 1", "release a");
            // Panning after F5 must move the focus over 20 m, so restoring it after F9 proves more
            // than no movement.
            Assert.True(Vector3.Distance(saved, build.Focus) > 20f);
            Game.Run("key f9", "frames 2");
            Assert.True(Vector3.Distance(saved, build.Focus) < 0.5f);
        }

        [Fact]
        public void SoundsFollowTheTimeOfDayAndEachChannelsVolume()
        {
            StartScenario("Stillstand in Steinfeld");
            Game.Run("click Haushalt");
            Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None),
                s => s.gameObject.name == "Oberflaechen-Sounds" && s.isPlaying);

            // Night before the first piece starts: the night piece plays.
            GameClock.Instance.SetSpeed(0);
            GameClock.Instance.Restore(1, 1, 2026, 23f, GameClock.Instance.ElapsedDays);
            AudioSource music = null;
            // The pieces are composed in the background: wait (in game time) until one plays, then for its fade-in.
            for (int i = 0; i < 120 && music == null; i++)
            {
                Game.Run("seconds 0.5");
                music = Game.Find<MusicSystem>().GetComponents<AudioSource>().FirstOrDefault(s => s.isPlaying && s.clip.name.StartsWith("Musik"));
            }
            Game.Run("seconds 3");
            Assert.Equal("Musik Nacht", music.clip.name);
            // The playing volume is the music channel's setting times 0.55, compared to three
            // decimals.
            Assert.Equal(GameSettings.Volume("Musik") * 0.55f, music.volume, 3);
            // First throws if no source carries the city murmur clip.
            AudioSource murmur = Game.Find<SoundSystem>().GetComponents<AudioSource>().First(s => s.clip == Synth.CityMurmur);
            Assert.True(murmur.isPlaying && murmur.volume > 0.01f);

            // GameSettings.Data outlives this test, so the old values are saved and restored in
            // finally even when an assertion fails.
            float musicVolume = GameSettings.Data.musicVolume, ambienceVolume = GameSettings.Data.ambienceVolume;
            try
            {
                GameSettings.Data.musicVolume = 0.2f;
                GameSettings.Data.ambienceVolume = 0f;
                Game.Run("seconds 3");
                Assert.Equal(GameSettings.Volume("Musik") * 0.55f, music.volume, 3);
                // With the ambience channel at 0, the murmur source must stop playing, not only
                // fall silent.
                Assert.False(murmur.isPlaying);
            }
            finally
            {
                GameSettings.Data.musicVolume = musicVolume;
                GameSettings.Data.ambienceVolume = ambienceVolume;
            }
        }
    }
}
