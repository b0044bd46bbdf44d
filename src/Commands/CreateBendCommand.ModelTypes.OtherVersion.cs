/*
 * Walks Revit connector links to classify the elements of a conduit run and carries the state used
 * to plan bends, couplings and stick layouts. Group membership arrives as id collections and is
 * turned into hash sets, so each connector check is a set lookup. From these links the code finds
 * neighbours, terminal conduits with their outer ends, open fitting connectors, and elements
 * touching three or more group members. ClaimGroup marks a group as taken by its smallest id, and
 * further helpers build report text and conduit descriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

internal sealed partial class CreateBendCommand : IExternalCommand
{
    /// <summary>
    /// Built-in parameter given by raw number; DescribeConduit reads it as a length in feet.
    /// </summary>
    private const BuiltInParameter ConduitMeasureParameter = (BuiltInParameter)(-1140123);

    /// <summary>
    /// Yields lazily and may return the same id more than once when several connectors or
    /// references reach one owner, so callers that count neighbours must apply Distinct. Owners
    /// that are MEP systems and the element itself are skipped, leaving only physical neighbours.
    /// </summary>
    private static IEnumerable<ElementId> GetConnectedNeighborIds(Element element)
    {
        ConnectorSet connectors = GetConnectors(element);
        // An element without connectors yields an empty sequence.
        if (connectors == null)
            yield break;

        foreach (Connector connector in connectors)
        {
            if (!connector.IsConnected)
                continue;

            foreach (Connector reference in connector.AllRefs)
            {
                Element owner = reference.Owner;
                if (owner != null && owner.Id != element.Id && owner is not MEPSystem)
                    yield return owner.Id;
            }
        }
    }

    private static ConnectorSet GetConnectors(Element element)
    {
        return ConnectorUtility.GetConnectors(element);
    }

    /// <summary>
    /// A straight conduit with exactly two connectors is terminal when exactly one connector
    /// touches another group member; the other connector's origin is recorded as the run's outer
    /// end. Example: conduit A joined to group fitting F at one end and free at the other gives an
    /// entry whose origin is the free end.
    /// </summary>
    private static IReadOnlyList<TerminalConduitInfo> GetTerminalConduits(Document document, IReadOnlyCollection<ElementId> groupElementIds)
    {
        HashSet<ElementId> groupIdSet = groupElementIds.ToHashSet();
        List<TerminalConduitInfo> terminals = new();
        foreach (ElementId id in groupElementIds)
        {
            if (document.GetElement(id) is not Conduit conduit)
                continue;

            if (conduit.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line)
                continue;

            List<Connector> connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList() ?? new List<Connector>();
            if (connectors.Count != 2)
                continue;

            bool firstHasNeighbor = ConnectorHasGroupNeighbor(conduit.Id, connectors[0], groupIdSet);
            bool secondHasNeighbor = ConnectorHasGroupNeighbor(conduit.Id, connectors[1], groupIdSet);
            // Equal flags mean both ends touch the group (interior piece) or neither does
            // (isolated piece), so neither is a terminal.
            if (firstHasNeighbor == secondHasNeighbor)
                continue;

            Connector outer = firstHasNeighbor ? connectors[1] : connectors[0];
            terminals.Add(new TerminalConduitInfo { ElementId = conduit.Id, OuterConnectorOrigin = outer.Origin });
        }

        return terminals;
    }

    /// <summary>
    /// Counts distinct neighbours inside the component only. Example: a tee linked to three
    /// component conduits counts 3 and is a branch, while an elbow with two component neighbours
    /// and one outside counts 2 and is not.
    /// </summary>
    private static List<long> GetBranchElementIds(Document document, IReadOnlyCollection<ElementId> componentIds)
    {
        HashSet<ElementId> componentSet = componentIds.ToHashSet();
        List<long> branchIds = new();
        foreach (ElementId id in componentIds)
        {
            Element element = document.GetElement(id);
            if (element != null && GetConnectedNeighborIds(element).Where(componentSet.Contains).Distinct().Count() >= 3)
                branchIds.Add(id.Value);
        }

        return branchIds;
    }

    /// <summary>
    /// Every fitting connector without a group neighbour adds its own entry, so one fitting can
    /// contribute several open ends. A connector joined only to elements outside the group still
    /// counts as open.
    /// </summary>
    private static List<TerminalConduitInfo> GetOpenFittingEnds(Document document, IReadOnlyCollection<ElementId> groupElementIds)
    {
        HashSet<ElementId> groupIdSet = groupElementIds.ToHashSet();
        List<TerminalConduitInfo> openEnds = new();
        foreach (ElementId id in groupElementIds)
        {
            if (document.GetElement(id) is not FamilyInstance fitting)
                continue;

            ConnectorSet connectors = GetConnectors(fitting);
            if (connectors == null)
                continue;

            foreach (Connector connector in connectors)
            {
                if (!ConnectorHasGroupNeighbor(fitting.Id, connector, groupIdSet))
                    openEnds.Add(new TerminalConduitInfo { ElementId = fitting.Id, OuterConnectorOrigin = connector.Origin });
            }
        }

        return openEnds;
    }

    /// <summary>
    /// References are checked whether or not the connector reports itself connected. References
    /// back to the owner itself are ignored by id.
    /// </summary>
    private static bool ConnectorHasGroupNeighbor(ElementId ownerId, Connector connector, HashSet<ElementId> groupIdSet)
    {
        foreach (Connector reference in connector.AllRefs)
        {
            Element owner = reference.Owner;
            if (owner != null && owner.Id != ownerId && groupIdSet.Contains(owner.Id))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only the first member found in the map decides the result, and later members are not tried.
    /// A group's key is its smallest element id value. Example: group {12, 7, 30} is claimed under
    /// 7; any later call reaching that group returns null.
    /// </summary>
    private static IReadOnlyCollection<ElementId> ClaimGroup(
        IEnumerable<ElementId> memberIds,
        IReadOnlyDictionary<ElementId, IReadOnlyCollection<ElementId>> groupByElement,
        HashSet<long> claimedGroupKeys)
    {
        foreach (ElementId memberId in memberIds)
        {
            if (groupByElement.TryGetValue(memberId, out IReadOnlyCollection<ElementId> group))
                return claimedGroupKeys.Add(group.Min(id => id.Value)) ? group : null;
        }

        return null;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed regardless of user locale. Feet show up to
    /// three decimals and waste up to one, with trailing zeros dropped, so 3.14159 prints as 3.142
    /// and 12.50 as 12.5.
    /// </summary>
    internal static string FormatSummaryRow(OptimizeRunSummaryRow row)
    {
        return $"material='{row.Material}' size={row.Size} sticks={row.StickCount} "
            + $"linearFt={row.LinearFeet.ToString("0.###", CultureInfo.InvariantCulture)} "
            + $"actualFt={row.ActualFeet.ToString("0.###", CultureInfo.InvariantCulture)} "
            + $"bends={row.BendCount} "
            + $"wastePct={row.WastePercent.ToString("0.#", CultureInfo.InvariantCulture)} "
            + $"couplings={row.CouplingCount}";
    }

    /// <summary>
    /// The string value is tried first, then the display value for non-text parameters. A null
    /// element, a missing parameter, a blank result or any exception all give null; otherwise the
    /// text is trimmed.
    /// </summary>
    internal static string GetParameterText(Element element, string parameterName)
    {
        try
        {
            Parameter parameter = element?.LookupParameter(parameterName);
            string text = parameter?.AsString();
            if (string.IsNullOrWhiteSpace(text))
                text = parameter?.AsValueString();
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing type falls back to the name "Conduit". A missing or non-positive measure gives the
    /// text "?" with 0 feet; otherwise the length is formatted to the nearest 1/64 inch.
    /// </summary>
    internal static (string TypeName, string MeasureText, double MeasureFeet) DescribeConduit(Document document, Conduit conduit)
    {
        string typeName = document.GetElement(conduit.GetTypeId())?.Name ?? "Conduit";
        double measureFeet = conduit.get_Parameter(ConduitMeasureParameter)?.AsDouble() ?? 0d;
        string measureText = measureFeet > 0d ? LengthText.FormatFeetAsFractionalInches(measureFeet, 64) : "?";
        return (typeName, measureText, measureFeet);
    }

    /// <summary>
    /// Starts with an invalid id and a zero origin until filled in.
    /// </summary>
    private sealed class TerminalConduitInfo
    {
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;

        public XYZ OuterConnectorOrigin { get; set; } = XYZ.Zero;
    }

    /// <summary>
    /// Created bend: its elements, its length in feet and a flag for being over maximum, plus
    /// terminals left unsplit.
    /// </summary>
    private sealed class CreatedBend
    {
        public double LengthFeet { get; set; }

        public bool IsForcedOverMax { get; set; }

        public List<ElementId> ElementIds { get; } = new();

        public List<TerminalConduitInfo> UnsplitTerminals { get; } = new();
    }

    /// <summary>
    /// IsMiddle is true only when a second bend is set, meaning the coupling joins two bends rather
    /// than ending one.
    /// </summary>
    private sealed class PlacedCoupling
    {
        public CreatedBend Bend1 { get; set; }

        public CreatedBend Bend2 { get; set; }

        public bool IsMiddle => Bend2 != null;

        public ElementId UnionId { get; set; } = ElementId.InvalidElementId;

        public XYZ Axis { get; set; } = XYZ.Zero;

        public ElementId Side1ConduitId { get; set; } = ElementId.InvalidElementId;

        public ElementId Side2ConduitId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Side 2 minimum defaults to 0.1 feet.
        /// </summary>
        public double Side2MinimumFeet { get; set; } = 0.1;
    }

    /// <summary>
    /// Aligned is three-state, with null meaning no alignment result has been set; AxisSign starts
    /// at 1.
    /// </summary>
    private sealed class CouplingInfo
    {
        public PlacedCoupling Coupling { get; set; }

        public double StationFeet { get; set; }

        public double Side1LengthFeet { get; set; }

        public double Side2LengthFeet { get; set; }

        public CouplingGroup Group { get; set; }

        public bool? Aligned { get; set; }

        public XYZ Midpoint { get; set; } = XYZ.Zero;

        public double AxisSign { get; set; } = 1d;
    }

    /// <summary>
    /// Collects coupling entries with their station statistics, an optional plane station flagged
    /// by HasPlane, and a reference axis; ClusterId starts at -1.
    /// </summary>
    private sealed class CouplingGroup
    {
        public bool IsMiddle { get; set; }

        public double MeanStationFeet { get; set; }

        public double LowBoundFeet { get; set; }

        public double HighBoundFeet { get; set; }

        public double PlaneStationFeet { get; set; }

        public bool HasPlane { get; set; }

        public XYZ ReferenceAxis { get; set; } = XYZ.Zero;

        public List<CouplingInfo> Members { get; } = new();

        public int ClusterId { get; set; } = -1;
    }

    /// <summary>
    /// Ties two end couplings and a middle coupling to the two bends they join.
    /// </summary>
    private sealed class AlignmentRun
    {
        public CouplingInfo End1 { get; set; }

        public CouplingInfo Middle { get; set; }

        public CouplingInfo End2 { get; set; }

        public CreatedBend Bend1 { get; set; }

        public CreatedBend Bend2 { get; set; }
    }

    /// <summary>
    /// Chain piece, straight or not, with its length and element ids.
    /// </summary>
    private sealed class ChainSegment
    {
        public bool IsStraight { get; set; }

        public double LengthFeet { get; set; }

        public List<ElementId> ElementIds { get; } = new();
    }

    /// <summary>
    /// Bend grouping: last chain segment index, fixed length and an over-maximum flag.
    /// </summary>
    private sealed class BendGroup
    {
        public int LastSegmentIndex { get; set; }

        public double FixedLengthFeet { get; set; }

        public bool ExceedsMax { get; set; }

        public List<ElementId> ElementIds { get; } = new();
    }

    /// <summary>
    /// Plan for one straight boundary: coupling count, the lengths kept on each side, the couplings
    /// placed and the head piece id.
    /// </summary>
    private sealed class BoundaryPlan
    {
        public ChainSegment Straight { get; set; }

        public int CouplingCount { get; set; }

        public double TailKeepFeet { get; set; }

        public double HeadKeepFeet { get; set; }

        public PlacedCoupling FirstCoupling { get; set; }

        public PlacedCoupling SecondCoupling { get; set; }

        public ElementId HeadPieceId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>
    /// Chain between two terminals as ordered segments; SignatureKey starts empty.
    /// </summary>
    private sealed class MultiBendModel
    {
        public int FixedCount { get; set; }

        public TerminalConduitInfo StartTerminal { get; set; }

        public TerminalConduitInfo EndTerminal { get; set; }

        public List<ChainSegment> Segments { get; } = new();

        public string SignatureKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// Arrays start empty and are sized by whoever fills the constraint.
    /// </summary>
    private sealed class MultiBendPlanConstraint
    {
        public int FixedCount { get; set; }

        public List<(int, int)> Groups { get; } = new();

        public double[] BoundaryMinStraightFeet { get; set; } = Array.Empty<double>();

        public double[] SharedTailFeet { get; set; } = Array.Empty<double>();

        public double[] SharedHeadFeet { get; set; } = Array.Empty<double>();

        public int[] SharedCouplingCount { get; set; } = Array.Empty<int>();
    }

    /// <summary>
    /// Layout result: whether the first and last pieces split, the final tail length, head lengths
    /// and per-boundary plans.
    /// </summary>
    private sealed class LayoutPlan
    {
        public double LastTailKeepFeet { get; set; }

        public bool SplitFirst { get; set; }

        public bool SplitLast { get; set; }

        public double[] HeadKeeps { get; set; } = Array.Empty<double>();

        public BoundaryPlan[] Boundaries { get; set; } = Array.Empty<BoundaryPlan>();
    }
}
