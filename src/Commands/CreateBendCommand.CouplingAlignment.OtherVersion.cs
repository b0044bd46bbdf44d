/*
 * Aligns the placed couplings onto shared planes, and separately cuts the conduit beyond end
 * couplings into pieces of bounded length. Alignment measures each coupling into a CouplingInfo
 * and sorts the infos into groups by direction and by the gaps between their stations. It then
 * builds runs from each middle coupling's bends and merges groups linked by a run into clusters
 * with union-find. Each cluster is solved and applied inside one TransactionGroup. Groups and runs
 * hold the same CouplingInfo objects, so the Aligned flags set while runs are applied are the ones
 * the final tally reads. Sectioning walks each end coupling's far-side conduit, splitting at
 * regularly spaced planes inside one transaction that is rolled back when nothing was cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

internal sealed partial class CreateBendCommand : IExternalCommand
{
    // Measures every placed coupling, groups the ones that share a plane and links them into runs,
    // then, cluster by cluster, solves the end planes, iterates the middle planes, splits unsplit
    // terminals, expands the end planes and applies each run, retrying under-clearance runs.
    // Returns how many couplings landed aligned and how many were left off their plane.
    private static (int Aligned, int Left1Inch) AlignPlacedCouplings(
        Document document,
        List<PlacedCoupling> couplings,
        double maxFeet,
        BendIdSettings settings)
    {
        // Couplings whose midpoint can't be found are left out of the map, so they join no group,
        // and InfoFor in BuildRuns gives null for them.
        var infoByCoupling = MeasureCouplings(document, couplings);
        var groups = BuildGroups(infoByCoupling.Values, maxFeet);
        var runs = BuildRuns(couplings, infoByCoupling);
        // Must come after BuildGroups, because clustering reads the Group that BuildGroups assigns
        // to each info.
        AssignClusters(groups, runs);

        // A group with a single coupling has nothing to align against.
        foreach (var group in groups.Where(group => group.Members.Count < 2))
        {
            // Members[0] always exists, because BuildGroups creates a group only while adding a
            // member to it.
            DiagnosticsLogger.Log(
                $"CreateBend: align: coupling {group.Members[0].Coupling.UnionId.Value} is alone in its {(group.IsMiddle ? "middle" : "end")} group (axis {FormatAxis(group.ReferenceAxis)}, station {group.Members[0].StationFeet:0.###}') — no shared plane to align to.");
        }

        var bendCouplings = new Dictionary<CreatedBend, List<CouplingInfo>>();
        // Collects the measured end couplings under their first bend for SolveEndPlanes; couplings
        // without a bend are skipped.
        foreach (var info in infoByCoupling.Values.Where(info => !info.Coupling.IsMiddle && info.Coupling.Bend1 != null))
        {
            if (!bendCouplings.TryGetValue(info.Coupling.Bend1, out var list))
            {
                list = new List<CouplingInfo>();
                bendCouplings[info.Coupling.Bend1] = list;
            }
            list.Add(info);
        }

        var aligned = 0;
        var left1Inch = 0;

        // Every transaction the solving and applying steps commit sits inside this group, and
        // Assimilate at the end merges them into one undo step.
        using var transactionGroup = new TransactionGroup(document, "Align Couplings");
        transactionGroup.Start();
        // Clusters are solved one after another in the order their ids first appear; the ToList
        // fixes the id list before any solving starts.
        foreach (var clusterId in groups.Select(group => group.ClusterId).Distinct().ToList())
        {
            var clusterGroups = groups.Where(group => group.ClusterId == clusterId).ToList();
            // AssignClusters gives all of a run's groups one cluster, so each run falls into
            // exactly one cluster. A run whose couplings were all unmeasured has no groups and is
            // never applied.
            var clusterRuns = runs
                .Where(run => RunGroups(run).Any(group => group.ClusterId == clusterId))
                .ToList();

            // End planes first.
            SolveEndPlanes(clusterGroups, clusterRuns, bendCouplings, maxFeet);

            // Middle planes second: iterate until a pass barely moves anything, with a hard cap
            // as a backstop.
            for (var iteration = 0; ; iteration++)
            {
                // The loop stops when the returned movement is within tolerance or on the fourth
                // pass, so SolveMiddlePlanes runs at most four times.
                var movedLate = SolveMiddlePlanes(clusterGroups, clusterRuns, maxFeet);
                if (movedLate <= LengthToleranceFeet || iteration >= 3)
                {
                    break;
                }

                // End groups that already hold a plane are the ones allowed to back off for the
                // next pass.
                var stranded = clusterGroups.Where(group => !group.IsMiddle && group.HasPlane).ToList();
                if (stranded.Count == 0)
                {
                    break;
                }

                // Let each group back off its plane by up to half this pass's move, but never
                // below its own lower bound.
                var backOffFeet = movedLate / 2.0 + LengthToleranceFeet;
                var anyMoved = false;
                foreach (var strandedGroup in stranded)
                {
                    var moveFeet = Math.Min(
                        backOffFeet,
                        strandedGroup.PlaneStationFeet - strandedGroup.LowBoundFeet);
                    if (moveFeet <= 0.0)
                    {
                        continue;
                    }

                    strandedGroup.PlaneStationFeet -= moveFeet;
                    anyMoved = true;
                }

                // If no group could move, another pass would start from the same state, so the
                // loop stops.
                if (!anyMoved)
                {
                    break;
                }
            }

            // Runs after the middle planes settle and before the end planes expand.
            SplitUnsplitTerminals(document, clusterGroups, clusterRuns, couplings, settings);

            // The loop has no body: ExpandEndPlanes is called until it reports no change, at most
            // three times.
            for (var pass = 0; pass < 3 && ExpandEndPlanes(clusterGroups, clusterRuns, maxFeet); pass++)
            {
            }

            foreach (var run in clusterRuns)
            {
                ApplyRun(document, run, maxFeet);
            }

            // Re-run any run that ended under-clearance, clearing its failed flags first.
            for (var pass = 0; pass < 2; pass++)
            {
                // Up to two retry passes. Each pass picks again only the runs whose status is
                // still Under.
                var under = clusterRuns
                    .Where(run => run.Status == AlignmentRunStatus.Under)
                    .ToList();
                if (under.Count == 0)
                {
                    break;
                }

                foreach (var run in under)
                {
                    // A false flag is reset to null so the retry starts from undecided; MarkFailed
                    // never overwrites true, and a true result is left alone here too.
                    if (run.End1?.Aligned == false)
                    {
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

        // Every measured info belongs to exactly one group, so each is counted once. Infos still
        // null count as neither aligned nor left.
        foreach (var info in groups.SelectMany(group => group.Members))
        {
            if (info.Aligned == true)
            {
                aligned++;
            }
            else if (info.Aligned == false)
            {
                left1Inch++;
            }
        }

        transactionGroup.Assimilate();
        return (aligned, left1Inch);
    }

    /// <summary>
    /// Cuts long straights beyond the bends: the far-side conduit of every end coupling is
    /// sectioned at planes counted from the lowest coupling station in its direction.
    /// Returns the number of couplings added; the transaction is rolled back when none were.
    /// </summary>
    private static int SectionLongStraights(
        Document document,
        IReadOnlyList<PlacedCoupling> couplings,
        double maxFeet,
        double minGapFeet)
    {
        // Several end couplings can share one far-side conduit; only the first of them sections
        // it.
        var seenConduits = new HashSet<ElementId>();
        var origins = new List<(PlacedCoupling Coupling, XYZ Midpoint, double StationFeet)>();
        foreach (var coupling in couplings.Where(c => !c.IsMiddle))
        {
            if (!seenConduits.Add(coupling.Side2ConduitId))
            {
                continue;
            }

            var midpoint = GetCouplingMidpoint(document, coupling.UnionId);
            if (midpoint != null)
            {
                // The station is the midpoint projected onto the coupling's axis, in feet.
                origins.Add((coupling, midpoint, midpoint.DotProduct(coupling.Axis)));
            }
        }

        if (origins.Count == 0)
        {
            return 0;
        }

        var cut = 0;
        using var transaction = new Transaction(document, "Optimize Run");
        transaction.Start();
        // Couplings with the same direction key share one base, the lowest station among them, so
        // their cut planes fall on a common grid.
        foreach (var direction in origins.GroupBy(entry => DirectionKey(entry.Coupling.Axis)))
        {
            var entries = direction.ToList();
            var baseStationFeet = entries.Min(entry => entry.StationFeet);
            foreach (var (coupling, midpoint, stationFeet) in entries)
            {
                cut += SectionPieceAtPlanes(document, coupling, midpoint, stationFeet, baseStationFeet, maxFeet, minGapFeet);
            }
        }

        // Only commits when at least one coupling was added; otherwise the transaction is rolled
        // back.
        if (cut > 0)
        {
            DiagnosticsLogger.Log($"CreateBend: sectioned long straights beyond the bends with {cut} coupling(s).");
            transaction.Commit();
        }
        else
        {
            transaction.RollBack();
        }

        return cut;
    }

    /// <summary>
    /// Splits the conduit beyond one coupling into pieces no longer than
    /// <paramref name="maxFeet"/>, cutting at planes spaced from <paramref name="baseStationFeet"/>
    /// by maxFeet plus the coupling's width. Returns the number of couplings added.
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
        var normalizedAxis = origin.Axis;
        var currentSide2Id = origin.Side2ConduitId;
        var currentStation = originStationFeet;
        var unionHalfWidthFeet = GetCouplingHalfWidthFeet(document, origin.UnionId);
        // Example: maxFeet 10 and a half-width of 0.05 give a plane step of 10.1.
        var planeStep = maxFeet + 2.0 * unionHalfWidthFeet;
        // Index of the first grid plane beyond the current station. With base 0 and station 3 that
        // is floor(3/10.1)+1 = 1, the plane at 10.1; at exactly 10.1 it becomes 2.
        var step = (int)Math.Floor((currentStation - baseStationFeet) / planeStep) + 1;
        var cut = 0;
        var guard = 0;
        // Caps the loop at 100 cuts per starting coupling.
        while (guard++ < 100)
        {
            // Stops when the current piece is gone or isn't a straight conduit.
            if (document.GetElement(currentSide2Id) is not Conduit conduit
                || conduit.Location is not LocationCurve { Curve: Line line })
            {
                break;
            }

            var stationA = line.GetEndPoint(0).DotProduct(normalizedAxis);
            var stationB = line.GetEndPoint(1).DotProduct(normalizedAxis);
            // The far end is taken as the endpoint with the larger station along the coupling's
            // axis.
            var farStation = Math.Max(stationA, stationB);

            // Stop once the remaining piece already fits within maxFeet.
            if (farStation - currentStation - unionHalfWidthFeet <= maxFeet + LengthToleranceFeet)
            {
                break;
            }

            // Snap to the next regular cut plane; a cut closer than half a foot is pushed one
            // plane further, and the far end keeps its minimum gap.
            var candidateOffset = baseStationFeet + step * planeStep - currentStation - unionHalfWidthFeet;
            step++;
            // Example: station 9.8 gives 0.25; adding 10.1 gives 10.35, which is capped to maxFeet
            // plus half-width, 10.05.
            if (candidateOffset < 0.5)
            {
                candidateOffset = Math.Min(candidateOffset + planeStep, maxFeet + unionHalfWidthFeet);
            }

            // The far piece must stay at least 0.5 ft long, or at least minGapFeet when its far
            // end joins another coupling.
            var farEndMinGap = FarEndConnectsToCoupling(conduit, normalizedAxis)
                ? Math.Max(0.5, minGapFeet)
                : 0.5;
            candidateOffset = Math.Min(candidateOffset, farStation - currentStation - unionHalfWidthFeet - farEndMinGap);
            // A cut closer than 0.5 ft or a failed split ends the walk, keeping whatever cuts were
            // already made.
            if (candidateOffset < 0.5 || !TrySplitMiddleWithUnion(document, currentSide2Id, anchorPoint, candidateOffset, out var newMiddle, out _))
            {
                break;
            }

            // Regenerates so the new conduit and coupling geometry can be read on the next pass.
            document.Regenerate();
            cut++;
            currentSide2Id = newMiddle.Side2ConduitId;
            // The next pass continues from the new coupling; if its midpoint can't be found, the
            // old anchor point is kept.
            anchorPoint = GetCouplingMidpoint(document, newMiddle.UnionId) ?? anchorPoint;
            currentStation = anchorPoint.DotProduct(normalizedAxis);
        }

        return cut;
    }

    /// <summary>
    /// Whether the conduit's far end along <paramref name="axis"/> is connected to a coupling
    /// element other than the conduit itself.
    /// </summary>
    private static bool FarEndConnectsToCoupling(Conduit conduit, XYZ axis)
    {
        var connectors = ConnectorUtility.GetConnectors(conduit)?.Cast<Connector>().ToList();
        if (connectors == null || connectors.Count == 0)
        {
            return false;
        }

        // The far end is the connector whose origin projects furthest along the axis.
        var discoveryEnd = connectors.OrderByDescending(connector => connector.Origin.DotProduct(axis)).First();
        if (!discoveryEnd.IsConnected)
        {
            return false;
        }

        // References back to the conduit itself are skipped; any other coupling owner counts.
        foreach (Connector reference in discoveryEnd.AllRefs)
        {
            var referencedOwner = reference.Owner;
            if (referencedOwner != null
                && referencedOwner.Id != conduit.Id
                && ElementClassification.IsCouplingElement(referencedOwner, true))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Half the distance between a coupling's two connectors; 0 when the element is not a
    /// family instance or doesn't have exactly two connectors.
    /// </summary>
    private static double GetCouplingHalfWidthFeet(Document document, ElementId unionId)
    {
        if (document.GetElement(unionId) is not FamilyInstance familyInstance)
        {
            return 0.0;
        }

        var raw = ConnectorUtility.GetConnectors(familyInstance)?.Cast<Connector>().ToList()
            ?? new List<Connector>();
        var origins = raw.Select(connector => connector.Origin).ToList();
        // Example: connectors 0.1 ft apart give 0.05. Any count other than two gives 0.
        return origins.Count == 2 ? origins[0].DistanceTo(origins[1]) / 2.0 : 0.0;
    }

    private static void MarkFailed(CouplingInfo? info)
    {
        // Don't overwrite a success.
        if (info is { Aligned: not true })
        {
            info.Aligned = false;
        }
    }

    private static Dictionary<PlacedCoupling, CouplingInfo> MeasureCouplings(
        Document document,
        IReadOnlyList<PlacedCoupling> couplings)
    {
        var map = new Dictionary<PlacedCoupling, CouplingInfo>();
        foreach (var coupling in couplings)
        {
            var info = MeasureCoupling(document, coupling);
            // A coupling without a midpoint gets no entry.
            if (info != null)
            {
                map[coupling] = info;
            }
        }

        return map;
    }

    private static CouplingInfo? MeasureCoupling(Document document, PlacedCoupling coupling)
    {
        var midpoint = GetCouplingMidpoint(document, coupling.UnionId);
        if (midpoint == null)
        {
            return null;
        }

        return new CouplingInfo
        {
            Coupling = coupling,
            Midpoint = midpoint,
            Side1LengthFeet = GetConduitLengthFeet(document, coupling.Side1ConduitId),
            Side2LengthFeet = GetConduitLengthFeet(document, coupling.Side2ConduitId)
        };
    }

    /// <summary>
    /// Groups couplings whose reference axes agree, starting a new group wherever consecutive
    /// stations along that axis are more than <paramref name="maxFeet"/> apart, and records
    /// each group's mean station and the bounds its members' conduits allow.
    /// </summary>
    private static List<CouplingGroup> BuildGroups(IEnumerable<CouplingInfo> infos, double maxFeet)
    {
        var groups = new List<CouplingGroup>();
        // Middle couplings are keyed on NormalizeSign of their axis and end couplings on their raw
        // axis. The prefix keeps middle and end couplings apart even when they run the same way.
        var infoList = infos
            .GroupBy(info =>
            {
                var axis = info.Coupling.IsMiddle
                    ? NormalizeSign(info.Coupling.Axis)
                    : info.Coupling.Axis;
                return (info.Coupling.IsMiddle ? "middle:" : "end:") + DirectionKey(axis);
            });

        foreach (var grouped in infoList)
        {
            var members = grouped.ToList();
            var isMiddle = members[0].Coupling.IsMiddle;
            var referenceAxis = isMiddle
                ? NormalizeSign(members[0].Coupling.Axis)
                : members[0].Coupling.Axis;
            foreach (var info in members)
            {
                // AxisSign is +1 when the coupling points with the reference axis, a perpendicular
                // coupling included, and −1 otherwise; the bounds below use it.
                info.AxisSign = info.Coupling.Axis.DotProduct(referenceAxis) >= 0 ? 1 : -1;
                info.StationFeet = info.Midpoint.DotProduct(referenceAxis);
            }

            // Sorting by station lets the gap between neighbours decide where a new group starts.
            members.Sort((a, b) => a.StationFeet.CompareTo(b.StationFeet));

            CouplingGroup? current = null;
            var previousStation = double.MinValue;
            foreach (var info in members)
            {
                // Stations 0, 8, 20 with maxFeet 10 give groups {0, 8} and {20}. Gaps are checked
                // only between neighbours, so 0, 8, 16 form one group even though they span 16.
                if (current == null || info.StationFeet - previousStation > maxFeet)
                {
                    current = new CouplingGroup { IsMiddle = isMiddle, ReferenceAxis = referenceAxis };
                    groups.Add(current);
                }

                previousStation = info.StationFeet;
                info.Group = current;
                current.Members.Add(info);
            }
        }

        foreach (var group in groups)
        {
            var max = double.MinValue;
            var min = double.MaxValue;
            var meanStation = 0.0;
            foreach (var info in group.Members)
            {
                meanStation += info.StationFeet;
                // slackUpper is minus how far side 1 exceeds the minimum conduit length, and
                // slackLower is how far side 2 exceeds its own minimum.
                var slackUpper = -(info.Side1LengthFeet - MinimumConduitLengthFeet);
                var slackLower = info.Side2LengthFeet - info.Coupling.Side2MinimumFeet;
                // For a forward member the allowed range runs from its station minus the side-1
                // excess to its station plus the side-2 excess; for a reversed member the roles
                // swap. Example: station 5, side-1 excess 2, side-2 excess 1 gives [3, 6].
                max = Math.Max(max, info.AxisSign > 0 ? info.StationFeet + slackUpper : info.StationFeet - slackLower);
                min = Math.Min(min, info.AxisSign > 0 ? info.StationFeet + slackLower : info.StationFeet - slackUpper);
            }

            group.MeanStationFeet = meanStation / group.Members.Count;
            // The low bound is the largest member minimum and the high bound the smallest member
            // maximum, so together they are the range every member allows at once.
            group.LowBoundFeet = max;
            group.HighBoundFeet = min;
        }

        return groups;
    }

    /// <summary>
    /// Builds one alignment run per middle coupling, pairing it with the first end coupling of
    /// each of its bends, plus one run for every bend no middle coupling claimed, made of that
    /// bend's first two end couplings.
    /// </summary>
    private static List<AlignmentRun> BuildRuns(
        IReadOnlyList<PlacedCoupling> couplings,
        IReadOnlyDictionary<PlacedCoupling, CouplingInfo> infoByCoupling)
    {
        var bendGroups = new Dictionary<CreatedBend, List<PlacedCoupling>>();
        // End couplings are listed under their first bend in input order, so "first" below follows
        // the input list.
        foreach (var coupling in couplings.Where(c => !c.IsMiddle && c.Bend1 != null))
        {
            if (!bendGroups.TryGetValue(coupling.Bend1!, out var list))
            {
                list = new List<PlacedCoupling>();
                bendGroups[coupling.Bend1!] = list;
            }
            list.Add(coupling);
        }

        var runs = new List<AlignmentRun>();
        var handledBends = new HashSet<CreatedBend>();
        foreach (var middle in couplings.Where(c => c.IsMiddle))
        {
            // Only the first end coupling of each bend joins a middle's run; a missing bend or an
            // unmeasured coupling leaves that end null.
            var end1 = middle.Bend1 != null && bendGroups.TryGetValue(middle.Bend1, out var group1) ? group1.FirstOrDefault() : null;
            var end2 = middle.Bend2 != null && bendGroups.TryGetValue(middle.Bend2, out var group2) ? group2.FirstOrDefault() : null;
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
                End1 = InfoFor(end1),
                Middle = InfoFor(middle),
                End2 = InfoFor(end2),
                Bend1 = middle.Bend1,
                Bend2 = middle.Bend2
            });
        }

        // Bends no middle coupling named get a run with no middle, made of up to two end
        // couplings.
        foreach (var entry in bendGroups.Where(pair => !handledBends.Contains(pair.Key)))
        {
            runs.Add(new AlignmentRun
            {
                End1 = InfoFor(entry.Value.ElementAtOrDefault(0)),
                End2 = InfoFor(entry.Value.ElementAtOrDefault(1)),
                Bend1 = entry.Key
            });
        }

        return runs;

        // Gives null for a null coupling and for a coupling that wasn't measured.
        CouplingInfo? InfoFor(PlacedCoupling? coupling)
            => coupling != null && infoByCoupling.TryGetValue(coupling, out var info) ? info : null;
    }

    /// <summary>
    /// Gives every group a cluster id: groups linked through an alignment run share a cluster,
    /// so a middle group and the end groups on either side of it are solved together.
    /// </summary>
    private static void AssignClusters(
        List<CouplingGroup> groups,
        List<AlignmentRun> runs)
    {
        // Union-find over group indices; each group starts as its own root.
        var parent = Enumerable.Range(0, groups.Count).ToArray();
        var indexByGroup = new Dictionary<CouplingGroup, int>();
        for (var index = 0; index < groups.Count; index++)
        {
            indexByGroup[groups[index]] = index;
        }

        foreach (var run in runs)
        {
            // Every info's Group comes from BuildGroups, so each index lookup succeeds. A run with
            // fewer than two groups links nothing.
            var indices = RunGroups(run).Select(group => indexByGroup[group]).ToList();
            for (var index = 1; index < indices.Count; index++)
            {
                // Each of the run's groups is joined to the root of its first group; joining a
                // group to itself changes nothing.
                parent[Find(parent, indices[index])] = Find(parent, indices[0]);
            }
        }

        int Find(int[] parent, int value)
        {
            while (parent[value] != value)
            {
                // Path halving: each visited node is pointed at its grandparent, which shortens
                // later lookups.
                parent[value] = parent[parent[value]];
                value = parent[value];
            }

            return value;
        }

        foreach (var group in groups)
        {
            // The cluster id is the root's index, so ids are group indices rather than a
            // consecutive count.
            group.ClusterId = Find(parent, indexByGroup[group]);
        }
    }

    private static IEnumerable<CouplingGroup> RunGroups(AlignmentRun run)
    {
        // Yields end 1, the middle and end 2 in that order, skipping unmeasured couplings. The
        // same group can appear twice.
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
