using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaveLor.Core;
using QuaveLor.Goods;
using QuaveLor.Modding;
using QuaveLor.Online;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace QuaveLor.Tests
{
    /// <summary>
    /// Mod portal, online city and online trade against stubs/OnlineServer, started once in
    /// this process on a free loopback port. Each test plays in a data folder of its own (no mods, no login left
    /// over) and gives the shared one back at its end as a restarted game would find it.
    /// </summary>
    public class OnlineTests : IDisposable
    {
        static readonly string PortalFolder = Game.DataFolder + "-portal";
        static readonly HttpClient Http = new HttpClient();
        static readonly string Server = StartServer();

        readonly string data = Path.Combine(Game.DataFolder, "online-" + Guid.NewGuid().ToString("N"));

        public OnlineTests()
        {
            Assert.NotNull(Server);
            Environment.SetEnvironmentVariable("QUAVELOR_DATA", data);
            Restart();
            Game.Start();
        }

        public void Dispose()
        {
            if (OnlineSession.Active) OnlineSession.LeaveCity();
            Game.Run("seconds 1");
            Environment.SetEnvironmentVariable("QUAVELOR_DATA", Game.DataFolder);
            Restart();
        }

        /// <summary>What a new start of the program does for the mods: no restart pending, the mods folder read anew.</summary>
        static void Restart()
        {
            typeof(ModManager).GetProperty(nameof(ModManager.RestartRequired)).GetSetMethod(true).Invoke(null, new object[] { false });
            ModManager.Scan();
        }

        static string StartServer()
        {
            Directory.CreateDirectory(PortalFolder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string[] args = { "--port", port.ToString(), "--mods", PortalFolder };
            new Thread(() => QuaveLor.OnlineServer.Program.Main(args))
                { IsBackground = true }.Start();
            string url = $"http://127.0.0.1:{port}/";
            Environment.SetEnvironmentVariable("DREAMCITY_ONLINE", url + "online/api.php");
            Environment.SetEnvironmentVariable("DREAMCITY_MOD_PORTAL", url + "mods/");
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (Http.GetAsync(url + "mods/api.php?action=list").Result.IsSuccessStatusCode) return url;
                }
                catch (AggregateException) { }
                Thread.Sleep(50);
            }
            throw new InvalidOperationException("Online-Server startet nicht");
        }

        // ---------------------------------------------------------------- helpers

        static string Scene => SceneManager.GetActiveScene().name;

        static string Name(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>The mod's zip as 002_Stadtfest builds it (mod.json + Stadtfest.dll), put on the portal with this version.</summary>
        static void Publish(string version, string file)
        {
            string built = Directory.GetFiles(Path.Combine(Root(), "002_Stadtfest", "bin"), "Stadtfest.zip", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            string target = Path.Combine(PortalFolder, file);
            File.Copy(built, target, true);
            using var zip = ZipFile.Open(target, ZipArchiveMode.Update);
            ZipArchiveEntry entry = zip.GetEntry("mod.json");
            JObject manifest;
            using (var reader = new StreamReader(entry.Open())) manifest = JObject.Parse(reader.ReadToEnd());
            manifest["version"] = version;
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("mod.json").Open());
            writer.Write(manifest.ToString());
        }

        static string Root([CallerFilePath] string self = null) => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self), "..", ".."));

        /// <summary>Runs frames until the portal's list has come (the request takes real time, a frame waits 1/30 s for it).</summary>
        static void AwaitList()
        {
            Game.Run("frames 5");
            for (int i = 0; i < 300 && Game.Ui.Contains("Lade Mods aus dem Portal"); i++) Game.Run("frames 1");
        }

        static void Login(string user)
        {
            Game.Run("click Online");
            if (OnlineSession.LoggedIn) Game.Run("click Abmelden", "seconds 1");
            Game.Run("click Benutzername", "type " + user, "click Anmelden", "seconds 2");
        }

        /// <summary>Logs in, founds a city on the first free field and opens it.</summary>
        static void OpenNewCity(string user, string city)
        {
            Login(user);
            Found(city);
            Game.Run("click Meine Stadt öffnen", "seconds 5");
        }

        /// <summary>Founds a city on the first free field and waits, up to 10 s, until the region shows it as the player's own.</summary>
        static void Found(string city)
        {
            Game.Run("click Freies Land", "click Name der Stadt", "type " + city, "click Hier gründen");
            for (int i = 0; i < 300 && !Game.Ui.Contains("Meine Stadt öffnen"); i++) Game.Run("frames 1");
        }

        static void LeaveCity() => Game.Run("key escape", "click Hauptmenü", "click Ohne Speichern zum Hauptmenü", "seconds 2");

        /// <summary>Another client of the server, as a second player's game would call it.</summary>
        static JObject Call(string token, string action, object body = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Server + "online/api.php?action=" + action)
            {
                Content = new StringContent(JObject.FromObject(body ?? new { }).ToString(), Encoding.UTF8, "application/json"),
            };
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return JObject.Parse(Http.Send(request).Content.ReadAsStringAsync().Result);
        }

        /// <summary>A second player who founds a city east of `beside`, with a road at its west edge, and reports its money and 40 wood.</summary>
        static string Neighbour(string beside, long money)
        {
            string token = (string)Call(null, "login", new { name = Name("nachbar") })["token"];
            JToken mine = Call(token, "region")["cities"].First(c => (string)c["name"] == beside);
            var claimed = Call(token, "claim", new { x = (int)mine["x"] + 1, y = (int)mine["y"], name = "Nachbarstadt" });
            Assert.Equal(true, (bool?)claimed["ok"]);
            var open = Call(token, "open");
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(Encoding.UTF8.GetBytes("{}"));
            Call(token, "sync", new
            {
                session = (string)open["session"], hash = (string)open["hash"], state = Convert.ToBase64String(ms.ToArray()),
                day = 0d, money, population = 0, stock = new[] { 40, 0, 0, 0, 0, 0, 0 }, links = new { w = new { road = true, highway = false, rail = false } },
            });
            return token;
        }

        static void SaveNow() => Game.Run("key escape", "click Speichern", "click Jetzt speichern", "seconds 2", "key escape", "key escape");

        // ---------------------------------------------------------------- mod portal

        [Fact]
        public void PortalListsSearchesInstallsAndUpdatesTheMod()
        {
            foreach (string f in Directory.GetFiles(PortalFolder)) File.Delete(f);
            Publish("1.0.0", "Stadtfest-1.0.0.zip");
            Game.Run("click Mods", "click Online im Portal");
            AwaitList();
            Assert.Contains("1.0.0 · QuaveLor", Game.Ui);
            Game.Run("type zzz");
            Assert.Contains("Keine Mod passt zur Suche.", Game.Ui);
            Game.Run("type Stadtfest", "click Installieren", "click Code erlauben?", "seconds 2");
            InstalledMod mod = ModManager.Find("stadtfest");
            Assert.True(mod.Active);
            Assert.Equal("1.0.0", mod.Manifest.version);

            Publish("1.1.0", "Stadtfest-1.1.0.zip");
            Game.Run("click Aktualisieren");
            AwaitList();
            Assert.Contains("Installiert: 1.0.0 – Update verfügbar", Game.Ui);
            Game.Run("click Aktualisieren #2");
            Game.Run("seconds 2");
            Assert.Equal("1.1.0", ModManager.Find("stadtfest").Manifest.version);
            Assert.True(ModManager.RestartRequired);
        }

        [Fact]
        public void PortalRefusesADownloadWhoseChecksumDiffers()
        {
            foreach (string f in Directory.GetFiles(PortalFolder)) File.Delete(f);
            Publish("1.0.0", "Stadtfest.zip");
            Game.Run("click Mods", "click Online im Portal");
            AwaitList();
            // The file changes on the portal after the list was read: the bytes no longer match its SHA-256.
            Publish("1.0.1", "Stadtfest.zip");
            Game.Run("click Installieren", "click Code erlauben?", "seconds 2");
            Assert.Contains("Stadtfest: Download beschädigt (Prüfsumme stimmt nicht)", Game.Ui);
            Assert.Null(ModManager.Find("stadtfest"));
        }

        // ---------------------------------------------------------------- online city

        [Fact]
        public void OnlineCityIsFoundedOpenedSyncedAndEndsWhenTheLoginLapses()
        {
            string user = Name("stadt");
            Login(user);
            Assert.Contains("Region Lorbachtal", Game.Ui);
            Assert.Contains("Angemeldet als " + user, Game.Ui);
            Found("Onlinehausen");
            Assert.Contains("Stadt gegründet", Game.Ui);
            Game.Run("click Meine Stadt öffnen", "seconds 5");
            Assert.Equal("Stadt", Scene);
            Assert.True(OnlineSession.Active);
            Assert.Equal("Onlinehausen", OnlineSession.CityName);

            // Synced every 60 s and on leaving; the next opening brings the server's state back.
            DateTime opened = OnlineSession.LastSync;
            Game.Run("seconds 61");
            Assert.True(OnlineSession.LastSync > opened);
            LeaveCity();
            Assert.Equal("Hauptmenue", Scene);
            Assert.False(OnlineSession.Active);
            // A region request that fails is shown and not sent again until Online is clicked anew.
            var refusing = new TcpListener(IPAddress.Loopback, 0);
            refusing.Start();
            int tries = 0;
            new Thread(() =>
            {
                try { while (true) { refusing.AcceptTcpClient().Close(); Interlocked.Increment(ref tries); } }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("DREAMCITY_ONLINE", $"http://127.0.0.1:{((IPEndPoint)refusing.LocalEndpoint).Port}/online/api.php");
            Game.Run("click Online", "seconds 2");
            Environment.SetEnvironmentVariable("DREAMCITY_ONLINE", Server + "online/api.php");
            refusing.Stop();
            Assert.Equal(1, tries);
            Assert.Contains("Keine Verbindung zum Server", Game.Ui);
            Game.Run("click Zurück", "click Online", "seconds 2", "click Meine Stadt öffnen", "seconds 5");
            Assert.Equal("Stadt", Scene);
            Assert.True(GameClock.Instance.ElapsedDays > 2.5);

            // The server ends the login: the save from the pause menu is answered "auth" and the player is back in
            // the menu, the pause menu closed and time running (the next city is not frozen behind it).
            Call(PlayerPrefs.GetString("dc.online.token", ""), "logout");
            Game.Run("key escape", "click Speichern", "click Jetzt speichern", "seconds 2");
            Assert.Equal("Hauptmenue", Scene);
            Assert.False(OnlineSession.Active);
            Assert.False(OnlineSession.LoggedIn);
            Assert.False(UI.PauseMenu.IsOpen);
            Assert.Equal(1f, Time.timeScale);
        }

        // ---------------------------------------------------------------- online trade

        [Fact]
        public void TradeWithANeighbourBuysOffersAndCancels()
        {
            Login(Name("handel"));
            Found("Handelsdorf");
            string other = Neighbour("Handelsdorf", 100000);
            Call(other, "offer", new { ware = (int)Ware.Holz, amount = 40, price = 5 });
            Game.Run("click Meine Stadt öffnen", "seconds 5", "click Handel", "seconds 1");
            Assert.Contains("Nachbarstadt · ohne Anschluss (8 %)", Game.Ui);
            Assert.Contains("40 Holz · 5 €/Stück", Game.Ui);

            // A road to the east edge, where the neighbour has one too: after the next sync the route is the road.
            Game.Run("click Handel", "hold d", "seconds 12", "release d", "click Verkehr", "click Stadtstraße", "frames 1",
                "point 1380 0", "lmb", "point 1495 0", "frames 1", "lmb", "frames 1", "rmb", "rmb");
            SaveNow();
            Game.Run("click Handel", "seconds 1");
            Assert.Contains("Nachbarstadt · Straße (5 %)", Game.Ui);

            // Buying: the money and the goods arrive at the next sync (40 × 5 € + 5 %).
            long money = Game.Find<CityEconomy>().Money;
            Game.Run("click Kaufen (210", "seconds 4");
            Assert.Equal(money - 210, Game.Find<CityEconomy>().Money);
            Assert.Equal(40, ProductionSystem.Instance.TradeStock(Ware.Holz));

            // An offer beyond the store is refused with the reason.
            Game.Run("click Menge", "type 80", "click Anbieten", "seconds 1");
            Assert.Contains("Nicht genug Holz im Lager: 40 verfügbar.", Game.Ui);
            Assert.DoesNotContain("Zurückziehen", Game.Ui);

            // Cancelling: the own offer leaves the market and the goods come back.
            Game.Run("click Menge", "type 40", "click Anbieten", "seconds 1", "click Zurückziehen", "seconds 4");
            Assert.Contains("Angebot zurückgezogen", Game.Ui);
            Assert.DoesNotContain("Zurückziehen", Game.Ui);
            Assert.Equal(40, ProductionSystem.Instance.TradeStock(Ware.Holz));

            // Offering: the neighbour buys it and the money comes in.
            Game.Run("click Anbieten", "seconds 1");
            Assert.Contains("Zurückziehen", Game.Ui);
            int offer = (int)Call(other, "market")["offers"].First(o => (string)o["city"] == "Handelsdorf")["id"];
            Assert.Equal(true, (bool?)Call(other, "buy", new { offer })["ok"]);
            SaveNow();
            Assert.Equal(money - 210 + 40 * 6, Game.Find<CityEconomy>().Money);
            LeaveCity();
        }
    }
}
