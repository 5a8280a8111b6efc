/*
 * Looks up a RoundingSchemeModel and its name by KnownSchemeType, and exposes the vendor default
 * scheme name.
 */
using AlveTro.Common.Models.Rounding;
using AlveTro.ClassLibraries.DALREVORounding;

namespace AlveTro.Services;

public interface IKnownRoundingSchemeService
{
    RoundingSchemeModel KnownRoundingScheme(KnownSchemeType type);
    string KnownRoundingSchemeName(KnownSchemeType type);
    string VendorDefaultRoundingSchemeName { get; }
}
