/*
 * Estimates bend elongation in inches, either as a fixed configured value or from a formula in the
 * bend angle and trade size. The formula is quadratic in the angle divided by 90°, with
 * coefficients linear in trade size, scaled by three factors, clamped at zero and rounded to a
 * configured increment. Angles above 90° or sizes outside the calibrated list produce a warning
 * but still return a computed value.
 */
using System;
using System.Linq;

namespace alleBex.BendId.Integration.Core
{
    internal sealed class ElongationResult
    {
        public double RoundedInches { get; set; }

        /// <summary>
        /// A plain-language warning when the angle or trade size is outside the validated range.
        /// </summary>
        public string Warning { get; set; }
    }

    internal static class ElongationCalculator
    {
        /// <summary>
        /// Angles are divided by this value, so 90° maps to 1 and 45° maps to 0.5.
        /// </summary>
        public const double MaximumAngleDegrees = 90.0;

        private static readonly double[] CalibratedTradeSizesInches =
        {
            0.75, 1.0, 1.25, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0
        };

        public static ElongationResult CalculateInches(
            double nominalSizeInches,
            double angleDegrees,
            BendIdSettings settings)
        {
            // The fixed method ignores angle and size, clamps negative values to 0 and applies no
            // rounding or warning.
            if (settings.ElongationMethod == ElongationMethod.FixedValue)
            {
                return new ElongationResult
                {
                    RoundedInches = Math.Max(0.0, settings.ElongationFixedValueInches)
                };
            }

            string warning = null;

            // The 0.01° tolerance keeps values such as 90.005° from raising a warning.
            if (angleDegrees > MaximumAngleDegrees + 0.01)
            {
                warning = string.Format(
                    "angle {0:0.#}° exceeds the validated range (0-{1:0}°)",
                    angleDegrees,
                    MaximumAngleDegrees);
            }

            // A size counts as calibrated only if it is within 0.01 in of one of the listed sizes,
            // so 1.0 passes and 1.1 warns.
            if (!CalibratedTradeSizesInches.Any(size => Math.Abs(size - nominalSizeInches) < 0.01))
            {
                var sizeWarning = string.Format(
                    "trade size {0:0.##}\" is outside the calibrated range",
                    nominalSizeInches);

                // Both warnings are joined with "; " when angle and size are both out of range.
                warning = warning == null ? sizeWarning : warning + "; " + sizeWarning;
            }

            // Negative angles are treated as 0; angles above 90° give values above 1, so the
            // formula extrapolates.
            var normalizedAngle = Math.Max(0.0, angleDegrees) / MaximumAngleDegrees;

            // Example: size 1 in at 45° gives n = 0.5, so the base value is (A0 + A1) × 0.5 + (B0
            // + B1) × 0.25.
            var baseElongationInches =
                (settings.ElongationA0 + (settings.ElongationA1 * nominalSizeInches)) * normalizedAngle
                + (settings.ElongationB0 + (settings.ElongationB1 * nominalSizeInches))
                  * normalizedAngle * normalizedAngle;

            var adjustedElongationInches = baseElongationInches
                * settings.ElongationFactorEmt
                * settings.ElongationSizeFactor
                * settings.ElongationMachineFactor;

            var elongationInches = Math.Max(0.0, adjustedElongationInches);

            // A zero or negative configured increment falls back to the default, which avoids
            // dividing by zero.
            var roundingIncrement = settings.ElongationRoundingIncrementInches > 0.0
                ? settings.ElongationRoundingIncrementInches
                : BendIdSettings.DefaultElongationRoundingIncrementInches;

            // Example: 1.3125 in with a 0.125 in increment is 10.5 steps, which rounds away from
            // zero to 11, giving 1.375 in.
            var roundedInches = Math.Round(
                elongationInches / roundingIncrement,
                MidpointRounding.AwayFromZero) * roundingIncrement;

            return new ElongationResult
            {
                RoundedInches = roundedInches,
                Warning = warning
            };
        }
    }
}
