using alleBex.BendId.Integration.Commands;
using alleBex.BendId.Integration.Core;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsAreReadBackFromTheDocumentsStorage()
    {
        var document = new Document();
        var settings = new BendIdSettings
        {
            Prefix = "R1-",
            SelectionMethod = BendIdSelectionMethod.TraverseRuns,
            ElongationMethod = ElongationMethod.FixedValue,
            ElongationFixedValueInches = 1.25,
            EnableBendColoring = true,
        };

        BendIdSettingsStorage.Save(document, settings);
        var loaded = BendIdSettingsStorage.Load(document);

        Assert.Equal("R1-", loaded.Prefix);
        Assert.Equal(BendIdSelectionMethod.TraverseRuns, loaded.SelectionMethod);
        Assert.Equal(ElongationMethod.FixedValue, loaded.ElongationMethod);
        Assert.Equal(1.25, loaded.ElongationFixedValueInches);
        Assert.True(loaded.EnableBendColoring);
        Assert.Equal("<eE_ConduitRun_Id>", BendIdSettingsStorage.Load(new Document()).Prefix);
    }

    [Theory]
    [InlineData("Apply", 12.0)]
    [InlineData("Cancel", 10.0)]
    public void TheSettingsButtonOpensTheSettingsAndApplySavesThem(string button, double expectedStockLengthFeet)
    {
        var application = Host.Open(2, out _, "⚙", "=12'", button, "Cancel");

        Assert.Equal(Result.Cancelled, CreateBendIdsCommand.Run(application));

        Assert.Contains("window: Native Bend Settings", WindowAnswers.Seen);
        Assert.Equal(expectedStockLengthFeet, BendIdSettingsStorage.Load(application.ActiveUIDocument.Document).EffectiveMaxLengthFeet);
    }
}
