/*
 * Carries one store-and-SKU row of the export and turns it into the older Store entity. Dapper
 * fills the properties by name, the bulk insert writes them to the NCRCounterpoint table, and
 * AsStore copies them over with a few renames and conversions. Every property is nullable, so a
 * NULL column stays null here.
 */
using System.ComponentModel.DataAnnotations;
using AlveTro.Common.Models.EntitiesOld;
using Store = AlveTro.Common.Models.EntitiesOld.Store;

namespace AlveTro.DataImport.Services;


/// <summary>
/// One row of the MM_AlveTroView2 view as Dapper reads it; property names must match the
/// view's column aliases, and the bulk insert maps them onto the NCRCounterpoint table columns of
/// the same names.
/// </summary>
public class NCRCounterpoint_MMExport
{
    /// <summary>
    /// SKU and Store make up the table's primary key and are NOT NULL columns there, so a row with
    /// either one null cannot be inserted.
    /// </summary>
    public string? SKU { get; set; }
    public string? Store { get; set; }
    public string? Department { get; set; }
    public string? Class { get; set; }
    public string? Description { get; set; }
    public string? Desc2 { get; set; }
    public string? Location { get; set; }
    public decimal? CurrentPrice { get; set; }
    public decimal? OnHand { get; set; }
    public string? PrimeVendor { get; set; }
    public string? AVendor { get; set; }
    public string? PG { get; set; }
    /// <summary>
    /// OM and RU are both read from PREF_UNIT_NUMER in the inventory view, so they hold the same
    /// value.
    /// </summary>
    public decimal? OM { get; set; }
    public decimal? RU { get; set; }
    /// <summary>
    /// H0 holds sales dated after the end of last month, and H1 to H12 hold older sales by calendar
    /// month, so March sales land in H3. A month with no sales comes through as 0.
    /// </summary>
    public decimal? H0 { get; set; }
    public decimal? H1 { get; set; }
    public decimal? H2 { get; set; }
    public decimal? H3 { get; set; }
    public decimal? H4 { get; set; }
    public decimal? H5 { get; set; }
    public decimal? H6 { get; set; }
    public decimal? H7 { get; set; }
    public decimal? H8 { get; set; }
    public decimal? H9 { get; set; }
    public decimal? H10 { get; set; }
    public decimal? H11 { get; set; }
    public decimal? H12 { get; set; }
    public decimal? COST { get; set; }
    /// <summary>
    /// Comp1 to Comp5 are fixed offsets set in the view: a CurrentPrice of 10.00 gives a Comp1 of
    /// 10.15, and a missing PRC_2 gives a Comp2 of -0.75.
    /// </summary>
    public decimal? Comp1 { get; set; }
    public decimal? Comp2 { get; set; }
    public decimal? Comp3 { get; set; }
    public decimal? Comp4 { get; set; }
    public decimal? Comp5 { get; set; }
    /// <summary>
    /// The view sends the same constant text in these three for every row.
    /// </summary>
    public string? CompA { get; set; }
    public string? CompMemo { get; set; }
    public string? SVelocity { get; set; }
    public decimal? P2 { get; set; }
    public decimal? P3 { get; set; }
    public decimal? P4 { get; set; }
    public decimal? P5 { get; set; }
    public decimal? P6 { get; set; }

    /// <summary>
    /// OM and RU become int by truncation, so 2.7 gives 2, and null gives 0. COST fills all three
    /// cost fields.
    /// </summary>
    public Store AsStore() => new Store
    {
        SKU = this.SKU,
        StoreNumber = this.Store,
        Dept = this.Department,
        Class = this.Class,
        Description = this.Description,
        Description2 = this.Desc2,
        Location = this.Location,
        CurrentPrice = this.CurrentPrice,
        OnHand = this.OnHand,
        PrimeVendor = this.PrimeVendor,
        ProductGroup = this.PG,
        OrderMultiple = OM == null ? 0 : (int)OM,
        RetailUnits = RU == null ? 0 : (int)RU,
        History0 = this.H0,
        History1 = this.H1,
        History2 = this.H2,
        History3 = this.H3,
        History4 = this.H4,
        History5 = this.H5,
        History6 = this.H6,
        History7 = this.H7,
        History8 = this.H8,
        History9 = this.H9,
        History10 = this.H10,
        History11 = this.H11,
        History12 = this.H12,
        AverageCost = COST,
        ReplacementCost = COST,
        ManufacturerCost = COST,
        Comp1 = this.Comp1,
        Comp2 = this.Comp2,
        Comp3 = this.Comp3,
        Comp4 = this.Comp4,
        Comp5 = this.Comp5,
        CompA = this.CompA,
        CompMemo = this.CompMemo,
        sVelocity = this.SVelocity,
        P2 = this.P2,
        P3 = this.P3,
        P4 = this.P4,
        P5 = this.P5,
        P6 = this.P6,
        AVendor = this.AVendor,
    };
}
