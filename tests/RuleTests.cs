/*
 * Exercises the length text parser and formatter directly, then runs the bend-length, elongation
 * and color-by-bend commands against a small host document whose first straight can be resized.
 */
using alleBex.BendId.Integration.Commands;
using alleBex.BendId.Integration.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

/// <summary>The rules that the commands rest on: length text, length classes, elongation and empty input.</summary>
public class RuleTests
{
    /// <summary>
    /// Worked cases: 10' 6" is 10 + 6/12 = 10.5 ft, 9' 10 1/2" is 9 + 10.5/12 = 9.875 ft, 126" is
    /// 126/12 = 10.5 ft, 3/4" is 0.75/12 = 0.0625 ft, and a bare 12 is read as feet.
    /// </summary>
    [Theory]
    [InlineData("10' 6\"", 10.5)]
    [InlineData("9' 10 1/2\"", 9.875)]
    [InlineData("126\"", 10.5)]
    [InlineData("3/4\"", 0.0625)]
    [InlineData("12", 12.0)]
    public void LengthTextParsesFeetInchesAndFractions(string text, double feet)
    {
        Assert.True(LengthText.TryParseFeetInchesToFeet(text, out double parsed));
        Assert.Equal(feet, parsed, 9);
    }

    [Theory]
    [InlineData("")]
    [InlineData("ten feet")]
    [InlineData("10' x\"")]
    public void LengthTextRefusesWhatIsNoLength(string text)
    {
        Assert.False(LengthText.TryParseFeetInchesToFeet(text, out _));
    }

    /// <summary>
    /// 19.875 ft is 19 ft plus 0.875 × 12 = 10.5 in, which prints as 10 1/2; whole feet still print
    /// 0", and 1/192 ft prints as 0' 1/16".
    /// </summary>
    [Theory]
    [InlineData(19.875, "19' 10 1/2\"")]
    [InlineData(10.0, "10' 0\"")]
    [InlineData(0.0625 / 12, "0' 1/16\"")]
    public void LengthTextFormatsFeetInchesToTheSixtyFourth(double feet, string text)
    {
        Assert.Equal(text, LengthText.FormatFeetAsFeetInches(feet));
    }

    [Theory]
    [InlineData(9.0, 255, 255, 0)]
    [InlineData(10.0, 0, 200, 0)]
    public void CheckBendLengthsColorsBelowAndAtTheStockLength(double lengthFeet, int red, int green, int blue)
    {
        var application = Host.Open(1, out var ids);
        var document = application.ActiveUIDocument.Document;
        // The first straight is set to lengthFeet less 5 + π/2 (for 10 that is about 3.43 ft), and
        // the color read from the second element must be yellow at 9 ft and green at 10 ft.
        SetFirstStraight(document, ids[0], lengthFeet - Math.PI / 2 - 5);

        CheckBendLengthsCommand.Run(application);

        Color color = document.ActiveView.GetElementOverrides(ids[1]).ProjectionLineColor;
        Assert.Equal((red, green, blue), (color.Red, color.Green, color.Blue));
    }

    [Fact]
    public void AFixedElongationIsShownPerBendAndTakenOffTheStockLength()
    {
        var application = Host.Open(1, out _);
        var document = application.ActiveUIDocument.Document;
        var settings = BendIdSettingsStorage.Load(document);
        settings.ElongationEnabled = true;
        settings.ElongationMethod = ElongationMethod.FixedValue;
        settings.ElongationFixedValueInches = 1.5;
        settings.ElongationParameterName = "Comments";
        BendIdSettingsStorage.Save(document, settings);

        ViewBendsCommand.Run(application);

        // The fixed 1.5 in elongation shows up as 1 1/2" in the row for B1, right after that row's
        // length.
        Assert.Contains(WindowAnswers.Seen, line => line.StartsWith("  row: False | B1 | 14' 5 11/32\" | 1 1/2\""));
    }

    [Fact]
    public void ColorByBendOnAStraightWithoutBendsSaysSoAndColorsNothing()
    {
        var application = Host.Open(2, out var ids);
        // Dropping the other queued picks and selecting only ids[3] leaves the command a single
        // straight with no bends.
        application.ActiveUIDocument.Selection.Picks.RemoveAll(id => id != ids[3]);
        application.ActiveUIDocument.Selection.SetElementIds([ids[3]]);

        Assert.Equal(Result.Succeeded, ColorByBendCommand.Run(application));
        Assert.Contains("No valid bend groups", TaskDialog.Shown.Single());
        Assert.False(application.ActiveUIDocument.Document.ActiveView.GetElementOverrides(ids[3]).ProjectionLineColor.IsValid);
    }

    private static void SetFirstStraight(Document document, ElementId conduitId, double lengthFeet)
    {
        // The end at x = 8 stays fixed and the start moves, so the curve is exactly lengthFeet
        // long; the change needs an open transaction.
        using var transaction = new Transaction(document, "Length");
        transaction.Start();
        ((LocationCurve)document.GetElement(conduitId).Location).Curve = Line.CreateBound(new XYZ(8 - lengthFeet, 0, 0), new XYZ(8, 0, 0));
        transaction.Commit();
    }
}
