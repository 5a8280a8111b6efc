/*
 * Creates a KnownColumnView for the given default view type.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Helper.Views;

public delegate KnownColumnView KnownColumnViewFactoryDelegate(
    DefaultViewTypeEnum knownColumnViewType);
