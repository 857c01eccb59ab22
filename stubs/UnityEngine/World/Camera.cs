// Stand-in for the Unity engine: UnityEngine.Camera, a real perspective/orthographic projection from its transform; drawing state is only kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> all = new List<Camera>();
        private float? m_Aspect;

        public Camera()
        {
            all.Add(this);
        }

        /// <summary>The first active, enabled camera tagged "MainCamera"; without such a tag, the first
        /// active, enabled camera that draws to the screen.</summary>
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c == null);
                Camera fallback = null;
                foreach (Camera c in all)
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.gameObject.tag == "MainCamera") return c;
                    // When no active, enabled camera is tagged "MainCamera", Unity's Camera.main
                    // returns null; this stub instead falls back to the first active, enabled
                    // camera that has no target texture.
                    if (fallback == null && c.targetTexture == null) fallback = c;
                }
                return fallback;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float[] layerCullDistances { get; set; } = new float[32];
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get { return m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); }
            set { m_Aspect = value; }
        }

        /// <summary>Drawing is not simulated.</summary>
        public void Render()
        {
        }

        /// <summary>Ray from the near plane through the screen pixel (origin bottom-left).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Transform t = transform;
            Quaternion rot = t.rotation;
            float nx = pixelWidth > 0 ? pos.x / pixelWidth * 2f - 1f : 0f;
            float ny = pixelHeight > 0 ? pos.y / pixelHeight * 2f - 1f : 0f;
            if (orthographic)
            {
                Vector3 local = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(t.position + rot * local, rot * Vector3.forward);
            }
            float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 dir = new Vector3(nx * tanHalf * aspect, ny * tanHalf, 1f);
            return new Ray(t.position + rot * (dir * nearClipPlane), rot * dir);
        }

        /// <summary>Screen pixel of a world point; z is its distance in front of the camera (negative behind it).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float nx, ny;
            if (orthographic)
            {
                nx = local.x / (orthographicSize * aspect);
                ny = local.y / orthographicSize;
            }
            else
            {
                float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float z = Math.Abs(local.z) < 1e-6f ? (local.z < 0f ? -1e-6f : 1e-6f) : local.z;
                nx = local.x / (z * tanHalf * aspect);
                ny = local.y / (z * tanHalf);
            }
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, local.z);
        }
    }
}
