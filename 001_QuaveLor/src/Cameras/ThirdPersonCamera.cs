using QuaveLor.Core;
using QuaveLor.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Cameras
{
    /// <summary>
    /// Gehkamera: folgt dem Bürgermeister von hinten und dreht sich mit der Maus; das Mausrad
    /// stellt den Abstand (2–15 m).
    /// Solange ein Menü, das Handy, die Karte oder ein Gespräch offen ist, ist
    /// <see cref="InputBlocked"/> gesetzt und die Maus dreht nicht mit.
    /// </summary>
    public class ThirdPersonCamera : MonoBehaviour
    {
        [SerializeField] private MayorController mayor;
        [SerializeField] private float distance = 6f;
        [SerializeField] private float height = 1.7f;
        [SerializeField] private float turnSpeed = 0.2f;

        public static bool InputBlocked;

        private float yaw;
        private float pitch = 15f;
        private Vector2 lastPointer;

        private void OnEnable()
        {
            if (mayor != null) yaw = mayor.transform.eulerAngles.y;
            if (Mouse.current != null) lastPointer = Mouse.current.position.ReadValue();
        }

        private void LateUpdate()
        {
            if (mayor == null) return;
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 pointer = mouse.position.ReadValue();
                if (!InputBlocked)
                {
                    SettingsData s = GameSettings.Data;
                    Vector2 delta = (pointer - lastPointer) * turnSpeed * s.mouseSensitivity;
                    yaw += delta.x;
                    pitch = Mathf.Clamp(pitch + (s.invertMouseY ? delta.y : -delta.y), -20f, 70f);
                    float scroll = mouse.scroll.ReadValue().y;
                    if (scroll != 0f) distance = Mathf.Clamp(distance - Mathf.Sign(scroll), 2f, 15f);
                }
                lastPointer = pointer;
            }
            Vector3 head = mayor.transform.position + Vector3.up * height;
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            transform.SetPositionAndRotation(head - rotation * Vector3.forward * distance, rotation);
        }
    }
}
