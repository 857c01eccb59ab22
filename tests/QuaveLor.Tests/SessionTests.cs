/*
 * Drives the game through its scripted input runner (Game.Run commands such as click, type, key,
 * seconds and frames) and checks the resulting UI text, active scene, component state and save
 * files. Tests start with Game.Start, and many run the NewCity script to reach a founded city.
 * They then read state through Game.Find, GameSettings.Data, GameClock.Instance and JSON read back
 * from SaveSystem.Folder. The helpers search every live UIDocument, so lookups by caption see
 * whichever panels are open at that moment. Settings files, save files and static flags outlive
 * each test, so some tests restore them before ending.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AdvancedPeopleSystem;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Roads;
using QuaveLor.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace QuaveLor.Tests
{
    /// <summary>Character, settings, saves, pause menu, top bar and clock.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Goes from the main menu through character creation with its preset choices to founding a
        /// city, then lets three seconds run before the test inspects it.
        /// </summary>
        static readonly string[] NewCity = { "click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3" };

        /// <summary>
        /// Flattens the tree of every UIDocument in the scene and skips documents without a root.
        /// FindObjectsByType is unsorted, so when captions repeat, the First-based lookups below
        /// depend on that order.
        /// </summary>
        static IEnumerable<VisualElement> Elements() =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Where(d => d.rootVisualElement != null)
                .SelectMany(d => d.rootVisualElement.Query<VisualElement>().ToList());

        /// <summary>The row a caption sits in (a setting, a save slot's name).</summary>
        static VisualElement Row(string caption) =>
            Elements().First(e => e is Label l && l.text == caption).parent;

        /// <summary>
        /// First throws InvalidOperationException if the row has no button with exactly this text.
        /// </summary>
        static Button ButtonIn(VisualElement row, string text) =>
            row.Query<Button>().ToList().First(b => b.text == text);

        /// <summary>A user's click on this very button (the player's "click" takes the first match only).</summary>
        static void Press(Button b)
        {
            // Reflection calls Button's non-public InvokeClicked, which fires the click handlers
            // of this exact button. That matters when several slots carry a button with the same
            // text. One frame then runs so the UI can react.
            typeof(Button).GetMethod("InvokeClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b, null);
            Game.Run("frames 1");
        }

        /// <summary>
        /// A slot name maps to name + ".json" in the save folder, for example "Testburg" becomes
        /// Testburg.json.
        /// </summary>
        static string SaveFile(string name) => Path.Combine(SaveSystem.Folder, name + ".json");

        static SaveGame ReadSave(string name) => JsonUtility.FromJson<SaveGame>(File.ReadAllText(SaveFile(name)));

        [Fact]
        public void CharacterReachesTheMayorAndTheSave()
        {
            Game.Start();
            // The random choice must fill the single name field with some non-empty text.
            Game.Run("click Spielen", "click Weiter: Charakter erstellen", "click Zufällig");
            Assert.False(string.IsNullOrEmpty(Elements().OfType<TextField>().Single().value));
            Game.Run("type Erika Muster", "click Frau", "click ▶");
            // The sliders are set directly rather than dragged. This changes the profile without
            // pointer input.
            Elements().OfType<Slider>().First(s => s.label == "Hautfarbe").value = 0.25f;
            Elements().OfType<Slider>().First(s => s.label == "Größe").value = 1f;
            // The single ▶ press leaves the option counter at 2 of 8.
            Assert.Contains("2 / 8", Game.Ui);
            Game.Run("click Stadt gründen", "seconds 3");

            // The mayor's figure is the child object named "Figur", which carries the
            // CharacterCustomization.
            var figure = Game.Find<MayorAppearance>().transform.Find("Figur").GetComponent<CharacterCustomization>();
            Assert.Equal("Female", figure.Settings.name);
            Assert.Equal(1, figure.GetElementIndex(CharacterElementType.Hair));
            // -1 means the female figure has no beard element.
            Assert.Equal(-1, figure.GetElementIndex(CharacterElementType.Beard));
            // The expected red channel comes from the same CharacterLook.Skin mapping and is
            // compared to four decimal places.
            Assert.Equal(CharacterLook.Skin(0.25f).r, figure.GetBodyColor(BodyColorPart.Skin).r, 4);
            // A size slider at its value of 1 gives a figure height of 0.06.
            Assert.Equal(0.06f, figure.height, 4);

            Game.Run("key f5");
            // F5 writes the quicksave, and the profile is read back from that file, not from
            // memory.
            CharacterProfile saved = ReadSave(SaveSystem.QuickSave).character;
            Assert.Equal("Erika Muster", saved.name);
            Assert.True(saved.female);
            // Blanking the in-memory profile proves that F9 restores the name from the quicksave.
            GameStart.Character = new CharacterProfile();
            Game.Run("key f9");
            Assert.Equal("Erika Muster", GameStart.Character.name);
        }

        [Fact]
        public void OptionsWriteTheSettingsKeepThemAndRestoreDefaults()
        {
            Game.Start();
            Game.Run("click Einstellungen", "click Allgemein");
            // The last button in each of the three rows selects dollars, the 12-hour clock and
            // non-metric units, as the sample line and the later asserts show.
            foreach (string choice in new[] { "Währung", "Uhrzeit", "Maßeinheiten" })
                Press(Row(choice).Query<Button>().ToList().Last());
            Assert.Equal(Currency.Dollar, GameSettings.Data.currency);
            Assert.Contains("Beispiel: 1.250 $ · 0,9 mi · 6:30 PM", Game.Ui);
            Game.Run("click Grafik");
            // The slider writes to GameSettings at once, without a confirm step.
            Row("Sichtfeld (FOV)").Q<Slider>().value = 80f;
            Assert.Equal(80f, GameSettings.Data.fieldOfView);
            Assert.Contains("80°", Game.Ui);
            Game.Run("click Fertig");
            // The main menu button is present and the pause menu's is absent, so closing the
            // options returned to the main menu.
            Assert.Contains("[Spielen]", Game.Ui);
            Assert.DoesNotContain("Weiterspielen", Game.Ui);

            // The next start reads settings.json afresh.
            typeof(GameSettings).GetField("data", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // With the cached data cleared, this start must load everything from settings.json.
            Game.Start();
            Assert.Equal(Currency.Dollar, GameSettings.Data.currency);
            Assert.Equal(80f, GameSettings.Data.fieldOfView);
            Assert.False(GameSettings.Data.metric);
            // 18.5 hours is 18:30, shown as 6:30 PM in the 12-hour format.
            Assert.Equal("6:30 PM", GameSettings.ClockText(18.5f));

            Game.Run("click Einstellungen", "click Standard wiederherstellen");
            // Restoring defaults waits for confirmation, so the currency is unchanged until
            // "Wirklich".
            Assert.Equal(Currency.Dollar, GameSettings.Data.currency);
            Game.Run("click Wirklich");
            Assert.Equal(Currency.Euro, GameSettings.Data.currency);
            Assert.Equal(60f, GameSettings.Data.fieldOfView);
            Game.Run("click Fertig");
            // The defaults give euros, metric units (1500 m shown as 1,5 km) and the 24-hour
            // clock.
            Assert.Equal("1.250 € · 1,5 km · 18:30",
                GameSettings.Money(1250) + " · " + GameSettings.Distance(1500) + " · " + GameSettings.ClockText(18.5f));

            // A close callback that reopens the options leaves them open and shown.
            PauseMenu.Instance.OpenOptions(() => PauseMenu.Instance.OpenOptions(null));
            // The first Fertig runs the close callback, and that callback opens the options again.
            Game.Run("click Fertig");
            Assert.True(PauseMenu.IsOpen);
            Assert.Contains("[Fertig]", Game.Ui);
            Game.Run("click Fertig");
            Assert.False(PauseMenu.IsOpen);
        }

        /// <summary>Also "save and reload brings the same city back".</summary>
        [Fact]
        public void MainMenuLoadsAndDeletesSaves()
        {
            Game.Start();
            Game.Run(NewCity);
            // The road tool is picked, two left clicks at 0 and 120 lay a segment, and a right
            // click ends the drawing.
            Game.Run("click Verkehr", "click Stadtstraße", "frames 2", "point 0 0", "frames 2", "lmb", "point 120 0", "frames 2", "lmb", "frames 2", "rmb");
            var graph = Game.Find<RoadGraph>();
            int segments = graph.Segments.Count;
            Assert.True(segments > 0);
            int money = Game.Find<CityEconomy>().Money;
            // The first Esc leaves the road tool.
            while (!PauseMenu.IsOpen) Game.Run("key escape");
            Game.Run("click Speichern", "type Wegwerf", "click Speichern");
            Game.Run("type Testburg", "click Speichern");
            // The date and the terrain height at (400, 400) are recorded so the reload can be
            // compared with them.
            string date = GameClock.Instance.DateText;
            float height = Terrain.activeTerrain.SampleHeight(new Vector3(400f, 0f, 400f));
            Game.Run("key escape", "click Hauptmenü", "click Ohne Speichern zum Hauptmenü", "click Laden");
            Assert.Equal("Hauptmenue", SceneManager.GetActiveScene().name);
            Assert.Contains("Testburg", Game.Ui);

            // Row gives the label's parent, and its parent holds the slot's buttons. Press hits
            // this slot's Löschen, not the first one in the list.
            Press(ButtonIn(Row("Wegwerf").parent, "Löschen"));
            Assert.False(File.Exists(SaveFile("Wegwerf")));
            Assert.DoesNotContain("Wegwerf", Game.Ui);

            Press(ButtonIn(Row("Testburg").parent, "Laden"));
            // Two seconds let the city scene load before it is checked.
            Game.Run("seconds 2");
            Assert.Equal("Stadt", SceneManager.GetActiveScene().name);
            Assert.Equal(segments, Game.Find<RoadGraph>().Segments.Count);
            Assert.Equal(money, Game.Find<CityEconomy>().Money);
            Assert.Equal(date, GameClock.Instance.DateText);
            Assert.Equal(height, Terrain.activeTerrain.SampleHeight(new Vector3(400f, 0f, 400f)));
            // The top bar shows the restored money through the same formatter.
            Assert.Contains(GameSettings.Money(money), Game.Ui);
        }

        [Fact]
        public void PauseMenuSavesLoadsAndLeaves()
        {
            Game.Start();
            Game.Run(NewCity);
            Game.Run("key escape");
            Assert.True(PauseMenu.IsOpen);
            // The pause menu stops game time by setting timeScale to 0.
            Assert.Equal(0f, Time.timeScale);
            Game.Run("click Weiterspielen");
            Assert.False(PauseMenu.IsOpen);
            Assert.Equal(1f, Time.timeScale);

            Game.Run("key escape", "click Speichern", "type Pausenstadt", "click Speichern");
            double first = ReadSave("Pausenstadt").clock.elapsedDays;
            // Two seconds of play between the saves must give the second file a larger
            // elapsedDays.
            Game.Run("key escape", "key escape", "seconds 2", "key escape", "click Speichern");
            Button overwrite = ButtonIn(Row("Pausenstadt").parent, "Überschreiben");
            // Overwrite is pressed twice on the same button before the file is checked. Delete
            // below works the same way.
            Press(overwrite);
            Press(overwrite);
            Assert.True(ReadSave("Pausenstadt").clock.elapsedDays > first);

            Game.Run("key escape", "click Laden");
            Button delete = ButtonIn(Row("Pausenstadt").parent, "Löschen");
            Press(delete);
            Press(delete);
            Assert.False(File.Exists(SaveFile("Pausenstadt")));

            Game.Run("key escape", "click Optionen");
            Row("Sichtfeld (FOV)").Q<Slider>().value = 75f;
            // The FOV slider acts on the main camera at once. It is set back to 60 so later tests
            // see the default.
            Assert.Equal(75f, Camera.main.fieldOfView);
            Row("Sichtfeld (FOV)").Q<Slider>().value = 60f;
            Game.Run("key escape", "key escape");

            // F5 keeps the moment, F9 brings it back.
            Game.Run("key f5");
            double saved = GameClock.Instance.ElapsedDays;
            Game.Run("seconds 2");
            // Two seconds must move the clock more than 0.01 days past the quicksave.
            Assert.True(GameClock.Instance.ElapsedDays > saved + 0.01);
            Game.Run("key f9");
            // After F9 the clock is back within 0.01 days of the saved moment.
            Assert.InRange(GameClock.Instance.ElapsedDays, saved - 0.01, saved + 0.01);

            // The quicksave is deleted, so its presence afterwards proves that "Speichern und
            // beenden" wrote it.
            File.Delete(SaveFile(SaveSystem.QuickSave));
            Game.Run("key escape", "click Beenden", "click Abbrechen");
            // Cancelling the quit dialog returns to the pause menu.
            Assert.Contains("[Weiterspielen]", Game.Ui);
            Game.Run("click Beenden", "click Speichern und beenden");
            Assert.True(EngineHost.QuitRequested);
            Assert.True(File.Exists(SaveFile(SaveSystem.QuickSave)));
            // The program would end here; the menu's static flag must not reach the next test.
            PauseMenu.Instance.Close();
        }

        [Fact]
        public void AutosaveFollowsTheSetting()
        {
            Game.Start();
            // ◀ lowers the autosave interval to one minute. The end of the test puts it back to 5
            // and saves that.
            Game.Run("click Einstellungen", "click Allgemein", "click Spiel", "click ◀");
            Assert.Equal(1, GameSettings.Data.autosaveMinutes);
            Game.Run("click Fertig");
            if (File.Exists(SaveFile(SaveSystem.AutoSave))) File.Delete(SaveFile(SaveSystem.AutoSave));
            Game.Run(NewCity);
            // The clock is paused first. No autosave exists after 50 seconds and one exists by 60,
            // so the interval does not depend on game speed.
            Game.Run("click II", "seconds 50");
            Assert.False(File.Exists(SaveFile(SaveSystem.AutoSave)));
            Game.Run("seconds 10");
            Assert.True(File.Exists(SaveFile(SaveSystem.AutoSave)));
            GameSettings.Data.autosaveMinutes = 5;
            GameSettings.Save();
        }

        [Fact]
        public void TopBarShowsTheCityAndTheSpeedButtonsDriveTheClock()
        {
            Game.Start();
            Game.Run(NewCity);
            string ui = Game.Ui;
            // The start date, the treasury, the formatted money and the city statistics all appear
            // in the top bar.
            foreach (string s in new[] { "01.01.2026", "Stadtkasse", GameSettings.Money(Game.Find<CityEconomy>().Money),
                     "Einwohner", "Arbeitsplätze", "Kriminalität", "Nachfrage", "°C" })
                Assert.Contains(s, ui);

            var clock = GameClock.Instance;
            Game.Run("click 3×");
            Assert.Equal(3, clock.Speed);
            // P toggles pause, and the second press restores the earlier speed of 3.
            Game.Run("key p");
            Assert.Equal(0, clock.Speed);
            Game.Run("key p");
            Assert.Equal(3, clock.Speed);
            // At speed 3, four seconds carry the clock into day 2.
            Game.Run("seconds 4");
            Assert.Equal(2, clock.Day);
            Assert.Contains("02.01.2026", Game.Ui);
            Game.Run("click II");
            Assert.Equal(0, clock.Speed);
            Game.Run("click 1×");
            Assert.Equal(1, clock.Speed);

            int months = 0;
            // The handler counts MonthPassed events. One Advance across the month boundary must
            // raise it exactly once, and one frame lets the top bar redraw the date.
            clock.MonthPassed += () => months++;
            clock.Advance(30f);
            Game.Run("frames 1");
            Assert.Equal(1, months);
            Assert.Contains("02.02.2026", Game.Ui);
        }
    }
}
