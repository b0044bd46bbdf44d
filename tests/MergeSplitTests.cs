/*
 * Runs the merge and split bend commands on narrowed picks and checks the deletions, the new
 * unions and how the elements regroup afterwards.
 */
using alleBex.BendId.Integration.Commands;
using alleBex.BendId.Integration.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

public class MergeSplitTests
{
    /// <summary>
    /// Regroups the whole document and takes the single bend that holds the id; Single throws if no
    /// group or more than one group holds it.
    /// </summary>
    private static BendGroup GroupOf(Document document, ElementId id) =>
        new BendGroupService().Build(document, new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds()).Groups
            .Single(group => group.ElementIds.Contains(id));

    [Fact]
    public void MergeBendsRemovesTheCouplingAndMakesOneBend()
    {
        var application = Host.Open(4, out var ids);
        var document = application.ActiveUIDocument.Document;
        // Only the seven ids 8 to 14 stay as picks; element 11 must be deleted, and element 13
        // must end up in element 9's bend.
        application.ActiveUIDocument.Selection.Picks.RemoveAll(id => !ids.Skip(8).Take(7).Contains(id));

        Assert.Equal(Result.Succeeded, MergeBendsCommand.Run(application));

        Assert.Null(document.GetElement(ids[11]));
        Assert.Contains(ids[13], GroupOf(document, ids[9]).ElementIds);
    }

    // Run 5 (ids 20 to 32): bends joined by couplings 23 and 27; the third bend, over the max length, is not picked.
    [Fact]
    public void MergeBendsLeavesTheBendsThatWereNotPicked()
    {
        var application = Host.Open(5, out var ids);
        var document = application.ActiveUIDocument.Document;
        // Picks 20 to 26 take in coupling 23 but not coupling 27, so only 23 is removed and no
        // union is made.
        application.ActiveUIDocument.Selection.Picks.RemoveAll(id => !ids.Skip(20).Take(7).Contains(id));

        Assert.Equal(Result.Succeeded, MergeBendsCommand.Run(application));

        Assert.Null(document.GetElement(ids[23]));
        Assert.NotNull(document.GetElement(ids[27]));
        Assert.DoesNotContain(document.ChangeLog, change => change.Contains("Conduit Union: created"));
    }

    [Fact]
    public void MergeBendsRefusesBendsThatNoCouplingJoins()
    {
        // Both runs of the two-run document are picked but share no coupling, so a single dialog
        // refuses the merge and nothing is logged.
        var application = Host.Open(2, out _);

        Assert.Equal(Result.Cancelled, MergeBendsCommand.Run(application));
        Assert.Contains("not connected to each other by a coupling", TaskDialog.Shown.Single());
        Assert.Empty(application.ActiveUIDocument.Document.ChangeLog);
    }

    [Fact]
    public void SplitBendPutsACouplingBetweenTheTwoElbowsOfABend()
    {
        var application = Host.Open(4, out var ids);
        var document = application.ActiveUIDocument.Document;
        // Picks run from id 15 onward; the split must create a union and leave element 18 outside
        // element 16's bend.
        application.ActiveUIDocument.Selection.Picks.RemoveAll(id => !ids.Skip(15).Contains(id));

        Assert.Equal(Result.Succeeded, SplitBendCommand.Run(application));

        Assert.Contains(document.ChangeLog, change => change.Contains("Conduit Union: created"));
        Assert.DoesNotContain(ids[18], GroupOf(document, ids[16]).ElementIds);
    }

    [Fact]
    public void SplitBendRefusesABendWithOneElbow()
    {
        // The one-run document's bend has a single elbow, so only the refusal dialog is expected.
        var application = Host.Open(1, out _);

        Assert.Equal(Result.Cancelled, SplitBendCommand.Run(application));
        Assert.Contains("two or more bends", TaskDialog.Shown.Single());
    }
}
