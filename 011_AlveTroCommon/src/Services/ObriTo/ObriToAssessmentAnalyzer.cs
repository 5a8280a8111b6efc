/*
 * Turns a grid of projection cells, keyed by store, department, awareness code and price band,
 * into the whole assessment result without going back to the database. Analyze first picks the
 * rounding scheme's view of the grid and sums it into organisation and per-store totals. It then
 * chooses a best-fit candidate level and works out which departments may step to their own level
 * and which get a blind uplift. From these it builds plan variants, ranks them by the store's
 * objective order, and derives the questions to ask from the chosen plan. ObriToAssessmentModel
 * supplies the ranked opportunities, and the one closest to the goals is re-run under every
 * rounding scheme for comparison.
 */
namespace AlveTro.Common.Services.ObriTo
{
    /// <summary>
    /// Turns the projection grid into everything the assessment screen needs. Pure logic over
    /// in-memory data, so the levels can be changed and the store's answers applied without
    /// ever visiting the database again. Non-vendor sales and non-vendor gross profit stay
    /// fixed on both sides of every margin ratio.
    /// </summary>
    public static class ObriToAssessmentAnalyzer
    {
        /// <summary>Two levels whose shares of price changes lie within this much count as a close call.</summary>
        public const decimal CloseCallBand = 0.02m;

        /// <summary>
        /// Order in which Department steps are listed inside a plan. BuildPlan walks this array,
        /// filtered by the profile, so only levels named here produce Department steps.
        /// </summary>
        private static readonly CyrevoCandidate[] DepartmentStepOrder =
        {
            CyrevoCandidate.TvLevel1,
            CyrevoCandidate.TvLevel15,
            CyrevoCandidate.TvLevel2,
            CyrevoCandidate.DravezaSuggestedRetail,
        };

