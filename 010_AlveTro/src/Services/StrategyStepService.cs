/*
 * Maps strategy step config rows to editable StrategyStepModel objects and back to instruction
 * text, and tracks unsaved edits. BuildStrategyStepModel parses a row's Value through the injected
 * instruction set factory and records OriginalName, OriginalSequence and OriginalRuleText as the
 * baseline. GetInstructionsTextFromModel re-parses the model's Instructions, overlays the edited
 * flags and regenerates the rule text. IsStepDirty compares the model against that baseline, and
 * MarkStepAsClean resets the baseline to the current values. GetSkuCountAsync reads a stored count
 * from the database, and ConvertConditions turns parsed conditions into display models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlveTro.ViewModels;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Helper.StrategySelections;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Service for StrategyStep operations, used by StrategyStepsEditorViewModel and other Services.
/// </summary>
public class StrategyStepService : IStrategyStepService
{
  private readonly ILogger<StrategyStepService> logger;
  /// <summary>
  /// Turns instruction text into an InstructionSet; both the build path and the text-regeneration
  /// path go through it, so they parse the same way.
  /// </summary>
  private readonly InstructionSetFactoryDelegate instructionSetFactory;
  private readonly DatabaseService databaseService;

  public StrategyStepService(
    ILogger<StrategyStepService> logger,
    InstructionSetFactoryDelegate instructionSetFactory,
    DatabaseService databaseService)
  {
    this.logger = logger;
    this.instructionSetFactory = instructionSetFactory;
    this.databaseService = databaseService;
  }

  /// <summary>
  /// Converts a GlobalFileConfig to a StrategyStepModel by parsing the instruction set.
  /// </summary>
  public StrategyStepModel BuildStrategyStepModel(GlobalFileConfig config, int sequence, int skuCount, StrategyStepType stepType)
  {
    try
    {
      var instructionSet = instructionSetFactory(config.Value);

      var hasMinMaxSettings = (bool)(typeof(InstructionSet).GetField("OriginalHasMinMaxSettings",
        BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(instructionSet) ?? false);

      // OriginalRuleText comes from GetRuleText on the parsed set, not from the raw config.Value,
      // so IsStepDirty later compares generated text with generated text.
      return new StrategyStepModel
      {
        Sequence = sequence,
        Name = config.Key,
        Instructions = config.Value,
        SkuCount = skuCount,
        StepType = stepType,
        GlobalFileConfig = config,
        Active = instructionSet.IsActive,
        UseRounding = instructionSet.UseRounding,
        RoundingSchemeName = instructionSet.RoundingName,
        NoDecreases = instructionSet.NoDecreases,
        ApplyToSkusSelectedIndex = instructionSet.ApplyToSkusSelectedIndex,
        FuturePriceAction = instructionSet.FuturePriceAction,
        MinMaxEnabled = instructionSet.MinMaxEnabled,
        MinMaxStrategyName = instructionSet.MinMaxStrategyName,
        OriginalRuleText = instructionSet.GetRuleText(),
        Conditions = ConvertConditions(instructionSet.StrategyConditions),
        OriginalName = config.Key,
        OriginalSequence = sequence
      };
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Error parsing instructions for step {StepName}", config.Key);
      // The error is logged here, then rethrown unchanged, so the caller still receives the
      // original parse exception.
      throw;
    }
  }

  /// <summary>
  /// Builds instructions text from a StrategyStepModel by updating an InstructionSet and generating GetRuleText.
  /// </summary>
  public string GetInstructionsTextFromModel(StrategyStepModel model)
  {
    try
    {
      // Starts from the model's stored Instructions text and overlays only the seven flags below.
      // Everything else, such as FuturePriceAction or the conditions, comes from that parsed text.
      var instructionSet = instructionSetFactory(model.Instructions);

      instructionSet.IsActive = model.Active;
      instructionSet.UseRounding = model.UseRounding;
      instructionSet.RoundingName = model.RoundingSchemeName;
      instructionSet.NoDecreases = model.NoDecreases;
      instructionSet.ApplyToSkusSelectedIndex = model.ApplyToSkusSelectedIndex;
      instructionSet.MinMaxEnabled = model.MinMaxEnabled;
      instructionSet.MinMaxStrategyName = model.MinMaxStrategyName;

      return instructionSet.GetRuleText();
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Error building instructions from model for step {StepName}", model.Name);
      throw;
    }
  }

  /// <summary>
  /// Determines if a step has unsaved changes.
  /// </summary>
  public bool IsStepDirty(StrategyStepModel model)
  {
    if (model == null)
      return false;

    // The name and sequence checks come first and avoid re-parsing the instructions. The
    // comparison is ordinal, so a change of case alone counts as a rename.
    var nameChanged = !string.Equals(model.Name, model.OriginalName, StringComparison.Ordinal);
    var sequenceChanged = model.Sequence != model.OriginalSequence;
    if (nameChanged || sequenceChanged)
    {
      return true;
    }

    // Re-parses the instructions on every call. A parse failure propagates as an exception rather
    // than returning false.
    var currentRuleText = GetInstructionsTextFromModel(model);
    return !string.Equals(currentRuleText, model.OriginalRuleText, StringComparison.Ordinal);
  }

  /// <summary>
  /// Marks a step as clean (no unsaved changes) by syncing Original* fields with current values.
  /// </summary>
  public void MarkStepAsClean(StrategyStepModel model)
  {
    // A null model is a no-op, matching IsStepDirty, which reports null as clean.
    if (model == null)
      return;

    model.OriginalName = model.Name;
    model.OriginalSequence = model.Sequence;
    // The rule text is recomputed through the same method IsStepDirty uses, so an immediate dirty
    // check compares identically produced text.
    model.OriginalRuleText = GetInstructionsTextFromModel(model);
  }

  /// <summary>
  /// Gets the SKU count for a strategy + step lane.
  /// </summary>
  public async Task<int> GetSkuCountAsync(string strategyName, string stepName)
  {
    try
    {
      // Counts live in the STRATEGYCOUNTS section, with the strategy as Name and the step as Key.
      var countConfig = await databaseService.QueryFirstOrDefaultAsync<GlobalFileConfig>(
        "SELECT * FROM GlobalFileConfig WHERE Section='STRATEGYCOUNTS' AND Name=@StrategyName AND [Key]=@StepName",
        new { StrategyName = strategyName, StepName = stepName },
        600);

      // A missing row or a non-integer Value yields 0. For example, Value "42" gives 42, and Value
      // "abc" gives 0.
      if (countConfig != null && int.TryParse(countConfig.Value, out var count))
      {
        return count;
      }
      return 0;
    }
    catch (Exception ex)
    {
      // Query failures are logged and also reported as 0, so callers cannot tell a failure from an
      // empty lane.
      logger.LogError(ex, "Error getting SKU count for {Strategy}/{Step}", strategyName, stepName);
      return 0;
    }
  }

  /// <summary>
  /// The user-facing name for a trigger field ("Minimum Price", "Brand"), which differs
  /// from the raw property name. Null-safe against Settings not being initialised.
  /// </summary>
  private static string FieldDisplayName(IFieldSettingsService fieldSettings, string fieldName)
  {
    // A null settings service or a blank field name returns the raw name unchanged.
    if (fieldSettings == null || string.IsNullOrWhiteSpace(fieldName))
    {
      return fieldName;
    }

    try
    {
      // Any exception from the lookup, or a blank display text, falls back to the raw field name.
      var display = fieldSettings.NameMapping(fieldName).DisplayText;
      return string.IsNullOrWhiteSpace(display) ? fieldName : display;
    }
    catch (System.Exception)
    {
      return fieldName;
    }
  }

  /// <summary>
  /// Converts List&lt;StrategyCondition&gt; to List&lt;StrategyStepConditionModel&gt;.
  /// </summary>
  public List<StrategyStepConditionModel> ConvertConditions(List<StrategyCondition> conditions)
  {
    if (conditions == null)
    {
      return new List<StrategyStepConditionModel>();
    }

    // The field settings service is resolved once per call from the DI container, not once per
    // condition.
    var fieldSettings = AlveTro.Extensions.DI.Get<IFieldSettingsService>();

    // Conditions map one to one in the same order. A null ConditionCollection becomes an empty
    // Values list.
    return conditions.Select(c => new StrategyStepConditionModel
    {
      ConditionName = c.ConditionName,
      DisplayName = FieldDisplayName(fieldSettings, c.ConditionName),
      ConditionEquals = c.ConditionEquals,
      Values = c.ConditionCollection?.Select(cc => cc.Text).ToList() ?? new List<string>(),
      IsAndCondition = c.IsAndCondition
    }).ToList();
  }

}
