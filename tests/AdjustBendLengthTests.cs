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
        var application = Host.Open(1, out var ids, "=9' 6\"", "OK");

        Assert.Equal(Result.Succeeded, AdjustBendLengthCommand.Run(application));

        Assert.Equal(9.5, new BendLengthService().CalculateOverallLengthFeet(application.ActiveUIDocument.Document, ids), 3);
        Assert.Contains("Final length: 9.5'", TaskDialog.Shown.Last());
    }

    [Fact]
    public void AChangeBelowZeroLengthIsRefusedAndNothingMoves()
    {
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
        application.ActiveUIDocument.Selection.Picks.Clear();
        application.ActiveUIDocument.Selection.SetElementIds([]);

        Assert.Equal(Result.Cancelled, AdjustBendLengthCommand.Run(application));
        Assert.Empty(application.ActiveUIDocument.Document.ChangeLog);
    }
}