        /// <summary>
        /// Everything downstream reads the same view of the grid and the same org total, so the
        /// scheme has to be settled before anything is summed. The sort order and the plan set both
        /// depend on the option values passed in.
        /// </summary>
        public static CyrevoResult Analyze(
            IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> allCells,
            CyrevoOptions options,
            CyrevoDataFindings? findings = null,
            IReadOnlyList<CyrevoPackSizeSuspect>? packSizeSuspects = null,
            IReadOnlyDictionary<(int Level, string Code), string>? taxonomyNames = null,
            IReadOnlyList<string>? roundingSchemes = null,
            StoreAssessmentProfile? profile = null)
        {
            // A missing profile means the ObriTo profile, so existing callers keep ObriTo
            // level names, candidates and awareness codes.
            profile ??= StoreAssessmentProfile.ObriTo;
            // A missing findings value is replaced, so the later reads of its warnings, mis-keying
            // flag and item numbers need no null checks.
            findings ??= new CyrevoDataFindings(false, null);
            // With an empty list only scheme 0 exists, and the rounding comparison below then
            // produces a single row.
            roundingSchemes ??= Array.Empty<string>();

            // The chosen rounding scheme's view of the grid; an unknown scheme falls back to the default.
            int scheme = SchemeIndex(roundingSchemes, options.RoundingScheme);
            // When a name was given but not found, the index is 0 and the option is cleared, so
            // the result and the rule texts report the default scheme that was actually used. For
            // example, asking for "Nickel" when only "Dime" exists clears it.
            if (scheme == 0 && !string.IsNullOrWhiteSpace(options.RoundingScheme))
            {
                options = options with { RoundingScheme = null };
            }

            // Every figure below comes from this view. Only the rounding comparison re-reads
            // allCells under the other schemes.
            IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> cells = View(allCells, scheme);
            // Organisation-wide totals. Its Fit[0] units act as the comparable-unit base for
            // department eligibility.
            var org = Sum(cells.Values);
            CyrevoOverview overview = BuildOverview("All stores", org);

            // Stores are grouped without regard to case and then ordered ordinally by the group
            // key, which carries the casing of the first key seen.
            var byStore = cells
                .GroupBy(kv => kv.Key.Store, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => BuildOverview(g.Key, Sum(g.Select(kv => kv.Value))))
                .ToList();

            (CyrevoCandidate bestFit, string bestFitReason) = ChooseBest(
                c => Changes(org, c), profile);
            // One fit row for each profile candidate, with only the chosen best fit flagged.
            var levelFit = profile.Candidates.Select(c => ToLevelFit(c, org, c == bestFit, profile)).ToList();

            // A program level the store has stated overrides the computed best fit as the base of
            // every plan.
            CyrevoCandidate baseLevel = options.ProgramLevel ?? bestFit;

            // Cells with an empty department are left out of every department figure, but they
            // still count toward the org totals and the plans.
            var byDept = cells.Where(kv => kv.Key.Dept.Length > 0)
                .GroupBy(kv => kv.Key.Dept, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => Sum(g.Select(kv => kv.Value)), StringComparer.OrdinalIgnoreCase);

            // Used as the base for the 0.5% unit threshold in IsEligible.
            decimal orgComparableUnits = org.Fit[0].Units;
            // A department qualifies for uplift only when at least 40% of its assigned units are
            // blind and at least 250 units are assigned (see RankAwareness).
            var awareness = RankAwareness(cells, profile);
            var upliftDepartments = new HashSet<string>(
                awareness.Where(a => a.UpliftEligible).Select(a => a.Dept), StringComparer.OrdinalIgnoreCase);

            // Holds the variants of the base-level plan. The single-level alternatives for every
            // candidate are built separately as levelOptions.
            var plans = new List<CyrevoPlan>();

            // The loop runs only over the base level, so every ranked plan shares one base.
            foreach (CyrevoCandidate level in new[] { baseLevel })
            {
                // Declined departments are skipped before they are evaluated, so they never appear
                // in any plan's steps.
                Dictionary<string, CyrevoCandidate> departmentSteps =
                    DepartmentSteps(byDept, orgComparableUnits, level, options.DeclinedDepartmentSteps, profile);

                // Blind uplift is only offered when the grid saw blind, low-priced vendor items
                // in an uplift-eligible department.
                bool withAwareness = upliftDepartments.Count > 0
                    && cells.Any(kv => profile.IsBlind(kv.Key.Awareness)
                        && kv.Key.LowPrice
                        && upliftDepartments.Contains(kv.Key.Dept)
                        && kv.Value.VendorItems > 0);

                // Without department steps the true pass would duplicate the false pass, so it is
                // skipped.
                foreach (bool withDepartments in new[] { false, true })
                {
                    if (withDepartments && departmentSteps.Count == 0)
                    {
                        continue;
                    }
                    // Up to eight variants: departments on or off, decreases allowed or not,
                    // uplift on or off. With 'No decreases' set, no department steps and no
                    // uplift, only one plan is built.
                    foreach (bool noDecreases in options.NoDecreases ? new[] { true } : new[] { false, true })
                    foreach (bool uplift in new[] { false, true })
                    {
                        // Uplift plans are skipped when no blind, low-priced vendor cell exists in
                        // an uplift department.
                        if (uplift && !withAwareness)
                        {
                            continue;
                        }
                        // Passing null rather than an empty set is what marks a plan as having no
                        // uplift, both in its label and in its AwarenessUplift flag.
                        plans.Add(BuildPlan(
                            cells, org, options, level,
                            withDepartments ? departmentSteps : new Dictionary<string, CyrevoCandidate>(),
                            noDecreases,
                            uplift ? upliftDepartments : null,
                            profile));
                    }
                }
            }

            // Today's figures: the current sums with zero sensitive increase units over a basis of
            // 1, so the sensitive increase share comes out as 0.
            CyrevoOutcome current = Outcome(org.Current, org, 0m, 1m);

            // "Protect your margin" is absolute: a plan whose margin falls is not eligible for any rank.
            if (options.MarginMustNotDrop)
            {
                // Plans are compared with equal margins allowed, so a plan that holds the margin
                // exactly still stays.
                plans = plans.Where(p => p.Outcome.MarginAfter >= p.Outcome.MarginBefore).ToList();
            }

            // Passing take equal to the count ranks every plan, not just a leading few.
            List<CyrevoPlan> ranked = Rank(plans, options.ObjectiveOrder, take: plans.Count);
            // Each candidate level on its own, with and without decreases, for the summary.
            List<CyrevoPlan> levelOptions = profile.Candidates
                .SelectMany(c => new[] { false, true }.Select(noDecreases =>
                    BuildPlan(cells, org, options, c, new Dictionary<string, CyrevoCandidate>(), noDecreases, null, profile)))
                .ToList();

            // Uses the same base level and declined set as the steps, so the department table
            // matches the plans.
            var departments = DescribeDepartments(byDept, orgComparableUnits, baseLevel, options.DeclinedDepartmentSteps, profile);

            // A copy, so the findings' own warning list is not changed.
            var warnings = new List<string>(findings.Warnings);
            // Fit[0] units of zero mean no item had sales and levels to compare. Every share
            // computed later then falls back to its zero or one default.
            if (org.Fit[0].Units <= 0)
            {
                warnings.Add(profile.UsesObriToLevels
                    ? "No item could be compared with the ObriTo levels (no 12-month sales on vendor items with calculated levels). Sync vendor data and build the main table, then run again."
                    : "No item could be compared with the price levels (no 12-month sales on vendor items that have every level). Sync vendor data and build the main table, then run again.");
            }
            // Only possible after the margin filter above, which can remove every plan.
            if (options.MarginMustNotDrop && plans.Count == 0)
            {
                warnings.Add("No strategy keeps the margin at today's level. Turn on 'No decreases' or clear 'Margin must not drop'.");
            }
            // A ObriTo profile with only unknown-match items is taken as a sign that matching
            // never synced, not that nothing overlaps.
            if (profile.UsesObriToLevels
                && org.UnknownMatchItems > 0
                && org.MatchedItems == 0 && org.DravezaOnlyItems == 0)
            {
                // All three counts come from the org total, so a single matched item anywhere
                // suppresses this warning.
                warnings.Add("Do it Best's ObriTo matching has not synced, so items ObriTo also carried cannot be told from Do it Best-only items.");
            }

            // The (level, code) pairs are re-keyed through CyrevoResult.TaxonomyKey so the result and
            // the model look names up the same way.
            var taxonomy = (taxonomyNames ?? new Dictionary<(int, string), string>())
                .ToDictionary(kv => CyrevoResult.TaxonomyKey(kv.Key.Level, kv.Key.Code), kv => kv.Value);

            (IReadOnlyList<CyrevoOpportunity> ranked, IReadOnlyList<CyrevoFrontierPoint> frontier) cyrevo =
                ObriToAssessmentModel.Run(cells, org, baseLevel, options, taxonomy, profile);

            // The model's choice takes precedence over the ranked list. This is null when the
            // model has no closest opportunity and no plan survived the margin filter.
            CyrevoPlan? chosen = cyrevo.ranked.FirstOrDefault(o => o.ClosestToGoals)?.Plan
                ?? ranked.FirstOrDefault();

            // The questions follow the chosen plan, so a different model choice changes which
            // department and margin questions appear.
            List<CyrevoQuestion> questions = BuildQuestions(findings, options, levelFit, bestFit, chosen, org, cells, profile);

            // Stays empty when the model returns no opportunity closest to the goals.
            var roundingComparison = new List<CyrevoRoundingOutcome>();
            // Same lookup as for chosen, kept as the opportunity itself because EvaluateUnder
            // re-runs it.
            CyrevoOpportunity? onPrimary = cyrevo.ranked.FirstOrDefault(o => o.ClosestToGoals);
            // With two named schemes this yields three rows: the default and then each name in
            // list order.
            if (onPrimary is not null)
            {
                // The plan closest to the goals re-run under every rounding scheme, so their effects can be compared.
                for (int s = 0; s <= roundingSchemes.Count; s++)
                {
                    // The active scheme reuses the view already built instead of projecting the
                    // grid again.
                    CyrevoOutcome under = ObriToAssessmentModel.EvaluateUnder(
                        s == scheme ? cells : View(allCells, s), org, baseLevel, options, onPrimary, profile);
                    // A null name marks the default scheme, and the flag marks the scheme this run
                    // used. The last figure is the gross profit gain or loss under that scheme.
                    roundingComparison.Add(new CyrevoRoundingOutcome(
                        s == 0 ? null : roundingSchemes[s - 1], s == scheme,
                        under.PriceChanges, under.MarginBefore, under.MarginAfter,
                        under.GrossProfitAfter - under.GrossProfitBefore));
                }
            }

            // Pack-size suspects are ordered by units, largest first, with store and then SKU
            // breaking ties ordinally, so the list is stable from run to run.
            return new CyrevoResult
            {
                RoundingSchemes = roundingSchemes,
                RoundingComparison = roundingComparison,
                Opportunities = cyrevo.ranked,
                Frontier = cyrevo.frontier,
                TaxonomyNames = taxonomy,
                Options = options,
                Overview = overview,
                ByStore = byStore,
                LevelFit = levelFit,
                BestFit = bestFit,
                BestFitReason = bestFitReason,
                BaseLevel = baseLevel,
                Departments = departments,
                Awareness = awareness,
                Current = current,
                RankedPlans = ranked,
                LevelOptions = levelOptions,
                Questions = questions,
                Warnings = warnings,
                PackSizeSuspects = (packSizeSuspects ?? Array.Empty<CyrevoPackSizeSuspect>())
                    .OrderByDescending(s => s.Units).ThenBy(s => s.Store, StringComparer.Ordinal)
                    .ThenBy(s => s.Sku, StringComparer.Ordinal).ToList(),
                ItemNumbersRead = findings.ItemNumbersRead,
                ProfileKey = profile.Key,
            };
        }

