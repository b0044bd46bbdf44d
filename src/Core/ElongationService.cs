/*
 * Computes how much a run's bent fittings take off its modeled centerline, subtracts that for
 * length audits, and writes the per-run value back to a named parameter. Trade size comes from the
 * first conduit in the run with a positive diameter, and each fitting's bend angle comes from its
 * Angle parameter. Both feed ElongationCalculator once per bend. Writing takes precomputed run
 * totals and sets parameter values, so it needs an open Revit transaction; it reports how many
 * runs received nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace alleBex.BendId.Integration.Core
{
    internal static class ElongationService
    {
        /// <summary>
        /// Needs both the switch and a non-blank parameter name; a blank name turns elongation off
        /// even when the switch is on.
        /// </summary>
        public static bool IsEnabled(BendIdSettings settings)
        {
            return settings.ElongationEnabled
                && !string.IsNullOrWhiteSpace(settings.ElongationParameterName);
        }

        // Service-wide elongation of one run: the sum of every fitting's per-bend
        // pull-back. Each bend contributes its own calculator result, rounded
        // individually; the rounded sum is what gets applied. Zero when the
        // run's conduit diameter is unavailable (unless a fixed value is used)
        // or no fitting carries a bend.
        public static double CalculateGroupElongationInches(
            Document document,
            IReadOnlyCollection<ElementId> groupElementIds,
            BendIdSettings settings)
        {
            double tradeSizeInches = GetTradeSizeInches(document, groupElementIds);
            // Fixed-value elongation does not depend on diameter, so it goes on with a zero trade
            // size.
            if (tradeSizeInches <= 0.0 && settings.ElongationMethod != ElongationMethod.FixedValue)
            {
                return 0.0;
            }

            double groupInches = 0.0;
            foreach (ElementId elementId in groupElementIds)
            {
                Element fitting = document.GetElement(elementId);
                // Missing elements, elements without a category and anything that is not a conduit
                // fitting are all skipped here.
                if (fitting?.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
                {
                    continue;
                }

                double bendAngleDegrees = GetBendAngleDegrees(fitting);
                // Angles at or below 0.01 degree count as straight and add nothing.
                if (bendAngleDegrees <= 0.01)
                {
                    continue;
                }

                ElongationResult result = ElongationCalculator.CalculateInches(
                    tradeSizeInches,
                    bendAngleDegrees,
                    settings);
                groupInches += result.RoundedInches;

                // A warning never drops the bend, because its value is already in the sum.
                if (result.Warning != null)
                {
                    DiagnosticsLogger.Log(
                        $"ELONGATION | fitting {elementId.Value}: {result.Warning}; value applied anyway");
                }
            }

            return groupInches;
        }

        // Modeled centerline minus the bend pull-back.
        public static double ToStockLengthFeet(double centerlineLengthFeet, double elongationInches)
        {
            // For example, a 20 ft centerline with 6 in of elongation gives 20 - 0.5 = 19.5 ft.
            // Nothing here keeps the result from going below zero.
            return centerlineLengthFeet - elongationInches / 12.0;
        }

        // Audit value the policies compare against install targets.
        public static double CalculateAuditLengthFeet(
            Document document,
            IReadOnlyCollection<ElementId> groupElementIds,
            BendIdSettings settings,
            BendLengthService lengthService)
        {
            // The centerline is computed the same way whether or not elongation applies; only the
            // subtraction is optional.
            double centerlineFeet = lengthService.CalculateOverallLengthFeet(document, groupElementIds);
            if (!IsEnabled(settings))
            {
                return centerlineFeet;
            }

            double elongationInches = CalculateGroupElongationInches(document, groupElementIds, settings);
            return ToStockLengthFeet(centerlineFeet, elongationInches);
        }

        public static string FormatInchesText(double elongationInches)
        {
            // Up to four decimals in the invariant culture: 2.0 gives 2" and 1.23456 gives
            // 1.2346".
            return elongationInches.ToString("0.####", CultureInfo.InvariantCulture) + "\"";
        }

        // Returns how many runs had no writable/found target (parameter missing,
        // read-only, or wrong storage type).
        public static int WriteElongationToElements(
            Document document,
            IEnumerable<(IReadOnlyCollection<ElementId> Ids, double Inches)> groupElongations,
            string parameterName)
        {
            int skippedGroupCount = 0;

            foreach ((IReadOnlyCollection<ElementId> ids, double inches) in groupElongations)
            {
                string inchesText = FormatInchesText(inches);
                bool appliedToAnyElement = false;
                // Every element in the run with a writable parameter gets the same value, not just
                // the first one.
                foreach (ElementId elementId in ids)
                {
                    Parameter parameter = document.GetElement(elementId)?.LookupParameter(parameterName);
                    if (parameter == null || parameter.IsReadOnly)
                    {
                        continue;
                    }

                    // Integer and element-ID storage types have no case here, so such parameters
                    // stay unset and do not count the run as applied.
                    switch (parameter.StorageType)
                    {
                        case StorageType.Double:
                            // Revit stores lengths internally in feet, so a length-typed parameter
                            // gets inches / 12 (6 in becomes 0.5). Other double parameters receive
                            // raw inches.
                            parameter.Set(IsLengthParameter(parameter)
                                ? inches / 12.0
                                : inches);
                            appliedToAnyElement = true;
                            break;
                        case StorageType.String:
                            parameter.Set(inchesText);
                            appliedToAnyElement = true;
                            break;
                    }
                }

                // A run counts as skipped only when none of its elements took the value.
                if (!appliedToAnyElement)
                {
                    skippedGroupCount++;
                }
            }

            return skippedGroupCount;
        }

        public static string BuildSkippedNotice(int skippedGroupCount, string parameterName)
        {
            // Returns null for a zero or negative count.
            if (skippedGroupCount <= 0)
            {
                return null;
            }

            return $"Elongation values were not applied to {skippedGroupCount} run(s): the parameter '{parameterName}' "
                + "was not found (or is read-only) on their elements. Lengths were still audited with elongation.";
        }

        /// <summary>
        /// Any failure reading the data type falls back to false, which means the raw inch value is
        /// written.
        /// </summary>
        private static bool IsLengthParameter(Parameter parameter)
        {
            try
            {
                ForgeTypeId dataType = parameter.Definition?.GetDataType();
                return dataType == SpecTypeId.Length;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first conduit in collection order with a positive diameter wins. Revit's internal
        /// feet become inches, for example 0.0625 ft gives 0.75 in. Returns zero when the run holds
        /// no such conduit.
        /// </summary>
        private static double GetTradeSizeInches(
            Document document,
            IReadOnlyCollection<ElementId> groupElementIds)
        {
            foreach (ElementId elementId in groupElementIds)
            {
                if (document.GetElement(elementId) is Conduit conduit)
                {
                    double diameterFeet = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0.0;
                    if (diameterFeet > 0.0)
                    {
                        return diameterFeet * 12.0;
                    }
                }
            }

            return 0.0;
        }

        private static double GetBendAngleDegrees(Element fitting)
        {
            try
            {
                // "Angle" reports the fitting's bend angle in radians.
                Parameter angleParameter = fitting.LookupParameter("Angle");
                // A missing or non-double Angle returns zero with no log entry. For example, π/2
                // radians gives 90 degrees.
                if (angleParameter != null && angleParameter.StorageType == StorageType.Double)
                {
                    return angleParameter.AsDouble() * (180.0 / Math.PI);
                }
            }
            catch (Exception parameterException)
            {
                // Keep the zero fallback (the fitting just contributes no
                // elongation) but record it, so a missing-elongation report is
                // diagnosable.
                DiagnosticsLogger.Log(
                    $"ELONGATION | fitting {fitting.Id.Value}: failed reading Angle "
                    + $"({parameterException.GetType().Name}: {parameterException.Message}); treated as 0°, no elongation for this bend");
            }

            return 0.0;
        }
    }
}
