/*
 * Checks that bend-ID settings saved into a document's storage load back unchanged, and that a
 * document without stored settings gets the defaults. It also checks that the settings window
 * opened from the create-bend-IDs command saves only on Apply, while keeping the stored parameter
 * names and affixes.
 */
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
        // A fresh document has nothing stored, so it gets the default prefix; this also shows that
        // the save above stayed with its own document.
        Assert.Equal("<eE_ConduitRun_Id>", BendIdSettingsStorage.Load(new Document()).Prefix);
    }

    [Theory]
    [InlineData("Apply", 12.0)]
    [InlineData("Cancel", 10.0)]
    public void TheSettingsButtonOpensTheSettingsAndApplySavesThem(string button, double expectedStockLengthFeet)
    {
        // The scripted answers press the gear button, enter 12' as the stock length, press Apply
        // or Cancel, then cancel the main window, which is why Run returns Cancelled.
        var application = Host.Open(2, out _, "⚙", "=12'", button, "Cancel");

        Assert.Equal(Result.Cancelled, CreateBendIdsCommand.Run(application));

        Assert.Contains("window: Native Bend Settings", WindowAnswers.Seen);
        // Apply stores 12 ft, while Cancel leaves the default of 10 ft.
        Assert.Equal(expectedStockLengthFeet, BendIdSettingsStorage.Load(application.ActiveUIDocument.Document).EffectiveMaxLengthFeet);
    }

    [Fact]
    public void ApplyKeepsTheStoredParameterNamesAndAffixes()
    {
        var application = Host.Open(2, out _, "⚙", "=12'", "Apply", "Cancel");
        var document = application.ActiveUIDocument.Document;
        var settings = BendIdSettingsStorage.Load(document);
        settings.WriteLengthEnabled = settings.ElongationEnabled = true;
        settings.WriteLengthParameterName = settings.ElongationParameterName = "Comments";
        settings.Prefix = "R1-";
        settings.Suffix = "<Mark>-A";
        // These values are saved before the command runs, so the asserts below show that pressing
        // Apply kept them while it changed the stock length.
        BendIdSettingsStorage.Save(document, settings);

        CreateBendIdsCommand.Run(application);

        var loaded = BendIdSettingsStorage.Load(document);
        Assert.Equal(12.0, loaded.EffectiveMaxLengthFeet);
        Assert.Equal("Comments", loaded.WriteLengthParameterName);
        Assert.Equal("Comments", loaded.ElongationParameterName);
        Assert.Equal("R1-", loaded.Prefix);
        Assert.Equal("<Mark>-A", loaded.Suffix);
    }
}
