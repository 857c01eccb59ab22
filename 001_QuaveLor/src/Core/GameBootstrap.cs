/*
 * Runs once as a coroutine at scene start to build the city for the start mode chosen in the menu:
 * a freshly generated map, a scenario, a saved game, or the online city from a server state or a
 * shared seed. The game clock is paused and a loading overlay with a progress bar is shown. Each
 * branch reports its progress through Progress and then sets the starting money while keeping the
 * current tax and maintenance values. At the end the overlay is removed, the clock runs at speed 1
 * and CityReady fires, and it fires in every mode including a direct editor start.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.Core
{
    /// <summary>
    /// Baut am Spielstart die Karte aus der gewählten Vorlage, ein Szenario, einen Spielstand
    /// oder die Online-Stadt auf und zeigt währenddessen einen Ladebildschirm.
    /// Jedes fertige Ergebnis wird an <see cref="CityReady"/> gemeldet.
    /// </summary>
    public class GameBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Created in ShowOverlay. These stay null when the object has no UIDocument, and Progress
        /// and HideOverlay then do nothing.
        /// </summary>
        private VisualElement overlay;
        private VisualElement bar;
        private Label status;

        /// <summary>Feuert, sobald die Stadt steht: Start ohne Menü, neue Partie, Szenario,
        /// geladener Spielstand oder Online-Betrieb.</summary>
        public static event Action CityReady;

        private IEnumerator Start()
        {
            // Mode None means no start request came from the menu.
            GameStart.Mode mode = GameStart.Requested;
            if (mode == GameStart.Mode.None)
            {
                // Kein Menüstart: Die Szene wurde direkt im Editor geöffnet.
                yield return null;
                // Waiting one frame lets other objects finish their own Start before listeners
                // react to CityReady.
                CityReady?.Invoke();
                yield break;
            }

            // The request is cleared so that a later reload of this scene does not repeat the same
            // start.
            GameStart.Requested = GameStart.Mode.None;
            GameClock clock = GameClock.Instance;
            // Keeps the simulation from advancing, and no month is settled, while the city is
            // being built.
            clock?.SetSpeed(0);
            ShowOverlay();
            yield return null; // Der Ladebalken soll einmal gezeichnet werden, bevor die harte Arbeit anfängt.

            if (mode == GameStart.Mode.Online)
            {
                if (Online.OnlineSession.PendingState != null)
                {
                    Progress(0.3f, GameSettings.T("Stadt vom Server laden …"));
                    yield return null;
                    SaveSystem.Instance?.ApplyJson(Online.OnlineSession.PendingState);
                }
                else
                {
                    // The shared seed makes every client generate the same world. The map fills
                    // the bar up to 95 %.
                    var settings = World.MapSettings.Preset("deutschland").Clone();
                    settings.seed = Online.OnlineSession.Seed; // Einheitliche Welt für alle
                    settings.id = "online";
                    settings.name = Online.OnlineSession.CityName;
                    yield return World.MapGenerator.Apply(settings, (p, text) => Progress(p * 0.95f, GameSettings.T(text)));
                    var economy = FindAnyObjectByType<CityEconomy>();
                    // Only the money is reset, to the Normal difficulty amount; the other
                    // arguments pass the current values back unchanged.
                    if (economy != null) economy.Restore(GameStart.StartMoney(GameStart.Difficulty.Normal), economy.ResidentialTax, economy.CommercialTax, economy.IndustrialTax, economy.RoadMaintenance);
                }
            }
            else if (mode == GameStart.Mode.Load)
            {
                Progress(0.3f, GameSettings.T("Spielstand laden …"));
                yield return null;
                SaveSystem.Instance?.Load(GameStart.LoadSlot);
            }
            else
            {
                // An unknown scenario id yields null, and the start then proceeds as an ordinary
                // new game.
                ScenarioSystem.Scenario scenario = mode == GameStart.Mode.Scenario ? ScenarioSystem.Find(GameStart.ScenarioId) : null;
                // Scenarios always use the fixed preset. A new game uses the chosen map and falls
                // back to that preset when none was chosen.
                World.MapSettings settings = scenario != null ? World.MapSettings.Preset("deutschland") : GameStart.Map ?? World.MapSettings.Preset("deutschland");
                // With a scenario the map takes the first half of the bar, otherwise up to 95 %.
                yield return World.MapGenerator.Apply(settings, (p, text) => Progress(p * (scenario != null ? 0.5f : 0.95f), GameSettings.T(text)));
                var economy = FindAnyObjectByType<CityEconomy>();
                if (scenario != null)
                {
                    // Erst die Karte, dann die fertige Stadt.
                    yield return World.CityGenerator.Build(scenario.Layout, (p, text) => Progress(0.5f + p * 0.45f, GameSettings.T(text)));
                    // The scenario's money replaces the default starting amount.
                    if (economy != null) economy.Restore(scenario.Money, economy.ResidentialTax, economy.CommercialTax, economy.IndustrialTax, economy.RoadMaintenance);
                    // Einige Bilder abwarten, bevor das Szenario beginnt.
                    for (int i = 0; i < 3; i++) yield return null;
                    ScenarioSystem.Instance?.Begin(scenario.Id);
                }
                else if (economy != null) economy.Restore(GameStart.StartMoney(GameStart.Level), economy.ResidentialTax, economy.CommercialTax, economy.IndustrialTax, economy.RoadMaintenance);
            }

            Progress(1f, GameSettings.T("Willkommen, Bürgermeister!"));
            // Uses real time, which is not affected by Time.timeScale, so the final message stays
            // visible briefly before the overlay goes away.
            yield return new WaitForSecondsRealtime(0.4f);
            HideOverlay();
            clock?.SetSpeed(1);
            // The online session is told before the general CityReady event fires.
            if (mode == GameStart.Mode.Online) Online.OnlineSession.CityReady();
            CityReady?.Invoke();
        }

        private void ShowOverlay()
        {
            var document = GetComponent<UIDocument>();
            // Without a document or root element no overlay is built, and loading continues with
            // no visible progress.
            if (document == null || document.rootVisualElement == null) return;

            overlay = new VisualElement { name = "Ladebildschirm" };
            overlay.AddToClassList("blocks-input");
            overlay.style.position = Position.Absolute;
            // Anchors all four edges to 0 so that the overlay covers the whole root element.
            overlay.style.left = overlay.style.right = overlay.style.top = overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(0.03f, 0.04f, 0.06f, 1f);
            // Zufälliges Menübild als Hintergrund.
            var artwork = Resources.Load<Texture2D>("Menu/menu_" + UnityEngine.Random.Range(1, 6));
            if (artwork != null)
            {
                overlay.style.backgroundImage = new StyleBackground(artwork);
                overlay.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            }
            // Pushes the text panel to the bottom edge of the overlay.
            overlay.style.justifyContent = Justify.FlexEnd;
            var panel = new VisualElement();
            panel.style.backgroundColor = new Color(0, 0, 0, 0.55f);
            panel.style.paddingLeft = 60;
            panel.style.paddingRight = 60;
            panel.style.paddingTop = 24;
            panel.style.paddingBottom = 40;
            var title = new Label("Dream City");
            title.style.fontSize = 40;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = Color.white;
            panel.Add(title);
            status = new Label(GameSettings.T("Stadt wird vorbereitet …"));
            status.style.color = new Color(0.85f, 0.88f, 0.92f);
            status.style.fontSize = 15;
            status.style.marginTop = 4;
            panel.Add(status);
            var track = new VisualElement();
            track.style.height = 6;
            track.style.marginTop = 12;
            track.style.backgroundColor = new Color(1f, 1f, 1f, 0.15f);
            bar = new VisualElement();
            bar.style.height = 6;
            // Starts at a small width so the bar is visible before the first Progress call.
            bar.style.width = Length.Percent(2);
            bar.style.backgroundColor = new Color(0.98f, 0.78f, 0.32f);
            track.Add(bar);
            panel.Add(track);
            overlay.Add(panel);
            document.rootVisualElement.Add(overlay);
        }

        private void Progress(float p, string text)
        {
            // p is a fraction from 0 to 1 and is clamped, so the bar never exceeds the track. Null
            // text keeps the previous message.
            if (bar != null) bar.style.width = Length.Percent(Mathf.Clamp01(p) * 100f);
            if (status != null && text != null) status.text = text;
        }

        private void HideOverlay()
        {
            // Also safe when no overlay was ever created.
            overlay?.RemoveFromHierarchy();
            overlay = null;
        }
    }
}
