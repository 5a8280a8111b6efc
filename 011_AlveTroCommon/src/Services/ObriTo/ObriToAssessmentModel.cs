#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Services.ObriTo;

/// <summary>The engine, in three pieces: <see cref="Build"/> the taxonomy tree, <see
/// cref="Trace"/> the frontier from the fewest price changes to the most gross profit through it,
/// and <see cref="Evaluate"/> any choice against the cells.  The engine's own constants,
/// constructors and internal projections are internal; the public constants are only the display
/// names of the fixed strategies.
/// Groups are the engine's nodes: the stocked portion of an awareness group and price band at a
/// depth of the taxonomy.</summary>

public static class ObriToAssessmentModel
{
    public const string FewestChanges = "Fewest changes";
    public const string ProgramAsIs = "Program as it stands";
    public const string HoldMargin = "Hold margin";
    public const string MarginPlusOne = "Margin +1 point";
    public const string MarginPlusTwo = "Margin +2 points";
    public const string BestValue = "Best value per change";
    public const string BlindWorkHarder = "Blind items work harder";
    public const string Maximum = "Most margin within awareness limits";

    const char KeySeparator = '\x1F';
    const decimal ChangesOnly = 1_000_000m;

    internal sealed class Node
    {
        public required int Index { get; init; }          // position in Nodes; never reassigned
        public required CyrevoAwarenessGroup Group { get; init; }
        public required bool LowPrice { get; init; }
        public required int Depth { get; init; }
        public required string Code { get; init; }
        public Node? Parent { get; set; }
        public string[] Path { get; init; } = [];          // taxonomy code at each depth, root-level first
        public CyrevoCell Territory { get; } = new();        // the cells this node owns directly
        public List<CyrevoLeverChoice> Choices { get; } = [];
        public int SellingItems { get; set; }             // selling items holding this code at this depth, any branch
    }

    internal sealed record Entry(CyrevoCellKey Key, CyrevoCell Cell, Node? Owner);

    internal sealed class Model
    {
        public required List<Node> Nodes { get; init; }                // index == creation order
        public required List<Entry> Entries { get; init; }             // every cell, in engine order
        public required CyrevoCell Org { get; init; }
        public required CyrevoCandidate BaseLevel { get; init; }
        public StoreAssessmentProfile Profile { get; init; } = StoreAssessmentProfile.ObriTo;
        public required CyrevoOptions Options { get; init; }
        public required Func<Node, NodeSelector> Select { get; set; }  // selecting fields of a node, for PDFs

        public CyrevoLeverChoice Inherited(CyrevoAwarenessGroup group) =>
            Options.LeaveSensitiveAtCurrent && group == CyrevoAwarenessGroup.Sensitive
                ? new CyrevoLeverChoice(CyrevoLever.KeepCurrent, false)
                : new CyrevoLeverChoice(CyrevoLevers.FromCandidate(BaseLevel),
                                     Options.NoDecreases);
    }

