/*
 * Holds the state of one installed mod: its manifest, folder, on/off and running flags, error and
 * warning texts, and the running code instance with its failure count. Resolve turns a path taken
 * from a mod's files into a full path that must stay inside the mod's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaveLor.Modding
{
    /// <summary>Ein Mod wurde als mögliche Schadsoftware geblockt.</summary>
    public class ModBlockedException : Exception
    {
        /// <summary>
        /// The message joins every reason with "; ", so each finding of a scan shows in a single
        /// text.
        /// </summary>
        public ModBlockedException(List<string> reasons)
            : base("Blockiert – mögliche Schadsoftware: " + string.Join("; ", reasons)) { }
    }

    public class InstalledMod
    {
        public ModManifest Manifest;
        public string Folder;
        public bool Enabled;
        public bool Active;
        public string Error;
        public readonly List<string> Warnings = new List<string>();

        public string Id => Manifest?.id;
        public bool HasCode => Manifest != null && Manifest.HasCode;

        internal DreamCityMod Instance;
        internal ModContext Context;
        internal int Failures;

        /// <summary>Datei im Ordner des Mods – nie außerhalb (mods/../…), nie absolut.</summary>
        public string Resolve(string relative)
        {
            if (string.IsNullOrEmpty(relative)) return null;
            string full = Path.GetFullPath(Path.Combine(Folder, relative));
            // The root gets a trailing separator so a sibling folder does not pass the prefix
            // test: with Folder "Mods/abc", "Mods/abcdef/x" fails while "Mods/abc/x" passes. An
            // absolute or "../" path resolves outside the root and yields null.
            string root = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
    }
}
