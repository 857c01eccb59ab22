/*
 * Keeps the list of mods found in the mods folder and loads them. Scan reads the per-device state,
 * installs ZIPs dropped into the folder and reads each subfolder's mod.json. It then marks
 * duplicates and walks dependencies so providers load first. The per-device state file records
 * disabled ids and code consent, and together with the manifest it decides whether a mod is
 * enabled. Loaded mod code is kept for the process lifetime, so rescans reuse running instances
 * and removing code needs a restart. When the city scene loads, the queued content is applied and
 * a runner object is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using QuaveLor.Core;
using QuaveLor.Online;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuaveLor.Modding
{
    /// <summary>
    /// Installiert, sucht und lädt Mods. Liegt unter
    /// Dokumente\Dream City\Mods\<id>\.
    ///
    /// Sicherheit:
    ///  * Code wird nur geladen, wenn der ModScanner nichts Verbotenes findet UND
    ///    der Spieler die Mod eingeschaltet hat (Zustimmung wird auf dem Gerät
    ///    gemerkt – ein verändertes mod.json schaltet keinen Code frei).
    ///  * Nach 5 Fehlern im Code wird die Mod abgeschaltet.
    /// </summary>
    public static class ModManager
    {
        /// <summary>
        /// Guards Init so the scene hook and quit hook are attached only once.
        /// </summary>
        static bool initialized;
        /// <summary>
        /// Set while Scan installs dropped ZIPs, so InstallPackage does not start a nested Scan.
        /// </summary>
        static bool scanning;

        /// <summary>
        /// Rebuilt on each Scan; InstalledMod objects with running code are carried over.
        /// </summary>
        static readonly List<InstalledMod> mods = new();

        public static IReadOnlyList<InstalledMod> Mods => mods;
        /// <summary>
        /// Only ever set to true in this class: once running code must go away or be replaced, it
        /// stays flagged.
        /// </summary>
        public static bool RestartRequired { get; private set; }

        public static event Action<string> Message;
        public static event Action Changed;

        public static string ModsFolder
        {
            get
            {
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (string.IsNullOrEmpty(documents))
                    documents = Application.persistentDataPath;
                return Path.Combine(documents, "Dream City", "Mods");
            }
        }

        static string StatePath => Path.Combine(ModsFolder, "mods-status.json");

        /// <summary>Bereits geladene Code-Assemblies, nach Dateipfad.</summary>
        static readonly Dictionary<string, System.Reflection.Assembly> assemblies =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-device state, replaced by LoadState at every Scan.
        /// </summary>
        static State state = new();

        /// <summary>
        /// Any id not listed in disabled counts as switched on. Code additionally needs its id in
        /// codeAllowed, which is user consent and is not taken from the mod's files.
        /// </summary>
        [Serializable]
        class State
        {
            public List<string> disabled = new();
            public List<string> codeAllowed = new();
        }

        /// <summary>
        /// Runs before the first scene loads, so the mod list and the scene hook exist before the
        /// city scene can appear.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            if (initialized)
                return;
            initialized = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Puts tweaked originals back to their pre-mod values when the application quits.
            Application.quitting += ModContent.RestoreTweaks;
            Scan();
        }

        /// <summary>Liest den Mod-Ordner neu ein und lädt die Mods.</summary>
        public static void Scan()
        {
            // Problems with the folder, the state file or dropped ZIPs are only logged; the scan
            // still goes on with what is on disk.
            try
            {
                Directory.CreateDirectory(ModsFolder);
                LoadState();
                InstallDroppedZips();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QuaveLor] Mod-Ordner nicht nutzbar: " + e.Message);
            }

            // Mods mit laufendem Code behalten ihre Instanz.
            var running = mods.Where(m => m.Instance != null)
                .ToDictionary(m => m.Folder, StringComparer.OrdinalIgnoreCase);
            // Mods with running code lose only their file-based requests, which Load re-reads;
            // their code-queued requests stay because OnLoad will not run again. Other mods lose
            // all their requests.
            foreach (var mod in mods)
                ModContent.Forget(mod, mod.Instance != null);
            mods.Clear();

            if (Directory.Exists(ModsFolder))
            {
                foreach (var dir in Directory.GetDirectories(ModsFolder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    // Folders starting with "." are skipped, which includes the ".neu-" staging
                    // folders used by InstallPackage.
                    if (Path.GetFileName(dir).StartsWith("."))
                        continue;
                    running.TryGetValue(dir, out var previous);
                    var mod = ReadMod(dir, previous);
                    if (mod != null)
                        mods.Add(mod);
                }
            }

            // Folders are sorted, so the first folder with an id keeps it and every later one is
            // marked duplicate. Mods with a broken mod.json take part under the id made from their
            // folder name.
            foreach (var group in mods.GroupBy(m => m.Id).Where(g => g.Count() > 1))
                foreach (var duplicate in group.Skip(1))
                    if (duplicate.Error == null)
                        duplicate.Error = "Doppelt vorhanden (id „" + duplicate.Id + "“ auch in "
                                          + Path.GetFileName(group.First().Folder) + ")";

            // Providers come before dependents in this order, so the Active check in Load sees
            // each provider's final state.
            foreach (var mod in LoadOrder())
                Load(mod);
            Changed?.Invoke();
        }

        /// <summary>Liest einen Ordner ein, der eine mod.json hat.</summary>
        static InstalledMod ReadMod(string dir, InstalledMod reuse)
        {
            // A folder without mod.json is not a mod and is left out of the list.
            var json = Path.Combine(dir, "mod.json");
            if (!File.Exists(json))
                return null;
            // Reusing the previous object keeps its running instance; Error and Warnings are reset
            // because they belong to the last scan.
            var mod = reuse ?? new InstalledMod { Folder = dir };

            mod.Error = null;
            mod.Warnings.Clear();
            try
            {
                mod.Manifest = ModManifest.Parse(File.ReadAllText(json));
                // The first non-null message wins: Validate is consulted before Check.
                mod.Error = mod.Manifest.Validate() ?? mod.Manifest.Check();
            }
            catch (Exception e)
            {
                // A placeholder manifest keeps a broken mod in the list, with its error, under an
                // id made from its lower-cased folder name.
                mod.Manifest = new ModManifest
                {
                    id = Path.GetFileName(dir).ToLowerInvariant(),
                    name = Path.GetFileName(dir),
                    version = "?",
                };
                mod.Error = "mod.json fehlerhaft: " + e.Message;
            }

            // A new mod with code stays off until the player enables it, because its id is not yet
            // in codeAllowed. A data-only mod is on unless disabled.
            mod.Enabled = !state.disabled.Contains(mod.Id)
                          && (!mod.HasCode || state.codeAllowed.Contains(mod.Id));
            return mod;
        }

        /// <summary>
        /// Löst Abhängigkeiten auf, in Abhängigkeitsreihenfolge. Zykel, fehlende
        /// und zu alte Mods werden markiert, nicht geladen.
        /// </summary>
        static List<InstalledMod> LoadOrder()
        {
            // Only error-free mods can satisfy a dependency, and for duplicate ids only the first.
            var byId = new Dictionary<string, InstalledMod>();
            foreach (var mod in mods)
                if (mod.Error == null && !byId.ContainsKey(mod.Id))
                    byId[mod.Id] = mod;

            var order = new List<InstalledMod>();
            var visiting = new HashSet<InstalledMod>();
            var done = new HashSet<InstalledMod>();

            // Depth-first walk: visiting holds the current path, so meeting a mod already on it
            // means a cycle, and that mod gets the error.
            void Visit(InstalledMod m)
            {
                if (done.Contains(m))
                    return;
                if (!visiting.Add(m))
                {
                    if (m.Error == null)
                        m.Error = "Ringförmige Abhängigkeit";
                    return;
                }
                foreach (var dep in m.Manifest.dependencies)
                {
                    if (dep == null || string.IsNullOrEmpty(dep.id))
                        continue;
                    // Only the first problem is kept as the error, but the remaining dependencies
                    // are still walked.
                    if (!byId.TryGetValue(dep.id, out var providerMod))
                    {
                        if (m.Error == null)
                            m.Error = "Braucht die Mod „" + dep.id + "“";
                        continue;
                    }
                    // A provider that is too old still gets visited, so the order stays complete;
                    // only the dependent is marked.
                    if (!string.IsNullOrEmpty(dep.minVersion)
                        && ModManifest.CompareVersions(providerMod.Manifest.version, dep.minVersion) < 0)
                    {
                        if (m.Error == null)
                            m.Error = "Braucht „" + providerMod.Manifest.name + "“ ab Version "
                                      + dep.minVersion + " (installiert: " + providerMod.Manifest.version + ")";
                    }
                    Visit(providerMod);
                    // Checked after Visit, so the provider's state is settled. An enabled mod
                    // cannot depend on a disabled one.
                    if (m.Enabled && !providerMod.Enabled && m.Error == null)
                        m.Error = "Braucht die eingeschaltete Mod „" + providerMod.Manifest.name + "“";
                }
                visiting.Remove(m);
                done.Add(m);
                // Post-order: if A depends on B, B is added before A.
                order.Add(m);
            }

            // Mods with errors are visited too and end up in the order; Load then skips them.
            foreach (var mod in mods)
                Visit(mod);
            return order;
        }

        /// <summary>Lädt eine Mod; bei Fehlern wird sie als „fehlerhaft" markiert.</summary>
        static void Load(InstalledMod mod)
        {
            // Active is recomputed on every load, so a mod that fails now does not keep an earlier
            // true.
            mod.Active = false;
            if (!mod.Enabled || mod.Error != null)
                return;

            // Abhängigkeiten müssen bereits geladen sein.
            foreach (var dep in mod.Manifest.dependencies)
            {
                if (dep == null || string.IsNullOrEmpty(dep.id)) continue;
                var p = mods.Find(o => o.Id == dep.id);
                if (p == null || !p.Active) { mod.Error = "Abhängigkeit „" + dep.id + "“ läuft nicht"; return; }
            }

            try
            {
                // Data files are re-read on every load. Code is loaded only if no instance exists
                // yet, so a running mod does not get OnLoad twice.
                ModContent.ReadDataFiles(mod);
                if (mod.HasCode && mod.Instance == null)
                    LoadCode(mod);
                mod.Active = true;
            }
            catch (Exception e)
            {
                // On failure all of this mod's queued requests are dropped, including the ones
                // read just before the code failed.
                ModContent.Forget(mod, false);
                // These exception types come from code built against members or types the running
                // game does not have, and are reported as a version mismatch.
                mod.Error = e is ReflectionTypeLoadException || e is TypeLoadException
                            || e is MissingMethodException || e is MissingFieldException
                    ? "Passt nicht zu dieser Spielversion (" + e.GetType().Name + ")"
                    : e.Message;
                Debug.LogWarning("[QuaveLor] Mod " + mod.Id + " nicht geladen: " + e);
            }
        }

        static void LoadCode(InstalledMod mod)
        {
            // The assembly path goes through Resolve, so it cannot point outside the mod folder.
            var path = mod.Resolve(mod.Manifest.assembly);
            if (path == null || !File.Exists(path))
                throw new FileNotFoundException("„" + mod.Manifest.assembly + "“ fehlt");
            // The bytes are scanned only when a path is loaded for the first time; a cached
            // assembly is reused without a new scan.
            if (!assemblies.TryGetValue(path, out var assembly))
            {
                var bytes = File.ReadAllBytes(path);
                // Sicherheitsprüfung vor dem Laden.
                var found = ModScanner.Scan(bytes);
                // Any finding at all blocks the load and is reported with every reason.
                if (found.Count > 0)
                    throw new ModBlockedException(found);
                assembly = System.Reflection.Assembly.Load(bytes);
                assemblies[path] = assembly;
            }
            // Exactly one public, non-abstract subtype is accepted; zero or several are errors.
            var types = assembly.GetTypes()
                .Where(t => typeof(DreamCityMod).IsAssignableFrom(t) && !t.IsAbstract && t.IsPublic)
                .ToList();
            if (types.Count == 0)
                throw new Exception("Keine öffentliche Klasse, die von DreamCityMod erbt");
            if (types.Count > 1)
                throw new Exception("Mehr als eine DreamCityMod-Klasse: "
                                    + string.Join(", ", types.Select(t => t.Name)));
            mod.Instance = (DreamCityMod)Activator.CreateInstance(types[0]);
            mod.Context = new ModContext(mod);
            mod.Instance.Context = mod.Context;
            // OnLoad uses rethrow, so its exception reaches Load's catch and marks the mod as not
            // loaded.
            Call(mod, m => m.OnLoad(), "OnLoad", true);
        }

        // ------------------------------------------------------------------
        // Ein-/Ausschalten, Entfernen, Installieren
        // ------------------------------------------------------------------

        public static void SetEnabled(InstalledMod mod, bool enabled)
        {
            // No-op when nothing changes, which also avoids a needless rescan.
            if (mod == null || mod.Enabled == enabled)
                return;
            // Removing first keeps disabled free of duplicate ids when the same mod is disabled
            // twice.
            state.disabled.Remove(mod.Id);
            if (!enabled)
                state.disabled.Add(mod.Id);
            if (mod.HasCode)
            {
                // Enabling records code consent, and disabling keeps it, so re-enabling later
                // needs no new consent.
                if (enabled && !state.codeAllowed.Contains(mod.Id))
                    state.codeAllowed.Add(mod.Id);
                // Laufender Code kommt nur per Neustart ohne die Mod raus.
                if (!enabled && mod.Instance != null)
                    RestartRequired = true;
            }
            SaveState();
            Scan();
            // Keeps every entry with this id inactive after the rescan, so Broadcast skips its
            // still-loaded instance.
            if (!enabled && mod.HasCode)
                foreach (var m in mods)
                    if (m.Id == mod.Id)
                        m.Active = false;
        }

        public static void Uninstall(InstalledMod mod)
        {
            if (mod == null)
                return;
            // A running instance cannot be removed without a restart.
            if (mod.Instance != null)
                RestartRequired = true;
            try
            {
                // A failed delete is shown to the player, but the state entries are still removed
                // and the folder rescanned.
                Directory.Delete(mod.Folder, true);
            }
            catch (Exception e)
            {
                ShowMessage("Löschen fehlgeschlagen: " + e.Message);
            }
            state.disabled.Remove(mod.Id);
            state.codeAllowed.Remove(mod.Id);
            SaveState();
            Scan();
        }

        /// <summary>
        /// Entpackt ein Mod-Paket (ZIP). Pfade werden geprüft, eine vorhandene
        /// Mod gleicher id wird ersetzt.
        /// </summary>
        public static ModManifest InstallPackage(byte[] zip, string expectedId = null, bool allowCode = false)
        {
            // Reads the ZIP from memory, finds its shallowest mod.json and extracts only the
            // entries under that file's folder into a staging folder. The staging folder then
            // replaces the mod folder. For "MyMod/mod.json" the prefix is "MyMod/" and
            // "MyMod/roads/a.json" lands at "roads/a.json".
            using var input = new MemoryStream(zip);
            using var archive = new System.IO.Compression.ZipArchive(input, System.IO.Compression.ZipArchiveMode.Read);

            // mod.json suchen, auch in einem Unterordner (ZIP aus einem Ordner).
            var jsonEntry = archive.Entries
                .Where(e => e.Name.Equals("mod.json", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.FullName.Count(c => c == '/')).FirstOrDefault();
            if (jsonEntry == null)
                throw new Exception("Im Paket fehlt mod.json");
            string prefix = jsonEntry.FullName.Substring(0, jsonEntry.FullName.Length - jsonEntry.Name.Length);

            ModManifest manifest;
            using (var r = new StreamReader(jsonEntry.Open()))
                manifest = ModManifest.Parse(r.ReadToEnd());
            // Only Validate is consulted here; the Check part of ReadMod runs at the next scan.
            var problem = manifest.Validate();
            if (problem != null) throw new Exception(problem);
            if (expectedId != null && manifest.id != expectedId)
                throw new Exception("Paket enthält „" + manifest.id + "“ statt „" + expectedId + "“");

            var target = Path.Combine(ModsFolder, manifest.id);
            // The staging folder starts with "." so Scan skips it if extraction stops halfway; a
            // leftover from an earlier attempt is deleted first.
            var staging = Path.Combine(ModsFolder, ".neu-" + manifest.id);
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            var root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
            long total = 0;
            foreach (var entry in archive.Entries)
            {
                // Entries outside the mod.json folder and directory entries, whose names end in
                // "/", are skipped.
                if (!entry.FullName.StartsWith(prefix, StringComparison.Ordinal) || entry.FullName.EndsWith("/"))
                    continue;
                var relative = entry.FullName.Substring(prefix.Length);
                var full = Path.GetFullPath(Path.Combine(staging, relative));
                // An entry such as "../x" resolves outside the staging folder and aborts the whole
                // install.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Ungültiger Pfad im Paket: " + entry.FullName);
                // Adds up the uncompressed sizes stated in the archive and stops once they pass 1
                // GiB (1073741824 bytes).
                total += entry.Length;
                if (total > 1024L * 1024 * 1024)
                    throw new Exception("Paket entpackt größer als 1 GB");
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                using (var src = entry.Open())
                using (var dst = File.Create(full))
                    src.CopyTo(dst);
            }

            // Läuft Code einer Mod mit dieser id, greift der Ersatz erst nach
            // einem Neustart.
            bool replacesActiveCode = mods.Any(m => m.Id == manifest.id && m.Instance != null);

            // The old folder is deleted before the move because Directory.Move fails if the target
            // exists.
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            Directory.Move(staging, target);
            // Code consent is granted only when the caller passes allowCode; dropped ZIPs never
            // do.
            if (manifest.HasCode && allowCode && !state.codeAllowed.Contains(manifest.id))
                state.codeAllowed.Add(manifest.id);
            // Installing switches the mod on, even if it had been disabled before.
            state.disabled.Remove(manifest.id);
            SaveState();
            if (replacesActiveCode)
                RestartRequired = true;
            // When called from Scan, the running scan picks up the new folder itself.
            if (!scanning)
                Scan();
            return manifest;
        }

        static void InstallDroppedZips()
        {
            // A ZIP is deleted only after a successful install; a failing one is logged and stays
            // in the folder, so the next Scan retries it.
            foreach (var zip in Directory.GetFiles(ModsFolder, "*.zip"))
            {
                try
                {
                    InstallPackageNoScan(zip);
                    File.Delete(zip);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[QuaveLor] " + Path.GetFileName(zip) + ": " + e.Message);
                }
            }
        }

        static void InstallPackageNoScan(string zipPath)
        {
            var bytes = File.ReadAllBytes(zipPath);
            // Detaches Changed and sets scanning for the duration of the install; the finally
            // restores both even if the install throws.
            var changed = Changed; Changed = null;     // kein Scan im Scan
            try
            {
                scanning = true;
                InstallPackage(bytes);
            }
            finally
            {
                scanning = false;
                Changed = changed;
            }
        }

        public static InstalledMod Find(string id) => mods.Find(m => m.Id == id);

        // ------------------------------------------------------------------
        // Status, Meldungen, Aufrufe
        // ------------------------------------------------------------------

        static void LoadState()
        {
            // A missing or unreadable state file gives empty lists, so every data-only mod counts
            // as on and no code is allowed.
            try
            {
                state = File.Exists(StatePath)
                    ? JsonConvert.DeserializeObject<State>(File.ReadAllText(StatePath)) ?? new State()
                    : new State();
            }
            catch
            {
                state = new State();
            }
            // Null lists, for example from a file that leaves out a key, are replaced so callers
            // can use them without null checks.
            if (state.disabled == null)
                state.disabled = new List<string>();
            if (state.codeAllowed == null)
                state.codeAllowed = new List<string>();
        }

        static void SaveState()
        {
            try
            {
                // A failed write is only logged, so the change holds for this session but not
                // after a restart.
                File.WriteAllText(StatePath, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QuaveLor] Mod-Status nicht gespeichert: " + e.Message);
            }
        }

        public static void ShowMessage(string text) => Message?.Invoke(text);

        /// <summary>Meldet einen Fehler einer Mod; schaltet sie ab oder merkt ihn als Warnung.</summary>
        public static void Fail(InstalledMod mod, string message, Exception e, bool disable = true)
        {
            // With disable, the mod stops (Active false) and shows an error. Otherwise the message
            // is kept once as a warning, and duplicate messages are ignored.
            if (mod == null)
                return;
            Debug.LogWarning("[QuaveLor] Mod " + mod.Id + ": " + message + (e == null ? "" : "\n" + e));
            if (disable)
            {
                mod.Active = false;
                mod.Error = message;
                ShowMessage("Mod „" + mod.Manifest.name + "“ wurde wegen eines Fehlers abgeschaltet.");
            }
            else if (!mod.Warnings.Contains(message))
            {
                mod.Warnings.Add(message);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Exceptions are counted per mod, and the fifth one disables it through Fail; earlier ones
        /// are only logged. With rethrow the exception goes to the caller and is not counted.
        /// </summary>
        static void Call(InstalledMod mod, Action<DreamCityMod> call, string what, bool rethrow = false)
        {
            if (mod.Instance == null)
                return;
            try
            {
                call(mod.Instance);
            }
            catch (Exception e)
            {
                if (rethrow)
                    throw;
                mod.Failures++;
                if (mod.Failures >= 5)
                    Fail(mod, "Fehler in " + what + ": " + e.Message, e);
                else
                    Debug.LogWarning("[QuaveLor] Mod " + mod.Id + " – Fehler in " + what + ": " + e);
            }
        }

        /// <summary>
        /// Calls every active mod with a running instance; each call is wrapped in Call, so one
        /// failing mod does not stop the others.
        /// </summary>
        internal static void Broadcast(Action<DreamCityMod> call, string what)
        {
            foreach (var mod in mods)
                if (mod.Active && mod.Instance != null)
                    Call(mod, call, what);
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Content is applied only for the scene named "Stadt", and not while an online session
            // is starting or running.
            if (scene.name != "Stadt")
                return;
            if (OnlineSession.Starting || OnlineSession.Active)
                return;
            ModContent.ApplyToCity();
            // The runner is moved into the loaded scene, so it is destroyed together with that
            // scene.
            var runner = new GameObject("Mods");
            SceneManager.MoveGameObjectToScene(runner, scene);
            runner.AddComponent<ModRunner>();
        }
    }
}