    /// <summary>Builds the taxonomy tree: every assigned, stocked cell hangs under its group-level
    /// node and under each deeper code that has enough evidence; other cells are kept without an
    /// owner so the sums still cover them.</summary>
    internal static Model Build(IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> cells, CyrevoCell org, CyrevoCandidate baseLevel,
                                CyrevoOptions options, StoreAssessmentProfile? profile = null)
    {
        profile ??= StoreAssessmentProfile.ObriTo;
        var depths = profile.Taxonomy.Count;
        var evidence = new Dictionary<(CyrevoAwarenessGroup, bool, int, string), (int Items, decimal Units)>();
        foreach (var (key, cell) in cells)
        {
            var group = profile.Group(key.Awareness);
            if (group == CyrevoAwarenessGroup.Unassigned) continue;
            for (var depth = 1; depth <= depths; depth++)
            {
                var code = key.Code(depth);
                // An empty code at a depth contributes no evidence and gets no node at that depth.
                if (code.Length == 0) continue;
                var evidenceKey = (group, key.LowPrice, depth, code);
                // A missing key leaves sofar at its default (0, 0), so the first cell for a code
                // starts the totals.
                evidence.TryGetValue(evidenceKey, out var sofar);
                evidence[evidenceKey] = (sofar.Items + cell.SellingItems, sofar.Units + cell.VendorUnits);
            }
        }

        var nodes = new Dictionary<(CyrevoAwarenessGroup, bool, int, string), Node>();
        var ordered = new List<Node>();
        var entries = new List<Entry>();
        // Cells are taken in a fixed ordinal order, so node indexes and entry order come out the
        // same on every build of the same data; saved Choice and Active arrays depend on that.
        foreach (var (key, cell) in cells.OrderBy(kv => kv.Key.Store, StringComparer.Ordinal)
                                         .ThenBy(kv => kv.Key.Dept, StringComparer.Ordinal)
                                         .ThenBy(kv => kv.Key.Category, StringComparer.Ordinal)
                                         .ThenBy(kv => kv.Key.SubCategory, StringComparer.Ordinal)
                                         .ThenBy(kv => kv.Key.ProductGroup, StringComparer.Ordinal)
                                         .ThenBy(kv => kv.Key.Awareness)
                                         .ThenBy(kv => kv.Key.LowPrice))
        {
            var group = profile.Group(key.Awareness);
            // Unassigned cells and cells with no vendor items are still entries, so totals include
            // them, but they have no owner and always take the inherited level.
            if (group == CyrevoAwarenessGroup.Unassigned || cell.VendorItems == 0)
            {
                entries.Add(new Entry(key, cell, null));
                continue;
            }

            // The depth-0 node for the group and price band always exists for an owned cell;
            // deeper nodes hang under it only when their code is material.
            var owner = NodeFor(group, key.LowPrice, 0, string.Empty, key);
            for (var depth = 1; depth <= depths; depth++)
            {
                var code = key.Code(depth);
                // An immaterial depth is skipped, not a stop: a deeper material code attaches to
                // the nearest material ancestor above it.
                if (code.Length > 0 && Material((group, key.LowPrice, depth, code), evidence))
                {
                    var node = NodeFor(group, key.LowPrice, depth, code, key);
                    // The first cell to reach a node sets its parent; later cells reaching the
                    // same node do not re-parent it.
                    node.Parent ??= owner;
                    owner = node;
                }
            }
            // A cell is added only to its deepest material node, not to every ancestor.
            owner.Territory.Add(cell);
            entries.Add(new Entry(key, cell, owner));
        }

        foreach (var node in ordered)
        {
            // Depth-0 nodes never have an evidence key, since evidence starts at depth 1, so their
            // count is summed from the owned entries instead.
            if (evidence.TryGetValue((node.Group, node.LowPrice, node.Depth, node.Code), out var found))
                node.SellingItems = found.Items;
            else if (node.Depth == 0)
                node.SellingItems = entries
                    .Where(x => x.Owner is not null && x.Owner.Group == node.Group && x.Owner.LowPrice == node.LowPrice)
                    .Sum(x => x.Cell.SellingItems);
        }

        return new Model
        {
            Nodes = ordered,
            Entries = entries,
            Org = org,
            BaseLevel = baseLevel,
            Options = options,
            Profile = profile,
            Select = n => NodeSelector.ByCode(n, profile)
        };

        Node NodeFor(CyrevoAwarenessGroup group, bool low, int depth, string code, CyrevoCellKey key)
        {
            var nodeKey = (group, low, depth, code);
            if (nodes.TryGetValue(nodeKey, out var node)) return node;
            node = new Node
            {
                Index = ordered.Count,
                Group = group,
                LowPrice = low,
                Depth = depth,
                Code = code,
                Path = Enumerable.Range(1, depth).Select(d => key.Code(d)).ToArray()
            };
            foreach (var lever in CyrevoLevers.Allowed(group, low, baseLevel, profile))
            {
                // With sensitive items left at current, a sensitive node is offered only
                // KeepCurrent.
                if (options.LeaveSensitiveAtCurrent && group == CyrevoAwarenessGroup.Sensitive &&
                    lever != CyrevoLever.KeepCurrent) continue;
                if (lever == CyrevoLever.KeepCurrent)
                {
                    node.Choices.Add(new CyrevoLeverChoice(lever, false));
                }
                else
                {
                    // Every lever other than KeepCurrent is offered without decreases, and also
                    // with decreases unless the options forbid them; that can give one, two or
                    // three choices per lever.
                    node.Choices.Add(new CyrevoLeverChoice(lever, true));
                    if (!options.NoDecreases) node.Choices.Add(new CyrevoLeverChoice(lever, false));
                }
            }
            // The index is fixed at creation and matches the node's position in ordered.
            nodes[nodeKey] = node;
            ordered.Add(node);
            return node;
        }
    }

    /// <summary>The two numbers every choice is ranked on: the price changes it makes and the
    /// gross profit after it.</summary>
    internal readonly record struct Score(int Changes, decimal GrossProfit);

    internal static Score ScoreOf(CyrevoProjectionSums p) => new(p.IncreaseItems + p.DecreaseItems,
                                                              p.GrossProfitAfter);

    internal static CyrevoOutcome Evaluate(Model model, IReadOnlyList<CyrevoLeverChoice> choice,
                                        IReadOnlyList<bool> active)
    {
        var total = new CyrevoProjectionSums();
        var increase = 0m;
        var sensitive = 0m;
        // Each cell takes the choice of its nearest active ancestor-or-self, or the group's
        // inherited level when none is active.
        foreach (var (key, cell, owner) in model.Entries)   // engine order, so every evaluation adds the rows alike
        {
            var effective = Effective(model, new Entry(key, cell, owner), choice, active);
            var row = cell.Lever(effective);
            total.Add(row);
            // Only sensitive and comparable cells feed the increase share passed to the outcome.
            if (model.Profile.IsSensitiveOrComparable(key.Awareness))
            {
                increase += row.IncreaseUnits;
                sensitive += cell.VendorUnits;
            }
        }
        return ObriToAssessmentAnalyzer.Outcome(total, model.Org, increase, sensitive);
    }

    static CyrevoLeverChoice Effective(Model model, Entry entry, IReadOnlyList<CyrevoLeverChoice> choice,
                                    IReadOnlyList<bool> active)
    {
        // The walk starts at the owner itself, so an active owner wins over its ancestors.
        for (var node = entry.Owner; node is not null; node = node.Parent)
            if (active[node.Index]) return choice[node.Index];
        return model.Inherited(model.Profile.Group(entry.Key.Awareness));
    }

