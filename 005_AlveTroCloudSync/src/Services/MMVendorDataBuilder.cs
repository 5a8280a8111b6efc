using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using System.Reflection;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace AlveTro.CloudSync.Services
{
    /// <summary>
    /// Service for building MMVendorData view - MM Schema
    /// </summary>
    public class MMVendorDataBuilder : IMMVendorDataBuilder
    {
        private readonly ILogger<MMVendorDataBuilder> _logger;
        private const string ClassificationViewResource = "AlveTro.CloudSync.SqlScripts.CreateOrReplaceDRAVEZAClassificationView.sql";
        private const string MMVendorDataViewResource = "AlveTro.CloudSync.SqlScripts.CreateOrReplaceMMVendorDataView.sql";
        private const string ObriToLevelsResource = "AlveTro.CloudSync.SqlScripts.BuildObriToLevels.sql";
        private const string FingerprintProperty = "MM_InputsFingerprint";

        /// <summary>
        /// Source tables whose state the ObriTo levels are a pure function of. The table is a persisted
        /// artifact recalculated whenever this fingerprint changes - syncs that leave the inputs untouched cost a
        /// version check instead of a full recalculation.
        /// </summary>
        internal static readonly string[] ObriToLevelInputs = new[]
        {
            "DRAVEZACatalogRecords", "DRAVEZASkuProductClassificationRecords", "DRAVEZAProductClassificationRecords",
            "TVPricingRules", "TVDravezaSkuXref"
        };

        public MMVendorDataBuilder(ILogger<MMVendorDataBuilder> logger)
        {
            _logger = logger;
            ObriToLevelsTimeoutSeconds = 1800;
        }

        /// <summary>
        /// Builds the MMVendorData view in the local database.
        /// The view combines DRAVEZACatalogRecords with DRAVEZAPriceConfigurationRecords and DRAVEZAPriceLevelRoundingDetails
        /// to produce a denormalized view with all discount calculations applied.
        /// </summary>
        /// <param name="localConnectionString">Connection string to the local database</param>
        /// <param name="onStateChanged">Optional callback to report progress</param>
        /// <param name="options">
        /// The shape of the view. Omit it for the Do it Best shape.
        /// A ObriTo store must pass MMVendorDataViewOptions.ObriToDefault.
        /// </param>
        public async Task BuildMMVendorDataViewAsync(
            string localConnectionString,
            Action<string>? onStateChanged = null,
            MMVendorDataViewOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                onStateChanged?.Invoke("Building DRAVEZA classification view...");

                // Load the SQL script from embedded resource
                string classificationSql = LoadEmbeddedSqlScript(ClassificationViewResource);

                // Apply to the local database
                using var conn = new SqlConnection(localConnectionString);
                await conn.OpenAsync(cancellationToken);

                // Omitting options gives the Do it Best shape; only a ObriTo shape is checked
                // against which of its source tables have been synced.
                var shape = options ?? MMVendorDataViewOptions.TorlaTecDefault;
                if (shape.Vendor == VendorTypeEnum.ObriTo)
                {
                    var hasRules = await TableExistsAsync(conn, "TVPricingRules", cancellationToken);
                    var hasXref = await TableExistsAsync(conn, "TVDravezaSkuXref", cancellationToken);
                    // The policy may keep the requested shape, downgrade it with a notice, or
                    // refuse it; the shape actually built is always the one it returns.
                    var decision = MMVendorDataShapePolicy.Resolve(shape, hasRules, hasXref);
                    if (decision.Notice is not null)
                    {
                        _logger.LogWarning("MMVendorData: {Notice} (TVPricingRules synced {HasRules}, TVDravezaSkuXref synced {HasXref})",
                            decision.Notice, hasRules, hasXref);
                        onStateChanged?.Invoke(decision.Notice);
                    }
                    if (decision.IsRefused)
                    {
                        // The refusal is reported and also reaches the caller as an exception.
                        _logger.LogError("MMVendorData not built: {Refusal}", decision.Refusal);
                        onStateChanged?.Invoke(decision.Refusal);
                        throw new InvalidOperationException(decision.Refusal);
                    }
                    // From here on the resolved shape, not the caller's options, decides every
                    // later step and the view text.
                    shape = decision.Shape;
                }

                _logger.LogInformation("MMVendorData view shape: vendor {Vendor}, price-level model {Model}, leftover ObriTo item numbers {LeftoverTv}",
                    shape.Vendor, shape.PriceLevelModel, shape.AcceptsObriToItemNumbers);

                // The classification view is created before MMVendorData because the MMVendorData
                // script builds on it.
                using (var classificationCmd = new SqlCommand(classificationSql, conn) { CommandTimeout = 300 })
                {
                    await classificationCmd.ExecuteNonQueryAsync(cancellationToken);
                }
                _logger.LogInformation("DRAVEZA_Sku_4ClassificationLevel view created/updated");

                // ObriTo pricing needs the finished levels in place before MMVendorData is built on top of them (see CreateOrReplaceMMVendorDataView.sql)
                if (shape.UsesObriToLevels)
                {
                    try
                    {
                        // Runs on the same open connection, so the levels table exists before the
                        // view that joins it is created.
                        await BuildObriToLevelsIfStaleAsync(conn, onStateChanged, cancellationToken);
                    }
                    catch (SqlException ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Whether a ObriToLevels table survives from an earlier build decides
                        // what the policy falls back to.
                        var haveLevels = await TableExistsAsync(conn, "ObriToLevels", cancellationToken);
                        var decision = MMVendorDataShapePolicy.AfterObriToLevelsFailure(shape, haveLevels);
                        // SqlException number -2 is a command timeout, reported with the
                        // configured limit, for example "timed out after 1800 s".
                        _logger.LogWarning(ex, "ObriTo levels not recalculated ({Kind}); {Notice}",
                            ex.Number == -2 ? $"timed out after {ObriToLevelsTimeoutSeconds} s" : $"SQL error {ex.Number}",
                            decision.Notice);
                        // The failure policy is relied on to always supply a notice on this path.
                        onStateChanged?.Invoke(decision.Notice!);
                        // The build continues with the fallback shape instead of failing the whole
                        // view.
                        shape = decision.Shape;
                    }
                }

                // Shaping runs only after the levels step, so a fallback shape chosen there is
                // what the script is rewritten for.
                var mmVendorDataSql = MMVendorDataViewSql.Apply(LoadEmbeddedSqlScript(MMVendorDataViewResource), shape);

                onStateChanged?.Invoke("Building MMVendorData view...");

                using (var mmVendorDataCmd = new SqlCommand(mmVendorDataSql, conn) { CommandTimeout = 300 })
                {
                    await mmVendorDataCmd.ExecuteNonQueryAsync(cancellationToken);
                }
                _logger.LogInformation("MMVendorData view created/updated");

                // Sanity-check the two Do it Best tables the rounding-scheme logic draws from. The whole view hinges
                // on them: with no rounding scheme rows the view is empty.
                using (var statsCmd = new SqlCommand(
                    "SELECT COUNT(*) FROM DRAVEZACatalogRecords WHERE DeleteDate IS NULL;", conn) { CommandTimeout = 120 })
                {
                    var r = await statsCmd.ExecuteScalarAsync(cancellationToken);
                    // A null scalar counts as zero so the check below can still run.
                    var catalogCount = Convert.ToInt32(r ?? 0);

                    using (var prlCmd = new SqlCommand(
                        "SELECT COUNT(*) FROM DRAVEZAPriceLevelRoundingDetails WHERE SchemeID = 2;", conn) { CommandTimeout = 120 })
                    {
                        var p = await prlCmd.ExecuteScalarAsync(cancellationToken);
                        var schemeCount = Convert.ToInt32(p ?? 0);

                        _logger.LogInformation(
                            "MMVendorData view ready over {CatalogCount} catalog records and {SchemeCount} SchemeID=2 rounding rows",
                            catalogCount, schemeCount);

                        // Only warns when a catalog exists; an empty catalog with no rounding rows
                        // is not flagged.
                        if (catalogCount > 0 && schemeCount == 0)
                        {
                            _logger.LogWarning(
                                "SANITY CHECK: DRAVEZAPriceLevelRoundingDetails has no SchemeID=2 rows, but DRAVEZACatalogRecords has {CatalogCount} records. " +
                                "The MMVendorData rounding scheme JOIN will match nothing and the view will be empty — every main table built from it will price as though the catalog were absent.",
                                catalogCount);
                            onStateChanged?.Invoke(
                                $"WARNING: no rounding scheme data despite {catalogCount:N0} catalog records!");
                        }
                    }
                }

                onStateChanged?.Invoke("MMVendorData ready");
            }
            catch (Exception ex)
            {
                // Every failure, including a refusal already reported above, is logged and
                // reported again, then rethrown unchanged.
                _logger.LogError(ex, "Failed to build MMVendorData view");
                onStateChanged?.Invoke($"Failed to create MMVendorData view: {ex.Message}");
                throw;
            }
        }

        /// <summary>CommandTimeout for the level build, in seconds. Tests pass a small value to exercise the
        /// timeout path.</summary>
        internal int ObriToLevelsTimeoutSeconds { get; init; }

        /// <summary>
        /// Recalculates ObriTo levels only when their inputs changed. The fingerprint (a SHA256 of the build
        /// script text plus each input table's row count and maximum RowVersion) is stamped on the table as an
        /// extended property when it is built; a match means the table is already a function of the current
        /// inputs and the recalculation is skipped.
        /// </summary>
        private async Task BuildObriToLevelsIfStaleAsync(
            SqlConnection conn,
            Action<string>? onStateChanged,
            CancellationToken cancellationToken)
        {
            // The script text is part of the fingerprint, so editing the embedded level script
            // forces a rebuild even with unchanged data.
            var script = LoadEmbeddedSqlScript(ObriToLevelsResource);
            var fingerprint = await ObriToInputsFingerprintAsync(conn, script, cancellationToken);

            using (var readCmd = new SqlCommand(
                @"SELECT CAST(value AS nvarchar(4000))
                  FROM sys.extended_properties
                  WHERE class = 1 AND minor_id = 0
                    AND major_id = OBJECT_ID(N'dbo.ObriToLevels', N'U')
                    AND name = @name", conn) { CommandTimeout = 60 })
            {
                readCmd.Parameters.AddWithValue("@name", FingerprintProperty);
                // A missing table or property yields null, which never equals the fingerprint, so
                // the first run always builds.
                if (await readCmd.ExecuteScalarAsync(cancellationToken) as string == fingerprint)
                {
                    _logger.LogInformation("ObriToLevels is current (inputs unchanged); not recalculated");
                    return;
                }
            }

            onStateChanged?.Invoke("Calculating ObriTo levels...");
            // The level build uses the configurable timeout, 1800 s by default, rather than the
            // fixed limits of the other commands.
            using (var readCmd = new SqlCommand(script, conn) { CommandTimeout = ObriToLevelsTimeoutSeconds })
            using (var reader = await readCmd.ExecuteReaderAsync(cancellationToken))
            {
                // First result set: total rows, rows with a Level 1, and converted items; NULL
                // counts are logged as 0.
                if (await reader.ReadAsync(cancellationToken))
                {
                    _logger.LogInformation(
                        "ObriToLevels built: {Rows} catalog rows, {WithLevel1} with a ObriTo Level 1, {Matched} converted ObriTo items",
                        reader.GetInt32(0), reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                        reader.IsDBNull(2) ? 0 : reader.GetInt32(2));
                }
                // Optional second result set of step name and milliseconds, logged as one line
                // such as "step 1,234 ms".
                if (await reader.NextResultAsync(cancellationToken))
                {
                    var steps = new List<string>();
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        steps.Add($"{reader.GetString(0)} {reader.GetInt32(1):N0} ms");
                    }
                    _logger.LogInformation("ObriToLevels step timings: {Steps}", string.Join(", ", steps));
                }
            }

            // The stamp is written only after the script has completed, so a failed or timed-out
            // build leaves no matching fingerprint and is retried next time.
            using (var stampCmd = new SqlCommand(
                "EXEC sys.sp_addextendedproperty @name = @name, @value = @value, " +
                "@level0type = N'SCHEMA', @level0name = N'dbo', @level1type = N'TABLE', @level1name = N'ObriToLevels';",
                conn) { CommandTimeout = 60 })
            {
                stampCmd.Parameters.AddWithValue("@name", FingerprintProperty);
                stampCmd.Parameters.AddWithValue("@value", fingerprint);
                // sp_addextendedproperty fails if the property already exists, so this depends on
                // the build script recreating the table without it.
                await stampCmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>Script hash plus each input's row count and MAX(RowVersion) - the tables are versioned but
        /// carry no updated-at column.</summary>
        private static async Task<string> ObriToInputsFingerprintAsync(
            SqlConnection conn, string script, CancellationToken cancellationToken)
        {
            // Only the first 16 hex characters of the script hash are kept; the table parts are
            // joined with "|", for example "ABCD…|DRAVEZACatalogRecords=1200:0x00000000000007D1|…".
            var parts = new List<string>
            {
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(script))).Substring(0, 16)
            };
            foreach (var table in ObriToLevelInputs)
            {
                // Table names come only from the fixed input list, never from outside, which is
                // why they are placed into the SQL text directly.
                using var cmd = new SqlCommand(
                    $"IF OBJECT_ID(N'dbo.{table}', N'U') IS NULL SELECT N'none' " +
                    $"ELSE IF COL_LENGTH(N'dbo.{table}', N'RowVersion') IS NULL SELECT CONCAT(COUNT_BIG(*), N'') FROM dbo.[{table}] " +
                    $"ELSE EXEC(N'SELECT CONCAT(COUNT_BIG(*), N'':'', CONVERT(nvarchar(20), MAX(RowVersion), 1)) FROM dbo.[{table}]')",
                    conn) { CommandTimeout = 120 };
                parts.Add($"{table}={await cmd.ExecuteScalarAsync(cancellationToken)}");
            }
            return string.Join("|", parts);
        }

        private static async Task<bool> TableExistsAsync(SqlConnection conn, string tableName, CancellationToken cancellationToken)
        {
            using var cmd = new SqlCommand("SELECT OBJECT_ID(@name, 'U')", conn) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@name", "dbo." + tableName);
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            // OBJECT_ID returns NULL, seen as DBNull, for a missing table or one that is not a
            // user table.
            return result is not null && result is not DBNull;
        }

        /// <summary>
        /// Loads an embedded SQL script from this assembly
        /// </summary>
        private static string LoadEmbeddedSqlScript(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                // The message lists the embedded resource names so a mistyped or unembedded script
                // name shows up at once.
                throw new InvalidOperationException($"Embedded SQL script not found: {resourceName}. " +
                    $"Available resources: {string.Join(", ", assembly.GetManifestResourceNames())}");
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
