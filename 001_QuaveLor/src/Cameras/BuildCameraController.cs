using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Cameras
{
    /// <summary>
    /// Baukamera: kreist über dem Blickpunkt <see cref="Focus"/>. WASD (und der Bildschirmrand)
    /// schieben, das Mausrad zoomt, Ziehen mit der rechten Maustaste dreht. Ein Rechtsklick ohne
    /// Ziehen meldet sich einen Frame lang als <see cref="RightClick"/>; damit brechen die Werkzeuge ab.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class BuildCameraController : MonoBehaviour
    {
        [SerializeField] private float panSpeed = 60f;
        [SerializeField] private float zoomStep = 0.1f;
        [SerializeField] private float minDistance = 20f;
        [SerializeField] private float maxDistance = 900f;
        [SerializeField] private float pitch = 50f;
        [SerializeField] private float turnSpeed = 0.25f;

        /// <summary>Rechtsklick in diesem Frame, der die Ansicht nicht gedreht hat.</summary>
        public static bool RightClick { get; private set; }

        /// <summary>Der Punkt am Boden, auf den die Kamera schaut.</summary>
        public Vector3 Focus { get; private set; }

        private Vector3 target;
        private float distance = 220f;
        private float yaw;
        private Vector2 lastPointer;
        private float dragged;

        private void Awake()
        {
            yaw = transform.eulerAngles.y;
            Focus = target = Ground(transform.position + transform.forward * distance);
        }

        private void OnDisable() { RightClick = false; }

        /// <summary>Richtet die Kamera auf <paramref name="point"/>; mit snap ohne Gleitflug.</summary>
        public void SetFocus(Vector3 point, bool snap = false)
        {
            target = Ground(point);
            if (snap) { Focus = target; Place(); }
        }

        private void Update()
        {
            RightClick = false;
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            SettingsData s = GameSettings.Data;
            float dt = Time.unscaledDeltaTime;
            if (mouse != null)
            {
                Vector2 pointer = mouse.position.ReadValue();
                if (mouse.rightButton.wasPressedThisFrame) dragged = 0f;
                else if (mouse.rightButton.isPressed)
                {
                    float dx = pointer.x - lastPointer.x;
                    dragged += Mathf.Abs(dx);
                    yaw += dx * turnSpeed * s.mouseSensitivity;
                }
                if (mouse.rightButton.wasReleasedThisFrame && dragged < 4f) RightClick = true;
                lastPointer = pointer;

                float scroll = mouse.scroll.ReadValue().y;
                // With Ctrl held the wheel belongs to the tool (ZoneTool's brush size).
                if (scroll != 0f && !(keyboard != null && keyboard.ctrlKey.isPressed)) distance = Mathf.Clamp(distance * (1f - Mathf.Sign(scroll) * zoomStep), minDistance, maxDistance);
            }

            Vector2 move = Vector2.zero;
            if (keyboard != null)
            {
                if (keyboard.wKey.isPressed) move.y += 1f;
                if (keyboard.sKey.isPressed) move.y -= 1f;
                if (keyboard.dKey.isPressed) move.x += 1f;
                if (keyboard.aKey.isPressed) move.x -= 1f;
            }
            if (s.edgeScrolling && mouse != null)
            {
                Vector2 p = mouse.position.ReadValue();
                if (p.x <= 2f) move.x -= 1f; else if (p.x >= Screen.width - 2f) move.x += 1f;
                if (p.y <= 2f) move.y -= 1f; else if (p.y >= Screen.height - 2f) move.y += 1f;
            }
            if (move != Vector2.zero)
            {
                // Faster when zoomed out, so a pan covers about the same share of the screen.
                Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
                Vector3 step = turn * new Vector3(move.x, 0f, move.y).normalized;
                target = Ground(target + step * panSpeed * s.buildCameraSpeed * (distance / 220f) * dt);
            }
            // The ground may have been reshaped since (a new map), so the target stays on it.
            target = Ground(target);
            Focus = Vector3.Lerp(Focus, target, 1f - Mathf.Exp(-8f * dt));
        }

        private void LateUpdate() { Place(); }

        private void Place()
        {
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            transform.SetPositionAndRotation(Focus - rotation * Vector3.forward * distance, rotation);
        }

        private static Vector3 Ground(Vector3 p)
        {
            Terrain terrain = Terrain.activeTerrain;
            p.y = terrain != null ? terrain.SampleHeight(p) + terrain.transform.position.y : 0f;
            return p;
        }
    }
}
