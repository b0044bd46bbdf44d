/*
 * Plain data holders for conduit run optimization output. One row type serves both the
 * per-run-type and per-run breakdowns, and a result wrapper holds them together with timing and
 * failure messages. Only the waste figures are derived; the producer sets every other value.
 */
using System;
using System.Collections.Generic;

namespace alleBex.BendId.Integration.Core
{
    // Result of a conduit run optimization: SummaryText is the engineer-facing
    // summary; Rows carries the per-run-type breakdown; RunRows carries the
    // per-run breakdown.
    internal sealed class OptimizeRunSummaryRow
    {
        public string RunId { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public double SortDiameterFeet { get; set; }
        public double LinearFeet { get; set; }
        public int StickCount { get; set; }
        public double ActualFeet { get; set; }
        public int BendCount { get; set; }
        public int CouplingCount { get; set; }

        /// <summary>
        /// Clamped at zero. For example, LinearFeet 40 and ActualFeet 38.5 give 1.5 ft of waste and
        /// 3.75 percent; zero linear feet gives 0 percent.
        /// </summary>
        public double WasteFeet => Math.Max(0.0, LinearFeet - ActualFeet);
        public double WastePercent => LinearFeet > 0.0 ? (WasteFeet / LinearFeet) * 100.0 : 0.0;
    }

    internal sealed class OptimizeRunResult
    {
        public string SummaryText { get; set; } = string.Empty;
        public IReadOnlyList<OptimizeRunSummaryRow> Rows { get; set; } = Array.Empty<OptimizeRunSummaryRow>();
        public IReadOnlyList<OptimizeRunSummaryRow> RunRows { get; set; } = Array.Empty<OptimizeRunSummaryRow>();
        public TimeSpan ProcessingTime { get; set; }
        public IReadOnlyList<string> Failures { get; set; } = Array.Empty<string>();
    }
}
