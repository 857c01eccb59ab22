/*
 * Shared look for the UI Toolkit windows. It holds colour constants and a stylesheet loaded from
 * Resources, plus helpers that build or style headers, close buttons, section labels, rows and
 * window backgrounds. The ds- class names the helpers add take visual effect through the sheet
 * that Apply attaches to a root. Hover keeps pointer state per element in closure variables and
 * tints the element through Lighten.
 */
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// Gemeinsamer UI-Stil für alle UI-Toolkit-Fenster: Palette, Stylesheet und
    /// kleine Helfer (Header, Fenster-Einblenden) — statt dass jeder Controller
    /// seinen eigenen Look zusammenzimmert.
    public static class UiKit
    {
        /// <summary>
        /// Palette used by the helpers below; Header and Section draw on Accent, Text and Dim.
        /// </summary>
        public static readonly Color Panel   = new Color(0.060f, 0.080f, 0.110f, 0.94f);
        public static readonly Color Surface = new Color(0.130f, 0.160f, 0.210f, 1f);
        public static readonly Color Accent  = new Color(0.980f, 0.760f, 0.300f, 1f);
        public static readonly Color Text    = new Color(0.930f, 0.950f, 0.980f, 1f);
        public static readonly Color Dim     = new Color(0.660f, 0.710f, 0.780f, 1f);
        public static readonly Color Good    = new Color(0.420f, 0.840f, 0.500f, 1f);
        public static readonly Color Bad     = new Color(0.940f, 0.360f, 0.320f, 1f);

        /// <summary>
        /// Cached after the first successful load; a failed load stays null and is retried on the
        /// next Apply.
        /// </summary>
        static StyleSheet sheet;

        /// Hängt das gemeinsame Stylesheet an die Dokument-Wurzel (ein Dokument,
        /// mehrere Wurzeln — reparentete und schwebende Elemente teilen
        /// automatisch den ganzen Stil).
        public static void Apply(VisualElement root)
        {
            if (root == null) return;
            if (sheet == null) sheet = Resources.Load<StyleSheet>("QuaveLorUI");
            // The Contains check keeps repeated Apply calls on the same root from adding the sheet
            // twice.
            if (sheet != null && !root.styleSheets.Contains(sheet)) root.styleSheets.Add(sheet);
            root.AddToClassList("ds-root");
            // UI sounds are hooked on the same root each time Apply runs.
            QuaveLor.Audio.UiSound.Hook(root);
        }

        /// Interaktiver Button bekommt einen kräftigen Hover-Effekt.
        public static T Hover<T>(T e) where T : VisualElement
        {
            e.AddToClassList("ds-btn");
            Color baseColor = Color.clear;
            bool inside = false;
            e.RegisterCallback<PointerEnterEvent>(_ =>
            {
                inside = true;
                // The base colour is read again on each entry, so style changes made while the
                // pointer was outside are picked up.
                baseColor = e.resolvedStyle.backgroundColor;
                e.style.backgroundColor = Lighten(baseColor, 0.090f);
            });
            e.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (!inside) return;
                inside = false;
                // Restores the base only if the colour is still the hover or pressed tint that
                // Hover set, so a colour set by other code during hovering is kept.
                if (e.resolvedStyle.backgroundColor == Lighten(baseColor, 0.090f) ||
                    e.resolvedStyle.backgroundColor == Lighten(baseColor, -0.05f))
                    e.style.backgroundColor = baseColor;
            });
            e.RegisterCallback<PointerDownEvent>(_ =>
            { if (inside) e.style.backgroundColor = Lighten(baseColor, -0.050f); }, TrickleDown.TrickleDown);
            e.RegisterCallback<PointerUpEvent>(_ =>
            { if (inside) e.style.backgroundColor = Lighten(baseColor, 0.090f); });
            return e;
        }

        /// Fenster weich einblenden.
        public static void Open(VisualElement e)
        {
            e.AddToClassList("ds-window");
            e.AddToClassList("ds-enter");
            e.style.display = DisplayStyle.Flex;
            // ds-enter is removed 30 ms after showing, so styles tied to that class apply only
            // briefly on open.
            e.schedule.Execute(() => e.RemoveFromClassList("ds-enter")).ExecuteLater(30);
        }

        /// Fenster-Kopf: großer Titel mit Akzent-Balken und optionalem Untertitel,
        /// darunter eine zarte Trennlinie — dann kommt erst der Inhalt.
        public static VisualElement Header(string title, string subtitle, System.Action close)
        {
            // A row with the title block on the left; SpaceBetween pushes the close button, if
            // given, to the right edge.
            var bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.justifyContent = Justify.SpaceBetween;
            bar.style.alignItems = Align.FlexStart;
            bar.style.paddingBottom = 8;
            bar.style.marginBottom = 4;
            bar.style.borderBottomWidth = 1;
            bar.style.borderBottomColor = new Color(1, 1, 1, 0.08f);
            var left = new VisualElement();
            var t = new Label(title);
            t.style.fontSize = 18; t.style.color = Text; t.style.unityFontStyleAndWeight = FontStyle.Bold;
            left.Add(t);
            var accent = new VisualElement();
            accent.style.width = 34; accent.style.height = 3; accent.style.marginTop = 4;
            accent.style.backgroundColor = Accent; accent.style.borderTopLeftRadius = 2;
            accent.style.borderTopRightRadius = 2; accent.style.borderBottomLeftRadius = 2;
            accent.style.borderBottomRightRadius = 2;
            left.Add(accent);
            // A null or empty subtitle is left out entirely rather than added as an empty label.
            if (!string.IsNullOrEmpty(subtitle))
            {
                var s = new Label(subtitle);
                s.style.fontSize = 12; s.style.color = Dim; s.style.marginTop = 4;
                left.Add(s);
            }
            bar.Add(left);
            if (close != null) bar.Add(CloseButton(close));
            return bar;
        }

        /// Dezenter runder Schließen-Button.
        public static Button CloseButton(System.Action close)
        {
            // A radius of 15 on a 30×30 box makes a circle; Hover adds the pointer tints on top.
            var b = new Button(close);
            b.text = "✕";
            b.style.width = 30; b.style.height = 30;
            b.style.paddingLeft = 0; b.style.paddingRight = 0;
            b.style.fontSize = 14; b.style.color = Text;
            b.style.backgroundColor = new Color(1, 1, 1, 0.07f);
            b.style.borderLeftWidth = 0; b.style.borderRightWidth = 0;
            b.style.borderTopWidth = 0; b.style.borderBottomWidth = 0;
            b.style.borderTopLeftRadius = 15; b.style.borderTopRightRadius = 15;
            b.style.borderBottomLeftRadius = 15; b.style.borderBottomRightRadius = 15;
            return Hover(b);
        }

        /// Abschnittsbeschriftung innerhalb eines Fensters — Akzent + Majuskel.
        public static void Section(Label l)
        {
            // Changes the given label in place; uppercasing uses the invariant culture, so the
            // result does not depend on the user's locale.
            l.text = l.text.ToUpperInvariant();
            l.AddToClassList("ds-section");
            l.style.fontSize = 11;
            l.style.color = new Color(Accent.r, Accent.g, Accent.b, 0.85f);
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.marginTop = 14; l.style.marginBottom = 4;
            l.style.paddingBottom = 4;
            l.style.borderBottomWidth = 1;
            l.style.borderBottomColor = new Color(1, 1, 1, 0.07f);
        }

        /// Datenzeile (Liste von Einwohnern, Einkaufsliste, …) mit dezenter Trennlinie.
        public static void RowStyle(VisualElement row)
        {
            row.style.paddingTop = 3; row.style.paddingBottom = 3;
            row.style.borderBottomWidth = 1;
            row.style.borderBottomColor = new Color(1, 1, 1, 0.04f);
        }

        /// Fenster-Hintergrund mit Glaskante — im Kontrast-Modus kräftige
        /// Ränder statt halbtransparentem Grau.
        public static void Window(VisualElement e)
        {
            e.AddToClassList("ds-window");
            // The high-contrast flag is read at call time, so the window reflects the setting as
            // of this call.
            bool hc = GameSettings.Data != null && GameSettings.Data.highContrast;
            e.style.backgroundColor = hc ? new Color(0.02f, 0.025f, 0.035f, 1f)
                : new Color(0.055f, 0.070f, 0.095f, 0.96f);
            e.style.borderTopLeftRadius = 14; e.style.borderTopRightRadius = 14;
            e.style.borderBottomLeftRadius = 14; e.style.borderBottomRightRadius = 14;
            e.style.borderLeftWidth = 1; e.style.borderRightWidth = 1;
            e.style.borderTopWidth = 1; e.style.borderBottomWidth = 1;
            var edge = new Color(1, 1, 1, hc ? 0.45f : 0.06f);
            e.style.borderLeftColor = edge; e.style.borderRightColor = edge;
            // In normal mode the bottom edge is a dark shadow and the top a brighter light edge;
            // high contrast uses light edges all round.
            e.style.borderBottomColor = hc ? edge : new Color(0, 0, 0, 0.4f);
            e.style.borderTopColor = new Color(1, 1, 1, hc ? 0.55f : 0.14f); // oben Lichtkante
        }

        /// <summary>
        /// Shifts all three channels by the same amount, clamped to 0..1, and raises alpha to at
        /// least 0.85, so a transparent base such as Color.clear becomes a visible tint; e.g.
        /// (0.13, 0.16, 0.21, 1) plus 0.09 gives (0.22, 0.25, 0.30, 1).
        /// </summary>
        static Color Lighten(Color c, float amount)
        {
            return new Color(Mathf.Clamp01(c.r + amount), Mathf.Clamp01(c.g + amount), Mathf.Clamp01(c.b + amount), Mathf.Max(c.a, 0.85f));
        }
    }
}
