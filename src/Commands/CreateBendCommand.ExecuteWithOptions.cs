/*
 * Runs the whole bend-creation pass for a picked selection and returns a summary of what changed.
 * The picked elements are grouped into runs, and each run is processed once under any shared
 * partition constraint. Runs still over the max then get one retry, unless a run with the same
 * membership already failed. Later passes trim forced over-max bends, align and section couplings,
 * merge boundary straights, align couplings across runs, slide couplings to grow under-max bends,
 * and trim again; the passes from cross-run alignment onward reuse one group analysis built right
 * after the merge. The run ends by coloring results, validating for information only, writing
 * parameter values, selecting elements of failed runs, logging a run summary with phase timings,
 * and returning the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// maxFeet and minGapFeet are the user tolerances, logged as "(user)" below. alignCouplings
    /// gates three passes: per-run coupling alignment, cross-run alignment and bend maximizing.
    /// colorBends gates the coloring transaction. The method opens its own transactions for
    /// coloring and for parameter writes, so the caller must not hold an open transaction around
    /// it. It also replaces the UI selection when any run fails.
    /// </summary>
    internal static OptimizeRunResult ExecuteWithOptions(
        UIDocument uiDocument,
        Document document,
        double maxFeet,
        double minGapFeet,
        bool alignCouplings,
        bool colorBends,
        IReadOnlyList<ElementId> pickedIds)
    {
        var stopwatch = Stopwatch.StartNew();
        // Each entry is the duration of one phase, not a running total. The final log line reports
        // the total separately.
        var phaseTimings = new List<(string Phase, long ElapsedMs)>();
        long phaseStartMs = 0;

        // Records the time since the previous mark and moves the mark forward. For example, marks
        // at 120 ms and then 450 ms record 120 and 330. The first phase, "partitions", therefore
        // includes the logging and settings load that come before it.
        void MarkPhase(string phase)
        {
            var nowMs = stopwatch.ElapsedMilliseconds;
            phaseTimings.Add((phase, nowMs - phaseStartMs));
            phaseStartMs = nowMs;
        }

        DiagnosticsLogger.Log(
            $"Environment: addin={typeof(CreateBendCommand).Assembly.GetName().Version}, " +
            $"revit={document.Application.VersionNumber} (build {document.Application.VersionBuild}), " +
            $"os={Environment.OSVersion.Version}, culture={CultureInfo.CurrentCulture.Name}");
        // All numbers use the invariant culture with up to three decimals, so the log reads the
        // same on any OS culture. For example, 1/48 prints as 0.021. The inline literals here are
        // only logged; nothing below reads them from this line.
        DiagnosticsLogger.Log(
            $"Tolerances: max={maxFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (user), " +
            $"minGap={minGapFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (user), " +
            $"minConduit={MinimumConduitLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"minSplitRemainder={MinimumSplitRemainderFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"lengthTolerance={LengthToleranceFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"oneEndMinRemainder={(1.0 / 48.0).ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"minPiece={0.25.ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"parallelTolerance={0.999.ToString("0.###", CultureInfo.InvariantCulture)} (internal), " +
            $"alignStationCluster={AlignBendsCommand.StationClusterToleranceFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"alignCollinear={AlignBendsCommand.CollinearToleranceFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"alignAnchorStation={AlignBendsCommand.AnchorStationToleranceFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"alignOutlierAdoption={AlignBendsCommand.OutlierAdoptionToleranceFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (internal), " +
            $"maximizeMinSlide={AlignBendsCommand.MaximizeMinimumSlideFeet.ToString("0.###", CultureInfo.InvariantCulture)}' (internal)");
        // These settings are loaded once and passed to every measurement, trim, color lookup and
        // parameter write below, so a change made during the run is not seen.
        var settings = BendIdSettingsStorage.Load(document);
        // Runs are identified by their position in this list, and that index is the key into
        // sharedPartitions.
        var runs = GroupPickedIntoComponents(document, pickedIds);
        DiagnosticsLogger.Log($"CreateBend: {runs.Count} run(s) picked for processing.");
        // Keyed by run index. A run with no entry gets a null constraint from TryGetValue further
        // down.
        var sharedPartitions = ComputeSharedPartitions(document, runs, maxFeet, minGapFeet, settings);
        // This set is filled before any bend is created, so it is a snapshot of the short conduit
        // straights that already existed. Post-validation marks any short straight missing from it
        // as "(new)".
        var createdRoundTripConnectorIds = new HashSet<ElementId>();
        // The expanded selection is also passed to ExpandWithinSelection in the retry pass, which
        // bounds how far retry groups can reach.
        var pickedIdSet = ExpandForColoring(document, pickedIds).ToHashSet();
        foreach (var elementId in pickedIdSet)
        {
            if (document.GetElement(elementId) is not Conduit conduit)
            {
                continue;
            }

            // Only conduits whose location is a straight line count. The 0.499 ft threshold
            // matches the later check, just under the 0.5 ft shown in the short-straight log. A
            // 0.4 ft straight is recorded here; a 0.5 ft one is not.
            if (conduit.Location is LocationCurve { Curve: Line segment } && segment.Length < 0.499)
            {
                createdRoundTripConnectorIds.Add(elementId);
            }
        }
        MarkPhase("partitions");

        int created = 0, skippedAlreadyCompliant = 0, skippedFailed = 0;
        var skipReasons = new List<string>();
        var placedCouplings = new List<PlacedCoupling>();
        var createdBends = new List<CreatedBend>();
        // The failure lists serve two purposes: the flat id list becomes the final UI selection,
        // and the per-run sets let the retry pass recognize a run whose membership has not
        // changed. Compliant runs are kept separately so they can be colored as compliant.
        var failedPlanPickedElementIds = new List<ElementId>();
        var failedPlanPickedSets = new List<HashSet<ElementId>>();
        var unprocessableRuns = new List<List<ElementId>>();

        for (var runIndex = 0; runIndex < runs.Count; runIndex++)
        {
            // A single run is labeled just "Bend"; with several runs the label is 1-based, for
            // example "Bend 2".
            var runLabel = runs.Count == 1 ? "Bend" : $"Bend {runIndex + 1}";
            // Created fresh for each run, so a failed run selects only its own deferred elements
            // and none from earlier runs.
            var deferredDeletes = new List<ElementId>();
            sharedPartitions.TryGetValue(runIndex, out var sharedConstraint);
            // placedCouplings and createdBends are shared across all runs, so they accumulate.
            // Every later pass works on the combined list.
            var outcome = ProcessBend(document, runs[runIndex], maxFeet, minGapFeet, sharedConstraint, placedCouplings, createdBends, deferredDeletes, settings, out var failureReason, out var bendsCreated);
            var failureCode = GetFailureCode(failureReason);
            DiagnosticsLogger.Log(outcome == BendOutcome.Failed
                ? $"CreateBend: {runLabel} skipped: {failureReason} [failureCode={failureCode}, result={GetResultState(failureCode)}]"
                : $"CreateBend: {runLabel}: {outcome} ({bendsCreated} bend(s))");
            // Created adds bendsCreated, because one run can yield several bends. AlreadyWithinMax
            // counts as one compliant run. Every other outcome is treated as a failure.
            switch (outcome)
            {
                case BendOutcome.Created:
                    created += bendsCreated;
                    break;
                case BendOutcome.AlreadyWithinMax:
                    skippedAlreadyCompliant++;
                    unprocessableRuns.Add(runs[runIndex]);
                    break;
                default:
                    skippedFailed++;
                    skipReasons.Add($"{runLabel}: {failureReason}");
                    // Prefers the elements ProcessBend put in deferredDeletes. If it left that
                    // list empty, the whole run's ids are selected for rework instead.
                    failedPlanPickedElementIds.AddRange(deferredDeletes.Count > 0 ? deferredDeletes : runs[runIndex]);
                    // A copy of the run's membership is stored, so later comparisons do not depend
                    // on the runs list.
                    failedPlanPickedSets.Add(runs[runIndex].ToHashSet());
                    LogComponentDiagnostics(document, runLabel, runs[runIndex], failureReason);
                    break;
            }
        }
        MarkPhase("creation");

        // Retry pass: rebuild the groups inside the selection and reprocess every one still over
        // the max; a run identical to one whose plan already failed is not retried.
        var retryAttemptedCount = 0;
        var retryRecoveredCount = 0;
        var retrySuppressedCount = 0;
        var retryFailedCount = 0;
        var recoveredElementIds = new HashSet<ElementId>();
        // Drops picked ids whose elements no longer exist after processing, so the group filter
        // below only tests live elements.
        var pickedSet = pickedIds.Where(id => document.GetElement(id) != null).ToHashSet();
        var retryLengthService = new BendLengthService();
        // Elements of bends created over the max are kept out of the retry. The forced-trim pass
        // below handles them instead of reprocessing them.
        var forcedOverMaxIds = createdBends
            .Where(bend => bend.IsForcedOverMax)
            .SelectMany(bend => bend.ElementIds)
            .ToHashSet();
            // A rebuilt group is retried only if it contains none of the forced over-max elements,
            // contains at least one surviving picked element, and has an audit length strictly
            // above maxFeet + LengthToleranceFeet. A group that measures exactly at that limit is
            // not retried.
            var retryRuns = new BendGroupService()
                .Build(document, ExpandWithinSelection(document, pickedSet, pickedIdSet)).Groups
                .Where(group => !group.ElementIds.Any(forcedOverMaxIds.Contains))
                .Where(group => AdjustBendLengthCommand.GroupContainsAnyPickedElement(group.ElementIds, pickedSet))
                .Where(group => ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, retryLengthService) > maxFeet + LengthToleranceFeet)
            .ToList();
        if (retryRuns.Count > 0)
        {
            DiagnosticsLogger.Log($"CreateBend: retry pass: {retryRuns.Count} over-length run(s) to consider.");
        }
        foreach (var retryRun in retryRuns)
        {
            var retrySet = retryRun.ElementIds.ToHashSet();
            // SetEquals ignores order, so the retry is suppressed only when the group has exactly
            // the same elements as a failed initial run. A group that gained or lost even one
            // element is attempted again.
            if (failedPlanPickedSets.Any(set => set.SetEquals(retrySet)))
            {
                retrySuppressedCount++;
                DiagnosticsLogger.Log(
                    "CreateBend: retry suppressed (no state change since the initial failure): ids=[" +
                    string.Join(", ", retryRun.ElementIds.Select(id => id.Value)) + "]");
                continue;
            }
            retryAttemptedCount++;
            var retryDeferred = new List<ElementId>();
            // Retry groups get a null shared constraint, because sharedPartitions is keyed by the
            // initial run index. Couplings and bends it creates join the same shared lists.
            var outcome = ProcessBend(document, retryRun.ElementIds, maxFeet, minGapFeet, null, placedCouplings, createdBends, retryDeferred, settings, out var failureReason, out var bendsCreated);
            // Only Created and Failed are counted here. An AlreadyWithinMax outcome on retry
            // leaves every retry counter unchanged.
            if (outcome == BendOutcome.Created)
            {
                created += bendsCreated;
                retryRecoveredCount++;
                foreach (var id in retryRun.ElementIds)
                {
                    recoveredElementIds.Add(id);
                }
                DiagnosticsLogger.Log($"CreateBend: retry pass created {bendsCreated} bend(s) from a missed run.");
            }
            else if (outcome == BendOutcome.Failed)
            {
                retryFailedCount++;
                var failureCode = GetFailureCode(failureReason);
                DiagnosticsLogger.Log($"CreateBend: retry pass skipped: {failureReason} [failureCode={failureCode}, result={GetResultState(failureCode)}]");
                LogComponentDiagnostics(document, "Retry group", retryRun.ElementIds, failureReason);
            }
        }
        // Elements of recovered groups are removed from the failure selection, so the user is not
        // pointed at runs the retry fixed.
        if (recoveredElementIds.Count > 0 && failedPlanPickedElementIds.Count > 0)
        {
            failedPlanPickedElementIds = failedPlanPickedElementIds.Where(id => !recoveredElementIds.Contains(id)).ToList();
        }
        MarkPhase("retry");

        // Forced over-max bends: re-measure each one's group and trim it back to the max where
        // its content allows.
        var forcedOverMaxTrimmedToMax = 0;
        // This list includes bends created during the retry pass, because ProcessBend appended
        // them to the same createdBends list.
        var forcedOverMaxBends = createdBends.Where(bend => bend.IsForcedOverMax).ToList();
        if (forcedOverMaxBends.Count > 0)
        {
            var forcedOverMaxElementIds = forcedOverMaxBends
                .SelectMany(bend => bend.ElementIds)
                .Where(id => document.GetElement(id) != null)
                .ToList();
            // Maps every element to its rebuilt group, so a bend can be matched to its current
            // group even after processing changed the group's shape.
            var forcedTrimGroupByElement = new Dictionary<ElementId, IReadOnlyCollection<ElementId>>();
            foreach (var group in new BendGroupService().Build(document, ExpandForColoring(document, forcedOverMaxElementIds)).Groups)
            {
                foreach (var id in group.ElementIds)
                {
                    forcedTrimGroupByElement[id] = group.ElementIds;
                }
            }
            foreach (var bend in forcedOverMaxBends)
            {
                // A bend uses the group of the first of its elements that appears in the map. If
                // none of its elements is in any rebuilt group, it is left as it is.
                var group = bend.ElementIds.Select(id => forcedTrimGroupByElement.TryGetValue(id, out var groupIds) ? groupIds : null)
                    .FirstOrDefault(resolved => resolved != null);
                if (group == null)
                {
                    continue;
                }
                // The call's return value is not used. Only the reported length decides whether
                // the bend counts as trimmed.
                AdjustBendLengthCommand.TryAdjustGroupToTarget(document, group, maxFeet, settings, out var trimmedLengthFeet);
                if (trimmedLengthFeet <= maxFeet + LengthToleranceFeet)
                {
                    // Clearing the flag means this bend is colored as a normal numbered bend. It
                    // is also dropped from the forced count and is no longer skipped in the
                    // validation over-max check.
                    bend.IsForcedOverMax = false;
                    bend.LengthFeet = trimmedLengthFeet;
                    forcedOverMaxTrimmedToMax++;
                    DiagnosticsLogger.Log(
                        $"CreateBend: forced over-max bend trimmed back to the max (final={trimmedLengthFeet:0.###}').");
                }
                else
                {
                    DiagnosticsLogger.Log(
                        $"CreateBend: forced over-max bend remains over the max (final={trimmedLengthFeet:0.###}'); its elbow content cannot fit.");
                }
            }
        }
        MarkPhase("overMaxTrim");

        var alignedCouplings = 0;
        var unalignedCouplings = 0;
        // Alignment needs at least two placed couplings. The tuple returns how many were moved and
        // how many were left in place.
        if (alignCouplings && placedCouplings.Count > 1)
        {
            DiagnosticsLogger.Log($"CreateBend: aligning {placedCouplings.Count} placed coupling(s)...");
            (alignedCouplings, unalignedCouplings) = AlignPlacedCouplings(document, placedCouplings, maxFeet, settings);
            DiagnosticsLogger.Log($"CreateBend: alignment done: {alignedCouplings} aligned, {unalignedCouplings} left in place.");
        }
        MarkPhase("alignment");

        var sectionCouplings = 0;
        // Sectioning only runs when some coupling was placed during creation or retry.
        if (placedCouplings.Count > 0)
        {
            DiagnosticsLogger.Log("CreateBend: sectioning long straights beyond the bends...");
            sectionCouplings = SectionLongStraights(document, placedCouplings, maxFeet, minGapFeet);
        }
        MarkPhase("sectioning");

        DiagnosticsLogger.Log("CreateBend: merging boundary straights between bends...");
        // The merge always runs and works from the original picked ids. The count it returns is
        // reported in the summary.
        var mergedBoundaryStraights = MergeStraightCommand.ExecuteAutoMerge(document, pickedIds, maxFeet);
        MarkPhase("merge");

        // The analysis is built after the merge, because the merge and earlier passes can delete
        // elements. Deleted ids are filtered out first. The same analysis object is then used by
        // cross-run alignment, maximizing, the final sweep, coloring, validation, parameter writes
        // and the summary rows, without being rebuilt.
        var analysisPickedSet = pickedIds.Where(id => document.GetElement(id) != null).ToHashSet();
        var selectionAnalysisIds = ExpandForColoring(document, analysisPickedSet);
        var analysis = new BendGroupService().Build(document, selectionAnalysisIds);

        var crossRunAlignedCouplings = 0;
        if (alignCouplings)
        {
            DiagnosticsLogger.Log("CreateBend: aligning couplings across runs...");
            // Only the first tuple item, the number of couplings moved, is kept.
            crossRunAlignedCouplings = AlignBendsCommand.AlignCouplingsAcrossRuns(
                document, pickedIds, maxFeet, selectionAnalysisIds, analysis.Groups).Item1;
            DiagnosticsLogger.Log($"CreateBend: cross-run alignment moved {crossRunAlignedCouplings} coupling(s).");
        }
        MarkPhase("crossRunAlignment");

        // Bend maximizing: slide each under-max run's couplings into its adjacent straight as
        // far as the straight allows, so the bend grows toward the maximum.
        var maximizedCouplings = 0;
        if (alignCouplings)
        {
            DiagnosticsLogger.Log("CreateBend: extending under-max bends into adjacent straights...");
            maximizedCouplings = AlignBendsCommand.MaximizeBendsIntoStraights(
                document, pickedIds, maxFeet, minGapFeet, selectionAnalysisIds, analysis.Groups);
            DiagnosticsLogger.Log($"CreateBend: bend-maximizing slid {maximizedCouplings} coupling(s).");
        }
        MarkPhase("maximize");

        // Final sweep: re-measure every run containing a newly created bend after the later
        // geometry passes and trim any run that now exceeds the max.
        var finalSweepTrimmedRuns = 0;
        var finalSweepStillOverMax = 0;
        // Gathers each surviving element of every created bend once, whether or not it was forced
        // over the max. These ids find the groups to re-measure.
        var createdBendIdsForSweep = createdBends
            .SelectMany(bend => bend.ElementIds)
            .Distinct()
            .Where(id => document.GetElement(id) != null)
            .ToList();
        if (createdBendIdsForSweep.Count > 0)
        {
            var createdBendIdSetForSweep = createdBendIdsForSweep.ToHashSet();
            var sweepLengthService = new BendLengthService();
            foreach (var group in analysis.Groups)
            {
                // Groups containing no element of a created bend are not measured, so runs that
                // were already compliant are never trimmed here.
                if (!group.ElementIds.Any(createdBendIdSetForSweep.Contains))
                {
                    continue;
                }
                var lengthFeet = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, sweepLengthService);
                // A run within maxFeet + LengthToleranceFeet is left untouched. Only runs pushed
                // over that limit by alignment, sectioning, merging or maximizing are trimmed.
                if (lengthFeet <= maxFeet + LengthToleranceFeet)
                {
                    continue;
                }
                // Success is judged by the reported length, as in the forced-trim pass. A run the
                // trim cannot bring within tolerance is only counted and logged.
                AdjustBendLengthCommand.TryAdjustGroupToTarget(document, group.ElementIds, maxFeet, settings, out var finalLengthFeet);
                if (finalLengthFeet <= maxFeet + LengthToleranceFeet)
                {
                    finalSweepTrimmedRuns++;
                    DiagnosticsLogger.Log($"CreateBend: final sweep trimmed a run from {lengthFeet:0.###}' back to {finalLengthFeet:0.###}'.");
                }
                else
                {
                    finalSweepStillOverMax++;
                    DiagnosticsLogger.Log($"CreateBend: final sweep: a run remains over the max ({finalLengthFeet:0.###}'); its content cannot fit.");
                }
            }
        }
        MarkPhase("finalOverMaxSweep");

        var coloredBends = 0;
        var compliantRunsColored = 0;
        if (colorBends)
        {
            // Coloring needs at least one created bend or one compliant run; otherwise no
            // transaction is opened.
            if (createdBends.Count > 0 || unprocessableRuns.Count > 0)
            {
                // Resolve each cached bend to its group in the current analysis; each group is
                // colored once.
                var groupByElement = new Dictionary<ElementId, IReadOnlyCollection<ElementId>>();
                foreach (var result in analysis.Groups)
                {
                    foreach (var id in result.ElementIds)
                    {
                        groupByElement[id] = result.ElementIds;
                    }
                }
                // Each group is claimed by the Value of its first element id. The first bend or
                // run that resolves to a group gets it; any later one resolving to the same group
                // gets null and is skipped, so the group is colored once.
                var claimedGroupKeys = new HashSet<long>();
                IReadOnlyCollection<ElementId>? ResolveFresh(IEnumerable<ElementId> cachedIds)
                {
                    // Uses the first cached id whose element still exists. Ids deleted by later
                    // passes are skipped, and if all are gone the bend is not colored.
                    var resolved = cachedIds.FirstOrDefault(id => document.GetElement(id) != null);
                    return resolved != null
                           && groupByElement.TryGetValue(resolved, out var freshGroup)
                           && claimedGroupKeys.Add(freshGroup.First().Value)
                        ? freshGroup
                        : null;
                }
                var colorAssignments = new List<BendColorAssignment>();
                var exceedingIds = new List<ElementId>();
                foreach (var bend in createdBends)
                {
                    var bendGroup = ResolveFresh(bend.ElementIds);
                    if (bendGroup == null)
                    {
                        continue;
                    }
                    // Bends still forced over the max go into the exceeding color and take no
                    // sequence number.
                    if (bend.IsForcedOverMax)
                    {
                        exceedingIds.AddRange(bendGroup);
                        continue;
                    }
                    // Sequence numbers run 1, 2, 3 over the normal bends that resolved. Skipped or
                    // exceeding bends leave no gaps in the numbering.
                    colorAssignments.Add(new BendColorAssignment
                    {
                        SequenceNumber = colorAssignments.Count + 1,
                        ElementIds = bendGroup.ToList()
                    });
                }
                var noBendIds = new List<ElementId>();
                // Compliant runs resolve through the same claim set after all bends. A compliant
                // run whose group a bend already claimed is therefore not colored as compliant.
                foreach (var passedRun in unprocessableRuns)
                {
                    var passedGroup = ResolveFresh(passedRun);
                    if (passedGroup != null)
                    {
                        noBendIds.AddRange(passedGroup);
                        compliantRunsColored++;
                    }
                }
                if (colorAssignments.Count > 0 || noBendIds.Count > 0 || exceedingIds.Count > 0)
                {
                    using (var coloring = new Transaction(document, "Color Bend Elements"))
                    {
                        coloring.Start();
                        var coloringService = new BendColoringService();
                        // The numbered bend colors are applied first. The compliant and exceeding
                        // colors are applied after them in the same transaction.
                        coloringService.ApplyToView(document.ActiveView, colorAssignments, null);
                        if (noBendIds.Count > 0)
                        {
                            coloringService.ApplyColorToView(document.ActiveView, noBendIds, BendColoringService.CompliantColor);
                        }
                        if (exceedingIds.Count > 0)
                        {
                            // The stored exceeding color falls back to pure red (255, 0, 0) when
                            // the setting cannot be parsed.
                            var exceedingColor = BendIdSettings.ParseStoredColor(settings.ExceedingMaxColor, System.Drawing.Color.FromArgb(255, 0, 0));
                            coloringService.ApplyColorToView(document.ActiveView, exceedingIds, new Color(exceedingColor.R, exceedingColor.G, exceedingColor.B));
                        }
                        coloring.Commit();
                        // Counts the numbered assignments plus, when any exceeding ids were
                        // colored, every bend still flagged over the max in createdBends,
                        // including flagged bends that did not resolve to a group.
                        coloredBends = colorAssignments.Count + (exceedingIds.Count > 0 ? createdBends.Count(bend => bend.IsForcedOverMax) : 0);
                    }
                }
            }
        }
        MarkPhase("coloring");

        // Post-validation (informational): re-measure every group and check for runs still
        // over the max, open coupling connectors, and short straights. Never fails the run.
        var validationRemainingOverMax = 0;
        var validationOpenConnectorCount = 0;
        var validationShortStraightCount = 0;
        var validationNewShortStraightCount = 0;
        var minimumStraightFeet = double.MaxValue;
        var validationShortStraightItems = new List<string>();
        var elongationEnabled = ElongationService.IsEnabled(settings);
        var measureLengthService = new BendLengthService();
        // Cache keyed by group instance. Validation, the parameter writes and the summary rows all
        // call EffectiveMeasurement, so each group is measured only once.
        var measurementByGroup = new Dictionary<Core.BendGroup, (double LengthFeet, double ElongationFeet)>();

        (double lengthFeet, double elongationFeet) EffectiveMeasurement(Core.BendGroup group)
        {
            if (measurementByGroup.TryGetValue(group, out var cached))
            {
                return cached;
            }
            var lengthFeet = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, measureLengthService);
            // The elongation value is zero when elongation is disabled, so it adds nothing in the
            // stock-length check below.
            var elongationFeet = elongationEnabled
                ? ElongationService.CalculateGroupElongationInches(document, group.ElementIds, settings)
                : 0.0;
            measurementByGroup[group] = (lengthFeet, elongationFeet);
            return (lengthFeet, elongationFeet);
        }

        // An exception here stops the remaining checks but keeps the counts gathered so far. It is
        // only logged and never fails the run.
        try
        {
            // Holds the elements of bends still flagged over the max after the trim passes. Their
            // groups are left out of the over-max count because they are reported as forced bends
            // instead.
            var recentlyCreatedBendIds = createdBends
                .Where(bend => bend.IsForcedOverMax)
                .SelectMany(bend => bend.ElementIds)
                .ToHashSet();
            foreach (var group in analysis.Groups)
            {
                if (group.ElementIds.Any(recentlyCreatedBendIds.Contains))
                {
                    continue;
                }
                var measurement = EffectiveMeasurement(group);
                // The check compares the stock length, built from the measured length and the
                // elongation, against the max. A group can therefore count as over the max even
                // when its plain length fits.
                if (ElongationService.ToStockLengthFeet(measurement.lengthFeet, measurement.elongationFeet) > maxFeet + LengthToleranceFeet)
                {
                    validationRemainingOverMax++;
                }
            }
            // Every straight conduit in the analyzed selection updates the minimum. Only straights
            // under 0.499 ft are counted as short.
            foreach (var elementId in selectionAnalysisIds)
            {
                if (document.GetElement(elementId) is not Conduit { Location: LocationCurve { Curve: Line line } })
                {
                    continue;
                }
                minimumStraightFeet = Math.Min(minimumStraightFeet, line.Length);
                if (line.Length < 0.499)
                {
                    validationShortStraightCount++;
                    // A short straight counts as new only if it was not in the snapshot taken
                    // before processing. Short straights that already existed still raise the
                    // total count.
                    var isNew = !createdRoundTripConnectorIds.Contains(elementId);
                    if (isNew)
                    {
                        validationNewShortStraightCount++;
                    }
                    // Each item reads as "id:length'", with "(new)" appended for new short
                    // straights.
                    validationShortStraightItems.Add($"{elementId.Value}:{line.Length.ToString("0.###", CultureInfo.InvariantCulture)}'{(isNew ? "(new)" : "")}");
                }
            }
            // A coupling counts once if any of its connectors is unconnected, however many are
            // open. Couplings deleted by later passes are skipped.
            foreach (var coupling in placedCouplings)
            {
                if (document.GetElement(coupling.UnionId) is not FamilyInstance placed)
                {
                    continue;
                }
                if (GetConnectors(placed) is { } connectors &&
                    connectors.Cast<Connector>().Any(connector => !connector.IsConnected))
                {
                    validationOpenConnectorCount++;
                }
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Log($"CreateBend: post-validation could not complete: {exception.Message}");
        }
        MarkPhase("validation");
        // The checks are taken in order: any open coupling connector gives "Failed", otherwise any
        // over-max run or any short straight (pre-existing ones included) gives
        // "PassedWithWarnings", and otherwise the status is "Passed".
        var validationStatus = validationOpenConnectorCount > 0
            ? "Failed"
            : validationRemainingOverMax > 0 || validationShortStraightCount > 0
                ? "PassedWithWarnings"
                : "Passed";
        // If no straight conduit was found, the minimum stays at double.MaxValue and is printed as
        // "n/a".
        DiagnosticsLogger.Log(
            $"POST_VALIDATION\n" +
            $"validationStatus={validationStatus}\n" +
            $"remainingOverMaxRuns={validationRemainingOverMax}\n" +
            $"openCouplingConnectors={validationOpenConnectorCount}\n" +
            $"straightsUnderMinRemainder={validationShortStraightCount}\n" +
            $"newShortStraightsThisRun={validationNewShortStraightCount}\n" +
            $"minimumStraightFt={(minimumStraightFeet == double.MaxValue ? "n/a" : minimumStraightFeet.ToString("0.###", CultureInfo.InvariantCulture))}");
        if (validationShortStraightItems.Count > 0)
        {
            // Only the first 40 short straights are listed. For example, 55 items print 40 and
            // then " (+15 more)".
            var more = validationShortStraightItems.Count > 40
                ? $" (+{validationShortStraightItems.Count - 40} more)"
                : string.Empty;
            DiagnosticsLogger.Log($"CreateBend: straights under {0.5.ToString("0.###", CultureInfo.InvariantCulture)}': [{string.Join(", ", validationShortStraightItems.Take(40))}]{more}");
        }

        // Write the elongation value and the measured length to every analyzed group in one
        // transaction; a failure only leaves a diagnostics trace.
        string? elongationNotice = null;
        var elongationWrittenCount = 0;
        // Length writing needs the setting turned on and a parameter name that is not blank.
        var writeLengthEnabled = settings.WriteLengthEnabled && !string.IsNullOrWhiteSpace(settings.WriteLengthParameterName);
        if (elongationEnabled || writeLengthEnabled)
        {
            try
            {
                // Straight-only groups are written as well as bend groups, so every analyzed group
                // gets both values.
                var writeGroups = analysis.Groups.Concat(analysis.StraightOnlyGroups).ToList();
                var elongationValues = writeGroups
                    .Select(group => (group.ElementIds, EffectiveMeasurement(group).elongationFeet))
                    .ToList();
                // Both writes share one transaction. If an exception escapes before Commit,
                // disposing the started transaction rolls back both writes, and the catch only
                // logs the failure.
                using (var writing = new Transaction(document, "Write Bend Values"))
                {
                    writing.Start();
                    if (elongationEnabled)
                    {
                        var skippedCount = ElongationService.WriteElongationToElements(document, elongationValues, settings.ElongationParameterName);
                        // The written count is the total number of groups minus the number the
                        // write call reports as skipped.
                        elongationWrittenCount = elongationValues.Count - skippedCount;
                        elongationNotice = ElongationService.BuildSkippedNotice(skippedCount, settings.ElongationParameterName);
                        DiagnosticsLogger.Log($"CreateBend: elongation written for {elongationWrittenCount} group(s), skipped {skippedCount} (parameter '{settings.ElongationParameterName}').");
                    }
                    if (writeLengthEnabled)
                    {
                        var lengthValues = writeGroups
                            .Select(group => (group.ElementIds, EffectiveMeasurement(group).lengthFeet))
                            .ToList();
                        PostEditLengthCheck.WriteLengthToElements(document, lengthValues, settings.WriteLengthParameterName);
                        DiagnosticsLogger.Log($"CreateBend: lengths written for {lengthValues.Count} group(s) (parameter '{settings.WriteLengthParameterName}').");
                    }
                    writing.Commit();
                }
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Log($"CreateBend: parameter write could not complete: {exception.Message}");
            }
        }

        // Each line below is appended only when its count is nonzero. The one exception is the
        // aligned-couplings line, which appears whenever alignment was requested, even with a
        // count of zero.
        var summary = $"Created {created} bend(s) at or below {maxFeet.ToString("0.###", CultureInfo.InvariantCulture)}'.";
        if (retryRecoveredCount > 0)
        {
            summary += $"\nRuns recovered on a second pass: {retryRecoveredCount}";
        }
        if (skippedAlreadyCompliant > 0)
        {
            summary += $"\nAlready within max length (no unions added): {skippedAlreadyCompliant}";
        }
        if (alignCouplings)
        {
            summary += $"\nAligned couplings: {alignedCouplings}";
            if (unalignedCouplings > 0)
            {
                summary += $"\nCouplings left in place (aligning would exceed the max length or shorten a conduit too far): {unalignedCouplings}";
            }
        }
        if (sectionCouplings > 0)
        {
            summary += $"\nCouplings added to section straights beyond the bends: {sectionCouplings}";
        }
        if (mergedBoundaryStraights > 0)
        {
            summary += $"\nBoundary straights merged into the adjacent bends: {mergedBoundaryStraights}";
        }
        if (crossRunAlignedCouplings > 0)
        {
            summary += $"\nCouplings pulled onto shared planes across the runs: {crossRunAlignedCouplings}";
        }
        if (coloredBends > 0)
        {
            summary += $"\nColored bends: {coloredBends}";
        }
        if (compliantRunsColored > 0)
        {
            summary += $"\nRuns already within max colored teal: {compliantRunsColored}";
        }
        if (forcedOverMaxTrimmedToMax > 0)
        {
            summary += $"\nOver-length bends trimmed back to the max after creation: {forcedOverMaxTrimmedToMax}";
        }
        if (maximizedCouplings > 0)
        {
            summary += $"\nCouplings slid into adjacent straights so under-max bends grow toward the max: {maximizedCouplings}";
        }
        if (finalSweepTrimmedRuns > 0)
        {
            summary += $"\nRuns nudged over the max by later passes and trimmed back at the final check: {finalSweepTrimmedRuns}";
        }
        // Counted after both trim passes, so bends the forced-trim pass brought back within the
        // max are no longer included.
        var forcedOverMaxCount = createdBends.Count(bend => bend.IsForcedOverMax);
        if (forcedOverMaxCount > 0)
        {
            summary += $"\nBends created OVER the max length (their elbow content cannot fit; colored as exceeding): {forcedOverMaxCount}";
        }
        if (elongationWrittenCount > 0)
        {
            summary += $"\nElongation values written: {elongationWrittenCount}";
        }
        if (elongationNotice != null)
        {
            summary += $"\n\n{elongationNotice}";
        }
        if (skipReasons.Count > 0)
        {
            summary += $"\n\nSkipped:\n{string.Join("\n", skipReasons)}";
            summary += "\n\nThe elements involved in the skipped bends will be selected.";
        }

        if (failedPlanPickedElementIds.Count > 0)
        {
            // Leave the elements involved in skipped bends selected for direct rework.
            try
            {
                // Deleted and duplicate ids are removed first. If setting the selection throws,
                // the exception is swallowed.
                uiDocument.Selection.SetElementIds(failedPlanPickedElementIds
                    .Where(id => document.GetElement(id) != null)
                    .Distinct()
                    .ToList());
            }
            catch
            {
                // The summary still lists the skip reasons.
            }
        }

        // Written as one key=value line per counter, so the log can be parsed line by line.
        DiagnosticsLogger.Log(
            "RUN_SUMMARY\n" +
            $"pickedElements={pickedIds.Count}\n" +
            $"candidateRuns={runs.Count}\n" +
            $"createdBends={created}\n" +
            $"alreadyCompliantRuns={skippedAlreadyCompliant}\n" +
            $"initialSkippedRuns={skippedFailed}\n" +
            $"retryAttempted={retryAttemptedCount}\n" +
            $"retryRecoveredRuns={retryRecoveredCount}\n" +
            $"retryFailedRuns={retryFailedCount}\n" +
            $"retrySuppressedRuns={retrySuppressedCount}\n" +
            $"couplingsPlaced={placedCouplings.Count}\n" +
            $"alignedCouplings={alignedCouplings}\n" +
            $"unalignedCouplings={unalignedCouplings}\n" +
            $"sectionCouplings={sectionCouplings}\n" +
            $"mergedBoundaryStraights={mergedBoundaryStraights}\n" +
            $"crossRunAlignedCouplings={crossRunAlignedCouplings}\n" +
            $"maximizedCouplings={maximizedCouplings}\n" +
            $"coloredBends={coloredBends}\n" +
            $"compliantRunsColored={compliantRunsColored}\n" +
            $"forcedOverMaxBends={forcedOverMaxCount}\n" +
            $"forcedOverMaxTrimmedToMax={forcedOverMaxTrimmedToMax}\n" +
            $"finalSweepTrims={finalSweepTrimmedRuns}\n" +
            $"finalSweepStillOverMax={finalSweepStillOverMax}\n" +
            $"remainingOverMaxRuns={validationRemainingOverMax}\n" +
            $"newShortStraightsThisRun={validationNewShortStraightCount}\n" +
            $"validationStatus={validationStatus}\n" +
            $"phaseTimingsMs={string.Join(", ", phaseTimings.Select(timing => $"{timing.Phase}={timing.ElapsedMs}"))}\n" +
            $"totalDurationMs={stopwatch.ElapsedMilliseconds}");
        // Newlines become " | ", so the summary fits on a single log line.
        DiagnosticsLogger.Log($"CreateBend: summary: {summary.Replace("\n", " | ")}");
        // Passing EffectiveMeasurement lets the row builder reuse the measurements already cached
        // for validation and parameter writes.
        var (summaryRows, runSummaryRows) = BuildSummaryRows(document, analysis, selectionAnalysisIds, EffectiveMeasurement, maxFeet, settings.EffectiveRunIdParameterName);
        if (summaryRows.Count > 0)
        {
            DiagnosticsLogger.Log("SUMMARY_TABLE\n" + string.Join("\n", summaryRows.Select(FormatSummaryRow)));
        }
        if (runSummaryRows.Count > 0)
        {
            DiagnosticsLogger.Log("SUMMARY_TABLE_RUNS\n" + string.Join("\n", runSummaryRows.Select(row => $"run='{row.RunId}' {FormatSummaryRow(row)}")));
        }
        DiagnosticsLogger.Log($"=== Optimize Run Finished ({stopwatch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)}s) ===");
        // Failures carries the same skip reasons listed in the summary text. ProcessingTime is
        // read at the moment the result is built.
        return new OptimizeRunResult
        {
            SummaryText = summary,
            Rows = summaryRows,
            RunRows = runSummaryRows,
            Failures = skipReasons,
            ProcessingTime = stopwatch.Elapsed,
        };
    }
}
