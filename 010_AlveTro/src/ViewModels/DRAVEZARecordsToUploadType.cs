namespace AlveTro.ViewModels
{
    /// <summary>
    /// Whether every DRAVEZA record is uploaded or only changed ones.
    /// </summary>
    public enum DRAVEZARecordsToUploadType
    {
        AllRecords,
        ChangeRecords
    }
}
