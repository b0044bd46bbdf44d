/*
 * Plans how much straight conduit to keep beside each bend group in a chain and then cuts conduits
 * with union fittings to match that plan. TryPlanLayout works left to right. It sets the first
 * group's head keep from the start straight, then splits each straight between two groups into a
 * tail for the left group and a head for the right group. Each head becomes the next group's
 * starting keep, and the end straight is handled last. The split helpers modify the document and
 * regenerate it between steps. They detach neighbours before cutting and reconnect them
 * afterwards. CaptureConnections and RestoreConnections record joints within a side and later
 * realign fitting instances before reconnecting them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands
{
    internal sealed partial class CreateBendCommand : IExternalCommand
    {
        // Plans how much straight each bend group keeps on either side. Boundaries follow the shared constraint when one is given;
        // otherwise they take both donations when they fit, then a two-coupling split, then a single coupling. Returns null when nothing fits.
        private static LayoutPlan TryPlanLayout(List<ChainSegment> segments, List<BendGroup> groups, double maxFeet, double plainMinFeet, MultiBendPlanConstraint planConstraint, bool endIsFixed, List<ElementId> culpritIds, out string error)
        {
            // Error stays null on success; every failure path sets it, adds the offending
            // segment's ids to culpritIds and returns null.
            error = null;
            DiagnosticsLogger.Log($"CreateBend: multi-bend plan: {groups.Count} bend group(s) with fixed lengths {string.Join("'/", groups.Select(group => group.FixedLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)))}'.");
            // A fixed end has no straight of its own to reserve, so the end reserve is computed
            // from zero.
            double endStraightFeet = endIsFixed ? 0.0 : segments[segments.Count - 1].LengthFeet;
            // Gives the total length a group may span, including its kept straights. A group
            // within the limit gets maxFeet. An oversized group gets its fixed length plus a
            // reserve on each side, for example 9.2 + 0.5 + 0.5 = 10.2 for an interior group.
            // Budget minus fixed length is the straight allowance shared by the group's head and
            // tail.
            double GroupBudgetFeet(int index)
            {
                BendGroup group = groups[index];
                if (!group.ExceedsMax)
                {
                    return maxFeet;
                }

                double leftReserve = index == 0 ? StartTerminalReserveFeet(segments[0].LengthFeet) : 0.5;
                double rightReserve = index == groups.Count - 1 ? EndTerminalReserveFeet(endStraightFeet, endIsFixed) : 0.5;
                return group.FixedLengthFeet + leftReserve + rightReserve;
            }

            // headKeeps[i] is the straight kept before group i, and there is one boundary per gap
            // between consecutive groups. A single group gives an empty boundary array, and the
            // code expects at least one group.
            var headKeeps = new double[groups.Count];
            var boundaries = new BoundaryPlan[groups.Count - 1];
            // The start straight draws on the first group's whole allowance, because no head keep
            // exists yet; splitFirst reports whether it must be cut.
            if (!PlanTerminalKeep(segments[0].LengthFeet, GroupBudgetFeet(0) - groups[0].FixedLengthFeet, out headKeeps[0], out bool splitFirst))
            {
                DiagnosticsLogger.Log($"CreateBend: start keep infeasible: straight={segments[0].LengthFeet:0.###}', budget={GroupBudgetFeet(0) - groups[0].FixedLengthFeet:0.###}', " +
                    $"requiredKeep>={MinimumConduitLengthFeet:0.###}', requiredRemainder>={MinimumSplitRemainderFeet:0.###}'");
                error = "the resulting straight lengths would be too short.";
                culpritIds.AddRange(segments[0].ElementIds);
                return null;
            }

            // A cut needs a single conduit element, so a start straight made of several pieces is
            // rejected only when a split is actually required.
            if (splitFirst && segments[0].ElementIds.Count != 1)
            {
                error = "an end straight is made of multiple connected pieces and cannot be split cleanly.";
                culpritIds.AddRange(segments[0].ElementIds);
                return null;
            }

            // The shared constraint is used only when all three per-boundary arrays match the
            // boundary count; otherwise every boundary is planned freely.
            bool constrainedBoundaries = planConstraint != null
                && planConstraint.SharedCouplingCount.Length == boundaries.Length
                && planConstraint.SharedTailFeet.Length == boundaries.Length
                && planConstraint.SharedHeadFeet.Length == boundaries.Length;
            for (int boundaryIndex = 0; boundaryIndex < boundaries.Length; boundaryIndex++)
            {
                // The boundary straight is the segment right after the left group's last segment.
                ChainSegment straight = segments[groups[boundaryIndex].LastSegmentIndex + 1];
                double leftBudget = GroupBudgetFeet(boundaryIndex) - groups[boundaryIndex].FixedLengthFeet;
                double rightBudget = GroupBudgetFeet(boundaryIndex + 1) - groups[boundaryIndex + 1].FixedLengthFeet;
                // The right group must still keep room for its own far side, either a 0.5 ft
                // interior reserve or the end reserve, so the head cannot use the whole right
                // allowance.
                double rightReserve = boundaryIndex + 1 == groups.Count - 1 ? EndTerminalReserveFeet(endStraightFeet, endIsFixed) : 0.5;
                double rightCapacityFeet = rightBudget - rightReserve;
                var boundary = new BoundaryPlan { Straight = straight };

                if (constrainedBoundaries)
                {
                    double sharedTail = planConstraint.SharedTailFeet[boundaryIndex];
                    // With two couplings the straight holds a tail, a plain middle piece of at
                    // least plainMinFeet and a head. Each of the three checks allows
                    // LengthToleranceFeet of slack.
                    if (planConstraint.SharedCouplingCount[boundaryIndex] == 2)
                    {
                        double sharedHead = planConstraint.SharedHeadFeet[boundaryIndex];
                        if (headKeeps[boundaryIndex] + sharedTail > leftBudget + LengthToleranceFeet
                            || sharedTail + sharedHead + plainMinFeet > straight.LengthFeet + LengthToleranceFeet
                            || sharedHead > rightCapacityFeet + LengthToleranceFeet)
                        {
                            DiagnosticsLogger.Log($"CreateBend: boundary {boundaryIndex + 1} failed: shared allocation tail={sharedTail:0.###}'/head={sharedHead:0.###}' does not fit " +
                                $"(straight={straight.LengthFeet:0.###}', headCap={rightCapacityFeet:0.###}', budgets={leftBudget:0.###}'/{rightBudget:0.###}')");
                            error = "a straight between bends is too short to fit the bends around it.";
                            culpritIds.AddRange(straight.ElementIds);
                            return null;
                        }

                        boundary.CouplingCount = 2;
                        boundary.TailKeepFeet = sharedTail;
                        boundary.HeadKeepFeet = sharedHead;
                    }
                    else
                    {
                        // With one coupling the head is whatever the shared tail leaves of the
                        // straight, and it must be at least 0.5 ft and within the right capacity.
                        double head = straight.LengthFeet - sharedTail;
                        if (headKeeps[boundaryIndex] + sharedTail > leftBudget + LengthToleranceFeet
                            || head < 0.5 - LengthToleranceFeet
                            || head > rightCapacityFeet + LengthToleranceFeet)
                        {
                            DiagnosticsLogger.Log($"CreateBend: boundary {boundaryIndex + 1} failed: shared single-coupling tail={sharedTail:0.###}' does not fit " +
                                $"(straight={straight.LengthFeet:0.###}', headCap={rightCapacityFeet:0.###}', budgets={leftBudget:0.###}'/{rightBudget:0.###}')");
                            error = "a straight between bends is too short to fit the bends around it.";
                            culpritIds.AddRange(straight.ElementIds);
                            return null;
                        }

                        boundary.CouplingCount = 1;
                        boundary.TailKeepFeet = sharedTail;
                        boundary.HeadKeepFeet = head;
                    }
                }
                else
                {
                    // Take the full donations from both sides when they fit; otherwise try a two-coupling split, then a single coupling.
                    double wantTail = Math.Max(0.5, leftBudget - headKeeps[boundaryIndex]);
                    // The head takes at most half the right allowance, so the right group's own
                    // tail keeps the other half.
                    double headCap = Math.Min(rightBudget / 2.0, rightCapacityFeet);
                    // A constraint's minimum boundary straight can make this first test stricter
                    // than the real length. The fallbacks below still use the full straight.
                    double effectiveFeet = planConstraint != null && boundaryIndex < planConstraint.BoundaryMinStraightFeet.Length
                        ? Math.Min(straight.LengthFeet, planConstraint.BoundaryMinStraightFeet[boundaryIndex])
                        : straight.LengthFeet;

                    // Example: leftBudget 10 and headKeep 3 give wantTail 7. rightBudget 10 and
                    // capacity 9.5 give headCap 5. A 14 ft straight with plainMin 1 passes because
                    // 12 <= 13, which leaves a 2 ft plain middle.
                    if (wantTail + headCap <= effectiveFeet - plainMinFeet)
                    {
                        boundary.CouplingCount = 2;
                        boundary.TailKeepFeet = wantTail;
                        boundary.HeadKeepFeet = headCap;
                    }
                    else if (TryAllocateBoundary(straight.LengthFeet - plainMinFeet, wantTail, rightCapacityFeet, out double tail2))
                    {
                        boundary.CouplingCount = 2;
                        boundary.TailKeepFeet = tail2;
                        boundary.HeadKeepFeet = straight.LengthFeet - plainMinFeet - tail2;
                    }
                    else if (TryAllocateBoundary(straight.LengthFeet, wantTail, rightCapacityFeet, out double tail1))
                    {
                        boundary.CouplingCount = 1;
                        boundary.TailKeepFeet = tail1;
                        boundary.HeadKeepFeet = straight.LengthFeet - tail1;
                    }
                    else
                    {
                        DiagnosticsLogger.Log($"CreateBend: boundary {boundaryIndex + 1} failed: straight={straight.LengthFeet:0.###}', effective={effectiveFeet:0.###}', " +
                            $"wantTail={wantTail:0.###}', headCap={rightCapacityFeet:0.###}', budgets={leftBudget:0.###}'/{rightBudget:0.###}', plainMin={plainMinFeet:0.###}'");
                        error = "a straight between bends is too short to fit the bends around it.";
                        culpritIds.AddRange(straight.ElementIds);
                        return null;
                    }
                }

                // The single-element check comes after allocation, so a straight that fits still
                // fails when it is made of several connected pieces, whatever the coupling count.
                if (straight.ElementIds.Count != 1)
                {
                    error = "a straight between bends is made of multiple connected pieces and cannot be split cleanly.";
                    culpritIds.AddRange(straight.ElementIds);
                    return null;
                }

                // This head keep is what the next iteration subtracts from the right group's
                // allowance when it computes wantTail.
                headKeeps[boundaryIndex + 1] = boundary.HeadKeepFeet;
                boundaries[boundaryIndex] = boundary;
                DiagnosticsLogger.Log($"CreateBend: boundary {boundaryIndex + 1}: straight={straight.LengthFeet:0.###}', tail={boundary.TailKeepFeet:0.###}', head={boundary.HeadKeepFeet:0.###}', couplings={boundary.CouplingCount}");
            }

            // With a fixed end the last tail keep stays 0 and nothing is split at the end.
            double lastTailKeepFeet = 0.0;
            bool splitLast = false;
            if (!endIsFixed)
            {
                // The end straight only gets what remains of the last group's allowance after its
                // head keep. TryPlanOuterKeep keeps it whole if it fits, with no remainder slack
                // required.
                if (!TryPlanOuterKeep(segments[segments.Count - 1].LengthFeet, GroupBudgetFeet(groups.Count - 1) - groups[groups.Count - 1].FixedLengthFeet - headKeeps[headKeeps.Length - 1], out lastTailKeepFeet, out splitLast))
                {
                    DiagnosticsLogger.Log($"CreateBend: end keep infeasible: straight={segments[segments.Count - 1].LengthFeet:0.###}', " +
                        $"budget={GroupBudgetFeet(groups.Count - 1) - groups[groups.Count - 1].FixedLengthFeet - headKeeps[headKeeps.Length - 1]:0.###}', " +
                        $"requiredKeep>={MinimumConduitLengthFeet:0.###}', requiredRemainder>={MinimumSplitRemainderFeet:0.###}'");
                    error = "the resulting straight lengths would be too short.";
                    culpritIds.AddRange(segments[segments.Count - 1].ElementIds);
                    return null;
                }

                if (splitLast && segments[segments.Count - 1].ElementIds.Count != 1)
                {
                    error = "an end straight is made of multiple connected pieces and cannot be split cleanly.";
                    culpritIds.AddRange(segments[segments.Count - 1].ElementIds);
                    return null;
                }
            }

            return new LayoutPlan { HeadKeeps = headKeeps, Boundaries = boundaries, LastTailKeepFeet = lastTailKeepFeet, SplitFirst = splitFirst, SplitLast = splitLast };
        }

        // Checks whether a straight of totalFeet can be split into a tail of at most tailBudgetFeet and a head of at most headCapFeet,
        // each at least 0.5 ft. Writes the longest allowed tail.
        private static bool TryAllocateBoundary(double totalFeet, double tailBudgetFeet, double headCapFeet, out double tailFeet)
        {
            // The tail must be long enough that the head, which is total minus tail, stays within
            // headCapFeet, and short enough to leave a 0.5 ft head. Example: total 9, budget 7,
            // cap 9.5 gives a range of 0.5 to 7, and tail 7 is written. The maximum is written
            // even when the range is empty and false is returned.
            double minimumTailFeet = Math.Max(0.5, totalFeet - headCapFeet);
            double maximumTailFeet = Math.Min(tailBudgetFeet, totalFeet - 0.5);
            tailFeet = maximumTailFeet;
            return minimumTailFeet <= maximumTailFeet + LengthToleranceFeet;
        }

        /// <summary>
        /// Decides how much of a start straight to keep within budgetFeet. The straight is kept
        /// whole only if it fits with MinimumSplitRemainderFeet still spare in the budget.
        /// </summary>
        private static bool PlanTerminalKeep(double outerLengthFeet, double budgetFeet, out double keepFeet, out bool requiresSplit)
        {
            double maximumKeepWithRemainderFeet = budgetFeet - MinimumSplitRemainderFeet;
            if (outerLengthFeet <= maximumKeepWithRemainderFeet + LengthToleranceFeet)
            {
                keepFeet = outerLengthFeet;
                requiresSplit = false;
                return keepFeet >= MinimumConduitLengthFeet;
            }

            // When split, the keep is the least of half the budget, the budget minus the remainder
            // minimum, and the straight minus the remainder minimum. The cut-off piece therefore
            // always reaches that minimum, and the keep must still reach MinimumConduitLengthFeet.
            keepFeet = Math.Min(Math.Min(budgetFeet / 2.0, maximumKeepWithRemainderFeet), outerLengthFeet - MinimumSplitRemainderFeet);
            requiresSplit = true;
            return keepFeet >= MinimumConduitLengthFeet;
        }

        /// <summary>
        /// Keeps the whole end straight whenever it is within budget, and never reports a split in
        /// that case.
        /// </summary>
        private static bool TryPlanOuterKeep(double outerLengthFeet, double budgetFeet, out double keepFeet, out bool requiresSplit)
        {
            keepFeet = outerLengthFeet;
            requiresSplit = false;
            if (outerLengthFeet <= budgetFeet + LengthToleranceFeet)
            {
                return true;
            }

            // Keep as much as the budget allows, but shorten the keep if the cut-off piece would
            // be under MinimumSplitRemainderFeet. For example, a 10 ft straight with a 9.5 ft
            // budget keeps 10 minus that minimum.
            keepFeet = budgetFeet;
            if (outerLengthFeet - keepFeet < MinimumSplitRemainderFeet)
            {
                keepFeet = outerLengthFeet - MinimumSplitRemainderFeet;
            }

            requiresSplit = true;
            return keepFeet >= MinimumConduitLengthFeet;
        }

        // Splitting a terminal conduit can disturb connections within the side; they are captured first and restored after the split.
        private static bool TrySplitTerminal(Document document, IReadOnlyCollection<ElementId> sideIds, TerminalConduitInfo terminal, double keepFeet, out PlacedCoupling coupling, out string error)
        {
            // The snapshot must be taken before the split, while the original joints still exist.
            List<(ElementId ownerId, ElementId otherId, XYZ point)> snapshot = CaptureConnections(document, sideIds);
            if (!TrySplitWithUnion(document, terminal, keepFeet, out coupling, out error))
            {
                return false;
            }

            // Regenerate so connector positions reflect the split before joints are realigned.
            document.Regenerate();
            RestoreConnections(document, snapshot);
            return true;
        }

        // Splits a conduit keepFromSide1Feet from its side-1 end and joins the two pieces with a union; the neighbours at both ends
        // are reconnected. Side 1 is the end nearer the given junction point.
        internal static bool TrySplitConduitWithUnion(Document document, ElementId conduitId, XYZ side1JunctionPoint, double keepFromSide1Feet, out string error)
        {
            return TrySplitMiddleWithUnion(document, conduitId, side1JunctionPoint, keepFromSide1Feet, out _, out error);
        }

        private static bool TrySplitMiddleWithUnion(Document document, ElementId middleConduitId, XYZ side1JunctionPoint, double keepFromSide1Feet, out PlacedCoupling coupling, out string error)
        {
            coupling = null;
            error = null;
            // Only a conduit whose location is a straight line can be split here.
            if (!(document.GetElement(middleConduitId) is Conduit middle) || !(middle.Location is LocationCurve middleLocation) || !(middleLocation.Curve is Line middleLine))
            {
                error = "unable to resolve the straight between the bends.";
                return false;
            }

            XYZ start = middleLine.GetEndPoint(0);
            XYZ end = middleLine.GetEndPoint(1);
            // Side 1 is the end closer to the junction point; an exact tie picks the line's start
            // point.
            bool startIsSide1 = start.DistanceTo(side1JunctionPoint) <= end.DistanceTo(side1JunctionPoint);
            XYZ side1End = startIsSide1 ? start : end;
            XYZ side2End = startIsSide1 ? end : start;
            XYZ axis = (side2End - side1End).Normalize();
            // The cut point lies keepFromSide1Feet along the conduit from the side-1 end toward
            // side 2.
            XYZ newEnd = side1End + (axis * keepFromSide1Feet);

            // Detach any neighbours from both ends first; otherwise one conduit stays joined to a fitting that must move with the other conduit.
            List<ElementId> side1NeighborIds = ConnectorUtility.DisconnectEndNeighbors(middle, side1End);
            List<ElementId> side2NeighborIds = ConnectorUtility.DisconnectEndNeighbors(middle, side2End);

            // A zero-offset copy duplicates the conduit in place. The original then becomes the
            // side-1 piece and the copy becomes the side-2 piece once their curves are reset
            // below.
            ICollection<ElementId> newIds = ElementTransformUtils.CopyElement(document, middle.Id, XYZ.Zero);
            if (!(document.GetElement(newIds.FirstOrDefault()) is Conduit side2Conduit) || !(side2Conduit.Location is LocationCurve side2Location))
            {
                error = "failed to create the conduit for the second bend.";
                return false;
            }

            middleLocation.Curve = Line.CreateBound(side1End, newEnd);
            side2Location.Curve = Line.CreateBound(newEnd, side2End);
            // Regenerate so both pieces have connectors at the new cut point before they are
            // looked up.
            document.Regenerate();

            // The connectors nearest the cut on each piece are the pair the union joins.
            Connector c1 = GetNearestConnector(middle, newEnd);
            Connector c2 = GetNearestConnector(side2Conduit, newEnd);
            if (c1 == null || c2 == null)
            {
                error = "unable to resolve the connectors at the middle split point.";
                return false;
            }

            FamilyInstance union;
            try
            {
                // A null result is reported as a missing union in the routing preferences, and an
                // exception is reported with its message.
                union = document.Create.NewUnionFitting(c1, c2);
                if (union == null)
                {
                    error = "no union fitting is defined for the conduit type's routing preferences.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "failed to place the union fitting: " + ex.Message;
                return false;
            }

            document.Regenerate();
            // Each piece is rejoined to the neighbours detached from its own end, using the end
            // points recorded before the cut.
            RestoreBendSideConnection(document, middle.Id, side1End, side1NeighborIds);
            RestoreBendSideConnection(document, side2Conduit.Id, side2End, side2NeighborIds);

            coupling = new PlacedCoupling
            {
                UnionId = union.Id,
                Axis = axis,
                Side1ConduitId = middle.Id,
                Side2ConduitId = side2Conduit.Id
            };
            return true;
        }

        // Walks the component from startId to endId; returns null unless the members form one unbranched chain covering all of them.
        private static List<ElementId> OrderChain(Document document, IReadOnlyCollection<ElementId> componentIds, ElementId startId, ElementId endId)
        {
            // Every step must find exactly one unvisited neighbour inside the component; a branch
            // or a dead end returns null.
            var componentSet = componentIds.ToHashSet();
            var ordered = new List<ElementId> { startId };
            var visited = new HashSet<ElementId> { startId };
            ElementId current = startId;
            while (current != endId)
            {
                Element element = document.GetElement(current);
                if (element == null)
                {
                    return null;
                }

                List<ElementId> next = GetConnectedNeighborIds(element).Where(neighborId => componentSet.Contains(neighborId) && !visited.Contains(neighborId)).Distinct().ToList();
                if (next.Count != 1)
                {
                    return null;
                }

                current = next[0];
                visited.Add(current);
                ordered.Add(current);
            }

            // Reaching endId is not enough: the walk must also visit every member, so stray
            // members fail. When startId equals endId, only a one-member component succeeds.
            return ordered.Count == componentSet.Count ? ordered : null;
        }

        /// <summary>
        /// Returns the origin of this element's connector that references the given neighbour, or
        /// null when no connector does.
        /// </summary>
        private static XYZ GetJunctionPoint(Element element, ElementId neighborId)
        {
            ConnectorSet connectors = GetConnectors(element);
            if (connectors == null)
            {
                return null;
            }

            foreach (Connector connector in connectors)
            {
                foreach (Connector reference in connector.AllRefs)
                {
                    if (reference.Owner is Element owner && owner.Id == neighborId)
                    {
                        return connector.Origin;
                    }
                }
            }

            return null;
        }

        private static List<(ElementId ownerId, ElementId otherId, XYZ point)> CaptureConnections(Document document, IReadOnlyCollection<ElementId> componentIds)
        {
            var componentSet = componentIds.ToHashSet();
            var snapshot = new List<(ElementId ownerId, ElementId otherId, XYZ point)>();
            foreach (ElementId id in componentIds)
            {
                Element element = document.GetElement(id);
                ConnectorSet connectors = element == null ? null : GetConnectors(element);
                if (connectors == null)
                {
                    continue;
                }

                foreach (Connector connector in connectors)
                {
                    if (!connector.IsConnected)
                    {
                        continue;
                    }

                    foreach (Connector reference in connector.AllRefs)
                    {
                        // Records only end-to-end joints between two different members of the
                        // component, skipping system owners. The id comparison stores each pair
                        // once, with the lower id as owner.
                        if (reference.ConnectorType != ConnectorType.End || !(reference.Owner is Element owner) || owner.Id == id || owner is MEPSystem || !componentSet.Contains(owner.Id) || id.Value >= owner.Id.Value)
                        {
                            continue;
                        }

                        // The stored point is the owner's connector origin at the time of capture.
                        snapshot.Add((id, owner.Id, connector.Origin));
                    }
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Runs two passes. The first moves fitting instances so each recorded pair of connectors
        /// coincides again, and the second reconnects them.
        /// </summary>
        private static void RestoreConnections(Document document, List<(ElementId ownerId, ElementId otherId, XYZ point)> snapshot)
        {
            foreach ((ElementId ownerId, ElementId otherId, XYZ point) in snapshot)
            {
                Element owner = document.GetElement(ownerId);
                Element other = document.GetElement(otherId);
                if (owner == null || other == null)
                {
                    continue;
                }

                Connector ownerConnector = GetNearestConnector(owner, point);
                Connector junctionConnector = GetNearestConnector(other, point);
                // Pairs whose connectors already coincide within tolerance need no move.
                if (ownerConnector == null || junctionConnector == null || ownerConnector.Origin.DistanceTo(junctionConnector.Origin) <= LengthToleranceFeet)
                {
                    continue;
                }

                Element mover;
                XYZ translation;
                // The other element moves when it is a fitting instance, otherwise the owner does.
                // When neither is a family instance, nothing moves and only the reconnection pass
                // applies.
                if (other is FamilyInstance)
                {
                    mover = other;
                    translation = ownerConnector.Origin - junctionConnector.Origin;
                }
                else if (owner is FamilyInstance)
                {
                    mover = owner;
                    translation = junctionConnector.Origin - ownerConnector.Origin;
                }
                else
                {
                    mover = null;
                    translation = XYZ.Zero;
                }

                if (mover != null)
                {
                    try
                    {
                        // The mover is detached from all its connections before moving. Any
                        // failure in this block is ignored and that pair is left as it is.
                        ConnectorUtility.DisconnectAllConnections(mover);
                        ElementTransformUtils.MoveElement(document, mover.Id, translation);
                        document.Regenerate();
                    }
                    catch
                    {
                    }
                }
            }

            // Reconnection waits until every move is done, because one move can shift connectors
            // that another pair depends on. Pairs already connected are skipped, and failed
            // connections are ignored.
            foreach ((ElementId ownerId, ElementId otherId, XYZ point) in snapshot)
            {
                Element owner = document.GetElement(ownerId);
                Element other = document.GetElement(otherId);
                if (owner == null || other == null)
                {
                    continue;
                }

                Connector ownerConnector = GetNearestConnector(owner, point);
                Connector junctionConnector = GetNearestConnector(other, point);
                if (ownerConnector != null && junctionConnector != null && !ownerConnector.IsConnectedTo(junctionConnector))
                {
                    try
                    {
                        ownerConnector.ConnectTo(junctionConnector);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
