/*
 * Sums the centerline length, in Revit's internal feet, of the elements in one bend group.
 * Conduits contribute their location-curve length. Fittings try, in order, a location curve, the
 * CURVE_ELEM_LENGTH parameter, a radius-times-angle arc estimate from their connectors, and
 * finally the straight distance between two connectors. The first three fitting estimates add
 * elbow end extensions. Elements are filtered by an IsIgnoredElement that matches BendIdWriter's,
 * except that family names containing "Coupling" are not treated as couplings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace alleBex.BendId.Integration.Core
{
    internal sealed class BendLengthService
    {
        public double CalculateOverallLengthFeet(Document document, IReadOnlyCollection<ElementId> groupElementIds)
        {
            // A null document, a null id collection or an empty one yields 0.0, the same result as
            // a group whose elements are all skipped.
            if (document == null || groupElementIds == null || groupElementIds.Count == 0)
            {
                return 0.0;
            }

            var totalLength = 0.0;

            foreach (var elementId in groupElementIds)
            {
                var element = document.GetElement(elementId);
                if (element == null || IsIgnoredElement(element))
                {
                    continue;
                }

                // Example: two conduits of 2.5 ft and 3.0 ft plus an elbow measured at 1.2 ft
                // including extensions give 6.7 ft.
                totalLength += GetElementCenterlineLengthFeet(element);
            }

            return totalLength;
        }

        private static double GetElementCenterlineLengthFeet(Element element)
        {
            if (element is Conduit conduit)
            {
                return (conduit.Location as LocationCurve)?.Curve.Length ?? 0.0;
            }

            // Elements that are neither conduits nor family instances contribute nothing.
            if (!(element is FamilyInstance fitting))
            {
                return 0.0;
            }

            // Elbow families carry end extensions that are added to the bend path.
            var endExtensions = GetElbowEndExtensionsFeet(fitting);

            if (fitting.Location is LocationCurve locationCurve)
            {
                return locationCurve.Curve.Length + endExtensions;
            }

            // Without a location curve, use the computed length parameter when it is available.
            var lengthParameter = fitting.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            if (lengthParameter != null && lengthParameter.StorageType == StorageType.Double)
            {
                var parameterLength = lengthParameter.AsDouble();
                // A zero or negative parameter value is treated as unavailable and falls through
                // to the connector-based estimates.
                if (parameterLength > 0.0)
                {
                    return parameterLength + endExtensions;
                }
            }

            var connectors = GetConnectors(fitting)
                .Take(2)
                .ToList();

            // A fitting with fewer than two connectors contributes 0.0 with no extensions; with
            // more than two, only the first two enumerated are used.
            if (connectors.Count != 2)
            {
                return 0.0;
            }

            var connectorA = connectors[0];
            var connectorB = connectors[1];

            // Straight-line distance between the connectors, used as the last fallback.
            var chordLength = connectorA.Origin.DistanceTo(connectorB.Origin);

            var connectorAngleRadians = TryGetConnectorAngleRadians(connectorA, connectorB);

            // The first of these names holding a positive length wins, so "Centerline Radius"
            // takes precedence over the others.
            var radius =
                TryGetPositiveLengthParameter(fitting, "Centerline Radius")
             ?? TryGetPositiveLengthParameter(fitting, "Bend Radius")
             ?? TryGetPositiveLengthParameter(fitting, "Nominal Radius")
             ?? TryGetPositiveLengthParameter(fitting, "Radius");

            // With both a radius and a connector angle, approximate the centerline
            // path as radius multiplied by angle.
            if (connectorAngleRadians.HasValue && connectorAngleRadians.Value > 0.0 && radius.HasValue && radius.Value > 0.0)
            {
                // Example: a radius of 1.0 ft and a 90° angle (π/2 rad) give about 1.571 ft, plus
                // the end extensions.
                return radius.Value * connectorAngleRadians.Value + endExtensions;
            }

            // The chord fallback adds no end extensions and is also used when either the radius or
            // the angle is unavailable.
            return chordLength;
        }

        /// <summary>
        /// Stub 90 families are recognised by a substring of the family name. Example: a plain
        /// elbow with a Conduit Length of 0.25 ft adds 0.5 ft, while a missing or non-positive
        /// parameter adds 0.
        /// </summary>
        private static double GetElbowEndExtensionsFeet(FamilyInstance fitting)
        {
            var familyName = ElementClassification.GetFamilyName(fitting) ?? string.Empty;

            // Stub 90 families use End_1 + End_2; other elbows use twice 'Conduit Length'.
            if (familyName.IndexOf("eE_CN_Stub_90_v", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return (GetInstanceOrTypeLengthFeet(fitting, "End_1") ?? 0.0)
                     + (GetInstanceOrTypeLengthFeet(fitting, "End_2") ?? 0.0);
            }

            return 2.0 * (GetInstanceOrTypeLengthFeet(fitting, "Conduit Length") ?? 0.0);
        }

        private static double? GetInstanceOrTypeLengthFeet(FamilyInstance fitting, string parameterName)
        {
            try
            {
                // The instance value is checked first; a missing or non-length instance parameter
                // falls back to the family type's parameter of the same name.
                var parameter = fitting.LookupParameter(parameterName);
                if (parameter == null || parameter.StorageType != StorageType.Double)
                {
                    parameter = fitting.Symbol?.LookupParameter(parameterName);
                }

                // Non-positive values become null, so callers treat them as absent and substitute
                // 0.
                return parameter != null && parameter.StorageType == StorageType.Double
                    ? parameter.AsDouble() is var value && value > 0.0 ? value : (double?)null
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private static double? TryGetPositiveLengthParameter(Element element, string parameterName)
        {
            var parameter = element.LookupParameter(parameterName);
            if (parameter == null || parameter.StorageType != StorageType.Double)
            {
                return null;
            }

            var value = parameter.AsDouble();
            return value > 0.0 ? value : (double?)null;
        }

        private static double? TryGetConnectorAngleRadians(Connector connectorA, Connector connectorB)
        {
            var directionA = connectorA.CoordinateSystem?.BasisZ;
            var directionB = connectorB.CoordinateSystem?.BasisZ;

            if (directionA == null || directionB == null)
            {
                return null;
            }

            var normalizedA = directionA.Normalize();
            // Reversing B makes two opposite-facing connector directions give an angle of 0, so a
            // straight run reads as no bend and a right-angle elbow reads as π/2.
            var normalizedB = directionB.Normalize().Negate();

            if (normalizedA == null || normalizedB == null)
            {
                return null;
            }

            var angle = normalizedA.AngleTo(normalizedB);
            // A zero angle is reported as null, which sends straight pieces to the chord fallback.
            return angle > 0.0 ? angle : (double?)null;
        }

        private static IEnumerable<Connector> GetConnectors(FamilyInstance fitting)
        {
            var connectorSet = fitting.MEPModel?.ConnectorManager?.Connectors;
            if (connectorSet == null)
            {
                return Array.Empty<Connector>();
            }

            // The sequence is lazy and follows the connector set's own order, which decides the
            // "first two" used above.
            return connectorSet.Cast<Connector>();
        }

        private static bool IsIgnoredElement(Element element)
        {
            // Treat connector parameter data as the primary discriminator.
            // Coupling in Family Name is not used as a match here.
            var subCategoryId = element.LookupParameter("alleBex_SubCategoryId")?.AsString();
            if (!string.IsNullOrWhiteSpace(subCategoryId))
            {
                var value = subCategoryId.Trim();
                if (value.Equals("Stub 90", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("Angled Bend", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            var categoryId = element.LookupParameter("alleBex_CategoryId")?.AsString();
            if (!string.IsNullOrWhiteSpace(categoryId)
                && categoryId.Trim().Equals("Conduit Bend", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(subCategoryId))
            {
                return false;
            }

            var normalized = subCategoryId.Trim();
            if (normalized.IndexOf("connector", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return ElementClassification.IsCouplingElement(element, matchCouplingInFamilyName: false);
        }
    }
}
