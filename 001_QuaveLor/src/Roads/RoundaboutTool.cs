/*
 * Unity component that places a roundabout on the road graph. Select turns it on. While it is
 * active, every Update shows a 40-point ring of fixed Radius around the graph node nearest the
 * cursor. The ring is green when graph.CheckRoundabout and the money check both pass, and red when
 * either fails. A left click then asks graph.MakeRoundabout to build, and Cost is charged only if
 * the build returned segments. Leaving build view, Escape or a right click cancels. Status and
 * BlockReason carry text for the UI, Changed fires on select, cancel and a successful build, and
 * Message fires once per build.
 */
using System;
using QuaveLor.Building;
using QuaveLor.Cameras;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Roads
{
    /// <summary>
    /// Builds a roundabout: click near an intersection, the ring road is built around the
    /// intersection and the intersection's traffic lights are removed. Traffic in the ring
    /// has priority.
    /// </summary>
    public class RoundaboutTool : MonoBehaviour
    {
        /// <summary>
        /// One radius serves the preview, the check and the build, so the ring shown is the ring
        /// that gets checked and built.
        /// </summary>
        public const float Radius = 16;
        public const int Cost = 18000;

        [SerializeField] RoadGraph graph;
        [SerializeField] RoadTypeDefinition ringType;
        [SerializeField] ViewModeManager viewModes;
        [SerializeField] Camera worldCamera;

        LineRenderer preview;

        public RoadTypeDefinition RingType => ringType;
        public bool IsActive { get; private set; }
        public string Status { get; private set; }
        public string BlockReason { get; private set; }
        /// <summary>
        /// Optional hook; while it returns true the preview is hidden and clicks are ignored.
        /// </summary>
        public Func<bool> IsPointerOverUI { get; set; }

        public event Action Changed;
        public event Action<string> Message;

        void Awake()
        {
            if (worldCamera == null)
                worldCamera = Camera.main;
            var go = new GameObject("Kreisverkehr-Vorschau");
            preview = go.AddComponent<LineRenderer>();
            // Looping joins the last point back to the first; that is why the angle loop stops
            // short of 2π.
            preview.loop = true;
            preview.positionCount = 40;
            preview.widthMultiplier = 1.2f;
            preview.material = new Material(Shader.Find("Sprites/Default"));
            preview.enabled = false;
        }

        public void Select()
        {
            IsActive = true;
            Changed?.Invoke();
        }

        public void Cancel()
        {
            // Returning early keeps repeated cancels from raising Changed again.
            if (!IsActive)
                return;
            IsActive = false;
            preview.enabled = false;
            Status = null;
            BlockReason = null;
            Changed?.Invoke();
        }

        void Update()
        {
            if (!IsActive)
                return;
            // Looked up each frame until a graph exists; until then Update does nothing further.
            if (graph == null)
                graph = RoadGraph.Instance;
            if (viewModes != null && viewModes.Mode != ViewMode.Build)
            {
                Cancel();
                return;
            }
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            if (mouse == null || keyboard == null || graph == null)
                return;
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                EscapeKey.Consume();
                Cancel();
                return;
            }
            if (BuildCameraController.RightClick)
            {
                Cancel();
                return;
            }

            // Status is rebuilt and BlockReason cleared every frame, so a reason only lasts while
            // it still applies.
            Status = $"Kreisverkehr: Kreuzung anklicken · {GameSettings.Money(Cost, false)} · Rechtsklick: abbrechen";
            BlockReason = null;

            if (IsPointerOverUI != null && IsPointerOverUI())
            {
                preview.enabled = false;
                return;
            }
            if (!BuildGrid.RaycastGround(worldCamera.ScreenPointToRay(mouse.position.ReadValue()), out Vector3 cursor))
            {
                preview.enabled = false;
                return;
            }
            // A node within 25 units of the cursor is required; otherwise no ring is shown.
            int node = graph.FindNode(cursor, 25f);
            if (node < 0)
            {
                preview.enabled = false;
                return;
            }
            BlockReason = graph.CheckRoundabout(node, Radius);
            CityEconomy eco = FindAnyObjectByType<CityEconomy>();
            // Money is checked only after the graph check passes, so the graph's reason is shown
            // first.
            if (BlockReason == null && eco != null && !eco.CanAfford(Cost))
                BlockReason = "Zu wenig Geld";

            // Preview ring.
            Vector3 center = graph.Node(node).position;
            for (int i = 0; i < preview.positionCount; i++)
            {
                float t = i / (float)preview.positionCount * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Cos(t), 0, Mathf.Sin(t)) * Radius;
                // Each preview point sits 0.6 above the ground height at that point on the ring.
                p.y = RoadCurve.Ground(p) + 0.6f;
                preview.SetPosition(i, p);
            }
            preview.startColor = preview.endColor = BlockReason == null ? new Color(0.3f, 0.9f, 0.4f, 0.9f) : new Color(1f, 0.3f, 0.25f, 0.9f);
            preview.enabled = true;

            if (!mouse.leftButton.wasPressedThisFrame || BlockReason != null)
                return;
            // An empty result means nothing was built; the reason is shown and no money is taken.
            if (graph.MakeRoundabout(node, ringType, Radius, out string reason).Count == 0)
            {
                BlockReason = reason;
                return;
            }
            // Without a CityEconomy in the scene the roundabout is built without charge.
            eco?.TrySpend(Cost);
            Message?.Invoke("Kreisverkehr gebaut – Verkehr im Kreis hat Vorfahrt, die Ampeln sind weg.");
            Changed?.Invoke();
        }
    }
}
