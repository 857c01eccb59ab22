// Stand-in for the Unity engine (host API, not Unity's): the UI seen and used as text — print, click, type, press a key.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.UIElements
{
    public static class UIHost
    {
        /// Every visible UI tree (active, enabled UIDocuments, topmost first): one line per element with text,
        /// indented two spaces per printed ancestor. Buttons print as [text], toggles as [x] caption, fields as
        /// "label: value"; " (disabled)" and " (focus)" mark those states.
        public static string Print()
        {
            var sb = new StringBuilder();
            foreach (var doc in Panel.shared.VisibleDocuments())
                PrintIn(doc.rootVisualElement, 0, sb);
            return sb.ToString();
        }

        static void PrintIn(VisualElement e, int depth, StringBuilder sb)
        {
            if (!e.IsShown) return;
            var line = e.isPart ? null : Line(e);
            if (line != null)
            {
                sb.Append(' ', depth * 2).Append(line).Append('\n');
                depth++;
            }
            foreach (var c in e.children.ToArray()) PrintIn(c, depth, sb);
        }

        static string Line(VisualElement e)
        {
            string line;
            if (e is Toggle t) line = t.ValueText + " " + t.Caption;
            else if (e is IHostField f) line = string.IsNullOrEmpty(f.Caption) || e is DropdownField ? f.ValueText : f.Caption + ": " + f.ValueText;
            else if (e is Button b) line = string.IsNullOrEmpty(b.text) ? null : "[" + OneLine(b.text) + "]";
            else if (e is TextElement te) line = string.IsNullOrEmpty(te.text) ? null : OneLine(te.text);
            else line = null;
            if (line == null) return null;
            if (e is DropdownField d && !string.IsNullOrEmpty(d.label)) line = d.label + ": " + line;
            if (!e.enabledInHierarchy) line += " (disabled)";
            if (Panel.shared.focusController.focusedElement == e) line += " (focus)";
            return line;
        }

        static string OneLine(string s) => s.Replace("\r", "").Replace("\n", " / ");

        /// The text UIHost.Click matches on an element: a text element's text, a field's caption and value as printed.
        static string OwnText(VisualElement e)
        {
            if (e.isPart) return null;
            if (e is IHostField f) return f.Caption + " " + f.ValueText;
            if (e is TextElement te) return te.text;
            return null;
        }

        static bool IsClickable(VisualElement e) =>
            e is Button || e is IHostField
            || e.HasCallback(typeof(ClickEvent)) || e.HasCallback(typeof(PointerDownEvent)) || e.HasCallback(typeof(PointerUpEvent));

        /// An ancestor below the document root that reacts to a click bubbling up from this element.
        static bool HasClickableAncestor(VisualElement e)
        {
            for (var a = e.hierarchy.parent; a != null && a.hierarchy.parent != null; a = a.hierarchy.parent)
                if (a is Button || a is Toggle || a.HasCallback(typeof(ClickEvent), true)
                    || a.HasCallback(typeof(PointerDownEvent), true) || a.HasCallback(typeof(PointerUpEvent), true))
                    return true;
            return false;
        }

        /// Visible, enabled elements in print order (topmost document first, then depth first).
        static List<VisualElement> Candidates()
        {
            var list = new List<VisualElement>();
            foreach (var doc in Panel.shared.VisibleDocuments()) Walk(doc.rootVisualElement, list);
            return list;
        }

        static void Walk(VisualElement e, List<VisualElement> list)
        {
            if (!e.IsShown) return;
            if (e.enabledInHierarchy) list.Add(e);
            foreach (var c in e.children.ToArray()) Walk(c, list);
        }

        /// Clicks the first visible element whose text contains `text`: one that is clickable itself is preferred,
        /// then one inside a clickable element, then any (a caption: the field printed right after it gets focus);
        /// the exact case is tried before ignoring case. It gets
        /// focus (or the focus is cleared), then PointerDownEvent and PointerUpEvent; a Button's clicked fires or a
        /// Toggle flips; then ClickEvent. With `nth` (from 1) only the nth element whose text contains `text`, in the
        /// order the ui print lists the enabled ones, is taken (counted in the exact case where that matches). False if
        /// no element matches.
        public static bool Click(string text, int nth = 0)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var all = Candidates();
            foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                // An element without text of its own is found by its tooltip (a map field the pointer hovers).
                var matching = all.FindAll(e => OwnText(e) is string s && s.Length > 0
                    ? s.IndexOf(text, comparison) >= 0 : e.tooltip != null && e.tooltip.IndexOf(text, comparison) >= 0);
                // What the user reads comes before a tooltip: a captioned button wins over a tile whose tooltip matches.
                var shown = matching.FindAll(e => OwnText(e) is string s && s.Length > 0);
                if (nth > 0)
                {
                    if (shown.Count > 0 && shown.Count < nth) return false; // the exact case counts where it matches
                    matching = shown = shown.Count >= nth ? shown.GetRange(nth - 1, 1) : shown;
                }
                var target = shown.Find(IsClickable) ?? shown.Find(HasClickableAncestor)
                    ?? matching.Find(IsClickable) ?? matching.Find(HasClickableAncestor);
                if (target != null)
                {
                    ClickElement(target);
                    return true;
                }
                if (matching.Count > 0)
                {
                    // A plain caption: clicked as it is; if the next printed element is a field (an unlabelled
                    // slider under its caption), that field gets focus so that Type sets it.
                    ClickElement(matching[0]);
                    for (int i = all.IndexOf(matching[0]) + 1; i < all.Count; i++)
                    {
                        if (all[i].isPart || Line(all[i]) == null) continue;
                        if (all[i] is IHostField) all[i].Focus();
                        break;
                    }
                    return true;
                }
            }
            return false;
        }

        static void ClickElement(VisualElement target)
        {
            var bound = target.worldBound;
            var position = new Vector3(bound.x + bound.width * 0.5f, bound.y + bound.height * 0.5f, 0f);
            var local = new Vector3(bound.width * 0.5f, bound.height * 0.5f, 0f);

            var focus = target;
            while (focus != null && !(focus.focusable && focus.enabledInHierarchy)) focus = focus.hierarchy.parent;
            if (focus != null) focus.Focus();
            else Panel.shared.focusController.SwitchFocus(null);

            EventDispatch.Send(target, new PointerDownEvent { position = position, localPosition = local });
            EventDispatch.Send(target, new PointerUpEvent { position = position, localPosition = local });
            for (var e = target; e != null; e = e.hierarchy.parent)
            {
                if (e is Button button)
                {
                    if (button.enabledInHierarchy) button.InvokeClicked();
                    break;
                }
                if (e is Toggle toggle)
                {
                    if (toggle.enabledInHierarchy) toggle.value = !toggle.value;
                    break;
                }
            }
            EventDispatch.Send(target, new ClickEvent { position = position, localPosition = local });
            Panel.shared.capturedPointer = null;
        }

        /// Sets the value of the focused TextField as a user typing would (ChangeEvent sent); another focused field
        /// (slider, toggle, dropdown, integer field) takes the text if it fits its value; else the first visible
        /// TextField gets focus and the text. False if there is no such field.
        public static bool Type(string text)
        {
            text ??= string.Empty;
            var fc = Panel.shared.focusController;
            var focused = fc.focusedElement as VisualElement;
            if (focused is IHostField f && focused.IsVisibleOnScreen && focused.enabledInHierarchy
                && (focused is TextField || f.TrySetFromText(text)))
            {
                return focused is TextField ? f.TrySetFromText(text) : true;
            }
            var field = Candidates().Find(e => e is TextField);
            if (field == null) return false;
            field.Focus();
            return ((IHostField)field).TrySetFromText(text);
        }

        /// KeyDownEvent to the focused element, or to every visible document root when nothing has focus.
        /// False if no callback handled it.
        public static bool PressKey(KeyCode key)
        {
            var focused = Panel.shared.focusController.focusedElement as VisualElement;
            if (focused != null && focused.IsVisibleOnScreen)
                return EventDispatch.Send(focused, new KeyDownEvent { keyCode = key });
            bool handled = false;
            foreach (var doc in Panel.shared.VisibleDocuments())
                handled |= EventDispatch.Send(doc.rootVisualElement, new KeyDownEvent { keyCode = key });
            return handled;
        }
    }
}
