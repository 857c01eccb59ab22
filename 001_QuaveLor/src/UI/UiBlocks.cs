using System;
using UnityEngine;
using UnityEngine.UIElements;
using QuaveLor.Core;

namespace QuaveLor.UI
{
    /// <summary>
    /// Unified UI kit — the single place that defines how in-game panels
    /// look and behave. Panels are built through these helpers, so changing
    /// a value here restyles them all at once.
    ///
    /// Consistent behaviour (built in, costs nothing per panel):
    ///  * Panel() adds the "blocks-input" class, so clicking a panel never
    ///    reaches the 3D scene.
    ///  * HookHover() gives every button uniform highlight behaviour.
    ///  * SetSelected() is the one way to mark a button as "on" (gold ring).
    /// </summary>
    internal static class UiBlocks
    {
        // ---- Muster-Palette (einheitlich über alle Panels) -----------------
        internal static readonly Color PanelColor  = new Color(0.070f, 0.090f, 0.120f, 0.93f);
        internal static readonly Color ButtonColor = new Color(0.15f, 0.18f, 0.23f, 1f);
        internal static readonly Color ButtonHover = new Color(0.22f, 0.26f, 0.33f, 1f);
        internal static readonly Color Accent  = new Color(0.98f, 0.78f, 0.32f, 1f);
        internal static readonly Color TextDim = new Color(0.70f, 0.74f, 0.80f, 1f);
        internal static readonly Color Danger  = new Color(0.90f, 0.32f, 0.28f, 1f);
        internal static readonly Color Good    = new Color(0.45f, 0.85f, 0.45f, 1f);
        // German number formatting for amounts shown in the UI.
        internal static readonly System.Globalization.CultureInfo German = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        internal const string BlockerClass = "blocks-input";

        // ---- Stat chips: large caption over a big value (money, goal) ------
        /// Small panel with a caption and a big value below it, e.g.
        /// "Geld / 12.500 €", "Ziel / 34 %".
        internal static Label AddStat(VisualElement parent, string caption)
        {
            // The chip ignores picking, so it never catches clicks meant for whatever lies behind
            // it.
            var chip = new VisualElement { pickingMode = PickingMode.Ignore };
            chip.style.marginLeft = 6; chip.style.marginRight = 6;
            chip.style.alignItems = Align.Center;
            chip.style.width = 118;
            chip.Add(Text(caption, 12, TextDim));
            // The value starts as a dash until the caller writes a real value into the returned
            // label.
            var value = Text("–", 19, Color.white, bold: true);
            chip.Add(value);
            parent.Add(chip);
            return value;
        }

        // ---- Buttons --------------------------------------------------------

        /// Category button with a coloured bar above the caption.
        internal static VisualElement CategoryButton(string label, Color color, Action onClick)
        {
            var b = new VisualElement();
            b.style.width = 96; b.style.height = 56;
            b.style.marginLeft = 3; b.style.marginRight = 3;
            b.style.justifyContent = Justify.Center;
            b.style.alignItems = Align.Center;
            b.style.backgroundColor = ButtonColor;
            Radius(b, 8);
            // The selection flag lives in userData and starts as false; HookHover and SetSelected
            // both depend on it being a bool, so userData cannot be reused for anything else on
            // these buttons.
            b.userData = false;
            // The colour bar is absolutely positioned and ignores picking, so it takes no layout
            // space and clicks pass through to the button.
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.style.position = Position.Absolute;
            bar.style.top = 0; bar.style.left = 10; bar.style.right = 10;
            bar.style.height = 4;
            bar.style.backgroundColor = color;
            Radius(bar, 2);
            b.Add(bar);
            b.Add(Text(label, 14, Color.white, bold: true));
            b.AddToClassList("ds-btn");
            HookHover(b);
            // The click handler is called with no null check, so onClick must not be null.
            b.RegisterCallback<ClickEvent>(_ => onClick());
            return b;
        }

