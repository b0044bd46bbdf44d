/*
 * Runs each command on the sample document from Host.Open, which selects every element and queues
 * all of them as picks. It then checks the result, the changed parameters, view overrides or
 * deletions, and the windows and dialogs that were seen.
 */
using alleBex.BendId.Integration.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

/// <summary>One test per command that has no rules of its own to test, through its Run as the host calls it.</summary>
public class CommandTests
{
    [Fact]
    public void CreateBendIdsWritesAnIdToTheRunWithoutOne()
    {
        // For two runs, ids 3 to 7 are the second run's conduit, coupling, conduit, elbow and
        // conduit; the first run's element keeps B1, while element 7 gets R2-1.
        var application = Host.Open(2, out var ids, "Continue");
        var document = application.ActiveUIDocument.Document;

        Assert.Equal(Result.Succeeded, CreateBendIdsCommand.Run(application));

        Assert.Equal("B1", document.GetElement(ids[0]).Text("alleBex_CustomId"));
        Assert.Equal("R2-1", document.GetElement(ids[7]).Text("alleBex_CustomId"));
        Assert.Contains(WindowAnswers.Seen, line => line.Contains("| R2-1 |"));
    }

    [Fact]
    public void CreateBendIdsCancelledChangesNothing()
    {
        // No window answer is given, and the command is expected to cancel before any change.
        var application = Host.Open(2, out _);

        Assert.Equal(Result.Cancelled, CreateBendIdsCommand.Run(application));
        Assert.Empty(application.ActiveUIDocument.Document.ChangeLog);
    }

    [Theory]
    [InlineData(TaskDialogResult.CommandLink1, Result.Succeeded, "")]
    [InlineData(TaskDialogResult.Cancel, Result.Cancelled, "B1")]
    public void ClearBendIdsClearsTheViewOrNothing(TaskDialogResult answer, Result expected, string idLeft)
    {
        var application = Host.Open(2, out var ids);
        // TaskDialog.Show returns this queued answer, so CommandLink1 is expected to clear element
        // 1's id, while Cancel leaves its B1.
        TaskDialog.Answers.Enqueue(answer);

        Assert.Equal(expected, ClearBendIdsCommand.Run(application));
        Assert.Equal(idLeft, application.ActiveUIDocument.Document.GetElement(ids[1]).Text("alleBex_CustomId"));
    }

    [Fact]
    public void ViewBendsListsEachBendWithItsLength()
    {
        var application = Host.Open(2, out _);

        Assert.Equal(Result.Succeeded, ViewBendsCommand.Run(application));
        Assert.Contains(WindowAnswers.Seen, line => line.StartsWith("  row: False | B1 | 14' 6 27/32\""));
    }

    [Fact]
    public void ViewBendsWithoutIdsOffersToCreateThemAndOkCreatesThem()
    {
        var application = Host.Open(1, out var ids, "OK", "Continue");
        var document = application.ActiveUIDocument.Document;
        // With the ids emptied, the command first offers to create them; after the answers OK and
        // then Continue, element 2 is expected to hold R1-1.
        Host.ClearBendIds(document, ids);

        Assert.Equal(Result.Succeeded, ViewBendsCommand.Run(application));
        Assert.Equal("R1-1", document.GetElement(ids[2]).Text("alleBex_CustomId"));
    }

    [Fact]
    public void SnoopElementShowsThePickedElement()
    {
        var application = Host.Open(1, out var ids);

        Assert.Equal(Result.Succeeded, SnoopElementCommand.Run(application));
        Assert.Contains("window: Snoop Element", WindowAnswers.Seen);
    }

    [Fact]
    public void ColorByBendGivesEachBendItsOwnColor()
    {
        var application = Host.Open(2, out var ids);
        var view = application.ActiveUIDocument.Document.ActiveView;

        Assert.Equal(Result.Succeeded, ColorByBendCommand.Run(application));

        // Elements 0 and 7 are in different runs and must differ in color, while element 2 is
        // expected to share element 0's red.
        Color first = view.GetElementOverrides(ids[0]).ProjectionLineColor, second = view.GetElementOverrides(ids[7]).ProjectionLineColor;
        Assert.True(first.IsValid && second.IsValid);
        Assert.NotEqual((first.Red, first.Green, first.Blue), (second.Red, second.Green, second.Blue));
        Assert.Equal(first.Red, view.GetElementOverrides(ids[2]).ProjectionLineColor.Red);
    }

    [Fact]
    public void CheckBendLengthsColorsABendOverTheStockLengthRed()
    {
        var application = Host.Open(1, out var ids);

        Assert.Equal(Result.Succeeded, CheckBendLengthsCommand.Run(application));

        // Only element 1 of the single run is checked, for pure red 255, 0, 0.
        Color color = application.ActiveUIDocument.Document.ActiveView.GetElementOverrides(ids[1]).ProjectionLineColor;
        Assert.Equal((255, 0, 0), (color.Red, color.Green, color.Blue));
    }

    [Fact]
    public void DeleteCouplingsJoinsTheTwoConduitsIntoOne()
    {
        var application = Host.Open(2, out var ids);
        var document = application.ActiveUIDocument.Document;

        Assert.Equal(Result.Succeeded, DeleteCouplingsCommand.Run(application));

        // Element 4 is the second run's coupling; once it is gone, conduit 3 must measure 8 feet
        // to within three decimals.
        Assert.Null(document.GetElement(ids[4]));
        var kept = (Autodesk.Revit.DB.Electrical.Conduit)document.GetElement(ids[3]);
        Assert.Equal(8, ((LocationCurve)kept.Location).Curve.Length, 3);
    }

    [Fact]
    public void MergeStraightMergesTheStraightIntoItsBend()
    {
        var application = Host.Open(2, out var ids);
        var document = application.ActiveUIDocument.Document;

        Assert.Equal(Result.Succeeded, MergeStraightCommand.Run(application));

        Assert.Null(document.GetElement(ids[4]));
        // Exactly one of the two conduits on either side of the coupling may survive the merge.
        Assert.Single(new[] { ids[3], ids[5] }, id => document.GetElement(id) != null);
    }

    [Fact]
    public void MergeStraightRefusesATrimThatPushesIntoTheNextBend()
    {
        var application = Host.Open(5, out var ids);
        var document = application.ActiveUIDocument.Document;
        // Only element 32 of run 5 stays as a pick; the merge must be refused with a single dialog
        // and leave the element in place.
        application.ActiveUIDocument.Selection.Picks.RemoveAll(id => id != ids[32]);

        Assert.Equal(Result.Cancelled, MergeStraightCommand.Run(application));

        Assert.NotNull(document.GetElement(ids[32]));
        Assert.Contains("neighboring bend", TaskDialog.Shown.Single());
    }
}
