/*
 * Splits an over-length conduit run into several bends and places couplings between them inside
 * one Revit transaction. ComputeSharedPartitions groups over-length runs by model signature.
 * ComputeFamilyPartition and ComputeSharedAllocations then derive one elbow grouping and one set
 * of coupling offsets that fit every run in a family. ProcessMultiBendSplit tries that shared
 * constraint through TryBuildGroupsFromRanges and falls back to ComputeOwnPartition for the single
 * run. Segment lists alternate straights and elbow clusters: index 0 is the start terminal, 2k-1
 * is cluster k, 2k is the straight after cluster k, and the last index is the end terminal.
 */
using System.Globalization;
using alleBex.BendId.Integration.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace alleBex.BendId.Integration.Commands;

internal sealed partial class CreateBendCommand : IExternalCommand
{
    /// <summary>
    /// Returns a map from component index to the constraint its family shares. Runs that already
    /// fit, lack exactly two terminals, or have fewer than two elbow clusters get no entry, and a
    /// signature held by a single run yields nothing. All runs of one family receive the same
    /// constraint instance, so changing it affects every one of them.
    /// </summary>
    private static Dictionary<int, MultiBendPlanConstraint> ComputeSharedPartitions(
        Document document,
        IReadOnlyList<List<ElementId>> components,
        double maxFeet,
        double minGapFeet,
        BendIdSettings settings)
    {
        var constraints = new Dictionary<int, MultiBendPlanConstraint>();
        var lengthService = new BendLengthService();
        var candidateBySignature = new Dictionary<string, List<int>>();
        var modelsByComponent = new Dictionary<int, MultiBendModel>();
        for (var componentIndex = 0; componentIndex < components.Count; componentIndex++)
        {
            var auditFeet = ElongationService.CalculateAuditLengthFeet(
                document, components[componentIndex], settings, lengthService);
            // Runs at or under max plus tolerance need no splitting.
            if (auditFeet <= maxFeet + LengthToleranceFeet)
            {
                continue;
            }

            var terminals = GetTerminalConduits(document, components[componentIndex]);
            if (terminals.Count != 2)
            {
                continue;
            }

            // Content is everything between the two terminals, clamped at zero. If max minus
            // content leaves room for two minimum stubs, trimming terminals lets one bend hold the
            // run, so no multi-bend family is formed. For example, with max 10, content 8.5 and a
            // minimum of 0.5, the spare 1.5 is at least 1.0, so the run is skipped.
            var contentFeet = Math.Max(0.0,
                auditFeet - GetConduitLength(document, terminals[0]) - GetConduitLength(document, terminals[1]));
            if (maxFeet - contentFeet >= MinimumConduitLengthFeet * 2.0)
            {
                continue;
            }

            // Built with rejection logging off because this is only a probe; a null model simply
            // excludes the run.
            var model = BuildMultiBendModel(
                document, components[componentIndex], terminals[0], terminals[1], false, lengthService, settings,
                logRejection: false);
            if (model == null || model.FixedCount < 2)
            {
                continue;
            }

            modelsByComponent[componentIndex] = model;
            // Runs are bucketed by SignatureKey; only buckets of two or more become families
            // below.
            if (!candidateBySignature.TryGetValue(model.SignatureKey, out var similarRuns))
            {
                similarRuns = new List<int>();
                candidateBySignature[model.SignatureKey] = similarRuns;
            }

            similarRuns.Add(componentIndex);
        }

        // A family whose partition comes back null gets no entries, so none of its runs is
        // constrained.
        foreach (var similarRuns in candidateBySignature.Values.Where(list => list.Count > 1))
        {
            var family = similarRuns.Select(index => modelsByComponent[index]).ToList();
            var partition = ComputeFamilyPartition(family, maxFeet, minGapFeet);
            if (partition == null)
            {
                continue;
            }

            DiagnosticsLogger.Log($"CreateBend: {similarRuns.Count} matching runs share a partition of {partition.Groups.Count} bend(s).");
            foreach (var index in similarRuns)
            {
                constraints[index] = partition;
            }
        }

        return constraints;
    }

