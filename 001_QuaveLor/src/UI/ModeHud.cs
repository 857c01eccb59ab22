/*
 * Draws a fixed help box of tour controls with Unity's immediate-mode GUI, but only when a
 * view-mode source is assigned, its mode is not Build and no MayorHud exists.
 */
using QuaveLor.Core;
using UnityEngine;

namespace QuaveLor.UI
{
    /// <summary>Controls/help HUD for the mayor tour (empty in the normal build view).</summary>
    public class ModeHud : MonoBehaviour
    {
        [SerializeField] private ViewModeManager viewModes;
        private GUIStyle box;

        private void OnGUI()
        {
            if (viewModes == null || viewModes.Mode == ViewMode.Build) return;
            // The object search runs on every OnGUI call, which can happen several times per
            // frame.
            if (FindAnyObjectByType<MayorHud>() != null) return;
            // The style is built once here, since GUI.skin can only be read inside OnGUI.
            if (box == null)
            {
                box = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 15, richText = true };
                box.padding = new RectOffset(12, 12, 10, 10);
            }

            const string text =
                "<b>Bürgermeister</b>\n"
                + "WASD: laufen (Shift = rennen)\n"
                + "Leertaste: springen\n"
                + "Maus: umsehen, Mausrad: Abstand\n"
                + "E: Passanten ansprechen\n"
                + "Esc: Maus freigeben\n"
                + "Tab: zur Bauansicht";
            GUI.Box(new Rect(16, 96, 330, 150), text, box);
        }
    }
}
