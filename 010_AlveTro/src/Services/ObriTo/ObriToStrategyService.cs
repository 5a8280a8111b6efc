using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services.ObriTo;
using AlveTro.Helper.Views;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.ObriTo;

/// <summary>
/// Creates the CYREVO program strategies and appends them to the STRATEGIES section: the step rows, the
/// placeholder Custom Groups / Sku Level Exceptions rows and the strategy's registration. Each step's
/// RuleText is read back through the instruction-set factory before anything is written: on a mismatch
/// the strategy is not created.
/// </summary>
public class ObriToStrategyService : IObriToStrategyService
{
    private ILogger<ObriToStrategyService> logger;
    private DatabaseService databaseService;
    private IPricingStrategyService pricingStrategyService;
    private AlveTro.Helper.InstructionSetFactoryDelegate instructionSetFactory;
    private IAutoStrategyBackupService autoStrategyBackupService;
    private AlveTro.Helper.Views.ViewManagerViewModel viewManagerViewModel;

    /// <summary>
    /// The assessment's GlobalFileConfig [Section].
    /// </summary>
    public const string AssessmentSection = "TVASSESSMENT";

    public ObriToStrategyService(
        ILogger<ObriToStrategyService> logger,
        DatabaseService databaseService,
        IPricingStrategyService pricingStrategyService,
        AlveTro.Helper.InstructionSetFactoryDelegate instructionSetFactory,
        IAutoStrategyBackupService autoStrategyBackupService,
        AlveTro.Helper.Views.ViewManagerViewModel viewManagerViewModel)
    {
        this.logger = logger;
        this.databaseService = databaseService;
        this.pricingStrategyService = pricingStrategyService;
        this.instructionSetFactory = instructionSetFactory;
        this.autoStrategyBackupService = autoStrategyBackupService;
        this.viewManagerViewModel = viewManagerViewModel;
    }