    /// <summary>
    /// Finds the fewest bends that split elbows 1..FixedCount into contiguous groups fitting max in
    /// every model at once. Each length is taken at its worst case across the family: the maximum
    /// for content and the minimum for straights that must host couplings. fixedCount comes from
    /// the first model and indexes every model's segments. Returns null when a cluster alone cannot
    /// fit with two minimum stubs or when no grouping reaches the last elbow.
    /// </summary>
    private static MultiBendPlanConstraint ComputeFamilyPartition(
        IReadOnlyList<MultiBendModel> models, double maxFeet, double minGapFeet)
    {
        // Shortest straight after elbow groupStart across the family; a boundary there needs at
        // least 1 foot in every model to carry couplings.
        double WorstStraight(int groupStart) =>
            models.Min(m => m.Segments[2 * groupStart].LengthFeet);

        var fixedCount = models[0].FixedCount;
        // Early reject: a cluster plus two minimum stubs over max can never fit in any group.
        for (var k = 1; k <= fixedCount; k++)
        {
            var clusterFloor = models.Max(m => m.Segments[2 * k - 1].LengthFeet) + MinimumConduitLengthFeet * 2.0;
            if (clusterFloor > maxFeet)
            {
                return null;
            }
        }

        // Terminal reserves are the largest over the family, so the first and last groups fit
        // every run.
        var startReserve = models.Max(m => StartTerminalReserveFeet(m.Segments[0].LengthFeet));
        var endReserve = models.Max(m => EndTerminalReserveFeet(m.Segments[m.Segments.Count - 1].LengthFeet, false));
        // minimumBendsByElbow[e] is the fewest groups covering elbows 1..e, and index 0 stays 0
        // for the empty prefix. startsGroupAfterBefore[e] is the elbow that ends the previous
        // group and is used to walk the answer back.
        var minimumBendsByElbow = new int[fixedCount + 1];
        var startsGroupAfterBefore = new int[fixedCount + 1];
        for (var elbow = 1; elbow <= fixedCount; elbow++)
        {
            minimumBendsByElbow[elbow] = int.MaxValue;
            // Grows the candidate last group leftward from elbow; content only rises as groupStart
            // drops, so the first misfit ends the search.
            for (var groupStart = elbow; groupStart >= 1; groupStart--)
            {
                var content = models.Max(m =>
                {
                    var total = m.Segments[2 * elbow - 1].LengthFeet;
                    for (var inner = groupStart; inner < elbow; inner++)
                    {
                        total += m.Segments[2 * inner].LengthFeet + m.Segments[2 * inner - 1].LengthFeet;
                    }

                    return total;
                });

                // Inner boundaries take a 0.5 foot margin per side; only the outermost groups use
                // the terminal reserves.
                var marginToStart = groupStart == 1 ? startReserve : 0.5;
                var marginToEnd = elbow == fixedCount ? endReserve : 0.5;
                if (content + marginToStart + marginToEnd > maxFeet)
                {
                    break;
                }

                // A group may start after elbow groupStart-1 only if the straight there is at
                // least 1 foot in every model. Strict less-than keeps the latest start among equal
                // counts. Example with 2' clusters, 3' and 0.5' straights, max 10 and 1' reserves:
                // elbow 2 fits as one group from elbow 1 (2+3+2+1+0.5=8.5). Elbow 3 cannot start
                // at 3 (0.5' straight), and starting at 1 needs 11.5. It therefore starts at 2,
                // giving groups (1,1) and (2,3).
                if ((groupStart == 1 || WorstStraight(groupStart - 1) >= 1.0) &&
                    minimumBendsByElbow[groupStart - 1] != int.MaxValue &&
                    minimumBendsByElbow[groupStart - 1] + 1 < minimumBendsByElbow[elbow])
                {
                    minimumBendsByElbow[elbow] = minimumBendsByElbow[groupStart - 1] + 1;
                    startsGroupAfterBefore[elbow] = groupStart - 1;
                }
            }
        }

        // Zero elbows leave nothing to group; MaxValue means no valid chain of groups reached the
        // final elbow.
        if (fixedCount == 0 || minimumBendsByElbow[fixedCount] == int.MaxValue)
        {
            return null;
        }

        var constraint = new MultiBendPlanConstraint { FixedCount = fixedCount };
        var position = fixedCount;
        // Back-pointers yield groups from last to first, so each one is inserted at the front.
        while (position >= 1)
        {
            constraint.Groups.Insert(0, (startsGroupAfterBefore[position] + 1, position));
            position = startsGroupAfterBefore[position];
        }

        // One entry per boundary between consecutive groups: the family's shortest straight after
        // that group's last elbow.
        constraint.BoundaryMinStraightFeet = new double[constraint.Groups.Count - 1];
        for (var boundary = 0; boundary < constraint.Groups.Count - 1; boundary++)
        {
            constraint.BoundaryMinStraightFeet[boundary] = WorstStraight(constraint.Groups[boundary].lastElbow);
        }

        // The plain straight minimum is never below 0.5 foot. If allocation fails inside, the
        // constraint is still returned with its groups but without shared offsets.
        ComputeSharedAllocations(models, constraint, maxFeet, Math.Max(minGapFeet, 0.5), endReserve);
        return constraint;
    }

