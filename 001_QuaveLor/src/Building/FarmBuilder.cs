/*
 * Builds the geometry of rural lots from a BuildingDefinition and its FarmStyle materials. Build
 * picks one of four layouts by kind, and each layout lays a ground slab and places boxes,
 * primitives and fences under the given root. Every slab is 0.08 m thick with its top at Slab, so
 * pieces are raised by Slab plus half their height. Fences and crop strips are collected in vertex
 * and index lists by AddBox and turned into one mesh object by MeshObject. Animal pens are added
 * only when not building a ghost preview.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaveLor.Building
{
    // Hofstil – gemeinsame Materialien für die ländlichen Bauten.
    [CreateAssetMenu(menuName = "QuaveLor/Hof-Stil", fileName = "HofStil")]
    public class FarmStyle : ScriptableObject
    {
        public Material wood, barnRed, grass, soil, mud, gravel, paving, water, metal, farmhouseWall, roof, roofSlate, bark, leaves;
    }

    public static class FarmBuilder
    {
        /// <summary>
        /// Ground slabs are centered at 0.04 with this thickness, so their top lies exactly at Slab
        /// and anything placed at Slab stands on the ground.
        /// </summary>
        const float Slab = 0.08f;

        // Ländliche Bauten: Weide, Feld, Bauernhof, Zoo
        public static void Build(BuildingDefinition def, Transform root, bool asGhost)
        {
            var style = def.farmStyle;
            if (style == null) return;
            var lot = def.FootprintMeters;
            // With no farm style nothing is built, and kinds other than these four add nothing;
            // Field takes no asGhost because it never adds animals.
            switch (def.kind)
            {
                case BuildingKind.Pasture: Pasture(def, style, root, lot, asGhost); break;
                case BuildingKind.Field: Field(def, style, root, lot); break;
                case BuildingKind.Farm: Farm(def, style, root, lot, asGhost); break;
                case BuildingKind.Zoo: Zoo(def, style, root, lot, asGhost); break;
            }
        }

        static void Pasture(BuildingDefinition def, FarmStyle style, Transform root, Vector2 lot, bool asGhost)
        {
            var pig = def.name.Contains("Schwein");

            BuildingFactory.Box(root, "Weide", new Vector3(0, 0.04f, 0), new Vector3(lot.x, Slab, lot.y),
                pig ? style.mud : style.grass, 4f);
            // The fence is 0.4 m smaller than the lot, 0.2 m in from each edge, with a gate on its
            // front (−z) side.
            Fence(root, style.wood, Vector3.zero, lot - Vector2.one * 0.4f, true);

            // Unterstand/Tränke an einer Ecke der Weide
            var shed = new Vector3(lot.x * 0.5f - 3f, 0f, lot.y * 0.5f - 2.6f);
            // Posts stand 4 m by 3 m apart; each is 2.4 m tall and centered at 1.2, spanning 0 to
            // 2.4, where the 0.2 m roof centered at 2.5 rests on them.
            foreach (var p in new[] { new Vector3(-2f, 0, -1.5f), new Vector3(2f, 0, -1.5f), new Vector3(-2f, 0, 1.5f), new Vector3(2f, 0, 1.5f) })
                BuildingFactory.Box(root, "Pfosten", shed + p + new Vector3(0, 1.2f, 0), new Vector3(0.2f, 2.4f, 0.2f), style.wood, 2f);
            BuildingFactory.Box(root, "Unterstanddach", shed + new Vector3(0, 2.5f, 0), new Vector3(4.8f, 0.2f, 3.6f), style.roofSlate, 2f);
            var trough = new Vector3(-lot.x * 0.5f + 2f, 0.35f, 0);
            BuildingFactory.Box(root, "Traenke", trough, new Vector3(0.8f, 0.5f, 2.4f), style.wood, 2f);
            BuildingFactory.Box(root, "Wasser", trough + new Vector3(0, 0.23f, 0), new Vector3(0.6f, 0.04f, 2.2f), style.water, 2f);

            if (!asGhost) AddPen(root, Vector3.zero, lot, def.animalPrefabs, def.animalCount);
        }

        static void Field(BuildingDefinition def, FarmStyle style, Transform root, Vector2 lot)
        {
            BuildingFactory.Box(root, "Acker", new Vector3(0f, 0.04f, 0f), new Vector3(lot.x, Slab, lot.y), style.soil, 4f);

            var v = new List<Vector3>(); var t = new List<int>();
            var mat = def.cropMaterial != null ? def.cropMaterial : style.grass;
            // Names containing "Weizen" or "Mais" get tighter, taller rows: 0.6 m spacing and 1.0
            // m height instead of 0.9 m and 0.44 m.
            bool grain = def.name.Contains("Weizen") || def.name.Contains("Mais");
            float width = grain ? 0.6f : 0.9f;
            // lange schmale Streifen über die ganze Tiefe
            float length = lot.y - 1.6f;
            // Rows start 0.8 m in from the left edge and stop before 0.6 m from the right, each 55
            // % of the spacing wide. A 20 m lot with 0.9 m spacing gives x = −9.2, −8.3 … 8.8,
            // i.e. 21 strips of 0.495 m.
            for (float x = -lot.x * 0.5f + 0.8f; x < lot.x * 0.5f - 0.6f; x += width)
            {
                // Centering at Slab plus half the height puts each strip's base on the soil; the
                // length lot.y − 1.6 leaves 0.8 m free at both ends.
                AddBox(v, t, new Vector3(x, Slab + (grain ? 0.5f : 0.22f), 0),
                       new Vector3(width * 0.55f, grain ? 1.0f : 0.44f, length), Quaternion.identity);
            }
            MeshObject(root, "Bewuchs", v, t, mat, ShadowCastingMode.On);
        }

        static void Farm(BuildingDefinition def, FarmStyle style, Transform root, Vector2 lot, bool asGhost)
        {
            BuildingFactory.Box(root, "Grundstueck", new Vector3(0f, 0.04f, 0f), new Vector3(lot.x, Slab, lot.y), style.gravel, 4f);
            float halfX = lot.x * 0.5f, halfZ = lot.y * 0.5f;

            // Wohnhaus in der Ecke vorne links
            var home = new Vector3(-halfX + 6.5f, 0, -halfZ + 6f);
            var hsize = new Vector3(10f, 6f, 8f);
            BuildingFactory.Box(root, "Wohnhaus", home + new Vector3(0, Slab + hsize.y * 0.5f, 0), hsize, style.farmhouseWall, 12f);
            BuildingFactory.GableRoof(root, home + new Vector3(0, Slab + hsize.y, 0), hsize, style.roof, style.farmhouseWall);

            // Scheune hinten rechts
            var barn = new Vector3(halfX - 9f, 0, halfZ - 7f);
            var bsize = new Vector3(14f, 7f, 11f);
            BuildingFactory.Box(root, "Scheune", barn + new Vector3(0, Slab + bsize.y * 0.5f, 0), bsize, style.barnRed, 3f);
            BuildingFactory.GableRoof(root, barn + new Vector3(0, Slab + bsize.y, 0), bsize, style.roofSlate, style.barnRed);
            // The door sits 0.05 m in front of the barn's front wall, so its 0.1 m depth ends at
            // the wall; centered at 2.48 with height 4.8, its bottom is at Slab.
            BuildingFactory.Box(root, "Scheunentor", barn + new Vector3(0, 2.48f, -bsize.z * 0.5f - 0.05f), new Vector3(4.5f, 4.8f, 0.1f), style.wood, 2f);

            // zwei Silos hinten links
            for (int i = 0; i < 2; i++)
            {
                // Unity's cylinder primitive is 2 units high and 1 wide, so scale (3.8, 6, 3.8)
                // makes a silo 3.8 m across and 12 m high, and centering at Slab + 6 puts its base
                // on the slab. The two silos stand 4.6 m apart.
                var silo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                silo.name = "Silo";
                silo.transform.SetParent(root, false);
                silo.transform.localPosition = new Vector3(-halfX + 3.2f + i * 4.6f, Slab + 6f, halfZ - 3.5f);
                silo.transform.localScale = new Vector3(3.8f, 6f, 3.8f);
                silo.GetComponent<Renderer>().sharedMaterial = style.metal;
                // As a child of the silo, the dome uses silo units: y = 1 is the cylinder's top
                // face, and scale y 0.25 becomes 1.5 m after the silo's 6× scale.
                var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.DestroyImmediate(dome.GetComponent<Collider>());
                dome.transform.SetParent(silo.transform, false);
                dome.transform.localPosition = new Vector3(0, 1.0f, 0);
                dome.transform.localScale = new Vector3(1.0f, 0.25f, 1.0f);
                dome.GetComponent<Renderer>().sharedMaterial = style.metal;
            }

            // Weide vorne rechts
            var paddock = new Vector3(halfX - 7f, 0, -halfZ + 5f);
            Fence(root, style.wood, paddock, new Vector2(10f, 7f), true);
            if (!asGhost) AddPen(root, paddock, new Vector2(10f, 7f), def.animalPrefabs, def.animalCount);
        }

        // Zoo: Gelände mit Gehegen, Kasse am Eingang und Bäumen am Rand
        static void Zoo(BuildingDefinition def, FarmStyle style, Transform root, Vector2 lot, bool asGhost)
        {
            BuildingFactory.Box(root, "Gelaende", new Vector3(0, 0.04f, 0), new Vector3(lot.x, Slab, lot.y), style.grass, 4f);
            float halfX = lot.x * 0.5f, halfZ = lot.y * 0.5f;

            // Hauptwege kreuzweise
            BuildingFactory.Box(root, "Weg", new Vector3(0, 0.11f, 0), new Vector3(4f, 0.06f, lot.y), style.paving, 2f);
            BuildingFactory.Box(root, "Weg", new Vector3(0, 0.11f, 0), new Vector3(lot.x, 0.06f, 4f), style.paving, 2f);

            // vier Gehege in den Ecken
            var pen = new Vector2(halfX - 3.5f, halfZ - 5.5f);
            int i = 0;
            foreach (var c in new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(-1, 0, 1), new Vector3(1, 0, 1) })
            {
                // Each pen's inner edge lies 2.5 m from the center lines, clear of the 2 m
                // half-width paths. On a 40 × 40 lot a pen is 16.5 × 14.5 m, centered at x =
                // ±10.75, reaching 19 m, 1 m short of the edge.
                var center = new Vector3(c.x * (pen.x * 0.5f + 2.5f), 0, c.z * (pen.y * 0.5f + 2.5f));
                Fence(root, style.wood, center, pen, false);
                // Pens cycle through the prefab list, one kind each; each gets a quarter of
                // animalCount but at least 2, so the four pens together can hold more than
                // animalCount.
                if (!asGhost && def.animalPrefabs != null && def.animalPrefabs.Length > 0)
                    AddPen(root, center, pen, new[] { def.animalPrefabs[i % def.animalPrefabs.Length] }, Mathf.Max(2, def.animalCount / 4));
                i++;
            }

            // Kasse am Eingang (vorne)
            var entry = new Vector3(0, 0, -halfZ + 1.5f);
            // Two 4 m booths at x = ±4.5 leave a 5 m opening; the 13 m beam spans −6.5 to 6.5, the
            // booths' outer edges, and at Slab + 3.8 to 4.6 clears their Slab + 3.2 tops.
            BuildingFactory.Box(root, "Kasse", entry + new Vector3(-4.5f, Slab + 1.6f, 0), new Vector3(4f, 3.2f, 2.6f), style.farmhouseWall, 12f);
            BuildingFactory.Box(root, "Kasse", entry + new Vector3( 4.5f, Slab + 1.6f, 0), new Vector3(4f, 3.2f, 2.6f), style.farmhouseWall, 12f);
            BuildingFactory.Box(root, "Torbogen", entry + new Vector3(0, Slab + 4.2f, 0), new Vector3(13f, 0.8f, 2.8f), style.wood, 2f);

            // Bäume am Rand
            var rng = new System.Random(def.name.GetHashCode());
            // Seeding from the name's hash gives matching trees for as long as that hash stays the
            // same; one tree stands 1.5 m in from each lot corner.
            foreach (var corner in new[] { new Vector3(-halfX + 1.5f, 0, -halfZ + 1.5f), new Vector3(halfX - 1.5f, 0, -halfZ + 1.5f), new Vector3(-halfX + 1.5f, 0, halfZ - 1.5f), new Vector3(halfX - 1.5f, 0, halfZ - 1.5f) })
                TreeBuilder.Create(root, new Vector3(corner.x, Slab, corner.z), 0.7f, style.bark, style.leaves, rng);
        }

        static void AddPen(Transform root, Vector3 center, Vector2 size, GameObject[] prefabs, int count)
        {
            if (prefabs == null || prefabs.Length == 0) return;
            var pen = new GameObject("Tiere");
            pen.transform.SetParent(root, false);
            pen.AddComponent<World.AnimalPen>().Configure(center, size, prefabs, count);
        }

        // Zaun: Pfosten mit zwei Riegeln, auf der ersten Seite optional mit Tor
        static void Fence(Transform root, Material wood, Vector3 center, Vector2 size, bool gate)
        {
            var verts = new List<Vector3>(); var tris = new List<int>();
            float hx = size.x * 0.5f, hz = size.y * 0.5f;
            // Corners run front-left, front-right, back-right, back-left, so side 0 is the front
            // (−z) edge, where the gate goes.
            var c = new[] { center + new Vector3(-hx, 0, -hz), center + new Vector3(hx, 0, -hz), center + new Vector3(hx, 0, hz), center + new Vector3(-hx, 0, hz) };
            for (int s = 0; s < 4; s++)
            {
                var a = c[s]; var b = c[(s + 1) % 4];
                float len = Vector3.Distance(a, b);
                var dir = (b - a) / len;
                // Roughly one gap per 2.5 m, at least one, with posts at both ends: a 10 m side
                // gets posts at 0, 2.5, 5, 7.5 and 10, and on the gate side the one at 5 is
                // skipped.
                int posts = Mathf.Max(1, Mathf.RoundToInt(len / 2.5f));
                bool hasGate = s == 0 && gate;
                for (int p = 0; p <= posts; p++)
                {
                    float d = len * p / posts;
                    if (hasGate && Mathf.Abs(d - len * 0.5f) < 1.4f) continue;
                    AddBox(verts, tris, a + dir * d + Vector3.up * (Slab + 0.65f), new Vector3(0.14f, 1.3f, 0.14f), Quaternion.identity);
                }
                foreach (var h in new[] { 0.55f, 1.05f })
                {
                    if (hasGate)
                    {
                        var seg = len * 0.5f - 1.5f;   // zwei Riegel statt einem – die Mitte bleibt offen (Tor)
                        // Each half-rail runs inward from its corner; on a 10 m side seg = 3.5, so
                        // rails cover 0–3.5 and 6.5–10, leaving a 3 m gap. LookRotation turns the
                        // box's z, which holds the length, along the side.
                        AddBox(verts, tris, a + dir * (seg * 0.5f) + Vector3.up * (Slab + h), new Vector3(0.06f, 0.12f, seg), Quaternion.LookRotation(dir));
                        AddBox(verts, tris, b - dir * (seg * 0.5f) + Vector3.up * (Slab + h), new Vector3(0.06f, 0.12f, seg), Quaternion.LookRotation(dir));
                    }
                    else
                        AddBox(verts, tris, (a + b) * 0.5f + Vector3.up * (Slab + h), new Vector3(0.06f, 0.12f, len), Quaternion.LookRotation(dir));
                }
            }
            MeshObject(root, "Zaun", verts, tris, wood, ShadowCastingMode.On);
        }

        static void MeshObject(Transform parent, string name, List<Vector3> verts, List<int> tris, Material mat, ShadowCastingMode shadows)
        {
            // 32-bit indices let one mesh exceed 65,535 vertices; each AddBox call adds 24, so
            // large fields or long fences fit in one mesh.
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows;
        }

        /// <summary>
        /// Appends a box as six separate quads, 24 vertices and 36 indices, offset by the current
        /// vertex count; separate face vertices keep normals flat after RecalculateNormals.
        /// </summary>
        static void AddBox(List<Vector3> verts, List<int> tris, Vector3 center, Vector3 size, Quaternion rot)
        {
            var h = size * 0.5f;
            foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                // Side faces use up as their first tangent and top and bottom faces use right, so
                // the tangent is never parallel to the normal and the cross product is nonzero.
                var axis = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                var other = Vector3.Cross(n, axis);
                int s = verts.Count;
                var cnt = Vector3.Scale(n, h);
                var ext1 = Vector3.Scale(axis, h);
                var ext2 = Vector3.Scale(other, h);
                verts.Add(center + rot * (cnt - ext1 - ext2));
                verts.Add(center + rot * (cnt + ext1 - ext2));
                verts.Add(center + rot * (cnt + ext1 + ext2));
                verts.Add(center + rot * (cnt - ext1 + ext2));
                tris.Add(s); tris.Add(s + 1); tris.Add(s + 2);
                tris.Add(s); tris.Add(s + 2); tris.Add(s + 3);
            }
        }
    }
}
