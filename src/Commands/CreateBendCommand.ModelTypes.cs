/*
 * Holds the data shapes that the bend command passes between its steps: created bends, placed
 * couplings with their per-coupling and grouped station data, chain segments, and boundary and
 * layout plans. The static helpers walk the Revit connector graph. A breadth-first expansion
 * collects everything reachable through conduits and conduit fittings, and per-group scans pick
 * out terminal conduits, open fitting connectors and branch elements. Each group scan builds a
 * hash set of the group ids and asks, connector by connector, whether any other owner on the other
 * side is in that set. Smaller helpers let a bend group be claimed only once, format a summary row
 * and read parameters into text.
 */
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
    /// A straight conduit at one end of a group, with the location of its connector that leads out
    /// of the group; ElementId stays InvalidElementId until set.
    /// </summary>
    private sealed class TerminalConduitInfo
    {
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ OuterConnectorOrigin { get; set; } = XYZ.Zero;
    }

    /// <summary>
    /// ElementIds gathers the pieces that make up one bend; UnsplitTerminals keeps the terminal
    /// conduits that were left whole.
    /// </summary>
    private sealed class CreatedBend
    {
        public List<ElementId> ElementIds { get; } = [];
        public double LengthFeet { get; set; }
        public List<TerminalConduitInfo> UnsplitTerminals { get; } = [];
        public bool IsForcedOverMax { get; set; }
    }

    /// <summary>
    /// A coupling sits between one bend, or between two bends when Bend2 is set; IsMiddle is
    /// computed from Bend2 and cannot be assigned.
    /// </summary>
    private sealed class PlacedCoupling
    {
        public CreatedBend? Bend1 { get; set; }
        public CreatedBend? Bend2 { get; set; }
        public bool IsMiddle => Bend2 != null;
        public ElementId UnionId { get; set; } = ElementId.InvalidElementId;
        public XYZ Axis { get; set; } = XYZ.Zero;
        public ElementId Side1ConduitId { get; set; } = ElementId.InvalidElementId;
        public ElementId Side2ConduitId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Defaults to the command's minimum conduit length until a caller lowers or raises it.
        /// </summary>
        public double Side2MinimumFeet { get; set; } = MinimumConduitLengthFeet;
    }

    private sealed class CouplingInfo
    {
        public PlacedCoupling? Coupling { get; set; }
        public XYZ Midpoint { get; set; } = XYZ.Zero;
        /// <summary>
        /// Starts at 1; the sign applied to the coupling's Axis.
        /// </summary>
        public double AxisSign { get; set; } = 1;
        public double StationFeet { get; set; }
        public double Side1LengthFeet { get; set; }
        public double Side2LengthFeet { get; set; }
        public CouplingGroup? Group { get; set; }
        /// <summary>
        /// Nullable so that "not yet decided" differs from true and false.
        /// </summary>
        public bool? Aligned { get; set; }
    }

    private sealed class CouplingGroup
    {
        public List<CouplingInfo> Members { get; } = [];
        public bool IsMiddle { get; set; }
        public double MeanStationFeet { get; set; }
        public double LowBoundFeet { get; set; }
        public double HighBoundFeet { get; set; }
        public XYZ ReferenceAxis { get; set; } = XYZ.Zero;
        public double PlaneStationFeet { get; set; }
        public bool HasPlane { get; set; }
        /// <summary>
        /// -1 is the default and means no cluster has been assigned.
        /// </summary>
        public int ClusterId { get; set; } = -1;
    }

    private sealed class AlignmentRun
    {
        public CouplingInfo? End1 { get; set; }
        public CouplingInfo? Middle { get; set; }
        public CouplingInfo? End2 { get; set; }
        public CreatedBend? Bend1 { get; set; }
        public CreatedBend? Bend2 { get; set; }
    }

    private sealed class ChainSegment
    {
        public List<ElementId> ElementIds { get; } = [];
        public bool IsStraight { get; set; }
        public double LengthFeet { get; set; }
    }

    private sealed class BendGroup
    {
        public List<ElementId> ElementIds { get; } = [];
        public int LastSegmentIndex { get; set; }
        public double FixedLengthFeet { get; set; }
        public bool ExceedsMax { get; set; }
    }

    private sealed class BoundaryPlan
    {
        public ChainSegment? Straight { get; set; }
        public int CouplingCount { get; set; }
        public double TailKeepFeet { get; set; }
        public double HeadKeepFeet { get; set; }
        public PlacedCoupling? FirstCoupling { get; set; }
        public PlacedCoupling? SecondCoupling { get; set; }
        public ElementId HeadPieceId { get; set; } = ElementId.InvalidElementId;
    }

    private sealed class MultiBendModel
    {
        public List<ChainSegment> Segments { get; } = [];
        public int FixedCount { get; set; }
        public TerminalConduitInfo? StartTerminal { get; set; }
        public TerminalConduitInfo? EndTerminal { get; set; }
        public string SignatureKey { get; set; } = string.Empty;
    }

    private sealed class MultiBendPlanConstraint
    {
        public int FixedCount { get; set; }
        public List<(int Start, int End)> Groups { get; } = [];
        /// <summary>
        /// These arrays start empty; callers must size them before indexing by boundary.
        /// </summary>
        public double[] BoundaryMinStraightFeet { get; set; } = [];
        public double[] SharedTailFeet { get; set; } = [];
        public double[] SharedHeadFeet { get; set; } = [];
        public int[] SharedCouplingCount { get; set; } = [];
    }

    private sealed class LayoutPlan
    {
        public double[] HeadKeeps { get; set; } = [];
        public double LastTailKeepFeet { get; set; }
        public BoundaryPlan[] Boundaries { get; set; } = [];
        public bool SplitFirst { get; set; }
        public bool SplitLast { get; set; }
    }

    /// <summary>
    /// Breadth-first walk from the seeds. Each id is added to visited before its category is
    /// checked, so a seed or neighbor that is missing or is neither conduit nor conduit fitting
    /// still appears in the result but is never expanded. The walk therefore stops at equipment,
    /// boxes and similar elements. A missing element or category gives 0, which matches neither
    /// category.
    /// </summary>
    private static IReadOnlyCollection<ElementId> ExpandForColoring(Document document, IEnumerable<ElementId> seedIds)
    {
        Queue<ElementId> queue = new(seedIds);
        HashSet<ElementId> visited = [];

        while (queue.Count > 0)
        {
            ElementId id = queue.Dequeue();
            if (!visited.Add(id))
            {
                continue;
            }

            Element? element = document.GetElement(id);
            long categoryId = element?.Category?.Id.Value ?? 0L;
            if (categoryId != (long)BuiltInCategory.OST_Conduit &&
                categoryId != (long)BuiltInCategory.OST_ConduitFitting)
            {
                continue;
            }

            foreach (ElementId neighborId in GetConnectedNeighborIds(element!))
            {
                // Only an early filter; a neighbor can still be queued twice before it is visited,
                // and the visited.Add check above drops the repeat.
                if (!visited.Contains(neighborId))
                {
                    queue.Enqueue(neighborId);
                }
            }
        }

        return visited;
    }

    /// <summary>
    /// Lazy iterator. It can yield the same owner more than once when two connectors, or two
    /// references, lead to it, so callers that count must call Distinct. It skips the element
    /// itself and MEPSystem owners, which also appear in AllRefs.
    /// </summary>
    private static IEnumerable<ElementId> GetConnectedNeighborIds(Element element)
    {
        ConnectorSet? connectors = GetConnectors(element);
        if (connectors == null)
        {
            yield break;
        }

        foreach (Connector connector in connectors)
        {
            if (!connector.IsConnected)
            {
                continue;
            }

            foreach (Connector reference in connector.AllRefs)
            {
                Element? owner = reference.Owner;
                if (owner != null && owner.Id != element.Id && owner is not MEPSystem)
                {
                    yield return owner.Id;
                }
            }
        }
    }

    private static ConnectorSet? GetConnectors(Element element) => ConnectorUtility.GetConnectors(element);

    /// <summary>
    /// A terminal is a straight-line conduit with exactly two connectors, where exactly one
    /// connector touches another group member. A conduit that touches group members on both sides
    /// is interior and is skipped. So is one that touches none. The unconnected connector's origin
    /// is reported as the outer end.
    /// </summary>
    private static IReadOnlyList<TerminalConduitInfo> GetTerminalConduits(
        Document document,
        IReadOnlyCollection<ElementId> groupElementIds)
    {
        HashSet<ElementId> idSet = groupElementIds.ToHashSet();
        List<TerminalConduitInfo> terminals = [];
        foreach (ElementId id in groupElementIds)
        {
            if (document.GetElement(id) is not Conduit conduit ||
                conduit.Location is not LocationCurve locationCurve ||
                locationCurve.Curve is not Line)
            {
                continue;
            }

            List<Connector> connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList() ?? [];
            if (connectors.Count != 2)
            {
                continue;
            }

            bool connector0Connected = ConnectorHasGroupNeighbor(conduit.Id, connectors[0], idSet);
            bool connector1Connected = ConnectorHasGroupNeighbor(conduit.Id, connectors[1], idSet);
            if (connector0Connected == connector1Connected)
            {
                continue;
            }

            // Exactly one flag is true here, so the outer connector is the one without a group
            // neighbor.
            Connector outer = connector0Connected ? connectors[1] : connectors[0];
            terminals.Add(new TerminalConduitInfo
            {
                ElementId = conduit.Id,
                OuterConnectorOrigin = outer.Origin,
            });
        }

        return terminals;
    }

    /// <summary>
    /// An element with three or more distinct in-group neighbors, such as a tee, is a branch point.
    /// Raw id values are returned rather than ElementIds.
    /// </summary>
    private static List<long> GetBranchElementIds(
        Document document,
        IReadOnlyCollection<ElementId> componentIds)
    {
        HashSet<ElementId> idSet = componentIds.ToHashSet();
        List<long> branchIds = [];
        foreach (ElementId id in componentIds)
        {
            Element? element = document.GetElement(id);
            if (element == null)
            {
                continue;
            }

            int neighborCount = GetConnectedNeighborIds(element).Where(idSet.Contains).Distinct().Count();
            if (neighborCount >= 3)
            {
                branchIds.Add(id.Value);
            }
        }

        return branchIds;
    }

    /// <summary>
    /// Covers every FamilyInstance in the group, not just fittings. Each connector with no in-group
    /// neighbor is reported separately, so one fitting can add several entries. A connector joined
    /// only to elements outside the group also counts as open.
    /// </summary>
    private static List<TerminalConduitInfo> GetOpenFittingEnds(
        Document document,
        IReadOnlyCollection<ElementId> groupElementIds)
    {
        HashSet<ElementId> idSet = groupElementIds.ToHashSet();
        List<TerminalConduitInfo> ends = [];
        foreach (ElementId id in groupElementIds)
        {
            if (document.GetElement(id) is not FamilyInstance instance)
            {
                continue;
            }

            ConnectorSet? connectors = GetConnectors(instance);
            if (connectors == null)
            {
                continue;
            }

            foreach (Connector connector in connectors)
            {
                if (ConnectorHasGroupNeighbor(instance.Id, connector, idSet))
                {
                    continue;
                }

                ends.Add(new TerminalConduitInfo
                {
                    ElementId = instance.Id,
                    OuterConnectorOrigin = connector.Origin,
                });
            }
        }

        return ends;
    }

    /// <summary>
    /// References back to the owner itself are ignored so that a connector is not counted as its
    /// own neighbor.
    /// </summary>
    private static bool ConnectorHasGroupNeighbor(
        ElementId ownerId,
        Connector connector,
        HashSet<ElementId> groupIdSet)
    {
        foreach (Connector reference in connector.AllRefs)
        {
            Element? element = reference.Owner;
            if (element != null && element.Id != ownerId && groupIdSet.Contains(element.Id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the first member found in state.GroupByElement decides the outcome, and later members
    /// are not looked at. The group's key is its smallest element id value. The group is returned
    /// only the first time that key goes into ClaimedGroupKeys; later calls for any member of the
    /// same group get null. For example, picking ids 12 and then 7 from group {7, 12} returns the
    /// group once and null the second time. It also returns null when no member is mapped.
    /// </summary>
    private static IReadOnlyCollection<ElementId>? ClaimPickedBendGroup(
        IEnumerable<ElementId> memberIds,
        ref ClaimedBendGroupState state)
    {
        foreach (ElementId memberId in memberIds)
        {
            if (state.GroupByElement.TryGetValue(memberId, out IReadOnlyCollection<ElementId>? group))
            {
                bool firstClaim = state.ClaimedGroupKeys.Add(group.Min(id => id.Value));
                return firstClaim ? group : null;
            }
        }

        return null;
    }

    internal static string FormatSummaryRow(OptimizeRunSummaryRow row)
    {
        // Numbers use the invariant culture so the row reads the same under any locale; feet are
        // shown to at most three decimals and waste to one.
        return $"material='{row.Material}' size={row.Size} sticks={row.StickCount} " +
               $"linearFt={row.LinearFeet.ToString("0.###", CultureInfo.InvariantCulture)} " +
               $"actualFt={row.ActualFeet.ToString("0.###", CultureInfo.InvariantCulture)} " +
               $"bends={row.BendCount} wastePct={row.WastePercent.ToString("0.#", CultureInfo.InvariantCulture)} " +
               $"couplings={row.CouplingCount}";
    }

    /// <summary>
    /// AsString is tried first, and AsValueString is the fallback for blank or non-string values.
    /// Any exception, including one from a missing element or parameter, yields null, and so does a
    /// blank result. A value that is returned has been trimmed.
    /// </summary>
    internal static string? TryReadParameter(Element? element, string parameterName)
    {
        try
        {
            Parameter? parameter = element?.LookupParameter(parameterName);
            string? value = parameter?.AsString();
            if (string.IsNullOrWhiteSpace(value))
            {
                value = parameter?.AsValueString();
            }

            return string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The type name falls back to "Conduit" when the type cannot be found. The numeric value is
    /// read from the conduit diameter parameter in internal feet, and the text becomes "?" when
    /// that value is missing or not positive.
    /// </summary>
    internal static (string TypeName, string LengthText, double LengthFeet) DescribeConduit(
        Document document,
        Conduit conduit)
    {
        string typeName = document.GetElement(conduit.GetTypeId())?.Name ?? "Conduit";
        double lengthFeet = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0.0;
        string lengthText = lengthFeet > 0.0
            ? LengthText.FormatFeetAsFractionalInches(lengthFeet)
            : "?";
        return (typeName, lengthText, lengthFeet);
    }
}
