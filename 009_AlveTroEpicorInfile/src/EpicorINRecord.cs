/*
 * Reads one IN record from raw bytes, exposes its fields as typed properties, and builds a
 * DapperStore or FileHelpersStore row from them. IsValid must run first, because only it strips
 * the record header into parseString, which every field property reads. Before that call the
 * properties see an empty buffer and return their defaults. The one-character store number is
 * checked against the exclusion list and can be mapped through the conversion list. Both row
 * properties are built once and cached, so reading one before IsValid fixes default values into
 * it.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.FileHelpersModels;



namespace AlveTro.Epicor.Infile;



public class EpicorINRecord
{
    /// <summary>
    /// The 2100 fallback that ParseDate returns for unreadable dates; LastUpdate compares against
    /// it.
    /// </summary>
    private readonly DateTime dateNever;
    private EagleFileSpecification eagleFileSpecification;
    /// <summary>
    /// Raw or converted store numbers to skip. The list may be null, in which case nothing is
    /// excluded.
    /// </summary>
    private readonly List<string> ExcudedStores;
    /// <summary>
    /// Together with store below, these cache the built rows. Once set they are never rebuilt, even
    /// if parseString changes later.
    /// </summary>
    private FileHelpersStore fileHelpersStore;
    /// <summary>
    /// The record body with the header removed. It starts empty and only IsValid fills it.
    /// </summary>
    private byte[] parseString;
    private readonly byte[] rawData;
    private DapperStore store;
    /// <summary>
    /// Pairs of a POS store character and its converted store number. A null or empty list means no
    /// conversion is applied.
    /// </summary>
    private readonly List<MySqlStoreConversion> StoreNumberConversionList;



    /// <summary>
    /// Both lists are kept by reference, so later changes made to them by the caller are seen by
    /// this record.
    /// </summary>
    public EpicorINRecord(byte[] rawData, EagleFileSpecification eagleFileSpecification, List<string> excudedStoreList, List<MySqlStoreConversion> storeNumberConversionList)
    {
        dateNever = new DateTime(2100, 1, 1);
        this.eagleFileSpecification = eagleFileSpecification;
        ExcudedStores = excudedStoreList;
        parseString = [];
        this.rawData = rawData;
        StoreNumberConversionList = storeNumberConversionList;
    }



    /// <summary>
    /// Offsets are into parseString, after RecordHeaderLength bytes are removed, so they apply to
    /// SCO and Linux alike. String fields are trimmed and fall back to their default when blank.
    /// FloatOrDefault(x, 6, 6) reads 11 digits with six decimal places.
    /// </summary>
    public string AVendor => StringOrDefault(63, 5, "Z");
    public decimal AverageCost => FloatOrDefault(426, 6, 6);
    public string Class => StringOrDefault(18, 3, "Z");
    public decimal CurrentPrice => FloatOrDefault(346, 6, 6);
    public string Department => StringOrDefault(16, 2, "Z");
    public string Description => StringOrDefault(217, 32, "Z");
    public string Description2 => StringOrDefault(70, 14);

    /// <summary>
    /// Uses the same mapping as StoreRecord, plus Created set to the time of first access. COST
    /// repeats ReplacementCost, and FuturePrice and Locked are fixed values.
    /// </summary>
    public FileHelpersStore FileHelpersStoreRecord
    {
        get
        {
            if (fileHelpersStore is null)
            {
                // Computed once and used both for the row's StoreNumber and for ValidSqlDateTime.
                var convStoreNumber = ConvertedStoreNumber(StoreNumber);
                fileHelpersStore = new()
                {
                    SKU = Sku,
                    StoreNumber = convStoreNumber,
                    Dept = Department,
                    Class = Class,
                    Description = Description,
                    Location = Location,
                    AVendor = AVendor,
                    CurrentPrice = CurrentPrice,
                    StartPrice = ListPrice,
                    OnHand = OnHand,
                    ProductGroup = ProductGroup,
                    Description2 = Description2,
                    OrderMultiple = OrderMultiple,
                    History0 = History0,
                    History1 = History1,
                    History2 = History2,
                    History3 = History3,
                    History4 = History4,
                    History5 = History5,
                    History6 = History6,
                    History7 = History7,
                    History8 = History8,
                    History9 = History9,
                    History10 = History10,
                    History11 = History11,
                    History12 = History12,
                    sVelocity = sVelocity,
                    ReplacementCost = ReplacementCost,
                    COST = ReplacementCost,
                    ManufacturerCost = ManufacturerCost,
                    AverageCost = AverageCost,
                    YTDPromoU = YTDPromoU,
                    YTDPromoD = YTDPromoD,
                    LYPromoU = LYPromoU,
                    LYUnits = LYUnits,
                    PrimeVendor = PrimeVendor,
                    User1 = User1,
                    User2 = User2,
                    User3 = User3,
                    User4 = User4,
                    UserE1 = UserE1,
                    UserE2 = UserE2,
                    UserE3 = UserE3,
                    UserE4 = UserE4,
                    LastUpdate = ValidSqlDateTime(Sku, convStoreNumber, LastUpdate),
                    FuturePrice = decimal.Zero,
                    Locked = false,
                    Created = DateTime.Now
                };
            }

            return fileHelpersStore;
        }
    }

    /// <summary>
    /// Thirteen 6-byte packed counts at a 6-byte stride, running from offset 636 to offset 708.
    /// </summary>
    public int History0 => BinaryCodedIntegerOrDefault(636, 6);
    public int History1 => BinaryCodedIntegerOrDefault(642, 6);
    public int History10 => BinaryCodedIntegerOrDefault(696, 6);
    public int History11 => BinaryCodedIntegerOrDefault(702, 6);
    public int History12 => BinaryCodedIntegerOrDefault(708, 6);
    public int History2 => BinaryCodedIntegerOrDefault(648, 6);
    public int History3 => BinaryCodedIntegerOrDefault(654, 6);
    public int History4 => BinaryCodedIntegerOrDefault(660, 6);
    public int History5 => BinaryCodedIntegerOrDefault(666, 6);
    public int History6 => BinaryCodedIntegerOrDefault(672, 6);
    public int History7 => BinaryCodedIntegerOrDefault(678, 6);
    public int History8 => BinaryCodedIntegerOrDefault(684, 6);
    public int History9 => BinaryCodedIntegerOrDefault(690, 6);
    /// <summary>
    /// Set only when IsValid rejects a record after the Validator has passed; it is left unchanged
    /// when the Validator fails or is missing.
    /// </summary>
    public string InvalidReason { get; set; }

    /// <summary>
    /// A record is rejected here whenever no Validator is set, unlike with ValidateRecord alone.
    /// The checks run in this order: raw-record check, header strip, SKU, store number, raw
    /// exclusion, then mapping and converted exclusion.
    /// </summary>
    public bool IsValid
    {
        get
        {
            if (this.eagleFileSpecification.Validator is not null && this.eagleFileSpecification.ValidateRecord(rawData))
            {
                // This is the only place parseString is filled, and every field read below depends
                // on it.
                parseString = EagleFileSpecification.TrimStart(rawData, this.eagleFileSpecification.RecordHeaderLength);
                // A blank SKU reads as 14 spaces, so spaces alone count as no SKU.
                if (string.IsNullOrWhiteSpace(EagleParser.ParseString(parseString, 0, 14)))
                {
                    InvalidReason = $"EagleParser.ParseString(parseString, 0, 14) IsNullOrWhiteSpace";
                    return false;
                }
                
                if (string.IsNullOrEmpty(StoreNumber))
                {
                    InvalidReason = $"StoreNumber IsNullOrEmpty = '{EagleParser.ParseString(parseString, 0, 14)}'";
                    return false;
                }
                    
                if (StoreIsExcluded(StoreNumber))
                {
                    InvalidReason = $"Store {StoreNumber} IsExcluded";
                    return false; //Stores that are excluded from all files
                }
                
                // When conversions are configured, only process records whose
                // POS store number has an explicit mapping; anything else is
                // skipped rather than passed through unchanged. An empty
                // conversion list means "no conversion configured" and every
                // valid store in the file is ingested.
                if (HasStoreNumberConversions)
                {
                    // Record the raw char and its code point so an unexpected
                    // character in the store field is immediately obvious.
                    if (!HasConversionFor(StoreNumber))
                    {
                        InvalidReason = $"Store char '{StoreNumber}' (ordinal {(int)StoreNumber[0]}) has no vendor store number mapping — skipped";
                        return false;
                    }
                    // HasConversionFor has already found a match, so this returns the first
                    // matching entry's value. A blank converted value is still rejected.
                    var converted = ConvertedStoreNumber(StoreNumber);
                    if (string.IsNullOrWhiteSpace(converted))
                    {
                        InvalidReason = $"Store char '{StoreNumber}' (ordinal {(int)StoreNumber[0]}) has no vendor store number mapping — skipped";
                        return false;
                    }
                    // Exclusion is checked twice, so listing either the POS character or its
                    // converted number skips the record.
                    if (StoreIsExcluded(converted))
                    {
                        InvalidReason = $"Store char '{StoreNumber}' (vendor store {converted}) IsExcluded";
                        return false; //Converted store number is excluded
                    }
                }

                return true;
            }
            
            return false;
        }
    }

    public DateTime LastUpdate
    {
        get
        {
            var dateTime = DateOrDefault(614);
            // A blank date arrives as the 1970 fallback and an unreadable one as the 2100
            // fallback; both end up as the 1970 fallback here.
            return dateTime == dateNever ? new DateTime(1970, 1, 1) : dateTime;
        }
    }

    public decimal ListPrice
    {
        get
        {
            // Ten bytes give 19 digits with six decimal places. The value -202020200.00 is
            // returned as zero.
            var f = FloatOrDefault(334, 10, 6);
            return f != -202020200.00M ? f : decimal.Zero;
        }
    }

    public string Location => StringOrDefault(299, 5, string.Empty);
    public int LYPromoU => BinaryCodedIntegerOrDefault(807, 5);
    public int LYUnits => BinaryCodedIntegerOrDefault(783, 6);
    public decimal ManufacturerCost => FloatOrDefault(434, 6, 6);

    public decimal OnHand
    {
        get
        {
            // The value -99999.99 is returned as zero; any other value passes through unchanged.
            var f = FloatOrDefault(558, 6, 6);
            return f != -99999.99M ? f : decimal.Zero;
        }
    }

    public int OrderMultiple => BinaryCodedIntegerOrDefault(530, 6);
    public string PrimeVendor => StringOrDefault(37, 5);
    public string ProductGroup => StringOrDefault(135, 6);
    public decimal ReplacementCost => FloatOrDefault(394, 6, 6);
    /// <summary>
    /// These 14 bytes at offset 0 are the same span that the IN validators require to contain no
    /// zero byte.
    /// </summary>
    public string Sku => StringOrDefault(0, 14, "00000");
    /// <summary>
    /// A single byte at offset 14; the conversion list and exclusion list are matched against this
    /// one-character string.
    /// </summary>
    public string StoreNumber => StringOrDefault(14, 1, "Z");
    /// <summary>
    /// Unlike FileHelpersStoreRecord, this row sets no Created value.
    /// </summary>
    public DapperStore StoreRecord
    {
        get
        {
            if (store is null)
            {
                // Convert the raw store char into the vendor store number
                // before building and caching the row.
                var convStoreNumber = ConvertedStoreNumber(StoreNumber);
                store = new()
                {
                    SKU = Sku,
                    StoreNumber = convStoreNumber,
                    Dept = Department,
                    Class = Class,
                    Description = Description,
                    Location = Location,
                    AVendor = AVendor,
                    CurrentPrice = CurrentPrice,
                    StartPrice = ListPrice,
                    OnHand = OnHand,
                    ProductGroup = ProductGroup,
                    Description2 = Description2,
                    OrderMultiple = OrderMultiple,
                    History0 = History0,
                    History1 = History1,
                    History2 = History2,
                    History3 = History3,
                    History4 = History4,
                    History5 = History5,
                    History6 = History6,
                    History7 = History7,
                    History8 = History8,
                    History9 = History9,
                    History10 = History10,
                    History11 = History11,
                    History12 = History12,
                    sVelocity = sVelocity,
                    ReplacementCost = ReplacementCost,
                    COST = ReplacementCost,
                    ManufacturerCost = ManufacturerCost,
                    AverageCost = AverageCost,
                    YTDPromoU = YTDPromoU,
                    YTDPromoD = YTDPromoD,
                    LYPromoU = LYPromoU,
                    LYUnits = LYUnits,
                    PrimeVendor = PrimeVendor,
                    User1 = User1,
                    User2 = User2,
                    User3 = User3,
                    User4 = User4,
                    UserE1 = UserE1,
                    UserE2 = UserE2,
                    UserE3 = UserE3,
                    UserE4 = UserE4,
                    LastUpdate = ValidSqlDateTime(Sku, convStoreNumber, LastUpdate),
                    FuturePrice = decimal.Zero,
                    Locked = false
                };
            }

            return store;
        }
    }

    public string sVelocity => StringOrDefault(304, 1, "Z");
    /// <summary>
    /// User1 to UserE4 are eight consecutive one-byte fields at offsets 272 to 279, each empty when
    /// blank.
    /// </summary>
    public string User1 => StringOrDefault(272, 1);
    public string User2 => StringOrDefault(273, 1);
    public string User3 => StringOrDefault(274, 1);
    public string User4 => StringOrDefault(275, 1);
    public string UserE1 => StringOrDefault(276, 1);
    public string UserE2 => StringOrDefault(277, 1);
    public string UserE3 => StringOrDefault(278, 1);
    public string UserE4 => StringOrDefault(279, 1);
    public decimal YTDPromoD => FloatOrDefault(735, 6, 6);
    public int YTDPromoU => BinaryCodedIntegerOrDefault(735, 5);



    // True when a conversion list has been configured (so an unmapped
    // POS char is treated as a skip rather than passed through raw).
    private bool HasStoreNumberConversions =>
        StoreNumberConversionList is not null && StoreNumberConversionList.Count > 0;

    /// <summary>
    /// Matches POSStoreNumber ordinally, so case counts. Returns false when no list is configured.
    /// </summary>
    public bool HasConversionFor(string inStoreNumber) =>
        HasStoreNumberConversions
        && StoreNumberConversionList.Any(x => x.POSStoreNumber.Equals(inStoreNumber, StringComparison.Ordinal));

    /// <summary>
    /// Returns the ConvertedStoreNumber of the first entry whose POSStoreNumber equals the input
    /// ordinally, otherwise the input unchanged. With A mapped to 101, A gives 101 and B gives B.
    /// </summary>
    public string ConvertedStoreNumber(string inStoreNumber)
    {
        if (HasStoreNumberConversions)
        {
            var tmp = StoreNumberConversionList.Where(x => x.POSStoreNumber.Equals(inStoreNumber, StringComparison.Ordinal)).FirstOrDefault();

            if (tmp is not null)
                return tmp.ConvertedStoreNumber;
        }

        return inStoreNumber;
    }

    /// <summary>
    /// The match is ordinal, so case and exact text must agree. A null list excludes nothing.
    /// </summary>
    public bool StoreIsExcluded(string storeNumber)
    {
        if (ExcudedStores is not null && ExcudedStores.Contains(storeNumber, StringComparer.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Returns the date only when it lies strictly inside SqlDateTime's range and its short date
    /// string parses as a SqlDateTime. A null, out-of-range or unparsable date becomes
    /// DateTime.Now.
    /// </summary>
    public DateTime ValidSqlDateTime(string sku, string storeNumber, DateTime? dateTime)
    {
        if (dateTime is not null)
        {
            var min = (DateTime) System.Data.SqlTypes.SqlDateTime.MinValue;
            var max = (DateTime) System.Data.SqlTypes.SqlDateTime.MaxValue;
            if (dateTime.Value > min && dateTime.Value < max)
            {
                DateTime date;

                try
                {
                    date = dateTime.Value;
                    System.Data.SqlTypes.SqlDateTime.Parse(date.ToShortDateString());
                    date = dateTime.Value;
                }
                catch
                {
                    return DateTime.Now;
                }

                return date;
            }
        }

        return DateTime.Now;
    }

    /// <summary>
    /// These helpers turn any parse exception, such as reading past parseString, into a default
    /// value: 0 here, DateTime.Now for dates, zero for decimals, and the given default for strings.
    /// </summary>
    private int BinaryCodedIntegerOrDefault(int start, int length)
    {
        try
        {
            var value = EagleParser.ParseBinaryCodedInteger(this.parseString, start, length);
            return value;
        }
        catch
        {
            return 0;
        }
    }

    private DateTime DateOrDefault(int start)
    {
        try
        {
            var value = EagleParser.ParseDate(this.parseString, start);
            return value;
        }
        catch
        {
            return DateTime.Now;
        }
    }

    private decimal FloatOrDefault(int start, int length, int power)
    {
        try
        {
            return (decimal) EagleParser.ParseFloat(this.parseString, start, length, power);
        }
        catch
        {
            return decimal.Zero;
        }
    }

    private string StringOrDefault(int start, int length, string defaultValue = "")
    {
        try
        {
            // Because the text is trimmed, an all-space field becomes the default.
            var value = EagleParser.ParseString(this.parseString, start, length).Trim();
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
        catch
        {
            return defaultValue;
        }
    }
}
