/*
 * Keeps two reference lists, vendors and RSCs, in memory, backed by local SQL tables, and
 * refreshes them from a web API when the local copy is missing or stale. InitializeAsync runs the
 * steps in order. It first makes sure both tables exist. Then, for each list, it reads the
 * database and judges staleness from the newest LastUpdate. If a refresh is needed, it fetches the
 * full list over HTTP, hands it to the matching database service to save, and reads it back.
 * Failures are logged or turned into failed results, so startup carries on with whatever the
 * database already held.
 */
using Dapper;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Data;
using AlveTro.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;


namespace AlveTro.Services
{
    public class LorraBexKnownListService : ILorraBexKnownListService
    {
        private readonly ILogger<LorraBexKnownListService> logger;

        private readonly DatabaseService databaseService;
        private readonly IApiClientService apiClientService;
        private readonly RSCDatabaseService rscdatabaseService;
        private readonly VendorDatabaseService vendorDatabaseService;


        /// <summary>
        /// Both lists start empty and are replaced by InitializeAsync with whatever the database
        /// services return; the refresh code allows for that being null.
        /// </summary>
        public List<VendorDTO> Vendors { get; private set; } = new();
        public List<RSCDTO> RSCs { get; private set; } = new();

        public LorraBexKnownListService(ILogger<LorraBexKnownListService> logger, DatabaseService databaseService, RSCDatabaseService rscdatabaseService, VendorDatabaseService vendorDatabaseService, IApiClientService apiClientService)
        {
            this.databaseService = databaseService;
            this.vendorDatabaseService = vendorDatabaseService;
            this.rscdatabaseService = rscdatabaseService;
            this.apiClientService = apiClientService;
            this.logger = logger;
        }

        /// <summary>
        /// Tables are verified first so the reads that follow have something to query; each list's
        /// load does not depend on the other's outcome.
        /// </summary>
        public async Task InitializeAsync()
        {
            await VerifyTablesAsync();
            await InitializeRSCsAsync();
            await InitializeVendorsAsync();
        }

        private async Task VerifyTablesAsync()
        {
            // Creates Rscs, keyed on VendorId plus Code, when the table is absent, then separately
            // adds AlternateCode to an existing table that lacks it, so the script can run on
            // every start without erroring on an existing table.
            string rscTableCommand = @"
IF NOT EXISTS (
    SELECT * 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = 'dbo' 
      AND TABLE_NAME = 'Rscs'
)
BEGIN
    CREATE TABLE [dbo].[Rscs](
	    [VendorId] [int] NOT NULL,
	    [Code] [nvarchar](100) NOT NULL,
	    [AlternateCode] [nvarchar](10) NULL,
	    [CreateDate] [datetime2](7) NOT NULL,
	    [DeleteDate] [datetime2](7) NULL,
	    [LastUpdate] [datetime2](7) NOT NULL,
	    [Name] [nvarchar](255) NOT NULL,
     CONSTRAINT [PK_Rscs] PRIMARY KEY CLUSTERED
    (
	    [VendorId] ASC,
	    [Code] ASC
    )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
    ) ON [PRIMARY]
END

IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'Rscs' AND COLUMN_NAME = 'AlternateCode'
)
BEGIN
    ALTER TABLE [dbo].[Rscs] ADD [AlternateCode] [nvarchar](10) NULL;
END";

            // Creates Vendors, keyed on VendorId, only when absent; unlike the Rscs script it adds
            // no missing columns to a table that already exists.
            string vendorTableCommand = @"
IF NOT EXISTS (
    SELECT * 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = 'dbo' 
      AND TABLE_NAME = 'Vendors'
)
BEGIN
    CREATE TABLE [dbo].[Vendors](
	    [VendorId] [int] NOT NULL,
	    [CreateDate] [datetime] NOT NULL,
	    [DeleteDate] [datetime] NULL,
	    [Icon80x80URL] [nvarchar](255) NULL,
	    [LastUpdate] [datetime] NOT NULL,
	    [Name] [nvarchar](100) NOT NULL,
	    [NameLong] [nvarchar](255) NULL,
	    [NameShort] [nvarchar](50) NULL,
	    [RSVendorID] [int] NULL,
     CONSTRAINT [PK_Vendors] PRIMARY KEY CLUSTERED 
    (
	    [VendorId] ASC
    )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
    ) ON [PRIMARY]
END
";