    static CyrevoLeverChoice InheritedBy(Model model, Node node, IReadOnlyList<CyrevoLeverChoice> choice,
                                      IReadOnlyList<bool> active)
    {
        // Unlike Effective, this starts at the parent: it gives what the node would get if it were
        // inactive.
        for (var ancestor = node.Parent; ancestor is not null; ancestor = ancestor.Parent)
            if (active[ancestor.Index]) return choice[ancestor.Index];
        return model.Inherited(node.Group);
    }

    /// <summary>One lever change of a node along the frontier, with its rate: the gross profit
    /// it adds per extra price change.</summary>
    internal readonly record struct Move(decimal Rate, int Node, CyrevoLeverChoice To);

    /// <summary>Every node starts at the level that changes the fewest prices over its own cells
    /// (the most gross profit on a tie). The moves follow in order of falling rate, ties in the
    /// order they were found; the points are the outcome before any move and after each one.</summary>
    internal sealed record Frontier(CyrevoLeverChoice[] Start, IReadOnlyList<Move> Moves,
                                    IReadOnlyList<CyrevoFrontierPoint> Points);

    /// <summary>From each node's fewest-changes level, repeatedly takes the level with the steepest
    /// gain in gross profit per extra price change (fewer changes on a tie), then orders all moves
    /// by rate and records the running outcome after each.</summary>
    internal static Frontier Trace(Model model)
    {
        var start = new CyrevoLeverChoice[model.Nodes.Count];
        var found = new List<Move>();
        foreach (var node in model.Nodes)
        {
            var levels = node.Choices.Select(c => (Choice: c, Score: ScoreOf(node.Territory.Lever(c)))).ToList();
            // Fewest changes first, most gross profit on a tie; the walk below then climbs only
            // from this starting score.
            var (first, at) = levels.OrderBy(o => o.Score.Changes).ThenByDescending(o => o.Score.GrossProfit).First();
            start[node.Index] = first;
            while (true)
            {
                (CyrevoLeverChoice Choice, Score Score)? best = null;
                var bestRate = 0m;
                foreach (var level in levels)
                {
                    // A level is a candidate only if it makes strictly more changes and earns
                    // strictly more gross profit than the current position, so the divisor below
                    // is never zero and every rate is positive.
                    if (level.Score.Changes <= at.Changes || level.Score.GrossProfit <= at.GrossProfit) continue;
                    var rate = (level.Score.GrossProfit - at.GrossProfit) / (level.Score.Changes - at.Changes);
                    // Keeps the current best unless this rate is higher, or equal with fewer
                    // changes; on a full tie the level found first stays.
                    if (best is { } current && !(rate > bestRate) &&
                        !(rate == bestRate && level.Score.Changes < current.Score.Changes)) continue;
                    best = level;
                    bestRate = rate;
                }
                // No level beats the current position on both counts, so this node's climb ends
                // here.
                if (best is not { } next) break;
                found.Add(new Move(bestRate, node.Index, next.Choice));
                at = next.Score;
            }
        }

        // The original discovery index is kept as a secondary key so equal rates stay in the order
        // found, across nodes as well as within one.
        var moves = found.Select((m, i) => (Move: m, Order: i))
            .OrderByDescending(x => x.Move.Rate)
            .ThenBy(x => x.Order)
            .Select(x => x.Move)
            .ToList();
        // Every node is active while tracing, so each cell takes the choice of its own owner.
        var all = model.Nodes.Select(_ => true).ToArray();
        var choices = start.ToArray();
        var outcome = Evaluate(model, choices, all);
        var changes = outcome.PriceChanges;
        var gross = outcome.GrossProfitAfter;
        var sales = outcome.SalesAfter;
        var points = new List<CyrevoFrontierPoint> { new(changes, outcome.MarginAfter, gross, 0m) };
        foreach (var move in moves)
        {
            // Each move touches only one node's own territory, so the running totals are adjusted
            // by that territory's difference rather than re-evaluating every cell.
            var territory = model.Nodes[move.Node].Territory;
            var before = territory.Lever(choices[move.Node]);
            var after = territory.Lever(move.To);
            changes += after.IncreaseItems + after.DecreaseItems - before.IncreaseItems - before.DecreaseItems;
            gross += after.GrossProfitAfter - before.GrossProfitAfter;
            sales += after.SalesAfter - before.SalesAfter;
            choices[move.Node] = move.To;
            // With zero sales after the move the margin is reported as 0 rather than dividing by
            // zero.
            points.Add(new CyrevoFrontierPoint(changes, sales != 0m ? gross / sales : 0m, gross, move.Rate));
        }
        return new Frontier(start, moves, points);
    }

    /// <param name="Lambda">The price of one price change in gross dollars, used when steps are
    /// merged to fit the list.  <see cref="ChangesOnly"/> ranks on changes alone.</param>
    internal sealed record Candidate(string Name, string Description,
                                     CyrevoLeverChoice[] Choice, decimal Lambda)
    {
        public decimal? MarginTarget { get; init; }   // the sitting margin this choice must reach
        public int Point { get; init; }               // the frontier point this choice was read from
    }

