
namespace AlveTro.Common.Services.ObriTo
{
    /// <summary>
    /// Renders recommendations as Do it Best rule text and
    /// maps assessment nodes to qualifier-safe rule conditions.
    /// </summary>
    public static class ObriToAssessmentRuleText
    {
        /// <summary>
        /// Rule conditions are joined by "|" and split into field and value by "~", so a value
        /// carrying either character cannot be expressed as a condition.
        /// </summary>
        public const string DepartmentField = "DRAVEZA_Taxonomy1";
        public const string AwarenessField = "PricingStrategy";
        public const string PriceField = "CurrentPrice";
        public const string SellingUnitGroupTitle = "Possible Selling-Unit Issues";
        public const string SellingUnitGroupDescription = "Under half or over double the suggested retail";

        public static string Base(CyrevoCandidate level, bool noDecreases, bool leaveSensitive,
            string rounding = null, StoreAssessmentProfile profile = null)
        {
            // Leaving sensitive items out replaces "ALL" with one negated awareness condition per
            // sensitive code; the rule then selects everything outside those codes.
            var conditions = leaveSensitive ? ExcludeSensitive(profile) : new[] {"ALL"};
            return Compose(conditions, level, noDecreases, rounding, profile);
        }

        public static string Department(CyrevoCandidate level, IEnumerable<string> departments,
            bool noDecreases, bool leaveSensitive, string rounding = null,
            StoreAssessmentProfile profile = null)
        {
            // Department values are trimmed, blanks dropped, and duplicates differing only in case
            // collapsed before ordinal sorting, so the same set of departments always yields the
            // same text.
            var conditions = Sorted(departments).Select(d => DepartmentFieldOf(profile) + "~" + d).ToList();
            if (leaveSensitive)
            {
                conditions.AddRange(ExcludeSensitive(profile));
            }

            return Compose(conditions, level, noDecreases, rounding, profile);
        }

        public static string AwarenessUplift(IEnumerable<string> departments,
            bool noDecreases, string? rounding = null, StoreAssessmentProfile? profile = null)
        {
            // With no profile the ObriTo profile applies, and both the department field and
            // the blind codes come from it.
            profile ??= StoreAssessmentProfile.ObriTo;
            var conditions = Sorted(departments).Select(d => DepartmentFieldOf(profile) + "~" + d).ToList();
            // The uplift targets only blind-awareness items in the given departments, and only
            // those priced under ten dollars.
            conditions.AddRange(profile.Codes(CyrevoAwarenessGroup.Blind).Select(c => $"{AwarenessField}~{c}"));
            // The format "0.00" writes the threshold as "10.00"; the format takes the current
            // culture, so a comma-decimal culture would write "10,00".
            conditions.Add($"{PriceField}~LESS~{10.00m:0.00}");
            // The uplift always acts at the profile's top level, whatever level the base rule
            // used.
            return Compose(conditions, profile.TopLevel, noDecreases, rounding, profile);
        }

        /// <summary>The rule-text ACTIONROUNDING token for a rounding mode, none when no mode is given.</summary>
        public static IEnumerable<string> RoundingToken(string? rounding)
        {
            // A blank or whitespace-only mode adds no token; otherwise the mode is trimmed, so "
            // UP " becomes "ACTIONROUNDING~UP".
            return string.IsNullOrWhiteSpace(rounding) ? [] : ["ACTIONROUNDING~" + rounding.Trim()];
        }

        public static string Taxonomy(int depth, IEnumerable<string> codes,
            IEnumerable<char> awareness, bool? lowPrice, CyrevoLeverChoice choice,
            string rounding = null, StoreAssessmentProfile profile = null)
        {
            profile ??= StoreAssessmentProfile.ObriTo;
            // Depth 0 means the whole store with no node condition; depth n filters the code field
            // of taxonomy level n, so depth may range from 0 to the level count.
            if (depth < 0 || depth > profile.Taxonomy.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(depth));
            }

            var nodeConditions = depth == 0
                ? new List<string>()
                : Sorted(codes).Select(c => profile.Taxonomy[depth - 1].CodeField + "~" + c).ToList();
            // A taxonomy step below the top with no usable codes would otherwise widen silently to
            // the whole store.
            if (depth > 0 && nodeConditions.Count == 0)
            {
                throw new ArgumentException("A taxonomy step needs at least one node.", nameof(codes));
            }

            return Taxonomy(nodeConditions, awareness, lowPrice, choice, rounding, profile);
        }

