/*
 * Carries one rounding scheme for data access: its name, create and update times, a known-scheme
 * flag and five lists of rounding levels. A static method builds an instance from a
 * RoundingSchemeModel.
 */
using AlveTro.Common.Models.Rounding;

namespace AlveTro.ClassLibraries.DALREVORounding;

public class RoundingSchemeDTO
{

    #region Properties (9)

    public DateTime CreateDate { get; set; }

    public bool KnownRoundingScheme { get; set; }

    public DateTime LastUpdate { get; set; }

    public List<RoundingLevel> RoundingIntegerAbove { get; set; }

    public List<RoundingLevel> RoundingLeft { get; set; }

    public List<RoundingLevel> RoundingRange { get; set; }

    public List<RoundingLevel> RoundingRight { get; set; }

    public List<RoundingLevel> RoundingRollBack { get; set; }

    public string SchemeName { get; set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Copies each shared value from the model in one object initializer, one assignment per
    /// property. A null model makes the first member access throw NullReferenceException.
    /// </summary>
    public static RoundingSchemeDTO FromRoundingSchemeC(RoundingSchemeModel r)
        => new()
        {
            KnownRoundingScheme = r.KnownRoundingScheme,
            CreateDate = r.CreateDate,
            LastUpdate = r.LastUpdate,

            RoundingLeft = r.RoundingLeft,
            RoundingRange = r.RoundingRange,
            RoundingRight = r.RoundingRight,
            RoundingRollBack = r.RoundingRollBack,
            SchemeName = r.SchemeName,
        };

    #endregion Methods
}
