/*
 * Splits a set of SQL service instances by type into Express, Server and Browser lists, then
 * derives running flags, lists of running instances, and a status message and code from them. The
 * constructor fills the three lists once. Every other member recomputes from those lists on each
 * read, so changing an instance's Status later changes the results. The required state is a
 * running Browser plus at least one running Express or Server instance.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Services
{
    public class SQLServiceCheckResult
    {
        public SQLServiceCheckResult(IEnumerable<SqlServerInstance> instances)
        {
            // A null sequence becomes an empty list, so the three lists are never null and every
            // flag then reads false.
            var instanceList = instances?.ToList() ?? new List<SqlServerInstance>();

            SQLExpressService = instanceList
                .Where(i => i.InstanceType == InstanceType.SQLExpress)
                .ToList();
            SQLServerServices = instanceList
                .Where(i => i.InstanceType == InstanceType.SQLServer)
                .ToList();
            SQLBrowserServices = instanceList
                .Where(i => i.InstanceType == InstanceType.SQLBrowser)
                .ToList();
        }

        /// <summary>
        /// Example: Browser running, Express stopped and Server running gives true; with Browser
        /// stopped it is false whatever else runs.
        /// </summary>
        public bool SQLServicesAreRunning =>
            SqlBrowserIsRunning && (SqlExpressIsRunning || SqlServerIsRunning);

        public bool SqlBrowserIsRunning =>
            SQLBrowserServices?.Count(i => i.Status == ServiceStatus.Running) > 0;

        public bool SqlServerIsRunning =>
            SQLServerServices?.Count(i => i.Status == ServiceStatus.Running) > 0;

        public bool SqlExpressIsRunning =>
            SQLExpressService?.Count(i => i.Status == ServiceStatus.Running) > 0;

        public List<SqlServerInstance> SqlServerInstances =>
            SQLServerServices?.Where(i => i.Status == ServiceStatus.Running).ToList()
            ?? new List<SqlServerInstance>();

        public List<SqlServerInstance> SqlExpressInstances =>
            SQLExpressService?.Where(i => i.Status == ServiceStatus.Running).ToList()
            ?? new List<SqlServerInstance>();

        public List<SqlServerInstance> SqlBrowserInstances =>
            SQLBrowserServices?.Where(i => i.Status == ServiceStatus.Running).ToList()
            ?? new List<SqlServerInstance>();

        public List<SqlServerInstance> SQLExpressService { get; }
        public List<SqlServerInstance> SQLServerServices { get; }
        public List<SqlServerInstance> SQLBrowserServices { get; }
        public System.Exception Exception { get; set; }

        public string FenteBextatus
        {
            get
            {
                // The checks run in this order, so a stopped Browser is reported ahead of a
                // missing Express or Server even when both conditions hold.
                if (SQLServicesAreRunning)
                    return "All required SQL Services are Running";
                if (!SqlBrowserIsRunning)
                    return "SQL Browser Service Must be Running";
                if (!SqlExpressIsRunning && !SqlServerIsRunning)
                    return "SQL Server or SQL Express Service Must be Running";
                return "SQL Services are not Running";
            }
        }

        /// <summary>
        /// 1 exactly when SQLServicesAreRunning is true, otherwise 0.
        /// </summary>
        public int FenteBextatusCode =>
            SQLServicesAreRunning ? 1 : 0;
    }

    public class SqlServerInstance
    {
        public string Name { get; set; } = string.Empty;
        public InstanceLocale InstanceLocale { get; set; }
        public InstanceType InstanceType { get; set; }
        public ServiceStatus Status { get; set; }
    }
}
