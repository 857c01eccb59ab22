using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaveLor.Building
{
    /// <summary>
    /// Fasst die festen Einzelteile fertiger Kleinbauten, Parks und Plätze zu einem Netz
    /// je Schattenwurf zusammen; jeder Werkstoff wird darin ein eigenes Teilnetz. Gebäude
    /// kommen in eine Reihe und werden in LateUpdate zu höchstens vier je Bild abgearbeitet.
    /// Die übernommenen Einzelrenderer werden danach abgeschaltet.
    /// </summary>
    public class BuildingBatcher : MonoBehaviour
    {
        /// <summary>
        /// Name of the merged child object; Eligible checks for it, so a building that already has
        /// one is never merged a second time.
        /// </summary>
        const string CombinedName = "Zusammengefasst";
        /// <summary>
        /// Also the minimum number of merged renderers that Combine needs before it builds
        /// anything.
        /// </summary>
        const int PerFrame = 4; // Gebäude je Bildwechsel

        static BuildingBatcher instance;
        static readonly Queue<PlacedBuilding> queue = new Queue<PlacedBuilding>();
        /// <summary>
        /// Mirrors the queue so a building is queued at most once; Add returning false drops
        /// duplicates.
        /// </summary>
        static readonly HashSet<PlacedBuilding> queued = new HashSet<PlacedBuilding>();

        public static void Enqueue(PlacedBuilding b)
        {
            // Outside play mode no batcher object is created and nothing is queued.
            if (!Application.isPlaying || b == null || !queued.Add(b)) return;
            queue.Enqueue(b);
            if (instance == null)
            {
                var go = new GameObject("Gebaeude-Zusammenfassung") { hideFlags = HideFlags.HideInHierarchy };
                // The batcher is created lazily once and kept across scene loads, so queued
                // buildings survive a scene change.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<BuildingBatcher>();
            }
        }

        void LateUpdate()
        {
            for (int i = 0; i < PerFrame && queue.Count > 0; i++)
            {
                var b = queue.Dequeue();
                // Removed from the set before Combine, so the same building can be queued again
                // later.
                queued.Remove(b);
                // Destroyed or unfinished buildings are dropped here, not requeued; they must be
                // enqueued again to be merged.
                if (b != null && b.IsComplete) Combine(b);
            }
        }

        /// <summary>Muss rein sein: der Pfad ist fest, damit ein zweiter Durchlauf nichts doppelt baut.</summary>
        static bool Eligible(PlacedBuilding b)
        {
            var def = b.Definition;
            if (def == null) return false;
            if (def.prefab != null) return false;          // echtes Modell: übernehmen wir nicht
            if (def.kind != BuildingKind.Building && def.kind != BuildingKind.Park && def.kind != BuildingKind.Plaza) return false;
            // Baustelle: die Pfosten, der Schirm und die Lichter verschwinden beim Fertigwerden,
            // ob einzeln oder in der Menge. Sie werden also am Stück gelassen.
            var site = b.GetComponent<ConstructionSite>();
            // An enabled construction site means the building is not finished; its temporary parts
            // must stay separate.
            if (site != null && site.enabled) return false;
            return b.transform.Find(CombinedName) == null;
        }

        static bool Static(MeshRenderer r, Transform root, out Mesh mesh)
        {
            mesh = null;
            // Abgeschaltete Renderer sind schon übernommen oder werden gar nicht gezeichnet.
            if (!r.enabled || !r.gameObject.activeInHierarchy || r.HasPropertyBlock()) return false;
            var mf = r.GetComponent<MeshFilter>();
            // CombineMeshes needs readable vertex data, so meshes without CPU access are left as
            // they are.
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return false;
            // Any ancestor up to the building root with extra components (scripts, lights,
            // animators) may move or change the part, so the whole branch stays unmerged.
            for (var t = r.transform; t != null && t != root; t = t.parent)
            {
                if (t.name == "Nachtleben") return false;
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Transform || c is MeshFilter || c is MeshRenderer || c is Collider) continue;
                    return false;
                }
            }
            mesh = mf.sharedMesh;
            return true;
        }

        /// <summary>Fasst die festen Teile eines Gebäudes zusammen, sobald es mindestens vier davon hat.</summary>
        public static void Combine(PlacedBuilding b)
        {
            if (!Eligible(b)) return;
            var root = b.transform;
            // Parts are baked into the building's local space, because the merged object sits
            // under the root with an identity local transform.
            var worldToLocal = root.worldToLocalMatrix;
            // [Schattenwurf][Werkstoff]: Teilnetze je Gruppe
            var groups = new Dictionary<ShadowCastingMode, Dictionary<Material, List<CombineInstance>>>();
            var used = new List<MeshRenderer>();
            foreach (var r in b.GetComponentsInChildren<MeshRenderer>())
            {
                if (!Static(r, root, out var mesh)) continue;
                var mats = r.sharedMaterials;
                if (!groups.TryGetValue(r.shadowCastingMode, out var byMat)) groups[r.shadowCastingMode] = byMat = new Dictionary<Material, List<CombineInstance>>();
                bool any = false;
                // Submeshes beyond the material count, and materials beyond the submesh count, are
                // skipped, matching how Unity draws them.
                for (int i = 0; i < mesh.subMeshCount && i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    if (!byMat.TryGetValue(mats[i], out var list)) byMat[mats[i]] = list = new List<CombineInstance>();
                    list.Add(new CombineInstance { mesh = mesh, subMeshIndex = i, transform = worldToLocal * r.localToWorldMatrix });
                    any = true;
                }
                // Only renderers with at least one merged submesh are switched off later; the
                // others keep drawing themselves.
                if (any) used.Add(r);
            }
            // With fewer than four parts nothing is built and no renderer is touched, so Combine
            // can be called again with no side effects.
            if (used.Count < PerFrame) return; // lohnt kaum

            foreach (var (mode, byMat) in groups)
            {
                if (byMat.Count == 0) continue;
                var mats = new List<Material>();
                var netze = new List<CombineInstance>();
                int verts = 0;
                foreach (var kv in byMat)
                {
                    var netz = new Mesh();
                    int n = 0;
                    foreach (var ci in kv.Value) n += ci.mesh.GetSubMesh(ci.subMeshIndex).vertexCount;
                    // 16-bit indices reach only 65535 vertices; above 65000 in the sum the mesh
                    // switches to 32-bit indices.
                    if (n > 65000) netz.indexFormat = IndexFormat.UInt32;
                    // First pass merges all parts of one material into a single submesh, with
                    // transforms applied.
                    netz.CombineMeshes(kv.Value.ToArray(), true, true);
                    verts += netz.vertexCount;
                    netze.Add(new CombineInstance { mesh = netz, transform = Matrix4x4.identity });
                    mats.Add(kv.Key);
                }
                var mesh = new Mesh { name = b.Definition.name + " (zusammengefasst)" };
                if (verts > 65000) mesh.indexFormat = IndexFormat.UInt32;
                // Second pass keeps each material as its own submesh, in the same order as mats,
                // and needs no transforms since they are already applied.
                mesh.CombineMeshes(netze.ToArray(), false, false);
                foreach (var ci in netze) Object.Destroy(ci.mesh); // die Einzelteilnetze braucht's nun nicht mehr
                // Frees the CPU copy; the merged mesh is no longer readable afterwards.
                mesh.UploadMeshData(true);

                var go = new GameObject(CombinedName);
                go.transform.SetParent(root, false);
                go.layer = b.gameObject.layer;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer ren = go.AddComponent<MeshRenderer>();
                ren.sharedMaterials = mats.ToArray();
                ren.shadowCastingMode = mode;
                // Holds the mesh reference, presumably so the mesh can be freed together with the
                // object.
                go.AddComponent<CombinedMesh>().Mesh = mesh;
            }
            foreach (var r in used)
            {
                // Disabled renderers are rejected by Static, so they are never merged twice.
                r.enabled = false; // Schatten und Zeichnung übernimmt das Zusammengefasste
            }
        }
    }
}
