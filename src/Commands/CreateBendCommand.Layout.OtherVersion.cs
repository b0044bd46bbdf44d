/*
 * Plans and carries out the cutting of a conduit chain that runs through several bend groups.
 * TryPlanLayout walks the groups from left to right. Each group gets a length budget, either
 * maxFeet or its fixed length plus small reserves. From those budgets it decides how much of the
 * start straight, each straight between groups and the end straight each group keeps, and how many
 * couplings each cut needs. The head keep at one boundary counts against the right group's budget
 * at the next boundary or at the end. Split helpers duplicate a conduit, trim the original and the
 * copy, and join them with a union fitting; the terminal variant snapshots the component's
 * connections first and then moves fittings back and reconnects them. OrderChain and
 * GetJunctionPoint read the connector graph to order a non-branching component and to find where
 * two elements meet.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using alleBex.BendId.Integration.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace alleBex.BendId.Integration.Commands
{
    internal sealed partial class CreateBendCommand : IExternalCommand
    {
        /// <summary>
        /// On the first infeasible step this returns null, sets error and adds the offending
        /// straight's element ids to culpritIds. segments runs from the start straight to the end
        /// straight, and each group's LastSegmentIndex + 1 is the straight after it. A group's
        /// budget minus its fixed length is what its straights may keep. The start keep and every
        /// boundary head keep go into headKeeps, so the next step subtracts them from that same
        /// group's budget.
        /// </summary>
        private static CreateBendCommand.LayoutPlan TryPlanLayout(
            System.Collections.Generic.List<CreateBendCommand.ChainSegment> segments,
            System.Collections.Generic.List<CreateBendCommand.BendGroup> groups,
            double maxFeet,
            double plainMinFeet,
            CreateBendCommand.MultiBendPlanConstraint? planConstraint,
            bool endIsFixed,
            System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> culpritIds,
            out string? error)
        {
            error = null;
            DiagnosticsLogger.Log($"CreateBend: multi-bend plan: {groups.Count} bend group(s) with fixed lengths {string.Join("'/", groups.Select(g => g.FixedLengthFeet.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))}'.");

            // When the end is fixed, the end straight counts as zero length and no end keep is
            // planned; otherwise its full length feeds the end reserve.
            double endStraightFeet = endIsFixed ? 0.0 : segments![^1].LengthFeet;

            // A group within maxFeet gets maxFeet as its budget. A group over the limit gets only
            // its fixed length plus a reserve on each side: 0.5 at an inner boundary, or the
            // terminal reserve for the first or last group. Example: an inner over-limit group
            // with fixed length 12 gets 12 + 0.5 + 0.5 = 13, leaving 1 foot for its straights.
            double GroupBudgetFeet(int index)
            {
                CreateBendCommand.BendGroup group = groups![index];
                if (!group.ExceedsMax)
                {
                    return maxFeet;
                }

                double reserveLeftReduction = index == 0 ? StartTerminalReserveFeet(segments![0].LengthFeet) : 0.5;
                double reserveRightReduction = index == groups.Count - 1
                    ? EndTerminalReserveFeet(endStraightFeet, endIsFixed)
                    : 0.5;
                return group.FixedLengthFeet + reserveLeftReduction + reserveRightReduction;
            }

            // headKeeps[i] is the length of straight that group i keeps on its left side;
            // boundaryPlans has one entry for each straight between consecutive groups.
            var headKeeps = new double[groups!.Count];
            var boundaryPlans = new CreateBendCommand.BoundaryPlan[groups.Count - 1];

            // The start straight may use the first group's spare budget. When the straight is
            // longer than that, PlanTerminalKeep asks for a split and keeps at most half the spare
            // budget, leaving the rest for the tail added at the first boundary.
            if (!PlanTerminalKeep(segments![0].LengthFeet, GroupBudgetFeet(0) - groups[0].FixedLengthFeet, out headKeeps[0], out bool splitFirst))
            {
                DiagnosticsLogger.Log($"CreateBend: start keep infeasible: straight={segments[0].LengthFeet:0.###}', budget={GroupBudgetFeet(0) - groups[0].FixedLengthFeet:0.###}', " +
                    $"requiredKeep>={MinimumConduitLengthFeet:0.###}', requiredRemainder>={0.5:0.###}'");
                error = $"the resulting straight lengths would be too short.";
                culpritIds!.AddRange(segments[0].ElementIds);
                return null!;
            }

            // A split needs a single conduit to cut, so a start straight made of several pieces is
            // rejected.
            if (splitFirst && segments[0].ElementIds.Count != 1)
            {
                error = $"an end straight is made of multiple connected pieces and cannot be split cleanly.";
                culpritIds!.AddRange(segments[0].ElementIds);
                return null!;
            }

            // The constraint's shared values are used only when all three arrays match the
            // boundary count; otherwise each boundary is planned freely, still honoring
            // BoundaryMinStraightFeet where it is present.
            bool canShareCoupling = planConstraint is not null
                && planConstraint.SharedCouplingCount.Length == boundaryPlans.Length
                && planConstraint.SharedTailFeet.Length == boundaryPlans.Length
                && planConstraint.SharedHeadFeet.Length == boundaryPlans.Length;

            for (int boundary = 0; boundary < boundaryPlans.Length; boundary++)
            {
                // This straight lies between group boundary and group boundary + 1; its tail is
                // charged to the left group and its head to the right group.
                ChainSegment straight = segments![groups![boundary].LastSegmentIndex + 1];
                double leftBudget = GroupBudgetFeet(boundary) - groups[boundary].FixedLengthFeet;
                double rightBudget = GroupBudgetFeet(boundary + 1) - groups[boundary + 1].FixedLengthFeet;
                // reserveDown is what the right group must still leave for its own next straight
                // or the end, so reserveUp is the most its head may take here.
                double reserveDown = boundary + 1 == groups.Count - 1 ? EndTerminalReserveFeet(endStraightFeet, endIsFixed) : 0.5;
                double reserveUp = rightBudget - reserveDown;

                var plan = new CreateBendCommand.BoundaryPlan { Straight = straight };

                if (canShareCoupling)
                {
                    double sharedTail = planConstraint!.SharedTailFeet[boundary];

                    // A count of 2 cuts the straight into tail, a plain middle piece and head; any
                    // other count is planned as a single coupling.
                    if (planConstraint.SharedCouplingCount[boundary] == 2)
                    {
                        double sharedHead = planConstraint.SharedHeadFeet[boundary];
                        // All three tests must pass within LengthToleranceFeet: the left group's
                        // head keep and this tail stay within its budget, tail, head and
                        // plainMinFeet fit in the straight, and the head stays within reserveUp.
                        if (headKeeps[boundary] + sharedTail > leftBudget + CreateBendCommand.LengthToleranceFeet
                            || sharedTail + sharedHead + plainMinFeet > straight.LengthFeet + CreateBendCommand.LengthToleranceFeet
                            || sharedHead > reserveUp + CreateBendCommand.LengthToleranceFeet)
                        {
                            DiagnosticsLogger.Log($"CreateBend: boundary {boundary + 1} failed: shared allocation tail={sharedTail:0.###}'/head={sharedHead:0.###}' does not fit " +
                                $"(straight={straight.LengthFeet:0.###}', headCap={reserveUp:0.###}', budgets={leftBudget:0.###}'/{rightBudget:0.###}')");
                            error = $"a straight between bends is too short to fit the bends around it.";
                            culpritIds!.AddRange(straight.ElementIds);
                            return null!;
                        }

                        plan.CouplingCount = 2;
                        plan.TailKeepFeet = sharedTail;
                        plan.HeadKeepFeet = sharedHead;
                    }
                    else
                    {
                        // With one coupling the head is whatever the shared tail leaves, which
                        // must be at least about 0.5 and no more than reserveUp. Example: a
                        // straight of 6 with a tail of 2.5 gives a head of 3.5.
                        double headAdded = straight.LengthFeet - sharedTail;
                        if (headKeeps[boundary] + sharedTail > leftBudget + CreateBendCommand.LengthToleranceFeet
                            || headAdded < 0.499
                            || headAdded > reserveUp + CreateBendCommand.LengthToleranceFeet)
                        {
                            DiagnosticsLogger.Log($"CreateBend: boundary {boundary + 1} failed: shared single-coupling tail={sharedTail:0.###}' does not fit " +
                                $"(straight={straight.LengthFeet:0.###}', headCap={reserveUp:0.###}', budgets={leftBudget:0.###}'/{rightBudget:0.###}')");
                            error = $"a straight between bends is too short to fit the bends around it.";
                            culpritIds!.AddRange(straight.ElementIds);
                            return null!;
                        }

                        plan.CouplingCount = 1;
                        plan.TailKeepFeet = sharedTail;
                        plan.HeadKeepFeet = headAdded;
                    }
                }
                else
                {
                    // leftOver is the left group's spare budget after its head keep, floored at
                    // 0.5, so a tail is never planned below half a foot. headCap is at most half
                    // of the right group's spare budget, so that group keeps room for its next
                    // straight.
                    double leftOver = System.Math.Max(0.5, leftBudget - headKeeps[boundary]);
                    double headCap = System.Math.Min(rightBudget / 2.0, reserveUp);
                    // A constraint can lower the straight length used in the roomy two-coupling
                    // test, but never above the actual length.
                    double effectiveMin = planConstraint is not null && boundary < planConstraint.BoundaryMinStraightFeet.Length
                        ? System.Math.Min(straight.LengthFeet, planConstraint.BoundaryMinStraightFeet[boundary])
                        : straight.LengthFeet;

                    // The options are tried from most to least generous. First come both ideal
                    // keeps with a plain middle piece, then two couplings with the tail sized by
                    // TryAllocateBoundary over the straight minus plainMinFeet, then one coupling
                    // over the whole straight. Example: leftOver 2, headCap 3, plainMin 1 and a
                    // straight of 8 give 5 <= 7, so tail 2, head 3 and a 3-foot middle piece.
                    if (leftOver + headCap <= effectiveMin - plainMinFeet)
                    {
                        plan.CouplingCount = 2;
                        plan.TailKeepFeet = leftOver;
                        plan.HeadKeepFeet = headCap;
                    }
                    else if (TryAllocateBoundary(straight.LengthFeet - plainMinFeet, leftOver, reserveUp, out double chainTail))
                    {
                        plan.CouplingCount = 2;
                        plan.TailKeepFeet = chainTail;
                        // The head takes what remains after the tail and the plain middle piece;
                        // TryAllocateBoundary has already checked that this stays within
                        // reserveUp.
                        plan.HeadKeepFeet = straight.LengthFeet - plainMinFeet - chainTail;
                    }
                    else if (TryAllocateBoundary(straight.LengthFeet, leftOver, reserveUp, out double singleTail))
                    {
                        plan.CouplingCount = 1;
                        plan.TailKeepFeet = singleTail;
                        plan.HeadKeepFeet = straight.LengthFeet - singleTail;
                    }
                    else
                    {
                        DiagnosticsLogger.Log($"CreateBend: boundary {boundary + 1} failed: straight={straight.LengthFeet:0.###}', effective={effectiveMin:0.###}', " +
                            $"wantTail={leftOver:0.###}', headCap={reserveUp:0.###}', budgets={leftBudget:0.###}'/{rightBudget:0.###}', plainMin={plainMinFeet:0.###}'");
                        error = $"a straight between bends is too short to fit the bends around it.";
                        culpritIds!.AddRange(straight.ElementIds);
                        return null!;
                    }
                }

                // Every boundary is cut whichever option was chosen, so each straight between
                // bends must be a single conduit.
                if (straight.ElementIds.Count != 1)
                {
                    error = $"a straight between bends is made of multiple connected pieces and cannot be split cleanly.";
                    culpritIds!.AddRange(straight.ElementIds);
                    return null!;
                }

                // The head kept here counts against the right group's budget at the next boundary
                // or at the end.
                headKeeps[boundary + 1] = plan.HeadKeepFeet;
                boundaryPlans[boundary] = plan;
                DiagnosticsLogger.Log($"CreateBend: boundary {boundary + 1}: straight={straight.LengthFeet:0.###}', tail={plan.TailKeepFeet:0.###}', head={plan.HeadKeepFeet:0.###}', couplings={plan.CouplingCount}");
            }

            double lastTailKeepFeet = 0.0;
            bool splitLast = false;

            // A fixed end leaves lastTailKeepFeet at 0 and SplitLast false.
            if (!endIsFixed)
            {
                // The end straight may use whatever the last group has left after its fixed length
                // and its head keep.
                if (!TryPlanOuterKeep(segments![^1].LengthFeet, GroupBudgetFeet(groups.Count - 1) - groups[^1].FixedLengthFeet - headKeeps[^1], out lastTailKeepFeet, out splitLast))
                {
                    DiagnosticsLogger.Log($"CreateBend: end keep infeasible: straight={segments[^1].LengthFeet:0.###}', " +
                        $"budget={GroupBudgetFeet(groups.Count - 1) - groups[^1].FixedLengthFeet - headKeeps[^1]:0.###}', " +
                        $"requiredKeep>={MinimumConduitLengthFeet:0.###}', requiredRemainder>={0.5:0.###}'");
                    error = $"the resulting straight lengths would be too short.";
                    culpritIds!.AddRange(segments[^1].ElementIds);
                    return null!;
                }

                if (splitLast && segments[^1].ElementIds.Count != 1)
                {
                    error = $"an end straight is made of multiple connected pieces and cannot be split cleanly.";
                    culpritIds!.AddRange(segments[^1].ElementIds);
                    return null!;
                }
            }

            return new CreateBendCommand.LayoutPlan
            {
                HeadKeeps = headKeeps,
                Boundaries = boundaryPlans,
                LastTailKeepFeet = lastTailKeepFeet,
                SplitFirst = splitFirst,
                SplitLast = splitLast
            };
        }

        /// <summary>
        /// Chooses the tail for a straight of totalFeet. The tail is tailBudgetFeet, trimmed so at
        /// least 0.5 remains. The first value is the smallest allowed tail: at least 0.5, and large
        /// enough that the head (totalFeet minus the tail) fits within headCapFeet. Example: total
        /// 6, budget 3, cap 4 gives a minimum of 2, a tail of 3 and a head of 3, so it succeeds;
        /// with a total of 10 the minimum is 6 and it fails.
        /// </summary>
        private static bool TryAllocateBoundary(double totalFeet, double tailBudgetFeet, double headCapFeet, out double tailFeet)
        {
            double headPortion = System.Math.Max(0.5, totalFeet - headCapFeet);
            double headFeet = System.Math.Min(tailBudgetFeet, totalFeet - 0.5);
            tailFeet = headFeet;
            return headPortion <= headFeet + LengthToleranceFeet;
        }

        /// <summary>
        /// The whole straight is kept when it fits the budget with 0.5 to spare. Otherwise it is
        /// split, and the keep is the smallest of half the budget, the budget less 0.5, and the
        /// length less 0.5, so the cut-off piece is at least 0.5. In both cases the keep must reach
        /// MinimumConduitLengthFeet. Example: a length of 10 and a budget of 4 keep min(2, 3.5,
        /// 9.5) = 2.
        /// </summary>
        private static bool PlanTerminalKeep(double outerLengthFeet, double budgetFeet, out double keepFeet, out bool requiresSplit)
        {
            double couplingReservation = budgetFeet - 0.5;
            if (outerLengthFeet <= couplingReservation + CreateBendCommand.LengthToleranceFeet)
            {
                keepFeet = outerLengthFeet;
                requiresSplit = false;
                return keepFeet >= CreateBendCommand.MinimumConduitLengthFeet;
            }

            keepFeet = System.Math.Min(System.Math.Min(budgetFeet / 2.0, couplingReservation), outerLengthFeet - 0.5);
            requiresSplit = true;
            return keepFeet >= CreateBendCommand.MinimumConduitLengthFeet;
        }

        /// <summary>
        /// The whole end straight is kept when it fits the budget. Otherwise the keep is the
        /// budget, shortened so the cut-off remainder is at least 0.5. Example: a length of 5 and a
        /// budget of 4.8 would leave 0.2, so the keep becomes 4.5. The keep must reach
        /// MinimumConduitLengthFeet.
        /// </summary>
        private static bool TryPlanOuterKeep(double outerLengthFeet, double budgetFeet, out double keepFeet, out bool requiresSplit)
        {
            keepFeet = outerLengthFeet;
            requiresSplit = false;
            if (outerLengthFeet <= budgetFeet + CreateBendCommand.LengthToleranceFeet)
            {
                return true;
            }

            keepFeet = budgetFeet;
            if (outerLengthFeet - keepFeet < 0.5)
            {
                keepFeet = outerLengthFeet - 0.5;
            }

            requiresSplit = true;
            return keepFeet >= CreateBendCommand.MinimumConduitLengthFeet;
        }

        // Snapshots the component's pre-existing internal connections first so they can
        // be restored exactly after the split's Regenerate() rebuilds everything.
        private static bool TrySplitTerminal(
            Document document,
            System.Collections.Generic.IReadOnlyCollection<ElementId> sideIds,
            CreateBendCommand.TerminalConduitInfo terminal,
            double keepFeet,
            out CreateBendCommand.PlacedCoupling? coupling,
            out string error)
        {
            System.Collections.Generic.List<(ElementId a, ElementId b, XYZ origin)> snapshot = CreateBendCommand.CaptureConnections(document, sideIds);
            // When the split fails, the snapshot is dropped and no restore is attempted.
            if (!CreateBendCommand.TrySplitWithUnion(document, terminal, keepFeet, out coupling, out error))
            {
                return false;
            }

            // Regenerate settles the new geometry so the connectors are at their final positions
            // before the snapshot origins are matched against them.
            document.Regenerate();
            CreateBendCommand.RestoreConnections(document, snapshot);
            return true;
        }
        /// <summary>
        /// Exposes the middle split to other code and discards the placed coupling.
        /// </summary>
        internal static bool TrySplitConduitWithUnion(
            Document document,
            ElementId conduitId,
            XYZ side1JunctionPoint,
            double keepFromSide1Feet,
            out string error)
        {
            return TrySplitMiddleWithUnion(document, conduitId, side1JunctionPoint, keepFromSide1Feet, out _, out error);
        }
        // Splits a middle conduit by duplicating it, trimming the original and the copy to the
        // two halves and joining them with a union fitting at the split point.
        private static bool TrySplitMiddleWithUnion(
            Document document,
            ElementId middleConduitId,
            XYZ side1JunctionPoint,
            double keepFromSide1Feet,
            out CreateBendCommand.PlacedCoupling? coupling,
            out string error)
        {
            coupling = null;
            error = null!;

            // Only a conduit whose location is a straight Line can be split this way.
            if (document.GetElement(middleConduitId) is not Conduit sourceMiddle || sourceMiddle.Location is not LocationCurve sourceLocation || sourceLocation.Curve is not Line middleLine)
            {
                error = $"unable to resolve the straight between the bends.";
                return false;
            }

            XYZ endA = middleLine.GetEndPoint(0);
            XYZ endB = middleLine.GetEndPoint(1);
            // The end nearer side1JunctionPoint becomes side 1, and endA wins a tie.
            // keepFromSide1Feet is measured from that end toward side 2. Example: ends at (0,0,0)
            // and (10,0,0) with the junction near the second and a keep of 3 put the split point
            // at (7,0,0).
            bool endAIsCloser = endA.DistanceTo(side1JunctionPoint) <= endB.DistanceTo(side1JunctionPoint);

            XYZ side1EndPoint = endAIsCloser ? endA : endB;
            XYZ side2EndPoint = endAIsCloser ? endB : endA;
            XYZ side1Axis = (side2EndPoint - side1EndPoint).Normalize();
            XYZ splitPoint = side1EndPoint + side1Axis * keepFromSide1Feet;

            // Detach the end neighbors first so moving the duplicate doesn't drag them.
            var side1OtherNeighbors = ConnectorUtility.DisconnectEndNeighbors(sourceMiddle, side1EndPoint);
            var side2OtherNeighbors = ConnectorUtility.DisconnectEndNeighbors(sourceMiddle, side2EndPoint);

            // The copy is made at zero offset, so it lies over the original until its curve is
            // replaced with the side-2 half.
            ICollection<ElementId> copyIds = ElementTransformUtils.CopyElement(document, sourceMiddle.Id, XYZ.Zero);
            if (document.GetElement(copyIds.FirstOrDefault()) is not Conduit middleSide2 || middleSide2.Location is not LocationCurve side2Location)
            {
                error = $"failed to create the conduit for the second bend.";
                return false;
            }

            // The original keeps side 1 up to the split point and the copy runs from the split
            // point to side 2, so both pieces meet at splitPoint.
            sourceLocation.Curve = Line.CreateBound(side1EndPoint, splitPoint);
            side2Location.Curve = Line.CreateBound(splitPoint, side2EndPoint);

            // Regenerate moves the connectors to the new ends before they are looked up by
            // distance to splitPoint.
            document.Regenerate();

            var sideAConnector = CreateBendCommand.GetNearestConnector(sourceMiddle, splitPoint);
            var sideBConnector = CreateBendCommand.GetNearestConnector(middleSide2, splitPoint);
            if (sideAConnector is null || sideBConnector is null)
            {
                error = $"unable to resolve the connectors at the middle split point.";
                return false;
            }

            FamilyInstance unionInstance;
            try
            {
                // NewUnionFitting can return null when no union is available; that case and any
                // exception are both reported through error.
                unionInstance = document.Create.NewUnionFitting(sideAConnector, sideBConnector);
                if (unionInstance is null)
                {
                    error = $"no union fitting is defined for the conduit type's routing preferences.";
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                error = $"failed to place the union fitting: {ex.Message}";
                return false;
            }

            // This Regenerate puts each piece's outer connector at its final position before the
            // detached neighbors are reattached.
            document.Regenerate();

            CreateBendCommand.RestoreBendSideConnection(document, sourceMiddle.Id, side1EndPoint, side1OtherNeighbors);
            CreateBendCommand.RestoreBendSideConnection(document, middleSide2.Id, side2EndPoint, side2OtherNeighbors);

            // Axis points from side 1 to side 2; Side1ConduitId is the original element and
            // Side2ConduitId is the copy.
            coupling = new CreateBendCommand.PlacedCoupling
            {
                UnionId = unionInstance.Id,
                Axis = side1Axis,
                Side1ConduitId = sourceMiddle.Id,
                Side2ConduitId = middleSide2.Id
            };
            return true;
        }

        // Walks connections, restricted to `componentIds`, to order a non-branching
        // component into a chain of element ids from startId to endId.
        private static System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>? OrderChain(
            Document document,
            System.Collections.Generic.IReadOnlyCollection<Autodesk.Revit.DB.ElementId> componentIds,
            Autodesk.Revit.DB.ElementId startId,
            Autodesk.Revit.DB.ElementId endId)
        {
            // Each step must find exactly one unvisited neighbor inside the component. None means
            // a dead end before endId and two or more mean a branch, and both return null.
            // Distinct counts a neighbor reached through several connectors only once.
            var componentSet = componentIds.ToHashSet();
            var chain = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> { startId };
            var visited = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> { startId };
            Autodesk.Revit.DB.ElementId current = startId;
            while (current != endId)
            {
                Element? element = document.GetElement(current);
                if (element is null)
                {
                    return null;
                }

                var nextIds = GetConnectedNeighborIds(element)
                    .Where(neighborId => componentSet.Contains(neighborId) && !visited.Contains(neighborId))
                    .Distinct()
                    .ToList();
                if (nextIds.Count != 1)
                {
                    return null;
                }

                current = nextIds[0];
                visited.Add(current);
                chain.Add(current);
            }

            // The walk must cover the whole component. Example: with members {A, B, C, D}, a path
            // A to B to D that reaches endId D leaves C out, so the result is null.
            return chain.Count == componentSet.Count ? chain : null;
        }

        /// <summary>
        /// Returns the origin of this element's own connector that joins neighborId, taking the
        /// first match; it returns null when the element has no connectors or no such link.
        /// </summary>
        private static XYZ? GetJunctionPoint(Element element, ElementId neighborId)
        {
            var connectors = GetConnectors(element);
            if (connectors is null)
            {
                return null;
            }

            foreach (Connector connector in connectors)
            {
                foreach (Connector connected in connector.AllRefs)
                {
                    Element? owner = connected.Owner;
                    if (owner is not null && owner.Id == neighborId)
                    {
                        return connector.Origin;
                    }
                }
            }

            return null;
        }

        // Snapshots internal (inter-element) connections, each pair once, together with
        // their junction points so they can be restored after a split's Regenerate().
        private static System.Collections.Generic.List<(Autodesk.Revit.DB.ElementId a, Autodesk.Revit.DB.ElementId b, Autodesk.Revit.DB.XYZ origin)> CaptureConnections(
            Document document,
            System.Collections.Generic.IReadOnlyCollection<Autodesk.Revit.DB.ElementId> componentIds)
        {
            var memberIds = componentIds.ToHashSet();
            var snapshot = new System.Collections.Generic.List<(Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.XYZ)>();

            foreach (Autodesk.Revit.DB.ElementId elementId in componentIds)
            {
                Element? element = document.GetElement(elementId);
                ConnectorSet? connectors = element is null ? null : GetConnectors(element);
                if (connectors is null)
                {
                    continue;
                }

                foreach (Connector connector in connectors)
                {
                    if (!connector.IsConnected)
                    {
                        continue;
                    }

                    foreach (Connector other in connector.AllRefs)
                    {
                        // Only physical end joins are recorded; other connector types, the element
                        // itself and system owners are skipped.
                        if (other.ConnectorType != ConnectorType.End)
                        {
                            continue;
                        }

                        Element? owner = other.Owner;
                        if (owner is null || owner.Id == elementId || owner is MEPSystem)
                        {
                            continue;
                        }
                        // Neighbors outside the component are left out, and a pair is recorded
                        // only from the element with the smaller id value, so each link appears
                        // once. The stored origin is this element's connector origin.
                        if (!memberIds.Contains(owner.Id) || elementId.Value >= owner.Id.Value)
                        {
                            continue;
                        }

                        snapshot.Add((elementId, owner.Id, connector.Origin));
                    }
                }
            }

            return snapshot;
        }

        // Re-closes connections from the snapshot: where the nearest connectors have drifted
        // apart, the fitting side is moved back onto the conduit side first, then every pair
        // that is not connected is reconnected.
        private static void RestoreConnections(Document document, System.Collections.Generic.List<(Autodesk.Revit.DB.ElementId a, Autodesk.Revit.DB.ElementId b, Autodesk.Revit.DB.XYZ origin)> snapshot)
        {
            // The first pass only moves elements. For each pair whose nearest connectors to the
            // stored origin are more than LengthToleranceFeet apart, the family instance side is
            // moved onto the other side. If b is a family instance, b moves; otherwise a moves if
            // it is one, and a pair with no family instance stays in place.
            foreach (var (aId, bId, origin) in snapshot)
            {
                Element? a = document.GetElement(aId);
                Element? b = document.GetElement(bId);
                if (a is null || b is null)
                {
                    continue;
                }

                Connector? aConnector = GetNearestConnector(a, origin);
                Connector? bConnector = GetNearestConnector(b, origin);
                if (aConnector is null || bConnector is null || aConnector.Origin.DistanceTo(bConnector.Origin) <= CreateBendCommand.LengthToleranceFeet)
                {
                    continue;
                }

                (Element? element, Autodesk.Revit.DB.XYZ offset)? moveTarget;
                if (b is not FamilyInstance)
                {
                    moveTarget = (a is FamilyInstance)
                        ? (element: a, offset: bConnector.Origin - aConnector.Origin)
                        : null;
                }
                else
                {
                    moveTarget = (element: b, offset: aConnector.Origin - bConnector.Origin);
                }
                if (moveTarget is { } target && target.element is not null)
                {
                    try
                    {
                        // All of the moved element's connections are dropped first so the move
                        // does not drag its neighbors. Failures are ignored, and the pair is still
                        // tried in the second pass.
                        ConnectorUtility.DisconnectAllConnections(target.element);
                        ElementTransformUtils.MoveElement(document, target.element.Id, target.offset);
                        document.Regenerate();
                    }
                    catch
                    {
                    }
                }
            }

            // Reconnecting waits for a second pass because a later move in the first pass
            // disconnects every connection of the fitting it moves, which would undo a link made
            // earlier.
            foreach (var (aId, bId, origin) in snapshot)
            {
                Element? a = document.GetElement(aId);
                Element? b = document.GetElement(bId);
                if (a is null || b is null)
                {
                    continue;
                }

                Connector? aConnector = GetNearestConnector(a, origin);
                Connector? bConnector = GetNearestConnector(b, origin);
                if (aConnector is null || bConnector is null)
                {
                    continue;
                }
                if (aConnector.IsConnectedTo(bConnector))
                {
                    continue;
                }

                try
                {
                    aConnector.ConnectTo(bConnector);
                }
                catch
                {
                    // Best-effort restore.
                }
            }
        }
    }
}
