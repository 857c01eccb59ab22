/*
 * Lets the player save under a typed name, list the saves, load or delete each one, and start a
 * new game, with the actual work done by SaveSystem. The constructor builds the fixed controls
 * once. Refresh rebuilds the slot list from ListSaves and runs again after each successful save
 * and after every delete, so the list reflects the change.
 */
using System.Collections.Generic;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>
    /// Spielstände. F5 speichert schnell, F9 lädt, Autosave alle paar
    /// Minuten ist an. Hier kann man mehrere Spielstände mit Namen anlegen.
    /// </summary>
    internal sealed class SavePanel : SidePanelView
    {
        /// <summary>
        /// May be null; the save and new-game buttons then do nothing, and Refresh returns early.
        /// </summary>
        private readonly SaveSystem saveSystem;
        private readonly TextField saveName;
        private readonly VisualElement saveList;

        public SavePanel(SaveSystem saveSystem)
        {
            this.saveSystem = saveSystem;
            Create("Spiel");
            VisualElement b = Body;
            b.Add(UiBlocks.Note("F5 speichert schnell, F9 lädt den Schnellspeicher. "
                + "Alle 5 Minuten wird automatisch gespeichert."));

            b.Add(UiBlocks.Section("Speichern"));
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            // The default name is prefilled; saving uses whatever text the field holds at click
            // time.
            saveName = new TextField { value = "Meine Stadt" };
            saveName.style.flexGrow = 1;
            row.Add(saveName);
            VisualElement save = UiBlocks.SmallButton("Speichern", () =>
            {
                // The list is refreshed only when Save returns true.
                if (saveSystem != null && saveSystem.Save(saveName.value))
                    Refresh();
            });
            save.style.height = 28;
            row.Add(save);
            b.Add(row);

            b.Add(UiBlocks.Section("Spielstände"));
            saveList = new VisualElement();
            b.Add(saveList);

            VisualElement fresh = UiBlocks.SmallButton("Neues Spiel", () =>
            {
                // The panel is neither refreshed nor hidden after starting a new game.
                if (saveSystem != null) saveSystem.NewGame();
            });
            fresh.style.marginTop = 14;
            fresh.style.height = 30;
            fresh.style.alignSelf = Align.FlexStart;
            b.Add(fresh);
        }

        public override void Refresh()
        {
            if (saveSystem == null) return;
            saveList.Clear();
            List<SaveSlot> slots = saveSystem.ListSaves();
            // For an empty list only the note is added, since the loop has nothing to iterate.
            if (slots.Count == 0)
                saveList.Add(UiBlocks.Note("Noch keine Spielstände."));
            foreach (SaveSlot slot in slots)
            {
                // Each button's closure captures this iteration's name, so it acts on its own
                // slot.
                string name = slot.Name;
                VisualElement entry = new VisualElement();
                entry.style.flexDirection = FlexDirection.Row;
                entry.style.alignItems = Align.Center;
                entry.style.marginTop = 4;

                // Ignoring picking lets pointer events pass through the name and date text.
                VisualElement meta = new VisualElement { pickingMode = PickingMode.Ignore };
                meta.style.flexGrow = 1;
                meta.Add(UiBlocks.Text(name, 13, Color.white, bold: true));
                meta.Add(UiBlocks.Text(slot.SavedAt, 11, UiBlocks.TextDim));
                entry.Add(meta);

                VisualElement load = UiBlocks.SmallButton("Laden", () =>
                {
                    // The panel is hidden only after a successful load; on failure it stays open.
                    if (saveSystem.Load(name)) Hide();
                });
                load.style.height = 26;
                entry.Add(load);
                VisualElement del = UiBlocks.SmallButton("Löschen", () =>
                {
                    // Delete's result is not checked; the list is rebuilt right after either way.
                    saveSystem.Delete(name);
                    Refresh();
                });
                del.style.height = 26;
                entry.Add(del);
                saveList.Add(entry);
            }
        }
    }
}
