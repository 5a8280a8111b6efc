/*
 * Builds T-SQL batches that find rounding scheme names containing an apostrophe and rename one
 * such scheme in every place that stores it, plus C# helpers that pick a replacement name and
 * rewrite ACTIONROUNDING~ and PRICINGROUNDING~ tokens in pipe-joined rule text. Both SQL texts are
 * built once, when the class is first used, and are parameterised: the rename batch reads @Old,
 * @New and @Now, which the caller must supply. The sources query returns scheme names alongside
 * whole rule texts, and RoundingTokenNames pulls the scheme names out of such texts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlveTro.Common.Helper
{
    /// <summary>
    /// Renames a ROUNDING~ scheme that contains an apostrophe, everywhere.
    /// The name is held in the RoundingScheme table, the ROUNDING and ROUNDING_CHECKSUMS
    /// sections, the SCHEME_INACTIVE flag, the ActiveScheme pointer, application settings
    /// and as a DATA value inside pipe-joined rule texts.
    /// </summary>
    public static class RoundingSchemeRenameSql
    {
        /// <summary>Removes apostrophes and falls back to a neutral base name.</summary>
        public static string StripApostrophes(string name)
        {
            // A null name is treated as empty; for example "Joe's" becomes "Joes", while "''" ends
            // up empty and takes the fallback.
            var stripped = (name ?? string.Empty).Replace("'", string.Empty).Trim();
            return stripped.Length == 0 ? "Rounding Scheme" : stripped;
        }

        /// <summary>
        /// Returns the name itself, or the first "name (n)" from n = 2 on,
        /// that the injected probe does not report as taken.
        /// </summary>
        public static string FirstFreeName(string name, System.Func<string, bool> isTaken)
        {
            // The probe is called once per candidate, and the loop has no upper bound, so it ends
            // only when the probe reports a free name; for example, if "X" and "X (2)" are taken,
            // the result is "X (3)".
            if (!isTaken(name)) return name;
            var suffix = 2;
            while (true)
            {
                var candidate = $"{name} ({suffix})";
                if (!isTaken(candidate)) return candidate;
                suffix++;
            }
        }

        private static readonly string[] TokenPrefixes = { "ACTIONROUNDING~", "PRICINGROUNDING~" };

        /// <summary>
        /// Scheme names referenced as ACTIONROUNDING~ or PRICINGROUNDING~ tokens in a
        /// pipe-joined rule text, where the name contains an apostrophe.
        /// </summary>
        public static IEnumerable<string> RoundingTokenNames(string ruleText)
        {
            if (string.IsNullOrEmpty(ruleText)) yield break;
            foreach (var raw in ruleText.Split('|'))
            {
                var token = raw.Trim();
                foreach (var prefix in TokenPrefixes)
                {
                    // Tokens are trimmed and the prefix is compared case-insensitively. A bare
                    // prefix with no name is skipped. The apostrophe can only be in the name part,
                    // because neither prefix contains one. The same name appearing in several
                    // tokens is yielded once per token.
                    if (token.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)
                        && token.Length > prefix.Length
                        && token.Contains('\''))
                        yield return token.Substring(prefix.Length);
                }
            }
        }

        /// <summary>Rewrites tokens that match oldName exactly and case-insensitively.</summary>
        public static string RenameTokens(string ruleText, string oldName, string newName)
        {
            return string.Join("|", ruleText.Split('|').Select(token =>
            {
                // Only a whole token equal to prefix plus oldName matches. The result is rebuilt
                // from the upper-case prefix in TokenPrefixes, so the token's original prefix
                // casing is not kept.
                var prefix = TokenPrefixes.FirstOrDefault(p =>
                    token.Equals(p + oldName, System.StringComparison.OrdinalIgnoreCase));
                return prefix == null ? token : prefix + newName;
            }));
        }

        private static string RenamedTokensExpr(string column)
        {
            // The column is wrapped in pipes so that the first and last tokens also have
            // delimiters on both sides.
            string expr = "'|' + " + column + " + '|'";
            // Each REPLACE runs twice per prefix because adjacent matches share a pipe: in "|T|T|"
            // one pass consumes the middle pipe with the first match, and only the second pass
            // catches the next token.
            foreach (var prefix in TokenPrefixes)
                for (var i = 0; i < 2; i++)
                    expr = $"REPLACE({expr}, '|{prefix}' + @Old + '|', '|{prefix}' + @New + '|')";
            // This strips the added outer pipes. LEN ignores trailing spaces, so 'x' is appended
            // and 3 is subtracted. For "A|B", the wrapped value "|A|B|" plus x has length 6,
            // giving SUBSTRING(…, 2, 3) = "A|B".
            return $"SUBSTRING({expr}, 2, LEN({expr} + 'x') - 3)";
        }

        private static string HasTokenPredicate(string column)
        {
            // Rows are updated only when some prefix plus @Old appears as a complete
            // pipe-delimited token.
            return string.Join(" OR ", TokenPrefixes.Select(p =>
                $"CHARINDEX('|{p}' + @Old + '|', '|' + {column} + '|') > 0"));
        }

        // Every table whose RuleText can pin a ROUNDING~ scheme.
        public static readonly IReadOnlyList<string> RuleTextTables =
            [ "CustomGroups", "SkuExceptions", "RWExceptions", "PricingStrategySteps",
              "PricingStrategyCustomGroups", "PricingStrategySkuLevelExceptions" ];

        public static string RenameAllReferences { get; } = BuildRename();

        private static string BuildRename()
        {
            var sql = new StringBuilder();
            // With XACT_ABORT on, a runtime error in any statement rolls back the whole
            // transaction, so the name never ends up renamed in only some places.
            sql.AppendLine("SET XACT_ABORT ON;");
            sql.AppendLine("BEGIN TRAN;");
            // OBJECT_ID guards let the batch run on databases where the optional tables do not
            // exist.
            sql.AppendLine("IF OBJECT_ID('RoundingScheme') IS NOT NULL UPDATE RoundingScheme SET SchemeName = @New, LastUpdate = @Now WHERE SchemeName = @Old;");
            sql.AppendLine("UPDATE GlobalFileConfig SET [Name] = @New WHERE [Section] IN ('ROUNDING', 'ROUNDING_CHECKSUMS') AND [Name] = @Old;");
            // This must follow the [Name] rename above, because it finds the checksum row by @New.
            // The CASE keeps JSON_VALUE from running on non-JSON values.
            sql.AppendLine("UPDATE GlobalFileConfig SET [Value] = JSON_MODIFY([Value], '$.SchemeName', @New) WHERE [Section] = 'ROUNDING_CHECKSUMS' AND [Name] = @New AND (CASE WHEN ISJSON([Value]) = 1 THEN JSON_VALUE([Value], '$.SchemeName') END) = @Old;");
            sql.AppendLine("UPDATE GlobalFileConfig SET [Key] = 'SCHEME_INACTIVE_' + @New WHERE [Key] = 'SCHEME_INACTIVE_' + @Old;");
            sql.AppendLine("UPDATE GlobalFileConfig SET [Value] = @New WHERE [Section] = 'ROUNDING' AND [Key] = 'ActiveScheme' AND [Value] = @Old;");
            sql.AppendLine("IF OBJECT_ID('ApplicationSettings') IS NOT NULL");
            sql.AppendLine("BEGIN");
            sql.AppendLine("    UPDATE ApplicationSettings SET [Value] = @New WHERE Setting = 'RoundingSchemeName' AND [Value] = @Old;");
            sql.AppendLine("    UPDATE ApplicationSettings SET Setting = 'SCHEME_INACTIVE_' + @New WHERE Setting = 'SCHEME_INACTIVE_' + @Old;");
            sql.AppendLine("END");
            // STRATEGIES values are rewritten with the same token expression as the rule text
            // tables.
            sql.AppendLine($"UPDATE GlobalFileConfig SET [Value] = {RenamedTokensExpr("[Value]")} WHERE [Section] = 'STRATEGIES' AND ({HasTokenPredicate("[Value]")});");
            foreach (var table in RuleTextTables)
                sql.AppendLine($"IF OBJECT_ID('{table}') IS NOT NULL UPDATE [{table}] SET RuleText = {RenamedTokensExpr("RuleText")} WHERE {HasTokenPredicate("RuleText")};");
            sql.AppendLine("UPDATE GlobalFileConfig SET [Value] = JSON_MODIFY([Value], '$.RoundingSchemeName', @New) WHERE [Section] = 'MINMAXSTRATEGIES' AND (CASE WHEN ISJSON([Value]) = 1 THEN JSON_VALUE([Value], '$.RoundingSchemeName') END) = @Old;");
            sql.AppendLine("COMMIT;");
            return sql.ToString();
        }

        public static string ApostropheNameSourcesSql { get; } = BuildSources();

        private static string BuildSources()
        {
            var sql = new StringBuilder();
            sql.AppendLine("SET NOCOUNT ON;");
            sql.AppendLine("DECLARE @n TABLE (Name nvarchar(max));");
            // In these LIKE patterns '' is an escaped apostrophe, so '%''%' matches any text
            // containing one.
            sql.AppendLine("IF OBJECT_ID('RoundingScheme') IS NOT NULL INSERT @n SELECT SchemeName FROM RoundingScheme WHERE SchemeName LIKE '%''%';");
            sql.AppendLine("INSERT @n SELECT DISTINCT [Name] FROM GlobalFileConfig WHERE [Section] IN ('ROUNDING', 'ROUNDING_CHECKSUMS') AND [Name] LIKE '%''%';");
            sql.AppendLine("IF OBJECT_ID('ApplicationSettings') IS NOT NULL INSERT @n SELECT [Value] FROM ApplicationSettings WHERE Setting = 'RoundingSchemeName' AND [Value] LIKE '%''%';");
            // Whole rule texts are collected here, not names; only rows with both ROUNDING~ and a
            // later apostrophe are taken.
            sql.AppendLine("INSERT @n SELECT [Value] FROM GlobalFileConfig WHERE [Section] = 'STRATEGIES' AND [Value] LIKE '%ROUNDING~%''%';");
            foreach (var table in RuleTextTables)
                sql.AppendLine($"IF OBJECT_ID('{table}') IS NOT NULL INSERT @n SELECT RuleText FROM [{table}] WHERE RuleText LIKE '%ROUNDING~%''%';");
            // Duplicates and nulls from the different sources are dropped here.
            sql.AppendLine("SELECT DISTINCT Name FROM @n WHERE Name IS NOT NULL;");
            return sql.ToString();
        }
    }
}
