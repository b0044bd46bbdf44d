/*
 * Checks that the bend-tools command toggles the pane that the add-in's startup registers, that a
 * button in that pane colors a conduit, and that without startup the command fails.
 */
using alleBex.BendId.Integration.Commands;
using alleBex.BendId.Integration.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

public class NativeBendToolsTests
{
    [Fact]
    public void TheRegisteredPaneIsToggledAndItsButtonsRunTheirCommands()
    {
        var application = Host.Open(2, out var ids, "Color by Bend");
        // Startup has to run before the command, because it is what registers the pane that is
        // looked up below.
        new BendIdApplication().OnStartup(new UIControlledApplication(application));
        string message = "";

        Assert.Equal(Result.Succeeded, new NativeBendToolsCommand().Execute(new ExternalCommandData(application), ref message, new ElementSet()));
        var pane = application.GetDockablePane(BendToolsDockPane.PaneId);
        Assert.True(pane.IsShown());
        // Pane buttons only take effect once the modeless window is answered, so the color check
        // has to come after this call.
        WindowAnswers.AnswerModelessWindows();

        var view = application.ActiveUIDocument.Document.ActiveView;
        Assert.True(view.GetElementOverrides(ids[0]).ProjectionLineColor.IsValid);
        // A second run of the same command hides the pane again.
        new NativeBendToolsCommand().Execute(new ExternalCommandData(application), ref message, new ElementSet());
        Assert.False(pane.IsShown());
    }

    [Fact]
    public void WithoutTheAddInStartThePaneIsNotRegistered()
    {
        var application = Host.Open(1, out _);
        string message = "";

        // With no startup, the command reports the missing pane in a task dialog instead of
        // throwing.
        Assert.Equal(Result.Failed, new NativeBendToolsCommand().Execute(new ExternalCommandData(application), ref message, new ElementSet()));
        Assert.Contains("not registered", TaskDialog.Shown.Single());
    }
}
