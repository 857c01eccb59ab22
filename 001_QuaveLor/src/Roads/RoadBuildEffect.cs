/*
 * Animates the construction of one road segment: a component added to the segment's view hides the
 * finished renderer and any child named "Ausstattung", draws a copy of its mesh whose triangle
 * lists are cut to a growing share each frame, and moves a dust emitter along the curve. Play
 * finishes any effect still running on the view before adding a new one. Begin copies the mesh
 * data and builds the proxy, and Update advances the share after an optional delay. Finish
 * restores the real renderer and destroys the temporary objects, and OnDestroy re-enables renderer
 * and decorations if the component goes away first.
 */
namespace QuaveLor.Roads
{
    using System;
    using QuaveLor.Audio;
    using QuaveLor.Core;
    using UnityEngine;

    /// <summary>
    /// Die Straße wächst — in Fahrtrichtung vom Anfang her entlang. Das
    /// fertige Bauteil wird dabei schrittweise aus seinem Mesh herausgeschnitten;
    /// ein zweites, gleich aussehendes Mesh ist die Baustelle, ein Punkt spritzt
    /// Staub.
    ///
    /// Auslösen braucht ein Ereignis für jeden Fall; deshalb übernimmt ein kurz
    /// lebender MonoBehaviour auf dem ViewGO, der sich selbst abwickelt.
    /// </summary>
    public class RoadBuildEffect : MonoBehaviour
    {
        /// <summary>Meter pro Sekunde.</summary>
        private const float Speed = 140f;

        /// <summary>
        /// Mesh created and owned by this component; it shares the source vertices but only
        /// receives the triangles revealed so far, and Finish destroys it.
        /// </summary>
        private Mesh partial;
        // Dreiecke des fertigen Bauteils, Obenseite (Stock 0) und Seiten (Stock 1).
        private int[] top;
        /// <summary>
        /// Empty when the source mesh has a single submesh, so Slice then copies zero indices for
        /// submesh 1.
        /// </summary>
        private int[] sides;
        /// <summary>
        /// Triangle counts (index count divided by 3), so Slice always keeps whole triangles.
        /// </summary>
        private int rowsTop;
        private int rowsSides;
        /// <summary>
        /// At least 1 m, set in Begin, so the progress formula in Update never divides by zero.
        /// </summary>
        private float length;
        /// <summary>
        /// Doubles as a flag: it stays positive until Update plays the delayed build sound once,
        /// then it is set to 0.
        /// </summary>
        private float delay;
        /// <summary>
        /// Time.time at which growth starts, i.e. the time of Begin plus the delay.
        /// </summary>
        private float started;
        /// <summary>
        /// When true, triangles are revealed from the end of the index array and the dust runs from
        /// curve parameter 1 back to 0.
        /// </summary>
        private bool fromEnd;
        private MeshRenderer real;
        private GameObject proxy;
        private GameObject decor;
        private ParticleSystem dust;
        private RoadCurve curve;

        /// <summary>
        /// Spielt die Bauanimation für ein frisch angelegtes Segment.
        /// </summary>
        public static void Play(RoadSegment s, RoadCurve curve, bool fromEnd, float delay)
        {
            // A segment without a view has nothing to animate.
            if (s?.view == null)
            {
                return;
            }

            if (GameSettings.Data != null && GameSettings.Data.reduceMotion)
            {
                // Keine Bewegung — die Straße ist einfach da.
                return;
            }

            // Finishing the running effect re-enables the real renderer and removes its proxy
            // before the new effect hides the renderer again.
            RoadBuildEffect lingering = s.view.GetComponent<RoadBuildEffect>();
            if (lingering != null)
            {
                lingering.Finish();
            }

            // Begin runs immediately after AddComponent, so all fields are set before the first
            // Update.
            s.view.gameObject.AddComponent<RoadBuildEffect>().Begin(curve, fromEnd, delay, s.length);
        }

