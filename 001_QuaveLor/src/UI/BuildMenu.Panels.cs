/*
 * Runs the item window of the bottom bar. Opening a category picks its visible tabs, builds or
 * reuses the cards of the chosen tab and lists them; the card factories turn building definitions,
 * road types, zones and tool actions into cards through AddCard. Built card sets are cached per
 * category and tab. The cards dictionary holds the set currently in itemScroll, which
 * RefreshCards, RefreshSelection, SortCards and the search read. Hovering a card opens a detail
 * window above it. Clicking a card cancels every tool before selecting its own, so a second click
 * on the active card leaves that tool off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using UnityEngine;
using UnityEngine.UIElements;
using Zones = QuaveLor.Zoning.Zones;
using Zoning = QuaveLor.Zoning;

namespace QuaveLor.UI
{
    public partial class BuildMenu
    {
        /// <summary>
        /// Choosing the category that is already open closes it. Otherwise the search text is
        /// cleared without firing the change callback, because FillCategory applies the empty query
        /// itself.
        /// </summary>
        private void ToggleCategory(CategoryInfo cat)
        {
            if (openCategory == cat.Category)
            {
                CloseCategory();
                return;
            }

            openCategory = cat.Category;
            openCategoryInfo = cat;
            searchField?.SetValueWithoutNotify("");
            FillCategory(cat);
            // After filling, the lock shading, the price colours and the highlight of the active
            // tool's card are brought up to date for the new set.
            itemPanel.style.display = DisplayStyle.Flex;
            RefreshCards();
            RefreshSelection();
        }

        /// <summary>
        /// Reiter je Kategorie. Kategorien mit Zonen bekommen „Zonen“ und „Gebäude“.
        /// </summary>
        private static string[] TabsOf(BuildCategory category)
        {
            // Any category with a zone kind gets the "Zonen" and "Gebäude" tabs, ahead of the
            // explicit cases below. Categories with no case get no tabs, and FillCategory then
            // works with a null tab.
            if (Zones.KindOf(category) != Zoning.ZoneKind.Keine) return new[] { "Zonen", "Gebäude" };
            switch (category)
            {
                case BuildCategory.Nahverkehr:
                    return new[] { "Bus & Tram", "U-Bahn", "S-Bahn & Zug",
                                   "Güter, Flug & Hafen" };
                case BuildCategory.Verkehr:
                    return new[] { "Straßen", "Autobahn", "Plätze & Parken" };
                case BuildCategory.Freizeit:
                    return new[] { "Freizeit", "Kultur" };
                case BuildCategory.Versorgung:
                    return new[] { "Wasser & Abwasser", "Strom", "Telekommunikation" };
                default:
                    return new string[0];
            }
        }

        /// <summary>
        /// Rebuilds the window for one category. Only tabs holding at least one unlocked card are
        /// offered, the remembered tab is reused if it is still offered, and that tab's cards come
        /// from EnsureCards. Tab pills call back into FillCategory, so switching tabs is a full
        /// refill.
        /// </summary>
        private void FillCategory(CategoryInfo cat)
        {
            itemScroll.Clear();
            cards.Clear();

            var tabs = System.Array.FindAll(TabsOf(cat.Category),
                                            t => HasUnlocked(cat, t));
            // Example: Versorgung has "Strom" remembered, but only "Wasser & Abwasser" is
            // unlocked. "Strom" is not in tabs, so the first offered tab is used. With no tab
            // offered at all, tab is null.
            if (!lastTab.TryGetValue(cat.Category, out var tab)
                || System.Array.IndexOf(tabs, tab) < 0)
                tab = tabs.Length > 0 ? tabs[0] : null;

            tabRow.Clear();
            // A single tab needs no switcher, so the row is shown only for two or more tabs.
            tabRow.style.display = tabs.Length > 1 ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var label in tabs)
            {
                var name = label;
                tabRow.Add(TabPill(label, label == tab, () =>
                {
                    // The click stores the chosen tab before refilling, so the lookup above picks
                    // it. It stays stored for the next time the category opens.
                    lastTab[cat.Category] = name;
                    FillCategory(cat);
                    RefreshCards();
                    RefreshSelection();
                }));
            }

            itemTitle.text = cat.Label;
            // The cached elements are reused as they are. The cards dictionary is refilled with
            // their keys, so the refresh methods see exactly this set.
            foreach (var (key, card) in EnsureCards(cat, tab))
            {
                cards[key] = card;
                itemScroll.Add(card.Element);
            }
            // A new note is appended after the cards on each fill; UpdateCardVisibility sets its
            // text and decides whether it shows.
            emptyNote = UiBlocks.Text("Hier gibt es noch nichts – das kommt, wenn die Stadt wächst.",
                                      13, UiBlocks.TextDim);
            itemScroll.Add(emptyNote);
            // Sorting moves the cards behind the note. UpdateCardVisibility then applies the
            // current search query to the new set.
            SortCards();
            UpdateCardVisibility();
        }

        /// <summary>
        /// Karten bauen ist teuer: jede Karte bekommt Bild, Klicks und Prüfungen
        /// gegen die Freischaltungen. FillCategory läuft aber bei jedem Wechsel
        /// eines Reiters. Die fertigen Karten werden deshalb beim ersten Aufruf
        /// abgelegt und danach nur noch eingefügt.
        /// </summary>
        private readonly Dictionary<string, List<(object Key, CardInfo Card)>> cardCache =
            new Dictionary<string, List<(object, CardInfo)>>();

        /// <summary>
        /// Returns the card set for one category and tab, building it on the first request. The key
        /// joins category and tab, so a null tab gives the category name followed by the bar alone.
        /// </summary>
        private List<(object Key, CardInfo Card)> EnsureCards(CategoryInfo cat, string tab)
        {
            var cacheKey = cat.Category + "|" + tab;
            if (cardCache.TryGetValue(cacheKey, out var cached)) return cached;

            // Der gerade angezeigte Satz wird kurz beiseitegelegt und nach dem
            // Bauen wiederhergestellt.
            var saved = new List<KeyValuePair<object, CardInfo>>(cards);
            // AddCard writes into cards and itemScroll, so the set on display is saved first.
            // Without this, a cache entry computed for HasUnlocked would wipe the open window.
            var savedElements = new List<VisualElement>(itemScroll.Children());
            itemScroll.Clear();
            cards.Clear();

            // Everything BuildCards registers through AddCard is copied into the cache as key and
            // card pairs.
            BuildCards(cat, tab);
            var built = new List<(object, CardInfo)>();
            foreach (var pair in cards) built.Add((pair.Key, pair.Value));
            // cardCache is only ever added to, so a set built once is reused for the rest of the
            // component's life. RefreshCards updates lock state and price colour on the existing
            // cards instead.
            cardCache[cacheKey] = built;

            // The new elements are detached again and the saved set restored, so the method leaves
            // cards and itemScroll as it found them.
            itemScroll.Clear();
            cards.Clear();
            foreach (var pair in saved) cards[pair.Key] = pair.Value;
            foreach (var element in savedElements) itemScroll.Add(element);
            return built;
        }

        /// <summary>
        /// True when at least one card of the tab passes UnlockManager.Satisfied. It builds the tab
        /// through the cache if needed, so the first check of each tab costs a full build.
        /// </summary>
        private bool HasUnlocked(CategoryInfo cat, string tab)
        {
            foreach (var (_, card) in EnsureCards(cat, tab))
                if (UnlockManager.Satisfied(card.Unlock)) return true;
            return false;
        }

        /// <summary>
        /// Blendet Kategorien ohne freigeschaltete Karte aus und baut die offene
        /// Kategorie neu auf.
        /// </summary>
        private void RefreshCategoryTiles()
        {
            // One unlocked card anywhere in the category keeps its tile visible. Categories
            // without tabs are checked under the null tab, the same key FillCategory uses for
            // them.
            foreach (var cat in Categories)
            {
                if (!categoryButtons.TryGetValue(cat.Category, out var tile)) continue;
                var tabs = TabsOf(cat.Category);
                var available = tabs.Length == 0
                    ? HasUnlocked(cat, null)
                    : System.Array.Exists(tabs, t => HasUnlocked(cat, t));
                tile.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;
                // An open category that has lost every unlocked card is closed. CloseCategory
                // clears openCategory, so the refill below then does not run.
                if (!available && openCategory == cat.Category) CloseCategory();
            }
            // Otherwise the open window is refilled, so newly unlocked tabs and cards appear
            // without reopening it.
            if (openCategory.HasValue) FillCategory(openCategoryInfo);
        }

        /// <summary>
        /// Fills cards for one category and tab through the Add…Card factories. Branches are chosen
        /// by category and then by exact tab label, so these strings must match those returned by
        /// TabsOf.
        /// </summary>
        private void BuildCards(CategoryInfo cat, string tab)
        {
            var zone = Zones.KindOf(cat.Category);
            // On a zone category's "Zonen" tab: one card per density in the order Leicht, Mittel,
            // Stark, then the erase card. The "Gebäude" tab falls through to the last branch.
            if (zone != Zoning.ZoneKind.Keine && tab == "Zonen")
            {
                foreach (var density in new[] { Density.Leicht, Density.Mittel, Density.Stark })
                    AddZoneCard(Zones.Make(zone, density));
                AddEraseCard();
                return;
            }

            if (cat.Category == BuildCategory.Nahverkehr)
            {
                // The bus and tram line cards come first on their tab. On the U-Bahn and rail
                // tabs, the line cards follow the stations.
                if (tab == "Bus & Tram")
                {
                    AddLineCard(TransitMode.Bus, "Buslinie",
                        "Haltestellen an Straßen setzen und zu einer Linie verbinden. Busse fahren im normalen Verkehr.");
                    AddLineCard(TransitMode.Tram, "Tramlinie",
                        "Straßenbahn mit Schienen in der Fahrbahn – mehr Plätze als ein Bus.");
                }
                foreach (var def in catalog)
                {
                    if (def == null || def.category != BuildCategory.Nahverkehr) continue;
                    var station = TransitSystem.StationMode(def);
                    var cargo = def.Role == BuildingRole.Gueterbahnhof
                        || def.Role == BuildingRole.Flughafen
                        || Traffic.HarborSystem.IsHarbor(def.Role);
                    // On "Güter, Flug & Hafen" a building shows when its role counts as cargo, on
                    // "U-Bahn" when its station mode is UBahn, and on "S-Bahn & Zug" for SBahn or
                    // Zug. On "Bus & Tram" show is false for every building, so that tab holds
                    // only the two line cards.
                    var show = tab == "Güter, Flug & Hafen" ? cargo
                        : tab == "U-Bahn" ? station == TransitMode.UBahn
                        : tab == "S-Bahn & Zug"
                            && (station == TransitMode.SBahn || station == TransitMode.Zug);
                    if (show) AddBuildingCard(def);
                }
                if (tab == "U-Bahn")
                    AddLineCard(TransitMode.UBahn, "U-Bahn-Linie",
                        "Verbindet U-Bahn-Stationen unterirdisch – schnell und staufrei.");
                if (tab == "S-Bahn & Zug")
                {
                    AddLineCard(TransitMode.SBahn, "S-Bahn-Linie",
                        "Verbindet S-Bahn-Stationen; die Hochbahn-Gleise entstehen automatisch.");
                    AddLineCard(TransitMode.Zug, "Zuglinie",
                        "Regionalzug zwischen Bahnhöfen – für weite Strecken.");
                }
            }
            else if (cat.Category == BuildCategory.Versorgung)
            {
                foreach (var def in catalog)
                {
                    if (def == null || def.category != BuildCategory.Versorgung) continue;
                    // Road-kind definitions never get a building card in this category.
                    if (def.kind == BuildingKind.Road) continue;
                    var isPower = def.powerProduction > 0
                                  || def.Role == BuildingRole.Umspannwerk
                                  || UtilityNetwork.IsStorage(def);
                    var isCom = def.Role == BuildingRole.Funkmast
                                || def.Role == BuildingRole.Glasfaserknoten
                                || def.Role == BuildingRole.Rechenzentrum;
                    // Telecom wins over power, and power over water. For example, a definition
                    // with powerProduction > 0 and the Funkmast role lands under
                    // "Telekommunikation". Anything that is neither power nor telecom goes to
                    // "Wasser & Abwasser".
                    var sub = isCom ? "Telekommunikation"
                                    : isPower ? "Strom" : "Wasser & Abwasser";
                    if (sub == tab) AddBuildingCard(def);
                }
                // The power line tool card follows the power buildings on the "Strom" tab.
                if (tab == "Strom") AddPowerLineCard();
            }
            else if (cat.Category == BuildCategory.Freizeit)
            {
                foreach (var def in catalog)
                {
                    if (def == null || def.category != BuildCategory.Freizeit) continue;
                    if (def.Growable || def.kind == BuildingKind.Road) continue;
                    // Culture roles go to "Kultur"; every other non-growable, non-road Freizeit
                    // building goes to "Freizeit".
                    if (World.CultureSystem.IsCulture(def.Role) == (tab == "Kultur"))
                        AddBuildingCard(def);
                }
            }
            else if (cat.Category == BuildCategory.Verkehr && tab != "Plätze & Parken")
            {
                // On "Straßen", the non-highway road types are listed with the crosswalk and
                // roundabout cards; on "Autobahn", the highway types with the interchange card.
                // "Plätze & Parken" takes the last branch and lists Verkehr buildings.
                var highways = tab == "Autobahn";
                foreach (var type in roadTypes)
                    if (type != null && type.isHighway == highways) AddRoadCard(type);
                if (!highways)
                {
                    AddCrosswalkCard();
                    AddRoundaboutCard();
                }
                else AddInterchangeCard();
            }
            else
            {
                // Every non-growable, non-road definition of the category is listed here. This
                // serves categories without tabs, the "Gebäude" tab of zone categories and "Plätze
                // & Parken".
                foreach (var def in catalog)
                {
                    if (def == null || def.category != cat.Category || def.Growable
                        || def.kind == BuildingKind.Road) continue;
                    AddBuildingCard(def);
                }
            }
        }

        /// <summary>
        /// Verfügbare Karten nach vorn, gesperrte dahinter. Die Sortierung sorgt
        /// auch dafür, dass eine neue Freischaltung sofort nach vorn rückt.
        /// </summary>
        private void SortCards()
        {
            // Unlocked cards come first, and locked ones follow in rising order of their Unlock
            // value. For example, locked cards with 5000 and 1200 end up as 1200 then 5000, after
            // every unlocked card. OrderBy is stable, so equal keys keep their dictionary order.
            var ordered = cards.Values
                .OrderBy(c => UnlockManager.Satisfied(c.Unlock) ? 0 : 1)
                .ThenBy(c => UnlockManager.Satisfied(c.Unlock) ? 0 : c.Unlock)
                .ToList();
            // BringToFront moves an element to the end of its parent's children. Bringing each
            // card forward in sorted order therefore leaves them in that order, after non-card
            // children such as the empty note.
            foreach (var card in ordered) card.Element.BringToFront();
            UpdateSummary();
        }

        /// <summary>
        /// Counts the unlocked cards in the current set for the header line. There is no text when
        /// none are unlocked, "n verfügbar" when all are, and a hint about more to come when only
        /// some are, for example 3 of 5.
        /// </summary>
        private void UpdateSummary()
        {
            var available = 0;
            foreach (var card in cards.Values)
                if (UnlockManager.Satisfied(card.Unlock)) available++;
            if (itemSummary != null)
                itemSummary.text = available == 0
                    ? ""
                    : available == cards.Count
                        ? $"{available} verfügbar"
                        : $"{available} verfügbar · weitere folgen, wenn die Stadt wächst";
        }

        private void ApplySearch()
        {
            UpdateCardVisibility();
        }

        /// <summary>
        /// A card shows when the trimmed query is empty or appears anywhere in its title, ignoring
        /// case. The note appears only when no card is shown, worded either for an empty category
        /// or for a failed search.
        /// </summary>
        private void UpdateCardVisibility()
        {
            // searchField is null before BuildLayout, which makes the query null, and a null query
            // matches every card.
            var query = searchField?.value?.Trim();
            var shown = 0;
            foreach (var card in cards.Values)
            {
                // Locked cards stay visible with their reason. A blank query after trimming
                // matches every title.
                var fits = string.IsNullOrEmpty(query)
                           || card.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                card.Element.style.display = fits ? DisplayStyle.Flex : DisplayStyle.None;
                if (fits) shown++;
            }
            if (emptyNote != null)
            {
                emptyNote.text = string.IsNullOrEmpty(query)
                    ? "Hier gibt es noch nichts – das kommt, wenn die Stadt wächst."
                    : "Nichts gefunden.";
                emptyNote.style.display = shown == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// Builds one tab button. Only unselected pills get the hover tint; the selected one has
        /// accent text and a brighter background. Clicking the selected pill still calls onClick,
        /// which refills the category.
        /// </summary>
        private static VisualElement TabPill(string label, bool selected, Action onClick)
        {
            var pill = new VisualElement();
            pill.style.height = 26f;
            pill.style.justifyContent = Justify.Center;
            UiBlocks.Padding(pill, 0f, 12f);
            UiBlocks.Radius(pill, 7f);
            pill.style.backgroundColor = selected ? new Color(1, 1, 1, 0.14f) : Color.clear;
            pill.Add(UiBlocks.Text(label, 12, selected ? UiBlocks.Accent : UiBlocks.TextDim,
                                   selected));
            pill.AddToClassList("ds-btn");
            if (!selected)
            {
                pill.RegisterCallback<PointerEnterEvent>(_ =>
                    pill.style.backgroundColor = new Color(1, 1, 1, 0.06f));
                pill.RegisterCallback<PointerLeaveEvent>(_ =>
                    pill.style.backgroundColor = Color.clear);
            }
            pill.RegisterCallback<ClickEvent>(_ => onClick());
            return pill;
        }

        /// <summary>
        /// Builds one tile of the category bar: an icon or a tinted block, the label, a colour
        /// stripe along the top and an optional hotkey badge.
        /// </summary>
        private VisualElement CategoryTile(CategoryInfo cat, string hotkey, Action onClick,
                                           bool demolish = false)
        {
            var tile = new VisualElement();
            tile.style.width = 82f;
            tile.style.height = 72f;
            tile.style.marginLeft = 2;
            tile.style.marginRight = 2;
            tile.style.alignItems = Align.Center;
            tile.style.justifyContent = Justify.FlexEnd;
            UiBlocks.Padding(tile, 6f, 4f);
            tile.style.backgroundColor = UiBlocks.ButtonColor;
            UiBlocks.Radius(tile, 9f);
            tile.userData = false;

            // Ein echtes Symbol – wann immer sich das Gebäude zeichnen lässt.
            var circle = new VisualElement { pickingMode = PickingMode.Ignore };
            circle.style.width = 44f;
            circle.style.height = 32f;
            circle.style.marginBottom = 4f;
            UiBlocks.Radius(circle, 5f);

            BuildingDefinition preview = null;
            // The icon comes from the first catalog definition whose asset name matches the
            // CategoryIcon entry for the category. With no match, or a match without an icon, the
            // tile falls back to the category colour at 35 % opacity.
            if (!demolish && CategoryIcon.TryGetValue(cat.Category, out var assetName))
                foreach (var def in catalog)
                    if (def != null && def.name == assetName) { preview = def; break; }

            if (preview != null && preview.icon != null)
            {
                circle.style.backgroundImage = new StyleBackground(preview.icon);
                circle.style.backgroundSize =
                    new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            else
            {
                circle.style.backgroundColor = new Color(cat.Color.r, cat.Color.g, cat.Color.b, 0.35f);
                // Only the demolish tile gets the cross glyph on the fallback background.
                if (demolish) circle.Add(UiBlocks.Text("✕", 18, Color.white, true));
                circle.style.alignItems = Align.Center;
                circle.style.justifyContent = Justify.Center;
            }
            tile.Add(circle);

            var name = UiBlocks.Text(cat.Label, 12, Color.white, true);
            tile.Add(name);

            var stripe = new VisualElement { pickingMode = PickingMode.Ignore };
            stripe.style.position = Position.Absolute;
            stripe.style.top = 0;
            stripe.style.left = 14;
            stripe.style.right = 14;
            stripe.style.height = 3;
            stripe.style.backgroundColor = cat.Color;
            UiBlocks.Radius(stripe, 2f);
            tile.Add(stripe);

            if (!string.IsNullOrEmpty(hotkey))
            {
                var key = UiBlocks.Text(hotkey, 9, UiBlocks.TextDim, true);
                key.style.position = Position.Absolute;
                key.style.top = 5;
                key.style.right = 6;
                key.style.backgroundColor = new Color(0, 0, 0, 0.3f);
                UiBlocks.Padding(key, 0f, 4f);
                UiBlocks.Radius(key, 3f);
                tile.Add(key);
            }

            // Tooltips repeat the hotkey label; the demolish tile always names B.
            tile.tooltip = demolish ? "Abriss (Taste B)" : $"{cat.Label} (Taste {hotkey})";
            tile.AddToClassList("ds-btn");
            UiBlocks.HookHover(tile);
            tile.RegisterCallback<ClickEvent>(_ => onClick());
            return tile;
        }

        private void AddInterchangeCard()
        {
            const string key = InterchangeKey;
            var label = "Anschlussstelle";
            var icon = new Color(0.35f, 0.6f, 0.95f);
            Color? strip = new Color(0.35f, 0.6f, 0.95f);
            var badge = "Hantel";
            var cost = "ab " + UiBlocks.FormatMoney(36000);
            var unlock = 0;
            var price = 0;
            var info = "Gerade Autobahn anklicken: Brücke quer darüber, links und rechts je "
                       + "ein Kreisverkehr mit Zubringer in die Stadt und vier Rampen "
                       + "zum Aus- und Einfädeln.";
            // The toggle pattern shared by the tool cards: remember whether this tool was active,
            // cancel all tools, then select it again only if it was not. A second click therefore
            // switches it off.
            Action onClick = () =>
            {
                var wasActive = interchangeTool != null && interchangeTool.IsActive;
                CancelAll();
                if (!wasActive && interchangeTool != null) interchangeTool.Select();
            };
            IList<(string Label, string Value)> stats = new List<(string, string)>
            {
                ("Platzbedarf", "etwa 560 × 360 m, Autobahn auf 570 m gerade"),
                ("Brücke", "6,5 m über der Autobahn, Rampen gut 6 % steil"),
                ("Anschluss", "Zubringer links und rechts – dort die Stadtstraßen ansetzen"),
            };
            AddCard(key, label, null, icon, strip, badge, cost, unlock, price, info, onClick, stats);
        }

        private void AddRoundaboutCard()
        {
            const string key = RoundaboutKey;
            var label = "Kreisverkehr";
            var icon = new Color(0.45f, 0.75f, 0.45f);
            Color? strip = new Color(0.45f, 0.75f, 0.45f);
            var badge = "Umbau";
            var cost = UiBlocks.FormatMoney(18000);
            // The unlock rule comes from UnlockManager under a "tool." key. The cost of 18000 is
            // what ShowDetail checks against the budget once the card is unlocked.
            var unlock = UnlockManager.Required("tool.Kreisverkehr");
            var price = 18000;
            var info = "Baut eine Kreuzung zum Kreisverkehr um: keine Ampeln mehr, "
                       + "wer im Kreis fährt, hat Vorfahrt. Der Verkehr fließt ruhiger, "
                       + "Unfälle sind seltener.";
            Action onClick = () =>
            {
                var wasActive = roundaboutTool != null && roundaboutTool.IsActive;
                CancelAll();
                if (!wasActive && roundaboutTool != null) roundaboutTool.Select();
            };
            IList<(string Label, string Value)> stats = new List<(string, string)>
            {
                ("Kosten", UiBlocks.FormatMoney(18000) + " je Umbau"),
                ("Voraussetzung", "Kreuzung oder Einmündung mit 3–6 Stadtstraßen, "
                                  + "Zufahrten mindestens 28 m lang"),
            };
            AddCard(key, label, null, icon, strip, badge, cost, unlock, price, info, onClick, stats);
        }
        /// <summary>
        /// Power line card. Its texts give the price per kilometre and the monthly upkeep, and
        /// clicking toggles the power line tool like the other tool cards.
        /// </summary>
        private void AddPowerLineCard()
        {
            var price = Mathf.RoundToInt(90000f);
            const string key = PowerLineKey;
            var label = "Stromleitung";
            var icon = new Color(0.95f, 0.8f, 0.2f);
            Color? strip = new Color(0.95f, 0.8f, 0.2f);
            var badge = "Leitung";
            var cost = UiBlocks.FormatMoney(price) + "/km";
            var unlock = UnlockManager.Required("tool.Stromleitung");
            var demand = 0;
            var info = "Hochspannungsleitung auf Gittermasten: verbindet Kraftwerke und "
                       + "Umspannwerke. So bekommen Viertel ohne eigenes Kraftwerk Strom.";
            Action onClick = () =>
            {
                var wasActive = powerTool != null && powerTool.IsActive;
                CancelAll();
                if (!wasActive && powerTool != null) powerTool.Select();
            };
            IList<(string Label, string Value)> stats = new List<(string, string)>
            {
                ("Kosten", UiBlocks.FormatMoney(price) + " je km, Unterhalt "
                           + UiBlocks.FormatMoney(Mathf.RoundToInt(220f))
                           + " je km/Monat"),
                ("Bedienung", "Kraftwerk oder Umspannwerk anklicken, dann das Ziel · "
                              + "Rechtsklick: neu starten"),
            };
            AddCard(key, label, null, icon, strip, badge, cost, unlock, demand, info,
                onClick, stats);
        }

        /// <summary>
        /// Schwebefenster mit allem, was eine Karte zeigt: Zahlenwerte, Unterhalt,
        /// Beschreibung, Freischaltsfortschritt.
        /// </summary>
        private void ShowDetail(VisualElement card, string title, string description,
                                IList<(string Label, string Value)> stats,
                                int unlock, int cost, Texture2D icon, Color iconColor)
        {
            // The detail window is created on the first hover and ignores picking, so the pointer
            // passes through it to the card. It is cleared and refilled on every call.
            if (detailCard == null)
            {
                detailCard = new VisualElement { pickingMode = PickingMode.Ignore };
                UiKit.Window(detailCard);
                detailCard.style.position = Position.Absolute;
                detailCard.style.width = 320f;
                UiBlocks.Padding(detailCard, 12f, 14f);
                root.Add(detailCard);
            }
            detailCard.Clear();

            var header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.alignItems = Align.Center;
            var thumb = new VisualElement();
            thumb.style.width = 54f;
            thumb.style.height = 40f;
            thumb.style.marginRight = 10f;
            UiBlocks.Radius(thumb, 6f);
            // A missing texture falls back to the card's icon colour, as on the card itself.
            if (icon != null)
            {
                thumb.style.backgroundImage = new StyleBackground(icon);
                thumb.style.backgroundSize =
                    new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            else thumb.style.backgroundColor = iconColor;
            header.Add(thumb);
            var titles = new VisualElement();
            titles.style.flexShrink = 1;
            var name = UiBlocks.Text(title, 16, Color.white, true);
            name.style.whiteSpace = WhiteSpace.Normal;
            titles.Add(name);
            var stripe = new VisualElement();
            stripe.style.width = 30f;
            stripe.style.height = 3f;
            stripe.style.marginTop = 4f;
            stripe.style.backgroundColor = UiBlocks.Accent;
            UiBlocks.Radius(stripe, 2f);
            titles.Add(stripe);
            header.Add(titles);
            detailCard.Add(header);

            if (!string.IsNullOrEmpty(description))
            {
                var text = UiBlocks.Text(description, 12, UiBlocks.TextDim);
                text.style.whiteSpace = WhiteSpace.Normal;
                text.style.marginTop = 8f;
                detailCard.Add(text);
            }

            if (stats != null && stats.Count > 0)
            {
                var grid = new VisualElement();
                grid.style.flexDirection = FlexDirection.Row;
                grid.style.flexWrap = Wrap.Wrap;
                grid.style.marginTop = 8f;
                grid.style.justifyContent = Justify.SpaceBetween;
                foreach (var (label, value) in stats)
                {
                    var chip = new VisualElement();
                    // Two chips fit per row: 48.5 % each with space-between leaves a small gap,
                    // and wrapping starts a new row for the next pair.
                    chip.style.width = Length.Percent(48.5f);
                    chip.style.marginBottom = 5f;
                    chip.style.backgroundColor = new Color(1, 1, 1, 0.05f);
                    UiBlocks.Radius(chip, 6f);
                    UiBlocks.Padding(chip, 5f, 8f);
                    chip.Add(UiBlocks.Text(label, 10, UiBlocks.TextDim));
                    var v = UiBlocks.Text(value, 13, Color.white, true);
                    v.style.whiteSpace = WhiteSpace.Normal;
                    chip.Add(v);
                    grid.Add(chip);
                }
                detailCard.Add(grid);
            }

            // Locked cards show the unlock reason, plus a progress bar while the peak population
            // is below the unlock value. Only unlocked cards can get the affordability note.
            if (!UnlockManager.Satisfied(unlock))
            {
                var lockBox = new VisualElement();
                lockBox.style.marginTop = 6f;
                lockBox.style.backgroundColor = new Color(0.9f, 0.32f, 0.28f, 0.14f);
                UiBlocks.Radius(lockBox, 6f);
                UiBlocks.Padding(lockBox, 6f, 8f);
                lockBox.Add(UiBlocks.Text("Gesperrt – " + UnlockManager.Reason(unlock),
                                          12, new Color(1f, 0.6f, 0.55f), true));
                var peak = UnlockManager.PeakPopulation;
                // In the else case the population threshold is reached but the card is still
                // locked, so the text points to the Entwicklung window.
                if (peak < unlock)
                {
                    var bar = new VisualElement();
                    bar.style.height = 5f;
                    bar.style.marginTop = 5f;
                    bar.style.backgroundColor = new Color(1, 1, 1, 0.1f);
                    UiBlocks.Radius(bar, 3f);
                    var fill = new VisualElement();
                    fill.style.height = 5f;
                    // Example: a peak of 1200 against an unlock of 4000 fills 30 %, and the line
                    // below shows both numbers with group separators. Max(1, unlock) keeps the
                    // divisor at least 1.
                    fill.style.width = Length.Percent(
                        Mathf.Clamp01(peak / (float)Mathf.Max(1, unlock)) * 100f);
                    fill.style.backgroundColor = new Color(1f, 0.6f, 0.55f);
                    UiBlocks.Radius(fill, 3f);
                    bar.Add(fill);
                    lockBox.Add(bar);
                    lockBox.Add(UiBlocks.Text(
                        $"{peak:N0} von {unlock:N0} Einwohnern", 10, UiBlocks.TextDim));
                }
                else
                    lockBox.Add(UiBlocks.Text(
                        "Stadtstufe im Fenster „Entwicklung“ nachsehen",
                        10, UiBlocks.TextDim));
                detailCard.Add(lockBox);
            }
            else if (economy != null && cost > 0 && !economy.CanAfford(cost))
            {
                // The shortfall is cost minus current money: cost 18000 with 12500 in hand reports
                // 5500, formatted by FormatMoney. Cards with cost 0 skip this check.
                var note = UiBlocks.Text("Zu teuer – es fehlen "
                                         + UiBlocks.FormatMoney(cost - economy.Money),
                                         12, UiBlocks.Danger, true);
                note.style.marginTop = 6f;
                detailCard.Add(note);
            }

            // Über der Karte, mittig zu ihr, oberhalb des Kartenfensters.
            var rect = card.worldBound;
            var top = itemPanel.worldBound.yMin;
            // Centres the 320 px window over the card and keeps it 8 px inside both edges. A card
            // centred at x = 100 gives 100 − 160 = −60, which is clamped to 8. The upper limit is
            // the root width minus the window width and the margin.
            detailCard.style.left = Mathf.Clamp(rect.xMin + rect.width * 0.5f - 160f,
                                                8f, root.layout.width - 328f);
            // Anchoring by bottom puts the window's lower edge 8 px above the item panel's top
            // whatever its height. Top is reset to auto so only the bottom anchor applies.
            detailCard.style.bottom = root.layout.height - top + 8f;
            detailCard.style.top = StyleKeyword.Auto;
            detailCard.style.display = DisplayStyle.Flex;
            detailCard.BringToFront();
        }

        private void HideDetail()
        {
            if (detailCard != null) detailCard.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Public entry by index into Categories; indices outside the array are ignored.
        /// </summary>
        public void ToggleCategory(int index)
        {
            if (index >= 0 && index < Categories.Length) ToggleCategory(Categories[index]);
        }

        /// <summary>
        /// Closing also drops hoverInfo and hides the detail window, so the hint line falls back to
        /// DefaultInfo.
        /// </summary>
        private void CloseCategory()
        {
            openCategory = null;
            itemPanel.style.display = DisplayStyle.None;
            hoverInfo = null;
            HideDetail();
            RefreshSelection();
        }

        /// <summary>
        /// The short stats line joins description, jobs, upkeep and footprint for the hint bar.
        /// full lists every nonzero value for the detail window. The card key is the definition
        /// itself, which SelectedKey returns for buildTool.Current.
        /// </summary>
        private void AddBuildingCard(BuildingDefinition def)
        {
            var stats = new List<string> { def.description };
            if (def.jobs > 0) stats.Add($"{def.jobs} Arbeitsplätze");
            if (def.upkeep > 0) stats.Add($"Unterhalt {UiBlocks.FormatMoney(def.upkeep)}/Monat");
            if (def.kind != BuildingKind.Road)
                stats.Add($"{def.FootprintMeters.x:0}×{def.FootprintMeters.y:0} m");

            // Die vollständige Reihe für das Schwebefenster.
            var full = new List<(string Label, string Value)>
            {
                ("Baukosten", UiBlocks.FormatMoney(def.cost))
            };
            if (def.upkeep > 0)
                full.Add(("Unterhalt", UiBlocks.FormatMoney(def.upkeep) + " / Monat"));
            if (def.residents > 0) full.Add(("Bewohner", def.residents.ToString()));
            if (def.jobs > 0) full.Add(("Arbeitsplätze", def.jobs.ToString()));
            if (def.capacity > 0) full.Add(("Kapazität", def.capacity.ToString()));
            if (def.studentCapacity > 0)
                full.Add(("Plätze für Schüler", def.studentCapacity.ToString()));
            if (def.waterProduction > 0)
                full.Add(("Wasser", def.waterProduction + " Einheiten"));
            if (def.foodProduction > 0)
                full.Add(("Lebensmittel", def.foodProduction + " / Tag"));
            full.Add(("Grundfläche", $"{def.FootprintMeters.x:0} × {def.FootprintMeters.y:0} m"));
            // Only a positive radius from BuildOverlay.Coverage is listed, rounded to whole
            // metres.
            var radius = World.BuildOverlay.Coverage(def, out _);
            if (radius > 0) full.Add(("Einzugsbereich", $"{radius:0} m"));

            AddCard(def, def.displayName, def.icon, def.iconColor, null, null,
                UiBlocks.FormatMoney(def.cost)
                    + (def.upkeep > 0 ? "  ·  " + UiBlocks.FormatMoney(def.upkeep) + "/M" : ""),
                UnlockManager.Required(def),
                def.cost,
                string.Join("  ·  ", stats),
                () =>
                {
                    // Clicking the card of the definition already being placed cancels placement
                    // instead of reselecting it.
                    var wasActive = buildTool.Current == def;
                    CancelAll();
                    if (!wasActive) buildTool.Select(def);
                },
                full);
        }

        /// <summary>
        /// Zone card. The icon comes from the first growable definition of the same zone kind and
        /// density. The hint lists the distinct display names of those with a lot size, in catalog
        /// order, joined by arrows.
        /// </summary>
        private void AddZoneCard(Zoning.ZoneType zone)
        {
            var kind = Zones.Kind(zone);
            var density = Zones.DensityOf(zone);
            Texture2D icon = null;
            var upgrades = new List<string>();
            foreach (var def in catalog)
            {
                if (def == null || !def.Growable || Zones.KindOf(def.category) != kind) continue;
                if (def.density != density) continue;
                if (icon == null) icon = def.icon;
                if (def.lotSize > 0 && !upgrades.Contains(def.displayName))
                    upgrades.Add(def.displayName);
            }
            // With no such definition the hint stays empty.
            var info = upgrades.Count > 0
                ? "Wächst mit den Bedürfnissen: " + string.Join(" → ", upgrades)
                : "";

            // Jede Dichte hat ihre eigene Karte; Ziehen malt nur die
            // ausgewählte Stufe.
            AddCard(zone, Zones.Name(zone), icon, Zones.ColorOf(zone), Zones.ColorOf(zone),
                density.ToString(), "Kostenlos", UnlockManager.Required("zone." + density),
                0, info,
                () =>
                {
                    // The ZoneType itself is the card key, and SelectedKey returns
                    // zoneTool.Current, which Equals matches by value.
                    var wasActive = zoneTool.Current == zone;
                    CancelAll();
                    if (!wasActive) zoneTool.Select(zone);
                });
        }

        /// <summary>
        /// Erase card keyed by EraseKey, which SelectedKey returns while zoneTool.Erasing is set.
        /// </summary>
        private void AddEraseCard()
        {
            AddCard(EraseKey, "Zone aufheben", null, new Color(0.35f, 0.16f, 0.15f),
                    UiBlocks.Danger, null, "", 0, 0,
                    "Entfernt Zonen. Bestehende Gebäude bleiben stehen.",
                    () =>
                    {
                        var wasActive = zoneTool.Erasing;
                        CancelAll();
                        if (!wasActive) zoneTool.SelectErase();
                    });
        }

        /// <summary>
        /// Karte für eine Straßenart.
        /// </summary>
        private void AddRoadCard(Roads.RoadTypeDefinition type)
        {
            // The first matching flag in this chain names the road kind. A bike path that also has
            // bike lanes is described only as a bike path.
            var kind = type.bikePath ? "nur Rad und Fuß, an Straßen mit Querung"
                : type.footpath ? "nur Fußgänger, an Straßen mit Zebrastreifen"
                : type.bikeLanes ? "Radwege beidseitig, Zonen beidseitig"
                : type.tramMedian ? "Tramgleise in der Mitte, Zonen beidseitig"
                : type.isHighway ? "keine Zonen, keine Ampeln"
                : "mit Zonen beidseitig";

            var title = type.displayName;
            var iconTexture = type.icon;
            var iconColor = Color.gray;
            Color? strip = null;
            // Only one-way types get a badge.
            var badge = type.oneWay ? "Einbahn" : null;
            var costText =
                GameSettings.Money(type.costPerMeter) + "/m";
            var unlock = UnlockManager.Required(type);
            var demand = 0;
            var info = $"{type.description}  ·  {type.width:0} m breit, {kind}";
            Action onClick = () =>
            {
                var wasActive = roadTool.Current == type;
                CancelAll();
                if (!wasActive) roadTool.Select(type);
            };
            // Sidewalk width is listed only above 0.4 m; a footpath type reports the whole width
            // instead.
            IList<(string Label, string Value)> stats = new List<(string, string)>
            {
                ("Kosten", GameSettings.Money(type.costPerMeter) + " / m"),
                ("Unterhalt", GameSettings.Money(type.upkeepPerMeter, true) + " / m · Monat"),
                ("Breite", $"{type.width:0.#} m"),
                ("Gehweg", type.footpath ? "ganze Breite"
                                         : type.sidewalkWidth > 0.4f
                                             ? $"{type.sidewalkWidth:0.#} m je Seite" : "keiner"),
                ("Zonen", type.zoneable ? "beidseitig" : "keine"),
                ("Tasten", "T Modus · U umwidmen · Bild↑/↓ Höhe"),
            };
            AddCard(type, title, iconTexture, iconColor, strip, badge,
                costText, unlock, demand, info, onClick, stats);
        }

        /// <summary>
        /// Crosswalk card keyed by CrosswalkKey, which SelectedKey returns while the crosswalk tool
        /// is active.
        /// </summary>
        private void AddCrosswalkCard()
        {
            const string key = CrosswalkKey;
            AddCard(key, "Zebrastreifen", null, new Color(0.85f, 0.85f, 0.8f),
                    null, null, "Kostenlos",
                    UnlockManager.Required("tool.Zebrastreifen"), 0,
                    "Ziehen verschiebt, Klick setzt neu, Rechtsklick entfernt. "
                        + "An Kreuzungen werden sie automatisch gesetzt.",
                    () =>
                    {
                        var wasActive = crosswalkTool.IsActive;
                        CancelAll();
                        if (!wasActive) crosswalkTool.Select();
                    });
        }

        /// <summary>
        /// Demolish closes the item window first, then toggles demolition with the same remember,
        /// cancel, reselect steps as the cards.
        /// </summary>
        private void ToggleDemolish()
        {
            CloseCategory();
            var wasActive = buildTool.Demolishing;
            CancelAll();
            if (!wasActive) buildTool.SelectDemolish();
        }

        /// <summary>
        /// Line card for one transit mode. Colour and monthly price per vehicle are looked up by
        /// the enum's numeric value, so the five entries follow the order of TransitMode. For
        /// example, a mode with value 2 gets the third colour and 2600 per vehicle and month.
        /// </summary>
        private void AddLineCard(TransitMode mode, string title, string description)
        {
            var colors = new[]
            {
                new Color(0.9f, 0.3f, 0.25f), new Color(0.95f, 0.75f, 0.15f),
                new Color(0.15f, 0.35f, 0.8f), new Color(0.2f, 0.65f, 0.35f),
                new Color(0.5f, 0.5f, 0.55f),
            };
            var prices = new[] { 450, 900, 2600, 2200, 3800 };
            // "Linie_" plus the mode name must equal the key SelectedKey builds from
            // lineTool.Mode, or the active line card is not highlighted.
            const string key = "Linie_";
            var mode1 = mode.ToString();
            var label = title;
            var icon = colors[(int)mode];
            Color? strip = colors[(int)mode];
            var badge = "Linie";
            var cost = UiBlocks.FormatMoney(prices[(int)mode]) + "/Fahrzeug·M";
            // Unlock keys are "line." plus the mode name.
            var unlock = UnlockManager.Required("line." + mode);
            var demand = 0;
            var info = description;
            Action onClick = () =>
            {
                var wasActive = lineTool != null && lineTool.Mode == mode;
                CancelAll();
                if (!wasActive && lineTool != null) lineTool.Select(mode);
            };
            IList<(string Label, string Value)> stats = new List<(string, string)>
            {
                ("Unterhalt", UiBlocks.FormatMoney(prices[(int)mode]) + " je Fahrzeug / Monat"),
                ("Bedienung", "Haltestellen anklicken · Enter: fertig · Rücktaste: zurück"),
            };
            AddCard(key + mode1, label, null, icon, strip, badge, cost, unlock, demand,
                info, onClick, stats);
        }

        /// <summary>
        /// Cancels every tool, so at most one is active after a card selects its own. buildTool and
        /// zoneTool are expected to be assigned; the tools found in Start are skipped when missing.
        /// </summary>
        private void CancelAll()
        {
            // Alle Werkzeuge abmelden.
            buildTool.Cancel();
            zoneTool.Cancel();
            if (lineTool != null) lineTool.Cancel();
            if (powerTool != null) powerTool.Cancel();
            if (roundaboutTool != null) roundaboutTool.Cancel();
            if (interchangeTool != null) interchangeTool.Cancel();
            if (roadTool != null) roadTool.Cancel();
            if (crosswalkTool != null) crosswalkTool.Cancel();
        }
    }
}
