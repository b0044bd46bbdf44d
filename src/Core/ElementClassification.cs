/*
 * Decides whether an element is a conduit coupling by running content checks in a fixed order and
 * stopping at the first match. The checks are the family's part-type value, a sub-category
 * containing "coupling", a conduit-body description, a family name containing "Cplng" (or
 * "Coupling" when the caller asks), and finally a description containing "Coupling". The helper
 * methods read the family name, description and string parameters, returning null when the
 * element, name or parameter is missing or the lookup throws.
 */
using System;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core
{
    /// <summary>
    /// Centralises conduit coupling identification.
    ///
    /// Each caller supplies the matching rule intended by its command, while every rule is
    /// content-based: part type, parameter values, family name and description.
    /// </summary>
    internal static class ElementClassification
    {
        private const int CouplingPartTypeValue = 13;

        public static bool IsCouplingElement(Element element, bool matchCouplingInFamilyName)
        {
            // For non-family-instances or a missing symbol or family, the chain yields null, which
            // never equals the part-type value, so checking moves on.
            if (((element as FamilyInstance)?.Symbol?.Family)
                ?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE)
                ?.AsInteger() == CouplingPartTypeValue)
            {
                return true;
            }

            var subCategoryId = GetParameterString(element, "alleBex_SubCategoryId");
            if (!string.IsNullOrWhiteSpace(subCategoryId)
                && subCategoryId.Trim().IndexOf("coupling", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Conduit bodies are counted as couplings, so both bend services exclude them.
            if (IsConduitBodyElement(element))
            {
                return true;
            }

            var familyName = GetFamilyName(element);
            if (!string.IsNullOrWhiteSpace(familyName))
            {
                // "Cplng" always matches; "Coupling" matches only when the flag is set, which
                // BendIdWriter does and BendLengthService does not.
                if (familyName.IndexOf("Cplng", StringComparison.OrdinalIgnoreCase) >= 0
                    || (matchCouplingInFamilyName
                        && familyName.IndexOf("Coupling", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }

            var descriptionText = GetDescriptionText(element);
            return !string.IsNullOrWhiteSpace(descriptionText)
                && descriptionText.IndexOf("Coupling", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string GetFamilyName(Element element)
        {
            if (!(element is FamilyInstance fi))
            {
                // Non-family-instances have no symbol, so their family name is read from a "Family
                // Name" parameter instead.
                return GetParameterString(element, "Family Name");
            }

            return fi.Symbol?.Family?.Name;
        }

        public static string GetDescriptionText(Element element)
        {
            // The instance's own Description takes precedence; the type's Description is used only
            // when the instance value is blank.
            var directDescription = GetParameterString(element, "Description");
            if (!string.IsNullOrWhiteSpace(directDescription))
            {
                return directDescription;
            }

            if (!(element is FamilyInstance fi))
            {
                return null;
            }

            return GetParameterString(fi.Symbol, "Description");
        }

        public static bool IsConduitBodyElement(Element element)
        {
            var descriptionText = GetDescriptionText(element);
            if (!string.IsNullOrWhiteSpace(descriptionText)
                && descriptionText.IndexOf("Conduit Outlet Body", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var storedDescription = GetParameterString(element, "alleBex_Description");
            return !string.IsNullOrWhiteSpace(storedDescription)
                && storedDescription.IndexOf("Conduit Body", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string GetParameterString(Element element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return null;
            }

            try
            {
                return element.LookupParameter(parameterName)?.AsString();
            }
            catch
            {
                return null;
            }
        }
    }
}