        /// <summary>
        /// Price changes and sitting margins for one cell at one level, with decreases allowed.
        /// </summary>
        internal readonly record struct CyrevoLevelChanges(
            int Changed, int Items, int Increases, int Decreases, decimal MarginBefore, decimal MarginAfter)
        {
            /// <summary>
            /// Zero items gives a share of 1 (100%), so an empty level can never look like the one
            /// needing the fewest changes.
            /// </summary>
            public decimal Share => Items > 0 ? (decimal)Changed / Items : 1;
            /// <summary>
            /// Positive when the level raises the sitting margin.
            /// </summary>
            public decimal MarginChange => MarginAfter - MarginBefore;
        }

        /// <summary>
        /// Changes needed at a level, with non-vendor sales and gross profit held fixed on both
        /// sides of the margin.
        /// </summary>
        internal static CyrevoLevelChanges Changes(CyrevoCell cell, CyrevoCandidate level)
        {
            // Slot 0 of the second index is the projection with decreases allowed. BuildPlan uses
            // slot 1 for no decreases.
            CyrevoProjectionSums s = cell.Projection[(int)level, 0];
            // Non-vendor figures are added on both sides. With vendor sales 800 and gross profit
            // 200 before, 820 and 230 after, and non-vendor 200 and 60, the margin goes from
            // 260/1000 = 26.00% to 290/1020 ≈ 28.43%.
            decimal sales = s.SalesBefore + cell.NonVendorSales;
            decimal salesAfter = s.SalesAfter + cell.NonVendorSales;
            decimal grossProfit = s.GrossProfitBefore + cell.NonVendorGrossProfit;
            decimal grossProfitAfter = s.GrossProfitAfter + cell.NonVendorGrossProfit;
            // Changed counts both increases and decreases. Items are all vendor items at the
            // level, changed or not.
            return new CyrevoLevelChanges(
                s.IncreaseItems + s.DecreaseItems,
                s.Items, s.IncreaseItems, s.DecreaseItems,
                sales != 0 ? grossProfit / sales : 0m,
                salesAfter != 0 ? grossProfitAfter / salesAfter : 0m);
        }

        /// <summary>
        /// Fewest price changes first: among levels within half a percentage point of the fewest,
        /// the better future sitting margin wins, then the lower level.
        /// </summary>
        internal static (CyrevoCandidate Level, string Reason) ChooseBest(
            Func<CyrevoCandidate, CyrevoLevelChanges> changes, StoreAssessmentProfile? profile = null)
        {
            // Same default as Analyze, for callers that pass no profile.
            profile ??= StoreAssessmentProfile.ObriTo;
            // Candidates with no items are dropped, so their default share of 1 never competes.
            var active = profile.Candidates
                .Select(c => new { Candidate = c, Changes = changes(c) })
                .Where(x => x.Changes.Items > 0)
                .ToList();

            // Only reached when no candidate has any vendor item to compare.
            if (active.Count == 0)
            {
                return (profile.DefaultBase, "No vendor items to compare; defaulting to " + profile.LevelName(profile.DefaultBase) + ".");
            }

            // The band is 0.5 percentage points on share. Shares of 30.0%, 30.4% and 32.0% leave
            // the first two near, and the better future margin between them wins.
            decimal fewest = active.Min(x => x.Changes.Share);
            var near = active.Where(x => x.Changes.Share - fewest <= 0.005m).ToList();
            // A full tie on margin goes to the lower enum value, which the summary calls the lower
            // level.
            CyrevoCandidate best = near.OrderByDescending(x => x.Changes.MarginAfter)
                .ThenBy(x => (int)x.Candidate).First().Candidate;
            // The delegate is called again for the winner, so it should give the same answer each
            // time it is called.
            CyrevoLevelChanges chosen = changes(best);

            // A single near level gets a full explanation with counts. Several near levels get a
            // comparison text that names each of them.
            string reason = near.Count == 1
                ? profile.LevelName(best) + " needs the fewest price changes: "
                  + chosen.Changed.ToString("N0") + " of " + chosen.Items.ToString("N0")
                  + " items (" + chosen.Share.ToString("P1") + "); current sitting margin "
                  + chosen.MarginBefore.ToString("P2") + ", future sitting margin "
                  + chosen.MarginAfter.ToString("P2") + "."
                : string.Join(" and ", near.Select(x => profile.LevelName(x.Candidate)))
                  + " need about the same number of price changes; " + profile.LevelName(best)
                  + " keeps the better sitting margin (" + chosen.MarginAfter.ToString("P2") + ").";

            return (best, reason);
        }

