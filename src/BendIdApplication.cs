/*
 * The add-in's start: the host calls OnStartup once when it loads the add-in, which registers the
 * Native Bend Tools pane so that NativeBendToolsCommand can show it.
 */
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration;

internal sealed class BendIdApplication : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        application.RegisterDockablePane(BendToolsDockPane.PaneId, "Native Bend Tools", new BendToolsDockPane());
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
}
