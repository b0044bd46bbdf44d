/*
 * Splits over-length conduit runs into several bends joined by couplings, each of which should fit
 * within a maximum stick length. ComputeSharedPartitions finds matching runs and gives each family
 * one division into bends, through ComputeFamilyPartition and ComputeSharedAllocations. For each
 * run, ProcessMultiBendSplit first tries that shared division through TryBuildGroupsFromRanges and
 * then falls back to ComputeOwnPartition. A run's segments alternate: index 0 is the start
 * terminal, odd index 2k-1 is elbow cluster k, even index 2k between clusters is a straight, and
 * the last index is the end terminal. Both partition searches are dynamic programs over cluster
 * indexes that rebuild groups through previousFixed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands
{
    internal sealed partial class CreateBendCommand : IExternalCommand
    {
        /// <summary>
        /// Groups the selected runs that are over the max length, whose elbows
        /// alone nearly fill a stick and that have at least two elbow clusters,
        /// by their signature. Each group of two or more matching runs gets one
        /// shared partition, returned per component index.
        /// </summary>
        private static Dictionary<int, MultiBendPlanConstraint> ComputeSharedPartitions(
            Document document,
            IReadOnlyList<List<ElementId>> components,
            double maxFeet,
            double minGapFeet,
            BendIdSettings settings)
        {
            // Keyed by component index; every member of a family maps to the same constraint
            // instance.
            Dictionary<int, MultiBendPlanConstraint> partitions = new Dictionary<int, MultiBendPlanConstraint>();
            BendLengthService measurementService = new BendLengthService();
            // Run indexes grouped by SignatureKey, so only runs whose models share that key can
            // share a partition.
            Dictionary<string, List<int>> runsByFamily = new Dictionary<string, List<int>>();
            Dictionary<int, MultiBendModel> modelsByComponent = new Dictionary<int, MultiBendModel>();
            for (int index = 0; index < components.Count; index++)
            {
                double auditLengthFeet = ElongationService.CalculateAuditLengthFeet(document, components[index], settings, measurementService);
                // A run within the max plus the tolerance needs no split and takes no part in
                // sharing.
                if (auditLengthFeet <= maxFeet + LengthToleranceFeet)
                {
                    continue;
                }

                IReadOnlyList<TerminalConduitInfo> terminals = GetTerminalConduits(document, components[index]);
                // Only runs with exactly two terminal conduits are measured and modeled here.
                if (terminals.Count != 2)
                {
                    continue;
                }

                // Length taken by everything except the two terminal straights, clamped at zero.
                // For example, an audit length of 14' with terminals of 3' and 2' gives 9'.
                double elbowsFeet = Math.Max(
                    0.0,
                    auditLengthFeet - GetConduitLength(document, terminals[0]) - GetConduitLength(document, terminals[1]));
                // A run is kept only when its elbows nearly fill a stick. With max 10' and elbows
                // 9', the 1' left over must be under two minimum conduit lengths.
                if (maxFeet - elbowsFeet >= MinimumConduitLengthFeet * 2.0)
                {
                    continue;
                }

                MultiBendModel model = BuildMultiBendModel(document, components[index], terminals[0], terminals[1], false, measurementService, settings, false);
                // A family partition needs at least two elbow clusters, so runs with one cluster
                // or no model are dropped.
                if (model == null || model.FixedCount < 2)
                {
                    continue;
                }

                // Stored before the run is added to its family, so every index in runsByFamily has
                // a model.
                modelsByComponent[index] = model;
                List<int> members;
                if (!runsByFamily.TryGetValue(model.SignatureKey, out members))
                {
                    members = new List<int>();
                    runsByFamily.Add(model.SignatureKey, members);
                }

                members.Add(index);
            }

            // A signature met only once has nothing to share with and is skipped.
            foreach (List<int> members in runsByFamily.Values.Where(list => list.Count > 1))
            {
                List<MultiBendModel> familyModels = members.Select(index => modelsByComponent[index]).ToList();
                MultiBendPlanConstraint constraint = ComputeFamilyPartition(familyModels, maxFeet, minGapFeet);
                // A null constraint leaves these runs without an entry, and they plan their own
                // partition later.
                if (constraint == null)
                {
                    continue;
                }

                DiagnosticsLogger.Log("CreateBend: " + members.Count + " matching runs share a partition of " + constraint.Groups.Count + " bend(s).");
                foreach (int member in members)
                {
                    // Each member gets the same object, so shared allocations written to it later
                    // hold for the whole family.
                    partitions[member] = constraint;
                }
            }

            return partitions;
        }

        /// <summary>
        /// Family partition: each bend's content must fit for every member run,
        /// and every straight between two bends must be at least a foot long
        /// in every run, so all runs share the same division into bends.
        /// </summary>
        private static MultiBendPlanConstraint ComputeFamilyPartition(
            IReadOnlyList<MultiBendModel> models,
            double maxFeet,
            double minGapFeet)
        {
            const double RequiredStraightFeet = 1.0;
            // Shortest straight after cluster index over all runs. A coupling boundary must fit
            // the tightest run, so the minimum decides.
            double WorstStraight(int index)
            {
                return models.Min(m => m.Segments[2 * index].LengthFeet);
            }

            // All runs are indexed with the first model's cluster count and segment layout.
            int fixedCount = models[0].FixedCount;
            // Segment 2k-1 is cluster k. If any run's cluster plus 0.2' is longer than the max, no
            // shared partition is tried.
            if (Enumerable.Range(1, fixedCount).Any(k => models.Max(m => m.Segments[2 * k - 1].LengthFeet) + 0.2 > maxFeet))
            {
                return null;
            }

            // Terminal reserves take the largest value over the runs, so a group at either end
            // fits every run.
            double headReserveFeet = models.Max(m => StartTerminalReserveFeet(m.Segments[0].LengthFeet));
            double endReserveFeet = models.Max(m => EndTerminalReserveFeet(m.Segments[m.Segments.Count - 1].LengthFeet, false));
            // bestBends[j] is the fewest bends covering clusters 1..j, and previousFixed[j] is the
            // last cluster before the final group. Index 0 stays zero as the empty prefix.
            int[] bestBends = new int[fixedCount + 1];
            int[] previousFixed = new int[fixedCount + 1];
            for (int fixedEnd = 1; fixedEnd <= fixedCount; fixedEnd++)
            {
                bestBends[fixedEnd] = int.MaxValue;
                // Grows the group that ends at fixedEnd backwards, one cluster at a time.
                for (int groupStart = fixedEnd; groupStart >= 1; groupStart--)
                {
                    // Content is the largest over all runs: the last cluster, plus each earlier
                    // cluster in the group and the straight after it.
                    double contentFeet = models.Max(
                        m =>
                        {
                            double length = m.Segments[2 * fixedEnd - 1].LengthFeet;
                            for (int index = groupStart; index < fixedEnd; index++)
                            {
                                length += m.Segments[2 * index].LengthFeet + m.Segments[2 * index - 1].LengthFeet;
                            }

                            return length;
                        });
                    // Inner boundaries reserve 0.5' on each side for coupling stubs, and the ends
                    // use the terminal reserves.
                    double startReservePerRun = groupStart == 1 ? headReserveFeet : 0.5;
                    double endReservePerRun = fixedEnd == fixedCount ? endReserveFeet : 0.5;
                    if (contentFeet + startReservePerRun + endReservePerRun > maxFeet)
                    {
                        // Extending the group backwards only adds more segment lengths, so once it
                        // overflows no earlier start can fit.
                        break;
                    }

                    // A group may start after cluster groupStart-1 only if the straight there is
                    // at least a foot in every run, and only if the prefix before it was
                    // reachable.
                    if ((groupStart == 1 || WorstStraight(groupStart - 1) >= RequiredStraightFeet)
                        && bestBends[groupStart - 1] != int.MaxValue
                        && bestBends[groupStart - 1] + 1 < bestBends[fixedEnd])
                    {
                        bestBends[fixedEnd] = bestBends[groupStart - 1] + 1;
                        previousFixed[fixedEnd] = groupStart - 1;
                    }
                }
            }

            // With no clusters, or no way to cover the last cluster, there is no shared partition.
            if (fixedCount == 0 || bestBends[fixedCount] == int.MaxValue)
            {
                return null;
            }

            MultiBendPlanConstraint constraint = new MultiBendPlanConstraint { FixedCount = fixedCount };
            // Walks previousFixed back from the last cluster and inserts each (start, end) range
            // at the front, so Groups ends up in run order.
            for (int fixedIndex = fixedCount; fixedIndex >= 1; fixedIndex = previousFixed[fixedIndex])
            {
                constraint.Groups.Insert(0, (previousFixed[fixedIndex] + 1, fixedIndex));
            }

            // One entry per boundary: the shortest straight after each group but the last, taken
            // over every run.
            constraint.BoundaryMinStraightFeet = new double[constraint.Groups.Count - 1];
            for (int boundary = 0; boundary < constraint.Groups.Count - 1; boundary++)
            {
                constraint.BoundaryMinStraightFeet[boundary] = WorstStraight(constraint.Groups[boundary].Item2);
            }

            // Coupling stubs are never planned below 0.5', even when minGapFeet is smaller.
            ComputeSharedAllocations(models, constraint, maxFeet, Math.Max(minGapFeet, 0.5), endReserveFeet);
            return constraint;
        }

        /// <summary>
        /// Shared coupling allocations for a family partition: each boundary
        /// takes two couplings when the keeps fit every run, otherwise one
        /// coupling. When no allocation fits every run, the constraint is left
        /// without shared allocations.
        /// </summary>
        // Length held inside group g of a run: its elbows and the straights between them, from the
        // first elbow's segment (2 * Start - 1) to the last one's (2 * End - 1).
        private static double GroupContentFeet(MultiBendModel model, MultiBendPlanConstraint constraint, int group)
        {
            (int start, int end) = constraint.Groups[group];
            double contentFeet = 0.0;
            // For example, group (2, 3) sums segments 3 through 5: cluster 2, the straight after
            // it, and cluster 3.
            for (int index = 2 * start - 1; index <= 2 * end - 1; index++)
            {
                contentFeet += model.Segments[index].LengthFeet;
            }

            return contentFeet;
        }

        // The most content that group g holds in any run of the family.
        private static double WorstGroupContentFeet(IEnumerable<MultiBendModel> models, MultiBendPlanConstraint constraint, int group)
        {
            return models.Max(model => GroupContentFeet(model, constraint, group));
        }

        private static void ComputeSharedAllocations(
            IReadOnlyList<MultiBendModel> models,
            MultiBendPlanConstraint constraint,
            double maxFeet,
            double plainMinFeet,
            double endReserveFeet)
        {
            // A single group has no boundaries, so no shared allocation is needed.
            int boundaries = constraint.Groups.Count - 1;
            if (boundaries <= 0)
            {
                return;
            }

            // Lowest length budget over every run once its start terminal
            // keep is planned.
            double planBudgetFeet = double.MaxValue;
            double[] tailFeet, headFeet;
            int[] couplingCount;
            // Every run must fit its start terminal keep next to the first group. The tightest
            // leftover becomes the budget for the first boundary's tail keep.
            foreach (MultiBendModel model in models)
            {
                double tailsFeet = GroupContentFeet(model, constraint, 0);
                if (!PlanTerminalKeep(
                        model.Segments[0].LengthFeet,
                        maxFeet - tailsFeet,
                        out double tailKeepFlatFeet,
                        out bool keepIsFreeEnd))
                {
                    // Returning here leaves the Shared arrays unset, and the constraint keeps its
                    // group ranges only.
                    return;
                }

                planBudgetFeet = Math.Min(
                    planBudgetFeet,
                    maxFeet - tailsFeet - tailKeepFlatFeet);
            }

            // tailFeet is the straight kept on the preceding bend, and headFeet is the straight
            // kept on the following bend, per boundary.
            tailFeet = new double[boundaries];
            headFeet = new double[boundaries];
            couplingCount = new int[boundaries];
            for (int boundary = 0; boundary < boundaries; boundary++)
            {
                // The straight after the boundary's preceding group, that is, after its last
                // cluster.
                int straightIndex = 2 * constraint.Groups[boundary].Item2;
                double minActualStraightFeet = models.Min(m => m.Segments[straightIndex].LengthFeet);
                // The shortest straight must hold the couplings, and the longest is the worst case
                // for what the next bend must absorb.
                double contentStraightFeet = models.Max(m => m.Segments[straightIndex].LengthFeet);
                // Room in the next bend once its worst-case content is placed.
                double chainStartFeet = maxFeet - WorstGroupContentFeet(models, constraint, boundary + 1);
                double endReserve = boundary == boundaries - 1 ? endReserveFeet : 0.5;
                // The tail keep takes the preceding bend's remaining budget, but never less than
                // 0.5'.
                double minA = Math.Max(0.5, planBudgetFeet);
                // The head keep may use the next bend's room minus its far-side reserve, which is
                // the end terminal reserve only at the last boundary.
                double maxA = chainStartFeet - endReserve;
                double maxD = Math.Min(chainStartFeet / 2.0, maxA);
                // For example, with budget 3', chainStart 6' and reserve 0.5', minA is 3' and maxD
                // is 3'. A shortest straight of 8' with plainMin 0.5' leaves 7.5', so two
                // couplings fit.
                if (minA + maxD <= minActualStraightFeet - plainMinFeet)
                {
                    // the plain 2-coupling boundary
                    couplingCount[boundary] = 2;
                    tailFeet[boundary] = minA;
                    headFeet[boundary] = maxD;
                    // The next boundary's tail budget is what the next bend has left after its
                    // content and this head keep.
                    planBudgetFeet = chainStartFeet - headFeet[boundary];
                    continue;
                }

                // TryAllocateBoundary searches for a tail keep between minA and maxA that still
                // leaves room for the head and middle pieces.
                if (TryAllocateBoundary(minActualStraightFeet - plainMinFeet, minA, maxA, out double boundaryTailFeet))
                {
                    // 2 couplings still fit with an adjusted tail keep
                    couplingCount[boundary] = 2;
                    tailFeet[boundary] = boundaryTailFeet;
                    // The head keep is whatever is left of the shortest straight after the middle
                    // piece and the tail.
                    headFeet[boundary] = minActualStraightFeet - plainMinFeet - boundaryTailFeet;
                    planBudgetFeet = chainStartFeet - headFeet[boundary];
                    continue;
                }

                // 1 coupling: the tail keep must leave the rest of the straight
                // within reach of the next bend for every run
                double contentMinTailFeet = Math.Max(0.5, contentStraightFeet - maxA);
                double boundaryHeadFeet = Math.Min(minA, minActualStraightFeet - 0.5);
                // With one coupling, the longest run's straight minus the tail keep must still fit
                // the next bend, and the tail keep must leave at least 0.5' of the shortest
                // straight.
                if (contentMinTailFeet > boundaryHeadFeet + LengthToleranceFeet)
                {
                    return; // no shared allocation fits every run
                }

                couplingCount[boundary] = 1;
                tailFeet[boundary] = boundaryHeadFeet;
                // NaN marks that this boundary has no head keep and uses a single coupling.
                headFeet[boundary] = double.NaN;
                // In the worst case, the next bend carries the rest of the longest straight past
                // the coupling.
                planBudgetFeet = chainStartFeet - (contentStraightFeet - tailFeet[boundary]);
            }

            // The last bend of every run must still fit the end terminal keep beside its content
            // and the last boundary's keep.
            foreach (MultiBendModel model in models)
            {
                int lastStraightIndex = 2 * constraint.Groups[boundaries - 1].Item2;
                // With one coupling, the last bend gets this run's own rest of the straight past
                // the tail keep.
                double lastKeepFeet = couplingCount[boundaries - 1] == 2
                    ? headFeet[boundaries - 1]
                    : model.Segments[lastStraightIndex].LengthFeet - tailFeet[boundaries - 1];
                if (!TryPlanOuterKeep(
                        model.Segments[model.Segments.Count - 1].LengthFeet,
                        maxFeet - GroupContentFeet(model, constraint, constraint.Groups.Count - 1) - lastKeepFeet,
                        out _,
                        out _))
                {
                    return; // the end terminal keep does not fit every run
                }
            }

            // Reached only when every boundary and every end keep fits, so the three arrays are
            // stored together or not at all.
            constraint.SharedTailFeet = tailFeet;
            constraint.SharedHeadFeet = headFeet;
            constraint.SharedCouplingCount = couplingCount;
        }

        private static List<BendGroup> ComputeOwnPartition(
            List<ChainSegment> segments,
            int fixedCount,
            double maxFeet,
            bool endIsFixed,
            List<ElementId> culpritIds,
            out string error)
        {
            error = null;
            // A fixed end is given a zero terminal length and the fixed flag in place of its
            // terminal straight.
            double headReserveFeet = StartTerminalReserveFeet(segments[0].LengthFeet);
            double endReserveFeet = EndTerminalReserveFeet(
                endIsFixed ? 0.0 : segments[segments.Count - 1].LengthFeet,
                endIsFixed);
            int[] bestBends = new int[fixedCount + 1];
            // The search minimizes first the number of groups forced over the max, then the number
            // of bends.
            int[] bestOverMaxGroups = new int[fixedCount + 1];
            int[] previousFixed = new int[fixedCount + 1];
            for (int fixedEnd = 1; fixedEnd <= fixedCount; fixedEnd++)
            {
                bestBends[fixedEnd] = int.MaxValue;
                bestOverMaxGroups[fixedEnd] = int.MaxValue;
                // Content is accumulated as the group grows backwards, starting from the cluster
                // at fixedEnd.
                double contentFeet = segments[2 * fixedEnd - 1].LengthFeet;
                // True while every straight inside the group is under a foot. Such a group cannot
                // be split at those straights, so it may run over the max.
                bool allMiddleStraightsTooShort = true;
                for (int groupStart = fixedEnd; groupStart >= 1; groupStart--)
                {
                    if (groupStart < fixedEnd)
                    {
                        contentFeet += segments[2 * groupStart].LengthFeet + segments[2 * groupStart - 1].LengthFeet;
                        allMiddleStraightsTooShort &= segments[2 * groupStart].LengthFeet < 1.0;
                    }

                    double startReserve = groupStart == 1 ? headReserveFeet : 0.5;
                    double endReserve = fixedEnd == fixedCount ? endReserveFeet : 0.5;
                    // Compared without LengthToleranceFeet.
                    bool groupFits = contentFeet + startReserve + endReserve <= maxFeet;
                    if (!groupFits && !allMiddleStraightsTooShort)
                    {
                        // Over the max while a middle straight could host
                        // couplings: stop growing this group.
                        break;
                    }

                    // A group allowed over the max counts once against the candidate's score.
                    int overMaxGroups = groupFits ? 0 : 1;
                    // A new group may begin only after a straight of at least a foot, which has
                    // room to host couplings.
                    if ((groupStart == 1
                            || segments[2 * (groupStart - 1)].LengthFeet >= 1.0)
                        && bestBends[groupStart - 1] != int.MaxValue)
                    {
                        int candidateOverMax = bestOverMaxGroups[groupStart - 1] + overMaxGroups;
                        int candidateBends = bestBends[groupStart - 1] + 1;
                        // Fewer over-max groups always wins. Between equal scores, fewer bends
                        // wins.
                        if (candidateOverMax < bestOverMaxGroups[fixedEnd]
                            || (candidateOverMax == bestOverMaxGroups[fixedEnd] && candidateBends < bestBends[fixedEnd]))
                        {
                            bestOverMaxGroups[fixedEnd] = candidateOverMax;
                            bestBends[fixedEnd] = candidateBends;
                            previousFixed[fixedEnd] = groupStart - 1;
                        }
                    }
                }
            }

            if (fixedCount == 0 || bestBends[fixedCount] == int.MaxValue)
            {
                error = fixedCount == 0
                    ? "no elbows were found in the run."
                    : "the elbows cannot be divided into bends at the max length; a straight between them is too short to host couplings.";
                // Records each interior straight shorter than a foot as a culprit, with a
                // diagnostics line for each.
                for (int index = 1; index < fixedCount; index++)
                {
                    if (segments[2 * index].LengthFeet < 1.0)
                    {
                        culpritIds.AddRange(segments[2 * index].ElementIds);
                        DiagnosticsLogger.Log(
                            string.Format("CreateBend: partition blocker: straight actual={0:0.###}' < required={1:0.###}' to host a coupling, ", segments[2 * index].LengthFeet, 1.0)
                            + "ids=[" + string.Join(", ", segments[2 * index].ElementIds.Select(id => id.Value)) + "]");
                    }
                }

                return null;
            }

            List<BendGroup> groups = new List<BendGroup>();
            // Rebuilds the chosen groups from the last cluster backwards, inserting at the front
            // to keep run order.
            for (int fixedIndex = fixedCount; fixedIndex >= 1; fixedIndex = previousFixed[fixedIndex])
            {
                int groupStart = previousFixed[fixedIndex] + 1;
                BendGroup group = new BendGroup { LastSegmentIndex = 2 * fixedIndex - 1 };
                for (int index = groupStart; index <= fixedIndex; index++)
                {
                    // Adds the straight before each cluster except the group's first. The straight
                    // before the group belongs to a boundary.
                    if (index > groupStart)
                    {
                        group.ElementIds.AddRange(segments[2 * index - 2].ElementIds);
                        group.FixedLengthFeet += segments[2 * index - 2].LengthFeet;
                    }

                    group.ElementIds.AddRange(segments[2 * index - 1].ElementIds);
                    group.FixedLengthFeet += segments[2 * index - 1].LengthFeet;
                }

                double startStubFeet = groupStart == 1 ? headReserveFeet : 0.5;
                double endStubFeet = fixedIndex == fixedCount ? endReserveFeet : 0.5;
                // Here the tolerance applies, so a group the search counted as over the max by
                // less than LengthToleranceFeet is not flagged.
                group.ExceedsMax = group.FixedLengthFeet + startStubFeet + endStubFeet > maxFeet + LengthToleranceFeet;
                if (group.ExceedsMax)
                {
                    DiagnosticsLogger.Log(
                        string.Format("CreateBend: bend group forced over the max by close elbows: content={0:0.###}' ", group.FixedLengthFeet)
                        + string.Format("+ stubs needs > max={0:0.###}'; creating it over-length as a best effort.", maxFeet));
                }

                groups.Insert(0, group);
            }

            return groups;
        }

        private static List<BendGroup> TryBuildGroupsFromRanges(
            List<ChainSegment> segments,
            MultiBendPlanConstraint constraint,
            double maxFeet)
        {
            // Follows from the layout of one segment per terminal, plus one cluster and one
            // straight per elbow.
            int fixedCount = (segments.Count - 1) / 2;
            List<BendGroup> groups = new List<BendGroup>();
            foreach ((int groupStart, int fixedIndex) in constraint.Groups)
            {
                BendGroup group = new BendGroup { LastSegmentIndex = 2 * fixedIndex - 1 };
                for (int index = groupStart; index <= fixedIndex; index++)
                {
                    if (index > groupStart)
                    {
                        group.ElementIds.AddRange(segments[2 * index - 2].ElementIds);
                        group.FixedLengthFeet += segments[2 * index - 2].LengthFeet;
                    }

                    group.ElementIds.AddRange(segments[2 * index - 1].ElementIds);
                    group.FixedLengthFeet += segments[2 * index - 1].LengthFeet;
                }

                // Reserves are computed from this run's own terminals, not from the family's
                // largest values.
                double startStubFeet = groupStart == 1 ? StartTerminalReserveFeet(segments[0].LengthFeet) : 0.5;
                double endStubFeet = fixedIndex == fixedCount
                    ? EndTerminalReserveFeet(segments[segments.Count - 1].LengthFeet, false)
                    : 0.5;
                // Any shared range that this run cannot fit rejects the whole shared partition for
                // it.
                if (group.FixedLengthFeet + startStubFeet + endStubFeet > maxFeet)
                {
                    return null;
                }

                groups.Add(group);
            }

            return groups;
        }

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
            // With a fixed end, that conduit replaces the second terminal and the end terminal is
            // neither added to the last bend nor split.
            bool hasFixedEnd = fixedEnd != null;
            // Same 0.5' floor as the family allocation.
            double plainMinFeet = Math.Max(minGapFeet, 0.5);
            BendLengthService measurementService = new BendLengthService();
            MultiBendModel model = BuildMultiBendModel(document, componentIds, terminals[0], hasFixedEnd ? fixedEnd : terminals[1], hasFixedEnd, measurementService, settings, true);
            if (model == null)
            {
                error = "the selection must form a single unbranched run between two straight ends.";
                DiagnosticsLogger.Log("CreateBend: multi-bend split failed; the run could not be modeled.");
                return BendOutcome.Failed;
            }

            List<ChainSegment> segments = model.Segments;
            TerminalConduitInfo startTerminal = model.StartTerminal;
            TerminalConduitInfo endTerminal = model.EndTerminal;
            int fixedCount = model.FixedCount;

            // Log every elbow cluster that, with two minimum stubs, is already
            // over the max on its own.
            for (int index = 1; index <= fixedCount; index++)
            {
                // Segment 2k-1 is elbow cluster k. This pass only logs; it does not stop the
                // split.
                ChainSegment straight = segments[2 * index - 1];
                if (straight.LengthFeet + MinimumConduitLengthFeet * 2.0 > maxFeet)
                {
                    DiagnosticsLogger.Log(
                        string.Format("CreateBend: elbow cluster exceeds the max on its own: actual={0:0.###}' + 2x{1:0.###}' stubs > max={2:0.###}', ", straight.LengthFeet, MinimumConduitLengthFeet, maxFeet)
                        + "ids=[" + string.Join(", ", straight.ElementIds.Select(id => id.Value)) + "]");
                }
            }

            if (fixedCount > 1)
            {
                DiagnosticsLogger.Log("CreateBend: straights between elbow clusters: " + string.Join("'/", Enumerable.Range(1, fixedCount - 1).Select(index => segments[2 * index].LengthFeet.ToString("0.###", CultureInfo.InvariantCulture))) + "'");
            }

            List<BendGroup> groups = null;
            LayoutPlan layout = null;
            // The shared partition is used only for free-ended runs whose cluster count matches
            // the constraint.
            if (!hasFixedEnd && planConstraint != null && planConstraint.FixedCount == fixedCount)
            {
                groups = TryBuildGroupsFromRanges(segments, planConstraint, maxFeet);
                if (groups != null)
                {
                    DiagnosticsLogger.Log("CreateBend: using the shared partition from matching parallel runs.");
                    layout = TryPlanLayout(segments, groups, maxFeet, plainMinFeet, planConstraint, hasFixedEnd, culpritIds, out error);
                    if (layout == null)
                    {
                        DiagnosticsLogger.Log("CreateBend: the shared partition could not be laid out (" + error + "); retrying with this run's own partition.");
                        // Culprits from the failed shared attempt are dropped, so only the run's
                        // own partition reports blockers.
                        culpritIds.Clear();
                    }
                }
            }

            // Covers both a shared range that did not fit and a shared layout that failed.
            if (layout == null || groups == null)
            {
                groups = ComputeOwnPartition(segments, fixedCount, maxFeet, hasFixedEnd, culpritIds, out error);
                if (groups == null)
                {
                    return BendOutcome.Failed;
                }

                layout = TryPlanLayout(segments, groups, maxFeet, plainMinFeet, null, hasFixedEnd, culpritIds, out error);
                if (layout == null)
                {
                    return BendOutcome.Failed;
                }
            }

            double[] headKeeps = layout.HeadKeeps;
            BoundaryPlan[] boundaries = layout.Boundaries;
            double lastTailKeepFeet = layout.LastTailKeepFeet;
            bool splitFirst = layout.SplitFirst;
            bool splitLast = layout.SplitLast;

            // All splits run in one transaction. Every failure path rolls it back, so a run is
            // either fully split or left unchanged.
            Transaction transaction = new Transaction(document, "Optimize Run");
            try
            {
                transaction.Start();
                // 1) Each straight between two bends hosts one or two
                //    couplings, placed from the end of the preceding bend.
                for (int boundaryIndex = 0; boundaryIndex < boundaries.Length; boundaryIndex++)
                {
                    BoundaryPlan boundary = boundaries[boundaryIndex];
                    // Each boundary straight is split on its first element, measured from its
                    // junction with the preceding group's last element.
                    ElementId hostId = boundary.Straight.ElementIds[0];
                    Element host = document.GetElement(hostId);
                    XYZ tailJunction = host == null ? null : GetJunctionPoint(host, groups[boundaryIndex].ElementIds[groups[boundaryIndex].ElementIds.Count - 1]);
                    if (tailJunction == null)
                    {
                        error = "unable to resolve the junction between a bend and the straight after it.";
                        transaction.RollBack();
                        return BendOutcome.Failed;
                    }

                    // Leaves TailKeepFeet on the preceding bend. Side2 of the new coupling is the
                    // piece toward the next bend.
                    if (!TrySplitMiddleWithUnion(document, hostId, tailJunction, boundary.TailKeepFeet, out PlacedCoupling tailCoupling, out error))
                    {
                        transaction.RollBack();
                        return BendOutcome.Failed;
                    }

                    // Regenerates the document so the new pieces' geometry and lengths can be read
                    // before the next split.
                    document.Regenerate();
                    if (boundary.CouplingCount == 1)
                    {
                        // With one coupling, the far piece goes straight to the next bend.
                        boundary.FirstCoupling = tailCoupling;
                        boundary.HeadPieceId = tailCoupling.Side2ConduitId;
                        DiagnosticsLogger.Log("CreateBend: boundary " + (boundaryIndex + 1) + " placed coupling " + tailCoupling.UnionId.Value + ".");
                        continue;
                    }

                    ElementId hostRemainderId = tailCoupling.Side2ConduitId;
                    XYZ headJunction = GetCouplingMidpoint(document, tailCoupling.UnionId);
                    double hostRemainderActualFeet = GetConduitLengthFeet(document, hostRemainderId);
                    // Keeps the middle piece long enough that HeadKeepFeet is left for the next
                    // bend, but never below plainMin. For example, a 6' remainder with a 3' head
                    // keep keeps 3' in the middle.
                    double hostRemainderKeptFeet = Math.Max(hostRemainderActualFeet - boundary.HeadKeepFeet, plainMinFeet);
                    // The piece left for the next bend must be at least the minimum conduit
                    // length.
                    if (headJunction == null || hostRemainderActualFeet - hostRemainderKeptFeet < MinimumConduitLengthFeet)
                    {
                        error = "unable to lay out the straight between two bends.";
                        transaction.RollBack();
                        return BendOutcome.Failed;
                    }

                    if (!TrySplitMiddleWithUnion(document, hostRemainderId, headJunction, hostRemainderKeptFeet, out PlacedCoupling headCoupling, out error))
                    {
                        transaction.RollBack();
                        return BendOutcome.Failed;
                    }

                    document.Regenerate();
                    boundary.FirstCoupling = tailCoupling;
                    boundary.HeadPieceId = headCoupling.Side2ConduitId;
                    // The middle piece between the two couplings must keep at least plainMin on
                    // the tail coupling's side.
                    tailCoupling.Side2MinimumFeet = plainMinFeet;
                    // The second coupling is stored with a reversed axis and swapped sides, so
                    // Side1 is the next bend's piece and Side2 is the middle piece.
                    boundary.SecondCoupling = new PlacedCoupling
                    {
                        UnionId = headCoupling.UnionId,
                        Axis = headCoupling.Axis.Negate(),
                        Side1ConduitId = headCoupling.Side2ConduitId,
                        Side2ConduitId = headCoupling.Side1ConduitId,
                        Side2MinimumFeet = plainMinFeet
                    };
                    DiagnosticsLogger.Log("CreateBend: boundary " + (boundaryIndex + 1) + " placed couplings " + tailCoupling.UnionId.Value + "/" + headCoupling.UnionId.Value + " " + "with straight " + headCoupling.Side1ConduitId.Value + " between them.");
                }

                // 2) Group assembly: bend i uses boundary (i-1)'s leftover
                //    straight piece on its start side and boundary i's hosting
                //    straight (first part) on its end side.
                CreatedBend[] createdGroups = new CreatedBend[groups.Count];
                // Each bend gets its start-side straight, then its own clusters and inner
                // straights, then its end-side straight.
                for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
                {
                    createdGroups[groupIndex] = new CreatedBend { IsForcedOverMax = groups[groupIndex].ExceedsMax };
                    if (groupIndex == 0)
                    {
                        createdGroups[groupIndex].ElementIds.AddRange(segments[0].ElementIds);
                    }
                    else
                    {
                        // The piece left after the previous boundary's last split is the start
                        // side of this bend.
                        createdGroups[groupIndex].ElementIds.Add(boundaries[groupIndex - 1].HeadPieceId);
                    }

                    createdGroups[groupIndex].ElementIds.AddRange(groups[groupIndex].ElementIds);
                    if (groupIndex == groups.Count - 1)
                    {
                        if (!hasFixedEnd)
                        {
                            createdGroups[groupIndex].ElementIds.AddRange(segments[segments.Count - 1].ElementIds);
                        }
                    }
                    else
                    {
                        // After splitting, the host id stays on the part joined to this bend's
                        // tail.
                        createdGroups[groupIndex].ElementIds.Add(boundaries[groupIndex].Straight.ElementIds[0]);
                    }
                }

                PlacedCoupling startCoupling = null;
                PlacedCoupling endCoupling = null;
                // Terminal splits run after assembly because they need the finished element lists
                // of the first and last bends.
                if ((splitFirst && !TrySplitTerminal(document, createdGroups[0].ElementIds, startTerminal, headKeeps[0], out startCoupling, out error))
                    || (splitLast && !TrySplitTerminal(document, createdGroups[createdGroups.Length - 1].ElementIds, endTerminal, lastTailKeepFeet, out endCoupling, out error)))
                {
                    transaction.RollBack();
                    return BendOutcome.Failed;
                }

                transaction.Commit();
                if (startCoupling != null || endCoupling != null)
                {
                    DiagnosticsLogger.Log("CreateBend: end couplings " + (startCoupling == null ? "-" : startCoupling.UnionId.Value.ToString()) + "/" + (endCoupling == null ? "-" : endCoupling.UnionId.Value.ToString()) + ".");
                }

                for (int groupIndex = 0; groupIndex < createdGroups.Length; groupIndex++)
                {
                    // Lengths are measured after the commit, from the split elements.
                    createdGroups[groupIndex].LengthFeet = ElongationService.CalculateAuditLengthFeet(document, createdGroups[groupIndex].ElementIds, settings, measurementService);
                }

                createdBends.AddRange(createdGroups);
                if (startCoupling != null)
                {
                    startCoupling.Bend1 = createdGroups[0];
                    placedCouplings.Add(startCoupling);
                }
                else if (!splitFirst)
                {
                    // A start terminal that was planned unsplit is recorded on the first bend.
                    createdGroups[0].UnsplitTerminals.Add(startTerminal);
                }

                for (int boundaryIndex = 0; boundaryIndex < boundaries.Length; boundaryIndex++)
                {
                    BoundaryPlan boundary = boundaries[boundaryIndex];
                    if (boundary.FirstCoupling != null)
                    {
                        boundary.FirstCoupling.Bend1 = createdGroups[boundaryIndex];
                        // A single coupling joins both bends, while the tail coupling of a pair
                        // belongs only to the preceding bend.
                        boundary.FirstCoupling.Bend2 = boundary.CouplingCount == 1 ? createdGroups[boundaryIndex + 1] : null;
                        placedCouplings.Add(boundary.FirstCoupling);
                    }

                    if (boundary.SecondCoupling != null)
                    {
                        // The second coupling of a pair belongs to the following bend.
                        boundary.SecondCoupling.Bend1 = createdGroups[boundaryIndex + 1];
                        placedCouplings.Add(boundary.SecondCoupling);
                    }
                }

                if (endCoupling != null)
                {
                    endCoupling.Bend1 = createdGroups[createdGroups.Length - 1];
                    placedCouplings.Add(endCoupling);
                }
                else if (!splitLast && !hasFixedEnd)
                {
                    // A fixed end is never recorded as an unsplit terminal.
                    createdGroups[createdGroups.Length - 1].UnsplitTerminals.Add(endTerminal);
                }

                bendsCreated = groups.Count;
                return BendOutcome.Created;
            }
            finally
            {
                // Disposes on every path. Failure paths have already rolled back.
                transaction.Dispose();
            }
        }
    }
}
