/*
 * Carries the inputs and running state for processing a strategy. It holds the table names and
 * saved selections fixed at construction, a continue flag that starts true, and a step result list
 * that starts empty.
 */
using AlveTro.Common.Enums;
using System.Collections.Generic;

namespace AlveTro.Common.Models
{
  public class StrategyProcessingModel
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public StrategyProcessingModel(List<string> mainTableNamesToSearch, List<SavedSelectionDetailModel> savedSelectionDetailModels)
    {
      // The caller's list references are stored directly, so later changes the caller makes to
      // those lists show here.
      MainTableNamesToSearch = mainTableNamesToSearch;
      SavedSelectionDetailModels = savedSelectionDetailModels;
    }

    public List<string> MainTableNamesToSearch { get; }

    public List<SavedSelectionDetailModel> SavedSelectionDetailModels { get; }

    /// <summary>
    /// Whether to continue processing
    /// </summary>
    public bool ContinueProcessing { get; set; } = true;

    public List<StrategyProcessingStepResult> StrategyProcessingStepResults { get; set; } = new List<StrategyProcessingStepResult>();
  }
}
