/*
 * Places, moves and deletes crosswalks on road segments while the tool is active and the view is
 * in build mode. Select turns the tool on and Cancel turns it off. Each frame, Update turns the
 * ground point under the cursor into hovering, deleting, grabbing or placing a crosswalk. The
 * dragging field carries a held crosswalk across frames until the left button is released, and a
 * flat disc marker shows the point being worked on.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Roads
{
    /// <summary>
    /// Zebrastreifen: Linksklick setzt einen auf ein Straßensegment, Ziehen verschiebt ihn,
    /// Rechtsklick löscht ihn.
    /// </summary>
    public class CrosswalkTool : MonoBehaviour
    {
        [SerializeField] QuaveLor.Core.ViewModeManager viewModes;
        [SerializeField] RoadGraph graph;
        [SerializeField] Camera worldCamera;
        [SerializeField] Material markerMaterial;

        /// <summary>
        /// Crosswalk held by the left button, or null when nothing is being dragged.
        /// </summary>
        Crosswalk dragging;
        GameObject marker;

        public bool IsActive { get; private set; }
        public event System.Action Changed;

        /// <summary>Zeigt, ob der Cursor auf einem HUD-Panel ist.</summary>
        public System.Func<bool> IsPointerOverUI { get; set; }

        void Awake()
        {
            if (worldCamera == null) worldCamera = Camera.main;
            // flache Scheibe als Standort-Marker
            marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            marker.name = "Zebrastreifen-Markierung";
            // A Unity cylinder is 1 m wide and 2 m tall, so the scale below makes a disc 5 m
            // across and 0.1 m thick. Its collider is removed so the marker takes no part in
            // physics queries.
            Destroy(marker.GetComponent<Collider>());
            marker.transform.localScale = new Vector3(5f, 0.05f, 5f);
            if (markerMaterial != null) marker.GetComponent<Renderer>().sharedMaterial = markerMaterial;
            marker.SetActive(false);
        }

        public void Select()
        {
            IsActive = true;
            Changed?.Invoke();
        }

        public void Cancel()
        {
            if (!IsActive) return;
            IsActive = false;
            dragging = null;
            marker.SetActive(false);
            Changed?.Invoke();
        }

        void Update()
        {
            if (!IsActive) return;
            if (viewModes != null && viewModes.Mode != QuaveLor.Core.ViewMode.Build) { Cancel(); return; }
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            if (mouse == null) return;
            // Escape ist Bauwerkzeug-Konvention (EscapeKey-Regel)
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                QuaveLor.Core.EscapeKey.Consume();
                Cancel();
                return;
            }

            bool overUI = IsPointerOverUI != null && IsPointerOverUI();
            var ray = worldCamera.ScreenPointToRay(mouse.position.ReadValue());
            // During a drag the pointer may cross the HUD without dropping the crosswalk. Without
            // a ground hit, nothing else happens this frame.
            if ((overUI && dragging == null) || !QuaveLor.Building.BuildGrid.RaycastGround(ray, out var point))
            { marker.SetActive(false); return; }

            // ziehen, bis losgelassen wird
            if (dragging != null)
            {
                var seg = graph.Segment(dragging.segment);
                if (seg == null || !mouse.leftButton.isPressed) { dragging = null; return; }
                var curve = graph.CurveOf(seg);
                // The curve parameter times the segment length gives the distance along the
                // segment, the same measure that placement uses.
                float t = curve.ClosestT(point, out _);
                graph.MoveCrosswalk(dragging, t * seg.length);
                ShowMarker(point);
                return;
            }

            var hit = graph.FindCrosswalk(point, 3.5f);
            if (hit != null) ShowMarker(point); else marker.SetActive(false);

            if (QuaveLor.Cameras.BuildCameraController.RightClick)
            {
                // Rechtsklick löscht einen hier liegenden Zebrastreifen,
                // liegt keiner, beendet er das Werkzeug.
                if (hit != null) graph.RemoveCrosswalk(hit);
                else Cancel();
                return;
            }
            // Right click is handled first, so a frame with both clicks never adds a crosswalk.
            if (!mouse.leftButton.wasPressedThisFrame) return;

            if (hit != null)
            {
                // bestehenden Zebrastreifen greifen
                dragging = hit;
                return;
            }

            // A negative id means no segment lies within 6 m.
            int segment = graph.FindSegment(point, 6f, out float t0, out _);
            if (segment < 0) return;
            var seg0 = graph.Segment(segment);
            if (seg0.type != null && (seg0.type.isHighway || seg0.type.footpath)) return; // Autobahn und Fußweg: kein Zebrastreifen
            // Keeps the crosswalk 1.6 m clear of the trimmed ends. With length 40, trimA 5 and
            // trimB 4 the range is 6.6 to 34.4, so a click at t0 0.05 (2 m) lands at 6.6.
            float distance = Mathf.Clamp(t0 * seg0.length, seg0.trimA + 1.6f, seg0.length - seg0.trimB - 1.6f);
            // The new crosswalk is held at once, so keeping the button down slides it along the
            // segment.
            dragging = graph.AddCrosswalk(segment, distance);
        }

        void ShowMarker(Vector3 point)
        {
            marker.SetActive(true);
            marker.transform.position = point + Vector3.up * 0.15f;
        }
    }
}
