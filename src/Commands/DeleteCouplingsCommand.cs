/*
 * Revit command that lets the user window-select conduits and fittings and removes the couplings
 * among them in one transaction. Each pick must be a two-connector conduit fitting with its
 * connectors facing opposite ways and a family classified as a coupling. How each coupling is
 * removed depends on what is attached to it. With at most one side connected, it is simply
 * deleted. With a conduit on one side and a fitting on the other, the conduit is stretched to the
 * fitting and reconnected. With conduits on both sides, the longer conduit is stretched over the
 * shorter one, which is deleted, and anything attached at the shorter one's far end is reconnected
 * to the survivor. ExecuteDeleteWithin opens its own transaction. TryMergeJoinCoupling changes the
 * document directly, so the caller must already have a transaction open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;

namespace alleBex.BendId.Integration.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class DeleteCouplingsCommand : IExternalCommand
{
    /// <summary>
    /// Cosine threshold for angle checks: 0.999 allows about 2.6 degrees. Conduits must be within
    /// that angle of the coupling axis, and a coupling's connector directions must have a dot
    /// product below -0.999, so they point almost exactly opposite.
    /// </summary>
    private const double ParallelTolerance = 0.999;

    /// <summary>
    /// One end of a coupling: the connector origin and the element attached there, or null when
    /// that end is free.
    /// </summary>
    private sealed class CouplingSide
    {
        public Element Neighbor { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        /// <summary>
        /// False when Neighbor is null, so a free end counts as not a conduit.
        /// </summary>
        public bool NeighborIsConduit => Neighbor is Conduit;
    }

    /// <summary>
    /// Delegates to Run, which needs only a UIApplication and is internal, so it can be started
    /// without ExternalCommandData.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return Run(commandData.Application);
    }

    internal static Result Run(UIApplication uiApplication)
    {
        UIDocument uiDocument = uiApplication.ActiveUIDocument;
        Document document = uiDocument?.Document;
        if (uiDocument is null || document is null)
        {
            TaskDialog.Show("Delete Couplings", "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        SelectionUtility.ClearSelection(uiDocument);

        // An empty list means the user pressed Esc or picked nothing; the command ends as
        // Cancelled without a dialog.
        IReadOnlyList<ElementId> elementIds = PickElements(uiDocument);
        if (elementIds.Count == 0)
            return Result.Cancelled;

        // Picks that fail the coupling test are dropped silently; a dialog appears only if none
        // survive.
        var couplingIds = elementIds.Where(id => IsCoupling(document, id)).ToList();
        if (couplingIds.Count == 0)
        {
            TaskDialog.Show("Delete Couplings", "No couplings were found in the selection.");
            return Result.Cancelled;
        }

        // All couplings share one transaction, so the whole command is a single undo step.
        int deleted = 0;
        List<string> skipped = [];

        using Transaction deletionTransaction = new(document, "Delete Couplings");
        deletionTransaction.Start();

        try
        {
            foreach (ElementId couplingId in couplingIds)
            {
                if (TryDeleteCoupling(document, couplingId, out string reason))
                {
                    deleted++;
                    // Regenerating after each success lets the next coupling see connectors and
                    // conduit geometry already changed by the previous one.
                    document.Regenerate();
                }
                else
                {
                    skipped.Add($"Element {couplingId.Value}: {reason}");
                }
            }
        }
        catch
        {
            // Any exception discards every change made so far, including earlier successful
            // deletions, and is then rethrown.
            deletionTransaction.RollBack();
            throw;
        }

        // When no coupling was deleted, the transaction is rolled back instead of committed.
        if (deleted > 0)
            deletionTransaction.Commit();
        else
            deletionTransaction.RollBack();

        // Shows a dialog only when something was skipped. For example, 2 deleted and 1 skipped
        // shows "Deleted 2 coupling(s)." followed by a line such as "Element 123: <reason>".
        if (skipped.Count > 0)
        {
            string summary = deleted > 0
                ? $"Deleted {deleted} coupling(s)."
                : "No couplings were deleted.";
            TaskDialog.Show("Delete Couplings", $"{summary}\n\nSkipped:\n{string.Join("\n", skipped)}");
        }

        return deleted > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// Deletes all couplings found in the supplied elements in its own
    /// transaction and returns the number of couplings removed.
    /// </summary>
    internal static int ExecuteDeleteWithin(Document document, IEnumerable<ElementId> elementIds)
    {
        // Same per-coupling logic as Run, but with no UI; skip reasons go to the diagnostics log.
        var couplings = elementIds.Where(id => IsCoupling(document, id)).ToList();
        if (couplings.Count == 0)
            return 0;

        int deleted = 0;
        using Transaction transaction = new(document, "Delete Couplings");
        transaction.Start();
        foreach (ElementId couplingId in couplings)
        {
            // A coupling that no longer exists is passed over quietly rather than logged as
            // unresolved.
            if (document.GetElement(couplingId) is null)
                continue;
            if (TryDeleteCoupling(document, couplingId, out string reason))
            {
                deleted++;
                document.Regenerate();
            }
            else
            {
                DiagnosticsLogger.Log($"DeleteCouplings: skipped coupling {couplingId.Value}: {reason}");
            }
        }
        // Once any coupling was found, this commits even if none could be deleted.
        transaction.Commit();
        return deleted;
    }

    private static IReadOnlyList<ElementId> PickElements(UIDocument uiDocument)
    {
        try
        {
            // The selection filter limits which elements can be picked; pressing Esc throws
            // OperationCanceledException, which is caught below.
            IList<Reference> references = uiDocument.Selection.PickObjects(
                ObjectType.Element,
                new ConduitAndFittingSelectionFilter(),
                "Window-select the elements whose couplings should be deleted, then click Finish.");

            return references.Select(reference => reference.ElementId).ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return Array.Empty<ElementId>();
        }
    }

    /// <summary>
    /// Every failure this method detects itself is reported before anything is deleted. The merge
    /// path can still fail after its deletion.
    /// </summary>
    private static bool TryDeleteCoupling(Document document, ElementId couplingId, out string reason)
    {
        reason = string.Empty;

        if (document.GetElement(couplingId) is not FamilyInstance coupling)
        {
            reason = "the coupling could not be resolved.";
            return false;
        }

        var connectors = GetConnectorPair(coupling);
        if (connectors is null)
        {
            reason = "the coupling does not have exactly two connectors.";
            return false;
        }

        var sides = connectors.Select(connector => new CouplingSide
        {
            Origin = connector.Origin,
            Neighbor = GetEndNeighborElement(connector, couplingId)
        }).ToList();

        // At most one side is connected: just delete the coupling and leave
        // the neighbour exactly where it was.
        if (sides.Count(side => side.Neighbor is not null) <= 1)
        {
            document.Delete(couplingId);
            return true;
        }

        // Both neighbours are non-null here, since the single-neighbour case returned above, and
        // neither is a conduit.
        if (!sides[0].NeighborIsConduit && !sides[1].NeighborIsConduit)
        {
            reason = "both sides connect to fittings; nothing can stretch to close the gap.";
            return false;
        }

        // Axis runs from connector 0 to connector 1. It is only used inside absolute dot products,
        // so its sign does not matter.
        XYZ couplingAxis = (sides[1].Origin - sides[0].Origin).Normalize();

        // Conduit on each side: the two conduits are a single run, so the
        // surviving conduit is extended across the coupling gap and the
        // other one is permanently deleted.
        if (sides[0].NeighborIsConduit && sides[1].NeighborIsConduit)
        {
            return TryMergeConduitsAcrossCoupling(document, couplingId, sides, couplingAxis,
                out _, out reason);
        }

        // Exactly one side is a conduit at this point; the other side is a non-null, non-conduit
        // element.
        CouplingSide conduitSide = sides[0].NeighborIsConduit ? sides[0] : sides[1];
        CouplingSide fittingSide = sides[0].NeighborIsConduit ? sides[1] : sides[0];

        if (conduitSide.Neighbor is not Conduit conduit
            || (conduit.Location as LocationCurve)?.Curve is not Line conduitLine)
        {
            reason = "an adjoining conduit could not be resolved.";
            return false;
        }
        // For example, a conduit 3 degrees off the axis gives a dot product of about 0.9986, which
        // is below 0.999, so it is rejected.
        if (Math.Abs(conduitLine.Direction.Normalize().DotProduct(couplingAxis)) < ParallelTolerance)
        {
            reason = "an adjoining conduit is not collinear with the coupling.";
            return false;
        }

        XYZ fittingEnd = fittingSide.Origin;
        // The conduit end nearer the coupling's conduit-side connector is treated as the one at
        // the coupling; a tie picks end 0. The other end stays fixed.
        bool conduitEnd0NextToCoupling =
            conduitLine.GetEndPoint(0).DistanceTo(conduitSide.Origin)
            <= conduitLine.GetEndPoint(1).DistanceTo(conduitSide.Origin);
        XYZ oldConduitEnd = conduitEnd0NextToCoupling
            ? conduitLine.GetEndPoint(1)
            : conduitLine.GetEndPoint(0);
        // Ids are kept so both elements can be fetched again by id after the deletion and
        // regeneration below.
        ElementId conduitId = conduit.Id;
        ElementId fittingId = fittingSide.Neighbor.Id;

        document.Delete(couplingId);

        var locationCurve = (LocationCurve)conduit.Location;
        // Replaces the coupling-side endpoint with the fitting-side connector origin and keeps the
        // endpoint order. Example: conduit (0,0,0)-(10,0,0) with coupling connectors at 10 and
        // 10.5 on x becomes (0,0,0)-(10.5,0,0).
        locationCurve.Curve = conduitEnd0NextToCoupling
            ? Line.CreateBound(fittingEnd, oldConduitEnd)
            : Line.CreateBound(oldConduitEnd, fittingEnd);

        document.Regenerate();

        // If the conduit endpoint could be moved onto the fitting connector,
        // reattach the two across the regenerated geometry.
        Element updatedFitting = document.GetElement(fittingId);
        Element updatedConduit = document.GetElement(conduitId);

        // Finds the connector nearest the shared point on each element and connects them only if
        // both exist and are not already joined.
        Connector fittingConnector = updatedFitting is null
            ? null
            : ConnectorUtility.GetNearestConnector(updatedFitting, fittingEnd);
        Connector conduitConnector = updatedConduit is null
            ? null
            : ConnectorUtility.GetNearestConnector(updatedConduit, fittingEnd);

        if (fittingConnector is not null
            && conduitConnector is not null
            && !conduitConnector.IsConnectedTo(fittingConnector))
        {
            conduitConnector.ConnectTo(fittingConnector);
        }

        // Returns true even when no reconnection took place.
        return true;
    }

    /// <summary>
    /// Deletes a coupling that sits directly between two conduits and merges
    /// the two conduits back into a single run.  The longer of the two conduits
    /// is kept and stretched out to span the whole run; the other one is
    /// deleted from the document.
    ///
    /// <para>Fails when the coupling does not join two conduits or when the
    /// conduits are not collinear with the coupling.</para>
    /// </summary>
    internal static bool TryMergeJoinCoupling(Document document, ElementId couplingId,
        out ElementId keptConduitId, out string reason)
    {
        keptConduitId = ElementId.InvalidElementId;
        reason = string.Empty;

        if (document.GetElement(couplingId) is not FamilyInstance coupling)
        {
            reason = "the coupling could not be resolved.";
            return false;
        }

        var connectors = GetConnectorPair(coupling);
        if (connectors is null)
        {
            reason = "the coupling does not have exactly two connectors.";
            return false;
        }

        var sides = connectors.Select(connector => new CouplingSide
        {
            Origin = connector.Origin,
            Neighbor = GetEndNeighborElement(connector, couplingId)
        }).ToList();

        // A free side has a null neighbour and fails here too; unlike TryDeleteCoupling, nothing
        // is deleted.
        if (!sides[0].NeighborIsConduit || !sides[1].NeighborIsConduit)
        {
            reason = "the coupling does not join two conduits.";
            return false;
        }

        XYZ couplingAxis = (sides[1].Origin - sides[0].Origin).Normalize();
        return TryMergeConduitsAcrossCoupling(document, couplingId, sides, couplingAxis,
            out keptConduitId, out reason);
    }

    private static bool TryMergeConduitsAcrossCoupling(Document document, ElementId couplingId,
        List<CouplingSide> sides, XYZ couplingAxis,
        out ElementId keptConduitId, out string reason)
    {
        keptConduitId = ElementId.InvalidElementId;
        reason = string.Empty;

        // These pattern matches also pull out each conduit's line, and they fail for conduits
        // whose location is not a straight line.
        if (sides[0].Neighbor is not Conduit c0 ||
            (c0.Location as LocationCurve)?.Curve is not Line l0 ||
            sides[1].Neighbor is not Conduit c1 ||
            (c1.Location as LocationCurve)?.Curve is not Line l1)
        {
            reason = "an adjoining conduit could not be resolved.";
            return false;
        }

        if (Math.Abs(l0.Direction.Normalize().DotProduct(couplingAxis)) < ParallelTolerance ||
            Math.Abs(l1.Direction.Normalize().DotProduct(couplingAxis)) < ParallelTolerance)
        {
            reason = "an adjoining conduit is not collinear with the coupling.";
            return false;
        }

        // On equal lengths, side 0 is kept. Example: l0 of 4 and l1 of 6 keeps c1 and drops c0.
        bool c0Longer = l0.Length >= l1.Length;
        CouplingSide keepSide = c0Longer ? sides[0] : sides[1];
        CouplingSide dropSide = c0Longer ? sides[1] : sides[0];
        Conduit keptConduit = (Conduit)keepSide.Neighbor;
        Conduit droppedConduit = (Conduit)dropSide.Neighbor;

        Line keptLine = c0Longer ? l0 : l1;
        Line droppedLine = c0Longer ? l1 : l0;

        // Endpoint of each conduit that meets the coupling.  The free endpoint
        // of the dropped conduit is where the surviving conduit will stretch
        // to, closing the gap left by the deleted sleeve.
        bool keptEnd0NextToCoupling =
            keptLine.GetEndPoint(0).DistanceTo(keepSide.Origin)
            <= keptLine.GetEndPoint(1).DistanceTo(keepSide.Origin);
        XYZ keptFarEnd = keptEnd0NextToCoupling
            ? keptLine.GetEndPoint(1)
            : keptLine.GetEndPoint(0);

        // The dropped conduit's endpoint farther from the coupling, chosen with the same
        // nearest-end rule as above.
        XYZ dropFreeEnd =
            droppedLine.GetEndPoint(0).DistanceTo(dropSide.Origin)
            <= droppedLine.GetEndPoint(1).DistanceTo(dropSide.Origin)
            ? droppedLine.GetEndPoint(1)
            : droppedLine.GetEndPoint(0);

        // Anything else attached at the dropped conduit's free end must move
        // onto the surviving conduit once it has been stretched there.
        List<ElementId> farEndNeighborIds = GetEndNeighborIds(droppedConduit, dropFreeEnd);
        ElementId keptId = keptConduit.Id;
        // Set before the deletion, so the id is also reported on the failure return that follows.
        keptConduitId = keptId;

        // The coupling and the dropped conduit are deleted in a single call.
        document.Delete(new List<ElementId> { couplingId, droppedConduit.Id });

        if (document.GetElement(keptId) is not Conduit resurrectedKept
            || (resurrectedKept.Location as LocationCurve) is not { } loc)
        {
            reason = "the kept conduit could not be resolved after the deletion.";
            return false;
        }

        // Example: kept (0,0,0)-(6,0,0), coupling from 6 to 6.5, dropped (6.5,0,0)-(10.5,0,0). End
        // 1 of kept is at the coupling, so the new line is (0,0,0)-(10.5,0,0).
        loc.Curve = keptEnd0NextToCoupling
            ? Line.CreateBound(dropFreeEnd, keptFarEnd)
            : Line.CreateBound(keptFarEnd, dropFreeEnd);

        document.Regenerate();

        Element updatedKept = document.GetElement(keptId);
        Connector keptConnector = updatedKept is null
            ? null
            : ConnectorUtility.GetNearestConnector(updatedKept, dropFreeEnd);

        if (keptConnector is not null)
        {
            // Neighbours that no longer exist or have no connector are skipped; each remaining one
            // is joined at its connector nearest the stretched end.
            foreach (ElementId neighborId in farEndNeighborIds)
            {
                Element neighbor = document.GetElement(neighborId);
                Connector neighborConnector = neighbor is null
                    ? null
                    : ConnectorUtility.GetNearestConnector(neighbor, dropFreeEnd);

                if (neighborConnector is not null
                    && !keptConnector.IsConnectedTo(neighborConnector))
                {
                    keptConnector.ConnectTo(neighborConnector);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the owners of all End connectors attached at the element's connector nearest
    /// endPoint, leaving out the element itself and any MEPSystem. Returns an empty list if there
    /// is no such connector.
    /// </summary>
    private static List<ElementId> GetEndNeighborIds(Element element, XYZ endPoint)
    {
        var result = new List<ElementId>();
        Connector ownEnd = ConnectorUtility.GetNearestConnector(element, endPoint);
        if (ownEnd is null)
            return result;

        foreach (Connector connected in ownEnd.AllRefs)
        {
            if (connected.ConnectorType != ConnectorType.End)
                continue;

            Element connectedElement = connected.Owner;
            if (connectedElement is not null
                && connectedElement.Id != element.Id
                && connectedElement is not MEPSystem)
            {
                result.Add(connectedElement.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// Example: a 90-degree elbow has connector directions with a dot product of 0, which is not
    /// below -0.999, so it is rejected. A straight coupling gives -1 and passes on to the family
    /// check.
    /// </summary>
    private static bool IsCoupling(Document document, ElementId elementId)
    {
        if (document.GetElement(elementId) is not FamilyInstance instance
            || instance.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
        {
            return false;
        }

        var connectors = GetConnectorPair(instance);
        if (connectors is null)
            return false;

        // A real coupling has its two connectors pointing away from each other.
        XYZ direction0 = connectors[0].CoordinateSystem?.BasisZ?.Normalize();
        XYZ direction1 = connectors[1].CoordinateSystem?.BasisZ?.Normalize();

        if (direction0 is null || direction1 is null || direction0.DotProduct(direction1) >= -ParallelTolerance)
            return false;

        // The family must also be recognised as a coupling.
        return ElementClassification.IsCouplingElement(instance, matchCouplingInFamilyName: true);
    }

    /// <summary>
    /// Returns null when the connector set is missing or has any count other than two, so fittings
    /// with one or three connectors are excluded.
    /// </summary>
    private static List<Connector> GetConnectorPair(Element element)
    {
        List<Connector> connectors = ConnectorUtility.GetConnectors(element)?.Cast<Connector>().ToList();
        return connectors?.Count == 2 ? connectors : null;
    }

    /// <summary>
    /// Unlike GetEndNeighborIds, this returns only the first qualifying owner, or null when the end
    /// is free.
    /// </summary>
    private static Element GetEndNeighborElement(Connector connector, ElementId selfId)
    {
        foreach (Connector connected in connector.AllRefs)
        {
            if (connected.ConnectorType != ConnectorType.End)
                continue;

            Element element = connected.Owner;
            if (element is not null && element.Id != selfId && element is not MEPSystem)
                return element;
        }

        return null;
    }

}
