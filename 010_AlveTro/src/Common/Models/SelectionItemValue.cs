/*
 * Declares two enums, each with None as its zero value.
 */
namespace AlveTro.Common.Models;

public enum SelectionValueEntryMode
{
    None,
    Wildcard,
    Manual
}

public enum SpecialItemType
{
    None, 
    All,
    WildCard, 
    Manual
}
