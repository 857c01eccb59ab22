/*
 * Switches between the building view and the walking view. Tab toggles the mode; SetMode enables
 * either the build camera or the walk camera with mayor input, then raises ModeChanged. LateUpdate
 * blends the camera from its pose at the switch toward the pose it has each frame, and
 * DefaultExecutionOrder(100) runs it after scripts with lower order values.
 */
using System;
using QuaveLor.Cameras;
using QuaveLor.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Core
{
    /// <summary>
    /// Gemeinsamer Zustand der beiden Ansichten: Bau-Modus (Baukamera) und
    /// Geh-Modus (Bürgermeister). Tab schaltet um, die Kamera blendet den
    /// Wechsel weich über; andere Systeme hören auf <see cref="ModeChanged"/>.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class ViewModeManager : MonoBehaviour
    {
        [SerializeField] private BuildCameraController buildCamera;
        [SerializeField] private ThirdPersonCamera walkCamera;
        [SerializeField] private MayorController mayor;
        [SerializeField] private ViewMode startMode = ViewMode.Build;
        [SerializeField] private float blendDuration = 0.6f;

        private Transform cam;
        private Vector3 blendFromPos;
        private Quaternion blendFromRot;
        /// <summary>
        /// A value of -1 means no blend is running; otherwise it holds seconds since the switch,
        /// counted in unscaled time so the blend runs even at time scale 0.
        /// </summary>
        private float blendTime = -1f;

        public ViewMode Mode { get; private set; }

        public event Action<ViewMode> ModeChanged;

        private void Start()
        {
            // cam is assigned only here, so SetMode needs Start to have run unless it is called
            // with instant set.
            cam = buildCamera.transform;
            SetMode(startMode, instant: true);
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.tabKey.wasPressedThisFrame)
                SetMode(Mode == ViewMode.Build ? ViewMode.Walk : ViewMode.Build);
        }

        public void SetMode(ViewMode mode, bool instant = false)
        {
            if (!instant)
            {
                blendFromPos = cam.position;
                blendFromRot = cam.rotation;
                blendTime = 0f;
            }

            bool walk = mode == ViewMode.Walk;
            // Entering build mode recentres the build camera on the mayor's position.
            if (!walk) buildCamera.SetFocus(mayor.transform.position, true);

            buildCamera.enabled = !walk;
            walkCamera.enabled = walk;
            mayor.InputEnabled = walk;
            Mode = mode;
            ModeChanged?.Invoke(mode);
        }

        private void LateUpdate()
        {
            if (blendTime < 0f) return;
            blendTime += Time.unscaledDeltaTime;
            float blend = Mathf.Clamp01(blendTime / blendDuration);
            // Smoothstep easing: with a duration of 0.6 s, after 0.3 s blend is 0.5 and smooth is
            // 0.5, with slow starts and ends.
            float smooth = blend * blend * (3f - 2f * blend);
            // Blends from the saved pose toward the pose the transform holds at this point in the
            // frame, so the target follows whichever camera is active.
            cam.SetPositionAndRotation(
                Vector3.Lerp(blendFromPos, cam.position, smooth),
                Quaternion.Slerp(blendFromRot, cam.rotation, smooth));
            if (blend >= 1f) blendTime = -1f;
        }
    }
}