        /// <summary>
        /// A rule over an already-expressed node selection.
        /// </summary>
        public static string Taxonomy(IEnumerable<string> nodeConditions, IEnumerable<char> awareness,
            bool? lowPrice, CyrevoLeverChoice choice, string rounding = null,
            StoreAssessmentProfile profile = null)
        {
            var conditions = nodeConditions.ToList();
            // Awareness codes are de-duplicated and sorted so that equal selections produce
            // identical rule text.
            conditions.AddRange(awareness.Distinct().Order().Select(a => $"{AwarenessField}~{a}"));
            if (lowPrice.HasValue)
            {
                // True selects prices under 10.00 and false selects 10.00 and above, so the two
                // halves split at the same point with no overlap; null applies no price condition.
                conditions.Add($"{PriceField}~{(lowPrice.Value ? "LESS" : "GREATEREQUAL")}~{10.00m:0.00}");
            }
            // Rounding and no-decreases only mean something when a lever sets a price action, so
            // both are added only when the lever is not None.
            conditions.AddRange(CyrevoLevers.ActionTokens(choice.Lever, profile));
            if (choice.Lever != CyrevoLever.KeepCurrent)
            {
                conditions.AddRange(RoundingToken(rounding));
            }
            if (choice.NoDecreases && choice.Lever != CyrevoLever.KeepCurrent)
            {
                conditions.Add("ACTIONNODECREASES~NONE");
            }
            // Every rule ends with the vendor-type and active tokens, in the same order that
            // Compose uses.
            conditions.Add("ACTIONVENDORTYPE~VEND");
            conditions.Add("ACTIVE~TRUE");
            return string.Join("|", conditions);
        }

        /// <summary>
        /// The selling-unit quarantine group, one per store.
        /// </summary>
        public static string SellingUnitGroup(string store)
        {
            // The quarantine group selects the store's items across all vendor types and removes
            // any change on them.
            return "StoreNumber~" + store.Trim() + "|ACTIONLEVEL~REMOVECHANGE|ACTIONVENDORTYPE~ALL|ACTIVE~TRUE";
        }
        /// <summary>
        /// The quarantine group's name, naming the store when several stores are involved,
        /// cut back to fifty characters.
        /// </summary>
        public static string SellingUnitGroupName(string store, bool severalStores)
        {
            var name = severalStores ? $"{SellingUnitGroupTitle} - Store {store.Trim()}" : SellingUnitGroupTitle;
            // Names longer than 50 characters are cut to exactly 50, which can drop part of the
            // store number when the store string is long.
            return name.Length > 50 ? name[..50] : name;
        }

        private static IEnumerable<string> ExcludeSensitive(StoreAssessmentProfile? profile) =>
            (profile ?? StoreAssessmentProfile.ObriTo).Codes(CyrevoAwarenessGroup.Sensitive).Select(c => $"-{AwarenessField}~{c}");

        /// <summary>The rule field a profile's broadest node condition filters.</summary>
        public static string DepartmentFieldOf(StoreAssessmentProfile profile)
        {
            // The first taxonomy level is the broadest, so its code field serves as the department
            // field for every profile.
            return (profile ?? StoreAssessmentProfile.ObriTo).Taxonomy[0].CodeField;
        }

