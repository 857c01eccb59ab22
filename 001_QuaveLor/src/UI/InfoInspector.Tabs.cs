using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    public partial class InfoInspector
    {
        // MARK: - Reiter

        /// <summary>Reiterleiste aufbauen und nur die Blöcke des gewählten Reiters zeigen.
        /// Reiter ohne Inhalt entfallen; ist der gewählte leer, gilt der erste mit Inhalt.</summary>
        void ShowTabs(string[] tabs)
        {
            if (tabBar == null) return;
            var filled = new List<string>();
            foreach (string tab in tabs)
            {
                foreach (var g in groups)
                {
                    if (g.tab == tab) { filled.Add(tab); break; }
                }
            }

            string chosen = person != null ? personTab : buildingTab;
            if (!filled.Contains(chosen) && filled.Count > 0) chosen = filled[0];

            foreach (var g in groups)
                g.el.style.display = g.tab == chosen ? DisplayStyle.Flex : DisplayStyle.None;

            tabBar.Clear();
            // A single tab needs no bar.
            tabBar.style.display = filled.Count > 1 ? DisplayStyle.Flex : DisplayStyle.None;
            if (filled.Count < 2) return;
            foreach (string tab in filled)
            {
                string t = tab;
                bool on = t == chosen;
                var b = new Button(() =>
                {
                    // The choice is kept per kind, so the next building opens on the same tab.
                    if (person != null) personTab = t; else buildingTab = t;
                    ShowTabs(tabs);
                }) { text = t };
                b.style.flexGrow = 1;
                b.style.marginLeft = 0; b.style.marginRight = 0;
                b.style.marginTop = 0; b.style.marginBottom = 0;
                b.style.minHeight = 24;
                b.style.fontSize = 12;
                b.style.unityFontStyleAndWeight = on ? FontStyle.Bold : FontStyle.Normal;
                b.style.backgroundColor = on ? new Color(1f, 1f, 1f, 0.12f) : new Color(0f, 0f, 0f, 0f);
                b.style.color = on ? Accent : TextDim;
                b.style.borderLeftWidth = b.style.borderRightWidth =
                    b.style.borderTopWidth = b.style.borderBottomWidth = 0;
                Radius(b, 7);
                tabBar.Add(on ? b : UiKit.Hover(b));
            }
        }
    }
}