    static decimal LambdaAt(IReadOnlyList<CyrevoFrontierPoint> points, int k) =>
        k == 0 ? ChangesOnly : points[k].GrossProfitPerChange;

    static Candidate At(Frontier frontier, int k, string name, string description,
                        IReadOnlyList<CyrevoFrontierPoint> points) =>
        new(name, description, ChoicesAt(frontier, k), LambdaAt(points, k)) { Point = k };

    static int? FirstPointMeeting(IReadOnlyList<CyrevoFrontierPoint> points, decimal margin, int last)
    {
        // Points are scanned from the start, so the first match is the one with the fewest
        // changes.
        for (var k = 0; k <= last; k++)
            if (points[k].MarginAfter >= margin) return k;
        return null;
    }

    /// <summary>A taxonomy code gets its own node only on enough evidence: at least 25 selling
    /// items and 250 vendor units for its group, price band, depth and code.</summary>
    static bool Material((CyrevoAwarenessGroup Group, bool LowPrice, int Depth, string Code) key,
                         Dictionary<(CyrevoAwarenessGroup, bool, int, string), (int Items, decimal Units)> evidence) =>
        evidence.TryGetValue(key, out var e) && e.Items >= 25 && e.Units >= 250m;

    public static (IReadOnlyList<CyrevoOpportunity> Opportunities, IReadOnlyList<CyrevoFrontierPoint> Frontier)
        Run(IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> cells, CyrevoCell org, CyrevoCandidate baseLevel,
            CyrevoOptions options, IReadOnlyDictionary<string, string>? names = null,
            StoreAssessmentProfile? profile = null)
    {
        var model = Build(cells, org, baseLevel, options, profile);
        // With no nodes there is nothing to trace, so both lists come back empty.
        if (model.Nodes.Count == 0)
            return (Array.Empty<CyrevoOpportunity>(), Array.Empty<CyrevoFrontierPoint>());
        model.Select = NodeSelector.ByDescription(cells.Keys, names ?? new Dictionary<string, string>(), model.Profile);
        var frontier = Trace(model);
        var points = frontier.Points;
        var last = points.Count - 1;
        // The increase and sensitive totals here are placeholders for a call that reads only the
        // margin before.
        var marginBefore = ObriToAssessmentAnalyzer.Outcome(org.Current, org,
                                                               0m, 1m).MarginBefore;

        var candidates = new List<Candidate>
        {
            At(frontier, 0, FewestChanges,
               "Every group of items on the program level that changes the fewest prices.", points),
            new(ProgramAsIs,
                "Everything on " + CyrevoCandidates.DisplayName(model.BaseLevel, model.Profile) +
                ": the program with no adjustments.",
                model.Nodes.Select(n => model.Inherited(n.Group)).ToArray(), ChangesOnly)
        };
        if (FirstPointMeeting(points, marginBefore, last) is { } hold)
            candidates.Add(At(frontier, hold, HoldMargin,
                "The fewest price changes that keep today's sitting margin.", points) with
                { MarginTarget = marginBefore });
        // Margins are fractions, so 0.01 is one point; for example 0.284 becomes a target of
        // 0.294.
        if (FirstPointMeeting(points, marginBefore + 0.01m, last) is { } plusOne)
            candidates.Add(At(frontier, plusOne, MarginPlusOne,
                "The fewest price changes that raise the sitting margin a point.", points) with
                { MarginTarget = marginBefore + 0.01m });
        if (FirstPointMeeting(points, marginBefore + 0.02m, last) is { } plusTwo)
            candidates.Add(At(frontier, plusTwo, MarginPlusTwo,
                "The fewest price changes that raise the sitting margin two points.", points) with
                { MarginTarget = marginBefore + 0.02m });
        if (Knee(points) is { } knee)
            candidates.Add(At(frontier, knee, BestValue,
                "Where each further price change starts earning noticeably less.", points));
        var blind = frontier.Start.ToArray();
        var deepest = frontier.Moves.Count;
        // Blind nodes take their level after every move; all other nodes stay at their start
        // level.
        foreach (var node in model.Nodes.Where(n => n.Group == CyrevoAwarenessGroup.Blind))
            blind[node.Index] = ChoicesAt(frontier, deepest)[node.Index];
        candidates.Add(new(BlindWorkHarder,
            "Fewest changes, except low-awareness and commodity items go as high as their guardrails allow.",
            blind, 0m));
        candidates.Add(At(frontier, last, Maximum,
            "Every move that adds gross profit, within the awareness guardrails.", points));

        var opportunities = new List<CyrevoOpportunity>();
        var seen = new HashSet<(int Changes, decimal Gross)>();
        foreach (var c in candidates)
        {
            var opportunity = ToOpportunity(model, c, names);
            if (c.MarginTarget is { } target)
            {
                // Walk further along the frontier until the target margin is reached.
                var step = Math.Max(1, (last - c.Point) / 40);
                var k = c.Point;
                // Pruning and merging can lose margin relative to the frontier point, so the walk
                // advances until the target is met or the last point is reached.
                while (opportunity.Outcome.MarginAfter < target)
                {
                    k = Math.Min(last, k + step);
                    opportunity = ToOpportunity(model, At(frontier, k, c.Name, c.Description, points), names);
                    if (k == last) break;
                }
                // Even the whole frontier misses the target: drop the label rather than promise a
                // margin it can't deliver.
                if (opportunity.Outcome.MarginAfter < target) continue;
            }
            // A strategy that gives up sitting margin is dropped when the options say the margin
            // must not drop.
            if (options.MarginMustNotDrop && opportunity.Outcome.MarginAfter < opportunity.Outcome.MarginBefore)
                continue;
            // Two strategies with the same changes and the same gross profit rounded to whole
            // dollars count as duplicates; the earlier in the list is kept.
            if (!seen.Add((opportunity.Outcome.PriceChanges,
                           decimal.Round(opportunity.Outcome.GrossProfitAfter, 0)))) continue;
            opportunities.Add(opportunity);
        }

        // The frontier points are returned unchanged, whatever candidates were dropped.
        return (MarkClosestToGoals(opportunities, options), points);
    }

