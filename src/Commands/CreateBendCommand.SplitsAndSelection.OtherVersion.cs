/*
 * Splits a terminal conduit with a union coupling and collects the conduit and fittings to work
 * on. The split disconnects both ends of the conduit and copies it in place. It then cuts the
 * original and the copy at the union point, places a union between them and shifts the union so
 * the kept piece has the requested length. Finally it reconnects the former neighbours at both
 * ends. The collecting helpers pick elements, walk their connectors breadth-first, group picked
 * elements into connected components and drop groups that already count as bends. Every step reads
 * and changes the same Revit document, and it regenerates the document before reading connector
 * positions that depend on new geometry.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;

namespace alleBex.BendId.Integration.Commands;

internal sealed partial class CreateBendCommand : IExternalCommand
{
    /// <summary>
    /// Returns null when the id does not resolve to a family instance; otherwise the point comes
    /// from AlignCouplingsCommand.GetCouplingPoint.
    /// </summary>
    private static XYZ? GetCouplingMidpoint(Document document, ElementId unionId)
    {
        if (document.GetElement(unionId) is not FamilyInstance union)
        {
            return null;
        }

        return AlignCouplingsCommand.GetCouplingPoint(union);
    }

    /// <summary>
    /// Rounds each component to three decimals and joins them with commas in invariant culture, so
    /// (0.70710678, -0.70710678, 0) becomes "0.707,-0.707,0". Vectors that differ only below that
    /// rounding share a key, but opposite directions give different keys unless NormalizeSign is
    /// applied first.
    /// </summary>
    private static string DirectionKey(XYZ direction)
    {
        return string.Join(",", new[] { direction.X, direction.Y, direction.Z }
            .Select(component => Math.Round(component, 3).ToString("0.###", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Flips the vector so that its first component with magnitude above 0.0005 is positive,
    /// checking X, then Y, then Z. For example, (-0.0003, -1, 0) skips X as too small, finds Y
    /// negative and returns (0.0003, 1, 0).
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
    /// Returns false with a message in error when geometry, the copy, the split connectors or the
    /// union cannot be resolved. On success it returns true and fills coupling with the union, the
    /// run axis and both conduit ids.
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

        if (document.GetElement(terminal.ElementId) is not Conduit endConduit ||
            endConduit.Location is not LocationCurve endPlacement ||
            endPlacement.Curve is not Line endLine)
        {
            error = "unable to resolve the end conduit geometry.";
            return false;
        }

        var endA = endLine.GetEndPoint(0);
        var endB = endLine.GetEndPoint(1);
        // The end nearer the terminal's outer connector is the outer end, and the other end counts
        // as the bend side. For example, with endA (0,0,0), endB (10,0,0), the outer connector at
        // (0,0,0) and keepFeet 2, the bend side is (10,0,0), direction is (-1,0,0) and unionPoint
        // is (8,0,0).
        var endAtBendSide = endA.DistanceTo(terminal.OuterConnectorOrigin) <= endB.DistanceTo(terminal.OuterConnectorOrigin);
        var bendSideEnd = endAtBendSide ? endB : endA;
        var otherEnd = endAtBendSide ? endA : endB;
        var direction = (otherEnd - bendSideEnd).Normalize();
        var unionPoint = bendSideEnd + (direction * keepFeet);

        // Both ends are detached before any curve changes, so resetting the geometry does not drag
        // or break attached elements. The returned neighbour ids let each end be reattached later
        // to the correct piece.
        var bendSideNeighbors = ConnectorUtility.DisconnectEndNeighbors(endConduit, bendSideEnd);
        var otherEndNeighbors = ConnectorUtility.DisconnectEndNeighbors(endConduit, otherEnd);

        // Build the remainder from a copy in place and set both curves
        // explicitly from the known end points.
        var copiedIds = ElementTransformUtils.CopyElement(document, endConduit.Id, XYZ.Zero);
        if (document.GetElement(copiedIds.FirstOrDefault()) is not Conduit remainderConduit ||
            remainderConduit.Location is not LocationCurve remainderPlacement)
        {
            error = "failed to create the remainder conduit.";
            return false;
        }

        // The original keeps the bend-side stretch up to the union point, and the copy covers the
        // union point to the outer end. Regenerating afterwards makes the connector origins match
        // the new curves before they are searched.
        endPlacement.Curve = Line.CreateBound(bendSideEnd, unionPoint);
        remainderPlacement.Curve = Line.CreateBound(unionPoint, otherEnd);
        document.Regenerate();

        // The remainder now owns the outer end, so it takes over every neighbour that was attached
        // to the original there.
        var remainderBendSynapse = GetNearestConnector(remainderConduit, otherEnd);
        if (remainderBendSynapse is not null)
        {
            foreach (var elementId in otherEndNeighbors)
            {
                if (document.GetElement(elementId) is not Element neighbor)
                {
                    continue;
                }

                var neighborConnector = GetNearestConnector(neighbor, otherEnd);
                if (neighborConnector is not null)
                {
                    remainderBendSynapse.ConnectTo(neighborConnector);
                }
            }
        }

        // Both pieces end at unionPoint, so the connector nearest that point on each is the pair
        // that the union joins.
        var innerConnector = GetNearestConnector(endConduit, unionPoint);
        var outerConnector = GetNearestConnector(remainderConduit, unionPoint);
        if (innerConnector is null || outerConnector is null)
        {
            error = "unable to resolve the connectors at the split point.";
            return false;
        }

        FamilyInstance union;
        try
        {
            // A missing union type in the routing preferences can show up as a null result or as
            // an exception, and both are returned as errors.
            union = document.Create.NewUnionFitting(innerConnector, outerConnector);
            if (union is null)
            {
                error = "no union fitting is defined for the conduit type's routing preferences.";
                return false;
            }
        }
        catch (Exception ex)
        {
            error = $"failed to place the union fitting: {ex.Message}";
            return false;
        }

        // Regenerating gives the new union real connector positions before CompensateUnionLength
        // measures them.
        document.Regenerate();

        // Shift the union so its inner connector sits keepFeet from the
        // bend-side end, then refit both conduits to it.
        CompensateUnionLength(
            document,
            union.Id,
            endConduit,
            remainderConduit,
            bendSideEnd,
            otherEnd,
            direction,
            keepFeet);

        // Reattach the bend-side end to the neighbours it was disconnected from.
        RestoreBendSideConnection(document, terminal.ElementId, bendSideEnd, bendSideNeighbors);

        // Axis points from the bend side towards the outer end. Side1 is the bend-side piece and
        // Side2 is the remainder.
        coupling = new PlacedCoupling
        {
            UnionId = union.Id,
            Axis = direction,
            Side1ConduitId = endConduit.Id,
            Side2ConduitId = remainderConduit.Id
        };
        return true;
    }

    // Moves the union along the run by the gap between keepFeet and its
    // inner connector's distance from the inner point, then refits the bend
    // conduit and the remainder to the union's connectors and reconnects them.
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
        // The union adds its own length, so its inner connector may not sit exactly keepFeet from
        // innerPoint after placement.
        var union = document.GetElement(unionId);
        var originalInner = union is null ? null : GetNearestConnector(union, innerPoint);
        if (originalInner is null)
        {
            return;
        }

        // A positive gap moves the union away from the bend side and a negative one moves it back.
        // For example, keepFeet 2 with the inner connector at 1.9 gives 0.1, so the union moves
        // 0.1 along direction.
        var damage = keepFeet - innerPoint.DistanceTo(originalInner.Origin);
        if (Math.Abs(damage) <= LengthToleranceFeet)
        {
            return;
        }

        if (remainderConduit.Location is not LocationCurve remainderPlacement ||
            remainderPlacement.Curve is not Line remainderLine)
        {
            return;
        }

        // The remainder end nearest outerPoint is the fixed far end that the refitted remainder
        // keeps.
        var outerEnd = remainderLine.GetEndPoint(0).DistanceTo(outerPoint) <= remainderLine.GetEndPoint(1).DistanceTo(outerPoint)
            ? remainderLine.GetEndPoint(0)
            : remainderLine.GetEndPoint(1);
        // A positive shift shortens the remainder by that amount, so the move is skipped if the
        // result would fall below MinimumConduitLengthFeet.
        if (remainderLine.Length - damage < MinimumConduitLengthFeet)
        {
            return;
        }

        // Detach the union before moving it; its connections are restored below.
        try
        {
            // If the disconnect, move or regenerate throws, the method returns with the union
            // where it was placed.
            ConnectorUtility.DisconnectAllConnections(union);
            ElementTransformUtils.MoveElement(document, unionId, direction * damage);
            document.Regenerate();
        }
        catch
        {
            return;
        }

        // The element is fetched again after regeneration, and its connectors are found by
        // proximity to the original inner and outer points.
        union = document.GetElement(unionId);
        var newInner = union is null ? null : GetNearestConnector(union, innerPoint);
        var newOuterConnector = union is null ? null : GetNearestConnector(union, outerPoint);
        if (newInner is null || newOuterConnector is null)
        {
            return;
        }

        if (bendConduit.Location is LocationCurve bendPlacement)
        {
            // The bend conduit now runs from the fixed inner point to the moved union, and the
            // remainder runs from the union to its fixed far end.
            bendPlacement.Curve = Line.CreateBound(innerPoint, newInner.Origin);
        }

        remainderPlacement.Curve = Line.CreateBound(newOuterConnector.Origin, outerEnd);
        document.Regenerate();

        // Connectors are fetched again after regeneration, and each pair is joined only when not
        // already connected. Exceptions are swallowed, so the refitted geometry stays even if a
        // join fails.
        union = document.GetElement(unionId);
        newInner = union is null ? null : GetNearestConnector(union, innerPoint);
        newOuterConnector = union is null ? null : GetNearestConnector(union, outerPoint);
        var bendEndConnector = newInner is null ? null : ConnectorUtility.GetNearestConnector(bendConduit, newInner.Origin);
        var remainderEndConnector = newOuterConnector is null ? null : ConnectorUtility.GetNearestConnector(remainderConduit, newOuterConnector.Origin);
        try
        {
            if (bendEndConnector is not null && newInner is not null && !bendEndConnector.IsConnectedTo(newInner))
            {
                bendEndConnector.ConnectTo(newInner);
            }

            if (remainderEndConnector is not null && newOuterConnector is not null && !remainderEndConnector.IsConnectedTo(newOuterConnector))
            {
                remainderEndConnector.ConnectTo(newOuterConnector);
            }
        }
        catch
        {
        }
    }

    // Re-seats the conduit's inner end at the given point and, when its
    // connector there is open, reconnects it to the given neighbours.
    private static void RestoreBendSideConnection(
        Document document,
        ElementId conduitId,
        XYZ innerPoint,
        IReadOnlyList<ElementId> innerNeighborIds)
    {
        if (document.GetElement(conduitId) is not Conduit conduit ||
            conduit.Location is not LocationCurve placement ||
            placement.Curve is not Line line)
        {
            return;
        }

        // The endpoint nearer innerPoint counts as the inner end. It is reset only when it has
        // drifted more than LengthToleranceFeet, and the opposite endpoint stays where it is.
        var a = line.GetEndPoint(0);
        var b = line.GetEndPoint(1);
        var innerEnd = a.DistanceTo(innerPoint) <= b.DistanceTo(innerPoint);
        if ((innerEnd ? a : b).DistanceTo(innerPoint) > LengthToleranceFeet)
        {
            placement.Curve = innerEnd
                ? Line.CreateBound(innerPoint, b)
                : Line.CreateBound(a, innerPoint);
            document.Regenerate();
        }

        // Neighbours are reattached only when the connector nearest innerPoint has no connection
        // yet.
        var openConnector = GetNearestConnector(conduit, innerPoint);
        if (openConnector is null || openConnector.IsConnected)
        {
            return;
        }

        foreach (var elementId in innerNeighborIds)
        {
            if (document.GetElement(elementId) is not Element neighbor)
            {
                continue;
            }

            var neighborConnector = GetNearestConnector(neighbor, innerPoint);
            if (neighborConnector is not null)
            {
                openConnector.ConnectTo(neighborConnector);
            }
        }
    }

    /// <summary>
    /// Delegates to ConnectorUtility so the helpers here share one lookup by nearest point.
    /// </summary>
    private static Connector? GetNearestConnector(Element element, XYZ point)
    {
        return ConnectorUtility.GetNearestConnector(element, point);
    }

    /// <summary>
    /// Reads the length of the terminal's own conduit element.
    /// </summary>
    private static double GetConduitLength(Document document, TerminalConduitInfo terminal)
    {
        return GetConduitLengthFeet(document, terminal.ElementId);
    }

    /// <summary>
    /// Returns 0 when the id is not a conduit on a straight line, so 0 also means the conduit could
    /// not be resolved.
    /// </summary>
    private static double GetConduitLengthFeet(Document document, ElementId conduitId)
    {
        if (document.GetElement(conduitId) is not Conduit conduit ||
            conduit.Location is not LocationCurve placement ||
            placement.Curve is not Line line)
        {
            return 0;
        }

        return line.Length;
    }

    /// <summary>
    /// An empty or cancelled pick returns at once. Otherwise the result includes everything
    /// reachable through connectors from the picked elements.
    /// </summary>
    private static IReadOnlyList<ElementId> CollectTraverseElements(Document document, UIDocument uiDocument)
    {
        var pickedIds = PickElements(uiDocument, "Select one or more elements to traverse connected runs, then click Finish.");
        return pickedIds.Count == 0
            ? pickedIds
            : ExpandForColoring(document, pickedIds).ToList();
    }

    private static IReadOnlyList<ElementId> CollectCurrentViewElements(Document document)
    {
        // Only conduit and conduit fitting instances owned by the active view are collected;
        // element types are excluded.
        ElementMulticategoryFilter filter = new(
        [
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting
        ]);

        FilteredElementCollector collector = new(document, document.ActiveView.Id);
        return collector
            .WherePasses(filter)
            .WhereElementIsNotElementType()
            .ToElementIds()
            .ToList();
    }

    /// <summary>
    /// The selection filter limits picking to conduit and fittings. Pressing Escape cancels and
    /// yields an empty list, while any other exception reaches the caller.
    /// </summary>
    private static IReadOnlyList<ElementId> PickElements(UIDocument uiDocument, string prompt)
    {
        try
        {
            IList<Reference> references = uiDocument.Selection.PickObjects(
                ObjectType.Element,
                new ConduitAndFittingSelectionFilter(),
                prompt);

            return references.Select(reference => reference.ElementId).ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return [];
        }
    }

    // Filters out runs already treated as bends: ones carrying a value in the
    // configured bend id parameter, or coupling-bounded runs at or below the
    // configured maximum length. Picked fittings attached to such a run that
    // belong to no group are ignored with it.
    private static IReadOnlyList<ElementId> FilterOutExistingBends(
        Document document,
        IReadOnlyList<ElementId> pickedIds,
        BendIdSettings settings)
    {
        // A blank or missing parameter name turns off the bend id check, so only the coupling and
        // length test can mark a group.
        var parameterName = settings.ParameterName?.Trim();
        var groups = new BendGroupService().Build(document, pickedIds).Groups;
        // Collects every element that belongs to any group, so picked fittings outside all groups
        // can be recognised below.
        var elementsInPickedScopedGroups = groups.SelectMany(group => group.ElementIds).ToHashSet();
        var pickedSet = pickedIds.ToHashSet();
        var ignoredIds = new HashSet<ElementId>();
        var ignoredCount = 0;
        var maximum = settings.EffectiveMaxLengthFeet;
        var lengthService = new BendLengthService();

        foreach (var group in groups)
        {
            var hasExistingId = !string.IsNullOrWhiteSpace(parameterName) &&
                group.ElementIds.Any(id => HasBendId(document.GetElement(id), parameterName!));
            // The length audit runs only for groups bounded by a coupling, because the &&
            // short-circuits. A group passes when its length is at most the maximum plus
            // LengthToleranceFeet.
            var isExistingBend = hasExistingId ||
                (HasBoundingCoupling(document, group.ElementIds) &&
                 ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService) <= maximum + LengthToleranceFeet);
            if (!isExistingBend)
            {
                continue;
            }

            ignoredCount++;
            foreach (var elementId in group.ElementIds)
            {
                ignoredIds.Add(elementId);

                if (document.GetElement(elementId) is not Element element)
                {
                    continue;
                }

                // Picked fittings that touch an ignored group but belong to no group, such as its
                // end couplings, are ignored with it.
                foreach (var neighborId in GetConnectedNeighborIds(element))
                {
                    if (pickedSet.Contains(neighborId) &&
                        !elementsInPickedScopedGroups.Contains(neighborId) &&
                        document.GetElement(neighborId)?.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting)
                    {
                        ignoredIds.Add(neighborId);
                    }
                }
            }
        }

        // When nothing is ignored, the same list instance is returned and nothing is logged.
        if (ignoredIds.Count == 0)
        {
            return pickedIds;
        }

        DiagnosticsLogger.Log($"CreateBend: ignoring {ignoredCount} existing bend(s) (bend id present, or coupling-bounded at or below the max); {ignoredIds.Count} element(s) left untouched.");
        // The original pick order is kept for the remaining elements.
        return pickedIds.Where(id => !ignoredIds.Contains(id)).ToList();
    }

    private static bool HasBoundingCoupling(Document document, IReadOnlyCollection<ElementId> groupElementIds)
    {
        // Neighbours inside the group are skipped, so only a coupling just outside the group
        // counts. The method returns at the first coupling found, and fitting fallback is allowed
        // in that classification.
        var groupIds = groupElementIds.ToHashSet();
        foreach (var elementId in groupIds)
        {
            var element = document.GetElement(elementId);
            if (element is null)
            {
                continue;
            }

            foreach (var neighborId in GetConnectedNeighborIds(element))
            {
                if (groupIds.Contains(neighborId))
                {
                    continue;
                }

                var neighbor = document.GetElement(neighborId);
                if (neighbor is not null && ElementClassification.IsCouplingElement(neighbor, matchCouplingInFamilyName: true))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Only a string parameter with a non-whitespace value counts as a bend id. A null element, a
    /// missing parameter or any exception gives false.
    /// </summary>
    private static bool HasBendId(Element? element, string parameterName)
    {
        try
        {
            var param = element?.LookupParameter(parameterName);
            return param is not null && param.StorageType == StorageType.String &&
                !string.IsNullOrWhiteSpace(param.AsString());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs a breadth-first search over connections, following only picked elements, so each picked
    /// id lands in exactly one component. For example, a picked chain A-B-C plus an isolated D
    /// gives [[A,B,C],[D]]. A seed that does not resolve still forms its own one-element component.
    /// Components appear in the order of their first seed.
    /// </summary>
    private static List<List<ElementId>> GroupPickedIntoComponents(Document document, IReadOnlyCollection<ElementId> pickedIds)
    {
        var pickedSet = pickedIds.ToHashSet();
        var visited = new HashSet<ElementId>();
        var components = new List<List<ElementId>>();

        foreach (var seed in pickedIds)
        {
            if (!visited.Add(seed))
            {
                continue;
            }

            var component = new List<ElementId> { seed };
            var queue = new Queue<ElementId>();
            queue.Enqueue(seed);

            while (queue.Count > 0)
            {
                var element = document.GetElement(queue.Dequeue());
                if (element is null)
                {
                    continue;
                }

                foreach (var neighborId in GetConnectedNeighborIds(element))
                {
                    if (!pickedSet.Contains(neighborId) || !visited.Add(neighborId))
                    {
                        continue;
                    }

                    component.Add(neighborId);
                    queue.Enqueue(neighborId);
                }
            }

            components.Add(component);
        }

        return components;
    }

    private static void LogComponentDiagnostics(Document document, string label, IReadOnlyCollection<ElementId> componentIds, string? error)
    {
        try
        {
            // Every failure while gathering is caught and logged with its message, so diagnostics
            // never stop the caller.
            var length = new BendLengthService().CalculateOverallLengthFeet(document, componentIds);
            var terminals = GetTerminalConduits(document, componentIds);
            var openEnds = GetOpenFittingEnds(document, componentIds);
            var branchIds = GetBranchElementIds(document, componentIds);
            // Lists each conduit as id:length in feet, using 0 when its curve is not a line. The
            // fittings list takes every family instance in the component.
            var conduitInfo = componentIds
                .Select(document.GetElement)
                .OfType<Conduit>()
                .Select(conduit => $"{conduit.Id.Value}:{(conduit.Location is LocationCurve location && location.Curve is Line line ? line.Length : 0).ToString("0.###", CultureInfo.InvariantCulture)}'");
            var fittingIds = componentIds
                .Where(id => document.GetElement(id) is FamilyInstance)
                .Select(id => id.Value);

            DiagnosticsLogger.Log(
                $"CreateBend: {label} DIAG: failureCode={GetFailureCode(error)}, error='{error}', " +
                $"overall={length:0.###}', " +
                $"elements={componentIds.Count}, terminals={terminals.Count}, " +
                $"openFittingEnds=[{string.Join(", ", openEnds.Select(end => end.ElementId.Value))}], " +
                $"branchIds=[{string.Join(", ", branchIds)}], " +
                $"conduits=[{string.Join(", ", conduitInfo)}], " +
                $"fittings=[{string.Join(", ", fittingIds)}]");
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Log($"CreateBend: {label} DIAG failed: {ex.Message}");
        }
    }

    private static IReadOnlyCollection<ElementId> ExpandWithinSelection(
        Document document,
        HashSet<ElementId> pickedSet,
        HashSet<ElementId> preRunNetworkIds)
    {
        // Walks outward from the picked set through connectors. Elements outside the conduit and
        // fitting categories are recorded as visited but never expanded, so boundary equipment can
        // appear in the result.
        var queue = new Queue<ElementId>(pickedSet);
        var visited = new HashSet<ElementId>();

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            if (!visited.Add(currentId))
            {
                continue;
            }

            var current = document.GetElement(currentId);
            if (current?.Category?.Id.Value is not ((long)BuiltInCategory.OST_Conduit or (long)BuiltInCategory.OST_ConduitFitting))
            {
                continue;
            }

            foreach (var neighborId in GetConnectedNeighborIds(current))
            {
                if (visited.Contains(neighborId))
                {
                    continue;
                }

                // Elements of the pre-run network are only followed when picked.
                if (preRunNetworkIds.Contains(neighborId) && !pickedSet.Contains(neighborId))
                {
                    continue;
                }

                queue.Enqueue(neighborId);
            }
        }

        return visited;
    }

    /// <summary>
    /// Follows the same walk as ExpandWithinSelection but without the picked-set limit, so it
    /// returns the whole connected conduit network reachable from the seeds. It also includes the
    /// seeds and any non-conduit neighbours at the boundary.
    /// </summary>
    private static IReadOnlyCollection<ElementId> ExpandForColoring(Document document, IEnumerable<ElementId> seedIds)
    {
        var queue = new Queue<ElementId>(seedIds);
        var visited = new HashSet<ElementId>();

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            if (!visited.Add(currentId))
            {
                continue;
            }

            // The category check comes after the element is marked visited, so non-conduit
            // elements stay in the result but are not walked through.
            var current = document.GetElement(currentId);
            if (current?.Category?.Id.Value is not ((long)BuiltInCategory.OST_Conduit or (long)BuiltInCategory.OST_ConduitFitting))
            {
                continue;
            }

            foreach (var neighborId in GetConnectedNeighborIds(current))
            {
                if (visited.Contains(neighborId))
                {
                    continue;
                }

                queue.Enqueue(neighborId);
            }
        }

        return visited;
    }
}
