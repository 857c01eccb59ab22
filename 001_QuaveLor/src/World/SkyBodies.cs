/*
 * Creates a moon disc, a halo and a star field as children at Start, with procedurally generated
 * textures and the Sprites/Default shader. LateUpdate centres all three on the main camera every
 * frame, so they keep the same apparent distance at any height. It also aims the moon along the
 * direction of the moon light and fades the sky by night and cloud cover. LateUpdate does nothing
 * until Start has created the moon.
 */
using System;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Mond und Sternhimmel, an die Kamera gebunden, damit sie in jeder Höhenlage
    /// gleich weit entfernt erscheinen.
    /// </summary>
    public class SkyBodies : MonoBehaviour
    {
        [SerializeField] private Light moonLight;
        /// <summary>
        /// Capped each frame at 90% of the camera's far clip plane so the sky does not get clipped.
        /// </summary>
        [SerializeField] private float distance = 3000f;
        [Tooltip("Scheinbare Größe der Mondscheibe in Grad (echt: 0,5° – für die Optik größer)")]
        [SerializeField] private float moonDegrees = 3.2f;
        /// <summary>
        /// Each star takes 4 vertices and 6 indices; with the mesh's default 16-bit indices,
        /// starCount can be at most 16383 (1400 gives 5600 vertices).
        /// </summary>
        [SerializeField] private int starCount = 1400;

        private Transform moon, halo, stars;
        private Material moonMat, haloMat, starMat;

        private void Start()
        {
            Shader shader = Shader.Find("Sprites/Default");
            // Render queues 2930, 2940 and 2950 draw stars first, then the halo, then the moon, so
            // the moon covers the others.
            moonMat = new Material(shader) { mainTexture = MoonTexture(256), renderQueue = 2950 };
            haloMat = new Material(shader) { mainTexture = HaloTexture(128), renderQueue = 2940 };
            // The stars reuse the round halo falloff, here at only 16 pixels.
            starMat = new Material(shader) { mainTexture = HaloTexture(16), renderQueue = 2930 };
            moon = Quad("Mondscheibe", moonMat);
            halo = Quad("Mondhof", haloMat);
            stars = new GameObject("Sterne").transform;
            stars.SetParent(transform, false);
            stars.gameObject.AddComponent<MeshFilter>().sharedMesh = StarMesh();
            var mr = stars.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = starMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        private Transform Quad(string name, Material mat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            // The collider is removed so the sky quads play no part in physics or raycasts.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, false);
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        private void LateUpdate()
        {
            Camera cam = Camera.main;
            // Returns until Start has built the objects or while there is no main camera.
            if (cam == null || moon == null) return;
            Vector3 origin = cam.transform.position;
            float night = DayNightCycle.Night;
            // Bei Bewölkung verblassen Mond und Sterne.
            float clear = WeatherSystem.SkyClear;
    
            // With the default 3000 and a far plane of 1000, everything sits 900 from the camera.
            float from = Mathf.Min(distance, cam.farClipPlane * 0.9f);
            // Points back against the light's forward vector, that is, toward where the light
            // comes from.
            Vector3 towards = moonLight != null ? -moonLight.transform.forward : new Vector3(0.3f, 0.6f, 0.7f).normalized;
            // Limits how far the direction may point below the horizon; the vector is normalized
            // again below.
            if (towards.y < -0.05f) towards.y = -0.05f; // den Mond nicht unter den Horizont sinken lassen
            // Width for the chosen apparent angle: at 3000 and 3.2°, 2 × 3000 × tan(1.6°) ≈ 168.
            float size = 2f * from * Mathf.Tan(moonDegrees * 0.5f * Mathf.Deg2Rad);
            moon.position = origin + towards.normalized * from;
            // The quad's +Z points away from the camera, so its visible -Z face is turned toward
            // the viewer.
            moon.rotation = Quaternion.LookRotation(towards);
            moon.localScale = Vector3.one * size;
            // 5 units further out and five times wider, so the glow lies behind the disc.
            halo.position = origin + towards.normalized * (from + 5f);
            halo.rotation = moon.rotation;
            halo.localScale = Vector3.one * size * 5f;
            // The moon is faint by day (0.3) and fully opaque at night, multiplied by how clear
            // the sky is.
            moonMat.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.3f, 1f, night) * clear);
            haloMat.color = new Color(0.75f, 0.85f, 1f, 0.35f * night * clear);

            stars.position = origin;
            // Time.time × 0.15 turns the sky by 0.15 degrees per second.
            stars.rotation = Quaternion.Euler(0, Time.time * 0.15f, 0); // der Sternhimmel dreht sich langsam
            // Stars fade in smoothly between night 0.45 and 0.95; clear is squared, so clouds hide
            // them faster: clear 0.5 leaves 0.25.
            starMat.color = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.95f, night)) * clear * clear);
            // The mesh is built for a radius of 3000; the scale shrinks it in step when from is
            // smaller.
            stars.localScale = Vector3.one * (from / 3000f); // so wie der Abstand wächst
        }

        private Mesh StarMesh()
        {
            var rng = new System.Random(1234);
            var verts = new Vector3[starCount * 4];
            var uvs = new Vector2[verts.Length];
            var cols = new Color[verts.Length];
            var tris = new int[starCount * 6];
            for (int i = 0; i < starCount; i++)
            {
                // Gleichverteilung über der Oberhälfte, bis knapp unter den Horizont
                float h = Mathf.Lerp(-0.08f, 1f, (float)rng.NextDouble());
                float az = (float)rng.NextDouble() * Mathf.PI * 2;
                // Horizontal radius for that height, so dir stays on a sphere of radius 2900.
                float r = Mathf.Sqrt(1f - h * h);
                Vector3 dir = new Vector3(Mathf.Cos(az) * r, h, Mathf.Sin(az) * r) * 2900f;
                Vector3 forward = dir.normalized, right = Vector3.Cross(forward, Vector3.up).normalized;
                // A star straight overhead would give a zero cross product, so a fixed axis is
                // used instead.
                if (right.sqrMagnitude < 0.01f) right = Vector3.right;
                Vector3 up = Vector3.Cross(right, forward);
                // Sizes are mostly 2.5 to 6; about 6% of stars get 2.5 to 11.5.
                float size = 2.5f + (float)rng.NextDouble() * (rng.NextDouble() < 0.06 ? 9f : 3.5f);
                float t = (float)rng.NextDouble();
                // Hue runs from bluish to warm and brightness from 0.6 to 1.2.
                Color c = Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.9f, 0.75f), t) * Mathf.Lerp(0.6f, 1.2f, (float)rng.NextDouble());
                c.a = 1f;
                int v = i * 4;
                verts[v] = dir + (-right - up) * size;
                verts[v + 1] = dir + (right - up) * size;
                verts[v + 2] = dir + (right + up) * size;
                verts[v + 3] = dir + (-right + up) * size;
                uvs[v] = new Vector2(0, 0); uvs[v + 1] = new Vector2(1, 0); uvs[v + 2] = new Vector2(1, 1); uvs[v + 3] = new Vector2(0, 1);
                for (int k = 0; k < 4; k++) cols[v + k] = c;
                int t0 = i * 6;
                tris[t0] = v; tris[t0 + 1] = v + 2; tris[t0 + 2] = v + 1;
                tris[t0 + 3] = v; tris[t0 + 4] = v + 3; tris[t0 + 5] = v + 2;
            }
            // The 7000-unit bounds enclose the whole sphere of radius 2900 plus the star sizes, so
            // the mesh is never frustum-culled.
            return new Mesh
            {
                name = "Sterne", vertices = verts, uv = uvs, colors = cols, triangles = tris,
                bounds = new Bounds(Vector3.zero, Vector3.one * 7000f)
            };
        }

        /// <summary>
        /// Mondscheibe mit weichem Rand, dunkleren Flächen aus Rauschen, Kratern
        /// und Randverdunklung. Transparent außerhalb.
        /// </summary>
        private static Texture2D MoonTexture(int size)
        {
            // Clamp wrapping keeps the transparent edge from wrapping around; mipmaps soften the
            // disc at distance.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var rng = new System.Random(77);
            // 60 craters: x and y in -1..1, z is the radius, 0.02–0.2 for the first six and
            // 0.02–0.09 for the rest.
            var craters = new Vector3[60];
            for (int i = 0; i < craters.Length; i++)
                craters[i] = new Vector3((float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1, 0.02f + (float)rng.NextDouble() * (i < 6 ? 0.18f : 0.07f));
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float nx = (x + 0.5f) / size * 2 - 1, ny = (y + 0.5f) / size * 2 - 1;
                float rad = Mathf.Sqrt(nx * nx + ny * ny);
                // The opaque disc fades to transparent at its edge; at 256 pixels that takes about
                // two pixels.
                float alpha = Mathf.Clamp01((1f - rad) * size * 0.25f);
                float n = Mathf.PerlinNoise(nx * 1.8f + 3f, ny * 1.8f + 7f);
                // Noise above 0.45 darkens by up to 0.28 and forms the large dark patches.
                float brightness = 0.92f - Mathf.Clamp01((n - 0.45f) * 2.2f) * 0.28f;
                brightness += (Mathf.PerlinNoise(nx * 14f, ny * 14f) - 0.5f) * 0.08f;
                foreach (var c in craters)
                {
                    // Distance in crater radii: inside, the floor is darkened by up to 0.12, and a
                    // ring out to 1.25 radii is brightened as a rim.
                    float d = Vector2.Distance(new Vector2(nx, ny), new Vector2(c.x, c.y)) / c.z;
                    if (d < 1f) brightness -= (1f - d) * 0.12f;
                    else if (d < 1.25f) brightness += (1.25f - d) * 0.15f;
                }
                // Limb darkening: full brightness at the centre, 0.82 at the edge.
                brightness *= Mathf.Lerp(1f, 0.82f, rad * rad); // Randverdunklung
                px[y * size + x] = new Color(brightness, brightness * 0.99f, brightness * 0.96f, alpha);
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private static Texture2D HaloTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float nx = (x + 0.5f) / size * 2 - 1, ny = (y + 0.5f) / size * 2 - 1;
                float d = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                // Alpha falls off as (1 − r)² and is 0 outside the inscribed circle.
                px[y * size + x] = new Color(1, 1, 1, d * d);
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}