    /// <summary>The choices after the first <paramref name="moves"/> moves of
    /// <paramref name="frontier"/>.</summary>
    internal static CyrevoLeverChoice[] ChoicesAt(Frontier frontier, int moves)
    {
        var choices = frontier.Start.ToArray();
        for (var i = 0; i < moves; i++) choices[frontier.Moves[i].Node] = frontier.Moves[i].To;
        return choices;
    }

    /// <summary>Evaluates a saved opportunity's choice under what-if input — a different base level,
    /// options or matched data.  The stored <see cref="CyrevoOpportunity.Choice"/> is positional to
    /// <see cref="Model.Nodes"/>, so a saved list can be re-evaluated without redoing the frontier.
    /// Falls back to the stored outcome when the opportunity carries no choice or its choice no
    /// longer fits the nodes.</summary>
    internal static CyrevoOutcome EvaluateUnder(IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> cells,
        CyrevoCell org, CyrevoCandidate baseLevel, CyrevoOptions options, CyrevoOpportunity opportunity,
        StoreAssessmentProfile? profile = null)
    {
        var model = Build(cells, org, baseLevel, options, profile);
        var choice = opportunity.Choice;
        var active = opportunity.Active;
        // A saved choice is positional, so a node count that no longer matches means the tree
        // changed and the stored outcome is returned instead.
        if (choice is null || active is null || choice.Length != model.Nodes.Count) return opportunity.Outcome;
        return Evaluate(model, choice, active);
    }

    /// <summary>The point of diminishing returns along the frontier: the knee of the normalized
    /// curve, maximizing gp fraction minus changes fraction between the endpoints. Null on
    /// fewer than three points, when either endpoint is level, or when the curve never rises
    /// above the straight line; ties take the earliest point.</summary>
    internal static int? Knee(IReadOnlyList<CyrevoFrontierPoint> points)
    {
        if (points.Count < 3) return null;
        var first = points[0];
        var last = points[^1];
        var dChanges = last.PriceChanges - first.PriceChanges;
        var dGross = last.GrossProfitAfter - first.GrossProfitAfter;
        // Both endpoints must rise, or the normalized fractions below would divide by zero or lose
        // their meaning.
        if (dChanges <= 0 || dGross <= 0) return null;
        var best = 0;
        var bestRatio = 0m;
        for (var k = 1; k < points.Count - 1; k++)
        {
            // Each term is a fraction from 0 to 1 of the total rise; for example 60% of the gross
            // for 20% of the changes gives 0.4.
            var ratio = (points[k].GrossProfitAfter - first.GrossProfitAfter) / dGross -
                        (decimal)(points[k].PriceChanges - first.PriceChanges) / dChanges;
            // Only a strictly positive ratio counts, so a curve on or below the straight line
            // returns null.
            if (ratio > bestRatio) { bestRatio = ratio; best = k; }
        }
        return best > 0 ? best : null;
    }

