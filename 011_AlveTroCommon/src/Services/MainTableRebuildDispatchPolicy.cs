using AlveTro.Common.Enums;

namespace AlveTro.Common.Services
{
	/// <summary>
	/// Decides, per main-table stage, whether the shared main table is cleared before it is
	/// rebuilt.
	/// </summary>
	public static class MainTableRebuildDispatchPolicy
	{
		// Whether a main-table stage still truncates the SHARED main table.
		public static bool TruncatesSharedMainTable(
			bool usesDravezaCatalog, PointOfSaleSystemTypeEnum pointOfSale, bool useMySqlImportManager, bool usePosMainTable)
		{
			// DRAVEZA with no resolved POS never truncates the shared table.
			if (usesDravezaCatalog && pointOfSale == PointOfSaleSystemTypeEnum.None)
			{
				return false;
			}
			// Epicor/IxvaTec/TransAct with the POS main table leave the shared main table untouched.
			if (usesDravezaCatalog && !useMySqlImportManager && usePosMainTable
				&& (pointOfSale == PointOfSaleSystemTypeEnum.Epicor
					|| pointOfSale == PointOfSaleSystemTypeEnum.IxvaTec
					|| pointOfSale == PointOfSaleSystemTypeEnum.TransAct))
			{
				return false;
			}
			// Every combination not excluded above, including all non-DRAVEZA installs, truncates.
			return true;
		}
	}
}
