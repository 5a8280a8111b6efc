/*
 * Import choice; AddToExisting is zero, so it is the default.
 */
namespace AlveTro.Services;

internal enum CompetitorPriceImportMode
{
    AddToExisting,
    ReplaceAll
}