    /// <summary>Flags the opportunity nearest the user's first objective (their order), and records
    /// its reasoning: "Why" names why it's the closest, "Result" restates the outcome honestly
    /// (the price-change count, the sitting margin now and after — never a silent margin change).</summary>
    internal static IReadOnlyList<CyrevoOpportunity> MarkClosestToGoals(List<CyrevoOpportunity> opportunities,
                                                                     CyrevoOptions options)
    {
        if (opportunities.Count == 0) return opportunities;
        // An empty objective order falls back to the default order.
        IReadOnlyList<CyrevoObjective> order = options.ObjectiveOrder.Count > 0 ? options.ObjectiveOrder : CyrevoOptions.DefaultOrder;
        CyrevoOpportunity? pick = null;
        var why = string.Empty;
        foreach (var objective in order)
        {
            switch (objective)
            {
                case CyrevoObjective.MinimizeChanges:
                    pick = ByName(FewestChanges);
                    why = "Your first goal is the fewest price changes.";
                    // When protecting margin comes right after, a fewest-changes pick that loses
                    // margin gives way to the fewest changes that keep it.
                    var mi = order.ToList().IndexOf(CyrevoObjective.MinimizeChanges);
                    if (pick is not null && pick.Outcome.MarginAfter < pick.Outcome.MarginBefore &&
                        mi + 1 < order.Count && order[mi + 1] == CyrevoObjective.ProtectMargin)
                    {
                        var protectedHold = FewestKeepingMargin();
                        if (protectedHold is not null)
                        {
                            pick = protectedHold;
                            why = "Your goals are the fewest price changes, then protecting margin: the fewest changes that keep today's sitting margin.";
                        }
                    }
                    break;
                case CyrevoObjective.ProtectMargin:
                    pick = FewestKeepingMargin();
                    why = "Your first goal is protecting margin: the fewest changes that keep today's sitting margin.";
                    break;
                case CyrevoObjective.ImproveMargin:
                    pick = ByName(BestValue) ?? ByName(Maximum);
                    why = "Your first goal is improving margin: the most margin before each further change earns noticeably less.";
                    break;
                case CyrevoObjective.StayCompetitive:
                    // Only strategies that keep the sitting margin qualify; the pick spends least on
                    // increases to sensitive and comparable items, then changes the fewest prices.
                    pick = opportunities
                        .Where(o => o.Outcome.MarginAfter >= o.Outcome.MarginBefore)
                        .OrderBy(o => o.Outcome.SensitiveIncreaseShare)
                        .ThenBy(o => o.Outcome.PriceChanges)
                        .FirstOrDefault();
                    why = "Your first goal is staying competitive: the fewest increases on price-sensitive and high-awareness items without losing margin.";
                    break;
            }
            // An objective whose pick is missing falls through to the next objective in the order.
            if (pick is not null) break;
        }

        // When no objective yields a pick, the first opportunity is flagged.
        pick ??= opportunities[0];
        var o = pick.Outcome;
        var result = $"{o.PriceChanges:N0} price changes; current sitting margin {o.MarginBefore:P1}, future sitting margin {o.MarginAfter:P1}.";
        var job = ByName(ProgramAsIs);
        // The comparison with the program is added only when the program strategy survived and is
        // not itself the pick.
        if (job is not null && job != pick)
            result = $"{o.PriceChanges:N0} price changes instead of {job.Outcome.PriceChanges:N0} for the program as it stands; current sitting margin {o.MarginBefore:P1}, future sitting margin {o.MarginAfter:P1} (the program: {job.Outcome.MarginAfter:P1}).";

        var stamped = new List<CyrevoOpportunity>();
        stamped.AddRange(opportunities.Select(x => x == pick
            ? x with { ClosestToGoals = true, Why = why + " " + result } : x));
        return stamped;

        CyrevoOpportunity? ByName(string name) =>
            opportunities.FirstOrDefault(o => o.Name == name);

        CyrevoOpportunity? FewestKeepingMargin() =>
            opportunities
                .Where(o => o.Outcome.MarginAfter >= o.Outcome.MarginBefore)
                .OrderBy(o => o.Outcome.PriceChanges)
                .ThenByDescending(o => o.Outcome.MarginAfter)
                .FirstOrDefault();
    }

    /// <summary>Turns a candidate into an opportunity: prunes and merges its nodes, keeps the list
    /// within 40 steps including the base, evaluates the result and lists its steps and
    /// decisions.</summary>
    static CyrevoOpportunity ToOpportunity(Model model, Candidate candidate,
                                        IReadOnlyDictionary<string, string>? names)
    {
        var choice = candidate.Choice;
        // Every node starts active; pruning and merging only ever turn nodes off.
        var active = Enumerable.Range(0, model.Nodes.Count).Select(_ => true).ToArray();
        Prune(model, choice, active);
        var merged = MergeImmaterial(model, choice, active);

        var steps = Steps(model, choice, active);
        // Past 40 steps with the base, the node whose own move loses least is folded into its
        // parent, one at a time.
        while (steps.Count + 1 > 40)
        {
            Node? victim = null;
            var victimLoss = 0m;
            foreach (var (node, covered) in Covered(model, active)
                                                .Where(kv => kv.Key.Depth > 0)
                                                .OrderBy(kv => kv.Key.Index))
            {
                // Candidates are visited by index, and only a strictly smaller loss replaces the
                // victim, so ties go to the earliest node.
                var loss = Loss(model, node, covered, choice, active, candidate.Lambda);
                if (victim is null || loss < victimLoss) { victim = node; victimLoss = loss; }
            }
            // With only depth-0 nodes left nothing can be folded, so the list may stay over 40.
            if (victim is null) break;
            active[victim.Index] = false;
            merged++;
            // Deactivating a node can make its children match their new inherited move, so pruning
            // runs again before the steps are rebuilt.
            Prune(model, choice, active);
            steps = Steps(model, choice, active);
        }
        var outcome = Evaluate(model, choice, active);
        var results = new List<CyrevoStep>(1 + steps.Count)
        {
            new(CyrevoStepKind.Base,
                ObriToStrategyNames.BaseStep(model.BaseLevel, model.Options.NoDecreases,
                                                model.Options.LeaveSensitiveAtCurrent, model.Profile),
                model.BaseLevel, Array.Empty<string>(),
                ObriToAssessmentRuleText.Base(model.BaseLevel, model.Options.NoDecreases,
                                                 model.Options.LeaveSensitiveAtCurrent,
                                                 model.Options.RoundingScheme, model.Profile))
        };
        results.AddRange(steps);
        var uniqueNames = ObriToStrategyNames.Unique(results.Select(s => s.Name));
        results = results.Select((s, i) => s with { Name = uniqueNames[i] }).ToList();
        var plan = new CyrevoPlan(candidate.Name, model.BaseLevel, steps.Count > 0,
                               model.Options.NoDecreases,
                               steps.Any(s => s.Lever is { } l && CyrevoLevers.UpliftPercent(l.Lever) > 0m),
                               results, outcome);
        return new CyrevoOpportunity(candidate.Name, candidate.Description, plan,
                                  Decisions(model, choice, active, names))
        {
            MergedDecisions = merged,
            Choice = choice.ToArray(),
            Active = active.ToArray()
        };
    }

