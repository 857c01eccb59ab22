using System;
using QuaveLor.Building;
using QuaveLor.Roads;
using UnityEngine;

namespace QuaveLor.Modding
{
    /// <summary>
    /// Basisklasse für Code-Mods. Eine Mod überschreibt nur die Benachrichtigungen, die sie braucht.
    /// </summary>
    public abstract class DreamCityMod
    {
        public ModContext Context { get; internal set; }

        /// Beim Laden der Mod (Inhalte registrieren).
        public virtual void OnLoad() { }
        /// Eine Stadt wurde geöffnet oder begonnen.
        public virtual void OnCityStarted() { }
        /// Einmal pro Bild.
        public virtual void OnUpdate(float deltaTime) { }
        /// Jeden neuen Spieltag.
        public virtual void OnNewDay() { }
        /// Jeden neuen Spielmonat.
        public virtual void OnNewMonth() { }
        /// Die Stadt wird geschlossen.
        public virtual void OnCityClosed() { }
    }

    public class ModContext
    {
        internal ModContext(InstalledMod mod)
        {
            Mod = mod;
        }

        internal InstalledMod Mod { get; }

        /// Das Manifest der Mod.
        public ModManifest Manifest => Mod.Manifest;

        /// Ordner der Mod.
        public string Folder => Mod.Folder;

        /// <summary>
        /// Eigener Datenordner der Mod (mods/.daten/{id}/), der bei Bedarf angelegt wird.
        /// </summary>
        public string DataFolder
        {
            get
            {
                // The data folder is built from the mod's id and created on every access, so the
                // path always exists for callers.
                string folder = System.IO.Path.Combine(ModManager.ModsFolder, ".daten", Manifest.id);
                System.IO.Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>Liest eine Textdatei aus dem Datenordner.</summary>
        public string ReadText(string fileName)
        {
            string full = DataPath(fileName);
            // A missing file yields null, distinct from an empty file.
            return System.IO.File.Exists(full) ? System.IO.File.ReadAllText(full) : null;
        }

        /// <summary>Schreibt eine Textdatei in den Datenordner.</summary>
        public void WriteText(string fileName, string text)
        {
            // Text longer than five million characters is refused; a null text writes an empty
            // file.
            if (text != null && text.Length > 5 * 1024 * 1024)
                throw new ArgumentException("Datei zu groß (höchstens 5 MB)");
            System.IO.File.WriteAllText(DataPath(fileName), text ?? "");
        }

        public bool DataExists(string fileName) => System.IO.File.Exists(DataPath(fileName));

        public void DeleteData(string fileName)
        {
            string full = DataPath(fileName);
            // Deleting a file that does not exist is silently ignored.
            if (System.IO.File.Exists(full)) System.IO.File.Delete(full);
        }

        /// Einfacher Dateiname ohne Pfad (kein Entkommen aus dem Datenordner).
        string DataPath(string fileName)
        {
            // Names with path separators, invalid characters or "..", blank names and names over
            // 80 characters are rejected, keeping all access inside the mod's own data folder.
            if (string.IsNullOrWhiteSpace(fileName)
                || fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0
                || fileName.Contains("..")
                || fileName.Length > 80)
                throw new ArgumentException("Ungültiger Dateiname: " + fileName);
            return System.IO.Path.Combine(DataFolder, fileName);
        }

        /// Eintrag ins Protokoll.
        public void Log(string message) => Debug.Log("[Mod " + Manifest.id + "] " + message);
        /// <summary>
        /// Messages carry the mod id as a prefix so log entries can be told apart by mod.
        /// </summary>
        public void Warn(string message) => Debug.LogWarning("[Mod " + Manifest.id + "] " + message);
        /// Kurzer Hinweis an den Spieler.
        public void Toast(string message) => ModManager.ShowMessage(message);

        /// <summary>Textur aus der Mod laden.</summary>
        public Texture2D LoadTexture(string relativePath) => ModContent.LoadTexture(Mod, relativePath);

        /// <summary>Unity-Asset aus der Mod laden.</summary>
        public T LoadAsset<T>(string assetName) where T : UnityEngine.Object => ModContent.LoadAsset<T>(Mod, assetName);

        /// Vorhandene Gebäude und Straßenarten nachschlagen.
        public BuildingDefinition FindBuilding(string name) => ModContent.FindBuilding(name);

        /// <summary>
        /// Looks up an existing road type by name.
        /// </summary>
        public RoadTypeDefinition FindRoadType(string name) => ModContent.FindRoadType(name);

        /// Ein eigenes Gebäude anlegen, ausgehend von einem bestehenden.
        public void AddBuilding(string id, string baseName, Action<BuildingDefinition> configure)
            => ModContent.QueueBuilding(Mod, id, baseName, null, configure);

        /// Eine neue Straßenart anlegen, ausgehend von einer bestehenden.
        public void AddRoadType(string id, string baseName, Action<RoadTypeDefinition> configure)
            => ModContent.QueueRoadType(Mod, id, baseName, null, configure);

        /// Eigenschaften eines bestehenden Gebäudes ändern.
        public void TweakBuilding(string name, Action<BuildingDefinition> change)
            => ModContent.QueueTweak(Mod, name, null, change);

        /// Alle Gebäude.
        public System.Collections.Generic.IReadOnlyList<BuildingDefinition> Buildings => ModContent.AllBuildings();

        /// Einen Fehler der Mod melden.
        public void ReportError(string message, System.Exception e = null)
        {
            // The final true is passed to ModManager.Fail as given; its effect depends on that
            // method.
            ModManager.Fail(Mod, message, e, true);
        }
    }
}
