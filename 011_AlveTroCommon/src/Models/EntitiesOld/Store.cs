/*
 * Holds one row, identified by a generated Id, that carries a SKU and a store number. Around them
 * sit descriptive fields, current, future and start prices, thirteen history values, five
 * competitor prices, promotion and unit counts, P2 to P10 values, tax and cost figures, user
 * fields and zone prices. Id is the only value the database generates, and callers set every other
 * field through auto-properties. MaxLength caps the length of the string columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld;

public class Store
{
    /// <summary>
    /// DatabaseGenerated(Identity) makes the database fill Id on insert, so a new instance reads 0
    /// until it is saved.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [MaxLength(25)] public string SKU { get; set; }

    [MaxLength(10)] public string StoreNumber { get; set; }

    #region Information Section

    [MaxLength(50)] public string Dept { get; set; }

    [MaxLength(50)] public string Class { get; set; }

    [MaxLength(100)] public string Description { get; set; }

    [MaxLength(25)] public string UPC { get; set; }

    [MaxLength(50)] public string Location { get; set; }

    #endregion

    #region Price Section

    /// <summary>
    /// CurrentPrice, FuturePrice and OnHand are decimal?, so null marks an absent value, which is
    /// not the same as 0.
    /// </summary>
    public decimal? CurrentPrice { get; set; }

    public decimal? FuturePrice { get; set; }

    public decimal? OnHand { get; set; }

    [MaxLength(50)] public string? ProductGroup { get; set; }

    /// <summary>
    /// OrderMultiple is a non-nullable int that defaults to 0, while RetailUnits next to it is int?
    /// and can be null.
    /// </summary>
    public int OrderMultiple { get; set; }

    public int? RetailUnits { get; set; }

    /// <summary>
    /// History0 through History12 are thirteen separate decimal? columns, not a collection, so code
    /// that sums or loops over them has to name each property. Any of them can be null.
    /// </summary>
    public decimal? History0 { get; set; }

    public decimal? History1 { get; set; }

    public decimal? History2 { get; set; }

    public decimal? History3 { get; set; }

    public decimal? History4 { get; set; }

    public decimal? History5 { get; set; }

    public decimal? History6 { get; set; }

    public decimal? History7 { get; set; }

    public decimal? History8 { get; set; }

    public decimal? History9 { get; set; }

    public decimal? History10 { get; set; }

    public decimal? History11 { get; set; }

    public decimal? History12 { get; set; }

    [MaxLength(5)]
    public string sVelocity { get; set; }

    public bool? Locked { get; set; }

    public decimal? StartPrice { get; set; }

    /// <summary>
    /// COST is double?, while the prices around it are decimal?, so combining them needs an
    /// explicit cast, and doubles hold fractions such as 0.1 only approximately.
    /// </summary>
    public double? COST { get; set; }

    /// <summary>
    /// Comp1 to Comp5 are five decimal? columns, and each one can be null on its own.
    /// </summary>
    public decimal? Comp1 { get; set; }

    public decimal? Comp2 { get; set; }

    public decimal? Comp3 { get; set; }

    public decimal? Comp4 { get; set; }

    public decimal? Comp5 { get; set; }

    public int? YTDPromoU { get; set; }

    public decimal? YTDPromoD { get; set; }

    public int? LYPromoU { get; set; }

    public int? LYUnits { get; set; }

    [MaxLength(50)] public string? PrimeVendor { get; set; }

    [MaxLength(50)] public string? AVendor { get; set; }

    [MaxLength(50)] public string? CompA { get; set; }

    [MaxLength(100)] public string? Description2 { get; set; }

    /// <summary>
    /// InUpdate here is bool?, unlike the non-nullable flag of the same name on MMVendorData, so
    /// null is a possible third state.
    /// </summary>
    public bool? InUpdate { get; set; }


    public string? CompMemo { get; set; }

    public int? Plugged { get; set; }

    [MaxLength(50)] public string PL { get; set; }

    public decimal? PLV { get; set; }

    [MaxLength(50)] public string PSRule { get; set; }

    public string? PSRuleHistory { get; set; }

    [MaxLength(50)] public string? AltSku { get; set; }

    /// <summary>
    /// P2 through P10 are nine decimal? columns, declared one by one.
    /// </summary>
    public decimal? P2 { get; set; }

    public decimal? P3 { get; set; }

    public decimal? P4 { get; set; }

    public decimal? P5 { get; set; }

    public decimal? P6 { get; set; }

    public decimal? P7 { get; set; }

    public decimal? P8 { get; set; }

    public decimal? P9 { get; set; }

    public decimal? P10 { get; set; }

    [MaxLength(50)] public string? PlugAmount { get; set; }

    public decimal? TaxOver1 { get; set; }

    public DateTime? LastUpdate { get; set; }

    public DateTime? Created { get; set; }

    [MaxLength(50)] public string OrderMultipleSku { get; set; }

    public decimal? TaxRate { get; set; }

    public decimal? ReplacementCost { get; set; }

    public decimal? ManufacturerCost { get; set; }

    public decimal? AverageCost { get; set; }
    /// <summary>
    /// User1 to UserE5 are fourteen nullable strings, and MaxLength caps each one at 50 characters.
    /// </summary>
    [MaxLength(50)] public string? User1 { get; set; }
    [MaxLength(50)] public string? User2 { get; set; }
    [MaxLength(50)] public string? User3 { get; set; }
    [MaxLength(50)] public string? User4 { get; set; }
    [MaxLength(50)] public string? User5 { get; set; }
    [MaxLength(50)] public string? UserM { get; set; }
    [MaxLength(50)] public string? UserS { get; set; }
    [MaxLength(50)] public string? UserO { get; set; }
    [MaxLength(50)] public string? UserP { get; set; }
    [MaxLength(50)] public string? UserE1 { get; set; }
    [MaxLength(50)] public string? UserE2 { get; set; }
    [MaxLength(50)] public string? UserE3 { get; set; }
    [MaxLength(50)] public string? UserE4 { get; set; }
    [MaxLength(50)] public string? UserE5 { get; set; }
    /// <summary>
    /// RetailZone and Level1Zone to Level5Zone are six decimal? columns, each of which can be null.
    /// </summary>
    public decimal? RetailZone { get; set; }
    public decimal? Level1Zone { get; set; }
    public decimal? Level2Zone { get; set; }
    public decimal? Level3Zone { get; set; }
    public decimal? Level4Zone { get; set; }
    public decimal? Level5Zone { get; set; }

    #endregion
}
