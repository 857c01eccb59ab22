/*
 * Builds the main menu and city scenes at runtime each time one of them is loaded. Hook subscribes
 * to scene loading, and OnSceneLoaded picks a builder by the scene's name. Each builder creates
 * its objects inactive with Make, collects them in a list and passes them to Finish. Finish fills
 * the serialized fields by reflection and then activates the objects in list order. BuildCity sets
 * some more fields after Finish, when the objects are already active. lastTerrain is the only
 * state kept from one load to the next.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using QuaveLor.Building;
using QuaveLor.Roads;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace QuaveLor.Core
{
    /// <summary>
    /// Füllt die Szenen "Hauptmenue" und "Stadt" mit ihren Objekten, wie es sonst die Szenendatei tut:
    /// jedes Objekt entsteht inaktiv, bekommt seine Komponenten und die Verweise, die im Inspector
    /// gesetzt wären, und wird erst dann aktiviert.
    /// </summary>
    public static class SceneBuilder
    {
        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the handler also sees the
        /// first scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Removing before adding keeps exactly one subscription, even if Hook runs more than
            // once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Names must match exactly; any other scene gets nothing built.
            if (scene.name == "Hauptmenue") BuildMainMenu();
            else if (scene.name == "Stadt") BuildCity();
        }

        /// <summary>
        /// The Terrain of the last city load, kept so the next load can reuse its terrain data.
        /// </summary>
        private static Terrain lastTerrain;

        private static void BuildMainMenu()
        {
            var objects = new List<GameObject>();
            // Settings are created only when no GameSettings instance exists yet, so an existing
            // one is not doubled.
            if (GameSettings.Instance == null) objects.Add(Make("Einstellungen", typeof(GameSettings)));
            GameObject ui = Make("Hauptmenue", typeof(UIDocument), typeof(UI.MainMenu), typeof(UI.PauseMenu));
            // These fields are set before Finish, and none of Finish's rules matches a bool or a
            // CharacterLibrary, so Finish leaves them as they are.
            Set(ui.GetComponent<UI.PauseMenu>(), "menuMode", true);
            Set(ui.GetComponent<UI.MainMenu>(), "characters", People());
            objects.Add(ui);
            // The menu needs no references by name; Finish's type-based rules still apply to its
            // components.
            Finish(objects, new Dictionary<string, UnityEngine.Object>());
        }

        private static void BuildCity()
        {
            var objects = new List<GameObject>();
            if (GameSettings.Instance == null) objects.Add(Make("Einstellungen", typeof(GameSettings)));

            // Engine objects: camera, terrain, light, the roots the systems look for.
            GameObject cam = Make("Main Camera", typeof(Camera), typeof(Cameras.BuildCameraController), typeof(Cameras.ThirdPersonCamera));
            cam.tag = "MainCamera";
            // The camera starts 120 m up and 160 m back, pitched 45 degrees down toward the
            // origin.
            cam.transform.position = new Vector3(0f, 120f, -160f);
            cam.transform.rotation = Quaternion.Euler(45f, 0f, 0f);
            GameObject land = Make("Gelaende", typeof(Terrain), typeof(TerrainCollider));
            // The scene keeps its one terrain data across loads, as the scene file keeps its asset, with the land generated on it.
            TerrainData data = lastTerrain is null ? null : lastTerrain.terrainData;
            if (data == null)
            {
                // 513 is 2^9+1, a heightmap resolution Unity accepts.
                data = new TerrainData { heightmapResolution = 513, alphamapResolution = 256 };
                data.size = new Vector3(World.MapGenerator.WorldSize, 220f, World.MapGenerator.WorldSize);
                data.terrainLayers = new[] { new TerrainLayer(), new TerrainLayer(), new TerrainLayer(), new TerrainLayer() };
            }
            // The terrain and its collider share one TerrainData, so the collision heights match
            // the drawn ones.
            lastTerrain = land.GetComponent<Terrain>();
            lastTerrain.terrainData = data;
            land.GetComponent<TerrainCollider>().terrainData = data;
            // A terrain's origin is its corner, so shifting it by half the world size centres it
            // on the world origin, from -WorldSize/2 to +WorldSize/2; the whole terrain also sits
            // 24 m lower.
            land.transform.position = new Vector3(-World.MapGenerator.WorldSize / 2f, -24f, -World.MapGenerator.WorldSize / 2f);
            GameObject core = Make("Stadtkern");
            // This holder is active itself, but it stays hidden until the inactive core is
            // activated with the list.
            var trees = new GameObject("Baeume").transform;
            trees.SetParent(core.transform, false);
            // The scene's wood as a placeholder: one tree whose bark and leaves the map generator plants its forests with.
            GameObject tree = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // DestroyImmediate removes the collider at once, before the tree is parented and
            // painted.
            UnityEngine.Object.DestroyImmediate(tree.GetComponent<Collider>());
            tree.transform.SetParent(trees, false);
            // The materials are in bark-then-leaves order.
            tree.GetComponent<Renderer>().sharedMaterials = new[] { Paint("Rinde", new Color(0.4f, 0.3f, 0.2f)), Paint("Laub", Color.green) };
            GameObject buildings = Make("Gebaeude");
            GameObject sun = Make("Sonne", typeof(Light));
            sun.GetComponent<Light>().type = LightType.Directional;
            GameObject moon = Make("Mond", typeof(Light));
            moon.GetComponent<Light>().type = LightType.Directional;
            // The order in this list is the order Finish activates in. It is also the order Finish
            // searches when it fills component fields.
            objects.AddRange(new[] { cam, land, core, buildings, sun, moon });

            objects.Add(Make("Kern", typeof(GameClock), typeof(CityEconomy), typeof(SaveSystem), typeof(MilestoneSystem),
                typeof(UnlockManager), typeof(ResearchSystem), typeof(ViewModeManager)));
            objects.Add(Make("Strassen", typeof(RoadGraph), typeof(RoadTool), typeof(CrosswalkTool), typeof(RoundaboutTool),
                typeof(InterchangeTool), typeof(TerrainSculptor), typeof(StreetLighting), typeof(RoundaboutIslands)));
            objects.Add(Make("Werkzeuge", typeof(BuildTool), typeof(Zoning.ZoneTool), typeof(Zoning.ZoneMap), typeof(Zoning.ZoneGrowth),
                typeof(Zoning.ZoningRules), typeof(Utilities.PowerLineTool), typeof(Traffic.LineTool)));
            objects.Add(Make("Systeme",
                typeof(Traffic.TrafficSystem), typeof(Traffic.ParkingSystem), typeof(Traffic.PedestrianSystem), typeof(Traffic.TransitSystem),
                typeof(Traffic.FreightSystem), typeof(Traffic.AirportSystem), typeof(Traffic.HarborSystem), typeof(DamageSystem),
                typeof(Utilities.UtilityNetwork), typeof(Utilities.PowerGrid), typeof(Utilities.TelecomSystem), typeof(Utilities.BlackoutLights),
                typeof(Goods.GoodsSystem), typeof(Goods.ProductionSystem),
                typeof(Citizens.CitizenSystem), typeof(Citizens.CareerSystem), typeof(Citizens.LifeCycleSystem), typeof(Citizens.HealthSystem),
                typeof(Citizens.HousingMarket), typeof(Citizens.LandlordSystem), typeof(Citizens.VacationSystem),
                typeof(Politics.PoliticsSystem), typeof(Politics.CouncilSystem), typeof(Politics.MediaSystem), typeof(Politics.PartySystem),
                typeof(Politics.ReferendumSystem), typeof(Politics.CampaignSystem),
                typeof(World.WeatherSystem), typeof(World.WeatherEffects), typeof(World.SeasonSystem), typeof(World.DayNightCycle),
                typeof(World.SkyBodies), typeof(World.WaterSurface), typeof(World.CrimeSystem), typeof(World.CityServices),
                typeof(World.CultureSystem), typeof(World.NeighborhoodSystem), typeof(World.NightlifeSystem), typeof(World.EmergencyServices),
                typeof(World.Heatmaps.HeatmapSystem), typeof(World.BuildOverlay), typeof(World.WildlifeSystem), typeof(World.PerformanceManager),
                typeof(Audio.SoundSystem), typeof(Audio.MusicSystem)));
            // The CharacterController is added first, before the mayor's own components.
            GameObject mayor = Make("Buergermeister", typeof(CharacterController), typeof(Player.MayorController), typeof(Player.MayorLife),
                typeof(Player.MayorAI), typeof(Player.MayorHome), typeof(Player.ShopVisit), typeof(Player.MayorAppearance));
            Set(mayor.GetComponent<Player.MayorAppearance>(), "library", People());
            objects.Add(mayor);
            objects.Add(Make("Spielstart", typeof(UIDocument), typeof(GameBootstrap), typeof(ScenarioSystem)));
            objects.Add(Make("Dialoge", typeof(UIDocument), typeof(Citizens.DialogueSystem)));
            objects.Add(Make("Modusanzeige", typeof(UI.ModeHud)));
            objects.Add(Make("Oberflaeche", typeof(UIDocument), typeof(UI.BuildMenu), typeof(UI.MayorHud), typeof(UI.NavigationHud),
                typeof(UI.InfoInspector), typeof(UI.PauseMenu)));

            // Keys are field names. Finish uses a value only where the field's type accepts it.
            // The moon light is given under both "moon" and "moonLight", so a field of either name
            // receives it.
            var named = new Dictionary<string, UnityEngine.Object>
            {
                ["buildingsRoot"] = buildings.transform,
                ["cameraTransform"] = cam.transform,
                ["sun"] = sun.GetComponent<Light>(),
                ["moon"] = moon.GetComponent<Light>(),
                ["moonLight"] = moon.GetComponent<Light>(),
                ["policeModel"] = Vehicle("Streifenwagen", 1.8f, 1.5f, 4.8f),
                ["ambulanceModel"] = Vehicle("Rettungswagen", 2.1f, 2.6f, 6.5f),
                ["fireModel"] = Vehicle("Loeschfahrzeug", 2.4f, 3f, 8.5f),
                ["towModel"] = Vehicle("Abschleppwagen", 2.2f, 2.4f, 7f),
                ["sweeperModel"] = Vehicle("Kehrmaschine", 2f, 2.6f, 5.5f),
                ["repairModel"] = Vehicle("Baustellenwagen", 2.2f, 2.8f, 6.5f),
                ["trafficLights"] = Lights(),
            };
            // From here on the objects are active, so the fields set below are set after their
            // Awake and OnEnable have run.
            Finish(objects, named);
            // Find returns the first object named "Systeme", which is the single one added above.
            Set(objects.Find(o => o.name == "Systeme").GetComponent<Traffic.TransitSystem>(), "busModels",
                new[] { Vehicle("Bus", 2.5f, 3.2f, 12f) });
            // The citizens' own trips (TrafficSystem.SpawnTrip) need car models.
            Set(objects.Find(o => o.name == "Systeme").GetComponent<Traffic.TrafficSystem>(), "carModels",
                new[] { Vehicle("Pkw", 1.8f, 1.5f, 4.5f) });
            // The goat and sheep boxes are shared by the wildlife herds and every farm definition
            // below.
            GameObject goat = Vehicle("Ziege", 0.5f, 0.8f, 1.1f), sheep = Vehicle("Schaf", 0.6f, 0.9f, 1.3f);
            var wildlife = objects.Find(o => o.name == "Systeme").GetComponent<World.WildlifeSystem>();
            Set(wildlife, "goatPrefabs", new[] { goat });
            Set(wildlife, "sheepPrefabs", new[] { sheep });
            // What the farm kinds' definitions hold in the inspector: the FarmStyle asset, plain materials, and the animals.
            var farm = ScriptableObject.CreateInstance<FarmStyle>();
            // Each public field of the new FarmStyle gets a white material named after that field.
            foreach (FieldInfo f in typeof(FarmStyle).GetFields()) f.SetValue(farm, Paint(f.Name, Color.white));
            // The definitions loaded from Resources are shared assets, so this change applies
            // wherever they are used in the running session. The test depends on the enum order:
            // it picks the kinds declared at or after Farm.
            foreach (BuildingDefinition d in Resources.LoadAll<BuildingDefinition>("Gebaeude"))
                if (d.kind >= BuildingKind.Farm) { d.farmStyle = farm; d.animalPrefabs = new[] { goat, sheep }; }   // Farm, Pasture, Field, Zoo
            // The herds stand in the landscape, which exists only once the map is generated.
            wildlife.enabled = false;
            // The variable is declared first so that the lambda can refer to itself when it
            // unsubscribes.
            Action wake = null;
            // The handler unsubscribes before doing anything, so it runs once. Unity's null check
            // skips a wildlife component that was destroyed before CityReady.
            wake = () => { GameBootstrap.CityReady -= wake; if (wildlife != null) wildlife.enabled = true; };
            GameBootstrap.CityReady += wake;
        }

        /// <summary>
        /// The object is deactivated before any component is added, so no Awake or OnEnable runs
        /// until Finish. A type already present, for example one pulled in by an earlier component,
        /// is not added twice.
        /// </summary>
        private static GameObject Make(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (Type t in components)
                if (go.GetComponent(t) == null) go.AddComponent(t);
            return go;
        }

        /// <summary>Sets the references an inspector would set, then wakes the objects in order.</summary>
        private static void Finish(List<GameObject> objects, Dictionary<string, UnityEngine.Object> named)
        {
            var components = new List<Component>();
            // Passing true includes inactive children, such as the tree under the city core.
            foreach (GameObject go in objects) components.AddRange(go.GetComponentsInChildren<Component>(true));
            // The assets are loaded once; each list field then gets its own copy of the list.
            var buildings = new List<BuildingDefinition>(Resources.LoadAll<BuildingDefinition>("Gebaeude"));
            var roads = new List<RoadTypeDefinition>(Resources.LoadAll<RoadTypeDefinition>("Strassen"));
            foreach (Component c in components)
            {
                if (!(c is MonoBehaviour)) continue;
                // The loop walks from the concrete type up to MonoBehaviour. Using DeclaredOnly
                // visits every field once, including private fields of base classes.
                for (Type t = c.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only fields Unity would serialize are filled: public fields or fields
                        // marked [SerializeField].
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                        object value = null;
                        // The rules apply in order and the first match wins. For example, a Light
                        // field named "sun" gets the sun. A Transform field named "sun" does not
                        // match the Light, and the component rule excludes Transform, so it stays
                        // unset.
                        if (named.TryGetValue(f.Name, out UnityEngine.Object n) && f.FieldType.IsInstanceOfType(n)) value = n;
                        else if (f.FieldType == typeof(List<BuildingDefinition>)) value = new List<BuildingDefinition>(buildings);
                        else if (f.FieldType == typeof(List<RoadTypeDefinition>)) value = new List<RoadTypeDefinition>(roads);
                        else if (f.FieldType == typeof(RoadTypeDefinition) && f.Name == "ringType") value = roads.Find(r => r.roundabout);
                        else if (typeof(Component).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(Transform))
                            value = components.Find(f.FieldType.IsInstanceOfType);
                        else if (f.FieldType == typeof(AudioClip)) value = Silence(f.Name);
                        else if (f.FieldType == typeof(AudioClip[])) value = new[] { Silence(f.Name) };
                        // A null result leaves the field as it was. One case is ringType when no
                        // road type is a roundabout, because Find then returns null.
                        if (value != null) f.SetValue(c, value);
                    }
            }
            // Every reference is set before any object wakes, and the objects wake in list order.
            foreach (GameObject go in objects) go.SetActive(true);
        }

        /// <summary>
        /// The character asset (AdvancedPeopleSystem) as a prefab: an active template under an inactive holder, so it
        /// does not run itself and its copies come out active.
        /// </summary>
        private static Traffic.CharacterLibrary People()
        {
            // Each call makes its own inactive holder and library, so the menu and the mayor get
            // separate templates.
            var holder = new GameObject("Vorlagen");
            holder.SetActive(false);
            var figure = new GameObject("Figur");
            figure.transform.SetParent(holder.transform, false);
            figure.AddComponent<AdvancedPeopleSystem.CharacterCustomization>();
            var library = ScriptableObject.CreateInstance<Traffic.CharacterLibrary>();
            library.customizablePrefab = figure;
            return library;
        }

        /// <summary>A vehicle model as a prefab: a plain box of the given size under an inactive holder.</summary>
        private static GameObject Vehicle(string name, float width, float height, float length)
        {
            // Each model gets its own inactive holder, which stays in the scene.
            var holder = new GameObject("Vorlagen");
            holder.SetActive(false);
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(body.GetComponent<Collider>());
            body.name = name;
            body.transform.SetParent(holder.transform, false);
            // The unit cube scaled this way gives metres directly: for example, the patrol car is
            // 1.8 wide, 1.5 high and 4.8 long.
            body.transform.localScale = new Vector3(width, height, length);
            return body;
        }

        /// <summary>The traffic light asset: its default phases, a plain colour for the pole and each lamp.</summary>
        private static TrafficLightStyle Lights()
        {
            // The asset's phase settings are left at their defaults; only the materials are set
            // here.
            var style = ScriptableObject.CreateInstance<TrafficLightStyle>();
            style.pole = Paint("Mast", Color.gray);
            style.lampOff = Paint("Aus", Color.black);
            style.red = Paint("Rot", Color.red);
            style.yellow = Paint("Gelb", Color.yellow);
            style.green = Paint("Gruen", Color.green);
            return style;
        }

        /// <summary>A plain material of one colour, in the place of the scene's art.</summary>
        private static Material Paint(string name, Color color) =>
            new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name, color = color };

        /// <summary>A sound the scene would hold, as a placeholder: one second of silence.</summary>
        private static AudioClip Silence(string name) => AudioClip.Create(name, 44100, 1, 44100, false);

        /// <summary>
        /// The field name must exist on the target's runtime type, since GetField does not find
        /// private fields of base classes. If it is not found, GetField returns null and the call
        /// throws.
        /// </summary>
        private static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