        /// <summary>
        /// Fit shares are taken over the units at that level. A basis of 1 when there are no units
        /// avoids dividing by zero and makes every share 0.
        /// </summary>
        private static CyrevoLevelFit ToLevelFit(CyrevoCandidate c, CyrevoCell org, bool best, StoreAssessmentProfile profile)
        {
            CyrevoFitSums f = org.Fit[(int)c];
            CyrevoLevelChanges changes = Changes(org, c);
            decimal basisUnits = f.Units > 0 ? f.Units : 1;
            return new CyrevoLevelFit(
                c, profile.LevelName(c), changes.Changed, changes.Share, changes.Increases, changes.Decreases,
                changes.MarginBefore, changes.MarginAfter, f.Items, f.FitError, f.ExactShare,
                f.NearUnits / basisUnits, f.AboveUnits / basisUnits, f.BelowUnits / basisUnits,
                best);
        }

        /// <summary>
        /// At least 25 comparable items and at least the larger of 250 units and 0.5% of org
        /// comparable units. For example, 200,000 org units sets the bar at 1,000, while 20,000 org
        /// units leaves it at 250.
        /// </summary>
        internal static bool IsEligible(CyrevoCell dept, decimal orgComparableUnits) =>
            dept.Fit[0].Items >= 25
            && dept.Fit[0].Units >= Math.Max(250m, 0.005m * orgComparableUnits);

        /// <summary>
        /// A department steps to its own level only when it beats the base level decisively: a
        /// minimum saving in changes both absolutely and as a share of its own items, so
        /// approximately-equal results stay on the base level.
        /// </summary>
        internal static CyrevoCandidate? DepartmentLevel(
            CyrevoCell dept, decimal orgComparableUnits, CyrevoCandidate baseLevel, out CyrevoCandidate best, out string reason,
            StoreAssessmentProfile? profile = null)
        {
            // ChooseBest runs before any early return, so the best and reason out values are
            // always filled, even for departments that are not eligible.
            profile ??= StoreAssessmentProfile.ObriTo;
            (best, reason) = ChooseBest(c => Changes(dept, c), profile);

            // An ineligible department stays on the base level even when another level would need
            // fewer changes.
            if (!IsEligible(dept, orgComparableUnits))
            {
                reason = "Too few items or units to set its own level.";
                return null;
            }
            // No saving is possible when the department's own best already matches the base.
            if (best == baseLevel)
            {
                reason = "The base level already needs the fewest changes here.";
                return null;
            }

            // Both are recomputed rather than taken from ChooseBest so the saving can be measured
            // against the base level.
            CyrevoLevelChanges baseChanges = Changes(dept, baseLevel);
            CyrevoLevelChanges bestChanges = Changes(dept, best);
            // The saving is in percentage points of the department's own items.
            decimal saved = baseChanges.Share - bestChanges.Share;
            // The saving must be at least 3 points and at least a tenth of the base share. Base
            // 40% to best 35% saves 5 points against a bar of 4, so the department steps. Base 50%
            // to 46% saves 4 points against a bar of 5, so it stays.
            if (saved < 0.03m || saved < 0.10m * baseChanges.Share)
            {
                // The saved count can be small even when the share looks large, because the
                // department's item count may be low.
                reason = profile.LevelName(best) + " saves only " + (baseChanges.Changed - bestChanges.Changed).ToString("N0")
                         + " changes (" + saved.ToString("P1") + " of its items), not enough to change level.";
                return null;
            }

            reason = profile.LevelName(best) + " needs " + bestChanges.Changed.ToString("N0") + " price changes instead of "
                     + baseChanges.Changed.ToString("N0") + "; future sitting margin " + bestChanges.MarginAfter.ToString("P2")
                     + " vs " + baseChanges.MarginAfter.ToString("P2") + ".";
            // Only this path returns a level. Every other path returns null with its reason set.
            return best;
        }

        private static Dictionary<string, CyrevoCandidate> DepartmentSteps(
            Dictionary<string, CyrevoCell> byDept, decimal orgComparableUnits, CyrevoCandidate baseLevel,
            IReadOnlySet<string> declined, StoreAssessmentProfile profile)
        {
            // Keys are case-insensitive, to match how departments are grouped and looked up in
            // BuildPlan.
            var steps = new Dictionary<string, CyrevoCandidate>(StringComparer.OrdinalIgnoreCase);
            foreach ((string dept, CyrevoCell cell) in byDept)
            {
                // Declining happens here, before evaluation, so a declined department drops out of
                // every plan.
                if (declined.Contains(dept))
                {
                    continue;
                }
                // Only the stepped level matters here. The reasons are produced again by
                // DescribeDepartments.
                CyrevoCandidate? own = DepartmentLevel(cell, orgComparableUnits, baseLevel, out _, out _, profile);
                if (own != null)
                {
                    steps[dept] = own.Value;
                }
            }
            return steps;
        }

