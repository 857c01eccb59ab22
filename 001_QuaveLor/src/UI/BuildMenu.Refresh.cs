/*
 * Keeps the build menu in step with the game. It finds the card that belongs to the active tool
 * and highlights it, recolours cards on money and stats changes, and hides the bottom area outside
 * the build view. It also composes the hint line from the active tool's status and shows election
 * results, toasts and the incident feed. IsPointerOverUI is the test handed to the tools to tell
 * clicks on the interface from clicks on the city. Several handlers check their UI fields for null
 * because their events can fire before BuildLayout runs.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Zoning = QuaveLor.Zoning;

namespace QuaveLor.UI
{
    public partial class BuildMenu
    {
        // Schlüssel der Karte zum gerade aktiven Werkzeug.
        private object SelectedKey()
        {
            // Bei Gebäuden und Straßen ist die Definition selbst der Schlüssel.
            if (buildTool != null && buildTool.Current != null)
                return buildTool.Current;
            // Tools are checked in a fixed order and the first active one wins. The zone tool
            // comes last, and erasing takes precedence over a selected zone type.
            if (roadTool != null && roadTool.Current != null)
                return roadTool.Current;
            if (crosswalkTool != null && crosswalkTool.IsActive)
                return CrosswalkKey;
            // Must match the key AddLineCard builds, "Linie_" plus the mode name.
            if (lineTool != null && lineTool.Mode != null)
                return "Linie_" + lineTool.Mode.Value;
            if (powerTool != null && powerTool.IsActive)
                return PowerLineKey;
            if (roundaboutTool != null && roundaboutTool.IsActive)
                return RoundaboutKey;
            if (interchangeTool != null && interchangeTool.IsActive)
                return InterchangeKey;
            if (zoneTool != null && zoneTool.Erasing)
                return EraseKey;
            // Zone cards are keyed by their ZoneType, so the current zone type is itself the key.
            if (zoneTool != null && zoneTool.Current != Zoning.ZoneType.Keine)
                return zoneTool.Current;
            return null;
        }

        private void RefreshSelection()
        {
            // There is nothing to mark before BuildLayout has created the root.
            if (root == null) return;
            foreach (var entry in categoryButtons)
                UiBlocks.SetSelected(entry.Value, openCategory == entry.Key);
            UiBlocks.SetSelected(demolishButton, buildTool.Demolishing);

            var selected = SelectedKey();
            foreach (var entry in cards)
            {
                // Equals is used rather than ==, so a boxed zone type or a key string matches the
                // stored key by value. Definitions and road types match when they are the same
                // object.
                var on = selected != null && selected.Equals(entry.Key);
                var element = entry.Value.Element;
                element.userData = on;
                UiBlocks.Border(element, 2f,
                    on ? UiBlocks.Accent : Color.clear);
                element.style.backgroundColor = on ? UiBlocks.ButtonHover : UiBlocks.ButtonColor;
            }
        }

        /// <summary>
        /// Recomputes lock shading, lock text and price colour for every card in the current set,
        /// then the summary and search visibility. Cached cards of other tabs are updated when they
        /// next become the current set.
        /// </summary>
        private void RefreshCards()
        {
            foreach (var card in cards.Values)
            {
                // Gesperrte Karten werden abgedunkelt und bekommen einen Schleier
                // mit dem Grund.
                var unlocked = UnlockManager.Satisfied(card.Unlock);
                card.Element.style.opacity = unlocked ? 1f : 0.82f;
                card.Image.style.unityBackgroundImageTintColor =
                    unlocked ? Color.white : new Color(0.55f, 0.55f, 0.58f);
                card.LockOverlay.style.display = unlocked ? DisplayStyle.None : DisplayStyle.Flex;
                if (!unlocked) card.LockText.text = UnlockManager.Reason(card.Unlock);

                // Without an economy, every price counts as affordable.
                var affordable = economy == null || economy.CanAfford(card.Cost);
                // Finds the label that AddCard named "cost".
                var costLabel = card.Element.Q<Label>("cost");
                costLabel.style.color = affordable ? UiBlocks.Accent : UiBlocks.Danger;
            }
            UpdateSummary();
            UpdateCardVisibility();
        }

        /// <summary>
        /// Money changes affect only the top bar and the price colours on the cards.
        /// </summary>
        private void OnMoneyChanged(int _)
        {
            RefreshTopBar();
            RefreshCards();
        }

        private void OnStatsChanged()
        {
            RefreshTopBar();
            RefreshCards();
            RefreshBudget();
        }

        private void OnModeChanged(ViewMode mode)
        {
            if (bottomArea == null) return;
            var building = mode == ViewMode.Build;
            bottomArea.style.display = building ? DisplayStyle.Flex : DisplayStyle.None;
            // Leaving the build view closes the item window and every side panel; returning only
            // shows the bar again.
            if (!building)
            {
                CloseCategory();
                foreach (var panel in sidePanels) panel.Hide();
            }
        }

        /// <summary>
        /// Builds the hint line from the first active tool in a fixed order, falling back to the
        /// general key list when nothing is active. That general text returns early and gets
        /// neither the cancel hint nor a block reason.
        /// </summary>
        private string DefaultInfo()
        {
            // Returns an empty line while either of the two serialized tools is missing.
            if (buildTool == null || zoneTool == null) return "";
            string blockReason = null;
            string text;
            if (roadTool != null && roadTool.IsActive)
            {
                text = roadTool.Status + "  ·  Klick: Start/Ende"
                       + (roadTool.CurveMode ? " (dazwischen Bogenpunkt)"
                          : roadTool.Mode == Roads.RoadTool.DrawMode.Fliessend
                              ? " (schließt weich an)" : "")
                       + "  ·  Shift: ohne Einrasten";
                blockReason = roadTool.BlockReason;
            }
            else if (roundaboutTool != null && roundaboutTool.IsActive)
            {
                text = roundaboutTool.Status ?? "Kreisverkehr bauen";
                blockReason = roundaboutTool.BlockReason;
            }
            else if (interchangeTool != null && interchangeTool.IsActive)
            {
                text = interchangeTool.Status ?? "Anschlussstelle bauen";
                blockReason = interchangeTool.BlockReason;
            }
            else if (powerTool != null && powerTool.IsActive)
            {
                text = powerTool.Status ?? "Stromleitung ziehen";
                blockReason = powerTool.BlockReason;
            }
            else if (lineTool != null && lineTool.IsActive)
            {
                text = lineTool.Status ?? "Linie anlegen";
                blockReason = lineTool.BlockReason;
            }
            else if (crosswalkTool != null && crosswalkTool.IsActive)
            {
                text = "Zebrastreifen: ziehen verschiebt, Klick auf Straße setzt neu, Rechtsklick entfernt";
            }
            else if (buildTool.Demolishing)
            {
                text = "Abriss: Gebäude oder Straße anklicken · Baustellen fast voll erstattet, "
                       + "fertige Gebäude zur Hälfte, gewachsene nicht · teure Gebäude: "
                       + "zweimal klicken · Strg+Z: rückgängig";
            }
            else if (zoneTool.IsActive)
            {
                text = (zoneTool.Status ?? (zoneTool.Erasing ? "Zone aufheben" : Zoning.Zones.Name(zoneTool.Current)))
                       + "  ·  T: Rechteck / Pinsel / entlang Straße  ·  Strg+Z: rückgängig";
                // A zone tool with no block reason of its own still reports missing water or
                // sewage when growth says utilities block it.
                blockReason = zoneTool.BlockReason
                              ?? (growth != null && growth.BlockedByUtilities
                                  ? "Wasser oder Abwasser reicht nicht – Wasserturm/Abwasserauslass bauen"
                                  : null);
            }
            else if (buildTool.Current != null)
            {
                var definition = buildTool.Current;
                text = definition.kind == BuildingKind.Road
                    ? "Straße: klicken und ziehen. Kreuzungen und Ampeln entstehen automatisch"
                    : definition.displayName + ": Klick baut · gedrückt halten und an der "
                      + "Straße entlangziehen = ganze Reihe · R: drehen · Shift: frei platzieren · "
                      + "Strg+Z: rückgängig";
                blockReason = buildTool.BlockReason;
            }
            else
            {
                return "Wähle aus, was du bauen oder ausweisen möchtest."
                       + "  ·  O: Abdeckung anzeigen  ·  B: Abriss  ·  Strg+Z: rückgängig  ·  P: Pause";
            }

            text += "  ·  Rechtsklick / Esc: abbrechen";
            // A block reason goes in front: with reason "X" and text "Y", the result is "Nicht
            // möglich: X  ·  Y".
            return blockReason == null ? text : "Nicht möglich: " + blockReason + "  ·  " + text;
        }

        /// <summary>
        /// Zeigt das Wahlergebnis. Nach einer Niederlage kann man als Bürger
        /// weiterleben, neu beginnen, einen Spielstand laden oder im Sandkasten
        /// weiterregieren.
        /// </summary>
        private void ShowElection(Dictionary<string, float> results, bool won)
        {
            // Only one result overlay exists at a time; an older one is removed before the new one
            // is built.
            if (electionOverlay != null) electionOverlay.RemoveFromHierarchy();
            electionOverlay = new VisualElement();
            // The blocks-input class makes IsPointerOverUI count the whole darkened screen as
            // interface while the overlay is up.
            electionOverlay.AddToClassList("blocks-input");
            electionOverlay.style.position = Position.Absolute;
            electionOverlay.style.left = 0;
            electionOverlay.style.right = 0;
            electionOverlay.style.top = 0;
            electionOverlay.style.bottom = 0;
            electionOverlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.55f);
            electionOverlay.style.justifyContent = Justify.Center;
            electionOverlay.style.alignItems = Align.Center;

            var panel = UiBlocks.Panel();
            panel.style.width = 560f;
            UiBlocks.Padding(panel, 20f, 24f);
            panel.Add(UiBlocks.Text(
                politics != null && politics.LastWasNoConfidence
                    ? "Misstrauensvotum im Stadtrat"
                    : $"Kommunalwahl {clock?.Year}",
                24, UiBlocks.Accent, true));

            // Je Partei ein Balken; dabei die stärkste Partei merken.
            var top = Politics.PolicyCatalog.Parties[0];
            // best starts at -1, so with shares of 0 or more the first party takes the lead. Later
            // parties replace it only with a strictly larger share, so a tie keeps the earlier
            // party. A party missing from results counts as 0.
            var best = -1f;
            foreach (var party in Politics.PolicyCatalog.Parties)
            {
                results.TryGetValue(party.Id, out var share);
                if (share > best) { best = share; top = party; }
                var bar = PoliticsPanel.PartyBar(party, share);
                bar.style.marginTop = 8f;
                panel.Add(bar);
            }
            // The ruling party reported by politics is preferred over the strongest result when
            // naming who governs.
            var leader = politics != null
                ? Array.Find(Politics.PolicyCatalog.Parties,
                             p => p.Id == politics.RulingParty)
                : null;
            var headline = won
                ? "Herzlichen Glückwunsch – Sie haben die Wahl gewonnen und regieren die Stadt!"
                : politics != null && politics.LastWasNoConfidence
                    ? $"Der Stadtrat hat Ihnen das Vertrauen entzogen. „{(leader ?? top).Name}“ übernimmt das Rathaus."
                    : $"„{(leader ?? top).Name}“ regiert die Stadt. Sie können als Bürger weiterleben, "
                      + "arbeiten gehen und bei der nächsten Wahl wieder antreten.";
            var text = UiBlocks.Text(headline, 16, won ? UiBlocks.Good : UiBlocks.Danger, true);
            text.style.whiteSpace = WhiteSpace.Normal;
            text.style.marginTop = 16f;
            panel.Add(text);

            var buttons = new VisualElement();
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.marginTop = 16f;

            // Continuing, after a win or as a citizen, sets the clock speed to 1.
            Button(won ? "Weiter regieren" : "Als Bürger weiterleben", () =>
            {
                clock?.SetSpeed(1);
            });
            if (!won)
            {
                Button("Neues Spiel", () =>
                {
                    saveSystem?.NewGame();
                });
                Button("Spielstand laden", () => TogglePanel(savePanel));
                Button("Weiterregieren (Sandkasten)", () =>
                {
                    politics.ContinueAfterDefeat();
                    clock?.SetSpeed(1);
                });
            }
            panel.Add(buttons);

            electionOverlay.Add(panel);
            root.Add(electionOverlay);

            void Button(string label, System.Action action)
            {
                // Each button first removes the overlay and clears electionOverlay, then runs its
                // action.
                var button = UiBlocks.SmallButton(label, () =>
                {
                    electionOverlay.RemoveFromHierarchy();
                    electionOverlay = null;
                    action();
                });
                button.style.height = 32f;
                buttons.Add(button);
            }
        }

        private void ShowToast(string message)
        {
            if (toast == null) return;
            toast.text = message;
            toast.style.display = DisplayStyle.Flex;
            // Unscaled time makes the three seconds independent of Time.timeScale. A new message
            // restarts the countdown, and Update hides the toast once it has passed.
            toastUntil = Time.unscaledTime + 3f;
            Audio.UiSound.Play(Audio.Synth.Chime, 0.7f);
            RefreshTopBar();
        }

        private void OnIncident(World.CrimeSystem.Incident incident)
        {
            if (feed == null) return;
            var card = UiBlocks.Panel();
            card.style.marginTop = 4f;
            UiBlocks.Padding(card, 6f, 10f);
            card.Add(UiBlocks.Text(incident.Time + "  " + incident.Title, 13, UiBlocks.Danger, true));
            card.Add(UiBlocks.Text(incident.Place, 12, UiBlocks.TextDim));
            // The newest incident goes on top, and the list is trimmed from the bottom to five
            // entries.
            feed.Insert(0, card);
            while (feed.childCount > 5) feed.RemoveAt(feed.childCount - 1);
            RefreshTopBar();
        }

        /// <summary>
        /// Liegt der Mauszeiger über einem Element mit der Klasse „blocks-input“,
        /// gehört der Klick der Oberfläche und nicht der Stadt.
        /// </summary>
        public bool IsPointerOverUI()
        {
            // Without a panel or a mouse, the pointer never counts as over the interface.
            if (root == null || root.panel == null || Mouse.current == null) return false;

            var screen = Mouse.current.position.ReadValue();
            // Input System screen positions start at the bottom edge while panel coordinates start
            // at the top, so y is flipped before conversion.
            screen.y = Screen.height - screen.y;
            var point = RuntimePanelUtils.ScreenToPanel(root.panel, screen);
            // Walks from the picked element up through its parents, so any child inside a
            // blocks-input container counts. Pick never returns elements that ignore picking.
            for (var element = root.panel.Pick(point); element != null; element = element.parent)
                if (element.ClassListContains("blocks-input")) return true;
            return false;
        }
    }
}
