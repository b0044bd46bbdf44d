/*
 * Colors bend groups in the active view by sequence. It takes the selected conduits and fittings,
 * or all of them in the view when none are selected. BendGroupService groups them, and the groups
 * are numbered from 1 in the order returned. Inside one transaction, previous colors are cleared
 * in the same scope and the numbered groups go to the coloring service. Straight-only groups are
 * not included.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class ColorByBendCommand : IExternalCommand
{
    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        return Run(commandData.Application);
    }

    internal static Result Run(UIApplication uiApplication)
    {
        UIDocument? uiDocument = uiApplication.ActiveUIDocument;
        Document? document = uiDocument?.Document;
        View? activeView = document?.ActiveView;

        if (uiDocument == null || document == null || activeView == null)
        {
            TaskDialog.Show("Color by Bend", "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        IReadOnlyCollection<ElementId> selected = CollectSelectedConduitElements(uiDocument, document);
        bool useSelection = selected.Count > 0;
        IReadOnlyCollection<ElementId> sourceElements = useSelection
            ? selected
            : CollectCurrentViewElements(document);

        if (sourceElements.Count == 0)
        {
            TaskDialog.Show("Color by Bend", "No conduit or conduit fitting elements were found in the current view.");
            return Result.Succeeded;
        }

        BendGroupService grouper = new();
        BendGroupResult groupResult = grouper.Build(document, sourceElements);
        IReadOnlyList<BendGroup> groups = groupResult.Groups;

        // Sequence numbers start at 1 and follow group order, so the first group gets 1. Each
        // group's ids are copied into a new list.
        List<BendColorAssignment> assignments = groups
            .Select((group, index) => new BendColorAssignment
            {
                SequenceNumber = index + 1,
                ElementIds = group.ElementIds.ToList()
            })
            .ToList();

        BendColoringService coloringService = new();

        using Transaction transaction = new(document, "Color by Bend");
        transaction.Start();

        // In selection mode only the chosen elements are cleared, so colors on other elements in
        // the view are kept.
        if (useSelection)
        {
            coloringService.ClearColorsForElements(activeView, sourceElements);
        }
        else
        {
            coloringService.ClearColorsInView(activeView);
        }

        coloringService.ApplyToView(activeView, assignments, null);

        transaction.Commit();

        // The transaction has already committed, so the clearing above stays even when no groups
        // were found.
        if (groups.Count == 0)
        {
            TaskDialog.Show("Color by Bend", "No valid bend groups were found from the selected elements.");
        }

        return Result.Succeeded;
    }

    /// <summary>
    /// Keeps valid selected ids whose element is a conduit or conduit fitting. Ids of missing
    /// elements are dropped through the null category.
    /// </summary>
    private static IReadOnlyCollection<ElementId> CollectSelectedConduitElements(
        UIDocument uiDocument,
        Document document)
    {
        ICollection<ElementId> selectedIds = uiDocument.Selection.GetElementIds();
        return selectedIds
            .Where(id => id != null && id != ElementId.InvalidElementId)
            .Where(id =>
            {
                Element? element = document.GetElement(id);
                long? categoryId = element?.Category?.Id.Value;
                return categoryId == (long)BuiltInCategory.OST_Conduit ||
                       categoryId == (long)BuiltInCategory.OST_ConduitFitting;
            })
            .ToList();
    }

    /// <summary>
    /// Returns the ids of non-type conduit and fitting instances found by a collector scoped to the
    /// active view.
    /// </summary>
    private static IReadOnlyCollection<ElementId> CollectCurrentViewElements(Document document)
    {
        View activeView = document.ActiveView;
        FilteredElementCollector collector = new(document, activeView.Id);

        ElementMulticategoryFilter categoryFilter = new(
        [
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting
        ]);

        return [.. collector
            .WherePasses(categoryFilter)
            .WhereElementIsNotElementType()
            .ToElementIds()];
    }
}
