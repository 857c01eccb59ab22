/*
 * Tints a road segment's mesh by its condition through a MaterialPropertyBlock on material slot 0,
 * and swaps in a flat red highlight while the segment is selected.
 */
using UnityEngine;

namespace QuaveLor.Roads {
    public class RoadSegmentView : MonoBehaviour {
        public int SegmentId { get; set; }
        static readonly Color Worn = new(0.9f, 0.89f, 0.86f);
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int DetailAlbedoScale = Shader.PropertyToID("_DetailAlbedoMapScale");
        static readonly int DetailNormalScale = Shader.PropertyToID("_DetailNormalMapScale");
        /// <summary>
        /// One block is shared by every instance and created on first use, so each call reloads or
        /// clears it before writing.
        /// </summary>
        static MaterialPropertyBlock block;

        public void RefreshTint(float condition) {
            if (TryGetComponent<MeshRenderer>(out var r)) ApplyWear(r, condition);
        }

        public static void ApplyWear(Renderer r, float condition) {
            block ??= new MaterialPropertyBlock();
            r.GetPropertyBlock(block, 0);
            // SmoothStep clamps condition to 0..1, so condition 0.5 gives wear 0.5, while 1 or
            // more gives wear 0: white, lowest detail scales.
            var wear = 1f - Mathf.SmoothStep(0f, 1f, condition);
            block.SetColor(BaseColor, Color.Lerp(Color.white, Worn, wear));
            block.SetFloat(DetailAlbedoScale, Mathf.Lerp(0.35f, 2.4f, wear));
            block.SetFloat(DetailNormalScale, Mathf.Lerp(0.25f, 3f, wear));
            r.SetPropertyBlock(block, 0);
        }

        public void Highlight(bool on, float condition) {
            if (!TryGetComponent<MeshRenderer>(out var r)) return;
            // Removes the highlight block from the renderer, then reapplies wear.
            if (!on) { r.SetPropertyBlock(null, 0); RefreshTint(condition); return; }
            block ??= new MaterialPropertyBlock();
            // Drops the wear detail scales, so the highlight sets only the base color.
            block.Clear();
            block.SetColor(BaseColor, new Color(1f, 0.35f, 0.3f));
            r.SetPropertyBlock(block, 0);
        }
    }
}
