/*
 * Converts a FuturePriceSettingsModel both ways: to and from a list of rule-part strings, and to
 * and from a SavedSelectionUIModel.
 */
using AlveTro.Models;
using System.Collections.Generic;

namespace AlveTro.Services;

public interface IFuturePriceRuleTranslator
{
    List<string> ToRuleParts(FuturePriceSettingsModel settings);
    FuturePriceSettingsModel FromRuleParts(List<string> ruleParts);
    FuturePriceSettingsModel FromSavedSelectionUI(SavedSelectionUIModel uiModel);
    SavedSelectionUIModel ToSavedSelectionUI(FuturePriceSettingsModel settings);
}