        /// <summary>
        /// Unlike DepartmentSteps, declined departments are still evaluated here so the table can
        /// show what they would have done. Rows come out in ordinal department order.
        /// </summary>
        private static List<CyrevoDepartment> DescribeDepartments(
            Dictionary<string, CyrevoCell> byDept, decimal orgComparableUnits, CyrevoCandidate baseLevel,
            IReadOnlySet<string> declined, StoreAssessmentProfile profile)
        {
            var result = new List<CyrevoDepartment>();
            foreach ((string dept, CyrevoCell cell) in byDept.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                CyrevoCandidate? own = DepartmentLevel(cell, orgComparableUnits, baseLevel, out CyrevoCandidate best, out string reason, profile);
                // A declined step is cleared but its best level is kept, so the table still shows
                // the better fit.
                if (own != null && declined.Contains(dept))
                {
                    own = null;
                    reason = "The store kept this department on the base level.";
                }
                // Changes and margins are filled for every candidate in CyrevoCandidates.All, not
                // just the profile's candidates.
                result.Add(new CyrevoDepartment(
                    dept, cell.DeptDesc, cell.Fit[0].Items, cell.Fit[0].Units,
                    IsEligible(cell, orgComparableUnits), best,
                    cell.VendorItems,
                    CyrevoCandidates.All.ToDictionary(c => c, c => Changes(cell, c).Changed),
                    CyrevoCandidates.All.ToDictionary(c => c, c => Changes(cell, c).MarginAfter),
                    own, reason));
            }
            return result;
        }

        /// <summary>
        /// Ranks departments from the lowest average awareness score to the highest and flags the
        /// ones that qualify for blind uplift.
        /// </summary>
        internal static List<CyrevoAwarenessRank> RankAwareness(
            IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> cells, StoreAssessmentProfile? profile = null)
        {
            profile ??= StoreAssessmentProfile.ObriTo;
            var rows = cells
                .Where(kv => kv.Key.Dept.Length > 0)
                .GroupBy(kv => kv.Key.Dept, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // all counts every vendor unit. comparable counts only units whose awareness
                    // code has a score, and it is the base for every share.
                    decimal comparable = 0, weighted = 0, blind = 0, sensitive = 0, all = 0;
                    string? desc = null;
                    foreach ((CyrevoCellKey key, CyrevoCell cell) in g)
                    {
                        // The description comes from the first cell seen in the group.
                        desc ??= cell.DeptDesc;
                        all += cell.VendorUnits;
                        // A code with no score adds to the total units but to no share or score.
                        if (profile.Score(key.Awareness) is decimal score)
                        {
                            comparable += cell.VendorUnits;
                            weighted += score * cell.VendorUnits;
                            if (profile.IsBlind(key.Awareness))
                            {
                                blind += cell.VendorUnits;
                            }
                            if (profile.IsSensitive(key.Awareness))
                            {
                                sensitive += cell.VendorUnits;
                            }
                        }
                    }
                    // Blind and sensitive shares are taken over scored units only. 120 blind units
                    // out of 300 scored units gives 40%.
                    decimal blindShare = comparable > 0 ? blind / comparable : 0;
                    // A weighted mean: 300 units scoring 1 and 100 units scoring 3 give (300 +
                    // 300) / 400 = 1.5.
                    return new { Dept = g.Key, Desc = desc, Units = all, Score = comparable > 0 ? weighted / comparable : 0,
                        Assigned = comparable, Blind = blindShare,
                        Sensitive = comparable > 0 ? sensitive / comparable : 0 };
                })
                .Where(r => r.Assigned > 0)
                .OrderBy(r => r.Score)
                .ThenBy(r => r.Dept, StringComparer.Ordinal)
                .ToList();

            // Ranks start at 1. Uplift needs a blind share of at least 40% and at least 250 scored
            // units, so a small all-blind department does not qualify.
            return rows.Select((r, i) => new CyrevoAwarenessRank(
                i + 1, r.Dept, r.Desc, r.Units, r.Score, r.Blind, r.Sensitive,
                r.Blind >= 0.40m && r.Assigned >= 250m)).ToList();
        }

