/*
 * Turns a building definition into a scene object. It either copies the definition's prefab or
 * builds the shape from textured boxes, cylinders and gable roofs. Create picks the path and then
 * makes the result a placement ghost or a placed building. BuildProcedural branches on the kind,
 * and BuildStyle picks one of many massings by style number, drawing through Volume, Box, Cylinder
 * and GableRoof. For residential definitions, HouseDetails and Garden add extra pieces afterwards.
 * Box and roof meshes go into two static caches keyed by their exact dimensions, so equal shapes
 * share one mesh. Random details come from a generator seeded by the definition's name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaveLor.Building
{
    /// <summary>
    /// All geometry is placed in the parent's local space. The lot is centred on the origin, and
    /// local -Z is the front, where doors, shop windows and front hedges sit. The ground slab's top
    /// surface is at SlabHeight, and most pieces are lifted by that amount so they stand on it.
    /// </summary>
    public static class BuildingFactory
    {
        /// <summary>Meter pro Kachel der Fassadentextur.</summary>
        public const float FacadeTile = 12f;
        /// <summary>
        /// Tile size in metres for ground slabs (lot and plaza). Box divides each face length by it
        /// to get the UV repeat count.
        /// </summary>
        public const float GroundTile = 2f;
        const float LotInset = 0.6f;
        /// <summary>
        /// Thickness of every ground slab. Because slabs are centred at half this value, their top
        /// sits exactly at this height, and bodies, cylinders and markings add it to their Y.
        /// </summary>
        const float SlabHeight = 0.08f;

        /// <summary>
        /// Returns the new object parented under parent. A ghost copy loses its colliders and
        /// shadows and gets no PlacedBuilding. A real copy gets a PlacedBuilding carrying def and
        /// zero occupants.
        /// </summary>
        public static GameObject Create(BuildingDefinition def, Transform parent, bool asGhost = false)
        {
            GameObject go;
            // With a prefab, the procedural code is skipped completely, so style, kind and
            // materials have no effect. Only the display name is applied, replacing the name
            // Instantiate gives the copy.
            if (def.prefab != null)
            {
                go = Object.Instantiate(def.prefab, parent);
                go.name = def.displayName;
            }
            else
            {
                go = new GameObject(def.displayName);
                go.transform.SetParent(parent, false);
                // SetParent with false keeps local coordinates, so the procedural parts built next
                // are laid out relative to the parent with no world offset.
                BuildProcedural(def, go.transform, asGhost);
            }

            // Both prefab and procedural ghosts go through this cleanup, so it covers colliders
            // added by Box, by the primitives and by the prefab.
            if (asGhost)
            {
                // DestroyImmediate removes the colliders in the same frame, so a ghost that is
                // raycast or overlap-tested right after creation no longer blocks anything.
                foreach (var c in go.GetComponentsInChildren<Collider>())
                    Object.DestroyImmediate(c);
                foreach (var r in go.GetComponentsInChildren<Renderer>())
                {
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
            }
            else
            {
                // Only non-ghost objects get this component. Code that looks for PlacedBuilding
                // therefore never finds a ghost.
                var placed = go.AddComponent<PlacedBuilding>();
                placed.Definition = def;
                placed.Occupants = 0;
            }
            return go;
        }

        /// <summary>
        /// Builds the ground layer and structure for def under root. Roads, plazas and parks are
        /// made here directly, the farm-like kinds go to FarmBuilder, and every other kind gets a
        /// lot slab plus a BuildStyle massing.
        /// </summary>
        static void BuildProcedural(BuildingDefinition def, Transform root, bool asGhost)
        {
            // FootprintMeters is read as a Vector2 with x as the lot width (local X) and y as the
            // lot depth (local Z).
            var size = def.FootprintMeters;
            switch (def.kind)
            {
                case BuildingKind.Road:
                    // A road uses its first variant material, or the ground material when the
                    // variant array is null or empty. Only index 0 is ever taken here.
                    var roadMat = def.roadVariants != null && def.roadVariants.Length > 0
                        ? def.roadVariants[0] : def.groundMaterial;
                    // Passing size.x as the tile size gives exactly one texture repeat across the
                    // road width (Tiles rounds 1.0 to 1.0), while the length repeats size.y /
                    // size.x times.
                    Box(root, "Belag", new Vector3(0f, 0.04f, 0f),
                        new Vector3(size.x, SlabHeight, size.y), roadMat, size.x);
                    break;

                case BuildingKind.Farm:
                case BuildingKind.Pasture:
                case BuildingKind.Field:
                case BuildingKind.Zoo:
                    // The ghost flag is passed only on this path; BuildStyle receives no ghost
                    // flag.
                    FarmBuilder.Build(def, root, asGhost);
                    break;

                case BuildingKind.Plaza:
                    // The paving is 0.1 m thick and centred at 0.05, so it is slightly higher than
                    // the 0.08 m slabs of neighbouring lots.
                    Box(root, "Pflaster", new Vector3(0f, 0.05f, 0f),
                        new Vector3(size.x, 0.1f, size.y), def.groundMaterial, GroundTile);
                    break;

                case BuildingKind.Park:
                    Box(root, "Rasen", new Vector3(0f, 0.04f, 0f),
                        new Vector3(size.x, SlabHeight, size.y), def.groundMaterial, 4f);
                    // Seeded from the definition name's hash, so within one run every park with
                    // the same name gets the same tree layout.
                    var rng = new System.Random(def.name.GetHashCode());
                    // Integer division of the footprint cell counts: a 3×3 park gets 9 / 2 = 4
                    // trees, and a 1×1 park gets 0, which Max raises to 1.
                    int trees = Mathf.Max(1, def.footprint.x * def.footprint.y / 2);
                    for (int t = 0; t < trees; t++)
                    {
                        // Each coordinate is uniform in ±(size - 3) / 2, keeping trunks about 1.5
                        // m inside the lot edge. Trees stand on the slab top, with a scale between
                        // 0.6 and 1.0.
                        var p = new Vector3(((float)rng.NextDouble() - 0.5f) * (size.x - 3f), SlabHeight,
                            ((float)rng.NextDouble() - 0.5f) * (size.y - 3f));
                        TreeBuilder.Create(root, p, 0.6f + (float)rng.NextDouble() * 0.4f,
                            def.wallMaterial, def.roofMaterial, rng);
                    }
                    break;

                default:
                    // Grundstück: Gelände + Baukörper je nach Stil.
                    Box(root, "Grundstueck", new Vector3(0f, 0.04f, 0f),
                        new Vector3(size.x, SlabHeight, size.y), def.groundMaterial, GroundTile);
                    // The lot slab is drawn first. BuildStyle then places its bodies on top of it,
                    // starting at SlabHeight.
                    BuildStyle(def, root, size);
                    break;
            }
        }

        /// <summary>
        /// Lays out the structure for def.style inside a lot of the given size. W and D are the
        /// buildable width and depth, and H is the definition's height. It ends by adding house
        /// details and, when the conditions hold, a garden.
        /// </summary>
        static void BuildStyle(BuildingDefinition def, Transform lot, Vector2 size)
        {
            // 0.6 m is taken off each side, so a 20 m lot gives an 18.8 m body. The styles then
            // scale W and D by fractions to place their parts.
            float W = size.x - 1.2f;
            float D = size.y - 1.2f;
            float H = def.height;
            // Same seed as in BuildProcedural, so awning colours, container stacks and garden
            // trees repeat for equal names within a run.
            var rng = new System.Random(def.name.GetHashCode());
            bool home = def.category == BuildCategory.Wohnen;
            // A garden needs a residential category, light density and a leaf material for the
            // hedges. Without a leaf material, the house fills the full lot instead.
            bool hasGarden = home && def.density == Density.Leicht && def.leafMaterial != null;

            // Das Haus steht vorn am Grundstück (Garten dahinter).
            Transform root = lot;
            Vector3 door;
            // The house shrinks to 70% of W and 56% of D and moves into its own child transform
            // near the front. The remaining depth behind it becomes the garden.
            if (hasGarden)
            {
                W *= 0.7f;
                float depth = D * 0.56f;
                D = depth;
                var house = new GameObject("Haus").transform;
                house.SetParent(lot, false);
                // Places the house front 1.8 m behind the lot's front edge. For a 15×20 m lot, D =
                // 18.8 × 0.56 = 10.528, so the centre is at -10 + 1.8 + 5.264 = -2.936 and the
                // front face is at -8.2.
                house.localPosition = new Vector3(0f, 0f, -size.y * 0.5f + 1.8f + depth * 0.5f);
                root = house;
            }
            // The default door is the centre of the front face, in root space. Styles with an
            // offset main body overwrite it, and HouseDetails and Garden place the door, path and
            // hedge gap from it.
            door = new Vector3(0f, 0f, -D * 0.5f);

            // Each case builds its parts in root space from fractions of W, D and H, plus some
            // fixed metre sizes. Any style number not listed falls to the single block in default.
            switch (def.style)
            {
                case 1: // modern mit Garage: langer Quader + flacherer Garagenflügel
                    // Main block spans X from -0.49W to 0.17W. The garage wing spans 0.19W to
                    // 0.49W and is at most 3 m high with a flat roof.
                    Volume(root, def, new Vector3(-W * 0.16f, 0f, D * 0.1f),
                        new Vector3(W * 0.66f, H, D * 0.7f), def.pitchedRoof);
                    Volume(root, def, new Vector3(W * 0.34f, 0f, 0f),
                        new Vector3(W * 0.30f, Mathf.Min(3f, H * 0.55f), D * 0.5f), false);
                    // The garage door is only drawn when a trim material exists, but it is
                    // coloured with the plinth material (or roof material). It sits 5 cm in front
                    // of the garage face at -0.25D.
                    if (def.trimMaterial != null)
                        Box(root, "Garagentor", new Vector3(W * 0.34f, SlabHeight + 1.1f, -D * 0.25f - 0.05f),
                            new Vector3(W * 0.22f, 2.1f, 0.1f), def.plinthMaterial ?? def.roofMaterial, 2f);
                    // Moves the door to the main block's front face: 0.1D - 0.35D = -0.25D,
                    // centred under that block.
                    door = new Vector3(-W * 0.16f, 0f, D * 0.1f - D * 0.35f);
                    break;

                case 2: // Steildach: Hauptgebäude + quergestelltes Giebelhaus (L-Form)
                    // The main wing covers Z 0 to 0.5D. The front wing covers Z -0.48D to 0 and X
                    // -0.5W to -0.04W, which together form an L.
                    Volume(root, def, new Vector3(0f, 0f, D * 0.25f), new Vector3(W, H, D * 0.5f), def.pitchedRoof);
                    Volume(root, def, new Vector3(-W * 0.27f, 0f, -D * 0.24f),
                        new Vector3(W * 0.46f, H * 0.82f, D * 0.48f), def.pitchedRoof);
                    // The door sits on the main wing's front face (Z = 0), at the part not hidden
                    // by the front wing.
                    door = new Vector3(W * 0.22f, 0f, 0f);
                    break;

                case 3: // Mehrfamilienhaus-Stil: Sockel + Rücksprung darüber
                {
                    // The podium is 30% of H, but at most 5 m. With H = 20, a 5 m podium carries a
                    // 15 m tower at 60% of the footprint. If H - setback drops to 0.05 m or less,
                    // Volume skips the upper part.
                    float setback = Mathf.Min(5f, H * 0.3f);
                    Volume(root, def, Vector3.zero, new Vector3(W, setback, D), false);
                    Volume(root, def, new Vector3(0f, setback, D * 0.08f),
                        new Vector3(W * 0.6f, H - setback, D * 0.6f), false);
                    break;
                }

                case 4: // Halle: hoher Quader mit Rolltoren
                {
                    // The hall's eave is capped at 9 m. Its front face is at doorZ = 0.11D - 0.39D
                    // = -0.28D.
                    float eave = Mathf.Min(H, 9f);
                    float depth = D * 0.78f;
                    Volume(root, def, new Vector3(0f, 0f, D * 0.11f), new Vector3(W, eave, depth), false);
                    // About one roller door per 6.5 m, at least one. With W = 26 there are 4 bays,
                    // centred at -9.75, -3.25, 3.25 and 9.75.
                    int bays = Mathf.Max(1, Mathf.RoundToInt(W / 6.5f));
                    // Z of the hall's front face; doors and ramps are positioned just in front of
                    // it.
                    float doorZ = D * 0.11f - depth * 0.5f;
                    for (int b = 0; b < bays; b++)
                    {
                        float x = -W * 0.5f + (b + 0.5f) * W / bays;
                        // When the annex is drawn (W > 14), the rightmost bay gets no door or
                        // ramp, since the annex stands in front of it.
                        if (bays > 1 && b == bays - 1 && W > 14f) continue; // rechts steht der Anbau
                        // Door height is 60% of the eave, at most 4 m. Its width is the bay width
                        // minus 1 m, at most 3.6 m. It sits 6 cm in front of the wall.
                        Box(root, "Rolltor", new Vector3(x, SlabHeight + Mathf.Min(4f, eave * 0.6f) * 0.5f, doorZ - 0.06f),
                            new Vector3(Mathf.Min(3.6f, W / bays - 1f), Mathf.Min(4f, eave * 0.6f), 0.12f),
                            def.roofMaterial, 2f);
                        // A 2 m deep loading ramp extends from 0.1 to 2.1 m in front of the wall.
                        // It is 0.6 m narrower than the bay, at most 4.2 m wide.
                        Box(root, "Rampe", new Vector3(x, 0.48f, doorZ - 1.1f),
                            new Vector3(Mathf.Min(4.2f, W / bays - 0.6f), 0.8f, 2f), def.roofMaterial, 2f);
                    }
                    // The annex spans X 0.26W to 0.5W and Z -0.45D to -0.15D. That puts it ahead
                    // of the hall front at -0.28D, over the skipped bay. It is up to 2 m taller
                    // than the eave, capped at 9 m.
                    if (W > 14f)
                        Volume(root, def, new Vector3(W * 0.38f, 0f, -D * 0.3f),
                            new Vector3(W * 0.24f, Mathf.Min(eave + 2f, 9f), D * 0.3f), false);
                    break;
                }

                case 5: // Laden: niedriger Baukörper mit Schaufensterfront und Markise
                {
                    // The shop window, awning and door all refer to the body's front face at -D/2.
                    Volume(root, def, Vector3.zero, new Vector3(W, H, D), def.pitchedRoof);
                    // Bottom edge of the window band: 35% of H, at most 1.5 m, above the slab.
                    float sillY = SlabHeight + Mathf.Min(1.5f, H * 0.35f);
                    Box(root, "Schaufenster", new Vector3(0f, sillY, -D * 0.5f - 0.04f),
                        new Vector3(W * 0.88f, Mathf.Min(2.6f, H * 0.55f), SlabHeight),
                        def.roofMaterial, 2f);
                    // The awning is 1.5 m deep and centred 0.75 m ahead of the facade, so its back
                    // edge touches the wall. It is then tilted 12° about X.
                    var awning = Box(root, "Markise", new Vector3(0f, SlabHeight + Mathf.Min(3.1f, H * 0.75f), -D * 0.5f - 0.75f),
                        new Vector3(W * 0.9f, 0.12f, 1.5f), def.wallMaterial, 2f);
                    awning.transform.localRotation = Quaternion.Euler(-12f, 0f, 0f);
                    var awningMR = awning.GetComponent<MeshRenderer>();
                    var palette = new[] { new Color(0.75f, 0.15f, 0.15f), new Color(0.15f, 0.45f, 0.25f),
                                          new Color(0.15f, 0.3f, 0.65f), new Color(0.85f, 0.6f, 0.15f) };
                    var markMPB = new MaterialPropertyBlock();
                    // One palette entry is picked with the shared rng. The colour is applied
                    // through a property block, so the wall material itself stays shared and
                    // unchanged.
                    markMPB.SetColor("_BaseColor", palette[rng.Next(palette.Length)]);
                    awningMR.SetPropertyBlock(markMPB);
                    break;
                }

                case 6: // Fabrik + Hallendächer + Schornstein
                {
                    // The hall is a plain Box rather than a Volume, so no flat roof slab is added;
                    // the sawtooth roof slabs cover it instead. Its eave is capped at FacadeTile
                    // (12 m).
                    float eave = Mathf.Min(H, FacadeTile);
                    float w = W * 0.74f, d = D * 0.86f;
                    var offset = new Vector3(-W * 0.13f, 0f, D * 0.05f);
                    Box(root, "Halle", offset + new Vector3(0f, SlabHeight + eave * 0.5f, 0f),
                        new Vector3(w, eave, d), def.wallMaterial, FacadeTile);
                    // About one sawtooth bay per 5 m of hall depth, at least two. With D = 30: d =
                    // 25.8, rounded 5.16 gives 5 bays of 5.16 m.
                    int bays = Mathf.Max(2, Mathf.RoundToInt(d / 5f));
                    float bayD = d / bays;
                    // Each roof slab is 8% deeper than its bay and tilted 24° about X, so
                    // neighbouring slabs overlap instead of leaving gaps.
                    for (int b = 0; b < bays; b++)
                        Box(root, "Sheddach", offset + new Vector3(0f, SlabHeight + eave + bayD * 0.22f, -d * 0.5f + (b + 0.5f) * bayD),
                            new Vector3(w, 0.25f, bayD * 1.08f), def.roofMaterial, 2f)
                            .transform.localRotation = Quaternion.Euler(-24f, 0f, 0f);
                    Volume(root, def, new Vector3(W * 0.37f, 0f, -D * 0.2f),
                        new Vector3(W * 0.24f, eave * 0.6f, D * 0.4f), false);
                    // A CreatePrimitive cylinder is 2 units tall. Setting Y scale to stackH / 2
                    // gives a chimney that is exactly stackH metres tall, standing on the slab.
                    var stack = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    stack.name = "Schornstein";
                    stack.transform.SetParent(root, false);
                    // The chimney rises well above the hall: with a 12 m eave it is 12 × 1.6 + 8 =
                    // 27.2 m tall.
                    float stackH = eave * 1.6f + 8f;
                    stack.transform.localPosition = new Vector3(W * 0.37f, SlabHeight + stackH * 0.5f, D * 0.28f);
                    stack.transform.localScale = new Vector3(1.6f, stackH * 0.5f, 1.6f);
                    stack.GetComponent<MeshRenderer>().sharedMaterial = def.wallMaterial;
                    break;
                }

                case 7: // Turm: sich verjüngende Stufenpyramide
                {
                    float baseY = 0f;
                    // The three section heights add up to exactly H (45% + 33% + 22%). Each
                    // section is narrower than the one below (100%, 80%, 60%) and set 6% of D
                    // further back.
                    float[] mul = { 0.45f, 0.33f, 0.22f };
                    float[] ext = { 1.0f, 0.80f, 0.60f };
                    for (int s = 0; s < 3; s++)
                    {
                        // With H = 40, the sections are 18, 13.2 and 8.8 m, with tops at 18, 31.2
                        // and 40. Each one gets its own flat roof slab from Volume.
                        float sectionH = H * mul[s];
                        Volume(root, def, new Vector3(0f, baseY, D * 0.06f * s),
                               new Vector3(W * ext[s], sectionH, D * ext[s]), false);
                        // Accumulates the heights so each section starts on top of the previous
                        // one. Volume adds SlabHeight itself.
                        baseY += sectionH;
                    }
                    break;
                }

                case 8: // U-Bahn-Eingang: Treppenabgang mit Glasdach + Mast mit "U"-Schild
                    // A thin 0.04 m slab marks the stair opening, at half the width and 70% of the
                    // depth.
                    Box(root, "Abgang", new Vector3(0f, SlabHeight + 0.02f, 0f),
                        new Vector3(W * 0.5f, 0.04f, D * 0.7f), def.roofMaterial, 2f);
                    // The two side railings at ±0.26W sit just outside the 0.5W opening. A third
                    // railing closes the back edge at +0.35D.
                    Box(root, "Bruestung", new Vector3(-W * 0.26f, SlabHeight + 0.5f, 0f),
                        new Vector3(0.25f, 1f, D * 0.7f), def.wallMaterial, 2f);
                    Box(root, "Bruestung", new Vector3(W * 0.26f, SlabHeight + 0.5f, 0f),
                        new Vector3(0.25f, 1f, D * 0.7f), def.wallMaterial, 2f);
                    Box(root, "Bruestung", new Vector3(0f, SlabHeight + 0.5f, D * 0.35f),
                        new Vector3(W * 0.52f, 1f, 0.25f), def.wallMaterial, 2f);
                    Box(root, "Glasdach", new Vector3(0f, SlabHeight + 2.8f, 0f),
                        new Vector3(W * 0.6f, 0.12f, D * 0.8f), def.trimMaterial ?? def.roofMaterial, 2f);
                    // Four posts at ±0.28W / ±0.38D. Each is 2.8 m tall and centred at 1.4 m, so
                    // it reaches the centre of the glass roof at 2.8 m.
                    foreach (float sx in new[] { -W * 0.28f, W * 0.28f })
                        foreach (float sz in new[] { -D * 0.38f, D * 0.38f })
                            Box(root, "Stuetze", new Vector3(sx, SlabHeight + 1.4f, sz),
                                new Vector3(0.12f, 2.8f, 0.12f), def.trimMaterial ?? def.wallMaterial, 2f);
                    Box(root, "U-Mast", new Vector3(-W * 0.42f, SlabHeight + 1.8f, -D * 0.4f),
                        new Vector3(0.12f, 3.6f, 0.12f), def.trimMaterial ?? def.wallMaterial, 2f);
                    // The sign board is centred 2 m above the 3.6 m mast's centre, so it sits at
                    // the mast top.
                    Tinted(Box(root, "U-Schild", new Vector3(-W * 0.42f, SlabHeight + 3.8f, -D * 0.4f),
                           new Vector3(0.9f, 0.9f, 0.12f), def.wallMaterial, 2f), new Color(0.10f, 0.30f, 0.75f));
                    break;

                case 9: // U-Bahnhof
                case 10: // S-Bahnhof
                {
                    // Style 10 adds a station hall and clock, and uses a 5% shorter platform.
                    // Everything else is shared with style 9.
                    bool deco = def.style == 10;
                    float platformLen = W * (deco ? 0.95f : 1.0f);
                    // Zwei Bahnsteige mit Dachüberstand über den Gleisen
                    foreach (float zo in new[] { -3.4f, 3.4f })
                    {
                        // Two platforms sit 6 m up at Z = ±3.4 on either side of the centreline.
                        // Every other part is placed from these values.
                        Box(root, "Bahnsteig", new Vector3(0f, SlabHeight + 6.0f, zo),
                            new Vector3(platformLen, 0.5f, 2.8f), def.wallMaterial, 2f);
                        // Each canopy is shifted 0.3 m outward (by the sign of zo) and covers the
                        // middle 70% of the platform length.
                        Box(root, "Bahnsteigdach", new Vector3(0f, SlabHeight + 9.3f, zo + Mathf.Sign(zo) * 0.3f),
                            new Vector3(platformLen * 0.7f, 0.14f, 3.2f), def.roofMaterial, 2f);
                        // Dachstützen längs der Bahnsteige
                        for (int k = 0; k < 6; k++)
                        {
                            // Six positions from -0.35 to +0.35 of the platform length, in steps
                            // of 0.14 (k = 5 gives -0.35 + 0.70 = 0.35).
                            float px = -platformLen * 0.35f + k * platformLen * 0.14f;
                            Box(root, "Dachstuetze", new Vector3(px, SlabHeight + 7.65f, zo + Mathf.Sign(zo) * 1.1f),
                                new Vector3(0.14f, 3.2f, 0.14f), def.trimMaterial ?? def.wallMaterial, 2f);
                            // Pillars are 6 m tall from the slab, carrying the platform at 6 m.
                            // The canopy posts above run from about 6.05 to 9.25 m, reaching the
                            // canopy.
                            Box(root, "Pfeiler", new Vector3(px, SlabHeight + 3.0f, zo),
                                new Vector3(0.7f, 6f, 0.7f), def.wallMaterial, 2f);
                        }
                    }
                    // Zugangsbau an der Stirnseite
                    Box(root, "Treppenturm", new Vector3(-platformLen * 0.42f, SlabHeight + 4.5f, -6.2f),
                        new Vector3(3.2f, 9f, 3f), def.plinthMaterial ?? def.wallMaterial, FacadeTile);
                    // The hall front is at -D/2 + 5 - 4.5 = -D/2 + 0.5. Volume draws it with a
                    // gable roof, since its 8 m height is below the 22 m limit.
                    if (deco)
                    {
                        Volume(root, def, new Vector3(0f, 0f, -D * 0.5f + 5f),
                               new Vector3(W * 0.5f, 8f, 9f), true);
                        // The clock is 0.1 m deep and centred at -D/2 + 0.45, so its back is flush
                        // with the hall front at -D/2 + 0.5.
                        Tinted(Box(root, "Bahnhofsuhr", new Vector3(0f, SlabHeight + 6.4f, -D * 0.5f + 0.45f),
                               new Vector3(1.2f, 1.2f, 0.1f), def.wallMaterial, 2f), new Color(0.95f, 0.95f, 0.9f));
                    }
                    break;
                }

                case 11: // Frachtbahnhof mit Kran
                {
                    // A 9 m deep elevated loading deck at 6 m, on the centreline. A gantry crane
                    // and a container yard at the front complete the freight yard.
                    Box(root, "Ladebuehne", new Vector3(0f, SlabHeight + 6.0f, 0f),
                        new Vector3(W * 0.9f, 0.6f, 9f), def.wallMaterial, 2f);
                    // Six pillars spread evenly from -0.42W to +0.42W, in steps of 0.84W / 5.
                    for (int p = 0; p < 6; p++)
                        Box(root, "Pfeiler", new Vector3(-W * 0.42f + p * (W * 0.84f / 5f), SlabHeight + 3f, 0f),
                            new Vector3(0.8f, 6f, 0.8f), def.wallMaterial, 2f);
                    // Kran: zwei hohe Stützen mit Brücke
                    foreach (float kx in new[] { -W * 0.15f, W * 0.15f })
                    {
                        // Four 14 m supports at X ±0.15W and Z ±6 carry the bridge, which is
                        // centred at 14 m and spans 13 m in Z.
                        Box(root, "Kranstuetze", new Vector3(kx, SlabHeight + 7f, -6f),
                            new Vector3(0.6f, 14f, 0.6f), def.trimMaterial ?? def.wallMaterial, 2f);
                        Box(root, "Kranstuetze", new Vector3(kx, SlabHeight + 7f, 6f),
                            new Vector3(0.6f, 14f, 0.6f), def.trimMaterial ?? def.wallMaterial, 2f);
                    }
                    Tinted(Box(root, "Kranbruecke", new Vector3(0f, SlabHeight + 14f, 0f),
                           new Vector3(W * 0.34f, 0.9f, 13f), def.wallMaterial, 2f), new Color(0.95f, 0.65f, 0.1f));
                    // Container am Rand wie auf einem Frachtgelände
                    var containerColors = new[] { new Color(0.75f, 0.2f, 0.15f), new Color(0.15f, 0.35f, 0.65f),
                                                  new Color(0.2f, 0.5f, 0.3f), new Color(0.85f, 0.6f, 0.15f),
                                                  new Color(0.55f, 0.55f, 0.55f) };
                    // Each column of containers is a fixed 7.4 m from the next, starting at
                    // -0.42W. The count is W / 8 rounded down, at least 2.
                    int per = Mathf.Max(2, Mathf.FloorToInt(W / 8f));
                    // The stack bound 1 + rng.Next(3) is drawn again at every check, so a column
                    // ends at the first check where the new draw does not exceed st. That gives 1
                    // to 3 containers. Every container also draws a colour from the same rng.
                    for (int ax = 0; ax < per; ax++)
                        for (int st = 0; st < 1 + rng.Next(3); st++)
                            Tinted(Box(root, "Container", new Vector3(-W * 0.42f + ax * 7.4f,
                                   SlabHeight + 1.3f + st * 2.6f, -D * 0.36f),
                                   new Vector3(6.1f, 2.6f, 2.5f), def.wallMaterial, 2f),
                                   containerColors[rng.Next(containerColors.Length)]);
                    // A fixed 8×6×6 m office block in the front-right corner.
                    Volume(root, def, new Vector3(W * 0.4f, 0f, -D * 0.35f),
                           new Vector3(8f, 6f, 6f), false);
                    break;
                }

                case 12: // Flughafen-Terminal
                {
                    // The runway's Z is measured from the raw lot depth, not from D, so it sits
                    // 22% of the lot depth behind the centre.
                    float landZ = size.y * 0.22f;
                    var pave = def.roofMaterial; // Rollwege im Asphalt-Material
                    // Landebahn
                    Box(root, "Landebahn", new Vector3(0f, SlabHeight + 0.05f, landZ),
                        new Vector3(W, 0.1f, 30f), pave, 8f);
                    // Dashes are 15 m long every 30 m, from -0.45W while under 0.45W. With W = 200
                    // there are six, starting at -90, -60, -30, 0, 30 and 60.
                    for (float mx = -W * 0.45f; mx < W * 0.45f; mx += 30f)
                        Tinted(Box(root, "Mittellinie", new Vector3(mx, SlabHeight + 0.11f, landZ),
                               new Vector3(15f, 0.02f, 0.9f), def.wallMaterial, 2f), new Color(0.95f, 0.95f, 0.95f));
                    foreach (float zs in new[] { -1f, 1f })
                    {
                        // Pistenschwelle und Aufsetzzone am Bahn-Ende
                        for (int s = 0; s < 6; s++)
                        {
                            // At each end (X = ±0.47W), six threshold bars span Z from landZ - 12
                            // to landZ + 12 in 4.8 m steps.
                            Tinted(Box(root, "Schwelle", new Vector3(zs * (W * 0.47f), SlabHeight + 0.11f,
                                    landZ - 12 + s * 4.8f), new Vector3(12f, 0.02f, 2.2f),
                                    def.wallMaterial, 2f), new Color(0.95f, 0.95f, 0.95f));
                            // Touchdown markers alternate between landZ - 7 and landZ + 7 at X =
                            // ±0.38W, one on each side of the centreline.
                            Tinted(Box(root, "Aufsetzzone", new Vector3(zs * (W * 0.38f), SlabHeight + 0.11f,
                                    landZ + (s % 2 == 0 ? -7f : 7f)), new Vector3(20f, 0.02f, 3f),
                                    def.wallMaterial, 2f), new Color(0.95f, 0.95f, 0.95f));
                        }
                    }
                    // The taxiway band runs from landZ - 36 to landZ - 20. That stays clear of the
                    // 30 m runway, which ends at landZ - 15.
                    Box(root, "Rollweg", new Vector3(0f, SlabHeight + 0.04f, landZ - 28f),
                        new Vector3(W * 0.8f, SlabHeight, 16f), pave, 8f);
                    Box(root, "Vorfeld", new Vector3(W * 0.1f, SlabHeight + 0.04f, -D * 0.12f),
                        new Vector3(W * 0.5f, SlabHeight, D * 0.3f), pave, 8f);
                    // Four yellow stand lines at X = -0.08W, 0.04W, 0.16W and 0.28W across the
                    // apron.
                    for (int b = 0; b < 4; b++)
                        Tinted(Box(root, "Standplatz", new Vector3(W * 0.1f - W * 0.18f + b * W * 0.12f,
                               SlabHeight + 0.09f, -D * 0.12f),
                               new Vector3(0.5f, 0.02f, D * 0.26f), def.wallMaterial, 2f), new Color(0.95f, 0.8f, 0.1f));
                    // Terminal
                    Volume(root, def, new Vector3(-W * 0.12f, 0f, -D * 0.38f),
                           new Vector3(W * 0.42f, FacadeTile, D * 0.2f), false);
                    // The glass front sits 5 cm ahead of the terminal's front face at -0.38D -
                    // 0.1D = -0.48D. It spans 10 of the 12 m height.
                    Box(root, "Glasfront", new Vector3(-W * 0.12f, SlabHeight + FacadeTile * 0.5f, -D * 0.48f - 0.05f),
                        new Vector3(W * 0.4f, 10f, 0.1f), def.trimMaterial ?? def.roofMaterial, 2f);
                    // The shaft is 30 m tall. The 3 m cab above is centred at 31.5 m, so it covers
                    // 30 to 33 m.
                    Box(root, "Tower", new Vector3(W * 0.36f, SlabHeight + 15f, -D * 0.3f),
                        new Vector3(4f, 30f, 4f), def.plinthMaterial ?? def.wallMaterial, FacadeTile);
                    Box(root, "Towerkanzel", new Vector3(W * 0.36f, SlabHeight + 31.5f, -D * 0.3f),
                        new Vector3(8f, 3f, 8f), def.trimMaterial ?? def.wallMaterial, 2f);
                    break;
                }

                // Main hall and auxiliary block, a cooling tower with a collar, a banded chimney
                // and a coal heap. Cylinder foot Y values are heights above the slab, because
                // Cylinder adds SlabHeight.
                case 13: // Kraftwerk
                {
                    // Maschinen-/Reaktorhaus + Nebengebäude
                    Volume(root, def, new Vector3(-W * 0.18f, 0f, D * 0.12f),
                           new Vector3(W * 0.42f, H, D * 0.5f), false);
                    // A lower block in front of the main hall, 55% of H.
                    Volume(root, def, new Vector3(-W * 0.18f, 0f, -D * 0.28f),
                           new Vector3(W * 0.5f, H * 0.55f, D * 0.28f), false);
                    // Kühlturm als Zylinder mit Kragen
                    var cool = Cylinder(root, "Kuehlturm", new Vector3(W * 0.26f, 0f, D * 0.12f),
                                        W * 0.36f, H * 1.7f, def.plinthMaterial ?? def.wallMaterial, topDiameter: -1f);
                    // The collar is 1.5 m tall starting at 1.7H - 1.5, so its top is flush with
                    // the tower top. Its 0.30W diameter sits inside the tower's 0.36W.
                    Cylinder(root, "Kuehlturm-Kragen", new Vector3(W * 0.26f, H * 1.7f - 1.5f, D * 0.12f),
                             W * 0.30f, 1.5f, def.plinthMaterial ?? def.wallMaterial, topDiameter: -1f);
                    // Abgasschornstein (rot-weiß)
                    Cylinder(root, "Schornstein", new Vector3(-W * 0.38f, 0f, D * 0.38f),
                             2.4f, H * 3.0f, def.wallMaterial, topDiameter: -1f);
                    // Three 1.2 m bands at 3H - 2, 3H - 7 and 3H - 12, alternating colours. At 2.5
                    // m diameter they stand 0.05 m proud of the 2.4 m chimney.
                    for (int r = 0; r < 3; r++)
                        Tinted(Cylinder(root, "Ringmarkierung", new Vector3(-W * 0.38f, H * 3.0f - 2f - r * 5f, D * 0.38f),
                               2.5f, 1.2f, def.wallMaterial, topDiameter: -1f),
                               r % 2 == 0 ? new Color(0.8f, 0.15f, 0.12f) : Color.white);
                    // Kohlelager
                    Tinted(Box(root, "Kohlehalde", new Vector3(W * 0.22f, SlabHeight + 1.2f, -D * 0.32f),
                           new Vector3(W * 0.4f, 2.4f, D * 0.26f), def.roofMaterial, 2f), new Color(0.12f, 0.12f, 0.13f));
                    // The SteamPlume goes on the cooling tower object returned by Cylinder, not on
                    // the building root.
                    cool.AddComponent<SteamPlume>(); // Dampffahne über dem Kühlturm
                    break;
                }

                // A main hall, two flue stacks at 2.2H, a pipe bridge at 70% of H, and three
                // transformers.
                case 14: // Fernheizkraftwerk
                    Volume(root, def, new Vector3(0f, 0f, D * 0.08f),
                           new Vector3(W * 0.7f, H, D * 0.5f), false);
                    // Stacks at X = ±0.2W near the back (0.38D). The pipe bridge at 0.36D links
                    // them.
                    foreach (float xo in new[] { -W * 0.2f, W * 0.2f })
                        Cylinder(root, "Abgaskamin", new Vector3(xo, 0f, D * 0.38f),
                                 1.8f, H * 2.2f, def.trimMaterial ?? def.wallMaterial, topDiameter: -1f);
                    Box(root, "Rohrbruecke", new Vector3(0f, SlabHeight + H * 0.7f, D * 0.36f),
                        new Vector3(W * 0.5f, 0.8f, 0.8f), def.trimMaterial ?? def.wallMaterial, 2f);
                    // Transformers at -0.3W, 0 and +0.3W along the front.
                    for (int t = 0; t < 3; t++)
                        Box(root, "Trafo", new Vector3(-W * 0.3f + t * W * 0.3f, SlabHeight + 1.5f, -D * 0.34f),
                            new Vector3(3f, 3f, 2.4f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    break;

                // Tower, nacelle and rotor are built as a hierarchy. The rotor and its blades hang
                // under one transform, which is what gets the WindRotor.
                case 15: // Windkraftanlage: Turm + Maschinenhaus + 3-Blatt-Rotor
                {
                    // The hub is at least 60 m high, whatever def.height says.
                    float hub = Mathf.Max(H, 60f);
                    // The only Cylinder call with a top diameter. With hub = 60, the tower is 3.2
                    // m wide from 0 to 30 m and 1.6 m wide from 30 to 60 m.
                    Cylinder(root, "Turm", Vector3.zero, 3.2f, hub, def.wallMaterial, 1.6f);
                    var nacelle = new GameObject("Gondel").transform;
                    nacelle.SetParent(root, false);
                    // The nacelle's origin sits on the tower top. Its parts are placed relative to
                    // that point.
                    nacelle.localPosition = new Vector3(0f, SlabHeight + hub, 0f);
                    // The housing is 7 m long and centred 1.5 m behind the nacelle origin, so it
                    // spans Z -2 to 5.
                    Box(nacelle, "Gondelgehaeuse", new Vector3(0f, 0f, 1.5f),
                        new Vector3(2.6f, 2.6f, 7f), def.wallMaterial, 2f);
                    var hubRoot = new GameObject("Rotor").transform;
                    hubRoot.SetParent(nacelle, false);
                    // The rotor root sits at Z = -2.4, just in front of the housing's front face
                    // at -2.
                    hubRoot.localPosition = new Vector3(0f, 0f, -2.4f);
                    // The hub cylinder is turned 90° about X so its axis points along Z, matching
                    // the axis the blades spin around.
                    Cylinder(hubRoot, "Nabe", Vector3.zero, 1.6f, 1.6f, def.wallMaterial, topDiameter: -1f)
                        .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    // Each blade gets its own pivot rotated by 0°, 120° or 240° about Z, so one
                    // box definition yields three evenly spaced blades.
                    for (int a = 0; a < 3; a++)
                    {
                        var blade = new GameObject("Blatt").transform;
                        blade.SetParent(hubRoot, false);
                        blade.localRotation = Quaternion.Euler(0f, 0f, a * 120f);
                        // A blade centred 14 m out along the pivot's Y and 26 m long reaches from
                        // 1 m to 27 m from the hub.
                        Box(blade, "Rotorblatt", new Vector3(0f, 14f, 0f),
                            new Vector3(1.6f, 26f, 0.35f), def.wallMaterial, 2f);
                    }
                    // Added after the hub and all three blades are children, so the component's
                    // object holds the whole rotor.
                    hubRoot.gameObject.AddComponent<WindRotor>();
                    break;
                }

                // Rows of tilted panel strips on posts, plus one inverter box.
                case 16: // Solarfeld: aufgeständerte Paneele
                    {
                    // About one row per 5 m of depth, at least two. With D = 30 there are 6 rows
                    // spaced 4.5 m, the first centred at -11.25.
                    int rows = Mathf.Max(2, Mathf.FloorToInt(D / 5f));
                    for (int r = 0; r < rows; r++)
                    {
                        // Rows are spread evenly over the middle 90% of D.
                        float z = -D * 0.45f + (r + 0.5f) * D * 0.9f / rows;
                        var panel = Box(root, "Solarmodule", new Vector3(0f, SlabHeight + 1.4f, z),
                            new Vector3(W * 0.9f, 0.08f, 3.2f), def.roofMaterial, 2f);
                        // Each panel tilts 28° about X.
                        panel.transform.localRotation = Quaternion.Euler(-28f, 0f, 0f);
                        // Posts every 8 m from -0.4W up to and including +0.4W, at the row's Z.
                        for (float px = -W * 0.4f; px <= W * 0.4f; px += 8f)
                            Box(root, "Staender", new Vector3(px, SlabHeight + 0.6f, z),
                                new Vector3(0.12f, 1.2f, 0.12f), def.trimMaterial ?? def.wallMaterial, 2f);
                    }
                    // The inverter sits in the front-right corner.
                    Box(root, "Wechselrichter", new Vector3(W * 0.42f, SlabHeight + 1.2f, -D * 0.47f),
                        new Vector3(3f, 2.4f, 2f), def.wallMaterial, 2f);
                    break;
                    }

                // Two transformers with insulators, two gantries across the site, a control
                // building and a perimeter fence.
                case 17: // Umspannwerk: Portale mit Hochspannungsisolatoren + Trafo + Zaun
                {
                    for (int tr = 0; tr < 2; tr++)
                    {
                        // Transformers at X = -0.25W and +0.05W.
                        float x = -W * 0.25f + tr * W * 0.3f;
                        // Each transformer is 4 m tall, so the insulators at foot Y = 4 stand on
                        // its top at X offsets -1.2, 0 and +1.2.
                        Box(root, "Transformator", new Vector3(x, SlabHeight + 2f, D * 0.05f),
                            new Vector3(4f, 4f, 3.2f), def.plinthMaterial ?? def.wallMaterial, 2f);
                        // drei Isolatoren darüber
                        for (int iso = 0; iso < 3; iso++)
                            Cylinder(root, "Isolator", new Vector3(x - 1.2f + iso * 1.2f, SlabHeight + 4f, D * 0.05f),
                                     0.35f, 2.4f, def.trimMaterial ?? def.wallMaterial, topDiameter: -1f);
                    }
                    // Portale quer durch das Gelände: zwei hohe Stützen + Traverse
                    foreach (float pz in new[] { -D * 0.3f, D * 0.3f })
                    {
                        // Two 14 m posts at ±0.4W and a crossbeam at 14 m per gantry. The gantries
                        // sit at Z = ±0.3D.
                        Box(root, "Portalstuetze", new Vector3(-W * 0.4f, SlabHeight + 7f, pz), new Vector3(0.6f, 14f, 0.6f), def.trimMaterial ?? def.wallMaterial, 2f);
                        Box(root, "Portalstuetze", new Vector3(W * 0.4f, SlabHeight + 7f, pz), new Vector3(0.6f, 14f, 0.6f), def.trimMaterial ?? def.wallMaterial, 2f);
                        Box(root, "Portaltraverse", new Vector3(0f, SlabHeight + 14f, pz), new Vector3(W * 0.82f, 0.5f, 0.5f), def.trimMaterial ?? def.wallMaterial, 2f);
                    }
                    // The control building is 4 m tall, on the right at 0.32W.
                    Volume(root, def, new Vector3(W * 0.32f, 0f, D * 0.05f),
                           new Vector3(W * 0.22f, 4f, D * 0.3f), false);
                    // Four fence panels 2 m high run along the lot edges at ±0.48 of W and D, each
                    // 96% of its side long. The same pattern is repeated in styles 21 and 35.
                    foreach (var (pos, extent) in new[] { (new Vector3(0f, 1f, -D * 0.48f), new Vector3(W * 0.96f, 2f, 0.05f)),
                                                   (new Vector3(0f, 1f, D * 0.48f), new Vector3(W * 0.96f, 2f, 0.05f)),
                                                   (new Vector3(-W * 0.48f, 1f, 0f), new Vector3(0.05f, 2f, D * 0.96f)),
                                                   (new Vector3(W * 0.48f, 1f, 0f), new Vector3(0.05f, 2f, D * 0.96f)) })
                        Box(root, "Zaun", pos + Vector3.up * SlabHeight, extent, def.trimMaterial ?? def.wallMaterial, 2f);
                    break;
                }

                // Two round clarifiers with water discs and bridges, an aeration basin, a digester
                // tower and an operations building.
                case 18: // Klärwerk: Rundbecken (im Dachblick grün-bräunlich) + Faulturm
                {
                    // The tint shared by both clarifier water discs.
                    var water = new Color(0.32f, 0.38f, 0.30f);
                    // Clarifiers centred at X = -0.25W and 0.08W, both at Z = 0.18D.
                    foreach (float x in new[] { -W * 0.25f, W * 0.08f })
                    {
                        // The rim is 1.6 m tall. The water disc inside it is 0.12 m thick starting
                        // at 1.5, so it shows 2 cm above the rim and 2% of W narrower.
                        Cylinder(root, "Klaerbecken", new Vector3(x, 0f, D * 0.18f), W * 0.3f, 1.6f, def.wallMaterial, -1f);
                        Tinted(Cylinder(root, "Beckenwasser", new Vector3(x, 1.5f, D * 0.18f),
                               W * 0.28f, 0.12f, def.wallMaterial, -1f), water);
                        // The bridge is centred 2 m above the slab, just over the 1.6 m rim, and
                        // spans the clarifier's diameter.
                        Box(root, "Raeumerbruecke", new Vector3(x, SlabHeight + 2f, D * 0.18f),
                            new Vector3(W * 0.3f, 0.3f, 0.6f), def.trimMaterial ?? def.wallMaterial, 2f);
                    }
                    // The aeration basin is 1.6 m deep. Its tinted water layer (centred at 1.55,
                    // 0.1 thick) sits at the rim top.
                    Box(root, "Belebungsbecken", new Vector3(-W * 0.08f, SlabHeight + 0.8f, -D * 0.25f),
                        new Vector3(W * 0.55f, 1.6f, D * 0.22f), def.wallMaterial, 2f);
                    Tinted(Box(root, "Belebungswasser", new Vector3(-W * 0.08f, SlabHeight + 1.55f, -D * 0.25f),
                           new Vector3(W * 0.52f, 0.1f, D * 0.19f), def.wallMaterial, 2f), new Color(0.45f, 0.4f, 0.3f));
                    // A fixed 6 m wide, 14 m tall digester in the back-right corner.
                    Cylinder(root, "Faulturm", new Vector3(W * 0.36f, 0f, D * 0.22f),
                             6f, 14f, def.plinthMaterial ?? def.wallMaterial, topDiameter: -1f);
                    // A 5 m tall operations building in the front-right corner.
                    Volume(root, def, new Vector3(W * 0.34f, 0f, -D * 0.3f),
                           new Vector3(W * 0.22f, 5f, D * 0.26f), false);
                    break;
                }

                // A lattice mast with four legs and strut rings, three antennas, two dishes and a
                // cabinet.
                case 19: // Funkmast
                {
                    // The mast is at least 40 m, whatever def.height says.
                    float hh = Mathf.Max(H, 40f);
                    // Gittermast als vier schräge Beine + horizontale Gitterringe
                    float bw = 1.1f;
                    // Legs stand at the four corners at ±0.66 m. Each is tilted 0.9° about X and
                    // Z, with the sign taken from its corner.
                    foreach (var (sx, sz) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                        Box(root, "Mastbein", new Vector3(sx * bw * 0.6f, SlabHeight + hh * 0.5f, sz * bw * 0.6f),
                            new Vector3(0.14f, hh, 0.14f), def.trimMaterial ?? def.wallMaterial, 2f)
                            .transform.localRotation = Quaternion.Euler(sz * 0.9f, 0f, -sx * 0.9f);
                    // A ring of four struts every 4 m, starting at 4 m while below the top. With
                    // hh = 40 that makes 9 rings (4 to 36 m).
                    for (float ring = 4f; ring < hh; ring += 4f)
                        foreach (var (pos, extent) in new[] { (new Vector3(0, ring, -bw * 0.55f), new Vector3(bw * 1.2f, 0.08f, 0.08f)),
                                                         (new Vector3(0, ring, bw * 0.55f), new Vector3(bw * 1.2f, 0.08f, 0.08f)),
                                                         (new Vector3(-bw * 0.55f, ring, 0f), new Vector3(0.08f, 0.08f, bw * 1.2f)),
                                                         (new Vector3(bw * 0.55f, ring, 0f), new Vector3(0.08f, 0.08f, bw * 1.2f)) })
                            Box(root, "Strebe", pos + Vector3.up * SlabHeight, extent, def.trimMaterial ?? def.wallMaterial, 2f);
                    // Antennen + Richtfunkschüsseln
                    for (int a = 0; a < 3; a++)
                    {
                        // The three antenna panels start at the mast axis, 2 m below the top.
                        var ant = Box(root, "Antenne", new Vector3(0, SlabHeight + hh - 2f, 0f),
                            new Vector3(0.45f, 2.6f, 0.15f), def.wallMaterial, 2f);
                        // Yaw steps of 120° spread the panels around the mast.
                        ant.transform.localRotation = Quaternion.Euler(0f, a * 120f, 0f);
                        // Each panel is pushed 1.1 m along its own rotated -Z, so it ends up
                        // outside the mast facing away from it.
                        ant.transform.localPosition += ant.transform.localRotation * new Vector3(0f, 0f, -1.1f);
                    }
                    // Two dishes at yaws of 40° and 200°, 6 m below the top.
                    foreach (float h in new[] { 40f, 200f })
                    {
                        // Cylinder is given a zero foot here because the position and rotation are
                        // set right after.
                        var dish = Cylinder(root, "Richtfunk", Vector3.zero, 1.1f, 0.25f, def.wallMaterial, -1f);
                        // Pitching 90° about X makes the disc's axis horizontal. The yaw then
                        // turns it to face outward.
                        dish.transform.localRotation = Quaternion.Euler(90f, h, 0f);
                        // Each dish is pushed 1 m outward along its yaw direction from the mast
                        // axis.
                        dish.transform.localPosition = new Vector3(0f, SlabHeight + hh - 6f, 0f) + Quaternion.Euler(0f, h, 0f) * new Vector3(0f, 0f, 1f);
                    }
                    // The equipment cabinet stands at the mast foot, in the front-right area.
                    Box(root, "Technikschrank", new Vector3(W * 0.3f, SlabHeight + 1.1f, -D * 0.3f),
                        new Vector3(1.6f, 2.2f, 1.2f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    break;
                }

                // A distribution hut up to 5 m tall, three cable manhole covers, and a tilted dish
                // above the roof.
                case 20: // Datenleitung: Verteilerhäuschen + Satellitenschüssel
                    Volume(root, def, new Vector3(0f, 0f, D * 0.05f),
                           new Vector3(W * 0.7f, Mathf.Min(H, 5f), D * 0.6f), false);
                    // Manhole covers at X = -0.3W, 0 and 0.3W near the front.
                    for (int k = 0; k < 3; k++)
                        Box(root, "Kabelschacht", new Vector3(-W * 0.3f + k * W * 0.3f, SlabHeight + 0.06f, -D * 0.38f),
                            new Vector3(1.2f, 0.12f, 1.2f), def.trimMaterial ?? def.wallMaterial, 2f);
                    // The dish is placed 1 m above the hut's height and tilted 55° about X and 30°
                    // about Y.
                    var dishS = Cylinder(root, "Schuessel", Vector3.zero, 1.8f, 0.2f, def.wallMaterial, -1f);
                    dishS.transform.localRotation = Quaternion.Euler(55f, 30f, 0f);
                    dishS.transform.localPosition = new Vector3(W * 0.2f, SlabHeight + Mathf.Min(H, 5f) + 1f, D * 0.1f);
                    break;

                // A windowless hall with its own roof slab, rooftop cooling units, three generator
                // containers and a fence.
                case 21: // Rechenzentrum: fensterlose Halle + Kühlung + Notstromdiesel + Umzäunung
                {
                    // The eave is capped at 12 m. The hall is a Box, so the separate 0.3 m roof
                    // slab is added by hand, with a 1 cm margin on each side.
                    float eave = Mathf.Min(H, FacadeTile);
                    Box(root, "Serverhalle", new Vector3(0f, SlabHeight + eave * 0.5f, D * 0.08f),
                        new Vector3(W * 0.86f, eave, D * 0.66f), def.wallMaterial, FacadeTile);
                    Box(root, "Dach", new Vector3(0f, SlabHeight + eave + 0.15f, D * 0.08f),
                        new Vector3(W * 0.88f, 0.3f, D * 0.68f), def.roofMaterial, 2f);
                    // Kühlaggregate auf dem Dach
                    for (int k = Mathf.Max(3, Mathf.FloorToInt(W / 6f)), i = 0; i < k; i++)
                    {
                        // About one cooling unit per 6 m of width, at least three, spread over the
                        // middle 76% of W. Each unit's box top is at eave + 1.9, where its fan
                        // disc starts.
                        float x = -W * 0.38f + (i + 0.5f) * W * 0.76f / k;
                        Box(root, "Kuehlaggregat", new Vector3(x, SlabHeight + eave + 1.1f, D * 0.08f),
                            new Vector3(3.2f, 1.6f, 4f), def.trimMaterial ?? def.wallMaterial, 2f);
                        // The fan's foot Y leaves out SlabHeight because Cylinder adds it, so the
                        // disc sits exactly on the unit box.
                        Cylinder(root, "Luefter", new Vector3(x, eave + 1.9f, D * 0.08f), 2.2f, 0.2f, def.plinthMaterial ?? def.wallMaterial, -1f);
                    }
                    // Notstrom: drei lange Dieselcontainer im Vordergrund
                    for (int d = 0; d < 3; d++)
                        Box(root, "Notstromaggregat", new Vector3(-W * 0.3f + d * 6f, SlabHeight + 1.4f, -D * 0.38f),
                            new Vector3(4.5f, 2.8f, 2.4f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    // Zaun rundum
                    foreach (var (pos, extent) in new[] { (new Vector3(0f, 1.2f, -D * 0.48f), new Vector3(W * 0.96f, 2.4f, 0.05f)),
                                                   (new Vector3(0f, 1.2f, D * 0.48f), new Vector3(W * 0.96f, 2.4f, 0.05f)),
                                                   (new Vector3(-W * 0.48f, 1.2f, 0f), new Vector3(0.05f, 2.4f, D * 0.96f)),
                                                   (new Vector3(W * 0.48f, 1.2f, 0f), new Vector3(0.05f, 2.4f, D * 0.96f)) })
                        Box(root, "Zaun", pos + Vector3.up * SlabHeight, extent, def.trimMaterial ?? def.wallMaterial, 2f);
                    break;
                }

                // A quay edge at the back, two container gantries running seaward, a container
                // yard and a service building.
                case 22: // Kaikran: Portalkran über Containerkaje + Maschinenhaus + Stapel
                {
                    // The quay edge runs along the lot's back side (+Z), 1 m inside it. The back
                    // is treated as the water side.
                    Box(root, "Kaikante", new Vector3(0f, SlabHeight + 0.4f, D * 0.5f - 1f),
                        new Vector3(W, 0.8f, 2f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    // Portalkran: vier Stützen + Laufkatze mit Ausleger seewärts
                    foreach (float kx in new[] { -W * 0.22f, W * 0.22f })
                    {
                        // Each gantry gets its own transform, so its parts, including the animated
                        // trolley, are placed relative to it.
                        var pk = new GameObject("Containerbruecke").transform;
                        pk.SetParent(root, false);
                        // The gantry origin is 12 m (FacadeTile used as a distance) in from the
                        // back edge. Its legs stand at Z 0 and 10, so they straddle the quay.
                        pk.localPosition = new Vector3(kx, 0f, D * 0.5f - FacadeTile);
                        foreach (float cx in new[] { -7f, 7f })
                            foreach (float cz in new[] { 0f, 10f })
                                Box(pk, "Bein", new Vector3(cx, SlabHeight + 15f, cz), new Vector3(1f, 30f, 1f), def.trimMaterial ?? def.wallMaterial, 2f);
                        // The 56 m boom is centred 18 m seaward, spanning Z -10 to 46 relative to
                        // the gantry. That reaches far past the lot's back edge.
                        Tinted(Box(pk, "Ausleger", new Vector3(0f, SlabHeight + 31f, 18f), new Vector3(5f, 2f, 56f),
                               def.wallMaterial, 2f), new Color(0.9f, 0.55f, 0.1f));
                        // The machinery house sits on the boom. The boom's top is at 32 m and the
                        // house is centred at 33.5 with a height of 3.
                        Box(pk, "Maschinenhaus", new Vector3(0f, SlabHeight + 33.5f, -2f), new Vector3(8f, 3f, 8f), def.plinthMaterial ?? def.wallMaterial, 2f);
                        // Laufkatze mit Hebeseil, animiert
                        var crab = Box(pk, "Laufkatze", new Vector3(0f, SlabHeight + 29.5f, 4f), new Vector3(4f, 1.6f, 3f), def.trimMaterial ?? def.wallMaterial, 2f);
                        // Box builds its size into the mesh and keeps scale 1, so a child of the
                        // trolley keeps its real metre size. The rope hangs 7.5 m from the
                        // trolley's centre.
                        Box(crab.transform, "Seil", new Vector3(0f, -3.75f, 0f), new Vector3(0.05f, 7.5f, 0.05f), def.trimMaterial ?? def.wallMaterial, 2f);
                        // Configure is called right after AddComponent, with 36 as its only
                        // argument.
                        crab.AddComponent<CraneTrolley>().Configure(36f);
                    }
                    var containerColors = new[] { new Color(0.75f, 0.2f, 0.15f), new Color(0.15f, 0.35f, 0.65f),
                                         new Color(0.2f, 0.5f, 0.3f), new Color(0.85f, 0.6f, 0.15f), new Color(0.55f, 0.55f, 0.55f) };
                    // Stack positions on a 7 m by 3 m grid from -0.42W up to 0.3W and from -0.35D
                    // up to 0.1D.
                    for (float x = -W * 0.42f; x < W * 0.3f; x += 7f)
                        for (float z = -D * 0.35f; z < D * 0.1f; z += 3f)
                        {
                            // The height is drawn once per position (1 to 4 containers). Each
                            // container then draws its colour, so both come from the shared rng in
                            // order.
                            int stack = 1 + rng.Next(4);
                            for (int s2 = 0; s2 < stack; s2++)
                                Tinted(Box(root, "Container", new Vector3(x, SlabHeight + 1.3f + s2 * 2.6f, z),
                                       new Vector3(6.1f, 2.55f, 2.45f), def.wallMaterial, 2f),
                                       containerColors[rng.Next(containerColors.Length)]);
                        }
                    // A 10 m service building in the front-right corner.
                    Volume(root, def, new Vector3(W * 0.4f, 0f, -D * 0.3f), new Vector3(W * 0.16f, 10f, D * 0.3f), false);
                    break;
                }

                // A shed with its glass side facing the water (+Z), a canopy, a slipway, a jetty
                // beyond the back edge, and bollards.
                case 23: // Hafen: Kajenkran + Schuppen
                    Volume(root, def, new Vector3(-W * 0.15f, 0f, -D * 0.1f),
                           new Vector3(W * 0.55f, H, D * 0.45f), false);
                    // The shed's back face is at -0.1D + 0.225D. The glass sits 5 cm beyond it, on
                    // the water side rather than the street side.
                    Box(root, "Glasfront", new Vector3(-W * 0.15f, SlabHeight + H * 0.5f, -D * 0.1f + D * 0.225f + 0.05f),
                        new Vector3(W * 0.52f, H * 0.8f, 0.1f), def.trimMaterial ?? def.roofMaterial, 2f);
                    // The canopy reaches out over the yard behind the shed, at 55% of H.
                    Box(root, "Vordach", new Vector3(-W * 0.15f, SlabHeight + H * 0.55f, D * 0.2f),
                        new Vector3(W * 0.5f, 0.25f, 5f), def.roofMaterial, 2f);
                    // Rampe ins Wasser
                    Box(root, "Rampe", new Vector3(W * 0.3f, SlabHeight + 0.6f, D * 0.5f + 4f),
                        new Vector3(8f, 0.4f, FacadeTile), def.plinthMaterial ?? def.wallMaterial, 2f)
                        .transform.localRotation = Quaternion.Euler(4f, 0f, 0f);
                    // The jetty and the slipway (12 m long, tilted 4°) start at the back edge and
                    // extend past the lot.
                    Box(root, "Anleger", new Vector3(-W * 0.15f, SlabHeight + 0.2f, D * 0.5f + 3f),
                        new Vector3(W * 0.4f, 0.6f, 6f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    // Four bollards at -0.4W, -0.15W, 0.1W and 0.35W, just inside the back edge.
                    // Along with the hut and jetty below, this case also stacks six fish crates in
                    // a 3 × 2 block (column k % 3, layer k / 3).
                    for (int l = 0; l < 4; l++)
                        Box(root, "Poller", new Vector3(-W * 0.4f + l * W * 0.25f, SlabHeight + 0.5f, D * 0.5f - 0.6f),
                            new Vector3(0.5f, 1f, 0.5f), def.trimMaterial ?? def.wallMaterial, 2f);
                    break;

                case 24: // Fischerhütte am Steg
                {
                    // The hut gets a gable roof if def.pitchedRoof is set and it is below 22 m.
                    Volume(root, def, new Vector3(-W * 0.2f, 0f, -D * 0.15f),
                           new Vector3(W * 0.5f, H, D * 0.5f), def.pitchedRoof);
                    // Steg Richtung Wasser
                    Box(root, "Steg", new Vector3(W * 0.15f, SlabHeight + 0.5f, D * 0.5f + 9f),
                        new Vector3(3f, 0.3f, 22f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    // The 22 m jetty spans Z 0.5D - 2 to 0.5D + 20. Pile pairs stand at 0.5D + 1,
                    // 5, 9, 13 and 17, 1.4 m either side of the jetty centre. Their bottoms reach
                    // below the ground.
                    for (float l = D * 0.5f + 1f; l < D * 0.5f + 20f; l += 4f)
                        foreach (float sx in new[] { W * 0.15f - 1.4f, W * 0.15f + 1.4f })
                            Box(root, "Pfahl", new Vector3(sx, SlabHeight - 1f, l), new Vector3(0.3f, 3.2f, 0.3f),
                                def.plinthMaterial ?? def.wallMaterial, 2f);
                    // Fischkisten
                    for (int k = 0; k < 6; k++)
                        Tinted(Box(root, "Fischkiste", new Vector3(W * 0.05f + k % 3 * 1.1f, SlabHeight + 0.3f + k / 3 * 0.6f, D * 0.2f),
                               new Vector3(1f, 0.55f, 0.7f), def.wallMaterial, 2f), new Color(0.2f, 0.45f, 0.7f));
                    break;
                }

                // A low main hall, a full-height stage tower at the back, and a columned arcade
                // with a pediment at the front.
                case 25: // Markthalle: hoher Bühnenturm + Arkade mit Giebel
                {
                    // The stone parts use trim material, or wall material when trim is absent.
                    var stone = def.trimMaterial ?? def.wallMaterial;
                    // The main hall is only 60% of H, so the stage tower behind it reaches the
                    // full H and gets its own roof slab.
                    Volume(root, def, new Vector3(0f, 0f, D * 0.05f),
                           new Vector3(W * 0.8f, H * 0.6f, D * 0.6f), false);
                    Box(root, "Buehnenturm", new Vector3(0f, SlabHeight + H * 0.5f, D * 0.28f),
                        new Vector3(W * 0.55f, H, D * 0.3f), def.wallMaterial, FacadeTile);
                    Box(root, "Buehnenturmdach", new Vector3(0f, SlabHeight + H + 0.15f, D * 0.28f),
                        new Vector3(W * 0.57f, 0.3f, D * 0.32f), def.roofMaterial, 2f);
                    // Arkade on front: columns + entablature + pediment
                    float arkZ = -D * 0.25f;
                    // The arcade line is at -0.25D. Column height is half of H.
                    float colH = H * 0.5f;
                    // The 0.6 m stair is the base the columns stand on, which is why the column
                    // feet start at 0.6.
                    Box(root, "Treppe", new Vector3(0f, SlabHeight + 0.3f, arkZ - 2.6f), new Vector3(W * 0.62f, 0.6f, 3f), def.plinthMaterial ?? stone, 2f);
                    // Six columns from -0.27W to +0.27W, in steps of 0.108W.
                    for (int c = 0; c < 6; c++)
                        Cylinder(root, "Saeule", new Vector3(-W * 0.27f + c * (W * 0.54f / 5f), 0.6f, arkZ - 2.2f),
                            0.9f, colH, stone, -1f);
                    // The 1 m entablature starts at the column tops (0.6 + colH).
                    Box(root, "Gebaelk", new Vector3(0f, SlabHeight + 0.6f + colH + 0.5f, arkZ - 1.4f), new Vector3(W * 0.62f, 1f, 3.2f), stone, 2f);
                    // The 1.8 m pediment is centred 1.9 m above the column tops, so it rests on
                    // the entablature's top at +1.0.
                    Box(root, "Giebel", new Vector3(0f, SlabHeight + 0.6f + colH + 1.9f, arkZ - 1.4f), new Vector3(W * 0.44f, 1.8f, 3f), stone, 2f);
                    // Plakat an der Arkade
                    Tinted(Box(root, "Plakat", new Vector3(W * 0.36f, SlabHeight + 2f, arkZ - 0.8f), new Vector3(1.6f, 2.4f, 0.1f), stone, 2f), new Color(0.75f, 0.12f, 0.15f));
                    break;
                }

                // A centre block, two lower wings, a drum and a dome, plus a stair and a portico
                // in front.
                case 26: // Rathaus: Mittelrisalit + Kuppel + Treppe + Säulenportikus
                {
                    var stone = def.trimMaterial ?? def.wallMaterial;
                    // The centre block is 0.7H tall. The two wings at ±0.33W are 0.5H tall and set
                    // 0.07D further back.
                    Volume(root, def, new Vector3(0f, 0f, D * 0.05f), new Vector3(W * 0.5f, H * 0.7f, D * 0.6f), false);
                    Volume(root, def, new Vector3(-W * 0.33f, 0f, D * 0.12f), new Vector3(W * 0.22f, H * 0.5f, D * 0.5f), false);
                    Volume(root, def, new Vector3(W * 0.33f, 0f, D * 0.12f), new Vector3(W * 0.22f, H * 0.5f, D * 0.5f), false);
                    // The drum starts 0.3 m above the centre block's top and is 0.12H tall, so its
                    // top is at 0.82H + 0.3 above the slab.
                    Cylinder(root, "Tambour", new Vector3(0f, H * 0.7f + 0.3f, D * 0.05f), W * 0.3f, H * 0.12f, def.wallMaterial, -1f);
                    // A Unity sphere primitive has a diameter of 1, so the scale set below is the
                    // dome's full size.
                    var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere); dome.name = "Kuppel";
                    dome.transform.SetParent(root, false);
                    // The sphere's centre sits exactly on the drum top. Its lower half (Y radius
                    // 0.18H) is hidden inside the drum and block, and only the upper half shows.
                    dome.transform.localPosition = new Vector3(0f, SlabHeight + H * 0.82f + 0.3f, D * 0.05f);
                    dome.transform.localScale = new Vector3(W * 0.3f, H * 0.36f, W * 0.3f);
                    // The dome uses plinth material, or roof material when plinth is absent, then
                    // gets tinted through a property block.
                    dome.GetComponent<Renderer>().sharedMaterial = def.plinthMaterial ?? def.roofMaterial;
                    Tinted(dome, new Color(0.45f, 0.65f, 0.55f)); // Kupferpatina
                    // Freitreppe mit 3 Stufen
                    {
                        // A block scope, so arkZ here does not clash with other cases.
                        float arkZ = -D * 0.25f;
                        // Three 0.4 m steps, each 0.4 m higher and 0.9 m further back. The top
                        // step ends at 1.2 m.
                        for (int s = 0; s < 3; s++)
                            Box(root, "Freitreppe", new Vector3(0f, SlabHeight + 0.2f + s * 0.4f, arkZ - 3.2f + s * 0.9f), new Vector3(W * 0.36f, 0.4f, 1f), def.plinthMaterial ?? stone, 2f);
                        // Four columns at -0.15W, -0.05W, 0.05W and 0.15W. Their feet are at 1.2,
                        // the top of the last step.
                        for (int c = 0; c < 4; c++) // 4 Säulen
                            Cylinder(root, "Saeule", new Vector3(-W * 0.15f + c * W * 0.1f, 1.2f, arkZ - 1f),
                                0.8f, H * 0.45f, stone, -1f);
                        // The 0.8 m entablature starts at the column tops (1.2 + 0.45H).
                        Box(root, "Gebaelk", new Vector3(0f, SlabHeight + 1.2f + H * 0.45f + 0.4f, arkZ - 0.6f), new Vector3(W * 0.4f, 0.8f, 2.2f), stone, 2f);
                    }
                    break;
                }

                // A block with a glass front, a canopy over the entrance side and four tinted
                // benches.
                case 27: // Bank: Quader mit Glasfront + Vordach + Sitzbänke
                    Volume(root, def, new Vector3(0f, 0f, D * 0.08f), new Vector3(W * 0.82f, H, D * 0.62f), false);
                    // The glass sits 5 cm in front of the block's front face at 0.08D - 0.31D =
                    // -0.23D.
                    Box(root, "Glasfront", new Vector3(0f, SlabHeight + H * 0.5f, D * 0.08f - D * 0.31f - 0.05f),
                        new Vector3(W * 0.76f, H * 0.85f, 0.1f), def.trimMaterial ?? def.roofMaterial, 2f);
                    // The canopy is 0.3 m above the roof line, 4 m deep, centred just ahead of the
                    // front face.
                    Box(root, "Vordach", new Vector3(0f, SlabHeight + H + 0.3f, -D * 0.28f), new Vector3(W * 0.9f, 0.4f, 4f), def.roofMaterial, 2f);
                    // Benches at -0.3W, -0.1W, 0.1W and 0.3W near the front edge.
                    for (int c = 0; c < 4; c++)
                        Tinted(Box(root, "Bank", new Vector3(-W * 0.3f + c * W * 0.2f, SlabHeight + 0.25f, -D * 0.42f), new Vector3(1.8f, 0.5f, 0.5f), def.wallMaterial, 2f), new Color(0.45f, 0.32f, 0.2f));
                    break;

                // Two blocks joined by a glass bridge. The lower right block carries a drum and
                // dome, and antennas stand on the left block.
                case 28: // Observatorium: Sockel + Kuppel
                    Volume(root, def, new Vector3(-W * 0.22f, 0f, 0f), new Vector3(W * 0.4f, H, D * 0.7f), false);
                    Volume(root, def, new Vector3(W * 0.25f, 0f, D * 0.05f), new Vector3(W * 0.36f, H * 0.7f, D * 0.6f), false);
                    // Verbindung zum Kuppelsockel
                    Box(root, "Glasbruecke", new Vector3(W * 0.02f, SlabHeight + H * 0.5f, 0f),
                        new Vector3(W * 0.12f, 3f, 4f), def.trimMaterial ?? def.roofMaterial, 2f);
                    // The drum stands 0.3 m above the right block's top (0.7H) and is 6 m wide and
                    // 2.4 m tall.
                    Cylinder(root, "Observatorium", new Vector3(W * 0.25f, H * 0.7f + 0.3f, D * 0.05f),
                             6f, 2.4f, def.wallMaterial, -1f);
                    // A sphere 6 wide and 5 tall, so its Y radius is 2.5.
                    var dom = GameObject.CreatePrimitive(PrimitiveType.Sphere); dom.name = "Kuppel";
                    dom.transform.SetParent(root, false);
                    // The centre sits on the drum top, so the upper half forms the dome.
                    dom.transform.localPosition = new Vector3(W * 0.25f, SlabHeight + H * 0.7f + 2.4f + 0.3f, D * 0.05f);
                    dom.transform.localScale = new Vector3(6f, 5f, 6f);
                    // The dome uses trim material, or roof material when trim is absent, with no
                    // tint.
                    dom.GetComponent<Renderer>().sharedMaterial = def.trimMaterial ?? def.roofMaterial;
                    // Antennen auf dem Dach
                    for (int a = 0; a < 3; a++)
                        Box(root, "Antenne", new Vector3(-W * 0.32f + a * 3f, SlabHeight + H + 2.5f, D * 0.2f),
                            new Vector3(0.15f, 5f, 0.15f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    break;

                // A gable-roofed hut (pitched whatever def.pitchedRoof says) and a pyramid of nine
                // logs.
                case 29: // Erholung: Hütte mit Satteldach + Holzstapel
                    Volume(root, def, new Vector3(-W * 0.2f, 0f, D * 0.15f), new Vector3(W * 0.5f, H, D * 0.5f), true);
                    // Rows hold 4, 3 and 2 logs. Each row shifts half a log sideways, so the logs
                    // sit in the grooves of the row below.
                    for (int row = 0; row < 3; row++)
                        for (int i = 0; i < 4 - row; i++)
                        {
                            // A zero foot is passed because position and rotation are set right
                            // after.
                            var log = Cylinder(root, "Stamm", Vector3.zero, 0.7f, 9f, def.wallMaterial, -1f);
                            // Turning 90° about X lays the 9 m cylinder along Z.
                            log.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                            // The logs are 0.72 m apart sideways. Rows rise by 0.62 m, a little
                            // less than the 0.7 m diameter, so they nest.
                            log.transform.localPosition = new Vector3(W * 0.22f + (i + row * 0.5f) * 0.72f,
                                SlabHeight + 0.35f + row * 0.62f, -D * 0.1f);
                            Tinted(log, new Color(0.45f, 0.3f, 0.18f));
                        }
                    break;

                // Stepped quarry walls, a winding house, a tilted conveyor and a gravel heap.
                case 30: // Bergwerk: Abbauwände + Förderband + Halde
                {
                    // Quarry parts use plinth material, or wall material when plinth is absent.
                    var ore = def.plinthMaterial ?? def.wallMaterial;
                    // Three 3 m benches centred at 1.5, 4.5 and 7.5 m. Each higher bench moves 3.5
                    // m further toward the front.
                    for (int s = 0; s < 3; s++)
                        Tinted(Box(root, "Abbauwand", new Vector3(0f, SlabHeight + (s + 0.5f) * 3f, D * 0.32f - s * 3.5f + 3.5f),
                            new Vector3(W * 0.9f, 3f, D * 0.25f), ore, 2f), new Color(0.62f, 0.6f, 0.55f));
                    // A fixed 8×7 m winding house, H tall, in the front-left.
                    Volume(root, def, new Vector3(-W * 0.3f, 0f, -D * 0.25f), new Vector3(8f, H, 7f), false);
                    // The 14 m conveyor is tilted 14° about Z and starts at 60% of H.
                    Box(root, "Foerderband", new Vector3(-W * 0.05f, SlabHeight + H * 0.6f, -D * 0.25f),
                        new Vector3(14f, 0.6f, 1.2f), def.trimMaterial ?? ore, 2f)
                        .transform.localRotation = Quaternion.Euler(0f, 0f, -14f);
                    // The sphere is centred at slab height, so only its upper half shows as a 6 m
                    // tall heap, 10 m across.
                    var mound = GameObject.CreatePrimitive(PrimitiveType.Sphere); mound.name = "Schotter";
                    mound.transform.SetParent(root, false);
                    mound.transform.localPosition = new Vector3(W * 0.22f, SlabHeight, -D * 0.25f);
                    mound.transform.localScale = new Vector3(10f, 6f, 10f);
                    mound.GetComponent<Renderer>().sharedMaterial = ore;
                    Tinted(mound, new Color(0.55f, 0.53f, 0.5f));
                    break;
                }

                // These four styles share the long hall and loading ramp, and each adds its own
                // extras below.
                case 31: // Holzverarbeitung: Langhalle + Span-Silo + Absauganlage
                case 32: // Chemie: Langhalle mit Sheddächern
                case 33: // Zement: Langhalle + Mischturm + Silos
                case 34: // Lebensmittel: Langhalle + Silos + Kühlaggregat
                {
                    // The hall's eave is capped at 10 m. The Volume draws it with a flat roof
                    // slab.
                    float eave = Mathf.Min(H, 10f);
                    Volume(root, def, new Vector3(-W * 0.1f, 0f, D * 0.08f),
                           new Vector3(W * 0.7f, eave, D * 0.6f), false);
                    // Style 32: five tilted roof fins across the hall, each rotated 35° about Z.
                    if (def.style == 32)
                    {
                        for (int r = 0; r < 5; r++)
                            Box(root, "Sheddach", new Vector3(-W * 0.4f + (r + 0.5f) * W * 0.14f, SlabHeight + eave + 1f, D * 0.08f),
                                new Vector3(0.3f, 2.6f, D * 0.58f), def.trimMaterial ?? def.roofMaterial, 2f)
                                .transform.localRotation = Quaternion.Euler(0f, 0f, 35f);
                    }
                    // Style 31: a chip silo of full height H, an extraction duct at 80% of H, and
                    // three board stacks.
                    if (def.style == 31)
                    {
                        Cylinder(root, "Spaenesilo", new Vector3(W * 0.36f, 0f, D * 0.2f), 4.5f, H, def.trimMaterial ?? def.wallMaterial, -1f);
                        Box(root, "Absaugrohr", new Vector3(W * 0.2f, SlabHeight + H * 0.8f, D * 0.2f),
                            new Vector3(W * 0.3f, 0.7f, 0.7f), def.trimMaterial ?? def.wallMaterial, 2f);
                        for (int s = 0; s < 3; s++)
                            Tinted(Box(root, "Bretterstapel", new Vector3(W * 0.3f, SlabHeight + 0.6f, -D * 0.2f + s * 2.2f),
                                new Vector3(5f, 1.2f, 1.6f), def.wallMaterial, 2f), new Color(0.78f, 0.62f, 0.4f));
                    }
                    // Style 33: a full-height mixing tower and three silos of 0.85H, 4 m apart
                    // behind it.
                    if (def.style == 33)
                    {
                        Box(root, "Mischturm", new Vector3(W * 0.3f, SlabHeight + H * 0.5f, -D * 0.05f),
                            new Vector3(6f, H, 6f), def.wallMaterial, FacadeTile);
                        for (int s = 0; s < 3; s++)
                            Cylinder(root, "Zementsilo", new Vector3(W * 0.3f - 4f + s * 4f, 0f, D * 0.28f),
                                3.4f, H * 0.85f, def.trimMaterial ?? def.wallMaterial, -1f);
                    }
                    // Style 34: two silos 6 m apart and a cooling unit on the hall roof (its
                    // centre is 0.8 m above the eave).
                    if (def.style == 34)
                    {
                        for (int c = 0; c < 2; c++)
                            Cylinder(root, "Silo", new Vector3(W * 0.33f, 0f, -D * 0.1f + c * 6f), 4.6f, H * 0.9f, def.trimMaterial ?? def.wallMaterial, -1f);
                        Box(root, "Kuehlaggregat", new Vector3(-W * 0.1f, SlabHeight + eave + 0.8f, D * 0.08f),
                            new Vector3(5f, 1.6f, 3f), def.trimMaterial ?? def.wallMaterial, 2f);
                    }
                    // The ramp sits against the hall's front face (0.08D - 0.3D) and extends 3 m
                    // forward, for all four styles.
                    Box(root, "Laderampe", new Vector3(-W * 0.1f, SlabHeight + 0.6f, D * 0.08f - D * 0.3f - 1.5f),
                        new Vector3(W * 0.4f, 1.2f, 3f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    break;
                }

                // Two rows of white battery containers with roof fans, an inverter and a fence.
                case 35: // Batteriepark: weiße Akkucontainer + Wechselrichter + Zaun
                {
                    // About one column per 6.5 m of width, at least two. With W = 26 there are 4
                    // columns.
                    int rows = 2, cols = Mathf.Max(2, Mathf.FloorToInt(W / 6.5f));
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                        {
                            // Columns are spread evenly over the middle 84% of W.
                            float x = -W * 0.42f + (c + 0.5f) * W * 0.84f / cols;
                            // The two rows sit at Z = -0.18D and +0.18D.
                            float z = -D * 0.18f + r * D * 0.36f;
                            Tinted(Box(root, "Akkucontainer", new Vector3(x, SlabHeight + 1.3f, z),
                                new Vector3(5.8f, 2.6f, 2.4f), def.wallMaterial, 2f), new Color(0.92f, 0.93f, 0.95f));
                            // The container top is at 2.6 m. The 0.3 m fan centred at 2.75 sits on
                            // it.
                            Box(root, "Luefter", new Vector3(x, SlabHeight + 2.75f, z), new Vector3(1.2f, 0.3f, 1.2f), def.trimMaterial ?? def.wallMaterial, 2f);
                        }
                    // The inverter sits in the front-right corner.
                    Box(root, "Wechselrichter", new Vector3(W * 0.38f, SlabHeight + 1f, -D * 0.38f),
                        new Vector3(2.4f, 2f, 1.6f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    foreach (var (pos, extent) in new[] { (new Vector3(0f, 1f, -D * 0.48f), new Vector3(W * 0.96f, 2f, 0.05f)),
                                                   (new Vector3(0f, 1f, D * 0.48f), new Vector3(W * 0.96f, 2f, 0.05f)),
                                                   (new Vector3(-W * 0.48f, 1f, 0f), new Vector3(0.05f, 2f, D * 0.96f)),
                                                   (new Vector3(W * 0.48f, 1f, 0f), new Vector3(0.05f, 2f, D * 0.96f)) })
                        Box(root, "Zaun", pos + Vector3.up * SlabHeight, extent, def.trimMaterial ?? def.wallMaterial, 2f);
                    break;
                }

                // A machine house at the front, a raised upper basin at the back, and two
                // penstocks sloping between them.
                case 36: // Pumpspeicher: Maschinenhaus + Oberbecken + Druckrohre
                    Volume(root, def, new Vector3(0f, 0f, -D * 0.3f), new Vector3(W * 0.6f, H * 0.6f, D * 0.3f), false);
                    // The basin walls are 1.1H tall. The tinted water slab at 1.08H sits just
                    // below their top.
                    Box(root, "Oberbecken", new Vector3(0f, SlabHeight + H * 0.55f, D * 0.28f),
                        new Vector3(W * 0.9f, H * 1.1f, D * 0.42f), def.plinthMaterial ?? def.wallMaterial, 2f);
                    Tinted(Box(root, "Wasser", new Vector3(0f, SlabHeight + H * 1.08f, D * 0.28f),
                           new Vector3(W * 0.84f, 0.1f, D * 0.36f), def.plinthMaterial ?? def.wallMaterial, 2f), new Color(0.18f, 0.38f, 0.55f));
                    // Two pipes at X = ±0.12W.
                    foreach (float px in new[] { -W * 0.12f, W * 0.12f })
                    {
                        // A zero foot is passed because the position and rotation are set right
                        // after.
                        var pipe = Cylinder(root, "Druckrohr", Vector3.zero, 1.6f, D * 0.42f, def.trimMaterial ?? def.wallMaterial, -1f);
                        // Each pipe is centred on the lot's centreline at 62% of H.
                        pipe.transform.localPosition = new Vector3(px, SlabHeight + H * 0.62f, 0f);
                        // Turning 90° about X lays the pipe along Z, and the slope angle lifts it
                        // back. With H = 20 and D = 40, atan2(10, 12) ≈ 39.8°, so it is rotated by
                        // 50.2° and rises toward +Z (the basin) at 39.8° above horizontal.
                        pipe.transform.localRotation = Quaternion.Euler(90f - Mathf.Atan2(H * 0.5f, D * 0.3f) * Mathf.Rad2Deg, 0f, 0f);
                    }
                    break;

                default:
                    // Style 0 and any other unlisted number: one block filling W×H×D, with a gable
                    // roof if def.pitchedRoof is set and it is below 22 m.
                    Volume(root, def, Vector3.zero, new Vector3(W, H, D), def.pitchedRoof);
                    break;
            }

            // Every residential building gets these details, with or without a garden. The door is
            // the one the style set.
            if (home)
                HouseDetails(def, root, door, W, D, H);
            // houseBack and door are converted from the house's space into lot space by adding the
            // house offset. Garden builds under the lot, not the house.
            if (hasGarden)
                Garden(def, lot, size, root.localPosition.z + D * 0.5f, door + root.localPosition, W, rng);
        }

        // ---- zylindrischer Turm/Wassertank/Kühlturm ----
        static GameObject Cylinder(Transform parent, string name, Vector3 foot, float diameter,
                                   float height, Material mat, float topDiameter = -1f)
        {
            // Builds a cylinder whose foot is at foot plus SlabHeight, with the given diameter and
            // height. It returns the main (lower) object.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            go.transform.SetParent(parent, false);
            // A cylinder primitive is 2 units tall and centred on its origin. Centring at half the
            // height and scaling Y by height / 2 makes it stand on the slab, exactly height tall.
            go.transform.localPosition = foot + Vector3.up * (SlabHeight + height * 0.5f);
            go.transform.localScale = new Vector3(diameter, height * 0.5f, diameter);
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            // Only a positive top diameter splits it into two stacked parts. Every call here with
            // -1 gets a single cylinder.
            if (topDiameter > 0f)
            {
                // Kegel-/Pilzform als zwei Zylinder (unterer breit, oberer schlank)
                go.transform.localScale = new Vector3(diameter, height * 0.25f, diameter);
                go.transform.localPosition = foot + Vector3.up * (SlabHeight + height * 0.25f);
                // The upper part is a separate sibling under the same parent, with the same name
                // and material, covering the upper half. It is not returned, so callers that add
                // components or tint only affect the lower part.
                var upper = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                upper.name = name;
                upper.transform.SetParent(parent, false);
                upper.transform.localPosition = foot + Vector3.up * (SlabHeight + height * 0.75f);
                upper.transform.localScale = new Vector3(topDiameter, height * 0.25f, topDiameter);
                upper.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
            return go;
        }

        /// <summary>
        /// Colours one object through a property block on its MeshRenderer. The shared material
        /// keeps its colour for every other object using it.
        /// </summary>
        static void Tinted(GameObject go, Color c)
        {
            // Only _BaseColor is set. Because the new block replaces any existing one, an earlier
            // block on the same renderer is dropped.
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", c);
            // Needs a MeshRenderer on go itself. Box, Cylinder and primitive spheres all have one;
            // children are not affected.
            go.GetComponent<MeshRenderer>().SetPropertyBlock(mpb);
        }


        /// <summary>Haustür mit Vordach, Eingangsstufe, Sockelstreifen und – bei großen Haustypen – Balkonen.</summary>
        static void HouseDetails(BuildingDefinition def, Transform root, Vector3 door, float W, float D, float H)
        {
            // Without trim material, no door, canopy, step, plinth or balconies are drawn at all.
            if (def.trimMaterial == null) return;
            // The door leaf is 0.12 m thick and centred 0.06 m in front of door.z, so its back is
            // flush with the front wall.
            float face = door.z - 0.06f;
            // The door is 2.1 m tall, standing on the slab.
            Box(root, "Haustuer", new Vector3(door.x, SlabHeight + 1.05f, face),
                new Vector3(1.1f, 2.1f, 0.12f), def.trimMaterial, 2f);
            // The canopy is 1.1 m deep and 0.55 m forward, so it reaches from the wall out over
            // the step.
            Box(root, "Vordach", new Vector3(door.x, SlabHeight + 2.45f, face - 0.55f),
                new Vector3(1.8f, 0.12f, 1.1f), def.trimMaterial, 2f);
            // The step is centred 0.5 m in front of the door, 0.16 m tall and 0.9 m deep. The
            // plinth stripe after it is drawn only for styles 0 and 5, since it wraps the full W×D
            // block those styles use.
            Box(root, "Stufe", new Vector3(door.x, SlabHeight + 0.08f, face - 0.5f),
                new Vector3(1.6f, 0.16f, 0.9f), def.plinthMaterial ?? def.roofMaterial, 2f);
            // Sockelstreifen um das ganze Haus
            if (def.plinthMaterial != null && (def.style == 0 || def.style == 5))
                Box(root, "Sockel", new Vector3(0f, SlabHeight + 0.25f, 0f),
                    new Vector3(W + 0.06f, 0.5f, D + 0.06f), def.plinthMaterial, 2f);
            // Balkone an der Vorderseite je 3 m Geschosshöhe
            if (def.density != Density.Leicht && H > 7f && def.style != 3)
            {
                // Balconies need non-light density, more than 7 m of height and a style other than
                // 3. Storeys are counted at 3 m each, so H = 15 gives 5.
                int floors = Mathf.FloorToInt(H / 3f);
                // One balcony bay per 4.5 m of width, from 1 to 6. With W = 20 there are 4 bays.
                // Balconies go at floors 1 to floors - 1, so H = 15 and W = 20 give 16 balconies.
                int bays = Mathf.Clamp(Mathf.FloorToInt(W / 4.5f), 1, 6);
                for (int f = 1; f < floors; f++)
                    for (int b = 0; b < bays; b++)
                    {
                        // Bays are spaced evenly across the full width W.
                        float x = -W * 0.5f + (b + 0.5f) * W / bays;
                        if (Mathf.Abs(x - door.x) < 1.2f && f == 0) continue;
                        // Each balcony slab is at its floor level above the slab top.
                        float yy = SlabHeight + f * 3f;
                        // The 1.1 m slab is centred 0.55 m in front of the face -D/2, so its inner
                        // edge touches the wall.
                        Box(root, "Balkon", new Vector3(x, yy, -D * 0.5f - 0.55f),
                            new Vector3(2.2f, 0.14f, 1.1f), def.plinthMaterial ?? def.roofMaterial, 2f);
                        // The railing stands at the slab's outer edge, at -D/2 - 1.08.
                        Box(root, "Gelaender", new Vector3(x, yy + 0.5f, -D * 0.5f - 1.08f),
                            new Vector3(2.2f, 0.9f, 0.05f), def.trimMaterial, 2f);
                    }
            }
        }

        /// <summary>Garten einer Wohnparzelle: Hecke rundherum, Gartenweg,
        /// Terrasse hinter dem Haus, Bäume hinten und Sträucher vorn.</summary>
        static void Garden(BuildingDefinition def, Transform lot, Vector2 size, float houseBack,
                           Vector3 door, float houseW, System.Random rng)
        {
            // Builds the garden in lot space: hedges, a front gap at the door, a path and terrace,
            // trees and shrubs, and on wide lots with more than 5 m of garden behind the house, a
            // shed in the back corner. hx and hz are the hedge centrelines, 0.35 m inside the lot
            // edges.
            float hx = size.x * 0.5f - 0.35f, hz = size.y * 0.5f - 0.35f;
            // Hecke an drei Seiten
            var hedge = def.leafMaterial;
            // The back and side hedges are 1.1 m tall, centred at 0.63, so they rest on the slab
            // top at 0.08.
            Box(lot, "Hecke", new Vector3(0f, 0.63f, hz), new Vector3(size.x - 0.7f, 1.1f, 0.5f), hedge, 2f);
            Box(lot, "Hecke", new Vector3(-hx, 0.63f, 0f), new Vector3(0.5f, 1.1f, size.y - 0.7f), hedge, 2f);
            Box(lot, "Hecke", new Vector3(hx, 0.63f, 0f), new Vector3(0.5f, 1.1f, size.y - 0.7f), hedge, 2f);
            // vordere Hecke mit Durchgang (zwei Segmente seitlich der Eingangsachse)
            float gap0 = door.x - 0.8f, gap1 = door.x + 0.8f;
            // The gap is 1.6 m wide, centred on the door's X. left and right are the hedge lengths
            // on each side. For a 15 m lot with door.x = 0: hx = 7.15, left = 6.35, right = 6.35.
            float left = gap0 - (-hx), right = hx - gap1;
            // A side segment is only drawn when it is longer than 0.3 m, so a door near a side
            // hedge leaves that corner open. The front hedge is lower, at 0.8 m.
            if (left > 0.3f) Box(lot, "Hecke vorn", new Vector3(-hx + left * 0.5f, 0.48f, -hz),
                new Vector3(left, 0.8f, 0.4f), hedge, 2f);
            if (right > 0.3f) Box(lot, "Hecke vorn", new Vector3(gap1 + right * 0.5f, 0.48f, -hz),
                new Vector3(right, 0.8f, 0.4f), hedge, 2f);
            // Weg von der Tür zur vorderen Hecke, Terrasse hinter dem Haus
            var gravel = def.pathMaterial ?? def.plinthMaterial;
            // The path and terrace need a path material, or the plinth material as fallback. With
            // neither, they are skipped.
            if (gravel != null)
            {
                // Distance from the front hedge line (-hz) to the door. For a 15×20 lot the door
                // is at -8.2 and hz = 9.65, giving a 1.45 m path.
                float wayLen = door.z + hz;
                if (wayLen > 0.2f)
                    Box(lot, "Gartenweg", new Vector3(door.x, 0.1f, -hz + wayLen * 0.5f),
                        new Vector3(1.2f, 0.04f, wayLen), gravel, 2f);
                // Up to 2.6 m deep, and always leaving 1 m to the back hedge. In the 15×20 example
                // houseBack = 2.328, so 9.65 - 2.328 - 1 = 6.32 and the depth is 2.6.
                float terraceD = Mathf.Min(2.6f, hz - houseBack - 1f);
                // Terraces 0.8 m or shallower are skipped. The width is 80% of the house width, at
                // most 5 m.
                if (terraceD > 0.8f)
                    Box(lot, "Terrasse", new Vector3(0f, 0.11f, houseBack + terraceD * 0.5f),
                        new Vector3(Mathf.Min(houseW * 0.8f, 5f), 0.06f, terraceD), gravel, 2f);
            }
            // Bäume hinter dem Haus + zwei Sträucher an den vorderen Ecken
            if (def.barkMaterial != null)
            {
                // Trees and shrubs need bark material and use the hedge's leaf material for their
                // crowns.
                float gardenDepth = hz - houseBack;
                // Lots wider than 12 m get 3 trees. Otherwise a garden deeper than 3 m gets 2,
                // else 1.
                int trees = size.x > 12f ? 3 : (gardenDepth > 3f ? 2 : 1);
                for (int i = 0; i < trees; i++)
                {
                    // X is random within ±(size.x - 3) / 2.
                    float x = ((float)rng.NextDouble() - 0.5f) * (size.x - 3f);
                    // Z starts 1.5 m behind the house and spreads over the garden depth minus 2.5
                    // m (at least 0.5 m).
                    float z = houseBack + 1.5f + (float)rng.NextDouble() * Mathf.Max(0.5f, gardenDepth - 2.5f);
                    // Z is then capped 1.2 m inside the back hedge line. Scale is between 0.42 and
                    // 0.67.
                    TreeBuilder.Create(lot, new Vector3(x, SlabHeight, Mathf.Min(z, hz - 1.2f)),
                        0.42f + (float)rng.NextDouble() * 0.25f, def.barkMaterial, hedge, rng);
                }
                for (int i = 0; i < 2; i++)
                {
                    // Two small shrubs, 1 m inside the front corners of the hedge line.
                    float x = (i == 0 ? -1f : 1f) * (hx - 1f);
                    TreeBuilder.Create(lot, new Vector3(x, SlabHeight, -hz + 1f),
                        0.16f + (float)rng.NextDouble() * 0.06f, def.barkMaterial, hedge, rng);
                }
            }
            // Gerätehäuschen in der hinteren Ecke bei breiten Parzellen
            if (size.x > 12f && (hz - houseBack) > 5f)
                Volume(lot, def, new Vector3(hx - 2.2f, 0f, hz - 2.2f),
                    new Vector3(2.6f, 2.2f, 2.2f), true);
        }

        /// <summary>Ein Baukörper: Kistenrumpf + Satteldach oder flaches Dach.</summary>
        static void Volume(Transform root, BuildingDefinition def, Vector3 offset, Vector3 body, bool pitched)
        {
            // Bodies 0.05 m tall or less produce nothing, not even a roof. That covers zero or
            // negative heights from style formulas such as H - setback.
            if (body.y <= 0.05f) return;
            // offset.y is the height above the slab where the body starts, so bodies can be
            // stacked by passing the lower one's top.
            float y = SlabHeight + offset.y;
            // Walls use FacadeTile (12 m per repeat), so facade textures keep the same scale on
            // every body size.
            Box(root, "Bau", new Vector3(offset.x, y + body.y / 2f, offset.z), body, def.wallMaterial, FacadeTile);
            // eave is the top of the walls, where either the gable or the flat roof slab starts.
            float eave = y + body.y;
            // A gable roof is only built for bodies under 22 m tall. Taller bodies get the flat
            // slab even when pitched is requested.
            if (pitched && body.y < 22f)
            {
                // The gables use the wall material, so the triangle ends read as part of the
                // facade.
                GableRoof(root, new Vector3(offset.x, eave, offset.z), body,
                    def.roofMaterial, def.wallMaterial);
                // Schornstein auf Wohnhäusern
                if (def.category == BuildCategory.Wohnen && def.trimMaterial != null && body.y > 3f)
                {
                    // With a 8×6×10 body, stackH = 6 + 0.8 = 6.8. The box is 6.8 × 0.45 = 3.06 m
                    // tall, centred at eave + 2.04, so its top is at eave + 3.57. The gable's
                    // ridge is at 6.8 × 0.38 = 2.58, so the chimney rises about 1 m above it.
                    float stackH = Mathf.Min(body.x, body.z) + 0.8f;
                    Box(root, "Schornstein",
                        new Vector3(offset.x + body.x * 0.22f, eave + stackH * 0.3f, offset.z + body.z * 0.12f),
                        new Vector3(0.6f, stackH * 0.45f, 0.6f), def.plinthMaterial ?? def.trimMaterial, 2f);
                }
            }
            else
            {
                // The flat roof slab is 0.3 m thick and overhangs 0.15 m on each side.
                Box(root, "Dach", new Vector3(offset.x, eave + 0.15f, offset.z),
                    new Vector3(body.x + 0.3f, 0.3f, body.z + 0.3f), def.roofMaterial, 2f);
            }
        }

        // ---- prozedurale Körper: einfache Masse, texturiert ----

        public static GameObject Box(Transform parent, string name, Vector3 localCenter,
                                     Vector3 size, Material mat, float tile)
        {
            // Builds a plain object and sets its position. Scale stays 1 because the size goes
            // into the mesh itself.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The centre is given in parent space, so callers add half the height to stand a box
            // on a surface.
            go.transform.localPosition = localCenter;
            // The mesh comes from the size/tile cache and is shared. Changing it through one
            // object changes every box of the same size and tile.
            go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size, tile);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // The collider is added after the mesh so it fits that mesh's bounds.
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>Prismendach: First in Längsrichtung, zwei dreieckige Giebel.</summary>
        public static GameObject GableRoof(Transform parent, Vector3 localBase, Vector3 body,
                                           Material roofMat, Material gableMat)
        {
            // First längs der größeren Seite; Überstand an Traufen und Giebeln
            bool alongX = body.x >= body.z;
            // The ridge runs along the longer side. With a 10×6 body: length = 10.3, span = 6 +
            // 0.8 = 6.8, rise = 6.8 × 0.38 = 2.584.
            float length = (alongX ? body.x : body.z) + 0.3f;
            float span = (alongX ? body.z : body.x) + 0.8f;
            // A fixed ratio of rise to span, so every gable roof has the same pitch.
            float rise = span * 0.38f;

            // localBase is the eave centre. The mesh's Y = 0 lies at the wall top.
            var go = new GameObject("Dach");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localBase;
            // Mesh immer längs X bauen, dann ggf. drehen
            if (!alongX) go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);

            // The mesh is always built with its ridge along X; when the body is deeper than wide,
            // the object is turned 90° about Y instead.
            go.AddComponent<MeshFilter>().sharedMesh = RoofMesh(length, span, rise);
            // Material order matches the submeshes: slot 0 for the roof faces, slot 1 for the
            // gables.
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { roofMat, gableMat };
            // A box collider around the roof mesh's bounds, including the empty space under the
            // slopes.
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// Meshes keyed by exact size and tile values, kept in static memory for the whole run. Two
        /// sizes that differ only by a float rounding error get separate meshes.
        /// </summary>
        static readonly Dictionary<(Vector3, float), Mesh> boxCache = new();
        /// <summary>
        /// Roof meshes keyed by (length, span, rise) packed into a Vector3.
        /// </summary>
        static readonly Dictionary<Vector3, Mesh> roofCache = new();

        /// <summary>
        /// Builds or fetches a box mesh of size s centred on its origin. Each face has its own
        /// texture repeats from Tiles.
        /// </summary>
        static Mesh BoxMesh(Vector3 s, float tile)
        {
            var key = (s, tile);
            // The null check also catches a cached mesh that has been destroyed. Unity compares
            // destroyed objects as null, and the mesh is then built again.
            if (boxCache.TryGetValue(key, out var cached) && cached != null) return cached;
            // Half-extents: each face starts at a corner at ±h.
            var h = s * 0.5f;
            var verts = new List<Vector3>(24);
            var uvs = new List<Vector2>(24);
            var tris = new List<int>(36);
            // jede Seite ein eigenes Quad mit Kachel-UVs
            Quad(verts, uvs, tris, new Vector3(-h.x, -h.y, -h.z), new Vector3(s.x, 0, 0), new Vector3(0, s.y, 0),
              Tiles(s.x, tile), Tiles(s.y, tile));
            // Six faces, each an unshared quad (24 vertices in total). Because no vertex is shared
            // between faces, the normals computed later stay flat and the edges stay sharp.
            Quad(verts, uvs, tris, new Vector3(h.x, -h.y, h.z), new Vector3(-s.x, 0, 0), new Vector3(0, s.y, 0),
              Tiles(s.x, tile), Tiles(s.y, tile));
            // Side faces repeat along Z and Y. The front/back faces repeat along X and Y, and the
            // top/bottom faces along X and Z.
            Quad(verts, uvs, tris, new Vector3(h.x, -h.y, -h.z), new Vector3(0, 0, s.z), new Vector3(0, s.y, 0),
              Tiles(s.z, tile), Tiles(s.y, tile));
            Quad(verts, uvs, tris, new Vector3(-h.x, -h.y, h.z), new Vector3(0, 0, -s.z), new Vector3(0, s.y, 0),
              Tiles(s.z, tile), Tiles(s.y, tile));
            // Top face: from (-h.x, h.y, -h.z), spanning +X and +Z.
            Quad(verts, uvs, tris, new Vector3(-h.x, h.y, -h.z), new Vector3(s.x, 0, 0), new Vector3(0, 0, s.z),
              Tiles(s.x, tile), Tiles(s.z, tile));
            // Bottom face: starts at the back edge and spans -Z.
            Quad(verts, uvs, tris, new Vector3(-h.x, -h.y, h.z), new Vector3(s.x, 0, 0), new Vector3(0, 0, -s.z),
              Tiles(s.x, tile), Tiles(s.z, tile));

            // The name includes the dimensions to one decimal.
            var m = new Mesh { name = $"Box {s.x:0.#}x{s.y:0.#}x{s.z:0.#}" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            // Normals and tangents are computed after the vertices, UVs and triangles are set,
            // since they depend on them.
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            // Stored under the exact key, so later boxes with the same size and tile reuse it.
            boxCache[key] = m;
            return m;
        }

        /// <summary>
        /// Builds or fetches a gable roof mesh with the ridge along X. It has two sloped quads in
        /// submesh 0 and two gable triangles in submesh 1.
        /// </summary>
        static Mesh RoofMesh(float length, float span, float rise)
        {
            // All three values go into the key, though rise is currently always span × 0.38.
            var key = new Vector3(length, span, rise);
            if (roofCache.TryGetValue(key, out var cached) && cached != null) return cached;
            // hx is half the length along X, and hs is half the span along Z.
            float hx = length * 0.5f, hs = span * 0.5f;
            // Length of one slope from eave to ridge. For span 6.8 and rise 2.584: √(3.4² +
            // 2.584²) ≈ 4.27 m.
            float pitch = Mathf.Sqrt(hs * hs + rise * rise); // Länge der Schrägfläche
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var roofTris = new List<int>();
            var gableTris = new List<int>();
            // zwei Dachflächen
            Quad(verts, uvs, roofTris, new Vector3(-hx, 0, -hs), new Vector3(length, 0, 0),
                 new Vector3(0, rise, hs), length / 2f, pitch / 2f);
            // The second slope starts at the opposite corner and runs backward, so with Quad's
            // winding it faces outward on the +Z side. Its texture repeats every 2 m along length
            // and slope, with no rounding.
            Quad(verts, uvs, roofTris, new Vector3(hx, 0, hs), new Vector3(-length, 0, 0),
                 new Vector3(0, rise, -hs), length / 2f, pitch / 2f);
            // zwei Giebeldreiecke, einseitig
            Gable(verts, uvs, gableTris, new Vector3(-hx, 0, hs), new Vector3(-hx, rise, 0),
                  new Vector3(-hx, 0, -hs), span);
            // Each gable is a single one-sided triangle (eave, ridge, eave) at the ends X = ±hx,
            // wound to face outward.
            Gable(verts, uvs, gableTris, new Vector3(hx, 0, -hs), new Vector3(hx, rise, 0),
                  new Vector3(hx, 0, hs), span);

            // The mesh name has no size, unlike box meshes.
            var m = new Mesh { name = "Satteldach" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            // subMeshCount must be 2 before the second SetTriangles call can use index 1.
            m.subMeshCount = 2; // Dachflächen vs. Giebel
            m.SetTriangles(roofTris, 0);
            m.SetTriangles(gableTris, 1);
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            // Cached like box meshes. The same dimensions return the same shared mesh.
            roofCache[key] = m;
            return m;
        }

        /// <summary>
        /// Repeat count for a face: length divided by tile size, rounded to the nearest quarter, at
        /// least 0.25. A 10 m facade at 12 m: 10 / 12 × 4 = 3.33, rounded to 3, giving 0.75. A 0.08
        /// m slab edge at 2 m rounds to 0, and the 0.25 minimum applies.
        /// </summary>
        static float Tiles(float meters, float tile) => Mathf.Max(0.25f, Mathf.Round(meters / tile * 4) / 4);

        /// <summary>
        /// Adds one quad with corners o, o + u, o + u + v, o + v. UVs run from 0 to the repeat
        /// counts along u and v.
        /// </summary>
        static void Quad(List<Vector3> verts, List<Vector2> uvs, List<int> tris,
                         Vector3 o, Vector3 u, Vector3 v, float uTiles, float vTiles)
        {
            // Index of the first new vertex. The triangles below are offset by it so quads can be
            // added to one shared list.
            int i = verts.Count;
            verts.Add(o);
            verts.Add(o + u);
            verts.Add(o + u + v);
            verts.Add(o + v);
            // UV corners match the vertex order: origin, along u, the far corner, then along v.
            uvs.Add(new Vector2(0, 0));
            uvs.Add(new Vector2(uTiles, 0));
            uvs.Add(new Vector2(uTiles, vTiles));
            uvs.Add(new Vector2(0, vTiles));
            // Triangles (0, 3, 2) and (0, 2, 1). The quad is visible from the side where, seen
            // from in front of it, u points right and v points up, and it is hidden from behind.
            tris.Add(i);
            tris.Add(i + 3);
            tris.Add(i + 2);
            tris.Add(i);
            tris.Add(i + 2);
            tris.Add(i + 1);
        }

        /// <summary>
        /// Adds one triangle with left, top and right corners. Its UVs use FacadeTile, so the
        /// gable's texture scale matches the walls below it.
        /// </summary>
        static void Gable(List<Vector3> verts, List<Vector2> uvs, List<int> tris,
                          Vector3 left, Vector3 top, Vector3 right, float span)
        {
            // Index of the first new vertex, used to offset this triangle's indices in the shared
            // list.
            int i = verts.Count;
            verts.Add(left);
            verts.Add(top);
            verts.Add(right);
            // Horizontal repeats across the gable base. For span 6.8: 6.8 / 12 ≈ 0.57.
            float tileU = span / FacadeTile;
            uvs.Add(new Vector2(0, 0));
            // The apex is at half the base width in U and at rise / 12 in V. For rise 2.584 that
            // is about 0.215, the same vertical scale as a facade.
            uvs.Add(new Vector2(tileU * 0.5f, top.y / FacadeTile));
            uvs.Add(new Vector2(tileU, 0));
            tris.Add(i);
            tris.Add(i + 1);
            tris.Add(i + 2);
        }
    }
}
