/*
 * Empties the current selection, then removes bend coloring from the whole active view inside one
 * transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class ClearColorsCommand : IExternalCommand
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

        // uiDocument is not checked separately because a non-null document can only come from a
        // non-null uiDocument, which makes the ! below valid.
        if (document == null || activeView == null)
        {
            TaskDialog.Show("Clear Colors", "Open a Revit project document before clearing bend colors.");
            return Result.Failed;
        }

        SelectionUtility.ClearSelection(uiDocument!);

        BendColoringService coloringService = new();

        using Transaction transaction = new(document, "Clear Bend Colors");
        transaction.Start();
        coloringService.ClearColorsInView(activeView);
        transaction.Commit();

        return Result.Succeeded;
    }
}
