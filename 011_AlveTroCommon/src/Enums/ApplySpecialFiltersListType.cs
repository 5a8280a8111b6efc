/*
 * Names the kinds of special-filter lists; None and NotSet are separate members.
 */
namespace AlveTro.Common.Enums;

public enum ApplySpecialFiltersListType
{
    None,
    MultiStoreExport,
    MultiStore,
    Normal,
    NotSet,
    StandardViews,
}