    /// <summary>A taxonomy node whose nearest active ancestor already moves the same way: deactivating
    /// it changes no sales row (Effective inherits the ancestor's move either way). Nodes are scanned
    /// shallowest first, in one pass. The PDF's decision list and the step text are computed after,
    /// from the pruned flags, so neither mentions a removed node.</summary>
    internal static void Prune(Model model, IReadOnlyList<CyrevoLeverChoice> choice, bool[] active)
    {
        foreach (var node in model.Nodes.OrderBy(n => n.Depth).ThenBy(n => n.Index))
        {
            // Flags are changed during the pass, so a node's inherited move reflects ancestors
            // already pruned; shallowest first makes that a single sweep.
            if (active[node.Index] && choice[node.Index] == InheritedBy(model, node, choice, active))
                active[node.Index] = false;
        }
    }

    /// <summary>Merges immaterial nodes: an active node below the group level whose own move, next
    /// to its inherited move over everything it covers, saves fewer than 10 changes and earns less
    /// than $500 of gross profit is deactivated and counted. The deepest such node goes first, then
    /// the smallest difference, then the earliest node; loops until none is left.</summary>
    internal static int MergeImmaterial(Model model, IReadOnlyList<CyrevoLeverChoice> choice, bool[] active)
    {
        var merged = 0;
        while (true)
        {
            Node? best = null;
            var bestScore = 0m;
            foreach (var (node, covered) in Covered(model, active).Where(kv => kv.Key.Depth > 0))
            {
                var own = choice[node.Index];
                var inherited = InheritedBy(model, node, choice, active);
                var dChanges = 0;
                var dGross = 0m;
                foreach (var e in covered)
                {
                    var a = ScoreOf(e.Cell.Lever(own));
                    var b = ScoreOf(e.Cell.Lever(inherited));
                    dChanges += b.Changes - a.Changes;
                    dGross += a.GrossProfit - b.GrossProfit;
                }

                // Either saving 10 or more changes or earning $500 or more makes the node
                // material, so it stays.
                if (dChanges >= 10 || dGross >= 500m) continue;
                // Changes and dollars are put on one scale at $500 per change; for example 3
                // changes and $250 score 3.5.
                var score = Math.Abs(dChanges) + Math.Abs(dGross) / 500m;
                if (best is null || node.Depth > best.Depth ||
                    node.Depth == best.Depth && (score < bestScore || score == bestScore && node.Index < best.Index))
                {
                    best = node;
                    bestScore = score;
                }
            }

            if (best is null) return merged;
            active[best.Index] = false;
            merged++;
            // A merge alters what descendants inherit, so pruning runs again before the next
            // search.
            Prune(model, choice, active);
        }
    }

    /// <summary>What deactivating <paramref name="node"/> gives up: the gross profit its own move
    /// earns over what it covers beyond the inherited move, less <paramref name="lambda"/> for each
    /// extra price change it makes.</summary>
    static decimal Loss(Model model, Node node, List<Entry> covered, IReadOnlyList<CyrevoLeverChoice> choice,
                        bool[] active, decimal lambda)
    {
        var own = choice[node.Index];
        var inherited = InheritedBy(model, node, choice, active);
        var gains = 0m;
        foreach (var e in covered)
        {
            var a = ScoreOf(e.Cell.Lever(own));
            var b = ScoreOf(e.Cell.Lever(inherited));
            // A positive result is what merging would give up; lambda converts each extra change
            // into dollars.
            gains += a.GrossProfit - b.GrossProfit - lambda * (a.Changes - b.Changes);
        }
        return gains;
    }

    // Each entry belongs to its nearest ancestor-or-self that is still active; entries with no
    // active node are left out.
    static Dictionary<Node, List<Entry>> Covered(Model model, bool[] active)
    {
        var covered = new Dictionary<Node, List<Entry>>();
        foreach (var entry in model.Entries)
            for (var n = entry.Owner; n is not null; n = n.Parent)
                if (active[n.Index])
                {
                    // The break keeps each entry under only its nearest active node.
                    if (!covered.TryGetValue(n, out var list)) covered[n] = list = new();
                    list.Add(entry);
                    break;
                }

        return covered;
    }

    private sealed record StepKey(int Depth, CyrevoAwarenessGroup Group, bool? Band, CyrevoLeverChoice Choice,
                                  string Field, string Qualifier, string Values);