        /// <summary>
        /// Adds up every cell's projection at the level that applies to it, then names the plan and
        /// lists its steps.
        /// </summary>
        private static CyrevoPlan BuildPlan(
            IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> cells, CyrevoCell org, CyrevoOptions options,
            CyrevoCandidate baseLevel,
            IReadOnlyDictionary<string, CyrevoCandidate> deptSteps, bool noDecreases,
            IReadOnlySet<string>? upliftDepartments, StoreAssessmentProfile profile)
        {
            // Index 1 in the projection's second dimension is the no-decreases projection, and
            // index 0 allows decreases.
            int decreaseCap = noDecreases ? 1 : 0;
            // Running vendor totals across every cell, fed to Outcome at the end.
            var vendor = new CyrevoProjectionSums();
            // Feed the sensitive increase share: increase units over vendor units for sensitive or
            // comparable cells.
            decimal sensitiveUnits = 0, sensitiveUp = 0;

            foreach ((CyrevoCellKey key, CyrevoCell cell) in cells)
            {
                CyrevoProjectionSums sums;
                // Price-sensitive vendor items left at their current prices.
                if (options.LeaveSensitiveAtCurrent && profile.IsSensitive(key.Awareness))
                {
                    // Left-at-current cells are summed from their current figures, so neither
                    // department steps nor uplift affect them.
                    sums = cell.Current.Unchanged();
                }
                else
                {
                    // The level is resolved in order: the base level, then any department step,
                    // then uplift, which wins over both.
                    CyrevoCandidate cellLevel = baseLevel;
                    if (deptSteps.TryGetValue(key.Dept, out CyrevoCandidate stepped))
                    {
                        cellLevel = stepped;
                    }
                    // Blind, low-priced items in an uplift department move to the program's top level.
                    if (upliftDepartments != null
                        && profile.IsBlind(key.Awareness)
                        && key.LowPrice
                        && upliftDepartments.Contains(key.Dept))
                    {
                        // The uplift target is the profile's top level, whatever level the
                        // department was stepped to.
                        cellLevel = profile.TopLevel;
                    }
                    sums = cell.Projection[(int)cellLevel, decreaseCap];
                }
                // Cells left at current are added here too, so they count toward sales, margin and
                // units.
                vendor.Add(sums);
                // These are summed for left-at-current cells too, so those cells add units to the
                // basis.
                if (profile.IsSensitiveOrComparable(key.Awareness))
                {
                    sensitiveUp += sums.IncreaseUnits;
                    sensitiveUnits += cell.VendorUnits;
                }
            }

            // The base step always comes first, and the department and uplift steps follow in a
            // fixed order.
            var steps = new List<CyrevoStep>
            {
                new(CyrevoStepKind.Base,
                    ObriToStrategyNames.BaseStep(baseLevel, noDecreases, options.LeaveSensitiveAtCurrent, profile),
                    baseLevel, Array.Empty<string>(),
                    ObriToAssessmentRuleText.Base(baseLevel, noDecreases, options.LeaveSensitiveAtCurrent, options.RoundingScheme, profile)),
            };
            // Department steps are grouped by level in DepartmentStepOrder, with departments
            // listed in ordinal order inside each step.
            foreach (CyrevoCandidate level in DepartmentStepOrder.Where(profile.Has))
            {
                var ownDepartments = deptSteps.Where(kv => kv.Value == level).Select(kv => kv.Key)
                    .Order(StringComparer.Ordinal)
                    .ToList();
                if (ownDepartments.Count > 0)
                {
                    steps.Add(new CyrevoStep(CyrevoStepKind.Department,
                        ObriToStrategyNames.Step(new CyrevoLeverChoice(CyrevoLevers.FromCandidate(level), noDecreases),
                            Array.Empty<char>(), null, 1, ownDepartments, null, profile),
                        level, ownDepartments,
                        ObriToAssessmentRuleText.Department(level, ownDepartments, noDecreases, options.LeaveSensitiveAtCurrent, options.RoundingScheme, profile)));
                }
            }
            // An uplift set that is present but empty adds no step, although the plan is still
            // flagged and labelled as blind uplift.
            if (upliftDepartments != null && upliftDepartments.Count > 0)
            {
                var uplifted = upliftDepartments.Order(StringComparer.Ordinal).ToList();
                steps.Add(new CyrevoStep(CyrevoStepKind.AwarenessUplift,
                    ObriToStrategyNames.Step(new CyrevoLeverChoice(CyrevoLevers.FromCandidate(profile.TopLevel), noDecreases),
                        profile.Codes(CyrevoAwarenessGroup.Blind), true, 1, uplifted, null, profile),
                    profile.TopLevel, uplifted,
                    ObriToAssessmentRuleText.AwarenessUplift(uplifted, noDecreases, options.RoundingScheme, profile)));
            }

            // Produces labels of the form "<level name> + departments + blind uplift, no
            // decreases", with each part present only when it applies.
            string label = profile.LevelName(baseLevel)
                           + (deptSteps.Count > 0 ? " + departments" : "")
                           + (upliftDepartments != null ? " + blind uplift" : "")
                           + (noDecreases ? ", no decreases" : "");
            // SelectBest uses the step count as its first tie-break, so each Department and uplift
            // step added above makes a plan rank as less simple.
            return new CyrevoPlan(
                label, baseLevel, deptSteps.Count > 0, noDecreases, upliftDepartments != null,
                steps, Outcome(vendor, org, sensitiveUp, sensitiveUnits));
        }

        /// <summary>
        /// Non-vendor sales and gross profit are fixed on both sides. A zero denominator gives 0
        /// instead of an error.
        /// </summary>
        internal static CyrevoOutcome Outcome(CyrevoProjectionSums vendor, CyrevoCell org, decimal sensitiveIncreaseUnits, decimal sensitiveUnits)
        {
            decimal sales = vendor.SalesBefore + org.NonVendorSales;
            decimal salesAfter = vendor.SalesAfter + org.NonVendorSales;
            decimal grossProfit = vendor.GrossProfitBefore + org.NonVendorGrossProfit;
            decimal grossProfitAfter = vendor.GrossProfitAfter + org.NonVendorGrossProfit;
            // ChangedShare is changed units over vendor units. The minimize-changes objective
            // ranks on this, so a change to a high-volume item weighs more.
            return new CyrevoOutcome(
                sales, salesAfter, grossProfit, grossProfitAfter,
                sales != 0 ? grossProfit / sales : 0,
                salesAfter != 0 ? grossProfitAfter / salesAfter : 0,
                vendor.IncreaseItems, vendor.IncreaseDollars, vendor.DecreaseItems, vendor.DecreaseDollars,
                vendor.Units > 0 ? vendor.ChangedUnits / vendor.Units : 0,
                sensitiveUnits > 0 ? sensitiveIncreaseUnits / sensitiveUnits : 0,
                vendor.Items);
        }

        /// <summary>
        /// Best to worst by the store's lexicographic order, every alternative carrying a reason
        /// it was not chosen. Near-ties on a metric defer to the next one.
        /// </summary>
        internal static List<CyrevoPlan> Rank(IReadOnlyList<CyrevoPlan> plans, IReadOnlyList<CyrevoObjective> order, int take)
        {
            // Picks the best of what is left, removes it and repeats, so the order follows
            // SelectBest exactly.
            var remaining = plans.ToList();
            var ranked = new List<CyrevoPlan>();

            while (remaining.Count > 0 && ranked.Count < take)
            {
                CyrevoPlan best = SelectBest(remaining, order);
                remaining.Remove(best);
                ranked.Add(best);
            }

            for (int i = 0; i < ranked.Count; i++)
            {
                // Each plan's reason compares it with the plan directly below it, and the last
                // plan gets a fixed note.
                string decided = i + 1 < ranked.Count
                    ? DecidedBy(ranked[i], ranked[i + 1], order)
                    : "Last of the alternatives shown.";
                // The records are replaced with copies because DecidedBy is set through a
                // with-expression.
                ranked[i] = ranked[i] with { DecidedBy = decided };
            }
            return ranked;
        }

