/*
 * Keeps one online city in step with the server. Every server call goes through Post, a coroutine
 * that sends JSON with an optional bearer token and reports success or an error kind. OpenCity
 * fetches the saved state and waiting transactions, then loads the city scene, and CityReady later
 * turns on Active and books those transactions. While Active, Tick (driven by Runner) calls
 * SyncNow about every 60 seconds; SyncNow uploads the gzipped save and its acknowledgements and
 * books the transactions in the reply. The waiting and acks lists are shared between opening,
 * syncing and booking, and are reset on each OpenCity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Modding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace QuaveLor.Online
{
    /// <summary>
    /// Online-Modus: jede Stadt ist ein Spielstand auf dem Server, in einer
    /// gemeinsamen Region mit festem Seed. Waren werden ueber einen Markt mit
    /// den Nachbarn gehandelt, die Buchungen kommen als Transaktionen herein.
    /// Gespeichert wird der volle Spielstand bei jedem Abgleich (etwa jede
    /// Minute, beim Verlassen und beim Beenden). Mods sind online nicht zugelassen.
    /// </summary>
    public static class OnlineSession
    {
        /// <summary>
        /// PlayerPrefs key for the login token; an empty value means logged out.
        /// </summary>
        const string TokenKey = "dc.online.token";
        /// <summary>
        /// Seconds between automatic syncs; also used as the request timeout.
        /// </summary>
        const float SyncSeconds = 60f;
        static string Token
        {
            // Read from PlayerPrefs only once, then cached in the token field.
            get => token ??= PlayerPrefs.GetString(TokenKey, "");
            // Saves to disk right away, so a new or cleared token survives a crash.
            set { token = value; PlayerPrefs.SetString(TokenKey, value ?? ""); PlayerPrefs.Save(); }
        }
        static string token;
        static string session, hash;
        static float nextSync;
        static List<OnlineNeighbor> neighbors = new List<OnlineNeighbor>();

        public static string ApiUrl
        {
            get
            {
                // Setting this environment variable replaces the default server address.
                var url = Environment.GetEnvironmentVariable("DREAMCITY_ONLINE");
                return string.IsNullOrEmpty(url) ? "https://online-api.example/online/api.php" : url;
            }
        }
        public static bool Active { get; private set; }
        public static bool Starting { get; private set; }
        public static bool LoggedIn => !string.IsNullOrEmpty(Token);
        public static string User { get; private set; }
        public static string CityName { get; private set; }
        public static string RegionName { get; private set; }
        public static int Seed { get; private set; }
        public static bool Syncing { get; private set; }
        public static DateTime LastSync { get; private set; }
        public static IReadOnlyList<OnlineNeighbor> Neighbors => neighbors;
        /// <summary>
        /// Decompressed save text handed over from OpenCity to scene loading; cleared again in
        /// CityReady.
        /// </summary>
        internal static string PendingState { get; private set; }

        public static event Action<string> Message;
        public static event Action Changed;
        public static event Action NeighborsChanged;

        static void SetNeighbors(JToken list)
        {
            // A reply without a neighbors field keeps the current list and raises no event.
            if (list == null) return;
            neighbors = list.ToObject<List<OnlineNeighbor>>() ?? new List<OnlineNeighbor>();
            NeighborsChanged?.Invoke();
        }

        // --- API ------------------------------------------------------------

        static IEnumerator Post(string action, object body,
            Action<JObject> done, Action<string, string> failed)
        {
            // The body is turned into a JObject first so the game version field can be added to
            // it.
            var json = JObject.Parse(JsonConvert.SerializeObject(body ?? new { }));
            json["game"] = Application.version;
            // The request times out after SyncSeconds, which is 60 seconds.
            using var req = new UnityWebRequest(ApiUrl + "?action=" + action, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json.ToString(Formatting.None))),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = (int)SyncSeconds,
            };
            req.SetRequestHeader("Content-Type", "application/json");
            if (!string.IsNullOrEmpty(Token))
                req.SetRequestHeader("Authorization", "Bearer " + Token);
            // After this yield the response is complete.
            yield return req.SendWebRequest();
            JObject reply = null;
            // A body that is not JSON, such as an HTML error page, leaves reply null instead of
            // throwing.
            try { reply = JObject.Parse(req.downloadHandler.text ?? ""); }
            catch { /* kein JSON */ }
            // Success needs all three: a working transport, parseable JSON and no "error" field.
            if (req.result == UnityWebRequest.Result.Success && reply != null && reply["error"] == null)
            {
                done?.Invoke(reply);
                yield break;
            }
            // Failures without a JSON kind are reported as "net".
            var kind = (string)reply?["kind"] ?? "net";
            // A server error text comes first; otherwise a connection error or the HTTP status
            // code is described.
            var error = (string)reply?["error"]
                ?? (req.result == UnityWebRequest.Result.ConnectionError
                    ? "Keine Verbindung zum Server"
                    : $"Serverfehler ({req.responseCode})");
            // An auth failure logs the user out at once, so later requests are sent without the
            // stale token.
            if (kind == "auth") { Token = ""; User = null; Changed?.Invoke(); }
            failed?.Invoke(error, kind);
        }

        /// <summary>
        /// Like the other API wrappers, it only returns the coroutine; the caller must start it.
        /// </summary>
        public static IEnumerator Login(string name, string password, Action done, Action<string> failed)
        {
            return Post("login", new { name, password },
                r => { Token = (string)r["token"]; User = (string)r["user"]; Changed?.Invoke(); done?.Invoke(); },
                (e, _) => failed?.Invoke(e));
        }

        public static IEnumerator Logout(Action done)
        {
            // The local logout happens whatever the server answers; both callbacks are empty on
            // purpose.
            yield return Post("logout", null, _ => { }, (_, __) => { });
            Token = ""; User = null; Changed?.Invoke(); done?.Invoke();
        }

        public static IEnumerator Region(Action<JObject> done, Action<string> failed)
        {
            return Post("region", null,
                r => { User = (string)r["user"]; done?.Invoke(r); },
                (e, _) => failed?.Invoke(e));
        }

        public static IEnumerator Claim(int x, int y, string name, Action done, Action<string> failed)
        {
            return Post("claim", new { x, y, name }, _ => done?.Invoke(), (e, _) => failed?.Invoke(e));
        }

        public static IEnumerator Market(Action<JObject> done, Action<string> failed)
        {
            return Post("market", null, done, (e, _) => failed?.Invoke(e));
        }

        public static IEnumerator Offer(int ware, int amount, int price, Action done, Action<string> failed)
        {
            // Trades change the city's stock or money, so the next sync is pulled forward to
            // collect the resulting transactions.
            return Post("offer", new { ware, amount, price }, _ => { done?.Invoke(); SyncSoon(); }, (e, _) => failed?.Invoke(e));
        }

        public static IEnumerator Buy(int offer, Action done, Action<string> failed)
        {
            return Post("buy", new { offer }, _ => { done?.Invoke(); SyncSoon(); }, (e, _) => failed?.Invoke(e));
        }

        public static IEnumerator Cancel(int offer, Action done, Action<string> failed)
        {
            return Post("cancel", new { offer }, _ => { done?.Invoke(); SyncSoon(); }, (e, _) => failed?.Invoke(e));
        }

        // --- eine Stadt öffnen ----------------------------------------------

        public static string Blocker()
        {
            // Any active mod blocks going online.
            if (ModManager.Mods.Any(m => m.Active))
                return "Online geht nur ohne Mods: bitte unter „Mods“ alle ausschalten.";
            // Code mods stay loaded until a restart, so being merely enabled, or a pending
            // restart, also blocks.
            if (ModManager.RestartRequired || ModManager.Mods.Any(m => m.HasCode && m.Enabled))
                return "Online geht nur ohne Mods: bitte Code-Mods ausschalten und das Spiel neu starten.";
            return null;
        }

        public static IEnumerator OpenCity(Action<string> failed)
        {
            var blocker = Blocker();
            if (blocker != null) { failed?.Invoke(blocker); yield break; }
            // The callbacks only store the outcome in these locals, and the code after the yield
            // checks them.
            JObject r = null;
            string error = null;
            yield return Post("open", null, x => r = x, (e, _) => error = e);
            // A null reply means Post failed, so error holds its message.
            if (r == null) { failed?.Invoke(error); yield break; }
            session = (string)r["session"];
            hash = (string)r["hash"];
            CityName = (string)r["city"];
            RegionName = (string)r["region"];
            Seed = (int)r["seed"];
            var state = (string)r["state"];
            // The state arrives as base64 of gzipped text; an empty one means a new city with no
            // saved state.
            PendingState = string.IsNullOrEmpty(state) ? null : Gunzip(Convert.FromBase64String(state));
            // Transactions from an earlier session must not be counted as already booked or
            // waiting.
            waiting.Clear();
            acks.Clear();
            // Transactions are kept until CityReady, because the economy objects do not exist
            // before the scene loads.
            waiting.AddRange(r["tx"]?.ToObject<List<OnlineTx>>() ?? new List<OnlineTx>());
            SetNeighbors(r["neighbors"]);
            Starting = true;
            // The runner object survives the scene load and keeps the sync coroutines and Tick
            // running.
            Runner.Ensure();
            GameStart.Requested = GameStart.Mode.Online;
            SceneManager.LoadScene("Stadt");
        }

        internal static void CityReady()
        {
            Starting = false;
            Active = true;
            // The pending state is no longer needed once the city is running.
            PendingState = null;
            // Books transactions received with "open"; ApplyTransactions already skips ids that
            // are in acks.
            ApplyTransactions(waiting);
            waiting.Clear();
            GameClock.Instance?.SetSpeed(1);
            NeighborView.Ensure();
            // Syncs immediately so the server learns that the waiting transactions were booked.
            SyncNow(quiet: true);
            Message?.Invoke($"Online in {RegionName}: {CityName} – Zeit läuft normal, gespeichert wird automatisch.");
        }

        public static void LeaveCity()
        {
            if (!Active) return;
            // Must run before Active is cleared, because SyncNow does nothing when Active is
            // false.
            SyncNow(quiet: true);
            Active = false;
        }

        /// <summary>
        /// Can only move the sync earlier: with nextSync at 100 and the time now 50 it becomes 52,
        /// but a sync already due at 10 stays at 10.
        /// </summary>
        public static void SyncSoon() => nextSync = Mathf.Min(nextSync, Time.unscaledTime + 2f);

        public static void SyncNow(bool quiet = false)
        {
            // Stops overlapping uploads; a second call during a running request is ignored.
            if (!Active || Syncing) return;
            var save = SaveSystem.Instance;
            var economy = UnityEngine.Object.FindAnyObjectByType<CityEconomy>();
            if (save == null || economy == null) return;
            string data;
            try { data = save.CaptureJson(CityName); }
            catch (Exception e) { Debug.LogException(e); return; }
            var production = Goods.ProductionSystem.Instance;
            // One entry for each of the seven wares, by enum index 0 to 6.
            var stock = new int[7];
            if (production != null)
                for (int i = 0; i < 7; i++) stock[i] = production.SellableStock((Goods.Ware)i);
            // A copy of the ids acknowledged so far, taken when the request is built.
            var sent = acks.ToList();
            var links = RegionLinks.Scan();
            var body = new
            {
                session, hash,
                state = Convert.ToBase64String(Gzip(data)),
                day = GameClock.Instance != null ? GameClock.Instance.ElapsedDays : 0d,
                money = economy.Money,
                population = CityStats.Population,
                stock,
                ack = sent,
                links = RegionLinks.ToJson(links),
            };
            // Reset before sending so that Tick does not start another sync while this one runs.
            nextSync = Time.unscaledTime + SyncSeconds;
            Syncing = true;
            Runner.Ensure().StartCoroutine(Post("sync", body,
                reply => {
                    Syncing = false;
                    LastSync = DateTime.Now;
                    Message?.Invoke((string)reply["message"]);
                    // Booking these transactions calls SyncSoon, so their acknowledgements go out
                    // about two seconds later.
                    ApplyTransactions(reply["tx"]?.ToObject<List<OnlineTx>>());
                    SetNeighbors(reply["neighbors"]);
                }, (e, kind) =>
                {
                    Syncing = false;
                    Message?.Invoke(e);
                    // These kinds mean the server refused this session or state, so playing on
                    // would only lose progress.
                    if (kind == "rejected" || kind == "session" || kind == "auth")
                    {
                        // Server hat den Stand nicht angenommen: Online-Modus beenden.
                        Active = false;
                        if (SceneManager.GetActiveScene().name == "Stadt")
                            QuaveLor.UI.PauseMenu.GoToMenu();
                    }
                }));
        }

        static void ApplyTransactions(List<OnlineTx> list)
        {
            // Null or empty lists return here without calling SyncSoon.
            if (list == null || list.Count == 0) return;
            var economy = UnityEngine.Object.FindAnyObjectByType<CityEconomy>();
            var production = Goods.ProductionSystem.Instance;
            foreach (var t in list)
            {
                // An id that arrives again in a later reply is booked only once.
                if (acks.Contains(t.id)) continue;
                if (t.money != 0 && economy != null)
                    economy.Add((int)Mathf.Clamp(t.money, int.MinValue, int.MaxValue));
                if (t.ware >= 0 && t.amount != 0 && production != null)
                {
                    // Positive amounts are goods bought in; negative ones remove sold goods from
                    // stock.
                    if (t.amount > 0) production.AddTraded((Goods.Ware)t.ware, t.amount);
                    else production.RemoveStock((Goods.Ware)t.ware, -t.amount);
                }
                acks.Add(t.id);
                // Lkw zur Lieferung ueber die Strasse schicken.
                if (!string.IsNullOrEmpty(t.via))
                    RegionLinks.ShowDelivery(t.via, t.amount > 0 ? t.amount : 80, t.amount > 0);
                // Messages that start with "Angebot" are not passed on.
                if (!string.IsNullOrEmpty(t.text) && !t.text.StartsWith("Angebot")) Message?.Invoke(t.text);
            }
            // Pulls the next sync forward so the new acks reach the server soon.
            SyncSoon();
        }

        /// Jedes Bild: startet den Abgleich, sobald er faellig ist.
        internal static void Tick()
        {
            // Uses unscaled time, so pausing or changing game speed does not change the sync
            // interval.
            if (Active && Time.unscaledTime >= nextSync) SyncNow(quiet: true);
        }

        /// <summary>Traegt den Abgleich ueber Szenenwechsel und wartet beim Beenden auf ihn.</summary>
        internal class Runner : MonoBehaviour
        {
            /// <summary>
            /// Single instance created on first use.
            /// </summary>
            static Runner instance;
            public static Runner Ensure()
            {
                if (instance != null) return instance;
                var go = new GameObject("Online");
                // Kept across scene changes, including the load of the city scene.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Runner>();
                // Subscribed only once, together with the first creation.
                Application.wantsToQuit += instance.WantsToQuit;
                return instance;
            }

            float quitDeadline = -1f;
            bool WantsToQuit()
            {
                // Leaving starts a final sync if a city is open.
                if (OnlineSession.Active) OnlineSession.LeaveCity();
                // Returning false cancels this quit; the game then quits from QuitWhenDone.
                if (!Syncing) return true;
                // The 10-second limit starts at the first quit attempt and is not extended by
                // later ones.
                if (quitDeadline < 0f) quitDeadline = Time.unscaledTime + 10f;
                StartCoroutine(QuitWhenDone());
                return false;
            }

            IEnumerator QuitWhenDone()
            {
                while (Syncing && Time.unscaledTime < quitDeadline) yield return null;
                // Unsubscribes first so the Quit call below is not held up by this handler again.
                Application.wantsToQuit -= WantsToQuit;
                Application.Quit();
            }

            /// <summary>
            /// Drives the sync timer on every frame, in any scene.
            /// </summary>
            void Update() => Tick();
        }

        // --- Gzip ------------------------------------------------------------

        static byte[] Gzip(string text)
        {
            // leaveOpen is true and the gzip stream is closed in its own block, so the gzip footer
            // is written before ToArray reads the buffer.
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                gz.Write(bytes, 0, bytes.Length);
            }
            return ms.ToArray();
        }

        static string Gunzip(byte[] data)
        {
            // Expects the bytes written by Gzip: gzip-compressed UTF-8 text.
            using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var reader = new StreamReader(gz, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>Transaktionen, die vor dem Laden der Stadt angekommen sind.</summary>
        static readonly List<OnlineTx> waiting = new List<OnlineTx>();

        /// <summary>Bereits verbuchte Transaktionen dieser Sitzung.</summary>
        static readonly List<int> acks = new List<int>();
    }
}