    internal static List<CyrevoStep> Steps(Model model, IReadOnlyList<CyrevoLeverChoice> choice, bool[] active)
    {
        var raw = model.Nodes.Where(n => active[n.Index])
            .Select(n => (Node: n, Selector: model.Select(n)))
            .GroupBy(x => (x.Node.Depth, x.Node.Group, x.Node.LowPrice, Choice: choice[x.Node.Index],
                           Field: x.Selector.Field, Qualifier: x.Selector.Qualifier))
            .Select(g => new StepKey(g.Key.Depth, g.Key.Group, g.Key.LowPrice, g.Key.Choice, g.Key.Field,
                                     g.Key.Qualifier, Key(g.Select(x => x.Selector.Value))))
            .ToList()
            // When both price bands of a group carry the same step, it becomes one line for the
            // whole group, with no band.
            .GroupBy(s => (s.Depth, s.Group, s.Choice, s.Field, s.Qualifier, s.Values))
            .SelectMany(g => g.Count() == 2 ? new[] { g.First() with { Band = null } } : g.AsEnumerable())
            .ToList()
            .GroupBy(s => (s.Depth, s.Band, s.Choice, s.Field, s.Qualifier, s.Values))
            .Select(g => (g.Key.Depth, g.Key.Band, g.Key.Choice, g.Key.Field, g.Key.Qualifier, g.Key.Values,
                          Groups: g.Select(s => s.Group).Order().ToList()))
            .OrderBy(s => s.Depth).ThenBy(s => s.Groups[0])
            .ThenBy(s => s.Band).ThenBy(s => s.Choice.Lever).ThenBy(s => s.Choice.NoDecreases)
            .ThenBy(s => s.Field, StringComparer.Ordinal).ThenBy(s => s.Qualifier, StringComparer.Ordinal)
            .ThenBy(s => s.Values, StringComparer.Ordinal);
        return raw.Select(s =>
        {
            // Values are joined with a control character that should not occur in codes, so
            // splitting recovers them.
            var values = s.Values.Length == 0 ? new List<string>() : s.Values.Split(KeySeparator).ToList();
            var qualifiers = s.Qualifier.Length == 0 ? new List<string>() : s.Qualifier.Split('|').ToList();
            var selectors = new List<string>();
            selectors.AddRange(qualifiers);
            selectors.AddRange(values.Select(v => s.Field + "~" + v));
            var codes = s.Groups.SelectMany(g => model.Profile.Codes(g)).ToList();
            // The last qualifier's text after its first '~' names what the step sits within.
            var within = qualifiers.Count == 0 ? null : qualifiers[^1].Split('~', 2)[^1];
            return new CyrevoStep(CyrevoStepKind.Taxonomy,
                               ObriToStrategyNames.Step(s.Choice, codes, s.Band, s.Depth, values, within, model.Profile),
                               CyrevoLevers.Candidate(s.Choice.Lever, model.BaseLevel), values,
                               ObriToAssessmentRuleText.Taxonomy(selectors, codes, s.Band, s.Choice,
                                                                    model.Options.RoundingScheme, model.Profile))
            {
                Lever = s.Choice,
                Depth = s.Depth
            };
        }).ToList();
    }

    static string Key(IEnumerable<string> values) => string.Join(KeySeparator,
        values.Where(c => c.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));

    static List<CyrevoDecision> Decisions(Model model, IReadOnlyList<CyrevoLeverChoice> choice, bool[] active,
                                       IReadOnlyDictionary<string, string>? names)
    {
        var rows = new List<CyrevoDecision>();
        var covered = Covered(model, active);
        foreach (var node in model.Nodes.Where(n => active[n.Index])
            .OrderBy(n => n.Group).ThenBy(n => n.LowPrice).ThenBy(n => n.Depth).ThenBy(n => n.Code, StringComparer.Ordinal))
        {
            var own = choice[node.Index];
            var inherited = InheritedBy(model, node, choice, active);
            var changes = 0;
            var items = 0;
            var deltaGp = 0m;
            // A node that covers no entries still gets a row, with zero changes, items and gross
            // difference.
            foreach (var e in covered.GetValueOrDefault(node) ?? new List<Entry>())
            {
                var r = e.Cell.Lever(own);
                changes += r.IncreaseItems + r.DecreaseItems;
                items += e.Cell.VendorItems;
                deltaGp += r.GrossProfitAfter - e.Cell.Lever(inherited).GrossProfitAfter;
            }

            var parent = node.Parent;
            while (parent is not null && !active[parent.Index]) parent = parent.Parent;
            string? name = node.Depth == 0 ? model.Profile.GroupName(node.Group) :
                names is not null && names.TryGetValue(CyrevoResult.TaxonomyKey(node.Depth, node.Code), out var n) ? n : null;
            rows.Add(new CyrevoDecision(node.Group, node.LowPrice, node.Depth, node.Code, name,
                                     parent is null ? string.Empty : parent.Depth == 0 ? model.Profile.GroupName(parent.Group) : parent.Code,
                                     node.SellingItems, items, own, changes, deltaGp));
        }
        return rows;
    }
}