        private static CyrevoPlan SelectBest(IReadOnlyList<CyrevoPlan> plans, IReadOnlyList<CyrevoObjective> order)
        {
            // A working copy, so the caller's list is not changed while the pool is narrowed.
            var pool = plans.ToList();
            foreach (CyrevoObjective objective in order)
            {
                // Once a single plan is left, the remaining objectives cannot change the outcome.
                if (pool.Count <= 1)
                {
                    break;
                }
                // Most objectives are minimized, while the margin and gross profit ones are
                // maximized (see HigherIsBetter).
                decimal best = HigherIsBetter(objective)
                    ? pool.Max(p => Metric(p, objective)) : pool.Min(p => Metric(p, objective));
                decimal band = Band(objective, best);
                // Every plan within the band of the best is kept. With ProtectMargin and margins
                // of 31.2%, 30.9% and 30.5%, the first two stay (0.3 points apart) and the third
                // drops (0.7 points).
                pool = pool.Where(p => Math.Abs(Metric(p, objective) - best) <= band).ToList();
            }
            // Near-ties go to the simpler plan: fewer steps, the lower base level, then decreases
            // allowed, no blind uplift and no department steps first.
            return pool.OrderBy(p => p.Steps.Count).ThenBy(p => (int)p.BaseLevel)
                .ThenBy(p => p.NoDecreases).ThenBy(p => p.AwarenessUplift)
                .ThenBy(p => p.DepartmentSteps).First();
        }

        /// <summary>
        /// Names the first objective, in the store's order, on which the winner and the runner-up
        /// differ by more than that objective's band.
        /// </summary>
        private static string DecidedBy(CyrevoPlan winner, CyrevoPlan next, IReadOnlyList<CyrevoObjective> order)
        {
            foreach (CyrevoObjective objective in order)
            {
                decimal a = Metric(winner, objective), b = Metric(next, objective);
                // The band is sized from the winner's value, the same way SelectBest sizes it from
                // the best value.
                if (Math.Abs(a - b) > Band(objective, a))
                {
                    return objective switch
                    {
                        CyrevoObjective.MinimizeChanges => "Fewer price changes (" + winner.Outcome.PriceChanges.ToString("N0")
                            + " vs " + next.Outcome.PriceChanges.ToString("N0") + ").",
                        CyrevoObjective.ProtectMargin => "Higher sitting margin (" + winner.Outcome.MarginAfter.ToString("P2")
                            + " vs " + next.Outcome.MarginAfter.ToString("P2") + ").",
                        CyrevoObjective.StayCompetitive => "Raises fewer price-sensitive items ("
                            + winner.Outcome.SensitiveIncreaseShare.ToString("P1") + " vs "
                            + next.Outcome.SensitiveIncreaseShare.ToString("P1") + ").",
                        _ => "Earns more gross profit (" + winner.Outcome.GrossProfitAfter.ToString("C0")
                            + " vs " + next.Outcome.GrossProfitAfter.ToString("C0") + ")."
                    };
                }
            }
            // Reached when every objective is within its band, so the ranking came from the
            // simplicity tie-breaks.
            return winner.Steps.Count < next.Steps.Count ? "Same result with fewer steps." : "Equal on every objective; simpler choice.";
        }

        /// <summary>
        /// ImproveMargin is measured in gross profit dollars, so more is better. Changes and
        /// sensitive increases are shares to be kept low.
        /// </summary>
        private static bool HigherIsBetter(CyrevoObjective objective) =>
            objective is CyrevoObjective.ProtectMargin or CyrevoObjective.ImproveMargin;

        /// <summary>
        /// An objective not listed scores 0 for every plan, so it never separates two plans.
        /// </summary>
        private static decimal Metric(CyrevoPlan plan, CyrevoObjective objective) => objective switch
        {
            CyrevoObjective.MinimizeChanges => plan.Outcome.ChangedShare,
            CyrevoObjective.ProtectMargin => plan.Outcome.MarginAfter,
            CyrevoObjective.StayCompetitive => plan.Outcome.SensitiveIncreaseShare,
            CyrevoObjective.ImproveMargin => plan.Outcome.GrossProfitAfter,
            _ => 0
        };

        /// <summary>
        /// Gross profit uses a relative band, 0.5% of the best value: a best of 1,000,000 allows
        /// 5,000. The share and margin objectives use a flat 0.005, which is half a percentage
        /// point.
        /// </summary>
        private static decimal Band(CyrevoObjective objective, decimal best) =>
            objective is CyrevoObjective.ImproveMargin
                ? Math.Abs(best) * 0.005m
                : 0.005m;

        // ------------------------------------------------------------------ questions