        /// <summary>
        /// If the view lacks a MeshRenderer or a MeshFilter with a mesh, the component removes
        /// itself before hiding anything, and the road simply appears.
        /// </summary>
        private void Begin(RoadCurve c, bool reverse, float wait, float len)
        {
            curve = c;
            fromEnd = reverse;
            delay = wait;
            // Example: a 0.2 m segment is treated as 1 m and so completes after 1/140 s of growth.
            length = Mathf.Max(1f, len);
            if (!TryGetComponent(out real)
                || !TryGetComponent(out MeshFilter filter)
                || filter.sharedMesh == null)
            {
                Destroy(this);
                return;
            }

            // Submesh 0 and 1 index lists are read once here; Show then rebuilds partial's
            // triangles from these copies each frame.
            Mesh source = filter.sharedMesh;
            // Stock 0 der Straßenmeshes sind die Flächen, Stock 1 die Stege.
            top = source.GetTriangles(0);
            sides = source.subMeshCount > 1 ? source.GetTriangles(1) : Array.Empty<int>();
            rowsTop = top.Length / 3;
            rowsSides = sides.Length / 3;

            partial = new Mesh { name = "Strasse (im Bau)" };
            partial.SetVertices(source.vertices);
            partial.SetUVs(0, source.uv);
            partial.SetNormals(source.normals);
            partial.SetTangents(source.tangents);
            // Two submeshes on the copy match the two material slots copied from the real renderer
            // below.
            partial.subMeshCount = 2;

            // Das Teilstück hängt am ViewGO unter einem eigenen Transform, lokal
            // deckungsgleich mit dem fertigen Bauteil.
            proxy = new GameObject("Bauvorgang");
            // worldPositionStays false leaves the proxy at the identity local transform, so it
            // lies exactly over the finished mesh.
            proxy.transform.SetParent(transform, false);
            proxy.AddComponent<MeshFilter>().sharedMesh = partial;
            proxy.AddComponent<MeshRenderer>().sharedMaterials = real.sharedMaterials;

            // The real renderer is hidden only after the proxy is in place, so the two never draw
            // together.
            real.enabled = false;
            Transform decorations = transform.Find("Ausstattung");
            if (decorations != null)
            {
                decor = decorations.gameObject;
                decor.SetActive(false);
            }

            dust = CreateDust(transform);

            started = Time.time + delay;
            // With p = 0 both submeshes get empty triangle lists, so during a delay nothing of
            // this segment is drawn at all.
            Show(0f);

            // Without a delay the sound plays now at 0.55; delayed effects play it from Update at
            // 0.4 when growth starts.
            if (delay <= 0f)
            {
                UiSound.Play(Synth.Build, 0.55f);
            }
        }

        private void Update()
        {
            // The renderer being gone means the view was destroyed; the effect removes itself.
            if (real == null)
            {
                Destroy(this);
                return;
            }

            if (Time.time < started)
            {
                return;
            }

            // Runs once, on the first frame after the delay has elapsed, because delay is zeroed
            // here.
            if (delay > 0f)
            {
                delay = 0f;
                UiSound.Play(Synth.Build, 0.4f);
            }

            // Progress is elapsed time times 140 m/s over the length. Example: a 70 m segment
            // reaches p = 0.5 after 0.25 s and completes after 0.5 s.
            float p = Mathf.Clamp01((Time.time - started) * Speed / length);
            Show(p);

            if (dust != null)
            {
                // p is used directly as the curve parameter t; the dust sits 0.4 above Point(t),
                // which includes ground height and elevation.
                float along = fromEnd ? 1f - p : p;
                dust.transform.position = curve.Point(along) + Vector3.up * 0.4f;
                if (p < 1f)
                {
                    // The emission module is disabled in CreateDust, so these two particles per
                    // frame are the only ones spawned.
                    dust.Emit(2);
                }
            }

            // Finish also destroys this component, so Update does not run again.
            if (p >= 1f)
            {
                Finish();
            }
        }

