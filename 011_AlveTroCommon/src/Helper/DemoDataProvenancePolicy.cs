using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlveTro.Common.Helper
{
    /// <summary>The live facts the provenance policy needs, read out of the active database.</summary>
    public sealed record DemoDataProvenanceFacts(
        string DatabaseName,
        string? SyntheticMarker,
        IReadOnlyCollection<string> PopulatedSensitiveSettings,
        IReadOnlyCollection<string> StrategyNames,
        IReadOnlyCollection<string> RawPosStagingTables,
        IReadOnlyCollection<string> ForeignPosStoreNumbers);

    /// <summary>The policy's answer: clear to publish, or the reasons it is not.</summary>
    public sealed record DemoDataProvenanceVerdict(IReadOnlyList<string> Failures)
    {
        /// <summary>
        /// Safe means that none of the checks below added a failure.
        /// </summary>
        public bool IsSafe => Failures.Count == 0;

        /// <summary>The text shown when the gate refuses.</summary>
        public string Describe()
        {
            if (IsSafe)
            {
                return "The database is marked synthetic and carries no credentials or real-store strategies.";
            }

            return "This database is not provably synthetic, so it must not be published or recorded:\n- " + string.Join("\n- ", Failures);
        }
    }

    /// <summary>
    /// Decides whether a live demo database is proven synthetic - the gate that keeps the packaged
    /// demo from shipping store credentials, store entities, or strategies derived from a real store.
    /// </summary>
    public static class DemoDataProvenancePolicy
    {
        public const string DemoDatabasePrefix = "AlveTro_Demo_";
        public const string SyntheticMarkerSetting = "DemoDataSyntheticVersion";
        public const string VendorConfigSection = "MMConfig2";
        public const string VendorConfigNamePattern = "Vendor-%";

        /// <summary>Application settings that must be empty in a shipped demo database.</summary>
        public static readonly IReadOnlyList<string> SensitiveApplicationSettings =
        [
            "AFTPIP", "AFTPUSER", "AFTPPASS", "MySql_Server", "mainServer", "mainServerReadOnly"
        ];

        /// <summary>Config-file properties that must be empty in a shipped demo database.</summary>
        public static readonly IReadOnlyList<(string Section, string Attribute, string Field)> SensitiveGlobalFileConfig =
        [
            ("SETTINGS", "CONNECTIONSTRINGS", "MAINSERVER"),
            ("SETTINGS", "CONNECTIONSTRINGS", "MAINSERVERREADONLY"),
            ("SETTINGS", "CONNECTIONSTRINGS", "LOCALSQLSERVER"),
            ("SETTINGS", "OPTIONS", "MySql_Uid"),
            ("SETTINGS", "OPTIONS", "MySql_Pwd"),
            ("RSD", "NONE", "SERVERIP"),
            ("SETTINGS", "STOREINFORMATION", "STORENAME"),
            ("SETTINGS", "STOREINFORMATION", "CONTACTPHONE"),
        ];

        /// <summary>Vendor config fields that must be empty in a shipped demo database.</summary>
        public static readonly IReadOnlyList<string> VendorCredentialKeys = ["FTPUser", "FTPPass"];

        /// <summary>Tables a live POS import leaves behind that carry real store metadata.</summary>
        public static readonly IReadOnlyList<string> RawPosStagingTablePatterns =
        [
            "Epicor[_]bcp", "Compass[_]IN%", "Compass[_]INX%", "Compass[_]dw[_]item%"
        ];

        /// <summary>
        /// Strategies created by importing a real store's settings carry a "&lt;digits&gt;-&lt;part&gt;_imported"
        /// tag - the demo default "MM_Demo-PS_imported" is account-anonymous and so is exempt by the
        /// digits requirement.
        /// </summary>
        private static readonly Regex RealStoreImportedStrategy = new(
            @"^\d{3,6}\S*-PS_imported$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static bool IsRealStoreImport(string? strategyName)
        {
            return !string.IsNullOrWhiteSpace(strategyName) && RealStoreImportedStrategy.IsMatch(strategyName.Trim());
        }

        /// <summary>Pure evaluation of the facts - no I/O, so the whole allow/deny matrix is testable.</summary>
        public static DemoDataProvenanceVerdict Evaluate(DemoDataProvenanceFacts facts)
        {
            var failures = new List<string>();
            // A null or blank name becomes empty, so the prefix check fails with the text "no
            // active database".
            var databaseName = facts.DatabaseName?.Trim() ?? string.Empty;

            // Every check runs and adds its own failure, so the verdict lists all reasons at once
            // rather than stopping at the first.
            if (!databaseName.StartsWith(DemoDatabasePrefix, StringComparison.OrdinalIgnoreCase))
            {
                failures.Add($"it is not named '{DemoDatabasePrefix}*' (it is '{(databaseName.Length == 0 ? "no active database" : databaseName)}')");
            }

            if (string.IsNullOrWhiteSpace(facts.SyntheticMarker))
            {
                failures.Add("it has no synthetic-data marker (" + SyntheticMarkerSetting + "); only the demo scrub script writes one");
            }

            if (facts.PopulatedSensitiveSettings.Count > 0)
            {
                failures.Add("credential or store-identity settings still hold values: " + string.Join(", ", facts.PopulatedSensitiveSettings.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
            }

            // Failure lists are sorted without regard to case, so the message is the same for the
            // same facts.
            var realStrategies = facts.StrategyNames
                .Where(IsRealStoreImport)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (realStrategies.Count > 0)
            {
                failures.Add("strategies were imported from a real store: " + string.Join(", ", realStrategies));
            }

            if (facts.RawPosStagingTables.Count > 0)
            {
                failures.Add("raw POS import tables are still present, so the POS data is not derived: " + string.Join(", ", facts.RawPosStagingTables.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
            }

            if (facts.ForeignPosStoreNumbers.Count > 0)
            {
                failures.Add("POS data names a store this database is not: " + string.Join(", ", facts.ForeignPosStoreNumbers.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
            }

            return new DemoDataProvenanceVerdict(failures);
        }
    }
}
