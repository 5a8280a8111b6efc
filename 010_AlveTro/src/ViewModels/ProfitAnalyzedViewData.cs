/*
 * Holds one row of profit figures: stored sales, cost and total are rounded to two decimals when
 * read, and gross, margin and share of the total are derived from those rounded values.
 */
using System;

namespace AlveTro.ViewModels;

public class ProfitAnalyzedViewData
{
    private decimal cogs;
    private decimal grossTotal;
    private decimal sales;

    public decimal COGS { get => decimal.Round(cogs, 2); set => cogs = value; }

    public decimal Gross { get => decimal.Round(this.Sales - this.COGS, 2); }

    public decimal GrossTotal { get => decimal.Round(grossTotal, 2); set => grossTotal = value; }

    public decimal Margin
    {
        get
        {
            // Returned as a fraction, with 0 for zero sales. Example: Sales 200 and COGS 150 give
            // Gross 50, so 25.00 / 100 = 0.25.
            if (Sales != 0)
            {
                return (decimal.Round(Gross / Sales * 100, 2) / 100);
            }
            return 0;
        }
    }

    public string LevelName { get; set; } = String.Empty;

    public decimal PercentOfTotal
    {
        get
        {
            if (GrossTotal != 0)
            {
                return (decimal.Round(Gross / GrossTotal * 100, 2) / 100);
            }
            return 0;
        }
    }

    public decimal Sales { get => decimal.Round(sales, 2); set => sales = value; }
}