    /// <summary>
    /// Chooses, for each boundary, a tail kept on the prior bend, a head kept on the next bend and
    /// one or two couplings that work for every model. It carries forward how much the previous
    /// bend can still absorb. The three Shared arrays are written only after every boundary and the
    /// end terminal check succeed; any earlier return leaves them unset.
    /// </summary>
    private static void ComputeSharedAllocations(
        IReadOnlyList<MultiBendModel> models,
        MultiBendPlanConstraint constraint,
        double maxFeet,
        double plainMinFeet,
        double endReserveFeet)
    {
        var boundaryCount = constraint.Groups.Count - 1;
        // A single group has no boundaries to allocate.
        if (boundaryCount <= 0)
        {
            return;
        }

        // Smallest room, across models, left in the bend before the current boundary after its
        // leading content and start terminal keep; it caps the tail that bend can take.
        var worstRetainFromPrior = double.MaxValue;
        foreach (var model in models)
        {
            var leadingPrior = model.EncasedPriorLeadingFeetByGroup(constraint, 0);
            var firstRetainCap = maxFeet - leadingPrior;
            // If PlanTerminalKeep cannot place any model's start terminal under its cap, no shared
            // allocation is made.
            if (!PlanTerminalKeep(model.Segments[0].LengthFeet, firstRetainCap, out var firstRetain, out _))
            {
                return;
            }

            worstRetainFromPrior = Math.Min(worstRetainFromPrior, firstRetainCap - firstRetain);
        }

        var tailFeet = new double[boundaryCount];
        var headFeet = new double[boundaryCount];
        var couplingCount = new int[boundaryCount];
        for (var boundary = 0; boundary < boundaryCount; boundary++)
        {
            var straightIndex = 2 * constraint.Groups[boundary].lastElbow;
            var shortest = models.Min(model => model.Segments[straightIndex].LengthFeet);
            var longest = models.Max(model => model.Segments[straightIndex].LengthFeet);
            // Room left in the next bend after its encased leading content, taken from the model
            // with the most content.
            var encasedAhead = maxFeet - models.Max(model => model.EncasedPriorLeadingFeetByGroup(constraint, boundary + 1));
            // The next bend after the last boundary ends at the end terminal, so it reserves the
            // end reserve instead of 0.5.
            var headReserve = boundary == boundaryCount - 1 ? endReserveFeet : 0.5;
            var headCoupling = Math.Max(0.5, worstRetainFromPrior);
            var headMargin = encasedAhead - headReserve;
            var headKeep = Math.Min(encasedAhead / 2.0, headMargin);
            // Two couplings fit when tail plus head still leaves a plain piece of at least
            // plainMinFeet in the shortest straight. Example: shortest 6, plainMin 0.5,
            // headCoupling 2, encasedAhead 7 and reserve 0.5 give headKeep = min(3.5, 6.5) = 3.5.
            // Since 2 + 3.5 = 5.5 is within 5.5, the result is two couplings with tail 2 and head
            // 3.5.
            if (headCoupling + headKeep <= shortest - plainMinFeet)
            {
                couplingCount[boundary] = 2;
                tailFeet[boundary] = headCoupling;
                headFeet[boundary] = headKeep;
            }
            else if (TryAllocateBoundary(shortest - plainMinFeet, headCoupling, headMargin, out var tailKeep))
            {
                couplingCount[boundary] = 2;
                tailFeet[boundary] = tailKeep;
                headFeet[boundary] = shortest - plainMinFeet - tailKeep;
            }
            else
            {
                // Single coupling: the tail must be at least 0.5 and long enough that the longest
                // straight's remainder fits ahead. It must also be no more than the prior bend can
                // take while leaving 0.5 of the shortest straight. The largest allowed tail is
                // chosen, and an empty range aborts.
                var tailMin = Math.Max(0.5, longest - headMargin);
                var tailMax = Math.Min(headCoupling, shortest - 0.5);
                if (tailMin > tailMax + LengthToleranceFeet)
                {
                    return;
                }

                couplingCount[boundary] = 1;
                tailFeet[boundary] = tailMax;
                // NaN marks the head as undefined for one coupling, since each model's head is its
                // own straight minus the shared tail.
                headFeet[boundary] = double.NaN;
            }

            // Room carried into the next boundary is the next bend's room minus its head piece,
            // using the longest straight for one coupling. In the two-coupling example above this
            // is 7 - 3.5 = 3.5.
            worstRetainFromPrior = couplingCount[boundary] == 2
                ? encasedAhead - headFeet[boundary]
                : encasedAhead - (longest - tailFeet[boundary]);
        }

        // Checks that every model's end terminal can still be kept within what the last bend has
        // left after its head piece.
        foreach (var model in models)
        {
            var finalGroup = 2 * constraint.Groups[boundaryCount - 1].lastElbow;
            // With two couplings the head is the shared head length; with one it is this model's
            // straight minus the shared tail.
            var lastCoupling = couplingCount[boundaryCount - 1] == 2
                ? headFeet[boundaryCount - 1]
                : model.Segments[finalGroup].LengthFeet - tailFeet[boundaryCount - 1];
            if (!TryPlanOuterKeep(model.Segments[model.Segments.Count - 1].LengthFeet,
                maxFeet - model.EncasedPriorLeadingFeetByGroup(constraint, constraint.Groups.Count - 1) - lastCoupling,
                out _,
                out _))
            {
                return;
            }
        }

        constraint.SharedTailFeet = tailFeet;
        constraint.SharedHeadFeet = headFeet;
        constraint.SharedCouplingCount = couplingCount;
    }

