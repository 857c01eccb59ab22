// Stand-in for the Unity engine: UI Toolkit's VisualElement tree (hierarchy, class lists, inline styles, layout, focus).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }

        public abstract FocusController focusController { get; }

        public virtual void Focus()
        {
            if (focusable) focusController?.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }
    }

    public class FocusController
    {
        Focusable focused;

        /// The focused element while it is still under a panel, else null.
        public Focusable focusedElement => focused is VisualElement ve && ve.panel != null ? focused : null;

        internal void SwitchFocus(Focusable next)
        {
            var old = focusedElement;
            if (old == next)
            {
                focused = next;
                return;
            }
            focused = next;
            // Only FocusOutEvent and FocusInEvent are sent on a focus change; Unity also sends
            // BlurEvent to the old element and FocusEvent to the new one.
            if (old is VisualElement o) EventDispatch.Send(o, new FocusOutEvent());
            if (next is VisualElement n && focused == next) EventDispatch.Send(n, new FocusInEvent());
        }

        /// Called when a subtree leaves the panel: a focused element inside it loses focus.
        internal void OnDetach(VisualElement subtreeRoot)
        {
            if (focused is VisualElement f && (f == subtreeRoot || subtreeRoot.Contains(f)))
            {
                EventDispatch.Send(f, new FocusOutEvent());
                if (focused == f) focused = null;
            }
        }
    }

    public class VisualElement : Focusable
    {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        VisualElement hierarchyParent;
        VisualElement logicalParent;
        readonly List<string> classes = new List<string>();
        readonly InlineStyle inlineStyle = new InlineStyle();
        ResolvedStyle resolved;
        Scheduler scheduler;
        internal List<ScheduledItem> scheduledItems;
        internal List<StyleSheet> sheets;
        Action<MeshGenerationContext> visualContent;
        internal bool repaintDirty = true;
        internal Rect? lastGeometry;
        bool enabled = true;

        /// Set on the root element of a UIDocument.
        internal UIDocument document;
        /// Inner parts of a control (a field's label, a toggle's text): found by queries, left out of the UI print.
        internal bool isPart;

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }

        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);

        public VisualElement parent => logicalParent;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;

        // ---- Hierarchy (through the content container) ----------------------

        public void Add(VisualElement child)
        {
            if (child == null) return;
            // A null content container drops the child here, yet the child's logical parent is
            // still set to this element; Unity's Add throws InvalidOperationException in that case
            // and points to hierarchy.Add.
            var container = contentContainer;
            if (container == this) hierarchy.Add(child);
            else container?.Add(child);
            child.logicalParent = this;
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) return;
            // As with Add, a null content container skips the insert without an error, where Unity
            // throws InvalidOperationException.
            var container = contentContainer;
            if (container == this) hierarchy.Insert(index, element);
            else container?.Insert(index, element);
            element.logicalParent = this;
        }

        public void Remove(VisualElement element)
        {
            var container = contentContainer;
            if (container == this) hierarchy.Remove(element);
            else container?.Remove(element);
        }

        public void RemoveAt(int index)
        {
            var container = contentContainer;
            if (container == this) hierarchy.RemoveAt(index);
            else container?.RemoveAt(index);
        }

        public void Clear()
        {
            var container = contentContainer;
            if (container == this) hierarchy.Clear();
            else container?.Clear();
        }

        public int childCount => contentContainer == this ? children.Count : contentContainer?.childCount ?? 0;

        public VisualElement this[int key] => ElementAt(key);

        public VisualElement ElementAt(int index) => contentContainer == this ? children[index] : contentContainer.ElementAt(index);

        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);

        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();

        public void RemoveFromHierarchy()
        {
            hierarchyParent?.hierarchy.Remove(this);
        }

        public void BringToFront()
        {
            var p = hierarchyParent;
            if (p == null) return;
            p.children.Remove(this);
            p.children.Add(this);
        }

        public void SendToBack()
        {
            var p = hierarchyParent;
            if (p == null) return;
            p.children.Remove(this);
            p.children.Insert(0, this);
        }

        /// True if the element is a direct or indirect child of this element.
        public bool Contains(VisualElement child)
        {
            for (var e = child?.hierarchyParent; e != null; e = e.hierarchyParent)
                if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (var e = hierarchyParent; e != null; e = e.hierarchyParent)
                if (e is T t) return t;
            return null;
        }

        public struct Hierarchy
        {
            readonly VisualElement owner;

            internal Hierarchy(VisualElement owner)
            {
                this.owner = owner;
            }

            public VisualElement parent => owner.hierarchyParent;
            public int childCount => owner.children.Count;
            public VisualElement this[int key] => owner.children[key];
            public VisualElement ElementAt(int index) => owner.children[index];
            public int IndexOf(VisualElement element) => owner.children.IndexOf(element);
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();

            public void Add(VisualElement child) => Insert(owner.children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == owner || child.Contains(owner)) throw new InvalidOperationException("Cannot insert an element into itself or its own child.");
                if (child.hierarchyParent == owner)
                {
                    // Moving within the same parent keeps the requested position.
                    int old = owner.children.IndexOf(child);
                    owner.children.RemoveAt(old);
                    if (old < index) index--;
                }
                else if (child.hierarchyParent != null)
                {
                    child.hierarchyParent.hierarchy.Remove(child);
                }
                if (index < 0 || index > owner.children.Count) throw new ArgumentOutOfRangeException(nameof(index));
                owner.children.Insert(index, child);
                child.hierarchyParent = owner;
                child.logicalParent = owner;
                child.repaintDirty = true;
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.hierarchyParent != owner) throw new ArgumentException("This element is not my child");
                RemoveAt(owner.children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var child = owner.children[index];
                var panel = child.panel as Panel;
                panel?.focusController.OnDetach(child);
                owner.children.RemoveAt(index);
                child.hierarchyParent = null;
                child.logicalParent = null;
                child.lastGeometry = null;
            }

            public void Clear()
            {
                for (int i = owner.children.Count - 1; i >= 0; i--) RemoveAt(i);
            }
        }

        // ---- Class list -------------------------------------------------------

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) classes.Add(className);
        }

        public void RemoveFromClassList(string className)
        {
            classes.Remove(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void ToggleInClassList(string className)
        {
            EnableInClassList(className, !ClassListContains(className));
        }

        public bool ClassListContains(string cls) => classes.Contains(cls);

        // ---- State --------------------------------------------------------------

        public bool enabledSelf => enabled;

        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.hierarchyParent)
                    if (!e.enabled) return false;
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            enabled = value;
        }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// The panel of the UIDocument this element is under, or null.
        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.hierarchyParent != null) e = e.hierarchyParent;
                return e.document != null ? Panel.shared : null;
            }
        }

        public override FocusController focusController => (panel as Panel)?.focusController;

        public override void Focus()
        {
            if (focusable && enabledInHierarchy) base.Focus();
        }

        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);

        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        public Action<MeshGenerationContext> generateVisualContent
        {
            get => visualContent;
            set
            {
                visualContent = value;
                repaintDirty = true;
            }
        }

        public void MarkDirtyRepaint()
        {
            repaintDirty = true;
        }

        public void CapturePointer(int pointerId)
        {
            // The pointer id is ignored: one captured element is kept for all pointers on the
            // shared panel, while Unity tracks capture separately for each pointer id.
            Panel.shared.capturedPointer = this;
        }

        public void ReleasePointer(int pointerId)
        {
            if (Panel.shared.capturedPointer == this) Panel.shared.capturedPointer = null;
        }

        // ---- Layout (from inline sizes and offsets; no flex layout pass) ----------

        /// The element's rectangle relative to its parent.
        public Rect layout
        {
            get
            {
                if (hierarchyParent == null) return LayoutIn(null, 0f, 0f);
                var p = hierarchyParent.layout;
                return LayoutIn(hierarchyParent, p.width, p.height);
            }
        }

        /// The element's rectangle in panel coordinates (origin top-left).
        public Rect worldBound
        {
            get
            {
                if (hierarchyParent == null) return layout;
                var p = hierarchyParent.worldBound;
                var l = LayoutIn(hierarchyParent, p.width, p.height);
                return new Rect(p.x + l.x, p.y + l.y, l.width, l.height);
            }
        }

        /// The inner rectangle (inside padding and border) in the element's own coordinates.
        public Rect contentRect
        {
            get
            {
                var l = layout;
                var s = inlineStyle;
                float left = Px(s.paddingLeft, l.width) + Width(s.borderLeftWidth);
                float right = Px(s.paddingRight, l.width) + Width(s.borderRightWidth);
                float top = Px(s.paddingTop, l.height) + Width(s.borderTopWidth);
                float bottom = Px(s.paddingBottom, l.height) + Width(s.borderBottomWidth);
                return new Rect(left, top, Mathf.Max(0f, l.width - left - right), Mathf.Max(0f, l.height - top - bottom));
            }
        }

        static float Px(StyleLength l, float parentSize) => l.IsSet ? l.value.Resolve(parentSize) : 0f;
        static float Width(StyleFloat f) => f.IsSet ? f.value : 0f;

        /// Layout inside a parent of the given size: explicit width/height (pixels or percent), left/top/right/bottom
        /// and margins; an absolute element with both edges set spans between them; a flowing element stretches
        /// across its parent's cross axis (and along the main axis when it grows). A document root fills the screen.
        internal Rect LayoutIn(VisualElement parentElement, float pw, float ph)
        {
            if (document != null) return new Rect(0f, 0f, Screen.width, Screen.height);
            var s = inlineStyle;
            bool absolute = s.position.IsSet && s.position.value == Position.Absolute;
            bool row = false, stretch = true;
            if (parentElement != null)
            {
                var ps = parentElement.inlineStyle;
                row = ps.flexDirection.IsSet && ps.flexDirection.value == FlexDirection.Row;
                if (ps.alignItems.IsSet && ps.alignItems.value != Align.Stretch && ps.alignItems.value != Align.Auto) stretch = false;
            }
            if (s.alignSelf.IsSet && s.alignSelf.value != Align.Auto) stretch = s.alignSelf.value == Align.Stretch;
            bool grow = s.flexGrow.IsSet && s.flexGrow.value > 0f;
            float w = Axis(s.width, s.left, s.right, s.marginLeft, s.marginRight, s.minWidth, s.maxWidth, pw, absolute,
                parentElement != null && (row ? grow : stretch), out float x);
            float h = Axis(s.height, s.top, s.bottom, s.marginTop, s.marginBottom, s.minHeight, s.maxHeight, ph, absolute,
                parentElement != null && (row ? stretch : grow), out float y);
            return new Rect(x, y, w, h);
        }

        static float Axis(StyleLength size, StyleLength start, StyleLength end, StyleLength marginStart, StyleLength marginEnd,
                          StyleLength min, StyleLength max, float parent, bool absolute, bool fill, out float pos)
        {
            float m0 = Px(marginStart, parent), m1 = Px(marginEnd, parent);
            float sz;
            if (size.IsSet) sz = size.value.Resolve(parent);
            else if (absolute) sz = start.IsSet && end.IsSet ? parent - Px(start, parent) - Px(end, parent) - m0 - m1 : 0f;
            else sz = fill ? parent - m0 - m1 : 0f;
            if (max.IsSet) sz = Mathf.Min(sz, max.value.Resolve(parent));
            if (min.IsSet) sz = Mathf.Max(sz, min.value.Resolve(parent));
            if (sz < 0f || float.IsNaN(sz)) sz = 0f;
            if (absolute)
                pos = start.IsSet ? Px(start, parent) + m0 : end.IsSet ? parent - Px(end, parent) - m1 - sz : m0;
            else
                pos = m0 + (start.IsSet ? Px(start, parent) : end.IsSet ? -Px(end, parent) : 0f);
            return sz;
        }

        /// Shown by its own style: display not None and visibility not Hidden.
        internal bool IsShown
        {
            get
            {
                var s = inlineStyle;
                return !(s.display.IsSet && s.display.value == DisplayStyle.None)
                    && !(s.visibility.IsSet && s.visibility.value == Visibility.Hidden);
            }
        }

        /// Shown itself and through all its ancestors, under the root of an active, enabled UIDocument.
        internal bool IsVisibleOnScreen
        {
            get
            {
                var e = this;
                for (; ; e = e.hierarchyParent)
                {
                    if (!e.IsShown) return false;
                    if (e.hierarchyParent == null) break;
                }
                return e.document != null && e.document.isActiveAndEnabled;
            }
        }
    }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement owner;

        internal VisualElementStyleSheetSet(VisualElement owner)
        {
            this.owner = owner;
        }

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) return;
            owner.sheets ??= new List<StyleSheet>();
            if (!owner.sheets.Contains(styleSheet)) owner.sheets.Add(styleSheet);
        }

        public bool Contains(StyleSheet styleSheet) => owner.sheets != null && owner.sheets.Contains(styleSheet);
    }

    /// A style sheet asset; its rules are art and are not applied.
    public class StyleSheet : ScriptableObject
    {
    }

    public static class RuntimePanelUtils
    {
        /// Screen position (origin top-left, as the callers pass it) to panel position; the panel has the screen's size.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    // ---- Drawing (calls kept, nothing drawn) -------------------------------------

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public class Painter2D
    {
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Fill() { }
        public void Stroke() { }
    }
}
