/*
 * Converts decimal-foot lengths to feet-inch text with reduced fractions, and parses typed forms
 * back to decimal feet. Formatting rounds to whole units of 1/denominator inch before splitting
 * them into feet, inches and a fraction. Parsing splits on the apostrophe and hands the inch text
 * to the inch parser, which relies on the fraction parser. Number parsing uses the invariant
 * culture with float styles, so a comma decimal separator is rejected.
 */
using System;
using System.Globalization;

namespace alleBex.BendId.Integration.Core
{
    // Helpers for run-length text: values are decimal feet; these only swap
    // the typed text to and from feet-inches-fractions ("19' 10 1/2", "11 3/4").
    internal static class LengthText
    {
        // 19.875 → "19' 10 1/2\""; exact to 1/fractionDenominator inch.
        internal static string FormatFeetAsFeetInches(double feet, int fractionDenominator = 64)
        {
            // Rounds half away from zero to whole units of 1/denominator inch; fractionDenominator
            // must be positive, or the divisions below throw.
            long totalUnits = (long)Math.Round(feet * 12.0 * fractionDenominator, MidpointRounding.AwayFromZero);
            if (totalUnits < 0)
            {
                // Negative lengths clamp to zero and print as 0' 0".
                totalUnits = 0;
            }

            long unitsPerFoot = 12L * fractionDenominator;
            // Trace for 19.875 ft at 64: 15264 units at 768 per foot gives 19 ft with 672 left;
            // 672 / 64 gives 10 in with 32 left, and gcd 32 reduces 32/64 to 1/2.
            long feetPart = totalUnits / unitsPerFoot;
            long remainderUnits = totalUnits % unitsPerFoot;
            long wholeInchesPart = remainderUnits / fractionDenominator;
            long fractionNumerator = remainderUnits % fractionDenominator;

            if (fractionNumerator == 0)
            {
                return $"{feetPart}' {wholeInchesPart}\"";
            }

            long common = GreatestCommonDivisor(fractionNumerator, fractionDenominator);
            string fractionText = $"{fractionNumerator / common}/{fractionDenominator / common}";
            // With no whole inches the inch number is left out, so 5.0625 ft gives 5' 3/4".
            return wholeInchesPart > 0
                ? $"{feetPart}' {wholeInchesPart} {fractionText}\""
                : $"{feetPart}' {fractionText}\"";
        }

        // Accepts "19' 10 1/2", "19' 10.5", "19'" plus a trailing quote
        // ("19' 10 1/2\""); plain decimal-feet text is accepted as-is.
        internal static bool TryParseFeetInchesToFeet(string text, out double feet)
        {
            feet = 0.0;
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            int apostropheIndex = trimmed.IndexOf('\'');
            string remainder;
            double feetPart = 0.0;
            // The text left of the apostrophe may be empty, so ' 6 reads as 0 ft 6 in.
            if (apostropheIndex >= 0)
            {
                string feetText = trimmed.Substring(0, apostropheIndex).Trim();
                if (feetText.Length > 0
                    && !double.TryParse(feetText, NumberStyles.Float, CultureInfo.InvariantCulture, out feetPart))
                {
                    return false;
                }
                remainder = trimmed.Substring(apostropheIndex + 1).Trim();
            }
            else if (trimmed.EndsWith("\"", StringComparison.Ordinal))
            {
                // No apostrophe but a trailing quote means the whole text is inches, so 6" gives
                // 0.5 ft.
                remainder = trimmed;
            }
            else
            {
                // A plain number is decimal feet, so 19.5 gives 19.5 ft.
                return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out feet);
            }

            double inchesPart = 0.0;
            if (remainder.Length > 0 && !TryParseInchesToFeet(remainder, out inchesPart))
            {
                return false;
            }

            // For example, 19' 10 1/2 gives 19 + 10.5/12 = 19.875 ft; a bare 19' leaves the inch
            // part at zero.
            feet = feetPart + inchesPart;
            return true;
        }

        // Feet as inches text: a length of 11.75 inches → "11 3/4\"" (whole plus
        // fraction, reduced), whole inches without a fraction → "11\"". Lengths
        // off the 1/fractionDenominator grid fall back to decimal inches.
        internal static string FormatFeetAsFractionalInches(double feet, int fractionDenominator = 64)
        {
            double totalInches = feet * 12.0;
            long units = (long)Math.Round(totalInches * fractionDenominator, MidpointRounding.AwayFromZero);
            // Rounded units at or below zero print as 0", including negatives and lengths under
            // half a grid unit.
            if (units <= 0L)
            {
                return "0\"";
            }
            // Text that is more than 0.001 unit off the grid prints as decimal inches instead: 0.1
            // in is 6.4 units at 64, so it prints 0.1".
            if (Math.Abs(totalInches * fractionDenominator - units) >= 0.001)
            {
                return totalInches.ToString("0.###", CultureInfo.InvariantCulture) + "\"";
            }

            // For example, 11.75 in is 752 units: 11 whole inches and 48/64, which gcd 16 reduces
            // to 3/4.
            long wholeInches = units / fractionDenominator;
            long fractionNumerator = units % fractionDenominator;
            if (fractionNumerator == 0)
            {
                return $"{wholeInches}\"";
            }

            long common = GreatestCommonDivisor(fractionNumerator, fractionDenominator);
            string fractionText = $"{fractionNumerator / common}/{fractionDenominator / common}";
            return wholeInches > 0 ? $"{wholeInches} {fractionText}\"" : $"{fractionText}\"";
        }

        // Accepts "11 3/4", plain "11.75", "3/4", with or without trailing
        // quote; parses as inches and converts to decimal feet.
        internal static bool TryParseInchesToFeet(string text, out double feet)
        {
            feet = 0.0;
            // Only trailing quotes are stripped, then the spaces around what remains.
            string trimmed = (text ?? string.Empty).Trim().TrimEnd('"').Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            string[] parts = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double inchesPart = 0.0;
            double fractionPart = 0.0;
            // Two tokens mean whole inches plus a fraction, and the second must contain a slash,
            // so 11 0.75 fails. Three or more tokens fail.
            if (parts.Length == 2)
            {
                if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out inchesPart)
                    || !TryParseFraction(parts[1], out fractionPart))
                {
                    return false;
                }
            }
            else if (parts.Length == 1)
            {
                if (parts[0].IndexOf('/') >= 0)
                {
                    if (!TryParseFraction(parts[0], out fractionPart))
                    {
                        return false;
                    }
                }
                else if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out inchesPart))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            double totalInches = inchesPart + fractionPart;
            // Negative totals are rejected; the parts are summed first, so -1 1/2 gives -0.5 and
            // fails.
            if (totalInches < 0.0)
            {
                return false;
            }

            feet = totalInches / 12.0;
            return true;
        }

        /// <summary>
        /// Needs exactly one slash and a positive denominator. The numerator may be any parseable
        /// number, so 3/4 gives 0.75 and 1.5/2 also gives 0.75.
        /// </summary>
        private static bool TryParseFraction(string text, out double value)
        {
            value = 0.0;
            string[] parts = text.Split('/');
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double numerator)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double denominator)
                || denominator <= 0.0)
            {
                return false;
            }

            value = numerator / denominator;
            return true;
        }

        /// <summary>
        /// Euclid's algorithm: (48, 64) → (64, 48) → (48, 16) → (16, 0), which gives 16.
        /// </summary>
        private static long GreatestCommonDivisor(long a, long b)
        {
            while (b != 0L)
            {
                long t = b;
                b = a % b;
                a = t;
            }
            return a;
        }
    }
}