    /// <summary>
    /// Partitions one run's elbows into contiguous groups with a dynamic program that first
    /// minimizes groups forced over max, then bends. A misfitting group is still accepted when
    /// every straight inside it is under 1 foot, since no coupling could split it; such groups are
    /// marked ExceedsMax. Returns null with an error and culprit straights when no partition
    /// exists.
    /// </summary>
    private static List<BendGroup> ComputeOwnPartition(
        List<ChainSegment> segments,
        int fixedCount,
        double maxFeet,
        bool endIsFixed,
        List<ElementId> culpritIds,
        out string error)
    {
        error = null;
        var startReserve = StartTerminalReserveFeet(segments[0].LengthFeet);
        // A fixed end contributes no terminal length, so its reserve is computed from zero.
        var endReserve = EndTerminalReserveFeet(endIsFixed ? 0.0 : segments[segments.Count - 1].LengthFeet, endIsFixed);
        var minimumBendsByElbow = new int[fixedCount + 1];
        // Counts over-max groups in the best cover of elbows 1..e; index 0 stays 0 for the empty
        // prefix.
        var forcedGroupsByElbow = new int[fixedCount + 1];
        var startsGroupAfterBefore = new int[fixedCount + 1];
        for (var elbow = 1; elbow <= fixedCount; elbow++)
        {
            minimumBendsByElbow[elbow] = int.MaxValue;
            forcedGroupsByElbow[elbow] = int.MaxValue;
            var content = segments[2 * elbow - 1].LengthFeet;
            // Stays true while every straight inside the candidate group is under 1 foot; a lone
            // cluster starts true.
            var allTinyFromHere = true;
            for (var groupStart = elbow; groupStart >= 1; groupStart--)
            {
                if (groupStart < elbow)
                {
                    content += segments[2 * groupStart].LengthFeet + segments[2 * groupStart - 1].LengthFeet;
                    allTinyFromHere = allTinyFromHere && segments[2 * groupStart].LengthFeet < 1.0;
                }

                var marginToStart = groupStart == 1 ? startReserve : 0.5;
                var marginToEnd = elbow == fixedCount ? endReserve : 0.5;
                var fits = content + marginToStart + marginToEnd <= maxFeet;
                // A misfit is tolerated only while the group holds no straight able to host a
                // coupling; once it holds one, widening further cannot help.
                if (!fits && !allTinyFromHere)
                {
                    break;
                }

                var priorBefore = groupStart == 1 ? 0.0 : segments[2 * (groupStart - 1)].LengthFeet;
                // The straight before the group needs at least 1 foot to carry a coupling. A
                // shorter one cannot be a boundary, but the search keeps widening past it.
                if (groupStart > 1 && priorBefore < 1.0)
                {
                    continue;
                }

                var priorBends = minimumBendsByElbow[groupStart - 1];
                if (priorBends == int.MaxValue)
                {
                    continue;
                }

                // Lexicographic comparison: fewer forced groups wins, and on a tie fewer bends
                // wins. Full ties keep the earlier, later-starting choice.
                var priorForcedCount = forcedGroupsByElbow[groupStart - 1] + (fits ? 0 : 1);
                var totalBends = priorBends + 1;
                if (priorForcedCount < forcedGroupsByElbow[elbow] ||
                    (priorForcedCount == forcedGroupsByElbow[elbow] && totalBends < minimumBendsByElbow[elbow]))
                {
                    forcedGroupsByElbow[elbow] = priorForcedCount;
                    minimumBendsByElbow[elbow] = totalBends;
                    startsGroupAfterBefore[elbow] = groupStart - 1;
                }
            }
        }

        if (fixedCount == 0 || minimumBendsByElbow[fixedCount] == int.MaxValue)
        {
            error = fixedCount == 0
                ? "no elbows were found in the run."
                : "the elbows cannot be divided into bends at the max length; a straight between them is too short to host couplings.";
            // Straights under 1 foot between clusters are reported as culprits and logged, since
            // they are what blocks group boundaries.
            for (var blocked = 1; blocked < fixedCount; blocked++)
            {
                if (segments[2 * blocked].LengthFeet < 1.0)
                {
                    culpritIds.AddRange(segments[2 * blocked].ElementIds);
                    DiagnosticsLogger.Log(
                        $"CreateBend: partition blocker: straight actual={segments[2 * blocked].LengthFeet:0.###}' < required={1.0:0.###}' to host a coupling, " +
                        $"ids=[{string.Join(", ", segments[2 * blocked].ElementIds.Select(id => id.Value))}]");
                }
            }

            return null;
        }

        var groups = new List<BendGroup>();
        var position = fixedCount;
        // Rebuilds groups from the back-pointers, last group first, collecting inner straights and
        // clusters with their summed length.
        while (position >= 1)
        {
            var groupStart = startsGroupAfterBefore[position] + 1;
            var group = new BendGroup { LastSegmentIndex = 2 * position - 1 };
            for (var elbow = groupStart; elbow <= position; elbow++)
            {
                if (elbow > groupStart)
                {
                    group.ElementIds.AddRange(segments[2 * elbow - 2].ElementIds);
                    group.FixedLengthFeet += segments[2 * elbow - 2].LengthFeet;
                }

                group.ElementIds.AddRange(segments[2 * elbow - 1].ElementIds);
                group.FixedLengthFeet += segments[2 * elbow - 1].LengthFeet;
            }

            var marginToStart = groupStart == 1 ? startReserve : 0.5;
            var marginToEnd = position == fixedCount ? endReserve : 0.5;
            // Unlike the search, this check adds the tolerance, so a group that only overshoots
            // within tolerance is not flagged.
            group.ExceedsMax = group.FixedLengthFeet + marginToStart + marginToEnd > maxFeet + LengthToleranceFeet;
            if (group.ExceedsMax)
            {
                DiagnosticsLogger.Log($"CreateBend: bend group forced over the max by close elbows: content={group.FixedLengthFeet:0.###}' " +
                    $"+ stubs needs > max={maxFeet:0.###}'; creating it over-length as a best effort.");
            }

            groups.Insert(0, group);
            position = startsGroupAfterBefore[position];
        }

        return groups;
    }

