/*
 * Drives the adjust-bend-length command through the sample document from Host.Open, using the
 * strings after the id list as window answers. It checks the measured length, the last task dialog
 * and the document's change log. Each test starts from a fresh document, and Host.Open clears the
 * dialogs recorded so far.
 */
using alleBex.BendId.Integration.Commands;
using alleBex.BendId.Integration.Core;
using Autodesk.Revit.UI;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

public class AdjustBendLengthTests
{
    [Fact]
    public void TheBendIsBroughtToTheTargetLengthByMovingBothEnds()
    {
        // The target "=9' 6"" is nine feet plus six inches, 9 + 6/12 = 9.5 feet, which the
        // measured length must match to three decimals.
        var application = Host.Open(1, out var ids, "=9' 6\"", "OK");

        Assert.Equal(Result.Succeeded, AdjustBendLengthCommand.Run(application));

        Assert.Equal(9.5, new BendLengthService().CalculateOverallLengthFeet(application.ActiveUIDocument.Document, ids), 3);
        Assert.Contains("Final length: 9.5'", TaskDialog.Shown.Last());
    }

    // Run 2 (ids 3 to 7: conduit, coupling, conduit, elbow, conduit): the coupling at x = 4 lies
    // between conduits of 3.95', so lengthening one end by 5' would slide it past one of them.
    [Theory]
    [InlineData(new[] { 7, 5, 6 })]
    [InlineData(new[] { 3 })]
    public void OneEndStopsTheCouplingBeforeTheNextFitting(int[] picks)
    {
        var application = Host.Open(2, out var ids, "Change length by (+/-)", "=5'",
            "Adjust end - Select a stationary end; the opposite end moves to reach the target.", "OK");
        var selection = application.ActiveUIDocument.Selection;
        // The selection and Picks both get the same ids in the theory's order, so each single pick
        // the command asks for takes the next id in this order.
        selection.SetElementIds(picks.Select(index => ids[index]).ToList());
        selection.Picks.Clear();
        selection.Picks.AddRange(picks.Select(index => ids[index]));

        Assert.Equal(Result.Succeeded, AdjustBendLengthCommand.Run(application));

        Assert.Contains("encountered a fitting", TaskDialog.Shown.Last());
        // Whichever end was held, the coupling must stay between x = 0 and 8.
        double couplingX = ((Autodesk.Revit.DB.LocationPoint)application.ActiveUIDocument.Document.GetElement(ids[4]).Location).Point.X;
        Assert.InRange(couplingX, 0, 8);
    }

    [Fact]
    public void AChangeBelowZeroLengthIsRefusedAndNothingMoves()
    {
        // A change of -20 feet is asked for, which the command must refuse, as it would leave the
        // bend at zero or below.
        var application = Host.Open(1, out _, "Change length by (+/-)", "=-20'", "OK");
        var document = application.ActiveUIDocument.Document;

        Assert.Equal(Result.Cancelled, AdjustBendLengthCommand.Run(application));

        Assert.Contains("zero or below", TaskDialog.Shown.Last());
        Assert.DoesNotContain(document.ChangeLog, change => change.Contains("moved"));
    }

    [Fact]
    public void NothingPickedEndsWithoutAChange()
    {
        var application = Host.Open(1, out _);
        // With Picks and the selection both empty, every pick call has nothing to return and
        // throws OperationCanceledException.
        application.ActiveUIDocument.Selection.Picks.Clear();
        application.ActiveUIDocument.Selection.SetElementIds([]);

        Assert.Equal(Result.Cancelled, AdjustBendLengthCommand.Run(application));
        Assert.Empty(application.ActiveUIDocument.Document.ChangeLog);
    }
}
