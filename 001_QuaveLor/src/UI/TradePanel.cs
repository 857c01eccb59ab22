using System;
using System.Collections;
using System.Linq;
using QuaveLor.Goods;
using QuaveLor.Online;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>Trade screen: who borders this city over which link, what your own warehouse holds and
    /// what is offered in the region.</summary>
    internal sealed class TradePanel : SidePanelView
    {
        /// <summary>
        /// The dropdown index, the stock loop's (Ware)i cast and each offer's "ware" number all
        /// index this array, so its order must follow the Ware enum's value order.
        /// </summary>
        static readonly string[] WareNames = Enum.GetValues(typeof(Ware)).Cast<Ware>().Select(ProductionSystem.NameOf).ToArray();

        // Default base prices, replaced by the server's when the market loads; the asking price may range from half to three times the base.
        int[] basePrices = { 6, 5, 14, 12, 40, 22, 15 };

        /// <summary>
        /// The panel passes every OnlineSession request enumerator to this delegate so the host can
        /// run it as a coroutine.
        /// </summary>
        readonly Func<IEnumerator, Coroutine> run;
        readonly VisualElement stock;
        readonly VisualElement market;
        readonly VisualElement neighbors;
        readonly Label status;
        readonly DropdownField ware;
        readonly IntegerField amount;
        readonly IntegerField price;
        /// <summary>
        /// Guards Reload against overlapping market requests; it is set before a request starts and
        /// cleared in both the success and the error callback.
        /// </summary>
        bool loading;

        public TradePanel(Func<IEnumerator, Coroutine> run)
        {
            this.run = run;
            Create("Handel");
            Body.Add(UiBlocks.Note("Region " + OnlineSession.RegionName + ": Waren mit den anderen Städten tauschen. Gekaufte Waren beliefern deine Betriebe vor teuren Importen."));

            Body.Add(UiBlocks.Section("Nachbarn und Anschlüsse"));
            neighbors = new VisualElement();
            Body.Add(neighbors);
            Body.Add(UiBlocks.Note("Führen Autobahn, Straße oder Güterbahn an den Kartenrand zu einem Nachbarn, der dort ebenfalls angeschlossen ist, wird der Handel billiger: Bahn 2 %, Autobahn 3 %, Straße 5 % – sonst 8 % und mehr."));

            Body.Add(UiBlocks.Section("Dein Lager"));
            stock = new VisualElement();
            Body.Add(stock);

            Body.Add(UiBlocks.Section("Anbieten"));
            ware = new DropdownField(WareNames.ToList(), 0);
            // Picking a ware resets the price field to that ware's base price from basePrices,
            // overwriting any price the player had typed.
            ware.RegisterValueChangedCallback(_ => price.value = basePrices[ware.index]);
            Body.Add(ware);
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            // In Unity's IntegerField the second argument is the maximum text length, not a cap on
            // the value.
            amount = new IntegerField("Menge", 1000) { value = 40 };
            price = new IntegerField("€ je Stück", 1000) { value = basePrices[0] };
            amount.style.flexGrow = 1;
            price.style.flexGrow = 1;
            foreach (var field in new VisualElement[] { ware, amount, price }) Dark(field);
            row.Add(amount);
            row.Add(price);
            Body.Add(row);
            Body.Add(UiBlocks.Note($"Menge in Lkw-Ladungen zu {40}. Preis zwischen halbem und dreifachem Grundpreis."));
            Body.Add(UiBlocks.SmallButton("Anbieten", () =>
            {
                // Server offers are always full truck loads.
                var lots = Mathf.Max(40, Mathf.RoundToInt(amount.value / 40f) * 40);
                // Written back so the field shows the quantity actually sent to the server.
                amount.value = lots;
                Status("Angebot wird eingestellt …", UiBlocks.TextDim);
                run(OnlineSession.Offer(ware.index, lots, price.value,
                    () => { Status("Angebot eingestellt – die Ware liegt jetzt im Handelslager des Servers.", UiBlocks.Good); Reload(); },
                    e => Status(e, UiBlocks.Danger)));
            }));

            var regionRow = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    justifyContent = Justify.SpaceBetween,
                    alignItems = Align.Center
                }
            };
            regionRow.Add(UiBlocks.Section("Markt der Region"));
            regionRow.Add(UiBlocks.SmallButton("Aktualisieren", Reload));
            Body.Add(regionRow);
            status = UiBlocks.Note("");
            Body.Add(status);
            var scroll = new ScrollView();
            scroll.style.maxHeight = 320;
            market = scroll.contentContainer;
            Body.Add(scroll);
        }

        public override void Refresh()
        {
            neighbors.Clear();
            // The scan result is read per side letter, and each link reports rail, highway and
            // road flags.
            var links = RegionLinks.Scan();
            var sideNames = new[] { ("n", "Norden"), ("e", "Osten"), ("s", "Süden"), ("w", "Westen") };
            for (var i = 0; i < sideNames.Length; i++)
            {
                var (side, name) = sideNames[i];
                var link = links[side];
                // Rail is checked first, then highway, then road, the same order as the cheapest
                // fees in the note above.
                var mine = link.rail ? "Bahn" : link.highway ? "Autobahn" : link.road ? "Straße" : "kein Anschluss";
                // A neighbour's grid offset is mapped to a side letter, and the first one on that
                // side is used; null means nobody borders that edge yet.
                var who = OnlineSession.Neighbors.FirstOrDefault(x => RegionLinks.SideOf(x.dx, x.dy) == side);
                AddRowTo(neighbors, name, who == null
                    ? "frei · dein Rand: " + mine
                    : $"{who.name} · {who.route} ({who.fee * 100f:0} %)");
            }
            stock.Clear();
            var production = ProductionSystem.Instance;
            for (var i = 0; i < WareNames.Length; i++)
            {
                // Without a ProductionSystem instance both counts are 0, so every ware is skipped
                // and the empty-warehouse note appears.
                var own = production != null ? production.Stock((Ware)i) : 0;
                var traded = production != null ? production.TradeStock((Ware)i) : 0;
                if (own == 0 && traded == 0) continue;
                // Traded stock is listed apart from own production, for example "80 + 40
                // gehandelt".
                AddRowTo(stock, WareNames[i], traded > 0 ? $"{own} + {traded} gehandelt" : own.ToString());
            }
            if (stock.childCount == 0)
                stock.Add(UiBlocks.Note("Noch keine Waren – Betriebe wie Forstbetrieb, Steinbruch oder Sägewerk produzieren sie."));
            // Refresh always ends by reloading the market, but Reload does nothing while an
            // earlier request is still running.
            Reload();
        }

        static void Dark(VisualElement field)
        {
            // Restyles every label inside the field and then the inner input elements, which are
            // found by Unity's built-in USS class names.
            field.Query<Label>().ForEach(l =>
            {
                l.style.color = UiBlocks.TextDim;
                l.style.minWidth = 70;
                l.style.fontSize = 12;
            });
            // These class names cover the text input of the integer fields and the popup input of
            // the dropdown.
            foreach (var inner in new[] { "unity-base-text-field__input", "unity-base-popup-field__input", "unity-base-field__input" })
                field.Query(className: inner).ForEach(e =>
                {
                    e.style.backgroundColor = new StyleColor(new Color(0.04f, 0.05f, 0.07f, 1f));
                    e.style.color = Color.white;
                    UiBlocks.Border(e, 1f, new Color(1f, 1f, 1f, 0.12f));
                    UiBlocks.Radius(e, 6f);
                    e.Query<TextElement>().ForEach(t => t.style.color = Color.white);
                });
            field.style.marginTop = 4;
        }

        static void AddRowTo(VisualElement parent, string caption, string value)
            => parent.Add(UiBlocks.AddRowTo(caption, value));

        void Status(string text, Color color)
        {
            status.text = text;
            status.style.color = color;
        }

        void Reload()
        {
            // A second click on the refresh button during a request is ignored rather than queued.
            if (loading) return;
            loading = true;
            run(OnlineSession.Market(r =>
            {
                loading = false;
                // The server's base prices fill the price field when a ware is chosen.
                if (r["basePrices"] is JArray bases) basePrices = bases.Select(v => (int)v).ToArray();
                // Offers may be missing from the reply; Fill then shows the no-offers note.
                Fill(r["offers"] as JArray);
            }, e =>
            {
                loading = false;
                Status(e, UiBlocks.Danger);
            }));
        }

        void Fill(JArray offers)
        {
            // The list is rebuilt from scratch on every reload, so buttons created for old offers
            // are dropped.
            market.Clear();
            if (offers == null || offers.Count == 0)
            {
                market.Add(UiBlocks.Note("Noch keine Angebote in der Region."));
                return;
            }
            foreach (var offer in offers)
            {
                var id = (int)offer["id"];
                var w = (int)offer["ware"];
                var n = (int)offer["amount"];
                var p = (int)offer["price"];
                var mine = (bool)offer["mine"];
                var fee = (float)offer["fee"];
                // The buyer's total includes the route fee: 40 units at 12 € with a fee of 0.05
                // give 480 × 1.05 = 504.
                var total = Mathf.RoundToInt(n * p * (1f + fee));
                var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, justifyContent = Justify.SpaceBetween, marginBottom = 4 } };
                // The player's own offers are drawn in the accent colour and without route and
                // fee, because no trade route applies to them.
                var label = UiBlocks.Text($"{n} {WareNames[w]} · {p} €/Stück\n{(string)offer["city"]}" + (mine ? "" : $" · {(string)offer["route"]} ({fee * 100f:0} %)"), 12, mine ? UiBlocks.Accent : Color.white);
                label.style.whiteSpace = WhiteSpace.Normal;
                label.style.flexShrink = 1;
                row.Add(label);
                // Own offers get a withdraw button and the others a buy button carrying the
                // fee-inclusive total; after either succeeds, the market is reloaded to show the
                // new state.
                row.Add(mine
                    ? UiBlocks.SmallButton("Zurückziehen", () => run(OnlineSession.Cancel(id,
                        () => { Status("Angebot zurückgezogen – die Ware kommt zurück ins Lager.", UiBlocks.Good); Reload(); },
                        e => Status(e, UiBlocks.Danger))))
                    : UiBlocks.SmallButton("Kaufen (" + UiBlocks.FormatMoney(total) + ")", () => run(OnlineSession.Buy(id,
                        () => { Status("Gekauft – die Ware kommt mit dem nächsten Abgleich.", UiBlocks.Good); Reload(); },
                        e => Status(e, UiBlocks.Danger)))));
                market.Add(row);
            }
        }
    }
}
