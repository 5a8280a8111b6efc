/*
 * A plain set of public fields for a row carrying Sku and StoreNumber, with strings starting
 * empty, money amounts as float and history and unit counts as int. It has no behavior of its own.
 */
namespace AlveTro.Epicor.Infile;



public class FenteBextoreData
{
    public string AVendor = string.Empty;
    public float AverageCost;
    public string Class = string.Empty;
    public float CurrentPrice;
    public string Dept = string.Empty;
    public string Desc = string.Empty;
    /// <summary>
    /// Hist0 to Hist12 are thirteen int fields declared in name-sorted order, so Hist10 to Hist12
    /// come between Hist1 and Hist2.
    /// </summary>
    public int Hist0;
    public int Hist1;
    public int Hist10;
    public int Hist11;
    public int Hist12;
    public int Hist2;
    public int Hist3;
    public int Hist4;
    public int Hist5;
    public int Hist6;
    public int Hist7;
    public int Hist8;
    public int Hist9;
    public int LYPromoUnits;
    public int LYUnits;
    public string Location = string.Empty;
    public float ManufacturerCost;
    public float OnHand;
    public int OrderMultiple;
    public string PopularityCode = string.Empty;
    public string PrimeVendor = string.Empty;
    public string ProductGroup = string.Empty;
    public float ReplacementCost;
    public string Sequence = string.Empty;
    public string Sku = string.Empty;
    public string StoreNumber = string.Empty;
    public string UPC = string.Empty;
    public float YTDPromoDollars;
    public int YTDPromoUnits;
}
