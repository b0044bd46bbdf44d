/*
 * Runs the full bend-splitting pipeline over the picked conduit elements and returns the panel's
 * summary text and rows. The picked elements are split into connected runs, and each run goes
 * through ProcessBend; failed runs are then retried, and forced over-max bends are trimmed back.
 * After that the couplings are aligned, sectioned, merged and slid, every created bend is checked
 * once more against the max, and the results are colored, validated, written to parameters and
 * reported. Two lists are shared across all of these passes: placedUnions (the couplings) and
 * createdBends (the bends). The group list networkGroupResult is built once, after the merge.
 * Cross-run alignment, bend-maximizing, the final sweep, coloring, validation, the parameter
 * writes and the summary rows all read that same list. Group lengths for validation, the parameter
 * writes and the summary rows come from one measurement cache, which is first filled during
 * validation, after every editing pass has run.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands
{
    internal sealed partial class CreateBendCommand : IExternalCommand
    {

        /// <summary>
        /// The application-side entry point for the Optimize Run: the same pipeline as the command, without a dialog,
        /// using the panel's values and options instead. Must be invoked in an external-event execution context
        /// (it opens its own transactions).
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
            // Times the whole run. Each phase's duration is taken as a difference between two
            // readings of this one stopwatch.
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Holds one (phase, milliseconds) entry per MarkPhase call, in call order. The list is
            // written out as phaseTimingsMs in the RUN_SUMMARY log.
            List<(string Phase, long Ms)> phaseTimings = new List<(string Phase, long Ms)>();

            // Elapsed time at the end of the previous phase. It starts at 0, so the first phase,
            // "partitions", also includes the logging, the settings load and the run grouping that
            // come before it.
            long phaseStartMs = 0;
            // Records the time since the last mark, then moves the mark forward. For example, if
            // "partitions" ends at 120 ms and "creation" ends at 900 ms, creation is recorded as
            // 780.
            void MarkPhase(string phase)
            {
                phaseTimings.Add((phase, stopwatch.ElapsedMilliseconds - phaseStartMs));
                phaseStartMs = stopwatch.ElapsedMilliseconds;
            }

            // Logs the add-in assembly version, the Revit version and build, the OS version and
            // the current culture, so that a log can be matched to the environment that produced
            // it.
            DiagnosticsLogger.Log(
                $"Environment: addin={typeof(CreateBendCommand).Assembly.GetName().Version}, " +
                $"revit={document.Application.VersionNumber} (build {document.Application.VersionBuild}), " +
                $"os={System.Environment.OSVersion.Version}, culture={System.Globalization.CultureInfo.CurrentCulture.Name}");
            // Formats every value with the invariant culture and "0.###", so the decimal point
            // stays a dot in any culture and values round to three places. For example, 0.010416…
            // is logged as 0.01. The internal values are restated here as literals.
            DiagnosticsLogger.Log(
                $"Tolerances: max={maxFeet.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (user), " +
                $"minGap={minGapFeet.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (user), " +
                $"minConduit={MinimumConduitLengthFeet.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"minSplitRemainder={0.5.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"lengthTolerance={LengthToleranceFeet.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"oneEndMinRemainder={0.020833333333333332.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"minPiece={0.25.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"parallelTolerance={0.999.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} (internal), " +
                $"alignStationCluster={0.5.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"alignCollinear={MinimumConduitLengthFeet.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"alignAnchorStation={0.01.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"alignOutlierAdoption={3d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal), " +
                $"maximizeMinSlide={0.010416666666666666.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}' (internal)");
            // Loaded once. The same settings instance goes to every pass, and the parameter names,
            // the exceeding color and the run-id parameter name are all read from it further down.
            BendIdSettings settings = BendIdSettingsStorage.Load(document);

            // Each connected run the user picked is processed on its own.
            List<List<ElementId>> componentSelections = GroupPickedIntoComponents(document, pickedIds);
            DiagnosticsLogger.Log($"CreateBend: {componentSelections.Count} run(s) picked for processing.");

            // Partitions shared between runs are planned up front so each run is split consistently.
            Dictionary<int, MultiBendPlanConstraint> plannedCouplingConstraintByComponent =
                ComputeSharedPartitions(document, componentSelections, maxFeet, minGapFeet, settings);

            // Straights already shorter than half a foot before any edit, so validation can tell the new short
            // straights from the existing ones.
            HashSet<ElementId> alreadyShortStraights = new HashSet<ElementId>();
            // The picked ids expanded with ExpandForColoring. This set is scanned for short
            // straights now, and the retry pass later uses it as the bound for its own expansion.
            HashSet<ElementId> runElementIds = new HashSet<ElementId>(ExpandForColoring(document, pickedIds));
            foreach (ElementId elementId in runElementIds)
            {
                // Only straight conduits, meaning those whose location curve is a Line, are
                // measured. The 0.499 threshold matches the one in post-write validation, so the
                // before and after counts follow one rule. A straight of 0.4995 ft is not counted.
                if (document.GetElement(elementId) is Conduit conduit
                    && conduit.Location is LocationCurve locationCurve
                    && locationCurve.Curve is Line line
                    && line.Length < 0.499)
                {
                    alreadyShortStraights.Add(elementId);
                }
            }
            // Closes the first phase, which covers everything since the stopwatch started.
            MarkPhase("partitions");

            // Every run is processed even when an earlier one failed; failures are collected for the summary.
            int created = 0;
            // Counts runs, whereas created counts bends by summing bendsCreated.
            int alreadyCompliant = 0;
            // Counts first-attempt failures only. The retry pass never lowers this number, and it
            // is logged as initialSkippedRuns.
            int skipped = 0;
            // Holds "label: reason" lines. They are shown under "Skipped" in the summary and
            // returned as Failures.
            List<string> failures = new List<string>();
            // Every call to ProcessBend appends the couplings it places here, including calls from
            // the retry pass. Alignment, sectioning and the open-connector check all read this
            // list.
            List<PlacedCoupling> placedUnions = new List<PlacedCoupling>();
            // Every bend ProcessBend creates is appended here. Its IsForcedOverMax flag controls
            // retry exclusion, the over-max trim, the coloring branch and the summary count.
            List<CreatedBend> createdBends = new List<CreatedBend>();
            // Elements of runs that failed, selected in the UI at the end so the user can find
            // them.
            List<ElementId> affectedIds = new List<ElementId>();

            // The element sets of every failed run, so the retry pass can skip a group whose set has not changed.
            List<HashSet<ElementId>> failedRunElementSets = new List<HashSet<ElementId>>();
            // Runs already within the max: reported and colored as compliant.
            List<List<ElementId>> alreadyCompliantComponentIds = new List<List<ElementId>>();

            // Runs are processed in order, and each run sees the couplings and bends that earlier
            // runs added to the shared lists.
            for (int componentIndex = 0; componentIndex < componentSelections.Count; componentIndex++)
            {
                // With one run the label is just "Bend". With several runs it is 1-based, so the
                // third run is "Bend 3".
                string runLabel = componentSelections.Count == 1 ? "Bend" : $"Bend {componentIndex + 1}";
                // A fresh list for each run. If ProcessBend reports nothing in it for a failed
                // run, the run's whole selection is used for the final selection instead.
                var componentAffected = new List<ElementId>();
                MultiBendPlanConstraint plannedCouplingConstraint;
                // Leaves plannedCouplingConstraint null when no shared partition was planned for
                // this index.
                plannedCouplingConstraintByComponent.TryGetValue(componentIndex, out plannedCouplingConstraint);
                // Returns the outcome and appends to placedUnions, createdBends and
                // componentAffected. It also reports the failure reason and the number of bends
                // made through its out parameters.
                BendOutcome outcome = ProcessBend(
                    document,
                    componentSelections[componentIndex],
                    maxFeet,
                    minGapFeet,
                    plannedCouplingConstraint,
                    placedUnions,
                    createdBends,
                    componentAffected,
                    settings,
                    out string failureReason,
                    out int bendsCreated);

                // Derived from the reason text for every outcome, but only logged when the outcome
                // is Failed.
                string componentFailureCode = GetFailureCode(failureReason);
                DiagnosticsLogger.Log(
                    outcome == BendOutcome.Failed
                        ? $"CreateBend: {runLabel} skipped: {failureReason} [failureCode={componentFailureCode}, result={GetResultState(componentFailureCode)}]"
                        : $"CreateBend: {runLabel}: {outcome} ({bendsCreated} bend(s))");

                // Any outcome other than Created or AlreadyWithinMax falls through to default and
                // is counted as a skipped run.
                switch (outcome)
                {
                    case BendOutcome.Created:
                        created += bendsCreated;
                        break;

                    case BendOutcome.AlreadyWithinMax:
                        alreadyCompliant++;
                        alreadyCompliantComponentIds.Add(componentSelections[componentIndex]);
                        break;

                    default:
                        skipped++;
                        failures.Add($"{runLabel}: {failureReason}");
                        // Prefers the narrower set ProcessBend reported. The run's full selection
                        // is the fallback.
                        affectedIds.AddRange(componentAffected.Count > 0 ? componentAffected : componentSelections[componentIndex]);
                        // Stored as a set so the retry pass can compare it regardless of element
                        // order.
                        failedRunElementSets.Add(componentSelections[componentIndex].ToHashSet());
                        LogComponentDiagnostics(document, runLabel, componentSelections[componentIndex], failureReason);
                        break;
                }
            }
            // Covers the first-pass loop across all runs.
            MarkPhase("creation");

            // ### Post-creation retry pass.
            // A run whose first attempt failed may succeed now that other runs have changed the geometry. A group whose
            // element set equals that of a failed run would fail the same way, so it is skipped.
            int retryAttempted = 0;
            // Counts retry groups that were actually sent to ProcessBend. Suppressed groups are
            // counted separately.
            int retryRecovered = 0;
            // Counts retry attempts that came back Failed.
            int retryFailed = 0;
            // Counts groups skipped because their element set equals that of a failed first-pass
            // run.
            int retrySuppressed = 0;
            // Elements of the runs the retry pass turned into bends.
            HashSet<ElementId> recoveredElementIds = new HashSet<ElementId>();

            {
                // Invalid ids are removed by comparing their Value with InvalidElementId.
                HashSet<ElementId> pickedSet = pickedIds.Where(id => id.Value != ElementId.InvalidElementId.Value).ToHashSet();

                // Bends forced over the max are left out of the retry.
                HashSet<ElementId> forcedOverMaxIds = createdBends
                    .Where(bend => bend.IsForcedOverMax)
                    .SelectMany(bend => bend.ElementIds)
                    .ToHashSet();

                // One length service is shared by every shared-plane check in the filter below.
                BendLengthService retryLengthService = new BendLengthService();
                // Rebuilds groups from the geometry as it stands after the first pass. Three
                // filters apply: groups touching a forced-over-max bend are dropped, groups
                // without a bend are dropped, and groups whose expansion forms any shared-plane
                // group are dropped. ToList runs all of this before the loop, so retries that edit
                // the document do not rebuild the list.
                List<BendGroup> retryRunGroups = new BendGroupService()
                    .Build(document, ExpandWithinSelection(document, pickedSet, runElementIds))
                    .Groups
                    .Where(group => !forcedOverMaxIds.Overlaps(group.ElementIds))
                    .Where(group => group.BendCount > 0)
                    .Where(group => new UnionPlaneService().FindSharedPlaneGroups(document, ExpandForColoring(document, group.ElementIds), retryLengthService).Count == 0)
                    .ToList();
                // Logs the candidate count only when there is at least one.
                if (retryRunGroups.Count > 0)
                {
                    DiagnosticsLogger.Log($"CreateBend: retry pass: {retryRunGroups.Count} over-length run(s) to consider.");
                }

                foreach (BendGroup retryGroup in retryRunGroups)
                {
                    // Compared by set equality against each stored failed set, so order and
                    // duplicates do not matter.
                    HashSet<ElementId> retrySet = retryGroup.ElementIds.ToHashSet();

                    // An identical element set matches regardless of its order, so set equality is enough.
                    if (failedRunElementSets.Any(set => set.SetEquals(retrySet)))
                    {
                        // The same elements would meet the same failure, so this group is not
                        // processed again.
                        retrySuppressed++;
                        DiagnosticsLogger.Log($"CreateBend: retry suppressed (no state change since the initial failure): ids=[{string.Join(", ", retryGroup.ElementIds.Select(id => id.Value))}]");
                        continue;
                    }

                    // Counted before processing, so this counter includes attempts that end in any
                    // outcome.
                    retryAttempted++;
                    List<ElementId> retryAffected = new List<ElementId>();
                    // Passes a null constraint, so retries are not tied to the shared partition
                    // plan. The shared lists mean that couplings and bends from a retry are later
                    // aligned, trimmed, colored and validated like first-pass ones.
                    BendOutcome retryOutcome = ProcessBend(
                        document,
                        retryGroup.ElementIds,
                        maxFeet,
                        minGapFeet,
                        null,
                        placedUnions,
                        createdBends,
                        retryAffected,
                        settings,
                        out string retryFailureReason,
                        out int retryBendsCreated);

                    // A retry outcome of AlreadyWithinMax updates none of the retry counters and
                    // does not change alreadyCompliant.
                    if (retryOutcome == BendOutcome.Created)
                    {
                        created += retryBendsCreated;
                        retryRecovered++;
                        // Records every element of the recovered group so it can be removed from
                        // the final selection.
                        foreach (ElementId recoveredId in retryGroup.ElementIds)
                        {
                            recoveredElementIds.Add(recoveredId);
                        }
                        DiagnosticsLogger.Log($"CreateBend: retry pass created {retryBendsCreated} bend(s) from a missed run.");
                    }
                    else if (retryOutcome == BendOutcome.Failed)
                    {
                        // Only Failed outcomes reach this branch.
                        retryFailed++;
                        string retryFailureCode = GetFailureCode(retryFailureReason);
                        DiagnosticsLogger.Log($"CreateBend: retry pass skipped: {retryFailureReason} [failureCode={retryFailureCode}, result={GetResultState(retryFailureCode)}]");
                        LogComponentDiagnostics(document, "Retry group", retryGroup.ElementIds, retryFailureReason);
                    }
                }

                // Elements of a run the retry recovered are no longer selected as skipped.
                if (recoveredElementIds.Count > 0 && affectedIds.Count > 0)
                {
                    // Removes only exact id matches. Ids from failed runs that the recovered group
                    // did not contain stay selected.
                    affectedIds = affectedIds.Where(id => !recoveredElementIds.Contains(id)).ToList();
                }
            }
            // Covers rebuilding the retry groups and all retry attempts.
            MarkPhase("retry");

            // ### Over-max trim. Each bend that was forced over the max is trimmed back to the max where its content allows.
            int forcedOverMaxTrimmed = 0;
            // Taken after the retry pass, so bends forced over the max during a retry are
            // included.
            List<CreatedBend> forcedOverMaxBends = createdBends.Where(bend => bend.IsForcedOverMax).ToList();
            if (forcedOverMaxBends.Count > 0)
            {
                // Flattens the element ids of the forced bends and drops invalid ids before the
                // groups are rebuilt around them.
                List<ElementId> forcedOverMaxElementIds = forcedOverMaxBends
                    .SelectMany(bend => bend.ElementIds)
                    .Where(id => id.Value != ElementId.InvalidElementId.Value)
                    .ToList();
                // Maps each element to the id collection of its group. If an element appears in
                // two groups, the later group replaces the earlier one.
                Dictionary<ElementId, IReadOnlyCollection<ElementId>> trimGroupByElement = new Dictionary<ElementId, IReadOnlyCollection<ElementId>>();
                // Groups are rebuilt from the current geometry, expanded around the forced bends.
                foreach (BendGroup trimGroup in new BendGroupService().Build(document, ExpandForColoring(document, forcedOverMaxElementIds)).Groups)
                {
                    foreach (ElementId trimElementId in trimGroup.ElementIds)
                    {
                        trimGroupByElement[trimElementId] = trimGroup.ElementIds;
                    }
                }

                foreach (CreatedBend forcedBend in forcedOverMaxBends)
                {
                    // The first of the bend's elements that maps to a group decides which group
                    // gets trimmed. A bend with no mapped element is skipped.
                    IReadOnlyCollection<ElementId> trimGroupIds = forcedBend.ElementIds
                        .Select(id => trimGroupByElement.TryGetValue(id, out IReadOnlyCollection<ElementId> groupIds) ? groupIds : null)
                        .FirstOrDefault(resolved => resolved != null);
                    if (trimGroupIds == null)
                    {
                        continue;
                    }

                    // The boolean result is not read. Success is judged only by the length it
                    // reports.
                    AdjustBendLengthCommand.TryAdjustGroupToTarget(document, trimGroupIds, maxFeet, settings, out double trimmedFeet);
                    // A result up to maxFeet plus LengthToleranceFeet counts as trimmed.
                    if (trimmedFeet <= maxFeet + LengthToleranceFeet)
                    {
                        // With the flag cleared, coloring treats this as a normal bend, validation
                        // counts its group, and the "over the max" summary line leaves it out.
                        forcedBend.IsForcedOverMax = false;
                        forcedBend.LengthFeet = trimmedFeet;
                        forcedOverMaxTrimmed++;
                        DiagnosticsLogger.Log($"CreateBend: forced over-max bend trimmed back to the max (final={trimmedFeet:0.###}').");
                    }
                    else
                    {
                        // The bend keeps IsForcedOverMax, so it is still excluded from validation
                        // and is colored as exceeding.
                        DiagnosticsLogger.Log($"CreateBend: forced over-max bend remains over the max (final={trimmedFeet:0.###}'); its elbow content cannot fit.");
                    }
                }
            }
            // Covers the whole over-max trim, including the group rebuild.
            MarkPhase("overMaxTrim");

            // ### Align the couplings placed during creation.
            int alignedCouplings = 0;
            int unalignedCouplings = 0;
            int sectionCouplings = 0;
            // Alignment runs only when the option is on and at least two couplings were placed.
            if (alignCouplings && placedUnions.Count > 1)
            {
                DiagnosticsLogger.Log($"CreateBend: aligning {placedUnions.Count} placed coupling(s)...");
                (alignedCouplings, unalignedCouplings) = AlignPlacedCouplings(document, placedUnions, maxFeet, settings);
                // Reports how many couplings were moved and how many were left where they were.
                DiagnosticsLogger.Log($"CreateBend: alignment done: {alignedCouplings} aligned, {unalignedCouplings} left in place.");
            }
            // Recorded even when alignment was skipped, in which case it is close to zero.
            MarkPhase("alignment");

            // ### Section the straights beyond the bends that are still longer than the max.
            if (placedUnions.Count > 0)
            {
                // Sectioning runs whenever any coupling was placed, whether or not the align
                // option is on.
                DiagnosticsLogger.Log("CreateBend: sectioning long straights beyond the bends...");
                // Returns the number of couplings added to section the straights.
                sectionCouplings = SectionLongStraights(document, placedUnions, maxFeet, minGapFeet);
            }
            MarkPhase("sectioning");

            // ### Merge the short boundary straights into the adjacent bends. Returns how many were merged.
            int boundaryStraightsMerged = 0;
            {
                // Merging runs on every call, whatever the options. It works from the original
                // picked ids.
                DiagnosticsLogger.Log("CreateBend: merging boundary straights between bends...");
                // Returns how many boundary straights were merged.
                boundaryStraightsMerged = MergeStraightCommand.ExecuteAutoMerge(document, pickedIds, maxFeet);
            }
            // Covers the merge.
            MarkPhase("merge");

            // ### Cross-run coupling alignment, using groups built from everything picked rather than only what
            // creation touched.
            int crossRunAlignedCouplings = 0;
            // Built from everything picked, not only from what creation touched. Invalid ids are
            // removed first.
            HashSet<ElementId> fullBendElementIds = pickedIds.Where(id => id.Value != ElementId.InvalidElementId.Value).ToHashSet();
            // This expansion is reused by cross-run alignment, bend-maximizing, validation and the
            // summary rows.
            IReadOnlyCollection<ElementId> expandedForNetwork = ExpandForColoring(document, fullBendElementIds);
            // Built once here. The passes after this point edit the model, but this group list is
            // not rebuilt. The final sweep, coloring, validation, the writes and the summary rows
            // all use it.
            BendGroupResult networkGroupResult = new BendGroupService().Build(document, expandedForNetwork);
            if (alignCouplings)
            {
                DiagnosticsLogger.Log("CreateBend: aligning couplings across runs...");
                (crossRunAlignedCouplings, _) = AlignBendsCommand.AlignCouplingsAcrossRuns(
                    document, pickedIds, maxFeet, expandedForNetwork, networkGroupResult.Groups);
                // The second value of the returned tuple is discarded.
                DiagnosticsLogger.Log($"CreateBend: cross-run alignment moved {crossRunAlignedCouplings} coupling(s).");
            }
            // Covers cross-run alignment. It is recorded even when the option is off.
            MarkPhase("crossRunAlignment");
            // ### Bend-maximizing: grow each under-max bend toward (never past) the max by sliding its own coupling
            // into an adjacent straight.
            int maximizedCouplings = 0;
            // Bend-maximizing runs under the same align option as the two alignment passes.
            if (alignCouplings)
            {
                DiagnosticsLogger.Log("CreateBend: extending under-max bends into adjacent straights...");
                // Reuses the groups the cross-run pass above already built.
                maximizedCouplings = AlignBendsCommand.MaximizeBendsIntoStraights(
                    document, pickedIds, maxFeet, minGapFeet, expandedForNetwork, networkGroupResult.Groups);
                // Counts couplings slid, not bends grown.
                DiagnosticsLogger.Log($"CreateBend: bend-maximizing slid {maximizedCouplings} coupling(s).");
            }
            // Covers bend-maximizing.
            MarkPhase("maximize");

            // ### Final over-max re-check. The passes above can push a run past the max after creation, so every group
            // holding a created bend is measured once more and trimmed back to the max when it is over.
            int finalOverMaxTrims = 0;
            // Counts groups the final trim could not bring within tolerance.
            int finalOverMaxStillOver = 0;
            {
                // Includes bends whose forced flag was cleared by the earlier trim. Duplicates and
                // invalid ids are removed.
                List<ElementId> createdBendElementIds = createdBends
                    .SelectMany(bend => bend.ElementIds)
                    .Distinct()
                    .Where(id => id.Value != ElementId.InvalidElementId.Value)
                    .ToList();
                // With no created bend there is nothing to re-check.
                if (createdBendElementIds.Count > 0)
                {
                    // A set, for fast membership tests against each group's elements.
                    HashSet<ElementId> createdBendSet = createdBendElementIds.ToHashSet();
                    // One length service is shared across all audit measurements in this sweep.
                    BendLengthService finalLengthService = new BendLengthService();
                    // Only groups holding at least one created-bend element are checked. Groups
                    // that were already compliant or never touched are passed over.
                    foreach (BendGroup finalGroup in networkGroupResult.Groups)
                    {
                        if (!finalGroup.ElementIds.Any(createdBendSet.Contains))
                        {
                            continue;
                        }

                        // The audit length is measured fresh, after all the editing passes, rather
                        // than taken from the measurement cache.
                        double groupOriginalLength = ElongationService.CalculateAuditLengthFeet(document, finalGroup.ElementIds, settings, finalLengthService);
                        // A group within maxFeet plus LengthToleranceFeet is left as it is.
                        if (groupOriginalLength <= maxFeet + LengthToleranceFeet)
                        {
                            continue;
                        }

                        // As in the earlier trim, success is judged by the returned length, not by
                        // the boolean.
                        AdjustBendLengthCommand.TryAdjustGroupToTarget(document, finalGroup.ElementIds, maxFeet, settings, out double finalLength);
                        if (finalLength <= maxFeet + LengthToleranceFeet)
                        {
                            // Only groups that the trim actually brought back within tolerance are
                            // counted here.
                            finalOverMaxTrims++;
                            DiagnosticsLogger.Log($"CreateBend: final sweep trimmed a run from {groupOriginalLength:0.###}' back to {finalLength:0.###}'.");
                        }
                        else
                        {
                            // The group stays over the max, and this counter appears in the run
                            // summary log.
                            finalOverMaxStillOver++;
                            DiagnosticsLogger.Log($"CreateBend: final sweep: a run remains over the max ({finalLength:0.###}'); its content cannot fit.");
                        }
                    }
                }
            }
            // Covers the final sweep.
            MarkPhase("finalOverMaxSweep");

            // ### Color the created bends, the runs already within the max and the bends over the max in the active view.
            // Each group is colored once, by the first bend or run that resolves to it.
            int coloredCount = 0;
            // Counts already-compliant runs that were colored.
            int alreadyCompliantColoredCount = 0;
            // Coloring needs the option to be on and at least one created bend or
            // already-compliant run.
            if (colorBends && (createdBends.Count > 0 || alreadyCompliantComponentIds.Count > 0))
            {
                // Maps each element to the id collection of its network group, for resolving bends
                // and runs to whole groups.
                Dictionary<ElementId, IReadOnlyCollection<ElementId>> groupByElement = new Dictionary<ElementId, IReadOnlyCollection<ElementId>>();
                foreach (BendGroup group in networkGroupResult.Groups)
                {
                    foreach (ElementId groupElementId in group.ElementIds)
                    {
                        groupByElement[groupElementId] = group.ElementIds;
                    }
                }

                // Each group is identified by its smallest element id. HashSet.Add returns false
                // for a key already claimed, so each group is colored only once. Example: bends A
                // and B both resolve to group {12, 15, 20}, whose key is 12. A claims the group,
                // and B resolves to null.
                HashSet<long> claimedGroupKeys = new HashSet<long>();
                // Valid ids resolve to their network group, or to a one-element group of
                // themselves when they belong to none. Groups that are already claimed are
                // dropped. Returns null when nothing is left.
                IReadOnlyCollection<ElementId> ResolveElligibleElements(IReadOnlyCollection<ElementId> elements)
                {
                    IReadOnlyCollection<ElementId> resolved = elements
                        .Where(id => id.Value != ElementId.InvalidElementId.Value)
                        .Select(id => groupByElement.TryGetValue(id, out IReadOnlyCollection<ElementId> groupElements)
                            ? groupElements
                            : new[] { id })
                        .Where(group => claimedGroupKeys.Add(group.Min(id => id.Value)))
                        .SelectMany(group => group)
                        .ToList();
                    // Returning null rather than an empty list lets callers skip with one check.
                    return resolved.Count > 0 ? resolved : null;
                }

                List<BendColorAssignment> assignments = new List<BendColorAssignment>();
                List<ElementId> exceedingElementIds = new List<ElementId>();
                // Created bends are resolved before the already-compliant runs, so a group a bend
                // claims is never also colored as compliant.
                foreach (CreatedBend bend in createdBends)
                {
                    // The first element of a group to be resolved claims the whole group for this
                    // bend.
                    IReadOnlyCollection<ElementId> eligibleElements = ResolveElligibleElements(bend.ElementIds);
                    if (eligibleElements == null)
                    {
                        continue;
                    }

                    // Forced-over-max bends go to the exceeding list and take no sequence number.
                    if (bend.IsForcedOverMax)
                    {
                        exceedingElementIds.AddRange(eligibleElements);
                        continue;
                    }

                    // Sequence numbers run from 1 without gaps, in createdBends order, counting
                    // only bends that resolved.
                    assignments.Add(new BendColorAssignment
                    {
                        SequenceNumber = assignments.Count + 1,
                        ElementIds = eligibleElements.ToList()
                    });
                }

                // Collects the elements of already-compliant runs whose groups were not claimed by
                // a bend.
                List<ElementId> compliantElementIds = new List<ElementId>();
                foreach (List<ElementId> alreadyCompliantRun in alreadyCompliantComponentIds)
                {
                    // Resolved after every created bend, so a group that holds both a bend and a
                    // compliant run gets the bend's color.
                    IReadOnlyCollection<ElementId> eligibleElements = ResolveElligibleElements(alreadyCompliantRun);
                    if (eligibleElements == null)
                    {
                        continue;
                    }

                    compliantElementIds.AddRange(eligibleElements);
                    alreadyCompliantColoredCount++;
                }

                // The transaction is opened only when at least one of the three lists has
                // elements.
                if (assignments.Count > 0 || compliantElementIds.Count > 0 || exceedingElementIds.Count > 0)
                {
                    // All three applications share one transaction and are committed together.
                    using (Transaction colorTransaction = new Transaction(document, "Color Bend Elements"))
                    {
                        colorTransaction.Start();
                        BendColoringService coloringApplierForScope = new BendColoringService();
                        // Passes null as the third argument. Sequence-colored bends are applied
                        // before the compliant and exceeding colors.
                        coloringApplierForScope.ApplyToView(document.ActiveView, assignments, null);
                        if (compliantElementIds.Count > 0)
                        {
                            // Uses the fixed CompliantColor from BendColoringService.
                            coloringApplierForScope.ApplyColorToView(document.ActiveView, compliantElementIds, BendColoringService.CompliantColor);
                        }
                        if (exceedingElementIds.Count > 0)
                        {
                            // Parses the stored exceeding color, falling back to RGB 255, 0, 0.
                            // Only R, G and B are passed to the Revit color, so alpha is dropped.
                            System.Drawing.Color exceedingGeneralColor = BendIdSettings.ParseStoredColor(settings.ExceedingMaxColor, System.Drawing.Color.FromArgb(255, 0, 0));
                            coloringApplierForScope.ApplyColorToView(document.ActiveView, exceedingElementIds, new Autodesk.Revit.DB.Color(exceedingGeneralColor.R, exceedingGeneralColor.G, exceedingGeneralColor.B));
                        }
                        colorTransaction.Commit();
                        // The count is the number of sequence assignments plus, when any exceeding
                        // ids were resolved, every bend in createdBends still flagged
                        // forced-over-max. For example, 3 assignments and 2 flagged bends give 5.
                        coloredCount = assignments.Count + (exceedingElementIds.Count > 0 ? createdBends.Count(bend => bend.IsForcedOverMax) : 0);
                    }
                }
            }
            // Covers all the coloring work, including group resolution.
            MarkPhase("coloring");

            // ### Post-write validation: re-measure every bend-bearing group, look for short straights and for
            // placed couplings with an open connector.
            int remainingOverMaxRuns = 0;
            // Placed couplings with at least one connector that is not connected. Each coupling is
            // counted at most once.
            int openCouplingConnectors = 0;
            // Straights under 0.499 ft, counted across the whole expanded network.
            int straightsUnderMinRemainder = 0;
            // The subset of those short straights that were not already short before any edit.
            int newShortStraightsThisRun = 0;
            // double.MaxValue means no straight was seen, and the log prints n/a in that case.
            double minimumStraightFeet = double.MaxValue;
            List<string> shortStraightLog = new List<string>();
            // Read once. It decides both the elongation write and whether the writes run at all.
            bool elongationEnabled = ElongationService.IsEnabled(settings);

            // Shared by every MeasureGroup call, so all cached measurements come from one service
            // instance.
            BendLengthService measureLengthService = new BendLengthService();

            // Measurements are cached per group for validation, the parameter writes and the summary rows.
            Dictionary<BendGroup, (double OriginalFeet, double FabricatedFeet)> measurementByGroup = new();
            (double originalFeet, double fabricatedFeet) MeasureGroup(BendGroup group)
            {
                // The first request for a group measures it. Later requests return the cached
                // pair. The first requests come from the validation loop below, after every
                // editing pass, so the writes and summary rows reuse the final measurements.
                if (measurementByGroup.TryGetValue(group, out (double originalFeet, double fabricatedFeet) cached))
                {
                    return cached;
                }

                (double originalFeet, double fabricatedFeet) measurement = measureLengthService.MeasureOverallAndStockFeet(document, group.ElementIds);
                // The cache is filled only on a miss, so each group is measured once per run.
                measurementByGroup[group] = measurement;
                return measurement;
            }

            // One try covers all three checks. If an exception is thrown part way, the counters
            // keep what they had reached, and the status below is computed from those partial
            // values.
            try
            {
                // Groups holding a bend that is still over the max are expected to be over and are not counted.
                HashSet<ElementId> forceCreatedAlreadyOverMaxIds = createdBends
                    .Where(bend => bend.IsForcedOverMax)
                    .SelectMany(bend => bend.ElementIds)
                    .ToHashSet();

                // Checks every network group that holds a bend. Straight-only groups are not part
                // of this list.
                foreach (BendGroup group in networkGroupResult.Groups)
                {
                    // Groups still holding a forced-over-max bend are expected to be over the max
                    // and are not counted.
                    if (group.ElementIds.Any(forceCreatedAlreadyOverMaxIds.Contains))
                    {
                        continue;
                    }

                    (double originalFeet, double fabricatedFeet) =
                        MeasureGroup(group);
                    // The length compared with the max is derived from both the overall and the
                    // fabricated measurement.
                    double overallFeet = ElongationService.ToStockLengthFeet(originalFeet, fabricatedFeet);
                    // Uses the same tolerance as the trims, so a group those trims accepted is not
                    // counted here.
                    if (overallFeet > maxFeet + LengthToleranceFeet)
                    {
                        remainingOverMaxRuns++;
                    }
                }

                // Scans every element of the expanded network. Only straight conduits with a Line
                // curve are measured.
                foreach (ElementId elementId in expandedForNetwork)
                {
                    if (document.GetElement(elementId) is Conduit conduit
                        && conduit.Location is LocationCurve locationCurve
                        && locationCurve.Curve is Line line)
                    {
                        // Tracks the shortest straight across the network, including straights
                        // that are not short.
                        minimumStraightFeet = System.Math.Min(minimumStraightFeet, line.Length);
                        // The same 0.499 threshold as the pre-edit snapshot, so "new" is decided
                        // by one rule.
                        if (line.Length < 0.499)
                        {
                            straightsUnderMinRemainder++;
                            // A short straight not found in the pre-edit set was made or shortened
                            // by this run.
                            bool newlyCreated = !alreadyShortStraights.Contains(elementId);
                            if (newlyCreated)
                            {
                                newShortStraightsThisRun++;
                            }
                            // Each entry has the form "id:length'", with "(new)" added for newly
                            // short straights. For example: 4521:0.312'(new).
                            shortStraightLog.Add($"{elementId.Value}:{line.Length.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}'{(newlyCreated ? "(new)" : "")}");
                        }
                    }
                }

                // A coupling whose element is gone, that is not a FamilyInstance, or whose
                // connector set is null is not counted.
                foreach (PlacedCoupling placedUnion in placedUnions)
                {
                    if (document.GetElement(placedUnion.UnionId) is FamilyInstance unionInstance
                        && GetConnectors(unionInstance) is { } unionConnectorSet
                        && unionConnectorSet.Cast<Connector>().Any(connector => !connector.IsConnected))
                    {
                        openCouplingConnectors++;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Only the message is logged. Validation failing does not stop the writes or the
                // summary.
                DiagnosticsLogger.Log($"CreateBend: post-validation could not complete: {ex.Message}");
            }
            MarkPhase("validation");

            // The status is logged and drives no later step.
            string validationStatus;
            // An open connector outranks the warnings. One open coupling makes the status Failed
            // even if the lengths are all fine.
            if (openCouplingConnectors > 0)
            {
                // An open connector on a placed coupling means a run did not connect.
                validationStatus = "Failed";
            }
            else if (remainingOverMaxRuns > 0 || straightsUnderMinRemainder > 0)
            {
                // Runs still over the max and short straights are reported as warnings.
                validationStatus = "PassedWithWarnings";
            }
            else
            {
                // Reached only when all three counters are zero, including when an exception left
                // them at zero.
                validationStatus = "Passed";
            }
            // Each value is on its own key=value line under the POST_VALIDATION heading.
            DiagnosticsLogger.Log(
                $"POST_VALIDATION\nvalidationStatus={validationStatus}\n" +
                $"remainingOverMaxRuns={remainingOverMaxRuns}\n" +
                $"openCouplingConnectors={openCouplingConnectors}\n" +
                $"straightsUnderMinRemainder={straightsUnderMinRemainder}\n" +
                $"newShortStraightsThisRun={newShortStraightsThisRun}\n" +
                $"minimumStraightFt={(minimumStraightFeet == double.MaxValue ? "n/a" : minimumStraightFeet.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))}");
            // The list is logged only when there is at least one short straight.
            if (shortStraightLog.Count > 0)
            {
                // The log shows at most 40 entries. For example, 55 entries log the first 40
                // followed by " (+15 more)".
                string shortStraightLogSuffix = shortStraightLog.Count > 40
                    ? $" (+{shortStraightLog.Count - 40} more)"
                    : string.Empty;
                // The threshold printed here is 0.5 in invariant format, while the test above used
                // 0.499.
                DiagnosticsLogger.Log($"CreateBend: straights under {0.5.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}': " +
                                      $"[{string.Join(", ", shortStraightLog.Take(40))}]{shortStraightLogSuffix}");
            }

            // Stays null unless the elongation write reports skipped groups and produces a notice.
            string? elongationNotice = null;
            // The number of groups whose elongation was written. It appears in the summary only
            // when greater than zero.
            int elongationWritten = 0;
            // Length writing needs both the setting and a parameter name that is not blank.
            bool resultLengthEnabled = settings.WriteLengthEnabled
                && !string.IsNullOrWhiteSpace(settings.WriteLengthParameterName);
            // The transaction is opened only when at least one of the two writes is wanted.
            if (elongationEnabled || resultLengthEnabled)
            {
                // A failure in either write is logged, and the run continues to the summary.
                try
                {
                    // Written for the same groups validation just measured, bend groups and straight-only groups alike.
                    List<BendGroup> elongationGroups = networkGroupResult.Groups
                        .Concat(networkGroupResult.StraightOnlyGroups)
                        .ToList();
                    // Built before the transaction opens. Straight-only groups were not measured
                    // during validation, so this is their first measurement. Bend groups hit the
                    // cache.
                    List<(IReadOnlyCollection<ElementId> ElementIds, double ElongationFeet)> elongationWrites = elongationGroups
                        .Select(group =>
                        {
                            (double originalFeet, double fabricatedFeet) =
                                MeasureGroup(group);
                            return (group.ElementIds, ElongationService.CalculateElongationFeet(originalFeet, fabricatedFeet, maxFeet));
                        })
                        .ToList();

                    // Both writes share one transaction. If an exception is thrown before Commit,
                    // disposing the started transaction rolls back both writes.
                    using (Transaction writeTransaction = new Transaction(document, "Write Bend Values"))
                    {
                        writeTransaction.Start();
                        // Elongation is written only when the elongation setting is enabled, even
                        // if the length write is the reason the transaction opened.
                        if (elongationEnabled)
                        {
                            // Returns the number of groups skipped. The number written is the
                            // total minus that. For example, 12 groups with 2 skipped gives 10.
                            int elongationSkipped = ElongationService.WriteElongationToElements(document, elongationWrites, settings.ElongationParameterName);
                            elongationWritten = elongationWrites.Count - elongationSkipped;
                            // The notice is appended to the summary text after a blank line.
                            elongationNotice = ElongationService.BuildSkippedNotice(elongationSkipped, settings.ElongationParameterName);
                            DiagnosticsLogger.Log($"CreateBend: elongation written for {elongationWritten} group(s), skipped {elongationSkipped} " +
                                $"(parameter '{settings.ElongationParameterName}').");
                        }

                        // The length write is independent of the elongation write and can run
                        // without it.
                        if (resultLengthEnabled)
                        {
                            // Uses the same stock-length conversion as the over-max check in
                            // validation, taken from the cached measurements.
                            List<(IReadOnlyCollection<ElementId> ElementIds, double LengthFeet)> lengthPairs = elongationGroups
                                .Select(group =>
                                {
                                    (double originalFeet, double fabricatedFeet) =
                                        MeasureGroup(group);
                                    return (group.ElementIds, ElongationService.ToStockLengthFeet(originalFeet, fabricatedFeet));
                                })
                                .ToList();
                            // Writes into the parameter named in the settings, within the open
                            // transaction.
                            PostEditLengthCheck.WriteLengthToElements(document, lengthPairs, settings.WriteLengthParameterName);
                            DiagnosticsLogger.Log($"CreateBend: lengths written for {lengthPairs.Count} group(s) (parameter '{settings.WriteLengthParameterName}').");
                        }

                        // Commits both writes together.
                        writeTransaction.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    // Only the message is logged, and any parameter values written so far are
                    // rolled back with the transaction.
                    DiagnosticsLogger.Log($"CreateBend: parameter write could not complete: {ex.Message}");
                }
            }

            // This first line is always present. Every other summary line is added only when its
            // count is above zero or its option is on.
            string summary = $"Created {created} bend(s) at or below {maxFeet.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}'.";
            if (retryRecovered > 0)
            {
                summary += $"\nRuns recovered on a second pass: {retryRecovered}";
            }
            if (alreadyCompliant > 0)
            {
                summary += $"\nAlready within max length (no unions added): {alreadyCompliant}";
            }
            if (alignCouplings)
            {
                summary += $"\nAligned couplings: {alignedCouplings}";
                if (unalignedCouplings > 0)
                {
                    // Shown only when the align option is on and some couplings stayed where they
                    // were.
                    summary += $"\nCouplings left in place (aligning would exceed the max length or shorten a conduit too far): {unalignedCouplings}";
                }
            }
            if (sectionCouplings > 0)
            {
                summary += $"\nCouplings added to section straights beyond the bends: {sectionCouplings}";
            }
            if (boundaryStraightsMerged > 0)
            {
                summary += $"\nBoundary straights merged into the adjacent bends: {boundaryStraightsMerged}";
            }
            if (crossRunAlignedCouplings > 0)
            {
                summary += $"\nCouplings pulled onto shared planes across the runs: {crossRunAlignedCouplings}";
            }
            if (coloredCount > 0)
            {
                summary += $"\nColored bends: {coloredCount}";
            }
            if (alreadyCompliantColoredCount > 0)
            {
                // The wording of this line is fixed and does not follow the color actually
                // applied.
                summary += $"\nRuns already within max colored teal: {alreadyCompliantColoredCount}";
            }
            if (forcedOverMaxTrimmed > 0)
            {
                summary += $"\nOver-length bends trimmed back to the max after creation: {forcedOverMaxTrimmed}";
            }
            if (maximizedCouplings > 0)
            {
                summary += $"\nCouplings slid into adjacent straights so under-max bends grow toward the max: {maximizedCouplings}";
            }
            if (finalOverMaxTrims > 0)
            {
                summary += $"\nRuns nudged over the max by later passes and trimmed back at the final check: {finalOverMaxTrims}";
            }
            // Counted after both trims, so only bends that still carry the flag are reported.
            int forceCreatedOverMaxCount = createdBends.Count(bend => bend.IsForcedOverMax);
            if (forceCreatedOverMaxCount > 0)
            {
                summary += $"\nBends created OVER the max length (their elbow content cannot fit; colored as exceeding): {forceCreatedOverMaxCount}";
            }
            // Elongation counts only the groups that were written, not the skipped ones.
            if (elongationWritten > 0)
            {
                summary += $"\nElongation values written: {elongationWritten}";
            }
            // The notice goes after a blank line, apart from the counts above it.
            if (elongationNotice != null)
            {
                summary += "\n\n" + elongationNotice;
            }
            if (failures.Count > 0)
            {
                // Lists every first-pass failure line, including runs the retry pass later
                // recovered.
                summary += "\n\nSkipped:\n" + string.Join("\n", failures);
                summary += "\n\nThe elements involved in the skipped bends will be selected.";
            }

            // Selection is changed only when some run failed on its first attempt and was not
            // recovered.
            if (affectedIds.Count > 0)
            {
                try
                {
                    // Invalid ids are dropped and duplicates removed. Any exception from the
                    // selection call is swallowed, so the result is still returned.
                    uiDocument.Selection.SetElementIds(affectedIds.Where(id => id.Value != ElementId.InvalidElementId.Value).Distinct().ToList());
                }
                catch
                {
                }
            }

            // Logs every counter as key=value lines, including the retry breakdown, the final
            // sweep results and the per-phase timings.
            DiagnosticsLogger.Log(
                "RUN_SUMMARY\n" +
                $"pickedElements={pickedIds.Count}\n" +
                $"candidateRuns={componentSelections.Count}\n" +
                $"createdBends={created}\n" +
                $"alreadyCompliantRuns={alreadyCompliant}\n" +
                $"initialSkippedRuns={skipped}\n" +
                $"retryAttempted={retryAttempted}\n" +
                $"retryRecoveredRuns={retryRecovered}\n" +
                $"retryFailedRuns={retryFailed}\n" +
                $"retrySuppressedRuns={retrySuppressed}\n" +
                $"couplingsPlaced={placedUnions.Count}\n" +
                $"alignedCouplings={alignedCouplings}\n" +
                $"unalignedCouplings={unalignedCouplings}\n" +
                $"sectionCouplings={sectionCouplings}\n" +
                $"mergedBoundaryStraights={boundaryStraightsMerged}\n" +
                $"crossRunAlignedCouplings={crossRunAlignedCouplings}\n" +
                $"maximizedCouplings={maximizedCouplings}\n" +
                $"coloredBends={coloredCount}\n" +
                $"compliantRunsColored={alreadyCompliantColoredCount}\n" +
                $"forcedOverMaxBends={forceCreatedOverMaxCount}\n" +
                $"forcedOverMaxTrimmedToMax={forcedOverMaxTrimmed}\n" +
                $"finalSweepTrims={finalOverMaxTrims}\n" +
                $"finalSweepStillOverMax={finalOverMaxStillOver}\n" +
                $"remainingOverMaxRuns={remainingOverMaxRuns}\n" +
                $"newShortStraightsThisRun={newShortStraightsThisRun}\n" +
                $"validationStatus={validationStatus}\n" +
                $"phaseTimingsMs={string.Join(", ", phaseTimings.Select(timing => $"{timing.Phase}={timing.Ms}"))}\n" +
                $"totalDurationMs={stopwatch.ElapsedMilliseconds}");
            // Newlines become " | " so the whole summary fits on one log line.
            DiagnosticsLogger.Log("CreateBend: summary: " + summary.Replace("\n", " | "));

            // The per-element and per-run rows for the panel's history, built from the same groups and measurements
            // the validation above used.
            (List<OptimizeRunSummaryRow> elementRows, List<OptimizeRunSummaryRow> runRows) = BuildSummaryRows(
                document,
                networkGroupResult,
                expandedForNetwork,
                MeasureGroup,
                maxFeet,
                settings.EffectiveRunIdParameterName);

            // A static local helper that formats one row for the log. A missing length prints n/a,
            // and a blank reason prints None.
            static string FormatSummaryRow(OptimizeRunSummaryRow row)
            {
                return $"id='{row.Id}' method={row.CreateResult} length={(row.LengthFeet.HasValue ? row.LengthFeet.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "n/a")} " +
                    $"status={row.RowState} reason={(string.IsNullOrWhiteSpace(row.ReasonCode) ? "None" : row.ReasonCode)} elongation={row.ElongationText}";
            }

            // The per-element table is logged only when rows exist.
            if (elementRows.Count > 0)
            {
                DiagnosticsLogger.Log("SUMMARY_TABLE\n" + string.Join("\n", elementRows.Select(FormatSummaryRow)));
            }
            // The per-run rows add a run='…' prefix to the same row format.
            if (runRows.Count > 0)
            {
                DiagnosticsLogger.Log("SUMMARY_TABLE_RUNS\n" + string.Join("\n", runRows.Select(row => $"run='{row.RunId}' " + FormatSummaryRow(row))));
            }
            // Logs the total time in seconds with one decimal place.
            DiagnosticsLogger.Log($"=== Optimize Run Finished ({stopwatch.Elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}s) ===");
            // The result carries the summary, both row sets, the failure lines and the elapsed
            // time. The validation status is not part of it.
            return new OptimizeRunResult
            {
                SummaryText = summary,
                Rows = elementRows,
                RunRows = runRows,
                Failures = failures,
                ProcessingTime = stopwatch.Elapsed
            };
        }
    }
}
