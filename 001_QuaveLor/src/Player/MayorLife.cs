/*
 * Simulates the mayor's private life as a Unity singleton: a wallet, five needs that fall over
 * time, and a home, car, job and spouse. The GameClock drives it. Each hour lowers the needs, more
 * so in bad weather when the mayor is in neither the home nor the shop, and may raise a warning.
 * Each day checks the political office, settles money when the month changes and spoils food when
 * there is no fridge. Player actions change the same fields and charge through Pay. Changed tells
 * listeners to refresh, and Message carries German text for the player. Capture and Restore turn
 * the state into a serializable State and find the buildings again by their position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Core;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Politics;
using QuaveLor.World;

namespace QuaveLor.Player
{
    /// <summary>
    /// Das Leben des Bürgermeisters: ein Geldbeutel (Gehalt, Miete, Einkauf), die alltäglichen
    /// Bedürfnisse – Hunger, Durst, Schlaf, Körperpflege, Spaß –, die langsam abnehmen, dazu
    /// Wohnung, Auto, Arbeit und Partnerschaft. Sind die Bedürfnisse zu niedrig, meldet er sich.
    /// </summary>
    public class MayorLife : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so if several instances wake, the last one is what other code reaches.
        /// </summary>
        public static MayorLife Instance { get; private set; }

        /// <summary>
        /// Without a clock, OnEnable subscribes nothing, so needs never decay and months are never
        /// settled.
        /// </summary>
        [SerializeField] private QuaveLor.Core.GameClock clock;
        /// <summary>
        /// May be null: SettleMonth then pays the mayor's net salary without drawing on any city
        /// treasury.
        /// </summary>
        [SerializeField] private QuaveLor.Core.CityEconomy economy;
        /// <summary>
        /// The gross amount is what the treasury must cover each month; NetSalary turns 6800 into
        /// 4216 for the wallet.
        /// </summary>
        [SerializeField] private int mayorSalaryGross = 6800; // brutto aus der Stadtkasse, netto (62 %) in den Geldbeutel
        /// <summary>
        /// Applied in Awake; Restore later overwrites Wallet with the saved value.
        /// </summary>
        [SerializeField] private int startMoney = 8000;

        /// <summary>
        /// Only SettleMonth can push this below zero; Pay refuses any purchase larger than the
        /// balance.
        /// </summary>
        public int Wallet { get; private set; }
        /// <summary>Beruf: Bürgermeister (Hauptperson) oder ein Job in der Stadt.</summary>
        public MayorJob Job { get; private set; }
        /// <summary>
        /// Kept in step with rebuilt buildings by BuildingReplaced and found again after loading by
        /// position.
        /// </summary>
        public PlacedBuilding Workplace { get; private set; }
        /// <summary>
        /// Counted as income only while Job is Angestellt; promotions raise it by 8% and round it
        /// to tens.
        /// </summary>
        public int JobWage { get; private set; }        // netto €/Monat im Nebenjob
        public PlacedBuilding Home { get; private set; }
        /// <summary>
        /// An owned home costs no rent but 220 a month in running costs instead of 140.
        /// </summary>
        public bool HomeOwned { get; private set; }     // gehört ihm – keine Miete
        public int HomeRent { get; private set; }
        public bool HasCar { get; private set; }
        /// <summary>
        /// Must match a name in Cars, because BuyCar finds the trade-in value by comparing names.
        /// </summary>
        public string CarType { get; private set; }
        /// <summary>
        /// Stays 0 until a car is bought, so TakeCrate can fill the trunk only after that.
        /// </summary>
        public int TrunkCapacity { get; private set; }
        /// <summary>
        /// Starts at 2, which is also the floor that daily spoilage without a fridge never goes
        /// below.
        /// </summary>
        public int Groceries { get; private set; } = 2;   // Portionen im Kühlschrank
        public int Drinks { get; private set; } = 4;
        /// <summary>
        /// Holds at most one crate; TakeCrate fills this slot before it uses the trunk.
        /// </summary>
        public FurnitureKind? Carried { get; set; }     // eine Kiste in den Händen
        /// <summary>
        /// Readonly reference, so only its contents change; BuyCar drops crates from the end when a
        /// smaller car is bought.
        /// </summary>
        public readonly List<FurnitureKind> Trunk = new List<FurnitureKind>();
        /// <summary>
        /// -1 means unmarried; Spouse, Flirt and Propose all test it that way.
        /// </summary>
        public int SpouseId { get; private set; } = -1;
        public string SpouseName { get; private set; }

        /// <summary>Angebotene Autos [Name, Preis, Kistenplätze].</summary>
        public static readonly (string name, int price, int boxes)[] Cars = new[]
        {
            ("Kleinwagen", 12500, 2), ("Kombi", 19500, 4), ("Transporter", 27000, 8),
        };

        // Bedürfnisse 0 (Not) … 100 (bestens)
        public float Hunger = 80f, Thirst = 80f, Energy = 90f, Hygiene = 85f, Fun = 70f;
        /// <summary>
        /// The exact string "Schläft" stops energy decay in OnHour, so it holds until some other
        /// action sets a new activity.
        /// </summary>
        public string Activity { get; set; } = "Unterwegs";

        /// <summary>Das niedrigste aller Bedürfnisse.</summary>
        public float Lowest => Mathf.Min(Hunger, Mathf.Min(Thirst, Mathf.Min(Energy, Mathf.Min(Hygiene, Fun))));

        /// <summary>
        /// Raised after each change of state so listeners can refresh; Message carries text for the
        /// player.
        /// </summary>
        public event Action Changed;
        public event Action<string> Message;

        /// <summary>
        /// -1 means no month has been seen yet, so the first daily tick only records the month and
        /// settles nothing.
        /// </summary>
        private int lastMonth = -1;
        /// <summary>
        /// Counts monthly settlements in the current job; a promotion becomes possible from the
        /// sixth.
        /// </summary>
        private int monthsInJob;
        /// <summary>
        /// Affection per citizen Id; Flirt only ever adds a gain of zero or more.
        /// </summary>
        private readonly Dictionary<int, int> affection = new Dictionary<int, int>(); // Zuneigung je Bewohner

        private void Awake()
        {
            // No check for an existing instance; whichever component woke last is the one other
            // code reaches.
            Instance = this;
            Wallet = startMoney;
        }

        private void OnEnable()
        {
            // Guard for a missing clock; OnDisable mirrors it so the handlers are never removed
            // from a null clock.
            if (clock == null) return;
            clock.HourPassed += OnHour;
            clock.DayPassed += OnDay;
        }

        private void OnDisable()
        {
            if (clock == null) return;
            clock.HourPassed -= OnHour;
            clock.DayPassed -= OnDay;
        }

        private void OnHour()
        {
            // Every hourly loss is multiplied by this setting. At speed 1, thirst falls 4.5 per
            // hour, so 80 drops below the warning level of 12 after 16 hours.
            float speed = GameSettings.Data.needsSpeed;
            Hunger = Mathf.Max(0, Hunger - 3.2f * speed);
            Thirst = Mathf.Max(0, Thirst - 4.5f * speed);
            // Energy only drains while not asleep; Sleep adds its gain at once rather than per
            // hour.
            if (Activity != "Schläft") Energy = Mathf.Max(0, Energy - 2.6f * speed);
            Hygiene = Mathf.Max(0, Hygiene - 2.0f * speed);
            Fun = Mathf.Max(0, Fun - 1.6f * speed);

            // Wetter trifft das Gemüt – zu Hause (oder im Laden) ist es geschützt.
            var weather = WeatherEffects.Instance;
            // True only when the mayor is inside neither the home nor the shop. A missing home or
            // shop singleton counts as not inside, so the weather then applies.
            bool protectedNow = (MayorHome.Instance == null || !MayorHome.Instance.Inside)
                && (ShopVisit.Instance == null || !ShopVisit.Instance.Inside);
            if (weather != null && protectedNow)
            {
                // Only negative Comfort costs fun, and positive Comfort brings no bonus. For
                // example, Comfort −2 at speed 1 takes 3 fun per hour, and Heat adds to thirst and
                // Heat plus Cold to energy loss.
                Fun = Mathf.Max(0, Fun - Mathf.Max(0f, -weather.Comfort) * 1.5f * speed);
                Thirst = Mathf.Max(0, Thirst - weather.Heat * 3f * speed);      // Hitze – mehr Durst
                Energy = Mathf.Max(0, Energy - (weather.Heat + weather.Cold) * 1.2f * speed);
            }
            // A 15% chance per hour keeps warnings from repeating every tick while a need stays
            // below 12.
            if (Lowest < 12 && UnityEngine.Random.value < 0.15f) Message?.Invoke(Warning());
            Changed?.Invoke();
        }

        /// <summary>
        /// Checks the needs in a fixed order and names the first one below 12. The fun text is a
        /// fallback that is right because the only caller runs it when Lowest is below 12.
        /// </summary>
        private string Warning()
        {
            if (Hunger < 12) return "Ihr Magen knurrt – Sie sollten etwas essen.";
            if (Thirst < 12) return "Sie haben großen Durst.";
            if (Energy < 12) return "Sie sind todmüde und brauchen Schlaf.";
            if (Hygiene < 12) return "Eine Dusche wäre jetzt dringend nötig.";
            return "Ihnen ist langweilig – gönnen Sie sich etwas Spaß.";
        }

        private void OnDay()
        {
            // Abwahl: als Bürgermeister verliert man den Job – einen anderen Beruf wählt die
            // Hauptperson selbst im Handy („Arbeit“).
            var politics = PoliticsSystem.Instance;
            // An ousted mayor loses the office once. The check that follows turns anyone not
            // ousted and without a workplace back into the mayor, which also undoes QuitJob's
            // unemployment on the next day.
            if (politics != null && politics.Ousted && Job == MayorJob.Buergermeister)
            {
                Job = MayorJob.Arbeitslos;
                Message?.Invoke("Sie sind nicht mehr Bürgermeister. Suchen Sie sich einen neuen Job (Handy → Arbeit).");
            }
            // Nicht abgewählt, aber ohne Arbeitsplatz in der Stadt: wieder Bürgermeister
            if (politics != null && !politics.Ousted && Job != MayorJob.Buergermeister && Workplace == null)
                Job = MayorJob.Buergermeister;
            // Monatsabrechnung am ersten Tag des Monats
            if (clock.Month != lastMonth)
            {
                // Comparing by inequality also catches a wrap from the last month of a year to the
                // first. Settlement runs once per change, on the first daily tick that sees the
                // new month.
                if (lastMonth >= 0) SettleMonth();
                lastMonth = clock.Month;
            }
            // ohne Kühlschrank verdirbt frischer Vorrat
            if (!(MayorHome.Instance != null && Home != null && MayorHome.Instance.HasAt(Home, FurnitureKind.Kuehlschrank))
                && Groceries > 2)
            {
                // Spoilage applies when there is no home, no MayorHome or no fridge there. It
                // removes one portion a day only while more than 2 are stocked, so stock sinks to
                // 2 and stays there.
                Groceries--;
                Message?.Invoke("Ohne Kühlschrank ist etwas verdorben – eine Portion Lebensmittel weggeworfen.");
            }
        }

        private void SettleMonth()
        {
            // Income is gathered first and all costs are taken off in one step. For example, a
            // 2700 wage with 600 rent and a car gives 2700 − 600 − 140 − 85 = 1875.
            int income = 0;
            if (Job == MayorJob.Buergermeister)
            {
                // The salary is paid only if the treasury can spend the full gross amount;
                // otherwise the mayor gets nothing that month and only a message.
                if (economy == null || economy.TrySpend(mayorSalaryGross)) income += NetSalary;
                else Message?.Invoke("Die Stadtkasse ist leer – Ihr Gehalt konnte nicht gezahlt werden.");
            }
            else if (Job == MayorJob.Angestellt)
            {
                // From the sixth settlement on, each month has a 25% chance of promotion. The
                // counter resets afterwards, so the next raise again needs six more months.
                income += JobWage;
                // nach ein paar Monaten gute Leistung: Beförderung
                if (++monthsInJob >= 6 && UnityEngine.Random.value < 0.25f)
                {
                    // Rounded to tens, so 2700 × 1.08 = 2916 becomes 2920.
                    JobWage = Mathf.RoundToInt(JobWage * 1.08f / 10f) * 10;
                    monthsInJob = 0;
                    Message?.Invoke($"Beförderung! Ihr Gehalt steigt auf {GameSettings.Money(JobWage)} netto.");
                }
            }
            // The spouse's income is added whatever the mayor's own job is, including when
            // unemployed.
            income += SpouseIncome;
            int rent = HomeOwned ? 0 : HomeRent;
            // Running costs are charged only with a home: 220 when owned, 140 when rented.
            int fixedCosts = Home != null ? (HomeOwned ? 220 : 140) : 0;   // Nebenkosten/Wartung/Strom
            int car = HasCar ? 85 : 0;                                     // Versicherung, Steuer, Werkstatt
            // Unlike Pay, this subtraction is not checked, so the wallet can fall below zero here.
            Wallet += income - rent - fixedCosts - car;
            Message?.Invoke($"Monatsabrechnung: +{GameSettings.Money(income)} Einkommen"
                            + (rent > 0 ? $", −{GameSettings.Money(rent)} Miete" : "")
                            + (fixedCosts > 0 ? $", −{GameSettings.Money(fixedCosts)} Nebenkosten" : "")
                            + (car > 0 ? $", −{GameSettings.Money(car)} Auto" : "")
                            + $". Kontostand {GameSettings.Money(Wallet)}.");
            // Only renters are evicted for a negative balance, and the debt remains; an owner
            // keeps the home however low the wallet is.
            if (Wallet < 0 && !HomeOwned && Home != null)
            {
                Message?.Invoke("Sie konnten die Miete nicht zahlen – die Wohnung wurde gekündigt.");
                Home = null; HomeRent = 0;
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// 62% of gross, rounded: 6800 gives 4216.
        /// </summary>
        public int NetSalary => Mathf.RoundToInt(mayorSalaryGross * 0.62f);

        /// <summary>Was der Partner verdient (kommt zum eigenen Einkommen hinzu).</summary>
        private int SpouseIncome
        {
            get
            {
                // Returns 0 when unmarried or when the spouse Id is no longer among the citizens.
                var sp = Spouse();
                return sp != null ? HousingMarket.IncomeOf(sp) : 0;
            }
        }

        /// <summary>Was der Bürgermeister gerade bekommt: Gehalt bzw. Nebenjob plus Partnereinkommen.</summary>
        public int MonthlyIncome =>
            (Job == MayorJob.Buergermeister ? NetSalary : Job == MayorJob.Angestellt ? JobWage : 0) + SpouseIncome;

        /// <summary>
        /// All purchases pass through here. Amounts of zero or less succeed without a change, and a
        /// shortfall leaves the wallet untouched and returns false after a message.
        /// </summary>
        public bool Pay(int amount, string reason = null)
        {
            if (amount <= 0) return true;
            if (Wallet < amount)
            {
                Message?.Invoke($"Nicht genug Geld" + (reason != null ? $" für {reason}" : "")
                                + $" ({GameSettings.Money(amount)} nötig, {GameSettings.Money(Wallet)} vorhanden).");
                return false;
            }
            Wallet -= amount; Changed?.Invoke(); return true;
        }

        /// <summary>
        /// No check on the amount; it is added as given and listeners are told.
        /// </summary>
        public void Earn(int amount) { Wallet += amount; Changed?.Invoke(); }

        // ---- Handlungen ------------------------------------------------------------
        public void Eat(bool cooked) { Hunger = Mathf.Min(100, Hunger + (cooked ? 60 : 35)); Activity = cooked ? "Kocht und isst" : "Isst"; Changed?.Invoke(); }
        /// <summary>Isst eine Portion aus dem Kühlschrank; ohne Vorrat ist es ein Flop.</summary>
        public bool EatFromStock(bool cooked)
        {
            // Nothing is eaten when the stock is empty, so the caller must check the result.
            if (Groceries <= 0)
            {
                Message?.Invoke("Keine Lebensmittel mehr – kaufen Sie im Laden ein.");
                return false;
            }
            Groceries--;
            Eat(cooked);
            return true;
        }
        /// <summary>Essen im Restaurant – kostet Geld, hebt aber auch die Laune.</summary>
        public bool EatOut()
        {
            // Costs 14. A cooked meal adds 60 hunger, and 6 fun is added on top.
            if (!Pay(14, "ein Essen")) return false;
            Eat(true);
            Fun = Mathf.Min(100, Fun + 6);
            return true;
        }

        /// <summary>
        /// Tap water restores 35 thirst; otherwise 50, taking one unit from Drinks when any is in
        /// stock.
        /// </summary>
        public void Drink(bool tapWater) { if (!tapWater && Drinks > 0) Drinks--; Thirst = Mathf.Min(100, Thirst + (tapWater ? 35 : 50)); Activity = "Trinkt"; Changed?.Invoke(); }
        /// <summary>Schläft hours Stunden am Stück.</summary>
        public void Sleep(float hours)
        {
            // 11 energy per hour, capped at 100, so 8 hours from 10 gives 98.
            Energy = Mathf.Min(100, Energy + hours * 11f);
            Activity = "Schläft"; Changed?.Invoke();
        }
        /// <summary>
        /// Hygiene is set straight to 100; a bath also adds 10 fun.
        /// </summary>
        public void Wash(bool bath) { Hygiene = 100; if (bath) Fun = Mathf.Min(100, Fun + 10); Activity = bath ? "Badet" : "Duscht"; Changed?.Invoke(); }
        /// <summary>
        /// Fun is capped at 100, and the given text becomes the current activity.
        /// </summary>
        public void HaveFun(float amount, string what) { Fun = Mathf.Min(100, Fun + amount); Activity = what; Changed?.Invoke(); }

        public bool BuyGroceries(int food, int drinks)
        {
            // 4 per food portion plus 1.5 per drink, with the drink total rounded up. For example,
            // 3 food and 5 drinks cost 12 + 8 = 20.
            int cost = food * 4 + Mathf.CeilToInt(drinks * 1.5f);
            if (!Pay(cost, "den Einkauf")) return false;
            // Stock is added only after payment has succeeded.
            Groceries += food; Drinks += drinks; Message?.Invoke($"Eingekauft: {food} × Lebensmittel, {drinks} × Getränke für {GameSettings.Money(cost)}.");
            return true;
        }

        /// <summary>Kaufpreis eines Hauses (freifinanziert).</summary>
        public static int PriceOf(PlacedBuilding b)
        {
            // Returns 0 for a missing building, definition, market or non-residential house, which
            // BuyHouse reads as not for sale.
            var market = HousingMarket.Instance;
            if (b == null || b.Definition == null || b.Definition.residents <= 0 || market == null) return 0;
            // About one unit per 2.2 residents, at least one. For example, 11 residents make 5
            // units, and a rent of 620 then gives 620 × 5 × 168 = 520800, rounded to 521000.
            int units = Mathf.Max(1, Mathf.RoundToInt(b.Definition.residents / 2.2f));
            // vierzehn Jahresmieten aller Wohnungen, auf tausend gerundet
            return Mathf.RoundToInt(market.RentOf(b) * units * 12f * 14f / 1000f) * 1000;
        }

        /// <summary>Mietet eine Wohnung im Haus b. Miete + Kaution (2 Monatsmieten) im Voraus.</summary>
        public bool RentHome(PlacedBuilding b)
        {
            var market = HousingMarket.Instance;
            if (b == null || market == null) return false;
            // Needs at least one free unit as reported by HousingMarket.
            if (market.FreeSpace(b) < 1) { Message?.Invoke("In diesem Haus ist keine Wohnung frei."); return false; }
            int rent = market.RentOf(b);
            // Only twice the rent is paid now; regular rent is first charged at the next monthly
            // settlement. Any previous home is simply replaced.
            if (!Pay(rent * 2, "die Kaution (2 Monatsmieten)")) return false;
            Home = b; HomeOwned = false; HomeRent = rent;
            Message?.Invoke($"Sie haben eine Wohnung im {b.Definition.displayName} gemietet ({GameSettings.Money(rent)} im Monat).");
            Changed?.Invoke();
            return true;
        }

        /// <summary>Kauft das Haus; moveIn = gleich einziehen.</summary>
        public bool BuyHouse(PlacedBuilding b, bool moveIn)
        {
            // A price of 0 means the house cannot be bought, so it ends the purchase before any
            // money moves.
            int price = PriceOf(b);
            if (price <= 0) return false;
            var landlord = LandlordSystem.Instance;
            // Without a LandlordSystem there is no ownership check and no transfer, but the price
            // is still charged.
            if (landlord != null && landlord.IsMayorOwned(b)) { Message?.Invoke("Dieses Haus gehört Ihnen bereits."); return false; }
            if (!Pay(price, "den Hauskauf")) return false;
            // Ownership moves even when moveIn is false, and in that case the current home stays
            // as it was.
            landlord?.TransferToMayor(b);
            if (moveIn) { Home = b; HomeOwned = true; HomeRent = 0; }
            Message?.Invoke($"Sie haben das {b.Definition.displayName} für {GameSettings.Money(price)} gekauft"
                            + (moveIn ? " und ziehen ein" : "") + ".");
            Changed?.Invoke();
            return true;
        }

        /// <summary>Ein Gebäude wurde ersetzt (Haus-Ausbau): die Referenzen zeigen auf den neuen Bau.</summary>
        public void BuildingReplaced(PlacedBuilding from, PlacedBuilding to)
        {
            // Both references are checked, so a rebuild of a house that is both home and workplace
            // updates both.
            if (Home == from) Home = to;
            if (Workplace == from) Workplace = to;
        }

        /// <summary>Zieht in ein eigenes Haus ein.</summary>
        public void MoveIntoOwned(PlacedBuilding b)
        {
            // Sets the home as owned with no rent, so later settlements charge 220 running costs
            // and no rent.
            Home = b; HomeOwned = true; HomeRent = 0;
            Changed?.Invoke();
        }

        /// <summary>Kauft ein Auto (Index in Cars); das alte wird mit halbem Preis angerechnet.</summary>
        public bool BuyCar(int index)
        {
            // The index is clamped, so any value out of range picks the first or last car.
            var car = Cars[Mathf.Clamp(index, 0, Cars.Length - 1)];
            if (HasCar && CarType == car.name)
            {
                Message?.Invoke("Dieses Auto haben Sie schon.");
                return false;
            }
            // The trade-in is half the list price of the current car found by name. For example,
            // going from Kombi to Transporter costs 27000 − 9750 = 17250.
            int trade = 0;
            if (HasCar)
                foreach (var c in Cars) if (c.name == CarType) trade = c.price / 2;
            if (!Pay(car.price - trade, "ein Auto")) return false;
            HasCar = true;
            CarType = car.name;
            // If the new trunk is smaller, the crates beyond its capacity are dropped from the
            // end.
            TrunkCapacity = car.boxes;
            while (Trunk.Count > TrunkCapacity) Trunk.RemoveAt(Trunk.Count - 1);   // kleinerer Wagen – Kisten raus
            Message?.Invoke($"Glückwunsch zum neuen {car.name}! Platz für {car.boxes} Möbelkisten."
                            + (trade > 0 ? $" Ihr altes Auto wurde mit {GameSettings.Money(trade)} angerechnet." : ""));
            Changed?.Invoke();
            return true;
        }

        /// <summary>Nimmt eine Kiste in die Hände bzw., wenn die voll sind, in den Kofferraum.</summary>
        public bool TakeCrate(FurnitureKind kind)
        {
            // Hands first, then the trunk. Without a car, the only slot is the hands.
            if (!Carried.HasValue) { Carried = kind; Changed?.Invoke(); return true; }
            if (HasCar && Trunk.Count < TrunkCapacity) { Trunk.Add(kind); Changed?.Invoke(); return true; }
            Message?.Invoke(HasCar
                ? $"Der Kofferraum ist voll ({TrunkCapacity} Kisten)."
                : "Sie haben schon eine Kiste in den Händen – mit einem Auto könnten Sie mehr transportieren.");
            return false;
        }

        /// <summary>Liefert Vorräte nach Hause.</summary>
        public void AddSupplies(int food, int drinks) { Groceries += food; Drinks += drinks; Changed?.Invoke(); }

        /// <summary>Als Bürgermeister wiedergewählt: der Nebenjob ist weg, das Gehalt zurück.</summary>
        public void TakeOffice()
        {
            // Clears the job, its wage and its promotion counter before restoring the office, so
            // no side job is paid at settlement.
            Workplace = null;
            JobWage = 0;
            monthsInJob = 0;
            Job = MayorJob.Buergermeister;
            Message?.Invoke("Sie sind wieder Bürgermeister! Ihr bisheriger Job ist gekündigt.");
            Changed?.Invoke();
        }

        /// <summary>Nettolohn im Monat für einen Job im Gebäude b, je nach Stufe.</summary>
        public static int WageFor(PlacedBuilding b)
        {
            // Wages by tier: 3 and above earn 3900, tier 2 earns 2700, and anything else earns
            // 2000.
            int tier = CitizenSystem.JobTier(b.Definition);
            return tier >= 3 ? 3900 : tier == 2 ? 2700 : 2000;
        }

        /// <summary>Freie Stellen in der Stadt, besser bezahlte zuerst.</summary>
        public List<PlacedBuilding> OpenJobs(int max)
        {
            // Lists completed, non-residential buildings with jobs, leaving out the current
            // workplace and any site that CitizenSystem reports as full. Without CitizenSystem, no
            // site counts as full.
            var list = new List<PlacedBuilding>();
            var cs = CitizenSystem.Instance;
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                if (b.Definition.jobs <= 0 || b.Definition.category == BuildCategory.Wohnen) continue;
                if (b == Workplace) continue;
                if (cs != null && cs.WorkersAt(b) >= b.Definition.jobs) continue;
                list.Add(b);
            }
            // Sorted by wage, highest first, then cut to at most max entries.
            list.Sort((x, y) => WageFor(y).CompareTo(WageFor(x)));
            if (list.Count > max) list.RemoveRange(max, list.Count - max);
            return list;
        }

        /// <summary>Den Job an einem bestimmten Gebäude annehmen.</summary>
        public bool TakeJob(PlacedBuilding b)
        {
            // The office blocks other jobs; the mayor must first be ousted or unemployed.
            if (Job == MayorJob.Buergermeister)
            {
                Message?.Invoke("Sie sind Bürgermeister – das ist Ihr Job.");
                return false;
            }
            if (b == null || b.Definition == null) return false;
            Workplace = b;
            Job = MayorJob.Angestellt;
            JobWage = WageFor(b);
            // A new job restarts the promotion counter.
            monthsInJob = 0;
            Message?.Invoke($"Neuer Job bei „{b.Definition.displayName}“ – {GameSettings.Money(JobWage)} netto im Monat.");
            Changed?.Invoke();
            return true;
        }

        /// <summary>Kündigt den Nebenjob – der Bürgermeister ist wieder arbeitslos und darf neu suchen.</summary>
        public void QuitJob()
        {
            // Does nothing unless employed. The message reads the workplace name before it is
            // cleared.
            if (Job != MayorJob.Angestellt) return;
            Message?.Invoke($"Sie haben bei „{Workplace?.Definition.displayName}“ gekündigt.");
            Workplace = null;
            JobWage = 0;
            monthsInJob = 0;
            Job = MayorJob.Arbeitslos;
            Changed?.Invoke();
        }

        /// <summary>Der Bürgermeister sucht sich die am besten bezahlte freie Stelle in der Stadt.</summary>
        public bool FindJob()
        {
            if (Job == MayorJob.Buergermeister)
            {
                Message?.Invoke("Sie sind Bürgermeister – das ist Ihr Job.");
                return false;
            }
            // bestTier starts at 0, so only tiers of 1 or more can win. Because the comparison is
            // strict, the first building found wins a tie.
            PlacedBuilding best = null;
            int bestTier = 0;
            var cs = CitizenSystem.Instance;
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                if (b.Definition.jobs <= 0 || b.Definition.category == BuildCategory.Wohnen) continue;
                if (cs != null && cs.WorkersAt(b) >= b.Definition.jobs) continue;
                int tier = CitizenSystem.JobTier(b.Definition);
                if (tier > bestTier) { bestTier = tier; best = b; }
            }
            if (best == null)
            {
                Message?.Invoke("Zurzeit gibt es keine freie Stelle in der Stadt.");
                return false;
            }
            Workplace = best;
            Job = MayorJob.Angestellt;
            // Tiers 3, 2 and 1 match WageFor's amounts.
            JobWage = bestTier == 3 ? 3900 : bestTier == 2 ? 2700 : 2000;
            Message?.Invoke($"Neuer Job bei „{best.Definition.displayName}“ – {GameSettings.Money(JobWage)} netto im Monat.");
            Changed?.Invoke();
            return true;
        }

        public Citizen Spouse()
        {
            // Looks the spouse up by Id in all citizens on every call; returns null if unmarried
            // or not found.
            if (SpouseId < 0 || CitizenSystem.Instance == null) return null;
            foreach (var c in CitizenSystem.Instance.All)
                if (c.Id == SpouseId) return c;
            return null;
        }

        /// <summary>
        /// Unknown citizens and null both count as 0.
        /// </summary>
        public int AffectionFor(Citizen c) => c != null && affection.TryGetValue(c.Id, out int a) ? a : 0;

        /// <summary>Flirten – je Besuch steigt die Zuneigung (Abstufungen).</summary>
        public string Flirt(Citizen c)
        {
            // Adults only, and once married only the spouse responds. For example, a happy (above
            // 55) talkative citizen gains 3, while an unhappy grumpy one gains 0.
            if (c == null || c.Age < 18) return "„Äh … nein.“";
            if (SpouseId >= 0 && SpouseId != c.Id) return "„Sind Sie nicht verheiratet, Herr Bürgermeister?“";
            int gain = c.Happiness > 55f ? 2 : 1;
            if (c.Personality == Personality.Grantig) gain -= 1;
            if (c.Personality == Personality.Gespraechig) gain += 1;
            affection[c.Id] = AffectionFor(c) + Mathf.Max(0, gain);
            int a = AffectionFor(c);
            // Replies step up at 3 and at 6; 6 is also the threshold Propose asks for.
            if (a < 6) return a < 3 ? "„Oh … danke.“ (wird etwas rot)" : "„Sie sind ja ein Charmeur.“ (lacht)";
            return "„Ich mag Sie wirklich sehr.“ (lächelt)";
        }

        /// <summary>Heiraten (Hochzeitskasse 2 500 €, Spaß auf voll, das Partnereinkommen kommt hinzu).</summary>
        public string Propose(Citizen c)
        {
            // The checks run in this order, so the 2500 is charged only after age, marital status
            // and affection of at least 6 have passed.
            if (c == null || c.Age < 18) return "„Auf keinen Fall.“";
            if (SpouseId >= 0) return "„Sie sind doch schon verheiratet!“";
            if (AffectionFor(c) < 6) return "„Wir kennen uns doch kaum …“";
            if (!Pay(2500, "die Hochzeit")) return "„Erst einmal sparen, dann feiern wir!“";
            SpouseId = c.Id;
            SpouseName = c.FullName;
            Fun = 100;
            Message?.Invoke($"Sie haben {c.FullName} geheiratet! Das Haushaltseinkommen wird jetzt geteilt.");
            Changed?.Invoke();
            return "„Ja! Ja, ich will!“";
        }

        // ---- Speichern & Laden ------------------------------------------------------
        [Serializable]
        public class State
        {
            /// <summary>
            /// -1 means none for spouseId, lastMonth and carried.
            /// </summary>
            public int wallet, job, jobWage, groceries, drinks, spouseId = -1, lastMonth = -1;
            public float hunger, thirst, energy, hygiene, fun;
            public Vector3 home, workplace;
            public bool hasHome, homeOwned, hasCar, hasWorkplace;
            public string carType, spouseName;
            public int trunkCapacity, homeRent, monthsInJob;
            public int carried = -1;
            public List<FurnitureKind> trunk = new List<FurnitureKind>();
        }
        /// <summary>
        /// Buildings are stored by position, and the trunk is copied into a new list.
        /// </summary>
        public State Capture() => new State
        {
            wallet = Wallet, job = (int)Job, jobWage = JobWage, groceries = Groceries, drinks = Drinks,
            spouseId = SpouseId, spouseName = SpouseName, hunger = Hunger, thirst = Thirst, energy = Energy,
            hygiene = Hygiene, fun = Fun, lastMonth = lastMonth, hasHome = Home != null,
            home = Home != null ? Home.transform.position : Vector3.zero,
            homeOwned = HomeOwned, homeRent = HomeRent,
            hasWorkplace = Workplace != null,
            workplace = Workplace != null ? Workplace.transform.position : Vector3.zero,
            hasCar = HasCar, carType = CarType, trunkCapacity = TrunkCapacity,
            monthsInJob = monthsInJob, trunk = new List<FurnitureKind>(Trunk),
            carried = Carried.HasValue ? (int)Carried.Value : -1,
        };

        /// <summary>
        /// A null state is ignored and leaves the current values untouched.
        /// </summary>
        public void Restore(State s)
        {
            if (s == null) return;
            Wallet = s.wallet; Job = (MayorJob)s.job; JobWage = s.jobWage; Groceries = s.groceries; Drinks = s.drinks;
            SpouseId = s.spouseId; SpouseName = s.spouseName; lastMonth = s.lastMonth;
            Hunger = s.hunger; Thirst = s.thirst; Energy = s.energy; Hygiene = s.hygiene; Fun = s.fun;
            HasCar = s.hasCar; HomeOwned = s.homeOwned; HomeRent = s.homeRent; CarType = s.carType;
            TrunkCapacity = s.trunkCapacity;
            Trunk.Clear();
            if (s.trunk != null) Trunk.AddRange(s.trunk);
            // A negative value stands for empty hands; anything else is cast back to a
            // FurnitureKind.
            Carried = s.carried < 0 ? (FurnitureKind?)null : (FurnitureKind)s.carried;
            // Home and workplace are matched by position against CityStats.Buildings, so buildings
            // must be placed before this runs or the references come back null.
            Home = s.hasHome ? Nearest(s.home) : null;
            Workplace = s.hasWorkplace ? Nearest(s.workplace) : null;
            monthsInJob = s.monthsInJob;
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the closest building strictly within 4 units of the point, or null when none is
        /// that close.
        /// </summary>
        private static PlacedBuilding Nearest(Vector3 p)
        {
            PlacedBuilding best = null;
            float bestD = 4f;
            foreach (var b in CityStats.Buildings)
            {
                if (b == null) continue;
                float d = Vector3.Distance(b.transform.position, p);
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }
    }
}
