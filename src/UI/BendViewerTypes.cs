namespace alleBex.BendId.Integration.UI;

/// <summary>What the bend viewer ended with, for ViewBendsCommand.</summary>
internal enum BendViewerResult
{
    Closed,
    CreateRequested,
    DataChanged,
}

/// <summary>One bend's row in the results grid: its id, stock length, elongation, run ids and element ids.</summary>
internal sealed class BendIdGeneratedRow
{
    public BendIdGeneratedRow(string bendId, double calculatedLengthFeet, double elongationInches, string runIdValue, string elementIds)
    {
        BendId = bendId;
        CalculatedLengthFeet = calculatedLengthFeet;
        ElongationInches = elongationInches;
        RunIdValue = runIdValue;
        ElementIds = elementIds;
    }

    public string BendId { get; }
    public double CalculatedLengthFeet { get; }
    public double ElongationInches { get; }
    public string RunIdValue { get; }
    public string ElementIds { get; }
}
