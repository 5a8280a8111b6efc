namespace AlveTro.DataImport.Services.SingleMainTable;

/// <summary>
/// Çoxlu main table rejimində StoreGroup cədvəli üçün host-da qeydə alınmış rebuild delegate-i.
/// </summary>
public sealed class MultiTableRebuildHook
{
    /// <summary>
    /// Null means the host has registered no rebuild step.
    /// </summary>
    public Func<Task<bool>>? Handler { get; set; }
}
