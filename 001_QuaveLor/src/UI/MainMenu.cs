/*
 * Builds the main menu on a UI Toolkit document. A title screen leads to sub-screens for a new
 * game, an online region, loading saves, mod management and options. Every screen is drawn by
 * clearing the shared `content` element and rebuilding it from the class's fields, so a state
 * change is shown by calling the matching Show method again rather than by editing controls in
 * place. Two stacked background layers crossfade on a timer behind `content`. Choices for map,
 * scenario, difficulty and character live in fields until StartGame copies them into GameStart and
 * loads the city scene. Portal, server and download work runs in coroutines whose callbacks set
 * fields and redraw.
 */
using AdvancedPeopleSystem;
using System;
using System.Collections.Generic;
using System.IO;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Traffic;
using QuaveLor.Online;
using QuaveLor.Modding;
using QuaveLor.World;
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>
    /// Das Hauptmenü: Titel, neues Spiel (mit Karten- und Charakterwahl), online, laden, Mods und Einstellungen.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Status colours: Good marks active or installed mods. Bad marks errors and
        /// incompatibility. Warn marks warnings, the restart notice, update hints and the "Code"
        /// tag on mod cards.
        /// </summary>
        static readonly Color Good = new Color(0.45f, 0.85f, 0.50f);

        static readonly Color Bad = new Color(0.95f, 0.45f, 0.40f);

        static readonly Color Warn = new Color(0.98f, 0.78f, 0.32f);

        static readonly Color Accent = UiKit.Accent;
        static readonly Color Text = UiKit.Text;
        static readonly Color Dim = UiKit.Dim;
        /// <summary>
        /// Glass is the translucent dark fill of panels and cards. GlassLight is the fainter fill
        /// of list rows and the rules box.
        /// </summary>
        static readonly Color Glass = new Color(0.05f, 0.07f, 0.10f, 0.78f);
        static readonly Color GlassLight = new Color(1f, 1f, 1f, 0.07f);

        /// <summary>
        /// root is the document's root element. content is the single child that every screen
        /// clears and refills, while the background built in Start stays untouched beneath it.
        /// </summary>
        VisualElement root;
        VisualElement content;
        /// <summary>
        /// bgA and bgB are the two stacked slideshow layers. bgOnA says which of them is currently
        /// visible, and bgIndex says which entry of backgrounds it shows.
        /// </summary>
        VisualElement bgA;
        VisualElement bgB;
        readonly List<Texture2D> backgrounds = new List<Texture2D>();
        int bgIndex;
        bool bgOnA = true;

        enum Tab { Frei, Szenarien }
        /// <summary>
        /// The new-game choices live in these fields, so they survive every redraw and a trip back
        /// from the character screen. custom starts from the preset returned for "deutschland" and
        /// is changed by the sliders of the self-defined map.
        /// </summary>
        Tab tab = Tab.Frei;
        string mapId = "deutschland";
        MapSettings custom = MapSettings.Preset("deutschland");
        string scenarioId = "stau";
        GameStart.Difficulty difficulty = GameStart.Difficulty.Normal;
        CharacterProfile profile = new CharacterProfile();
        /// <summary>
        /// Assigned in the inspector. Without it or its customizablePrefab, no 3D preview is built
        /// and the character steppers fall back to eight options.
        /// </summary>
        [SerializeField]
        CharacterLibrary characters;
        /// <summary>
        /// customPreview shows the generated image of the custom map. previewJob is the pending
        /// delayed regeneration, kept so a newer slider change can pause it.
        /// </summary>
        VisualElement customPreview;
        IVisualElementScheduledItem previewJob;
        /// <summary>
        /// previewRig parents the preview model, camera and light. previewTexture is what that
        /// camera renders into. DestroyPreview tears all of them down together.
        /// </summary>
        GameObject previewRig;
        CharacterCustomization previewModel;
        RenderTexture previewTexture;
        /// <summary>
        /// Yaw of the preview model in degrees about the vertical axis, changed by dragging across
        /// the preview.
        /// </summary>
        float previewYaw;
        enum ModTab { Installiert, Online }
        ModTab modTab = ModTab.Installiert;
        /// <summary>
        /// onlineMods stays null until the portal list has loaded once. onlineLoading marks a
        /// request in flight, and onlineError holds the text of the last failure.
        /// </summary>
        List<OnlineMod> onlineMods;
        string onlineError;
        bool onlineLoading;
        /// <summary>
        /// Holds the single action waiting for a second click, formed as "toggle:", "del:" or
        /// "install:" plus a mod id. Because it is one field, starting a new confirmation replaces
        /// any earlier one. Switching tabs or completing an action clears it.
        /// </summary>
        string confirmKey;
        string modSearch = "";
        /// <summary>
        /// modImages caches thumbnails by mod id. A null entry means a download has already
        /// started, so the image is not requested again. installing maps a mod id to its download
        /// progress from 0 to 1 while an install runs.
        /// </summary>
        readonly Dictionary<string, Texture2D> modImages = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, float> installing = new Dictionary<string, float>();
        /// <summary>
        /// region is the server's JSON for the player's region (size, hasCity, cities), or null
        /// when not loaded. onlineBusy marks a running region or claim request. regionFailed stops
        /// ShowOnline from starting the same failing load again on every redraw.
        /// </summary>
        JObject region;
        string onlineMessage;
        bool onlineBusy;
        bool regionFailed;
        /// <summary>
        /// Selected cell of the region map. The value -1 means nothing is picked yet, which lets
        /// RegionMap preselect the player's own city.
        /// </summary>
        int pickX = -1;
        int pickY = -1;

        /// <summary>
        /// Short alias for the translation lookup in GameSettings, used for nearly every visible
        /// string.
        /// </summary>
        static string T(string s) => GameSettings.T(s);

        /// <summary>
        /// Redraws the whole mods screen: a header with tab switcher and folder, portal and refresh
        /// buttons, an optional restart notice, then the installed or online list inside a scroll
        /// panel. Every button on this screen ends by calling ShowMods (or FillOnline), so
        /// confirmations, tab changes and progress always come from the fields, not from the
        /// existing controls.
        /// </summary>
        void ShowMods()
        {
            VisualElement body = Screen("Mods", ShowTitle);
            // Removing before adding keeps exactly one subscription however often this screen is
            // redrawn. Adding alone would stack one more handler per redraw.
            ModManager.Changed -= RefreshModsIfOpen;
            ModManager.Changed += RefreshModsIfOpen;
            VisualElement tabs = Row();
            tabs.style.marginTop = 22;
            var switcher = Segments(new[] { T("Installiert") + $" ({ModManager.Mods.Count})", T("Online im Portal") },
                (int)modTab, i =>
                {
                    modTab = (ModTab)i;
                    confirmKey = null;
                    // The portal list is fetched only the first time the online tab opens while no
                    // request runs. Later visits reuse the cached list until the refresh button is
                    // used.
                    if (modTab == ModTab.Online && onlineMods == null && !onlineLoading) LoadOnline();
                    ShowMods();
                });
            switcher.style.width = 420;
            tabs.Add(switcher);
            VisualElement gap = new VisualElement();
            gap.style.flexGrow = 1;
            tabs.Add(gap);
            // The third button changes meaning with the tab. On the online tab it refetches the
            // portal list; on the installed tab it rescans the local mod folder.
            foreach (var (label, act) in new (string, Action)[]
            {
                ("Mod-Ordner öffnen", () => { Directory.CreateDirectory(ModManager.ModsFolder);
                    Application.OpenURL("file:///" + ModManager.ModsFolder.Replace('\\', '/')); }),
                ("Portal im Browser", () => Application.OpenURL(ModApi.PortalUrl)),
                (modTab == ModTab.Online ? "Aktualisieren" : "Neu einlesen", () =>
                {
                    if (modTab == ModTab.Online) LoadOnline(); else ModManager.Scan();
                    ShowMods();
                })
            })
            {
                var b = Btn(T(label), act, false, 36);
                b.style.marginLeft = 8;
                b.style.paddingLeft = 14;
                b.style.paddingRight = 14;
                tabs.Add(b);
            }

            body.Add(tabs);
            if (ModManager.RestartRequired)
            {
                var restart = L(T("Neustart nötig: Code-Mods lassen sich erst nach einem Neustart des Spiels abschalten oder austauschen."), 14, Warn);
                restart.style.marginTop = 12;
                body.Add(restart);
            }

            var panel = Panel();
            panel.style.marginTop = 14;
            panel.style.flexGrow = 1;
            panel.style.maxWidth = 1000;
            body.Add(panel);
            var scroll = new ScrollView();
            scroll.style.flexGrow = 1;
            panel.Add(scroll);
            // The online list also receives the panel because it places its search field above the
            // scroll view inside that panel.
            if (modTab == ModTab.Installiert) InstalledList(scroll);
            else OnlineList(panel, scroll);
            var foot = L($"{T("Spielversion")} {ModApi.GameVersion} · Mod-API 1 · {ModManager.ModsFolder}", 12, Dim);
            foot.style.marginTop = 10;
            body.Add(foot);
        }

        /// <summary>
        /// Handler for ModManager.Changed. Both mod lists put a label with class "mods-marker" at
        /// the top of their scroll view. If the current content has no such label, another screen
        /// is showing, so the handler detaches itself instead of drawing the mods screen over it.
        /// </summary>
        void RefreshModsIfOpen()
        {
            if (content != null && content.Q<Label>(null, "mods-marker") == null)
            {
                ModManager.Changed -= RefreshModsIfOpen;
                return;
            }
            ShowMods();
        }

        void InstalledList(ScrollView scroll)
        {
            // Marker that RefreshModsIfOpen looks for to tell that the mods screen is still open.
            scroll.Add(new Label { name = "marker" }.WithClass("mods-marker"));
            if (ModManager.Mods.Count == 0)
            {
                scroll.Add(L(T("Noch keine Mods installiert. Im Reiter „Online im Portal“ findest du Mods zum Installieren – oder lege einen Mod-Ordner bzw. eine ZIP-Datei in den Mod-Ordner."), 15, Dim));
                return;
            }
            foreach (InstalledMod mod in ModManager.Mods)
            {
                var (row, info, actions) = ModRow(mod.Manifest.name,
                    mod.Manifest.version + " · " + (mod.Manifest.author ?? T("unbekannt")),
                    mod.Manifest.description, null, mod.HasCode);
                // Active wins over everything, so an active mod with an error still shows "Aktiv".
                // Otherwise the error text shows in red, and a mod without error shows a dimmed
                // "off" state.
                var (state, tone) = mod.Active ? (T("Aktiv"), Good) : mod.Error != null ? (mod.Error, Bad) : (T("Ausgeschaltet"), Dim);
                var status = L(state, 13, tone);
                status.style.marginTop = 4;
                info.Add(status);
                foreach (var warning in mod.Warnings) info.Add(L("⚠ " + warning, 12, Warn));
                string key = "toggle:" + mod.Id;
                // Only switching on a mod that contains code asks for confirmation. Switching off
                // never does.
                bool needsConfirm = !mod.Enabled && mod.HasCode;
                // A disabled mod with an error cannot be switched on. The exception is an error
                // starting with "Braucht die eingeschaltete", which leaves the button usable. An
                // enabled mod can always be switched off.
                bool allowed = mod.Enabled || mod.Error == null || mod.Error.StartsWith("Braucht die eingeschaltete");
                // The label depends on state. An enabled mod offers "Ausschalten". A pending
                // confirmation for this mod asks "Code erlauben?". Otherwise the button offers
                // "Einschalten". The primary (accent) style is used only for a switch-on the
                // player may actually perform.
                var button = Btn(mod.Enabled ? T("Ausschalten") : confirmKey == key ? T("Code erlauben?") : T("Einschalten"), () =>
                {
                    // The first click on a code mod only records confirmKey and redraws, which
                    // shows the question and the warning line. The second click, with confirmKey
                    // already equal to key, performs the change.
                    if (needsConfirm && confirmKey != key) { confirmKey = key; ShowMods(); return; }
                    confirmKey = null;
                    ModManager.SetEnabled(mod, !mod.Enabled);
                    ShowMods();
                }, !mod.Enabled && allowed, 36);
                button.style.width = 150;
                button.SetEnabled(allowed);
                actions.Add(button);
                string delKey = "del:" + mod.Id;
                // Removal always takes two clicks. The first turns the label into "Wirklich?" by
                // storing the "del:" key; the second uninstalls and redraws.
                var del = Btn(confirmKey == delKey ? T("Wirklich?") : T("Entfernen"), () =>
                {
                    if (confirmKey != delKey) { confirmKey = delKey; ShowMods(); return; }
                    confirmKey = null;
                    ModManager.Uninstall(mod);
                    ShowMods();
                }, false, 36);
                del.style.width = 120;
                del.style.marginLeft = 8;
                actions.Add(del);
                // The warning appears only on the row whose code confirmation is pending.
                if (needsConfirm && confirmKey == key) info.Add(L(T("Diese Mod enthält Programmcode, der mit deinen Rechten läuft. Nur einschalten, wenn du dem Autor vertraust."), 12, Warn));
                scroll.Add(row);
            }
        }

        /// <summary>Die Modliste vom Portal – einmal laden, dann im Speicher halten.</summary>
        void LoadOnline()
        {
            // The callbacks redraw only when the online tab is still selected. A response arriving
            // after a tab switch just fills the cache for the next visit.
            onlineLoading = true;
            onlineError = null;
            StartCoroutine(ModRepository.List(list =>
            {
                onlineLoading = false;
                onlineMods = list;
                if (modTab == ModTab.Online) ShowMods();
            }, error =>
            {
                onlineLoading = false;
                onlineError = error;
                if (modTab == ModTab.Online) ShowMods();
            }));
        }

        /// <summary>
        /// The search field's callback refills only the list through FillOnline and leaves the rest
        /// of the screen alone, so the text field itself is not rebuilt while the player types.
        /// </summary>
        void OnlineList(VisualElement panel, ScrollView scroll)
        {
            scroll.Add(new Label { name = "marker" }.WithClass("mods-marker"));
            var search = new TextField { value = modSearch };
            search.style.marginBottom = 10;
            search.style.height = 34;
            search.RegisterValueChangedCallback(e =>
            {
                modSearch = e.newValue;
                FillOnline(scroll);
            });
            panel.Insert(0, search);
            FillOnline(scroll);
        }

        /// <summary>
        /// Clears and rebuilds the online rows. The checks run in order: loading, then error, then
        /// not yet loaded. A row list is drawn only when onlineMods holds a loaded list. Each row
        /// starts with the marker label so the mods screen is still detected after a refill.
        /// </summary>
        void FillOnline(ScrollView scroll)
        {
            scroll.Clear();
            scroll.Add(new Label { name = "marker" }.WithClass("mods-marker"));
            if (onlineLoading)
            {
                scroll.Add(L(T("Lade Mods aus dem Portal …"), 15, Dim));
                return;
            }
            if (onlineError != null)
            {
                scroll.Add(L(onlineError, 15, Bad));
                return;
            }
            if (onlineMods == null) return;
            // The filter matches the search text case-insensitively as a substring of name, author
            // or summary, treating missing fields as empty. Sorting puts compatible mods first
            // (false sorts before true), then most downloads first. For example: an incompatible
            // mod with 900 downloads, a compatible one with 10 and a compatible one with 50 are
            // shown as 50, 10, 900.
            var shown = onlineMods
                .Where(m => string.IsNullOrEmpty(modSearch)
                    || (m.name ?? "").IndexOf(modSearch, StringComparison.OrdinalIgnoreCase) >= 0
                    || (m.author ?? "").IndexOf(modSearch, StringComparison.OrdinalIgnoreCase) >= 0
                    || (m.summary ?? "").IndexOf(modSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(m => m.Incompatibility != null)
                .ThenByDescending(m => m.downloads)
                .ToList();
            if (shown.Count == 0)
            {
                // An empty portal and a search without matches get different messages.
                scroll.Add(L(onlineMods.Count == 0 ? T("Im Portal gibt es noch keine Mods.") : T("Keine Mod passt zur Suche."), 15, Dim));
                return;
            }
            foreach (OnlineMod mod in shown)
            {
                var installed = ModManager.Find(mod.id);
                string meta = $"{mod.version} · {mod.author} · {mod.downloads} {T("Downloads")} · {FormatSize(mod.size)}";
                modImages.TryGetValue(mod.id, out var image);
                var (row, info, actions) = ModRow(mod.name, meta, mod.summary, image, mod.hasCode);
                // Each thumbnail is requested once per id. The null placeholder blocks repeated
                // requests while the download runs. When the texture arrives, the list is refilled
                // so the row picks it up from the cache, provided the online tab is still
                // selected.
                if (image == null && !string.IsNullOrEmpty(mod.image) && !modImages.ContainsKey(mod.id))
                {
                    modImages[mod.id] = null;
                    StartCoroutine(ModRepository.Image(mod.image, tex =>
                    {
                        modImages[mod.id] = tex;
                        if (modTab == ModTab.Online) FillOnline(scroll);
                    }));
                }
                var incompatible = mod.Incompatibility;
                // An update is offered only when the portal version compares greater than the
                // installed one according to ModManifest.CompareVersions.
                bool canUpdate = installed != null && ModManifest.CompareVersions(mod.version, installed.Manifest.version) > 0;
                if (incompatible != null) info.Add(L(T("Nicht kompatibel: ") + incompatible, 13, Bad));
                else if (installed != null) info.Add(L(canUpdate ? T("Installiert") + ": " + installed.Manifest.version + " – " + T("Update verfügbar") : T("Installiert"), 13, canUpdate ? Warn : Good));
                string key = "install:" + mod.id;
                bool busy = installing.TryGetValue(mod.id, out var progress);
                // Label priority: a running install shows its percentage (progress 0.374 shows "37
                // %"), then incompatibility, then a pending code confirmation. After those come
                // "Installieren" for new mods, "Aktualisieren" for newer versions and "Neu
                // installieren" otherwise.
                string label = busy ? $"{Mathf.RoundToInt(progress * 100)} %"
                    : incompatible != null ? T("Nicht kompatibel")
                    : confirmKey == key ? T("Code erlauben?")
                    : installed == null ? T("Installieren") : canUpdate ? T("Aktualisieren") : T("Neu installieren");
                var button = Btn(label, () =>
                {
                    // Confirmation is asked for a code mod only when it is not installed or is
                    // installed but switched off. An enabled code mod updates with one click.
                    if (mod.hasCode && confirmKey != key && (installed == null || !installed.Enabled))
                    {
                        confirmKey = key;
                        FillOnline(scroll);
                        return;
                    }
                    confirmKey = null;
                    // Progress is registered before the refill so the row is redrawn at once as
                    // busy, with a disabled button showing 0 %.
                    installing[mod.id] = 0f;
                    FillOnline(scroll);
                    // The progress callback only writes the dictionary. Success drops the entry
                    // and redraws the whole mods screen, which also updates the installed count in
                    // the tab label. Failure drops the entry and inserts the message at index 1,
                    // directly below the marker label at the top of the list.
                    StartCoroutine(ModRepository.Install(mod, true,
                        p => installing[mod.id] = p,
                        _ => { installing.Remove(mod.id); ShowMods(); },
                        error =>
                        {
                            installing.Remove(mod.id);
                            // Clearing onlineError keeps FillOnline on its list branch. The
                            // install failure is shown as its own row instead of replacing the
                            // whole list.
                            onlineError = null;
                            FillOnline(scroll);
                            var err = L(mod.name + ": " + error, 14, Bad);
                            scroll.Insert(1, err);
                        }));
                }, incompatible == null && (installed == null || canUpdate), 36);
                button.style.width = 160;
                button.SetEnabled(incompatible == null && !busy);
                // While busy, the button text is refreshed every 200 ms from installing, because
                // the progress callback does not redraw anything itself.
                if (busy) button.schedule.Execute(() =>
                {
                    if (installing.TryGetValue(mod.id, out var p)) button.text = $"{Mathf.RoundToInt(p * 100)} %";
                }).Every(200);
                actions.Add(button);
                if (!string.IsNullOrEmpty(mod.page))
                {
                    var details = Btn(T("Details"), () => Application.OpenURL(mod.page), false, 36);
                    details.style.width = 100;
                    details.style.marginLeft = 8;
                    actions.Add(details);
                }
                if (confirmKey == key) info.Add(L(T("Diese Mod enthält Programmcode, der mit deinen Rechten läuft. Nur installieren, wenn du dem Autor vertraust."), 12, Warn));
                scroll.Add(row);
            }
        }

        /// <summary>
        /// Below 1 MiB the size is shown in whole KB with at least 1, so 300 bytes gives "1 KB" and
        /// 512000 gives "500 KB". From 1 MiB on it shows MB with one decimal, so 3670016 bytes
        /// gives "3.5 MB".
        /// </summary>
        static string FormatSize(long bytes) =>
            bytes < 1024 * 1024 ? $"{Mathf.Max(1, bytes / 1024)} KB" : $"{bytes / 1048576f:0.0} MB";

        /// <summary>Eine Mod-Karte: Bild, Titel, Infos, Beschreibung – links die Textspalte, rechts die Buttons.</summary>
        (VisualElement card, VisualElement info, VisualElement actions) ModRow(string title, string meta, string description, Texture2D image, bool hasCode)
        {
            var row = Row();
            row.style.alignItems = Align.FlexStart;
            row.style.backgroundColor = GlassLight;
            Round(row, 12);
            Pad(row, 16, 12);
            row.style.marginBottom = 8;
            var thumb = new VisualElement();
            thumb.style.width = 96;
            thumb.style.height = 64;
            thumb.style.marginRight = 14;
            thumb.style.flexShrink = 0;
            Round(thumb, 8);
            thumb.style.backgroundColor = new Color(1, 1, 1, 0.06f);
            if (image != null)
            {
                thumb.style.backgroundImage = new StyleBackground(image);
                thumb.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            }
            row.Add(thumb);
            var info = new VisualElement();
            info.style.flexGrow = 1;
            info.style.flexShrink = 1;
            var titleRow = Row();
            titleRow.Add(L(title, 17, Text, true));
            // Mods with code get a yellow "Code" tag beside the title.
            if (hasCode)
            {
                var tag = L("Code", 11, new Color(0.08f, 0.08f, 0.10f), true);
                tag.style.backgroundColor = Warn;
                Round(tag, 6);
                Pad(tag, 6, 1);
                tag.style.marginLeft = 8;
                titleRow.Add(tag);
            }
            info.Add(titleRow);
            info.Add(L(meta, 12, Dim));
            if (!string.IsNullOrEmpty(description))
            {
                var text = L(description, 13, new Color(0.85f, 0.88f, 0.92f));
                text.style.marginTop = 4;
                info.Add(text);
            }
            row.Add(info);
            var actions = Row();
            actions.style.marginLeft = 12;
            actions.style.flexShrink = 0;
            row.Add(actions);
            return (row, info, actions);
        }

        /// <summary>
        /// Redraws the online screen. Without a login it shows the login form and resets
        /// regionFailed, so a fresh login may load the region again. With a login it starts a
        /// region load only when none is loaded, none is running and the last one did not fail.
        /// That guard matters because LoadRegion's callbacks call ShowOnline again.
        /// </summary>
        void ShowOnline()
        {
            VisualElement body = Screen("Online", ShowTitle);
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1;
            scroll.style.marginTop = 24;
            body.Add(scroll);
            var panel = Panel();
            panel.style.maxWidth = 1180;
            panel.style.flexShrink = 0;
            scroll.Add(panel);

            if (!OnlineSession.LoggedIn)
            {
                regionFailed = false;
                OnlineLogin(panel);
                return;
            }
            if (region == null && !onlineBusy && !regionFailed) LoadRegion();
            var head = Row();
            head.style.justifyContent = Justify.SpaceBetween;
            // The heading shows the region name from the "region" key, or a loading text until the
            // region arrives.
            head.Add(L(region != null ? T("Region") + " " + (string)region["region"] : T("Region wird geladen …"), 22, Text, true));
            var user = Row();
            user.Add(L(T("Angemeldet als") + " " + OnlineSession.User, 13, Dim));
            // Logging out clears the cached region, so the next login loads its own region.
            var logout = Btn(T("Abmelden"), () => StartCoroutine(OnlineSession.Logout(() => { region = null; ShowOnline(); })), false, 32);
            logout.style.marginLeft = 12;
            logout.style.paddingLeft = 12;
            logout.style.paddingRight = 12;
            user.Add(logout);
            head.Add(user);
            panel.Add(head);
            panel.Add(Rules());
            if (region != null) RegionMap(panel);
            if (!string.IsNullOrEmpty(onlineMessage))
            {
                var msg = L(onlineMessage, 14, Accent);
                msg.style.marginTop = 10;
                panel.Add(msg);
            }
        }

        /// <summary>Hat die Stadt auf dieser Seite einen Anschluss? (reiner Helfer für die Karte)</summary>
        static bool Linked(JToken c, string side, string mode) =>
            c?["links"] is JObject l && l[side] is JObject s && s[mode]?.Type == JTokenType.Boolean && (bool)s[mode]!;

        /// <summary>
        /// Draws an n×n grid of 26 px cell buttons on a 30 px pitch. The 4 px gaps between them
        /// hold the connection bars. An 8×8 region, for example, gives a 240 px square map. The
        /// info column beside it describes the picked cell.
        /// </summary>
        void RegionMap(VisualElement panel)
        {
            int n = (int)region["size"];
            bool hasCity = (bool)region["hasCity"];
            var cities = new Dictionary<(int, int), JToken>();
            // Cities are keyed by their (x, y) cell. If two entries share a cell, the later one
            // replaces the earlier.
            foreach (JToken c in (JArray)region["cities"]) cities[((int)c["x"], (int)c["y"])] = c;
            // With nothing picked yet, the player's own city is preselected. If several are marked
            // mine, the last one wins.
            if (pickX < 0)
                foreach (JToken c in cities.Values) if ((bool)c["mine"]) { pickX = (int)c["x"]; pickY = (int)c["y"]; }
            var row = Row();
            row.style.alignItems = Align.FlexStart;
            row.style.marginTop = 14;
            panel.Add(row);
            var map = new VisualElement();
            map.style.width = n * 30;
            map.style.height = n * 30;
            map.style.flexShrink = 0;
            map.style.minHeight = n * 30;
            row.Add(map);
            row.style.flexShrink = 0;
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Copies of the loop variables, so each click handler captures its own cell rather
                // than the final loop values.
                int cx = x, cy = y;
                cities.TryGetValue((x, y), out var city);
                // Clicking any cell, free or taken, selects it and redraws the whole online
                // screen.
                var cell = new Button(() => { pickX = cx; pickY = cy; ShowOnline(); }) { text = "" };
                cell.style.position = Position.Absolute;
                cell.style.left = x * 30;
                cell.style.top = y * 30;
                cell.style.width = 26;
                cell.style.height = 26;
                cell.style.marginLeft = 0;
                cell.style.marginRight = 0;
                cell.style.marginTop = 0;
                cell.style.marginBottom = 0;
                var selected = cx == pickX && cy == pickY;
                float frame = selected ? 2 : 0;
                cell.style.borderTopWidth = frame;
                cell.style.borderBottomWidth = frame;
                cell.style.borderLeftWidth = frame;
                cell.style.borderRightWidth = frame;
                cell.style.borderTopColor = Color.white;
                cell.style.borderBottomColor = Color.white;
                cell.style.borderLeftColor = Color.white;
                cell.style.borderRightColor = Color.white;
                Round(cell, 5);
                bool mine = city != null && (bool)city["mine"];
                // Größere Städte leuchten heller – so wird die Größe auf einen Blick sichtbar.
                float size = city != null ? Mathf.Clamp01(Mathf.Log10((int)city["population"] + 10) / 5f) : 0;
                // The player's city is always yellow. Other cities blend from dark to light blue
                // by size, where population 990 gives log10(1000)/5 = 0.6 and 99,990 or more
                // reaches the brightest colour. Free land stays a faint white.
                cell.style.backgroundColor = mine ? new Color(0.98f, 0.78f, 0.32f, 1) : city != null
                    ? Color.Lerp(new Color(0.20f, 0.30f, 0.45f), new Color(0.45f, 0.65f, 0.95f), size)
                    : new Color(1, 1, 1, 0.06f);
                if (city != null && (bool)city["online"])
                {
                    // Wer gerade online ist, ist als heller Punkt zu erkennen.
                    var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                    dot.style.position = Position.Absolute;
                    dot.style.right = 3;
                    dot.style.top = 3;
                    dot.style.width = 6;
                    dot.style.height = 6;
                    Round(dot, 3);
                    dot.style.backgroundColor = new Color(0.45f, 0.95f, 0.5f);
                    cell.Add(dot);
                }
                cell.tooltip = city != null ? $"{(string)city["name"]} · {(int)city["population"]:N0} {T("Einw.")}" : T("Freies Land");
                UiKit.Hover(cell);
                map.Add(cell);
                // Verbindungen zum östlichen und südlichen Nachbarn, wenn beide Seiten angeschlossen sind.
                foreach (var (side, opp, dx, dy) in new[] { ("e", "w", 1, 0), ("s", "n", 0, 1) })
                {
                    // Only the east and south neighbours are checked, so each pair of cities is
                    // handled once. A bar is drawn only when both cities report a connection on
                    // their facing sides, for example east on this city and west on its neighbour.
                    if (city == null || !cities.TryGetValue((x + dx, y + dy), out var other)) continue;
                    bool rail = Linked(city, side, "rail") && Linked(other, opp, "rail");
                    bool road = Linked(city, side, "road") && Linked(other, opp, "road");
                    if (!rail && !road) continue;
                    var link = new VisualElement { pickingMode = PickingMode.Ignore };
                    link.style.position = Position.Absolute;
                    // Bahn weiß, Straße gelb – gibt es beides, wird die Bahn gezeigt.
                    link.style.backgroundColor = rail ? new Color(0.88f, 0.88f, 0.94f) : new Color(0.98f, 0.78f, 0.32f);
                    // An east bar sits in the gap after the cell, at x*30+26, and is centred on
                    // the 26 px cell at y*30+11. For x=2, y=1 this gives left 86, top 41. A south
                    // bar mirrors this below the cell.
                    if (dx == 1) { link.style.left = x * 30 + 26; link.style.top = y * 30 + 13 - 2; link.style.width = 4; link.style.height = 4; }
                    else { link.style.left = x * 30 + 13 - 2; link.style.top = y * 30 + 26; link.style.width = 4; link.style.height = 4; }

                    map.Add(link);
                }
            }
            var info = new VisualElement();
            info.style.marginLeft = 24;
            info.style.flexGrow = 1;
            info.style.flexShrink = 1;
            info.style.minWidth = 280;
            row.Add(info);
            // The right column shows a hint when nothing is picked, CityInfo for a taken cell, and
            // FreeInfo for empty land.
            cities.TryGetValue((pickX, pickY), out var sel);
            if (pickX < 0) info.Add(L(T("Wähle ein Feld auf der Karte."), 14, Dim));
            else if (sel != null) CityInfo(info, sel);
            else FreeInfo(info, cities, hasCity);
            var legend = L(T("Gelb: deine Stadt · Blau: andere Städte (heller = größer) · grüner Punkt: gerade online · Striche: Straße/Autobahn (gelb) oder Bahn (weiß) zwischen Nachbarn"), 11, Dim);
            legend.style.marginTop = 18;
            info.Add(legend);
        }

        /// <summary>
        /// Describes a picked city: name (accent-coloured if it is the player's), mayor,
        /// population, online state and the connection on each map edge. Only the player's own city
        /// gets an open button.
        /// </summary>
        void CityInfo(VisualElement info, JToken sel)
        {
            bool mine = (bool)sel["mine"];
            info.Add(L((string)sel["name"], 22, mine ? Accent : Text, true));
            info.Add(L(T("Bürgermeister") + ": " + (string)sel["mayor"], 14, Dim));
            info.Add(L($"{(int)sel["population"]:N0} {T("Einwohner")}" + ((bool)sel["online"] ? " · " + T("gerade online") : ""), 14, Dim));
            var links = new System.Text.StringBuilder();
            foreach (var (side, name) in new[] { ("n", "Norden"), ("e", "Osten"), ("s", "Süden"), ("w", "Westen") })
            {
                // Rail is named first and combined with highway or road. Highway wins over road,
                // so a side with rail and road reads "Bahn + Straße", and a side with nothing
                // reads "–".
                string anschluss = Linked(sel, side, "rail")
                    ? "Bahn" + (Linked(sel, side, "highway") ? " + Autobahn" : Linked(sel, side, "road") ? " + Straße" : "")
                    : Linked(sel, side, "highway") ? "Autobahn" : Linked(sel, side, "road") ? "Straße" : "–";
                links.Append(T(name) + ": " + anschluss + "\n");
            }
            var linksHead = L(T("Anschlüsse am Kartenrand"), 13, Text, true);
            linksHead.style.marginTop = 12;
            info.Add(linksHead);
            info.Add(L(links.ToString().TrimEnd(), 12, Dim));
            if (!mine) return;
            var open = Btn(T("Meine Stadt öffnen"), () =>
            {
                onlineMessage = T("Stadt wird geladen …");
                ShowOnline();
                // The message passed back by OpenCity replaces the loading text and the screen is
                // redrawn.
                StartCoroutine(OnlineSession.OpenCity(e => { onlineMessage = e; ShowOnline(); }));
            }, true, 52);
            open.style.marginTop = 16;
            open.style.width = 280;
            info.Add(open);
        }

        /// <summary>
        /// Describes a picked free cell. It counts cities in the eight surrounding cells and shows
        /// the cell 1-based, so pick (0, 4) reads "Feld 1 / 5". The name field and found button
        /// appear only while the player has no city.
        /// </summary>
        void FreeInfo(VisualElement info, Dictionary<(int, int), JToken> cities, bool hasCity)
        {
            info.Add(L(T("Freies Land"), 22, Text, true));
            info.Add(L($"{T("Feld")} {pickX + 1} / {pickY + 1}", 14, Dim));
            int near = 0;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if ((dx != 0 || dy != 0) && cities.ContainsKey((pickX + dx, pickY + dy))) near++;
            info.Add(L(near > 0 ? string.Format(T("{0} Nachbarstädte – mit direkten Nachbarn ist der Handel am günstigsten."), near) : T("Noch keine Nachbarn."), 13, Dim));
            if (hasCity) return;
            var name = new TextField(T("Name der Stadt"));
            name.value = "";
            name.maxLength = 40;
            name.style.marginTop = 14;
            name.style.height = 40;
            name.style.fontSize = 15;
            info.Add(name);
            var claim = Btn(T("Hier gründen"), () =>
            {
                onlineBusy = true;
                // The name is trimmed before sending. On success the region is cleared so the next
                // redraw reloads it with the new city. Either outcome ends the busy state.
                StartCoroutine(OnlineSession.Claim(pickX, pickY, name.value.Trim(),
                    () => { onlineBusy = false; region = null; onlineMessage = T("Stadt gegründet – viel Erfolg!"); ShowOnline(); },
                    e => { onlineBusy = false; onlineMessage = e; ShowOnline(); }));
            }, true, 46);
            claim.style.marginTop = 10;
            claim.style.width = 220;
            info.Add(claim);
        }

        /// <summary>
        /// Builds the box with the online rules text. It appears on both the login form and the
        /// region screen.
        /// </summary>
        VisualElement Rules()
        {
            var box = new VisualElement { style = { marginTop = 10, backgroundColor = GlassLight } };
            Round(box, 10);
            Pad(box, 14, 10);
            box.Add(L(T("Online-Regeln: keine Mods · Zeit läuft höchstens normal schnell (1×) · gespeichert wird nur auf dem Server · der Server prüft Zeit, Geld und Einwohner – Schummeln setzt die Stadt zurück."), 13, Dim));
            return box;
        }

        /// <summary>
        /// A failure sets regionFailed and stores the error as the screen message, so ShowOnline
        /// shows it instead of retrying at once. Opening the online screen again from the title
        /// resets the flag.
        /// </summary>
        void LoadRegion()
        {
            onlineBusy = true;
            StartCoroutine(OnlineSession.Region(r =>
            {
                onlineBusy = false;
                region = r;
                ShowOnline();
            }, e =>
            {
                onlineBusy = false;
                regionFailed = true;
                onlineMessage = e;
                ShowOnline();
            }));
        }

        /// <summary>
        /// Builds the login form into the panel, narrowed to 560 px. Pressing Return or the keypad
        /// Enter in the password field runs the same DoLogin as the button.
        /// </summary>
        void OnlineLogin(VisualElement panel)
        {
            panel.style.maxWidth = 560;
            panel.Add(L(T("Mit deinem Dream-City-Konto anmelden"), 22, Text, true));
            panel.Add(Rules());
            var name = new TextField(T("Benutzername oder E-Mail")) { maxLength = 190 };
            var pass = new TextField(T("Passwort")) { isPasswordField = true, maxLength = 200 };
            foreach (var f in new[] { name, pass })
            {
                f.style.marginTop = 12;
                f.style.height = 40;
                f.style.fontSize = 15;
                panel.Add(f);
            }
            pass.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) DoLogin();
            });
            var row = Row();
            row.style.marginTop = 16;
            var login = Btn(T("Anmelden"), DoLogin, true, 48);
            login.style.width = 200;
            row.Add(login);
            // These buttons open the account registration and password reset pages in the browser.
            foreach (var (label, url) in new[] { (T("Konto erstellen"), "https://portal.example/mods/register.php"), (T("Passwort vergessen"), "https://portal.example/mods/forgot.php") })
            {
                var b = Btn(label, () => Application.OpenURL(url), false, 40);
                b.style.marginLeft = 10;
                b.style.paddingLeft = 14;
                b.style.paddingRight = 14;
                row.Add(b);
            }
            panel.Add(row);
            if (!string.IsNullOrEmpty(onlineMessage))
            {
                var msg = L(onlineMessage, 14, Accent);
                msg.style.marginTop = 10;
                panel.Add(msg);
            }
            // Local function capturing both fields. The user name is trimmed, the password is sent
            // as typed. Success clears the message and the region so the logged-in screen loads
            // fresh.
            void DoLogin()
            {
                onlineMessage = T("Anmelden …");
                StartCoroutine(OnlineSession.Login(name.value.Trim(), pass.value,
                    () => { onlineMessage = null; region = null; ShowOnline(); },
                    e => { onlineMessage = e; ShowOnline(); }));
            }
        }

        void Start()
        {
            // Time and cursor are reset so the menu responds even if a previous scene stopped time
            // or locked and hid the cursor.
            Time.timeScale = 1;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            root = GetComponent<UIDocument>().rootVisualElement;
            UiKit.Apply(root);
            // Tries menu_1 to menu_5 from Resources and keeps only those that exist, so the
            // slideshow works with any number of them.
            for (int i = 1; i <= 5; i++)
            {
                var tex = Resources.Load<Texture2D>("Menu/menu_" + i);
                if (tex != null) backgrounds.Add(tex);
            }
            // The background is added to root before content, so every screen draws on top of it.
            BuildBackground();
            content = new VisualElement();
            Fill(content);
            root.Add(content);
            // A character chosen earlier in this session is kept as the starting profile.
            if (GameStart.CharacterChosen) profile = GameStart.Character;
            ShowTitle();
            // The slideshow advances every 7 seconds, the first time 7 seconds after start.
            InvokeRepeating(nameof(NextBackground), 7f, 7f);
        }

        void OnDestroy()
        {
            // Frees the preview objects and detaches the mods handler, so it is not called after
            // this menu is gone.
            DestroyPreview();
            ModManager.Changed -= RefreshModsIfOpen;
        }

        // MARK: - Oberfläche

        static void Fill(VisualElement e)
        {
            e.style.position = Position.Absolute;
            e.style.left = 0; e.style.right = 0; e.style.top = 0; e.style.bottom = 0;
        }

        /// <summary>
        /// Stacks four things in order: a dark base colour, the two image layers and a gradient
        /// shade on top. Only bgA gets an image at first; bgB waits for the first NextBackground.
        /// </summary>
        void BuildBackground()
        {
            var bg = new VisualElement();
            Fill(bg);
            bg.style.backgroundColor = new Color(0.03f, 0.04f, 0.06f);
            bgA = BackgroundLayer();
            bgB = BackgroundLayer();
            bg.Add(bgA);
            bg.Add(bgB);
            var shade = new VisualElement();
            Fill(shade);
            shade.style.backgroundImage = new StyleBackground(Gradient());
            shade.pickingMode = PickingMode.Ignore;
            bg.Add(shade);
            root.Add(bg);
            if (backgrounds.Count > 0) Show(bgA, backgrounds[0]);
        }

        /// <summary>
        /// Each layer starts invisible. Opacity changes fade over 1.6 s and scale changes over 9 s.
        /// Picking is ignored so the layers never catch clicks.
        /// </summary>
        static VisualElement BackgroundLayer()
        {
            var layer = new VisualElement();
            Fill(layer);
            layer.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            layer.style.opacity = 0;
            layer.style.transitionProperty = new List<StylePropertyName> { "opacity", "scale" };
            layer.style.transitionDuration = new List<TimeValue> { new TimeValue(1.6f), new TimeValue(9f) };
            layer.pickingMode = PickingMode.Ignore;
            return layer;
        }

        /// <summary>Blendet ein Bild langsam ein und zieht es dabei etwas zusammen – eine ruhige Slideshow.</summary>
        static void Show(VisualElement layer, Texture2D image)
        {
            layer.style.backgroundImage = new StyleBackground(image);
            // The scale is reset to 1 and raised to 1.08 only 60 ms later. This gives the 9-second
            // scale transition a fresh starting point each time an image is shown.
            layer.style.scale = new Scale(Vector3.one);
            layer.style.opacity = 1;
            layer.schedule.Execute(() => layer.style.scale = new Scale(new Vector3(1.08f, 1.08f, 1f))).ExecuteLater(60);
        }

        /// <summary>
        /// Crossfades to the next image in a cycle (with three images the index runs 1, 2, 0, …).
        /// With fewer than two images nothing changes. The hidden layer is brought to the front and
        /// faded in, and the old one is made transparent only after 1700 ms, just after the 1.6 s
        /// fade-in ends, so the base colour never shows through.
        /// </summary>
        void NextBackground()
        {
            if (backgrounds.Count < 2) return;
            bgIndex = (bgIndex + 1) % backgrounds.Count;
            var show = bgOnA ? bgB : bgA;
            var hide = bgOnA ? bgA : bgB;
            show.BringToFront();
            Show(show, backgrounds[bgIndex]);
            hide.schedule.Execute(() => hide.style.opacity = 0).ExecuteLater(1700);
            bgOnA = !bgOnA;
        }

        /// <summary>
        /// Builds a 256×1 shade that is stretched over the screen. Its alpha falls from 0.88 on the
        /// left to 0.05. Because x/255 is multiplied by 1.4, the curve reaches its end near x =
        /// 182, so the right third stays at 0.05 and only the left side, where the title menu sits,
        /// is darkened.
        /// </summary>
        static Texture2D Gradient()
        {
            var tex = new Texture2D(256, 1, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int x = 0; x < 256; x++)
            {
                float a = Mathf.Lerp(0.88f, 0.05f, Mathf.SmoothStep(0, 1, x / 255f * 1.4f));
                tex.SetPixel(x, 0, new Color(0.02f, 0.03f, 0.05f, a));
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Label helper: size, colour, optional bold, with word wrapping always on.
        /// </summary>
        static Label L(string text, float size, Color color, bool bold = false)
        {
            var l = new Label(text);
            l.style.fontSize = size;
            l.style.color = color;
            l.style.whiteSpace = WhiteSpace.Normal;
            if (bold) l.style.unityFontStyleAndWeight = FontStyle.Bold;
            return l;
        }

        static void Round(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        static void Pad(VisualElement e, float x, float y)
        {
            e.style.paddingLeft = x;
            e.style.paddingRight = x;
            e.style.paddingTop = y;
            e.style.paddingBottom = y;
        }

        /// <summary>
        /// Horizontal flex container with children centred vertically.
        /// </summary>
        static VisualElement Row() => new VisualElement
        {
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center }
        };

        /// <summary>
        /// Rounded translucent panel with a thin light border, the frame of most screens.
        /// </summary>
        static VisualElement Panel()
        {
            var p = new VisualElement { style = { backgroundColor = Glass } };
            Round(p, 16);
            Pad(p, 22, 18);
            p.style.borderTopWidth = p.style.borderBottomWidth = p.style.borderLeftWidth = p.style.borderRightWidth = 1;
            var edge = new Color(1, 1, 1, 0.08f);
            p.style.borderTopColor = p.style.borderBottomColor = p.style.borderLeftColor = p.style.borderRightColor = edge;
            return p;
        }

        /// <summary>
        /// Button helper. Primary buttons are bold with accent background and dark text; others are
        /// dark with normal text. Margins are zeroed so callers set their own spacing.
        /// </summary>
        static Button Btn(string text, Action click, bool primary = false, float height = 48)
        {
            var b = new Button(click) { text = text };
            b.style.height = height;
            b.style.fontSize = primary ? 18 : 16;
            b.style.unityFontStyleAndWeight = primary ? FontStyle.Bold : FontStyle.Normal;
            b.style.backgroundColor = primary ? Accent : new Color(0.10f, 0.13f, 0.18f, 0.85f);
            b.style.color = primary ? new Color(0.08f, 0.08f, 0.10f) : Text;
            b.style.borderTopWidth = b.style.borderBottomWidth = b.style.borderLeftWidth = b.style.borderRightWidth = 0;
            Round(b, 12);
            b.style.unityTextAlign = TextAnchor.MiddleCenter;
            b.style.marginLeft = 0;
            b.style.marginRight = 0;
            UiKit.Hover(b);
            return b;
        }

        /// <summary>Ein Umschalter: die gewählte Möglichkeit leuchtet auf.</summary>
        static VisualElement Segments(string[] options, int selected, Action<int> pick, float height = 36)
        {
            var row = Row();
            row.style.backgroundColor = new Color(0.02f, 0.03f, 0.05f, 0.75f);
            Round(row, 12);
            Pad(row, 3, 3);
            for (int i = 0; i < options.Length; i++)
            {
                int index = i;
                var b = new Button(() => pick(index)) { text = options[i] };
                b.style.flexGrow = 1;
                b.style.height = height;
                b.style.fontSize = 14;
                b.style.borderTopWidth = b.style.borderBottomWidth = b.style.borderLeftWidth = b.style.borderRightWidth = 0;
                Round(b, 10);
                b.style.backgroundColor = i == selected ? new Color(1, 1, 1, 0.16f) : Color.clear;
                b.style.color = i == selected ? Accent : new Color(0.85f, 0.88f, 0.92f);
                b.style.unityFontStyleAndWeight = i == selected ? FontStyle.Bold : FontStyle.Normal;
                b.style.marginLeft = 1;
                b.style.marginRight = 1;
                row.Add(b);
            }
            return row;
        }

        // MARK: - Bildschirme

        /// <summary>Grundgerüst jedes Untermenüs: abdunkeln, Zurück-Knopf, Überschrift.</summary>
        VisualElement Screen(string title, Action back)
        {
            content.Clear();
            var shade = new VisualElement();
            Fill(shade);
            shade.style.backgroundColor = new Color(0.02f, 0.03f, 0.05f, 0.62f);
            content.Add(shade);
            var body = new VisualElement();
            Fill(body);
            Pad(body, 56, 36);
            var top = Row();
            var backButton = Btn("←  " + T("Zurück"), back, false, 40);
            backButton.style.width = 140;
            top.Add(backButton);
            var heading = L(T(title), 30, Text, true);
            heading.style.marginLeft = 22;
            top.Add(heading);
            body.Add(top);
            content.Add(body);
            return body;
        }

        /// <summary>
        /// Draws the title screen. Any character preview is destroyed first, since the title is
        /// reachable from screens that built one.
        /// </summary>
        void ShowTitle()
        {
            DestroyPreview();
            content.Clear();
            var p = new VisualElement();
            p.style.position = Position.Absolute;
            p.style.left = 90;
            p.style.top = Length.Percent(18);
            p.style.width = 600;
            var title = L("DREAM CITY", 66, Color.white, true);
            title.style.letterSpacing = 6;
            p.Add(title);
            var rule = new VisualElement();
            rule.style.width = 90;
            rule.style.height = 4;
            rule.style.backgroundColor = Accent;
            Round(rule, 2);
            rule.style.marginTop = 4;
            rule.style.marginBottom = 10;
            p.Add(rule);
            p.Add(L(T("Baue deine Stadt. Regiere sie. Lebe in ihr."), 18, new Color(0.88f, 0.90f, 0.94f)));
            var col = new VisualElement();
            col.style.marginTop = 42;
            col.style.width = 380;
            foreach (var (label, act, main) in new[]
            {
                ("Spielen", (Action)ShowNewGame, true),
                ("Online", (Action)(() => { onlineMessage = null; regionFailed = false; ShowOnline(); }), false),
                ("Laden", (Action)ShowLoad, false),
                ("Mods", (Action)ShowMods, false),
                ("Einstellungen", (Action)ShowOptions, false),
                ("Beenden", (Action)Quit, false),
            })
            {
                var b = Btn(T(label), act, main, main ? 58 : 50);
                b.style.marginTop = 10;
                b.style.unityTextAlign = TextAnchor.MiddleLeft;
                b.style.paddingLeft = 24;
                col.Add(b);
            }
            p.Add(col);
            content.Add(p);
            var lang = Segments(new[] { "Deutsch", "English" }, (int)GameSettings.Data.language, i =>
            {
                // The language is saved and the title is redrawn so every T lookup uses the new
                // language.
                GameSettings.Data.language = (Language)i;
                GameSettings.Save();
                ShowTitle();
            }, 32);
            lang.style.position = Position.Absolute;
            lang.style.right = 40;
            lang.style.top = 32;
            lang.style.width = 230;
            content.Add(lang);
            var version = L("Dream City " + Application.version, 12, new Color(1, 1, 1, 0.45f));
            version.style.position = Position.Absolute;
            version.style.left = 90;
            version.style.bottom = 28;
            content.Add(version);
        }

        // MARK: - Neues Spiel

        void ShowNewGame()
        {
            // Returning here from the character screen frees the preview, which ShowCharacter
            // builds again when needed.
            DestroyPreview();
            VisualElement body = Screen("Neues Spiel", ShowTitle);
            var top = Segments(new[] { T("Freies Spiel"), T("Szenarien") }, (int)tab, i => { tab = (Tab)i; ShowNewGame(); }, 40);
            top.style.position = Position.Absolute;
            top.style.top = 36;
            top.style.left = Length.Percent(50);
            top.style.width = 360;
            // Left at 50% minus half of the 360 px width (-180) centres the tab switcher at the
            // top of the body.
            top.style.marginLeft = -180;
            body.Add(top);
            var row = Row();
            row.style.alignItems = Align.Stretch;
            row.style.flexGrow = 1;
            row.style.marginTop = 28;
            body.Add(row);
            if (tab == Tab.Frei) FreeGame(row);
            else Scenarios(row);
        }

        /// <summary>
        /// Fills the free-game tab: map cards for each preset plus the self-defined map on the
        /// left, and a panel on the right with the chosen map, its description, difficulty and
        /// resulting start money. The custom map's sliders appear only when "eigene" is selected.
        /// </summary>
        void FreeGame(VisualElement body)
        {
            // Links die Karten: Vorlagen und die selbst definierte.
            var maps = new VisualElement();
            maps.style.flexDirection = FlexDirection.Row;
            maps.style.flexWrap = Wrap.Wrap;
            maps.style.flexGrow = 1;
            maps.style.alignContent = Align.FlexStart;
            body.Add(maps);
            foreach (var m in MapSettings.Presets)
                maps.Add(MapCard(m.id, T(m.name), Resources.Load<Texture2D>("Menu/map_" + m.id)));
            maps.Add(MapCard("eigene", T("Selbst definieren"), null));

            // Rechts die gewählte Karte und die Schwierigkeit.
            var panel = Panel();
            panel.style.width = 440;
            panel.style.marginLeft = 24;
            body.Add(panel);
            var scroll = new ScrollView();
            scroll.style.flexGrow = 1;
            panel.Add(scroll);
            var info = scroll.contentContainer;
            bool own = mapId == "eigene";
            // For the self-defined map the edited custom settings are shown. For presets a fresh
            // preset is looked up each time.
            MapSettings chosen = own ? custom : MapSettings.Preset(mapId);
            if (!own)
            {
                var preview = new VisualElement();
                preview.style.height = 230;
                preview.style.marginBottom = 12;
                Round(preview, 12);
                preview.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
                var picture = Resources.Load<Texture2D>("Menu/map_" + mapId);
                if (picture != null) preview.style.backgroundImage = new StyleBackground(picture);
                info.Add(preview);
            }
            info.Add(L(own ? T("Eigene Karte") : T(chosen.name), 24, Text, true));
            info.Add(L(T(MapSettings.Description(own ? "eigene" : mapId)), 14, Dim));
            if (own) CustomSliders(info);
            info.Add(Section("Schwierigkeit"));
            info.Add(Segments(new[] { T("Leicht"), T("Normal"), T("Schwer"), T("Experte") },
                (int)difficulty, i => { difficulty = (GameStart.Difficulty)i; ShowNewGame(); }));
            var money = L(string.Format(T("Startkapital: {0}"), GameSettings.Money(GameStart.StartMoney(difficulty), false)), 16, Accent, true);
            money.style.marginTop = 8;
            info.Add(money);
            info.Add(L(T(GameStart.DifficultyText(difficulty)), 13, Dim));
            var next = Btn(T("Weiter: Charakter erstellen") + "  →", () => ShowCharacter(), true, 52);
            next.style.marginTop = 14;
            panel.Add(next);
        }

        /// <summary>
        /// Section heading: translated, upper-cased, small accent letters with spacing.
        /// </summary>
        static Label Section(string text)
        {
            var l = L(T(text).ToUpperInvariant(), 12, Accent, true);
            l.style.marginTop = 18;
            l.style.marginBottom = 6;
            l.style.letterSpacing = 1.5f;
            return l;
        }

        /// <summary>Eine Karte als großes, anklickbares Bild.</summary>
        VisualElement MapCard(string id, string name, Texture2D image)
        {
            bool selected = mapId == id;
            var card = new VisualElement { style = {
                width = 220, height = 200, marginRight = 16, marginBottom = 16,
                backgroundColor = Glass } };
            Round(card, 14);
            card.style.overflow = Overflow.Hidden;
            float frame = selected ? 3 : 1;
            var edge = selected ? Accent : new Color(1, 1, 1, 0.10f);
            card.style.borderTopWidth = card.style.borderBottomWidth = card.style.borderLeftWidth = card.style.borderRightWidth = frame;
            card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = edge;
            var thumb = new VisualElement();
            thumb.style.height = 152;
            thumb.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            if (image != null) thumb.style.backgroundImage = new StyleBackground(image);
            else
            {
                thumb.style.backgroundColor = new Color(0.12f, 0.16f, 0.22f);
                thumb.style.alignItems = Align.Center;
                thumb.style.justifyContent = Justify.Center;
                thumb.Add(L("⚙", 54, Accent));
            }
            card.Add(thumb);
            var title = L(name, 16, selected ? Accent : Text, true);
            title.style.marginLeft = 12;
            title.style.marginTop = 10;
            card.Add(title);
            card.RegisterCallback<ClickEvent>(_ => { mapId = id; ShowNewGame(); });
            UiKit.Hover(card);
            return card;
        }

        /// <summary>
        /// Builds the editor for the self-defined map. The preview is generated at once at 160 px.
        /// Slider moves refresh the preview through the delayed UpdatePreview, while toggles redraw
        /// the whole screen and so generate a new preview immediately.
        /// </summary>
        void CustomSliders(VisualElement c)
        {
            customPreview = new VisualElement();
            customPreview.style.height = 200;
            customPreview.style.marginTop = 10;
            Round(customPreview, 10);
            customPreview.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            c.Add(customPreview);
            customPreview.style.backgroundImage = new StyleBackground(MapGenerator.Preview(custom, 160));

            c.Add(Section("Gelände"));
            Slider(c, "Meer", () => custom.sea, v => custom.sea = v);
            // Island and fjord exclude each other. Switching one on switches the other off, and
            // the redraw that follows shows both checkboxes correctly.
            Toggle(c, "Insel (Meer rundherum)", () => custom.island, v => { custom.island = v; if (v) custom.fjord = false; });
            Toggle(c, "Fjord (schmaler Meeresarm)", () => custom.fjord, v => { custom.fjord = v; if (v) custom.island = false; });
            Slider(c, "Berge", () => custom.mountains, v => custom.mountains = v);
            Slider(c, "Hügel", () => custom.hills, v => custom.hills = v);
            Toggle(c, "Fluss", () => custom.river, v => custom.river = v);
            Slider(c, "See", () => custom.lake, v => custom.lake = v);
            Slider(c, "Wald", () => custom.forest, v => custom.forest = v);
            Slider(c, "Flaches Bauland", () => custom.buildArea, v => custom.buildArea = v);

            c.Add(Section("Klima"));
            // The temperature slider runs from -8 to 14 and only updates its text label, not the
            // map preview.
            var climate = new Slider(T("Temperatur"), -8f, 14f, SliderDirection.Horizontal) { value = custom.climate };
            var climateLabel = L(ClimateText(custom.climate), 13, Dim);
            climate.RegisterValueChangedCallback(e => { custom.climate = e.newValue; climateLabel.text = ClimateText(e.newValue); });
            c.Add(climate);
            c.Add(climateLabel);

            Toggle(c, "Sandige Böden und helle Strände", () => custom.sandy, v => custom.sandy = v);

            var seedRow = Row();
            seedRow.style.marginTop = 10;
            var seedLabel = L(string.Format(T("Zufallszahl: {0}"), custom.seed), 14, Text);
            seedLabel.style.flexGrow = 1;
            seedRow.Add(seedLabel);
            // UnityEngine.Random.Range with ints excludes its maximum, so the new seed lies
            // between 1 and 9998.
            var reroll = Btn("🎲  " + T("Neu würfeln"), () => { custom.seed = UnityEngine.Random.Range(1, 9999); ShowNewGame(); }, false, 34);
            reroll.style.width = 170;
            seedRow.Add(reroll);
            c.Add(seedRow);
        }

        /// <summary>
        /// The thresholds are exclusive: 10 gives tropical, exactly 8 gives mediterranean, 0 gives
        /// temperate, and -2 or below gives cold.
        /// </summary>
        static string ClimateText(float c) =>
            c > 8 ? T("tropisch warm") : c > 3 ? T("mediterran") : c > -2 ? T("gemäßigt") : T("kalt, schneereiche Winter");

        /// <summary>
        /// Slider from 0 to 1 bound to a custom-map value through get and set. Each change
        /// schedules a preview refresh.
        /// </summary>
        void Slider(VisualElement c, string label, Func<float> get, Action<float> set)
        {
            var s = new Slider(T(label), 0f, 1f, SliderDirection.Horizontal) { value = get() };
            s.style.marginTop = 4;
            s.RegisterValueChangedCallback(e => { set(e.newValue); UpdatePreview(); });
            c.Add(s);
        }

        /// <summary>
        /// Checkbox bound through get and set. Each change redraws the new-game screen so dependent
        /// options and the preview follow.
        /// </summary>
        void Toggle(VisualElement c, string label, Func<bool> get, Action<bool> set)
        {
            var t = new Toggle(T(label)) { value = get() };
            t.style.marginTop = 4;
            t.RegisterValueChangedCallback(e => { set(e.newValue); ShowNewGame(); });
            c.Add(t);
        }

        /// <summary>
        /// Debounces preview generation. Each change pauses the pending job and schedules a new one
        /// 220 ms later, so a drag only regenerates once movement pauses for that long.
        /// </summary>
        void UpdatePreview()
        {
            if (customPreview == null) return;
            previewJob?.Pause();
            previewJob = customPreview.schedule.Execute(() =>
            {
                var tex = MapGenerator.Preview(custom, 160);
                customPreview.style.backgroundImage = new StyleBackground(tex);
            });
            previewJob.ExecuteLater(220);
        }

        // MARK: - Szenarien

        void Scenarios(VisualElement body)
        {
            var cards = new VisualElement();
            cards.style.flexDirection = FlexDirection.Row;
            cards.style.flexGrow = 1;
            cards.style.alignItems = Align.FlexStart;
            body.Add(cards);
            int pic = 2;
            foreach (var sc in ScenarioSystem.Catalog)
            {
                var selected = sc.Id == scenarioId;
                var card = new VisualElement();
                card.style.width = 300;
                card.style.marginRight = 18;
                card.style.backgroundColor = Glass;
                Round(card, 14);
                card.style.overflow = Overflow.Hidden;
                float frame = selected ? 3 : 1;
                Color edge = selected ? Accent : new Color(1, 1, 1, 0.10f);
                card.style.borderTopWidth = card.style.borderBottomWidth = card.style.borderLeftWidth = card.style.borderRightWidth = frame;
                card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = edge;
                var picture = new VisualElement();
                picture.style.height = 150;
                picture.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
                var image = Resources.Load<Texture2D>("Menu/menu_" + pic++);
                if (image != null) picture.style.backgroundImage = new StyleBackground(image);
                card.Add(picture);
                var texts = new VisualElement();
                Pad(texts, 14, 12);
                texts.Add(L((T("Schwierigkeit") + ": " + T(sc.Stars == 1 ? "Leicht" : sc.Stars == 2 ? "Mittel" : "Schwer")).ToUpperInvariant(), 11, Accent, true));
                texts.Add(L(T(sc.Title), 19, selected ? Accent : Text, true));
                var story = L(T(sc.Story), 13, Dim);
                story.style.marginTop = 6;
                texts.Add(story);
                card.Add(texts);
                string id = sc.Id;
                card.RegisterCallback<ClickEvent>(_ => { scenarioId = id; ShowNewGame(); });
                UiKit.Hover(card);
                cards.Add(card);
            }
            // The detail panel uses whatever ScenarioSystem.Find returns for the stored id,
            // starting from "stau".
            var s = ScenarioSystem.Find(scenarioId);
            var panel = Panel();
            panel.style.width = 400;
            body.Add(panel);
            panel.Add(L(T(s.Title), 22, Text, true));
            panel.Add(Section("Ziele"));
            foreach (var g in s.Goals) panel.Add(L("•  " + T(g.Text), 14, Text));
            panel.Add(Section("Rahmen"));
            // Years are whole days / 360 in integer division, so 1800 days gives 5 years and 500
            // days gives 1.
            panel.Add(L(string.Format(T("Zeit: {0} Jahre"), s.Days / 360), 14, Text));
            panel.Add(L(string.Format(T("Startkapital: {0}"), GameSettings.Money(s.Money, false)), 14, Text));
            panel.Add(Section("Tipp"));
            panel.Add(L(T(s.Hint), 13, Dim));
            var spacer = new VisualElement();
            spacer.style.flexGrow = 1;
            panel.Add(spacer);
            var next = Btn(T("Weiter: Charakter erstellen") + "  →", () => ShowCharacter(), true, 52);
            next.style.marginTop = 14;
            panel.Add(next);
        }

        // MARK: - Charakter

        void ShowCharacter()
        {
            VisualElement body = Screen("Dein Bürgermeister", ShowNewGame);
            var row = Row();
            row.style.alignItems = Align.Stretch;
            row.style.flexGrow = 1;
            row.style.marginTop = 24;
            body.Add(row);
            var view = new VisualElement();
            var vp = Panel();
            vp.style.width = 520;
            vp.style.marginRight = 24;
            vp.style.paddingLeft = vp.style.paddingRight = vp.style.paddingTop = vp.style.paddingBottom = 0;
            vp.style.overflow = Overflow.Hidden;
            view.style.flexGrow = 1;
            view.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            vp.Add(view);
            var hint = L(T("Ziehen zum Drehen"), 12, new Color(1, 1, 1, 0.5f));
            hint.style.position = Position.Absolute;
            hint.style.bottom = 12;
            hint.style.left = 16;
            vp.Add(hint);
            row.Add(vp);
            CreatePreview(view);
            bool dragging = false;
            float last = 0;
            // Capturing the pointer keeps move and up events coming to the view while the drag
            // leaves it.
            view.RegisterCallback<PointerDownEvent>(e => { dragging = true; last = e.position.x; view.CapturePointer(e.pointerId); });
            view.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!dragging) return;
                // Each pixel of horizontal drag turns the model by 0.6 degrees, for example 50 px
                // to the right gives -30.
                previewYaw -= (e.position.x - last) * 0.6f;
                last = e.position.x;
                RotatePreview();
            });
            view.RegisterCallback<PointerUpEvent>(e => { dragging = false; view.ReleasePointer(e.pointerId); });
            var edit = Panel();
            edit.style.flexGrow = 1;
            edit.style.maxWidth = 560;
            row.Add(edit);
            var scroll = new ScrollView();
            scroll.style.flexGrow = 1;
            edit.Add(scroll);
            var c = scroll.contentContainer;
            c.Add(Section("Name"));
            var name = new TextField { value = profile.name };
            name.maxLength = 28;
            name.RegisterValueChangedCallback(e => profile.name = e.newValue);
            // UiFocus.IsTyping is set while the name field has focus and cleared when it loses
            // focus.
            name.RegisterCallback<FocusInEvent>(_ => UiFocus.IsTyping = true);
            name.RegisterCallback<FocusOutEvent>(_ => UiFocus.IsTyping = false);
            c.Add(name);
            c.Add(Section("Aussehen"));
            c.Add(Segments(new[] { T("Mann"), T("Frau") }, profile.female ? 1 : 0,
                i => { profile.female = i == 1; profile.hair = 0; ApplyPreview(); ShowCharacter(); }));
            Stepper(c, "Frisur", () => profile.hair, v => profile.hair = v, CharacterElementType.Hair);
            if (!profile.female)
                Stepper(c, "Bart", () => profile.beard, v => profile.beard = v, CharacterElementType.Beard);
            Stepper(c, "Kleidung", () => profile.outfit, v => profile.outfit = v, CharacterElementType.Shirt);
            ColorSlider(c, "Hautfarbe", () => profile.skin, v => profile.skin = v);
            ColorSlider(c, "Haarfarbe", () => profile.hairTone, v => profile.hairTone = v);
            ColorSlider(c, "Größe", () => profile.height, v => profile.height = v);
            var rnd = Btn("🎲  " + T("Zufällig"), RandomProfile, false, 38);
            rnd.style.marginTop = 14;
            c.Add(rnd);
            // Sums up the setup for the start button: map, difficulty and start money for a free
            // game, or the scenario title.
            var info = L(tab == Tab.Frei
                ? string.Format(T("{0} · {1} · Startkapital {2}"), mapId == "eigene" ? T("Eigene Karte") : T(MapSettings.Preset(mapId).name), T(difficulty.ToString()), GameSettings.Money(GameStart.StartMoney(difficulty), false))
                : string.Format(T("Szenario: {0}"), T(ScenarioSystem.Find(scenarioId).Title)), 13, Dim);
            info.style.marginTop = 12;
            edit.Add(info);
            var start = Btn(T("Stadt gründen"), StartGame, true, 56);
            start.style.marginTop = 10;
            edit.Add(start);
        }

        /// <summary>
        /// Row with previous and next buttons cycling an index. The count comes from the preview
        /// model for that element type, or 8 without a model. Both directions wrap: with 5 options,
        /// next from 4 gives 0 and previous from 0 gives (0-1+5)%5 = 4. The display shows get() %
        /// count + 1, so a stored index above the count, as RandomProfile may produce, still reads
        /// within range. Max(1, count) keeps the modulo from dividing by zero, and a count of 0
        /// displays "–".
        /// </summary>
        void Stepper(VisualElement c, string label, Func<int> get, Action<int> set, CharacterElementType type)
        {
            var row = Row();
            row.style.marginTop = 8;
            var l = L(T(label), 14, Text);
            l.style.width = 120;
            row.Add(l);
            int count = previewModel != null ? CharacterLook.Count(previewModel, type) : 8;
            var value = L("", 14, Accent, true);
            value.style.flexGrow = 1;
            value.style.unityTextAlign = TextAnchor.MiddleCenter;
            void Refresh() => value.text = count > 0 ? $"{get() % count + 1} / {count}" : "–";
            var prev = Btn("◀", () => { set((get() - 1 + Mathf.Max(1, count)) % Mathf.Max(1, count)); Refresh(); ApplyPreview(); }, false, 32);
            var next = Btn("▶", () => { set((get() + 1) % Mathf.Max(1, count)); Refresh(); ApplyPreview(); }, false, 32);
            prev.style.width = 44;
            next.style.width = 44;
            row.Add(prev);
            row.Add(value);
            row.Add(next);
            Refresh();
            c.Add(row);
        }

        /// <summary>
        /// Slider from 0 to 1 for a profile value. Each change is applied to the preview model
        /// straight away.
        /// </summary>
        void ColorSlider(VisualElement c, string label, Func<float> get, Action<float> set)
        {
            var s = new Slider(T(label), 0f, 1f, SliderDirection.Horizontal) { value = get() };
            s.style.marginTop = 8;
            s.RegisterValueChangedCallback(e => { set(e.newValue); ApplyPreview(); });
            c.Add(s);
        }

        /// <summary>
        /// Rolls a random look: hair 0–11, beard 0–5, outfit 0–9, and skin, hair colour and height
        /// each from 0 to 1. A name is drawn from the list matching the gender. The screen is then
        /// redrawn so every control shows the new values.
        /// </summary>
        void RandomProfile()
        {
            var rnd = new System.Random();
            profile.female = rnd.NextDouble() < 0.5;
            profile.hair = rnd.Next(0, 12);
            profile.beard = rnd.Next(0, 6);
            profile.outfit = rnd.Next(0, 10);
            profile.skin = (float)rnd.NextDouble();
            profile.hairTone = (float)rnd.NextDouble();
            profile.height = (float)rnd.NextDouble();
            var male = new[] { "Alex Berger", "Jonas Keller", "Murat Yilmaz", "Lukas Brandt", "Tobias Hahn" };
            var female = new[] { "Lena Vogel", "Sophie Kraus", "Aylin Demir", "Clara Winter", "Mia Schuster" };
            profile.name = profile.female ? female[rnd.Next(female.Length)] : male[rnd.Next(male.Length)];
            ApplyPreview();
            ShowCharacter();
        }

        /// <summary>
        /// Builds the preview scene on first use: the customizable prefab under a rig 500 units
        /// below the origin, with its colliders removed. A camera 3.5 m in front at 1.1 m height
        /// looks at 0.92 m and renders into a 900×1100 texture with 4× anti-aliasing, lit by a
        /// point light. On every call the view shows that texture and the model takes the current
        /// yaw.
        /// </summary>
        void CreatePreview(VisualElement view)
        {
            if (previewRig == null && characters != null && characters.customizablePrefab != null)
            {
                previewRig = new GameObject("Charakter-Vorschau");
                previewRig.transform.position = new Vector3(0, -500, 0);
                var model = Instantiate(characters.customizablePrefab, previewRig.transform);
                model.transform.localPosition = Vector3.zero;
                previewModel = model.GetComponent<CharacterCustomization>();
                foreach (var c in model.GetComponentsInChildren<Collider>()) Destroy(c);
                var camObj = new GameObject("Vorschaukamera");
                camObj.transform.SetParent(previewRig.transform, false);
                camObj.transform.localPosition = new Vector3(0, 1.1f, 3.5f);
                camObj.transform.LookAt(previewRig.transform.position + Vector3.up * 0.92f);
                var cam = camObj.AddComponent<Camera>();
                cam.fieldOfView = 34;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.09f, 0.12f, 0.17f, 1f);
                previewTexture = new RenderTexture(900, 1100, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
                cam.targetTexture = previewTexture;
                var lightObj = new GameObject("Vorschaulicht");
                lightObj.transform.SetParent(previewRig.transform, false);
                lightObj.transform.localPosition = new Vector3(1.5f, 2.5f, 2.5f);
                var light = lightObj.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 12;
                light.intensity = 3;
                ApplyPreview();
            }
            if (previewTexture != null)
                view.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(previewTexture));
            RotatePreview();
        }

        void ApplyPreview()
        {
            // Transfers the whole profile to the preview model. Without a model this does nothing.
            if (previewModel != null) CharacterLook.Apply(previewModel, profile, true);
        }

        void RotatePreview()
        {
            if (previewModel != null) previewModel.transform.localRotation = Quaternion.Euler(0, previewYaw, 0);
        }

        /// <summary>
        /// Destroys the rig with its model, camera and light and releases the render texture.
        /// Nulling the fields lets CreatePreview build a fresh set next time.
        /// </summary>
        void DestroyPreview()
        {
            if (previewRig != null) Destroy(previewRig);
            previewRig = null;
            previewModel = null;
            if (previewTexture != null) previewTexture.Release();
            previewTexture = null;
        }

        void StartGame()
        {
            // The character and difficulty are stored for both modes, scenarios included.
            GameStart.Character = profile;
            GameStart.CharacterChosen = true;
            GameStart.Level = difficulty;
            if (tab == Tab.Szenarien)
            {
                GameStart.Requested = GameStart.Mode.Scenario;
                GameStart.ScenarioId = scenarioId;
            }
            else
            {
                GameStart.Requested = GameStart.Mode.NewGame;
                // The custom map is handed over as a clone, so the game gets its own copy of these
                // settings. It is then given the id "eigene" and a display name.
                GameStart.Map = mapId == "eigene" ? custom.Clone() : MapSettings.Preset(mapId);
                if (mapId == "eigene") { GameStart.Map.id = "eigene"; GameStart.Map.name = "Eigene Karte"; }
            }
            DestroyPreview();
            SceneManager.LoadScene("Stadt");
        }

        // MARK: - Laden und Einstellungen

        void ShowLoad()
        {
            VisualElement body = Screen("Spiel laden", ShowTitle);
            var panel = Panel();
            panel.style.marginTop = 24;
            panel.style.width = 720;
            panel.style.flexGrow = 1;
            body.Add(panel);
            var scroll = new ScrollView();
            scroll.style.flexGrow = 1;
            panel.Add(scroll);
            string[] slots = Directory.Exists(SaveSystem.Folder)
                ? Directory.GetFiles(SaveSystem.Folder, "*.json")
                : new string[0];
            // Comparing b with a sorts by last write time descending, so the newest save comes
            // first.
            Array.Sort(slots, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
            if (slots.Length == 0) scroll.Add(L(T("Noch keine Spielstände vorhanden."), 15, Dim));
            foreach (var file in slots)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                var row = Row();
                row.style.backgroundColor = GlassLight;
                Round(row, 12);
                Pad(row, 16, 12);
                row.style.marginBottom = 8;
                var texts = new VisualElement();
                texts.style.flexGrow = 1;
                texts.Add(L(name, 17, Text, true));
                texts.Add(L(File.GetLastWriteTime(file).ToString("dd.MM.yyyy HH:mm"), 12, Dim));
                row.Add(texts);
                var delete = Btn(T("Löschen"), () => { File.Delete(file); ShowLoad(); }, false, 36);
                delete.style.width = 110;
                delete.style.marginRight = 8;
                row.Add(delete);
                var go = Btn(T("Laden"), () =>
                {
                    GameStart.Requested = GameStart.Mode.Load;
                    GameStart.LoadSlot = name;
                    SceneManager.LoadScene("Stadt");
                }, true, 36);
                go.style.width = 120;
                row.Add(go);
                scroll.Add(row);
            }
        }

        /// <summary>
        /// Options are drawn by the pause menu's options view. Without a PauseMenu instance the
        /// click does nothing. The menu content is hidden while the options are open, and the close
        /// callback shows it again and redraws the title.
        /// </summary>
        void ShowOptions()
        {
            var pause = PauseMenu.Instance;
            if (pause == null) return;
            content.style.display = DisplayStyle.None;
            pause.OpenOptions(() => { content.style.display = DisplayStyle.Flex; ShowTitle(); });
        }

        static void Quit()
        {
            // Settings are written before quitting.
            GameSettings.Save();
            Application.Quit();
        }
    }
}
