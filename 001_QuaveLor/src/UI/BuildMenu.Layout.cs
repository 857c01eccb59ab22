/*
 * Builds the build menu's whole UI Toolkit tree from code in one pass. It clears the document
 * root, creates the side panels and the heatmap HUD, and assembles the top bar from a list of
 * labelled tool buttons. It then adds the citizen banner, the toast, the incident feed and the
 * bottom area with the item window and the category bar. The order of the root.Add calls sets the
 * drawing order: later elements lie above earlier ones. The Panels, Refresh and Update code read
 * the fields created here, and Start calls BuildLayout only after the tools have been located.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveLor.Building;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Zoning = QuaveLor.Zoning;

namespace QuaveLor.UI
{
    public partial class BuildMenu
    {
        private void BuildLayout()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            // Clearing first means a second call rebuilds from nothing instead of stacking a
            // second copy of the menu on the first.
            root.Clear();
            UiKit.Apply(root);
            // The full-screen root ignores picking, so it does not catch clicks itself; only the
            // visible pieces placed on it do.
            root.pickingMode = PickingMode.Ignore;
            root.style.flexGrow = 1;

            budget = new BudgetPanel(economy, ShowToast, RefreshTopBar);
            rulesPanel = new RulesPanel(rules);
            utilityPanel = new UtilityPanel(utilities, traffic, pedestrians,
                                            nightlife, goods);
            savePanel = new SavePanel(saveSystem);
            citizenPanel = new CitizenPanel(citizens);
            politicsPanel = new PoliticsPanel(politics, RefreshBudget);
            linesPanel = new TransitPanel(transit);
            developmentPanel = new DevelopmentPanel(catalog);
            cityHallPanel = new CityHallPanel(ShowToast);
            heatmapHud = new HeatmapHud(
                FindAnyObjectByType<World.Heatmaps.HeatmapSystem>(),
                viewModes);
            milestoneWindow = new MilestoneWindow(root, catalog, clock);
            // sidePanels is cleared for the same reason as the root, because Update, OnModeChanged
            // and TogglePanel iterate it.
            sidePanels.Clear();
            sidePanels.AddRange(new SidePanelView[]
                { citizenPanel, politicsPanel, budget, rulesPanel, utilityPanel,
                  savePanel, linesPanel, developmentPanel, cityHallPanel });
            // Der Handel erscheint nur im Mehrspielerbetrieb.
            var trading = Online.OnlineSession.Active || Online.OnlineSession.Starting;
            // Whether trading exists is decided once, here. A session that starts later gets no
            // trade panel until the layout is built again.
            tradePanel = trading ? new TradePanel(StartCoroutine) : null;
            if (tradePanel != null) sidePanels.Add(tradePanel);
            // Each entry holds a button label, its width in pixels and the click action handed to
            // TopBar.
            var tools = new List<(string Label, float Width, Action Click)>
            {
                ("Haushalt", 92f, () => TogglePanel(budget)),
                ("Bebauungsplan", 124f, () => TogglePanel(rulesPanel)),
                ("Versorgung", 100f, () => TogglePanel(utilityPanel)),
                ("Politik", 72f, () => TogglePanel(politicsPanel)),
                ("Rathaus", 76f, () => TogglePanel(cityHallPanel)),
                ("Linien", 64f, () => TogglePanel(linesPanel)),
                ("Entwicklung", 100f, () => TogglePanel(developmentPanel)),
                ("Ansichten", 86f, () => heatmapHud.TogglePicker()),
                ("Bürger", 72f, () => TogglePanel(citizenPanel)),
            };
            if (tradePanel != null)
                tools.Insert(0, ("Handel", 72f, () => TogglePanel(tradePanel)));
            topBar = new TopBar(clock, economy, crime, growth, tools.ToArray());
            root.Add(topBar.Root);
            foreach (var panel in sidePanels) root.Add(panel.Root);
            root.Add(heatmapHud.Root);
            // Meldet das Spiel ein Misstrauensvotum, sperren die
            // Bedienelemente – mit einem Banner erfährt der Spieler warum.
            citizenBanner = UiBlocks.Text("", 14, Color.white, true);
            citizenBanner.style.position = Position.Absolute;
            citizenBanner.style.bottom = 22;
            citizenBanner.style.alignSelf = Align.Center;
            citizenBanner.style.left = Length.Percent(25);
            citizenBanner.style.right = Length.Percent(25);
            citizenBanner.style.unityTextAlign = TextAnchor.MiddleCenter;
            citizenBanner.style.whiteSpace = WhiteSpace.Normal;
            citizenBanner.style.backgroundColor = new Color(0.05f, 0.07f, 0.1f, 0.88f);
            UiBlocks.Padding(citizenBanner, 10f, 16f);
            UiBlocks.Radius(citizenBanner, 10f);
            // The banner starts hidden. Update shows it and writes its text only while the player
            // is ousted, the pause menu is closed and the build view is active.
            citizenBanner.style.display = DisplayStyle.None;
            root.Add(citizenBanner);
            var toastHost = new VisualElement { pickingMode = PickingMode.Ignore };
            toastHost.style.position = Position.Absolute;
            toastHost.style.left = 0;
            toastHost.style.right = 0;
            toastHost.style.top = 96f;
            toastHost.style.flexDirection = FlexDirection.Row;
            toastHost.style.justifyContent = Justify.Center;
            // The toast sits in a full-width row 96 px below the top that ignores picking.
            // ShowToast fills and shows it, and Update hides it again once its deadline has
            // passed.
            toast = UiBlocks.Text("", 15, Color.white, true);
            toast.style.backgroundColor = UiBlocks.PanelColor;
            UiBlocks.Padding(toast, 8f, 16f);
            UiBlocks.Radius(toast, 8f);
            toast.style.display = DisplayStyle.None;
            toastHost.Add(toast);
            root.Add(toastHost);
            // Unten links melden sich Überfälle und andere Vorkommnisse.
            feed = new VisualElement { pickingMode = PickingMode.Ignore };
            // OnIncident inserts cards at the top of this column and keeps at most five.
            feed.style.position = Position.Absolute;
            feed.style.left = 16;
            feed.style.bottom = 100;
            feed.style.width = 320;
            root.Add(feed);
            // Unten schwebt nur noch das Fenster der aufgeklappten
            // Kategorie über der Karte – kein Balken, der sich in die Stadt
            // schiebt. Die Leiste dient ausschließlich dem Umschalten.
            bottomArea = new VisualElement { pickingMode = PickingMode.Ignore };
            bottomArea.style.position = Position.Absolute;
            bottomArea.style.left = 0;
            bottomArea.style.right = 0;
            bottomArea.style.bottom = 0;
            bottomArea.style.alignItems = Align.Center;
            // The item window stays hidden until ToggleCategory opens a category. Its width is
            // capped at 92 % of the bottom area, and the card row inside it scrolls horizontally.
            itemPanel = UiBlocks.Panel();
            itemPanel.style.marginBottom = 8;
            itemPanel.style.maxWidth = Length.Percent(92);
            itemPanel.style.display = DisplayStyle.None;
            UiBlocks.Padding(itemPanel, 12f, 14f);
            UiKit.Window(itemPanel);
            var itemHeader = new VisualElement();
            itemHeader.style.flexDirection = FlexDirection.Row;
            itemHeader.style.alignItems = Align.Center;
            var titleGroup = new VisualElement();
            titleGroup.style.marginRight = 18;
            itemTitle = UiBlocks.Text("", 18, UiBlocks.Accent, true);
            titleGroup.Add(itemTitle);
            itemSummary = UiBlocks.Text("", 11, UiBlocks.TextDim);
            itemSummary.style.marginTop = 1;
            titleGroup.Add(itemSummary);
            itemHeader.Add(titleGroup);
            tabRow = new VisualElement();
            tabRow.style.flexDirection = FlexDirection.Row;
            tabRow.style.backgroundColor = new Color(0, 0, 0, 0.28f);
            UiBlocks.Radius(tabRow, 9f);
            UiBlocks.Padding(tabRow, 3f, 3f);
            itemHeader.Add(tabRow);
            var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.style.flexGrow = 1;
            itemHeader.Add(spacer);
            // Every change to the search text refilters the cards. The focus callbacks set
            // UiFocus.IsTyping, so Update ignores the digit, B and Ctrl+Z shortcuts while the
            // player types.
            searchField = new TextField { name = "suche" };
            searchField.style.width = 180;
            searchField.style.marginRight = 8;
            searchField.textEdition.placeholder = "Suchen …";
            searchField.RegisterValueChangedCallback(_ => ApplySearch());
            searchField.RegisterCallback<FocusInEvent>(_ => UiFocus.IsTyping = true);
            searchField.RegisterCallback<FocusOutEvent>(_ => UiFocus.IsTyping = false);
            itemHeader.Add(searchField);
            itemHeader.Add(UiKit.CloseButton(CloseCategory));
            itemPanel.Add(itemHeader);
            itemScroll = new ScrollView(ScrollViewMode.Horizontal);
            itemScroll.style.marginTop = 8;
            itemScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
            itemScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            itemPanel.Add(itemScroll);
            var info = new VisualElement { pickingMode = PickingMode.Ignore };
            // Width 0 with a 100 % minimum makes the hint box span the panel without its text
            // widening it. Long hints wrap and are cut at the fixed 36 px height with an ellipsis.
            info.style.width = 0;
            info.style.minWidth = Length.Percent(100);
            info.style.height = 36;
            info.style.marginTop = 8;
            info.style.overflow = Overflow.Hidden;
            infoLabel = UiBlocks.Text("", 13, UiBlocks.TextDim);
            infoLabel.style.whiteSpace = WhiteSpace.Normal;
            infoLabel.style.textOverflow = TextOverflow.Ellipsis;
            info.Add(infoLabel);
            itemPanel.Add(info);
            var bar = UiBlocks.Panel();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.marginBottom = 14f;
            UiBlocks.Padding(bar, 6f, 6f);
            // Tiles follow the order of Categories, and the hotkey label is (i + 1) % 10. The
            // first nine read 1 to 9, the tenth reads 0, and later categories get no label.
            for (var i = 0; i < Categories.Length; i++)
            {
                var cat = Categories[i];
                var tile = CategoryTile(cat,
                    i < 10 ? ((i + 1) % 10).ToString() : null,
                    () => ToggleCategory(cat));
                // Tiles are kept by category so RefreshCategoryTiles can hide locked ones and
                // RefreshSelection can mark the open one.
                categoryButtons[cat.Category] = tile;
                bar.Add(tile);
            }
            var divider = new VisualElement();
            divider.style.width = 1f;
            divider.style.marginLeft = 6;
            divider.style.marginRight = 6;
            divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.12f);
            bar.Add(divider);
            // The demolish tile reuses CategoryTile, with the Verkehr category only carrying its
            // label and danger colour. The demolish flag skips the icon lookup and draws a cross,
            // and the tile is not stored in categoryButtons.
            demolishButton = CategoryTile(
                new CategoryInfo(BuildCategory.Verkehr, "Abriss", UiBlocks.Danger),
                "B", ToggleDemolish, true);
            bar.Add(demolishButton);
            bottomArea.Add(itemPanel);
            bottomArea.Add(bar);
            root.Add(bottomArea);
            // The line, power and roundabout tools are passed as lambdas, so CursorTip reads those
            // fields at the moment it asks.
            cursorTip = new CursorTip(root, buildTool, roadTool, zoneTool,
                () => lineTool, () => powerTool, () => roundaboutTool, IsPointerOverUI);
        }
    }
}
