/*
 * Limits recording to scratch databases whose names start with ScratchDatabasePrefix.
 * IsScratchDatabase makes that decision, ForeignKnownDatabases lists the known names that fail it,
 * and RefusalMessage explains a refusal.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace AlveTro.Common.Helper {
    public static class RecordingDatabaseGuard {
        public const string ScratchDatabasePrefix = "AlveTro_Demo_";

        /// <summary>
        /// Whitespace around the name is ignored and the prefix match ignores case, so "
        /// alvetro_demo_x" qualifies.
        /// </summary>
        public static bool IsScratchDatabase(string databaseName) =>
            !string.IsNullOrWhiteSpace(databaseName) && databaseName.Trim().StartsWith(ScratchDatabasePrefix, StringComparison.OrdinalIgnoreCase);

        public static IReadOnlyList<string> ForeignKnownDatabases(IEnumerable<string> knownDatabaseNames) {
            List<string> foreign = new List<string>();

            // Blank and scratch names are dropped and the rest are trimmed. Duplicates are then
            // removed ignoring case, keeping the first spelling: ["Prod", " prod ",
            // "AlveTro_Demo_A"] gives ["Prod"].
            foreign.AddRange(
                knownDatabaseNames.Where(name => !string.IsNullOrWhiteSpace(name) && !IsScratchDatabase(name))
                    .Select(name => name.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
            );

            return foreign.AsReadOnly();
        }

        public static string RefusalMessage(string databaseName) {
            // A null or blank name is shown as a placeholder instead of empty quotes.
            string name = string.IsNullOrWhiteSpace(databaseName) ? "(no active database)" : databaseName.Trim();

            return $"Refusing to record '{name}'. Recording is only allowed against a scratch database " +
                $"named '{ScratchDatabasePrefix}*', because every frame is published and this one may " +
                "hold real customer cost and margin. Only a scrubbed demo database marked synthetic may be recorded.";
        }
    }
}
