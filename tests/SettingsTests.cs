using alleBex.BendId.Integration.Core;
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
}
