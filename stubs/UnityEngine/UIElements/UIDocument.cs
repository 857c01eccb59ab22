// Stand-in for the Unity engine: UIDocument and the runtime panel all documents share (picking, focus, per-frame update).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public class UIDocument : MonoBehaviour
    {
        VisualElement root;

        /// Documents with a higher order are drawn above (and picked before) lower ones.
        public float sortingOrder { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new VisualElement { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore, document = this };
                    root.AddToClassList("unity-ui-document__root");
                    Panel.shared.Register(this);
                }
                return root;
            }
        }

        void OnEnable()
        {
            _ = rootVisualElement;
        }

        void Update()
        {
            Panel.shared.Update();
        }

        void OnDestroy()
        {
            if (root != null)
            {
                Panel.shared.focusController.OnDetach(root);
                root.document = null;
            }
            Panel.shared.Unregister(this);
        }
    }

    /// The one runtime panel (as if every UIDocument used the same PanelSettings): the screen-sized space of all
    /// documents' roots.
    sealed class Panel : IPanel
    {
        internal static readonly Panel shared = new Panel();

        readonly List<UIDocument> documents = new List<UIDocument>();
        int lastFrame = -1;
        float lastFrameTime = -1f;
        internal VisualElement capturedPointer;

        public FocusController focusController { get; } = new FocusController();

        internal void Register(UIDocument doc)
        {
            if (!documents.Contains(doc)) documents.Add(doc);
        }

        internal void Unregister(UIDocument doc)
        {
            documents.Remove(doc);
        }

        /// Active, enabled documents, topmost first (higher sortingOrder first, then creation order).
        internal List<UIDocument> VisibleDocuments()
        {
            // Destroyed documents (Unity's null rule) are dropped.
            documents.RemoveAll(d => d == null);
            var list = new List<UIDocument>();
            foreach (var d in documents)
                if (d.isActiveAndEnabled) list.Add(d);
            var order = new List<UIDocument>(list);
            list.Sort((a, b) =>
            {
                int c = b.sortingOrder.CompareTo(a.sortingOrder);
                return c != 0 ? c : order.IndexOf(a).CompareTo(order.IndexOf(b));
            });
            return list;
        }

        /// The topmost visible element under the point (panel coordinates) that does not ignore picking.
        public VisualElement Pick(Vector2 point)
        {
            foreach (var doc in VisibleDocuments())
            {
                var root = doc.rootVisualElement;
                var hit = PickIn(root, root.LayoutIn(null, 0f, 0f), point);
                if (hit != null) return hit;
            }
            return null;
        }

        static VisualElement PickIn(VisualElement e, Rect world, Vector2 p)
        {
            if (!e.IsShown) return null;
            for (int i = e.children.Count - 1; i >= 0; i--)
            {
                var c = e.children[i];
                var l = c.LayoutIn(e, world.width, world.height);
                var hit = PickIn(c, new Rect(world.x + l.x, world.y + l.y, l.width, l.height), p);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && world.Contains(p) ? e : null;
        }

        /// Once a frame (called from every UIDocument's Update): GeometryChangedEvent where an element's layout
        /// changed, due scheduled items, and generateVisualContent of elements marked dirty.
        internal void Update()
        {
            // Time is compared too, so a frame count started again (tests reset the engine) is not skipped.
            if (lastFrame == Time.frameCount && lastFrameTime == Time.unscaledTime) return;
            lastFrame = Time.frameCount;
            lastFrameTime = Time.unscaledTime;
            var geometry = new List<(VisualElement, Rect)>();
            var scheduled = new List<ScheduledItem>();
            var repaint = new List<VisualElement>();
            foreach (var doc in VisibleDocuments())
            {
                var root = doc.rootVisualElement;
                Collect(root, root.LayoutIn(null, 0f, 0f), true, geometry, scheduled, repaint);
            }
            foreach (var (e, rect) in geometry)
            {
                if (e.panel == null) continue;
                e.lastGeometry = rect;
                EventDispatch.Send(e, new GeometryChangedEvent());
            }
            long now = ScheduledItem.NowMs;
            foreach (var item in scheduled)
                if (item.element.panel != null) item.Tick(now);
            foreach (var e in repaint)
            {
                if (e.panel == null || e.generateVisualContent == null) continue;
                e.repaintDirty = false;
                try
                {
                    e.generateVisualContent(new MeshGenerationContext(e));
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        static void Collect(VisualElement e, Rect world, bool shown, List<(VisualElement, Rect)> geometry,
                            List<ScheduledItem> scheduled, List<VisualElement> repaint)
        {
            shown = shown && e.IsShown;
            if (e.scheduledItems != null) scheduled.AddRange(e.scheduledItems);
            if (e.HasCallback(typeof(GeometryChangedEvent)) && e.lastGeometry != world) geometry.Add((e, world));
            if (shown && e.repaintDirty && e.generateVisualContent != null) repaint.Add(e);
            for (int i = 0; i < e.children.Count; i++)
            {
                var c = e.children[i];
                var l = c.LayoutIn(e, world.width, world.height);
                Collect(c, new Rect(world.x + l.x, world.y + l.y, l.width, l.height), shown, geometry, scheduled, repaint);
            }
        }
    }
}