    /// <summary>
    /// Turns a family's elbow ranges into BendGroups using this run's own lengths. Returns null if
    /// any group plus its margins exceeds max here, so the caller can fall back. The end reserve
    /// assumes a free end, matching the caller, which uses this only when the end is not fixed.
    /// </summary>
    private static List<BendGroup> TryBuildGroupsFromRanges(
        List<ChainSegment> segments,
        MultiBendPlanConstraint constraint,
        double maxFeet)
    {
        // Segments hold one more entry than twice the cluster count, so this recovers the elbow
        // count.
        var fixedCount = (segments.Count - 1) / 2;
        var groups = new List<BendGroup>();
        foreach (var (firstElbow, lastElbow) in constraint.Groups)
        {
            var group = new BendGroup { LastSegmentIndex = 2 * lastElbow - 1 };
            for (var elbow = firstElbow; elbow <= lastElbow; elbow++)
            {
                if (elbow > firstElbow)
                {
                    group.ElementIds.AddRange(segments[2 * elbow - 2].ElementIds);
                    group.FixedLengthFeet += segments[2 * elbow - 2].LengthFeet;
                }

                group.ElementIds.AddRange(segments[2 * elbow - 1].ElementIds);
                group.FixedLengthFeet += segments[2 * elbow - 1].LengthFeet;
            }

            var marginToStart = firstElbow == 1 ? StartTerminalReserveFeet(segments[0].LengthFeet) : 0.5;
            var marginToEnd = lastElbow == fixedCount ? EndTerminalReserveFeet(segments[segments.Count - 1].LengthFeet, false) : 0.5;
            if (group.FixedLengthFeet + marginToStart + marginToEnd > maxFeet)
            {
                return null;
            }

            groups.Add(group);
        }

        return groups;
    }