            // Each script has its own try block, so a failure on Rscs is logged and the Vendors
            // script still runs; neither failure stops InitializeAsync.
            try
            {
                await databaseService.ExecuteAsync(rscTableCommand);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error creating Rscs table");
            };

            try
            {
                await databaseService.ExecuteAsync(vendorTableCommand);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error creating Vendors table");
            };
        }

        private async Task InitializeRSCsAsync()
        {
            RSCs = await rscdatabaseService.GetRSCsAsync();
            // Takes the date part of the newest non-null LastUpdate. With no list or no dated
            // rows, Max yields null and the fallback of one year ago forces a refresh. Example: a
            // newest update eight days ago gives a date before oneWeekAgo, so the list is
            // refreshed; six days ago leaves it as is.
            var lastUpdated = RSCs?.Where(x => x.LastUpdate.HasValue)
                .Select(x => x.LastUpdate)
                .Max()?.Date ?? DateTime.Now.AddYears(-1);
            var oneWeekAgo = DateTime.UtcNow.AddDays(-7).Date;

            if (RSCs == null || RSCs.Count == 0 || lastUpdated < oneWeekAgo)
            {
                // On a failed fetch the database is left untouched and RSCs keeps what was read
                // above; on success the saved rows are read back, so RSCs reflects what the
                // database stored rather than the raw API list.
                var result = await UpdateRSCsFromWebAsync();
                if (result.IsSuccess && result.Value != null)
                {
                    await rscdatabaseService.UpdateRSCsAsync(result.Value);
                    RSCs = await rscdatabaseService.GetRSCsAsync();

                }
            }
        }
        private async Task InitializeVendorsAsync()
        {
            Vendors = await vendorDatabaseService.GetVendorsAsync();
            // Same staleness rule as for RSCs, applied to the vendors' LastUpDate values.
            var lastUpdated = Vendors?.Where(x => x.LastUpDate.HasValue)
                .Select(x => x.LastUpDate)
                .Max()?.Date ?? DateTime.Now.AddYears(-1);
            var oneWeekAgo = DateTime.UtcNow.AddDays(-7).Date;

            if (Vendors == null || Vendors.Count == 0 || lastUpdated < oneWeekAgo)
            {
                // Same write-then-reload path as for RSCs; a failed fetch leaves Vendors as read
                // from the database.
                var result = await UpdateVendorsFromWebAsync();
                if (result.IsSuccess && result.Value != null)
                {
                    await vendorDatabaseService.UpdateVendorsAsync(result.Value);
                    Vendors = await vendorDatabaseService.GetVendorsAsync();

                }
            }
        }
        private async Task<Result<List<RSCDTO>>> UpdateRSCsFromWebAsync()
        {
            string rscPath = "api/v2/DTO/RSCList";
            try
            {
                // Connectivity is checked before the request, so an offline start returns a
                // failure message instead of an exception.
                if (await apiClientService.InternetConnectionIsAvailableAsync() == false)
                    return Result<List<RSCDTO>>.Failure("No internet connection available.");

                var allRscs = await apiClientService.GetObjectAsync<List<RSCDTO>>(rscPath);
                // A null or empty response counts as failure, so a successful result always
                // carries at least one RSC and an empty API answer never reaches UpdateRSCsAsync.
                if (allRscs?.Count > 0)
                {
                    return Result<List<RSCDTO>>.Success(allRscs);
                }
                else
                {
                    return Result<List<RSCDTO>>.Failure("No RSCs found in the API response.");
                }
            }
            catch (Exception ex)
            {
                // Errors from the request or deserialization are wrapped in a failed result
                // instead of being thrown to InitializeRSCsAsync.
                return Result<List<RSCDTO>>.Failure(ex);
            }
        }
        private async Task<Result<List<VendorDTO>>> UpdateVendorsFromWebAsync()
        {
            string vendorPath = "api/v2/DTO/VendorList";
            try
            {
                if (await apiClientService.InternetConnectionIsAvailableAsync() == false)
                    return Result<List<VendorDTO>>.Failure("No internet connection available.");

                var allVendors = await apiClientService.GetObjectAsync<List<VendorDTO>>(vendorPath);
                // Mirrors the RSC rule: only a non-empty vendor list counts as success.
                if (allVendors?.Count > 0)
                {
                    return Result<List<VendorDTO>>.Success(allVendors);
                }
                else
                {
                    return Result<List<VendorDTO>>.Failure("No vendors found in the API response.");
                }
            }
            catch (Exception ex)
            {
                return Result<List<VendorDTO>>.Failure(ex);
            }
        }

    }
}
