// Stand-in for the game's mod portal: lists the mod zips of one folder (from their mod.json) and serves them for download.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace QuaveLor.OnlineServer
{
    /// <summary>
    /// api.php?action=list answers {api, mods} with one entry per mod id in the shape OnlineMod
    /// reads; where several zips carry the same id, the highest version is listed. The folder is
    /// read at each list, so a zip dropped in later shows up (and an update with it).
    /// </summary>
    public sealed class Portal
    {
        readonly string folder;
        readonly object gate = new object();
        readonly Dictionary<string, int> downloads = new Dictionary<string, int>();
        readonly Dictionary<string, (DateTime written, long size, string sha256)> hashes = new Dictionary<string, (DateTime, long, string)>();

        public Portal(string folder)
        {
            this.folder = string.IsNullOrEmpty(folder) ? null : Path.GetFullPath(folder);
        }

        public JObject List(string baseUrl)
        {
            var mods = new Dictionary<string, JObject>();
            if (folder != null && Directory.Exists(folder))
                foreach (string zip in Directory.GetFiles(folder, "*.zip").OrderBy(f => f, StringComparer.Ordinal))
                {
                    JObject manifest = Manifest(zip);
                    string id = (string)manifest?["id"];
                    if (string.IsNullOrEmpty(id)) continue;
                    string file = Path.GetFileName(zip);
                    var entry = new JObject
                    {
                        ["id"] = id,
                        ["name"] = (string)manifest["name"] ?? id,
                        ["author"] = (string)manifest["author"] ?? "",
                        ["summary"] = (string)manifest["description"] ?? "",
                        ["version"] = (string)manifest["version"] ?? "1.0.0",
                        ["api"] = (int?)manifest["api"] ?? 1,
                        ["minGameVersion"] = (string)manifest["minGameVersion"],
                        ["maxGameVersion"] = (string)manifest["maxGameVersion"],
                        ["hasCode"] = !string.IsNullOrEmpty((string)manifest["assembly"]),
                        ["size"] = new FileInfo(zip).Length,
                        ["sha256"] = Sha256(zip),
                        ["downloads"] = Downloads(file),
                        ["updated"] = File.GetLastWriteTimeUtc(zip).ToString("yyyy-MM-dd"),
                        ["image"] = null,
                        ["page"] = (string)manifest["website"],
                        ["download"] = baseUrl + "files/" + Uri.EscapeDataString(file),
                    };
                    if (!mods.TryGetValue(id, out JObject known) || Newer((string)entry["version"], (string)known["version"]))
                        mods[id] = entry;
                }
            return new JObject { ["api"] = 1, ["mods"] = new JArray(mods.Values) };
        }

        /// <summary>The zip of that file name in the folder (no paths), counting the download.</summary>
        public bool TryFile(string name, out string path)
        {
            path = null;
            if (folder == null || string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return false;
            string full = Path.Combine(folder, name);
            if (!File.Exists(full)) return false;
            lock (gate) downloads[name] = Downloads(name) + 1;
            path = full;
            return true;
        }

        int Downloads(string file)
        {
            lock (gate) return downloads.TryGetValue(file, out int n) ? n : 0;
        }

        /// <summary>mod.json of the zip, the shallowest one as the game's installer takes it.</summary>
        static JObject Manifest(string zip)
        {
            try
            {
                using ZipArchive archive = ZipFile.OpenRead(zip);
                ZipArchiveEntry entry = archive.Entries
                    .Where(e => e.Name.Equals("mod.json", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(e => e.FullName.Count(c => c == '/')).FirstOrDefault();
                if (entry == null) return null;
                using var reader = new StreamReader(entry.Open());
                return JObject.Parse(reader.ReadToEnd());
            }
            catch (Exception e)
            {
                Console.WriteLine("[portal] " + Path.GetFileName(zip) + " übersprungen: " + e.Message);
                return null;
            }
        }

        string Sha256(string zip)
        {
            var info = new FileInfo(zip);
            lock (gate)
            {
                if (hashes.TryGetValue(zip, out var known) && known.written == info.LastWriteTimeUtc && known.size == info.Length)
                    return known.sha256;
                using var sha = SHA256.Create();
                using var stream = File.OpenRead(zip);
                string hash = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
                hashes[zip] = (info.LastWriteTimeUtc, info.Length, hash);
                return hash;
            }
        }

        static bool Newer(string a, string b) => Parts(a).Zip(Parts(b), (x, y) => x.CompareTo(y)).FirstOrDefault(c => c != 0) > 0;

        static int[] Parts(string v)
        {
            var parts = new int[4];
            string[] split = (v ?? "").Split('.');
            for (int i = 0; i < 4 && i < split.Length; i++) int.TryParse(new string(split[i].TakeWhile(char.IsDigit).ToArray()), out parts[i]);
            return parts;
        }
    }
}