    /// <summary>
    /// The catalogue fields the plan's steps filter on that the user's currently open selection boxes
    /// don't provide.
    /// </summary>
    public IReadOnlyList<string> MissingSelectionFields(CyrevoPlan plan)
    {
        var inView = new HashSet<MainTableFieldTypeEnum>();
        // A null current view or null tab list yields an empty set, so every catalogue field the
        // steps use counts as missing.
        foreach (SelectionBoxTab tab in viewManagerViewModel.CurrentSelectionBoxView?.Tabs?.OfType<SelectionBoxTab>() ?? [])
            foreach (MainTableField field in tab.SelectionBoxTabFields)
                inView.Add(field.MainTableFieldEnum);

        // Tokens are split on '|' and the field name is the part before '~' with any leading '-'
        // removed; ACTION markers and the ALL and ACTIVE keywords are not catalogue fields. Only
        // names that parse as a MainTableFieldTypeEnum are reported, deduplicated
        // case-insensitively and sorted ordinally so the message is stable.
        IReadOnlyList<string> fields = [.. plan.Steps
            .SelectMany(s => s.RuleText.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(token => token.Split('~')[0].TrimStart('-'))
            .Where(field => field.Length > 0 && !field.StartsWith("ACTION", StringComparison.OrdinalIgnoreCase)
                && !field.Equals("ALL", StringComparison.OrdinalIgnoreCase) && !field.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(field => Enum.TryParse<MainTableFieldTypeEnum>(field, ignoreCase: true, out MainTableFieldTypeEnum e) && !inView.Contains(e))
            .Order(StringComparer.Ordinal)];

        return fields;
    }

    /// <summary>
    /// The missing fields covered by the profile's taxonomy levels that have no description field, in
    /// taxonomy order - the levels that get appended as a "Vendor Taxonomy" selection-box tab.
    /// </summary>
    public IReadOnlyList<AssessmentTaxonomyLevel> SelectionFieldsToAdd(CyrevoPlan plan, StoreAssessmentProfile profile)
    {
        IReadOnlyList<string> missing = MissingSelectionFields(plan);
        // Levels with a description field are left out, so such a level's code field stays in the
        // missing list and blocks creation.
        IReadOnlyList<AssessmentTaxonomyLevel> toAdd = [.. profile.Taxonomy
            .Where(t => t.DescField is null && missing.Contains(t.CodeField, StringComparer.OrdinalIgnoreCase))];
        return toAdd;
    }

    /// <summary>
    /// Appends the taxonomy selection boxes and makes the changed View Manager view current. The default
    /// view is never mutated, so when it is current the fields go into a clone ("(Store Assessment)",
    /// replacing any clone from an earlier creation).
    /// </summary>
    private void AddSelectionBoxes(IReadOnlyList<AssessmentTaxonomyLevel> fields)
    {
        SelectionBoxView? view = viewManagerViewModel.CurrentSelectionBoxView;
        // An empty list changes nothing, so no empty "Vendor Taxonomy" tab is added and the
        // current view stays as it is.
        if (view is null || fields.Count == 0) return;
        var target = view;
        if (view.IsDefault)
        {
            string name = view.ViewName + " (Store Assessment)";
            // The tabs are copied and each field list is copied into a new list, so adding the new
            // tab to the clone leaves the default view's tabs untouched.
            target = new SelectionBoxView
            {
                IsDefault = false,
                Visible = true,
                ViewName = name,
                Tabs = [.. view.Tabs.Select(tab => new SelectionBoxTab
                {
                    TabName = tab.TabName,
                    VisibleIndex = tab.VisibleIndex,
                    SelectionBoxTabFields = [.. tab.SelectionBoxTabFields],
                })],
            };
            // Removing the earlier clone by name, case-insensitively, keeps repeated creations
            // from piling up same-named views.
            viewManagerViewModel.SelectionBoxViews.RemoveAll(v => v.ViewName.Equals(name, StringComparison.OrdinalIgnoreCase));
            viewManagerViewModel.SelectionBoxViews.Add(target);
        }
        // The new tab goes after the highest existing VisibleIndex, or at 1 when the view has no
        // tabs; for example, tabs at 1 and 3 put it at 4.
        var tab = new SelectionBoxTab
        {
            TabName = "Vendor Taxonomy",
            VisibleIndex = target.Tabs.Count == 0 ? 1 : target.Tabs.Max(t => t.VisibleIndex) + 1,
        };
        foreach (AssessmentTaxonomyLevel field in fields)
            tab.AddSelectionBoxTabField(new MainTableField(field.CodeField));
        target.Tabs.Add(tab);
        // Both the current view and the active view name are set so they agree on the view just
        // changed.
        viewManagerViewModel.CurrentSelectionBoxView = target;
        viewManagerViewModel.ActiveSelectionBoxViewName = target.ViewName;
        logger.LogInformation("Store assessment: added selection boxes {Fields} to view '{View}'",
            string.Join(", ", fields.Select(f => f.CodeField)), target.ViewName);
    }

    /// <summary>
    /// The store assessment, written in one go with one strategy-name allocation and one backup at the
    /// end. <paramref name="baseOnly"/> keeps only step 1; <paramref name="packSizeSuspects"/> adds one
    /// "Possible Selling-Unit Issues" custom group per store. <paramref name="profile"/> selects the
    /// program. A field the selection boxes don't provide and the taxonomy can't add is named and nothing
    /// is created.
    /// </summary>
    public async Task<Result<string>> CreateAssessmentStrategyAsync(CyrevoPlan plan,
        IReadOnlyList<CyrevoPackSizeSuspect> packSizeSuspects, string assessmentJson, bool baseOnly,
        StoreAssessmentProfile? profile = null)
    {
        profile ??= StoreAssessmentProfile.ObriTo;
        try
        {
            // baseOnly assumes plan.Steps has at least one entry; an empty plan throws here and
            // the catch reports it as a failure.
            List<CyrevoStep> steps = baseOnly ? [plan.Steps[0]] : [.. plan.Steps];
            CyrevoPlan assessment = plan with { Steps = steps };

            IReadOnlyList<AssessmentTaxonomyLevel> toAdd = SelectionFieldsToAdd(assessment, profile);
            // A field that a taxonomy tab will add no longer counts as missing; only what is left
            // over blocks creation.
            List<string> missing = [.. MissingSelectionFields(assessment).Where(f => !toAdd.Any(t => t.CodeField.Equals(f, StringComparison.OrdinalIgnoreCase)))];
            if (missing.Count > 0)
                return Result<string>.Failure("Add " + string.Join(" and ", missing) + " to your selection boxes (View Manager) so these steps can load, or create the base step only.");

            var rules = steps.Select(s => (Name: s.Name, Rule: s.RuleText)).ToList();
            // Store numbers are trimmed and grouped case-insensitively, so " 12" and "12" share
            // one group; ordinal ordering fixes the step number each store's group gets.
            var byStore = packSizeSuspects.GroupBy(s => s.Store.Trim(), StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            // The per-store selling-unit rules are checked together with the steps, so a single
            // mismatch stops the run before the selection boxes or the database change.
            string? problem = CheckRules(rules.Concat(byStore.Select(g => ("Possible Selling-Unit Issues",
                ObriToAssessmentRuleText.SellingUnitGroup(g.Key)))));
            if (problem is not null) return Result<string>.Failure(problem);

            await pricingStrategyService.EnsureInitializedAsync();
            AddSelectionBoxes(toAdd);

            string baseName = ObriToStrategyNames.Assessment(plan, baseOnly, DateTime.Today, profile);
            string name = baseName;
            // The first free name wins: the base name, then "(2)" up to "(99)"; past that the run
            // fails instead of looping without end.
            for (int n = 2; await pricingStrategyService.StrategyExistsAsync(name); n++)
            {
                if (n > 99)
                    return Result<string>.Failure("Too many strategies named '" + baseName + "'. Rename or delete some first.");
                name = $"{baseName} ({n})";
            }

            // Each store's custom group and its SKUs land first, so the strategy's step rows can point at
            // the group id.
            int step = 1;
            // Group step numbers start at 1 and rise by one per store, independent of the
            // strategy's own step numbering.
            foreach (var store in byStore)
            {
                int groupId = await databaseService.QueryFirstAsync<int>(
                    "INSERT INTO [CustomGroups] ([StrategyName], [GroupName], [StoreNumber], [Active], [Description], [RuleText], [StepNumber]) " +
                    "VALUES (@Strategy, @GroupName, 'ALL', 1, @Description, @RuleText, @Step); SELECT CAST(SCOPE_IDENTITY() AS int);",
                    new
                    {
                        Strategy = name,
                        GroupName = ObriToAssessmentRuleText.SellingUnitGroupName(store.Key, byStore.Count > 1),
                        Description = "Under half or over double the suggested retail",
                        RuleText = ObriToAssessmentRuleText.SellingUnitGroup(store.Key),
                        Step = step++,
                    }, commandTimeout: 600);
                // Duplicate SKUs are dropped case-insensitively, and the NOT EXISTS guard also
                // skips a SKU already in the group. SKU and description are cut to 25 and 100
                // characters.
                foreach (var item in store.DistinctBy(s => s.Sku, StringComparer.OrdinalIgnoreCase))
                    await databaseService.ExecuteAsync(
                        "INSERT INTO [CustomGroupSkus] ([GroupID], [SKU], [Description]) " +
                        "SELECT @GroupId, @Sku, @Description WHERE NOT EXISTS (SELECT 1 FROM [CustomGroupSkus] WHERE [GroupID] = @GroupId AND [SKU] = @Sku)",
                        new { GroupId = groupId, Sku = Truncate(item.Sku, 25), Description = Truncate($"{item.Description ?? "(no description)"} - {item.CurrentPrice:C2} vs suggested {item.SuggestedRetail:C2}", 100) },
                        commandTimeout: 300);
            }

            // The assessment artifacts join under the same strategy name.
            await databaseService.ExecuteAsync(
                "INSERT INTO GlobalFileConfig (Section, Name, [Key], Value) VALUES (@Section, @Name, 'ASSESSMENT', @Value)",
                new { Section = profile.SnapshotSection, Name = name, Value = assessmentJson }, commandTimeout: 300);
            // The strategy rows are written only after the groups and the assessment snapshot
            // exist; a failure partway leaves the earlier rows in place, because nothing here runs
            // in one transaction.
            await WriteStrategyAsync(name, rules);
            autoStrategyBackupService.TriggerBackup("store-assessment");
            logger.LogInformation("Created store assessment strategy '{Name}': {Steps} steps, {Items} possible selling-unit issues in {Groups} custom group(s)",
                name, rules.Count, packSizeSuspects.Count, byStore.Count);
            return Result<string>.Success(name);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed creating the ObriTo assessment strategy");
            return Result<string>.Failure(ex);
        }
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so the cut can fall inside a surrogate pair.
    /// </summary>
    private static string Truncate(string value, int length) => value.Length <= length ? value : value[..length];

    /// <summary>
    /// The single-step program strategy for a level, named ObriToStrategy.DisplayName(level). Refuses
    /// if a strategy of that name exists, and on any RuleText round-trip mismatch.
    /// </summary>
    public async Task<Result<string>> CreateAsync(ObriToProgramLevel level)
    {
        string name = ObriToStrategy.DisplayName(level);
        try
        {
            await pricingStrategyService.EnsureInitializedAsync();
            // Unlike the assessment, no numbered suffix is tried; an existing name is refused
            // outright.
            if (await pricingStrategyService.StrategyExistsAsync(name))
                return Result<string>.Failure("A strategy named '" + name + "' already exists.");

            string ruleText = ObriToStrategy.RuleText(level);
            string? problem = CheckRules([(name, ruleText)]);
            if (problem is not null) return Result<string>.Failure(problem);

            await WriteStrategyAsync(name, [(name, ruleText)]);
            autoStrategyBackupService.TriggerBackup("obrito-strategy");
            logger.LogInformation("Created ObriTo strategy '{Name}' ({Rule})", name, ruleText);
            return Result<string>.Success(name);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed creating ObriTo strategy '{Name}'", name);
            return Result<string>.Failure(ex);
        }
    }

    /// <summary>
    /// Round-trip each step's RuleText through the instruction-set factory and require an equivalent
    /// read-back. Returns the problem, or null if every rule survives.
    /// </summary>
    private string? CheckRules(IEnumerable<(string Name, string Rule)> steps)
    {
        foreach (var (Name, Rule) in steps)
        {
            string roundTripped = instructionSetFactory(Rule).GetRuleText();
            // The comparison is by equivalence, not exact string equality, so read-backs that
            // differ only in ways RuleTextEquivalence accepts still pass.
            if (!RuleTextEquivalence.AreEquivalent(Rule, roundTripped))
            {
                logger.LogError("ObriTo strategy step '{Step}' reads back differently: wrote {Rule}, read {RoundTripped}", Name, Rule, roundTripped);
                return $"Step '{Name}' could not be written: the step editor reads it back differently.";
            }
        }
        return null;
    }

    /// <summary>
    /// Writes the placeholder row, one row per step and the Custom Groups / Sku Level Exceptions rows with
    /// ACTIVE~TRUE, then registers the strategy.
    /// </summary>
    private async Task WriteStrategyAsync(string name, IEnumerable<(string Name, string Rule)> steps)
    {
        // The placeholder row comes first, then the steps in the given order, then both grid rows,
        // and registration last so the strategy is registered only once all its rows exist.
        await databaseService.InsertAsync(new GlobalFileConfig { Section = "STRATEGIES", Name = name, Key = "PLACEHOLDER", Value = "Added as part of new Strategy " + name });
        foreach (var (stepName, rule) in steps)
            await databaseService.InsertAsync(new GlobalFileConfig { Section = "STRATEGIES", Name = name, Key = stepName, Value = rule });
        foreach (string grid in new[] { "Custom Groups", "Sku Level Exceptions" })
            await databaseService.InsertAsync(new GlobalFileConfig { Section = "STRATEGIES", Name = name, Key = grid, Value = $"ACTION{grid}~{grid}|ACTIVE~TRUE" });

        await pricingStrategyService.RegisterInstalledStrategyAsync(name);
    }
}
