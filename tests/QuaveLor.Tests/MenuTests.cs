/*
 * Each test boots a fresh main menu with Game.Start, plays the player's commands through Game.Run,
 * then checks the printed UI text and the state behind it: the saved language, the active scene
 * and city money, or the engine's quit request.
 */
using QuaveLor.Core;
using Xunit;

namespace QuaveLor.Tests
{
    public class MenuTests
    {
        [Fact]
        public void TitleShowsItsButtonsAndTurnsEnglish()
        {
            Game.Start();
            foreach (string b in new[] { "Spielen", "Online", "Laden", "Mods", "Einstellungen", "Beenden" })
                Assert.Contains("[" + b + "]", Game.Ui);
            Game.Run("click English");
            Assert.Equal(Language.English, GameSettings.Data.language);
            Assert.Contains("[Play]", Game.Ui);
            Game.Run("click Deutsch");
            Assert.Contains("[Spielen]", Game.Ui);
        }

        [Fact]
        public void NewGameFoundsTheCityWithTheDifficultysMoney()
        {
            Game.Start();
            // Schwer is chosen so the city's money must equal that difficulty's start sum; the
            // three game seconds let the city scene load before it is checked.
            Game.Run("click Spielen", "click Schwer", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3");
            Assert.Equal("Stadt", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Equal(GameStart.StartMoney(GameStart.Difficulty.Schwer), Game.Find<CityEconomy>().Money);
            Assert.Contains("Stadtkasse", Game.Ui);
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            Game.Start();
            Game.Run("click Beenden");
            Assert.True(UnityEngine.EngineHost.QuitRequested);
        }
    }
}
