/*
 * Splits each selected multi-bend conduit group back into separate bends by cutting the straight
 * that runs between two of the group's fittings. The user's clicks are grown into whole connected
 * conduit and fitting networks, which are then built into bend groups. Each group's internal
 * straights are found and screened with no writes. The cut position is then computed from the
 * audited lengths on either side and the settings' maximum length. All splits, follow-up merges,
 * coupling alignment and the optional length refresh run inside one transaction group that is
 * assimilated on success and rolled back otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;

namespace alleBex.BendId.Integration.Commands;

/// <summary>
/// Split Bend: breaks a picked bend (two or more bends) back into its individual
/// bends by splitting the single internal straight at a length that keeps each side
/// within the settings' maximum length, joining each piece to its nearest bend with a Union.
/// </summary>
/// <remarks>
/// The whole command is ONE Revit transaction group AND ONE undo step: every split +
/// regeneration + boundary-straight merge + coupling re-alignment + reachable refresh
/// rolls back as a unit on any exception or when nothing was split.
/// </remarks>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class SplitBendCommand : IExternalCommand
{
    // The only hard floor on a split piece's length.
    private const double MinimumPieceFeet = 0.25;

    /// <summary>
    /// Revit entry point; it delegates to Run so other code can start the same flow from a
    /// UIApplication.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return Run(commandData.Application);
    }

    /// <summary>
    /// Returns Failed with no document, Cancelled when the pick is abandoned or nothing is split,
    /// and Succeeded only when at least one straight was split.
    /// </summary>
    internal static Result Run(UIApplication uiApplication)
    {
        var uiDocument = uiApplication.ActiveUIDocument;
        var document = uiDocument?.Document;
        if (uiDocument is null || document is null)
        {
            TaskDialog.Show("Split Bend", "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        // The selection is cleared before the pick prompt, so the pick starts from an empty
        // selection.
        SelectionUtility.ClearSelection(uiDocument);

        // Settings are read once, and the same maximum length is used for every cut position and
        // for the later merge and alignment passes.
        var settings = BendIdSettingsStorage.Load(document);
        var maxFeet = settings.EffectiveMaxLengthFeet;

        var pickedIds = PickElements(uiDocument);
        if (pickedIds.Count is 0)
        {
            return Result.Cancelled;
        }

        // Clicks on single elements are widened here so that BendGroupService sees complete
        // groups. The filter then keeps only groups with at least two family instances, meaning at
        // least two fittings.
        var expandedGroupIds = ExpandConnectedSupportedElements(document, pickedIds);
        var groups = new BendGroupService().Build(document, expandedGroupIds).Groups
            .Where(group => group.ElementIds.Count(id => document.GetElement(id) is FamilyInstance) >= 2)
            .ToList();

        // Phase 1 (prepare, no Revit writes): resolve each bend's internal straight. An
        // unresolvable group is skipped, never a failure.
        var preparedGroups = new List<(ElementId ConduitId, IReadOnlyCollection<ElementId> GroupIds)>();
        // Collects user-facing reasons. Identical messages are de-duplicated when shown.
        var skipped = new List<string>();
        foreach (var group in groups)
        {
            if (group.ElementIds.Count(id => document.GetElement(id) is FamilyInstance) < 2)
            {
                continue;
            }

            // A hash set of the group's ids makes the per-connector membership tests in
            // IsInternalStraight cheap.
            var groupIdSet = group.ElementIds.ToHashSet();
            // A group can have more than one straight joining two of its fittings, and each one
            // becomes its own split candidate.
            var candidates = group.ElementIds
                .Where(id => document.GetElement(id) is Conduit conduit && IsInternalStraight(conduit, groupIdSet))
                .ToList();
            if (candidates.Count is 0)
            {
                skipped.Add("A bend was skipped: no straight was found between its bends to split.");
                continue;
            }

            foreach (var candidateId in candidates)
            {
                // Straights shorter than 0.5 ft are dropped here. This guarantees ClampKeep's
                // range of 0.25 ft to length minus 0.25 ft is never empty. The continue skips only
                // this candidate, not the rest of the group.
                if (document.GetElement(candidateId) is Conduit candidateConduit &&
                    candidateConduit.Location is LocationCurve candidateLocation &&
                    candidateLocation.Curve is Line candidateLine &&
                    candidateLine.Length < 0.5)
                {
                    skipped.Add("A bend was skipped: the straight between its bends is too short to split.");
                    continue;
                }

                preparedGroups.Add((candidateId, group.ElementIds));
            }
        }

        // This message appears only when nothing qualified and nothing was skipped. If every
        // candidate was skipped, the flow still enters the transaction group, rolls it back and
        // reports the skip reasons.
        if (preparedGroups.Count is 0 && skipped.Count is 0)
        {
            TaskDialog.Show("Split Bend", "No bends with two or more bends were found in the selection.");
            return Result.Cancelled;
        }

        // Disposing the group through using covers the paths where neither Assimilate nor RollBack
        // has run.
        using var transactionGroup = new TransactionGroup(document, "Split Bend");
        transactionGroup.Start();
        var splitCount = 0;
        var mergedCount = 0;

        try
        {
            // Phase 2 (write, one inner transaction for all splits): each straight is split
            // at the computed keep length (pieces are never shorter than 0.25 ft) and
            // joined to its nearest bend with a Union.
            if (preparedGroups.Count > 0)
            {
                // One inner transaction holds every split, so a run with no successful split can
                // be discarded as a whole.
                using var innerTransaction = new Transaction(document, "Split Bend");
                innerTransaction.Start();

                foreach (var (conduitId, groupIds) in preparedGroups)
                {
                    // The straight is looked up again after earlier splits in this loop have
                    // changed the document. One that no longer resolves as a conduit with a line
                    // location is reported by its id rather than stopping the command.
                    if (document.GetElement(conduitId) is not Conduit conduit ||
                        conduit.Location is not LocationCurve location ||
                        location.Curve is not Line line)
                    {
                        skipped.Add($"Element {conduitId.Value}: the straight could not be resolved.");
                        continue;
                    }

                    // The keep length is measured from endpoint 0, the same point passed to the
                    // split below. Side A in ComputeSplitKeepFeet is therefore always the piece
                    // that starts at endpoint 0.
                    var keepFeet = ComputeSplitKeepFeet(document, groupIds, conduit, line, maxFeet, settings);

                    if (CreateBendCommand.TrySplitConduitWithUnion(
                        document, conduitId, line.GetEndPoint(0), keepFeet, out var reason))
                    {
                        splitCount++;
                        // Regeneration is manual, so the model is regenerated after each
                        // successful split before the next straight is resolved and split.
                        document.Regenerate();
                    }
                    else
                    {
                        skipped.Add($"Element {conduitId.Value}: {reason}");
                    }
                }

                // Committing only with at least one split avoids leaving an empty committed
                // transaction inside the group.
                if (splitCount > 0)
                {
                    innerTransaction.Commit();
                }
                else
                {
                    innerTransaction.RollBack();
                }
            }

            // Phase 3 (same transaction group so splits + merges are one outcome): merge the
            // boundary straights toward the maximum length, re-align the couplings across
            // runs, then refresh the reachable network if the settings say so.
            if (splitCount > 0)
            {
                // The merge, alignment and length refresh are seeded from the original picked ids,
                // not from the new pieces. They run only when a split happened.
                mergedCount = MergeStraightCommand.ExecuteAutoMerge(document, pickedIds, maxFeet);
                AlignBendsCommand.AlignCouplingsAcrossRuns(document, pickedIds, maxFeet);

                if (PostEditLengthCheck.ShouldRun(settings))
                {
                    var postEditMessage = PostEditLengthCheck.ApplyToReachable(
                        document, pickedIds, settings);
                    if (postEditMessage is not null)
                    {
                        TaskDialog.Show("Elongation", postEditMessage);
                    }
                }
            }
        }
        catch
        {
            // Any exception undoes the whole group, including committed splits, and is then
            // rethrown to Revit.
            transactionGroup.RollBack();
            throw;
        }

        if (splitCount > 0)
        {
            // Assimilate folds the inner transactions and later edits into the single "Split Bend"
            // undo step.
            transactionGroup.Assimilate();
            DiagnosticsLogger.Log($"SplitBend: split {splitCount} straight(s), merged {mergedCount} boundary straight(s).");
        }
        else
        {
            transactionGroup.RollBack();
        }

        // A fully successful run with no skips shows no dialog and is only logged.
        if (skipped.Count > 0 || splitCount == 0)
        {
            var resultMessage = splitCount > 0
                ? $"Split {splitCount} bend location(s) into individual bends."
                : "No bends were split.";
            if (skipped.Count > 0)
            {
                resultMessage += "\n\n" + string.Join("\n", skipped.Distinct());
            }

            TaskDialog.Show("Split Bend", resultMessage);
        }

        // Cancelled is returned even when skip reasons were shown, because the document was left
        // unchanged.
        return splitCount > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// Click-selection of the bends to split (conduit and conduit fittings); cascade
    /// expansion (<see cref="ExpandConnectedSupportedElements"/>) turns the clicks into
    /// full bend groups.
    /// </summary>
    private static IReadOnlyList<ElementId> PickElements(UIDocument uiDocument)
    {
        // Only conduits and conduit fittings can be picked, through
        // ConduitAndFittingSelectionFilter.
        try
        {
            return uiDocument.Selection
                .PickObjects(ObjectType.Element, new ConduitAndFittingSelectionFilter(), "Select bends with two or more bends to split, then click Finish.")
                .Select(reference => reference.ElementId)
                .ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Pressing Esc or cancelling the pick gives an empty list, which Run treats as
            // Cancelled.
            return Array.Empty<ElementId>();
        }
    }

    /// <summary>
    /// Computes how much of the internal straight to keep, measured from its start point.
    /// The split starts at the middle and is moved just far enough that each side (its own
    /// fixed length plus the straight an inline fitting beyond it would absorb) stays within
    /// the maximum length. When both sides cannot fit that way, the absorbable straights are
    /// left out; when they still cannot fit, the middle is kept. No piece is ever shorter than
    /// the minimum piece length.
    /// </summary>
    private static double ComputeSplitKeepFeet(
        Document document,
        IReadOnlyCollection<ElementId> groupIds,
        Conduit internalConduit,
        Line line,
        double maxFeet,
        BendIdSettings settings)
    {
        // The starting keep length is half the straight, which is what is returned whenever the
        // side constraints cannot be used.
        var fullFeet = line.Length / 2.0;

        var groupIdSet = groupIds.ToHashSet();
        var sideAId = GetInGroupFittingNeighborId(internalConduit, line.GetEndPoint(0), groupIdSet);
        var sideBId = GetInGroupFittingNeighborId(internalConduit, line.GetEndPoint(1), groupIdSet);
        // If either end of the straight does not connect to one of the group's fittings, there is
        // no side to measure, and the clamped midpoint is used.
        if (sideAId is null || sideBId is null)
        {
            return ClampKeep(fullFeet, line.Length);
        }

        var excludedId = internalConduit.Id;
        // Excluding the internal straight stops the walk from side A's fitting from crossing over
        // through this straight into side B.
        var sideAIds = CollectSideElements(document, sideAId, groupIdSet, excludedId);
        var sideBIds = CollectSideElements(document, sideBId, groupIdSet, excludedId);

        var lengthService = new BendLengthService();
        // Fixed lengths are each side's audited length as computed by ElongationService, excluding
        // the straight being split.
        var fixedAFeet = ElongationService.CalculateAuditLengthFeet(document, sideAIds, settings, lengthService);
        var fixedBFeet = ElongationService.CalculateAuditLengthFeet(document, sideBIds, settings, lengthService);
        var absorbAFeet = EstimateAbsorbFeet(document, sideAIds, groupIdSet);
        var absorbBFeet = EstimateAbsorbFeet(document, sideBIds, groupIdSet);

        // maxKeep is the most that side A can take, and minKeep is the least it must take so that
        // side B's remainder fits. For example, with length 10, max 8, fixedA 3, absorbA 1, fixedB
        // 2 and absorbB 0, maxKeep is 4 and minKeep is 4, so the keep length is 4. Side A then
        // totals 3+4+1=8 and side B totals 2+6=8.
        var maxKeepFeet = maxFeet - fixedAFeet - absorbAFeet;
        var minKeepFeet = line.Length - (maxFeet - fixedBFeet - absorbBFeet);
        // If the window is empty with absorbable straights included, it is recomputed without
        // them. For example, raising absorbA to 3 in the example above gives maxKeep 2 and minKeep
        // 4, so absorbA is dropped and maxKeep becomes 5.
        if (minKeepFeet > maxKeepFeet)
        {
            maxKeepFeet = maxFeet - fixedAFeet;
            minKeepFeet = line.Length - (maxFeet - fixedBFeet);
        }

        // If the window is still empty, the midpoint is kept unchanged. Otherwise the midpoint is
        // moved only as far as needed to enter the window.
        if (minKeepFeet <= maxKeepFeet)
        {
            fullFeet = Math.Min(Math.Max(fullFeet, minKeepFeet), maxKeepFeet);
        }

        return ClampKeep(fullFeet, line.Length);
    }

    /// <summary>
    /// Keeps both pieces at least MinimumPieceFeet long. For example, a 0.5 ft straight always gets
    /// a keep length of 0.25.
    /// </summary>
    private static double ClampKeep(double keepFeet, double lengthFeet)
    {
        return Math.Min(Math.Max(keepFeet, MinimumPieceFeet), lengthFeet - MinimumPieceFeet);
    }

    /// <summary>
    /// Uses the conduit connector nearest the given endpoint. The first End reference owned by a
    /// different family instance in the group is returned, and null means no such fitting at that
    /// end.
    /// </summary>
    private static ElementId? GetInGroupFittingNeighborId(Conduit conduit, XYZ endPoint, HashSet<ElementId> groupIdSet)
    {
        var connector = ConnectorUtility.GetNearestConnector(conduit, endPoint);
        if (connector is null)
        {
            return null;
        }

        foreach (Connector reference in connector.AllRefs)
        {
            if (reference.ConnectorType != ConnectorType.End)
            {
                continue;
            }

            var owner = reference.Owner;
            if (owner is FamilyInstance && owner.Id != conduit.Id && groupIdSet.Contains(owner.Id))
            {
                return owner.Id;
            }
        }

        return null;
    }

    private static IReadOnlyCollection<ElementId> CollectSideElements(
        Document document,
        ElementId seedId,
        HashSet<ElementId> groupIdSet,
        ElementId excludedId)
    {
        // This is a breadth-first walk confined to the group. The excluded id acts as a wall, and
        // neighbours outside the group are filtered when dequeued rather than when enqueued.
        var stack = new Queue<ElementId>();
        var visited = new HashSet<ElementId>();
        stack.Enqueue(seedId);

        while (stack.Count > 0)
        {
            var currentId = stack.Dequeue();
            if (currentId == excludedId || !groupIdSet.Contains(currentId) || !visited.Add(currentId))
            {
                continue;
            }

            var element = document.GetElement(currentId);
            if (element is null)
            {
                continue;
            }

            foreach (var neighborId in GetConnectedSupportedNeighborIds(element))
            {
                if (!visited.Contains(neighborId))
                {
                    stack.Enqueue(neighborId);
                }
            }
        }

        // The visited set includes the seed fitting itself, so the side's audited length covers
        // its fitting.
        return visited;
    }

    /// <summary>
    /// Looks for a straight just beyond the group that sits between two inline fittings. The first
    /// match returns that straight's length plus the outer fitting's connector spacing, and if no
    /// conduit on the side has such a pattern the result is 0.
    /// </summary>
    private static double EstimateAbsorbFeet(
        Document document,
        IReadOnlyCollection<ElementId> sideIds,
        HashSet<ElementId> groupIdSet)
    {
        foreach (var sideId in sideIds)
        {
            if (document.GetElement(sideId) is not Conduit sideConduit)
            {
                continue;
            }

            var sideConnectors = ConnectorUtility.GetConnectors(sideConduit)?.Cast<Connector>().ToList() ?? new List<Connector>();
            foreach (Connector endConnector in sideConnectors)
            {
                var outerFitting = GetOuterInlineFitting(endConnector, sideConduit.Id, groupIdSet);
                if (outerFitting is null)
                {
                    continue;
                }

                // The straight on the far side of the outer fitting must be a line-based conduit,
                // or this connector is ignored.
                var farSideConduit = GetFarSideConduit(outerFitting, sideConduit.Id);
                if (farSideConduit?.Location is not LocationCurve farLocation ||
                    farLocation.Curve is not Line farLine)
                {
                    continue;
                }

                // The far fitting is taken at the end of that straight farther from the near
                // connector, and it must also be inline for the straight to count as absorbable.
                var farConnector = ConnectorUtility.GetNearestConnector(farSideConduit, FarPoint(farLine, endConnector.Origin));
                var farFitting = (farConnector is null ? null : GetEndNeighbor(farConnector, farSideConduit.Id)) as FamilyInstance;
                if (farFitting is null || !IsInlineFitting(farFitting))
                {
                    continue;
                }

                var fittingConnectors = ConnectorUtility.GetConnectors(outerFitting)?.Cast<Connector>().ToList() ?? new List<Connector>();
                // The fitting's own length is the distance between its two connector origins.
                // Fittings that do not have exactly two connectors add 0.
                var betweenEndsFeet = fittingConnectors.Count == 2
                    ? fittingConnectors[0].Origin.DistanceTo(fittingConnectors[1].Origin)
                    : 0.0;
                return farLine.Length + betweenEndsFeet;
            }
        }

        return 0.0;
    }

    /// <summary>
    /// The first End reference outside the group decides the result. If that owner is not an inline
    /// family instance, null is returned without checking other references.
    /// </summary>
    private static FamilyInstance? GetOuterInlineFitting(Connector connector, ElementId selfId, HashSet<ElementId> groupIdSet)
    {
        foreach (Connector refConnector in connector.AllRefs)
        {
            if (refConnector.ConnectorType != ConnectorType.End)
            {
                continue;
            }

            var owner = refConnector.Owner;
            if (owner is null || owner.Id == selfId || owner is MEPSystem || groupIdSet.Contains(owner.Id))
            {
                continue;
            }

            return owner is FamilyInstance fi && IsInlineFitting(fi) ? fi : null;
        }

        return null;
    }

    /// <summary>
    /// Returns the first End-connected neighbour that is neither the fitting nor the near conduit.
    /// It returns null, without searching further, when that neighbour is not a conduit.
    /// </summary>
    private static Conduit? GetFarSideConduit(FamilyInstance fitting, ElementId nearNeighborId)
    {
        var fittingConnectors = ConnectorUtility.GetConnectors(fitting)?.Cast<Connector>().ToList() ?? new List<Connector>();
        foreach (Connector connector in fittingConnectors)
        {
            foreach (Connector refConnector in connector.AllRefs)
            {
                if (refConnector.ConnectorType != ConnectorType.End)
                {
                    continue;
                }

                var owner = refConnector.Owner;
                if (owner is null ||
                    owner.Id == fitting.Id ||
                    owner.Id == nearNeighborId ||
                    owner is MEPSystem)
                {
                    continue;
                }

                return owner as Conduit;
            }
        }

        return null;
    }

    /// <summary>
    /// System owners are skipped so that only physical neighbours are returned.
    /// </summary>
    private static Element? GetEndNeighbor(Connector connector, ElementId selfId)
    {
        foreach (Connector refConnector in connector.AllRefs)
        {
            if (refConnector.ConnectorType != ConnectorType.End)
            {
                continue;
            }

            var owner = refConnector.Owner;
            if (owner is not null && owner.Id != selfId && owner is not MEPSystem)
            {
                return owner;
            }
        }

        return null;
    }

    /// <summary>
    /// A fitting counts as inline when it has exactly two connectors whose Z axes point opposite
    /// within about 2.6 degrees, a dot product below -0.999. A straight coupling qualifies, and an
    /// elbow does not.
    /// </summary>
    private static bool IsInlineFitting(FamilyInstance fitting)
    {
        var connectors = ConnectorUtility.GetConnectors(fitting)?.Cast<Connector>().ToList() ?? new List<Connector>();
        if (connectors.Count != 2)
        {
            return false;
        }

        var basisZ0 = connectors[0].CoordinateSystem?.BasisZ?.Normalize();
        var basisZ1 = connectors[1].CoordinateSystem?.BasisZ?.Normalize();
        return basisZ0 is not null && basisZ1 is not null && basisZ0.DotProduct(basisZ1) < -0.999;
    }

    /// <summary>
    /// Returns the endpoint farther from the given point, with ties going to endpoint 1.
    /// </summary>
    private static XYZ FarPoint(Line line, XYZ nearPoint)
    {
        var p0 = line.GetEndPoint(0);
        var p1 = line.GetEndPoint(1);
        return p0.DistanceTo(nearPoint) > p1.DistanceTo(nearPoint) ? p0 : p1;
    }

    /// <summary>
    /// A conduit counts as internal only when it has exactly two connectors and each one is
    /// End-connected to a family instance of the same group.
    /// </summary>
    private static bool IsInternalStraight(Conduit conduit, HashSet<ElementId> groupIdSet)
    {
        var connectors = ConnectorUtility.GetConnectors(conduit)?.Cast<Connector>().ToList() ?? new List<Connector>();
        if (connectors.Count != 2)
        {
            return false;
        }

        foreach (var connector in connectors)
        {
            bool connectedToFitting = false;
            foreach (Connector reference in connector.AllRefs)
            {
                if (reference.ConnectorType != ConnectorType.End) continue;
                var owner = reference.Owner;
                if (owner is FamilyInstance && owner.Id != conduit.Id && groupIdSet.Contains(owner.Id))
                {
                    connectedToFitting = true;
                    break;
                }
            }

            if (!connectedToFitting)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Expands the picked elements across every connected conduit and conduit fitting,
    /// so the clicks become whole bend groups.
    /// </summary>
    private static IReadOnlyCollection<ElementId> ExpandConnectedSupportedElements(Document document, IEnumerable<ElementId> seedIds)
    {
        // Invalid ids are removed before the breadth-first walk. An id is recorded before its
        // category is checked, so unsupported seeds stay in the result but are never expanded.
        var stack = new Queue<ElementId>(seedIds.Where(id => id != null && id != ElementId.InvalidElementId));
        var expanded = new HashSet<ElementId>();

        while (stack.Count > 0)
        {
            var currentId = stack.Dequeue();
            if (!expanded.Add(currentId))
            {
                continue;
            }

            var element = document.GetElement(currentId);
            if (!IsSupportedElement(element))
            {
                continue;
            }

            foreach (var neighborId in GetConnectedSupportedNeighborIds(element!))
            {
                if (!expanded.Contains(neighborId))
                {
                    stack.Enqueue(neighborId);
                }
            }
        }

        return expanded;
    }

    /// <summary>
    /// Unlike the End-only lookups above, this follows every reference of each connected connector.
    /// It can yield the same id more than once, and callers remove duplicates with their visited
    /// sets.
    /// </summary>
    private static IEnumerable<ElementId> GetConnectedSupportedNeighborIds(Element element)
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
                if (reference.Owner is Element owner && owner.Id != element.Id && IsSupportedElement(owner))
                {
                    yield return owner.Id;
                }
            }
        }
    }

    /// <summary>
    /// A null element or a missing category yields false, because the nullable category id then
    /// matches neither built-in category.
    /// </summary>
    private static bool IsSupportedElement(Element? element)
    {
        var categoryId = element?.Category?.Id.Value;
        return categoryId == (long)BuiltInCategory.OST_Conduit
            || categoryId == (long)BuiltInCategory.OST_ConduitFitting;
    }
}