        /// Small button for the top bar (zoom "1x", speeds, ...). It gets the
        /// same hover hook as the other buttons, so a selected button keeps
        /// its highlight.
        internal static VisualElement SmallButton(string label, Action onClick)
        {
            var b = new VisualElement();
            b.style.height = 22; b.style.minWidth = 30;
            b.style.marginLeft = 2; b.style.marginRight = 2;
            b.style.justifyContent = Justify.Center;
            b.style.alignItems = Align.Center;
            b.style.backgroundColor = ButtonColor;
            Padding(b, 0, 6);
            Radius(b, 5);
            b.userData = false;
            b.Add(Text(label, 12, Color.white, bold: true));
            b.AddToClassList("ds-btn");
            HookHover(b);
            b.RegisterCallback<ClickEvent>(_ => onClick());
            return b;
        }

        // ---- Layout pieces --------------------------------------------------

        internal static Label Section(string title)
        {
            var s = Text(title, 14, Color.white, bold: true);
            UiKit.Section(s);
            return s;
        }

        internal static Label Note(string text)
        {
            var n = Text(text, 11, TextDim);
            n.style.whiteSpace = WhiteSpace.Normal;
            n.style.marginTop = 2;
            return n;
        }

        internal static Label AddRow(VisualElement parent, string caption, bool bold = false)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.marginTop = 1;
            UiKit.RowStyle(row);
            row.Add(Text(caption, 13, bold ? Color.white : TextDim, bold));
            var value = Text("–", 13, Color.white, bold: true);
            row.Add(value);
            parent.Add(row);
            return value;
        }

        /// Label + slider + numeric readout on one row. 'indent' shifts the
        /// row to the right (for nested rows).
        internal static void AddSlider(VisualElement parent, string caption, int min, int max, int value,
                                       string unit, Action<int> onChange, float indent = 0f)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 2;
            row.style.paddingLeft = indent;

            var label = Text(caption, 13, TextDim);
            // The caption narrows by half the indent so nested rows stay roughly aligned, e.g.
            // indent 20 gives a 70 px caption plus 20 px padding, 90 px instead of 80.
            label.style.width = 80 - indent * 0.5f;
            row.Add(label);

            var slider = new SliderInt(min, max) { value = value };
            slider.style.flexGrow = 1;
            slider.style.marginLeft = 4; slider.style.marginRight = 8;
            row.Add(slider);

            // The readout starts from the initial value because the change callback only fires on
            // later changes.
            var valueLabel = Text(value + unit, 13, Color.white, bold: true);
            valueLabel.style.width = 52;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(valueLabel);

