using System;

namespace AlveTro.Common.Enums;
/// <summary>
/// Names of stored dynamic settings. If a member's name is what gets stored as the key, renaming it
/// would orphan values already saved under the old name.
/// </summary>
public enum DynamicSettingKey
{
    ExecutedScripts,
    ExecutedScript,
    LastProcessedDate,
    ProcessingTime,
    BlobAccount,
    IncrementFixNeeded,
    RoundingRight,
    RoundingLeft,
    RoundingRange,
    RoundingRollBack,
    RoundingIncrement,
    SchemeInactive,
    SyncBatchSize,
    AutoUpdatePendingVersion,
    AutoUpdatePendingFromVersion,
    AutoUpdateConsecutiveFailures,
    AutoUpdateLastFailureUtc,
    AutoUpdateLastFailureTarget,
    AutoUpdateLastFailureReason,
    AutoUpdateProblemPromptLastUtc,
    UpdateHealthMigrated,
    AutoUpdateLastDownloadJson,
}
public enum EagleServerFTPConfigurationType
{
    POSServer,
    Import,
    Export
}
public enum EagleServerTypeEnum
{
    Linux,
    SCO
}
public enum EnhancementStatusType
{
    Unknown,
    Created,
    inProgress,
    Testing,
    Completed,
    Deleted
}
/// <summary>
/// Exit codes fall into numbered bands: success 1 to 6, failure 10 to 12, pending or paused status
/// 20 to 30, misc errors 100 and up. Keep new values inside the band they belong to.
/// </summary>
public enum ExitCode
{
    // ---  success   ---
    Unknown = 0,
    /// <summary>
    /// Unknown is 0, the enum default, so an exit code that was never assigned reads as Unknown
    /// rather than Success.
    /// </summary>
    Success = 1,
    ServiceStarted = 2,
    ServiceStopped = 3,
    ServiceAlreadyStarted = 4,
    ServiceAlreadyStopped = 5,
    ServiceAlreadySet = 6,

    // ---  error / failure modes   ---
    UnableToStartService = 10,
    UnableToStopService = 11,
    Failure = 12,

    // ---  status mode   ---
    CurrentStatusContinuePending = 20,
    CurrentStatusPausePending = 21,
    CurrentStatusStartPending = 22,
    CurrentStatusStopPending = 23,
    CurrentStatusPending = 24,
    CurrentStatusPaused = 30,

    // ---  misc errors   ---
    InvalidServiceName = 100,
    InvalidServiceAction = 200,
    NotAuthorized = 300,
    UnknownError = 400
}
public enum FeatureTypeEnum
{
    Requested,
    Released
}
public enum IncludeExclude
{
    Include,
    Exclude
}
/// <summary>
/// Serialized by name through StringEnumConverter, so renaming a member breaks JSON that was
/// already written, while reordering members does not.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum JobStepType
{
    UpdatePOSData,
    UpdateVendorData,
    BuildMainTables,
    ExecuteStrategy
}
public enum LayoutChangedType
{
    ColumnsCollection,
    FilerChanged,
    SortingChanged,
    ColumnGroupIndex,
    ColumnVisibleIndex,
    ColumnWidth,
    ColumnVisible,
    None
}
public enum Level
{
    Off,
    Fatal,
    Error,
    Warn,
    Info,
    Debug,
    All
}
public enum LogFileType
{
    Application,
    Strategy,
    MySql,
    Errors
}

public enum MM2TableEnum
{
    Store,
    Store_v2,
    mainTable,
    mainTable_v2,
}
public enum MMListBoxType
{
    ALLStandard,
    ANYRetail,
    ANYCost,
    ANYDouble,
    ANYPercent,
    ANYInt,
    ANYDate,
    FuturePrice,
    PlusMinus,
    FixedLevelsCP,
    FixedLevelsFP
}
public enum MMListSelectionType
{
    None,
    Include,
    Exclude
}
public enum MMPlusMinusType
{
    Percent,
    Cents,
    Dollars,
    RoundingPoints
}
/// <summary>
/// Values are explicit and Unknown is -1, so new fields must take the next unused number and must
/// never reuse or renumber an existing one.
/// </summary>
public enum MainTableFieldTypeEnum
{
    /// <summary>
    /// -1 sits outside the range of real fields and marks a field that could not be matched.
    /// </summary>
    Unknown = -1,

