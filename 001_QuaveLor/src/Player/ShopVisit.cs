/*
 * Runs the player's trip through a shop interior, built as one reusable room at a fixed world
 * position. Enter picks a shop kind from the building's names or its position, builds or reuses
 * the room with that kind's ten products, and teleports the mayor in. Update then handles one zone
 * per frame: leave, take or return the basket, pay at the till, or add a shelf product. Paying
 * charges MayorLife, books revenue on the shop and the city, and turns the basket's food and
 * drinks into a carried bag, which Unpack moves into the supplies once the mayor is inside
 * MayorHome. LateUpdate keeps basket and bag in the mayor's hand and, while inside, places the
 * camera.
 */
using System.Collections.Generic;
using AdvancedPeopleSystem;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Traffic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Player
{
    /// <summary>
    /// Visiting a shop interior: take a basket at the entrance, fill it from
    /// the shelves and pay at the till. What you bought turns into food and
    /// drink for the house; large items come along as crates.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class ShopVisit : MonoBehaviour
    {
        /// <summary>
        /// Value describing one sellable item. At checkout, Food and Drinks go into the bag, Fun is
        /// summed into one HaveFun call, and HasCrate with Crate hands a furniture crate to
        /// MayorLife. Items built by P leave HasCrate false; items built by Crate carry no food,
        /// drinks or fun.
        /// </summary>
        public struct Product
        {
            public string Name;
            public float Price;
            public int Food, Drinks;
            public float Fun;
            public bool HasCrate;
            public FurnitureKind Crate;
        }

        /// <summary>
        /// The explicit values matter: the position fallback in KindOf casts a number from 0 to 3
        /// to this enum, so Kiosk is only reached through the name checks.
        /// </summary>
        public enum ShopKind
        {
            Lebensmittel = 0,
            Baumarkt = 1,
            Mode = 2,
            Elektronik = 3,
            Kiosk = 4
        }

        [SerializeField] MayorController mayor;
        [SerializeField] CharacterLibrary library;
        [SerializeField] Material floorMaterial, wallMaterial, shelfMaterial, productMaterial, counterMaterial, basketMaterial;

        // ---------- assortment per kind of shop ----------
        static readonly Color[] ProductColors =
        {
            new Color(0.9f, 0.3f, 0.25f), new Color(0.95f, 0.8f, 0.3f), new Color(0.35f, 0.65f, 0.3f),
            new Color(0.3f, 0.5f, 0.85f), new Color(0.95f, 0.95f, 0.92f), new Color(0.6f, 0.4f, 0.25f),
            new Color(0.85f, 0.5f, 0.75f), new Color(0.95f, 0.6f, 0.2f), new Color(0.45f, 0.8f, 0.85f),
            new Color(0.75f, 0.15f, 0.2f)
        };

        /// <summary>
        /// Every kind lists exactly ten products. BuildRoom places the first nine on three shelves
        /// of three columns each, and the tenth at the fridge wall.
        /// </summary>
        static readonly Dictionary<ShopKind, Product[]> Assortments = new Dictionary<ShopKind, Product[]>
        {
            [ShopKind.Lebensmittel] = new[]
            {
                P("Brot", 2.5f, food: 2), P("Milch", 1.2f, drinks: 1), P("Gemüse", 3.2f, food: 2),
                P("Obst", 2.8f, food: 1), P("Fleisch", 6.5f, food: 3), P("Nudeln", 1.4f, food: 2),
                P("Wasser (Kasten)", 4.5f, drinks: 6), P("Saft", 2.2f, drinks: 2), P("Käse", 3.5f, food: 2),
                P("Tiefkühlpizza", 3.9f, food: 2)
            },
            [ShopKind.Baumarkt] = new[]
            {
                P("Schrauben und Dübel", 4.9f, fun: 1), P("Wandfarbe", 24.9f, fun: 3), Crate("Zimmerpflanze", 19.9f, FurnitureKind.Pflanze),
                Crate("Stehlampe", 39.9f, FurnitureKind.Lampe), P("Werkzeugkoffer", 49.9f, fun: 4), Crate("Regal zum Aufbauen", 59, FurnitureKind.Regal),
                Crate("Teppich", 45, FurnitureKind.Teppich), P("Blumenerde", 6.5f, fun: 1), P("Gartenschlauch", 18, fun: 2), Crate("Gartenstuhl", 25, FurnitureKind.Stuhl)
            },
            [ShopKind.Mode] = new[]
            {
                P("T-Shirt", 14.9f, fun: 3), P("Jeans", 49.9f, fun: 5), P("Hemd", 34.9f, fun: 4),
                P("Krawatte", 24.9f, fun: 3), P("Schuhe", 79, fun: 6), P("Jacke", 99, fun: 7),
                P("Socken (5er)", 9.9f, fun: 1), P("Sonnenbrille", 29, fun: 4), P("Mütze", 12, fun: 2),
                P("Anzug", 249, fun: 10)
            },
            [ShopKind.Elektronik] = new[]
            {
                Crate("Fernseher", 499, FurnitureKind.Fernseher), P("Kopfhörer", 59, fun: 8), P("Spielkonsole", 399, fun: 25),
                P("Videospiel", 59, fun: 12), P("Smartphone-Hülle", 19, fun: 2), Crate("Kühlschrank", 599, FurnitureKind.Kuehlschrank),
                P("Glühbirnen", 7.9f), P("Ladekabel", 12f), Crate("Herd", 449, FurnitureKind.Herd),
                P("Bluetooth-Box", 79, fun: 9)
            },
            [ShopKind.Kiosk] = new[]
            {
                P("Kaffee", 2.8f, drinks: 1, fun: 1), P("Belegtes Brötchen", 3.9f, food: 2), P("Zeitung", 2.2f, fun: 2),
                P("Schokoriegel", 1.5f, food: 1, fun: 1), P("Limonade", 2.5f, drinks: 2), P("Wasser", 1.5f, drinks: 1),
                P("Zeitschrift", 4.5f, fun: 3), P("Kaugummi", 1.2f), P("Brezel", 1.9f, food: 1),
                P("Eis", 2.5f, food: 1, fun: 2)
            }
        };
        /// <summary>
        /// Display names looked up by KindName; every ShopKind has an entry, so that lookup cannot
        /// miss.
        /// </summary>
        static readonly Dictionary<ShopKind, string> KindNames = new Dictionary<ShopKind, string>
        {
            [ShopKind.Lebensmittel] = "Lebensmittel", [ShopKind.Baumarkt] = "Baumarkt", [ShopKind.Mode] = "Mode",
            [ShopKind.Elektronik] = "Elektronik", [ShopKind.Kiosk] = "Kiosk & Café"
        };

        /// <summary>
        /// Kind the cached room was built for; Enter compares it to decide whether the room must be
        /// torn down and rebuilt.
        /// </summary>
        ShopKind builtKind;
        /// <summary>
        /// World position of the single interior; all zone coordinates in Update are local to it.
        /// </summary>
        static readonly Vector3 Origin = new Vector3(7000f, 300f, 7100f);
        /// <summary>
        /// Interior width along x and depth along z; walls, the invisible front and the exit zone
        /// are placed from these, e.g. the front edge sits at z = -D/2 = -5.5.
        /// </summary>
        const float W = 14f, D = 11f;
        Transform room, basketInHand, bagInHand;
        GameObject cashier;
        /// <summary>
        /// Mayor position captured in Enter and restored by Exit.
        /// </summary>
        Vector3 outside;
        PlacedBuilding shop;
        /// <summary>
        /// Food and drink units bought but not yet unpacked at home; CarryingBag is true while
        /// their sum is above zero.
        /// </summary>
        int bagFood, bagDrinks;

        static Product P(string n, float price, int food = 0, int drinks = 0, float fun = 0) =>
            new Product { Name = n, Price = price, Food = food, Drinks = drinks, Fun = fun };

        static Product Crate(string n, float price, FurnitureKind kind) =>
            new Product { Name = n, Price = price, HasCrate = true, Crate = kind };

        /// <summary>Does this plot count as a shop you can step into?</summary>
        public static bool Enterable(PlacedBuilding b) =>
            b != null && b.IsComplete && b.Definition != null && b.Definition.Role != BuildingRole.Moebelhaus
            && (b.Definition.category == BuildCategory.Gewerbe || b.Definition.foodDemand > 0);

        /// <summary>
        /// Matches the lower-cased name plus display name against keyword groups in a fixed order,
        /// and the first hit wins. 'baumarkt' is caught by the first check before the later 'markt'
        /// test, which also excludes 'bau'. For example 'Supermarkt' passes the first four checks
        /// and matches 'super'. Names that match nothing fall through to the position rule.
        /// </summary>
        public static ShopKind KindOf(PlacedBuilding b)
        {
            string n = (b.Definition.name + " " + b.Definition.displayName).ToLowerInvariant();
            if (n.Contains("baumarkt") || n.Contains("bauhaus") || n.Contains("werkzeug") || n.Contains("garten")) return ShopKind.Baumarkt;
            if (n.Contains("mode") || n.Contains("kleid") || n.Contains("boutique") || n.Contains("textil") || n.Contains("schuh")) return ShopKind.Mode;
            if (n.Contains("elektro") || n.Contains("technik") || n.Contains("computer") || n.Contains("handy")) return ShopKind.Elektronik;
            if (n.Contains("büro") || n.Contains("restaurant") || n.Contains("kiosk") || n.Contains("café") || n.Contains("cafe") || n.Contains("imbiss")) return ShopKind.Kiosk;
            if (b.Definition.displayName == "Laden" || n.Contains("super") || n.Contains("bäck") || n.Contains("lebensmittel") || (n.Contains("markt") && !n.Contains("bau"))) return ShopKind.Lebensmittel;
            // anonymous Gewerbe/Laden → a generic shop with some assortment
            var p = b.transform.position;
            // Rounds x and z, multiplies each by its constant, XORs the two products, then takes
            // the absolute value and the remainder by 4, giving Lebensmittel to Elektronik. The
            // same position always yields the same kind, so a nameless shop keeps its assortment
            // between visits.
            return (ShopKind)(Mathf.Abs(Mathf.RoundToInt(p.x) * 73856093 ^ Mathf.RoundToInt(p.z) * 19349663) % 4);
        }

        public static string KindName(PlacedBuilding b) => KindNames[KindOf(b)];

        /// <summary>The money a shop earns when the player shops in it.</summary>
        public static void AddRevenue(PlacedBuilding b, int amount)
        {
            // A null shop or a non-positive amount books nothing, neither on the shop nor on the
            // city.
            if (b == null || amount <= 0) return;
            var clock = GameClock.Instance;
            // Revenue is filed under the current game month, or month 0 when no GameClock exists.
            b.AddRevenue(amount, clock != null ? clock.Month : 0);
            var economy = FindAnyObjectByType<CityEconomy>();
            // The city share is rounded on its own: a payment of 4 adds RoundToInt(0.76) = 1 to
            // the economy, on top of the 4 booked on the shop.
            if (economy != null) economy.Add(Mathf.RoundToInt(amount * 0.19f)); // 19 % to the city
        }

        public static ShopVisit Instance { get; private set; }
        /// <summary>
        /// Inside is read from the room's active state, so Enter and Exit toggle it by showing or
        /// hiding the room.
        /// </summary>
        public bool Inside => room != null && room.gameObject.activeSelf;
        public bool CarryingBag => bagFood + bagDrinks > 0;
        public string Prompt { get; private set; }
        public event System.Action<string> Message;

        /// <summary>
        /// Enter replaces this before BuildRoom runs, because BuildRoom lays out whatever this
        /// field holds.
        /// </summary>
        Product[] stock = Assortments[ShopKind.Lebensmittel];
        /// <summary>
        /// Interaction points in room-local space, each with the product it sells; filled once per
        /// built room and cleared together with it.
        /// </summary>
        readonly List<(Vector3 pos, Product product)> shelfSpots = new List<(Vector3, Product)>();
        readonly List<Product> basket = new List<Product>();
        /// <summary>
        /// Frame of the last Enter; Update ignores E on that frame and the next.
        /// </summary>
        int enteredFrame = -1;

        // ---------- scene ----------
        void Awake() { Instance = this; }

        public void Enter(PlacedBuilding b)
        {
            shop = b;
            enteredFrame = Time.frameCount;
            outside = mayor.transform.position;
            var kind = KindOf(b);
            // A cached room built for another kind is destroyed, because its shelves and
            // shelfSpots hold the old products; a room for the same kind is reused as it is.
            if (room != null && builtKind != kind)
            {
                Destroy(room.gameObject);
                room = null;
                shelfSpots.Clear();
            }
            builtKind = kind;
            stock = Assortments[kind];
            if (room == null) BuildRoom();
            room.gameObject.SetActive(true);
            basket.Clear();
            // Spawn point inside the front opening at local (0, 0.1, -4.3). It lies about 1.2 from
            // the exit zone centre, within its 1.6 radius, which is why Update waits before
            // reading E.
            Teleport(room.position + new Vector3(0, 0.1f, -4.3f));
            if (MayorLife.Instance != null) MayorLife.Instance.Activity = "Im " + b.Definition.displayName;
        }

        void Exit()
        {
            // Leaving with goods in the basket is refused with a message, so the player must pay
            // or put the basket back first; DropBasket below thus only removes an empty basket.
            if (basket.Count > 0) { Message?.Invoke("Erst bezahlen – oder den Korb wieder abstellen (am Eingang)."); return; }
            DropBasket();
            room.gameObject.SetActive(false);
            Teleport(outside);
            if (MayorLife.Instance != null)
                MayorLife.Instance.Activity = CarryingBag ? "Trägt den Einkauf nach Hause" : "Unterwegs";
        }

        void Teleport(Vector3 p)
        {
            // The CharacterController is switched off around the move because, while enabled, it
            // can override a direct change of the transform position.
            var cc = mayor.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            mayor.transform.position = p;
            if (cc != null) cc.enabled = true;
        }

        // ---------- building ----------
        GameObject Box(string name, Vector3 local, Vector3 size, Material mat, bool collider, Transform parent = null)
        {
            // The parent defaults to the room, and SetParent keeps local values, so local and size
            // are room-relative. Decorative parts lose their collider, so only walls, shelves and
            // counters block movement.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent != null ? parent : room, false);
            go.transform.localPosition = local;
            go.transform.localScale = size;
            if (!collider) Destroy(go.GetComponent<Collider>());
            if (mat != null) go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        void Blocker(string name, Vector3 local, Vector3 size)
        {
            // A collider with no renderer, used to close the front and the ceiling without drawing
            // them.
            var go = new GameObject(name);
            go.transform.SetParent(room, false);
            go.transform.localPosition = local;
            go.AddComponent<BoxCollider>().size = size;
        }

        void BuildRoom()
        {
            // Every interior part is parented to this root, so destroying it in Enter removes the
            // whole interior at once.
            room = new GameObject("Laden (innen)").transform;
            room.position = Origin;

            Box("Boden", new Vector3(0, -0.1f, 0), new Vector3(W, 0.2f, D), floorMaterial, true);
            Box("Wand hinten", new Vector3(0, 1.5f, D / 2), new Vector3(W, 3, 0.2f), wallMaterial, true);
            Box("Wand links", new Vector3(-W / 2, 1.5f, 0), new Vector3(0.2f, 3, D), wallMaterial, true);
            Box("Wand rechts", new Vector3(W / 2, 1.5f, 0), new Vector3(0.2f, 3, D), wallMaterial, true);
            // The two front plinths span x from -7 to -1.4 and from 1.4 to 7, leaving a 2.8 wide
            // gap at the centre, where the exit zone lies.
            Box("Sockel", new Vector3(-4.2f, 0.25f, -D / 2), new Vector3(5.6f, 0.5f, 0.2f), wallMaterial, true);
            Box("Sockel", new Vector3(4.2f, 0.25f, -D / 2), new Vector3(5.6f, 0.5f, 0.2f), wallMaterial, true);
            // The front can be seen through but not walked through; leaving happens only through
            // Exit.
            Blocker("Front (unsichtbar)", new Vector3(0, 2f, -D / 2 - 0.1f), new Vector3(W, 4f, 0.2f));
            Blocker("Decke (unsichtbar)", new Vector3(0, 3.1f, 0), new Vector3(W, 0.2f, D));

            // shelving, three aisles
            int gi = 0;
            // Three aisles at z = -1, 1.6 and 4.2, each holding up to three products; gi counts
            // the products placed so far.
            for (int row = 0; row < 3; row++)
            {
                float z = -1f + row * 2.6f;
                Box("Regal Rückwand", new Vector3(-1f, 0.95f, z + 0.3f), new Vector3(W / 2f, 1.9f, 0.06f), shelfMaterial, true);
                Box("Regal Wange", new Vector3(-1f - W / 4f, 0.95f, z), new Vector3(0.06f, 1.9f, 0.66f), shelfMaterial, true);
                Box("Regal Wange", new Vector3(-1f + W / 4f, 0.95f, z), new Vector3(0.06f, 1.9f, 0.66f), shelfMaterial, true);
                Box("Regal Sockel", new Vector3(-1f, 0.06f, z), new Vector3(W / 2f, 0.12f, 0.62f), shelfMaterial, true);
                for (int level = 1; level < 4; level++)
                    Box("Regalboden", new Vector3(-1f, 0.12f + level * 0.55f, z), new Vector3(W / 2f, 0.04f, 0.62f), shelfMaterial, false);
                // Column centres are x = -1 - W/6 + col * W/6, about -3.33, -1.0 and 1.33 for
                // columns 0 to 2. The gi bound stops early if an assortment has fewer than nine
                // products.
                for (int col = 0; col < 3 && gi < stock.Length; col++, gi++)
                {
                    float x = -1f - W / 6f + col * (W / 2f) / 3f;
                    // One property block per product tints its boxes without new materials;
                    // colours cycle through ProductColors by product index.
                    var mpb = new MaterialPropertyBlock();
                    mpb.SetColor("_BaseColor", ProductColors[gi % ProductColors.Length]);
                    for (int i = 0; i < 3; i++) // three shelf levels, six items each – a packed shelf
                        for (int j = 0; j < 6; j++)
                            Box(stock[gi].Name, new Vector3(x - 0.9f + j * 0.36f, 0.28f + i * 0.55f, z - 0.12f),
                                new Vector3(0.24f, 0.28f, 0.2f), productMaterial, false).GetComponent<Renderer>().SetPropertyBlock(mpb);
                    // The interaction point lies 0.75 in front of the shelf at floor height, and
                    // Update matches it within 1.3.
                    shelfSpots.Add((new Vector3(x, 0, z - 0.75f), stock[gi]));
                }
            }
            // fridge wall with the last product
            Box("Kühlregal", new Vector3(W / 2 - 0.6f, 1f, 1f), new Vector3(0.9f, 2f, D - 6f), shelfMaterial, true);
            // With nine products on the shelves, the tenth gets its spot in front of the fridge
            // wall.
            if (gi < stock.Length) shelfSpots.Add((new Vector3(W / 2 - 1.6f, 0, 1f), stock[gi]));

            // entrance: the basket stand, the till
            Box("Körbe", new Vector3(-5.8f, 0.4f, -D / 2 + 1f), new Vector3(0.5f, 0.8f, 0.35f), basketMaterial, true);
            // Update's till zone at z = -4.6 is just in front of this counter, on the entrance
            // side.
            Box("Kasse", new Vector3(4f, 0.5f, -3.9f), new Vector3(2.4f, 1f, 0.8f), counterMaterial, true);
            Box("Kassenband", new Vector3(3.4f, 1.01f, -3.9f), new Vector3(1.4f, 0.02f, 0.5f), shelfMaterial, false);

            var lightGo = new GameObject("Licht");
            lightGo.transform.SetParent(room, false);
            lightGo.transform.localPosition = new Vector3(0, 2.8f, 0);
            var lt = lightGo.AddComponent<Light>();
            lt.type = LightType.Point;
            lt.range = 16f;
            lt.intensity = 2.5f;
            lt.color = new Color(1f, 0.97f, 0.92f);

            if (library != null && library.customizablePrefab != null)
            {
                // The cashier stands behind the till facing the entrance, and loses its colliders
                // so it cannot block the player.
                cashier = Object.Instantiate(library.customizablePrefab, room);
                cashier.transform.localPosition = new Vector3(4f, 0, -3f);
                cashier.transform.localRotation = Quaternion.Euler(0, 180, 0);
                foreach (var c in cashier.GetComponentsInChildren<Collider>()) Destroy(c);
                AdvancedPeopleAdapter.Randomize(cashier);
            }
            // The room is left inactive; Enter activates it right after building.
            room.gameObject.SetActive(false);
        }

        // ---------- basket and checkout ----------
        float Total() { float s = 0; foreach (var p in basket) s += p.Price; return s; }

        void TakeBasket()
        {
            // Taking a second basket while holding one does nothing.
            if (basketInHand != null) return;
            basketInHand = CarryItem("Einkaufskorb", new Vector3(0.42f, 0.22f, 0.30f), basketMaterial, new Color(0.85f, 0.15f, 0.15f));
        }

        void DropBasket()
        {
            // Dropping the basket also empties its contents.
            if (basketInHand != null) Destroy(basketInHand.gameObject);
            basketInHand = null;
            basket.Clear();
        }

        void Pay()
        {
            var mayorLife = MayorLife.Instance;
            // The price is rounded up to whole money units: 2.5 + 1.2 = 3.7 is charged as 4.
            int cost = Mathf.CeilToInt(Total());
            // If MayorLife is missing or refuses the payment, nothing changes: basket, bag and
            // revenue stay as they were.
            if (mayorLife == null || !mayorLife.Pay(cost, "den Einkauf")) return;
            AddRevenue(shop, cost);
            int crates = 0;
            float fun = 0;
            foreach (var p in basket)
            {
                bagFood += p.Food;
                bagDrinks += p.Drinks;
                fun += p.Fun;
                // A crate counts only when TakeCrate accepts it, and the message reports that
                // count.
                if (p.HasCrate && mayorLife.TakeCrate(p.Crate)) crates++;
            }
            // Fun from one checkout is capped at 30: a console (25) plus a video game (12) gives
            // 37, passed as 30.
            if (fun > 0) mayorLife.HaveFun(Mathf.Min(30f, fun), "Einkaufsbummel");
            Message?.Invoke($"Bezahlt: {GameSettings.Money(cost)} für {basket.Count} Artikel." +
                (crates > 0 ? $" {crates} große Teile kommen als Kiste mit." : "") + " Hier ist Ihre Tüte – schönen Tag noch!");
            DropBasket();
            // A new bag is made only if none is carried; further purchases keep adding to the same
            // bagFood and bagDrinks.
            if (bagInHand == null)
                bagInHand = CarryItem("Einkaufstüte", new Vector3(0.32f, 0.38f, 0.16f), productMaterial, new Color(0.93f, 0.9f, 0.82f));
        }

        void Unpack()
        {
            var mayorLife = MayorLife.Instance;
            // Nothing happens without MayorLife or without food or drinks in the bag.
            if (mayorLife == null || !CarryingBag) return;
            mayorLife.AddSupplies(bagFood, bagDrinks);
            Message?.Invoke($"Eingeräumt: {bagFood} × Lebensmittel, {bagDrinks} × Getränke.");
            // The counts are reset after the message so that it reports what was stored.
            bagFood = bagDrinks = 0;
            if (bagInHand != null) Destroy(bagInHand.gameObject);
            bagInHand = null;
        }

        Transform CarryItem(string name, Vector3 size, Material mat, Color color)
        {
            // The root is not parented to the room, so a bag stays in hand after Exit hides the
            // interior.
            var root = new GameObject(name).transform;
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", color);
            // The body hangs below the root with its top at -0.06, and the handle fills -0.06 to
            // 0, so the root point is the top of the handle held in the hand.
            Box(name + " Körper", new Vector3(0, -0.06f - size.y / 2, 0), size, mat, false, root)
                .GetComponent<Renderer>().SetPropertyBlock(mpb);
            Box(name + " Henkel", new Vector3(0, -0.03f, 0), new Vector3(0.025f, 0.06f, size.z * 0.7f), mat, false, root)
                .GetComponent<Renderer>().SetPropertyBlock(mpb);
            return root;
        }

        void LateUpdate()
        {
            if (mayor == null) return;
            // Uses the rig's right hand when HandCarry finds one, otherwise a point 0.3 to the
            // right of the mayor and 0.8 above the feet.
            var hand = HandCarry.RightHand(mayor);
            foreach (var t in new[] { basketInHand, bagInHand })
            {
                if (t == null) continue;
                t.position = hand != null ? hand.position : mayor.transform.position + mayor.transform.right * 0.3f + Vector3.up * 0.8f;
                // Items turn with the mayor's yaw, offset by 90 degrees.
                t.rotation = Quaternion.Euler(0, mayor.transform.eulerAngles.y + 90f, 0);
            }
            // Called from LateUpdate, after all Update calls, so the camera placed here takes
            // effect for the frame.
            InteriorCamera();
        }

        void Update()
        {
            var k = Keyboard.current;
            if (k == null || mayor == null) return;

            // Falling more than 1.5 below the floor puts the mayor back at the spawn point.
            if (Inside && mayor.transform.position.y < room.position.y - 1.5f)
                Teleport(room.position + new Vector3(0, 0.1f, -4.3f));

            // Prompt is cleared every frame and set by at most one zone below.
            Prompt = null;
            // Unpacking happens automatically once the mayor is home with a bag, without any key
            // press.
            if (CarryingBag && MayorHome.Instance != null && MayorHome.Instance.Inside) Unpack();
            if (!Inside) return;

            Vector3 local = room.InverseTransformPoint(mayor.transform.position);
            // E counts only from two frames after Enter, so a press on the entry frame does
            // nothing in the exit zone around the spawn point.
            bool e = k.eKey.wasPressedThisFrame && Time.frameCount > enteredFrame + 1;
            // Zones are tested in order and the first one in range handles the frame: exit, basket
            // stand, till, then shelves. Distances are measured in room space and include height.
            if (Vector3.Distance(local, new Vector3(0, 0, -D / 2)) < 1.6f) { Prompt = "E: Laden verlassen"; if (e) Exit(); return; }
            if (Vector3.Distance(local, new Vector3(-5.8f, 0, -D / 2 + 1f)) < 1.5f)
            {
                Prompt = basketInHand == null ? "E: Einkaufskorb nehmen" : "E: Korb zurückstellen";
                if (e) { if (basketInHand == null) TakeBasket(); else DropBasket(); }
                return;
            }
            if (Vector3.Distance(local, new Vector3(4f, 0, -4.6f)) < 1.6f)
            {
                Prompt = basket.Count > 0 ? $"E: Bezahlen ({basket.Count} Artikel, {GameSettings.Money(Mathf.CeilToInt(Total()))})" : "Kasse – erst Waren in den Korb legen";
                // Paying with an empty basket is blocked here; the prompt asks for goods instead.
                if (e && basket.Count > 0) Pay();
                return;
            }
            // The first shelf spot within 1.3 wins; without a basket, the prompt only names the
            // product and E adds nothing.
            foreach (var (pos, product) in shelfSpots)
            {
                if (Vector3.Distance(local, pos) > 1.3f) continue;
                Prompt = basketInHand == null ? $"{product.Name} – erst einen Korb am Eingang nehmen"
                    : $"E: {product.Name} in den Korb ({GameSettings.Money(product.Price, true)}) · Korb: {basket.Count} Artikel, {GameSettings.Money(Total(), true)}";
                if (e && basketInHand != null) basket.Add(product);
                return;
            }
        }

        void InteriorCamera()
        {
            if (!Inside) return;
            var cam = Camera.main;
            if (cam == null) return;
            // The camera target is 40% of the way from the room centre to the mayor, so the view
            // follows the player only partly; the camera sits 9 above and 10 behind that point.
            Vector3 center = Vector3.Lerp(room.position, mayor.transform.position, 0.4f);
            cam.transform.position = center + new Vector3(0, 9f, -10.0f);
            cam.transform.rotation = Quaternion.LookRotation(center + Vector3.up * 0.5f - cam.transform.position);
            // The cursor is unlocked and shown every frame while inside.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
