/*
 * Shows two floating labels over the game view and repositions them on every Update. One follows
 * the mouse and shows the status of the first active tool found, with a green or red left border
 * depending on whether that tool reports a block reason. The other hangs above the road tool's
 * measure anchor in world space and shows its measure text. Both are created once in the
 * constructor, added to the given root, start hidden, and are hidden again whenever the pointer is
 * over other UI, no panel is attached, or there is nothing to show.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using QuaveLor.Building;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using QuaveLor.Zoning;

namespace QuaveLor.UI
{
    /// <summary>
    /// Kleines Info-Schild am Mauszeiger: der Status des aktiven Werkzeugs,
    /// aber neben dem Cursor statt unten links.
    /// </summary>
    internal sealed class CursorTip
    {
        private readonly VisualElement root;
        private readonly Label label;
        private readonly Label measure;
        private readonly BuildTool buildTool;
        private readonly RoadTool roadTool;
        private readonly ZoneTool zoneTool;
        /// <summary>
        /// Queried on every frame; while it returns true both labels stay hidden.
        /// </summary>
        private readonly System.Func<bool> pointerOverUI;
        /// <summary>
        /// The line, power and roundabout tools come through delegates called on every Update, so
        /// each may be null or a different instance over time, while the build, road and zone tools
        /// are fixed at construction.
        /// </summary>
        private readonly System.Func<LineTool> lineTool;
        private readonly System.Func<PowerLineTool> powerTool;
        private readonly System.Func<RoundaboutTool> roundaboutTool;
        public CursorTip(
            VisualElement root,
            BuildTool buildTool,
            RoadTool roadTool,
            ZoneTool zoneTool,
            System.Func<LineTool> lineTool,
            System.Func<PowerLineTool> powerTool,
            System.Func<RoundaboutTool> roundaboutTool,
            System.Func<bool> pointerOverUI)
        {
            this.root = root;
            this.buildTool = buildTool;
            this.roadTool = roadTool;
            this.zoneTool = zoneTool;
            this.lineTool = lineTool;
            this.powerTool = powerTool;
            this.roundaboutTool = roundaboutTool;
            this.pointerOverUI = pointerOverUI;
            // Ignored picking means the label under the cursor never receives pointer events and
            // cannot swallow clicks.
            label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList("ds-cursor-tip");
            label.style.position = Position.Absolute;
            label.style.fontSize = 13;
            label.style.color = Color.white;
            label.style.backgroundColor = new Color(0.05f, 0.07f, 0.1f, 0.92f);
            label.style.paddingLeft = 9;
            label.style.paddingRight = 9;
            label.style.paddingTop = 5;
            label.style.paddingBottom = 5;
            UiBlocks.Radius(label, 7f);
            label.style.borderLeftWidth = 3;
            // Hidden until Update finds text to show.
            label.style.display = DisplayStyle.None;
            root.Add(label);

            // Länge und Winkel am Ende der Strecke, ein gutes Stück überm Boden
            measure = new Label { pickingMode = PickingMode.Ignore };
            measure.style.position = Position.Absolute;
            measure.style.fontSize = 15;
            measure.style.unityFontStyleAndWeight = FontStyle.Bold;
            measure.style.unityTextAlign = TextAnchor.MiddleCenter;
            measure.style.color = Color.white;
            measure.style.backgroundColor = new Color(0.05f, 0.07f, 0.1f, 0.88f);
            measure.style.paddingLeft = 10;
            measure.style.paddingRight = 10;
            measure.style.paddingTop = 4;
            measure.style.paddingBottom = 5;
            UiBlocks.Radius(measure, 8f);
            measure.style.borderBottomWidth = 3;
            measure.style.display = DisplayStyle.None;
            root.Add(measure);
        }

        /// <summary>
        /// Places the measure label so its bottom centre sits on the screen point two world units
        /// above roadTool.MeasureAnchor, and hides it when the road tool is missing or inactive,
        /// has no measure text, there is no main camera or panel, or the pointer is over UI.
        /// </summary>
        private void UpdateMeasure()
        {
            Camera cam = Camera.main;
            if (roadTool == null || !roadTool.IsActive || roadTool.MeasureText == null
                || cam == null || root.panel == null || pointerOverUI()) {
                measure.style.display = DisplayStyle.None;
                return;
            }
            Vector3 s = cam.WorldToScreenPoint(roadTool.MeasureAnchor + Vector3.up * 2f);
            // A negative z means the point lies behind the camera, where the projected x and y
            // would be mirrored, so the label is hidden instead.
            if (s.z < 0f) { measure.style.display = DisplayStyle.None; return; }
            // Screen positions start at the bottom left while panel positions start at the top
            // left, hence y is flipped with Screen.height before converting.
            Vector2 p = RuntimePanelUtils.ScreenToPanel(
                root.panel, new Vector2(s.x, Screen.height - s.y));
            measure.style.display = DisplayStyle.Flex;
            measure.text = roadTool.MeasureText;
            measure.style.borderBottomColor = roadTool.BlockReason == null ? UiBlocks.Good : UiBlocks.Danger;
            // resolvedStyle is NaN before the label's first layout, so the offset is zero on that
            // frame; afterwards w = 120, h = 30 and p = (400, 300) give left = 340 and top = 270,
            // centring the label with its bottom edge on the anchor.
            float w = measure.resolvedStyle.width, h = measure.resolvedStyle.height;
            measure.style.left = p.x - (float.IsNaN(w) ? 0f : w * 0.5f);
            measure.style.top = p.y - (float.IsNaN(h) ? 0f : h);
        }

        /// <summary>
        /// Refreshes the measure label first, then picks the cursor text and its colour.
        /// </summary>
        public void Update()
        {
            UpdateMeasure();
            string txt = null;
            bool ok = true;
            LineTool lt = lineTool();
            PowerLineTool pt = powerTool();
            RoundaboutTool rt = roundaboutTool();
            // Only the first matching branch counts, in the order build, road, line, power,
            // roundabout, zone. The build branch does not require CursorInfo to be non-null, so an
            // active build tool without info hides the tip even if another tool has a status.
            if (buildTool != null && buildTool.IsActive) {
                txt = buildTool.CursorInfo;
                ok = buildTool.CursorInfoOk;
            } else if (roadTool != null && roadTool.IsActive && roadTool.Status != null) {
                // The other tools append their block reason on a second line after a cross mark,
                // and ok is false exactly when such a reason exists.
                txt = roadTool.Status + (roadTool.BlockReason != null ? "\n✖ " + roadTool.BlockReason : "");
                ok = roadTool.BlockReason == null;
            } else if (lt != null && lt.IsActive && lt.Status != null) {
                txt = lt.Status + (lt.BlockReason != null ? "\n✖ " + lt.BlockReason : "");
                ok = lt.BlockReason == null;
            } else if (pt != null && pt.IsActive && pt.Status != null) {
                txt = pt.Status + (pt.BlockReason != null ? "\n✖ " + pt.BlockReason : "");
                ok = pt.BlockReason == null;
            } else if (rt != null && rt.IsActive && rt.Status != null) {
                txt = rt.Status + (rt.BlockReason != null ? "\n✖ " + rt.BlockReason : "");
                ok = rt.BlockReason == null;
            } else if (zoneTool != null && zoneTool.IsActive && zoneTool.Status != null) {
                txt = zoneTool.Status + (zoneTool.BlockReason != null ? "\n✖ " + zoneTool.BlockReason : "");
                ok = zoneTool.BlockReason == null;
            }

            Mouse mouse = Mouse.current;
            // Empty text, no mouse device, no attached panel or a pointer over UI hides the tip.
            if (string.IsNullOrEmpty(txt) || mouse == null || root.panel == null || pointerOverUI()) {
                label.style.display = DisplayStyle.None;
                return;
            }
            label.style.display = DisplayStyle.Flex;
            label.text = txt;
            label.style.borderLeftColor = ok ? UiBlocks.Good : UiBlocks.Danger;

            Vector2 m = mouse.position.ReadValue();
            Vector2 p = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(m.x, Screen.height - m.y));
            // Offsets of 18 and 16 panel units put the tip beside and below the cursor rather than
            // under it.
            label.style.left = p.x + 18f;
            label.style.top = p.y + 16f;
            // Moves the label to the end of root's children so it draws over siblings added after
            // it.
            label.BringToFront();
        }
    }
}
