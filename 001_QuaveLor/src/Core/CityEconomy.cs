/*
 * Keeps the city's cash balance and settles it once a month from a budget built out of taxes,
 * service income, upkeep and loan payments. Taxes and road maintenance are clamped properties that
 * raise BudgetChanged only when their value actually changes, so a budget display can refresh on
 * that event alone. SettleMonth runs on the serialized clock's MonthPassed event. It reads the
 * budget from Forecast, books the balance, pays each loan one instalment and only then resets the
 * other systems' monthly counters. Money changes go through Add and TrySpend so that MoneyChanged
 * always reports the new balance.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using UnityEngine;

namespace QuaveLor.Core
{
    /// <summary>
    /// Stadtkasse: Steuern, Einnahmen und Ausgaben je Monat sowie Bankkredite.
    /// </summary>
    public class CityEconomy : MonoBehaviour
    {
        /// <summary>
        /// Copied into Money in Awake; a later Restore overwrites it.
        /// </summary>
        [SerializeField] private int startMoney = 250_000;

        [Header("Steuern in %")]
        [SerializeField, Range(0, 20)] private int residentialTax = 9;
        [SerializeField, Range(0, 20)] private int commercialTax = 9;
        [SerializeField, Range(0, 20)] private int industrialTax = 9;

        [Header("Ertrag je Prozentpunkt und Monat")]
        [SerializeField] private float perResident = 1.5f;
        [SerializeField] private float perCommercialJob = 2.2f;
        [SerializeField] private float perIndustrialJob = 2f;

        [Header("Instandhaltung")]
        [SerializeField, Range(0, 150)] private int roadMaintenance = 100;

        /// <summary>
        /// Must be assigned in the scene: OnEnable subscribes to this reference, not to
        /// GameClock.Instance, and without it no month is ever settled.
        /// </summary>
        [SerializeField] private GameClock clock;

        /// <summary>
        /// Holds at most one loan per bank, because TakeLoan refuses a second offer from a bank
        /// that already has a loan here.
        /// </summary>
        private readonly List<Loan> loans = new List<Loan>();

        /// <summary>Kreditangebote: Bank, Betrag, Jahreszins, Laufzeit in Monaten.</summary>
        public static readonly (string, int, float, int)[] LoanOffers =
        {
            ("Stadtsparkasse", 50000, 0.04f, 12),
            ("Landesbank", 150000, 0.055f, 24),
            ("Investitionsbank", 400000, 0.07f, 48)
        };

        public int Money { get; private set; }
        /// <summary>
        /// Budget of the most recent settled month; it stays at its default until SettleMonth has
        /// run once.
        /// </summary>
        public Budget LastMonth { get; private set; }

        public IReadOnlyList<Loan> Loans => loans;

        public event Action<int> MoneyChanged;

        /// <summary>Passiert bei jeder Änderung an Steuern, Instandhaltung, Krediten oder gebauten Gebäuden.</summary>
        public event Action BudgetChanged;

        public int ResidentialTax
        {
            get => residentialTax;
            // Setting a value outside 0–20 stores the clamped value. If that equals the current
            // rate, for example 25 when the rate is already 20, no event fires.
            set => SetAndNotify(ref residentialTax, Mathf.Clamp(value, 0, 20));
        }

        public int CommercialTax
        {
            get => commercialTax;
            set => SetAndNotify(ref commercialTax, Mathf.Clamp(value, 0, 20));
        }

        public int IndustrialTax
        {
            get => industrialTax;
            set => SetAndNotify(ref industrialTax, Mathf.Clamp(value, 0, 20));
        }

        public int RoadMaintenance
        {
            get => roadMaintenance;
            // Unlike the tax setters, the upper limit here is 150.
            set => SetAndNotify(ref roadMaintenance, Mathf.Clamp(value, 0, 150));
        }

        public bool HasLoanFrom(string bank)
        {
            // Banks are matched by the name string from LoanOffers.
            return loans.Exists(l => l.bank == bank);
        }

        /// <summary>Zinssatz eines Angebots; eine fertige Bankfiliale senkt ihn um einen, ein Bankenturm um zwei Prozentpunkte.</summary>
        public float LoanRate(int offer)
        {
            // Expects a valid index into LoanOffers; the array indexer throws otherwise. A branch
            // lowers the base rate by one point and a tower lowers it by two, with a floor of 1 %.
            // Offer 1 at 5.5 % becomes 4.5 % with a branch and 3.5 % with a tower.
            float rate = LoanOffers[offer].Item3;
            foreach (PlacedBuilding building in CityStats.Buildings)
            {
                if (building == null || !building.IsComplete || building.Definition == null) continue;
                // A finished tower gives the largest discount, so the scan stops at the first one
                // found.
                if (building.Definition.Role == BuildingRole.Bankenturm)
                    return Mathf.Max(0.01f, LoanOffers[offer].Item3 - 0.02f);
                // The Min keeps the rate from dropping further when several branches exist; only
                // the single one-point discount applies.
                if (building.Definition.Role == BuildingRole.Bankfiliale)
                    rate = Mathf.Min(rate, Mathf.Max(0.01f, LoanOffers[offer].Item3 - 0.01f));
            }
            return rate;
        }

        /// <summary>Gesamtrückzahlung und Monatsrate eines Angebots.</summary>
        public (int, int) LoanCost(int offer)
        {
            var (_, amount, _, months) = LoanOffers[offer];
            // Simple interest on the full amount for the whole term. Offer 0 without banks gives
            // 50000 × (1 + 0.04 × 12 / 12) = 52000.
            int total = Mathf.RoundToInt(amount * (1f + LoanRate(offer) * months / 12f));
            // Rounded up, so 52000 / 12 becomes 4334. The instalments then overshoot the total by
            // 8, and the Min in the monthly payment turns the last instalment into 4326.
            return (total, Mathf.CeilToInt((float)total / months));
        }

        public bool TakeLoan(int offer)
        {
            // This is the only loan method that checks the index, so invalid offers are rejected
            // here instead of throwing.
            if (offer < 0 || offer >= LoanOffers.Length) return false;
            var (bank, amount, _, months) = LoanOffers[offer];
            // A second loan from the same bank is refused.
            if (HasLoanFrom(bank)) return false;
            var (total, monthly) = LoanCost(offer);
            loans.Add(new Loan
            {
                bank = bank,
                amount = amount,
                remaining = total,
                monthly = monthly,
                monthsLeft = months,
                months = months,
                rate = LoanRate(offer)
            });
            // The principal is credited at once, and the repayment total is collected in monthly
            // instalments by SettleMonth.
            Add(amount);
            NotifyBudget();
            return true;
        }

        /// <summary>Ablösesumme: die Restschuld abzüglich der Hälfte ihres Zinsanteils.</summary>
        public int PayoffAmount(Loan loan)
        {
            // Fraction of a repayment total that is interest: rate × years / (1 + rate × years).
            // For offer 0 this is 0.04 / 1.04 ≈ 0.0385.
            float interestShare = loan.rate * loan.months / 12f / (1f + loan.rate * loan.months / 12f);
            // Half of that share is waived from whatever remains. A fresh 52000 loan at 4 % pays
            // off for 52000 × (1 − 0.01923) = 51000.
            return Mathf.RoundToInt(loan.remaining * (1f - interestShare * 0.5f));
        }

        public bool RepayLoan(Loan loan)
        {
            // Only loans held in this list can be repaid; null or foreign objects return false and
            // nothing is spent.
            if (loan == null || !loans.Contains(loan)) return false;
            // If the cash is insufficient the loan stays and the balance is unchanged.
            if (!TrySpend(PayoffAmount(loan))) return false;
            loans.Remove(loan);
            NotifyBudget();
            return true;
        }

        public List<Loan> CaptureLoans()
        {
            // A new list, so later adds and removals here do not alter the captured list.
            return new List<Loan>(loans);
        }

        public void RestoreLoans(List<Loan> saved)
        {
            // Replaces the current loans entirely; null leaves the city without loans.
            loans.Clear();
            if (saved != null) loans.AddRange(saved);
            NotifyBudget();
        }

        private void Awake()
        {
            // MoneyChanged is not raised here, so listeners must read Money themselves at startup.
            Money = startMoney;
        }

        private void OnEnable()
        {
            // The unsubscribes in OnDisable mirror these. Without them, the static
            // CityStats.Changed event would keep calling a disabled economy.
            if (clock != null) clock.MonthPassed += SettleMonth;
            CityStats.Changed += NotifyBudget;
        }

        private void OnDisable()
        {
            if (clock != null) clock.MonthPassed -= SettleMonth;
            CityStats.Changed -= NotifyBudget;
        }

        public bool CanAfford(int amount)
        {
            return Money >= amount;
        }

        /// <summary>Stellt eine gespeicherte Kasse wieder her.</summary>
        public void Restore(int money, int residential, int commercial, int industrial, int maintenance)
        {
            // Writes the fields directly instead of using the setters, so only one BudgetChanged
            // fires at the end. Loans are left untouched and are restored separately with
            // RestoreLoans.
            Money = money;
            residentialTax = Mathf.Clamp(residential, 0, 20);
            commercialTax = Mathf.Clamp(commercial, 0, 20);
            industrialTax = Mathf.Clamp(industrial, 0, 20);
            roadMaintenance = Mathf.Clamp(maintenance, 0, 150);
            MoneyChanged?.Invoke(Money);
            NotifyBudget();
        }

        public bool TrySpend(int amount)
        {
            // Nothing is deducted when the balance is below the amount, so the balance never goes
            // negative through this path.
            if (!CanAfford(amount)) return false;
            Money -= amount;
            MoneyChanged?.Invoke(Money);
            return true;
        }

        public void Add(int amount)
        {
            Money += amount;
            MoneyChanged?.Invoke(Money);
        }

        /// <summary>Faktor je Steuersatz: bei 9 % genau 1, je Prozentpunkt darüber 0,07 weniger (0,2 bis 1,6).</summary>
        public static float TaxFactor(int rate) => Mathf.Clamp(1f - (rate - 9) * 0.07f, 0.2f, 1.6f);

        /// <summary>Anteil der Steuern, der tatsächlich eingeht.</summary>
        private static float Collection =>
            World.CityServices.Instance != null ? World.CityServices.Instance.TaxFactor : 1f;

        /// <summary>
        /// Pure read: it computes the month's budget from the current city stats and subsystem
        /// counters without changing anything. A missing singleton contributes 0, or a factor of 1
        /// for the supply factor. The tax lines multiply count × yield per point × rate ×
        /// collection × law factors, with weather and supply also applied to commercial tax.
        /// </summary>
        public Budget Forecast()
        {
            int residents = CityStats.Population;
            int commerce = CityStats.CommercialJobs;
            int industry = CityStats.IndustrialJobs;
            int upkeep = CityStats.Upkeep;
            return new Budget
            {
                TaxResidential = Mathf.RoundToInt(residents * perResident * residentialTax * Collection *
                                                  Politics.LawSystem.Factor("steuer_wohnen")),
                TaxCommercial = Mathf.RoundToInt(commerce * perCommercialJob * commercialTax * Collection *
                                                 (Goods.GoodsSystem.Instance != null ? Goods.GoodsSystem.Instance.SupplyFactor : 1f) *
                                                 Politics.LawSystem.Factor("steuer_gewerbe") *
                                                 World.WeatherEffects.CustomerFactor),
                FarmSales = Goods.GoodsSystem.Instance != null ? Goods.GoodsSystem.Instance.MonthSales : 0,
                PolicyCosts = Politics.PoliticsSystem.Instance != null ? Politics.PoliticsSystem.Instance.MonthlyCost : 0,
                TaxIndustrial = Mathf.RoundToInt(industry * perIndustrialJob * industrialTax * Collection *
                                                 Politics.LawSystem.Factor("steuer_industrie")),
                UpkeepBuildings = Mathf.RoundToInt(upkeep * ResearchSystem.Factor("verwaltung") *
                                                   Politics.LawSystem.Factor("unterhalt") *
                                                   World.WeatherEffects.ClimateCostFactor),
                LawIncome = Mathf.RoundToInt(Politics.LawSystem.Modifier("einnahmen") * residents / 1000f),
                TradeTax = Citizens.CareerSystem.Instance != null
                    ? Mathf.RoundToInt(Citizens.CareerSystem.Instance.MonthTradeTax * Collection) : 0,
                UpkeepRoads = Roads.RoadGraph.Instance != null
                    ? Mathf.RoundToInt(Roads.RoadGraph.Instance.MonthlyUpkeep(roadMaintenance / 100f)) : 0,
                LoanPayments = LoanPaymentsThisMonth(),
                TransitFares = Traffic.TransitSystem.Instance != null ? Traffic.TransitSystem.Instance.MonthFares : 0,
                TransitUpkeep = Traffic.TransitSystem.Instance != null ? Traffic.TransitSystem.Instance.MonthlyUpkeep : 0,
                FreightFees = Traffic.FreightSystem.Instance != null ? Traffic.FreightSystem.Instance.MonthFees : 0,
                AirportIncome = Traffic.AirportSystem.Instance != null ? Traffic.AirportSystem.Instance.MonthIncome : 0,
                PowerLineUpkeep = Utilities.PowerGrid.Instance != null ? Utilities.PowerGrid.Instance.MonthlyUpkeep : 0,
                TelecomIncome = Utilities.TelecomSystem.Instance != null ? Utilities.TelecomSystem.Instance.MonthlyIncome : 0,
                HarborIncome = Traffic.HarborSystem.Instance != null ? Traffic.HarborSystem.Instance.MonthIncome : 0,
                CultureIncome = World.CultureSystem.Instance != null ? World.CultureSystem.Instance.MonthIncome : 0,
                ProductionExports = Goods.ProductionSystem.Instance != null ? Goods.ProductionSystem.Instance.MonthExports : 0,
                ProductionImports = Goods.ProductionSystem.Instance != null ? Goods.ProductionSystem.Instance.MonthImports : 0
            };
        }

        private int LoanPaymentsThisMonth()
        {
            int total = 0;
            foreach (Loan loan in loans)
                total += Mathf.Min(loan.monthly, loan.remaining);
            return total;
        }

        private void SettleMonth()
        {
            // The budget must be read before the ResetMonth calls below, because it uses the
            // subsystems' monthly sales, fares and fees. Resetting first would book those incomes
            // as zero.
            Budget budget = Forecast();
            LastMonth = budget;
            // Balance can be negative, so Add may push Money below zero; only TrySpend guards
            // against that.
            Add(budget.Balance);
            // Iterates backwards so that RemoveAt does not shift the indices still to be visited.
            for (int i = loans.Count - 1; i >= 0; i--)
            {
                Loan loan = loans[i];
                // Capped at the remaining debt so that it never goes negative, consistent with
                // LoanPaymentsThisMonth.
                loan.remaining -= Mathf.Min(loan.monthly, loan.remaining);
                loan.monthsLeft--;
                // A loan ends when it is paid off or its term has run out, whichever comes first.
                if (loan.remaining <= 0 || loan.monthsLeft <= 0) loans.RemoveAt(i);
            }
            Goods.GoodsSystem.Instance?.ResetMonth();
            Traffic.TransitSystem.Instance?.ResetMonth();
            Traffic.FreightSystem.Instance?.ResetMonth();
            Traffic.AirportSystem.Instance?.ResetMonth();
            Traffic.HarborSystem.Instance?.ResetMonth();
            World.CultureSystem.Instance?.ResetMonth();
            Goods.ProductionSystem.Instance?.ResetMonth();
            // Applies the same factor that the forecast used for road upkeep.
            if (Roads.RoadGraph.Instance != null) Roads.RoadGraph.Instance.ApplyMaintenance(roadMaintenance / 100f);
            NotifyBudget();
        }

        private void SetAndNotify(ref int field, int value)
        {
            // Skips the event when the clamped value is unchanged.
            if (field == value) return;
            field = value;
            NotifyBudget();
        }

        private void NotifyBudget()
        {
            BudgetChanged?.Invoke();
        }
    }
}
