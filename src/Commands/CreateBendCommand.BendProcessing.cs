/*
 * Produces the data behind a conduit-run optimisation pass. `BuildSummaryRows` totals sticks,
 * lengths, bends and couplings two ways: per material and size, and per run. `GetFailureCode` and
 * `GetResultState` turn the plain-text errors from bend processing into stable codes and outcome
 * states. `ProcessBend` measures a run and, when it is over the max length, cuts the terminal
 * conduits with unions inside one transaction; when the elbows alone leave too little room, it
 * hands off to the multi-bend split. `BuildMultiBendModel` orders a run's elements into
 * alternating straight and fitting segments with measured lengths, for use by the multi-bend
 * planning.
 */
using alleBex.BendId.Integration.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace alleBex.BendId.Integration.Commands;

internal sealed partial class CreateBendCommand : IExternalCommand
{
    /// <summary>
    /// Totals each group twice: into a row keyed by material and size, and into a row keyed by the
    /// group's RunOrder. A second pass then adds couplings. Runs are named, and runs that share a
    /// name are merged. The rows come back sorted by material then diameter, and the merged runs
    /// sorted by name.
    /// </summary>
    private static (List<OptimizeRunSummaryRow> Rows, List<OptimizeRunSummaryRow> RunRows) BuildSummaryRows(
        Document document,
        BendGroupResult groupResult,
        IReadOnlyCollection<ElementId> expandedIds,
        Func<Core.BendGroup, (double Degrees, double Inches)> measureGroup,
        double maxFeet,
        string runIdParameterName)
    {
        var rowsByKey = new Dictionary<string, OptimizeRunSummaryRow>();
        var runRowsByOrder = new Dictionary<int, OptimizeRunSummaryRow>();
        // Gets or creates a row. The diameter passed by the first caller for a key is the one
        // later used for sorting.
        OptimizeRunSummaryRow RowFor(string material, string size, double diameterFeet)
        {
            var key = $"{material}|{size}";
            if (!rowsByKey.TryGetValue(key, out var row))
            {
                row = new OptimizeRunSummaryRow { Material = material, Size = size, SortDiameterFeet = diameterFeet };
                rowsByKey[key] = row;
            }

            return row;
        }
        // Keyed by run order alone, so the material and size of the first group seen in a run stay
        // on that run's row even if later groups in the run differ.
        OptimizeRunSummaryRow RunRowFor(int runOrder, string material, string size, double diameterFeet)
        {
            if (!runRowsByOrder.TryGetValue(runOrder, out var row))
            {
                row = new OptimizeRunSummaryRow { Material = material, Size = size, SortDiameterFeet = diameterFeet };
                runRowsByOrder[runOrder] = row;
            }

            return row;
        }

        // Lets the coupling pass credit a coupling to a run through its adjacent conduit. If an id
        // appears in more than one group, the last group wins.
        var conduitRunOrders = new Dictionary<ElementId, int>();
        try
        {
            // Straight-only groups are totalled as well, so runs without elbows still get sticks
            // and lengths.
            foreach (var group in groupResult.Groups.Concat(groupResult.StraightOnlyGroups))
            {
                Conduit conduit = null;
                var bendCount = 0;
                foreach (var id in group.ElementIds)
                {
                    conduitRunOrders[id] = group.RunOrder;
                    var element = document.GetElement(id);
                    if (element is Conduit current)
                    {
                        // The first conduit in the group stands for the material and size of the
                        // whole group.
                        conduit ??= current;
                    }
                    else if (element?.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting)
                    {
                        // Any element in the conduit-fitting category counts as a bend here,
                        // whatever its kind.
                        bendCount++;
                    }
                }

                // A group with no conduit adds nothing to the totals, not even its bends, although
                // its ids have already been given a run order.
                if (conduit is null)
                {
                    continue;
                }

                var (material, size, diameterFeet) = DescribeConduit(document, conduit);
                var (groupDegrees, groupInches) = measureGroup(group);
                var groupFeet = ElongationService.ToStockLengthFeet(groupDegrees, groupInches);
                // Subtracting the tolerance keeps a length that only just reaches a multiple from
                // adding a stick. With maxFeet 10: 21.5' gives ceil(2.15 - ε) = 3 sticks, while
                // 20' gives 2. A non-positive max counts as one stick.
                var groupSticks = maxFeet > 0
                    ? Math.Max(1, (int)Math.Ceiling((groupFeet - LengthToleranceFeet) / maxFeet))
                    : 1;
                var row = RowFor(material, size, diameterFeet);
                row.StickCount += groupSticks;
                // LinearFeet is stock bought (sticks × max length) while ActualFeet is the
                // measured length; with maxFeet 0, LinearFeet gains nothing.
                row.LinearFeet += groupSticks * maxFeet;
                row.ActualFeet += groupFeet;
                row.BendCount += bendCount;
                var runRow = RunRowFor(group.RunOrder, material, size, diameterFeet);
                runRow.StickCount += groupSticks;
                runRow.LinearFeet += groupSticks * maxFeet;
                runRow.ActualFeet += groupFeet;
                runRow.BendCount += bendCount;
                // A run's id is read only once, from the first element of the first group that
                // yields a non-null parameter value.
                if (runRow.RunId.Length == 0)
                {
                    foreach (var id in group.ElementIds)
                    {
                        var info = TryReadParameter(document.GetElement(id), runIdParameterName);
                        if (info is not null)
                        {
                            runRow.RunId = info;
                            break;
                        }
                    }
                }
            }

            // Counts coupling fittings among the expanded ids, crediting each to the material and
            // size of the first conduit found across its connectors.
            foreach (var id in expandedIds)
            {
                var element = document.GetElement(id);
                if (element is null || element.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting ||
                    !ElementClassification.IsCouplingElement(element, true))
                {
                    continue;
                }

                Conduit adjacent = null;
                var connectors = GetConnectors(element);
                if (connectors is not null)
                {
                    // Stops at the first connected connector whose other side is owned by a
                    // conduit.
                    foreach (Connector connector in connectors)
                    {
                        if (adjacent is not null)
                        {
                            break;
                        }

                        if (!connector.IsConnected)
                        {
                            continue;
                        }

                        foreach (Connector connectedConnector in connector.AllRefs)
                        {
                            if (connectedConnector.Owner is Conduit conduit)
                            {
                                adjacent = conduit;
                                break;
                            }
                        }
                    }
                }

                if (adjacent is not null)
                {
                    var (material, size, diameterFeet) = DescribeConduit(document, adjacent);
                    RowFor(material, size, diameterFeet).CouplingCount++;
                    // The run total only grows when the adjacent conduit belonged to a grouped
                    // run; otherwise only the material row counts the coupling.
                    if (conduitRunOrders.TryGetValue(adjacent.Id, out var runOrder) &&
                        runRowsByOrder.TryGetValue(runOrder, out var runRow))
                    {
                        runRow.CouplingCount++;
                    }

                    continue;
                }

                // With no conduit attached, the coupling gets a row of its own, keyed by family
                // name (or "Coupling") and its round connector's diameter. The diameter is written
                // as fractional inches at 1/64 resolution, or as "?" when there is no round
                // connector.
                var fallbackMaterial = ElementClassification.GetFamilyName(element) ?? "Coupling";
                // Connector radius is doubled to a diameter; FirstOrDefault yields 0 when no round
                // connector exists.
                var outerRadius = connectors?
                    .Cast<Connector>()
                    .Where(connector => connector.Shape == ConnectorProfileType.Round)
                    .Select(connector => connector.Radius)
                    .FirstOrDefault() ?? 0;
                var outerDiameterFeet = outerRadius * 2;
                var fallbackSize = outerDiameterFeet > 0
                    ? LengthText.FormatFeetAsFractionalInches(outerDiameterFeet, 64)
                    : "?";
                RowFor(fallbackMaterial, fallbackSize, outerDiameterFeet).CouplingCount++;
            }
        }
        catch (Exception ex)
        {
            // A failure partway through is logged and swallowed, and whatever was totalled before
            // it is still returned.
            DiagnosticsLogger.Log("CreateBend: summary aggregation could not complete: " + ex.Message);
        }

        var rows = rowsByKey.Values
            .OrderBy(row => row.Material, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.SortDiameterFeet)
            .ToList();
        var runs = runRowsByOrder
            .OrderBy(pair => pair.Key)
            .Select(pair => pair.Value)
            .ToList();
        // Default names follow position in run order, not the RunOrder value: a third run with no
        // parameter value becomes "Run 3".
        for (var i = 0; i < runs.Count; i++)
        {
            if (runs[i].RunId.Length == 0)
            {
                runs[i].RunId = $"Run {i + 1}";
            }
        }

        // Runs whose ids differ only in case, such as "A1" and "a1", merge into the first one,
        // which keeps its own material and size.
        var runRowsByName = new Dictionary<string, OptimizeRunSummaryRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var run in runs)
        {
            if (!runRowsByName.TryGetValue(run.RunId, out var existing))
            {
                runRowsByName[run.RunId] = run;
            }
            else
            {
                existing.StickCount += run.StickCount;
                existing.LinearFeet += run.LinearFeet;
                existing.ActualFeet += run.ActualFeet;
                existing.BendCount += run.BendCount;
                existing.CouplingCount += run.CouplingCount;
            }
        }

