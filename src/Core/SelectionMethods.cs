namespace alleBex.BendId.Integration.Core;

/// <summary>How CreateBendIds and ClearBendIds gather the elements they work on.</summary>
internal enum BendIdSelectionMethod
{
    CurrentView,
    SingleSelect,
    TraverseRuns,
    WindowSelection,
}

/// <summary>How the length check gathers its elements; stored with the settings.</summary>
internal enum LengthCheckSelectionMethod
{
    CurrentView,
}

/// <summary>Whether elongation is worked out from the trade size or taken as a fixed value.</summary>
internal enum ElongationMethod
{
    Calculated,
    FixedValue,
}
