/*
 * Coroutines that talk to the mod portal over HTTP and report only through callbacks, so callers
 * run them with StartCoroutine and react in done or failed. List fetches the catalogue for the
 * current game version as JSON. Install checks the offered mod, downloads its package, verifies
 * the SHA-256 checksum when one is given and hands the bytes to ModManager.InstallPackage. Image
 * loads a preview texture. Request, parsing and installation errors reach failed as short
 * messages, and Explain builds the network ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace QuaveLor.Modding
{
    /// <summary>
    /// Kommuniziert mit dem Mod-Portal.
    /// </summary>
    public static class ModRepository
    {
        /// <summary>
        /// Rebuilt on every access, so a changed ModApi.PortalUrl applies to the next request.
        /// </summary>
        private static string ApiUrl => ModApi.PortalUrl + "api.php";

        /// <summary>
        /// Mirrors the root of the list reply. mods starts as an empty list, so a reply without a
        /// mods key still yields a list.
        /// </summary>
        [Serializable]
        private class ListResponse
        {
            public int api;
            public List<OnlineMod> mods = new List<OnlineMod>();
        }

        public static IEnumerator List(Action<List<OnlineMod>> done, Action<string> failed)
        {
            // The version is escaped because it goes into the query string.
            string url = ApiUrl + "?action=list&api=1&game=" + UnityWebRequest.EscapeURL(ModApi.GameVersion);
            using (var request = UnityWebRequest.Get(url))
            {
                request.timeout = 20;
                request.SetRequestHeader("Accept", "application/json");
                // Suspends the coroutine until the request finishes or the 20-second timeout ends
                // it.
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    failed?.Invoke(Explain(request));
                    yield break;
                }
                ListResponse response;
                try { response = JsonConvert.DeserializeObject<ListResponse>(request.downloadHandler.text); }
                catch (Exception e) { failed?.Invoke("Antwort des Portals unlesbar: " + e.Message); yield break; }
                // A body of literal JSON null deserializes to null, so the fallback still hands
                // done an empty list.
                done?.Invoke(response?.mods ?? new List<OnlineMod>());
            }
        }

        public static IEnumerator Install(OnlineMod mod, bool allowCode, Action<float> progress, Action<ModManifest> done, Action<string> failed)
        {
            // Both offer checks fail before any network traffic starts.
            if (mod.Incompatibility != null)
            {
                failed?.Invoke(mod.Incompatibility);
                yield break;
            }
            if (string.IsNullOrEmpty(mod.download))
            {
                failed?.Invoke("Kein Download vorhanden");
                yield break;
            }
            using (var request = UnityWebRequest.Get(mod.download))
            {
                // The long timeout allows for large packages.
                request.timeout = 600;
                var operation = request.SendWebRequest();
                // Polls once per frame so progress can drive a progress bar while the download
                // runs.
                while (!operation.isDone)
                {
                    progress?.Invoke(request.downloadProgress);
                    yield return null;
                }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    failed?.Invoke(Explain(request));
                    yield break;
                }
                byte[] bytes = request.downloadHandler.data;
                // Verification runs only when the portal supplies a hash. An empty or missing
                // sha256 installs unchecked.
                if (!string.IsNullOrEmpty(mod.sha256))
                {
                    string actual;
                    // Hex-encodes the digest, e.g. bytes AB 01 become "AB-01" and then "ab01".
                    using (var hasher = SHA256.Create()) actual = BitConverter.ToString(hasher.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                    // Case is ignored, so an uppercase hash from the portal still matches.
                    if (!string.Equals(actual, mod.sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        failed?.Invoke("Download beschädigt (Prüfsumme stimmt nicht)");
                        yield break;
                    }
                }
                ModManifest installed;
                // mod.id names the package, and allowCode is passed on unchanged to decide about
                // code in the package.
                try { installed = ModManager.InstallPackage(bytes, mod.id, allowCode); }
                catch (Exception e) { failed?.Invoke("Installation fehlgeschlagen: " + e.Message); yield break; }
                done?.Invoke(installed);
            }
        }

        /// <summary>
        /// Only ConnectionError gets the no-connection text. Every other failure shows the HTTP
        /// status, e.g. a 404 reads "(404)".
        /// </summary>
        private static string Explain(UnityWebRequest r) =>
            r.result == UnityWebRequest.Result.ConnectionError
                ? "Keine Verbindung zum Mod-Portal"
                : "Mod-Portal meldet einen Fehler (" + r.responseCode + ")";

        /// <summary>
        /// Fails silently: for an empty url or a failed request done is never called, so the caller
        /// keeps whatever it showed before.
        /// </summary>
        public static IEnumerator Image(string url, Action<Texture2D> done)
        {
            if (string.IsNullOrEmpty(url)) yield break;
            using (var request = UnityWebRequestTexture.GetTexture(url))
            {
                request.timeout = 20;
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success) done?.Invoke(DownloadHandlerTexture.GetContent(request));
            }
        }
    }
}