    ID = 0,
    StoreNumber = 1,
    SKU = 2,
    Dept = 3,
    Dept2 = 4,
    Class = 5,
    Class2 = 6,
    ProductGroup = 7,
    ProductGroup2 = 8,
    Vendor = 9,
    MemberMargin = 10,
    PersonalSKU = 11,
    MemberRetail = 12,
    AltSKU = 13,
    Description = 14,
    Description2 = 15,
    Location = 16,
    Retail = 17,
    Level1 = 18,
    Level2 = 19,
    Level3 = 20,
    Level4 = 21,
    Level5 = 22,
    Sybefen_MSUChangeDate = 23,
    Sybefen_MSURetail = 24,
    Sybefen_MSURetailPrior = 25,
    Sybefen_SybefenRetailNew = 26,
    Sybefen_KVISku = 27,
    Sybefen_KVCSku = 28,
    Sybefen_Conv = 29,
    Sybefen_Nbr = 30,
    Sybefen_Sup = 31,
    Sybefen_Ult = 32,
    DRAVEZA_Vision1Cost = 33,
    DRAVEZA_Classic3Cost = 34,
    DRAVEZA_PAR1Cost = 35,
    DRAVEZA_SuggestedRetail = 36,
    ListPrice = 37,
    DRAVEZA_SuggClassicMargin = 38,
    DRAVEZA_SuggVisionMargin = 39,
    DRAVEZA_SuggPARMargin = 40,
    DRAVEZA_SubstituteItem = 41,
    DRAVEZA_SubstituteItem2 = 42,
    DRAVEZA_StatusCode = 43,
    DRAVEZA_Taxonomy1 = 44,
    DRAVEZA_Taxonomy2 = 45,
    DRAVEZA_Taxonomy3 = 46,
    DRAVEZA_Taxonomy4 = 47,
    DRAVEZA_Taxonomy1Desc = 48,
    DRAVEZA_Taxonomy2Desc = 49,
    DRAVEZA_Taxonomy3Desc = 50,
    DRAVEZA_Taxonomy4Desc = 51,
    CreateDate = 52,
    LastUpdate = 53,
    LastPriceChange = 54,
    Discontinued = 55,
    DiscontinuedDate = 56,
    StoreCost = 57,
    Cost = 58,
    Cost2 = 59,
    CurrentPrice = 60,
    CMargin = 61,
    FuturePrice = 62,
    FMargin = 63,
    Last12 = 64,
    Impact = 65,
    OnHand = 66,
    InvChg = 67,
    sVelocity = 68,
    VelocityCode = 69,
    PricingStrategy = 70,
    DiscoveryC = 71,
    DiscoveryN = 72,
    DiscoveryS = 73,
    DiscoveryU = 74,
    PrimeVendor = 75,
    VendorNumber = 76,
    VendorName = 77,
    MfgNumber = 78,
    HDLChg = 79,
    PrivateLabel = 80,
    Comp1 = 81,
    Comp2 = 82,
    Comp3 = 83,
    Comp4 = 84,
    Comp5 = 85,
    CompA = 86,
    DOM = 87,
    RDOM = 88,
    PL = 89,
    PLV = 90,
    TaxRate = 91,
    CExTaxRate = 92,
    FExTaxRate = 93,
    History0 = 94,
    History1 = 95,
    History2 = 96,
    History3 = 97,
    History4 = 98,
    History5 = 99,
    History6 = 100,
    History7 = 101,
    History8 = 102,
    History9 = 103,
    History10 = 104,
    History11 = 105,
    History12 = 106,
    CompMemo = 107,
    LastVChange = 108,
    LastSChange = 109,
    AVendor = 110,
    OrderMultiple = 111,
    OrderMultipleSKU = 112,
    PSRule = 113,
    PSRuleHistory = 114,
    CPSybefenRetailVar = 115,
    FPSybefenRetailVar = 116,
    CPFPVar = 117,
    CPFPDif = 118,
    CPL1Var = 119,
    FPL1Var = 120,
    CPL2Var = 121,
    FPL2Var = 122,
    C1CPVar = 123,
    C1FPVar = 124,
    C2CPVar = 125,
    C2FPVar = 126,
    C3CPVar = 127,
    C3FPVar = 128,
    C4CPVar = 129,
    C4FPVar = 130,
    C5CPVar = 131,
    C5FPVar = 132,
    User1 = 133,
    User2 = 134,
    User3 = 135,
    User4 = 136,
    User5 = 137,
    UserM = 138,
    UserS = 139,
    UserO = 140,
    UserP = 141,
    tablememberpurchases = 142,
    ReplacementCost = 143,
    lineitemkeyPH = 144,
    ExceptionIcon = 145,
    filekey = 146,
    costCode = 147,
    UserE1 = 148,
    UserE2 = 149,
    UserE3 = 150,
    UserE4 = 151,
    UserE5 = 152,
    RetailZone = 153,
    Level1Zone = 154,
    Level2Zone = 155,
    Level3Zone = 156,
    Level4Zone = 157,
    Level5Zone = 158,
    VendorOwned = 159,
    Lock = 160,
    HasZonePricing = 161,
    StoreGroup = 162,
    UPC = 163,
    AverageCost = 164,
    AverageCostInventoryValue = 165,
    AverageCostGMROI = 166,
    ItemWeight = 167,
    WeightUnit = 168,
    ProductCode = 169,
    Static1 = 170,
    Static2 = 171,
    Static3 = 172,
    Formula1 = 173,
    Formula2 = 174,
    Formula3 = 175,
    Sybefen_MapPriceAmt = 176,
    Sybefen_ImapPriceAmt = 177,
    Sybefen_MapLastUpdate = 178,
    UserDatetime1 = 179,
    UserDatetime2 = 180,
    UserDatetime3 = 181,
    /// <summary>
    /// MfgCost is the highest value so far; the next new field takes 183.
    /// </summary>
    MfgCost = 182
}
public enum ManageCostBreakMethod
{
    Manage,
    New
}
public enum ManageMinMaxStrategyMethod
{
    Manage,
    New
}
public enum MarginAdjustmentType
{
    Minimum,
    Fixed,
    Maximum
}
/// <summary>
/// Default is the first member and so the zero value; an unset basis reads as Default rather than
/// as a particular cost column.
/// </summary>
public enum MarginCostBasis
{
    Default,
    Cost,
    Cost2,
    ReplacementCost,
    AverageCost,
    MfgCost
}
public enum MinMaxType
{
    Min,
    Max
}
public enum PhoneNumberType
{
    Work,
    Mobile,
    Home,
    Fax,
    Other
}
public enum PlusMinusType
{
    None,
    Plus,
    Minus
}
public enum PlusMinusUnitsType
{
    Percent,
    Points,
    Cents,
    Dollars
}
public enum PointOfSaleSystemTypeEnum
{
    Unknown,
    Epicor,
    PACE,
    EagleVision,
    Advantage,
    GeneralStore,
    J3,
    KeyStroke,
    Paladin,
    Falcon,
    Spruce,
    AutBusSystem,
    SyreLin,
    Tomax,
    Enterprise,
    IxvaTec,
    TransAct,
    Computakey,
    Pacsoft,
    Sympac,
    Redisell,
    Prostix,
    DART,
    MIB,
    Dimension,
    Substruct,
    DMAS,
    RODS,
    Procom,
    Agility,
    Acumen,
    Cruise,
    SpruceWareNet,
    LSandE,
    Retalix,
    DRAVEZACorp,
    GMROI,
    BisTrack,
    ECS,
    ECiAdvantage,
    CounterWorks,
    Sunray,
    ActivantAutomotive,
    IBS,
    Versys,
    RMS,
    TAMS,
    Integrasoft,
    Dynamic,
    AS400,
    ARS,
    CDS,
    None,
    Spartan,
    Prosperity,
    IxvaTecMAX,
    Sytavia,
    Velroro,
    Cymetia,
    Catalyst,
    EmeryJensen,
    SMSPro,
    Burdens,
    Intact,
    BloomRetail,
    Propello,
    NCRCounterpoint,
    Horizon,
    Mi9,
    Mi9x
}
public enum PostStartupActionType
{
    UpdateApplicationRequired,
    UpdateApplicationOptional,
    UpdateImportFileLayouts
}
public enum PostUpdateProcessingStepType
{
    RebuildMainTables,
    ProcessSanityCheck,
    UpdateMainTableZonePricing,
    BuildMainTableFromTempMainTables,
    BuildGroupTables,
    UpdateStoreGrouping,
    RebuildSelectionLists,
    CreateTopPanel,
    UpdateDIBMSURetail,
    UpdateEpicorINXData
}
/// <summary>
/// Values are explicit and TorlaTec is 0, so an unset model reads as TorlaTec and not as
/// ObriToLegacy.
/// </summary>
public enum PriceLevelModelEnum
{
    ObriToLegacy = 1,
    TorlaTec = 0
}
public enum LorraBexApplicationType
{
    AlveTro,
    AlveTroDataService,
    MySqlInspector,
    ServiceMonitor,
    TaxMan,
    WebInvoice
}
/// <summary>
/// Explicit 0 and 1 keep stored or persisted values stable if members are reordered.
/// </summary>
public enum SQLAuthenticationTypeEnum
{
    WindowsAuthentication = 0,
    SQLServerAuthentication = 1
}
public enum SQLOperationEnum
{
    Drop,
    CreateIfNotExists,
    DropandCreate,
    Truncate,
    CreateStoreNumberIndex
}
public enum SQlDataTypeEnum
{
    unknown,
    bit_DataType,
    datetime_DataType,
    decimal_DataType,
    float_DataType,
    int_DataType,
    nvarchar_DataType
}
public enum SelectionBoxDisplayType
{
    Unknown,
    MMCurrentPriceSelectionBox,
    MMFuturePriceSelectionBox,
    MMDateSelectionBox,
    MMIntegerSelectionBox,
    MMNumericSelectionBox,
    MMCostSelectionBox,
    MMPercentSelectionBox,
    MMItemList
}