        // The sort is textual, so "Run 10" sorts before "Run 2".
        var mergedRuns = runRowsByName.Values.OrderBy(row => row.RunId, StringComparer.OrdinalIgnoreCase).ToList();
        return (rows, mergedRuns);
    }
    /// <summary>
    /// Classifies by ordinal, case-sensitive prefix checks, so order matters. "unable to measure
    /// the end conduit lengths" is caught as topology before the broad "unable to" check below.
    /// Null or empty input gives UNKNOWN_FAILURE.
    /// </summary>
    private static string GetFailureCode(string error)
    {
        if (string.IsNullOrEmpty(error))
        {
            return "UNKNOWN_FAILURE";
        }

        if (error.StartsWith("the straight ends are too short", StringComparison.Ordinal) ||
            error.StartsWith("the resulting straight lengths would be too short", StringComparison.Ordinal))
        {
            return "STRAIGHT_ENDS_TOO_SHORT";
        }

        if (error.StartsWith("the amount over the max length is too small", StringComparison.Ordinal))
        {
            return "OVER_MAX_BELOW_SPLIT_TOLERANCE";
        }

        if (error.StartsWith("a straight between bends is too short", StringComparison.Ordinal))
        {
            return "INTER_BEND_STRAIGHT_TOO_SHORT";
        }

        if (error.StartsWith("expected a run with two straight conduit ends", StringComparison.Ordinal))
        {
            return "INVALID_TERMINAL_COUNT";
        }

        if (error.StartsWith("the selection must form a single unbranched run", StringComparison.Ordinal) ||
            error.StartsWith("no elbows were found", StringComparison.Ordinal) ||
            error.StartsWith("unable to measure the end conduit lengths", StringComparison.Ordinal))
        {
            return "INVALID_RUN_TOPOLOGY";
        }

        // The only check that matches anywhere in the message rather than at its start.
        if (error.Contains("made of multiple connected pieces"))
        {
            return "MULTI_PIECE_STRAIGHT";
        }

        if (error.StartsWith("the elbows cannot be divided into bends", StringComparison.Ordinal) ||
            error.StartsWith("the max length is too small for one of the bends' elbows", StringComparison.Ordinal))
        {
            return "NO_VALID_PARTITION";
        }

        if (error.StartsWith("no union fitting is defined", StringComparison.Ordinal) ||
            error.StartsWith("failed to place the union fitting", StringComparison.Ordinal))
        {
            return "COUPLING_PLACEMENT_FAILED";
        }

        // Broad prefixes go last so that the more specific messages above claim their codes first.
        if (error.StartsWith("unable to", StringComparison.Ordinal) ||
            error.StartsWith("failed to create", StringComparison.Ordinal))
        {
            return "ELEMENT_MODIFICATION_FAILED";
        }

        return "UNKNOWN_FAILURE";
    }

    /// <summary>
    /// Limit-driven codes map to SkippedExpectedConstraint and run-shape codes to
    /// SkippedInvalidTopology. Every other code, including UNKNOWN_FAILURE and
    /// COUPLING_PLACEMENT_FAILED, maps to Failed.
    /// </summary>
    private static string GetResultState(string failureCode)
    {
        return failureCode switch
        {
            "STRAIGHT_ENDS_TOO_SHORT" or
            "OVER_MAX_BELOW_SPLIT_TOLERANCE" or
            "INTER_BEND_STRAIGHT_TOO_SHORT" or
            "NO_VALID_PARTITION" => "SkippedExpectedConstraint",
            "INVALID_TERMINAL_COUNT" or
            "INVALID_RUN_TOPOLOGY" or
            "MULTI_PIECE_STRAIGHT" => "SkippedInvalidTopology",
            _ => "Failed"
        };
    }

    /// <summary>
    /// Adds to the shared lists passed in only when a bend is created; on failure it sets error and
    /// returns Failed, and bendsCreated stays 0.
    /// </summary>
    private static BendOutcome ProcessBend(
        Document document,
        IReadOnlyCollection<ElementId> componentIds,
        double maxFeet,
        double minGapFeet,
        MultiBendPlanConstraint planConstraint,
        List<PlacedCoupling> placedCouplings,
        List<CreatedBend> createdBends,
        List<ElementId> culpritIds,
        BendIdSettings settings,
        out string error,
        out int bendsCreated)
    {
        error = null;
        bendsCreated = 0;
        var lengthService = new BendLengthService();
        // Example: overall 14', ends 3' and 4', max 10' gives an elbow path of 7' and 3' available
        // for the kept straights.
        var groupLengthFeet = ElongationService.CalculateAuditLengthFeet(document, componentIds, settings, lengthService);
        if (groupLengthFeet <= maxFeet + LengthToleranceFeet)
        {
            return BendOutcome.AlreadyWithinMax;
        }

        var terminals = GetTerminalConduits(document, componentIds);
        TerminalConduitInfo fixedEnd = null;
        // A run with one terminal conduit and exactly one open fitting end is treated as fixed at
        // the fitting, so only the start conduit is cut.
        if (terminals.Count == 1)
        {
            var openFittingEnds = GetOpenFittingEnds(document, componentIds);
            if (openFittingEnds.Count == 1)
            {
                fixedEnd = openFittingEnds[0];
                DiagnosticsLogger.Log($"CreateBend: run ends at fitting {fixedEnd.ElementId.Value}; treating that end as fixed.");
            }
        }

        if (terminals.Count != 2 && fixedEnd is null)
        {
            error = "expected a run with two straight conduit ends, or one straight end and a fitting-terminated end.";
            return BendOutcome.Failed;
        }

        var start = GetConduitLength(document, terminals[0]);
        var end = fixedEnd is null ? GetConduitLength(document, terminals[1]) : 0;
        if (start <= 0 || (fixedEnd is null && end <= 0))
        {
            error = "unable to measure the end conduit lengths.";
            return BendOutcome.Failed;
        }

        // Clamped at zero so that end lengths exceeding the measured total cannot yield a negative
        // elbow path.
        var bendTotal = Math.Max(0, groupLengthFeet - start - end);
        var topAmount = maxFeet - bendTotal;
        var endMeasure = fixedEnd is null ? string.Format(CultureInfo.InvariantCulture, "{0:0.###}'", end) : "fitting";
        DiagnosticsLogger.Log($"CreateBend: overall={groupLengthFeet:0.###}', ends={start:0.###}'/{endMeasure}, " +
            $"elbowPath={bendTotal:0.###}', available={topAmount:0.###}', max={maxFeet:0.###}'");
        // The available length must hold a minimum conduit at each cut end, or at one end when the
        // far end is fixed; otherwise one bend cannot fit.
        if (topAmount < (fixedEnd is null ? MinimumConduitLengthFeet * 2 : MinimumConduitLengthFeet))
        {
            DiagnosticsLogger.Log("CreateBend: elbow path exceeds max for a single bend; attempting multi-bend split.");
            return ProcessMultiBendSplit(
                document,
                componentIds,
                terminals,
                fixedEnd,
                maxFeet,
                minGapFeet,
                planConstraint,
                placedCouplings,
                createdBends,
                culpritIds,
                settings,
                out error,
                out bendsCreated);
        }

        double startKeep;
        double endKeep;
        if (fixedEnd is not null)
        {
            // With a fixed end, the start straight takes the whole available length.
            startKeep = PlanSingleBendKeep(start, topAmount);
            endKeep = 0;
        }
        else
        {
            // Splits the available length evenly, then lets a short end give its unused share to
            // the other. Example with start 1', end 6', available 4': startKeep = 1 (the whole
            // conduit), endKeep = min(3, 6 - remainder), then startKeep stays 1.
            var targetKeep = topAmount / 2;
            startKeep = PlanSingleBendKeep(start, targetKeep);
            endKeep = PlanSingleBendKeep(end, topAmount - startKeep);
            startKeep = PlanSingleBendKeep(start, topAmount - endKeep);
        }

        if (startKeep < MinimumConduitLengthFeet || (fixedEnd is null && endKeep < MinimumConduitLengthFeet))
        {
            DiagnosticsLogger.Log($"CreateBend: single-bend split infeasible: keeps={startKeep:0.###}'/{endKeep:0.###}', " +
                $"requiredKeep>={MinimumConduitLengthFeet:0.###}', " +
                $"requiredRemainder>={MinimumSplitRemainderFeet:0.###}', ends={start:0.###}'/{end:0.###}', " +
                $"available={topAmount:0.###}'");
            error = "the straight ends are too short to split for the max length.";
            return BendOutcome.Failed;
        }

        // Connections are captured before cutting and restored after regeneration, before commit,
        // so the bend stays joined to its neighbours.
        var originalConnections = CaptureConnections(document, componentIds);
        var bend = new CreatedBend();
        bend.ElementIds.AddRange(componentIds);
        PlacedCoupling placedStart = null;
        PlacedCoupling placedEnd = null;
        // Both cuts share one transaction; if the second fails, the first is rolled back with it.
        using var transaction = new Transaction(document, "Optimize Run");
        transaction.Start();
        // A keep within tolerance of the full length means no cut; the conduit is recorded as an
        // unsplit terminal.
        if (start - startKeep <= LengthToleranceFeet)
        {
            bend.UnsplitTerminals.Add(terminals[0]);
        }
        else if (!TrySplitWithUnion(document, terminals[0], startKeep, out placedStart, out error))
        {
            transaction.RollBack();
            return BendOutcome.Failed;
        }

        if (fixedEnd is null)
        {
            if (end - endKeep <= LengthToleranceFeet)
            {
                bend.UnsplitTerminals.Add(terminals[1]);
            }
            else if (!TrySplitWithUnion(document, terminals[1], endKeep, out placedEnd, out error))
            {
                transaction.RollBack();
                return BendOutcome.Failed;
            }
        }

        document.Regenerate();
        RestoreConnections(document, originalConnections);
        transaction.Commit();
        bend.LengthFeet = ElongationService.CalculateAuditLengthFeet(document, bend.ElementIds, settings, lengthService);
        createdBends.Add(bend);
        // Only unions actually placed are linked to the bend and recorded.
        foreach (var placed in new[] { placedStart, placedEnd })
        {
            if (placed is not null)
            {
                placed.Bend1 = bend;
                placedCouplings.Add(placed);
            }
        }

        bendsCreated = 1;
        return BendOutcome.Created;
    }

    /// <summary>
    /// Keeps the whole conduit if it fits the target within tolerance; otherwise keeps the target,
    /// capped so the piece cut off is at least MinimumSplitRemainderFeet. Example: length 2',
    /// target 2' keeps 2'; length 5', target 2' keeps 2' when 5 minus the remainder is at least 2.
    /// </summary>
    private static double PlanSingleBendKeep(double lengthFeet, double targetFeet)
    {
        if (lengthFeet <= targetFeet + LengthToleranceFeet)
        {
            return lengthFeet;
        }

        return Math.Min(targetFeet, lengthFeet - MinimumSplitRemainderFeet);
    }

    /// <summary>
    /// Example: outer length 2' gives 0.6'; 0.6' gives 0.6'; 0.4' gives 0.9'.
    /// </summary>
    private static double StartTerminalReserveFeet(double outerLengthFeet)
    {
        return outerLengthFeet >= 0.6 ? 0.6 : outerLengthFeet + 0.5;
    }

    /// <summary>
    /// A fixed end reserves nothing. Otherwise an outer length of at least 0.6' reserves the
    /// minimum conduit length, and a shorter one reserves itself, e.g. 0.3' gives 0.3'.
    /// </summary>
    private static double EndTerminalReserveFeet(double outerLengthFeet, bool endIsFixed)
    {
        return endIsFixed ? 0 : outerLengthFeet >= 0.6 ? MinimumConduitLengthFeet : outerLengthFeet;
    }

    /// <summary>
    /// Returns null when the chain cannot be ordered or its segments do not have the required
    /// straight-fitting shape.
    /// </summary>
    private static MultiBendModel BuildMultiBendModel(
        Document document,
        IReadOnlyCollection<ElementId> componentIds,
        TerminalConduitInfo startTerminal,
        TerminalConduitInfo endTerminal,
        bool endIsFixed,
        BendLengthService lengthService,
        BendIdSettings settings,
        bool logDetails)
    {
        var orderedChain = OrderChain(document, componentIds, startTerminal.ElementId, endTerminal.ElementId);
        if (orderedChain is null)
        {
            return null;
        }

        var axis = endTerminal.OuterConnectorOrigin - startTerminal.OuterConnectorOrigin;
        // Makes the orientation of an unfixed run independent of which terminal was passed first.
        // The run is reversed when the end lies at lower X, or at equal X and lower Y, or at equal
        // X and Y and lower Z. Example: axis (-2, 0, 0) reverses; (0, 0, -1) reverses too.
        if (!endIsFixed &&
            (axis.X < -LengthToleranceFeet ||
             (Math.Abs(axis.X) <= LengthToleranceFeet &&
              (axis.Y < -LengthToleranceFeet || (Math.Abs(axis.Y) <= LengthToleranceFeet && axis.Z < 0)))))
        {
            orderedChain.Reverse();
            var swappedTerminal = endTerminal;
            endTerminal = startTerminal;
            startTerminal = swappedTerminal;
        }

        if (logDetails)
        {
            DiagnosticsLogger.Log("CreateBend: run order = " + string.Join(" > ", orderedChain.Select(id =>
                document.GetElement(id) is Conduit ? $"conduit {id.Value}" : $"fitting {id.Value}")));
        }

        var model = new MultiBendModel
        {
            StartTerminal = startTerminal,
            EndTerminal = endTerminal
        };
        foreach (var id in orderedChain)
        {
            var isStraight = document.GetElement(id) is Conduit;
            // Consecutive conduits merge into one straight segment and consecutive fittings into
            // one fitting segment, so segment types alternate.
            if (model.Segments.Count == 0 || model.Segments[model.Segments.Count - 1].IsStraight != isStraight)
            {
                model.Segments.Add(new ChainSegment { IsStraight = isStraight });
            }

            model.Segments[model.Segments.Count - 1].ElementIds.Add(id);
        }

        // The run must begin with a straight. An unfixed run must also end with a straight and
        // have at least three segments (straight, fitting, straight). A fixed run must end with a
        // fitting and have at least two.
        if (model.Segments.Count < (endIsFixed ? 2 : 3) ||
            !model.Segments[0].IsStraight ||
            model.Segments[model.Segments.Count - 1].IsStraight == endIsFixed)
        {
            return null;
        }

        foreach (var segment in model.Segments)
        {
            segment.LengthFeet = segment.IsStraight
                ? segment.ElementIds.Sum(id => GetConduitLengthFeet(document, id))
                : lengthService.CalculateOverallLengthFeet(document, segment.ElementIds);
            if (!segment.IsStraight && ElongationService.IsEnabled(settings))
            {
                // Elongation comes in inches and is divided by 12 before being taken off the
                // fitting segment's length in feet.
                segment.LengthFeet -= ElongationService.CalculateGroupElongationInches(
                    document, segment.ElementIds, settings) / 12;
            }
        }

        // FixedCount is the number of fitting segments; for straight, fitting, straight, fitting,
        // straight it is 2.
        model.FixedCount = model.Segments.Count(segment => !segment.IsStraight);
        var startDirection = GetTerminalDirection(document, startTerminal);
        // Example: five segments with two fitting groups give "5|2|" plus the direction key, or
        // "5|2|?" when no start direction is available.
        model.SignatureKey = $"{model.Segments.Count}|{model.FixedCount}|{(startDirection is null ? "?" : DirectionKey(startDirection))}";
        return model;
    }

    /// <summary>
    /// Returns a unit vector pointing from the conduit's inner endpoint toward its outer end, or
    /// null when the terminal is not a conduit on a straight line. The endpoint nearer the outer
    /// connector counts as outer, and a tie picks endpoint 0. Example: endpoints (0,0,0) at the
    /// terminal and (5,0,0) give (-1,0,0).
    /// </summary>
    private static XYZ GetTerminalDirection(Document document, TerminalConduitInfo terminal)
    {
        if (document.GetElement(terminal.ElementId) is not Conduit conduit ||
            conduit.Location is not LocationCurve { Curve: Line line })
        {
            return null;
        }

        var a = line.GetEndPoint(0);
        var b = line.GetEndPoint(1);
        var startAtTerminal = a.DistanceTo(terminal.OuterConnectorOrigin) <= b.DistanceTo(terminal.OuterConnectorOrigin);
        return ((startAtTerminal ? a : b) - (startAtTerminal ? b : a)).Normalize();
    }
}
