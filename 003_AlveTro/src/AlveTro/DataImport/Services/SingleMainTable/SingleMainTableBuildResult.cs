namespace AlveTro.DataImport.Services.SingleMainTable;

/// <summary>
/// Single Main Table build idəyasının nəticəsi (POS növündən asılı olmayaraq eyni kontrakt).
/// </summary>
public sealed record SingleMainTableBuildResult(
    string TableName,
    long RowsBuilt,
    TimeSpan Duration);
