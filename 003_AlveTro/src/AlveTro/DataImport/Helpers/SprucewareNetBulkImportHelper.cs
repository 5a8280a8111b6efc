namespace AlveTro.DataImport.Helpers;

/// <summary>
/// Factory returning a new helper on each call.
/// </summary>
public delegate SprucewareNetBulkImportHelper SprucewareNetBulkImportHelperDelegate();
