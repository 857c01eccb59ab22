/*
 * Builds three side panels for a city game's screen with Unity UI Toolkit: a budget panel, a
 * zoning-rules panel and a utilities panel. They share an abstract base that holds a root and a
 * body element and can hide the root. Each subclass stores its simulation objects first and then
 * calls Create, which gets root and body from UiBlocks.SidePanel. The constructor fills the body
 * with sections, sliders, toggles and value rows, and keeps the rows in a string-keyed dictionary.
 * Refresh later rewrites their text and colour from the simulation. Slider and toggle callbacks
 * write straight into the economy, damage, rules or utility objects.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Goods;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using QuaveLor.World;
using QuaveLor.Zoning;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>A side panel with a title and a body for its contents.</summary>
    internal abstract class SidePanelView
    {
        /// <summary>
        /// Root and Body stay null until Create runs, which is why Visible and Hide both test Root
        /// for null before touching its style.
        /// </summary>
        public VisualElement Root { get; private set; }
        protected VisualElement Body { get; private set; }
        /// <summary>
        /// Only DisplayStyle.Flex counts as shown, so a panel that was never created, or whose
        /// display is None, reports false; this class only ever sets None.
        /// </summary>
        public bool Visible => Root != null && Root.style.display == DisplayStyle.Flex;
        /// <summary>
        /// False by default; UtilityPanel overrides it to true.
        /// </summary>
        public virtual bool Live => false;

        /// <summary>
        /// The body returned here is the container every later Add goes into, so subclasses call
        /// Create before reading Body.
        /// </summary>
        protected void Create(string title)
        {
            (VisualElement root, VisualElement body) = UiBlocks.SidePanel(title);
            Root = root;
            Body = body;
        }

        /// <summary>
        /// Does nothing by default; RulesPanel keeps this empty version because its controls write
        /// into the rules directly and show no computed values.
        /// </summary>
        public virtual void Refresh() { }

        public void Hide()
        {
            if (Root != null) Root.style.display = DisplayStyle.None;
        }
    }

    /// <summary>Budget: taxes, policies, upkeep and money.</summary>
    internal sealed class BudgetPanel : SidePanelView
    {
        /// <summary>
        /// Read by the sliders when they are built, and by Forecast and the loan calls on every
        /// Refresh.
        /// </summary>
        private readonly CityEconomy economy;
        /// <summary>
        /// Rows are keyed by short names chosen in the constructor, and Refresh indexes them
        /// directly. A key read there but never added would throw. "Repairs" is the one row added
        /// conditionally, so it alone is read with TryGetValue.
        /// </summary>
        private readonly Dictionary<string, Label> values = new Dictionary<string, Label>();
        /// <summary>Shows a message on screen.</summary>
        private readonly Action<string> toast;
        /// <summary>Called after the money may have changed.</summary>
        private readonly Action moneyChanged;
        /// <summary>
        /// Starts empty and is only filled by RefreshLoans, so loans and offers appear after the
        /// first Refresh.
        /// </summary>
        private readonly VisualElement loanList;

        /// <summary>
        /// Stores the three dependencies before Create, because the slider lambdas and the loan
        /// buttons built later capture them.
        /// </summary>
        public BudgetPanel(CityEconomy economy, Action<string> toast, Action moneyChanged)
        {
            this.economy = economy;
            this.toast = toast;
            this.moneyChanged = moneyChanged;
            Create("Haushalt");
            VisualElement body = Body;

            body.Add(UiBlocks.Section("Steuersätze"));
            // Each tax slider runs from 0 to 20 and takes its start value from the economy. On
            // change, its lambda assigns the new value to the matching economy property.
            UiBlocks.AddSlider(body, "Wohnen", 0, 20, economy.ResidentialTax, " %", v => economy.ResidentialTax = v);
            UiBlocks.AddSlider(body, "Gewerbe", 0, 20, economy.CommercialTax, " %", v => economy.CommercialTax = v);
            UiBlocks.AddSlider(body, "Industrie", 0, 20, economy.IndustrialTax, " %", v => economy.IndustrialTax = v);
            body.Add(UiBlocks.Note("9 % ist neutral. Höhere Steuern bringen Geld, senken aber die Nachfrage."));

            body.Add(UiBlocks.Section("Instandhaltung"));
            // Road maintenance runs from 0 to 150 % so it can go above the 100 % level the note
            // below describes.
            UiBlocks.AddSlider(body, "Straßen", 0, 150, economy.RoadMaintenance, " %", v => economy.RoadMaintenance = v);
            // This row is filled from the road graph's average condition, not from the budget
            // forecast.
            values["Zustand"] = UiBlocks.AddRow(body, "Straßenzustand", false);
            body.Add(UiBlocks.Note("Unter 100 % verfallen die Straßen, darüber werden sie repariert."));

            body.Add(UiBlocks.Section("Monatliche Bilanz (Prognose)"));
            values["R"] = UiBlocks.AddRow(body, "Steuern Wohnen", false);
            values["C"] = UiBlocks.AddRow(body, "Steuern Gewerbe", false);
            values["I"] = UiBlocks.AddRow(body, "Steuern Industrie", false);
            values["Farm"] = UiBlocks.AddRow(body, "Verkauf Landwirtschaft", false);
            values["Gebaeude"] = UiBlocks.AddRow(body, "Unterhalt Gebäude", false);
            values["Strassen"] = UiBlocks.AddRow(body, "Instandhaltung Straßen", false);
            values["Policy"] = UiBlocks.AddRow(body, "Gesetze & Programme", false);
            values["Loans"] = UiBlocks.AddRow(body, "Darlehensraten", false);
            values["TransitIn"] = UiBlocks.AddRow(body, "Fahrgeld Nahverkehr", false);
            values["TransitOut"] = UiBlocks.AddRow(body, "Unterhalt Nahverkehr", false);
            values["PowerLines"] = UiBlocks.AddRow(body, "Unterhalt Stromleitungen", false);
            values["Telecom"] = UiBlocks.AddRow(body, "Rechenzentren (Mieten)", false);
            values["Freight"] = UiBlocks.AddRow(body, "Frachtgebühren Güterbahn", false);
            values["Airport"] = UiBlocks.AddRow(body, "Flughafen und Tourismus", false);
            values["Harbor"] = UiBlocks.AddRow(body, "Hafengebühren und Fähren", false);
            values["Culture"] = UiBlocks.AddRow(body, "Eintritt Theater und Museen", false);
            values["Laws"] = UiBlocks.AddRow(body, "Abgaben aus Gesetzen", false);
            values["TradeTax"] = UiBlocks.AddRow(body, "Gewerbesteuer der Selbstständigen", false);
            values["Export"] = UiBlocks.AddRow(body, "Export eigener Waren", false);
            values["Import"] = UiBlocks.AddRow(body, "Einkauf Vorprodukte", false);
            // A 1-pixel line in 15 % white, with 6 px above and below, separates the itemised rows
            // from the monthly balance.
            VisualElement divider = new VisualElement();
            divider.style.height = 1;
            divider.style.marginTop = 6;
            divider.style.marginBottom = 6;
            divider.style.backgroundColor = new Color(1, 1, 1, 0.15f);
            body.Add(divider);
            values["Saldo"] = UiBlocks.AddRow(body, "Saldo pro Monat", true);
            body.Add(UiBlocks.Note("Abgerechnet wird am Monatsende."));

            body.Add(UiBlocks.Section("Instandhaltung"));
            // The repair toggle and its cost row are added only if DamageSystem.Instance exists
            // when the panel is built; if the instance appears later, this panel never gets them.
            DamageSystem damage = DamageSystem.Instance;
            if (damage != null)
            {
                // The toggle starts from the current AutoRepairCity value and writes every change
                // back to that same instance.
                body.Add(UiBlocks.RuleToggle("Städtische Gebäude automatisch reparieren (unter 50 %)",
                    damage.AutoRepairCity, v => damage.AutoRepairCity = v));
                values["Repairs"] = UiBlocks.AddRow(body, "Reparaturen diesen Monat (schon bezahlt)", false);
            }

            body.Add(UiBlocks.Section("Darlehen"));
            loanList = new VisualElement();
            body.Add(loanList);
            body.Add(UiBlocks.Note("Eine Bankfiliale in der Stadt senkt den Zins um einen Punkt, ein Bankenturm um zwei. Vorzeitige Tilgung erlässt die Hälfte der restlichen Zinsen."));
        }

        public override void Refresh()
        {
            if (economy == null) return;
            // Forecast returns a projected monthly Budget, and every forecast row is rewritten
            // from it on each call.
            Budget b = economy.Forecast();
            // The sign is fixed per row and not taken from the value: income rows get "+", cost
            // rows get "−" (a minus sign, not a hyphen), put in front of FormatMoney's output.
            values["R"].text = "+" + UiBlocks.FormatMoney(b.TaxResidential);
            values["C"].text = "+" + UiBlocks.FormatMoney(b.TaxCommercial);
            values["I"].text = "+" + UiBlocks.FormatMoney(b.TaxIndustrial);
            values["Farm"].text = "+" + UiBlocks.FormatMoney(b.FarmSales);
            values["Gebaeude"].text = "−" + UiBlocks.FormatMoney(b.UpkeepBuildings);
            values["Strassen"].text = "−" + UiBlocks.FormatMoney(b.UpkeepRoads);
            values["Policy"].text = "−" + UiBlocks.FormatMoney(b.PolicyCosts);
            values["Loans"].text = "−" + UiBlocks.FormatMoney(b.LoanPayments);
            values["TransitIn"].text = "+" + UiBlocks.FormatMoney(b.TransitFares);
            values["TransitOut"].text = "−" + UiBlocks.FormatMoney(b.TransitUpkeep);
            values["PowerLines"].text = "−" + UiBlocks.FormatMoney(b.PowerLineUpkeep);
            values["Telecom"].text = "+" + UiBlocks.FormatMoney(b.TelecomIncome);
            values["Freight"].text = "+" + UiBlocks.FormatMoney(b.FreightFees);
            values["Airport"].text = "+" + UiBlocks.FormatMoney(b.AirportIncome);
            values["Harbor"].text = "+" + UiBlocks.FormatMoney(b.HarborIncome);
            values["Culture"].text = "+" + UiBlocks.FormatMoney(b.CultureIncome);
            values["Laws"].text = "+" + UiBlocks.FormatMoney(b.LawIncome);
            values["TradeTax"].text = "+" + UiBlocks.FormatMoney(b.TradeTax);
            // Repair costs come from the damage system's running total for the month, not from the
            // forecast, so they appear only when both the row and the instance exist.
            if (values.TryGetValue("Repairs", out Label repairs) && DamageSystem.Instance != null)
                repairs.text = "−" + UiBlocks.FormatMoney(DamageSystem.Instance.MonthRepairCost);
            values["Export"].text = "+" + UiBlocks.FormatMoney(b.ProductionExports);
            values["Import"].text = "−" + UiBlocks.FormatMoney(b.ProductionImports);
            // Rebuilds the loan and offer buttons so their amounts match the same moment as the
            // figures above.
            RefreshLoans();
            Label saldo = values["Saldo"];
            // The sign is chosen by comparison and FormatMoney gets the absolute value. For
            // example, a balance of −1200 shows "−" plus FormatMoney(1200) in the danger colour;
            // exactly 0 counts as positive and is green.
            saldo.text = (b.Balance >= 0 ? "+" : "−") + UiBlocks.FormatMoney(Math.Abs(b.Balance));
            saldo.style.color = b.Balance >= 0 ? UiBlocks.Good : UiBlocks.Danger;
            // Without a road graph the condition defaults to 1, shown as 100 %. Above 0.75 is
            // Good, above 0.45 is Accent, anything lower is Danger. For example, 0.6 shows "60 %"
            // in Accent, and exactly 0.75 is also Accent.
            float condition = RoadGraph.Instance != null ? RoadGraph.Instance.AverageCondition : 1f;
            Label zustand = values["Zustand"];
            zustand.text = $"{condition * 100:0} %";
            zustand.style.color = condition > 0.75f ? UiBlocks.Good : (condition > 0.45f ? UiBlocks.Accent : UiBlocks.Danger);
        }

        /// <summary>The outstanding loans, with what each costs to repay early, and the offer cards.</summary>
        private void RefreshLoans()
        {
            // Everything is cleared and rebuilt on each call, so the buttons' closures always
            // point at the loans as they are now. A button's own Refresh call replaces that
            // button.
            loanList.Clear();
            // An outstanding loan can be repaid early, half the unpaid interest is forgiven.
            foreach (Loan loan in economy.Loans)
            {
                // The closure below captures this copy, so the button repays exactly the loan
                // shown on its row.
                Loan taken = loan;
                loanList.Add(UiBlocks.AddRowTo(loan.bank + ": Rest " + UiBlocks.FormatMoney(loan.remaining),
                    $"{loan.monthsLeft} Mon. · {UiBlocks.FormatMoney(loan.monthly)}/Mon."));
                // The label shows the payoff amount computed at refresh time. On click,
                // RepayLoan's true or false picks the toast text, then Refresh redraws the rows
                // and balance.
                VisualElement pay = UiBlocks.SmallButton("Vorzeitig tilgen (" + UiBlocks.FormatMoney(economy.PayoffAmount(loan)) + ")",
                    () =>
                    {
                        toast(economy.RepayLoan(taken) ? "Darlehen bei der " + taken.bank + " abgelöst." : "Zu wenig Geld für die Ablöse.");
                        Refresh();
                    });
                pay.style.height = 26;
                pay.style.marginTop = 2;
                pay.style.marginBottom = 6;
                loanList.Add(pay);
            }
            // One card is added per entry in LoanOffers, skipping banks the city already owes. The
            // third tuple element is ignored, and the rate on the card comes from LoanRate(i).
            for (int i = 0; i < CityEconomy.LoanOffers.Length; i++)
            {
                // A copy of the loop index is needed because a for loop's variable is shared by
                // every closure. Without it, each card would call TakeLoan with LoanOffers.Length.
                int offer = i;
                (string bank, int amount, _, int months) = CityEconomy.LoanOffers[i];
                // An offer is skipped while a loan from that bank is outstanding, so each bank has
                // at most one open loan in this list.
                if (economy.HasLoanFrom(bank)) continue;
                (int total, int monthly) cost = economy.LoanCost(i);
                int amountHere = cost.total, monthlyHere = cost.monthly;
                VisualElement card = UiBlocks.SmallButton(
                    $"{bank}: {UiBlocks.FormatMoney(amount)} · {economy.LoanRate(i) * 100:0.#} % · {months} Mon. · {UiBlocks.FormatMoney(monthlyHere)}/Mon.",
                    () =>
                    {
                        // When TakeLoan returns false no toast is shown, but Refresh and
                        // moneyChanged still run.
                        if (economy.TakeLoan(offer))
                        {
                            toast($"Darlehen über {UiBlocks.FormatMoney(amount)} von der {bank} aufgenommen (zurück: {UiBlocks.FormatMoney(amountHere)}).");
                        }
                        Refresh();
                        moneyChanged();
                    });
                card.style.height = 28;
                card.style.marginTop = 3;
                loanList.Add(card);
            }
        }
    }

    /// <summary>The zoning rules.</summary>
    internal sealed class RulesPanel : SidePanelView
    {
        /// <summary>
        /// Controls are built once from the two rule lists. There is no Refresh override, so rules
        /// added to the lists later get no controls here.
        /// </summary>
        public RulesPanel(ZoningRules rules)
        {
            Create("Bebauungsplan");
            VisualElement body = Body;
            body.Add(UiBlocks.Note("Lege fest, was wohin darf. Die Regeln gelten für neue Gebäude, gewachsene Gebäude und neu ausgewiesene Zonen."));
            body.Add(UiBlocks.Section("Mindestabstände"));
            foreach (DistanceRule rule in rules.DistanceRules)
            {
                // Both closures write into this captured rule and then call NotifyChanged after
                // every toggle or slider change.
                DistanceRule captured = rule;
                body.Add(UiBlocks.RuleToggle(rule.label, rule.enabled, v => { captured.enabled = v; rules.NotifyChanged(); }));
                // Each distance rule gets a radius slider from 10 to 200 m, directly under its
                // toggle.
                UiBlocks.AddSlider(body, "Abstand", 10, 200, rule.radius, " m", v => { captured.radius = v; rules.NotifyChanged(); }, 28);
            }
            body.Add(UiBlocks.Section("Nur erlaubt in"));
            foreach (ZoneRequirement requirement in rules.ZoneRequirements)
            {
                // This copy is what the toggle's closure writes into before calling NotifyChanged.
                ZoneRequirement captured = requirement;
                body.Add(UiBlocks.RuleToggle(requirement.label, requirement.enabled, v => { captured.enabled = v; rules.NotifyChanged(); }));
            }
        }
    }

    /// <summary>Utilities: water, sewage, power, traffic.</summary>
    internal sealed class UtilityPanel : SidePanelView
    {
        /// <summary>
        /// True here, unlike the base class default.
        /// </summary>
        public override bool Live => true;
        private readonly Dictionary<string, Label> values = new Dictionary<string, Label>();
        /// <summary>
        /// Any of these systems may be null. Refresh stops entirely when utilities is null, shows
        /// "–" for missing traffic, pedestrians or nightlife, and skips the food rows when goods is
        /// null.
        /// </summary>
        private readonly UtilityNetwork utilities;
        private readonly TrafficSystem traffic;
        private readonly PedestrianSystem pedestrians;
        private readonly NightlifeSystem nightlife;
        private readonly GoodsSystem goods;

        public UtilityPanel(UtilityNetwork utilities, TrafficSystem traffic, PedestrianSystem pedestrians,
                            NightlifeSystem nightlife, GoodsSystem goods)
        {
            this.utilities = utilities;
            this.traffic = traffic;
            this.pedestrians = pedestrians;
            this.nightlife = nightlife;
            this.goods = goods;
            Create("Versorgung");
            VisualElement body = Body;
            // The note text is fixed; only the rows below get values, in Refresh.
            body.Add(UiBlocks.Note("Wasser- und Abwasserleitungen liegen automatisch in jeder Straße. Ein Straßennetz ist versorgt, wenn Wasserturm/Wasserwerk und Abwasserauslass/Klärwerk daran angeschlossen sind."));
            body.Add(UiBlocks.Section("Wasser"));
            values["WP"] = UiBlocks.AddRow(body, "Förderung", false);
            values["WD"] = UiBlocks.AddRow(body, "Verbrauch", false);
            body.Add(UiBlocks.Section("Abwasser"));
            values["SC"] = UiBlocks.AddRow(body, "Kapazität", false);
            values["SD"] = UiBlocks.AddRow(body, "Anfall", false);
            values["Treated"] = UiBlocks.AddRow(body, "Davon geklärt", true);
            values["Outlets"] = UiBlocks.AddRow(body, "Auslässe mit ungeklärtem Abwasser", false);
            body.Add(UiBlocks.Section("Strom"));
            values["PP"] = UiBlocks.AddRow(body, "Erzeugung jetzt (Nennleistung)", false);
            values["PD"] = UiBlocks.AddRow(body, "Verbrauch", false);
            values["Powered"] = UiBlocks.AddRow(body, "Gebäude mit Strom", true);
            values["Lines"] = UiBlocks.AddRow(body, "Hochspannungsleitungen", false);
            values["Storage"] = UiBlocks.AddRow(body, "Speicher (Ladestand)", false);
            values["TransitPower"] = UiBlocks.AddRow(body, "Bahnstrom Tram und S-Bahn", false);
            body.Add(UiBlocks.Section("Telekommunikation"));
            values["Mobile"] = UiBlocks.AddRow(body, "Gebäude mit Handynetz", true);
            values["Fiber"] = UiBlocks.AddRow(body, "Gebäude mit Glasfaser", true);
            values["Telecom"] = UiBlocks.AddRow(body, "Funkmasten / Knoten / Rechenzentren", false);
            body.Add(UiBlocks.Note("Kraftwerke versorgen das Straßennetz, an dem sie stehen. "
                + "Getrennte Viertel brauchen ein Umspannwerk und eine Stromleitung zu einem Kraftwerk. "
                + "Wind und Sonne liefern je nach Wetter und Tageszeit; Speicher laden bei Überschuss und helfen bei Flaute und nachts. "
                + "Tram und S-Bahn ziehen Strom über die Oberleitung – ohne Strom fährt die S-Bahn nur langsam, "
                + "Häuser ohne Strom bleiben nachts dunkel."));
            body.Add(UiBlocks.Section("Anschlüsse"));
            values["Served"] = UiBlocks.AddRow(body, "Versorgte Gebäude", true);
            body.Add(UiBlocks.Section("Lebensmittel"));
            values["FoodProd"] = UiBlocks.AddRow(body, "Erzeugung pro Tag", false);
            values["FoodDemand"] = UiBlocks.AddRow(body, "Bedarf pro Tag", false);
            values["FoodStock"] = UiBlocks.AddRow(body, "Vorrat auf den Höfen", false);
            values["Shops"] = UiBlocks.AddRow(body, "Läden mit Ware", true);
            values["Trucks"] = UiBlocks.AddRow(body, "Lastwagen unterwegs", false);
            values["Local"] = UiBlocks.AddRow(body, "Aus eigener Landwirtschaft", false);
            body.Add(UiBlocks.Note("Fehlt Ware, kommen Importe über die Autobahn. Läden ohne Ware zeigen ein orangefarbenes Symbol und zahlen weniger Steuern."));
            body.Add(UiBlocks.Section("Stadtleben"));
            values["Cars"] = UiBlocks.AddRow(body, "Autos unterwegs", false);
            values["People"] = UiBlocks.AddRow(body, "Fußgänger", false);
            values["Parties"] = UiBlocks.AddRow(body, "Partys gerade", false);
            // The toggle always starts off, whatever ShowLines currently is. It does nothing when
            // utilities is null.
            body.Add(UiBlocks.RuleToggle("Leitungen anzeigen", false,
                v => { if (utilities != null) utilities.ShowLines = v; }));
        }

        public override void Refresh()
        {
            // Returning here also skips the telecom, traffic and goods rows, which keep their
            // previous text.
            if (utilities == null) return;
            values["WP"].text = $"{utilities.WaterProduction:N0}";
            values["WD"].text = $"{utilities.WaterDemand:N0}";
            // Demand equal to production counts as covered and is green; only demand above
            // production turns red. The same rule holds for sewage and power below.
            values["WD"].style.color = utilities.WaterDemand <= utilities.WaterProduction ? UiBlocks.Good : UiBlocks.Danger;
            values["SC"].text = $"{utilities.SewageCapacity:N0}";
            values["SD"].text = $"{utilities.SewageDemand:N0}";
            values["SD"].style.color = utilities.SewageDemand <= utilities.SewageCapacity ? UiBlocks.Good : UiBlocks.Danger;
            values["Served"].text = $"{utilities.ServedBuildings} von {utilities.TotalBuildings}";
            values["Treated"].text = $"{utilities.TreatedShare * 100:0} %";
            // Treated share above 0.95 is Good, above 0.5 is Accent, otherwise Danger. For
            // example, 0.8 shows "80 %" in Accent.
            values["Treated"].style.color = utilities.TreatedShare > 0.95f ? UiBlocks.Good
                : (utilities.TreatedShare > 0.5f ? UiBlocks.Accent : UiBlocks.Danger);
            values["Outlets"].text = $"{utilities.PollutingOutlets}";
            // Any single outlet with untreated sewage turns the count red.
            values["Outlets"].style.color = utilities.PollutingOutlets == 0 ? UiBlocks.Good : UiBlocks.Danger;
            // The first figure is current output and the one in brackets is the rated capacity.
            values["PP"].text = $"{utilities.PowerProduction:N0} ({utilities.PowerCapacity:N0})";
            values["PD"].text = $"{utilities.PowerDemand:N0}";
            values["PD"].style.color = utilities.PowerDemand <= utilities.PowerProduction ? UiBlocks.Good : UiBlocks.Danger;
            values["Powered"].text = $"{utilities.PoweredBuildings} von {utilities.PowerConsumers}";
            // The row stays green only when every power consumer has power.
            values["Powered"].style.color = utilities.PoweredBuildings >= utilities.PowerConsumers ? UiBlocks.Good : UiBlocks.Danger;
            // The line count comes from the PowerGrid singleton, and "–" is shown when it is
            // missing.
            values["Lines"].text = PowerGrid.Instance != null ? $"{PowerGrid.Instance.Lines.Count}" : "–";
            // A capacity of 0 or less shows a hint instead, which also avoids dividing by zero.
            // Otherwise it shows the charge percentage, and a flow beyond ±1 adds charging or
            // feeding-in text. For example, stored 100, capacity 400 and flow −50 give "25 % von
            // 400 · speist ein 50".
            values["Storage"].text = utilities.StorageCapacity <= 0f
                ? "keine – Batteriespeicher puffern Wind und Sonne"
                : $"{utilities.StoredEnergy / utilities.StorageCapacity * 100:0} % von {utilities.StorageCapacity:N0}"
                    + (utilities.StorageFlow > 1f ? $" · lädt {utilities.StorageFlow:N0}"
                        : (utilities.StorageFlow < -1f ? $" · speist ein {-utilities.StorageFlow:N0}" : ""));
            // A transit power demand of zero shows "–" rather than 0.
            values["TransitPower"].text = utilities.TransitPowerDemand > 0f ? $"{utilities.TransitPowerDemand:N0}" : "–";
            TelecomSystem telecom = TelecomSystem.Instance;
            // When TelecomSystem.Instance is null, the three telecom rows keep whatever text they
            // had before.
            if (telecom != null)
            {
                values["Mobile"].text = $"{telecom.MobileCovered} von {telecom.Consumers}";
                // Partial mobile or fibre coverage is shown in Accent, not Danger.
                values["Mobile"].style.color = telecom.MobileCovered >= telecom.Consumers ? UiBlocks.Good : UiBlocks.Accent;
                values["Fiber"].text = $"{telecom.Connected} von {telecom.Consumers}";
                values["Fiber"].style.color = telecom.Connected >= telecom.Consumers ? UiBlocks.Good : UiBlocks.Accent;
                values["Telecom"].text = $"{telecom.Towers} / {telecom.Nodes} / {telecom.DataCenters}";
            }
            values["Cars"].text = traffic != null ? traffic.CarCount.ToString() : "–";
            values["People"].text = pedestrians != null ? pedestrians.PeopleCount.ToString() : "–";
            values["Parties"].text = nightlife != null ? nightlife.ActiveParties.ToString() : "–";
            if (goods != null)
            {
                // Food figures are formatted with UiBlocks.German, while the other N0 values in
                // this method use the current culture.
                values["FoodProd"].text = goods.ProductionPerDay.ToString("N0", UiBlocks.German);
                values["FoodDemand"].text = goods.DemandPerDay.ToString("N0", UiBlocks.German);
                values["FoodDemand"].style.color = goods.DemandPerDay <= goods.ProductionPerDay ? UiBlocks.Good : UiBlocks.Accent;
                values["FoodStock"].text = goods.FarmStock.ToString("N0", UiBlocks.German);
                values["Shops"].text = $"{goods.SuppliedShops} von {goods.TotalShops}";
                // The shop count turns red unless every shop is supplied.
                values["Shops"].style.color = goods.SuppliedShops == goods.TotalShops ? UiBlocks.Good : UiBlocks.Danger;
                values["Trucks"].text = goods.TrucksOnRoad.ToString();
                // LocalShare is a fraction, so 0.42 shows as "42 %".
                values["Local"].text = $"{goods.LocalShare * 100:0} %";
            }
        }
    }
}
