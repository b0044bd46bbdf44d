/*
 * Holds the user-editable options for id writing, length checks, run optimization, coloring and
 * elongation, each with a default value. The Effective properties replace a blank run-id parameter
 * name or a non-positive maximum length with the defaults. Colors are stored as "R,G,B" text and
 * converted with ParseStoredColor and FormatStoredColor.
 */
using System;

namespace alleBex.BendId.Integration.Core;

internal sealed class BendIdSettings
{
    public const string DefaultTargetParameterName = "alleBex_CustomId";
    public const string DefaultRunIdParameterName = "eE_ConduitRun_Id";
    /// <summary>
    /// Equals 1/16 inch expressed in feet (0.0625 / 12).
    /// </summary>
    public const double DefaultLengthCheckFullToleranceFeet = 0.005208333333333333;
    public const double DefaultMaxLengthFeet = 10d;
    /// <summary>
    /// Equals 1/32 inch.
    /// </summary>
    public const double DefaultElongationRoundingIncrementInches = 0.03125;

    public string ParameterName { get; set; } = DefaultTargetParameterName;
    public string RunIdParameterName { get; set; } = DefaultRunIdParameterName;
    public string Prefix { get; set; } = "<eE_ConduitRun_Id>";
    public string Suffix { get; set; } = string.Empty;
    public double LengthCheckThresholdFeet { get; set; } = 10d;
    public double LengthCheckFullToleranceFeet { get; set; } = DefaultLengthCheckFullToleranceFeet;
    public bool MergeStraightLengthCheckEnabled { get; set; } = true;
    public bool ColorByLengthCheckStraightsEnabled { get; set; } = true;
    public double OptimizeRunMaxLengthFeet { get; set; } = DefaultMaxLengthFeet;
    public double OptimizeRunMinCouplingGapFeet { get; set; } = 1d;
    public bool OptimizeRunAlignCouplingsEnabled { get; set; } = true;
    public bool OptimizeRunColorBendsEnabled { get; set; } = true;
    public bool OptimizeRunIgnoreExistingBendsEnabled { get; set; } = true;
    public bool OptimizeRunDebugLogEnabled { get; set; } = true;
    public string WriteLengthParameterName { get; set; } = string.Empty;
    public bool EnableBendColoring { get; set; }
    public bool EnableLengthChecking { get; set; }
    public string BelowMaxColor { get; set; } = "255,255,0";
    public string FullLengthColor { get; set; } = "0,200,0";
    public string ExceedingMaxColor { get; set; } = "255,0,0";

    /// <summary>
    /// Example: "  MyRun  " gives "MyRun", while null, empty or whitespace gives eE_ConduitRun_Id.
    /// </summary>
    public string EffectiveRunIdParameterName =>
        string.IsNullOrWhiteSpace(RunIdParameterName) ? DefaultRunIdParameterName : RunIdParameterName.Trim();

    /// <summary>
    /// Zero or a negative setting falls back to 10 feet.
    /// </summary>
    public double EffectiveMaxLengthFeet =>
        OptimizeRunMaxLengthFeet > 0 ? OptimizeRunMaxLengthFeet : DefaultMaxLengthFeet;

    public BendIdSelectionMethod SelectionMethod { get; set; }
    public LengthCheckSelectionMethod LengthCheckSelectionMethod { get; set; }
    public bool WriteLengthEnabled { get; set; }
    public bool OverwriteExisting { get; set; }

    // ── Elongation storage & formula settings ──────────────
    public bool ElongationEnabled { get; set; }
    public ElongationMethod ElongationMethod { get; set; }
    public double ElongationFixedValueInches { get; set; }
    public string ElongationParameterName { get; set; } = string.Empty;
    public double ElongationA0 { get; set; } = 0.4716;
    public double ElongationA1 { get; set; } = 0.13435;
    public double ElongationB0 { get; set; } = -0.31113;
    public double ElongationB1 { get; set; } = 0.1191;
    public double ElongationFactorEmt { get; set; } = 1d;
    public double ElongationFactorImc { get; set; } = 1d;
    public double ElongationFactorRmc { get; set; } = 1d;
    public double ElongationSizeFactor { get; set; } = 1d;
    public double ElongationMachineFactor { get; set; } = 1d;
    public double ElongationRoundingIncrementInches { get; set; } = DefaultElongationRoundingIncrementInches;
    /// <summary>
    /// Needs exactly three comma-separated integers; surrounding spaces are trimmed, so "255, 0, 0"
    /// parses, while "255,0" or "a,b,c" returns fallback. Integers outside 0 to 255 pass TryParse,
    /// and FromArgb then throws instead of returning fallback. The result is fully opaque.
    /// </summary>
    public static System.Drawing.Color ParseStoredColor(string stored, System.Drawing.Color fallback)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return fallback;
        }

        var parts = stored.Split(',');
        if (parts.Length == 3
            && int.TryParse(parts[0].Trim(), out var r)
            && int.TryParse(parts[1].Trim(), out var g)
            && int.TryParse(parts[2].Trim(), out var b))
        {
            return System.Drawing.Color.FromArgb(r, g, b);
        }

        return fallback;
    }

    /// <summary>
    /// Writes the same "R,G,B" form that ParseStoredColor reads; the alpha channel is dropped.
    /// </summary>
    public static string FormatStoredColor(System.Drawing.Color color) => $"{color.R},{color.G},{color.B}";
}
