/*
 * Builds lists of FuturePriceSetToLevel and MarginCostBasisOption, creates one level from a
 * SetToPriceLevelEnum, and writes specific values into a list of levels.
 */
using AlveTro.Models;
using AlveTro.ViewModels;
using System.Collections.Generic;
using AlveTro.Common.Enums;

namespace AlveTro.Services
{
    public interface IPriceLevelListService
    {
        List<FuturePriceSetToLevel> GetFuturePriceSetToLevelList();

        FuturePriceSetToLevel CreateFuturePriceSetToLevel(SetToPriceLevelEnum setToPriceLevel);

        List<MarginCostBasisOption> GetMarginCostBasisList();

        /// <summary>
        /// Each of the four setters takes its value as a string, acts on the list passed in and
        /// returns nothing.
        /// </summary>
        void SetFutureSpecificCostBreakValue(List<FuturePriceSetToLevel> list, string futureSpecificCostBreakValue);

		void SetFutureSpecificFixedRetailValue(List<FuturePriceSetToLevel> list, string futureSpecificFixedRetailValue);

		void SetFutureSpecificMarginValue(List<FuturePriceSetToLevel> list, string futureSpecificMarginValue);

        void SetFutureSpecificSkuValue(List<FuturePriceSetToLevel> list, string futureSpecificSkuValue);
	}
}
