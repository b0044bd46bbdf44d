/*
 * Plans and applies the shared planes on which the couplings of conduit bends are lined up, then
 * moves each coupling toward its plane. End groups get a plane from the bend with the largest
 * fixed part, and middle groups get one from the window that every run allows; terminal conduits
 * kept whole can then be split on an end plane. CouplingGroup station and bound fields, and each
 * CreatedBend's cached LengthFeet, are shared state that these steps read and change in turn.
 * SolveMiddlePlanes reads end planes through PlannedEndDeltaFeet, so end planes must be set first
 * for its windows to count them. ApplyRun checks each end-move combination against the max-length
 * budget, moves the ends and then the middle, and marks whatever cannot move as failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands
{
    internal sealed partial class CreateBendCommand : IExternalCommand
    {
        // Plans each end coupling group's shared target plane: a station along its group axis. For every group, the
        // member whose bend has the largest fixed part (bend length minus its end gaps) sets the plane so that bend
        // reaches the max length, clamped into the group's window. The planes are then pulled in until every run's
        // summed end moves fit the slack its bends leave below the max length, sharing the overrun equally between
        // the run's movable ends.
        private static void SolveEndPlanes(
            List<CouplingGroup> clusterGroups,
            List<AlignmentRun> clusterRuns,
            IReadOnlyDictionary<CreatedBend, List<CouplingInfo>> endCouplingsByBend,
            double maxFeet)
        {
            // Middle groups and single-member groups are skipped here, so they keep whatever
            // HasPlane value they already had.
            List<CouplingGroup> endGroups = clusterGroups
                .Where(group => !group.IsMiddle && group.Members.Count > 1)
                .ToList();

            if (endGroups.Count == 0)
            {
                return;
            }

            foreach (CouplingGroup group in endGroups)
            {
                // Starting at double.MinValue means the first member with a bend always wins,
                // because its fixed part is clamped to at least zero.
                double tightestBendFixedFeet = double.MinValue;
                // Stays at the mean station when no member has a bend.
                double placedPlaneStationFeet = group.MeanStationFeet;

                foreach (CouplingInfo member in group.Members)
                {
                    CreatedBend bend = member.Coupling.Bend1;

                    if (bend == null)
                    {
                        continue;
                    }

                    // When the bend has another end coupling, that coupling's Side1 gap is also
                    // removed, so the fixed part excludes both gaps. With a 9' bend, this gap 2'
                    // and the other 1.5', the fixed part is 5.5'.
                    double otherGapsAlreadyPlannedFeet = endCouplingsByBend.TryGetValue(bend, out List<CouplingInfo> twins)
                        ? twins.FirstOrDefault(end => !ReferenceEquals(end, member))?.Side1LengthFeet ?? 0d
                        : 0d;
                    double bendFixedFeet = Math.Max(0d, bend.LengthFeet - member.Side1LengthFeet - otherGapsAlreadyPlannedFeet);
                    // Ties keep the earlier member, because only a strictly larger fixed part
                    // replaces it.
                    if (bendFixedFeet <= tightestBendFixedFeet)
                    {
                        continue;
                    }

                    tightestBendFixedFeet = bendFixedFeet;
                    // What the max length leaves over the fixed part is split evenly between the
                    // bend's two ends, floored at the minimum piece. With a 10' max and 5.5'
                    // fixed, each end gets 2.25'.
                    double bendLengthFeet = Math.Max((maxFeet - bendFixedFeet) / 2d, MinimumConduitLengthFeet);
                    // The plane sits bendLengthFeet past the point Side1LengthFeet back from the
                    // coupling's station. A station of 20, Side1 of 2 and an end of 2.25 give a
                    // plane at 20.25.
                    placedPlaneStationFeet = member.StationFeet - member.Side1LengthFeet + bendLengthFeet;
                }

                // Clamped into [Low, High], and the low bound wins when the window is inverted.
                // With low 21 and high 20, the plane becomes 21.
                group.PlaneStationFeet = Math.Min(Math.Max(placedPlaneStationFeet, group.LowBoundFeet), Math.Max(group.HighBoundFeet, group.LowBoundFeet));
                group.HasPlane = true;

                DiagnosticsLogger.Log($"CreateBend: end group of {group.Members.Count} coupling(s); plane starts at station {group.PlaneStationFeet:0.###}' (binding bend fixed {Math.Max(0d, tightestBendFixedFeet):0.###}', floor {group.LowBoundFeet:0.###}').");
            }

            // Pulls the end planes in until every run's budget holds; the overrun is shared equally between the
            // run's end planes that can still move down.
            for (int pass = 0; pass < 8; pass++)
            {
                // Passes stop early once a pass pulls nothing; eight passes is the hard limit.
                bool pulledAny = false;

                foreach (AlignmentRun run in clusterRuns)
                {
                    List<CouplingInfo> runEnds = new List<CouplingInfo>();
                    // Null ends, ends without a plane and middle-group ends are left out of the
                    // budget.
                    if (run.End1?.Group is { HasPlane: true, IsMiddle: false })
                    {
                        runEnds.Add(run.End1);
                    }
                    if (run.End2?.Group is { HasPlane: true, IsMiddle: false })
                    {
                        runEnds.Add(run.End2);
                    }
                    if (runEnds.Count == 0)
                    {
                        continue;
                    }

                    // Overrun is the sum of the signed end shifts minus the run's slack. Shifts of
                    // +1.5' and +1.0' against 2' of slack give 0.5'.
                    double overrunFeet = runEnds.Sum(end => (end.Group.PlaneStationFeet - end.StationFeet) * end.AxisSign)
                        - RunSlackFeet(run, maxFeet);
                    int attempts = 0;
                    // Each run gets at most four sharing rounds per pass. An end stopped at its
                    // low bound leaves a remainder, which the next round spreads over the ends
                    // that can still move.
                    while (overrunFeet > LengthToleranceFeet && attempts++ < 4)
                    {
                        // Groups already within tolerance of their low bound cannot be pulled
                        // further.
                        List<CouplingInfo> movable = runEnds.Where(end => end.Group.PlaneStationFeet > end.Group.LowBoundFeet + LengthToleranceFeet).ToList();
                        if (movable.Count == 0)
                        {
                            break;
                        }
                        // An even split: 0.5' over two movable ends takes 0.25' from each.
                        double sharedFeet = overrunFeet / movable.Count;
                        foreach (CouplingInfo end in movable)
                        {
                            CouplingGroup group = end.Group;
                            // Never pulls a plane below its group's low bound.
                            double takenFeet = Math.Min(sharedFeet, group.PlaneStationFeet - group.LowBoundFeet);
                            if (takenFeet <= 0d)
                            {
                                continue;
                            }
                            // The group is shared by every run that has an end in it, so this
                            // change reaches other runs too. The outer passes recheck them.
                            group.PlaneStationFeet -= takenFeet;
                            overrunFeet -= takenFeet;
                            pulledAny = true;
                        }
                    }
                }

                if (!pulledAny)
                {
                    break;
                }
            }
        }

        // Feet by which a run's bends together fall short of the max length each (never negative).
        private static double RunSlackFeet(AlignmentRun run, double maxFeet)
        {
            // With a 10' max and bends of 8' and 9.5', the slack is 2 + 0.5 = 2.5'. A bend over
            // the max eats into the other bend's slack.
            double slackFeet = 0d;

            if (run.Bend1 != null)
            {
                slackFeet += maxFeet - run.Bend1.LengthFeet;
            }
            if (run.Bend2 != null)
            {
                slackFeet += maxFeet - run.Bend2.LengthFeet;
            }

            // A run already over the max in total has zero slack rather than a negative budget.
            return Math.Max(0d, slackFeet);
        }

        // Plans each middle coupling group's plane, intersecting the group's window with every run's window for its
        // middle coupling (bounded by the bends' planned lengths against the max and by the minimum piece on either
        // side). A group whose window comes out empty gets no plane; the widest such gap is returned as the deficit.
        private static double SolveMiddlePlanes(
            List<CouplingGroup> clusterGroups,
            List<AlignmentRun> clusterRuns,
            double maxFeet)
        {
            double biggestDeficitFeet = 0d;

            foreach (CouplingGroup group in clusterGroups
                .Where(g => g.IsMiddle && g.Members.Count > 1))
            {
                // Reset first, so a group whose window comes out empty ends up without a plane
                // even if it had one before.
                group.HasPlane = false;

                double lowBoundFeet = group.LowBoundFeet;
                double highBoundFeet = group.HighBoundFeet;

                // Only runs whose middle coupling belongs to this group narrow its window.
                foreach (AlignmentRun run in clusterRuns.Where(r => ReferenceEquals(r.Middle?.Group, group)))
                {
                    CouplingInfo middle = run.Middle;
                    // A middle shift r moves length from bend 2 to bend 1. Bend 1 plus its planned
                    // end shift plus r must stay at or under the max, which gives the upper limit
                    // bendLimitFeet.
                    double bendsFeet = (run.Bend1?.LengthFeet ?? 0d) + PlannedEndDeltaFeet(run.End1);
                    // Bend 2 plus its planned end shift minus r must stay at or under the max, so
                    // r must be at least restFeet.
                    double restFeet = (run.Bend2?.LengthFeet ?? 0d) + PlannedEndDeltaFeet(run.End2) - maxFeet;
                    // Side1 plus r must keep the minimum piece, and Side2 minus r must as well
                    // (next lines). Max 10', bends 8.5' and 9', Side1 3', Side2 4' and a 1'
                    // minimum allow r from -1' to 1.5'.
                    double restLimitFeet = -(middle.Side1LengthFeet - MinimumConduitLengthFeet);
                    double bendLimitFeet = maxFeet - bendsFeet;
                    double pieceLimitFeet = middle.Side2LengthFeet - MinimumConduitLengthFeet;
                    double maxBelowLineFeet = Math.Max(restFeet, restLimitFeet);
                    double maxAboveLineFeet = Math.Min(bendLimitFeet, pieceLimitFeet);
                    // Converts the local shift window into a station range along the group axis. A
                    // negative axis sign swaps and negates the limits: station 30 gives 29..31.5
                    // for sign +1 and 28.5..31 for sign -1.
                    double lowerLineFeet = middle.AxisSign > 0d
                        ? middle.StationFeet + maxBelowLineFeet
                        : middle.StationFeet - maxAboveLineFeet;
                    double upperLineFeet = middle.AxisSign > 0d
                        ? middle.StationFeet + maxAboveLineFeet
                        : middle.StationFeet - maxBelowLineFeet;

                    // Intersected across every run, so the plane must suit all of them at once.
                    lowBoundFeet = Math.Max(lowBoundFeet, lowerLineFeet);
                    highBoundFeet = Math.Min(highBoundFeet, upperLineFeet);
                }

                // An inverted window beyond tolerance is a deficit. Low 31 and high 30.4 record
                // 0.6'.
                if (lowBoundFeet > highBoundFeet + LengthToleranceFeet)
                {
                    biggestDeficitFeet = Math.Max(biggestDeficitFeet, lowBoundFeet - highBoundFeet);
                    continue;
                }

                // The plane is the members' mean station, clamped into the window.
                group.PlaneStationFeet = Math.Min(Math.Max(group.MeanStationFeet, lowBoundFeet), highBoundFeet);
                group.HasPlane = true;

                DiagnosticsLogger.Log($"CreateBend: middle group of {group.Members.Count} coupling(s); plane at station {group.PlaneStationFeet:0.###}' (window {lowBoundFeet:0.###}'..{highBoundFeet:0.###}').");
            }

            if (biggestDeficitFeet > 0d)
            {
                DiagnosticsLogger.Log($"CreateBend: middle planes short by {biggestDeficitFeet:0.###}'; pulling end planes in to make room.");
            }

            // Zero when every middle group found a window.
            return biggestDeficitFeet;
        }

        // The along-axis shift a planned-plane apply gives an end coupling: (plane - station) * sign, 0 with no plane
        // or at a middle-group plane.
        private static double PlannedEndDeltaFeet(CouplingInfo end)
        {
            CouplingGroup group = end?.Group;

            // Middle-group planes are excluded because their shift moves length between bends
            // rather than adding to one.
            if (group == null || !group.HasPlane || group.IsMiddle)
            {
                return 0d;
            }

            // A plane at 20.25, station 20 and axis sign -1 give -0.25'.
            return (group.PlaneStationFeet - end.StationFeet) * end.AxisSign;
        }

        // Projected (Bend1, Bend2) lengths after a run's planned plane moves. With a middle coupling its planned shift,
        // clamped into the window the bends and pieces allow (0 when that window is empty), moves length from bend 2
        // to bend 1.
        private static (double, double) PlannedRunLengths(AlignmentRun run, double maxFeet)
        {
            double delta1 = PlannedEndDeltaFeet(run.End1);
            double delta2 = PlannedEndDeltaFeet(run.End2);

            // Without a middle coupling, each end shift simply adds to the bend it measures
            // against.
            if (run.Middle == null)
            {
                if (run.Bend2 != null)
                {
                    return ((run.Bend1?.LengthFeet ?? 0d) + delta1, (run.Bend2?.LengthFeet ?? 0d) + delta2);
                }
                // A run with a single bend: both ends measure against the whole bend.
                return ((run.Bend1?.LengthFeet ?? 0d) + delta1 + delta2, 0d);
            }

            CouplingInfo middle = run.Middle;
            double bend1Feet = (run.Bend1?.LengthFeet ?? 0d) + delta1;
            double bend2Feet = (run.Bend2?.LengthFeet ?? 0d) + delta2;
            // The middle's planned shift, read from its group's plane; 0 when the group has none.
            double middleDeltaFeet = middle.Group is { HasPlane: true } middleGroup
                ? (middleGroup.PlaneStationFeet - middle.StationFeet) * middle.AxisSign
                : 0d;
            // The same shift window as in SolveMiddlePlanes, here built on the bend lengths after
            // the end shifts.
            double restLowFeet = Math.Max(bend2Feet - maxFeet, -(middle.Side1LengthFeet - MinimumConduitLengthFeet));
            double restHighFeet = Math.Min(maxFeet - bend1Feet, middle.Side2LengthFeet - MinimumConduitLengthFeet);
            // An empty window yields 0 rather than a clamp, because Min/Max on inverted bounds
            // would return restHighFeet.
            double restFeet = restLowFeet > restHighFeet
                ? 0d
                : Math.Min(Math.Max(middleDeltaFeet, restLowFeet), restHighFeet);

            // The middle shift keeps the run's total length. A 0.4' shift turns 8'/9' into
            // 8.4'/8.6'.
            return (bend1Feet + restFeet, bend2Feet - restFeet);
        }

        // Splits terminal conduits that were kept whole at creation where an end group's plane meets them, so those
        // ends also get a coupling on the plane.
        private static void SplitUnsplitTerminals(
            Document document,
            List<CouplingGroup> clusterGroups,
            List<AlignmentRun> clusterRuns,
            List<PlacedCoupling> couplings,
            BendIdSettings settings)
        {
            // Only end groups that already have a plane can receive a split.
            List<CouplingGroup> endGroups = clusterGroups
                .Where(group => !group.IsMiddle && group.HasPlane)
                .ToList();
            if (endGroups.Count == 0)
            {
                return;
            }

            // One length service is reused for every recalculation in this call.
            BendLengthService lengthService = new BendLengthService();

            foreach (AlignmentRun run in clusterRuns)
            {
                // Both slots are tried for each run; a slot that already has a coupling is skipped
                // inside.
                SplitTerminalAtPlane(document, lengthService, endGroups, run, couplings, settings, firstSlot: true);
                SplitTerminalAtPlane(document, lengthService, endGroups, run, couplings, settings, firstSlot: false);
            }
        }

        // SplitUnsplitTerminals' per-end step: when the run has no coupling in this slot, the governing bend's first
        // unsplit terminal that an end group's plane crosses (keeping at least the minimum piece and leaving half a
        // foot beyond) is split there; the new coupling joins the group and the run.
        private static void SplitTerminalAtPlane(
            Document document,
            BendLengthService lengthService,
            IReadOnlyList<CouplingGroup> endGroups,
            AlignmentRun run,
            List<PlacedCoupling> couplings,
            BendIdSettings settings,
            bool firstSlot)
        {
            if ((firstSlot ? run.End1 : run.End2) != null)
            {
                return;
            }

            // Reads as firstSlot ? Bend1 : (Bend2 ?? Bend1), so a run with one bend uses Bend1 for
            // its second slot as well.
            CreatedBend bend = firstSlot ? run.Bend1 : run.Bend2 ?? run.Bend1;
            if (bend == null || bend.UnsplitTerminals.Count == 0)
            {
                return;
            }

            // Iterates over a copy, because a successful split removes the terminal from
            // UnsplitTerminals.
            foreach (TerminalConduitInfo terminal in bend.UnsplitTerminals.ToList())
            {
                // Only straight conduits can be measured and split this way; anything else is
                // skipped.
                if (document.GetElement(terminal.ElementId) is not Conduit conduit ||
                    conduit.Location is not LocationCurve { Curve: Line line })
                {
                    continue;
                }

                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);
                // p0IsOuter is true when p0 is nearer the terminal's OuterConnectorOrigin. outer
                // is then the farther endpoint, and the direction runs from outer to inner.
                bool p0IsOuter = p0.DistanceTo(terminal.OuterConnectorOrigin) <= p1.DistanceTo(terminal.OuterConnectorOrigin);
                XYZ outer = p0IsOuter ? p1 : p0;
                XYZ inner = p0IsOuter ? p0 : p1;
                XYZ direction = (inner - outer).Normalize();

                CouplingGroup matchingGroup = null;
                double matchingKeepFeet = 0d;
                // Only groups whose ReferenceAxis gives the same DirectionKey as this direction
                // can cut this terminal.
                foreach (CouplingGroup group in endGroups.Where(g => DirectionKey(g.ReferenceAxis) == DirectionKey(direction)))
                {
                    // keepFeet is the distance along the axis from the outer end to the plane.
                    // Plane 25, outer at 21 and a 6' conduit keep 4' and leave 2'. The first group
                    // that leaves the minimum piece and at least 0.5' wins.
                    double keepFeet = group.PlaneStationFeet - outer.DotProduct(group.ReferenceAxis);
                    if (keepFeet >= MinimumConduitLengthFeet &&
                        line.Length - keepFeet >= 0.5)
                    {
                        matchingGroup = group;
                        matchingKeepFeet = keepFeet;
                        break;
                    }
                }

                if (matchingGroup == null)
                {
                    continue;
                }

                PlacedCoupling split;
                // Each split gets its own transaction and is rolled back when it fails, so a
                // failed split leaves the document as it was.
                using (Transaction transaction = new Transaction(document, "Optimize Run"))
                {
                    transaction.Start();
                    if (!TrySplitTerminal(document, bend.ElementIds, terminal, matchingKeepFeet, out split, out _) || split == null)
                    {
                        transaction.RollBack();
                        continue;
                    }
                    // Regenerated before commit so that the measurements below read the new
                    // geometry.
                    document.Regenerate();
                    transaction.Commit();
                }
                // Linked to its bend before measuring, so later moves update this bend's cached
                // length.
                split.Bend1 = bend;
                couplings.Add(split);
                bend.UnsplitTerminals.Remove(terminal);
                // Recomputed from the document, because the split changes the bend's geometry.
                bend.LengthFeet = ElongationService.CalculateAuditLengthFeet(document, bend.ElementIds, settings, lengthService);

                CouplingInfo info = MeasureCoupling(document, split);
                // If measuring fails, the split stays committed and listed in couplings, but
                // neither the group nor the run picks it up.
                if (info == null)
                {
                    return;
                }
                info.Group = matchingGroup;
                // The sign comes from projecting the coupling axis on the group axis; a zero
                // projection counts as +1.
                info.AxisSign = split.Axis.DotProduct(matchingGroup.ReferenceAxis) >= 0d ? 1 : -1;
                info.StationFeet = info.Midpoint.DotProduct(matchingGroup.ReferenceAxis);

                // The coupling may slide toward the bend until Side1 reaches the minimum piece,
                // and toward the remainder until Side2 reaches its own Side2MinimumFeet.
                double slideLowFeet = -(info.Side1LengthFeet - MinimumConduitLengthFeet);
                double slideHighFeet = info.Side2LengthFeet - info.Coupling.Side2MinimumFeet;
                // Narrows the group window the same way SolveMiddlePlanes does, swapping the
                // limits for a negative axis sign.
                matchingGroup.LowBoundFeet = Math.Max(matchingGroup.LowBoundFeet,
                    info.AxisSign > 0d ? info.StationFeet + slideLowFeet : info.StationFeet - slideHighFeet);
                matchingGroup.HighBoundFeet = Math.Min(matchingGroup.HighBoundFeet,
                    info.AxisSign > 0d ? info.StationFeet + slideHighFeet : info.StationFeet - slideLowFeet);
                matchingGroup.Members.Add(info);

                if (firstSlot)
                {
                    run.End1 = info;
                }
                else
                {
                    run.End2 = info;
                }
                DiagnosticsLogger.Log($"CreateBend: added a coupling at the group plane on an end kept whole at creation (keep {matchingKeepFeet:0.###}').");
                // At most one split per slot: the first fitting terminal ends the search.
                return;
            }
        }

        // Pushes each end plane back out as far as its window and every run's max-length budget allow (shared between
        // the run's ends in the group). Returns whether any group's plane moved.
        private static bool ExpandEndPlanes(
            List<CouplingGroup> clusterGroups,
            List<AlignmentRun> clusterRuns,
            double maxFeet)
        {
            bool anyExpanded = false;

            foreach (CouplingGroup group in clusterGroups.Where(g => !g.IsMiddle && g.HasPlane))
            {
                // The room to move starts as the distance up to the group's high bound, never
                // negative.
                double expandFeet = Math.Max(0d, group.HighBoundFeet - group.PlaneStationFeet);
                foreach (AlignmentRun run in clusterRuns)
                {
                    // A single-bend run can have both of its ends in this group, which makes this
                    // count 2.
                    int endsInGroup = (ReferenceEquals(run.End1?.Group, group) ? 1 : 0) + (ReferenceEquals(run.End2?.Group, group) ? 1 : 0);
                    if (endsInGroup == 0)
                    {
                        continue;
                    }

                    (double lengthFeet, double length2Feet) = PlannedRunLengths(run, maxFeet);
                    // The headroom is divided by the run's ends in the group, because raising the
                    // plane shifts each of them. A single-bend run at 9' under a 10' max with both
                    // ends in the group allows 0.5'.
                    if (ReferenceEquals(run.End1?.Group, group))
                    {
                        expandFeet = Math.Min(expandFeet, (maxFeet - lengthFeet) / endsInGroup);
                    }
                    if (ReferenceEquals(run.End2?.Group, group))
                    {
                        // In a single-bend run, End2 is checked against the whole bend's projected
                        // length.
                        expandFeet = Math.Min(expandFeet, (maxFeet - (run.Bend2 == null ? lengthFeet : length2Feet)) / endsInGroup);
                    }
                }

                if (expandFeet <= LengthToleranceFeet)
                {
                    continue;
                }

                // The group's tightest run then sits at the max length or the plane sits at its
                // high bound, whichever comes first.
                group.PlaneStationFeet += expandFeet;
                anyExpanded = true;
                DiagnosticsLogger.Log($"CreateBend: end plane pushed back out {expandFeet:0.###}' so the tightest bend reaches the max length.");
            }

            return anyExpanded;
        }

        /// <summary>
        /// Moves a run's end couplings to their planes and then settles the middle. The moves are
        /// tried together and then one at a time until the run's max-length budget holds. Every
        /// path ends in FinishMiddle, so the middle always sees the final cached bend lengths.
        /// </summary>
        private static void ApplyRun(Document document, AlignmentRun run, double maxFeet)
        {
            double? move1 = PlanEndDelta(document, run.End1, out bool end1Unreachable);
            double? move2 = PlanEndDelta(document, run.End2, out bool end2Unreachable);
            // Ends that cannot reach their plane without breaking a minimum piece are marked
            // failed and take no part in the options.
            if (end1Unreachable)
            {
                MarkFailed(run.End1);
            }
            if (end2Unreachable)
            {
                MarkFailed(run.End2);
            }

            // No end has a move planned, so only the middle needs settling.
            if (!move1.HasValue && !move2.HasValue)
            {
                FinishMiddle(document, run, maxFeet);
                return;
            }

            // The first option is always the plan as it stands.
            List<(double? move1, double? move2)> options = new List<(double? move1, double? move2)>
            {
                (move1, move2)
            };
            if (move1.HasValue && move2.HasValue)
            {
                // Both moves together may not fit: try keeping the smaller move and dropping the bigger one first.
                if (Math.Abs(move1.Value) >= Math.Abs(move2.Value))
                {
                    // With moves of 1.2' and 0.4', (null, 0.4) is tried before (1.2, null).
                    options.Add((null, move2));
                    options.Add((move1, null));
                }
                else
                {
                    options.Add((move1, null));
                    options.Add((null, move2));
                }
            }

            foreach ((double? optionMove1, double? optionMove2) in options)
            {
                // A dropped move counts as zero. Feasibility uses the cached bend lengths, which
                // are not yet changed by this run's moves.
                if (!IsRunPlanFeasible(document, run.Middle?.Coupling, run.Bend1, run.Bend2, optionMove1 ?? 0d, optionMove2 ?? 0d, maxFeet))
                {
                    continue;
                }

                // Logs only when a move that was planned is dropped by the chosen option.
                if (!optionMove1.HasValue && move1.HasValue)
                {
                    DiagnosticsLogger.Log($"CreateBend: align: end coupling {run.End1.Coupling.UnionId.Value} dropped — moving both ends " +
                        $"({move1.Value:0.###}' / {move2.Value:0.###}') exceeds the run's max-length budget " +
                        $"(bends {run.Bend1?.LengthFeet ?? 0d:0.###}' / {run.Bend2?.LengthFeet ?? 0d:0.###}').");
                }
                if (!optionMove2.HasValue && move2.HasValue)
                {
                    DiagnosticsLogger.Log($"CreateBend: align: end coupling {run.End2.Coupling.UnionId.Value} dropped — moving both ends " +
                        $"({move1.Value:0.###}' / {move2.Value:0.###}') exceeds the run's max-length budget " +
                        $"(bends {run.Bend1?.LengthFeet ?? 0d:0.###}' / {run.Bend2?.LengthFeet ?? 0d:0.###}').");
                }

                // End1 moves first, and its move updates the cached bend lengths before End2
                // moves. A mover refusal marks that end failed but still lets the other end move.
                if (optionMove1.HasValue)
                {
                    if (TryApplyEndMove(document, run.End1.Coupling, optionMove1.Value))
                    {
                        run.End1.Aligned = true;
                    }
                    else
                    {
                        MarkFailed(run.End1);
                    }
                }
                else if (move1.HasValue)
                {
                    MarkFailed(run.End1);
                }

                if (optionMove2.HasValue)
                {
                    if (TryApplyEndMove(document, run.End2.Coupling, optionMove2.Value))
                    {
                        run.End2.Aligned = true;
                    }
                    else
                    {
                        MarkFailed(run.End2);
                    }
                }
                else if (move2.HasValue)
                {
                    MarkFailed(run.End2);
                }

                // Runs after the end moves, so the middle window uses the updated bend lengths.
                FinishMiddle(document, run, maxFeet);
                return;
            }

            // No combination of the end moves fits the max-length budget: the ends stay in place.
            DiagnosticsLogger.Log($"CreateBend: align: run with end coupling(s) {run.End1?.Coupling.UnionId.Value.ToString() ?? "-"}/{run.End2?.Coupling.UnionId.Value.ToString() ?? "-"}: " +
                $"no combination of the planned end moves ({move1.GetValueOrDefault():0.###}' / {move2.GetValueOrDefault():0.###}') fits the max length " +
                $"(bends {run.Bend1?.LengthFeet ?? 0d:0.###}' / {run.Bend2?.LengthFeet ?? 0d:0.###}'); ends left in place.");
            // Ends with no planned move are not marked here; unreachable ones were marked above.
            if (move1.HasValue)
            {
                MarkFailed(run.End1);
            }
            if (move2.HasValue)
            {
                MarkFailed(run.End2);
            }

            FinishMiddle(document, run, maxFeet);
        }

        // The shift an end coupling needs to reach its group's shared plane, as a signed local-axis move (negative
        // moves toward the bend). 0 when it already sits on its plane; null with `unreachable` false when its group
        // has no end plane or the coupling cannot be found; null with `unreachable` true when the move would leave a
        // side conduit below its minimum.
        private static double? PlanEndDelta(Document document, CouplingInfo end, out bool unreachable)
        {
            // Reset first, so every early null return reports the end as reachable.
            unreachable = false;

            CouplingGroup group = end?.Group;
            if (group == null || !group.HasPlane || group.IsMiddle)
            {
                return null;
            }

            // Measured live from the document rather than from the stored station, so earlier
            // moves in this run are counted.
            XYZ midpoint = GetCouplingMidpoint(document, end.Coupling.UnionId);
            if (midpoint == null)
            {
                return null;
            }

            double planeOffsetFeet = midpoint.DotProduct(group.ReferenceAxis);
            // A plane at 20.25, a measured station of 20.6 and sign +1 give -0.35' toward the
            // bend.
            double deltaFeet = (group.PlaneStationFeet - planeOffsetFeet) * end.AxisSign;
            // Returns 0 rather than null, so the caller treats it as a planned move that is
            // already done.
            if (Math.Abs(deltaFeet) <= LengthToleranceFeet)
            {
                return 0d;
            }

            // A move toward the bend shortens the Side1 conduit, which must keep the minimum piece
            // within 0.001'.
            if (deltaFeet < 0d &&
                GetConduitLengthFeet(document, end.Coupling.Side1ConduitId) + deltaFeet < MinimumConduitLengthFeet - 0.001)
            {
                DiagnosticsLogger.Log($"CreateBend: align: end coupling {end.Coupling.UnionId.Value} cannot reach its plane — moving {deltaFeet:0.###}' toward the bend would leave the bend-side conduit " +
                    $"({GetConduitLengthFeet(document, end.Coupling.Side1ConduitId):0.###}') below {MinimumConduitLengthFeet:0.###}'.");
                unreachable = true;
                return null;
            }

            // A move toward the remainder shortens the Side2 conduit, which is checked against its
            // own Side2MinimumFeet.
            if (deltaFeet > 0d &&
                GetConduitLengthFeet(document, end.Coupling.Side2ConduitId) - deltaFeet < end.Coupling.Side2MinimumFeet - LengthToleranceFeet)
            {
                DiagnosticsLogger.Log($"CreateBend: align: end coupling {end.Coupling.UnionId.Value} cannot reach its plane — moving {deltaFeet:0.###}' toward the remainder would leave the remainder conduit " +
                    $"({GetConduitLengthFeet(document, end.Coupling.Side2ConduitId):0.###}') below its minimum {end.Coupling.Side2MinimumFeet:0.###}'.");
                unreachable = true;
                return null;
            }

            return deltaFeet;
        }

        // Moves a run's middle coupling toward its group's plane when one was planned, else by the least move that
        // puts it inside its feasibility window, clamped to the window the bends and pieces allow.
        private static void FinishMiddle(Document document, AlignmentRun run, double maxFeet)
        {
            CouplingInfo middle = run.Middle;
            if (middle == null)
            {
                return;
            }

            // Without a planned middle plane the desired move is 0, and the clamp below turns it
            // into the least move into the window. A window of 0.3..1.2 gives 0.3'.
            bool plannedTarget = middle.Group is { HasPlane: true, IsMiddle: true };
            double desiredFeet = 0d;
            if (plannedTarget)
            {
                XYZ midpoint = GetCouplingMidpoint(document, middle.Coupling.UnionId);
                if (midpoint == null)
                {
                    MarkFailed(middle);
                    return;
                }
                desiredFeet = (middle.Group.PlaneStationFeet - midpoint.DotProduct(middle.Group.ReferenceAxis)) * middle.AxisSign;
            }

            // Cached lengths, already updated by the run's end moves.
            double bend1Feet = run.Bend1?.LengthFeet ?? 0d;
            double bend2Feet = run.Bend2?.LengthFeet ?? 0d;
            // Live conduit lengths, so earlier moves are counted.
            double side1Feet = GetConduitLengthFeet(document, middle.Coupling.Side1ConduitId);
            double side2Feet = GetConduitLengthFeet(document, middle.Coupling.Side2ConduitId);
            double restLowFeet = Math.Max(bend2Feet - maxFeet, -(side1Feet - MinimumConduitLengthFeet));
            double restHighFeet = Math.Min(maxFeet - bend1Feet, side2Feet - MinimumConduitLengthFeet);
            // A middle without a planned target is left in place without being marked failed.
            if (restLowFeet > restHighFeet + LengthToleranceFeet)
            {
                // The window is empty: the middle coupling stays where it is.
                if (plannedTarget)
                {
                    DiagnosticsLogger.Log($"CreateBend: align: middle coupling {middle.Coupling.UnionId.Value} has no room to shift — " +
                        $"bends {bend1Feet:0.###}' / {bend2Feet:0.###}' with pieces {side1Feet:0.###}' / {side2Feet:0.###}' " +
                        $"leave an empty window; left in place.");
                    MarkFailed(middle);
                }
                return;
            }

            double appliedFeet = Math.Min(Math.Max(desiredFeet, restLowFeet), restHighFeet);
            // A move within tolerance counts as applied without calling the mover.
            bool applied = Math.Abs(appliedFeet) <= LengthToleranceFeet ||
                           TryApplyMove(document, middle.Coupling, appliedFeet);

            if (plannedTarget)
            {
                // Aligned only when the clamp did not shorten the move. A partial move is logged
                // and still marked failed.
                if (applied && Math.Abs(appliedFeet - desiredFeet) <= LengthToleranceFeet)
                {
                    middle.Aligned = true;
                }
                else
                {
                    if (applied)
                    {
                        DiagnosticsLogger.Log($"CreateBend: align: middle coupling {middle.Coupling.UnionId.Value} moved {appliedFeet:0.###}' of the {desiredFeet:0.###}' needed to reach its plane (clamped by bends {bend1Feet:0.###}' / {bend2Feet:0.###}' and pieces {side1Feet:0.###}' / {side2Feet:0.###}').");
                    }
                    MarkFailed(middle);
                }
            }
        }

        // Whether a run would still hold at these prospective end moves: with a middle coupling, its window (bounded by
        // the bends against the max and by the minimum pieces) must not be empty; without one, each bend plus its moves
        // must stay at or under the maximum.
        private static bool IsRunPlanFeasible(Document document, PlacedCoupling middle,
            CreatedBend bend1, CreatedBend bend2, double delta1Feet, double delta2Feet, double maxFeet)
        {
            if (middle == null)
            {
                // A single bend takes both end shifts. An 8.5' bend with moves of 0.6' and 0.8'
                // fails against a 10' max; two bends each take their own end's shift; with no bend
                // at all, the run passes.
                CreatedBend bend = bend1 ?? bend2;
                return bend1 != null && bend2 != null
                    ? bend1.LengthFeet + delta1Feet <= maxFeet + LengthToleranceFeet && bend2.LengthFeet + delta2Feet <= maxFeet + LengthToleranceFeet
                    : bend == null || bend.LengthFeet + delta1Feet + delta2Feet <= maxFeet + LengthToleranceFeet;
            }

            // The same window that FinishMiddle uses, with the prospective end shifts added to the
            // cached bend lengths.
            double bend1Feet = (bend1?.LengthFeet ?? 0d) + delta1Feet;
            double restLowFeet = Math.Max((bend2?.LengthFeet ?? 0d) + delta2Feet - maxFeet, -(GetConduitLengthFeet(document, middle.Side1ConduitId) - MinimumConduitLengthFeet));
            double restHighFeet = Math.Min(maxFeet - bend1Feet, GetConduitLengthFeet(document, middle.Side2ConduitId) - MinimumConduitLengthFeet);
            return restLowFeet <= restHighFeet + LengthToleranceFeet;
        }

        /// <summary>
        /// Renders an axis with each component to at most three decimals, for example (0, 1, 0).
        /// </summary>
        private static string FormatAxis(XYZ axis)
        {
            return $"({axis.X:0.###}, {axis.Y:0.###}, {axis.Z:0.###})";
        }

        // A non-zero planned move on an end coupling; a zero move is a no-op.
        private static bool TryApplyEndMove(Document document, PlacedCoupling end, double deltaFeet)
        {
            // A move within tolerance succeeds without calling the mover.
            return Math.Abs(deltaFeet) <= LengthToleranceFeet ||
                   TryApplyMove(document, end, deltaFeet);
        }

        // Shifts one coupling along its local axis and updates its bends' cached lengths (bend 1 gains what bend 2
        // loses). Returns false with the unit left in place when AlignCoupling skips it.
        private static bool TryApplyMove(Document document, PlacedCoupling coupling, double localDeltaFeet)
        {
            // Without a measurable midpoint nothing moves and false is returned.
            XYZ currentMidpoint = GetCouplingMidpoint(document, coupling.UnionId);
            if (currentMidpoint == null)
            {
                return false;
            }

            // The target is the live midpoint shifted along the coupling's own axis.
            XYZ targetMidpoint = currentMidpoint + coupling.Axis * localDeltaFeet;
            // Only a Skipped outcome counts as failure; any other outcome is treated as moved.
            if (AlignCouplingsCommand.AlignCoupling(document, coupling.UnionId, targetMidpoint, coupling.Axis, out string detail) ==
                AlignCouplingsCommand.AlignOutcome.Skipped)
            {
                DiagnosticsLogger.Log($"CreateBend: align: coupling {coupling.UnionId.Value} move of {localDeltaFeet:0.###}' skipped by the mover: {detail}");
                return false;
            }

            // The cache is updated only after the mover accepts the move, so the planning formulas
            // keep matching the document.
            ApplyBendLengthChange(coupling, localDeltaFeet);
            return true;
        }

        /// <summary>
        /// Mirrors the middle-shift rule in PlannedRunLengths: a +0.4' move adds 0.4' to Bend1 and
        /// takes 0.4' from Bend2. A missing bend is just skipped.
        /// </summary>
        private static void ApplyBendLengthChange(PlacedCoupling coupling, double localDeltaFeet)
        {
            if (coupling.Bend1 != null)
            {
                coupling.Bend1.LengthFeet += localDeltaFeet;
            }
            if (coupling.Bend2 != null)
            {
                coupling.Bend2.LengthFeet -= localDeltaFeet;
            }
        }
    }
}