    /// <summary>
    /// Models one run, picks a partition and layout plan, then splits each boundary straight with
    /// one or two couplings and optionally the terminals, all in one transaction that rolls back on
    /// any failure. After commit it measures each bend and links couplings to bends. createdBends
    /// and placedCouplings are appended to only on success. Returns Failed with error set, or
    /// Created with bendsCreated equal to the group count.
    /// </summary>
    private static BendOutcome ProcessMultiBendSplit(
        Document document,
        IReadOnlyCollection<ElementId> componentIds,
        IReadOnlyList<TerminalConduitInfo> terminals,
        TerminalConduitInfo fixedEnd,
        double maxFeet,
        double minGapFeet,
        MultiBendPlanConstraint planConstraint,
        List<PlacedCoupling> placedCouplings,
        List<CreatedBend> createdBends,
        List<ElementId> culpritIds,
        BendIdSettings settings,
        out string error,
        out int bendsCreated)
    {
        error = null;
        bendsCreated = 0;
        var endIsFixed = fixedEnd != null;
        var minimumGapFeet = Math.Max(minGapFeet, 0.5);
        var lengthService = new BendLengthService();
        // With a fixed end, the fixed end conduit replaces the second terminal and is left out of
        // the last bend.
        var model = BuildMultiBendModel(
            document,
            componentIds,
            terminals[0],
            endIsFixed ? fixedEnd : terminals[1],
            endIsFixed,
            lengthService,
            settings,
            logRejection: true);
        if (model == null)
        {
            error = "the selection must form a single unbranched run between two straight ends.";
            DiagnosticsLogger.Log("CreateBend: multi-bend split failed; the run could not be modeled.");
            return BendOutcome.Failed;
        }

        var segments = model.Segments;
        var startTerminal = model.StartTerminal;
        var endTerminal = model.EndTerminal;
        var fixedCount = model.FixedCount;

        // Only logs clusters that cannot fit alone; partitioning still proceeds and may force such
        // clusters over max.
        for (var elbow = 1; elbow <= fixedCount; elbow++)
        {
            var cluster = segments[2 * elbow - 1];
            if (cluster.LengthFeet + MinimumConduitLengthFeet * 2.0 > maxFeet)
            {
                DiagnosticsLogger.Log(
                    $"CreateBend: elbow cluster exceeds the max on its own: actual={cluster.LengthFeet:0.###}' + 2x{MinimumConduitLengthFeet:0.###}' stubs > max={maxFeet:0.###}', " +
                    $"ids=[{string.Join(", ", cluster.ElementIds.Select(id => id.Value))}]");
            }
        }

        if (fixedCount > 1)
        {
            DiagnosticsLogger.Log("CreateBend: straights between elbow clusters: " +
                string.Join("'/", Enumerable.Range(1, fixedCount - 1).Select(
                    index => segments[2 * index].LengthFeet.ToString("0.###", CultureInfo.InvariantCulture))) + "'");
        }

        List<BendGroup> groups = null;
        LayoutPlan plan = null;
        // The shared partition applies only to a free-ended run with the same elbow count; a fixed
        // end always plans alone.
        if (!endIsFixed && planConstraint != null && planConstraint.FixedCount == fixedCount)
        {
            groups = TryBuildGroupsFromRanges(segments, planConstraint, maxFeet);
            if (groups != null)
            {
                DiagnosticsLogger.Log("CreateBend: using the shared partition from matching parallel runs.");
                plan = TryPlanLayout(segments, groups, maxFeet, minimumGapFeet, planConstraint, endIsFixed, culpritIds, out error);
                if (plan == null)
                {
                    DiagnosticsLogger.Log("CreateBend: the shared partition could not be laid out (" + error +
                        "); retrying with this run's own partition.");
                    // Culprits from the shared attempt are dropped so they do not mix with those
                    // of the fallback.
                    culpritIds.Clear();
                }
            }
        }

        if (plan == null || groups == null)
        {
            groups = ComputeOwnPartition(segments, fixedCount, maxFeet, endIsFixed, culpritIds, out error);
            if (groups == null)
            {
                return BendOutcome.Failed;
            }

            plan = TryPlanLayout(segments, groups, maxFeet, minimumGapFeet, null, endIsFixed, culpritIds, out error);
            if (plan == null)
            {
                return BendOutcome.Failed;
            }
        }

        var headKeeps = plan.HeadKeeps;
        var boundaries = plan.Boundaries;
        var endTailKeep = plan.LastTailKeepFeet;
        var splitStart = plan.SplitFirst;
        var splitEnd = plan.SplitLast;

        // All edits share one transaction; each failure path rolls back before returning, and
        // finally disposes it.
        var transaction = new Transaction(document, "Optimize Run");
        try
        {
            transaction.Start();
            for (var boundary = 0; boundary < boundaries.Length; boundary++)
            {
                var boundaryPlan = boundaries[boundary];
                // The boundary straight's first id is the conduit split here; the junction is
                // where it meets the last element of the preceding group.
                var priorClusterId = boundaryPlan.Straight.ElementIds[0];
                var priorCluster = document.GetElement(priorClusterId);
                var junction = priorCluster == null ? null : GetJunctionPoint(
                    priorCluster, groups[boundary].ElementIds[groups[boundary].ElementIds.Count - 1]);
                if (junction == null)
                {
                    error = "unable to resolve the junction between a bend and the straight after it.";
                    transaction.RollBack();
                    return BendOutcome.Failed;
                }

                if (!TrySplitMiddleWithUnion(document, priorClusterId, junction, boundaryPlan.TailKeepFeet, out var coupling1, out error))
                {
                    transaction.RollBack();
                    return BendOutcome.Failed;
                }

                // Regenerates so that the lengths and coupling positions read next reflect the
                // split.
                document.Regenerate();
                if (boundaryPlan.CouplingCount == 1)
                {
                    boundaryPlan.FirstCoupling = coupling1;
                    boundaryPlan.HeadPieceId = coupling1.Side2ConduitId;
                    DiagnosticsLogger.Log($"CreateBend: boundary {boundary + 1} placed coupling {coupling1.UnionId.Value}.");
                    continue;
                }

                var headPieceId = coupling1.Side2ConduitId;
                var headMidpoint = GetCouplingMidpoint(document, coupling1.UnionId);
                var headPieceLength = GetConduitLengthFeet(document, headPieceId);
                // The second split keeps a plain straight of head piece minus HeadKeep beside the
                // first coupling, never below the minimum gap; the rest becomes the next bend's
                // head. Example: a head piece of 5, HeadKeep of 3.5 and gap of 0.5 give a 1.5
                // straight and a 3.5 head.
                var newStraightFeet = Math.Max(headPieceLength - boundaryPlan.HeadKeepFeet, minimumGapFeet);
                // Fails if the midpoint is unknown or if the gap floor would leave a head piece
                // shorter than the minimum conduit length.
                if (headMidpoint == null || headPieceLength - newStraightFeet < MinimumConduitLengthFeet)
                {
                    error = "unable to lay out the straight between two bends.";
                    transaction.RollBack();
                    return BendOutcome.Failed;
                }
                if (!TrySplitMiddleWithUnion(document, headPieceId, headMidpoint, newStraightFeet, out var coupling2, out error))
                {
                    transaction.RollBack();
                    return BendOutcome.Failed;
                }

                document.Regenerate();
                boundaryPlan.FirstCoupling = coupling1;
                boundaryPlan.HeadPieceId = coupling2.Side2ConduitId;
                coupling1.Side2MinimumFeet = minimumGapFeet;
                // The second coupling is recorded from the next bend's side. Its axis is reversed
                // and sides swapped so Side1 is that bend's head piece and Side2 the plain
                // straight, matching the Bend1 assigned later.
                boundaryPlan.SecondCoupling = new PlacedCoupling
                {
                    UnionId = coupling2.UnionId,
                    Axis = coupling2.Axis.Negate(),
                    Side1ConduitId = coupling2.Side2ConduitId,
                    Side2ConduitId = coupling2.Side1ConduitId,
                    Side2MinimumFeet = minimumGapFeet
                };
                DiagnosticsLogger.Log($"CreateBend: boundary {boundary + 1} placed couplings {coupling1.UnionId.Value}/{coupling2.UnionId.Value} " +
                    $"with straight {coupling2.Side1ConduitId.Value} between them.");
            }

            // Each bend holds the start terminal or the previous boundary's head piece, then its
            // group's clusters and inner straights. It ends with the end terminal (unless fixed)
            // or the piece left on the boundary straight.
            var bends = new CreatedBend[groups.Count];
            for (var index = 0; index < groups.Count; index++)
            {
                bends[index] = new CreatedBend { IsForcedOverMax = groups[index].ExceedsMax };
                if (index == 0)
                {
                    bends[index].ElementIds.AddRange(segments[0].ElementIds);
                }
                else
                {
                    bends[index].ElementIds.Add(boundaries[index - 1].HeadPieceId);
                }

                bends[index].ElementIds.AddRange(groups[index].ElementIds);
                if (index == groups.Count - 1)
                {
                    if (!endIsFixed)
                    {
                        bends[index].ElementIds.AddRange(segments[segments.Count - 1].ElementIds);
                    }
                }
                else
                {
                    bends[index].ElementIds.Add(boundaries[index].Straight.ElementIds[0]);
                }
            }

            PlacedCoupling startSplit = null;
            PlacedCoupling endSplit = null;
            // Terminal splits run in the same transaction; the first failure short-circuits and
            // rolls back everything, including the boundary couplings.
            if ((splitStart && !TrySplitTerminal(
                    document, bends[0].ElementIds, startTerminal, headKeeps[0], out startSplit, out error)) ||
                (splitEnd && !TrySplitTerminal(
                    document, bends[bends.Length - 1].ElementIds, endTerminal, endTailKeep, out endSplit, out error)))
            {
                transaction.RollBack();
                return BendOutcome.Failed;
            }

            transaction.Commit();
            if (startSplit != null || endSplit != null)
            {
                DiagnosticsLogger.Log($"CreateBend: end couplings {startSplit?.UnionId.Value.ToString() ?? "-"}/{endSplit?.UnionId.Value.ToString() ?? "-"}.");
            }
            // Lengths are measured after commit so the audit sees the final geometry.
            for (var index = 0; index < bends.Length; index++)
            {
                bends[index].LengthFeet = ElongationService.CalculateAuditLengthFeet(
                    document, bends[index].ElementIds, settings, lengthService);
            }

            createdBends.AddRange(bends);
            if (startSplit != null)
            {
                startSplit.Bend1 = bends[0];
                placedCouplings.Add(startSplit);
            }
            else if (!splitStart)
            {
                bends[0].UnsplitTerminals.Add(startTerminal);
            }

            for (var boundary = 0; boundary < boundaries.Length; boundary++)
            {
                var boundaryPlan = boundaries[boundary];
                if (boundaryPlan.FirstCoupling != null)
                {
                    boundaryPlan.FirstCoupling.Bend1 = bends[boundary];
                    // Only a single coupling joins two bends directly. With two couplings, each
                    // borders one bend and the plain straight, so Bend2 stays null.
                    boundaryPlan.FirstCoupling.Bend2 = boundaryPlan.CouplingCount == 1 ? bends[boundary + 1] : null;
                    placedCouplings.Add(boundaryPlan.FirstCoupling);
                }

                if (boundaryPlan.SecondCoupling != null)
                {
                    boundaryPlan.SecondCoupling.Bend1 = bends[boundary + 1];
                    placedCouplings.Add(boundaryPlan.SecondCoupling);
                }
            }

            if (endSplit != null)
            {
                endSplit.Bend1 = bends[bends.Length - 1];
                placedCouplings.Add(endSplit);
            }
            else if (!splitEnd && !endIsFixed)
            {
                bends[bends.Length - 1].UnsplitTerminals.Add(endTerminal);
            }

            bendsCreated = groups.Count;
            return BendOutcome.Created;
        }
        finally
        {
            transaction?.Dispose();
        }
    }
}
