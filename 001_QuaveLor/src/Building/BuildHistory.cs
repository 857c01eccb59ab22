using System;
using System.Collections.Generic;

namespace QuaveLor.Building
{
    /// <summary>
    /// Rückgängig-Liste der Bauwerkzeuge: jedes Werkzeug legt nach dem Bauen einen Schritt mit
    /// Bezeichnung ab; Strg+Z nimmt den neuesten zurück.
    /// </summary>
    public static class BuildHistory
    {
        private static readonly List<(string Label, Func<bool> Undo)> steps = new List<(string, Func<bool>)>();

        /// <summary>Legt einen Schritt ab. <paramref name="undo"/> liefert false, wenn es nichts mehr zurückzunehmen gab.</summary>
        public static void Push(string label, Func<bool> undo)
        {
            if (undo == null) return;
            steps.Add((label, undo));
        }

        /// <summary>
        /// Nimmt den neuesten Schritt zurück und liefert seine Bezeichnung, oder null, wenn nichts
        /// mehr rückgängig zu machen ist. Ein Schritt, der nichts mehr bewirkt (false), wird
        /// verworfen und der nächstältere versucht.
        /// </summary>
        public static string Undo()
        {
            while (steps.Count > 0)
            {
                // Taken off before it runs, so a failing step never blocks the ones beneath it.
                var step = steps[steps.Count - 1];
                steps.RemoveAt(steps.Count - 1);
                if (step.Undo()) return step.Label;
            }
            return null;
        }

        public static void Clear() => steps.Clear();
    }
}
