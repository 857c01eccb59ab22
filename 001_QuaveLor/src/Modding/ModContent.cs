/*
 * Turns JSON files and code calls from mods into changes to building and road type definitions.
 * Mods queue requests, either from their buildings/, roads/ and tweaks.json files or from code.
 * ApplyToCity replays the whole queue each time the city loads. Each replay first restores the
 * tweaked originals from snapshots and destroys the clones and textures made last time, so changes
 * never stack. Apply maps JSON fields onto a definition by reflection. Colors become material
 * copies, asset names are loaded from files or bundles, and every other value goes through
 * JsonUtility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.UI;
using QuaveLor.Zoning;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace QuaveLor.Modding
{
    /// <summary>
    /// Daten-Mods: neue Gebäudearten und Änderungen an vorhandenen, ohne ein
    /// einziges Skript – einfach als JSON.
    ///
    /// tweaks.json ändert das ORIGINAL. Dessen Stand vor den Mods wird einmal
    /// gesichert und bei jeder Runde wiederhergestellt.
    /// </summary>
    public static class ModContent
    {
        private enum Kind { Building, Road }

        /// <summary>
        /// One queued change: either a new type cloned from BaseName and named by Id, or, with
        /// Tweak set, a change to the BaseName object itself. Json and the callbacks may each be
        /// null.
        /// </summary>
        private class Request
        {
            public InstalledMod Mod;
            public Kind Kind;
            public string Id;                       // eigener Name (nur Neues)
            public string BaseName;                 // Vorlage / geändertes Original
            public JObject Json;
            public Action<BuildingDefinition> ConfigureBuilding;
            public Action<RoadTypeDefinition> ConfigureRoad;
            public bool Tweak;                      // ändert das Original
            public bool FromData;                   // aus den JSON-Dateien: wird neu eingelesen
        }

        /// <summary>
        /// Persists across ApplyToCity runs and is replayed in insertion order each time. Later
        /// requests can therefore use types created by earlier ones as their base.
        /// </summary>
        private static readonly List<Request> requests = new List<Request>();
        /// <summary>
        /// Clones made in the last ApplyToCity; they are destroyed at the start of the next run.
        /// </summary>
        private static readonly List<ScriptableObject> created = new List<ScriptableObject>();
        /// <summary>
        /// Textures loaded from image files for JSON fields; they are destroyed and reloaded on
        /// every ApplyToCity.
        /// </summary>
        private static readonly List<Texture2D> loadedTextures = new List<Texture2D>();
        /// <summary>
        /// Maps each tweaked original to its JsonUtility state before the first mod change in the
        /// current run; cleared after every restore.
        /// </summary>
        private static readonly Dictionary<ScriptableObject, string> snapshots = new Dictionary<ScriptableObject, string>();
        /// <summary>
        /// Bundles are cached per mod, so each bundle file of a mod is tried once; one that fails
        /// to load is not retried while the cached list stands.
        /// </summary>
        private static readonly Dictionary<InstalledMod, List<AssetBundle>> bundles =
            new Dictionary<InstalledMod, List<AssetBundle>>();

        // ---- Namen -------------------------------------------------------

        public static string QualifiedName(InstalledMod mod, string id) => mod.Manifest.id + "." + id;

        /// <summary>
        /// Data files pass a null callback; code mods can pass one that runs after the JSON has
        /// been applied to the clone.
        /// </summary>
        public static void QueueBuilding(InstalledMod mod, string id, string baseName,
            JObject json, Action<BuildingDefinition> configure)
            => requests.Add(new Request { Mod = mod, Kind = Kind.Building, Id = id,
                                          BaseName = baseName, Json = json, ConfigureBuilding = configure });

        public static void QueueRoadType(InstalledMod mod, string id, string baseName,
            JObject json, Action<RoadTypeDefinition> configure)
            => requests.Add(new Request { Mod = mod, Kind = Kind.Road, Id = id,
                                          BaseName = baseName, Json = json, ConfigureRoad = configure });

        /// <summary>
        /// A tweak has no Id, so error messages for it fall back to BaseName.
        /// </summary>
        public static void QueueTweak(InstalledMod mod, string name, JObject json,
            Action<BuildingDefinition> change)
            => requests.Add(new Request { Mod = mod, Kind = Kind.Building, BaseName = name,
                                          Json = json, ConfigureBuilding = change, Tweak = true });

        /// <summary>
        /// Road tweaks only come from tweaks.json, so they carry no callback.
        /// </summary>
        private static void QueueRoadTweak(InstalledMod mod, string name, JObject json)
            => requests.Add(new Request { Mod = mod, Kind = Kind.Road, BaseName = name,
                                          Json = json, Tweak = true });

        /// <summary>
        /// With dataOnly, only requests read from the mod's files are dropped. Requests queued by
        /// code survive, and the files can be re-read without losing them.
        /// </summary>
        public static void Forget(InstalledMod mod, bool dataOnly = false)
            => requests.RemoveAll(r => r.Mod == mod && (!dataOnly || r.FromData));

        // ---- Dateien des Mods einlesen -----------------------------------

        /// <summary>Liest buildings/, roads/ und tweaks.json des Mods.</summary>
        public static void ReadDataFiles(InstalledMod mod)
        {
            // Marks everything queued during the read as FromData, even when a file throws
            // halfway. Forget(mod, true) can then drop partial results.
            int start = requests.Count;
            try { ReadDataFilesInner(mod); }
            finally
            {
                for (int i = start; i < requests.Count; i++) requests[i].FromData = true;
            }
        }

        private static void ReadDataFilesInner(InstalledMod mod)
        {
            // Buildings are queued before roads, and files in ordinal name order, so the queue and
            // therefore the apply order is the same on every read.
            foreach ((string folder, Kind kind) in new[] {
                ("buildings", Kind.Building), ("roads", Kind.Road) })
            {
                string dir = Path.Combine(mod.Folder, folder);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    JObject json = JObject.Parse(File.ReadAllText(file));
                    // Without an "id" the file name is used: buildings/Villa.json becomes "Villa".
                    // A file name with spaces fails the check below.
                    string id = (string)json["id"] ?? Path.GetFileNameWithoutExtension(file);
                    string baseName = (string)json["base"];
                    if (string.IsNullOrEmpty(baseName))
                        throw new FormatException(folder + "/" + Path.GetFileName(file) + ": „base“ fehlt (Vorlage, z. B. „Einfamilienhaus“)");
                    // Ids are 1 to 40 letters, digits, underscores or hyphens, which keeps the
                    // qualified name "modid.id" unambiguous enough for lookups.
                    if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,40}$"))
                        throw new FormatException(folder + "/" + Path.GetFileName(file) + ": ungültige id „" + id + "“");
                    if (kind == Kind.Building) QueueBuilding(mod, id, baseName, json, null);
                    else QueueRoadType(mod, id, baseName, json, null);
                }
            }
            // ganz am Schluss: sie ändern, was die eigenen Inhalte gerade schaffen
            string tw = Path.Combine(mod.Folder, "tweaks.json");
            // tweaks.json is queued after the mod's new types. Tweaks can target those types by
            // their qualified names because they exist by the time the tweak runs.
            if (!File.Exists(tw)) return;
            JObject tweaks = JObject.Parse(File.ReadAllText(tw));
            // A value that is not a JSON object becomes a null Json. ApplyToCity then skips Apply
            // for it, and the original is only snapshotted.
            if (tweaks["buildings"] is JObject buildings)
                foreach (JProperty prop in buildings.Properties())
                    QueueTweak(mod, prop.Name, prop.Value as JObject, null);
            if (tweaks["roads"] is JObject roads)
                foreach (JProperty prop in roads.Properties())
                    QueueRoadTweak(mod, prop.Name, prop.Value as JObject);
        }

        // ---- In die Stadt geladen ----------------------------------------

        /// <summary>Baut alles um, was die Inhalte der Mods vorhaben.</summary>
        public static void ApplyToCity()
        {
            // Restoring first means every run starts from the pre-mod originals; otherwise a tweak
            // such as a price change would apply again on each city load.
            RestoreTweaks();
            foreach (ScriptableObject so in created) if (so != null) UnityEngine.Object.Destroy(so);
            foreach (Texture2D tex in loadedTextures) if (tex != null) UnityEngine.Object.Destroy(tex);
            created.Clear();
            loadedTextures.Clear();
            buildingByName.Clear();
            roadByName.Clear();

            // Without a SaveSystem nothing is applied, although the previous run's clones and
            // tweaks have already been undone above.
            SaveSystem save = SaveSystem.Instance != null ? SaveSystem.Instance : UnityEngine.Object.FindAnyObjectByType<SaveSystem>();
            if (save == null) return;
            foreach (BuildingDefinition def in save.Definitions)
                if (def != null) buildingByName[def.name] = def;
            foreach (RoadTypeDefinition rt in save.RoadTypes)
                if (rt != null) roadByName[rt.name] = rt;
            BuildMenu menu = UnityEngine.Object.FindAnyObjectByType<BuildMenu>();
            ZoneGrowth growth = UnityEngine.Object.FindAnyObjectByType<ZoneGrowth>();

            // Iterates a copy so that a callback queuing more requests does not break the loop;
            // those new requests take effect on the next run.
            foreach (Request req in requests.ToList())
            {
                // Requests of inactive mods stay queued, so re-enabling a mod needs no re-read.
                if (!req.Mod.Active) continue;
                try
                {
                    if (req.Kind == Kind.Building)
                    {
                        // The lookup also sees clones registered earlier in this same loop, so a
                        // new type can be based on another mod's type by its qualified name.
                        if (!buildingByName.TryGetValue(req.BaseName ?? "", out BuildingDefinition baseDef))
                            throw new Exception("Gebäudeart „" + req.BaseName + "“ gibt es nicht");
                        BuildingDefinition target;
                        if (req.Tweak)
                        {
                            // Only the first tweak of an original in a run takes a snapshot, so
                            // restoring always returns to the state before any mod touched it.
                            Snapshot(baseDef);
                            target = baseDef;                 // das ORIGINAL ändern
                        }
                        else
                        {
                            // Clones are named "modid.id", for example "stadtplus.Villa" for mod
                            // "stadtplus" and id "Villa", so equal ids from different mods do not
                            // collide.
                            target = UnityEngine.Object.Instantiate(baseDef);
                            target.name = QualifiedName(req.Mod, req.Id);
                            // Reads Role from the base after cloning; this line only acts when the
                            // clone's role is Keine.
                            if (target.role == BuildingRole.Keine) target.role = baseDef.Role;
                            created.Add(target);
                        }
                        // JSON first, callback second: a code mod's callback sees the JSON values
                        // and can override them.
                        if (req.Json != null) Apply(req.Mod, target, req.Json);
                        req.ConfigureBuilding?.Invoke(target);
                        // A tweaked original is already registered everywhere; only new types need
                        // registering with the save system, build menu and zone growth.
                        if (!req.Tweak)
                        {
                            buildingByName[target.name] = target;
                            save.RegisterDefinition(target);
                            if (menu != null) menu.RegisterDefinition(target);
                            if (growth != null) growth.RegisterDefinition(target);
                        }
                    }
                    else
                    {
                        if (!roadByName.TryGetValue(req.BaseName ?? "", out RoadTypeDefinition baseType))
                            throw new Exception("Straßentyp „" + req.BaseName + "“ gibt es nicht");
                        RoadTypeDefinition target;
                        if (req.Tweak)
                        {
                            Snapshot(baseType);
                            target = baseType;
                        }
                        else
                        {
                            target = UnityEngine.Object.Instantiate(baseType);
                            target.name = QualifiedName(req.Mod, req.Id);
                            created.Add(target);
                        }
                        if (req.Json != null) Apply(req.Mod, target, req.Json);
                        req.ConfigureRoad?.Invoke(target);
                        if (!req.Tweak)
                        {
                            roadByName[target.name] = target;
                            save.RegisterRoadType(target);
                            if (menu != null) menu.RegisterRoadType(target);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reported as a warning only (disable false): the mod stays active and its
                    // other requests still run.
                    ModManager.Fail(req.Mod, (req.Tweak ? "Änderung an" : "Neue Art") + " „" + (req.Id ?? req.BaseName) + "“: " + ex.Message, ex, false);
                }
            }
        }

        // Einmal sichern, wie das Original vor den Mods aussah; RestoreTweaks
        // dreht es bei jeder Runde darauf zurück.
        private static void Snapshot(ScriptableObject so)
        {
            // JsonUtility captures the serialized fields, which are exactly what RestoreTweaks
            // overwrites back.
            if (!snapshots.ContainsKey(so)) snapshots[so] = JsonUtility.ToJson(so);
        }

        public static void RestoreTweaks()
        {
            // Objects destroyed since the snapshot compare equal to null in Unity and are skipped.
            // Clearing afterwards lets the next run snapshot afresh.
            foreach (var kv in snapshots)
                if (kv.Key != null) JsonUtility.FromJsonOverwrite(kv.Value, kv.Key);
            snapshots.Clear();
        }

        // Nach Name – einmal nachsehen statt bei jedem Laden eine Runde durch alle
        // definitions zu laufen.
        private static readonly Dictionary<string, BuildingDefinition> buildingByName = new Dictionary<string, BuildingDefinition>();
        /// <summary>
        /// Rebuilt from the save system on every ApplyToCity, then extended with each clone as it
        /// is registered.
        /// </summary>
        private static readonly Dictionary<string, RoadTypeDefinition> roadByName = new Dictionary<string, RoadTypeDefinition>();

        /// <summary>Gebäudeart nach ihrem Namen (neue Arten unter ihrem voll qualifizierten Namen).
        /// Für Code-Mods.</summary>
        public static BuildingDefinition FindBuilding(string name)
            => name != null && buildingByName.TryGetValue(name, out BuildingDefinition d) ? d : null;

        /// <summary>
        /// A null name gives null rather than a dictionary exception.
        /// </summary>
        public static RoadTypeDefinition FindRoadType(string name)
            => name != null && roadByName.TryGetValue(name, out RoadTypeDefinition d) ? d : null;

        /// <summary>Alle bekannten Gebäudearten – für Code-Mods, die nicht
        /// genau eine nehmen wollen, sondern alle passenden.</summary>
        public static IReadOnlyList<BuildingDefinition> AllBuildings() => buildingByName.Values.ToList();

        // ---- JSON in eine Spielart ---------------------------------------

        // Was nur Mods brauchen, nicht auf dem SO steht
        private static readonly HashSet<string> MetaKeys =
            new HashSet<string> { "id", "base", "$schema", "comment" };

        // Farben: ein Wert im Bauteil (Material) statt eines am Gebäude –
        // „wallColor" färbt die Wände, „wallMaterial" nähme ein fertiges Material.
        private static readonly Dictionary<string, string> TintKeys = new Dictionary<string, string>
        {
            ["wallColor"] = "wallMaterial",
            ["roofColor"] = "roofMaterial",
            ["groundColor"] = "groundMaterial",
            ["trimColor"] = "trimMaterial",
            ["surfaceColor"] = "surface",
        };

        /// <summary>
        /// Builds the wording used in error messages; any other type falls back to its class name.
        /// </summary>
        private static string Describe(Type t) => t == typeof(BuildingDefinition) ? "Gebäuden" :
            t == typeof(RoadTypeDefinition) ? "Straßentypen" : t.Name;

        /// <summary>
        /// Routes each JSON property one of three ways: tint keys make a recolored material copy,
        /// Unity object fields are loaded by asset name, and everything else is collected in rest
        /// and written with one JsonUtility call. For {"wallColor": "#FF0000"}, wallMaterial is
        /// copied and the copy's color set to red.
        /// </summary>
        private static void Apply(InstalledMod mod, ScriptableObject target, JObject json)
        {
            Type type = target.GetType();
            var rest = new JObject();
            foreach (JProperty prop in json.Properties())
            {
                if (MetaKeys.Contains(prop.Name)) continue;
                if (TintKeys.TryGetValue(prop.Name, out string matField))
                {
                    // The material field must exist on this definition type; a tint key for a
                    // field the type lacks is an error.
                    FieldInfo mf = type.GetField(matField, BindingFlags.Public | BindingFlags.Instance);
                    if (mf == null) throw new Exception("„" + prop.Name + "“ gibt es bei " + Describe(type) + " nicht");
                    Color? tint = ParseColor(prop.Value);
                    if (tint == null) throw new Exception("„" + prop.Name + "“: Farbe als \"#RRGGBB\" angeben");
                    Color c = tint.Value;
                    Material src = mf.GetValue(target) as Material;
                    // The original material is copied rather than changed, so other users of that
                    // material keep their color. An empty field gets a new material with the
                    // "Universal Render Pipeline/Lit" shader.
                    Material mat = src != null ? new Material(src) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
                    mat.name = src != null ? src.name + " (Mod)" : "Mod";
                    // Both color property names are tried, so the tint works with shaders that use
                    // either one.
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
                    mf.SetValue(target, mat);
                    continue;
                }
                FieldInfo field = type.GetField(prop.Name, BindingFlags.Public | BindingFlags.Instance);
                if (field == null)
                    throw new Exception("Unbekannter Wert „" + prop.Name + "“ bei " + Describe(type));

                Type ft = field.FieldType;
                // Arrays of Unity objects cannot be expressed as a single asset name and are
                // refused here.
                if (ft.IsArray && typeof(UnityEngine.Object).IsAssignableFrom(ft.GetElementType()))
                    throw new Exception("„" + prop.Name + "“ lässt sich nur im Code einer Mod setzen");
                if (typeof(UnityEngine.Object).IsAssignableFrom(ft))
                {
                    // An empty string sets the field to null and so clears the reference. A
                    // Texture2D is read as an image file from the mod folder; any other type is
                    // looked up by name in the mod's bundles.
                    string asset = (string)prop.Value;
                    UnityEngine.Object obj = null;
                    if (!string.IsNullOrEmpty(asset))
                    {
                        obj = ft == typeof(Texture2D) ? (UnityEngine.Object)LoadTexture(mod, asset)
                                                      : LoadAsset(mod, asset, ft);
                        if (obj == null) throw new Exception("„" + prop.Name + "“: „" + asset + "“ nicht gefunden");
                        // Tracked so the next ApplyToCity destroys it instead of leaking one
                        // texture per city load.
                        if (ft == typeof(Texture2D)) loadedTextures.Add((Texture2D)obj);
                    }
                    field.SetValue(target, obj);
                    continue;
                }
                // The enum, color and vector values are put into the shape JsonUtility reads
                // before they go into the batch.
                rest[prop.Name] = Normalize(prop.Value, ft, prop.Name);
            }
            // One overwrite for all plain fields; fields absent from rest keep their current
            // values.
            if (rest.Count > 0) JsonUtility.FromJsonOverwrite(rest.ToString(), target);
        }

        // JsonUtility schluckt weder Aufzählungen als Namen noch Unity-Typen.
        private static JToken Normalize(JToken value, Type ft, string name)
        {
            // Enum names are parsed case-insensitively to their integer value, and numbers pass
            // through unchanged. For a flags list, ["Left", "Right"] becomes the two values OR-ed
            // together. An unknown name inside a list throws Enum.Parse's own exception instead of
            // the message listing the allowed names.
            if (ft.IsEnum)
            {
                if (value.Type == JTokenType.String)
                {
                    try { return JToken.FromObject(Convert.ToInt32(Enum.Parse(ft, (string)value, true))); }
                    catch { throw new Exception("„" + name + "“: „" + value + "“ ist kein gültiger Wert (" + string.Join(", ", Enum.GetNames(ft)) + ")"); }
                }
                if (value is JArray names)   // Schalter wie ConnectionEdges.Left | Right
                {
                    int bits = 0;
                    foreach (JToken f in names) bits |= Convert.ToInt32(Enum.Parse(ft, (string)f, true));
                    return bits;
                }
                return value;
            }
            // JsonUtility reads a Color as an object with r, g, b and a.
            if (ft == typeof(Color))
            {
                Color? c = ParseColor(value);
                if (c == null) throw new Exception("„" + name + "“: Farbe als \"#RRGGBB\" angeben");
                return JObject.FromObject(new { r = c.Value.r, g = c.Value.g, b = c.Value.b, a = c.Value.a });
            }
            // [3, 4] becomes {"x": 3, "y": 4}. An array of another length is passed on unchanged
            // and is left to JsonUtility.
            if ((ft == typeof(Vector2Int) || ft == typeof(Vector2)) && value is JArray v2 && v2.Count == 2)
                return new JObject { ["x"] = v2[0], ["y"] = v2[1] };
            if ((ft == typeof(Vector3) || ft == typeof(Vector3Int)) && value is JArray v3 && v3.Count == 3)
                return new JObject { ["x"] = v3[0], ["y"] = v3[1], ["z"] = v3[2] };
            return value;
        }

        private static Color? ParseColor(JToken token)
        {
            // Strings go through ColorUtility's HTML color parser. An object with channels gives
            // missing channels the value 1, so {"r": 0.5} becomes (0.5, 1, 1, 1). Any other token
            // gives null.
            if (token.Type == JTokenType.String && ColorUtility.TryParseHtmlString((string)token, out Color c)) return c;
            if (token is JObject o)
                return new Color((float?)o["r"] ?? 1f, (float?)o["g"] ?? 1f, (float?)o["b"] ?? 1f, (float?)o["a"] ?? 1f);
            return null;
        }

        // ---- Dateien und Assets ------------------------------------------

        public static Texture2D LoadTexture(InstalledMod mod, string relativePath)
        {
            // Resolve keeps the path inside the mod folder. A missing file or a path outside the
            // folder returns null, which Apply reports as not found.
            string path = mod.Resolve(relativePath);
            if (path == null || !File.Exists(path)) return null;
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the image. The
            // texture is created with mipmaps.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(path) };
            // A failed decode destroys the placeholder so it does not stay alive unreferenced.
            if (!tex.LoadImage(File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(tex); return null; }
            return tex;
        }

        public static T LoadAsset<T>(InstalledMod mod, string assetName) where T : UnityEngine.Object
            => LoadAsset(mod, assetName, typeof(T)) as T;

        /// <summary>
        /// Bundles are searched in manifest order, and the first one containing an asset of that
        /// name and type wins.
        /// </summary>
        private static UnityEngine.Object LoadAsset(InstalledMod mod, string assetName, Type type)
        {
            foreach (AssetBundle ab in Bundles(mod))
            {
                UnityEngine.Object o = ab.LoadAsset(assetName, type);
                if (o != null) return o;
            }
            return null;
        }

        private static List<AssetBundle> Bundles(InstalledMod mod)
        {
            if (bundles.TryGetValue(mod, out List<AssetBundle> list)) return list;
            list = new List<AssetBundle>();
            // The bundles are opened on the first asset lookup for a mod, not when the mod loads.
            foreach (string rel in mod.Manifest.bundles)
            {
                string path = mod.Resolve(rel);
                AssetBundle ab = path != null && File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
                if (ab != null) list.Add(ab);
                else ModManager.Fail(mod, "AssetBundle „" + rel + "“ lässt sich nicht laden (mit Unity " + Application.unityVersion + " gebaut?)", null, false);
            }
            bundles[mod] = list;
            return list;
        }
    }
}
