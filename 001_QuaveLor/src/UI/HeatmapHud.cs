/*
 * Builds a panel pinned to the top right that holds a layer picker and a legend for the active
 * heatmap layer. The HUD keeps no selection of its own: picker state, the active layer and the
 * layer list all live on HeatmapSystem. Its Changed event and TogglePicker only set a dirty flag,
 * and the owner's calls to Tick do the work, either rebuilding both panels from scratch or
 * refreshing the legend's note. Several changes between two Ticks therefore cost a single rebuild.
 */
using QuaveLor.Core;
using QuaveLor.World.Heatmaps;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>The map's colored layers. "H" opens a picker, the active one shows a
    /// legend so the colors aren't a guess.</summary>
    internal sealed partial class HeatmapHud
    {
        readonly HeatmapSystem heatmaps;
        readonly ViewModeManager viewModes;
        readonly VisualElement picker, legend;
        /// <summary>
        /// Points at the note label inside the current legend, or null when no layer is active, so
        /// Tick knows whether there is a label to refresh.
        /// </summary>
        Label legendNote;
        /// <summary>
        /// Unscaled time of the next note refresh, so the note still updates while game time is
        /// paused or slowed.
        /// </summary>
        float nextNote;

        static Texture2D goodBar, badBar;
        public VisualElement Root { get; }
        /// <summary>
        /// Starts true so the first Tick builds the content.
        /// </summary>
        bool dirty = true;

        public HeatmapHud(HeatmapSystem heatmaps, ViewModeManager viewModes)
        {
            this.heatmaps = heatmaps;
            this.viewModes = viewModes;
            // Ignore keeps the root's empty area from swallowing map clicks, while its child
            // panels still receive input.
            Root = new VisualElement { pickingMode = PickingMode.Ignore };
            Root.style.position = Position.Absolute;
            Root.style.right = 16;
            Root.style.top = 92;
            Root.style.width = 270;
            picker = new VisualElement();
            UiKit.Window(picker);
            UiBlocks.Padding(picker, 10, 12);
            picker.AddToClassList("blocks-input");
            legend = new VisualElement();
            UiKit.Window(legend);
            UiBlocks.Padding(legend, 10, 12);
            legend.style.marginTop = 8;
            legend.AddToClassList("blocks-input");
            Root.Add(picker);
            Root.Add(legend);
            // A change only marks the HUD dirty; the rebuild waits for the next Tick.
            if (heatmaps != null) heatmaps.Changed += () => dirty = true;
        }

        public void TogglePicker()
        {
            if (heatmaps == null) return;
            // The open flag is stored on HeatmapSystem, so other code reading PickerOpen sees the
            // toggle.
            heatmaps.PickerOpen = !heatmaps.PickerOpen;
            dirty = true;
        }

        public void Tick()
        {
            // The picker is for the builder.
            bool buildMode = viewModes == null || viewModes.Mode == ViewMode.Build;
            // Visibility is set before the null check, so a HUD without a HeatmapSystem stays
            // hidden. With an active layer in a non-build mode it is hidden too, but the layer
            // stays active.
            Root.style.display = buildMode && heatmaps != null
                && (heatmaps.PickerOpen || heatmaps.Active != null) ? DisplayStyle.Flex : DisplayStyle.None;
            if (heatmaps == null) return;
            // Returns straight after a rebuild because Rebuild already wrote the current note.
            if (dirty) { dirty = false; Rebuild(); return; }
            // Between rebuilds only the note is refreshed, once a second.
            if (legendNote != null && heatmaps.Active != null && Time.unscaledTime >= nextNote)
            {
                nextNote = Time.unscaledTime + 1f;
                string note = heatmaps.Active.Note;
                // A null note becomes empty text, and the next line hides the label.
                legendNote.text = note ?? "";
                legendNote.style.display = string.IsNullOrEmpty(note) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        void Rebuild()
        {
            // Everything is torn down and recreated, so buttons and callbacks from an earlier
            // rebuild never survive.
            picker.Clear();
            picker.style.display = heatmaps.PickerOpen ? DisplayStyle.Flex : DisplayStyle.None;
            if (heatmaps.PickerOpen)
            {
                picker.Add(UiKit.Header("Ansichten", "Taste H · noch einmal klicken blendet aus",
                    () => { heatmaps.PickerOpen = false; dirty = true; }));
                // Layers are grouped instead of one flat list.
                var groups = new System.Collections.Generic.List<string>();
                // Groups keep their first-appearance order, so groups A, B, A give the headers A
                // then B.
                foreach (var l in heatmaps.Layers) if (!groups.Contains(l.Group)) groups.Add(l.Group);
                foreach (var group in groups)
                {
                    var head = UiBlocks.Text(group.ToUpperInvariant(), 10,
                        new Color(UiBlocks.Accent.r, UiBlocks.Accent.g, UiBlocks.Accent.b, 0.85f), true);
                    head.style.marginTop = 8;
                    head.style.marginBottom = 3;
                    head.style.letterSpacing = 1.2f;
                    picker.Add(head);
                    var row = new VisualElement();
                    row.style.flexDirection = FlexDirection.Row;
                    row.style.flexWrap = Wrap.Wrap;
                    // Scans the whole list for each group, so layers keep their list order inside
                    // a group.
                    foreach (var layer in heatmaps.Layers)
                    {
                        if (layer.Group != group) continue;
                        var on = heatmaps.Active == layer;
                        var b = new VisualElement();
                        b.style.flexDirection = FlexDirection.Row;
                        b.style.alignItems = Align.Center;
                        b.style.height = 26;
                        b.style.marginRight = 5;
                        b.style.marginBottom = 5;
                        UiBlocks.Padding(b, 0, 9);
                        // A radius of half the 26-pixel height rounds the ends into a pill.
                        UiBlocks.Radius(b, 13);
                        b.style.backgroundColor = on
                            ? new Color(UiBlocks.Accent.r, UiBlocks.Accent.g, UiBlocks.Accent.b, 0.22f)
                            : new Color(1, 1, 1, 0.06f);
                        UiBlocks.Border(b, 1, on ? UiBlocks.Accent : new Color(1, 1, 1, 0.08f));
                        var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                        dot.style.width = 8; dot.style.height = 8; dot.style.marginRight = 6;
                        UiBlocks.Radius(dot, 4);
                        // Only the layer's direction picks the dot color, so all layers with the
                        // same HigherIsBetter value share one dot color.
                        dot.style.backgroundColor = HeatmapSystem.ColorFor(layer.HigherIsBetter ? 0.85f : 0.1f);
                        b.Add(dot);
                        b.Add(UiBlocks.Text(layer.Name, 12, on ? UiBlocks.Accent : Color.white, on));
                        b.tooltip = layer.Description;
                        b.AddToClassList("ds-btn");
                        // Each iteration captures its own layer. The handler leaves dirty alone,
                        // so the highlight moves only when Changed fires or the HUD is marked
                        // dirty some other way.
                        b.RegisterCallback<ClickEvent>(_ => heatmaps.Show(layer));
                        row.Add(b);
                    }
                    picker.Add(row);
                }
            }
            legend.Clear();
            // Cleared before the early return so Tick never writes to a label that was removed
            // from the legend.
            legendNote = null;
            var layerNow = heatmaps.Active;
            legend.style.display = layerNow != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (layerNow == null) return;
            var title = new VisualElement { style = { flexDirection = FlexDirection.Row, justifyContent = Justify.SpaceBetween, alignItems = Align.Center } };
            title.Add(UiBlocks.Text(layerNow.Name, 15, Color.white, true));
            // Passes a null layer typed as HeatmapLayer.
            var off = UiBlocks.SmallButton("Aus", () => heatmaps.Show((HeatmapLayer)null));
            title.Add(off);
            legend.Add(title);
            var desc = UiBlocks.Text(layerNow.Description, 11, UiBlocks.TextDim, false);
            desc.style.whiteSpace = WhiteSpace.Normal;
            desc.style.marginTop = 3;
            legend.Add(desc);
            // A gradient bar between the low and the high label.
            var bar = new VisualElement();
            bar.style.height = 10;
            bar.style.marginTop = 8;
            UiBlocks.Radius(bar, 5);
            // The gradient texture depends only on the layer's direction.
            bar.style.backgroundImage = new StyleBackground(Bar(layerNow.HigherIsBetter));
            bar.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            legend.Add(bar);
            var labels = new VisualElement();
            labels.style.flexDirection = FlexDirection.Row;
            labels.style.justifyContent = Justify.SpaceBetween;
            labels.style.marginTop = 2;
            // SpaceBetween puts the low label under the left end of the bar and the high label
            // under the right end.
            labels.Add(UiBlocks.Text(layerNow.LowLabel, 11, UiBlocks.TextDim, false));
            labels.Add(UiBlocks.Text(layerNow.HighLabel, 11, UiBlocks.TextDim, false));
            legend.Add(labels);
            legendNote = UiBlocks.Text(layerNow.Note ?? "", 11, new Color(1f, 0.72f, 0.62f), true);
            legendNote.style.whiteSpace = WhiteSpace.Normal;
            legendNote.style.marginTop = 6;
            // An empty or null note hides the label until a later refresh in Tick finds text.
            legendNote.style.display = string.IsNullOrEmpty(layerNow.Note) ? DisplayStyle.None : DisplayStyle.Flex;
            legend.Add(legendNote);
        }
    }
}