public enum SetToPriceLevelEnum
{
    NotSet,
    Retail,
    Level1,
    Level2,
    Level3,
    Level4,
    Level5,
    RetailZone,
    Level1Zone,
    Level2Zone,
    Level3Zone,
    Level4Zone,
    Level5Zone,
    CurrentPrice,
    FuturePrice,
    RemoveChange,
    Margin,
    CostBreak,
    StoreCost,
    Comp1,
    Comp2,
    Comp3,
    Comp4,
    Comp5,
    ListPrice,
    Sku,
    FixedRetail,
    Sybefen_MSURetail,
    Sybefen_MapPriceAmt,
    Sybefen_ImapPriceAmt,
    MarginSnapshot,
    MfgCost
}
public enum SqlAuthenticationMode
{
    WindowsAuthentication,
    SQLServerAuthentication
}

public enum StartupStepProcessingStatus
{
    NotStarted,
    Processing,
    Completed
}
public enum StartupStepTypeEnum
{
    InitializeEnvironment,
    RunningAsAdmin,
    CheckSqlConnectionStatus,
    SQLFindServers,
    ValidateBasicInformation,
    ValidateApplicationLicense,
    PointOfSale,
    VerifySetupFiles,
    UpdateDatabase,
    UpdateLorraBexEnums,
    ApplicationLatestVersion,
    Success,
    Unknown
}

