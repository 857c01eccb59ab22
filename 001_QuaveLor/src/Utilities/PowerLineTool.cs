/*
 * Per-frame input handling for drawing power lines, active only between Select and Cancel and only
 * in Build view mode. The first click on an endpoint building sets the start. After that, a
 * two-point preview follows the building or ground under the cursor, shows price and length in
 * Status and a problem in BlockReason, and a click asks PowerGrid.Build for the line. On success
 * the target becomes the next start, so lines can be chained. Escape cancels. Right click first
 * clears the start, and cancels when there is none.
 */
using System;
using QuaveLor.Building;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Utilities
{
    /// <summary>
    /// Baut Hochspannungsleitungen: erster Klick auf ein Kraftwerk/Umspannwerk
    /// (Start), zweiter auf das Ziel. Preis und Länge werden live
    /// in der Vorschau angezeigt.
    /// </summary>
    public class PowerLineTool : MonoBehaviour
    {
        [SerializeField] ViewModeManager viewModes;
        [SerializeField] PowerGrid grid;
        [SerializeField] Camera worldCamera;

        public bool IsActive { get; private set; }
        public string Status { get; private set; }
        public string BlockReason { get; private set; }
        /// <summary>
        /// When set and returning true, no raycasts are made, so nothing counts as hovered.
        /// </summary>
        public Func<bool> IsPointerOverUI { get; set; }
        public event Action Changed;

        PlacedBuilding start;
        /// <summary>
        /// Created once in Awake and reused by every drag.
        /// </summary>
        LineRenderer preview;

        void Awake()
        {
            if (worldCamera == null) worldCamera = Camera.main;
            var go = new GameObject("Stromleitung-Vorschau");
            preview = go.AddComponent<LineRenderer>();
            preview.widthMultiplier = 1.2f;
            preview.material = new Material(Shader.Find("Sprites/Default"));
            preview.positionCount = 2;
            preview.enabled = false;
        }

        /// <summary>
        /// Status is not set here; the next Update fills it.
        /// </summary>
        public void Select()
        {
            IsActive = true;
            start = null;
            Changed?.Invoke();
        }

        public void Cancel()
        {
            // Returning early keeps repeated calls from raising Changed again.
            if (!IsActive) return;
            IsActive = false;
            start = null;
            preview.enabled = false;
            Status = BlockReason = null;
            Changed?.Invoke();
        }

        void Update()
        {
            if (!IsActive) return;
            // Checked each frame until PowerGrid.Instance exists.
            if (grid == null) grid = PowerGrid.Instance;

            // Switching to another view mode ends the tool.
            if (viewModes != null && viewModes.Mode != ViewMode.Build)
            {
                Cancel();
                return;
            }

            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            if (mouse == null || keyboard == null || grid == null) return;

            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                EscapeKey.Consume();
                Cancel();
                return;
            }
            if (Cameras.BuildCameraController.RightClick)
            {
                // With a start, right click only clears it, and the frame continues in
                // start-selection mode.
                if (start != null) { start = null; }
                else { Cancel(); return; }
            }

            var ray = worldCamera.ScreenPointToRay(mouse.position.ReadValue());
            bool overUi = IsPointerOverUI != null && IsPointerOverUI();
            PlacedBuilding under = null;
            Vector3 groundPoint = Vector3.zero;
            bool hasGround = !overUi && BuildGrid.RaycastGround(ray, out groundPoint);
            // A hit on a child collider still finds its building through GetComponentInParent.
            if (!overUi && Physics.Raycast(ray, out RaycastHit hit, 5000f))
                under = hit.collider.GetComponentInParent<PlacedBuilding>();

            BlockReason = null;

            if (start == null)
            {
                Status = "Stromleitung: Kraftwerk oder Umspannwerk anklicken (Start)";
                if (under != null && !PowerGrid.IsEndpoint(under))
                    BlockReason = "Leitungen beginnen an Kraftwerken und Umspannwerken";
                preview.enabled = false;
                // Only a completed endpoint can become the start.
                if (mouse.leftButton.wasPressedThisFrame && under != null && PowerGrid.IsEndpoint(under))
                    start = under;
                return;
            }

            // The preview runs 14 m above the building positions; the real cables use the TopOf
            // points instead.
            Vector3 from = start.transform.position + Vector3.up * 14f;
            Vector3 to = under != null ? under.transform.position + Vector3.up * 14f : groundPoint + Vector3.up * 14f;
            float length = Vector3.Distance(new Vector3(from.x, 0, from.z), new Vector3(to.x, 0, to.z));
            // Uses the same rounding as PowerGrid.CostOf: 700 m gives 700 × 90 / 100 = 630, then ×
            // 100 = 63,000.
            int cost = Mathf.RoundToInt(length * PowerGrid.CostPerMeter / 100f) * 100;

            Status = $"Stromleitung von {start.Definition.displayName}: {GameSettings.Distance(length)} · " +
                     $"{GameSettings.Money(cost)} · Ziel anklicken · Rechtsklick: Start neu wählen";

            // Over a building, the full Check runs. Over open ground, only the length is tested,
            // and that result tints the preview but is not shown as BlockReason.
            string problem = under != null ? grid.Check(start, under)
                : length > PowerGrid.MaxLength ? "Zu lang" : null;
            BlockReason = under == null ? null : problem;

            preview.enabled = hasGround || under != null;
            preview.SetPosition(0, from);
            preview.SetPosition(1, to);
            // Yellow only when a building is hovered and Check passes; red otherwise.
            var color = under != null && problem == null ? new Color(1f, 0.85f, 0.2f, 0.9f)
                : new Color(1f, 0.35f, 0.3f, 0.8f);
            preview.startColor = preview.endColor = color;

            if (!mouse.leftButton.wasPressedThisFrame || under == null) return;
            if (grid.Build(start, under, out string reason))
            {
                // Changed fires only after a successful build.
                start = under; // durchgehend weiterziehen
                Changed?.Invoke();
            }
            else BlockReason = reason;
        }
    }
}
