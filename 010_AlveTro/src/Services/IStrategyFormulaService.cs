/*
 * Declares strategy formula helpers: margin from cost and price and the reverse, each with a tax
 * rate. It also covers cost codes, price actions, and converting selection formula text to and
 * from a UI model. A generic list-to-DataTable conversion and a variance between nullable decimals
 * round it out.
 */
using AlveTro.Common.Models;
using AlveTro.Models;
using System.Collections.Generic;
using System.Data;

namespace AlveTro.Services
{
    public  interface IStrategyFormulaService
    {
        string GetCostCode(string inCost);
        decimal GetMarginFromCostAndPrice(decimal inCost, decimal inPrice, decimal inTaxRate);
        string GetPriceAction(SelectionDetail inDetail);
        decimal GetPriceFromCostAndMargin(decimal inCost, decimal inMargin, decimal inTaxRate);
        string GetSelectionFormula(SavedSelectionUIModel inUI);
        SavedSelectionUIModel GetUIFromStrategyString(string inCommandString, bool expectsResultField = false);
        DataTable LINQtoDT<T>(IEnumerable<T> vlist);
        decimal Variance(decimal? from, decimal? to);
    }
}