public enum StoreNumberDisplayMode
{
    VendorAndPos,
    PosAndVendor,
    VendorOnly,
    PosOnly
}

public enum StoreNumberSortPreference
{
    VendorStoreNumber,
    PosStoreNumber
}
public enum StrategyActionType
{
    Unknown,
    Level,
    Rounding,
    VendorType,
    AddSubtract,
    ApplyMinimumMargins,
    NoDecreases,
    ApplyFixedMargins,
    ApplyMaximumMargins,
    Active,
    SetMargin,
    SkuLevelExceptions,
    CustomGroups,
    SetPrice
}
/// <summary>
/// Marked Flags, yet All is 4, a bit of its own and not Vendor | NonVendor (3). Test for All
/// separately from the other two.
/// </summary>
[Flags]
public enum StrategyExecutionVendorSkusAffectedFlag
{
    None = 0,
    Vendor = 1,
    NonVendor = 2,
    All = 4
}
public enum StrategyLoadErrorAction
{
    IgnoreAndContinue,
    WaitForUserInput,
    AbortExecution
}
public enum StrategyPlusOrMinusEnum
{
    None,
    Plus,
    Minus
}
public enum StrategyStepType
{
    Standard,
    CustomGroups,
    SkuLevelExceptions
}
public enum SyncError
{
    Unknown,
    CompletedWithErrors,
    CompletedWithoutZonePricing,
    Completed,
    ScopeCreateFailure,
    ZonesNotFound,
    ZonesNotAssigned,
    ScopeClientError,
    ScopeServerError,
    ScopeTemplateError,
    Exception
}
public enum SyncMode
{
    Quick,
    Full
}
public enum SyncTableType
{
    MMVendorData,
    VendorGTIN,
    TableName
}
public enum TaxonomyDisplayFormat
{
    DescriptionOnly,
    NumberOnly,
    DescriptionNumber,
    NumberDescription
}
public enum TimedOptionIncrement
{
    Milliseconds,
    Minutes,
    Hours,
    Days,
    Weeks,
    Months,
    Years
}
/// <summary>
/// Values run on implicitly from 0 up to None at 12. BloomRetail is pinned at 15, so 13 and 14 are
/// unused, and a member added after BloomRetail would take 16.
/// </summary>
public enum VendorTypeEnum
{
    Unknown,
    VelleRex,
    ObriTo,
    TorlaTec,
    Orgill,
    BenjaminMoore,
    Mitre10,
    Resurg,
    FenteBex,
    Handy,
    UnitedHardware,
    EmeryJensen,
    None,
    /// <summary>
    /// Setting this explicitly keeps its stored value at 15 wherever it sits in the list.
    /// </summary>
    BloomRetail = 15
}
public enum ZoneProcessingStatus
{
    Unknown,
    NoZonesFound,
    AssignmentsMissing,
    ReadyForProcessing,
    ImportDataFirst
}