            slider.RegisterValueChangedCallback(evt =>
            {
                // The label is updated before onChange runs, so the readout stays correct even if
                // the handler throws.
                valueLabel.text = evt.newValue + unit;
                onChange(evt.newValue);
            });
            parent.Add(row);
        }

        internal static Toggle RuleToggle(string label, bool value, Action<bool> onChange)
        {
            var t = new Toggle { text = label, value = value };
            t.style.marginTop = 8;
            // Only user or programmatic changes after creation reach onChange; the initial value
            // is not reported.
            t.RegisterValueChangedCallback(evt => onChange(evt.newValue));
            // The query runs after the text has been assigned, so it picks up the Toggle's caption
            // label as well as any other labels inside it.
            var lbl = t.Query<Label>();
            // Let long labels wrap instead of being cut off.
            lbl.ForEach(l =>
            {
                l.style.color = Color.white;
                l.style.fontSize = 13;
                l.style.whiteSpace = WhiteSpace.Normal;
            });
            return t;
        }

        // ---- Formatting -----------------------------------------------------

        internal static string FormatMoney(int value) => GameSettings.Money(value, false);

        // ---- Panelbasis -----------------------------------------------------

        internal static VisualElement Panel()
        {
            var panel = new VisualElement();
            // The blocker class is what stops clicks on the panel from reaching the 3D scene, so
            // panels built without Panel() do not block input.
            panel.AddToClassList(BlockerClass);
            panel.style.backgroundColor = PanelColor;
            Radius(panel, 12);
            Border(panel, 1, new Color(1f, 1f, 1f, 0.08f));
            return panel;
        }

        // ---- Interaktion ----------------------------------------------------

        // Hover highlight for buttons; a selected button keeps its colour.
        internal static void HookHover(VisualElement e)
        {
            e.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // userData is cast straight to bool, so any button given HookHover must have
                // userData set to a bool first; CategoryButton and SmallButton set it to false for
                // this reason, and a null or non-bool value throws here on hover.
                if ((bool)e.userData) return;
                e.style.backgroundColor = ButtonHover;
            });
            e.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if ((bool)e.userData) return;
                e.style.backgroundColor = ButtonColor;
            });
        }

        internal static void SetSelected(VisualElement e, bool selected)
        {
            // A null element is ignored, so callers can clear a selection that was never assigned
            // without checking first.
            if (e == null) return;
            // Storing the flag before setting the colour lets the hover callbacks skip selected
            // buttons, so leaving the pointer does not reset a selected button to ButtonColor.
            e.userData = selected;
            e.style.backgroundColor = selected ? ButtonHover : ButtonColor;
            // A width of 0 when deselecting removes the gold ring entirely, rather than only
            // hiding it, so the button keeps its unselected size.
            Border(e, selected ? 2 : 0, selected ? Accent : Color.clear);
        }

        // ---- Low-level style helpers ----------------------------------------

        internal static Label Text(string text, int size, Color color, bool bold = false)
        {
            // Labels ignore picking, so clicks on a caption fall through to the button or row
            // underneath.
            return new Label(text)
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    fontSize = size,
                    color = color,
                    unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal,
                    // Zero out UI-Toolkit's built-in default margins/padding so
                    // panel spacing only comes from explicit values.
                    marginLeft = 0, marginRight = 0, marginTop = 0, marginBottom = 0,
                    paddingLeft = 0, paddingRight = 0, paddingTop = 0, paddingBottom = 0,
                }
            };
        }

        internal static void Radius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        internal static void Padding(VisualElement e, float vertical, float horizontal)
        {
            e.style.paddingTop = vertical;
            e.style.paddingBottom = vertical;
            e.style.paddingLeft = horizontal;
            e.style.paddingRight = horizontal;
        }

        internal static void Border(VisualElement e, float width, Color color)
        {
            e.style.borderTopWidth = width;
            e.style.borderBottomWidth = width;
            e.style.borderLeftWidth = width;
            e.style.borderRightWidth = width;
            e.style.borderTopColor = color;
            e.style.borderBottomColor = color;
            e.style.borderLeftColor = color;
            e.style.borderRightColor = color;
        }

        // =====================================================================
        // UI2 standard components — the shared language for every panel/window.
        // 标准组件: 所有面板都由这几个小工厂拼出来,改这里就能改全局观感。
        // =====================================================================

        /// Caption + value on one row (e.g. "Neu   16.000 €", "Saldo   -2.400 €").
        /// 标准 key-value 行: 左侧标签, 右侧数值。
        internal static VisualElement AddRowTo(string caption, string value)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.marginTop = 4;
            row.Add(Text(caption, 13, Color.white));
            row.Add(Text(value, 12, TextDim));
            return row;
        }

        /// Standard side panel: Panel() + window chrome + header bar + scrollable
        /// body. Returns (panelRoot, scrollBody); every caller adds its content
        /// to the body so header/scrolling/styling stay in one place.
        internal static (VisualElement panel, VisualElement body) SidePanel(string title)
        {
            var panel = Panel();
            UiKit.Window(panel);
            panel.style.position = Position.Absolute;
            panel.style.top = 96;
            panel.style.right = 16;
            panel.style.width = 430;
            // Height is capped relative to the parent, e.g. a 1000 px tall parent gives at most
            // 720 px of panel, including the 14 px padding above and below.
            panel.style.maxHeight = Length.Percent(72);
            // The panel starts hidden; callers show it by setting display, and the header's close
            // action hides it again by setting it back to None.
            panel.style.display = DisplayStyle.None;
            Padding(panel, 14f, 18f);
            var header = UiKit.Header(title, null, () => panel.style.display = DisplayStyle.None);
            panel.Add(header);
            var body = new ScrollView(ScrollViewMode.Vertical);
            body.style.marginTop = 6;
            // flexShrink lets the scroll body shrink below its content height, so the maxHeight
            // cap of 72 % makes the body scroll instead of letting the panel overflow.
            body.style.flexShrink = 1;
            panel.Add(body);
            return (panel, body);
        }
    }
}
