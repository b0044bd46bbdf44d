/*
 * Asks for an overall bend length and a mode, lets the user pick conduits and fittings, and
 * expands the pick across connected conduits and conduit fittings. Bends whose audit length
 * exceeds the target are first rebuilt through CreateBendCommand. Then either each bend is
 * stretched or trimmed to the target by sliding its two end runs (maximize mode), or couplings on
 * parallel runs are slid into shared planes along their common axis. All edits happen inside one
 * transaction group that is assimilated on success and rolled back on any exception. The internal
 * helpers AlignCouplingsAcrossRuns and MaximizeBendsIntoStraights can also be called from
 * elsewhere with precomputed expansion and grouping results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration.Commands
{
    /// <summary>
    /// Manual transaction mode is required because Run opens its own transaction group and per-bend
    /// transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal sealed class AlignBendsCommand : IExternalCommand
    {
        /// <summary>
        /// Shortest length a conduit may keep after a slide. It is also the keep length for a
        /// straight whose far end is free in TryPlanBendGrowth.
        /// </summary>
        private const double MinimumConduitLengthFeet = 0.1;
        /// <summary>
        /// Slack used when comparing lengths and slide distances, so rounding noise neither
        /// triggers nor blocks an edit.
        /// </summary>
        private const double LengthToleranceFeet = 0.001;
        /// <summary>
        /// Threshold on the absolute dot product of two unit vectors for treating them as parallel;
        /// GetInlineAxis uses its negative to detect opposed connectors.
        /// </summary>
        private const double ParallelTolerance = 0.999;
        /// <summary>
        /// Coupling gap handed to CreateBendCommand when over-length bends are rebuilt.
        /// </summary>
        private const double DefaultMinCouplingGapFeet = 1.0;
        /// <summary>
        /// Largest station gap, measured along the axis, between consecutive couplings that
        /// ClusterByStation puts into one plane.
        /// </summary>
        internal const double StationClusterToleranceFeet = 0.5;
        /// <summary>
        /// Perpendicular offset below which two couplings count as lying on the same run, so they
        /// are never placed in the same plane.
        /// </summary>
        internal const double CollinearToleranceFeet = 0.1;
        /// <summary>
        /// Two stations within this distance count as agreeing when PickAnchorPoint scores
        /// candidate anchors.
        /// </summary>
        internal const double AnchorStationToleranceFeet = 0.01;
        /// <summary>
        /// Station distance within which a lone coupling is adopted by a nearby plane or chained
        /// with other lone couplings.
        /// </summary>
        internal const double OutlierAdoptionToleranceFeet = 3.0;
        /// <summary>
        /// A plane whose shared slide in MaximizeBendsIntoStraights is smaller than this is left
        /// untouched.
        /// </summary>
        internal const double MaximizeMinimumSlideFeet = 0.010416666666666666;
        /// <summary>
        /// Upper bound on the number of elements PlanBoundarySlide walks beyond a bend end before
        /// giving up.
        /// </summary>
        private const int MaxBoundaryChainLength = 16;

        /// <summary>
        /// Revit entry point; all work happens in Run so other commands can reuse it with just the
        /// application.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Run(commandData.Application);
        }

        /// <summary>
        /// Order matters: the options dialog and the pick come before any transaction, so
        /// cancelling either leaves the model untouched and returns Cancelled.
        /// </summary>
        internal static Result Run(UIApplication uiApplication)
        {
            UIDocument uiDocument = uiApplication.ActiveUIDocument;
            Document document = uiDocument?.Document;
            if (uiDocument == null || document == null)
            {
                TaskDialog.Show("Align Bends", "Open a Revit project document before running this command.");
                return Result.Failed;
            }

            // The current selection is cleared before the options dialog and the pick.
            SelectionUtility.ClearSelection(uiDocument);
            using (AlignBendsOptionsForm form = new AlignBendsOptionsForm())
            {
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return Result.Cancelled;
                }

                double targetFeet = form.OverallLengthFeet;
                bool maximizeLength = form.MaximizeLength;
                // Settings are read from the document and drive both the audit length and the
                // optional post-edit check.
                BendIdSettings settings = BendIdSettingsStorage.Load(document);
                IReadOnlyList<ElementId> pickedIds = PickElements(uiDocument);
                // An empty list means the pick was cancelled with Esc (see PickElements) or
                // nothing was chosen; both count as cancellation.
                if (pickedIds.Count == 0)
                {
                    return Result.Cancelled;
                }

                // The group bundles the bend rebuild, the alignment and the post-edit check so
                // they undo as one step.
                using (TransactionGroup transactionGroup = new TransactionGroup(document, "Align Bends"))
                {
                    transactionGroup.Start();
                    string bendSummary;
                    string alignSummary;
                    try
                    {
                        // Expansion walks connectors from the picked elements, so a bend is
                        // grouped in full even when only part of it was picked.
                        IReadOnlyCollection<ElementId> expandedIds = ExpandConnectedSupportedElements(document, pickedIds);
                        BendLengthService lengthService = new BendLengthService();
                        // Only groups whose audit length exceeds target plus tolerance are
                        // rebuilt. With a target of 10 ft, a 10.0005 ft group is left alone, while
                        // a 10.002 ft group is included. Distinct removes ids repeated across
                        // groups.
                        List<ElementId> overLengthIds = new BendGroupService().Build(document, expandedIds).Groups
                            .Where(group => ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService) > targetFeet + LengthToleranceFeet)
                            .SelectMany(group => group.ElementIds)
                            .Distinct()
                            .ToList();
                        // The rebuild receives only the over-length members, the default coupling
                        // gap and the negated maximize flag; when nothing is over length the step
                        // is skipped and only a message is recorded.
                        bendSummary = overLengthIds.Count > 0
                            ? CreateBendCommand.ExecuteWithOptions(uiDocument, document, targetFeet, DefaultMinCouplingGapFeet, !maximizeLength, false, overLengthIds).SummaryText
                            : "All selected bends are already at or below the overall length.";
                        // Both paths get the original pick rather than the expanded set; they drop
                        // ids that no longer resolve and expand again against the model as it now
                        // stands.
                        alignSummary = maximizeLength
                            ? MaximizeBendLengths(document, pickedIds, targetFeet, settings)
                            : AlignExistingCouplings(document, pickedIds);
                        // The elongation check runs only when the settings ask for it, and its
                        // report is shown only when it returns text.
                        if (PostEditLengthCheck.ShouldRun(settings))
                        {
                            string elongationReport = PostEditLengthCheck.ApplyToReachable(document, pickedIds, settings);
                            if (elongationReport != null)
                            {
                                TaskDialog.Show("Elongation", elongationReport);
                            }
                        }
                    }
                    catch
                    {
                        // Any exception undoes every transaction committed inside the group and is
                        // then rethrown to Revit.
                        transactionGroup.RollBack();
                        throw;
                    }

                    // Assimilate merges the inner transactions into a single undo entry named
                    // after the group.
                    transactionGroup.Assimilate();
                    TaskDialog.Show("Align Bends", bendSummary + "\n\n" + alignSummary);
                    return Result.Succeeded;
                }
            }
        }

        /// <summary>
        /// Restricts picking to conduits and fittings through the selection filter and returns the
        /// picked element ids.
        /// </summary>
        private static IReadOnlyList<ElementId> PickElements(UIDocument uiDocument)
        {
            try
            {
                return uiDocument.Selection
                    .PickObjects(ObjectType.Element, new ConduitAndFittingSelectionFilter(), "Select elements across the bends to align, then click Finish.")
                    .Select(reference => reference.ElementId)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc raises OperationCanceledException; returning an empty list lets Run treat it
                // as a plain cancel.
                return Array.Empty<ElementId>();
            }
        }

        /// <summary>
        /// For each bend group, delta = audit length − target. Half of the delta is applied at each
        /// of the two end conduits, so both ends move equally. Each bend is edited in its own
        /// transaction, so one failure does not undo the others. The summary counts adjusted,
        /// already-at-length and skipped bends.
        /// </summary>
        private static string MaximizeBendLengths(Document document, IReadOnlyList<ElementId> pickedIds, double targetFeet, BendIdSettings settings)
        {
            List<ElementId> existingIds = pickedIds.Where(id => document.GetElement(id) != null).ToList();
            IReadOnlyCollection<ElementId> expandedIds = ExpandConnectedSupportedElements(document, existingIds);
            IReadOnlyList<BendGroup> groups = new BendGroupService().Build(document, expandedIds).Groups;
            BendLengthService lengthService = new BendLengthService();
            int adjusted = 0;
            int alreadyAtLength = 0;
            List<string> skipped = new List<string>();

            foreach (BendGroup group in groups)
            {
                double deltaFeet = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService) - targetFeet;
                // Groups within tolerance of the target are counted and not touched.
                if (Math.Abs(deltaFeet) < LengthToleranceFeet)
                {
                    alreadyAtLength++;
                    continue;
                }

                IReadOnlyList<TerminalConduitInfo> terminals = GetTerminalConduits(document, group.ElementIds);
                // A bend needs exactly two terminal conduits (see GetTerminalConduits) to split
                // the change between its ends; open or branched groups are skipped.
                if (terminals.Count != 2)
                {
                    skipped.Add("A bend was skipped: expected exactly two straight conduit ends.");
                    continue;
                }

                // Worked example: audit 9.4 ft, target 10 ft gives delta −0.6 and trim −0.3, so
                // each outer end moves 0.3 ft outward. A positive trim moves the ends inward and
                // shortens the bend.
                double trimFeet = deltaFeet / 2.0;
                BoundarySlidePlan firstPlan = PlanBoundarySlide(document, terminals[0], trimFeet, out string reason);
                // The second end is planned only when the first succeeded, so reason always
                // describes the end that failed.
                BoundarySlidePlan secondPlan = firstPlan == null ? null : PlanBoundarySlide(document, terminals[1], trimFeet, out reason);
                if (firstPlan == null || secondPlan == null)
                {
                    skipped.Add("A bend was skipped: " + reason);
                    continue;
                }

                // If both ends' moving sets share an element, that element would be moved twice,
                // so the bend is skipped.
                if (firstPlan.AssemblyIds.Concat(new[] { firstPlan.TerminalId })
                    .Intersect(secondPlan.AssemblyIds.Concat(new[] { secondPlan.TerminalId }))
                    .Any())
                {
                    skipped.Add("A bend was skipped: it is too short for both ends to adjust independently.");
                    continue;
                }

                // A nested transaction per bend lets a failed slide roll back just this bend
                // inside the outer group.
                using (Transaction transaction = new Transaction(document, "Align Bends – Maximize Length"))
                {
                    transaction.Start();
                    try
                    {
                        // Short-circuit: when the first slide fails the second is not attempted,
                        // and the rollback also undoes a first slide that already succeeded.
                        if (ExecuteBoundarySlide(document, firstPlan) && ExecuteBoundarySlide(document, secondPlan))
                        {
                            transaction.Commit();
                            adjusted++;
                        }
                        else
                        {
                            transaction.RollBack();
                            skipped.Add("A bend was skipped: adjustment failed while modifying the run geometry.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the geometry edits are caught here and reported as a
                        // skip, so they do not reach Run and roll back the whole group.
                        transaction.RollBack();
                        skipped.Add("A bend was skipped: " + ex.Message);
                    }
                }
            }

            // The target is printed with invariant culture and up to three decimals, for example
            // 10.25 → "10.25'".
            string summary = string.Format("Adjusted {0} bend(s) to {1}'.", adjusted, targetFeet.ToString("0.###", CultureInfo.InvariantCulture));
            if (alreadyAtLength > 0)
            {
                summary += string.Format("\nAlready at the overall length: {0}", alreadyAtLength);
            }
            if (skipped.Count > 0)
            {
                summary = summary + "\n" + string.Join("\n", skipped);
            }
            return summary;
        }

        /// <summary>
        /// Plans how one bend end moves by trimFeet without executing anything. The terminal
        /// conduit's outer end moves along the run. Elements chained beyond that end (inline
        /// couplings and conduits held between them) form an assembly that moves rigidly. The first
        /// conduit beyond that is not capped by a coupling becomes the absorber, which changes
        /// length to take up the move. Returns null with a reason when the chain cannot slide.
        /// </summary>
        private static BoundarySlidePlan PlanBoundarySlide(Document document, TerminalConduitInfo terminal, double trimFeet, out string reason)
        {
            reason = string.Empty;
            if (!(document.GetElement(terminal.ElementId) is Conduit conduit)
                || !(conduit.Location is LocationCurve locationCurve)
                || !(locationCurve.Curve is Line line))
            {
                reason = "an end conduit could not be resolved.";
                return null;
            }

            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            XYZ runDirection = (end - start).Normalize();
            // The line endpoint nearer the recorded outer connector is taken as the outer end; the
            // other is kept fixed.
            bool outerIsStart = start.DistanceTo(terminal.OuterConnectorOrigin) <= end.DistanceTo(terminal.OuterConnectorOrigin);
            XYZ outerPoint = outerIsStart ? start : end;
            XYZ farPoint = outerIsStart ? end : start;
            // Both branches give a vector pointing from the outer end toward the far end, scaled
            // by trimFeet. A positive trim therefore shortens the terminal, and a negative trim
            // lengthens it.
            XYZ moveVector = outerIsStart ? runDirection * trimFeet : runDirection.Negate() * trimFeet;
            XYZ inward = (farPoint - outerPoint).Normalize();
            // Remaining length after the move, measured inward, must stay at least
            // MinimumConduitLengthFeet. A 2 ft terminal with a trim of 1.95 ft would keep 0.05 ft
            // and is rejected.
            if ((farPoint - (outerPoint + moveVector)).DotProduct(inward) < MinimumConduitLengthFeet)
            {
                reason = "an end conduit is too short for the required adjustment.";
                return null;
            }

            BoundarySlidePlan plan = new BoundarySlidePlan
            {
                TerminalId = conduit.Id,
                MoveVector = moveVector,
                TerminalOuterOrigin = outerPoint,
                TerminalFarPoint = farPoint,
                TerminalOuterIsStart = outerIsStart
            };

            // With nothing attached at the outer end the plan has an empty assembly, and only the
            // terminal's endpoint moves.
            Connector outerConnector = GetNearestConnector(conduit, terminal.OuterConnectorOrigin);
            Element current = outerConnector == null ? null : GetEndNeighborElement(outerConnector, conduit.Id);
            if (current == null)
            {
                return plan;
            }

            ElementId previousId = conduit.Id;
            // Each iteration takes one element as current, finds which of its two connectors leads
            // back to the previous element, checks that it can slide, adds it to the assembly and
            // looks past its other connector.
            for (int step = 0; step < MaxBoundaryChainLength; step++)
            {
                // Elements without exactly two connectors, or not linked back to the previous
                // element, stop the trace.
                List<Connector> pair = GetConnectorPair(current);
                Connector entry = pair?.FirstOrDefault(connector => ConnectorConnectsTo(connector, previousId));
                if (pair == null || entry == null)
                {
                    reason = "the run beyond a bend end could not be traced.";
                    return null;
                }

                if (current is FamilyInstance fitting)
                {
                    XYZ fittingAxis = GetInlineAxis(fitting);
                    // A fitting may ride along only when its inline axis is parallel or
                    // antiparallel to the run; elbows and fittings without an inline axis fail
                    // here.
                    if (fittingAxis == null || Math.Abs(fittingAxis.DotProduct(runDirection)) < ParallelTolerance)
                    {
                        reason = "a fitting at a bend end cannot slide along the run.";
                        return null;
                    }
                }
                else if (!(current is Conduit))
                {
                    reason = "the run beyond a bend end contains an element that cannot slide.";
                    return null;
                }

                // FirstAssemblyId and AssemblyEntryOrigin are set once, at the element touching
                // the terminal. Last and exit are overwritten every step, so they end at the
                // outermost element.
                plan.AssemblyIds.Add(current.Id);
                if (plan.FirstAssemblyId == ElementId.InvalidElementId)
                {
                    plan.FirstAssemblyId = current.Id;
                    plan.AssemblyEntryOrigin = entry.Origin;
                }

                Connector exit = pair[0].Id == entry.Id ? pair[1] : pair[0];
                plan.LastAssemblyId = current.Id;
                plan.AssemblyExitOrigin = exit.Origin;
                Element next = GetEndNeighborElement(exit, current.Id);
                if (next == null)
                {
                    // A free end past the assembly means no absorber is needed; the assembly
                    // simply moves.
                    return plan;
                }

                if (next is Conduit nextConduit)
                {
                    if (!(nextConduit.Location is LocationCurve nextLocation) || !(nextLocation.Curve is Line nextLine))
                    {
                        reason = "the run beyond a bend end could not be traced.";
                        return null;
                    }

                    XYZ nearPoint = exit.Origin;
                    XYZ nextFarPoint = FarEndPoint(nextLine, nearPoint);
                    Connector farConnector = GetNearestConnector(nextConduit, nextFarPoint);
                    FamilyInstance beyond = (farConnector == null ? null : GetEndNeighborElement(farConnector, nextConduit.Id)) as FamilyInstance;
                    // A conduit whose far end meets an inline fitting is itself capped by a
                    // coupling, so it joins the assembly and the walk continues through it.
                    if (beyond != null && GetInlineAxis(beyond) != null)
                    {
                        previousId = current.Id;
                        current = nextConduit;
                    }
                    else
                    {
                        // Otherwise this conduit is the absorber: it must be parallel to the run,
                        // because its near end will be shifted by the same move vector.
                        XYZ nextDirection = (nextFarPoint - nearPoint).Normalize();
                        if (Math.Abs(nextDirection.DotProduct(runDirection)) < ParallelTolerance)
                        {
                            reason = "the run beyond a bend end is not collinear with the bend.";
                            return null;
                        }
                        // The absorber must keep at least MinimumConduitLengthFeet after its near
                        // end moves. A move of 0.3 ft toward a 0.35 ft absorber would leave 0.05
                        // ft and is rejected.
                        if ((nextFarPoint - (nearPoint + moveVector)).DotProduct(nextDirection) < MinimumConduitLengthFeet)
                        {
                            reason = "the run beyond a bend end cannot absorb the required adjustment.";
                            return null;
                        }

                        plan.AbsorberId = nextConduit.Id;
                        plan.AbsorberFarPoint = nextFarPoint;
                        // Records which endpoint of the absorber's line is the near one, so the
                        // rebuilt line keeps the same orientation.
                        plan.AbsorberNearIsStart = nextLine.GetEndPoint(0).DistanceTo(nearPoint) <= nextLine.GetEndPoint(1).DistanceTo(nearPoint);
                        // The far end's neighbors are saved now, so ReconnectFarEnd can restore
                        // them after the absorber's curve is replaced.
                        plan.AbsorberFarNeighborIds.AddRange(GetEndNeighborIds(nextConduit, nextFarPoint));
                        return plan;
                    }
                }
                else if (next is FamilyInstance)
                {
                    previousId = current.Id;
                    current = next;
                }
                else
                {
                    reason = "the run beyond a bend end contains an element that cannot slide.";
                    return null;
                }
            }

            // Reached after MaxBoundaryChainLength steps without finding a free end or an
            // absorber.
            reason = "the run beyond a bend end chains through too many elements.";
            return null;
        }

        /// <summary>
        /// Carries out a plan and returns false when an element or connector cannot be resolved.
        /// The order is fixed: detach the assembly, move it rigidly, regenerate, rebuild the
        /// terminal and absorber lines to meet the moved connectors, regenerate again, then
        /// reconnect.
        /// </summary>
        private static bool ExecuteBoundarySlide(Document document, BoundarySlidePlan plan)
        {
            if (!(document.GetElement(plan.TerminalId) is Conduit terminal) || !(terminal.Location is LocationCurve terminalLocation))
            {
                return false;
            }

            if (plan.AssemblyIds.Count == 0)
            {
                // No assembly: only the terminal's outer endpoint moves, and the line is rebuilt
                // with the original endpoint order.
                XYZ newOuterPoint = plan.TerminalOuterOrigin + plan.MoveVector;
                terminalLocation.Curve = plan.TerminalOuterIsStart
                    ? Line.CreateBound(newOuterPoint, plan.TerminalFarPoint)
                    : Line.CreateBound(plan.TerminalFarPoint, newOuterPoint);
                return true;
            }

            Element firstAssembly = document.GetElement(plan.FirstAssemblyId);
            Element lastAssembly = document.GetElement(plan.LastAssemblyId);
            if (firstAssembly == null || lastAssembly == null)
            {
                return false;
            }

            // The assembly is detached at its entry, and at its exit only when an absorber exists;
            // without an absorber the exit is a free end.
            ConnectorUtility.DisconnectEndNeighbors(firstAssembly, plan.AssemblyEntryOrigin);
            if (plan.AbsorberId != ElementId.InvalidElementId)
            {
                ConnectorUtility.DisconnectEndNeighbors(lastAssembly, plan.AssemblyExitOrigin);
            }

            ElementTransformUtils.MoveElements(document, plan.AssemblyIds, plan.MoveVector);
            // Regeneration refreshes connector positions so the lookups below find the moved
            // connectors.
            document.Regenerate();

            XYZ entryPoint = plan.AssemblyEntryOrigin + plan.MoveVector;
            XYZ exitPoint = plan.AssemblyExitOrigin + plan.MoveVector;
            firstAssembly = document.GetElement(plan.FirstAssemblyId);
            // The moved entry connector is found near its predicted position, old entry origin
            // plus move vector.
            Connector entryConnector = firstAssembly == null ? null : GetNearestConnector(firstAssembly, entryPoint);
            if (entryConnector == null)
            {
                return false;
            }

            // The terminal is rebuilt to end exactly at the connector's actual origin rather than
            // at the predicted point.
            terminalLocation.Curve = plan.TerminalOuterIsStart
                ? Line.CreateBound(entryConnector.Origin, plan.TerminalFarPoint)
                : Line.CreateBound(plan.TerminalFarPoint, entryConnector.Origin);

            if (plan.AbsorberId != ElementId.InvalidElementId)
            {
                lastAssembly = document.GetElement(plan.LastAssemblyId);
                Connector exitConnector = lastAssembly == null ? null : GetNearestConnector(lastAssembly, exitPoint);
                if (exitConnector == null
                    || !(document.GetElement(plan.AbsorberId) is Conduit absorber)
                    || !(absorber.Location is LocationCurve absorberLocation))
                {
                    return false;
                }

                // The absorber keeps its far point and takes the exit connector's new origin as
                // its near end, which is how it absorbs the move.
                absorberLocation.Curve = plan.AbsorberNearIsStart
                    ? Line.CreateBound(exitConnector.Origin, plan.AbsorberFarPoint)
                    : Line.CreateBound(plan.AbsorberFarPoint, exitConnector.Origin);
            }

            // A second regeneration makes the rebuilt curves' connectors current before
            // reconnecting.
            document.Regenerate();
            ConnectAt(document, document.GetElement(plan.FirstAssemblyId), plan.TerminalId, entryPoint);
            if (plan.AbsorberId != ElementId.InvalidElementId)
            {
                ConnectAt(document, document.GetElement(plan.LastAssemblyId), plan.AbsorberId, exitPoint);
                // Restores the absorber's far-end links recorded during planning, if they were
                // lost when its curve was replaced.
                ReconnectFarEnd(document, plan.AbsorberId, plan.AbsorberFarPoint, plan.AbsorberFarNeighborIds);
            }
            return true;
        }

        /// <summary>
        /// Links the assembly connector nearest the point with the conduit connector nearest that
        /// connector. Nothing happens when either is missing or they are already connected.
        /// </summary>
        private static void ConnectAt(Document document, Element assemblyElement, ElementId conduitId, XYZ point)
        {
            Element conduit = document.GetElement(conduitId);
            Connector assemblyConnector = assemblyElement == null ? null : GetNearestConnector(assemblyElement, point);
            Connector conduitConnector = assemblyConnector == null || conduit == null ? null : GetNearestConnector(conduit, assemblyConnector.Origin);
            if (assemblyConnector != null && conduitConnector != null && !conduitConnector.IsConnectedTo(assemblyConnector))
            {
                conduitConnector.ConnectTo(assemblyConnector);
            }
        }

        /// <summary>
        /// Does nothing when the far connector is missing or still connected; otherwise connects it
        /// to each recorded neighbor that has a connector near the far point.
        /// </summary>
        private static void ReconnectFarEnd(Document document, ElementId conduitId, XYZ farPoint, IReadOnlyList<ElementId> farNeighborIds)
        {
            Element conduit = document.GetElement(conduitId);
            Connector farConnector = conduit == null ? null : GetNearestConnector(conduit, farPoint);
            if (farConnector == null || farConnector.IsConnected)
            {
                return;
            }

            foreach (ElementId neighborId in farNeighborIds)
            {
                Element neighbor = document.GetElement(neighborId);
                Connector neighborConnector = neighbor == null ? null : GetNearestConnector(neighbor, farPoint);
                if (neighborConnector != null && !farConnector.IsConnectedTo(neighborConnector))
                {
                    farConnector.ConnectTo(neighborConnector);
                }
            }
        }

        /// <summary>
        /// Passes no maximum length, so every coupling in a plane is moved to the anchor without
        /// length checks.
        /// </summary>
        private static string AlignExistingCouplings(Document document, IReadOnlyList<ElementId> pickedIds)
        {
            (int aligned, int alreadyAligned, int leftInPlace) = AlignCouplingsAcrossRuns(document, pickedIds, null);
            string summary = string.Format("Aligned {0} coupling(s) across the bends.", aligned);
            if (alreadyAligned > 0)
            {
                summary += string.Format("\nAlready aligned: {0}", alreadyAligned);
            }
            if (leftInPlace > 0)
            {
                summary += string.Format("\nCouplings left in place (the required move would over-shorten a conduit): {0}", leftInPlace);
            }
            return summary;
        }

        /// <summary>
        /// Collects conduit-fitting couplings (two opposed connectors) from the expanded set.
        /// Groups them by parallel axis, then into planes by station along that axis. Picks an
        /// anchor per plane and asks AlignCouplingsCommand.AlignCoupling to move each member there.
        /// With a maximum length, the anchor may be moved and members that would over-lengthen a
        /// bend are left in place. The precomputed arguments let a caller skip repeated expansion
        /// and grouping. Returns (aligned, alreadyAligned, leftInPlace).
        /// </summary>
        internal static (int, int, int) AlignCouplingsAcrossRuns(
            Document document,
            IReadOnlyList<ElementId> seedElementIds,
            double? maxBendLengthFeet,
            IReadOnlyCollection<ElementId> precomputedExpandedIds = null,
            IReadOnlyList<BendGroup> precomputedGroups = null)
        {
            IReadOnlyCollection<ElementId> expandedIds = precomputedExpandedIds;
            if (expandedIds == null)
            {
                // Ids that no longer resolve are dropped before expansion.
                List<ElementId> seeds = seedElementIds.Where(id => id != null && document.GetElement(id) != null).ToList();
                expandedIds = ExpandConnectedSupportedElements(document, seeds);
            }

            List<CouplingCandidate> candidates = new List<CouplingCandidate>();
            foreach (ElementId elementId in expandedIds)
            {
                if (!(document.GetElement(elementId) is FamilyInstance fitting))
                {
                    continue;
                }
                // Only conduit fittings qualify; GetInlineAxis then rejects fittings whose two
                // connectors are not opposed.
                if (fitting.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
                {
                    continue;
                }

                XYZ inlineAxis = GetInlineAxis(fitting);
                XYZ center = AlignCouplingsCommand.GetCouplingPoint(fitting);
                if (inlineAxis != null && center != null)
                {
                    candidates.Add(new CouplingCandidate { ElementId = fitting.Id, Axis = inlineAxis, Center = center });
                }
            }

            // Maps each bend-group member to its group's full id list, so a neighbor conduit's
            // group length can be looked up. If an id occurs in two groups, the later group wins.
            Dictionary<ElementId, IReadOnlyCollection<ElementId>> groupByElement = null;
            BendIdSettings settings = null;
            if (maxBendLengthFeet.HasValue)
            {
                settings = BendIdSettingsStorage.Load(document);
                groupByElement = new Dictionary<ElementId, IReadOnlyCollection<ElementId>>();
                foreach (BendGroup group in precomputedGroups ?? new BendGroupService().Build(document, expandedIds).Groups)
                {
                    foreach (ElementId memberId in group.ElementIds)
                    {
                        groupByElement[memberId] = group.ElementIds;
                    }
                }
            }

            int aligned = 0;
            int alreadyAligned = 0;
            int leftInPlace = 0;
            foreach (List<CouplingCandidate> axisCluster in ClusterByAxis(candidates))
            {
                // Stations in the cluster are measured on the first member's axis; antiparallel
                // members share the cluster because clustering uses the absolute dot product.
                XYZ referenceAxis = axisCluster[0].Axis;
                foreach (List<CouplingCandidate> planeCluster in BuildPlaneClusters(axisCluster, referenceAxis))
                {
                    // A plane with one coupling has nothing to align to, so the coupling is logged
                    // and skipped.
                    if (planeCluster.Count < 2)
                    {
                        DiagnosticsLogger.Log(
                            string.Format("AlignBends: cross-run coupling {0} has no plane partners within ", planeCluster[0].ElementId.Value)
                            + string.Format("reach (station {0:0.###}' on axis ", planeCluster[0].Center.DotProduct(referenceAxis))
                            + FormatAxis(referenceAxis) + "); left in place.");
                        continue;
                    }

                    XYZ anchorPoint = PickAnchorPoint(planeCluster, referenceAxis);
                    if (maxBendLengthFeet.HasValue)
                    {
                        // Only runs with a maximum length; it may swap the shared station for a
                        // member's own station that blocks fewer members.
                        anchorPoint = PickReachableAnchorPoint(document, planeCluster, referenceAxis, anchorPoint, groupByElement, maxBendLengthFeet.Value, settings);
                    }

                    DiagnosticsLogger.Log(
                        string.Format("AlignBends: cross-run plane of {0} coupling(s) at station ", planeCluster.Count)
                        + string.Format("{0:0.###}' on axis {1}.", anchorPoint.DotProduct(referenceAxis), FormatAxis(referenceAxis)));

                    foreach (CouplingCandidate member in planeCluster)
                    {
                        // Members whose slide would push a growing neighbor past the maximum are
                        // skipped before any move.
                        if (maxBendLengthFeet.HasValue
                            && WouldExceedMaxLength(document, member, anchorPoint, referenceAxis, groupByElement, maxBendLengthFeet.Value, settings, out _, out _, out _))
                        {
                            double slideFeet = (anchorPoint - member.Center).DotProduct(referenceAxis);
                            DiagnosticsLogger.Log(
                                string.Format("AlignBends: cross-run coupling {0} skipped: sliding ", member.ElementId.Value)
                                + string.Format("{0:0.###}' would push the growing side past the max length.", slideFeet));
                            leftInPlace++;
                            continue;
                        }

                        // Aligned and AlreadyAligned are counted and the loop continues; any other
                        // outcome falls through to the log and the leftInPlace count.
                        switch (AlignCouplingsCommand.AlignCoupling(document, member.ElementId, anchorPoint, referenceAxis, out string skipReason))
                        {
                            case AlignCouplingsCommand.AlignOutcome.Aligned:
                                aligned++;
                                continue;
                            case AlignCouplingsCommand.AlignOutcome.AlreadyAligned:
                                alreadyAligned++;
                                continue;
                        }

                        DiagnosticsLogger.Log(string.Format("AlignBends: cross-run coupling {0} skipped by the mover: {1}", member.ElementId.Value, skipReason));
                        leftInPlace++;
                    }
                }
            }

            return (aligned, alreadyAligned, leftInPlace);
        }

        /// <summary>
        /// For every plane, each coupling must sit between a bend-group conduit and a straight
        /// conduit outside any group. It slides into the straight, so the bend side grows toward
        /// maxFeet. All members slide the same distance: the smallest headroom in the plane, which
        /// keeps them sharing a station. Returns the number of couplings moved.
        /// </summary>
        internal static int MaximizeBendsIntoStraights(
            Document document,
            IReadOnlyList<ElementId> seedElementIds,
            double maxFeet,
            double minGapFeet,
            IReadOnlyCollection<ElementId> precomputedExpandedIds = null,
            IReadOnlyList<BendGroup> precomputedGroups = null)
        {
            IReadOnlyCollection<ElementId> expandedIds = precomputedExpandedIds;
            if (expandedIds == null)
            {
                List<ElementId> seeds = seedElementIds.Where(id => id != null && document.GetElement(id) != null).ToList();
                expandedIds = ExpandConnectedSupportedElements(document, seeds);
            }

            List<CouplingCandidate> candidates = new List<CouplingCandidate>();
            foreach (ElementId elementId in expandedIds)
            {
                if (!(document.GetElement(elementId) is FamilyInstance fitting))
                {
                    continue;
                }
                if (fitting.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
                {
                    continue;
                }

                XYZ inlineAxis = GetInlineAxis(fitting);
                XYZ center = AlignCouplingsCommand.GetCouplingPoint(fitting);
                if (inlineAxis != null && center != null)
                {
                    candidates.Add(new CouplingCandidate { ElementId = fitting.Id, Axis = inlineAxis, Center = center });
                }
            }

            // Unlike AlignCouplingsAcrossRuns, the group map is always built, because growth
            // headroom needs every bend's audit length.
            BendIdSettings settings = BendIdSettingsStorage.Load(document);
            Dictionary<ElementId, IReadOnlyCollection<ElementId>> groupByElement = new Dictionary<ElementId, IReadOnlyCollection<ElementId>>();
            foreach (BendGroup group in precomputedGroups ?? new BendGroupService().Build(document, expandedIds).Groups)
            {
                foreach (ElementId memberId in group.ElementIds)
                {
                    groupByElement[memberId] = group.ElementIds;
                }
            }

            BendLengthService lengthService = new BendLengthService();
            int moved = 0;
            foreach (List<CouplingCandidate> axisCluster in ClusterByAxis(candidates))
            {
                XYZ referenceAxis = axisCluster[0].Axis;
                foreach (List<CouplingCandidate> planeCluster in BuildPlaneClusters(axisCluster, referenceAxis))
                {
                    List<(CouplingCandidate Candidate, XYZ Direction)> moves = new List<(CouplingCandidate Candidate, XYZ Direction)>();
                    double? slideFeet = null;
                    double? sharedSign = null;
                    foreach (CouplingCandidate member in planeCluster)
                    {
                        if (!TryPlanBendGrowth(document, member, groupByElement, settings, lengthService, maxFeet, minGapFeet, out XYZ growthDirection, out double headroomFeet))
                        {
                            // A single member that cannot grow cancels the whole plane, so no
                            // plane is left partly moved.
                            moves.Clear();
                            break;
                        }

                        // +1 when growth runs along the reference axis and −1 when against. Mixed
                        // signs would move members in opposite directions and split the plane, so
                        // the plane is abandoned.
                        double sign = growthDirection.DotProduct(referenceAxis) >= 0.0 ? 1.0 : -1.0;
                        if (!sharedSign.HasValue)
                        {
                            sharedSign = sign;
                        }
                        else if (Math.Abs(sharedSign.Value - sign) > 0.5)
                        {
                            moves.Clear();
                            break;
                        }

                        // The shared slide is the smallest headroom. For headrooms 0.8, 0.5 and
                        // 1.2 ft, every member slides 0.5 ft.
                        slideFeet = slideFeet.HasValue ? Math.Min(slideFeet.Value, headroomFeet) : headroomFeet;
                        moves.Add((member, growthDirection));
                    }

                    // Planes with no moves, or a slide below MaximizeMinimumSlideFeet, are
                    // skipped.
                    if (moves.Count == 0 || !slideFeet.HasValue || slideFeet.Value < MaximizeMinimumSlideFeet)
                    {
                        continue;
                    }

                    int slid = 0;
                    foreach ((CouplingCandidate Candidate, XYZ Direction) move in moves)
                    {
                        // Each coupling's target lies along its own growth direction, which is
                        // also passed as the alignment axis.
                        XYZ targetPoint = move.Candidate.Center + move.Direction * slideFeet.Value;
                        if (AlignCouplingsCommand.AlignCoupling(document, move.Candidate.ElementId, targetPoint, move.Direction, out _) == AlignCouplingsCommand.AlignOutcome.Aligned)
                        {
                            slid++;
                        }
                    }

                    if (slid > 0)
                    {
                        moved += slid;
                        DiagnosticsLogger.Log(
                            string.Format("AlignBends: maximize: slid {0} coupling(s) {1:0.###}' into the ", slid, slideFeet.Value)
                            + "adjacent straight(s) on axis " + FormatAxis(referenceAxis) + " so the bends grow toward the max.");
                    }
                }
            }

            return moved;
        }

        /// <summary>
        /// Succeeds only when both connectors lead to straight-line conduits, exactly one of them
        /// in a bend group and the other outside every group. direction points from the coupling
        /// into the straight. headroom is the smaller of the bend's remaining length allowance and
        /// the straight's spare length, clamped at zero.
        /// </summary>
        private static bool TryPlanBendGrowth(
            Document document,
            CouplingCandidate member,
            Dictionary<ElementId, IReadOnlyCollection<ElementId>> groupByElement,
            BendIdSettings settings,
            BendLengthService lengthService,
            double maxFeet,
            double minGapFeet,
            out XYZ direction,
            out double headroomFeet)
        {
            direction = XYZ.Zero;
            headroomFeet = 0.0;
            if (!(document.GetElement(member.ElementId) is FamilyInstance coupling))
            {
                return false;
            }

            List<Connector> pair = GetConnectorPair(coupling);
            if (pair == null)
            {
                return false;
            }

            IReadOnlyCollection<ElementId> bendGroupIds = null;
            Line straightLine = null;
            XYZ straightNearPoint = null;
            Conduit straightConduit = null;
            foreach (Connector connector in pair)
            {
                if (!(GetEndNeighborElement(connector, member.ElementId) is Conduit neighbor)
                    || !(neighbor.Location is LocationCurve location)
                    || !(location.Curve is Line line))
                {
                    return false;
                }

                if (groupByElement.TryGetValue(neighbor.Id, out IReadOnlyCollection<ElementId> groupIds))
                {
                    if (bendGroupIds != null)
                    {
                        // Two bend-group neighbors leave no straight to slide into.
                        return false;
                    }
                    bendGroupIds = groupIds;
                }
                else
                {
                    if (straightLine != null)
                    {
                        // Two ungrouped straights mean no bend would grow.
                        return false;
                    }
                    straightLine = line;
                    straightNearPoint = connector.Origin;
                    straightConduit = neighbor;
                }
            }

            if (bendGroupIds == null || straightLine == null || straightNearPoint == null || straightConduit == null)
            {
                return false;
            }

            // Example: maxFeet 10 and audit 9.2 give 0.8 ft of length headroom.
            double lengthHeadroomFeet = maxFeet - ElongationService.CalculateAuditLengthFeet(document, bendGroupIds, settings, lengthService);
            XYZ farPoint = FarEndPoint(straightLine, straightNearPoint);
            // A straight connected at its far end keeps max(minGap, 0.5) ft, otherwise only
            // MinimumConduitLengthFeet. A 3 ft straight with a connected far end and minGap 1 has
            // 2 ft spare, so the headroom is min(0.8, 2) = 0.8.
            double keepFeet = FarEndIsConnected(straightConduit, farPoint) ? Math.Max(minGapFeet, 0.5) : MinimumConduitLengthFeet;
            double straightHeadroomFeet = straightLine.Length - keepFeet;
            direction = (farPoint - straightNearPoint).Normalize();
            headroomFeet = Math.Max(0.0, Math.Min(lengthHeadroomFeet, straightHeadroomFeet));
            return true;
        }

        /// <summary>
        /// Takes the conduit connector nearest farPoint and reports whether any End-type reference
        /// on it belongs to another element that is not an MEP system.
        /// </summary>
        private static bool FarEndIsConnected(Conduit conduit, XYZ farPoint)
        {
            List<Connector> connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList() ?? new List<Connector>();
            Connector farConnector = connectors.OrderBy(connector => connector.Origin.DistanceTo(farPoint)).FirstOrDefault();
            if (farConnector == null)
            {
                return false;
            }

            foreach (Connector reference in farConnector.AllRefs)
            {
                if (reference.ConnectorType != ConnectorType.End)
                {
                    continue;
                }

                Element owner = reference.Owner;
                if (owner != null && owner.Id != conduit.Id && !(owner is MEPSystem))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the preferred anchor if it blocks nobody. Otherwise it tries member centers in
        /// order of axial distance from the preferred point and keeps the first with strictly fewer
        /// blocked members, stopping early at zero. Ties keep the nearer candidate, and the
        /// preferred point stays when nothing improves.
        /// </summary>
        private static XYZ PickReachableAnchorPoint(
            Document document,
            List<CouplingCandidate> planeCluster,
            XYZ referenceAxis,
            XYZ preferredPoint,
            Dictionary<ElementId, IReadOnlyCollection<ElementId>> groupByElement,
            double maxFeet,
            BendIdSettings settings)
        {
            // Counts plane members whose slide to the given anchor would push a growing neighbor
            // past maxFeet.
            int CountBlocked(XYZ anchorPoint)
            {
                return planeCluster.Count(clusterMember => WouldExceedMaxLength(document, clusterMember, anchorPoint, referenceAxis, groupByElement, maxFeet, settings, out _, out _, out _));
            }

            int preferredBlocked = CountBlocked(preferredPoint);
            if (preferredBlocked == 0)
            {
                return preferredPoint;
            }

            XYZ bestPoint = preferredPoint;
            int bestBlocked = preferredBlocked;
            foreach (CouplingCandidate member in planeCluster.OrderBy(candidate => Math.Abs((candidate.Center - preferredPoint).DotProduct(referenceAxis))))
            {
                int blocked = CountBlocked(member.Center);
                if (blocked < bestBlocked)
                {
                    bestPoint = member.Center;
                    bestBlocked = blocked;
                    if (blocked == 0)
                    {
                        break;
                    }
                }
            }

            if (!bestPoint.IsAlmostEqualTo(preferredPoint))
            {
                DiagnosticsLogger.Log(
                    string.Format("AlignBends: cross-run plane re-anchored at station {0:0.###}' ", bestPoint.DotProduct(referenceAxis))
                    + string.Format("({0} of {1} member(s) blocked vs {2} at the shared station).", bestBlocked, planeCluster.Count, preferredBlocked));
            }
            return bestPoint;
        }

        /// <summary>
        /// Returns true when sliding the coupling to stationaryPoint's station would make a
        /// neighbor lengthen beyond maxFeet, and reports that neighbor, its group and the overage.
        /// An unresolvable coupling, or one without exactly two connectors, counts as blocked. A
        /// slide within tolerance never blocks.
        /// </summary>
        private static bool WouldExceedMaxLength(
            Document document,
            CouplingCandidate member,
            XYZ stationaryPoint,
            XYZ referenceAxis,
            Dictionary<ElementId, IReadOnlyCollection<ElementId>> groupByElement,
            double maxFeet,
            BendIdSettings settings,
            out ElementId growingConduitId,
            out IReadOnlyCollection<ElementId> growingGroupIds,
            out double overageFeet)
        {
            growingConduitId = ElementId.InvalidElementId;
            growingGroupIds = null;
            overageFeet = 0.0;
            double slideFeet = (stationaryPoint - member.Center).DotProduct(referenceAxis);
            if (Math.Abs(slideFeet) <= LengthToleranceFeet)
            {
                return false;
            }

            if (!(document.GetElement(member.ElementId) is FamilyInstance coupling))
            {
                return true;
            }

            List<Connector> pair = GetConnectorPair(coupling);
            if (pair == null)
            {
                return true;
            }

            XYZ moveVector = referenceAxis * slideFeet;
            BendLengthService lengthService = new BendLengthService();
            foreach (Connector connector in pair)
            {
                if (!(GetEndNeighborElement(connector, member.ElementId) is Conduit neighbor))
                {
                    continue;
                }
                if (!(neighbor.Location is LocationCurve location) || !(location.Curve is Line line))
                {
                    continue;
                }
                // When the move points toward this neighbor's far end, the neighbor shortens and
                // cannot exceed the limit; only the side that lengthens is checked.
                if ((FarEndPoint(line, connector.Origin) - connector.Origin).Normalize().DotProduct(moveVector) >= 0.0)
                {
                    continue;
                }

                // A grouped neighbor is judged by its bend's audit length; an ungrouped one by its
                // own line length.
                double currentFeet = groupByElement.TryGetValue(neighbor.Id, out IReadOnlyCollection<ElementId> groupIds)
                    ? ElongationService.CalculateAuditLengthFeet(document, groupIds, settings, lengthService)
                    : line.Length;
                // Example: maxFeet 10, current 9.7 and a 0.4 ft slide give 10.1 > 10.001, so the
                // member is blocked with an overage of 0.1 ft.
                if (currentFeet + Math.Abs(slideFeet) > maxFeet + LengthToleranceFeet)
                {
                    growingConduitId = neighbor.Id;
                    growingGroupIds = groupIds;
                    overageFeet = currentFeet + Math.Abs(slideFeet) - maxFeet;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scores each member station by how many stations lie within AnchorStationToleranceFeet of
        /// it, itself included. Ties go to the smallest total distance to all stations, and First
        /// keeps the earliest remaining tie. Stations 5.0, 5.0, 5.4 pick 5.0. Stations 1, 2, 4 all
        /// score 1; their sums are 4, 3 and 5, so 2 wins.
        /// </summary>
        private static XYZ PickAnchorPoint(IReadOnlyList<CouplingCandidate> planeCluster, XYZ referenceAxis)
        {
            List<(XYZ Point, double Station)> stations = planeCluster
                .Select(candidate => (candidate.Center, candidate.Center.DotProduct(referenceAxis)))
                .ToList();
            return stations
                .OrderByDescending(anchor => stations.Count(other => Math.Abs(other.Station - anchor.Station) <= AnchorStationToleranceFeet))
                .ThenBy(anchor => stations.Sum(other => Math.Abs(other.Station - anchor.Station)))
                .First()
                .Point;
        }

        /// <summary>
        /// Greedy: each candidate joins the first cluster whose first member's axis is parallel or
        /// antiparallel to its own, else it starts a new cluster, so the result depends on input
        /// order.
        /// </summary>
        private static List<List<CouplingCandidate>> ClusterByAxis(IReadOnlyList<CouplingCandidate> candidates)
        {
            List<List<CouplingCandidate>> clusters = new List<List<CouplingCandidate>>();
            foreach (CouplingCandidate candidate in candidates)
            {
                List<CouplingCandidate> cluster = clusters.FirstOrDefault(existing => Math.Abs(existing[0].Axis.DotProduct(candidate.Axis)) >= ParallelTolerance);
                if (cluster == null)
                {
                    cluster = new List<CouplingCandidate>();
                    clusters.Add(cluster);
                }
                cluster.Add(candidate);
            }
            return clusters;
        }

        /// <summary>
        /// Starts from station clusters. Each single is adopted by the nearest multi-member cluster
        /// whose anchor lies within OutlierAdoptionToleranceFeet, unless the single is collinear
        /// with one of its members. Singles still left are sorted by station and chained while
        /// consecutive gaps stay within the same tolerance. Chains of two or more replace their
        /// singles.
        /// </summary>
        private static List<List<CouplingCandidate>> BuildPlaneClusters(IReadOnlyList<CouplingCandidate> axisCluster, XYZ referenceAxis)
        {
            List<List<CouplingCandidate>> clusters = ClusterByStation(axisCluster, referenceAxis);

            // Iterates over a snapshot, because adopted singles are removed from clusters inside
            // the loop.
            foreach (List<CouplingCandidate> single in clusters.Where(cluster => cluster.Count == 1).ToList())
            {
                CouplingCandidate candidate = single[0];
                double stationFeet = candidate.Center.DotProduct(referenceAxis);
                var nearest = clusters
                    .Where(cluster => cluster.Count > 1)
                    .Where(cluster => !cluster.Any(member => IsCollinearWith(member, candidate, referenceAxis)))
                    .Select(cluster => new
                    {
                        Cluster = cluster,
                        DistanceFeet = Math.Abs(PickAnchorPoint(cluster, referenceAxis).DotProduct(referenceAxis) - stationFeet)
                    })
                    .Where(entry => entry.DistanceFeet <= OutlierAdoptionToleranceFeet)
                    .OrderBy(entry => entry.DistanceFeet)
                    .FirstOrDefault();
                if (nearest != null)
                {
                    nearest.Cluster.Add(candidate);
                    clusters.Remove(single);
                }
            }

            List<List<CouplingCandidate>> remainingSingles = clusters
                .Where(cluster => cluster.Count == 1)
                .OrderBy(cluster => cluster[0].Center.DotProduct(referenceAxis))
                .ToList();
            // Example: leftover singles at stations 10, 11.5, 14 and 18 (none collinear) chain
            // into [10, 11.5, 14]; 18 stays alone because its gap is 4 ft.
            if (remainingSingles.Count > 1)
            {
                List<List<CouplingCandidate>> chains = new List<List<CouplingCandidate>>();
                foreach (List<CouplingCandidate> single in remainingSingles)
                {
                    CouplingCandidate candidate = single[0];
                    List<CouplingCandidate> lastChain = chains.Count > 0 ? chains[chains.Count - 1] : null;
                    if (lastChain != null
                        && candidate.Center.DotProduct(referenceAxis) - lastChain[lastChain.Count - 1].Center.DotProduct(referenceAxis) <= OutlierAdoptionToleranceFeet
                        && !lastChain.Any(member => IsCollinearWith(member, candidate, referenceAxis)))
                    {
                        lastChain.Add(candidate);
                    }
                    else
                    {
                        chains.Add(new List<CouplingCandidate>(1) { candidate });
                    }
                }

                foreach (List<CouplingCandidate> chain in chains.Where(existing => existing.Count > 1))
                {
                    clusters.RemoveAll(cluster => cluster.Count == 1 && chain.Contains(cluster[0]));
                    clusters.Add(chain);
                }
            }

            return clusters;
        }

        /// <summary>
        /// Sorts by station and appends each candidate to the last cluster when its gap to that
        /// cluster's last member is at most StationClusterToleranceFeet and it is not collinear
        /// with any member. Stations 2.0, 2.3, 2.7, 3.5 give [2.0, 2.3, 2.7] and [3.5].
        /// </summary>
        private static List<List<CouplingCandidate>> ClusterByStation(IReadOnlyList<CouplingCandidate> axisCluster, XYZ referenceAxis)
        {
            List<CouplingCandidate> ordered = axisCluster.OrderBy(item => item.Center.DotProduct(referenceAxis)).ToList();
            List<List<CouplingCandidate>> clusters = new List<List<CouplingCandidate>>();
            foreach (CouplingCandidate candidate in ordered)
            {
                double stationFeet = candidate.Center.DotProduct(referenceAxis);
                List<CouplingCandidate> lastCluster = clusters.Count > 0 ? clusters[clusters.Count - 1] : null;
                if (lastCluster != null
                    && stationFeet - lastCluster[lastCluster.Count - 1].Center.DotProduct(referenceAxis) <= StationClusterToleranceFeet
                    && !lastCluster.Any(member => IsCollinearWith(member, candidate, referenceAxis)))
                {
                    lastCluster.Add(candidate);
                }
                else
                {
                    clusters.Add(new List<CouplingCandidate>(1) { candidate });
                }
            }
            return clusters;
        }

        /// <summary>
        /// Removes the axial part of the offset between the centers and tests whether the
        /// perpendicular remainder is under CollinearToleranceFeet; axis is expected to be a unit
        /// vector.
        /// </summary>
        private static bool IsCollinearWith(CouplingCandidate first, CouplingCandidate second, XYZ axis)
        {
            XYZ offset = second.Center - first.Center;
            return (offset - axis * offset.DotProduct(axis)).GetLength() < CollinearToleranceFeet;
        }

        private static string FormatAxis(XYZ axis)
        {
            return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", axis.X, axis.Y, axis.Z);
        }

        /// <summary>
        /// Returns the first connector's normalized Z basis when the two connectors' Z axes point
        /// nearly opposite (dot below −ParallelTolerance). Returns null for elements without
        /// exactly two connectors, or when a coordinate system is missing.
        /// </summary>
        private static XYZ GetInlineAxis(FamilyInstance fitting)
        {
            List<Connector> pair = GetConnectorPair(fitting);
            if (pair == null)
            {
                return null;
            }

            XYZ firstAxis = pair[0].CoordinateSystem?.BasisZ?.Normalize();
            XYZ secondAxis = pair[1].CoordinateSystem?.BasisZ?.Normalize();
            if (firstAxis == null || secondAxis == null)
            {
                return null;
            }
            if (!(firstAxis.DotProduct(secondAxis) < -ParallelTolerance))
            {
                return null;
            }
            return firstAxis;
        }

        /// <summary>
        /// Returns the connectors only when there are exactly two, which all the run-walking code
        /// relies on.
        /// </summary>
        private static List<Connector> GetConnectorPair(Element element)
        {
            List<Connector> connectors = ConnectorUtility.GetConnectors(element)?.Cast<Connector>().ToList();
            if (!(connectors?.Count == 2))
            {
                return null;
            }
            return connectors;
        }

        /// <summary>
        /// True when any End-type reference on the connector belongs to the given element.
        /// </summary>
        private static bool ConnectorConnectsTo(Connector connector, ElementId neighborId)
        {
            foreach (Connector reference in connector.AllRefs)
            {
                if (reference.ConnectorType != ConnectorType.End)
                {
                    continue;
                }

                Element owner = reference.Owner;
                if (owner != null && owner.Id == neighborId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first End-type neighbor that is neither the element itself nor an MEP
        /// system, or null for an open end.
        /// </summary>
        private static Element GetEndNeighborElement(Connector connector, ElementId selfId)
        {
            foreach (Connector reference in connector.AllRefs)
            {
                if (reference.ConnectorType != ConnectorType.End)
                {
                    continue;
                }

                Element owner = reference.Owner;
                if (owner != null && owner.Id != selfId && !(owner is MEPSystem))
                {
                    return owner;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every End-type neighbor at the connector nearest endPoint, excluding the
        /// element itself and MEP systems; the list is empty when no connector is found.
        /// </summary>
        private static List<ElementId> GetEndNeighborIds(Element element, XYZ endPoint)
        {
            List<ElementId> neighborIds = new List<ElementId>();
            Connector endConnector = GetNearestConnector(element, endPoint);
            if (endConnector == null)
            {
                return neighborIds;
            }

            foreach (Connector reference in endConnector.AllRefs)
            {
                if (reference.ConnectorType != ConnectorType.End)
                {
                    continue;
                }

                Element owner = reference.Owner;
                if (owner != null && owner.Id != element.Id && !(owner is MEPSystem))
                {
                    neighborIds.Add(owner.Id);
                }
            }
            return neighborIds;
        }

        /// <summary>
        /// Returns the endpoint farther from nearPoint; when both are equally distant the second
        /// endpoint is returned.
        /// </summary>
        private static XYZ FarEndPoint(Line line, XYZ nearPoint)
        {
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            if (!(start.DistanceTo(nearPoint) <= end.DistanceTo(nearPoint)))
            {
                return start;
            }
            return end;
        }

        /// <summary>
        /// A terminal is a straight conduit with exactly two connectors where exactly one connector
        /// reaches another group member. The other connector is recorded as the outer end. Conduits
        /// linked to the group on both ends or neither are not terminals.
        /// </summary>
        private static IReadOnlyList<TerminalConduitInfo> GetTerminalConduits(Document document, IReadOnlyCollection<ElementId> groupElementIds)
        {
            HashSet<ElementId> groupIdSet = groupElementIds.ToHashSet();
            List<TerminalConduitInfo> terminals = new List<TerminalConduitInfo>();
            foreach (ElementId elementId in groupElementIds)
            {
                if (!(document.GetElement(elementId) is Conduit conduit))
                {
                    continue;
                }
                if (!(conduit.Location is LocationCurve location) || !(location.Curve is Line))
                {
                    continue;
                }

                List<Connector> connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList() ?? new List<Connector>();
                if (connectors.Count != 2)
                {
                    continue;
                }

                bool firstHasNeighbor = ConnectorHasGroupNeighbor(conduit.Id, connectors[0], groupIdSet);
                bool secondHasNeighbor = ConnectorHasGroupNeighbor(conduit.Id, connectors[1], groupIdSet);
                if (firstHasNeighbor != secondHasNeighbor)
                {
                    Connector outerConnector = firstHasNeighbor ? connectors[1] : connectors[0];
                    terminals.Add(new TerminalConduitInfo { ElementId = conduit.Id, OuterConnectorOrigin = outerConnector.Origin });
                }
            }
            return terminals;
        }

        /// <summary>
        /// Any reference type counts here, unlike the End-only checks elsewhere; the owner must be
        /// another member of the group.
        /// </summary>
        private static bool ConnectorHasGroupNeighbor(ElementId ownerId, Connector connector, HashSet<ElementId> groupIdSet)
        {
            foreach (Connector reference in connector.AllRefs)
            {
                Element owner = reference.Owner;
                if (owner != null && owner.Id != ownerId && groupIdSet.Contains(owner.Id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Breadth-first walk over connector links. Only conduits and conduit fittings are
        /// expanded, and only they are enqueued as neighbors. The visited set doubles as the
        /// result, so it also contains any seed id that failed the category check.
        /// </summary>
        private static IReadOnlyCollection<ElementId> ExpandConnectedSupportedElements(Document document, IEnumerable<ElementId> seedIds)
        {
            Queue<ElementId> pending = new Queue<ElementId>(seedIds.Where(id => id != null && id != ElementId.InvalidElementId));
            HashSet<ElementId> visited = new HashSet<ElementId>();
            while (pending.Count > 0)
            {
                ElementId currentId = pending.Dequeue();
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

        /// <summary>
        /// Lazily yields supported owners linked through connected connectors. An id may be yielded
        /// more than once; the caller's visited set absorbs repeats.
        /// </summary>
        private static IEnumerable<ElementId> GetConnectedSupportedNeighborIds(Element element)
        {
            ConnectorSet connectors = ConnectorUtility.GetConnectors(element);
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
                    Element owner = reference.Owner;
                    if (owner != null && owner.Id != element.Id && IsSupportedElement(owner))
                    {
                        yield return owner.Id;
                    }
                }
            }
        }

        /// <summary>
        /// Null elements and elements without a category are unsupported; otherwise only the
        /// conduit and conduit-fitting categories pass.
        /// </summary>
        private static bool IsSupportedElement(Element element)
        {
            long? categoryId = element?.Category?.Id.Value;
            if (!categoryId.HasValue)
            {
                return false;
            }
            return categoryId == (long)BuiltInCategory.OST_Conduit
                || categoryId == (long)BuiltInCategory.OST_ConduitFitting;
        }

        private static Connector GetNearestConnector(Element element, XYZ point)
        {
            return ConnectorUtility.GetNearestConnector(element, point);
        }

        /// <summary>
        /// Terminal conduit of a bend group and the origin of its connector that faces away from
        /// the group.
        /// </summary>
        private sealed class TerminalConduitInfo
        {
            public ElementId ElementId { get; set; } = ElementId.InvalidElementId;

            public XYZ OuterConnectorOrigin { get; set; } = XYZ.Zero;
        }

        /// <summary>
        /// Coupling considered for alignment, with its inline axis and center point taken from
        /// AlignCouplingsCommand.GetCouplingPoint.
        /// </summary>
        private sealed class CouplingCandidate
        {
            public ElementId ElementId { get; set; } = ElementId.InvalidElementId;

            public XYZ Axis { get; set; } = XYZ.BasisX;

            public XYZ Center { get; set; } = XYZ.Zero;
        }

        /// <summary>
        /// Everything ExecuteBoundarySlide needs, captured before any edit: the terminal's fixed
        /// and moving ends, the rigidly moving assembly with its entry and exit origins, and the
        /// optional absorber with its far point and far neighbors.
        /// </summary>
        private sealed class BoundarySlidePlan
        {
            public bool TerminalOuterIsStart { get; set; }

            /// <summary>
            /// True when the absorber's near end is its line's first endpoint, so the rebuilt line
            /// keeps its orientation.
            /// </summary>
            public bool AbsorberNearIsStart { get; set; }

            public ElementId TerminalId { get; set; } = ElementId.InvalidElementId;

            public XYZ MoveVector { get; set; } = XYZ.Zero;

            public XYZ TerminalOuterOrigin { get; set; } = XYZ.Zero;

            public XYZ TerminalFarPoint { get; set; } = XYZ.Zero;

            /// <summary>
            /// Elements moved rigidly by MoveVector, listed from the terminal outward; empty when
            /// nothing is attached at the outer end.
            /// </summary>
            public List<ElementId> AssemblyIds { get; } = new List<ElementId>();

            public ElementId FirstAssemblyId { get; set; } = ElementId.InvalidElementId;

            public ElementId LastAssemblyId { get; set; } = ElementId.InvalidElementId;

            public XYZ AssemblyEntryOrigin { get; set; } = XYZ.Zero;

            public XYZ AssemblyExitOrigin { get; set; } = XYZ.Zero;

            /// <summary>
            /// Stays InvalidElementId when the chain ends at a free end, which makes
            /// ExecuteBoundarySlide skip the exit detach and the absorber rebuild.
            /// </summary>
            public ElementId AbsorberId { get; set; } = ElementId.InvalidElementId;

            public XYZ AbsorberFarPoint { get; set; } = XYZ.Zero;

            public List<ElementId> AbsorberFarNeighborIds { get; } = new List<ElementId>();
        }
    }
}
