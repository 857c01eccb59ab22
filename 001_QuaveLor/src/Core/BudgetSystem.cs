/*
 * Holds serializable city finance data: a loan record and a budget whose Income, Expenses and
 * Balance are recomputed on every read from its separate income and cost fields, so they never
 * need to be updated by hand.
 */
using System;

namespace QuaveLor.Core
{
    [Serializable] public class Loan
    {
        public string bank; public int amount, remaining, monthly, monthsLeft, months; public float rate;
    }

    [Serializable] public struct Budget
    {
        public int TaxResidential, TaxCommercial, TaxIndustrial, FarmSales,
            TransitFares, FreightFees, AirportIncome, TelecomIncome, HarborIncome, CultureIncome, ProductionExports, LawIncome, TradeTax;
        public int UpkeepBuildings, UpkeepRoads, PolicyCosts, LoanPayments, TransitUpkeep, PowerLineUpkeep, ProductionImports;
        /// <summary>
        /// A new income field has to be added to this sum as well, otherwise it is left out of
        /// Income and Balance.
        /// </summary>
        public int Income => TaxResidential + TaxCommercial + TaxIndustrial + FarmSales + TransitFares + FreightFees +
                             AirportIncome + TelecomIncome + HarborIncome + CultureIncome + ProductionExports + LawIncome + TradeTax;
        public int Expenses => UpkeepBuildings + UpkeepRoads + PolicyCosts + LoanPayments + TransitUpkeep + PowerLineUpkeep + ProductionImports;
        /// <summary>
        /// Negative when the cost fields together exceed the income fields.
        /// </summary>
        public int Balance => Income - Expenses;
    }
}
