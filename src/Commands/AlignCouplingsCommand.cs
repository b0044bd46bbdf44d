/*
 * Moves one coupling along its run so that its centre lines up with a target point, as Align Bends
 * and Optimize Run ask for each coupling they line up across runs. The coupling slides by the part
 * of the offset that lies along the given axis; the conduit on each side has its end at the
 * coupling moved with it, so one grows and the other shrinks by the same length and the run stays
 * connected. A coupling with a fitting on a side, or a move that would leave a conduit shorter
 * than the minimum, is skipped with the reason. The move joins the caller's open transaction, or
 * runs in its own when none is open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

internal static class AlignCouplingsCommand
{
    private const double AlignToleranceFeet = 1.0 / 1000.0;
    private const double MinimumConduitLengthFeet = 0.1;

    internal enum AlignOutcome
    {
        Aligned,
        AlreadyAligned,
        Skipped
    }

    /// <summary>The midpoint of the coupling's two connectors, else its placement point, else null.</summary>
    internal static XYZ? GetCouplingPoint(FamilyInstance coupling)
    {
        List<Connector> connectors = ConnectorUtility.GetConnectors(coupling)?.Cast<Connector>().ToList() ?? [];
        if (connectors.Count == 2)
        {
            return (connectors[0].Origin + connectors[1].Origin) / 2.0;
        }

        return (coupling.Location as LocationPoint)?.Point;
    }

    internal static AlignOutcome AlignCoupling(Document document, ElementId couplingId, XYZ targetPoint, XYZ axis, out string reason)
    {
        reason = string.Empty;
        if (document.GetElement(couplingId) is not FamilyInstance coupling || GetCouplingPoint(coupling) is not XYZ center)
        {
            reason = "the coupling could not be resolved.";
            return AlignOutcome.Skipped;
        }

        XYZ direction = axis.Normalize();
        double offsetFeet = (targetPoint - center).DotProduct(direction);
        if (Math.Abs(offsetFeet) < AlignToleranceFeet)
        {
            return AlignOutcome.AlreadyAligned;
        }

        XYZ move = direction * offsetFeet;
        List<(Conduit Conduit, int EndIndex)> sides = [];
        foreach (Connector connector in ConnectorUtility.GetConnectors(coupling)?.Cast<Connector>() ?? [])
        {
            foreach (Connector other in connector.AllRefs)
            {
                if (other.Owner is null || other.Owner.Id == couplingId)
                {
                    continue;
                }

                if (other.Owner is not Conduit conduit || conduit.Location is not LocationCurve { Curve: Line line })
                {
                    reason = "a fitting is joined to the coupling, so it cannot slide.";
                    return AlignOutcome.Skipped;
                }

                int endIndex = line.GetEndPoint(0).DistanceTo(other.Origin) <= line.GetEndPoint(1).DistanceTo(other.Origin) ? 0 : 1;
                XYZ movedEnd = line.GetEndPoint(endIndex) + move;
                if (movedEnd.DistanceTo(line.GetEndPoint(1 - endIndex)) < MinimumConduitLengthFeet)
                {
                    reason = $"conduit {conduit.Id.Value} would be shorter than the minimum length.";
                    return AlignOutcome.Skipped;
                }

                sides.Add((conduit, endIndex));
            }
        }

        using Transaction? transaction = document.IsModifiable ? null : new Transaction(document, "Align Coupling");
        transaction?.Start();
        foreach ((Conduit conduit, int endIndex) in sides)
        {
            LocationCurve location = (LocationCurve)conduit.Location;
            XYZ start = location.Curve.GetEndPoint(0), end = location.Curve.GetEndPoint(1);
            location.Curve = endIndex == 0 ? Line.CreateBound(start + move, end) : Line.CreateBound(start, end + move);
        }

        ElementTransformUtils.MoveElement(document, couplingId, move);
        transaction?.Commit();
        return AlignOutcome.Aligned;
    }
}
