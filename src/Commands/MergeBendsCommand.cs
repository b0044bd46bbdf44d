/*
 * Merges two or more bends that the user picks, when couplings join them, into single bends and
 * then trims any merged bend that comes out longer than the configured maximum. The picked
 * conduits and fittings are widened by walking their connections and grouped into bends. Inline
 * couplings whose two sides touch different picked groups are merged one by one by a shared
 * helper, which returns the conduit that remains. Groups are then rebuilt from those conduits, and
 * any excess over the max is split off the two outer ends. All edits share one transaction group,
 * so a single undo reverses them, and the whole group is rolled back when nothing merges or an
 * exception escapes.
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

namespace alleBex.BendId.Integration.Commands
{
    /// <summary>
    /// Manual transaction mode is required because the command opens its own TransactionGroup and
    /// Transactions instead of running inside one that Revit supplies.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal sealed class MergeBendsCommand : IExternalCommand
    {
        /// <summary>
        /// Lengths in feet within this margin count as equal, so an excess of 0.001 ft or less is
        /// treated as none.
        /// </summary>
        private const double LengthToleranceFeet = 0.001;
        /// <summary>
        /// Smallest piece, 0.25 ft (3 inches), that a split may leave on either side of the cut.
        /// </summary>
        private const double MinimumPieceFeet = 0.25;
        /// <summary>
        /// Threshold for the dot product of a coupling's two connector axes; it accepts axes within
        /// about 2.6 degrees of exactly opposite.
        /// </summary>
        private const double ParallelTolerance = 0.999;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Run needs only the UIApplication, so it can also be called without
            // ExternalCommandData.
            return Run(commandData.Application);
        }

        internal static Result Run(UIApplication uiApplication)
        {
            UIDocument uiDocument = uiApplication.ActiveUIDocument;
            Document document = uiDocument?.Document;

            if (uiDocument == null || document == null)
            {
                TaskDialog.Show("Merge Bends", "Open a Revit project document before running this command.");
                return Result.Failed;
            }

            SelectionUtility.ClearSelection(uiDocument);

            // Settings are read once before any edit, and the same max length applies to every
            // merged group.
            BendIdSettings settings = BendIdSettingsStorage.Load(document);
            double maxFeet = settings.EffectiveMaxLengthFeet;

            // An empty list means the pick was cancelled or nothing was picked.
            IReadOnlyList<ElementId> pickedIds = PickElements(uiDocument);
            if (pickedIds.Count == 0)
            {
                return Result.Cancelled;
            }

            // A pick may cover only part of a bend, so the connection walk hands the group service
            // whole bends together with the couplings between them.
            IReadOnlyCollection<ElementId> expandedIds = ExpandConnectedSupportedElements(document, pickedIds);
            // Only complete groups that hold at least one picked element are kept, so a bend
            // reached by the walk but not picked takes no part in the merge.
            List<BendGroup> groups = new BendGroupService()
                .Build(document, expandedIds)
                .Groups
                .Where(g => g.IsComplete && g.ElementIds.Any(pickedIds.Contains))
                .ToList();

            // Two or more groups are needed; with more than two, every coupling between any two of
            // them is merged.
            if (groups.Count < 2)
            {
                TaskDialog.Show("Merge Bends", "Select two bends (or groups of bends) that are connected to each other by a coupling.");
                return Result.Cancelled;
            }

            // If an element somehow falls in two groups, the later index overwrites the earlier
            // one.
            Dictionary<ElementId, int> groupIndexByElementId = new Dictionary<ElementId, int>();
            for (int i = 0; i < groups.Count; i++)
            {
                foreach (ElementId id in groups[i].ElementIds)
                {
                    groupIndexByElementId[id] = i;
                }
            }

            List<ElementId> couplingIds = FindJoinCouplings(document, expandedIds, groupIndexByElementId);
            if (couplingIds.Count == 0)
            {
                TaskDialog.Show("Merge Bends", "The selected bends are not connected to each other by a coupling.");
                return Result.Cancelled;
            }

            using (TransactionGroup transactionGroup = new TransactionGroup(document, "Merge Bends"))
            {
                transactionGroup.Start();

                int mergedCount = 0;
                List<string> skippedReasons = new List<string>();
                List<ElementId> keptConduitIds = new List<ElementId>();

                try
                {
                    // A single transaction holds every coupling merge, so the merges succeed or
                    // are discarded together.
                    using (Transaction removeTransaction = new Transaction(document, "Merge Bends"))
                    {
                        removeTransaction.Start();

                        foreach (ElementId couplingId in couplingIds)
                        {
                            // A failed merge does not stop the loop; its reason is kept with the
                            // coupling's id for the summary dialog.
                            if (DeleteCouplingsCommand.TryMergeJoinCoupling(
                                    document,
                                    couplingId,
                                    out ElementId keptId,
                                    out string reason))
                            {
                                mergedCount++;
                                keptConduitIds.Add(keptId);
                                // Let Revit reconnect the surviving conduits so the next
                                // coupling's neighbor lookup sees a current connection graph.
                                document.Regenerate();
                            }
                            else
                            {
                                skippedReasons.Add($"Element {couplingId.Value}: {reason}");
                            }
                        }

                        // Committing only when something merged leaves no empty transaction
                        // behind; a rollback here also discards changes from failed attempts.
                        if (mergedCount > 0)
                        {
                            removeTransaction.Commit();
                        }
                        else
                        {
                            removeTransaction.RollBack();
                        }
                    }

                    if (mergedCount > 0)
                    {
                        // Shedding stays inside the transaction group, committed via
                        // Assimilate below, so UNDO reverses the shed and the merge
                        // together as one operation.
                        List<BendGroup> mergedGroups = new BendGroupService()
                            .Build(document, ExpandConnectedSupportedElements(document, keptConduitIds))
                            .Groups
                            .Where(g => g.IsComplete && g.ElementIds.Any(keptConduitIds.Contains))
                            .ToList();

                        BendLengthService auditLengthService = new BendLengthService();
                        foreach (BendGroup mergedGroup in mergedGroups)
                        {
                            // ShedExcess runs its own transaction for each group, so a failed
                            // split undoes only that group's shedding and keeps its merge.
                            string shedNote = ShedExcess(document, mergedGroup.ElementIds, maxFeet, settings, auditLengthService);
                            if (shedNote != null)
                            {
                                skippedReasons.Add(shedNote);
                            }
                        }

                        // The elongation warning is only displayed; it does not change the
                        // command's result.
                        if (PostEditLengthCheck.ShouldRun(settings))
                        {
                            string warning = PostEditLengthCheck.ApplyToReachable(document, keptConduitIds, settings);
                            if (warning != null)
                            {
                                TaskDialog.Show("Elongation", warning);
                            }
                        }
                    }
                }
                catch
                {
                    // Rolling back the group undoes the merge and shed transactions already
                    // committed inside it, then the exception is passed on.
                    transactionGroup.RollBack();
                    throw;
                }

                if (mergedCount > 0)
                {
                    // Assimilate folds the inner transactions into one undo entry named after the
                    // group.
                    transactionGroup.Assimilate();
                    DiagnosticsLogger.Log($"MergeBends: merged {mergedCount} join coupling(s).");
                }
                else
                {
                    transactionGroup.RollBack();
                }

                // A merge with nothing skipped shows no dialog; any skipped item or a run with no
                // merge gets a summary.
                if (skippedReasons.Count > 0 || mergedCount == 0)
                {
                    string summary = mergedCount > 0
                        ? $"Merged {mergedCount} bend connection(s)."
                        : "No bends were merged.";

                    if (skippedReasons.Count > 0)
                    {
                        summary += "\n\n" + string.Join("\n", skippedReasons);
                    }

                    TaskDialog.Show("Merge Bends", summary);
                }

                // Cancelled rather than Failed is returned when nothing merged, including when
                // every merge failed.
                return mergedCount > 0 ? Result.Succeeded : Result.Cancelled;
            }
        }

        private static IReadOnlyList<ElementId> PickElements(UIDocument uiDocument)
        {
            try
            {
                // The filter limits the pick to conduits and fittings; pressing Esc throws
                // OperationCanceledException, which becomes an empty list.
                return uiDocument.Selection
                    .PickObjects(
                        ObjectType.Element,
                        new ConduitAndFittingSelectionFilter(),
                        "Select two bends (or groups of bends) connected by a coupling, then click Finish.")
                    .Select(reference => reference.ElementId)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Array.Empty<ElementId>();
            }
        }

        // A coupling joins two bends when both of its connectors touch a conduit
        // belonging to a different selected bend group.
        private static List<ElementId> FindJoinCouplings(
            Document document,
            IReadOnlyCollection<ElementId> expandedIds,
            Dictionary<ElementId, int> groupIndexByElementId)
        {
            List<ElementId> result = new List<ElementId>();

            foreach (ElementId id in expandedIds)
            {
                // Only family instances in the conduit fitting category can be join couplings.
                if (!(document.GetElement(id) is FamilyInstance coupling)
                    || coupling.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
                {
                    continue;
                }

                // Exactly two connectors with opposite axes marks a straight coupling; fittings
                // with other connector counts, or elbows whose axes are not opposite, are skipped.
                List<Connector> connectors = GetConnectorPair(coupling);
                if (connectors == null || !IsInline(connectors))
                {
                    continue;
                }

                // The set records distinct group indices, so a coupling with the same group on
                // both sides yields a count of one and is left alone.
                HashSet<int> groupIndices = new HashSet<int>();
                foreach (Connector connector in connectors)
                {
                    // A side counts only when its end neighbor is a conduit that belongs to a
                    // group; fittings and ungrouped conduits add nothing.
                    if (GetEndNeighbor(connector, coupling.Id) is Conduit conduit
                        && groupIndexByElementId.TryGetValue(conduit.Id, out int groupIndex))
                    {
                        groupIndices.Add(groupIndex);
                    }
                }

                if (groupIndices.Count == 2)
                {
                    result.Add(coupling.Id);
                }
            }

            return result;
        }

        // If the merged bend still exceeds the Max Length setting, shed the
        // excess off its two ends with the same split helpers CreateBend uses.
        // Returns a message when excess remains.
        private static string ShedExcess(
            Document document,
            IReadOnlyCollection<ElementId> groupIds,
            double maxFeet,
            BendIdSettings settings,
            BendLengthService lengthService)
        {
            // Example: with a 10 ft max and a 10.5 ft audit length the excess is 0.5 ft; an audit
            // of 10.0005 ft returns null at once.
            double auditLengthFeet = ElongationService.CalculateAuditLengthFeet(document, groupIds, settings, lengthService);
            double excessFeet = auditLengthFeet - maxFeet;
            if (excessFeet <= LengthToleranceFeet)
            {
                return null;
            }

            // Exactly two terminal conduits are needed; any other count has no clear pair of outer
            // ends to cut.
            IReadOnlyList<TerminalConduitInfo> terminals = GetTerminalConduits(document, groupIds);
            if (terminals.Count != 2)
            {
                return "A merged bend exceeds the max length, but its ends could not be resolved to shed the excess.";
            }

            // Per terminal: desired shed, half-width of its outer coupling, and the
            // usable range — shorter requires MinimumPieceFeet on this end,
            // longer requires MinimumPieceFeet left on this conduit.
            List<(TerminalConduitInfo Terminal, double HalfWidth, double MinShed, double MaxShed)> ends = terminals.Select(terminal =>
        {
            // A non-line conduit reports 0 length, which makes MaxShed negative, so Allocate gives
            // that end nothing.
            double conduitLengthFeet = GetConduitLength(document, terminal);
            double halfWidthFeet = GetOuterCouplingHalfWidthFeet(document, terminal);
            return (
                Terminal: terminal,
                HalfWidth: halfWidthFeet,
                MinShed: MinimumPieceFeet + (2.0 * halfWidthFeet),
                MaxShed: conduitLengthFeet - MinimumPieceFeet);
        }).ToList();

            // Returns 0 when nothing is wanted, when the end's range is empty, or when the request
            // is below MinShed, because cutting less than MinShed would leave too short a piece;
            // otherwise it caps the request at MaxShed.
            double Allocate(double desiredFeet, double minShedFeet, double maxShedFeet)
            {
                if (desiredFeet <= LengthToleranceFeet || maxShedFeet < minShedFeet || desiredFeet < minShedFeet)
                {
                    return 0.0;
                }

                return Math.Min(desiredFeet, maxShedFeet);
            }

            // Example: excess 0.5 ft and MinShed 0.3 on both ends. End A is asked for 0.25, which
            // is below 0.3, so it gets 0; end B is then asked for the full 0.5 and takes it.
            double shedFeetA = Allocate(excessFeet / 2.0, ends[0].MinShed, ends[0].MaxShed);
            double shedFeetB = Allocate(excessFeet - shedFeetA, ends[1].MinShed, ends[1].MaxShed);
            double remainingFeet = excessFeet - shedFeetA - shedFeetB;

            // If one end could not take its full share, give the spare to the other.
            if (remainingFeet > LengthToleranceFeet)
            {
                // Only end A gets a second pass, because end B was already offered A's spare in
                // its first allocation. Example: excess 1.0 with A capped at 0.4 and B at 0.5
                // gives A 0.4 and B 0.5; A cannot grow past 0.4, so 0.1 ft remains.
                shedFeetA = shedFeetA > 0.0
                    ? Math.Min(shedFeetA + remainingFeet, ends[0].MaxShed)
                    : Allocate(remainingFeet, ends[0].MinShed, ends[0].MaxShed);
                remainingFeet = excessFeet - shedFeetA - shedFeetB;
            }

            // When neither end can shed anything, the bend is left unchanged and only the message
            // is returned.
            if (shedFeetA <= LengthToleranceFeet && shedFeetB <= LengthToleranceFeet)
            {
                return "A merged bend exceeds the max length, but neither end has room to shed the excess. "
                    + "Bend length is " + LengthText.FormatFeetAsFeetInches(auditLengthFeet, 64) + ".";
            }

            using (Transaction transaction = new Transaction(document, "Merge Bends – Shed Excess"))
            {
                transaction.Start();

                // The shed amounts are put in an array so one loop can handle both ends by index.
                double[] shedByTerminal = { shedFeetA, shedFeetB };
                for (int i = 0; i < 2; i++)
                {
                    if (shedByTerminal[i] <= LengthToleranceFeet)
                    {
                        continue;
                    }

                    // The shed length minus half the outer coupling's width is passed as the
                    // separation. Example: a 0.6 ft shed with a 1-inch half width (about 0.0417
                    // ft) gives about 0.558 ft.
                    double separationFeet = shedByTerminal[i] - ends[i].HalfWidth;
                    if (!CreateBendCommand.TrySplitConduitWithUnion(
                            document,
                            ends[i].Terminal.ElementId,
                            ends[i].Terminal.OuterConnectorOrigin,
                            separationFeet,
                            out string splitError))
                    {
                        transaction.RollBack();
                        return "A merged bend exceeds the max length and shedding the excess failed: " + splitError;
                    }

                    // Geometry is regenerated after each split so the second end's split and the
                    // later length audit see current geometry.
                    document.Regenerate();
                }

                transaction.Commit();

                // The length is measured again after the commit, so the message reports the bend's
                // real final length.
                if (remainingFeet > LengthToleranceFeet)
                {
                    double finalFeet = ElongationService.CalculateAuditLengthFeet(document, groupIds, settings, lengthService);
                    return "A merged bend could not fully shed to the max length. Bend length set to "
                        + LengthText.FormatFeetAsFeetInches(finalFeet, 64) + " instead.";
                }

                return null;
            }
        }

        // Half of the outer coupling's width along its axis = connector-to-connector
        // distance / 2 (12" coupling -> 6").
        private static double GetOuterCouplingHalfWidthFeet(Document document, TerminalConduitInfo terminal)
        {
            // This returns 0 when the conduit is missing, has no connector near the outer end, or
            // its neighbor is not a two-connector family instance. MinShed then falls to 0.25 ft
            // and the separation equals the shed.
            if (!(document.GetElement(terminal.ElementId) is Conduit conduit))
            {
                return 0.0;
            }

            Connector conduitConnector = ConnectorUtility.GetNearestConnector(conduit, terminal.OuterConnectorOrigin);
            if (conduitConnector == null)
            {
                return 0.0;
            }

            if (GetEndNeighbor(conduitConnector, conduit.Id) is FamilyInstance coupling)
            {
                List<Connector> couplingConnectors = GetConnectorPair(coupling);
                if (couplingConnectors != null)
                {
                    // Example: connectors 1 ft (12 inches) apart give a half width of 0.5 ft (6
                    // inches).
                    return couplingConnectors[0].Origin.DistanceTo(couplingConnectors[1].Origin) / 2.0;
                }
            }

            return 0.0;
        }

        private static double GetConduitLength(Document document, TerminalConduitInfo terminal)
        {
            // Only straight conduits report a length; any other curve, or a missing element,
            // yields 0.
            return document.GetElement(terminal.ElementId) is Conduit conduit
                && conduit.Location is LocationCurve locationCurve
                && locationCurve.Curve is Line line
                ? line.Length
                : 0.0;
        }

        private static bool IsInline(List<Connector> connectors)
        {
            // The null-conditional calls cover connectors without a coordinate system; either axis
            // being null makes the result false.
            XYZ axisA = connectors[0].CoordinateSystem?.BasisZ?.Normalize();
            XYZ axisB = connectors[1].CoordinateSystem?.BasisZ?.Normalize();

            // The check passes only when the dot product is below -0.999, meaning the two axes
            // point almost exactly opposite ways.
            return axisA != null && axisB != null && axisA.DotProduct(axisB) < -ParallelTolerance;
        }

        private static List<Connector> GetConnectorPair(Element element)
        {
            var connectors = ConnectorUtility.GetConnectors(element)
                ?.Cast<Connector>()
                .ToList();

            // Null means connectors could not be read or their count is not two; callers treat
            // null as "not a coupling".
            return connectors?.Count == 2
                ? connectors
                : null;
        }

        private static Element GetEndNeighbor(Connector connector, ElementId selfId)
        {
            // Returns the first end-type connection owned by another element that is not an MEP
            // system; logical and other connection types are ignored.
            foreach (Connector reference in connector.AllRefs)
            {
                if (reference.ConnectorType != ConnectorType.End)
                {
                    continue;
                }

                Element owner = reference.Owner;
                if (owner == null || owner.Id == selfId || owner is MEPSystem)
                {
                    continue;
                }

                return owner;
            }

            return null;
        }

        // A terminal conduit has exactly one of its two end connectors joined to another
        // member of the group; its other connector is the outer end of the bend.
        private static IReadOnlyList<TerminalConduitInfo> GetTerminalConduits(Document document, IReadOnlyCollection<ElementId> groupElementIds)
        {
            // A hash set gives constant-time membership checks for each connector reference.
            HashSet<ElementId> groupIdSet = groupElementIds.ToHashSet();
            List<TerminalConduitInfo> result = new List<TerminalConduitInfo>();

            foreach (ElementId elementId in groupElementIds)
            {
                // Only straight conduits with two connectors can be terminals; fittings in the
                // group are skipped here.
                if (!(document.GetElement(elementId) is Conduit conduit)
                    || !(conduit.Location is LocationCurve locationCurve)
                    || !(locationCurve.Curve is Line))
                {
                    continue;
                }

                List<Connector> connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList()
                    ?? new List<Connector>();
                if (connectors.Count != 2)
                {
                    continue;
                }

                // Despite the names, aOutside and bOutside are true when that connector touches
                // another group member.
                bool aOutside = ConnectorHasGroupNeighbor(conduit.Id, connectors[0], groupIdSet);
                bool bOutside = ConnectorHasGroupNeighbor(conduit.Id, connectors[1], groupIdSet);

                if (aOutside == bOutside)
                {
                    continue; // Both inside (middle of chain) or both outside (isolated) — not a terminal.
                }

                // The connector that does not touch the group is the outer end, and its origin is
                // recorded as the point to cut from.
                Connector outer = aOutside ? connectors[1] : connectors[0];
                result.Add(new TerminalConduitInfo { ElementId = conduit.Id, OuterConnectorOrigin = outer.Origin });
            }

            return result;
        }

        private static bool ConnectorHasGroupNeighbor(ElementId ownerId, Connector connector, HashSet<ElementId> groupIdSet)
        {
            // Any owner in the group counts, whether a conduit or a fitting, and connection type
            // is not checked here.
            foreach (Connector reference in connector.AllRefs)
            {
                Element owner = reference.Owner;
                if (owner == null || owner.Id == ownerId)
                {
                    continue;
                }

                if (groupIdSet.Contains(owner.Id))
                {
                    return true;
                }
            }

            return false;
        }

        private static IReadOnlyCollection<ElementId> ExpandConnectedSupportedElements(Document document, IEnumerable<ElementId> seedIds)
        {
            // Breadth-first walk over conduits and conduit fittings; null and invalid ids are
            // dropped before the walk starts.
            Queue<ElementId> pending = new Queue<ElementId>(seedIds.Where(id => id != null && id != ElementId.InvalidElementId));
            HashSet<ElementId> visited = new HashSet<ElementId>();

            while (pending.Count > 0)
            {
                ElementId currentId = pending.Dequeue();
                // Ids are marked visited before the category check, so an unsupported seed id
                // still ends up in the result even though its neighbors are never explored.
                if (!visited.Add(currentId))
                {
                    continue;
                }

                Element element = document.GetElement(currentId);
                if (!IsSupportedElement(element))
                {
                    continue;
                }

                foreach (ElementId neighborId in GetConnectedSupportedNeighborIds(element))
                {
                    if (!visited.Contains(neighborId))
                    {
                        pending.Enqueue(neighborId);
                    }
                }
            }

            return visited;
        }

        private static IEnumerable<ElementId> GetConnectedSupportedNeighborIds(Element element)
        {
            ConnectorSet connectors = ConnectorUtility.GetConnectors(element);
            if (connectors == null)
            {
                yield break;
            }

            foreach (Connector connector in connectors)
            {
                // Unconnected connectors are skipped; the same neighbor may be yielded more than
                // once, and the caller's visited set removes repeats.
                if (!connector.IsConnected)
                {
                    continue;
                }

                foreach (Connector reference in connector.AllRefs)
                {
                    Element owner = reference.Owner;
                    if (owner == null || owner.Id == element.Id || !IsSupportedElement(owner))
                    {
                        continue;
                    }

                    yield return owner.Id;
                }
            }
        }

        private static bool IsSupportedElement(Element element)
        {
            // The null-conditional chain turns a null element or a missing category into false.
            long? categoryId = element?.Category?.Id.Value;
            return categoryId == (long)BuiltInCategory.OST_Conduit
                || categoryId == (long)BuiltInCategory.OST_ConduitFitting;
        }

        /// <summary>
        /// Holds a terminal conduit's id and the point at its outer end. The defaults, an invalid
        /// id and the origin point, apply only until GetTerminalConduits sets both.
        /// </summary>
        private sealed class TerminalConduitInfo
        {
            public ElementId ElementId { get; set; } = ElementId.InvalidElementId;

            public XYZ OuterConnectorOrigin { get; set; } = XYZ.Zero;
        }
    }
}
