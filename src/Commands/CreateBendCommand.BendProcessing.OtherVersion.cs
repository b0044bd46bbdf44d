/*
 * Totals sticks, feet, bends and couplings for optimized runs, turns failure messages into codes
 * and result states, and splits over-length runs that have one bend section. BuildSummaryRows
 * reads the bend groups and straight-only groups, the expanded element ids and a caller-supplied
 * length measure, and returns material/size rows and per-run rows. ProcessBend measures a run and
 * returns early when it already fits. It then accepts either two free straight ends or one
 * straight end plus a single open fitting end as a fixed end. If there is too little room to cut
 * both ends, it hands the run to ProcessMultiBendSplit; otherwise it cuts the ends inside one
 * transaction and appends to the caller's lists. BuildMultiBendModel orders and orients a chain
 * and groups it into alternating straight and fitting segments, and GetResultState classifies the
 * code that GetFailureCode returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

internal sealed partial class CreateBendCommand : IExternalCommand
{
    /// <summary>
    /// Aggregates totals in two ways at once: by material and size across every group, and by run.
    /// Couplings found in the expanded ids are then attributed back to both kinds of row through
    /// the conduit they touch.
    /// </summary>
    private static (List<OptimizeRunSummaryRow> Rows, List<OptimizeRunSummaryRow> Runs) BuildSummaryRows(
        Document document,
        BendGroupResult groupResult,
        IReadOnlyCollection<ElementId> expandedIds,
        Func<BendGroup, (double OriginalLength, double FinalLength)> measureGroup,
        double maxFeet,
        string runIdParameterName)
    {
        // Keys join material and size with "|", so groups of the same material and size fall into
        // one row.
        var rowsByKey = new Dictionary<string, OptimizeRunSummaryRow>();
        // Keyed by the group's RunOrder; the first group seen for a run fixes that run row's
        // material, size and sort diameter.
        var runRowsByOrder = new Dictionary<int, OptimizeRunSummaryRow>();
        // Returns the existing row or creates one; only the diameter passed on creation is kept
        // for sorting.
        OptimizeRunSummaryRow RowFor(string material, string size, double diameterFeet)
        {
            var key = material + "|" + size;
            if (!rowsByKey.TryGetValue(key, out var row))
            {
                row = new OptimizeRunSummaryRow { Material = material, Size = size, SortDiameterFeet = diameterFeet };
                rowsByKey[key] = row;
            }
            return row;
        }
        OptimizeRunSummaryRow RunRowFor(int runOrder, string material, string size, double diameterFeet)
        {
            if (!runRowsByOrder.TryGetValue(runOrder, out var row))
            {
                row = new OptimizeRunSummaryRow { Material = material, Size = size, SortDiameterFeet = diameterFeet };
                runRowsByOrder[runOrder] = row;
            }
            return row;
        }

        // Records the run order of every grouped element, including elements of groups skipped
        // below, so couplings can later be credited to the run of the conduit they touch.
        var elementRunOrder = new Dictionary<ElementId, int>();
        try
        {
            // Straight-only groups are counted as well, so runs without bends still get sticks and
            // feet.
            foreach (var group in groupResult.Groups.Concat(groupResult.StraightOnlyGroups))
            {
                Conduit? conduit = null;
                var bends = 0;
                foreach (var id in group.ElementIds)
                {
                    elementRunOrder[id] = group.RunOrder;
                    var element = document.GetElement(id);
                    if (element is Conduit c)
                    {
                        // The first conduit found describes the whole group, and every
                        // conduit-fitting element in the group adds one to the bend count.
                        conduit ??= c;
                    }
                    else if (element?.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting)
                    {
                        bends++;
                    }
                }
                // A group with no conduit adds no row and no counts.
                if (conduit is null)
                {
                    continue;
                }
                var (material, size, sizeFeet) = DescribeConduit(document, conduit);
                var (originalLength, finalLength) = measureGroup(group);
                var stockLengthFeet = ElongationService.ToStockLengthFeet(originalLength, finalLength);
                // Sticks are the stock length divided by the max, rounded up, with at least one.
                // For example, max 10 and a 25 ft stock length give ceil(2.5) = 3. The tolerance
                // stops a length such as 20.0000001 from rounding up to 3; a max of zero or less
                // yields 1.
                var stickCount = maxFeet > 0
                    ? Math.Max(1, (int)Math.Ceiling((stockLengthFeet - LengthToleranceFeet) / maxFeet))
                    : 1;
                var row = RowFor(material, size, sizeFeet);
                row.StickCount += stickCount;
                // LinearFeet counts whole sticks at the max length, while ActualFeet keeps the
                // measured stock length, so their difference is the offcut.
                row.LinearFeet += stickCount * maxFeet;
                row.ActualFeet += stockLengthFeet;
                row.BendCount += bends;

                var runRow = RunRowFor(group.RunOrder, material, size, sizeFeet);
                runRow.StickCount += stickCount;
                runRow.LinearFeet += stickCount * maxFeet;
                runRow.ActualFeet += stockLengthFeet;
                runRow.BendCount += bends;
                // The run id comes from the first element in the group that carries the run-id
                // parameter, and it is only looked up while the run row has none.
                if (runRow.RunId.Length == 0)
                {
                    foreach (var id in group.ElementIds)
                    {
                        var propertieId = GetLocalRunId(document.GetElement(id), runIdParameterName);
                        if (propertieId != null)
                        {
                            runRow.RunId = propertieId;
                            break;
                        }
                    }
                }
            }

            // Only conduit fittings that ElementClassification treats as couplings are counted
            // here; other fittings were already counted as bends.
            foreach (var elementId in expandedIds)
            {
                var element = document.GetElement(elementId);
                if (element is null || element.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting
                    || !ElementClassification.IsCouplingElement(element, true))
                {
                    continue;
                }
                Conduit? connectedConduit = null;
                var connectors = GetConnectors(element);
                if (connectors is not null)
                {
                    // Takes the first conduit found on any connected connector, and stops
                    // searching once one is found.
                    foreach (Connector connector in connectors)
                    {
                        if (connectedConduit is not null)
                        {
                            break;
                        }
                        if (!connector.IsConnected)
                        {
                            continue;
                        }
                        foreach (Connector neighbour in connector.AllRefs)
                        {
                            if (neighbour.Owner is Conduit owner)
                            {
                                connectedConduit = owner;
                                break;
                            }
                        }
                    }
                }
                if (connectedConduit is not null)
                {
                    var (material, size, sizeFeet) = DescribeConduit(document, connectedConduit);
                    RowFor(material, size, sizeFeet).CouplingCount++;
                    // The run row gets the coupling only when that conduit belonged to a grouped
                    // run.
                    if (elementRunOrder.TryGetValue(connectedConduit.Id, out var order) && runRowsByOrder.TryGetValue(order, out var runRow))
                    {
                        runRow.CouplingCount++;
                    }
                }
                else
                {
                    // Unattached couplings get their own row, keyed by family name (or "Coupling")
                    // and their own diameter.
                    var couplingFamily = ElementClassification.GetFamilyName(element) ?? "Coupling";
                    // Diameter is twice the radius of the first round connector; for example, a
                    // radius of 0.0625 ft gives 0.125 ft, that is 1.5 in. With no connectors or no
                    // round one it stays 0 and the size shows as "?".
                    var nominalDiameterFeet = connectors is null
                        ? 0
                        : connectors.Cast<Connector>()
                            .Where(connector => connector.Shape == ConnectorProfileType.Round)
                            .Select(connector => connector.Radius)
                            .FirstOrDefault();
                    var couplingSize = nominalDiameterFeet > 0
                        ? LengthText.FormatFeetAsFractionalInches(nominalDiameterFeet * 2d, 64)
                        : "?";
                    RowFor(couplingFamily, couplingSize, nominalDiameterFeet * 2d).CouplingCount++;
                }
            }
        }
        catch (Exception exception)
        {
            // A failure part-way is only logged, and the rows built up to that point are still
            // sorted and returned.
            DiagnosticsLogger.Log($"CreateBend: summary aggregation could not complete: {exception.Message}");
        }

        // Sorted by material ignoring case, then by the stored diameter, so sizes run from small
        // to large within a material.
        var rows = rowsByKey.Values
            .OrderBy(row => row.Material, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.SortDiameterFeet)
            .ToList();
        var runs = runRowsByOrder
            .OrderBy(pair => pair.Key)
            .Select(pair => pair.Value)
            .ToList();
        // Runs that found no run id are named by their 1-based position in run order, for example
        // the third run becomes "Run 3".
        for (var runIndex = 0; runIndex < runs.Count; runIndex++)
        {
            if (runs[runIndex].RunId.Length == 0)
            {
                runs[runIndex].RunId = $"Run {runIndex + 1}";
            }
        }
        // Runs sharing an id, ignoring case, are merged into the first one, which keeps its
        // material and size.
        var uniqueRuns = new Dictionary<string, OptimizeRunSummaryRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var run in runs)
        {
            if (!uniqueRuns.TryGetValue(run.RunId, out var existing))
            {
                uniqueRuns[run.RunId] = run;
                continue;
            }
            existing.StickCount += run.StickCount;
            existing.LinearFeet += run.LinearFeet;
            existing.ActualFeet += run.ActualFeet;
            existing.BendCount += run.BendCount;
            existing.CouplingCount += run.CouplingCount;
        }
        return (rows, uniqueRuns.Values.OrderBy(row => row.RunId, StringComparer.OrdinalIgnoreCase).ToList());
    }

    // Maps a failure message onto a stable failure code; GetResultState derives from that code.
    private static string GetFailureCode(string? error)
    {
        // Prefix checks are ordinal and case-sensitive, and their order matters. "unable to
        // measure the end conduit lengths" must match topology before the general "unable to"
        // rule, or it would become ELEMENT_MODIFICATION_FAILED.
        if (string.IsNullOrEmpty(error))
        {
            return "UNKNOWN_FAILURE";
        }
        if (error.StartsWith("the straight ends are too short", StringComparison.Ordinal)
            || error.StartsWith("the resulting straight lengths would be too short", StringComparison.Ordinal))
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
        if (error.StartsWith("the selection must form a single unbranched run", StringComparison.Ordinal)
            || error.StartsWith("no elbows were found", StringComparison.Ordinal)
            || error.StartsWith("unable to measure the end conduit lengths", StringComparison.Ordinal))
        {
            return "INVALID_RUN_TOPOLOGY";
        }
        // This phrase is matched anywhere in the message rather than only as a prefix.
        if (error.Contains("made of multiple connected pieces"))
        {
            return "MULTI_PIECE_STRAIGHT";
        }
        if (error.StartsWith("the elbows cannot be divided into bends", StringComparison.Ordinal)
            || error.StartsWith("the max length is too small for one of the bends' elbows", StringComparison.Ordinal))
        {
            return "NO_VALID_PARTITION";
        }
        if (error.StartsWith("no union fitting is defined", StringComparison.Ordinal)
            || error.StartsWith("failed to place the union fitting", StringComparison.Ordinal))
        {
            return "COUPLING_PLACEMENT_FAILED";
        }
        if (error.StartsWith("unable to", StringComparison.Ordinal)
            || error.StartsWith("failed to create", StringComparison.Ordinal))
        {
            return "ELEMENT_MODIFICATION_FAILED";
        }
        return "UNKNOWN_FAILURE";
    }

    /// <summary>
    /// Shortfalls in length or partition count as expected skips, and topology problems as
    /// invalid-topology skips. Unknown failures, coupling placement failures and element-change
    /// failures all map to "Failed".
    /// </summary>
    private static string GetResultState(string failureCode) =>
        failureCode switch
        {
            "STRAIGHT_ENDS_TOO_SHORT" or "OVER_MAX_BELOW_SPLIT_TOLERANCE"
                or "INTER_BEND_STRAIGHT_TOO_SHORT" or "NO_VALID_PARTITION" => "SkippedExpectedConstraint",
            "INVALID_TERMINAL_COUNT" or "INVALID_RUN_TOPOLOGY" or "MULTI_PIECE_STRAIGHT" => "SkippedInvalidTopology",
            _ => "Failed",
        };
    /// <summary>
    /// Returns AlreadyWithinMax, Created, Failed or the multi-bend result. The out values, the
    /// placed couplings and the created bend are filled only on the paths that reach them.
    /// </summary>
    private static BendOutcome ProcessBend(
                    Document document,
            IReadOnlyCollection<ElementId> componentIds,
            double maxFeet,
            double minGapFeet,
            MultiBendPlanConstraint? planConstraint,
            List<PlacedCoupling> placedCouplings,
            List<CreatedBend> createdBends,
            List<ElementId> culpritIds,
            BendIdSettings settings,
            out string? error,
            out int bendsCreated)
    {
        // Both outs are set first so every return path leaves them defined.
        error = null;
        bendsCreated = 0;

        var lengthService = new BendLengthService();
        var originalLength = ElongationService.CalculateAuditLengthFeet(document, componentIds, settings, lengthService);
        // A run within tolerance of the max is left untouched; for example, with a max of 10, a
        // 10.0 ft run returns here.
        if (originalLength <= (maxFeet + LengthToleranceFeet))
        {
            return BendOutcome.AlreadyWithinMax;
        }

        var terminals = GetTerminalConduits(document, componentIds);
        TerminalConduitInfo? fixedEnd = null;
        if (terminals.Count == 1)
        {
            // With a single straight end, a run that ends at exactly one open
            // fitting treats that fitting end as fixed.
            var openFittingEnds = GetOpenFittingEnds(document, componentIds);
            if (openFittingEnds.Count == 1)
            {
                fixedEnd = openFittingEnds[0];
                DiagnosticsLogger.Log($"CreateBend: run ends at fitting {fixedEnd.ElementId.Value}; treating that end as fixed.");
            }
        }
        // Zero terminals, three or more, or one terminal without exactly one open fitting all end
        // here.
        if (terminals.Count != 2 && fixedEnd is null)
        {
            error = "expected a run with two straight conduit ends, or one straight end and a fitting-terminated end.";
            return BendOutcome.Failed;
        }

        // With a fixed end, terminals[0] is the only free straight end, and end B counts as zero
        // length.
        var endLengthA = GetConduitLength(document, terminals[0]);
        var endLengthB = fixedEnd is null ? GetConduitLength(document, terminals[1]) : 0.0;
        if (endLengthA <= 0 || (fixedEnd is null && endLengthB <= 0))
        {
            error = "unable to measure the end conduit lengths.";
            return BendOutcome.Failed;
        }

        // Whatever is not a straight end counts as the elbow path. For example, overall 12 ft with
        // ends 1 and 4 gives 7 ft of elbow, leaving 3 ft of a 10 ft max for the kept ends.
        var elbowPath = Math.Max(0.0, originalLength - endLengthA - endLengthB);
        var availableForHalves = maxFeet - elbowPath;

        var endB = fixedEnd is null ? $"{endLengthB.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}'" : "fitting";
        DiagnosticsLogger.Log($"CreateBend: overall={originalLength:0.###}', ends={endLengthA:0.###}'/{endB}, elbowPath={elbowPath:0.###}', available={availableForHalves:0.###}', max={maxFeet:0.###}'");

        if (availableForHalves < (fixedEnd is null ? 0.2 : MinimumConduitLengthFeet)) // Not enough room for two valid straight halves (at least 0.1 ft each)
        {
            DiagnosticsLogger.Log("CreateBend: elbow path exceeds max for a single bend; attempting multi-bend split.");
            return ProcessMultiBendSplit(document, componentIds, terminals, fixedEnd, maxFeet, minGapFeet, planConstraint, placedCouplings, createdBends, culpritIds, settings, out error, out bendsCreated);
        }

        // The keeps are planned in three passes so that allowance one end cannot use passes to the
        // other. With ends 1 and 4 and 3 ft available: A keeps its whole 1 ft, B is offered 2 and
        // keeps 2, and A is re-planned at 1, giving 1 + 7 + 2 = 10. A fixed end gives end A the
        // whole allowance.
        var keepA = fixedEnd is null
            ? PlanSingleBendKeep(endLengthA, availableForHalves / 2)
            : PlanSingleBendKeep(endLengthA, availableForHalves);
        var keepB = fixedEnd is null ? PlanSingleBendKeep(endLengthB, availableForHalves - keepA) : 0.0;
        keepA = fixedEnd is null
            ? PlanSingleBendKeep(endLengthA, availableForHalves - keepB)
            : PlanSingleBendKeep(endLengthA, availableForHalves);
        // A keep below the minimum conduit length means no valid single split exists.
        if (keepA < MinimumConduitLengthFeet || (fixedEnd is null && keepB < MinimumConduitLengthFeet))
        {
            DiagnosticsLogger.Log($"CreateBend: single-bend split infeasible: keeps={keepA:0.###}'/{keepB:0.###}', requiredKeep>={MinimumConduitLengthFeet:0.###}', " +
                               $"requiredRemainder>={0.5:0.###}', ends={endLengthA:0.###}'/{endLengthB:0.###}', available={availableForHalves:0.###}'");
            error = "the straight ends are too short to split for the max length.";
            return BendOutcome.Failed;
        }

        // Connections are captured before any cut and restored after regeneration in the same
        // transaction, so neighbours stay joined to the run.
        var originalConnections = CaptureConnections(document, componentIds);
        var created = new CreatedBend();
        created.ElementIds.AddRange(componentIds);
        PlacedCoupling? splitA = null;
        PlacedCoupling? splitB = null;

        var transaction = new Transaction(document, "Optimize Run");
        try
        {
            transaction.Start();

            // An end within tolerance of its keep is left whole and recorded as unsplit rather
            // than cut.
            if (endLengthA - keepA <= LengthToleranceFeet)
            {
                created.UnsplitTerminals.Add(terminals[0]);
            }
            else if (!TrySplitWithUnion(document, terminals[0], keepA, out splitA, out error))
            {
                // TrySplitWithUnion has already set the error; the rollback undoes any cut made to
                // end A.
                transaction.RollBack();
                return BendOutcome.Failed;
            }

            if (fixedEnd is null)
            {
                if (endLengthB - keepB <= LengthToleranceFeet)
                {
                    created.UnsplitTerminals.Add(terminals[1]);
                }
                else if (!TrySplitWithUnion(document, terminals[1], keepB, out splitB, out error))
                {
                    transaction.RollBack();
                    return BendOutcome.Failed;
                }
            }

            // Regenerating before the restore lets the split geometry settle before connections
            // are matched again.
            document.Regenerate();
            RestoreConnections(document, originalConnections);
            transaction.Commit();

            // The bend length is measured after the commit, over the component ids recorded in the
            // created bend.
            created.LengthFeet = ElongationService.CalculateAuditLengthFeet(document, created.ElementIds, settings, lengthService);
            createdBends.Add(created);
            // Each placed coupling is linked to this bend as Bend1 before it is handed to the
            // caller.
            foreach (var split in new[] { splitA, splitB })
            {
                if (split is not null)
                {
                    split.Bend1 = created;
                    placedCouplings.Add(split);
                }
            }
            bendsCreated = 1;
            return BendOutcome.Created;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    // A straight end within tolerance of the target is kept whole; otherwise the
    // keep is the target, capped so that at least 0.5 ft remains.
    private static double PlanSingleBendKeep(double lengthFeet, double targetFeet) =>
        lengthFeet <= targetFeet + LengthToleranceFeet ? lengthFeet : Math.Min(targetFeet, lengthFeet - 0.5);

    /// <summary>
    /// The start reserve is 0.6 ft unless the outer straight is shorter than that, in which case it
    /// is the straight plus 0.5. For example, 0.4 gives 0.9, while 0.6 gives 0.6.
    /// </summary>
    private static double StartTerminalReserveFeet(double outerLengthFeet)
        => outerLengthFeet < 0.6 ? outerLengthFeet + 0.5 : 0.6;

    // A fixed end needs no reserve.
    private static double EndTerminalReserveFeet(double outerLengthFeet, bool endIsFixed)
        => endIsFixed ? 0.0 : (outerLengthFeet < 0.6 ? outerLengthFeet : MinimumConduitLengthFeet);

    /// <summary>
    /// Returns null when the chain cannot be ordered or does not have the expected straight/fitting
    /// shape.
    /// </summary>
    private static MultiBendModel? BuildMultiBendModel(
        Document document,
        IReadOnlyCollection<ElementId> componentIds,
        TerminalConduitInfo startTerminal,
        TerminalConduitInfo endTerminal,
        bool endIsFixed,
        BendLengthService lengthService,
        BendIdSettings settings,
        bool logDetails)
    {
        var orderedIds = OrderChain(document, componentIds, startTerminal.ElementId, endTerminal.ElementId);
        if (orderedIds is null)
        {
            return null;
        }

        // With two free ends, the run is turned so it starts at the smaller X, breaking near-ties
        // by Y and then by Z. Either terminal order therefore yields the same model; for example,
        // start (5,0,0) and end (1,0,0) are swapped. A fixed end is never swapped, since it must
        // stay last.
        var direction = endTerminal.OuterConnectorOrigin - startTerminal.OuterConnectorOrigin;
        if (!endIsFixed
            && (direction.X < -0.001 || (Math.Abs(direction.X) <= LengthToleranceFeet
                && (direction.Y < -0.001 || (Math.Abs(direction.Y) <= LengthToleranceFeet && direction.Z < 0.0)))))
        {
            orderedIds.Reverse();
            (startTerminal, endTerminal) = (endTerminal, startTerminal);
        }

        if (logDetails)
        {
            DiagnosticsLogger.Log("CreateBend: run order = " + string.Join(
                " > ",
                orderedIds.Select(id => document.GetElement(id) is Conduit ? $"conduit {id.Value}" : $"fitting {id.Value}")));
        }

        var model = new MultiBendModel { StartTerminal = startTerminal, EndTerminal = endTerminal };
        // Consecutive conduits merge into one straight segment and consecutive fittings into one
        // fitting segment, so segments alternate.
        foreach (var id in orderedIds)
        {
            var isStraight = document.GetElement(id) is Conduit;
            if (model.Segments.Count == 0 || model.Segments[^1].IsStraight != isStraight)
            {
                model.Segments.Add(new ChainSegment { IsStraight = isStraight });
            }
            model.Segments[^1].ElementIds.Add(id);
        }

        // Free ends need straight, fitting, straight at least, with a straight at both ends. A
        // fixed end needs at least straight, fitting, and must end on a fitting segment.
        if (model.Segments.Count < (endIsFixed ? 2 : 3)
            || !model.Segments[0].IsStraight
            || model.Segments[^1].IsStraight == endIsFixed)
        {
            return null;
        }

        foreach (var segment in model.Segments)
        {
            // Straight segments sum their conduit lengths. Fitting segments use the overall
            // length, minus the elongation in inches divided by 12 when elongation is enabled.
            segment.LengthFeet = segment.IsStraight
                ? segment.ElementIds.Sum(id => GetConduitLengthFeet(document, id))
                : lengthService.CalculateOverallLengthFeet(document, segment.ElementIds);
            if (!segment.IsStraight && ElongationService.IsEnabled(settings))
            {
                segment.LengthFeet -= ElongationService.CalculateGroupElongationInches(document, segment.ElementIds, settings) / 12.0;
            }
        }
        // FixedCount counts the fitting segments, which are the parts that cannot be cut.
        model.FixedCount = model.Segments.Count(segment => !segment.IsStraight);
        var startDirection = GetTerminalDirection(document, startTerminal);
        // The signature joins the segment count, the fitting-segment count and the start
        // direction, with "?" when the direction is unknown. For example, five segments with two
        // bend groups start with "5|2|".
        model.SignatureKey = $"{model.Segments.Count}|{model.FixedCount}|{(startDirection is null ? "?" : DirectionKey(startDirection))}";
        return model;
    }

    /// <summary>
    /// Gives the unit vector pointing outward along the terminal, from its inner end toward the end
    /// nearest the outer connector. It is null unless the terminal is a conduit on a straight line,
    /// and on a tie p0 counts as the outer end.
    /// </summary>
    private static XYZ? GetTerminalDirection(Document document, TerminalConduitInfo terminal)
    {
        if (document.GetElement(terminal.ElementId) is not Conduit conduit
            || conduit.Location is not LocationCurve location
            || location.Curve is not Line line)
        {
            return null;
        }
        var p0 = line.GetEndPoint(0);
        var p1 = line.GetEndPoint(1);
        var outerIsP0 = p0.DistanceTo(terminal.OuterConnectorOrigin) <= p1.DistanceTo(terminal.OuterConnectorOrigin);
        return ((outerIsP0 ? p0 : p1) - (outerIsP0 ? p1 : p0)).Normalize();
    }

}
