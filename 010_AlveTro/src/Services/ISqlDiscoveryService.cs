/*
 * Declares async discovery of SQL Server instances through local and network scans, with an
 * optional network range, forced refresh and progress callback.
 */
using AlveTro.Common.Models;
using AlveTro.Services.StartupServices.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public interface ISqlDiscoveryService
    {
        Task<List<SqlServerSettings>> DiscoverSQLServersAsync(
            bool localScan,
            bool networkScan,
            string? networkRange = null,
            bool forceRefresh = false,
            Action<ProgressUpdate>? progress = null);
    }
}
