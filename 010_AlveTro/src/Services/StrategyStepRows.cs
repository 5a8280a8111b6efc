using System.Collections.Generic;
using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// Pure targeted-edit helpers for <see cref="IStrategyStepService"/>. Row-level
/// counterparts of the whole-list replacement done by
/// <c>ViewModels.StrategyStepsEditorViewModel.ReplaceStepInSteps</c> — same
/// merge-moment-only semantics (the merge writes the full StrategySteps list to the
/// StrategyEditor once, so per-row consumption must come after the write).
/// </summary>
internal static class StrategyStepRows
{
  /// <summary>
  /// Swaps, in place, the row whose model is the given instance, so consumers keep one
  /// planned row per step and never clear-and-rebuild the collection (no mid-pass
  /// rebuild jank). False if no row holds it.
  /// </summary>
  public static bool TryReplace<TRow>(IList<TRow> rows, System.Func<TRow, StrategyStepModel> modelOf, StrategyStepModel oldModel, TRow newRow)
  {
    for (var i = 0; i < rows.Count; i++)
    {
      // Matching is by reference, so an equal but distinct model instance is not found.
      if (ReferenceEquals(modelOf(rows[i]), oldModel))
      {
        // The row is replaced in place and the list keeps its length, so bound views see one
        // replace rather than a rebuild.
        rows[i] = newRow;
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Inserts at a 0-based list index — the same position a whole-list merge would produce
  /// when DataGridControl.AddNewRow(AddLocation.Footer) places a new step before the
  /// New row, so the visual order matches either path. False if index is out of 0..Count.
  /// </summary>
  public static bool TryInsert<TRow>(IList<TRow> rows, int index, TRow newRow)
  {
    // Count itself is allowed, which appends at the end.
    if (index < 0 || index > rows.Count)
    {
      return false;
    }

    rows.Insert(index, newRow);
    return true;
  }
}
