/*
 * Runs the error check on the sample document and reads its findings from the recorded window
 * rows, the view's color overrides and the selection after Apply.
 */
using alleBex.BendId.Integration.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

public class ErrorCheckTests
{
    [Fact]
    public void ABendWithoutAnIdIsListedAndColoredYellow()
    {
        var application = Host.Open(2, out var ids);

        Assert.Equal(Result.Succeeded, ErrorCheckCommand.Run(application));

        // Ids 5 to 7, the second run's conduit, elbow and conduit, carry no id and are expected in
        // one row, joined by a comma and a space.
        Assert.Contains(WindowAnswers.Seen, line => line.Contains("Missing bend id | " + string.Join(", ", ids.Skip(5).Select(id => id.Value))));
        var view = application.ActiveUIDocument.Document.ActiveView;
        // Yellow has no blue; element 0, which has an id, is expected to get no red either.
        Assert.Equal(0, view.GetElementOverrides(ids[0]).ProjectionLineColor.Red);
        Assert.Equal(0, view.GetElementOverrides(ids[5]).ProjectionLineColor.Blue);
    }

    [Fact]
    public void TheCheckedRowsAreSelectedOnApply()
    {
        // The empty first answer is followed by Apply, after which the listed ids 5 to 7 must be
        // the selection.
        var application = Host.Open(2, out var ids, "", "Apply");

        ErrorCheckCommand.Run(application);

        Assert.Equal(ids.Skip(5).Select(id => id.Value), application.ActiveUIDocument.Selection.GetElementIds().Select(id => id.Value));
    }

    /// <summary>
    /// B2 followed by B3 puts two ids into one bend; B1 on all three repeats the first run's id on
    /// a second bend.
    /// </summary>
    [Theory]
    [InlineData("B2", "B3", "Incomplete or mixed bend id")]
    [InlineData("B1", "B1", "Disconnected")]
    public void MixedIdsInOneBendAndOneIdOnTwoBendsAreReported(string secondRunFirstId, string secondRunOtherIds, string issue)
    {
        var application = Host.Open(2, out var ids);
        var document = application.ActiveUIDocument.Document;
        using (var transaction = new Transaction(document, "Ids"))
        {
            transaction.Start();
            document.GetElement(ids[5]).LookupParameter("alleBex_CustomId").Set(secondRunFirstId);
            document.GetElement(ids[6]).LookupParameter("alleBex_CustomId").Set(secondRunOtherIds);
            document.GetElement(ids[7]).LookupParameter("alleBex_CustomId").Set(secondRunOtherIds);
            transaction.Commit();
        }

        ErrorCheckCommand.Run(application);

        Assert.True(WindowAnswers.Seen.Any(line => line.StartsWith("  row:") && line.Contains(issue)), string.Join("\n", WindowAnswers.Seen.Concat(TaskDialog.Shown)));
    }
}
