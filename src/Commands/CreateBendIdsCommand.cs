/*
 * Runs the bend-id workflow end to end. It asks the user for a selection method, collects conduit
 * and conduit-fitting ids, groups them with BendGroupService and writes ids with BendIdWriter. It
 * then measures each written group once and reuses those figures for the over-length check, the
 * optional length write-back, colouring and the results dialog. Traverse and single-select
 * selections are widened by a breadth-first walk over connectors that stays inside the run ids
 * found on the seed elements. Window and current-view selections are used as collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration.Commands;

/// <summary>
/// In manual transaction mode, any model change the command makes directly has to sit inside a
/// transaction it opens itself, as the length write and colouring steps below do.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class CreateBendIdsCommand : IExternalCommand
{
    /// <summary>
    /// Copies the exception type and message into Revit's message out-parameter, then rethrows so
    /// the failure still reaches Revit.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            return Run(commandData.Application);
        }
        catch (Exception ex)
        {
            message = $"{ex.GetType().Name}: {ex.Message}";
            throw;
        }
    }

    /// <summary>
    /// Returns Failed only when no document is open. It returns Cancelled when the prompt, the
    /// parameter check or the selection is abandoned, and Succeeded otherwise, including when no
    /// groups are found.
    /// </summary>
    internal static Result Run(UIApplication uiApplication)
    {
        // The log is cleared at the start, so afterwards it holds only this run.
        DiagnosticsLogger.ClearLog();
        DiagnosticsLogger.Log("=== Create Bend Ids Command Started ===");

        try
        {
            UIDocument? uiDocument = uiApplication.ActiveUIDocument;
            Document? document = uiDocument?.Document;
            if (document == null || uiDocument == null)
            {
                DiagnosticsLogger.Log("ERROR: No active document");
                TaskDialog.Show("Create Bend Id's", "Open a Revit project document before running this command.");
                return Result.Failed;
            }

            DiagnosticsLogger.LogDocumentInfo(document);
            DiagnosticsLogger.LogViewInfo(document.ActiveView);

            // These settings are loaded before the prompt so their saved selection method can be
            // the prompt's initial choice.
            BendIdSettings settings = DiagnosticsLogger.LogOperation(
                "Load Settings",
                () => BendIdSettingsStorage.Load(document));

            IReadOnlyCollection<ElementId> selectedIds;
            ElementId? singleSelectedId = null;

            // Four methods are offered. The settings action opens the settings command with its id
            // tab shown.
            using (SelectionMethodPromptForm methodPrompt = new(
                       "Create Bend Id's",
                       [
                           BendIdSelectionMethod.WindowSelection,
                           BendIdSelectionMethod.TraverseRuns,
                           BendIdSelectionMethod.SingleSelect,
                           BendIdSelectionMethod.CurrentView
                       ],
                       settings.SelectionMethod,
                       () => BendIdSettingsCommand.Run(uiApplication, selectIdSettingsTab: true),
                       "Bend id settings (target parameter, id format, coloring)"))
            {
                if (methodPrompt.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    DiagnosticsLogger.Log("Selection method prompt cancelled by user");
                    return Result.Cancelled;
                }

                // Settings are reloaded after the prompt closes, so anything saved through the
                // settings action while the prompt was open is picked up before the chosen method
                // is applied.
                settings = BendIdSettingsStorage.Load(document);
                settings.SelectionMethod = methodPrompt.SelectedMethod;
            }

            // The method is saved before the parameter check, so the choice becomes the next
            // default even if the run stops below.
            DiagnosticsLogger.LogOperation(
                "Save Settings",
                () => BendIdSettingsStorage.Save(document, settings));

            if (string.IsNullOrWhiteSpace(settings.ParameterName))
            {
                DiagnosticsLogger.Log("ERROR: No Target Parameter configured");
                TaskDialog.Show(
                    "Create Bend Id's",
                    "Target Parameter is required.\n\n" +
                    "Configure it on the Id Settings tab of Native Bend Settings (the gear button on this prompt or the panel).");
                return Result.Cancelled;
            }

            // A false result means an empty collection or a cancelled single pick, and both are
            // reported as a user cancel.
            if (!TryCollectSelection(document, uiDocument, settings, out selectedIds, out singleSelectedId))
            {
                DiagnosticsLogger.Log("Selection cancelled by user");
                return Result.Cancelled;
            }

            SelectionUtility.ClearSelection(uiDocument);

            BendGroupService groupService = new();
            BendGroupResult groupResult = DiagnosticsLogger.LogOperation(
                "Build Groups",
                () => groupService.Build(document, selectedIds));

            // Groups are built from the whole connected expansion of the picked element. Only the
            // groups that contain that element are kept. The counts from the full build are
            // carried over, except SelectedElementCount, which is set to 1.
            if (settings.SelectionMethod == BendIdSelectionMethod.SingleSelect && singleSelectedId != null)
            {
                List<BendGroup> filteredGroups = groupResult.Groups
                    .Where(group => group.ElementIds.Contains(singleSelectedId))
                    .ToList();

                groupResult = new BendGroupResult
                {
                    SelectedElementCount = 1,
                    EligibleElementCount = groupResult.EligibleElementCount,
                    IgnoredBranchingFittingCount = groupResult.IgnoredBranchingFittingCount,
                    IgnoredStraightOnlyGroupCount = groupResult.IgnoredStraightOnlyGroupCount,
                    Groups = filteredGroups
                };
            }

            // Finding no groups is reported with the selection counts and still returns Succeeded.
            if (groupResult.Groups.Count == 0)
            {
                DiagnosticsLogger.Log("No valid groups found");
                TaskDialog.Show("Create Bend Id's", $"No valid bend groups were found.\n\n" +
                    $"Selected: {groupResult.SelectedElementCount}\n" +
                    $"Eligible: {groupResult.EligibleElementCount}\n" +
                    $"Ignored tees/crosses: {groupResult.IgnoredBranchingFittingCount}\n" +
                    $"Ignored straight-only groups: {groupResult.IgnoredStraightOnlyGroupCount}");
                return Result.Succeeded;
            }

            DiagnosticsLogger.Log($"Valid groups: {groupResult.Groups.Count}");

            BendIdWriter writer = new();
            BendIdWriteSummary writeSummary = DiagnosticsLogger.LogOperation(
                "Write Bend Ids",
                () => writer.Write(document, settings, groupResult.Groups));

            DiagnosticsLogger.Log($"Written elements: {writeSummary.WrittenElements}");

            // Compute total elongation and total (adjusted) length per written group.
            HashSet<ElementId> overLengthElementIds = new();
            int overLengthGroupCount = 0;

            bool elongationEnabled = ElongationService.IsEnabled(settings);
            BendLengthService lengthService = new();
            // Groups in which nothing was written are dropped. Every step below works only on this
            // list.
            List<BendGroupWriteResult> writtenResults = writeSummary.GroupWriteResults
                .Where(result => result.WrittenElementIds.Count > 0)
                .ToList();

            // Each written group is measured once. The stored length is the elongation-adjusted
            // stock length, and elongation is 0 when it is disabled.
            Dictionary<BendGroupWriteResult, (double TotalLengthFeet, double ElongationInches)> measurements = new();
            foreach (BendGroupWriteResult result in writtenResults)
            {
                double elongationInches = elongationEnabled
                    ? ElongationService.CalculateGroupElongationInches(document, result.GroupElementIds, settings)
                    : 0.0;

                double overallLengthFeet = lengthService.CalculateOverallLengthFeet(document, result.GroupElementIds);
                double adjustedLengthFeet = ElongationService.ToStockLengthFeet(overallLengthFeet, elongationInches);

                measurements[result] = (adjustedLengthFeet, elongationInches);
            }

            // A group fails only when its adjusted length is strictly greater than the maximum.
            // With a 10 ft maximum, 10.0 ft passes and 10.01 ft fails.
            if (settings.EnableLengthChecking)
            {
                DiagnosticsLogger.Log("Checking bend lengths...");
                double maxLengthFeet = settings.EffectiveMaxLengthFeet;

                foreach (BendGroupWriteResult result in writtenResults)
                {
                    double adjustedLengthFeet = measurements[result].TotalLengthFeet;
                    if (adjustedLengthFeet <= maxLengthFeet) continue;

                    overLengthGroupCount++;
                    // This marks all of the group's elements, not only those whose id was written,
                    // so the whole group is treated as over length.
                    foreach (ElementId elementId in result.GroupElementIds)
                    {
                        overLengthElementIds.Add(elementId);
                    }
                }

                DiagnosticsLogger.Log($"Over-length groups found: {overLengthGroupCount}");
            }

            // Write-back needs both the flag and a non-blank parameter name. It writes the same
            // adjusted totals used for checking and the results grid, in its own transaction.
            if (settings.WriteLengthEnabled && !string.IsNullOrWhiteSpace(settings.WriteLengthParameterName))
            {
                var lengthFeetByGroup = writtenResults
                    .Select(result => (result.GroupElementIds, TotalLengthFeet: measurements[result].TotalLengthFeet))
                    .ToList();

                using (Transaction tx = new(document, "Write Length"))
                {
                    tx.Start();
                    PostEditLengthCheck.WriteLengthToElements(
                        document,
                        lengthFeetByGroup,
                        settings.WriteLengthParameterName);
                    tx.Commit();
                    DiagnosticsLogger.Log($"Wrote lengths for {lengthFeetByGroup.Count} group(s) to '{settings.WriteLengthParameterName}'.");
                }
            }

            int coloredElements = 0;
            if (settings.EnableBendColoring)
            {
                // Colouring runs in its own transaction on the active view. The over-length ids
                // are passed alongside the writer's colour assignments.
                coloredElements = DiagnosticsLogger.LogOperation(
                    "Apply Coloring", 
                    () =>
                    {
                        BendColoringService coloringService = new();
                        using Transaction tx = new(document, "Color Bend Elements");
                        tx.Start();
                        int colored = coloringService.ApplyToView(
                            document.ActiveView,
                            writeSummary.ColorAssignments,
                            overLengthElementIds);
                        tx.Commit();
                        return colored;
                    });

                DiagnosticsLogger.Log($"Colored elements: {coloredElements}");
            }

            DiagnosticsLogger.Log("=== Create Bend Ids Command Completed Successfully ===");

            string runIdParameterName = settings.EffectiveRunIdParameterName;

            // Each row combines the bend id, the stored measurements, the group's distinct run ids
            // and its element ids. Rows are sorted by bend id, ignoring case.
            List<BendIdGeneratedRow> rows = writtenResults
                .Select(result =>
                {
                    var measured = measurements[result];
                    return new BendIdGeneratedRow(
                        result.BendId,
                        measured.TotalLengthFeet,
                        measured.ElongationInches,
                        ResolveRunIdValues(document, result.GroupElementIds, runIdParameterName),
                        ResolveElementIds(result.GroupElementIds));
                })
                .OrderBy(row => row.BendId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            using BendIdResultsForm resultsForm = new(rows, runIdParameterName, settings.ParameterName, settings.EffectiveMaxLengthFeet, uiDocument, settings.LengthCheckFullToleranceFeet);
            resultsForm.ShowDialog();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The details are logged here and the exception is rethrown, so Execute also records
            // it in the message.
            DiagnosticsLogger.Log($"EXCEPTION in Create Bend Ids Command: {ex.GetType().Name}: {ex.Message}");
            DiagnosticsLogger.Log($"Stack trace: {ex.StackTrace}");
            throw;
        }
    }

    /// <summary>
    /// Only TraverseRuns and SingleSelect expand to connected elements. WindowSelection and
    /// CurrentView use the ids as collected. Any other method value falls back to window selection.
    /// </summary>
    private static bool TryCollectSelection(
        Document document,
        UIDocument uiDocument,
        BendIdSettings settings,
        out IReadOnlyCollection<ElementId> selectedIds,
        out ElementId? singleSelectedId)
    {
        singleSelectedId = null;
        BendIdSelectionMethod method = settings.SelectionMethod;

        switch (method)
        {
            case BendIdSelectionMethod.SingleSelect:
            {
                ElementId? pickedId = TryPickSingleElement(uiDocument);
                if (pickedId == null)
                {
                    selectedIds = Array.Empty<ElementId>();
                    return false;
                }

                singleSelectedId = pickedId;
                selectedIds = ExpandConnectedSupportedElements(document, [pickedId], settings);
                return true;
            }
            default:
                IReadOnlyCollection<ElementId> collected = method switch
                {
                    BendIdSelectionMethod.WindowSelection => CollectWindowSelection(uiDocument),
                    BendIdSelectionMethod.TraverseRuns => CollectTraverseSelection(uiDocument),
                    BendIdSelectionMethod.CurrentView => CollectCurrentViewSelection(document),
                    _ => CollectWindowSelection(uiDocument)
                };

                if (collected.Count == 0)
                {
                    selectedIds = Array.Empty<ElementId>();
                    return false;
                }

                selectedIds = method == BendIdSelectionMethod.TraverseRuns
                    ? ExpandConnectedSupportedElements(document, collected, settings)
                    : collected;
                return true;
        }
    }

    /// <summary>
    /// The current selection is merged with the picked elements. Cancelling the pick is caught, so
    /// any ids selected earlier are still returned.
    /// </summary>
    private static IReadOnlyCollection<ElementId> CollectWindowSelection(UIDocument uiDocument)
    {
        HashSet<ElementId> ids = uiDocument.Selection.GetElementIds()
            .Where(id => id != null && id != ElementId.InvalidElementId)
            .ToHashSet();

        try
        {
            foreach (Reference reference in uiDocument.Selection.PickObjects(
                         ObjectType.Element,
                         new ConduitAndFittingSelectionFilter(),
                         "Window-select conduit/conduit fittings, then click Finish."))
            {
                ids.Add(reference.ElementId);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
        }

        return ids;
    }

    /// <summary>
    /// This collects exactly as window selection does, apart from the prompt text. The connected
    /// walk happens later, in TryCollectSelection.
    /// </summary>
    private static IReadOnlyCollection<ElementId> CollectTraverseSelection(UIDocument uiDocument)
    {
        HashSet<ElementId> ids = uiDocument.Selection.GetElementIds()
            .Where(id => id != null && id != ElementId.InvalidElementId)
            .ToHashSet();

        try
        {
            foreach (Reference reference in uiDocument.Selection.PickObjects(
                         ObjectType.Element,
                         new ConduitAndFittingSelectionFilter(),
                         "Select one or more conduit/conduit fittings to traverse connected runs, then click Finish."))
            {
                ids.Add(reference.ElementId);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
        }

        return ids;
    }

    /// <summary>
    /// Returns every non-type conduit and conduit-fitting element the collector finds for the
    /// active view. No user interaction is involved.
    /// </summary>
    private static IReadOnlyCollection<ElementId> CollectCurrentViewSelection(Document document)
    {
        View activeView = document.ActiveView;

        FilteredElementCollector collector = new FilteredElementCollector(document, activeView.Id);

        ElementMulticategoryFilter multiCatFilter = new ElementMulticategoryFilter(
            [BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting]);

        return collector
            .WherePasses(multiCatFilter)
            .WhereElementIsNotElementType()
            .ToElementIds()
            .ToList();
    }

    /// <summary>
    /// A preselection is used only when it is exactly one element of a supported category.
    /// Otherwise the user is prompted, and a cancel returns null.
    /// </summary>
    private static ElementId? TryPickSingleElement(UIDocument uiDocument)
    {
        List<ElementId> preselected = uiDocument.Selection.GetElementIds()
            .Where(id => id != null && id != ElementId.InvalidElementId)
            .ToList();

        if (preselected.Count == 1 && IsSupportedElement(uiDocument.Document.GetElement(preselected[0])))
        {
            return preselected[0];
        }

        try
        {
            Reference? reference = uiDocument.Selection.PickObject(
                ObjectType.Element,
                new ConduitAndFittingSelectionFilter(),
                "Select one conduit/conduit fitting element.");

            return reference?.ElementId;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks connectors breadth-first from the seeds. An id is added to visited before it is
    /// checked, so elements that are reached but not a supported category, or outside the allowed
    /// runs, are still returned; only their neighbours are skipped. For example, with seed run ids
    /// "A" and " a ", the allowed set is {"A"}, and a neighbour with run id "B" is included but not
    /// walked past.
    /// </summary>
    private static IReadOnlyCollection<ElementId> ExpandConnectedSupportedElements(
        Document document,
        IEnumerable<ElementId> seedIds,
        BendIdSettings settings)
    {
        string runIdParameterName = settings.EffectiveRunIdParameterName;
        HashSet<string> allowedRunIds = GetRunIdValues(document, seedIds, runIdParameterName);
        // Invalid seed ids are dropped before queuing. A neighbour queued twice through different
        // connectors is skipped by the visited check on dequeue.
        Queue<ElementId> pending = new(seedIds.Where(id => id != null && id != ElementId.InvalidElementId));
        HashSet<ElementId> visited = new();

        while (pending.Count > 0)
        {
            ElementId currentId = pending.Dequeue();
            if (!visited.Add(currentId))
            {
                continue;
            }

            Element? current = document.GetElement(currentId);
            if (!IsSupportedElement(current))
            {
                continue;
            }

            if (!IsElementInDefinedRuns(current, runIdParameterName, allowedRunIds))
            {
                continue;
            }

            foreach (ElementId neighborId in GetConnectedSupportedNeighborIds(current))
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
    /// Collects the distinct, trimmed, non-blank run ids of the supported seeds, compared without
    /// regard to case. If no seed has a run id, the walk is unrestricted.
    /// </summary>
    private static HashSet<string> GetRunIdValues(Document document, IEnumerable<ElementId> seedIds, string runIdParameterName)
    {
        HashSet<string> values = new(StringComparer.OrdinalIgnoreCase);

        foreach (ElementId id in seedIds)
        {
            Element? element = document.GetElement(id);
            if (!IsSupportedElement(element))
            {
                continue;
            }

            string runId = GetParameterText(element, runIdParameterName);
            if (!string.IsNullOrWhiteSpace(runId))
            {
                values.Add(runId.Trim());
            }
        }

        return values;
    }

    /// <summary>
    /// An empty allowed set admits every element. Otherwise an element with a blank run id is
    /// excluded.
    /// </summary>
    private static bool IsElementInDefinedRuns(Element? element, string runIdParameterName, HashSet<string> allowedRunIds)
    {
        if (element == null)
        {
            return false;
        }

        if (allowedRunIds.Count == 0)
        {
            return true;
        }

        string elementRunId = GetParameterText(element, runIdParameterName);
        return !string.IsNullOrWhiteSpace(elementRunId) && allowedRunIds.Contains(elementRunId.Trim());
    }

    /// <summary>
    /// String parameters return their raw value, and other storage types return Revit's formatted
    /// value string. A missing parameter or a null value gives an empty string.
    /// </summary>
    private static string GetParameterText(Element element, string parameterName)
    {
        Parameter? parameter = element.LookupParameter(parameterName);
        if (parameter == null)
        {
            return string.Empty;
        }

        return parameter.StorageType == StorageType.String
            ? parameter.AsString() ?? string.Empty
            : parameter.AsValueString() ?? string.Empty;
    }

    /// <summary>
    /// Joins the group's distinct run ids, sorted and separated by ", ", or returns "(blank)" when
    /// there are none. The set keeps the first casing seen, so "B", "a", "A" gives "a, B".
    /// </summary>
    private static string ResolveRunIdValues(Document document, IReadOnlyCollection<ElementId> groupElementIds, string runIdParameterName)
    {
        HashSet<string> values = new(StringComparer.OrdinalIgnoreCase);

        foreach (ElementId elementId in groupElementIds)
        {
            Element? element = document.GetElement(elementId);
            if (!IsSupportedElement(element))
            {
                continue;
            }

            string value = GetParameterText(element!, runIdParameterName).Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value);
            }
        }

        return values.Count == 0
            ? "(blank)"
            : string.Join(", ", values.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ids are sorted by their numeric value before being turned into text, so 9 comes before 10.
    /// </summary>
    private static string ResolveElementIds(IReadOnlyCollection<ElementId> groupElementIds)
    {
        List<string> ids = groupElementIds
            .OrderBy(id => id.Value)
            .Select(id => id.Value.ToString())
            .ToList();

        return string.Join(", ", ids);
    }

    /// <summary>
    /// Yields the supported elements attached to any connected connector, skipping references back
    /// to the element itself. The same neighbour can be yielded more than once, and the caller's
    /// visited set absorbs these repeats.
    /// </summary>
    private static IEnumerable<ElementId> GetConnectedSupportedNeighborIds(Element element)
    {
        ConnectorSet? connectors = GetConnectors(element);
        if (connectors == null) yield break;
        foreach (Connector connector in connectors)
        {
            if (!connector.IsConnected)
            {
                continue;
            }

            foreach (Connector referencedConnector in connector.AllRefs)
            {
                Element? neighbor = referencedConnector.Owner;
                if (neighbor == null || neighbor.Id == element.Id)
                {
                    continue;
                }

                if (IsSupportedElement(neighbor))
                {
                    yield return neighbor.Id;
                }
            }
        }
    }

    private static ConnectorSet? GetConnectors(Element element)
        => ConnectorUtility.GetConnectors(element);

    /// <summary>
    /// Matches by category id value. A null element or a null category gives false.
    /// </summary>
    private static bool IsSupportedElement(Element? element)
    {
        long? categoryId = element?.Category?.Id.Value;
        return categoryId == (long)BuiltInCategory.OST_Conduit
            || categoryId == (long)BuiltInCategory.OST_ConduitFitting;
    }
}