        private static List<CyrevoQuestion> BuildQuestions(
            CyrevoDataFindings findings, CyrevoOptions options, List<CyrevoLevelFit> levelFit,
            CyrevoCandidate bestFit, CyrevoPlan? winner, CyrevoCell org,
            IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> cells,
            StoreAssessmentProfile profile)
        {
            // Questions are added in a fixed order: keying, program level, margin, department
            // steps, sensitive decreases, then pack size.
            var questions = new List<CyrevoQuestion>();

            // Mis-keying is the only question marked as blocking.
            if (findings.MisKeyed)
            {
                questions.Add(new CyrevoQuestion(
                    CyrevoQuestionKind.MisKeyed, "SKU keying",
                    findings.MisKeyedMessage ?? "The POS item numbers do not match how this database is set up.",
                    Array.Empty<string>(), Blocking: true, Answered: false));
            }

            // Ask for the program level only when the two closest levels need about the same number of changes.
            var byFit = levelFit.Where(f => f.Candidate != CyrevoCandidate.DravezaSuggestedRetail)
                .OrderBy(f => f.ChangedShare).ToList();
            // Asked when the two lowest change shares, with suggested retail left out, are within
            // 2 points of each other. For example, 31.0% and 32.5% trigger it.
            if (byFit.Count >= 2 && byFit[1].ChangedShare - byFit[0].ChangedShare <= CloseCallBand)
            {
                questions.Add(new CyrevoQuestion(
                    CyrevoQuestionKind.ProgramLevel, "Program level",
                    byFit[0].Name + " needs " + byFit[0].PriceChanges.ToString("N0") + " price changes and "
                    + byFit[1].Name + " needs " + byFit[1].PriceChanges.ToString("N0")
                    + ": almost the same. " + (profile.UsesObriToLevels
                        ? "Which ObriTo program were you on?" : "Which level does the store price to?"),
                    profile.Levels.Where(l => l.Slot != CyrevoCandidate.DravezaSuggestedRetail)
                        .Select(l => l.Name).Append("Not sure").ToList(),
                    Blocking: false, Answered: options.ProgramLevel.HasValue));
            }

            // Not asked when 'Margin must not drop' is already on, because that setting already
            // answers it.
            if (winner != null && winner.Outcome.MarginAfter < winner.Outcome.MarginBefore && !options.MarginMustNotDrop)
            {
                questions.Add(new CyrevoQuestion(
                    CyrevoQuestionKind.MarginDrops, "Margin",
                    "The plan closest to your goals takes the current sitting margin of "
                    + winner.Outcome.MarginBefore.ToString("P2") + " to a future sitting margin of "
                    + winner.Outcome.MarginAfter.ToString("P2") + ". Allow it, or require the margin to hold?",
                    new[] { "Allow it", "Margin must not drop" },
                    Blocking: false, Answered: options.AcceptMarginDrop));
            }

            if (winner != null)
            {
                // One question per department in each Department step of the plan. A department
                // counts as answered once its step is confirmed.
                foreach (CyrevoStep step in winner.Steps.Where(s => s.Kind == CyrevoStepKind.Department))
                foreach (string dept in step.Departments)
                {
                    questions.Add(new CyrevoQuestion(
                        CyrevoQuestionKind.DepartmentStep, dept,
                        "Department " + dept + " fits " + profile.LevelName(step.Level) + " better than the base level ("
                        + profile.LevelName(winner.BaseLevel) + "). Price it at " + profile.LevelName(step.Level) + "?",
                        new[] { "Yes", "Keep it on the base level" },
                        Blocking: false, Answered: options.ConfirmedDepartmentSteps.Contains(dept)));
                }

                // Only relevant when the plan lets prices come down and sensitive items are not
                // already held at their current prices.
                if (!winner.NoDecreases && !options.LeaveSensitiveAtCurrent)
                {
                    decimal sensitiveUnits = 0, lowered = 0;
                    // Decreases are read at the base level with decreases allowed, ignoring any
                    // department step or uplift in the plan.
                    foreach ((_, CyrevoCell cell) in cells.Where(kv => profile.IsSensitive(kv.Key.Awareness)))
                    {
                        sensitiveUnits += cell.VendorUnits;
                        lowered += cell.Projection[(int)winner.BaseLevel, 0].DecreaseUnits;
                    }
                    // Asked once at least 10% of sensitive vendor units would be lowered.
                    if (sensitiveUnits > 0 && lowered / sensitiveUnits >= 0.10m)
                    {
                        questions.Add(new CyrevoQuestion(
                            CyrevoQuestionKind.SensitiveDecreases, "Price-sensitive items",
                            (lowered / sensitiveUnits).ToString("P0") + " of your price-sensitive ("
                            + profile.SensitiveCodes + ") volume would come down to the program level. Lower them, or keep their current prices?",
                            new[] { "Lower them", "Keep current prices" },
                            Blocking: false, Answered: options.AcceptSensitiveDecreases));
                    }
                }
            }

            // Raised only once at least 50 items look like selling-unit mismatches, so a handful
            // of suspects does not produce a question.
            if (org.PackSizeSuspectItems >= 50)
            {
                questions.Add(new CyrevoQuestion(
                    CyrevoQuestionKind.PackSize, "Possible selling-unit issues",
                    org.PackSizeSuspectItems.ToString("N0") + " items are priced at less than half or more than double the suggested retail. "
                    + "That often means the store and the catalog price a different unit (sold each, listed by the box). "
                    + "The strategy keeps them at their current prices; review the list and price them yourself.",
                    new[] { "Reviewed" }, Blocking: false, Answered: options.PackSizeReviewed));
            }

            return questions;
        }

        /// <summary>
        /// Today's figures for one scope: vendor current sales and gross profit plus non-vendor
        /// figures, and the vendor share of all units.
        /// </summary>
        private static CyrevoOverview BuildOverview(string scope, CyrevoCell c)
        {
            decimal sales = c.Current.SalesBefore + c.NonVendorSales;
            decimal grossProfit = c.Current.GrossProfitBefore + c.NonVendorGrossProfit;
            decimal units = c.VendorUnits + c.NonVendorUnits;
            return new CyrevoOverview(
                scope, c.Items, c.InvalidItems, c.VendorItems, c.NonVendorItems,
                units > 0 ? c.VendorUnits / units : 0,
                c.MatchedItems, c.DravezaOnlyItems, c.UnknownMatchItems, c.NoTvRowItems, c.PackSizeSuspectItems,
                sales, grossProfit, sales != 0 ? grossProfit / sales : 0);
        }

        /// <summary>Index into the rounding schemes: 0 is the default, 1..n each named scheme.</summary>
        internal static int SchemeIndex(IReadOnlyList<string> schemes, string? name)
        {
            // A blank name always selects the default.
            if (string.IsNullOrWhiteSpace(name))
            {
                return 0;
            }
            for (int i = 0; i < schemes.Count; i++)
            {
                // Matching ignores surrounding spaces and case. When names are duplicated, the
                // first one wins.
                if (string.Equals(schemes[i].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return i + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// The grid a scheme reads: each cell carrying its figures under that scheme; scheme 0 is
        /// the grid unmodified.
        /// </summary>
        internal static IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> View(IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> cells, int scheme)
        {
            // Scheme 0 returns the caller's dictionary itself. Any other scheme builds a new
            // dictionary with the same keys.
            return scheme == 0
                ? cells
                : cells.ToDictionary(kv => kv.Key, kv => kv.Value.ForScheme(scheme));
        }

        internal static CyrevoCell Sum(IEnumerable<CyrevoCell> cells)
        {
            // Starts from an empty cell and folds each cell into it with Add, so an empty input
            // gives an all-zero total.
            var total = new CyrevoCell();
            foreach (CyrevoCell c in cells)
            {
                total.Add(c);
            }
            return total;
        }
    }
}
