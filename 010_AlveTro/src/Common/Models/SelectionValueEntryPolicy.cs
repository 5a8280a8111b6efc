/*
 * Chooses how a value field is seeded from the special items in a selection list. A wildcard item
 * that is checked or indeterminate wins at once. Otherwise, any checked manual item gives a manual
 * entry seeded with "0.00", and anything else gives no entry.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models;

public readonly record struct SelectionValueEntry(SelectionValueEntryMode Mode, string SeedValue)
{
    public SelectionValueEntryMode Mode { get; init; } = Mode;
    public string SeedValue { get; init; } = SeedValue;
}

public static class SelectionValueEntryPolicy
{
    public const string ManualSeedValue = "0.00";
    public const string WildcardSeedValue = "*";

    public static SelectionValueEntry Decide(IEnumerable<SelectionListItem>? items)
    {
        // An empty list takes the loop path and ends in the same None result.
        if (items is null)
        {
            return new SelectionValueEntry(SelectionValueEntryMode.None, string.Empty);
        }

        SelectionValueEntryMode candidate = SelectionValueEntryMode.None;

        foreach (SelectionListItem item in items)
        {
            switch (item.SpecialItemType)
            {
                case SpecialItemType.WildCard:
                    // A null ItemChecked passes this test, whereas a manual item needs an explicit
                    // true; a wildcard later in the list still beats an earlier checked manual
                    // item.
                    if (item.ItemChecked != false)
                    {
                        // Short-circuit: a wildcard that is not unchecked always yields a wildcard decision.
                        return new SelectionValueEntry(SelectionValueEntryMode.Wildcard, WildcardSeedValue);
                    }
                    break;

                case SpecialItemType.Manual:
                    if (item.ItemChecked == true)
                    {
                        candidate = SelectionValueEntryMode.Manual;
                    }
                    break;
            }
        }

        return candidate == SelectionValueEntryMode.Manual
            ? new SelectionValueEntry(SelectionValueEntryMode.Manual, ManualSeedValue)
            : new SelectionValueEntry(SelectionValueEntryMode.None, string.Empty);
    }
}