        private void Show(float p)
        {
            // Both submeshes are replaced every frame; RecalculateBounds keeps the bounds matching
            // the part now visible.
            partial.SetTriangles(Slice(top, rowsTop, p), 0);
            partial.SetTriangles(Slice(sides, rowsSides, p), 1);
            partial.RecalculateBounds();
        }

        private int[] Slice(int[] all, int triangles, float p)
        {
            // Whole triangles are kept, rounded up. Example: 10 triangles at p = 0.25 give
            // ceil(2.5) = 3 triangles, 9 indices; with fromEnd the copy starts at index 30 - 9 =
            // 21. Growth order therefore follows the order of triangles in the index buffer.
            int keep = Mathf.Clamp(Mathf.CeilToInt(triangles * p), 0, triangles) * 3;
            var result = new int[keep];
            if (fromEnd)
            {
                Array.Copy(all, all.Length - keep, result, 0, keep);
            }
            else
            {
                Array.Copy(all, 0, result, 0, keep);
            }

            return result;
        }

        /// <summary>
        /// Also reached from Play when a newer effect replaces this one before it has completed.
        /// </summary>
        private void Finish()
        {
            if (real != null)
            {
                real.enabled = true;
            }

            if (decor != null)
            {
                decor.SetActive(true);
            }

            if (proxy != null)
            {
                Destroy(proxy);
            }

            if (partial != null)
            {
                Destroy(partial);
            }

            if (dust != null)
            {
                // The dust is detached in world space and destroyed after 2.5 s, longer than the
                // 1.6 s maximum particle lifetime, so particles already emitted can fade out.
                dust.transform.SetParent(null, true);
                Destroy(dust.gameObject, 2.5f);
            }

            Destroy(this);
        }

        /// <summary>Wird das Segment vorher zerstört, bleibt es nicht unsichtbar zurück.</summary>
        private void OnDestroy()
        {
            // Also runs after Finish destroys the component; these calls then repeat what Finish
            // already did.
            if (real != null)
            {
                real.enabled = true;
            }

            if (decor != null)
            {
                decor.SetActive(true);
            }
        }

        // --- Staubstoß am Arbeitsort ------------------------------------------

        private static Material dustMaterial;

        /// <summary>
        /// Creates a non-looping emitter under the given view whose particles are spawned only
        /// through Emit calls in Update.
        /// </summary>
        private static ParticleSystem CreateDust(Transform parent)
        {
            var plume = new GameObject("Baustaub");
            plume.transform.SetParent(parent, false);

            var ps = plume.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its modules are configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            main.startColor = new Color(0.62f, 0.57f, 0.5f, 0.55f);
            // A small negative gravity modifier makes the dust drift slowly upward.
            main.gravityModifier = -0.05f;
            // World simulation space leaves emitted particles where they spawned while the emitter
            // moves along the road.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;

            var emission = ps.emission;
            emission.enabled = false;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 2.5f;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size grows from 0.6 to 1.8 times the start size over each particle's lifetime, while
            // the gradient below fades alpha from 1 to 0.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;

            // The material and its texture are static: built on the first call and shared by every
            // dust emitter afterwards.
            if (dustMaterial == null)
            {
                dustMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Baustaub" };
                var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // Radial falloff around the texel grid centre at 15.5; alpha is (1 - d)
                        // squared. Example: texel (15, 15) has d ≈ 0.044 and alpha ≈ 0.91, while
                        // corner texel (0, 0) has d ≈ 1.37 and alpha 0.
                        float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                        float a = Mathf.Clamp01(1f - d);
                        texture.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                    }
                }

                // Apply uploads the pixels written with SetPixel to the GPU.
                texture.Apply();
                dustMaterial.mainTexture = texture;
            }

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = dustMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }
    }
}
