/*
 * Declares two data holders for the sync code: a primary key described by its name and its
 * columns, and the settings for a row-version based sync between a source and a target table. Both
 * are sealed and set only through object initializers. The configuration has no behavior of its
 * own, so the defaults written here are what a run gets unless the creator overrides them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AlveTro.CloudSync.Models;

namespace AlveTro.CloudSync.Helpers
{
    public sealed class PrimaryKeyDef
    {
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// Starts as a new empty list for each instance; each entry pairs a column name with its
        /// ordinal.
        /// </summary>
        public List<(int Ordinal, string Column)> Columns { get; init; } = new();
    }

    public sealed class RowVersionSyncConfig
    {
        /// <summary>
        /// The required members must be assigned in the object initializer, or the compiler rejects
        /// the creation of the object.
        /// </summary>
        public required string SourceConnectionString { get; init; }
        public required string TargetConnectionString { get; init; }
        public required string SourceTable { get; init; }
        public required string TargetTable { get; init; }
        public required string RowVersionColumn { get; init; }
        public required string DeleteDateColumn { get; init; }
        public required string[] KeyColumns { get; init; }
        public required string[] Columns { get; init; }

        public SplashReporter? Reporter { get; init; }

        /// <summary>
        /// Defaults to CancellationToken.None, which never signals cancellation.
        /// </summary>
        public CancellationToken CancellationToken { get; init; } = CancellationToken.None;
        public int BatchSize { get; init; } = 10_000;
        public bool EstimateTotalCount { get; init; } = true;
        public bool IncludeIdentityOnInsert { get; init; } = false;
        public bool ApplyFilterToLocalDeletes { get; init; } = true;
        public bool PruneOutOfScopeRows { get; init; } = true;
        /// <summary>
        /// Given in seconds and independent of the nullable Timeout below, which defaults to null.
        /// </summary>
        public int CommandTimeoutSeconds { get; init; } = 300;
        public SyncFilter? SourceFilter { get; init; } = null;
        public SyncFilter? TargetDeleteFilterOverride { get; init; } = null;
        public bool ReconcileKeys { get; init; } = false;
        public SyncFilter? TargetPruneFilterOverride { get; init; } = null;

        public TimeSpan? Timeout { get; init; } = null;
        public byte[]? StartingRowVersionOverride { get; init; } = null;

        // Batch optimization
        public IBatchSizeOptimizer? BatchSizeOptimizer { get; init; } = null;

        public bool ApplyFilterToRowVersionQuery { get; init; } = false;
        /// <summary>
        /// Before counting pending rows, read the source's highest committed row version and skip
        /// the count when it is not above the starting one.
        /// </summary>
        public bool EnableMaxRowVersionProbe { get; init; } = false;

        // Proxy filter and transport
        public ProxySyncFilter ProxyFilter { get; init; } = ProxySyncFilter.None;
        /// <summary>
        /// The type is written fully qualified because its namespace is not imported here; the
        /// property is null unless set.
        /// </summary>
        public AlveTro.CloudSync.Services.ICloudSyncProxy? CloudSyncProxy { get; init; }
    }
}
