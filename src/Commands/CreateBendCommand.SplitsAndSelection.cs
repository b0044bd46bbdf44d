/*
 * Splits a terminal conduit around a union fitting, moves placed couplings along their axis, and
 * gathers, filters and groups picked conduit elements for the bend command. TrySplitWithUnion cuts
 * the conduit, copies it to make the remainder, places the union, then hands off to
 * CompensateUnionLength and RestoreBendSideConnection to true up lengths and reconnect neighbors.
 * TryApplyMove depends on GetCouplingMidpoint and the align command, and adjusts the bend length
 * bookkeeping only after a move that was not skipped. The selection helpers pick or collect
 * conduit and fitting ids, drop groups that already count as bends, and walk connector links
 * breadth-first, bounded by the picked set. Geometry edits are followed by Regenerate so later
 * connector lookups read updated positions.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;

namespace alleBex.BendId.Integration.Commands
{
    internal sealed partial class CreateBendCommand : IExternalCommand
    {
        /// <summary>
        /// Moves a coupling by localDeltaFeet along its own axis, relative to where it sits now,
        /// and returns false when the union cannot be resolved or the mover reports Skipped. Every
        /// other align outcome is treated as success and updates the bend lengths.
        /// </summary>
        private static bool TryApplyMove(
            Document document,
            PlacedCoupling coupling,
            double localDeltaFeet)
        {
            XYZ currentPosition = GetCouplingMidpoint(document, coupling.UnionId);

            // A missing element, a non-FamilyInstance element, or a null coupling point means
            // nothing was moved.
            if (currentPosition is null)
            {
                return false;
            }

            // The target is the current coupling point plus the signed delta, so a negative delta
            // moves the coupling back along Axis.
            XYZ targetPosition = currentPosition + coupling.Axis * localDeltaFeet;

            AlignCouplingsCommand.AlignOutcome outcome = AlignCouplingsCommand.AlignCoupling(
                document,
                coupling.UnionId,
                targetPosition,
                coupling.Axis,
                out string error);

            if (outcome == AlignCouplingsCommand.AlignOutcome.Skipped)
            {
                DiagnosticsLogger.Log(
                    $"CreateBend: align: coupling {coupling.UnionId.Value} move of {localDeltaFeet:0.###}' " +
                    $"skipped by the mover: {error}");

                return false;
            }

            // Lengths are updated only after the mover accepted the move, so the bookkeeping
            // follows the model.
            ApplyBendLengthChange(coupling, localDeltaFeet);

            return true;
        }

        /// <summary>
        /// A positive delta lengthens Bend1 and shortens Bend2 by the same amount, which keeps
        /// their sum constant when both are present. For example, Bend1 at 4' and Bend2 at 6' with
        /// a delta of 1.5 become 5.5' and 4.5'. A null side is skipped, and the other side is still
        /// adjusted.
        /// </summary>
        private static void ApplyBendLengthChange(
            PlacedCoupling coupling,
            double localDeltaFeet)
        {
            if (coupling.Bend1 is not null)
            {
                coupling.Bend1.LengthFeet += localDeltaFeet;
            }

            if (coupling.Bend2 is not null)
            {
                coupling.Bend2.LengthFeet -= localDeltaFeet;
            }
        }

        /// <summary>
        /// Returns null when the id does not resolve to a FamilyInstance. Otherwise it uses the
        /// coupling point from AlignCouplingsCommand.
        /// </summary>
        private static XYZ GetCouplingMidpoint(
            Document document,
            ElementId unionId)
        {
            FamilyInstance? fitting =
                document.GetElement(unionId) as FamilyInstance;

            if (fitting is null)
            {
                return null;
            }

            return AlignCouplingsCommand.GetCouplingPoint(fitting);
        }

        /// <summary>
        /// Builds a text key by rounding each component to three decimals and formatting with the
        /// invariant culture, so the separators do not change with locale. For example, (0.70711,
        /// -0.70711, 0) gives "0.707,-0.707,0". Directions that differ only beyond the third
        /// decimal share a key, while opposite directions do not.
        /// </summary>
        private static string DirectionKey(XYZ direction) => string.Join(
            ",",
            new[]
            {
                direction.X,
                direction.Y,
                direction.Z,
            }.Select(component => Math.Round(component, 3).ToString("0.###", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Flips the vector so that its first significant component is positive, checking X, then
        /// Y, then Z with a 0.0005 threshold. For example, (-0.0001, -1, 0) skips X as too small,
        /// finds Y negative, and returns (0.0001, 1, 0). A direction and its reverse therefore map
        /// to the same vector. When X and Y are both tiny, Z decides, and Z equal to 0 leaves the
        /// vector unchanged.
        /// </summary>
        private static XYZ NormalizeSign(XYZ direction)
        {
            if (Math.Abs(direction.X) > 0.0005)
            {
                return direction.X > 0 ? direction : direction.Negate();
            }

            if (Math.Abs(direction.Y) > 0.0005)
            {
                return direction.Y > 0 ? direction : direction.Negate();
            }

            return direction.Z >= 0 ? direction : direction.Negate();
        }

        /// <summary>
        /// Splits the terminal conduit so that the piece starting at the inner end is keepFeet long
        /// and the remainder runs on to the outer end, then joins the two with a union. It returns
        /// the union and axis as a PlacedCoupling, or false with an error message.
        /// </summary>
        private static bool TrySplitWithUnion(
            Document document,
            TerminalConduitInfo terminal,
            double keepFeet,
            out PlacedCoupling? coupling,
            out string? error)
        {
            coupling = null;
            error = null;

            if (document.GetElement(terminal.ElementId) is not Conduit conduit
                || conduit.Location is not LocationCurve locationCurve
                || locationCurve.Curve is not Line line)
            {
                error = "unable to resolve the end conduit geometry.";
                return false;
            }

            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            // The endpoint nearer the terminal's outer connector is taken as the outer end. A tie
            // picks the start point.
            bool isStart = start.DistanceTo(terminal.OuterConnectorOrigin) <= end.DistanceTo(terminal.OuterConnectorOrigin);
            var innerPoint = isStart ? end : start;
            var outerPoint = isStart ? start : end;
            // The direction points from the inner end to the outer end. For example, with inner
            // (0,0,0), outer (10,0,0) and keepFeet 4, the split falls at (4,0,0), leaving a 4'
            // bend piece and a 6' remainder. Line.CreateBound rejects near-zero lengths, so
            // keepFeet has to fall strictly inside the conduit.
            var direction = (outerPoint - innerPoint).Normalize();
            var splitPoint = innerPoint + direction * keepFeet;
            // Neighbors at both ends are detached and their ids kept before any curve changes. The
            // outer ones are later reattached to the remainder and the inner ones to the original
            // conduit.
            List<ElementId> innerNeighborIds = ConnectorUtility.DisconnectEndNeighbors(conduit, innerPoint);
            List<ElementId> outerNeighborIds = ConnectorUtility.DisconnectEndNeighbors(conduit, outerPoint);
            // The zero-offset copy carries the same type and parameters and becomes the remainder
            // piece.
            var copyIds = ElementTransformUtils.CopyElement(document, conduit.Id, XYZ.Zero);
            var remainder = document.GetElement(copyIds.FirstOrDefault()) as Conduit;

            if (remainder?.Location is not LocationCurve remainderLocation)
            {
                error = "failed to create the remainder conduit.";
                return false;
            }

            // The original conduit keeps the inner part from innerPoint to splitPoint, and the
            // copy takes the part from splitPoint to outerPoint.
            locationCurve.Curve = Line.CreateBound(innerPoint, splitPoint);
            remainderLocation.Curve = Line.CreateBound(splitPoint, outerPoint);
            // Regenerate so the connectors sit at the new endpoints before they are looked up by
            // proximity.
            document.Regenerate();

            // Outer neighbors are reattached to the remainder's outer connector. If that connector
            // or a neighbor's connector is not found, that neighbor stays detached.
            Connector? remainderStart = GetNearestConnector(remainder, outerPoint);

            if (remainderStart is not null)
            {
                foreach (var neighborId in outerNeighborIds)
                {
                    var neighbor = document.GetElement(neighborId);
                    var neighborConnector = neighbor is null ? null : GetNearestConnector(neighbor, outerPoint);

                    if (neighborConnector is not null)
                    {
                        remainderStart.ConnectTo(neighborConnector);
                    }
                }
            }

            // The connectors nearest the split point are the two free ends that the union joins.
            var bendConnector = GetNearestConnector(conduit, splitPoint);
            var remainderConnector = GetNearestConnector(remainder, splitPoint);

            if (bendConnector is null || remainderConnector is null)
            {
                error = "unable to resolve the connectors at the split point.";
                return false;
            }

            FamilyInstance union;

            try
            {
                // A null return is reported as a routing preference problem, and an exception is
                // reported with its message.
                union = document.Create.NewUnionFitting(bendConnector, remainderConnector);

                if (union is null)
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

            // Regenerate first so the union's inserted body and the trimmed conduit ends are in
            // place before the compensation measures them.
            document.Regenerate();
            CompensateUnionLength(
                document,
                union.Id,
                conduit,
                remainder,
                innerPoint,
                outerPoint,
                direction,
                keepFeet);
            // Inner neighbors are reconnected only after compensation, because compensation
            // rewrites the bend conduit's curve.
            RestoreBendSideConnection(
                document,
                terminal.ElementId,
                innerPoint,
                innerNeighborIds);

            // Bend1 and Bend2 are not filled in here.
            coupling = new PlacedCoupling
            {
                UnionId = union.Id,
                Axis = direction,
                Side1ConduitId = conduit.Id,
                Side2ConduitId = remainder.Id,
            };

            return true;
        }

        /// <summary>
        /// Measures how far the union's bend-side connector sits from innerPoint and moves the
        /// union along direction by the difference to keepFeet. It then refits both conduits to the
        /// union's connectors and reconnects them. For example, with keepFeet 4 and the connector
        /// found at 3.9', the union moves 0.1' outward and the remainder gets shorter by that
        /// amount.
        /// </summary>
        private static void CompensateUnionLength(
            Document document,
            ElementId unionId,
            Conduit bendConduit,
            Conduit remainderConduit,
            XYZ innerPoint,
            XYZ outerPoint,
            XYZ direction,
            double keepFeet)
        {
            var union = document.GetElement(unionId);
            var bendConnector = union is null ? null : GetNearestConnector(union, innerPoint);

            if (bendConnector is null)
            {
                return;
            }

            // A positive value means the bend side is shorter than requested, and a negative value
            // means it is longer.
            double compensationFeet = keepFeet - innerPoint.DistanceTo(bendConnector.Origin);

            // Differences within tolerance are left alone, and a remainder that is not a straight
            // line is left alone too.
            if (Math.Abs(compensationFeet) <= LengthToleranceFeet
                || remainderConduit.Location is not LocationCurve remainderLocation
                || remainderLocation.Curve is not Line remainderLine)
            {
                return;
            }

            // This is the remainder's far end, which stays fixed while its near end follows the
            // union.
            XYZ remainderOuter = remainderLine.GetEndPoint(0).DistanceTo(outerPoint) <=
                                 remainderLine.GetEndPoint(1).DistanceTo(outerPoint)
                ? remainderLine.GetEndPoint(0)
                : remainderLine.GetEndPoint(1);

            // Skip the adjustment when the remainder run would end up shorter than the minimum.
            if (remainderLine.Length - compensationFeet < MinimumConduitLengthFeet)
            {
                return;
            }

            try
            {
                // The union is detached before the move so the conduits are not dragged with it.
                // If the move fails, the method returns early with the union left detached.
                ConnectorUtility.DisconnectAllConnections(union);
                ElementTransformUtils.MoveElement(document, unionId, direction * compensationFeet);
                document.Regenerate();
            }
            catch
            {
                return;
            }

            // Re-fetch the union after Regenerate so the connector origins reflect the move.
            union = document.GetElement(unionId);
            bendConnector = union is null ? null : GetNearestConnector(union, innerPoint);

            Connector? outerConnector =
                union is null ? null : GetNearestConnector(union, outerPoint);

            if (bendConnector is null || outerConnector is null)
            {
                return;
            }

            // The bend conduit is stretched from innerPoint to the union's bend-side connector,
            // and the remainder from the union's other connector to its fixed far end.
            if (bendConduit.Location is LocationCurve bendLocation)
            {
                bendLocation.Curve = Line.CreateBound(innerPoint, bendConnector.Origin);
            }

            remainderLocation.Curve = Line.CreateBound(outerConnector.Origin, remainderOuter);
            document.Regenerate();

            // Connectors are read again after the second Regenerate. Each pair is joined only if
            // it is not already connected.
            union = document.GetElement(unionId);
            bendConnector = union is null ? null : GetNearestConnector(union, innerPoint);

            outerConnector =
                union is null ? null : GetNearestConnector(union, outerPoint);

            var bendRunConnector = bendConnector is null ? null : ConnectorUtility.GetNearestConnector(bendConduit, bendConnector.Origin);
            var remainderRunConnector = outerConnector is null ? null : ConnectorUtility.GetNearestConnector(remainderConduit, outerConnector.Origin);

            try
            {
                if (bendRunConnector is not null
                    && bendConnector is not null
                    && !bendRunConnector.IsConnectedTo(bendConnector))
                {
                    bendRunConnector.ConnectTo(bendConnector);
                }

                if (remainderRunConnector is not null
                    && outerConnector is not null
                    && !remainderRunConnector.IsConnectedTo(outerConnector))
                {
                    remainderRunConnector.ConnectTo(outerConnector);
                }
            }
            catch
            {
                // Line endpoints remain the source of truth; connector restoration is best-effort.
            }
        }

        /// <summary>
        /// Puts the bend conduit's inner end back on innerPoint if it has drifted, then reattaches
        /// the inner neighbors that were detached before the split.
        /// </summary>
        private static void RestoreBendSideConnection(
            Document document,
            ElementId conduitId,
            XYZ innerPoint,
            IReadOnlyList<ElementId> innerNeighborIds)
        {
            if (document.GetElement(conduitId) is not Conduit conduit
                || conduit.Location is not LocationCurve locationCurve
                || locationCurve.Curve is not Line line)
            {
                return;
            }

            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            bool isStartInner = start.DistanceTo(innerPoint) <= end.DistanceTo(innerPoint);
            var innerEnd = isStartInner ? start : end;

            // If the inner end is more than tolerance away from innerPoint, the line is rebuilt to
            // end there, keeping its other endpoint.
            if (innerEnd.DistanceTo(innerPoint) > LengthToleranceFeet)
            {
                locationCurve.Curve = isStartInner
                    ? Line.CreateBound(innerPoint, end)
                    : Line.CreateBound(start, innerPoint);
                document.Regenerate();
            }

            Connector? innerConnector = GetNearestConnector(conduit, innerPoint);

            // An inner connector that is already connected is left as it is, and no neighbors are
            // reattached.
            if (innerConnector is null || innerConnector.IsConnected)
            {
                return;
            }

            // Each saved neighbor that still exists and has a connector near innerPoint is
            // connected to the inner connector.
            foreach (var neighborId in innerNeighborIds)
            {
                var neighbor = document.GetElement(neighborId);
                var neighborConnector = neighbor is null ? null : GetNearestConnector(neighbor, innerPoint);

                if (neighborConnector is not null)
                {
                    innerConnector.ConnectTo(neighborConnector);
                }
            }
        }

        private static Connector? GetNearestConnector(Element element, XYZ point) => ConnectorUtility.GetNearestConnector(element, point);

        private static double GetConduitLength(Document document, TerminalConduitInfo terminal) => GetConduitLengthFeet(document, terminal.ElementId);

        /// <summary>
        /// Returns 0 when the id is not a conduit or its curve is not a straight line, instead of
        /// throwing.
        /// </summary>
        private static double GetConduitLengthFeet(Document document, ElementId conduitId)
        {
            return document.GetElement(conduitId) is Conduit conduit
                && conduit.Location is LocationCurve locationCurve
                && locationCurve.Curve is Line line
                ? line.Length
                : 0.0;
        }

        /// <summary>
        /// An empty pick, including a cancelled one, is returned as is. Otherwise the picked ids
        /// are expanded via ExpandForColoring.
        /// </summary>
        private static IReadOnlyList<ElementId> CollectTraverseElements(Document document, UIDocument uiDocument)
        {
            var picked = PickElements(uiDocument, "Select one or more elements to traverse connected runs, then click Finish.");
            return picked.Count == 0 ? picked : ExpandForColoring(document, picked).ToList();
        }

        /// <summary>
        /// Collects the conduit and conduit fitting instances in the active view, excluding element
        /// types.
        /// </summary>
        private static IReadOnlyList<ElementId> CollectCurrentViewElements(Document document)
        {
            var filter = new ElementMulticategoryFilter(new[] { BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting });

            return new FilteredElementCollector(document, document.ActiveView.Id)
                .WherePasses(filter)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();
        }

        /// <summary>
        /// Cancelling the pick returns an empty list rather than letting the cancellation exception
        /// escape.
        /// </summary>
        private static IReadOnlyList<ElementId> PickElements(UIDocument uiDocument, string prompt)
        {
            try
            {
                return uiDocument.Selection.PickObjects(ObjectType.Element, new ConduitAndFittingSelectionFilter(), prompt)
                    .Select(reference => reference.ElementId)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Array.Empty<ElementId>();
            }
        }

        /// <summary>
        /// Groups the picked ids with BendGroupService and drops any group that already counts as a
        /// bend. A group counts when one of its elements has a non-blank string in the configured
        /// parameter, or when it touches an outside coupling and its audit length is at or below
        /// the maximum plus tolerance. Picked fittings attached to a dropped group, but not part of
        /// any group, are dropped as well.
        /// </summary>
        private static IReadOnlyList<ElementId> FilterOutExistingBends(Document document, IReadOnlyList<ElementId> pickedIds, BendIdSettings settings)
        {
            string? targetParameterName = settings.ParameterName?.Trim();
            var initial = new BendGroupService().Build(document, pickedIds);
            var preRunNetworkIds = initial.Groups.SelectMany(group => group.ElementIds).ToHashSet();
            var pickedSet = pickedIds.ToHashSet();
            var ignoredIds = new HashSet<ElementId>();
            int classifiedBends = 0;
            double maxLengthFeet = settings.EffectiveMaxLengthFeet;
            var lengthService = new BendLengthService();

            foreach (var group in initial.Groups)
            {
                // A null or blank parameter name turns off the bend-id test, so only the coupling
                // test can apply.
                bool isCustomBend = !string.IsNullOrWhiteSpace(targetParameterName)
                    && group.ElementIds.Any(id => HasBendId(document.GetElement(id), targetParameterName!));

                // The audit length is computed only for groups that are not already tagged and
                // that have a bounding coupling. For example, with a maximum of 10', an audit
                // length of 9.8' qualifies.
                bool isCouplingBounded = !isCustomBend
                    && HasBoundingCoupling(document, group.ElementIds)
                    && ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService)
                    <= maxLengthFeet + LengthToleranceFeet;

                if (!isCustomBend && !isCouplingBounded)
                {
                    continue;
                }

                classifiedBends++;

                foreach (var id in group.ElementIds)
                {
                    ignoredIds.Add(id);

                    var element = document.GetElement(id);

                    if (element is null)
                    {
                        continue;
                    }

                    foreach (var neighborId in GetConnectedNeighborIds(element))
                    {
                        // Only picked neighbors that belong to no pre-run group are considered, so
                        // loose fittings hanging off an ignored bend go with it.
                        if (!pickedSet.Contains(neighborId) || preRunNetworkIds.Contains(neighborId))
                        {
                            continue;
                        }

                        if (document.GetElement(neighborId)?.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting)
                        {
                            ignoredIds.Add(neighborId);
                        }
                    }
                }
            }

            // When nothing is ignored, the caller's list is returned unchanged.
            if (ignoredIds.Count == 0)
            {
                return pickedIds;
            }

            DiagnosticsLogger.Log(
                $"CreateBend: ignoring {classifiedBends} existing bend(s) (bend id present, or coupling-bounded at or below the max); " +
                $"{ignoredIds.Count} element(s) left untouched.");

            return pickedIds.Where(id => !ignoredIds.Contains(id)).ToList();
        }

        /// <summary>
        /// Returns true as soon as any group element is connected to an element outside the group
        /// that IsCouplingElement classifies as a coupling.
        /// </summary>
        private static bool HasBoundingCoupling(Document document, IReadOnlyCollection<ElementId> groupElementIds)
        {
            var groupSet = groupElementIds.ToHashSet();

            foreach (var id in groupSet)
            {
                var element = document.GetElement(id);

                if (element is null)
                {
                    continue;
                }

                foreach (var neighborId in GetConnectedNeighborIds(element))
                {
                    if (groupSet.Contains(neighborId))
                    {
                        continue;
                    }

                    var neighbor = document.GetElement(neighborId);

                    if (neighbor is not null && ElementClassification.IsCouplingElement(neighbor, true))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only string parameters with a non-whitespace value count. A null element, a missing
        /// parameter, or an exception during lookup all give false.
        /// </summary>
        private static bool HasBendId(Element? element, string parameterName)
        {
            try
            {
                var parameter = element?.LookupParameter(parameterName);
                return parameter is not null && parameter.StorageType == StorageType.String && !string.IsNullOrWhiteSpace(parameter.AsString());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Splits the picked ids into connected components using a breadth-first search that only
        /// steps onto picked ids. Each picked id ends up in exactly one component, in pick order.
        /// For example, picked A-B-C connected plus an isolated D gives [[A,B,C],[D]]. An id
        /// missing from the document still forms its own one-element component.
        /// </summary>
        private static List<List<ElementId>> GroupPickedIntoComponents(
            Document document,
            IReadOnlyCollection<ElementId> pickedIds)
        {
            var pickedSet = pickedIds.ToHashSet();
            var globalVisited = new HashSet<ElementId>();
            var result = new List<List<ElementId>>();

            foreach (var start in pickedIds)
            {
                if (!globalVisited.Add(start))
                {
                    continue;
                }

                var component = new List<ElementId> { start };
                var queue = new Queue<ElementId>();
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    var element = document.GetElement(queue.Dequeue());

                    if (element is null)
                    {
                        continue;
                    }

                    foreach (var neighborId in GetConnectedNeighborIds(element))
                    {
                        if (!pickedSet.Contains(neighborId) || !globalVisited.Add(neighborId))
                        {
                            continue;
                        }

                        component.Add(neighborId);
                        queue.Enqueue(neighborId);
                    }
                }

                result.Add(component);
            }

            return result;
        }

        /// <summary>
        /// Logs the component's length, terminals, open fitting ends, branches, conduit lengths and
        /// fitting ids on one line. Any exception while gathering this data is logged instead of
        /// thrown.
        /// </summary>
        private static void LogComponentDiagnostics(
            Document document,
            string label,
            IReadOnlyCollection<ElementId> componentIds,
            string? error)
        {
            try
            {
                var lengthService = new BendLengthService();
                double overallFeet = lengthService.CalculateOverallLengthFeet(document, componentIds);
                var terminalConduits = GetTerminalConduits(document, componentIds);
                var openFittingEnds = GetOpenFittingEnds(document, componentIds);
                var branchIds = GetBranchElementIds(document, componentIds);

                var conduitLengths = componentIds
                    .Select(id => document.GetElement(id))
                    .OfType<Conduit>()
                    .Select(conduit =>
                    {
                        double lengthFeet = conduit.Location is LocationCurve locationCurve
                            && locationCurve.Curve is Line line
                            ? line.Length
                            : 0.0;

                        return $"{conduit.Id.Value}:{lengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'";
                    });

                // Every FamilyInstance in the component is listed as a fitting.
                var fittingIds = componentIds
                    .Where(id => document.GetElement(id) is FamilyInstance)
                    .Select(id => id.Value);

                DiagnosticsLogger.Log(
                    $"CreateBend: {label} DIAG: failureCode={GetFailureCode(error)}, error='{error}', overall={overallFeet:0.###}', " +
                    $"elements={componentIds.Count}, terminals={terminalConduits.Count}, " +
                    $"openFittingEnds=[{string.Join(", ", openFittingEnds.Select(end => end.ElementId.Value))}], " +
                    $"branchIds=[{string.Join(", ", branchIds)}], " +
                    $"conduits=[{string.Join(", ", conduitLengths)}], fittings=[{string.Join(", ", fittingIds)}]");
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Log("CreateBend: " + label + " DIAG failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Breadth-first search outward from the picked set. It steps into neighbors that are
        /// picked or that are outside every pre-run group, so it grows into unpicked elements that
        /// do not belong to existing groups. The returned set contains every visited id, including
        /// all picked ids.
        /// </summary>
        private static IReadOnlyCollection<ElementId> ExpandWithinSelection(
            Document document,
            HashSet<ElementId> pickedSet,
            HashSet<ElementId> preRunNetworkIds)
        {
            var queue = new Queue<ElementId>(pickedSet);
            var visited = new HashSet<ElementId>();

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                if (!visited.Add(current))
                {
                    continue;
                }

                var element = document.GetElement(current);
                var categoryId = element?.Category?.Id.Value;

                // Elements outside the conduit and conduit fitting categories, or missing from the
                // document, stay in the result but their neighbors are not explored.
                if (categoryId != (long)BuiltInCategory.OST_Conduit
                    && categoryId != (long)BuiltInCategory.OST_ConduitFitting)
                {
                    continue;
                }

                foreach (var neighborId in GetConnectedNeighborIds(element))
                {
                    if (visited.Contains(neighborId))
                    {
                        continue;
                    }

                    if (!preRunNetworkIds.Contains(neighborId) || pickedSet.Contains(neighborId))
                    {
                        queue.Enqueue(neighborId);
                    }
                }
            }

            return visited;
        }
    }
}
