namespace AlveTro.Common.Models
{
  /// <summary>
  /// Complete request model for store upsert with full claim/create
  /// </summary>
  public class StoreUpsertRequest
  {
    /// <summary>
    /// Existing StoreID if updating (null for insert)
    /// </summary>
    public int? StoreId { get; set; }

    /// <summary>
    /// VendorID - which vendor owns this store
    /// </summary>
    public int VendorId { get; set; }

    /// <summary>
    /// 5-digit store number (Width5) - used as lookup key
    /// </summary>
    public string? StoreNumber { get; set; }

    /// <summary>
    /// Store name
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Owner contact
    /// </summary>
    public string? Owner { get; set; }

    /// <summary>
    /// Manager contact
    /// </summary>
    public string? Manager { get; set; }

    /// <summary>
    /// Address line 1
    /// </summary>
    public string? Address1 { get; set; }

    /// <summary>
    /// Address line 2
    /// </summary>
    public string? Address2 { get; set; }

    /// <summary>
    /// City
    /// </summary>
    public string? City { get; set; }

    /// <summary>
    /// State ID (FK to tblState)
    /// </summary>
    public string? StateId { get; set; }

    /// <summary>
    /// Zip code
    /// </summary>
    public string? Zip { get; set; }

    /// <summary>
    /// Primary phone number (digits only)
    /// </summary>
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// Country ID (FK to tblCountry)
    /// </summary>
    public string? CountryId { get; set; }

    /// <summary>
    /// Registered Service Center
    /// </summary>
    public string? RSC { get; set; }

    /// <summary>
    /// Billing method ID
    /// </summary>
    public int? BillingMethodId { get; set; }

    /// <summary>
    /// Store status - 0=Open, 1=Pending, 2=Inactive
    /// </summary>
    public int StoreStatus { get; set; } = 0;

    /// <summary>
    /// POS Store Number (Store Number as configured in POS)
    /// </summary>
    public string? POSStoreNumber { get; set; }

    /// <summary>
    /// Rep initials
    /// </summary>
    public string? Initials { get; set; }

    /// <summary>
    /// Is this the primary store
    /// </summary>
    public bool PrimaryStore { get; set; }

    /// <summary>
    /// Latitude from Google Maps (up to 8 decimal places)
    /// </summary>
    public decimal? Latitude { get; set; }

    /// <summary>
    /// Longitude from Google Maps (up to 8 decimal places)
    /// </summary>
    public decimal? Longitude { get; set; }

    /// <summary>
    /// Whether address was standardized via Google Maps API
    /// </summary>
    public bool AddressWasStandardized { get; set; }

    /// <summary>
    /// Whether address was USPS confirmed
    /// </summary>
    public bool AddressUspsConfirmed { get; set; }
  }
}
