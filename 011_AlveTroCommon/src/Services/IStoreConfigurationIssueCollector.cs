/*
 * Declares reporting store configuration issues and reading or clearing them.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Services;

/// <summary>
/// ImportedWithDefaults is 0, so default(StoreConfigSeverity) is ImportedWithDefaults, not Error or
/// Warning.
/// </summary>
public enum StoreConfigSeverity { ImportedWithDefaults, NotImported, Error, ImportedWithChanges, NotBuilt, Warning }

public interface IStoreConfigurationIssueCollector
{
    void Report(string storeLabel, StoreConfigSeverity severity, string issue, string resolution);
    bool HasIssues { get; }
    System.Collections.Generic.IReadOnlyList<StoreConfigIssue> Drain();
    void Clear();
}
