/*
 * Holds one vendor item row for the MMVendorData table: description, a retail price and five level
 * prices, vendor and classification fields, cost figures, the Sybefen_ and DRAVEZA_ groups, and
 * status and date fields. It has no behaviour, and callers read and write every value through
 * auto-properties. MaxLength attributes cap the length of each bounded string column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld;

/// <summary>
/// Table fixes the mapped table name to MMVendorData, so renaming the class does not change the
/// table it maps to.
/// </summary>
[Table("MMVendorData")]
public class MMVendorData
{
    /// <summary>
    /// Vendor, RSC and SKU all carry [Key], so no one of them alone identifies a row, and a lookup
    /// or update has to supply all three.
    /// </summary>
    [Key]
    public int Vendor { get; set; }
    [MaxLength(3)]
    [Key]
    public string RSC { get; set; }
    [MaxLength(25)]
    [Key]
    public string SKU { get; set; }

    [MaxLength(85)] public string Description { get; set; }

    /// <summary>
    /// Retail and Level1 through Level5 are decimal?, so null means no price is stored, which is
    /// not the same as a price of 0.
    /// </summary>
    public decimal? Retail { get; set; }

    public decimal? Level1 { get; set; }

    public decimal? Level2 { get; set; }

    public decimal? Level3 { get; set; }

    public decimal? Level4 { get; set; }

    public decimal? Level5 { get; set; }

    [MaxLength(10)] public string VendorNumber { get; set; }

    [MaxLength(50)] public string VendorName { get; set; }

    [MaxLength(10)] public string Dept { get; set; }

    [MaxLength(10)] public string? Class { get; set; }

    [MaxLength(5)] public string? ProductGroup { get; set; }

    /// <summary>
    /// DOM, RDOM and Cost are double?, while the prices above are decimal?, so arithmetic that
    /// mixes them needs an explicit cast, and a double cannot hold every decimal fraction exactly,
    /// for example 0.1.
    /// </summary>
    public double? DOM { get; set; }

    public int? RU { get; set; }

    public double? RDOM { get; set; }

    public double? Cost { get; set; }

    [MaxLength(1)] public string PrivateLabel { get; set; }

    [MaxLength(5)] public string PricingStrategy { get; set; }

    [MaxLength(2)] public string VelocityCode { get; set; }

    [MaxLength(35)] public string MfgNumber { get; set; }

    /// <summary>
    /// The Sybefen_ and DRAVEZA_ columns are kept as their own groups of fields; renaming one changes
    /// the column it maps to.
    /// </summary>
    public DateTime? Sybefen_MSUChangeDate { get; set; }

    public decimal? Sybefen_MSURetail { get; set; }

    public decimal? Sybefen_MSURetailPrior { get; set; }

    public decimal? Sybefen_SybefenRetailNew { get; set; }

    public bool? Sybefen_KVISku { get; set; }

    public bool? Sybefen_KVCSku { get; set; }

    [MaxLength(8)] public string Sybefen_Conv { get; set; }

    [MaxLength(8)] public string Sybefen_Nbr { get; set; }

    [MaxLength(8)] public string Sybefen_Sup { get; set; }

    [MaxLength(8)] public string Sybefen_Ult { get; set; }

    public decimal? DRAVEZA_Vision1Cost { get; set; }

    public decimal? DRAVEZA_Classic3Cost { get; set; }

    public decimal? DRAVEZA_PAR1Cost { get; set; }

    public decimal? DRAVEZA_SuggestedRetail { get; set; }

    public decimal? DRAVEZA_SuggClassicMargin { get; set; }

    public decimal? DRAVEZA_SuggVisionMargin { get; set; }

    public decimal? DRAVEZA_SuggPARMargin { get; set; }

    [MaxLength(6)] public string DRAVEZA_SubstituteItem { get; set; }

    [MaxLength(6)] public string DRAVEZA_SubstituteItem2 { get; set; }

    [MaxLength(1)] public string DRAVEZA_StatusCode { get; set; }

    [MaxLength(5)] public string DRAVEZA_Taxonomy1 { get; set; }

    [MaxLength(5)] public string DRAVEZA_Taxonomy2 { get; set; }

    [MaxLength(5)] public string DRAVEZA_Taxonomy3 { get; set; }

    [MaxLength(5)] public string DRAVEZA_Taxonomy4 { get; set; }

    [MaxLength(50)] public string DRAVEZA_Taxonomy1Desc { get; set; }

    [MaxLength(50)] public string DRAVEZA_Taxonomy2Desc { get; set; }

    [MaxLength(50)] public string DRAVEZA_Taxonomy3Desc { get; set; }

    [MaxLength(50)] public string DRAVEZA_Taxonomy4Desc { get; set; }

    /// <summary>
    /// Discontinued is bool? and so has three states: null, true and false. Check HasValue before
    /// treating null as false.
    /// </summary>
    public bool? Discontinued { get; set; }

    public DateTime? DiscontinuedDate { get; set; }

    public DateTime? CreateDate { get; set; }

    public DateTime? LastUpdate { get; set; }

    public DateTime? LastPriceChange { get; set; }

    /// <summary>
    /// InUpdate and Active are plain bool, so a newly constructed instance starts with both set to
    /// false until a caller sets them.
    /// </summary>
    public bool InUpdate { get; set; }

    public bool Active { get; set; }

    /// <summary>
    /// DRAVEZA_Mult1 to DRAVEZA_Mult3 are int?, so each one can be null on its own, unlike the
    /// decimal? cost fields of the same group.
    /// </summary>
    public int? DRAVEZA_Mult1 { get; set; }

    public int? DRAVEZA_Mult2 { get; set; }

    public int? DRAVEZA_Mult3 { get; set; }

    /// <summary>
    /// Rowversion is a byte array, so == between two values compares references. To compare
    /// contents, check element by element, for example with SequenceEqual.
    /// </summary>
    public byte[] Rowversion { get; set; }
}
