/*
 * Keeps a separate furniture layout for each of the mayor's flats and rebuilds the flat as a
 * walkable room far from the city whenever he enters. Update is the hub: outside, it offers
 * entering and taking a crate from the car; inside, it runs placement mode, the exit at the door,
 * unpacking a carried crate, and using or selling the nearest piece. Buying, eating, washing and
 * fun go through MayorLife, and each use advances the GameClock. The clock's hourly event drives
 * sleeping and the passive comfort bonus. LateUpdate then places the camera over the room, and
 * Capture/Restore move the saved layouts in and out.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Player
{
    /// <summary>First-person housing for the mayor.
    /// He can step into his apartment at any time (E at the door).  The room is
    /// built on each visit, sized by the building's density, and the furniture bought
    /// for each flat is kept, so it is still there the next visit.
    /// Placing furniture costs cash; some pieces can be used — the bed lets him sleep,
    /// the sofa and TV make him content.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class MayorHome : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so whichever instance woke last is the one returned.
        /// </summary>
        public static MayorHome Instance { get; private set; }

        /// <summary>What furniture costs and what it is for.</summary>
        public struct Info { public string Name; public int Price; public Vector2 Size; public string Action; }

        /// <summary>
        /// Price, footprint and use for every kind of furniture. Size.x is the width along the
        /// room's local x and Size.y is the depth along local z. Action is null for pieces that can
        /// only be sold. Every kind passed to BuildFurniture, the placement prompt or Update must
        /// have an entry here, because these lookups index the dictionary directly.
        /// </summary>
        public static readonly Dictionary<FurnitureKind, Info> Catalog = new()
        {
            [FurnitureKind.Bett]        = new() { Name = "Doppelbett", Price = 450, Size = new Vector2(1.6f, 2.1f), Action = "Schlafen" },
            [FurnitureKind.Sofa]        = new() { Name = "Sofa", Price = 380, Size = new Vector2(2.0f, 0.9f), Action = "Entspannen" },
            [FurnitureKind.Fernseher]   = new() { Name = "Fernseher", Price = 600, Size = new Vector2(1.3f, 0.45f), Action = "Fernsehen" },
            [FurnitureKind.Kuehlschrank]= new() { Name = "Kühlschrank", Price = 500, Size = new Vector2(0.7f, 0.7f), Action = "Etwas essen" },
            [FurnitureKind.Herd]        = new() { Name = "Herd", Price = 420, Size = new Vector2(0.65f, 0.6f), Action = "Kochen" },
            [FurnitureKind.Spuele]      = new() { Name = "Spüle", Price = 150, Size = new Vector2(0.8f, 0.6f), Action = "Wasser trinken" },
            [FurnitureKind.Dusche]      = new() { Name = "Dusche", Price = 700, Size = new Vector2(0.95f, 0.95f), Action = "Duschen" },
            [FurnitureKind.Badewanne]   = new() { Name = "Badewanne", Price = 900, Size = new Vector2(0.8f, 1.7f), Action = "Baden" },
            [FurnitureKind.Tisch]       = new() { Name = "Esstisch", Price = 160, Size = new Vector2(1.4f, 0.8f) },
            [FurnitureKind.Stuhl]       = new() { Name = "Stuhl", Price = 45, Size = new Vector2(0.45f, 0.45f) },
            [FurnitureKind.Lampe]       = new() { Name = "Stehlampe", Price = 60, Size = new Vector2(0.35f, 0.35f) },
            [FurnitureKind.Regal]       = new() { Name = "Bücherregal", Price = 120, Size = new Vector2(1.0f, 0.35f) },
            [FurnitureKind.Pflanze]     = new() { Name = "Zimmerpflanze", Price = 25, Size = new Vector2(0.4f, 0.4f) },
            [FurnitureKind.Teppich]     = new() { Name = "Teppich", Price = 90, Size = new Vector2(2.0f, 1.4f) },
        };

        const float WallHeight = 2.8f;

        /// <summary>
        /// The walking character. Teleport, the distance checks and sleeping all move it or read
        /// its position.
        /// </summary>
        [SerializeField] MayorController mayor;
        [SerializeField] ViewModeManager viewModes;
        [SerializeField] GameClock clock;
        [SerializeField] Material floorMaterial;
        [SerializeField] Material wallMaterial;
        [SerializeField] Material furnitureMaterial;
        [SerializeField] Material fabricMaterial;
        [SerializeField] Material metalMaterial;
        [SerializeField] Material glassMaterial;
        [SerializeField] Material plantMaterial;

        /// <summary>
        /// Root of the generated room. Exit only deactivates it, and the next BuildRoom destroys
        /// and replaces it.
        /// </summary>
        Transform room;
        /// <summary>
        /// Keyed by Key(building). The lists hold Placed records, not scene objects, so they
        /// survive the room being destroyed.
        /// </summary>
        readonly Dictionary<string, List<Placed>> layouts = new();   // flat key → what you bought for it
        /// <summary>
        /// Pairs each placed record with its scene object for the current room. Update searches it
        /// to find the nearest piece and to sell one.
        /// </summary>
        readonly List<(Placed, GameObject)> spawned = new();
        /// <summary>
        /// x is the room's width and y its depth, both in metres. Set by BuildRoom from the
        /// building's density.
        /// </summary>
        Vector2 roomSize;
        Vector3 outsidePosition;
        /// <summary>
        /// The flat last entered. It stays set after Exit, so Has and Comfort keep reporting that
        /// flat.
        /// </summary>
        PlacedBuilding current;
        FurnitureKind? placing;
        /// <summary>
        /// True when the piece being placed came out of a carried crate and must not be charged
        /// again.
        /// </summary>
        bool placingPrepaid;
        GameObject crateInHand;
        GameObject ghost;
        /// <summary>
        /// The preview's rotation in degrees. CancelPlacing does not reset it, so the next piece
        /// starts at the last rotation used.
        /// </summary>
        float ghostYaw;
        bool sleeping;

        /// <summary>Place the inside model far away from the city.</summary>
        static readonly Vector3 Origin = new(7000, 300, 7000);

        /// <summary>
        /// Also false after Exit, because the room object still exists but is inactive.
        /// </summary>
        public bool Inside => room != null && room.gameObject.activeSelf;
        public bool Placing => placing != null;
        /// <summary>
        /// Rebuilt every Update and null when nothing can be done.
        /// </summary>
        public string Prompt { get; private set; }

        public event System.Action<string> Message;

        void Awake() => Instance = this;

        /// <summary>
        /// Rounds the building's x and z to whole metres. A building at (12.4, 0, -7.6) gives
        /// "12:-8", so any two buildings whose positions round alike share one layout.
        /// </summary>
        static string Key(PlacedBuilding b) => b == null ? "" : $"{Mathf.RoundToInt(b.transform.position.x)}:{Mathf.RoundToInt(b.transform.position.z)}";

        /// <summary>
        /// On first access this creates an empty list for the current flat and stores it. Merely
        /// counting or checking comfort therefore adds an entry that Capture will later save.
        /// </summary>
        List<Placed> Layout => layouts.TryGetValue(Key(current), out var l) ? l : layouts[Key(current)] = new List<Placed>();

        // ---------- Entering / leaving ----------

        /// <summary>Near his own flat's door rather than some other building.</summary>
        public bool NearHomeDoor()
        {
            var life = MayorLife.Instance;
            if (life == null || life.Home == null || mayor == null || Inside) return false;
            // The reach is measured from the building's centre, not from a door. A 10 × 6 m
            // footprint gives half sizes 5 and 3, so he must be within 5 + 4 = 9 m horizontally.
            var half = life.Home.Definition.FootprintMeters * 0.5f;
            var d = mayor.transform.position - life.Home.transform.position; d.y = 0;
            return d.magnitude < Mathf.Max(half.x, half.y) + 4f;
        }

        public void Enter()
        {
            var life = MayorLife.Instance;
            if (life == null || life.Home == null) return;
            current = life.Home;
            // Recorded before the jump so Exit can return him to the same spot outside.
            outsidePosition = mayor.transform.position;
            BuildRoom(current);
            // Lands 1.2 m inside the front wall, e.g. z = -3.5 + 1.2 = -2.3 for a 7 m deep room,
            // which is within Update's 1.6 m exit radius of the doorway.
            Teleport(room.position + new Vector3(0f, 0.1f, -roomSize.y * 0.5f + 1.2f));
            life.Activity = "Zu Hause";
        }

        public void Exit()
        {
            // Done first so a half-placed preview is destroyed rather than left behind in the
            // hidden room.
            CancelPlacing();
            if (room != null) room.gameObject.SetActive(false);
            Teleport(outsidePosition);
            if (MayorLife.Instance != null) MayorLife.Instance.Activity = "Unterwegs";
        }

        void Teleport(Vector3 p)
        {
            // The controller would override a position jump otherwise.
            var cc = mayor.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            mayor.transform.position = p;
            if (cc != null) cc.enabled = true;
        }

        // ---------- The room ----------

        void BuildRoom(PlacedBuilding home)
        {
            // Any earlier room is discarded, and spawned is emptied with it, because its scene
            // objects belong to that room.
            if (room != null) Destroy(room.gameObject);
            spawned.Clear();

            var d = home.Definition;
            // Lighter density gets the bigger room: 11 × 8.5 m, then 9 × 7 m, with any other
            // density getting 8 × 6.5 m.
            roomSize = d.density == Density.Leicht ? new Vector2(11f, 8.5f)
                     : d.density == Density.Mittel ? new Vector2(9f, 7f)
                     : new Vector2(8f, 6.5f);

            room = new GameObject("Wohnung (innen)").transform;
            room.position = Origin;

            // Walls are 0.2 m thick and centred on the floor's edges, so half of each wall lies
            // outside the floor.
            var w = roomSize.x;
            var h = roomSize.y;
            Box("Boden", new Vector3(0, -0.1f, 0), new Vector3(w, 0.2f, h), floorMaterial, true);
            Box("Wand hinten", new Vector3(0, WallHeight * 0.5f, h * 0.5f), new Vector3(w, WallHeight, 0.2f), wallMaterial, true);
            Box("Wand links", new Vector3(-w * 0.5f, WallHeight * 0.5f, 0), new Vector3(0.2f, WallHeight, h), wallMaterial, true);
            Box("Wand rechts", new Vector3(w * 0.5f, WallHeight * 0.5f, 0), new Vector3(0.2f, WallHeight, h), wallMaterial, true);
            // Front wall with a gap for the door.
            Box("Sockel links", new Vector3(-w * 0.3f - 0.5f, 0.25f, -h * 0.5f), new Vector3(w * 0.4f, 0.5f, 0.2f), wallMaterial, true);
            // Each plinth is 0.4·w wide and centred at ±(0.3·w + 0.5). For w = 9 that is 3.6 m
            // wide at ±3.2, covering 1.4 to 5.0 on each side. That leaves a 2.8 m gap in the
            // middle and overhangs the side walls at 4.5.
            Box("Sockel rechts", new Vector3(w * 0.3f + 0.5f, 0.25f, -h * 0.5f), new Vector3(w * 0.4f, 0.5f, 0.2f), wallMaterial, true);
            // An invisible wall stands along the front, so he leaves with E at the door
            // rather than by walking out.
            Blocker("Front (unsichtbar)", new Vector3(0, WallHeight * 0.5f, -h * 0.5f - 0.1f), new Vector3(w, WallHeight, 0.2f));
            // A flat 1.2 m plate without a collider, marking the spot Update measures the exit
            // distance from.
            var door = Box("Tür", new Vector3(0, 0.02f, -h * 0.5f - 0.05f), new Vector3(1.2f, 0.04f, 0.4f), metalMaterial, false);
            door.name = "Haustür";
            // Windows show it is a flat rather than a dungeon.
            for (int i = -1; i <= 1; i += 2)
                Box("Fenster", new Vector3(i * w * 0.25f, 1.5f, h * 0.5f - 0.11f), new Vector3(1.4f, 1.2f, 0.02f), glassMaterial, false);

            var lamp = new GameObject("Deckenlicht");
            lamp.transform.SetParent(room, false);
            lamp.transform.localPosition = new Vector3(0, 2.6f, 0);
            var l = lamp.AddComponent<Light>();
            l.type = LightType.Point;
            // The range scales with the larger side, e.g. 11 × 1.2 = 13.2 m, so the light reaches
            // the corners of every size.
            l.range = Mathf.Max(w, h) * 1.2f;
            l.intensity = 2.2f;
            l.color = new Color(1f, 0.92f, 0.8f);
            l.shadows = LightShadows.Soft;

            // Rebuilds the stored furniture from its records, so everything bought earlier
            // reappears in the new room.
            foreach (var p in Layout) Spawn(p);
            room.gameObject.SetActive(true);
        }

        /// <summary>
        /// A unit cube, so size is the box's real extent in metres. With no parent it hangs under
        /// room, so room must already exist. Decorative boxes lose their collider, and a null
        /// material keeps the default one.
        /// </summary>
        GameObject Box(string name, Vector3 local, Vector3 size, Material mat, bool collider, Transform parent = null)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent != null ? parent : room, false);
            go.transform.localPosition = local;
            go.transform.localScale = size;
            if (!collider) Destroy(go.GetComponent<Collider>());
            if (mat != null) go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        // ---------- Furniture ----------

        /// <summary>A piece of furniture made from boxes — recognisably a bed or a fridge.</summary>
        GameObject BuildFurniture(FurnitureKind kind)
        {
            // Parts are laid out around the root's local origin, with y = 0 as the floor. Spawn
            // and the placement preview set the root's position and yaw.
            var root = new GameObject(Catalog[kind].Name);
            var t = root.transform;
            var s = Catalog[kind].Size;
            switch (kind)
            {
                case FurnitureKind.Bett:
                    // Usually only the base box keeps a collider, so the mayor bumps into the body
                    // while the small details let him pass.
                    Box("Rahmen", new Vector3(0, 0.2f, 0), new Vector3(s.x, 0.4f, s.y), furnitureMaterial, true, t);
                    Box("Matratze", new Vector3(0, 0.48f, 0.05f), new Vector3(s.x - 0.1f, 0.18f, s.y - 0.2f), fabricMaterial, false, t);
                    Box("Kopfteil", new Vector3(0, 0.7f, s.y * 0.5f - 0.05f), new Vector3(s.x, 1f, 0.1f), furnitureMaterial, false, t);
                    Box("Kissen", new Vector3(0, 0.62f, s.y * 0.5f - 0.35f), new Vector3(s.x - 0.3f, 0.12f, 0.35f), glassMaterial, false, t);
                    break;
                case FurnitureKind.Sofa:
                    Box("Sitz", new Vector3(0, 0.25f, 0), new Vector3(s.x, 0.45f, s.y), fabricMaterial, true, t);
                    Box("Lehne", new Vector3(0, 0.6f, s.y * 0.5f - 0.12f), new Vector3(s.x, 0.6f, 0.25f), fabricMaterial, false, t);
                    Box("Arm L", new Vector3(-s.x * 0.5f + 0.1f, 0.45f, 0), new Vector3(0.2f, 0.4f, s.y), fabricMaterial, false, t);
                    Box("Arm R", new Vector3(s.x * 0.5f - 0.1f, 0.45f, 0), new Vector3(0.2f, 0.4f, s.y), fabricMaterial, false, t);
                    break;
                case FurnitureKind.Fernseher:
                    Box("Lowboard", new Vector3(0, 0.25f, 0), new Vector3(s.x, 0.5f, s.y), furnitureMaterial, true, t);
                    Box("Bildschirm", new Vector3(0, 0.95f, 0f), new Vector3(s.x - 0.1f, 0.7f, 0.05f), metalMaterial, false, t);
                    Box("Bild", new Vector3(0, 0.95f, -0.03f), new Vector3(s.x - 0.18f, 0.62f, 0.01f), glassMaterial, false, t);
                    break;
                case FurnitureKind.Kuehlschrank:
                    Box("Korpus", new Vector3(0, 0.9f, 0), new Vector3(s.x, 1.8f, s.y), glassMaterial, true, t);
                    Box("Griff", new Vector3(s.x * 0.35f, 1.1f, -s.y * 0.5f - 0.02f), new Vector3(0.04f, 0.5f, 0.04f), metalMaterial, false, t);
                    break;
                case FurnitureKind.Herd:
                    Box("Herd", new Vector3(0, 0.45f, 0), new Vector3(s.x, 0.9f, s.y), metalMaterial, true, t);
                    Box("Kochfeld", new Vector3(0, 0.91f, 0), new Vector3(s.x - 0.08f, 0.02f, s.y - 0.08f), furnitureMaterial, false, t);
                    break;
                case FurnitureKind.Spuele:
                    Box("Unterschrank", new Vector3(0, 0.45f, 0), new Vector3(s.x, 0.9f, s.y), furnitureMaterial, true, t);
                    Box("Becken", new Vector3(0, 0.9f, 0), new Vector3(s.x - 0.25f, 0.04f, s.y - 0.2f), metalMaterial, false, t);
                    break;
                case FurnitureKind.Dusche:
                    Box("Wanne", new Vector3(0, 0.05f, 0), new Vector3(s.x, 0.1f, s.y), glassMaterial, true, t);
                    Box("Glas", new Vector3(0, 1f, -s.y * 0.5f), new Vector3(s.x, 2f, 0.03f), glassMaterial, false, t);
                    Box("Brause", new Vector3(0, 2f, s.y * 0.4f), new Vector3(0.25f, 0.05f, 0.25f), metalMaterial, false, t);
                    break;
                case FurnitureKind.Badewanne:
                    Box("Wanne", new Vector3(0, 0.28f, 0), new Vector3(s.x, 0.56f, s.y), glassMaterial, true, t);
                    Box("Wasser", new Vector3(0, 0.5f, 0), new Vector3(s.x - 0.15f, 0.02f, s.y - 0.15f), metalMaterial, false, t);
                    break;
                case FurnitureKind.Tisch:
                    Box("Platte", new Vector3(0, 0.74f, 0), new Vector3(s.x, 0.05f, s.y), furnitureMaterial, true, t);
                    foreach (var (dx, dz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                        Box("Bein", new Vector3(dx * (s.x * 0.5f - 0.06f), 0.36f, dz * (s.y * 0.5f - 0.06f)), new Vector3(0.06f, 0.72f, 0.06f), furnitureMaterial, false, t);
                    break;
                case FurnitureKind.Stuhl:
                    Box("Sitz", new Vector3(0, 0.45f, 0), new Vector3(s.x, 0.05f, s.y), furnitureMaterial, true, t);
                    Box("Lehne", new Vector3(0, 0.75f, s.y * 0.5f - 0.03f), new Vector3(s.x, 0.6f, 0.05f), furnitureMaterial, false, t);
                    break;
                case FurnitureKind.Lampe:
                    Box("Fuß", new Vector3(0, 0.75f, 0), new Vector3(0.05f, 1.5f, 0.05f), metalMaterial, true, t);
                    Box("Schirm", new Vector3(0, 1.55f, 0), new Vector3(0.35f, 0.25f, 0.35f), glassMaterial, false, t);
                    // A second point light parented to the piece, so it moves and disappears with
                    // it.
                    var l = new GameObject("Licht").AddComponent<Light>();
                    l.transform.SetParent(t, false);
                    l.transform.localPosition = new Vector3(0, 1.5f, 0);
                    l.type = LightType.Point;
                    l.range = 4f;
                    l.intensity = 1.2f;
                    l.color = new Color(1f, 0.85f, 0.6f);
                    break;
                case FurnitureKind.Regal:
                    Box("Regal", new Vector3(0, 0.9f, 0), new Vector3(s.x, 1.8f, s.y), furnitureMaterial, true, t);
                    for (int i = 0; i < 4; i++)
                        Box("Bücher", new Vector3(0, 0.3f + i * 0.42f, -0.02f), new Vector3(s.x - 0.1f, 0.25f, s.y - 0.06f), fabricMaterial, false, t);
                    break;
                case FurnitureKind.Pflanze:
                    Box("Topf", new Vector3(0, 0.2f, 0), new Vector3(0.3f, 0.4f, 0.3f), metalMaterial, true, t);
                    // The only non-box part. It loses its collider like the other decorative
                    // parts.
                    var leaves = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Destroy(leaves.GetComponent<Collider>());
                    leaves.transform.SetParent(t, false);
                    leaves.transform.localPosition = new Vector3(0, 0.75f, 0);
                    leaves.transform.localScale = new Vector3(0.55f, 0.7f, 0.55f);
                    leaves.GetComponent<Renderer>().sharedMaterial = plantMaterial;
                    break;
                case FurnitureKind.Teppich:
                    // No collider at all, so the rug can be walked over.
                    Box("Teppich", new Vector3(0, 0.01f, 0), new Vector3(s.x, 0.02f, s.y), fabricMaterial, false, t);
                    break;
            }
            return root;
        }

        /// <summary>
        /// Registers the pair in spawned. Without that, the piece could not be used or sold in
        /// Update.
        /// </summary>
        void Spawn(Placed p)
        {
            var go = BuildFurniture(p.kind);
            go.transform.SetParent(room, false);
            go.transform.localPosition = p.local;
            go.transform.localRotation = Quaternion.Euler(0, p.yaw, 0);
            spawned.Add((p, go));
        }

        /// <summary>From the catalogue, or prepaid — you have already paid for what is in the crate.</summary>
        public void StartPlacing(FurnitureKind kind, bool prepaid = false)
        {
            // Placement only works inside. Outside it only sends a message, and nothing is
            // charged.
            if (!Inside) { Message?.Invoke("Möbel stellen Sie in Ihrer Wohnung auf (E an der Haustür)."); return; }
            // Clears any earlier preview so only one exists at a time.
            CancelPlacing();
            placing = kind;
            placingPrepaid = prepaid;
            ghost = BuildFurniture(kind);
            // The preview has no physical presence, so it cannot push or block the mayor. Update
            // positions it by a plane raycast, not by physics.
            foreach (var c in ghost.GetComponentsInChildren<Collider>()) Destroy(c);
            ghost.transform.SetParent(room, false);
        }

        void CancelPlacing()
        {
            placing = null;
            if (ghost != null) Destroy(ghost);
        }

        int Count(FurnitureKind kind)
        {
            int n = 0;
            foreach (var p in Layout) if (p.kind == kind) n++;
            return n;
        }

        /// <summary>
        /// Always false before any flat has been entered.
        /// </summary>
        public bool Has(FurnitureKind kind) => current != null && Count(kind) > 0;

        /// <summary>True if a chosen building has the furniture.</summary>
        public bool HasAt(PlacedBuilding home, FurnitureKind kind)
            => layouts.TryGetValue(Key(home), out var list) && list.Exists(p => p.kind == kind);

        /// <summary>0–10, how comfortable the flat is — each comfortable piece counts.</summary>
        public int Comfort()
        {
            int n = 0;
            // Only the six decorative kinds count, each copy separately. A sofa, two lamps and a
            // plant give 4, and the total is capped at 10.
            foreach (var p in Layout)
                if (p.kind is FurnitureKind.Sofa or FurnitureKind.Tisch or FurnitureKind.Lampe
                    or FurnitureKind.Regal or FurnitureKind.Pflanze or FurnitureKind.Teppich) n++;
            return Mathf.Min(10, n);
        }

        // ---------- Input and visuals ----------

        void Update()
        {
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            if (kb == null || mayor == null) return;

            bool walking = viewModes == null || viewModes.Mode == ViewMode.Walk;
            Prompt = null;

            // Runs before every other branch, even outside, so the crate and the fall safety net
            // stay updated in every mode.
            UpdateCrateVisual();

            if (!Inside)
            {
                if (walking && NearHomeDoor())
                {
                    var life = MayorLife.Instance;
                    Prompt = "E: Wohnung betreten";
                    // A crate in the car's trunk: F takes it out.
                    if (life.Carried == null && life.HasCar && life.Trunk.Count > 0)
                    {
                        Prompt += $" · F: Kiste aus dem Kofferraum holen ({life.Trunk.Count} im Auto)";
                        // Takes the first crate in the trunk.
                        if (kb.fKey.wasPressedThisFrame) { life.Carried = life.Trunk[0]; life.Trunk.RemoveAt(0); }
                    }
                    if (kb.eKey.wasPressedThisFrame) Enter();
                }
                return;
            }

            // While placing, this branch handles all input and returns, so the door, crates and
            // furniture cannot be used until placement ends.
            if (placing != null)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                Prompt = $"{Catalog[placing.Value].Name} ({GameSettings.Money(Catalog[placing.Value].Price)}) – Linksklick: aufstellen · R: drehen · Rechtsklick: abbrechen";
                if (kb.rKey.wasPressedThisFrame) ghostYaw = (ghostYaw + 90f) % 360f;

                var ray = Camera.main.ScreenPointToRay(mouse.position.ReadValue());
                // A horizontal plane through the room's origin, which is the floor height.
                var plane = new Plane(Vector3.up, room.position);
                if (plane.Raycast(ray, out var along))
                {
                    // Clicking is only processed when the mouse ray hits the floor plane.
                    var local = room.InverseTransformPoint(ray.GetPoint(along));
                    var size = Catalog[placing.Value].Size;
                    // At 90° or 270° the footprint is rotated, so width and depth are swapped
                    // before clamping.
                    bool turned = Mathf.Abs(Mathf.DeltaAngle(ghostYaw, 90f)) < 1f || Mathf.Abs(Mathf.DeltaAngle(ghostYaw, 270f)) < 1f;
                    float hw = (turned ? size.y : size.x) * 0.5f;
                    float hd = (turned ? size.x : size.y) * 0.5f;
                    // Snaps to a 0.25 m grid, then keeps the footprint 0.1 m from the side and
                    // back walls and 0.3 m from the front. For a 2.0 × 0.9 m sofa at yaw 0 in a 9
                    // × 7 room, x stays within ±3.4 and z within -2.75…2.95, so a mouse x of 3.62
                    // snaps to 3.5 and clamps to 3.4.
                    local.x = Mathf.Clamp(Mathf.Round(local.x * 4f) / 4f, -roomSize.x * 0.5f + hw + 0.1f, roomSize.x * 0.5f - hw - 0.1f);
                    local.z = Mathf.Clamp(Mathf.Round(local.z * 4f) / 4f, -roomSize.y * 0.5f + hd + 0.3f, roomSize.y * 0.5f - hd - 0.1f);
                    local.y = 0;
                    ghost.transform.localPosition = local;
                    ghost.transform.localRotation = Quaternion.Euler(0, ghostYaw, 0);

                    if (mouse.leftButton.wasPressedThisFrame)
                    {
                        var life = MayorLife.Instance;
                        // A crate piece skips the charge. Otherwise the piece is placed only when
                        // Pay returns true, and no piece is placed while MayorLife is missing.
                        if (life != null && (placingPrepaid || life.Pay(Catalog[placing.Value].Price, Catalog[placing.Value].Name)))
                        {
                            // The crate is used up only on successful placement, so cancelling
                            // leaves him still carrying it.
                            if (placingPrepaid) life.Carried = null;
                            var p = new Placed { kind = placing.Value, local = local, yaw = ghostYaw };
                            Layout.Add(p);
                            Spawn(p);
                        }
                        // Placement ends after any click on the floor, whether or not the piece
                        // was paid for and placed.
                        CancelPlacing();
                    }
                }
                if (mouse.rightButton.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)
                {
                    if (kb.escapeKey.wasPressedThisFrame) EscapeKey.Consume();
                    CancelPlacing();
                }
                return;
            }

            // Stepping out at the door.
            var doorWay = new Vector3(0, 0, -roomSize.y * 0.5f);
            // Measured in room-local space to the doorway at the front edge, so the 1.6 m radius
            // also takes the height difference into account.
            if (Vector3.Distance(room.InverseTransformPoint(mayor.transform.position), doorWay) < 1.6f)
            {
                Prompt = "E: Wohnung verlassen";
                // Returns at once so the same E press does not also unpack a crate or use a nearby
                // piece.
                if (kb.eKey.wasPressedThisFrame) { Exit(); return; }
            }

            // A crate he is carrying can be unpacked and put down.
            var homeLife = MayorLife.Instance;
            if (homeLife != null && homeLife.Carried != null)
            {
                // Replaces the door prompt. Near the door, though, E still exits first, because
                // that check comes earlier.
                Prompt = $"E: Kiste auspacken ({Catalog[homeLife.Carried.Value].Name})";
                // Returns so this E press is not also taken as using nearby furniture. From the
                // next frame on, the placement branch takes over.
                if (kb.eKey.wasPressedThisFrame) { StartPlacing(homeLife.Carried.Value, prepaid: true); return; }
            }

            // Which piece is he standing next to?
            Placed near = null;
            GameObject nearObject = null;
            // Only pieces whose origin is less than 1.8 m away horizontally qualify, and the
            // closest of them wins.
            float nearest = 1.8f;
            foreach (var (p, g) in spawned)
            {
                var d = Vector3.Distance(new Vector3(g.transform.position.x, 0, g.transform.position.z),
                                         new Vector3(mayor.transform.position.x, 0, mayor.transform.position.z));
                if (d < nearest) { nearest = d; near = p; nearObject = g; }
            }
            // Skipped whenever the door or crate prompt is already set, so those take priority
            // over furniture.
            if (near != null && Prompt == null)
            {
                var info = Catalog[near.kind];
                // Selling returns half the price with integer division, e.g. a 45 chair gives back
                // 22.
                Prompt = (info.Action != null ? $"E: {info.Action} · " : "") + $"X: {info.Name} verkaufen ({GameSettings.Money(info.Price / 2)})";
                if (info.Action != null && kb.eKey.wasPressedThisFrame) Use(near.kind);
                if (kb.xKey.wasPressedThisFrame)
                {
                    // The piece is removed from both the saved layout and spawned before its
                    // object is destroyed, keeping the two in step.
                    Layout.Remove(near);
                    spawned.Remove((near, nearObject));
                    Destroy(nearObject);
                    MayorLife.Instance?.Earn(info.Price / 2);
                }
            }
        }

        void Use(FurnitureKind kind)
        {
            var life = MayorLife.Instance;
            if (life == null) return;
            switch (kind)
            {
                case FurnitureKind.Bett: StartSleeping(); break;
                case FurnitureKind.Kuehlschrank:
                    if (!life.EatFromStock(cooked: false)) Message?.Invoke("Der Kühlschrank ist leer – im Laden einkaufen.");
                    // Time passes even when the fridge is empty.
                    Pass(0.3f); break;
                case FurnitureKind.Herd:
                    // Cooking only passes time when there was something to eat.
                    if (life.EatFromStock(cooked: true)) Pass(0.8f);
                    break;
                case FurnitureKind.Spuele: life.Drink(tapWater: true); Pass(0.05f); break;
                case FurnitureKind.Dusche: life.Wash(bath: false); Pass(0.25f); break;
                case FurnitureKind.Badewanne: life.Wash(bath: true); Pass(0.6f); break;
                // Fun grows with the flat's comfort: with Comfort 4 the TV gives 22 and the sofa 8
                // + 2 = 10. The sofa also restores 5 energy, capped at 100.
                case FurnitureKind.Fernseher: life.HaveFun(amount: 18f + Comfort(), what: "Sieht fern"); Pass(1f); break;
                case FurnitureKind.Sofa: life.HaveFun(amount: 8f + Comfort() * 0.5f, what: "Entspannt auf dem Sofa"); life.Energy = Mathf.Min(100, life.Energy + 5); Pass(0.5f); break;
            }
        }

        /// <summary>Invisible wall along the front.</summary>
        void Blocker(string name, Vector3 local, Vector3 size)
        {
            // Only a BoxCollider with no renderer, so it blocks movement without being drawn.
            var go = new GameObject(name);
            go.transform.SetParent(room, false);
            go.transform.localPosition = local;
            var bc = go.AddComponent<BoxCollider>();
            bc.size = size;
        }

        /// <summary>A crate he is carrying, floating in front of him — and a safety net for the apartment itself.</summary>
        void UpdateCrateVisual()
        {
            // If he falls more than 1.5 m below the floor, he is put back at the entry point Enter
            // uses.
            if (Inside && mayor.transform.position.y < room.position.y - 1.5f)
                Teleport(room.position + new Vector3(0f, 0.1f, -roomSize.y * 0.5f + 1.2f));

            // Hidden while placing, so the ghost replaces the crate in his hands.
            bool carrying = MayorLife.Instance != null && MayorLife.Instance.Carried != null && placing == null;
            if (carrying && crateInHand == null)
            {
                crateInHand = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(crateInHand.GetComponent<Collider>());
                crateInHand.name = "Möbelkiste";
                // Parented to the mayor so it follows him, 1 m up and 0.45 m ahead.
                crateInHand.transform.SetParent(mayor.transform, false);
                crateInHand.transform.localPosition = new Vector3(0, 1.0f, 0.45f);
                crateInHand.transform.localScale = new Vector3(0.7f, 0.55f, 0.45f);
                crateInHand.GetComponent<Renderer>().sharedMaterial = furnitureMaterial;
            }
            else if (!carrying && crateInHand != null)
            {
                Destroy(crateInHand);
                crateInHand = null;
            }
        }

        /// <summary>
        /// Advance takes a fraction of a day, so 0.3 hours becomes 0.3 / 24 = 0.0125.
        /// </summary>
        void Pass(float hours) => clock?.Advance(hours / 24f);

        // ---------- Sleeping ----------

        public void StartSleeping()
        {
            // The flag stops repeated bed use from stacking. Input is switched off and the clock
            // speeds up until OnHour wakes him.
            if (sleeping) return;
            sleeping = true;
            mayor.InputEnabled = false;
            clock?.SetSpeed(3);
            Message?.Invoke("Gute Nacht … (schläft, bis er ausgeruht ist)");
        }

        void OnEnable()
        {
            // Only subscribes if the clock is assigned when the component is enabled.
            if (clock != null) clock.HourPassed += OnHour;
        }

        void OnDisable()
        {
            if (clock != null) clock.HourPassed -= OnHour;
        }

        /// <summary>
        /// Called once per game hour. While sleeping, each hour restores one hour of sleep and
        /// checks whether he should wake; while awake inside, the flat's comfort adds a little fun.
        /// </summary>
        void OnHour()
        {
            var life = MayorLife.Instance;
            if (life == null) return;
            if (sleeping)
            {
                life.Sleep(1f);
                // Until he is rested, or in the morning once he has slept enough.
                float tod = clock.TimeOfDay;
                // He wakes at full energy (98 or more), or during the 7–8 o'clock hour if energy
                // is above 70. Waking restores input and normal clock speed.
                bool morning = tod >= 7f && tod < 8f;
                if (life.Energy >= 98f || (morning && life.Energy > 70f))
                {
                    sleeping = false;
                    mayor.InputEnabled = true;
                    clock.SetSpeed(1);
                    life.Activity = "Zu Hause";
                    Message?.Invoke("Guten Morgen! Ausgeschlafen.");
                }
            }
            else if (Inside)
            {
                // Comfort 10 gives 3 fun per game hour, credited to his current activity.
                life.HaveFun(Comfort() * 0.3f, life.Activity);
            }
        }

        /// <summary>Camera for the apartment: from above and behind, so you can see what is where.</summary>
        void LateUpdate()
        {
            // Runs after Update, and because of the late execution order also after scripts with
            // the default order, so this camera position wins while he is inside.
            if (!Inside) return;
            var cam = Camera.main;
            if (cam == null) return;
            // Aims at a point 35% of the way from the room centre to the mayor. The camera then
            // sits behind and above it, e.g. 9.65 m up and 8.65 m back for a 7 m deep room.
            var look = Vector3.Lerp(room.position, mayor.transform.position, 0.35f);
            cam.transform.position = look + new Vector3(0, roomSize.y * 0.95f + 3f, -roomSize.y * 0.95f - 2f);
            cam.transform.rotation = Quaternion.LookRotation((look + Vector3.up * 0.5f) - cam.transform.position);
            // Keeps the cursor free inside so the mouse can point at the floor. Placement sets the
            // same state in Update.
            if (placing == null) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }

        // ---------- Saving ----------

        [System.Serializable]
        public class Placed { public FurnitureKind kind; public Vector3 local; public float yaw; }

        public List<LayoutState> Capture()
        {
            var list = new List<LayoutState>();
            // Each list is copied, but the copies hold the same Placed objects as the live
            // layouts.
            foreach (var kv in layouts) list.Add(new LayoutState { key = kv.Key, items = new List<Placed>(kv.Value) });
            return list;
        }

        public void Restore(List<LayoutState> list)
        {
            // Replaces all layouts; a null list leaves none. A room that is currently built keeps
            // its spawned objects until the next BuildRoom, and a repeated key keeps the last list
            // given.
            layouts.Clear();
            if (list == null) return;
            foreach (var l in list) layouts[l.key] = new List<Placed>(l.items);
        }

        [System.Serializable]
        public class LayoutState { public string key; public List<Placed> items = new(); }
    }
}
