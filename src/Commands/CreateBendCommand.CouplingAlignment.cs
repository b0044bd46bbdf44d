/*
 * Aligns the couplings placed on conduit bends onto shared planes, and splits long straight
 * conduit into sections. Alignment first measures each coupling's midpoint and the lengths of its
 * two conduits. It sorts the couplings into groups by axis and station, links groups through runs
 * (a middle coupling with the end couplings of its two bends, or the end couplings of a bend that
 * has no middle), and merges linked groups into clusters. Each cluster is then solved for end
 * planes and middle planes, settled, expanded, applied run by run and retried, all inside one
 * transaction group. Sectioning runs on its own in a single transaction, splitting each end
 * coupling's side-2 conduit at evenly spaced stations shared per axis direction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace alleBex.BendId.Integration.Commands;

internal sealed partial class CreateBendCommand : IExternalCommand
{
    /// <summary>
    /// Returns counts taken from group members only, so a coupling whose midpoint could not be
    /// measured is counted as neither aligned nor failed.
    /// </summary>
    private static (int Aligned, int Failed) AlignPlacedCouplings(
        Document document,
        List<PlacedCoupling> couplings,
        double maxFeet,
        BendIdSettings settings)
    {
        // Couplings without a midpoint get no entry here, and every later step silently leaves
        // them out.
        var infoByCoupling = MeasureCouplings(document, couplings);
        var groups = BuildGroups(infoByCoupling.Values, maxFeet);
        var runs = BuildRuns(couplings, infoByCoupling);
        AssignClusters(groups, runs);

        // Every group is created together with its first member, so Members[0] exists even when
        // the count is below two.
        foreach (var lone in groups.Where(group => group.Members.Count < 2))
        {
            DiagnosticsLogger.Log(
                $"CreateBend: align: coupling {lone.Members[0].Coupling.UnionId.Value} is alone in its " +
                (lone.IsMiddle ? "middle" : "end") +
                $" group (axis {FormatAxis(lone.ReferenceAxis)}, station {lone.Members[0].StationFeet:0.###}') — no shared plane to align to.");
        }

        // Keys are the bend on an end coupling's side 1, so every end coupling of one bend lands
        // in the same list for the plane solvers.
        var bendsByJoint = new Dictionary<CreatedBend, List<CouplingInfo>>();
        foreach (var info in infoByCoupling.Values.Where(info => !info.Coupling.IsMiddle && info.Coupling.Bend1 != null))
        {
            if (!bendsByJoint.TryGetValue(info.Coupling.Bend1!, out var members))
            {
                members = [];
                bendsByJoint[info.Coupling.Bend1!] = members;
            }

            members.Add(info);
        }

        int alignedCount = 0;
        int failedCount = 0;
        // Each solve and apply step may open its own transactions. Assimilate at the end merges
        // them all into one undoable "Align Couplings" entry.
        using var transactionGroup = new TransactionGroup(document, "Align Couplings");
        transactionGroup.Start();

        // ClusterId is the union-find root index from AssignClusters. Groups not tied to any run
        // form clusters of their own.
        foreach (int clusterId in groups.Select(group => group.ClusterId).Distinct().ToList())
        {
            var clusterGroups = groups.Where(group => group.ClusterId == clusterId).ToList();
            // A run belongs to a cluster if any of its groups does. Because AssignClusters merged
            // all groups of a run, all of a run's groups share one cluster.
            var clusterRuns = runs
                .Where(run => RunGroups(run).Any(group => group.ClusterId == clusterId))
                .ToList();

            SolveEndPlanes(clusterGroups, clusterRuns, bendsByJoint, maxFeet);

            // While the middle planes still overlap, pull the end planes back by half the
            // overlap and solve the middle planes again, a limited number of times.
            int settlePass = 0;
            while (true)
            {
                double overlap = SolveMiddlePlanes(clusterGroups, clusterRuns, maxFeet);
                // The loop calls SolveMiddlePlanes at most four times: once before each of the
                // three settle passes, and once more after the last. Worked example: an overlap of
                // 0.4 ft gives a give of 0.2 ft plus the tolerance.
                if (overlap <= LengthToleranceFeet || settlePass >= 3)
                {
                    break;
                }

                var adjustable = clusterGroups
                    .Where(group => !group.IsMiddle && group.HasPlane)
                    .ToList();
                if (adjustable.Count == 0)
                {
                    break;
                }

                double give = overlap / 2.0 + LengthToleranceFeet;
                bool changed = false;
                foreach (var group in adjustable)
                {
                    // An end plane never moves below its group's low bound. A group already at
                    // that bound moves by zero and does not count as a change.
                    double moved = Math.Min(give, group.PlaneStationFeet - group.LowBoundFeet);
                    if (moved > 0)
                    {
                        group.PlaneStationFeet -= moved;
                        changed = true;
                    }
                }

                // If no end group could move, solving again would return the same overlap, so the
                // loop stops.
                if (!changed)
                {
                    break;
                }

                settlePass++;
            }

            SplitUnsplitTerminals(document, clusterGroups, clusterRuns, couplings, settings);
            // Runs at most three passes, and stops early once ExpandEndPlanes reports that nothing
            // changed.
            for (int expandPass = 0; expandPass < 3; expandPass++)
            {
                if (!ExpandEndPlanes(clusterGroups, clusterRuns, maxFeet))
                {
                    break;
                }
            }

            foreach (var run in clusterRuns)
            {
                ApplyRun(document, run, maxFeet);
            }

            // Runs at most two retry passes. Only runs with a member still marked failed are
            // applied again.
            for (int fixPass = 0; fixPass < 2; fixPass++)
            {
                var failedRuns = clusterRuns
                    .Where(run => run.End1?.Aligned == false || run.End2?.Aligned == false || run.Middle?.Aligned == false)
                    .ToList();
                if (failedRuns.Count == 0)
                {
                    break;
                }

                foreach (var run in failedRuns)
                {
                    if (run.End1?.Aligned == false)
                    {
                        // The failed mark is cleared before the retry. A member left at null
                        // afterwards is counted as neither aligned nor failed in the tally below.
                        run.End1.Aligned = null;
                    }

                    if (run.End2?.Aligned == false)
                    {
                        run.End2.Aligned = null;
                    }

                    if (run.Middle?.Aligned == false)
                    {
                        run.Middle.Aligned = null;
                    }

                    ApplyRun(document, run, maxFeet);
                }
            }
        }

        foreach (var info in groups.SelectMany(group => group.Members))
        {
            if (info.Aligned == true)
            {
                alignedCount++;
            }
            else if (info.Aligned == false)
            {
                failedCount++;
            }
        }

        transactionGroup.Assimilate();
        return (alignedCount, failedCount);
    }

    /// <summary>
    /// Splits the straight conduit beyond each end coupling into pieces no longer than
    /// <paramref name="maxFeet"/>, placing the new unions on planes shared by all pieces that
    /// run along the same axis. Returns the number of couplings added.
    /// </summary>
    private static int SectionLongStraights(
        Document document,
        IReadOnlyList<PlacedCoupling> couplings,
        double maxFeet,
        double minGapFeet)
    {
        // Only the first end coupling seen for each side-2 conduit is kept, so a conduit shared by
        // two end couplings is sectioned once.
        var admitted = new HashSet<ElementId>();
        var chains = new List<(PlacedCoupling Origin, XYZ Anchor, double StationFeet)>();
        foreach (var coupling in couplings.Where(c => !c.IsMiddle))
        {
            if (admitted.Add(coupling.Side2ConduitId) &&
                GetCouplingMidpoint(document, coupling.UnionId) is { } anchor)
            {
                chains.Add((coupling, anchor, anchor.DotProduct(coupling.Axis)));
            }
        }

        if (chains.Count == 0)
        {
            return 0;
        }

        int sectioned = 0;
        using var transaction = new Transaction(document, "Optimize Run");
        transaction.Start();

        // All pieces in one direction key measure their stations from the same base, the lowest
        // station in the key. Their split planes therefore line up across the pieces.
        foreach (var group in chains.GroupBy(entry => DirectionKey(entry.Origin.Axis)))
        {
            var byAxis = group.ToList();
            double baseStationFeet = byAxis.Min(entry => entry.StationFeet);
            foreach (var (origin, anchor, stationFeet) in byAxis)
            {
                sectioned += SectionPieceAtPlanes(
                    document,
                    origin,
                    anchor,
                    stationFeet,
                    baseStationFeet,
                    maxFeet,
                    minGapFeet);
            }
        }

        // The transaction is committed only if at least one split happened; otherwise it is rolled
        // back and the document is left unchanged.
        if (sectioned > 0)
        {
            DiagnosticsLogger.Log(
                $"CreateBend: sectioned long straights beyond the bends with {sectioned} coupling(s).");
            transaction.Commit();
        }
        else
        {
            transaction.RollBack();
        }

        return sectioned;
    }

    /// <summary>
    /// Walks one straight piece split-by-split, splitting it while the remaining run is longer
    /// than the maximum. Split stations sit at equal spacings on the axis, counted from the
    /// earliest end coupling on it, each inset by the coupling half-width.
    /// </summary>
    private static int SectionPieceAtPlanes(
        Document document,
        PlacedCoupling origin,
        XYZ anchorPoint,
        double originStationFeet,
        double baseStationFeet,
        double maxFeet,
        double minGapFeet)
    {
        var axis = origin.Axis;
        var side2 = origin.Side2ConduitId;
        double station = originStationFeet;
        double halfWidth = GetCouplingHalfWidthFeet(document, origin.UnionId);
        // One interval is the maximum piece length plus one full coupling width. Worked example:
        // maxFeet 10 and a half-width of 0.1 give a spacing of 10.2 ft.
        double interval = maxFeet + 2.0 * halfWidth;
        // Index of the first boundary beyond the current station. With base 0, station 0 and
        // interval 10.2, floor(0) + 1 gives boundary 1, at station 10.2.
        int boundaryIndex = (int)Math.Floor((station - baseStationFeet) / interval) + 1;

        int splits = 0;
        // At most 100 splits per piece.
        for (int pass = 0; pass < 100; pass++)
        {
            // Stops once side 2 is no longer a conduit with a straight line location.
            if (document.GetElement(side2) is not Conduit conduit ||
                conduit.Location is not LocationCurve { Curve: Line line })
            {
                break;
            }

            // Length from the far face of the current union to the farthest end of the conduit
            // along the axis. For a conduit reaching station 25 from a union at 0 with a
            // half-width of 0.1, this is 24.9.
            double remainingFeet = Math.Max(
                line.GetEndPoint(0).DotProduct(axis),
                line.GetEndPoint(1).DotProduct(axis)) - station - halfWidth;
            if (remainingFeet <= maxFeet + LengthToleranceFeet)
            {
                break;
            }

            // Distance from the union's face to the next boundary, inset by the half-width: 10.2 −
            // 0 − 0.1 = 10.1 in the example.
            double offsetFeet = baseStationFeet + boundaryIndex * interval - station - halfWidth;
            boundaryIndex++;
            if (offsetFeet < 0.5)
            {
                // Too close to this union: take the next boundary, capped at the maximum.
                offsetFeet = Math.Min(offsetFeet + interval, maxFeet + halfWidth);
            }

            // A gap that ends on another coupling keeps at least the minimum gap; an open end
            // needs only the 6-inch floor.
            double edgeFloorFeet = FarEndConnectsToCoupling(conduit, axis)
                ? Math.Max(0.5, minGapFeet)
                : 0.5;
            // Keeps the chosen floor of conduit beyond the split. In the example, min(10.1, 24.9 −
            // 0.5) leaves 10.1.
            offsetFeet = Math.Min(offsetFeet, remainingFeet - edgeFloorFeet);
            if (offsetFeet < 0.5 ||
                !TrySplitMiddleWithUnion(document, side2, anchorPoint, offsetFeet, out var split, out _))
            {
                break;
            }

            // Regenerates so the new conduit's location and connectors are up to date when the
            // next pass reads them.
            document.Regenerate();
            splits++;
            // The walk goes on along the far piece left by the split. The station is re-read from
            // the new union's midpoint, or from the old anchor if that midpoint is missing.
            side2 = split.Side2ConduitId;
            anchorPoint = GetCouplingMidpoint(document, split.UnionId) ?? anchorPoint;
            station = anchorPoint.DotProduct(axis);
        }

        return splits;
    }

    private static bool FarEndConnectsToCoupling(Conduit conduit, XYZ axis)
    {
        // Returns false for a conduit without connectors.
        var connectors = ConnectorUtility.GetConnectors(conduit)?.Cast<Connector>().ToList();
        if (connectors is not { Count: > 0 })
        {
            return false;
        }

        // The far connector is the one lying farthest along the axis.
        var farConnector = connectors.OrderByDescending(connector => connector.Origin.DotProduct(axis)).First();
        if (!farConnector.IsConnected)
        {
            return false;
        }

        // AllRefs holds the connectors this one is joined to. The conduit's own id is skipped, so
        // only a different element that classifies as a coupling counts.
        foreach (Connector other in farConnector.AllRefs)
        {
            if (other.Owner is { } owner &&
                owner.Id != conduit.Id &&
                ElementClassification.IsCouplingElement(owner, true))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Half the distance between the union's two connector origins. Returns 0 if the element is not
    /// a family instance or does not have exactly two connectors; with 0, sectioning spacing falls
    /// back to maxFeet and no inset is applied.
    /// </summary>
    private static double GetCouplingHalfWidthFeet(Document document, ElementId unionId)
    {
        if (document.GetElement(unionId) is not FamilyInstance union)
        {
            return 0;
        }

        var connectors = ConnectorUtility.GetConnectors(union)?.Cast<Connector>().ToList() ?? [];
        if (connectors.Count != 2)
        {
            return 0;
        }

        return connectors[0].Origin.DistanceTo(connectors[1].Origin) / 2.0;
    }

    private static void MarkFailed(CouplingInfo? info)
    {
        // Never downgrades a coupling that is already aligned. Only null or false becomes false.
        if (info != null && info.Aligned != true)
        {
            info.Aligned = false;
        }
    }

    private static Dictionary<PlacedCoupling, CouplingInfo> MeasureCouplings(
        Document document,
        IReadOnlyList<PlacedCoupling> couplings)
    {
        var result = new Dictionary<PlacedCoupling, CouplingInfo>();
        foreach (var coupling in couplings)
        {
            if (MeasureCoupling(document, coupling) is { } info)
            {
                result[coupling] = info;
            }
        }

        return result;
    }

    private static CouplingInfo? MeasureCoupling(Document document, PlacedCoupling coupling)
    {
        if (GetCouplingMidpoint(document, coupling.UnionId) is not { } midpoint)
        {
            return null;
        }

        return new CouplingInfo
        {
            Coupling = coupling,
            Midpoint = midpoint,
            Side1LengthFeet = GetConduitLengthFeet(document, coupling.Side1ConduitId),
            Side2LengthFeet = GetConduitLengthFeet(document, coupling.Side2ConduitId),
        };
    }

    private static List<CouplingGroup> BuildGroups(IEnumerable<CouplingInfo> infos, double maxFeet)
    {
        var groups = new List<CouplingGroup>();
        // The key joins the coupling kind with the direction key. Middle axes are sign-normalized
        // first, so middle unions facing opposite ways share one key.
        foreach (var byAxis in infos.GroupBy(info => (info.Coupling.IsMiddle ? "middle:" : "end:") +
            DirectionKey(info.Coupling.IsMiddle ? NormalizeSign(info.Coupling.Axis) : info.Coupling.Axis)))
        {
            var axisInfos = byAxis.ToList();
            // A middle union always pairs two bends, so its axis is treated as a line — only the
            // direction along it matters, never which way around the two bends are listed.
            bool lineAxis = axisInfos[0].Coupling.IsMiddle;
            // The first member's axis becomes the reference. AxisSign records whether each member
            // points with it (+1) or against it (−1), and stations are measured along the
            // reference.
            var reference = lineAxis ? NormalizeSign(axisInfos[0].Coupling.Axis) : axisInfos[0].Coupling.Axis;
            foreach (var info in axisInfos)
            {
                info.AxisSign = info.Coupling.Axis.DotProduct(reference) >= 0 ? 1 : -1;
                info.StationFeet = info.Midpoint.DotProduct(reference);
            }

            axisInfos.Sort((a, b) => a.StationFeet.CompareTo(b.StationFeet));
            CouplingGroup? current = null;
            double lastStation = double.MinValue;
            foreach (var info in axisInfos)
            {
                // Groups are chained by gaps between sorted stations, not by total spread. With
                // maxFeet 10, stations 0, 8 and 16 form one group, while a gap of 10.5 starts a
                // new one.
                if (current == null || info.StationFeet - lastStation > maxFeet)
                {
                    current = new CouplingGroup
                    {
                        IsMiddle = lineAxis,
                        ReferenceAxis = reference,
                    };
                    groups.Add(current);
                }

                lastStation = info.StationFeet;
                info.Group = current;
                current.Members.Add(info);
            }
        }

        foreach (var group in groups)
        {
            double low = double.MinValue;
            double high = double.MaxValue;
            double stationSum = 0;
            foreach (var member in group.Members)
            {
                stationSum += member.StationFeet;

                // Side 1 may shrink down to the minimum conduit length, side 2 down to the
                // union's own minimum.
                double side1RoomFeet = -(member.Side1LengthFeet - MinimumConduitLengthFeet);
                double side2RoomFeet = member.Side2LengthFeet - member.Coupling.Side2MinimumFeet;

                // Each member allows a range, and the group's bounds are the intersection of those
                // ranges. Example: a member at station 5 with 2 ft to spare on side 1 and 1 ft on
                // side 2 allows 3 to 6 with AxisSign +1, or 4 to 7 with −1. If the members' ranges
                // don't overlap, the low bound ends above the high bound.
                low = Math.Max(low, member.AxisSign > 0
                    ? member.StationFeet + side1RoomFeet
                    : member.StationFeet - side2RoomFeet);
                high = Math.Min(high, member.AxisSign > 0
                    ? member.StationFeet + side2RoomFeet
                    : member.StationFeet - side1RoomFeet);
            }

            group.MeanStationFeet = stationSum / group.Members.Count;
            group.LowBoundFeet = low;
            group.HighBoundFeet = high;
        }

        return groups;
    }

    private static List<AlignmentRun> BuildRuns(
        IReadOnlyList<PlacedCoupling> couplings,
        IReadOnlyDictionary<PlacedCoupling, CouplingInfo> infoByCoupling)
    {
        var bendsByJoint = new Dictionary<CreatedBend, List<PlacedCoupling>>();
        foreach (var coupling in couplings.Where(c => !c.IsMiddle && c.Bend1 != null))
        {
            if (!bendsByJoint.TryGetValue(coupling.Bend1!, out var members))
            {
                members = [];
                bendsByJoint[coupling.Bend1!] = members;
            }

            members.Add(coupling);
        }

        var runs = new List<AlignmentRun>();
        var handledBends = new HashSet<CreatedBend>();
        // Only the first end coupling listed for each of a middle's bends joins that run.
        foreach (var middle in couplings.Where(c => c.IsMiddle))
        {
            var end1 = middle.Bend1 != null &&
                       bendsByJoint.TryGetValue(middle.Bend1, out var bendEnds)
                ? bendEnds.FirstOrDefault()
                : null;
            var end2 = middle.Bend2 != null &&
                       bendsByJoint.TryGetValue(middle.Bend2, out var bend2Ends)
                ? bend2Ends.FirstOrDefault()
                : null;

            if (middle.Bend1 != null)
            {
                handledBends.Add(middle.Bend1);
            }

            if (middle.Bend2 != null)
            {
                handledBends.Add(middle.Bend2);
            }

            runs.Add(new AlignmentRun
            {
                End1 = GetInfo(end1),
                Middle = GetInfo(middle),
                End2 = GetInfo(end2),
                Bend1 = middle.Bend1,
                Bend2 = middle.Bend2,
            });
        }

        // Bends with no middle coupling become runs of up to two of their own end couplings, taken
        // in list order.
        foreach (var entry in bendsByJoint.Where(entry => !handledBends.Contains(entry.Key)))
        {
            runs.Add(new AlignmentRun
            {
                End1 = GetInfo(entry.Value.ElementAtOrDefault(0)),
                End2 = GetInfo(entry.Value.ElementAtOrDefault(1)),
                Bend1 = entry.Key,
            });
        }

        // Turns a coupling that is absent or was not measured into a null member.
        CouplingInfo? GetInfo(PlacedCoupling? coupling)
        {
            return coupling != null && infoByCoupling.TryGetValue(coupling, out var info) ? info : null;
        }

        return runs;
    }

    // Couplings that share a unit (a middle coupling and its bend-end couplings) must be solved
    // together so the shared unit bridges vote coherently; independent runs stay apart.
    private static void AssignClusters(
        List<CouplingGroup> groups,
        List<AlignmentRun> runs)
    {
        // Union-find over group indexes. Each group starts as its own root.
        var parent = Enumerable.Range(0, groups.Count).ToArray();
        var indexByGroup = new Dictionary<CouplingGroup, int>();
        for (int index = 0; index < groups.Count; index++)
        {
            indexByGroup[groups[index]] = index;
        }

        int Find(int x)
        {
            while (parent[x] != x)
            {
                // Path halving: each node is pointed at its grandparent while walking up, which
                // keeps later lookups short.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }

            return x;
        }

        foreach (var run in runs)
        {
            var memberGroups = RunGroups(run).Select(group => indexByGroup[group]).ToList();
            for (int index = 1; index < memberGroups.Count; index++)
            {
                // Joins every group of the run under the root of its first group. A run with only
                // one group, or none, joins nothing.
                parent[Find(memberGroups[index])] = Find(memberGroups[0]);
            }
        }

        foreach (var group in groups)
        {
            group.ClusterId = Find(indexByGroup[group]);
        }
    }

    /// <summary>
    /// Yields the groups in End1, Middle, End2 order and skips null members. The same group can be
    /// yielded twice when two members share it.
    /// </summary>
    private static IEnumerable<CouplingGroup> RunGroups(AlignmentRun run)
    {
        if (run.End1?.Group != null)
        {
            yield return run.End1.Group;
        }

        if (run.Middle?.Group != null)
        {
            yield return run.Middle.Group;
        }

        if (run.End2?.Group != null)
        {
            yield return run.End2.Group;
        }
    }
}
