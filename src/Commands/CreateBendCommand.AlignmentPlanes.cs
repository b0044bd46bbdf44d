/*
 * Plans and applies alignment planes, meaning shared stations along a reference axis, for the
 * couplings of bends in one cluster, then moves each run's couplings onto them. End couplings in a
 * group get one common plane; a middle coupling gets a station limited to a window that keeps both
 * of its bends under maxFeet and both conduit pieces above their minimums. The planners read and
 * write shared CouplingGroup and CouplingInfo state (PlaneStationFeet, HasPlane, LowBoundFeet,
 * HighBoundFeet), and PlannedRunLengths predicts bend lengths from that state. ApplyRun measures
 * live coupling midpoints in the document, picks a combination of end moves that IsRunPlanFeasible
 * accepts, then lets FinishMiddle shift the middle; couplings that cannot reach their plane are
 * marked failed and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands
{
    internal sealed partial class CreateBendCommand : IExternalCommand
    {
        /// <summary>
        /// Places one plane per end group, then lowers planes until each run's end moves fit the
        /// length still free below maxFeet on its bends. Only multi-member end groups get a plane
        /// here; groups with a single member are left without one.
        /// </summary>
        private static void SolveEndPlanes(
            List<CouplingGroup> clusterGroups,
            List<AlignmentRun> clusterRuns,
            IReadOnlyDictionary<CreatedBend, List<CouplingInfo>> endCouplingsByBend,
            double maxFeet)
        {
            // A plane is only worth sharing between two or more couplings, so end groups with a
            // single member are skipped.
            List<CouplingGroup> endGroups = clusterGroups
                .Where(group => !group.IsMiddle && group.Members.Count > 1)
                .ToList();
            if (endGroups.Count == 0)
            {
                return;
            }

            foreach (CouplingGroup group in endGroups)
            {
                // Starts at MinValue so the first member with a bend always wins. If no member has
                // a Bend1, the plane stays at the group's mean station.
                double bestDotSlackFeet = double.MinValue;
                double planeStationFeet = group.MeanStationFeet;
                foreach (CouplingInfo member in group.Members)
                {
                    CreatedBend bend = member.Coupling.Bend1;
                    if (bend == null)
                    {
                        continue;
                    }

                    // Looks up the coupling at the bend's other end, if any, so its bend-side
                    // piece can also be taken out of the bend length. When there is no such
                    // coupling, that piece counts as zero.
                    double otherEndLengthFeet = endCouplingsByBend.TryGetValue(bend, out List<CouplingInfo> endCouplings)
                        ? (endCouplings.FirstOrDefault(end => !ReferenceEquals(end, member))?.Side1LengthFeet ?? 0.0)
                        : 0.0;
                    // The bend length left after both end pieces are removed, floored at 0. The
                    // member whose bend has the most of it sets the plane. Example: bend 9', this
                    // side 3', other end 1' gives 5'.
                    double dotSlackFeet = Math.Max(0.0, bend.LengthFeet - member.Side1LengthFeet - otherEndLengthFeet);
                    if (dotSlackFeet <= bestDotSlackFeet)
                    {
                        continue;
                    }

                    bestDotSlackFeet = dotSlackFeet;
                    // Splits the length below maxFeet that the binding bend does not use evenly
                    // between its two end pieces, never under the minimum conduit length. Example:
                    // maxFeet 10 and slack 5 give (10 − 5) / 2 = 2.5'.
                    double dotPieceLengthFeet = Math.Max((maxFeet - dotSlackFeet) / 2.0, MinimumConduitLengthFeet);
                    // Measures that piece from the coupling's bend-side end. Example: station 20,
                    // Side1 3', piece 2.5' give a plane at 20 − 3 + 2.5 = 19.5.
                    planeStationFeet = member.StationFeet - member.Side1LengthFeet + dotPieceLengthFeet;
                }

                // Clamps the station into the group's bound window. When HighBoundFeet lies below
                // LowBoundFeet, the low bound wins and the plane sits on it.
                group.PlaneStationFeet = Math.Min(Math.Max(planeStationFeet, group.LowBoundFeet), Math.Max(group.HighBoundFeet, group.LowBoundFeet));
                group.HasPlane = true;
                DiagnosticsLogger.Log(
                    $"CreateBend: end group of {group.Members.Count} coupling(s); " +
                    $"plane starts at station {group.PlaneStationFeet:0.###}' (binding bend fixed {Math.Max(0.0, bestDotSlackFeet):0.###}', floor {group.LowBoundFeet:0.###}').");
            }

            // Planes are shared by several runs, so pulling one plane in for a run can change the
            // budget of another. Up to 8 passes repeat until a pass moves nothing.
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                foreach (AlignmentRun run in clusterRuns)
                {
                    var fixedEnds = new List<CouplingInfo>();
                    // Only end couplings whose group has a plane take part. A run with neither end
                    // planned is skipped.
                    if (run.End1?.Group is { HasPlane: true, IsMiddle: false })
                    {
                        fixedEnds.Add(run.End1);
                    }
                    if (run.End2?.Group is { HasPlane: true, IsMiddle: false })
                    {
                        fixedEnds.Add(run.End2);
                    }
                    if (fixedEnds.Count == 0)
                    {
                        continue;
                    }

                    // Each term is how far the end would lengthen its bend, (plane − station) ×
                    // AxisSign. The excess is their sum minus the length the run's bends still
                    // have below maxFeet.
                    double excessFeet = fixedEnds.Sum(end => (end.Group.PlaneStationFeet - end.StationFeet) * end.AxisSign)
                                        - RunSlackFeet(run, maxFeet);
                    int safety = 0;
                    // At most four rounds of pulling per run per pass. A round can leave excess
                    // behind when some ends hit their low bound before taking their full share.
                    while (excessFeet > LengthToleranceFeet && safety++ < 4)
                    {
                        List<CouplingInfo> pullable = fixedEnds
                            .Where(end => end.Group.PlaneStationFeet > end.Group.LowBoundFeet + LengthToleranceFeet)
                            .ToList();
                        if (pullable.Count == 0)
                        {
                            break;
                        }

                        // The excess is split evenly over the ends that can still move. Example:
                        // 1.2' over two pullable ends is 0.6' each.
                        double sharePerEnd = excessFeet / pullable.Count;
                        foreach (CouplingInfo end in pullable)
                        {
                            CouplingGroup endGroup = end.Group;
                            // No plane is pulled below its group's LowBoundFeet; a capped end
                            // leaves the rest of its share for the next round.
                            double pullFeet = Math.Min(sharePerEnd, endGroup.PlaneStationFeet - endGroup.LowBoundFeet);
                            if (pullFeet <= 0)
                            {
                                continue;
                            }
                            endGroup.PlaneStationFeet -= pullFeet;
                            excessFeet -= pullFeet;
                            moved = true;
                        }
                    }
                }
                // Stops early once a full pass over all runs moved no plane.
                if (!moved)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sums maxFeet minus the length of each bend present in the run. A bend over the maximum
        /// adds a negative term that offsets the others.
        /// </summary>
        private static double RunSlackFeet(AlignmentRun run, double maxFeet)
        {
            double slackFeet = 0.0;
            if (run.Bend1 != null)
            {
                slackFeet += maxFeet - run.Bend1.LengthFeet;
            }
            if (run.Bend2 != null)
            {
                slackFeet += maxFeet - run.Bend2.LengthFeet;
            }
            // Floored at zero. Example: maxFeet 10 with bends 8' and 11' gives 2 − 1 = 1'; with
            // bends 11' and 12' it gives 0, not −3.
            return Math.Max(0.0, slackFeet);
        }

        /// <summary>
        /// Gives each multi-member middle group a plane inside the window that every one of its
        /// runs allows. Returns the widest gap found where a window came out empty, 0 when every
        /// window fit.
        /// </summary>
        private static double SolveMiddlePlanes(List<CouplingGroup> clusterGroups, List<AlignmentRun> clusterRuns, double maxFeet)
        {
            double worstAreaShortageFeet = 0.0;
            foreach (CouplingGroup group in clusterGroups.Where(g => g.IsMiddle && g.Members.Count > 1))
            {
                // Cleared first so a group whose window turns out empty has no plane, and
                // FinishMiddle treats it as unplanned.
                group.HasPlane = false;
                double lowFeet = group.LowBoundFeet;
                double highFeet = group.HighBoundFeet;
                // Narrows the window with each run whose middle coupling is in this group. Each
                // bend's length includes the planned move of its end coupling.
                foreach (AlignmentRun run in clusterRuns.Where(r => ReferenceEquals(r.Middle?.Group, group)))
                {
                    CouplingInfo middle = run.Middle!;
                    double delta1Feet = (run.Bend1?.LengthFeet ?? 0.0) + PlannedEndDeltaFeet(run.End1);
                    double delta2Feet = (run.Bend2?.LengthFeet ?? 0.0) + PlannedEndDeltaFeet(run.End2);
                    // A move m along the run lengthens bend 1 by m and shortens bend 2 by m. So m
                    // must be at least bend2 − maxFeet, and must not shorten the bend-side piece
                    // below the minimum. Example: bend2 9' at maxFeet 10 allows m down to −1 when
                    // the piece is long enough.
                    double needMinusFeet = Math.Max(
                        delta2Feet - maxFeet,
                        -(middle.Side1LengthFeet - MinimumConduitLengthFeet));
                    double needPlusFeet = Math.Min(
                        maxFeet - delta1Feet,
                        middle.Side2LengthFeet - MinimumConduitLengthFeet);
                    // Converts the move limits to stations. When the axis is reversed, the limits
                    // swap and change sign.
                    lowFeet = Math.Max(lowFeet, middle.AxisSign > 0 ? middle.StationFeet + needMinusFeet : middle.StationFeet - needPlusFeet);
                    highFeet = Math.Min(highFeet, middle.AxisSign > 0 ? middle.StationFeet + needPlusFeet : middle.StationFeet - needMinusFeet);
                }
                // An empty window beyond tolerance leaves the group without a plane. Its shortfall
                // is reported so the end planes can be pulled in.
                if (lowFeet > highFeet + LengthToleranceFeet)
                {
                    worstAreaShortageFeet = Math.Max(worstAreaShortageFeet, lowFeet - highFeet);
                    continue;
                }
                // The plane sits at the members' mean station, moved just enough to enter the
                // window.
                group.PlaneStationFeet = Math.Min(Math.Max(group.MeanStationFeet, lowFeet), highFeet);
                group.HasPlane = true;
                DiagnosticsLogger.Log($"CreateBend: middle group of {group.Members.Count} coupling(s); plane at station {group.PlaneStationFeet:0.###}' (window {lowFeet:0.###}'..{highFeet:0.###}').");
            }
            if (worstAreaShortageFeet > 0.0)
            {
                DiagnosticsLogger.Log($"CreateBend: middle planes short by {worstAreaShortageFeet:0.###}'; pulling end planes in to make room.");
            }
            return worstAreaShortageFeet;
        }

        /// <summary>
        /// Predicts how much the end's planned move lengthens its bend. It is 0 for no end, no
        /// group, no plane, or a middle group.
        /// </summary>
        private static double PlannedEndDeltaFeet(CouplingInfo? end)
        {
            CouplingGroup? group = end?.Group;
            if (group == null || !group.HasPlane || group.IsMiddle)
            {
                return 0.0;
            }
            // Positive when the plane lies beyond the coupling in the direction of AxisSign.
            // Example: plane 21, station 20, sign −1 give −1', a shortening.
            return (group.PlaneStationFeet - end!.StationFeet) * end.AxisSign;
        }

        /// <summary>
        /// Predicts the two bend lengths once the ends and the middle reach their planes. It
        /// mirrors the clamps that FinishMiddle applies, so planning and applying agree.
        /// </summary>
        private static (double bend1Feet, double bend2Feet) PlannedRunLengths(AlignmentRun run, double maxFeet)
        {
            double delta1Feet = PlannedEndDeltaFeet(run.End1);
            double delta2Feet = PlannedEndDeltaFeet(run.End2);
            if (run.Middle == null)
            {
                // With no middle and a single bend, both end moves land on that one bend and the
                // second length is 0.
                return run.Bend2 != null
                    ? ((run.Bend1?.LengthFeet ?? 0.0) + delta1Feet, (run.Bend2?.LengthFeet ?? 0.0) + delta2Feet)
                    : ((run.Bend1?.LengthFeet ?? 0.0) + delta1Feet + delta2Feet, 0.0);
            }

            CouplingInfo middle = run.Middle;
            double bend1Feet = (run.Bend1?.LengthFeet ?? 0.0) + delta1Feet;
            double bend2Feet = (run.Bend2?.LengthFeet ?? 0.0) + delta2Feet;
            // The middle moves along the run axis with the conduits, exactly like the optimizer.
            double middleMoveFeet = (middle.Group is { HasPlane: true } group)
                ? (group.PlaneStationFeet - middle.StationFeet) * middle.AxisSign
                : 0.0;
            // The same move window as FinishMiddle, built from the predicted bend lengths and the
            // cached piece lengths.
            double minimumMoveFeet = Math.Max(bend2Feet - maxFeet, -(middle.Side1LengthFeet - MinimumConduitLengthFeet));
            double maximumMoveFeet = Math.Min(maxFeet - bend1Feet, middle.Side2LengthFeet - MinimumConduitLengthFeet);
            // An empty window means the middle is not moved at all. Otherwise its wanted move is
            // clamped into the window.
            double appliedMoveFeet = minimumMoveFeet > maximumMoveFeet
                ? 0.0
                : Math.Min(Math.Max(middleMoveFeet, minimumMoveFeet), maximumMoveFeet);
            return (bend1Feet + appliedMoveFeet, bend2Feet - appliedMoveFeet);
        }

        /// <summary>
        /// Gives runs with an empty end slot a chance to gain an end coupling on an existing end
        /// plane. This is done by splitting a conduit that was left whole. Nothing happens when no
        /// end group has a plane.
        /// </summary>
        private static void SplitUnsplitTerminals(
            Document document,
            List<CouplingGroup> clusterGroups,
            List<AlignmentRun> clusterRuns,
            List<PlacedCoupling> couplings,
            BendIdSettings settings)
        {
            // Only end groups that already have a plane can be reached.
            List<CouplingGroup> endGroups = clusterGroups.Where(group => !group.IsMiddle && group.HasPlane).ToList();
            if (endGroups.Count == 0)
            {
                return;
            }
            var lengthService = new BendLengthService();
            foreach (AlignmentRun run in clusterRuns)
            {
                // Both slots are tried. Each call fills at most one empty slot.
                SplitTerminalAtPlane(document, lengthService, endGroups, run, couplings, settings, firstSlot: true);
                SplitTerminalAtPlane(document, lengthService, endGroups, run, couplings, settings, firstSlot: false);
            }
        }

        /// <summary>
        /// An end the scan didn't split while making the bend: one whole conduit may reach across
        /// to its group's plane further down this end. The plane gets a real coupling too — the
        /// optimizer may move it, and the union must be drawn exactly where the geometry decides.
        /// </summary>
        private static void SplitTerminalAtPlane(
            Document document,
            BendLengthService lengthService,
            IReadOnlyList<CouplingGroup> endGroups,
            AlignmentRun run,
            List<PlacedCoupling> couplings,
            BendIdSettings settings,
            bool firstSlot)
        {
            // A slot that already has an end coupling needs no split.
            if ((firstSlot ? run.End1 : run.End2) != null)
            {
                return;
            }
            // A run without a second bend keeps both ends on Bend1, so the second slot falls back
            // to it.
            CreatedBend? bend = firstSlot ? run.Bend1 : (run.Bend2 ?? run.Bend1);
            if (bend == null || bend.UnsplitTerminals.Count == 0)
            {
                return;
            }
            // Iterates over a snapshot, because the chosen terminal is removed from
            // UnsplitTerminals inside the loop.
            foreach (TerminalConduitInfo terminal in bend.UnsplitTerminals.ToList())
            {
                if (document.GetElement(terminal.ElementId) is not Conduit conduit
                    || (conduit.Location as LocationCurve)?.Curve is not Line line)
                {
                    continue;
                }
                XYZ s = line.GetEndPoint(0);
                XYZ e = line.GetEndPoint(1);
                // The endpoint farther from OuterConnectorOrigin is taken as bendEnd. The
                // direction points from it toward the nearer endpoint.
                bool bendAtEndZero = s.DistanceTo(terminal.OuterConnectorOrigin) <= e.DistanceTo(terminal.OuterConnectorOrigin);
                XYZ bendEnd = bendAtEndZero ? e : s;
                XYZ oppositeEnd = bendAtEndZero ? s : e;
                XYZ direction = (oppositeEnd - bendEnd).Normalize();
                CouplingGroup? reached = null;
                double keepFeet = 0.0;
                // Only groups whose reference axis has the same DirectionKey as the conduit's
                // direction are considered. The first one that passes the length checks is used.
                foreach (CouplingGroup candidate in endGroups.Where(g => DirectionKey(g.ReferenceAxis) == DirectionKey(direction)))
                {
                    // Distance along the group axis from bendEnd to the plane, kept on the bend
                    // side of the split. Example: plane station 20 and bendEnd projection 14 give
                    // keep 6'.
                    double candidateKeepFeet = candidate.PlaneStationFeet - bendEnd.DotProduct(candidate.ReferenceAxis);
                    // Both pieces must stay long enough. Example: a 10' line with keep 6' leaves a
                    // 4' remainder, which must be at least MinimumSplitRemainderFeet.
                    if (candidateKeepFeet < MinimumConduitLengthFeet || line.Length - candidateKeepFeet < MinimumSplitRemainderFeet)
                    {
                        continue;
                    }
                    reached = candidate;
                    keepFeet = candidateKeepFeet;
                    break;
                }
                if (reached == null)
                {
                    continue;
                }

                PlacedCoupling created;
                // The split runs in its own transaction. A failed split is rolled back and the
                // next terminal is tried.
                using (var work = new Transaction(document, "Optimize Run"))
                {
                    work.Start();
                    if (!TrySplitTerminal(document, bend.ElementIds, terminal, keepFeet, out PlacedCoupling? placed, out _)
                        || placed == null)
                    {
                        work.RollBack();
                        continue;
                    }
                    // Regenerates before commit so the new coupling's geometry can be read by
                    // MeasureCoupling below.
                    document.Regenerate();
                    work.Commit();
                    created = placed;
                }
                // The new coupling is tied to this bend and added to the cluster's coupling list
                // before it is measured.
                created.Bend1 = bend;
                couplings.Add(created);
                bend.UnsplitTerminals.Remove(terminal);
                // The elongation is per bend, so a split here changes the whole bend's length.
                bend.LengthFeet = ElongationService.CalculateAuditLengthFeet(document, bend.ElementIds, settings, lengthService);

                // If the coupling cannot be measured, it stays in the list but joins no group and
                // fills no slot. The method ends without trying other terminals.
                CouplingInfo? info = MeasureCoupling(document, created);
                if (info == null)
                {
                    return;
                }
                info.Group = reached;
                // AxisSign records whether the coupling's own axis runs with or against the group
                // axis. Every later delta is multiplied by it.
                info.AxisSign = created.Axis.DotProduct(reached.ReferenceAxis) >= 0 ? 1 : -1;
                info.StationFeet = info.Midpoint.DotProduct(reached.ReferenceAxis);
                // Same move limits as the middle window: the bend side may shrink to the minimum
                // conduit length, and the remainder side to this coupling's own Side2MinimumFeet.
                double needMinusFeet = -(info.Side1LengthFeet - MinimumConduitLengthFeet);
                double needPlusFeet = info.Side2LengthFeet - info.Coupling.Side2MinimumFeet;
                // The new member narrows the group's bounds, so later plane moves in
                // ExpandEndPlanes also respect it.
                reached.LowBoundFeet = Math.Max(reached.LowBoundFeet, info.AxisSign > 0 ? info.StationFeet + needMinusFeet : info.StationFeet - needPlusFeet);
                reached.HighBoundFeet = Math.Min(reached.HighBoundFeet, info.AxisSign > 0 ? info.StationFeet + needPlusFeet : info.StationFeet - needMinusFeet);
                reached.Members.Add(info);
                // Filling the slot lets the plane solvers and ApplyRun treat the new coupling as
                // this run's end.
                if (firstSlot)
                {
                    run.End1 = info;
                }
                else
                {
                    run.End2 = info;
                }
                DiagnosticsLogger.Log($"CreateBend: added a coupling at the group plane on an end kept whole at creation (keep {keepFeet:0.###}').");
                // Returns after the first successful split, so each call adds at most one
                // coupling.
                return;
            }
        }

        /// <summary>
        /// Pushes each end plane back out, no further than its group's high bound, until the
        /// tightest bend of every run it ends reaches the maximum length.
        /// </summary>
        private static bool ExpandEndPlanes(List<CouplingGroup> clusterGroups, List<AlignmentRun> clusterRuns, double maxFeet)
        {
            // Returns true when any plane moved, so a caller can recompute anything derived from
            // the planes.
            bool changed = false;
            foreach (CouplingGroup group in clusterGroups.Where(g => !g.IsMiddle && g.HasPlane))
            {
                // Never widens past the bound recorded for the group.
                double widenFeet = Math.Max(0.0, group.HighBoundFeet - group.PlaneStationFeet);
                foreach (AlignmentRun run in clusterRuns)
                {
                    // Counts how many ends of this run sit in the group, 0, 1 or 2. When both do,
                    // one plane move lengthens the bend twice.
                    int ends = (ReferenceEquals(run.End1?.Group, group) ? 1 : 0) +
                               (ReferenceEquals(run.End2?.Group, group) ? 1 : 0);
                    if (ends == 0)
                    {
                        continue;
                    }
                    (double bend1Feet, double bend2Feet) = PlannedRunLengths(run, maxFeet);
                    if (ReferenceEquals(run.End1?.Group, group))
                    {
                        // Limits the push to the room left below maxFeet, shared between this
                        // group's ends. Example: maxFeet 10, planned 8', both ends here gives (10
                        // − 8) / 2 = 1'.
                        widenFeet = Math.Min(widenFeet, (maxFeet - bend1Feet) / ends);
                    }
                    if (ReferenceEquals(run.End2?.Group, group))
                    {
                        // In a single-bend run both ends lengthen Bend1, so its predicted length
                        // is used for the second end as well.
                        widenFeet = Math.Min(widenFeet, (maxFeet - (run.Bend2 == null ? bend1Feet : bend2Feet)) / ends);
                    }
                }
                // Moves below tolerance are ignored, so repeated calls settle instead of creeping.
                if (widenFeet > LengthToleranceFeet)
                {
                    group.PlaneStationFeet += widenFeet;
                    changed = true;
                    DiagnosticsLogger.Log($"CreateBend: end plane pushed back out {widenFeet:0.###}' so the tightest bend reaches the max length.");
                }
            }
            return changed;
        }

        /// <summary>
        /// Moves a run's end couplings onto their planes in the document, then always hands off to
        /// FinishMiddle. When both end moves together break maxFeet, one end is dropped, and that
        /// end is marked failed.
        /// </summary>
        private static void ApplyRun(Document document, AlignmentRun run, double maxFeet)
        {
            // Deltas are measured from live midpoints. A null delta means the end has no move to
            // make; the unreachable flag says why.
            double? delta1 = PlanEndDelta(document, run.End1, out bool unreachable1);
            double? delta2 = PlanEndDelta(document, run.End2, out bool unreachable2);
            if (unreachable1)
            {
                // The chain cannot drive this coupling onto its plane.
                MarkFailed(run.End1);
            }
            if (unreachable2)
            {
                MarkFailed(run.End2);
            }
            // With no end to move, only the middle is adjusted.
            if (delta1 == null && delta2 == null)
            {
                FinishMiddle(document, run, maxFeet);
                return;
            }

            // Tried in order: both moves, then without the larger move, then without the smaller.
            // Example: deltas 1.5 and −0.5 give (1.5, −0.5), (null, −0.5), (1.5, null).
            var attempts = new List<(double? delta1, double? delta2)> { (delta1, delta2) };
            if (delta1 != null && delta2 != null)
            {
                // If both moves together break the max length, drop one end's move,
                // the larger one first.
                if (Math.Abs(delta1.Value) >= Math.Abs(delta2.Value))
                {
                    attempts.Add((null, delta2));
                    attempts.Add((delta1, null));
                }
                else
                {
                    attempts.Add((delta1, null));
                    attempts.Add((null, delta2));
                }
            }

            // The first feasible combination is applied and the method returns. A dropped move
            // counts as zero in the check.
            foreach ((double? a, double? b) in attempts)
            {
                if (!IsRunPlanFeasible(document, run.Middle?.Coupling, run.Bend1, run.Bend2, a ?? 0.0, b ?? 0.0, maxFeet))
                {
                    continue;
                }
                // Only a dropped move is logged.
                if (a == null && delta1 != null)
                {
                    DiagnosticsLogger.Log(
                        $"CreateBend: align: end coupling {run.End1.Coupling.UnionId!.Value} dropped — moving both ends " +
                        $"({delta1.Value:0.###}' / {delta2!.Value:0.###}') exceeds the run's max-length budget " +
                        $"(bends {run.Bend1?.LengthFeet ?? 0.0:0.###}' / {run.Bend2?.LengthFeet ?? 0.0:0.###}').");
                }
                if (b == null && delta2 != null)
                {
                    DiagnosticsLogger.Log(
                        $"CreateBend: align: end coupling {run.End2.Coupling.UnionId!.Value} dropped — moving both ends " +
                        $"({delta1!.Value:0.###}' / {delta2.Value:0.###}') exceeds the run's max-length budget " +
                        $"(bends {run.Bend1?.LengthFeet ?? 0.0:0.###}' / {run.Bend2?.LengthFeet ?? 0.0:0.###}').");
                }
                // A delta of zero still goes through TryApplyEndMove, which treats it as done
                // without touching the document.
                if (a != null)
                {
                    if (TryApplyEndMove(document, run.End1.Coupling, a.Value))
                    {
                        run.End1.Aligned = true;
                    }
                    else
                    {
                        MarkFailed(run.End1);
                    }
                }
                else if (delta1 != null)
                {
                    MarkFailed(run.End1);
                }
                if (b != null)
                {
                    if (TryApplyEndMove(document, run.End2.Coupling, b.Value))
                    {
                        run.End2.Aligned = true;
                    }
                    else
                    {
                        MarkFailed(run.End2);
                    }
                }
                else if (delta2 != null)
                {
                    MarkFailed(run.End2);
                }
                FinishMiddle(document, run, maxFeet);
                return;
            }

            // No combination fits, so neither end is moved. Every planned end is marked failed,
            // and the middle is still clamped to the current bend lengths.
            DiagnosticsLogger.Log(
                $"CreateBend: align: run with end coupling(s) {run.End1?.Coupling.UnionId!.Value.ToString() ?? "-"}/{run.End2?.Coupling.UnionId!.Value.ToString() ?? "-"}: " +
                $"no combination of the planned end moves ({delta1 ?? 0.0:0.###}' / {delta2 ?? 0.0:0.###}') fits the max length " +
                $"(bends {run.Bend1?.LengthFeet ?? 0.0:0.###}' / {run.Bend2?.LengthFeet ?? 0.0:0.###}'); ends left in place.");
            if (delta1 != null)
            {
                MarkFailed(run.End1);
            }
            if (delta2 != null)
            {
                MarkFailed(run.End2);
            }
            FinishMiddle(document, run, maxFeet);
        }

        /// <summary>
        /// The signed move (in feet, along the run axis) that brings an end's coupling midpoint
        /// onto its group plane; null when there is no plane, 0 when it is already there.
        /// Sets <paramref name="unreachable"/> when the move would leave a conduit below its
        /// minimum length.
        /// </summary>
        private static double? PlanEndDelta(Document document, CouplingInfo? end, out bool unreachable)
        {
            // The flag starts cleared and is only set when a plane exists but the move is
            // rejected.
            unreachable = false;
            CouplingGroup? group = end?.Group;
            if (group == null || !group.HasPlane || group.IsMiddle)
            {
                return null;
            }
            XYZ? midpoint = GetCouplingMidpoint(document, end!.Coupling.UnionId);
            if (midpoint == null)
            {
                return null;
            }
            // Reads the midpoint from the document rather than the cached StationFeet, so the move
            // is measured from where the coupling is now.
            double stationFeet = midpoint.DotProduct(group.ReferenceAxis);
            double deltaFeet = (group.PlaneStationFeet - stationFeet) * end.AxisSign;
            if (Math.Abs(deltaFeet) <= LengthToleranceFeet)
            {
                return 0.0;
            }
            // A negative move shortens the bend-side conduit. It is rejected when that conduit
            // would fall below the floor tested here.
            if (deltaFeet < 0 && GetConduitLengthFeet(document, end.Coupling.Side1ConduitId) + deltaFeet < 0.099)
            {
                DiagnosticsLogger.Log(
                    $"CreateBend: align: end coupling {end.Coupling.UnionId!.Value} cannot reach its plane — moving " +
                    $"{deltaFeet:0.###}' toward the bend would leave the bend-side conduit " +
                    $"({GetConduitLengthFeet(document, end.Coupling.Side1ConduitId):0.###}') below {MinimumConduitLengthFeet:0.###}'.");
                unreachable = true;
                return null;
            }
            // A positive move shortens the remainder conduit. It is rejected when that conduit
            // would fall below the coupling's Side2MinimumFeet, less tolerance.
            if (deltaFeet > 0 && GetConduitLengthFeet(document, end.Coupling.Side2ConduitId) - deltaFeet < end.Coupling.Side2MinimumFeet - LengthToleranceFeet)
            {
                DiagnosticsLogger.Log(
                    $"CreateBend: align: end coupling {end.Coupling.UnionId!.Value} cannot reach its plane — moving " +
                    $"{deltaFeet:0.###}' toward the remainder would leave the remainder conduit " +
                    $"({GetConduitLengthFeet(document, end.Coupling.Side2ConduitId):0.###}') below its minimum " +
                    $"{end.Coupling.Side2MinimumFeet:0.###}'.");
                unreachable = true;
                return null;
            }
            return deltaFeet;
        }

        /// <summary>
        /// Shifts the middle coupling toward its plane, or by zero when it has none. The move is
        /// always clamped so both bends stay within maxFeet and both pieces keep the minimum
        /// length.
        /// </summary>
        private static void FinishMiddle(Document document, AlignmentRun run, double maxFeet)
        {
            CouplingInfo? middle = run.Middle;
            if (middle == null)
            {
                return;
            }
            // Only a middle group with a plane gives a target; otherwise the wanted move stays 0.
            bool hasPlane = middle.Group is { HasPlane: true, IsMiddle: true };
            double wantedMoveFeet = 0.0;
            if (hasPlane)
            {
                XYZ? midpoint = GetCouplingMidpoint(document, middle.Coupling.UnionId);
                if (midpoint == null)
                {
                    MarkFailed(middle);
                    return;
                }
                // Signed move from the live midpoint to the plane. A positive move lengthens bend
                // 1 and shortens bend 2.
                wantedMoveFeet = (middle.Group!.PlaneStationFeet - midpoint.DotProduct(middle.Group.ReferenceAxis)) * middle.AxisSign;
            }

            // Clamp the move so the length maximum and the conduit minimum lengths still hold.
            double bend1Feet = run.Bend1?.LengthFeet ?? 0.0;
            // Uses the bend lengths stored on the run, not the planned ones, and the live conduit
            // lengths.
            double bend2Feet = run.Bend2?.LengthFeet ?? 0.0;
            double conduitSide1Feet = GetConduitLengthFeet(document, middle.Coupling.Side1ConduitId);
            double conduitSide2Feet = GetConduitLengthFeet(document, middle.Coupling.Side2ConduitId);
            // Example: maxFeet 10, bend1 8', bend2 11' and long pieces give a window from 1 to 2.
            // Even a middle with no plane is then shifted 1', so bend 2 becomes 10' and bend 1
            // becomes 9'.
            double minimumMoveFeet = Math.Max(bend2Feet - maxFeet, -(conduitSide1Feet - MinimumConduitLengthFeet));
            double maximumMoveFeet = Math.Min(maxFeet - bend1Feet, conduitSide2Feet - MinimumConduitLengthFeet);
            if (minimumMoveFeet > maximumMoveFeet + LengthToleranceFeet)
            {
                // No move keeps both the length maximum and the conduit minimums; the middle stays put.
                if (hasPlane)
                {
                    DiagnosticsLogger.Log(
                        $"CreateBend: align: middle coupling {middle.Coupling.UnionId!.Value} has no room to shift — " +
                        $"bends {bend1Feet:0.###}' / {bend2Feet:0.###}' with pieces {conduitSide1Feet:0.###}' / {conduitSide2Feet:0.###}' " +
                        "leave an empty window; left in place.");
                    MarkFailed(middle);
                }
                return;
            }
            // The wanted move is clamped into the window. A move that gets cut short leaves the
            // middle off its plane.
            double appliedMoveFeet = Math.Min(Math.Max(wantedMoveFeet, minimumMoveFeet), maximumMoveFeet);

            // A move within tolerance counts as done without calling TryApplyMove.
            bool moved = Math.Abs(appliedMoveFeet) <= LengthToleranceFeet || TryApplyMove(document, middle.Coupling, appliedMoveFeet);
            if (!hasPlane)
            {
                return; // The clamp still protects the length maximum.
            }
            // Aligned only when the move was made in full. A clamped or failed move marks the
            // middle failed, and a clamped one is also logged.
            if (moved && Math.Abs(appliedMoveFeet - wantedMoveFeet) <= LengthToleranceFeet)
            {
                middle.Aligned = true;
            }
            else
            {
                if (moved)
                {
                    DiagnosticsLogger.Log(
                        $"CreateBend: align: middle coupling {middle.Coupling.UnionId!.Value} moved {appliedMoveFeet:0.###}' of the " +
                        $"{wantedMoveFeet:0.###}' needed to reach its plane (clamped by bends {bend1Feet:0.###}' / {bend2Feet:0.###}' " +
                        $"and pieces {conduitSide1Feet:0.###}' / {conduitSide2Feet:0.###}').");
                }
                MarkFailed(middle);
            }
        }

        /// <summary>
        /// True when the run's bends, with the end moves (delta1, delta2) applied, still fit the
        /// max length: a single bend directly, two bends each with its own end's move, or with a middle
        /// coupling that still has room to shift.
        /// </summary>
        private static bool IsRunPlanFeasible(
            Document document,
            PlacedCoupling? middle,
            CreatedBend? bend1,
            CreatedBend? bend2,
            double delta1,
            double delta2,
            double maxFeet)
        {
            // Without a middle, the bends cannot trade length. With two bends each must fit on its
            // own; with one bend both end moves add to it; with no bend the plan always fits.
            if (middle == null)
            {
                CreatedBend? bend = bend1 ?? bend2;
                return bend1 != null && bend2 != null
                    ? bend1.LengthFeet + delta1 <= maxFeet + LengthToleranceFeet && bend2.LengthFeet + delta2 <= maxFeet + LengthToleranceFeet
                    : bend == null || bend.LengthFeet + delta1 + delta2 <= maxFeet + LengthToleranceFeet;
            }
            // With a middle, the check is whether its move window is still non-empty after the end
            // moves. This uses the same limits as FinishMiddle.
            double bend1Feet = (bend1?.LengthFeet ?? 0.0) + delta1;
            double bend2Feet = (bend2?.LengthFeet ?? 0.0) + delta2;
            double minimumMoveFeet = Math.Max(bend2Feet - maxFeet, -(GetConduitLengthFeet(document, middle.Side1ConduitId) - MinimumConduitLengthFeet));
            double maximumMoveFeet = Math.Min(maxFeet - bend1Feet, GetConduitLengthFeet(document, middle.Side2ConduitId) - MinimumConduitLengthFeet);
            // Tolerance lets a window that is empty by a rounding margin still count as feasible.
            return minimumMoveFeet <= maximumMoveFeet + LengthToleranceFeet;
        }

        /// <summary>
        /// Formats an axis as three-decimal X, Y, Z for log text.
        /// </summary>
        private static string FormatAxis(XYZ axis)
        {
            return $"({axis.X:0.###}, {axis.Y:0.###}, {axis.Z:0.###})";
        }

        /// <summary>
        /// Moves within tolerance count as success without touching the document. Any other move is
        /// passed to TryApplyMove.
        /// </summary>
        private static bool TryApplyEndMove(Document document, PlacedCoupling end, double deltaFeet)
        {
            return Math.Abs(deltaFeet) <= LengthToleranceFeet || TryApplyMove(document, end, deltaFeet);
        }
    }
}
