namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// ObriTo's strategy column is limited to 50 characters. The win "step"
/// names carry the canonical variation data (which levers)
/// they distinguish, so the store proposal's worth gate and aggregate reporting
/// keep their key while the name stays inside the limit.
/// </summary>
public static class ObriToStrategyNames
    {
    /// <summary>
    /// The whole assessment name, level and date included, must fit within this many characters.
    /// </summary>
    public const int MaxLength = 50;

    public const string ProgramLevelLabel = "Program Level";

    /// <summary>
    /// Budget for the joined taxonomy names in a step; a single name longer than this is cut to it.
    /// </summary>
    private const int StepNamesRoom = 48;

    /// <summary>
    /// Held back from the assessment name so a later suffix still fits within MaxLength.
    /// </summary>
    private const int SuffixRoom = 5;

    public static string Level(CyrevoCandidate level, StoreAssessmentProfile? profile = null)
        {
        // The level label is derived from the acting profile, never
        // from CyrevoCandidate's enum-ordinal switch, so a low-first ladder
        // labels its own levels from the LOW side.
        profile ??= StoreAssessmentProfile.ObriTo;
        return profile.Has(level) ? profile.Level(level).StrategyLabel : profile.StrategyPrefix;
        }

    public static string PlanLabel(string planName, bool programLevelOnly)
        {
        // A lone plan is the program unchanged - "All Keep" reads wrong for it the
        // same as for a one-step program, and the store never sees the plan's
        // name.
        if (programLevelOnly)
            return ProgramLevelLabel;
        return planName switch
            {
            "Fewest changes" => "Fewest Changes",
            "Program as it stands" => ProgramLevelLabel,
            "Hold margin" => "Hold Margin",
            "Margin +1 point" => "Margin +1 Pt",
            "Margin +2 points" => "Margin +2 Pts",
            "Best value per change" => "Best Value",
            "Blind items work harder" => "Blind Items Up",
            "Most margin within awareness limits" => "Max Margin",
            _ when StoreAssessmentProfile.All.SelectMany(p => p.Levels).Any(l => planName
                .StartsWith(l.Name, StringComparison.OrdinalIgnoreCase)) => ProgramLevelLabel,
            _ => planName
            };
        }

    /// <summary>the earned/cash assessment name: strategy, logic, run date.</summary>
    public static string Assessment(CyrevoPlan plan, bool programLevelOnly, DateTime date,
        StoreAssessmentProfile? profile = null)
        {
        // A plan of one step or none is the program unchanged, so it takes the program-level label
        // too.
        var label = PlanLabel(plan.Name, programLevelOnly || plan.Steps.Count <= 1);
        // Skipped when the label already mentions decreases, so the wording never repeats.
        if (plan.NoDecreases && !label.Contains("Decrease", StringComparison.OrdinalIgnoreCase))
            label += " No Decreases";
        // Only the label is cut; level and date always survive whole.
        return Fit(Level(plan.BaseLevel, profile), label, date.ToString("yyyy-MM-dd"));
        }

    public static string ProgramLevel(CyrevoCandidate level, StoreAssessmentProfile? profile = null)
        => Level(level, profile) + " " + ProgramLevelLabel;

    /// <summary>
    /// The contract's one-word-family tier name for a variation lever:
    /// "Keep", the top level's step label with its uplift, or the
    /// candidate's step label; a no-decrease lever other than Keep
    /// takes an " ND" suffix.
    /// </summary>
    public static string Lever(CyrevoLeverChoice choice, StoreAssessmentProfile? profile = null)
        {
        profile ??= StoreAssessmentProfile.ObriTo;
        var uplift = CyrevoLevers.UpliftPercent(choice.Lever);
        // An uplift of 0.05 reads as "+5%" after the top level's step label.
        var label = choice.Lever == CyrevoLever.KeepCurrent ? "Keep"
            : uplift > 0m ? $"{profile.Level(profile.TopLevel).StepLabel}+{uplift * 100:0}%"
            : profile.Level(CyrevoLevers.Candidate(choice.Lever, profile.DefaultBase)).StepLabel;
        // Keep never moves a price, so a no-decrease flag adds nothing to it.
        return choice.NoDecreases && choice.Lever != CyrevoLever.KeepCurrent ? label + " ND" : label;
        }

    /// <summary>
    /// The contract's public wording for the committed expression the strategy
    /// name carries: every item gets the candidate, with the optional
    /// leave-sensitive overlay naming the profile's sensitive codes.
    /// </summary>
    public static string BaseStep(CyrevoCandidate level, bool noDecreases, bool leaveSensitive,
        StoreAssessmentProfile? profile = null)
        => Lever(new CyrevoLeverChoice(CyrevoLevers.FromCandidate(level), noDecreases), profile)
            + " All" + (leaveSensitive ? " but " + (profile ?? StoreAssessmentProfile.ObriTo).SensitiveCodes : string.Empty);

    /// <summary>
    /// One proposal step: the contract lever for its up/down/hold, then the
    /// awareness codes and the low-price split it qualifies on, then the
    /// taxonomy names at its depth - last, so the truncation cuts where the
    /// signal ended. Long names ride as many as fit with "+n".
    /// </summary>
    public static string Step(CyrevoLeverChoice choice, IEnumerable<char> awareness,
        bool? lowPrice, int depth, IReadOnlyList<string> names, string? parent,
        StoreAssessmentProfile? profile = null)
        {
        profile ??= StoreAssessmentProfile.ObriTo;
        var parts = new List<string> { Lever(choice, profile) };
        // Duplicate awareness codes collapse and sort, so the same set always yields the same
        // text.
        var aw = string.Join(",", awareness.Distinct().Order());
        if (aw.Length > 0)
            parts.Add(aw);
        if (lowPrice is { } low)
            parts.Add(low ? $"<{10.00m:C0}" : $"{10.00m:C0}+");
        // A depth outside the profile's taxonomy, or an empty name list, adds no names at all.
        if (depth > 0 && depth <= profile.Taxonomy.Count && names.Count > 0)
            {
            var shown = new List<string>();
            var room = 0;
            foreach (var n in names)
                {
                var full = parent == null ? n : n + " (" + parent + ")";
                // The first name is always shown; each later one must fit with its ", " separator
                // counted as 2.
                if (shown.Count > 0 && room + full.Length + 2 > StepNamesRoom) break;
                // Room still counts the full length, so a cut first name leaves no room for
                // another.
                shown.Add(full.Length > StepNamesRoom ? full[..StepNamesRoom].TrimEnd() : full);
                room += full.Length + 2;
                }
            // With 5 names and 2 shown, this appends " +3".
            var rest = names.Count > shown.Count ? $" +{names.Count - shown.Count}" : string.Empty;
            parts.Add(profile.Taxonomy[depth - 1].Letter + ": " + string.Join(", ", shown) + rest);
            }
        return string.Join(" ", parts);
        }

    /// <summary>Categories re-port descendants, so a parent and its child can tie.
    /// The first keeps its name; ties take a space-hash suffix.</summary>
    public static IReadOnlyList<string> Unique(IEnumerable<string> names)
        {
        var repeats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var name in names)
            {
            // Counting is case-insensitive, so "Paint" then "PAINT" gives "Paint" and "PAINT #2".
            var n = repeats.TryGetValue(name, out var c) ? c + 1 : 1;
            repeats[name] = n;
            result.Add(n == 1 ? name : $"{name} #{n}");
            }
        return result;
        }

    private static string Fit(string level, string label, string date)
        {
        // The 2 is the two joining spaces; with a 10-character level and a 10-character date, room
        // is 50 - 5 - 10 - 10 - 2 = 23.
        var room = MaxLength - SuffixRoom - level.Length - date.Length - 2;
        // A negative room, from a long level, clamps to an empty label rather than throwing.
        var text = label.Length <= room ? label : label[..Math.Max(0, room)].TrimEnd();
        return $"{level} {text} {date}";
        }
    }
