/*
 * Runs the optimize-run and align commands on the sample document, then checks the resulting bends
 * by regrouping all non-type elements and measuring each group. The 10.001-foot bound allows a
 * thousandth of a foot over the 10-foot maximum that the log reports.
 */
using alleBex.BendId.Integration.Commands;
using alleBex.BendId.Integration.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

public class CreateBendTests
{
    /// <summary>
    /// The groups are rebuilt from the whole document on each call, so they reflect every change
    /// the command made.
    /// </summary>
    private static IEnumerable<double> BendLengths(Document document) =>
        new BendGroupService().Build(document, new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds()).Groups
            .Select(group => new BendLengthService().CalculateOverallLengthFeet(document, group.ElementIds));

    [Fact]
    public void OptimizeRunSplitsARunOverTheStockLengthIntoBendsThatFit()
    {
        var application = Host.Open(2, out var ids, "Continue");
        var document = application.ActiveUIDocument.Document;
        Host.ClearBendIds(document, ids);

        Assert.Equal(Result.Succeeded, CreateBendCommand.Run(application));

        Assert.Contains(document.ChangeLog, change => change.Contains("Conduit Union: created"));
        Assert.True(BendLengths(document).Count() > 1);
        Assert.All(BendLengths(document), length => Assert.True(length <= 10.001, length.ToString()));
        Assert.Contains(WindowAnswers.Seen, line => line.StartsWith("  row: Conduit | 3/4\""));
    }

    [Fact]
    public void OptimizeRunKeepsADebugLogThatCanBeExported()
    {
        var application = Host.Open(2, out _, "Continue");
        // GetTempFileName creates an empty file; the export fills it, and the test deletes it at
        // the end.
        string path = Path.GetTempFileName();

        CreateBendCommand.Run(application);

        Assert.True(DiagnosticsLogger.TryExport(path));
        string log = File.ReadAllText(path);
        Assert.Contains("=== Optimize Run Started ===", log);
        Assert.Contains("Options: max=10'", log);
        File.Delete(path);
    }

    [Fact]
    public void OptimizeRunCancelledChangesNothing()
    {
        var application = Host.Open(1, out _);

        // Without window answers, the command is expected to cancel with no change logged.
        Assert.Equal(Result.Cancelled, CreateBendCommand.Run(application));
        Assert.Empty(application.ActiveUIDocument.Document.ChangeLog);
    }

    [Fact]
    public void AlignBendsBringsEveryBendToTheOverallLength()
    {
        // The single answer, OK, is expected to be enough for the align command to finish.
        var application = Host.Open(2, out _, "OK");
        var document = application.ActiveUIDocument.Document;

        Assert.Equal(Result.Succeeded, AlignBendsCommand.Run(application));

        Assert.All(BendLengths(document), length => Assert.True(length <= 10.001, length.ToString()));
        Assert.Contains("Aligned", TaskDialog.Shown.Last());
    }
}
