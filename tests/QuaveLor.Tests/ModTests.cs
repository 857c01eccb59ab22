/*
 * Tests the mod system from the mods folder to a running city. The constructor points the
 * documents folder at a new temp folder, so ModManager.ModsFolder starts empty, and gathers every
 * ModManager.Message text in toasts; Dispose switches mods off, restores the old folder and
 * rescans. Helpers write mod folders and manifests by hand and build tiny probe DLLs in memory for
 * the code scanner. Two tests start the game and click through the Mods page and a new city; the
 * other two call ModManager.Scan or ModScanner.Scan directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Modding;
using UnityEngine;
using Xunit;

namespace QuaveLor.Tests
{
    /// <summary>Mods page and Stadtfest; each test gets its own documents folder and so its own mods folder.</summary>
    public class ModTests : IDisposable
    {
        readonly string documents = Path.Combine(Path.GetTempPath(), "quavelor-docs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the instance is created, before the constructor changes it; it may be null,
        /// and setting null in Dispose then removes the variable again.
        /// </summary>
        readonly string documentsBefore = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
        readonly List<string> toasts = new List<string>();

        public ModTests()
        {
            Directory.CreateDirectory(documents);
            // Set before the next line, so the mods folder is created inside the new documents
            // folder.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
            Directory.CreateDirectory(ModManager.ModsFolder);
            ModManager.Message += toasts.Add;
        }

        public void Dispose()
        {
            ModManager.Message -= toasts.Add;
            // Loaded code stays in memory; switched off it gets no more events and adds no more buildings.
            foreach (InstalledMod mod in ModManager.Mods.ToList())
                if (mod.Enabled) ModManager.SetEnabled(mod, false);
            // Restored after the mods are switched off and before Scan, so the rescan lists the
            // mods of the outer documents folder rather than those in the folder deleted next.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documentsBefore);
            ModManager.Scan();
            Directory.Delete(documents, true);
        }

        /// <summary>The zip the Stadtfest build writes (002_Stadtfest/bin/&lt;Config&gt;/net10.0/Stadtfest.zip).</summary>
        static string StadtfestZip()
        {
            // BaseDirectory ends with a separator; trimmed, output is the framework folder itself,
            // so its parent's name is the build configuration, e.g. .../bin/Debug/net10.0 gives
            // Debug, and the zip is looked for under that same configuration.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string config = output.Parent.Name;
            var dir = output;
            while (!Directory.Exists(Path.Combine(dir.FullName, "002_Stadtfest"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "002_Stadtfest", "bin", config, "net10.0", "Stadtfest.zip");
        }

        /// <summary>
        /// Writes the manifest text exactly as given, so broken JSON can be tested, and creates any
        /// subfolder a file path names, e.g. buildings/Stadtgarten.json makes buildings first.
        /// </summary>
        static void WriteMod(string folder, string manifest, params (string File, string Text)[] files)
        {
            string dir = Path.Combine(ModManager.ModsFolder, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "mod.json"), manifest);
            foreach (var (file, text) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
                File.WriteAllText(Path.Combine(dir, file), text);
            }
        }

        /// <summary>
        /// Builds the manifest by plain concatenation, so extra must begin with a comma;
        /// Manifest("zbasis", "1.5.0") gives { "id": "zbasis", "name": "zbasis", "version":
        /// "1.5.0", "api": 1 }.
        /// </summary>
        static string Manifest(string id, string version = "1.0.0", string extra = "")
            => "{ \"id\": \"" + id + "\", \"name\": \"" + id + "\", \"version\": \"" + version + "\", \"api\": 1" + extra + " }";

        static string Status(string id)
        {
            InstalledMod mod = ModManager.Find(id);
            return mod.Active ? "aktiv" : mod.Error ?? "aus";
        }

        /// <summary>A tiny DLL whose one method runs the IL given, made with the runtime's own assembly writer.</summary>
        static byte[] Dll(Action<ILGenerator> body)
        {
            // The running runtime's core library is given as the core assembly, so calls to File,
            // Path or Environment in the IL refer to the running runtime's types.
            var builder = new PersistedAssemblyBuilder(new AssemblyName("Probe"), typeof(object).Assembly);
            TypeBuilder type = builder.DefineDynamicModule("Probe").DefineType("Probe.Mod", TypeAttributes.Public);
            ILGenerator il = type.DefineMethod("Run", MethodAttributes.Public | MethodAttributes.Static).GetILGenerator();
            body(il);
            il.Emit(OpCodes.Ret);
            type.CreateType();
            // The assembly is only written to memory and returned as bytes; ModScanner.Scan takes
            // such bytes, and the first scanner test writes them into a mod folder.
            var stream = new MemoryStream();
            builder.Save(stream);
            return stream.ToArray();
        }

        static void Call(ILGenerator il, Type type, string method, params Type[] args)
        {
            MethodInfo m = type.GetMethod(method, args);
            il.Emit(OpCodes.Call, m);
            // A returned value is popped so the stack is empty at Run's Ret, which the void
            // method's IL needs to be valid.
            if (m.ReturnType != typeof(void)) il.Emit(OpCodes.Pop);
        }

        [Fact]
        public void ModsPageInstallsADroppedZipAsksBeforeCodeAndAppliesDataMods()
        {
            Game.Start();
            // The built zip is dropped into the mods folder; the rescan at Neu einlesen unpacks it
            // into an installed mod and deletes the zip.
            File.Copy(StadtfestZip(), Path.Combine(ModManager.ModsFolder, "Stadtfest.zip"));
            WriteMod("zpark", Manifest("parkmod", "1.2.0"),
                ("buildings/Stadtgarten.json", "{ \"base\": \"KleinerPark\", \"displayName\": \"Stadtgarten\", \"cost\": 9000 }"),
                ("roads/Prachtstrasse.json", "{ \"base\": \"Stadtstrasse\", \"displayName\": \"Prachtstraße\" }"),
                ("tweaks.json", "{ \"buildings\": { \"Stadtplatz\": { \"cost\": 21000 } }, \"roads\": { \"Gasse\": { \"costPerMeter\": 5 } } }"));
            Game.Run("click Mods", "click Neu einlesen");
            Assert.False(File.Exists(Path.Combine(ModManager.ModsFolder, "Stadtfest.zip")));
            string ui = Game.Ui;
            // Two mods, the unpacked Stadtfest and parkmod; parkmod's manifest has no author,
            // shown as unbekannt, and the data mod runs at once while the code mod starts switched
            // off.
            Assert.Contains("Installiert (2)", ui);
            Assert.Contains("1.0.0 · QuaveLor", ui);
            Assert.Contains("Ausgeschaltet", ui);
            Assert.Contains("1.2.0 · unbekannt", ui);
            Assert.Equal("aktiv", Status("parkmod"));

            // Switching on a mod with code first turns the button into a question; Enabled stays
            // false until Code erlauben? is clicked.
            Game.Run("click Einschalten");
            Assert.Contains("[Code erlauben?]", Game.Ui);
            Assert.False(ModManager.Find("stadtfest").Enabled);
            Game.Run("click Code erlauben?");
            Assert.Equal("aktiv", Status("stadtfest"));

            // Switched off, running code needs a restart; removal takes a second click.
            Game.Run("click Ausschalten");
            Assert.Equal("aus", Status("stadtfest"));
            Assert.Contains("Neustart nötig", Game.Ui);
            // Entfernen only asks; Wirklich? then deletes the installed folder, which is named by
            // the mod's id.
            Game.Run("click Entfernen", "click Wirklich?");
            Assert.Contains("Installiert (1)", Game.Ui);
            Assert.False(Directory.Exists(Path.Combine(ModManager.ModsFolder, "stadtfest")));

            // A new city is needed to see what the data mod added; Parks opens the park list,
            // where Stadtgarten shows its cost 9000 as 9.000 €.
            Game.Run("click Zurück", "click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 3", "click Parks");
            ui = Game.Ui;
            Assert.Contains("Stadtgarten", ui);
            Assert.Contains("9.000 €", ui);
            // Festplatz is not checked here: a mod's code switched off stays loaded until a restart.
            Assert.Equal(21000, SaveSystem.Instance.Definitions.First(d => d != null && d.name == "Stadtplatz").cost);
            Game.Run("key digit1");
            Assert.Contains("Prachtstraße", Game.Ui);
            Assert.Equal(5f, SaveSystem.Instance.RoadTypes.First(r => r != null && r.name == "Gasse").costPerMeter);
        }

        [Fact]
        public void StadtfestAddsFestplatzGreetsTheCityAndPaysTenEuroPerResidentEachMonth()
        {
            Game.Start();
            File.Copy(StadtfestZip(), Path.Combine(ModManager.ModsFolder, "Stadtfest.zip"));
            Game.Run("click Mods", "click Neu einlesen", "click Einschalten", "click Code erlauben?", "click Zurück",
                     "click Spielen", "click Weiter: Charakter erstellen", "click Stadt gründen", "seconds 2");
            Assert.Contains("Stadtfest-Mod aktiv: jeden Monat gibt es ein Fest.", Game.Ui);
            Game.Run("click Parks");
            Assert.Contains("Festplatz", Game.Ui);
            BuildingDefinition festplatz = SaveSystem.Instance.Definitions.First(d => d != null && d.displayName == "Festplatz");
            Assert.Equal((15000, 120, BuildCategory.Parks), (festplatz.cost, festplatz.upkeep, festplatz.category));

            var economy = Game.Find<CityEconomy>();
            var clock = GameClock.Instance;
            var gains = new List<int>();
            // population starts at -1, so the 0 asserted after the first month proves the
            // MonthPassed handler ran.
            int money = economy.Money, population = -1;
            // Each money change is stored as its difference to the previous amount and money moves
            // on, so gains holds single payments, e.g. 5000 then 5370 records 370.
            economy.MoneyChanged += now => { gains.Add(now - money); money = now; };
            clock.MonthPassed += () => population = CityStats.Population;

            // The empty city's month brings no fest; one finished home, and the next month does.
            clock.Restore(30, 1, 2026, 8f, clock.ElapsedDays);
            clock.Advance(1f);
            Assert.Equal(0, population);
            Assert.DoesNotContain(toasts, t => t.StartsWith("Stadtfest Nr."));
            // One Mehrfamilienhaus made straight through the factory and marked complete gives the
            // city residents without placing or building it.
            var home = BuildingFactory.Create(Resources.Load<BuildingDefinition>("Gebaeude/Mehrfamilienhaus"), null).GetComponent<PlacedBuilding>();
            home.IsComplete = true;
            clock.Restore(30, 2, 2026, 8f, clock.ElapsedDays);
            clock.Advance(1f);
            Assert.True(population > 0);
            // With, e.g., 40 residents the month brings a gain of 400 and the toast Stadtfest Nr.
            // 1: +400 € für die Stadtkasse!
            Assert.Contains(population * 10, gains);
            Assert.Contains($"Stadtfest Nr. 1: +{population * 10:N0} € für die Stadtkasse!", toasts);
        }

        [Fact]
        public void ScanChecksManifestsDuplicatesAndDependencies()
        {
            WriteMod("a-kaputt", "{ \"id\": ");
            WriteMod("b-ohne-api", "{ \"id\": \"ohneapi\", \"name\": \"x\", \"version\": \"1.0\" }");
            WriteMod("c-zukunft", "{ \"id\": \"zukunft\", \"name\": \"x\", \"version\": \"1.0\", \"api\": 2 }");
            // Two folders claim the id doppelt; d-erst stays active and e-zweit gets the Doppelt
            // vorhanden error.
            WriteMod("d-erst", Manifest("doppelt"));
            WriteMod("e-zweit", Manifest("doppelt"));
            // Loaded in dependency order, not by folder name.
            WriteMod("f-nutzer", Manifest("nutzer", extra: ", \"dependencies\": [{ \"id\": \"zbasis\", \"minVersion\": \"1.1\" }]"));
            // zbasis is 1.5.0: enough for nutzer's minimum 1.1, too old for alt's 2.0, as the
            // expected error text spells out.
            WriteMod("g-alt", Manifest("alt", extra: ", \"dependencies\": [{ \"id\": \"zbasis\", \"minVersion\": \"2.0\" }]"));
            WriteMod("h-fehlt", Manifest("fehlt", extra: ", \"dependencies\": [{ \"id\": \"gibtsnicht\" }]"));
            WriteMod("i-ring1", Manifest("ring1", extra: ", \"dependencies\": [{ \"id\": \"ring2\" }]"));
            WriteMod("j-ring2", Manifest("ring2", extra: ", \"dependencies\": [{ \"id\": \"ring1\" }]"));
            WriteMod("k-zbasis", Manifest("zbasis", "1.5.0"));
            WriteMod("l-aus", Manifest("aus"));
            // A dependency without an id is skipped, as the load order skips it.
            WriteMod("n-leer", Manifest("leer", extra: ", \"dependencies\": [{ \"minVersion\": \"1.0\" }, null]"));
            WriteMod("m-braucht-aus", Manifest("brauchtaus", extra: ", \"dependencies\": [{ \"id\": \"aus\" }]"));
            // The status file lists aus as switched off; brauchtaus depends on it and so gets an
            // error naming aus.
            File.WriteAllText(Path.Combine(ModManager.ModsFolder, "mods-status.json"), "{ \"disabled\": [\"aus\"] }");
            ModManager.Scan();

            Assert.StartsWith("mod.json fehlerhaft", Status("a-kaputt"));
            Assert.StartsWith("„api“ fehlt", Status("ohneapi"));
            Assert.StartsWith("Braucht eine neuere Spielversion", Status("zukunft"));
            Assert.True(ModManager.Mods.Single(m => m.Folder.EndsWith("d-erst")).Active);
            Assert.StartsWith("Doppelt vorhanden", ModManager.Mods.Single(m => m.Folder.EndsWith("e-zweit")).Error);
            Assert.Equal("aktiv", Status("nutzer"));
            Assert.Equal("Braucht „zbasis“ ab Version 2.0 (installiert: 1.5.0)", Status("alt"));
            Assert.Equal("Braucht die Mod „gibtsnicht“", Status("fehlt"));
            Assert.NotEqual("aktiv", Status("ring1"));
            Assert.NotEqual("aktiv", Status("ring2"));
            Assert.Equal("aus", Status("aus"));
            Assert.Equal("Braucht die eingeschaltete Mod „aus“", Status("brauchtaus"));
            Assert.Equal("aktiv", Status("leer"));
        }

        [Fact]
        public void ScannerBlocksDllsThatReachOutsideTheGame()
        {
            // Through the mods folder: switched on, the DLL is checked before it loads.
            byte[] dll = Dll(il => { il.Emit(OpCodes.Ldstr, "x"); Call(il, typeof(File), "ReadAllText", typeof(string)); });
            WriteMod("probe", Manifest("probe", extra: ", \"assembly\": \"Probe.dll\""));
            File.WriteAllBytes(Path.Combine(ModManager.ModsFolder, "probe", "Probe.dll"), dll);
            ModManager.Scan();
            // The scanner's finding becomes the mod's error text, and the mod stays inactive.
            ModManager.SetEnabled(ModManager.Find("probe"), true);
            Assert.Equal("Blockiert – mögliche Schadsoftware: Greift auf Dateien zu", Status("probe"));

            // ModScanner.Scan returns the findings for DLL bytes; Path.Combine and the
            // Environment.NewLine getter give none.
            Assert.Empty(ModScanner.Scan(Dll(il =>
            {
                il.Emit(OpCodes.Ldstr, "a"); il.Emit(OpCodes.Ldstr, "b"); Call(il, typeof(Path), "Combine", typeof(string), typeof(string));
                Call(il, typeof(Environment), "get_NewLine");
            })));
            Assert.Equal(new[] { "Liest oder ändert die Umgebung des Rechners" }, ModScanner.Scan(Dll(il =>
            {
                il.Emit(OpCodes.Ldstr, "HOME"); Call(il, typeof(Environment), "GetEnvironmentVariable", typeof(string));
            })));
            // Not every Path member passes: GetTempFileName counts as file access, while Combine
            // above does not.
            Assert.Equal(new[] { "Greift auf Dateien zu" }, ModScanner.Scan(Dll(il => Call(il, typeof(Path), "GetTempFileName"))));
            Assert.Equal(new[] { "Benutzt die fremde Bibliothek „Newtonsoft.Json“" }, ModScanner.Scan(Dll(il =>
            {
                il.Emit(OpCodes.Ldnull); Call(il, typeof(Newtonsoft.Json.JsonConvert), "SerializeObject", typeof(object));
            })));
            Assert.Equal(new[] { "DLL beschädigt oder nicht lesbar" }, ModScanner.Scan(new byte[] { 1, 2, 3 }));
        }
    }
}
