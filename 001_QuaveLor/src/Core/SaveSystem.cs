/*
 * Saves and restores the whole city as JSON, either to named files under the persistent data
 * folder or as text for online play. Capture reads the road graph, zones, buildings, rules and
 * every optional singleton system into one SaveGame object. Apply rebuilds the scene from such an
 * object in a fixed order: terrain, character, clock and economy, roads, zones, buildings, rules,
 * the other systems, then trees, mayor and camera. Save, Load, the F5 and F9 keys and the timed
 * autosave in Update all go through Capture or Apply. While an online session is active, file
 * saving becomes a server sync, and loading, new games and disk writes are refused.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using QuaveLor.Building;
using QuaveLor.Politics;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using QuaveLor.Zoning;
using QuaveLor.World;
using QuaveLor.Player;
using QuaveLor.Cameras;
using System;
using System.Collections.Generic;

namespace QuaveLor.Core
{
    /// <summary>
    /// Stadtdesigner-Speicherstände.
    ///  * Mehrere benannte Spielstände (Speichern/Laden/Löschen)
    ///  * Auf die Festplatte geschrieben, also über das Beenden hinaus
    ///  * F5 „Schnellspeichern“, F9 „Schnellladen“
    ///  * Optionales Autosave alle X Minuten
    /// </summary>
    public class SaveSystem : MonoBehaviour
    {
        /// <summary>
        /// Slot names for the F5/F9 keys and the timer; they become file names through PathFor like
        /// any other name.
        /// </summary>
        public const string QuickSave = "Schnellspeicher";
        public const string AutoSave = "Autosave";

        /// <summary>
        /// Set in Awake, so the component that wakes last is the one other code reaches.
        /// </summary>
        public static SaveSystem Instance { get; private set; }

        /// <summary>
        /// Capture and Apply use graph, zoneMap, rules, economy, clock and buildingsRoot without a
        /// null check, so these must be assigned; mayor and buildCamera are optional.
        /// </summary>
        [SerializeField] Roads.RoadGraph graph;
        [SerializeField] ZoneMap zoneMap;
        [SerializeField] ZoningRules rules;
        [SerializeField] CityEconomy economy;
        [SerializeField] GameClock clock;
        [SerializeField] Transform buildingsRoot;
        [SerializeField] MayorController mayor;
        [SerializeField] BuildCameraController buildCamera;

        /// <summary>
        /// Apply finds building definitions by asset name, which is what Capture stores for each
        /// building, so a definition missing here makes its buildings drop out on load.
        /// </summary>
        [SerializeField]
        List<BuildingDefinition> definitions = new List<BuildingDefinition>();

        /// <summary>
        /// Road types are matched by asset name in the same way; an unknown name falls back to the
        /// type named Stadtstrasse.
        /// </summary>
        [SerializeField]
        List<RoadTypeDefinition> roadTypes = new List<RoadTypeDefinition>();

        public IReadOnlyList<BuildingDefinition> Definitions => definitions;
        public IReadOnlyList<RoadTypeDefinition> RoadTypes => roadTypes;

        /// <summary>
        /// Skips null and the same object twice; two different assets with one name can both be
        /// listed, and Apply then uses the one listed first.
        /// </summary>
        public void RegisterDefinition(BuildingDefinition def)
        {
            if (def != null && !definitions.Contains(def)) definitions.Add(def);
        }

        public void RegisterRoadType(RoadTypeDefinition type)
        {
            if (type != null && !roadTypes.Contains(type)) roadTypes.Add(type);
        }

        /// <summary>
        /// Receives the user-facing status texts for saving, loading, deleting and refusals.
        /// </summary>
        public event Action<string> Message;

        /// <summary>
        /// Save files live in a subfolder of Unity's persistent data path, so they outlast quitting
        /// the game.
        /// </summary>
        public static string Folder => System.IO.Path.Combine(Application.persistentDataPath, "Spielstaende");

        /// <summary>
        /// Deadline in unscaled seconds, so game speed and pausing through timeScale do not delay
        /// the autosave.
        /// </summary>
        float nextAutosave;
        /// <summary>
        /// A value from GameSettings wins over the inspector field; zero or less turns the autosave
        /// off in Update.
        /// </summary>
        float AutosaveMinutes =>
            GameSettings.Instance != null ? GameSettings.Data.autosaveMinutes : autosaveMinutes;
        [SerializeField] float autosaveMinutes = 5f;

        void Awake() { Instance = this; }

        void Start()
        {
            // The first deadline is at least one minute away even when autosave is off; with 5
            // minutes at unscaled time 10 it is 10 + 300 = 310.
            nextAutosave = Time.unscaledTime + Mathf.Max(1f, AutosaveMinutes) * 60f;
        }

        void Update()
        {
            // Keyboard.current is null when no keyboard device is present, so the hotkeys are
            // skipped then.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null)
            {
                // If F5 and F9 come in the same frame, the save runs first and the load then reads
                // that fresh file.
                if (kb.f5Key.wasPressedThisFrame) Save(QuickSave);
                if (kb.f9Key.wasPressedThisFrame) Load(QuickSave);
            }

            // The deadline is moved before saving, so a failed save does not retry every frame;
            // with 5 minutes, a save at 310 sets the next one to 610.
            if (AutosaveMinutes > 0f && Time.unscaledTime >= nextAutosave)
            {
                nextAutosave = Time.unscaledTime + AutosaveMinutes * 60f;
                // Quiet only hides the success text; a failure still raises its message.
                Save(AutoSave, quiet: true);
            }
        }

        // ----------------------------------------------------------------- liste

        public List<SaveSlot> ListSaves()
        {
            // A missing folder means no saves yet and yields an empty list instead of an
            // exception.
            var slots = new List<SaveSlot>();
            if (!System.IO.Directory.Exists(Folder)) return slots;

            foreach (var path in System.IO.Directory.GetFiles(Folder, "*.json"))
            {
                // The slot name is the file name, i.e. the name after PathFor cleaned it, which
                // can differ from the name given to Save.
                var slot = new SaveSlot
                {
                    Path = path,
                    Name = System.IO.Path.GetFileNameWithoutExtension(path),
                    Modified = System.IO.File.GetLastWriteTime(path),
                };
                // The shown time comes from the file's write time, not from the savedAt field
                // inside the JSON.
                slot.SavedAt = slot.Modified.ToString("dd.MM.yyyy HH:mm");
                slots.Add(slot);
            }
            // Newest first by file write time.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(slots, s => s.Modified));
        }

        public void Delete(string name)
        {
            string path = PathFor(name);
            // The message is raised even when no file existed.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            Message?.Invoke("Gelöscht: " + name);
        }

        /// <summary>
        /// Maps a slot name to a file path: each invalid file name character becomes '_',
        /// surrounding spaces are trimmed and a blank name becomes Stadt; "Neu:Stadt " gives
        /// Neu_Stadt.json.
        /// </summary>
        static string PathFor(string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return System.IO.Path.Combine(Folder, (string.IsNullOrWhiteSpace(name) ? "Stadt" : name.Trim()) + ".json");
        }

        // ----------------------------------------------------------------- neue Stadt

        // Neue Stadt: die Szene neu laden. Alle Daten sind Laufzeit-Singletons,
        // das Neuladen setzt sie zurück.
        public void NewGame()
        {
            // A shared online city can't be reset locally.
            if (Online.OnlineSession.Active)
            {
                Message?.Invoke("Im Online-Spiel nicht möglich.");
                return;
            }

            // Reloading the active scene by build index throws away all runtime state, which is
            // how a fresh city comes about.
            UnityEngine.SceneManagement.SceneManager.LoadScene(
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        }

        // ----------------------------------------------------------------- von/nach einer Stadt-ID (Online)
        //
        // Die Stadt als Text, damit der gemeinsam geteilte Stand zwischen den
        // Spielern wandern kann.

        public string CaptureJson(string name) => JsonUtility.ToJson(Capture(name));
        public void ApplyJson(string json) => Apply(JsonUtility.FromJson<SaveGame>(json));

        // ----------------------------------------------------------------- speichern

        public bool Save(string name, bool quiet = false)
        {
            // Online-Spiel: die Stadt liegt auf dem Server, nicht auf der Platte.
            if (Online.OnlineSession.Active)
            {
                // The save name is not used here, and true is returned without knowing how the
                // sync ends.
                Online.OnlineSession.SyncNow(quiet);
                return true;
            }

            // Any exception from capturing or writing is logged and reported, and the result is
            // false.
            try
            {
                SaveGame data = Capture(name);
                // Creating an existing folder does nothing, so this is safe to repeat on each
                // save.
                System.IO.Directory.CreateDirectory(Folder);
                // Written pretty-printed; an existing file of the same name is replaced.
                System.IO.File.WriteAllText(PathFor(name), JsonUtility.ToJson(data, true));
                if (!quiet) Message?.Invoke("Gespeichert: " + name);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Message?.Invoke("Speichern fehlgeschlagen: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the snapshot from live scene state; the string fields for types and definitions
        /// hold asset names, which Apply looks up again.
        /// </summary>
        SaveGame Capture(string name)
        {
            // savedAt is local time, formatted like the slot list.
            SaveGame data = new SaveGame
            {
                name = name,
                savedAt = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                clock = new ClockState
                {
                    day = clock.Day, month = clock.Month, year = clock.Year,
                    speed = clock.Speed, timeOfDay = clock.TimeOfDay, elapsedDays = clock.ElapsedDays,
                },
                economy = new EconomyState
                {
                    money = economy.Money,
                    residentialTax = economy.ResidentialTax,
                    commercialTax = economy.CommercialTax,
                    industrialTax = economy.IndustrialTax,
                    roadMaintenance = economy.RoadMaintenance,
                    loans = economy.CaptureLoans(),
                },
                nextRoadId = graph.NextId,
            };

            // Nodes and segments keep their ids, so segments, crosswalks and buildings can refer
            // to them after loading.
            foreach (var n in graph.Nodes)
                data.nodes.Add(new NodeState { id = n.id, position = n.position, elevation = n.elevation });

            // A segment without a type is stored with an empty name, which Apply replaces by the
            // fallback type.
            foreach (var s in graph.Segments)
                data.segments.Add(new SegmentState
                {
                    id = s.id,
                    a = s.a, b = s.b,
                    control = s.control,
                    type = s.type != null ? s.type.name : "",
                    condition = s.condition,
                });

            foreach (var c in graph.Crosswalks)
                data.crosswalks.Add(new CrosswalkState { segment = c.segment, distance = c.distance, manual = c.manual });

            // Only zoned cells are stored; unzoned cells stay unzoned because Apply imports just
            // this list.
            foreach (var cell in zoneMap.All)
            {
                if (cell.Zone == ZoneType.Keine) continue;
                // The zone is stored as a byte, so the enum values must fit in a byte and keep
                // their numbers between versions.
                data.zones.Add(new ZoneState { center = cell.Center, zone = (byte)cell.Zone });
            }

            // Without includeInactive, deactivated buildings are not found and so are not saved.
            foreach (var b in buildingsRoot.GetComponentsInChildren<PlacedBuilding>())
            {
                // A building without a definition could not be rebuilt, so it is left out.
                if (b.Definition == null) continue;
                var site = b.GetComponent<ConstructionSite>();
                // A building without a construction site is stored with full progress 1.
                data.buildings.Add(new BuildingState
                {
                    definition = b.Definition.name,
                    position = b.transform.position,
                    yaw = b.transform.eulerAngles.y,
                    grown = b.Grown,
                    complete = b.IsComplete,
                    constructionProgress = site != null ? site.Progress : 1f,
                    roadSegment = b.RoadSegmentId,
                    goods = b.GoodsStock,
                    occupants = b.Occupants,
                    growth = b.Growth,
                    condition = b.Condition,
                });
            }

            // Rules are stored by list position only; Apply writes them back by index, so the
            // order of rules in ZoningRules must stay the same.
            foreach (var r in rules.DistanceRules)
                data.distanceRules.Add(new RuleState { enabled = r.enabled, radius = r.radius });
            foreach (var r in rules.ZoneRequirements)
                data.zoneRequirements.Add(r.enabled);

            // Politics returns its three parts as one tuple; without the system these fields keep
            // their default values.
            if (PoliticsSystem.Instance != null)
            {
                var (policies, election, ousted) = PoliticsSystem.Instance.Capture();
                data.policies = policies;
                data.nextElection = election;
                data.ousted = ousted;
            }
            // Each optional system is saved only if its singleton exists; otherwise the field is
            // null and Apply hands that null to the Restore method.
            data.transit = TransitSystem.Instance != null ? TransitSystem.Instance.Capture() : null;
            data.weather = WeatherSystem.Instance != null ? WeatherSystem.Instance.Capture() : null;
            data.powerLines = PowerGrid.Instance != null ? PowerGrid.Instance.Capture() : null;
            data.season = SeasonSystem.Instance != null ? SeasonSystem.Instance.Capture() : null;
            data.culture = CultureSystem.Instance != null ? CultureSystem.Instance.Capture() : null;
            data.research = ResearchSystem.Instance != null ? ResearchSystem.Instance.Capture() : null;
            data.production = QuaveLor.Goods.ProductionSystem.Instance != null
                ? QuaveLor.Goods.ProductionSystem.Instance.Capture() : null;
            data.council = QuaveLor.Politics.CouncilSystem.Instance != null
                ? QuaveLor.Politics.CouncilSystem.Instance.Capture() : null;
            data.media = QuaveLor.Politics.MediaSystem.Instance != null
                ? QuaveLor.Politics.MediaSystem.Instance.Capture() : null;
            data.campaign = QuaveLor.Politics.CampaignSystem.Instance != null
                ? QuaveLor.Politics.CampaignSystem.Instance.Capture() : null;
            data.referendum = QuaveLor.Politics.ReferendumSystem.Instance != null
                ? QuaveLor.Politics.ReferendumSystem.Instance.Capture() : null;
            // The utility network is found by a scene search rather than through a static
            // Instance.
            var utilities = UnityEngine.Object.FindAnyObjectByType<QuaveLor.Utilities.UtilityNetwork>();
            data.storage = utilities != null ? utilities.CaptureStorage() : null;
            data.milestones = MilestoneSystem.Instance != null ? MilestoneSystem.Instance.Capture() : null;
            data.unlocks = UnlockManager.Instance != null ? UnlockManager.Instance.Capture() : null;
            data.party = QuaveLor.Politics.PartySystem.Instance != null
                ? QuaveLor.Politics.PartySystem.Instance.Capture() : null;
            data.weatherEffects = QuaveLor.World.WeatherEffects.Instance != null
                ? QuaveLor.World.WeatherEffects.Instance.Capture() : null;
            data.damage = QuaveLor.Building.DamageSystem.Instance != null
                ? QuaveLor.Building.DamageSystem.Instance.Capture() : null;
            data.neighborhoods = QuaveLor.World.NeighborhoodSystem.Instance != null
                ? QuaveLor.World.NeighborhoodSystem.Instance.Capture() : null;
            data.people = QuaveLor.Citizens.CitizenSystem.Instance != null
                ? QuaveLor.Citizens.CitizenSystem.Instance.Capture() : null;
            data.lifeCycle = QuaveLor.Citizens.LifeCycleSystem.Instance != null
                ? QuaveLor.Citizens.LifeCycleSystem.Instance.Capture() : null;
            data.career = QuaveLor.Citizens.CareerSystem.Instance != null
                ? QuaveLor.Citizens.CareerSystem.Instance.Capture() : null;
            // Das Gelände der Welt.
            data.map = QuaveLor.World.MapGenerator.Current;

            // Only the scenario id is stored, through CaptureId.
            data.scenario = ScenarioSystem.Instance != null ? ScenarioSystem.Instance.CaptureId() : null;

            // Welche Mods die Stadt braucht (mit Version).
            data.mods = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(QuaveLor.Modding.ModManager.Mods, m => m.Active),
                m => m.Id + "@" + m.Manifest.version));

            // Charakter und Partei
            data.character = GameStart.CharacterChosen ? GameStart.Character : null;
            // Ruling party and candidate are read only when politics exists and are restored last
            // by RestoreGovernment.
            if (PoliticsSystem.Instance != null)
            {
                data.rulingParty = PoliticsSystem.Instance.RulingParty;
                data.candidate = PoliticsSystem.Instance.Candidate;
            }

            // Das eigene Leben des Bürgermeisters.
            data.mayor = new MayorSave
            {
                life = MayorLife.Instance != null ? MayorLife.Instance.Capture() : null,
                furniture = MayorHome.Instance != null ? MayorHome.Instance.Capture()
                          : new List<MayorHome.LayoutState>(),
                properties = QuaveLor.Citizens.LandlordSystem.Instance != null
                    ? QuaveLor.Citizens.LandlordSystem.Instance.Capture()
                    : new List<QuaveLor.Citizens.LandlordSystem.OwnedState>(),
            };

            // Without a mayor the position stays at the zero vector, which Apply reads as no
            // stored position.
            if (mayor != null)
            {
                data.mayorPosition = mayor.transform.position;
                data.mayorYaw = mayor.transform.eulerAngles.y;
            }
            if (buildCamera != null) data.cameraFocus = buildCamera.Focus;

            return data;
        }

        // ----------------------------------------------------------------- laden

        public bool Load(string name)
        {
            // Online-Spiel: es ist die Stadt des Servers, nicht irgendein lokaler
            // Stand.
            if (Online.OnlineSession.Active)
            {
                // Online, the server's state is the only one, so local files are not loaded.
                Message?.Invoke("Im Online-Spiel gibt es nur den Spielstand auf dem Server.");
                return false;
            }

            string path = PathFor(name);
            // PathFor cleans the name, so "Neu:Stadt" finds Neu_Stadt.json.
            if (!System.IO.File.Exists(path))
            {
                Message?.Invoke("Kein Spielstand „" + name + "“ gefunden");
                return false;
            }

            try
            {
                string json = System.IO.File.ReadAllText(path);
                // Apply runs before the mod check, so a city with missing mods still loads and
                // only the message reports it.
                SaveGame data = JsonUtility.FromJson<SaveGame>(json);
                Apply(data);

                // Mods, die fehlen oder nicht aktiv sind, werden gemeldet.
                var missing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(data.mods ?? new List<string>(),
                        m => m.Split('@')[0]),
                    id => { var mod = QuaveLor.Modding.ModManager.Find(id); return mod == null || !mod.Active; }));
                Message?.Invoke(missing.Count == 0
                    ? "Geladen: " + name
                    : "Geladen: " + name + " – es fehlen Mods: " + string.Join(", ", missing)
                      + " (ihre Inhalte wurden übersprungen)");
                // Any exception while reading, parsing or applying ends in false, and the scene
                // may then be left partly rebuilt.
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Message?.Invoke("Laden fehlgeschlagen: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Replaces the current city with the snapshot, working in an order where each step needs
        /// what the earlier ones built.
        /// </summary>
        void Apply(SaveGame data)
        {
            // GroupBy and First keep one definition per name, so equal names don't make
            // ToDictionary throw; the first one listed wins.
            var defByName = System.Linq.Enumerable.ToDictionary(
                System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Where(definitions, d => d != null), d => d.name),
                g => g.Key, g => System.Linq.Enumerable.First(g));

            var typeByName = System.Linq.Enumerable.ToDictionary(
                System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Where(roadTypes, t => t != null), t => t.name),
                g => g.Key, g => System.Linq.Enumerable.First(g));

            // Zuerst alle bestehenden Gebäude weg.
            foreach (var b in buildingsRoot.GetComponentsInChildren<PlacedBuilding>())
            {
                // Destroy only takes effect at the end of the frame, so the old buildings are
                // deactivated first; searches later in this method, such as ClearBlockedTrees,
                // pass over inactive buildings.
                b.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(b.gameObject);
            }

            // Das Gelände neu erzeugen, bevor irgendetwas darauf berechnet wird –
            // aber nur, wenn die aktuelle Welt wirklich eine andere ist.
            if (data.map != null &&
                (QuaveLor.World.MapGenerator.Current == null ||
                 JsonUtility.ToJson(QuaveLor.World.MapGenerator.Current) != JsonUtility.ToJson(data.map)))
                QuaveLor.World.MapGenerator.ApplyNow(data.map);

            // Der Charakter zuerst, bevor irgendetwas fragt, wie die Partei
            // heißt. Alte Stände haben keinen.
            if (data.character != null)
            {
                // A save without a character leaves the current choice in place.
                GameStart.Character = data.character;
                GameStart.CharacterChosen = true;
            }

            // The speed is not passed here; it is set at the very end of Apply.
            clock.Restore(data.clock.day, data.clock.month, data.clock.year, data.clock.timeOfDay, data.clock.elapsedDays);
            // Loans are restored separately from the money and tax values.
            economy.Restore(data.economy.money, data.economy.residentialTax, data.economy.commercialTax, data.economy.industrialTax, data.economy.roadMaintenance);
            economy.RestoreLoans(data.economy.loans);

            // Straßen als Knoten + Abschnitte
            var nodes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(data.nodes, n =>
                new RoadNode { id = n.id, position = n.position, elevation = n.elevation }));

            var segments = new List<RoadSegment>();
            foreach (var s in data.segments)
            {
                // A null type name is looked up as empty text; if no type matches, the
                // Stadtstrasse type is used, and if that is missing too the segment has no type
                // and the warning says so.
                typeByName.TryGetValue(s.type ?? "", out var type);
                if (type == null)
                {
                    typeByName.TryGetValue("Stadtstrasse", out type);
                    Debug.LogWarning("[QuaveLor] Unbekannter Straßentyp „" + s.type + "“ im Spielstand – ersetzt durch " + (type != null ? type.name : "nichts"));
                }
                segments.Add(new RoadSegment
                {
                    id = s.id, a = s.a, b = s.b, control = s.control, type = type,
                    condition = s.condition,
                });
            }

            // Crosswalks keep the id of their segment, so they have to be imported together with
            // the segments.
            var crosswalks = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(data.crosswalks,
                c => new Crosswalk { segment = c.segment, distance = c.distance, manual = c.manual }));

            // The stored next id is handed over with the graph, matching graph.NextId at capture
            // time.
            graph.Import(nodes, segments, crosswalks, data.nextRoadId);

            // Zonen
            zoneMap.Import(System.Linq.Enumerable.Select(data.zones, z =>
                (z.center, (ZoneType)z.zone)));

            // Physik vor und nach dem Aufbau der Gebäude abgleichen.
            UnityEngine.Physics.SyncTransforms();

            int missing = 0;
            // Gebäude bekommen ihren Zustand und ihre Abschnitts-Kennung zurück.
            foreach (var bs in data.buildings)
            {
                // A building whose definition name is unknown is counted and skipped; the rest of
                // the city still loads.
                if (!defByName.TryGetValue(bs.definition ?? "", out var def)) { missing++; continue; }

                var go = BuildingFactory.Create(def, buildingsRoot, asGhost: false);
                // Only the yaw is stored, so buildings come back upright.
                go.transform.SetPositionAndRotation(bs.position, Quaternion.Euler(0f, bs.yaw, 0f));

                var placed = go.GetComponent<PlacedBuilding>();
                placed.Grown = bs.grown;
                placed.RoadSegmentId = bs.roadSegment;
                placed.GoodsStock = bs.goods;
                placed.Occupants = bs.occupants;
                placed.Growth = bs.growth;
                placed.Condition = bs.condition;
                // Bind runs after every stored value is set, so it sees the loaded state.
                placed.Bind();
                // An unfinished building gets a new construction site set to its stored progress;
                // Begin may return null, and then the progress is not set.
                if (!bs.complete)
                {
                    var s = ConstructionSite.Begin(placed);
                    if (s != null) s.SetProgress(bs.constructionProgress);
                }
            }

            if (missing > 0)
                Debug.LogWarning($"[QuaveLor] {missing} Gebäude im Spielstand haben keine Definition mehr");

            // Synced again so later physics queries see the newly placed buildings.
            UnityEngine.Physics.SyncTransforms();

            // Regeln
            for (int i = 0; i < data.distanceRules.Count && i < rules.DistanceRules.Count; i++)
            {
                rules.DistanceRules[i].enabled = data.distanceRules[i].enabled;
                rules.DistanceRules[i].radius = data.distanceRules[i].radius;
            }
            for (int i = 0; i < data.zoneRequirements.Count && i < rules.ZoneRequirements.Count; i++)
                rules.ZoneRequirements[i].enabled = data.zoneRequirements[i];
            // Listeners hear about the rule changes once, after all values are written.
            rules.NotifyChanged();

            // Systems that are absent are skipped; present ones receive whatever the save holds,
            // including null from older saves.
            PoliticsSystem.Instance?.Restore(data.policies, data.nextElection, data.ousted);
            TransitSystem.Instance?.Restore(data.transit);
            WeatherSystem.Instance?.Restore(data.weather);
            PowerGrid.Instance?.Restore(data.powerLines);
            SeasonSystem.Instance?.Restore(data.season);
            CultureSystem.Instance?.Restore(data.culture);
            ResearchSystem.Instance?.Restore(data.research);
            QuaveLor.Goods.ProductionSystem.Instance?.Restore(data.production);
            QuaveLor.Politics.CouncilSystem.Instance?.Restore(data.council);
            QuaveLor.Politics.MediaSystem.Instance?.Restore(data.media);
            QuaveLor.Politics.CampaignSystem.Instance?.Restore(data.campaign);
            QuaveLor.Politics.ReferendumSystem.Instance?.Restore(data.referendum);
            var utilities = UnityEngine.Object.FindAnyObjectByType<QuaveLor.Utilities.UtilityNetwork>();
            if (utilities != null) utilities.RestoreStorage(data.storage);
            // Stände ohne Meilensteine: die Meilensteine werden nachgeholt.
            if (MilestoneSystem.Instance != null)
            {
                // Older saves without milestone data have them worked out again from the loaded
                // city through CatchUp.
                if (data.milestones != null) MilestoneSystem.Instance.Restore(data.milestones);
                else MilestoneSystem.Instance.CatchUp();
            }
            UnlockManager.Instance?.Restore(data.unlocks);
            QuaveLor.Politics.PartySystem.Instance?.Restore(data.party);
            QuaveLor.World.WeatherEffects.Instance?.Restore(data.weatherEffects);
            QuaveLor.Building.DamageSystem.Instance?.Restore(data.damage);
            QuaveLor.World.NeighborhoodSystem.Instance?.Restore(data.neighborhoods);
            QuaveLor.Citizens.CitizenSystem.Instance?.Restore(data.people);
            QuaveLor.Citizens.LifeCycleSystem.Instance?.Restore(data.lifeCycle);
            QuaveLor.Citizens.CareerSystem.Instance?.Restore(data.career);
            ScenarioSystem.Instance?.Restore(data.scenario);
            // The government comes after the party, council and other political systems.
            QuaveLor.Politics.PoliticsSystem.Instance?.RestoreGovernment(data.rulingParty, data.candidate);

            // Das eigene Leben des Bürgermeisters. Ältere Stände tragen nichts dergleichen.
            if (data.mayor != null)
            {
                // Skipped for older saves without mayor data, leaving these systems as they were.
                QuaveLor.Citizens.LandlordSystem.Instance?.Restore(data.mayor.properties);
                QuaveLor.Player.MayorHome.Instance?.Restore(data.mayor.furniture);
                QuaveLor.Player.MayorLife.Instance?.Restore(data.mayor.life);
            }

            // Runs after roads and buildings exist, because trees are tested against them.
            ClearBlockedTrees();

            // A zero vector means no stored position, so the mayor stays where he is.
            if (mayor != null && data.mayorPosition != Vector3.zero)
            {
                mayor.Teleport(data.mayorPosition);
                mayor.transform.rotation = Quaternion.Euler(0f, data.mayorYaw, 0f);
            }
            // snap moves the camera at once to the stored focus.
            if (buildCamera != null) buildCamera.SetFocus(data.cameraFocus, snap: true);

            // The clock speed is set only after everything else is restored.
            clock.SetSpeed(data.clock.speed);
            CityStats.NotifyChanged();
            // Stats are marked changed and then flushed at once, so the UI reflects the loaded
            // city right away.
            CityStats.Flush();
        }

        // Entfernt Bäume, die auf einer Straße oder in einem Gebäude stehen.
        void ClearBlockedTrees()
        {
            // The forest is found by its scene path; if it is missing, nothing happens. Only its
            // direct children count as trees.
            var forest = UnityEngine.GameObject.Find("Stadtkern/Baeume");
            if (forest == null) return;

            var removed = new List<UnityEngine.GameObject>();
            foreach (UnityEngine.Transform tree in forest.transform)
            {
                var pos = tree.position;
                bool blocked = false;

                // The flat bounds of each curve are a quick first test; the exact distance is
                // measured only when the tree lies inside them.
                foreach (var segment in graph.Segments)
                {
                    var curve = graph.CurveOf(segment);
                    float width = RoadGraph.Width(segment);
                    if (!curve.FlatBounds(width).Contains(RoadCurve.Flat(pos))) continue;
                    curve.ClosestT(pos, out float d);
                    // A tree within half the road width plus 1.5 of the curve is blocked; width 8
                    // gives 4 + 1.5 = 5.5.
                    if (d < width * 0.5f + 1.5f) { blocked = true; break; }
                }

                if (!blocked)
                {
                    // Checked only when no road blocks the tree.
                    foreach (var b in CityStats.Buildings)
                    {
                        // Inactive buildings, such as the old ones just deactivated, are ignored.
                        if (b == null || !b.gameObject.activeInHierarchy) continue;
                        // The tree position goes into the building's local space, where
                        // LocalHalfSize.x applies to x and its y to the local z axis.
                        var local = b.transform.InverseTransformPoint(pos);
                        var half = b.LocalHalfSize;
                        // One unit of margin on each side: with half size (4, 6) a tree at local x
                        // 4.5 is inside, because 4.5 < 5.
                        if (Mathf.Abs(local.x) < half.x + 1f && Mathf.Abs(local.z) < half.y + 1f)
                        { blocked = true; break; }
                    }
                }

                // Trees are collected first and destroyed later, so the loop does not change the
                // children it is walking through.
                if (blocked) removed.Add(tree.gameObject);
            }

            foreach (var tree in removed) Destroy(tree);
        }
    }
}
