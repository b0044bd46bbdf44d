/*
 * Colors a lone conduit red in the active view of a document built by hand, then checks that the
 * clear-colors command leaves no valid projection line color on it.
 */
using alleBex.BendId.Integration.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

public class ClearColorsTests
{
    [Fact]
    public void ClearColorsRemovesTheColorOverridesOfTheActiveView()
    {
        var document = new Document();
        var view = document.ActiveView = document.Add(new View { Name = "Level 1" });
        var conduit = Conduit.Create(document, ElementId.InvalidElementId, XYZ.Zero, new XYZ(8, 0, 0), ElementId.InvalidElementId);
        using (var transaction = new Transaction(document, "Color"))
        {
            transaction.Start();
            view.SetElementOverrides(conduit.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)));
            transaction.Commit();
        }

        // A new UIApplication also becomes UIApplication.Current, the application that external
        // events run in.
        Result result = ClearColorsCommand.Run(new UIApplication(document));

        Assert.Equal(Result.Succeeded, result);
        Assert.False(view.GetElementOverrides(conduit.Id).ProjectionLineColor.IsValid);
    }
}
