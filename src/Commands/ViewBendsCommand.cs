/*
 * Opens the bend viewer for the active view's bend groups, reading the target parameter, the run
 * id parameter name and the maximum length from the stored settings. It stops early when no target
 * parameter is set. When the viewer reports that bend ids were requested, it runs the Create Bend
 * Id's command and returns that command's result, and it returns Succeeded in every other case.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration.Commands;

/// <summary>
/// View Bends: shows the bend groups in the active view in the bend viewer dialog. When the
/// user asks for bend ids from the viewer, the regular Create Bend Id's flow runs.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class ViewBendsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return Run(commandData.Application);
    }

    internal static Result Run(UIApplication uiApplication)
    {
        var uiDocument = uiApplication.ActiveUIDocument;
        var document = uiDocument?.Document;
        if (uiDocument is null || document is null)
        {
            TaskDialog.Show("View Bends", "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        SelectionUtility.ClearSelection(uiDocument);

        var settings = BendIdSettingsStorage.Load(document);
        // A blank or whitespace target parameter stops the command before the viewer opens.
        if (string.IsNullOrWhiteSpace(settings.ParameterName))
        {
            TaskDialog.Show("View Bends", "Target Parameter is not configured. Run Create Bend Id's and set a Target Parameter first.");
            return Result.Cancelled;
        }

        var runIdName = settings.EffectiveRunIdParameterName;
        var maxFeet = settings.EffectiveMaxLengthFeet;

        // With offerCreateWhenEmpty set, a view without bends can still lead to the create
        // request.
        var result = BendViewer.ShowBendsInCurrentView(document, uiDocument, settings.ParameterName, runIdName, maxFeet, offerCreateWhenEmpty: true, settings);
        if (result != BendViewerResult.CreateRequested)
        {
            return Result.Succeeded;
        }

        // The create command runs after the viewer has returned, using the same application.
        return CreateBendIdsCommand.Run(uiApplication);
    }
}
