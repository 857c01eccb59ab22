using QuaveLor.World.Heatmaps;
using UnityEngine;

namespace QuaveLor.UI
{
    internal sealed partial class HeatmapHud
    {
        /// <summary>Farbverlauf der Legende von niedrig (links) nach hoch (rechts), aus denselben
        /// Farben wie die Karte. Je Richtung einmal gebaut und geteilt.</summary>
        static Texture2D Bar(bool higherIsBetter)
        {
            Texture2D cached = higherIsBetter ? goodBar : badBar;
            if (cached != null) return cached;
            const int width = 64;
            var tex = new Texture2D(width, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int x = 0; x < width; x++)
            {
                float raw = x / (float)(width - 1);
                // Same rule as the map: a low reading is good where lower is better.
                tex.SetPixel(x, 0, HeatmapSystem.ColorFor(higherIsBetter ? raw : 1f - raw));
            }
            tex.Apply();
            if (higherIsBetter) goodBar = tex; else badBar = tex;
            return tex;
        }
    }
}
