/*
 * Merges short straight conduits into the bends around them, either from straights the user picks
 * or automatically from a set of seed elements. The straights merged are those that sit between
 * two bends, or hang off one bend. TryPlanMerge turns each candidate into a MergePlan by walking
 * connectors from the straight through inline couplings to the bend groups that BendGroupService
 * builds. Parallel plans then get shared target points so that side-by-side runs end up aligned. A
 * merge deletes the straight and one coupling, moves the kept coupling to the target, and
 * stretches the bend end conduits to meet it; the opposite end of any bend that would pass the max
 * length is trimmed. The manual path wraps all merges in one TransactionGroup with a Transaction
 * per merge, and the auto path dry-runs each parallel run before committing any of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

/// <summary>
/// Revit entry command; Execute only forwards to Run, so the same interactive flow can also be
/// started from a UIApplication elsewhere.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class MergeStraightCommand : IExternalCommand
{
    /// <summary>
    /// Lengths are in feet, Revit's internal length unit. A move or trim that would leave a conduit
    /// at or below 0.1 ft (1.2 in) is rejected.
    /// </summary>
    private const double MinimumConduitLengthFeet = 0.1;
    /// <summary>
    /// Slack used in length comparisons, about 0.012 in, so rounding in connector positions does
    /// not flip a fits-or-overflows decision.
    /// </summary>
    private const double LengthToleranceFeet = 0.001;
    /// <summary>
    /// Minimum absolute cosine for two directions to count as parallel, roughly within 2.6 degrees;
    /// negated, it also tests that a coupling's two connectors face opposite ways.
    /// </summary>
    private const double ParallelTolerance = 0.999;
    /// <summary>
    /// Keeps an aligned target point at least 0.05 ft inside a straight's half-span, so it never
    /// lands exactly on the straight's end.
    /// </summary>
    private const double AlignmentClampMarginFeet = 0.05;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return Run(commandData.Application);
    }

    /// <summary>
    /// Interactive flow: pick, plan every pick, align the two-sided undirected plans, execute
    /// inside one transaction group, run the optional post-edit length check, then report failures
    /// or skips. Returns Cancelled whenever nothing merged, even if some merges failed.
    /// </summary>
    internal static Result Run(UIApplication uiApplication)
    {
        UIDocument? uiDocument = uiApplication.ActiveUIDocument;
        Document? document = uiDocument?.Document;
        if (uiDocument is null || document is null)
        {
            TaskDialog.Show("Merge Straight", "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        // The selection is cleared before picking; the summary dialog may reselect skipped
        // elements at the end.
        SelectionUtility.ClearSelection(uiDocument);
        // Settings are read once and reused for the max length, for auditing bend lengths and for
        // the post-edit check.
        var settings = BendIdSettingsStorage.Load(document);
        var maxLengthFeet = settings.EffectiveMaxLengthFeet;
        IReadOnlyList<ElementId> pickedIds = PickStraights(uiDocument);
        if (pickedIds.Count == 0)
        {
            // No selection — either the user cancelled the pick dialog or dismissed it with an
            // empty selection. Return quietly with no modal dialog.
            return Result.Cancelled;
        }

        // First pass: plan a merge for every picked element that's a valid merge candidate.
        // Parallel two-sided plans are then given a common target point.
        var plans = new List<MergePlan>();
        var skipped = new List<(ElementId ElementId, string Reason)>();
        // TryPlanMerge uses this set to tell which bend sides contain picked conduits, which is
        // what makes a plan directed.
        var pickedIdSet = pickedIds.ToHashSet();
        // Groups are built once from everything conduit-connected to the picks and shared by every
        // plan, instead of being rebuilt for each straight.
        var supportedGroups = new BendGroupService()
            .Build(document, ExpandConnectedSupportedElements(document, pickedIds)).Groups;
        // Distinct avoids planning the same straight twice. A picked conduit that belongs to a
        // bend is rejected inside TryPlanMerge with a 'part of a bend' reason and lands in the
        // skipped list.
        foreach (var straightId in pickedIds.Distinct())
        {
            var plan = TryPlanMerge(document, straightId, pickedIdSet, out var skipReason, supportedGroups);
            if (plan is null)
            {
                DiagnosticsLogger.Log($"MergeStraight: element {straightId.Value} not merged: {skipReason}");
                skipped.Add((straightId, skipReason));
                continue;
            }

            plans.Add(plan);
        }

        // One-sided plans have no target point, and directed plans already aim at the kept
        // coupling's own center, so only the remaining plans are aligned.
        AssignTargetPoints(plans.Where(plan => !plan.IsOneSided && !plan.IsDirected).ToList());

        // Each merge commits its own Transaction. The group lets them be kept as one undo step
        // through Assimilate, or discarded together through RollBack.
        using var group = new TransactionGroup(document, "Merge Straight");
        group.Start();
        var mergedCount = 0;
        var failed = new List<(ElementId ElementId, string Reason)>();

        // Bends touched by a merge, checked for elongation afterwards.
        var mergedGroups = new List<IReadOnlyCollection<ElementId>>();
        try
        {
            // Plans run in order against the document as earlier merges left it. A plan whose
            // elements an earlier merge deleted fails at TryExecuteMerge's resolution check and is
            // reported as failed.
            foreach (var plan in plans)
            {
                // One-sided plans need no target or side B, so they take the separate path that
                // extends a single bend to the straight's open end.
                var succeeded = plan.IsOneSided
                    ? TryExecuteOneSidedMerge(document, plan, maxLengthFeet, settings, out var reason)
                    : TryExecuteMerge(document, plan, maxLengthFeet, settings, out reason);
                if (succeeded)
                {
                    mergedCount++;
                    mergedGroups.Add(plan.GroupAIds);
                    if (!plan.IsOneSided)
                    {
                        mergedGroups.Add(plan.GroupBIds);
                    }
                }
                else
                {
                    failed.Add((plan.StraightId, reason));
                }
            }

            // The check receives every element of each touched bend, including both sides of a
            // two-sided merge, and runs only when the settings enable it.
            if (PostEditLengthCheck.ShouldRun(settings) && mergedGroups.Count > 0)
            {
                var elongationMessage = PostEditLengthCheck.ApplyToReachable(
                    document,
                    mergedGroups.SelectMany(ids => ids),
                    settings);
                if (elongationMessage is not null)
                {
                    TaskDialog.Show("Elongation", elongationMessage);
                }
            }
        }
        catch
        {
            // Any exception undoes every merge already committed in this run before it is rethrown
            // to Revit.
            group.RollBack();
            throw;
        }

        // If nothing merged, the group holds no committed change and is rolled back rather than
        // added to the undo history.
        if (mergedCount > 0)
        {
            group.Assimilate();
        }
        else
        {
            group.RollBack();
        }

        // Failures take priority: when any merge fails, only the failures are listed. Skips are
        // shown only when nothing merged and nothing failed, so a partial success with skips shows
        // no dialog.
        if (failed.Count > 0)
        {
            ShowSkippedSummary(uiDocument, document, mergedCount, failed);
        }
        else if (mergedCount == 0 && skipped.Count > 0)
        {
            ShowSkippedSummary(uiDocument, document, mergedCount, skipped);
        }

        return mergedCount > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// Lists each element with its reason and offers a command link that selects those elements
    /// that still exist, so the user can find them in the view.
    /// </summary>
    private static void ShowSkippedSummary(
        UIDocument uiDocument,
        Document document,
        int mergedCount,
        IReadOnlyList<(ElementId ElementId, string Reason)> skipped)
    {
        var mainInstruction = mergedCount > 0
            ? $"Merged {mergedCount} straight(s)."
            : "No straights were merged.";
        var dialog = new TaskDialog("Merge Straight")
        {
            MainInstruction = mainInstruction,
            MainContent = $"Skipped:\n{string.Join("\n", skipped.Select(entry => $"Element {entry.ElementId.Value}: {entry.Reason}"))}",
            CommonButtons = TaskDialogCommonButtons.Close,
            DefaultButton = TaskDialogResult.Close,
            AllowCancellation = true
        };
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Select - Select the skipped elements in the view.");
        if (dialog.Show() != TaskDialogResult.CommandLink1)
        {
            return;
        }

        // Each id is checked against the document because a listed element may no longer resolve;
        // Distinct keeps the selection free of repeats.
        var skippedIds = skipped
            .Select(entry => entry.ElementId)
            .Where(elementId => document.GetElement(elementId) is not null)
            .Distinct()
            .ToList();
        if (skippedIds.Count > 0)
        {
            uiDocument.Selection.SetElementIds(skippedIds);
        }
    }

    /// <summary>
    /// Restricts PickObjects to elements in the Conduit category, so fittings and other elements
    /// cannot be picked.
    /// </summary>
    private sealed class ConduitOnlySelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element element) =>
            element?.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit;

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Returns the ids of the picked conduits. When the user presses Escape, Revit signals it with
    /// OperationCanceledException and an empty list is returned.
    /// </summary>
    private static IReadOnlyList<ElementId> PickStraights(UIDocument uiDocument)
    {
        try
        {
            var references = uiDocument.Selection.PickObjects(
                ObjectType.Element,
                new ConduitOnlySelectionFilter(),
                "Select straight conduits between bends to merge, then click Finish.");
            return references.Select(reference => reference.ElementId).ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return Array.Empty<ElementId>();
        }
    }

    /// <summary>
    /// A bend end conduit together with the origin of its outer connector, the end that does not
    /// touch the rest of its bend; trims are applied at that end.
    /// </summary>
    private sealed class TerminalConduitInfo
    {
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;

        public XYZ OuterConnectorOrigin { get; set; } = XYZ.Zero;
    }

    /// <summary>
    /// Data that TryPlanMerge gathers and TryExecuteMerge consumes. In a two-sided plan, side A is
    /// the bend beyond the kept coupling, and Direction points from the kept coupling toward the
    /// removed one. One-sided plans fill only StraightId, RemoveCouplingId, SideAConduitId and
    /// GroupAIds.
    /// </summary>
    private sealed class MergePlan
    {
        public ElementId StraightId { get; set; } = ElementId.InvalidElementId;

        public ElementId KeepCouplingId { get; set; } = ElementId.InvalidElementId;

        public ElementId RemoveCouplingId { get; set; } = ElementId.InvalidElementId;

        public ElementId SideAConduitId { get; set; } = ElementId.InvalidElementId;

        public ElementId SideBConduitId { get; set; } = ElementId.InvalidElementId;

        public IReadOnlyCollection<ElementId> GroupAIds { get; set; } = Array.Empty<ElementId>();

        public IReadOnlyCollection<ElementId> GroupBIds { get; set; } = Array.Empty<ElementId>();

        public XYZ Direction { get; set; } = XYZ.BasisX;

        /// <summary>
        /// Midpoint of the straight's two connectors; together with HalfSpanFeet it gives the
        /// straight's extent along its axis, used for clustering and clamping.
        /// </summary>
        public XYZ Midpoint { get; set; } = XYZ.Zero;

        /// <summary>
        /// Point that the kept coupling's center is moved toward, measured along Direction. It is
        /// set at planning and may be replaced by AssignTargetPoints.
        /// </summary>
        public XYZ TargetPoint { get; set; } = XYZ.Zero;

        public bool IsOneSided { get; set; }

        /// <summary>
        /// True when picked conduits lie in exactly one of the two bends.
        /// </summary>
        public bool IsDirected { get; set; }

        public double HalfSpanFeet { get; set; }
    }

    // Auto-merge entry point, run after bends are created. Straights in the straight-only
    // groups reachable from the seed elements are planned through the same
    // TryPlanMerge/TryExecuteMerge path the manual command uses. One-sided straights are
    // skipped, and each run of parallel straights merges only when every member can.
    internal static int ExecuteAutoMerge(Document document, IEnumerable<ElementId> seedElementIds, double maxFeet)
    {
        // Null, invalid, deleted and repeated seed ids are dropped; if none are left, nothing is
        // merged and 0 is returned.
        var seedIds = seedElementIds?
            .Where(id => id is not null && id != ElementId.InvalidElementId && document.GetElement(id) is not null)
            .Distinct()
            .ToList() ?? new List<ElementId>();
        if (seedIds.Count == 0)
        {
            return 0;
        }

        var settings = BendIdSettingsStorage.Load(document);

        // The seeds are widened to their whole connected conduit network so that the bends on both
        // sides of each boundary straight are present in the groups.
        var supportedIds = ExpandConnectedSupportedElements(document, seedIds);
        var result = new BendGroupService().Build(document, supportedIds);

        // Only straight-only groups connected to the seed elements are considered, so
        // unrelated runs elsewhere in the model are left alone.
        var candidateStraightIds = result.StraightOnlyGroups
            .SelectMany(group => group.ElementIds)
            .Where(id => document.GetElement(id) is Conduit)
            .ToList();

        var plans = new List<MergePlan>();
        // Kept empty, so no plan here is directed: every auto-merge plan aims at its own midpoint
        // or at a shared aligned point.
        var pickedIdSet = new HashSet<ElementId>();
        foreach (var straightId in candidateStraightIds)
        {
            var plan = TryPlanMerge(document, straightId, pickedIdSet, out var reason, result.Groups);
            if (plan is null)
            {
                DiagnosticsLogger.Log($"MergeStraight: auto-merge candidate straight {straightId.Value} not planned: {reason}");
                continue;
            }

            if (plan.IsOneSided)
            {
                // A straight with an open end is merged only from the Merge Straight button.
                DiagnosticsLogger.Log(
                    $"MergeStraight: auto-merge candidate straight {straightId.Value} skipped: only one side " +
                    "connects to a bend (one-sided merges run only from the Merge Straight button).");
                continue;
            }

            plans.Add(plan);
        }

        // Every plan that reaches this point is two-sided and undirected, so all of them take part
        // in alignment.
        AssignTargetPoints(plans);

        var mergedCount = 0;
        // Each run is first checked with dry runs against the current document and then executed
        // plan by plan. A plan can still fail in the real execution; such a failure is only
        // logged.
        foreach (var cluster in ClusterParallelPlans(plans))
        {
            // A parallel run merges as one all-or-nothing unit: when any of its candidates
            // cannot be merged, the whole run is kept so the straights stay matching.
            var blocked = new List<(MergePlan Plan, string Reason)>();
            foreach (var plan in cluster)
            {
                // The dry run performs every resolution, length, trim and minimum-length check but
                // returns before opening a transaction.
                if (!TryExecuteMerge(document, plan, maxFeet, settings, out var reason, allowOppositeEndTrim: true, dryRun: true))
                {
                    blocked.Add((plan, reason));
                }
            }

            if (blocked.Count > 0)
            {
                DiagnosticsLogger.Log(
                    $"MergeStraight: auto-merge kept {cluster.Count} parallel straight(s) so the runs stay matching; " +
                    $"blocked by {string.Join("; ", blocked.Select(entry => $"straight {entry.Plan.StraightId.Value}: {entry.Reason}"))}");
                continue;
            }

            foreach (var plan in cluster)
            {
                if (TryExecuteMerge(document, plan, maxFeet, settings, out var reason))
                {
                    mergedCount++;
                }
                else
                {
                    DiagnosticsLogger.Log($"MergeStraight: auto-merge failed for straight {plan.StraightId.Value}: {reason}");
                }
            }
        }

        if (mergedCount > 0)
        {
            DiagnosticsLogger.Log($"MergeStraight: auto-merged {mergedCount} boundary straight(s) after bend creation.");
        }

        return mergedCount;
    }

    /// <summary>
    /// Partitions plans into runs. Plans are first bucketed by direction, each compared with the
    /// first member of every existing bucket, and then split within a bucket by overlapping extents
    /// along that first member's axis. Example: extents [8, 12] and [9.5, 12.5] chain into one run,
    /// while [20, 22] starts a new one.
    /// </summary>
    private static List<List<MergePlan>> ClusterParallelPlans(IReadOnlyList<MergePlan> plans)
    {
        var clustersByDirection = new List<List<MergePlan>>();
        foreach (var plan in plans)
        {
            var existing = clustersByDirection.FirstOrDefault(
                cluster => Math.Abs(cluster[0].Direction.DotProduct(plan.Direction)) >= ParallelTolerance);
            if (existing is null)
            {
                existing = new List<MergePlan>();
                clustersByDirection.Add(existing);
            }

            existing.Add(plan);
        }

        var clusters = new List<List<MergePlan>>();
        foreach (var cluster in clustersByDirection)
        {
            var axis = cluster[0].Direction;
            // Extents come from absolute midpoints projected onto the bucket's axis, so
            // side-by-side parallel straights overlap whatever their lateral distance. Sorting by
            // start lets a single pass chain the overlaps.
            var sorted = cluster.OrderBy(plan => plan.Midpoint.DotProduct(axis) - plan.HalfSpanFeet).ToList();
            List<MergePlan>? current = null;
            double currentEnd = double.NegativeInfinity;
            foreach (var plan in sorted)
            {
                var projection = plan.Midpoint.DotProduct(axis);
                var start = projection - plan.HalfSpanFeet;
                var end = projection + plan.HalfSpanFeet;
                // A plan joins the current run when it starts no more than the tolerance past the
                // furthest end seen so far in that run.
                if (current is null || start > currentEnd + LengthToleranceFeet)
                {
                    current = new List<MergePlan>();
                    clusters.Add(current);
                }

                current.Add(plan);
                currentEnd = Math.Max(currentEnd, end);
            }
        }

        return clusters;
    }

    /// <summary>
    /// Plans a merge for one straight. With one connected end it delegates to TryPlanOneSidedMerge.
    /// With two connected ends it requires an inline coupling at each end, a conduit beyond each
    /// coupling, and two different bend groups holding those conduits. Otherwise it returns null
    /// with a reason; on success the reason is empty.
    /// </summary>
    private static MergePlan? TryPlanMerge(
        Document document,
        ElementId straightId,
        HashSet<ElementId> pickedIdSet,
        out string reason,
        IReadOnlyList<BendGroup>? precomputedGroups = null)
    {
        // Only a conduit whose location is a straight line qualifies; arcs and other curves are
        // rejected.
        if (document.GetElement(straightId) is not Conduit conduit ||
            conduit.Location is not LocationCurve ||
            ((LocationCurve)conduit.Location).Curve is not Line)
        {
            reason = "the selected element is not a straight conduit.";
            return null;
        }

        var connectors = GetConnectorPair(conduit);
        if (connectors is null)
        {
            reason = "the selected element is not a straight conduit.";
            return null;
        }

        // A merge candidate must be attached at least at one end.
        var connectedConnectors = connectors.Where(connector => connector.IsConnected).ToList();
        if (connectedConnectors.Count == 0)
        {
            reason = "the straight is not connected to a bend.";
            return null;
        }

        if (connectedConnectors.Count == 1)
        {
            return TryPlanOneSidedMerge(document, straightId, connectedConnectors[0], out reason, precomputedGroups);
        }

        // Each end is judged by its first End-type neighbor, so an end that meets some other
        // fitting first fails here.
        var couplingA = GetAttachedInlineCoupling(connectors[0], straightId);
        var couplingB = GetAttachedInlineCoupling(connectors[1], straightId);
        if (couplingA is null || couplingB is null)
        {
            reason = "both ends of the straight must connect to inline couplings.";
            return null;
        }

        // Callers planning many straights pass the group graph in once instead of
        // rebuilding it per element.
        var groups = precomputedGroups ?? new BendGroupService()
            .Build(document, ExpandConnectedSupportedElements(document, new[] { straightId })).Groups;
        // A conduit that belongs to a bend group is part of a bend itself, not a straight between
        // bends.
        if (groups.Any(group => group.ElementIds.Contains(straightId)))
        {
            reason = "the selected element is part of a bend. Select a straight between two bends.";
            return null;
        }

        var conduitA = GetFarSideConduit(couplingA, straightId);
        var conduitB = GetFarSideConduit(couplingB, straightId);
        if (conduitA is null || conduitB is null)
        {
            reason = "a straight conduit was not found on the far side of each coupling.";
            return null;
        }

        // Each far-side conduit must belong to a bend group, otherwise there is no bend on that
        // side to receive the straight's length.
        var groupA = groups.FirstOrDefault(group => group.ElementIds.Contains(conduitA.Id));
        var groupB = groups.FirstOrDefault(group => group.ElementIds.Contains(conduitB.Id));
        if (groupA is null || groupB is null)
        {
            reason = "a valid bend was not found on each side of the straight.";
            return null;
        }

        // There is nothing to merge when the same bend lands on both ends of the straight.
        if (ReferenceEquals(groupA, groupB))
        {
            reason = "the same bend is on both sides of the straight.";
            return null;
        }

        var centerA = GetCouplingCenter(couplingA);
        var centerB = GetCouplingCenter(couplingB);
        // Coincident centers would leave no direction to normalize, so they are rejected together
        // with unresolvable centers.
        if (centerA is null || centerB is null || centerA.DistanceTo(centerB) < LengthToleranceFeet)
        {
            reason = "the coupling positions could not be resolved.";
            return null;
        }

        // Direction from coupling A toward coupling B. Both bend end conduits must be parallel to
        // it within ParallelTolerance.
        var towardB = (centerB - centerA).Normalize();
        if (!IsConduitParallelTo(conduitA, towardB) || !IsConduitParallelTo(conduitB, towardB))
        {
            reason = "the bend end conduits are not collinear with the straight.";
            return null;
        }

        // The straight's extent comes from its connectors. Example: connectors at x = 2 and x = 6
        // give midpoint x = 4 and half-span 2.
        var launchMidpoint = (connectors[0].Origin + connectors[1].Origin) / 2.0;
        var sideAPicked = groupA.ElementIds.Any(pickedIdSet.Contains);
        var sideBPicked = groupB.ElementIds.Any(pickedIdSet.Contains);

        // Directed only when exactly one side holds a picked conduit; picks on both sides, or on
        // neither, leave the plan aimed at the straight's midpoint.
        var directed = sideAPicked ^ sideBPicked;
        var keepCoupling = couplingA;
        var removeCoupling = couplingB;
        var sideAConduit = conduitA;
        var sideBConduit = conduitB;
        var sideAGroup = groupA;
        var sideBGroup = groupB;
        var targetPoint = launchMidpoint;
        if (directed && sideAPicked)
        {
            // Bends were picked on one side only: the merge is aimed at the coupling on the
            // side that was not picked.
            keepCoupling = couplingB;
            removeCoupling = couplingA;
            sideAConduit = conduitB;
            sideBConduit = conduitA;
            sideAGroup = groupB;
            sideBGroup = groupA;
            targetPoint = centerB;
            // Direction is flipped together with the swap, so it still points from the kept
            // coupling toward the removed one.
            towardB = towardB.Negate();
        }
        else if (directed)
        {
            // Here side B holds the picks, so coupling A is already the kept coupling and the
            // target is its own center.
            targetPoint = centerA;
        }

        reason = string.Empty;
        return new MergePlan
        {
            StraightId = straightId,
            KeepCouplingId = keepCoupling.Id,
            RemoveCouplingId = removeCoupling.Id,
            SideAConduitId = sideAConduit.Id,
            SideBConduitId = sideBConduit.Id,
            GroupAIds = sideAGroup.ElementIds,
            GroupBIds = sideBGroup.ElementIds,
            Direction = towardB,
            Midpoint = launchMidpoint,
            HalfSpanFeet = connectors[0].Origin.DistanceTo(connectors[1].Origin) / 2.0,
            TargetPoint = targetPoint,
            IsDirected = directed
        };
    }

    /// <summary>
    /// One-sided planning: the connected end must reach an inline coupling, the conduit beyond that
    /// coupling must belong to a bend group, and the straight's line must be parallel to that
    /// conduit.
    /// </summary>
    private static MergePlan? TryPlanOneSidedMerge(
        Document document,
        ElementId straightId,
        Connector connectedConnector,
        out string reason,
        IReadOnlyList<BendGroup>? precomputedGroups = null)
    {
        var coupling = GetAttachedInlineCoupling(connectedConnector, straightId);
        if (coupling is null)
        {
            reason = "the straight's connected end must attach to an inline coupling.";
            return null;
        }

        var groups = precomputedGroups ?? new BendGroupService()
            .Build(document, ExpandConnectedSupportedElements(document, new[] { straightId })).Groups;
        // Same rejection as in two-sided planning: a conduit inside a bend group is not a
        // straight.
        if (groups.Any(group => group.ElementIds.Contains(straightId)))
        {
            reason = "the selected element is part of a bend. Select a straight between two bends.";
            return null;
        }

        var bendConduit = GetFarSideConduit(coupling, straightId);
        if (bendConduit is null)
        {
            reason = "a straight conduit was not found on the far side of the coupling.";
            return null;
        }

        var bendGroup = groups.FirstOrDefault(group => group.ElementIds.Contains(bendConduit.Id));
        if (bendGroup is null)
        {
            reason = "a valid bend was not found beyond the coupling.";
            return null;
        }

        // The straight is looked up again because only its connector was passed in, and its line
        // direction is needed for the parallel check.
        if (document.GetElement(straightId) is not Conduit straight ||
            straight.Location is not LocationCurve straightLocation ||
            straightLocation.Curve is not Line straightLine ||
            !IsConduitParallelTo(bendConduit, straightLine.Direction.Normalize()))
        {
            reason = "the bend end conduit is not collinear with the straight.";
            return null;
        }

        reason = string.Empty;
        return new MergePlan
        {
            StraightId = straightId,
            IsOneSided = true,
            RemoveCouplingId = coupling.Id,
            SideAConduitId = bendConduit.Id,
            GroupAIds = bendGroup.ElementIds
        };
    }

    // Gives the plans of each group of two or more parallel straights a common target point:
    // the average of their midpoints, projected onto each straight's axis and clamped so it
    // stays within the straight's own span. Plans without parallel partners keep their
    // midpoint.
    private static void AssignTargetPoints(IReadOnlyList<MergePlan> plans)
    {
        // Buckets are formed by direction alone, comparing each plan with the first member of each
        // bucket; position along or across the axis does not matter here.
        var clusters = new List<List<MergePlan>>();
        foreach (var plan in plans)
        {
            var existing = clusters.FirstOrDefault(
                cluster => Math.Abs(cluster[0].Direction.DotProduct(plan.Direction)) >= ParallelTolerance);
            if (existing is null)
            {
                existing = new List<MergePlan>();
                clusters.Add(existing);
            }

            existing.Add(plan);
        }

        // Single-member buckets are skipped, so a plan without a parallel partner keeps the target
        // set at planning.
        foreach (var cluster in clusters.Where(cluster => cluster.Count > 1))
        {
            var clusterMidpoint = new XYZ(0, 0, 0);
            foreach (var plan in cluster)
            {
                clusterMidpoint += plan.Midpoint;
            }

            clusterMidpoint /= cluster.Count;

            foreach (var plan in cluster)
            {
                // Example: direction X, midpoints (0, 0, 0) and (1, 3, 0) with half-spans of 2
                // average to (0.5, 1.5, 0). Projections of 0.5 and -0.5 put both targets at x =
                // 0.5, well inside the 1.95 clamp.
                var projection = (clusterMidpoint - plan.Midpoint).DotProduct(plan.Direction);
                var maxProjection = Math.Max(0.0, plan.HalfSpanFeet - AlignmentClampMarginFeet);
                projection = Math.Max(-maxProjection, Math.Min(maxProjection, projection));
                plan.TargetPoint = plan.Midpoint + (plan.Direction * projection);
            }
        }
    }

    /// <summary>
    /// Validates a two-sided plan and, unless dryRun is set, executes it. It splits the gap between
    /// the kept coupling and side B's conduit between the two bends and checks each side against
    /// maxFeet using audited bend lengths. It plans trims of the bends' opposite ends when needed,
    /// then rebuilds both side conduits around the moved coupling in one Transaction. Returns false
    /// with a reason on any failed check or exception.
    /// </summary>
    private static bool TryExecuteMerge(
        Document document,
        MergePlan plan,
        double maxFeet,
        BendIdSettings settings,
        out string reason,
        bool allowOppositeEndTrim = true,
        bool dryRun = false)
    {
        reason = string.Empty;
        if (document.GetElement(plan.KeepCouplingId) is not FamilyInstance keepCoupling ||
            document.GetElement(plan.RemoveCouplingId) is not FamilyInstance removeCoupling ||
            document.GetElement(plan.SideAConduitId) is not Conduit sideAConduit ||
            document.GetElement(plan.SideBConduitId) is not Conduit sideBConduit ||
            sideAConduit.Location is not LocationCurve ||
            sideBConduit.Location is not LocationCurve ||
            ((LocationCurve)sideAConduit.Location).Curve is not Line sideALineOld ||
            ((LocationCurve)sideBConduit.Location).Curve is not Line sideBLineOld)
        {
            reason = "an element required for the merge could not be resolved.";
            return false;
        }

        // Connection points are read before anything changes: where the kept coupling meets side A
        // and the straight, the removed coupling's center, and the ends of both side conduits that
        // face the couplings.
        var sideAAttachment = GetConnectorOriginFacing(keepCoupling, plan.SideAConduitId);
        var sideALaunch = GetConnectorOriginFacing(keepCoupling, plan.StraightId);
        var couplingOldCenter = GetCouplingCenter(removeCoupling);
        var farAttachment = GetConnectorOriginFacing(sideAConduit, plan.KeepCouplingId);
        var farLaunch = GetConnectorOriginFacing(sideBConduit, plan.RemoveCouplingId);
        if (sideAAttachment is null || sideALaunch is null || couplingOldCenter is null ||
            farAttachment is null || farLaunch is null)
        {
            reason = "the connection points required for the merge could not be resolved.";
            return false;
        }

        // The gap between the two bends is shared: side A extends by the move and side B by
        // the rest. A side that then exceeds the max length is trimmed at its opposite end.
        var mergedAxis = (sideAAttachment + sideALaunch) / 2.0;
        var towardFar = (couplingOldCenter - mergedAxis).Normalize();
        // mergedAxis is the kept coupling's center, so extension is how far the target lies beyond
        // it toward the removed coupling. availableNow is the gap from the kept coupling's
        // straight-side connector to side B's conduit end, covering the straight plus the removed
        // coupling.
        var extension = (plan.TargetPoint - mergedAxis).DotProduct(towardFar);
        var availableNow = (farLaunch - sideALaunch).DotProduct(towardFar);

        var lengthService = new BendLengthService();
        // Bend lengths are audited per group with the same settings the elongation check uses; the
        // spare is what each bend may still grow before reaching maxFeet.
        var sideALengthFeet = ElongationService.CalculateAuditLengthFeet(document, plan.GroupAIds, settings, lengthService);
        var sideBLengthFeet = ElongationService.CalculateAuditLengthFeet(document, plan.GroupBIds, settings, lengthService);
        var sideASpareFeet = maxFeet - sideALengthFeet;
        var sideBSpareFeet = maxFeet - sideBLengthFeet;
        double moveFeet;
        // When both spares cover the gap, side A takes the target extension, but at least what
        // side B cannot absorb and at most its own spare. Example: max 10, side A 8 (spare 2),
        // side B 9 (spare 1), gap 2.5, extension 1.25: max(1.25, 1.5) = 1.5 and min(1.5, 2) = 1.5,
        // leaving 1.0 for side B, with both bends at or under 10.
        if (availableNow <= sideASpareFeet + sideBSpareFeet + LengthToleranceFeet)
        {
            moveFeet = Math.Min(Math.Max(extension, availableNow - sideBSpareFeet), sideASpareFeet);
        }
        else if (allowOppositeEndTrim)
        {
            // The gap exceeds both bends' spare length: move to the target and trim the
            // opposite ends.
            moveFeet = extension;
        }
        else
        {
            reason = "merging would push a bend past the max length.";
            return false;
        }

        // Example of the trim case: max 10, both sides 9.5, gap 3, extension 1.5. Each side grows
        // 1.5 and overshoots by 1.0, so 1.0 is trimmed from each bend's opposite end.
        var moveVector = towardFar * moveFeet;
        var mergedCenter = sideALaunch + moveVector;
        var sideBExtension = availableNow - moveFeet;
        var sideAOverage = sideALengthFeet + moveFeet - maxFeet;
        var sideBOverage = sideBLengthFeet + sideBExtension - maxFeet;
        // Overages within the tolerance count as zero, so no trim is planned for rounding-level
        // excess.
        var sideAExcess = sideAOverage > LengthToleranceFeet ? sideAOverage : 0.0;
        var sideBExcess = sideBOverage > LengthToleranceFeet ? sideBOverage : 0.0;

        // The opposite terminal is looked up only for a side that actually overflows; when the
        // lookup fails, its own reason is kept instead of the generic one.
        var sideATerminal = sideAExcess > 0.0
            ? GetOppositeTerminal(document, plan.GroupAIds, plan.SideAConduitId, out reason)
            : null;
        if (sideAExcess > 0.0 && (sideATerminal is null || !CanTrim(document, sideATerminal, sideAExcess)))
        {
            reason = string.IsNullOrEmpty(reason)
                ? "the opposite end of a bend is too short to keep it at or below the max length."
                : reason;
            return false;
        }

        // A trim that fits the terminal is still refused when whatever lies beyond the terminal's
        // outer end cannot take it.
        if (sideATerminal is not null && !IsSafeTrimSink(document, sideATerminal, sideAExcess, maxFeet))
        {
            reason = "trimming the opposite end would push the length into a neighboring bend.";
            return false;
        }

        var sideBTerminal = sideBExcess > 0.0
            ? GetOppositeTerminal(document, plan.GroupBIds, plan.SideBConduitId, out reason)
            : null;
        if (sideBExcess > 0.0 && (sideBTerminal is null || !CanTrim(document, sideBTerminal, sideBExcess)))
        {
            reason = string.IsNullOrEmpty(reason)
                ? "the opposite end of a bend is too short to keep it at or below the max length."
                : reason;
            return false;
        }

        if (sideBTerminal is not null && !IsSafeTrimSink(document, sideBTerminal, sideBExcess, maxFeet))
        {
            reason = "trimming the opposite end would push the length into a neighboring bend.";
            return false;
        }

        // The far ends of both side conduits stay fixed. Side A's coupling end moves with the
        // coupling, and side B's end moves to mergedCenter; each conduit must keep at least 0.1 ft
        // measured away from the coupling.
        var sideAFar = FarEndPoint(sideALineOld, farAttachment);
        var sideBFar = FarEndPoint(sideBLineOld, farLaunch);
        var sideAAway = (sideAFar - farAttachment).Normalize();
        var sideBAway = (sideBFar - farLaunch).Normalize();
        if ((sideAFar - (farAttachment + moveVector)).DotProduct(sideAAway) < MinimumConduitLengthFeet ||
            (sideBFar - mergedCenter).DotProduct(sideBAway) < MinimumConduitLengthFeet)
        {
            reason = "a bend end conduit would become too short at the merged coupling location.";
            return false;
        }

        // A dry run stops here, after all checks, with nothing modified.
        if (dryRun)
        {
            reason = string.Empty;
            return true;
        }

        // Note which end of each side conduit faces the merge and what its far end connects
        // to, so both conduits can be rebuilt and reconnected after the coupling moves.
        var moveSideAEnd = sideALineOld.GetEndPoint(0).DistanceTo(farAttachment) <=
            sideALineOld.GetEndPoint(1).DistanceTo(farAttachment);
        var moveSideBEnd = sideBLineOld.GetEndPoint(0).DistanceTo(farLaunch) <=
            sideBLineOld.GetEndPoint(1).DistanceTo(farLaunch);
        // Far-end neighbors are recorded before any edit so that ReconnectFarEnd can rejoin them
        // if a far connector ends up unconnected.
        var sideAFarNeighborIds = GetEndNeighborIds(sideAConduit, sideAFar);
        var sideBFarNeighborIds = GetEndNeighborIds(sideBConduit, sideBFar);

        using var transaction = new Transaction(document, "Merge Straight");
        transaction.Start();
        try
        {
            // Shorten the opposite ends before the coupling is disconnected and moved.
            if (sideATerminal is not null && !TrimOuterEnd(document, sideATerminal, sideAExcess))
            {
                transaction.RollBack();
                reason = "shortening the opposite end of a bend failed.";
                return false;
            }

            if (sideBTerminal is not null && !TrimOuterEnd(document, sideBTerminal, sideBExcess))
            {
                transaction.RollBack();
                reason = "shortening the opposite end of a bend failed.";
                return false;
            }

            // The straight and the removed coupling go first; then the kept coupling is detached
            // from everything and moved, and its connections are rebuilt through ConnectAt below.
            document.Delete(new List<ElementId> { plan.StraightId, plan.RemoveCouplingId });
            ConnectorUtility.DisconnectAllConnections(keepCoupling);
            ElementTransformUtils.MoveElement(document, plan.KeepCouplingId, moveVector);
            // Regenerating updates connector origins, so the nearest-connector lookups that follow
            // see the moved coupling.
            document.Regenerate();

            var mergedCoupling = document.GetElement(plan.KeepCouplingId);
            if (mergedCoupling is null)
            {
                transaction.RollBack();
                reason = "the coupling could not be resolved after moving.";
                return false;
            }

            // Each side is matched to the coupling connector nearest to where that side should now
            // attach: side A at its old attachment shifted by the move, side B at mergedCenter.
            var sideAMovedAttachment = GetNearestConnector(mergedCoupling, sideAAttachment + moveVector);
            var sideBMovedAttachment = GetNearestConnector(mergedCoupling, mergedCenter);
            if (sideAMovedAttachment is null || sideBMovedAttachment is null)
            {
                transaction.RollBack();
                reason = "the coupling's connectors could not be resolved after moving.";
                return false;
            }

            ((LocationCurve)sideAConduit.Location).Curve = moveSideAEnd
                ? Line.CreateBound(sideAMovedAttachment.Origin, sideAFar)
                : Line.CreateBound(sideAFar, sideAMovedAttachment.Origin);
            ((LocationCurve)sideBConduit.Location).Curve = moveSideBEnd
                ? Line.CreateBound(sideBMovedAttachment.Origin, sideBFar)
                : Line.CreateBound(sideBFar, sideBMovedAttachment.Origin);
            // The curves above keep each line's start-to-end order and replace only the endpoint
            // that faced the merge; regenerating again lets ConnectAt find the conduits' new end
            // connectors.
            document.Regenerate();

            // The coupling is fetched again after regeneration before both side conduits are
            // connected to it and the far ends are reconnected.
            mergedCoupling = document.GetElement(plan.KeepCouplingId);
            ConnectAt(document, mergedCoupling, plan.SideAConduitId, sideAAttachment + moveVector);
            ConnectAt(document, mergedCoupling, plan.SideBConduitId, mergedCenter);
            ReconnectFarEnd(document, plan.SideAConduitId, sideAFar, sideAFarNeighborIds);
            ReconnectFarEnd(document, plan.SideBConduitId, sideBFar, sideBFarNeighborIds);

            transaction.Commit();
            DiagnosticsLogger.Log(
                $"MergeStraight: removed straight {plan.StraightId.Value} and coupling {plan.RemoveCouplingId.Value}; " +
                $"extended sides {moveFeet:0.###}'/{sideBExtension:0.###}', trimmed opposite ends {sideAExcess:0.###}'/{sideBExcess:0.###}'.");
            reason = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            // An exception from the edits rolls back this merge only, and the exception message
            // becomes the reason.
            transaction.RollBack();
            reason = exception.Message;
            return false;
        }
    }

    // Merges a straight with one open end into the bend beyond its coupling: the straight and
    // the coupling are removed, the bend's end conduit is extended to the straight's open end,
    // and the bend's opposite end is trimmed by whatever the bend then exceeds the max length.
    private static bool TryExecuteOneSidedMerge(
        Document document,
        MergePlan plan,
        double maxFeet,
        BendIdSettings settings,
        out string reason)
    {
        reason = string.Empty;
        if (document.GetElement(plan.StraightId) is not Conduit straight ||
            document.GetElement(plan.RemoveCouplingId) is not FamilyInstance ||
            document.GetElement(plan.SideAConduitId) is not Conduit keepConduit ||
            keepConduit.Location is not LocationCurve ||
            ((LocationCurve)keepConduit.Location).Curve is not Line keepLineOld)
        {
            reason = "an element required for the merge could not be resolved.";
            return false;
        }

        // The open connector is the straight's end that connects to nothing; it becomes the new
        // end point of the bend end conduit.
        var straightConnectors = GetConnectorPair(straight);
        var openConnector = straightConnectors?.FirstOrDefault(connector => !connector.IsConnected);
        var attachment = GetConnectorOriginFacing(keepConduit, plan.RemoveCouplingId);
        if (openConnector is null || attachment is null)
        {
            reason = "the connection points required for the merge could not be resolved.";
            return false;
        }

        var startPoint = openConnector.Origin;
        var bendFar = FarEndPoint(keepLineOld, attachment);
        var bendToFar = (bendFar - attachment).Normalize();

        // The bend extends to the straight's open end; only the part beyond the max length is
        // trimmed from the bend's opposite end.
        var extension = (attachment - startPoint).DotProduct(bendToFar);
        // Extension is the distance from the open end to the bend conduit's attachment, measured
        // into the bend. Example: a 3 ft straight behind a coupling about 0.2 ft long gives about
        // 3.2; zero or less means the open end does not lie beyond the bend's end.
        if (extension <= 0.0)
        {
            reason = "the straight does not extend beyond the bend's end.";
            return false;
        }

        var lengthService = new BendLengthService();
        // Example: max 10, an audited bend length of 8 and an extension of 3.2 give an excess of
        // 1.2, which is trimmed from the bend's opposite terminal.
        var excess = ElongationService.CalculateAuditLengthFeet(document, plan.GroupAIds, settings, lengthService) + extension - maxFeet;
        excess = excess > LengthToleranceFeet ? excess : 0.0;
        var oppositeConduitInfo = excess > 0.0
            ? GetOppositeTerminal(document, plan.GroupAIds, plan.SideAConduitId, out reason)
            : null;
        if (excess > 0.0 && (oppositeConduitInfo is null || !CanTrim(document, oppositeConduitInfo, excess)))
        {
            reason = string.IsNullOrEmpty(reason)
                ? "the opposite end of the bend is too short to keep it at or below the max length."
                : reason;
            return false;
        }

        if (oppositeConduitInfo is not null && !IsSafeTrimSink(document, oppositeConduitInfo, excess, maxFeet))
        {
            reason = "trimming the opposite end would push the length into a neighboring bend.";
            return false;
        }

        // True when the line's start is the end at the removed coupling, so the new line keeps its
        // direction with the open end replacing that point.
        var movedFirst = keepLineOld.GetEndPoint(0).DistanceTo(attachment) <=
                          keepLineOld.GetEndPoint(1).DistanceTo(attachment);

        using var transaction = new Transaction(document, "Merge Straight");
        transaction.Start();
        try
        {
            // Trim the opposite end before the straight and its coupling are removed.
            if (oppositeConduitInfo is not null && !TrimOuterEnd(document, oppositeConduitInfo, excess))
            {
                transaction.RollBack();
                reason = "shortening the opposite end of the bend failed.";
                return false;
            }

            // Unlike the two-sided path, no regeneration or reconnection follows; the extended
            // conduit simply ends at the straight's former open end.
            document.Delete(new List<ElementId> { plan.StraightId, plan.RemoveCouplingId });
            ((LocationCurve)keepConduit.Location).Curve = movedFirst
                ? Line.CreateBound(startPoint, bendFar)
                : Line.CreateBound(bendFar, startPoint);
            transaction.Commit();

            DiagnosticsLogger.Log(
                $"MergeStraight: absorbed open-ended straight {plan.StraightId.Value} and coupling {plan.RemoveCouplingId.Value}; " +
                $"extended the bend {extension:0.###}', trimmed opposite end {excess:0.###}'.");
            reason = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            transaction.RollBack();
            reason = exception.Message;
            return false;
        }
    }

    // Connects the conduit's connector to the coupling connector nearest the given point,
    // unless the two are already connected.
    private static void ConnectAt(
        Document document,
        Element? coupling,
        ElementId conduitId,
        XYZ point)
    {
        var conduit = document.GetElement(conduitId);
        var couplingConnector = coupling is null ? null : GetNearestConnector(coupling, point);
        var conduitConnector = couplingConnector is not null && conduit is not null
            ? GetNearestConnector(conduit, couplingConnector.Origin)
            : null;
        // If the coupling, the conduit or either connector cannot be found, nothing is connected
        // and no error is raised.
        if (couplingConnector is not null && conduitConnector is not null && !conduitConnector.IsConnectedTo(couplingConnector))
        {
            conduitConnector.ConnectTo(couplingConnector);
        }
    }

    /// <summary>
    /// Reconnects a conduit's far end to the neighbors recorded before the edit, but only when that
    /// end is currently unconnected; each neighbor is joined through its connector nearest to the
    /// far point.
    /// </summary>
    private static void ReconnectFarEnd(
        Document document,
        ElementId conduitId,
        XYZ farPoint,
        IReadOnlyList<ElementId> farNeighborIds)
    {
        var conduit = document.GetElement(conduitId);
        var farConnector = conduit is null ? null : GetNearestConnector(conduit, farPoint);
        if (farConnector is null || farConnector.IsConnected)
        {
            return;
        }

        foreach (var neighborId in farNeighborIds)
        {
            var neighbor = document.GetElement(neighborId);
            var neighborConnector = neighbor is null ? null : GetNearestConnector(neighbor, farPoint);
            if (neighborConnector is not null && !farConnector.IsConnectedTo(neighborConnector))
            {
                farConnector.ConnectTo(neighborConnector);
            }
        }
    }

    // A trim moves the terminal's outer couplings with it. It is safe when nothing is attached
    // there, or when a single inline coupling leads to a straight that stays within the max
    // length after taking the trim and does not lead into another bend.
    private static bool IsSafeTrimSink(
        Document document,
        TerminalConduitInfo terminal,
        double trimFeet,
        double maxFeet)
    {
        // A trim of zero moves nothing, so it is always accepted.
        if (trimFeet <= 0.0)
        {
            return true;
        }

        if (document.GetElement(terminal.ElementId) is not Conduit terminalConduit)
        {
            return false;
        }

        // Only connector or coupling fittings at the outer end are counted; when there are none,
        // the trim is accepted.
        var attached = GetAttachedConnectorOrCouplingIds(terminalConduit, terminal.OuterConnectorOrigin);
        if (attached.Count == 0)
        {
            return true;
        }

        // Several attached fittings, or a single one that is not a straight-through coupling, are
        // refused.
        if (attached.Count > 1 ||
            document.GetElement(attached[0]) is not FamilyInstance coupling ||
            !IsInlineCoupling(coupling))
        {
            return false;
        }

        var sinkConduit = GetFarSideConduit(coupling, terminalConduit.Id);
        if (sinkConduit?.Location is not LocationCurve sinkLocation ||
            sinkLocation.Curve is not Line sinkLine)
        {
            return false;
        }

        // Example: max 10, a 9.5 ft straight beyond the coupling and a 0.6 ft trim make 10.1,
        // which is refused.
        if (sinkLine.Length + trimFeet > maxFeet + LengthToleranceFeet)
        {
            return false;
        }

        var sinkFacing = GetConnectorOriginFacing(sinkConduit, coupling.Id);
        // The straight beyond the coupling must also not end at a bend fitting at its far end.
        return sinkFacing is not null && !FarEndLeadsIntoBend(sinkConduit, FarEndPoint(sinkLine, sinkFacing));
    }

    // True when the conduit's far end connects to a conduit fitting that is not a connector
    // or coupling.
    private static bool FarEndLeadsIntoBend(Conduit conduit, XYZ farPoint)
    {
        var connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList()
                         ?? new List<Connector>();
        // The conduit connector nearest to the far point stands for the far end; MEP systems and
        // the conduit itself are skipped among its neighbors.
        var connector = connectors
            .OrderBy(c => c.Origin.DistanceTo(farPoint))
            .FirstOrDefault();
        if (connector is null)
        {
            return false;
        }

        foreach (Connector neighbor in connector.AllRefs)
        {
            if (neighbor.ConnectorType is not ConnectorType.End)
            {
                continue;
            }

            var neighborOwner = neighbor.Owner;
            if (neighborOwner is null ||
                neighborOwner.Id == conduit.Id ||
                neighborOwner is MEPSystem)
            {
                continue;
            }

            if (neighborOwner.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting &&
                !IsConnectorOrCouplingElement(neighborOwner))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a bend's other end conduit. The bend must have exactly two terminal conduits and one
    /// of them must be nearTerminalId; the other is returned with an empty reason, otherwise null
    /// with a reason.
    /// </summary>
    private static TerminalConduitInfo? GetOppositeTerminal(
        Document document,
        IReadOnlyCollection<ElementId> groupElementIds,
        ElementId nearTerminalId,
        out string reason)
    {
        var terminals = GetTerminalConduits(document, groupElementIds);
        if (terminals.Count != 2)
        {
            reason = "the bend does not have exactly two straight conduit ends, so it cannot be shortened.";
            return null;
        }

        if (terminals.All(terminal => terminal.ElementId != nearTerminalId))
        {
            reason = "the opposite end of the bend could not be resolved.";
            return null;
        }

        var opposite = terminals.FirstOrDefault(terminal => terminal.ElementId != nearTerminalId);
        reason = opposite is null ? "the opposite end of the bend could not be resolved." : string.Empty;
        return opposite;
    }

    /// <summary>
    /// Returns whichever endpoint is farther from nearPoint; on a tie the line's end point is
    /// returned.
    /// </summary>
    private static XYZ FarEndPoint(Line line, XYZ nearPoint)
    {
        var start = line.GetEndPoint(0);
        var end = line.GetEndPoint(1);
        return start.DistanceTo(nearPoint) <= end.DistanceTo(nearPoint) ? end : start;
    }

    private static bool IsConduitParallelTo(Conduit conduit, XYZ direction)
    {
        return conduit.Location is LocationCurve locationCurve &&
               locationCurve.Curve is Line line &&
               Math.Abs(line.Direction.Normalize().DotProduct(direction)) >= ParallelTolerance;
    }

    /// <summary>
    /// Returns the element's connectors only when there are exactly two; any other count, or no
    /// connectors, gives null.
    /// </summary>
    private static List<Connector>? GetConnectorPair(Element element)
    {
        var connectors = ConnectorUtility.GetConnectors(element)?.Cast<Connector>().ToList();
        return connectors?.Count == 2 ? connectors : null;
    }

    /// <summary>
    /// Decides on the first End-type neighbor other than the conduit itself and MEP systems. That
    /// owner is returned only if it is an inline conduit-fitting coupling, otherwise null, and
    /// further neighbors are not examined.
    /// </summary>
    private static FamilyInstance? GetAttachedInlineCoupling(
        Connector connector,
        ElementId selfId)
    {
        foreach (Connector reference in connector.AllRefs)
        {
            if (reference.ConnectorType is not ConnectorType.End)
            {
                continue;
            }

            var owner = reference.Owner;
            if (owner is null || owner.Id == selfId || owner is MEPSystem)
            {
                continue;
            }

            return owner is FamilyInstance familyInstance &&
                   familyInstance.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting &&
                   IsInlineCoupling(familyInstance)
                ? familyInstance
                : null;
        }

        return null;
    }

    /// <summary>
    /// An inline coupling has exactly two connectors whose Z bases point in opposite directions, so
    /// a straight run passes through it. A 90 degree elbow, with a dot product of about 0, fails
    /// the -0.999 test.
    /// </summary>
    private static bool IsInlineCoupling(FamilyInstance fitting)
    {
        var connectors = GetConnectorPair(fitting);
        if (connectors is null)
        {
            return false;
        }

        var baseA = connectors[0].CoordinateSystem?.BasisZ?.Normalize();
        var baseB = connectors[1].CoordinateSystem?.BasisZ?.Normalize();
        return baseA is not null && baseB is not null && baseA.DotProduct(baseB) < -ParallelTolerance;
    }

    /// <summary>
    /// Returns the first End-type neighbor on either coupling connector that is not the coupling,
    /// the straight or an MEP system, cast to Conduit; if that neighbor is not a conduit, the
    /// result is null.
    /// </summary>
    private static Conduit? GetFarSideConduit(
        FamilyInstance coupling,
        ElementId straightId)
    {
        var connectors = GetConnectorPair(coupling);
        if (connectors is null)
        {
            return null;
        }

        foreach (var connector in connectors)
        {
            foreach (Connector reference in connector.AllRefs)
            {
                if (reference.ConnectorType is not ConnectorType.End)
                {
                    continue;
                }

                var owner = reference.Owner;
                if (owner is null || owner.Id == coupling.Id || owner.Id == straightId || owner is MEPSystem)
                {
                    continue;
                }

                return owner as Conduit;
            }
        }

        return null;
    }

    /// <summary>
    /// Midpoint of the coupling's two connector origins, or null when the coupling does not have
    /// exactly two connectors.
    /// </summary>
    private static XYZ? GetCouplingCenter(FamilyInstance coupling)
    {
        var connectors = GetConnectorPair(coupling);
        return connectors is null ? null : (connectors[0].Origin + connectors[1].Origin) / 2.0;
    }

    // Origin of the element's connector that is joined to the given neighboring element.
    private static XYZ? GetConnectorOriginFacing(Element element, ElementId neighborId)
    {
        // Only End-type references count. The first connector with a match wins, and null means no
        // connector of the element touches that neighbor.
        foreach (var connector in ConnectorUtility.GetConnectors(element)?.Cast<Connector>() ?? Enumerable.Empty<Connector>())
        {
            foreach (Connector reference in connector.AllRefs)
            {
                if (reference.ConnectorType is not ConnectorType.End)
                {
                    continue;
                }

                var owner = reference.Owner;
                if (owner is not null && owner.Id == neighborId)
                {
                    return connector.Origin;
                }
            }
        }

        return null;
    }

    // Ids of the elements connected at the given end point of an element, excluding the
    // element itself.
    private static List<ElementId> GetEndNeighborIds(Element element, XYZ endPoint)
    {
        var neighborIds = new List<ElementId>();
        // The connector nearest to endPoint stands for that end; if none is found, the list is
        // empty.
        var connector = GetNearestConnector(element, endPoint);
        if (connector is null)
        {
            return neighborIds;
        }

        foreach (Connector reference in connector.AllRefs)
        {
            if (reference.ConnectorType is not ConnectorType.End)
            {
                continue;
            }

            var owner = reference.Owner;
            if (owner is not null && owner.Id != element.Id && owner is not MEPSystem)
            {
                neighborIds.Add(owner.Id);
            }
        }

        return neighborIds;
    }

    /// <summary>
    /// A trim is feasible when it leaves more than MinimumConduitLengthFeet of the terminal.
    /// Example: a 2 ft terminal allows trims under 1.9 ft.
    /// </summary>
    private static bool CanTrim(Document document, TerminalConduitInfo conduitInfo, double trimFeet)
    {
        if (document.GetElement(conduitInfo.ElementId) is not Conduit conduit ||
            conduit.Location is not LocationCurve locationCurve ||
            locationCurve.Curve is not Line line)
        {
            return false;
        }

        return trimFeet < 0.0 || trimFeet < line.Length - MinimumConduitLengthFeet;
    }

    /// <summary>
    /// Shortens the terminal at its outer end by trimFeet and moves the connector and coupling
    /// fittings attached there by the same vector. Example: line (0,0,0)-(10,0,0) with its outer
    /// end at the start and a 1 ft trim becomes (1,0,0)-(10,0,0).
    /// </summary>
    private static bool TrimOuterEnd(Document document, TerminalConduitInfo conduitInfo, double trimFeet)
    {
        if (document.GetElement(conduitInfo.ElementId) is not Conduit conduit ||
            conduit.Location is not LocationCurve locationCurve ||
            locationCurve.Curve is not Line line)
        {
            return false;
        }

        var start = line.GetEndPoint(0);
        var end = line.GetEndPoint(1);
        var direction = (end - start).Normalize();
        var startIsOuter = start.DistanceTo(conduitInfo.OuterConnectorOrigin) <= end.DistanceTo(conduitInfo.OuterConnectorOrigin);
        var moveVector = startIsOuter ? direction * trimFeet : direction.Negate() * trimFeet;
        var attachedIds = GetAttachedConnectorOrCouplingIds(conduit, conduitInfo.OuterConnectorOrigin);
        if (attachedIds.Count > 0)
        {
            ElementTransformUtils.MoveElements(document, attachedIds, moveVector);
        }

        var newStart = startIsOuter ? start + moveVector : start;
        var newEnd = startIsOuter ? end : end + moveVector;
        // The fittings have already moved when this returns false; both callers then roll back the
        // transaction, which undoes that move too.
        if (newStart.DistanceTo(newEnd) <= MinimumConduitLengthFeet)
        {
            return false;
        }

        locationCurve.Curve = Line.CreateBound(newStart, newEnd);
        return true;
    }

    /// <summary>
    /// Collects connector or coupling fittings on the conduit end nearest to outerConnectorOrigin,
    /// whatever their connector type; other kinds of fittings there are left out, and repeated
    /// owners are removed.
    /// </summary>
    private static List<ElementId> GetAttachedConnectorOrCouplingIds(
        Conduit conduit,
        XYZ outerConnectorOrigin)
    {
        var ids = new List<ElementId>();
        var connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList()
                         ?? new List<Connector>();
        if (connectors.Count == 0)
        {
            return ids;
        }

        // Use the end nearest the outer connector, so a trim moves only that end's
        // connectors and couplings.
        var connector = connectors
            .OrderBy(c => c.Origin.DistanceTo(outerConnectorOrigin))
            .FirstOrDefault();
        if (connector is null)
        {
            return ids;
        }

        foreach (Connector reference in connector.AllRefs)
        {
            var owner = reference.Owner;
            if (owner is not null && owner.Id != conduit.Id && IsConnectorOrCouplingElement(owner))
            {
                ids.Add(owner.Id);
            }
        }

        return ids.Distinct().ToList();
    }

    /// <summary>
    /// A conduit fitting counts when its alleBex_SubCategoryId text contains 'connector' in any
    /// letter case, or when ElementClassification.IsCouplingElement accepts it; elements that are
    /// not conduit fittings never count.
    /// </summary>
    private static bool IsConnectorOrCouplingElement(Element? element)
    {
        if (element is null ||
            element.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
        {
            return false;
        }

        var subCategory = element.LookupParameter("alleBex_SubCategoryId")?.AsString();
        if (!string.IsNullOrWhiteSpace(subCategory) &&
            subCategory.Trim().IndexOf("connector", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return ElementClassification.IsCouplingElement(element, false);
    }

    /// <summary>
    /// A bend's terminal conduits are its straight conduits with exactly two connectors, exactly
    /// one of which touches another member of the group; conduits joined to the group at both ends
    /// or at neither are skipped.
    /// </summary>
    private static IReadOnlyList<TerminalConduitInfo> GetTerminalConduits(
        Document document,
        IReadOnlyCollection<ElementId> groupElementIds)
    {
        var groupIdSet = groupElementIds.ToHashSet();
        var terminals = new List<TerminalConduitInfo>();

        foreach (var id in groupElementIds)
        {
            if (document.GetElement(id) is not Conduit conduit ||
                conduit.Location is not LocationCurve ||
                ((LocationCurve)conduit.Location).Curve is not Line)
            {
                continue;
            }

            var connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList()
                             ?? new List<Connector>();
            if (connectors.Count != 2)
            {
                continue;
            }

            var firstHasGroupNeighbor = ConnectorHasGroupNeighbor(conduit.Id, connectors[0], groupIdSet);
            var secondHasGroupNeighbor = ConnectorHasGroupNeighbor(conduit.Id, connectors[1], groupIdSet);
            if (firstHasGroupNeighbor == secondHasGroupNeighbor)
            {
                continue;
            }

            // The outer connector is the one that does not touch the group.
            var outerConnector = firstHasGroupNeighbor ? connectors[1] : connectors[0];
            terminals.Add(new TerminalConduitInfo
            {
                ElementId = conduit.Id,
                OuterConnectorOrigin = outerConnector.Origin
            });
        }

        return terminals;
    }

    /// <summary>
    /// Any reference whose owner is in the group, other than the conduit itself, counts, whatever
    /// its connector type.
    /// </summary>
    private static bool ConnectorHasGroupNeighbor(
        ElementId ownerId,
        Connector connector,
        HashSet<ElementId> groupIdSet)
    {
        foreach (Connector reference in connector.AllRefs)
        {
            var owner = reference.Owner;
            if (owner is not null && owner.Id != ownerId && groupIdSet.Contains(owner.Id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Breadth-first walk over conduit and conduit-fitting connections, starting from the seeds.
    /// Ids enter the result before their element is checked, so seeds that are deleted or of other
    /// categories still appear in it but are not expanded.
    /// </summary>
    private static IReadOnlyCollection<ElementId> ExpandConnectedSupportedElements(Document document, IEnumerable<ElementId> seedIds)
    {
        var queue = new Queue<ElementId>(seedIds.Where(id => id is not null && id != ElementId.InvalidElementId));
        var accepted = new HashSet<ElementId>();

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            if (!accepted.Add(currentId))
            {
                continue;
            }

            var element = document.GetElement(currentId);
            if (element is null || !IsSupportedElement(element))
            {
                continue;
            }

            foreach (var neighborId in GetConnectedSupportedNeighborIds(element))
            {
                if (!accepted.Contains(neighborId))
                {
                    queue.Enqueue(neighborId);
                }
            }
        }

        return accepted;
    }

    /// <summary>
    /// Yields the supported owners attached to each connected connector of the element; a neighbor
    /// can be yielded more than once, which the walk's accepted set absorbs.
    /// </summary>
    private static IEnumerable<ElementId> GetConnectedSupportedNeighborIds(Element? element)
    {
        var connectors = ConnectorUtility.GetConnectors(element);
        if (connectors is null)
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
                var owner = reference.Owner;
                if (owner is not null && owner.Id != element.Id && IsSupportedElement(owner))
                {
                    yield return owner.Id;
                }
            }
        }
    }

    /// <summary>
    /// Conduits and conduit fittings are supported; elements without a category are not.
    /// </summary>
    private static bool IsSupportedElement(Element? element)
    {
        var categoryId = element?.Category?.Id.Value;
        return categoryId.HasValue &&
               (categoryId.Value == (long)BuiltInCategory.OST_ConduitFitting ||
                categoryId.Value == (long)BuiltInCategory.OST_Conduit);
    }

    /// <summary>
    /// Every nearest-connector lookup in this class goes through ConnectorUtility via this wrapper.
    /// </summary>
    private static Connector? GetNearestConnector(Element element, XYZ point)
    {
        return ConnectorUtility.GetNearestConnector(element, point);
    }
}