        private static IEnumerable<string> Sorted(IEnumerable<string> departments)
        {
            return departments.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal);
        }

        private static string Compose(IEnumerable<string> conditions, CyrevoCandidate level,
            bool noDecreases, string? rounding, StoreAssessmentProfile? profile)
        {
            var tokens = new List<string>(conditions)
                {"ACTIONLEVEL~" + CyrevoCandidates.LevelToken(level, profile)};
            tokens.AddRange(RoundingToken(rounding));
            if (noDecreases)
            {
                tokens.Add("ACTIONNODECREASES~NONE");
            }
            tokens.Add("ACTIONVENDORTYPE~VEND");
            tokens.Add("ACTIVE~TRUE");
            return string.Join("|", tokens);
        }
    }

    /// <summary>
    /// Maps an assessment node to the equality conditions that rule selection accepts.
    /// </summary>
    internal sealed record NodeSelector(string Field, string Value, string Qualifier)
    {
        /// <summary>
        /// Names a node by its code. Where the profile's codes are not unique, the codes of
        /// the node's ancestors qualify it.
        /// </summary>
        public static NodeSelector ByCode(ObriToAssessmentModel.Node node, StoreAssessmentProfile? profile = null)
        {
            var p = profile ?? StoreAssessmentProfile.ObriTo;
            // A depth-0 node is the store root and gets empty field, value and qualifier, meaning
            // no condition at all.
            if (node.Depth == 0)
            {
                return new NodeSelector(string.Empty, string.Empty, string.Empty);
            }

            // Ancestor codes qualify the node only where codes may repeat under different parents.
            var qualifier = p.TaxonomyCodesUnique || node.Path.Length < node.Depth
                ? string.Empty
                : string.Join("|", Enumerable.Range(1, node.Depth - 1)
                    .Select(d => p.Taxonomy[d - 1].CodeField + "~" + node.Path[d - 1]));
            return new NodeSelector(p.Taxonomy[node.Depth - 1].CodeField, node.Code, qualifier);
        }

        /// <summary>
        /// A per-node description lookup, or <see cref="ByCode"/> where the taxonomy has
        /// levels with no descriptions. A node is named by its own description, qualified by
        /// the descriptions of the shortest run of ancestors whose joined description tail no
        /// other node at its depth shares; where no such tail exists, it is named by code.
        /// </summary>
        public static Func<ObriToAssessmentModel.Node, NodeSelector> ByDescription(
            IEnumerable<CyrevoCellKey> keys, IReadOnlyDictionary<string, string> names,
            StoreAssessmentProfile? profile = null)
        {
            var p = profile ?? StoreAssessmentProfile.ObriTo;
            // If any level lacks a description column, every node is named by code so that all
            // selectors stay consistent.
            if (p.Taxonomy.Any(t => t.DescField == null))
            {
                return node => ByCode(node, p);
            }

            // Each node's descriptions from the top level down to itself, null where a level
            // has no usable description.
            var paths = new Dictionary<(int Depth, string Code), string[]>();
            foreach (var key in keys)
            {
                for (int d = 1; d <= p.Taxonomy.Count; d++)
                {
                    var code = key.Code(d);
                    // Where codes may repeat under different parents, a node is told apart by its
                    // whole code path rather than its own code.
                    var id = p.TaxonomyCodesUnique ? code : string.Join("\u001F", Enumerable.Range(1, d).Select(i => key.Code(i)));
                    // The first key that reaches a node fixes its description path; later keys for
                    // the same node are skipped.
                    if (code.Length > 0 && !paths.ContainsKey((d, id)))
                    {
                        paths[(d, id)] = Enumerable.Range(1, d)
                            .Select(i => Describe(names, i, key.Code(i))).ToArray();
                    }
                }
            }

            // Maps each depth and upper-cased description tail to the codes that share it. A tail
            // of width k holds the descriptions of the node and its k-1 nearest ancestors.
            var sharing = new Dictionary<(int Width, string Tail), HashSet<string>>();
            foreach (var ((depth, code), descs) in paths)
            {
                // Tails widen from the node upward: take=1 is the node's own description, and
                // take=depth runs all the way to the top.
                for (int take = 1; take <= depth; take++)
                {
                    var tail = TailKey(descs, take);
                    if (tail == null)
                    {
                        break;                      // a level without a usable description ends the tail
                    }
                    if (!sharing.TryGetValue((depth, tail), out var codes))
                    {
                        sharing[(depth, tail)] = codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                    codes.Add(code);
                }
            }

            return node =>
            {
                var id = p.TaxonomyCodesUnique ? node.Code : string.Join("\u001F", node.Path.Take(node.Depth - 1).Append(node.Code));
                if (node.Depth == 0 || !paths.TryGetValue((node.Depth, id), out var descs))
                {
                    return ByCode(node, p);
                }

                for (int take = 1; take <= node.Depth; take++)
                {
                    var tail = TailKey(descs, take);
                    if (tail == null)
                    {
                        break;
                    }
                    // A tail shared by more than one code at this depth cannot name the node
                    // uniquely, so the next wider tail is tried.
                    if (sharing[(node.Depth, tail)].Count != 1)
                    {
                        continue;
                    }

                    // The ancestors within the tail qualify the node's own description.
                    var qualifier = string.Join("|", Enumerable.Range(node.Depth - take + 1, take - 1)
                        .Select(d => p.Taxonomy[d - 1].DescField + "~" + descs[d - 1]));
                    return new NodeSelector(p.Taxonomy[node.Depth - 1].DescField, descs[node.Depth - 1], qualifier);
                }
                return ByCode(node, p);
            };
        }

        private static string? Describe(IReadOnlyDictionary<string, string> names, int depth, string code)
        {
            // A description usable as a rule value: present, not blank, and free of the
            // rule text's separators.
            if (code.Length == 0 || !names.TryGetValue(CyrevoResult.TaxonomyKey(depth, code), out var text))
            {
                return null;
            }
            text = text.Trim();
            // Descriptions containing "|" or "~" would break the rule grammar, so they count as
            // missing, and the node falls back to being named by code.
            return text.Length > 0 && !text.Contains('|') && !text.Contains('~') ? text : null;
        }

        // Unit separator — cannot occur inside a tokenised rule value, which is the point.
        private static string? TailKey(string?[] descs, int take)
        {
            var tail = descs[^take..];
            // Upper-casing makes tail matching ignore case, in step with the case-insensitive code
            // sets.
            return tail.Any(d => d == null) ? null : string.Join("\u001F", tail).ToUpperInvariant();
        }
    }
}
