/*
 * Writes a generated Bend ID into a text parameter on the elements of each bend group, with all
 * changes made in one Revit transaction. For each group, ResolveAffix turns the configured prefix
 * and suffix into text, reading parameter values from the group's elements where needed.
 * GetSequenceNumber then hands out the next number for that prefix/suffix pair, and BuildBendId
 * joins the pieces. Elements that are missing, excluded by IsIgnoredElement, lack a writable
 * string parameter, or already hold a value while overwriting is off are skipped. Counters live
 * only for one Write call, so numbering restarts at 1 on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core
{
    internal sealed class BendIdWriter
    {
        public BendIdWriteSummary Write(
            Document document,
            BendIdSettings settings,
            IEnumerable<BendGroup> groups)
        {
            var summary = new BendIdWriteSummary();
            // Keys are built from the resolved prefix and suffix and compare case-insensitively,
            // so "EMT" and "emt" share one counter.
            var sequenceByAffixKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Used only by groups whose resolved prefix and suffix are both blank; affixed groups
            // never advance it.
            var globalSequence = 1;

            var colorAssignments = new List<BendColorAssignment>();
            var groupWriteResults = new List<BendGroupWriteResult>();

            // If an exception escapes before Commit, disposing the uncommitted transaction rolls
            // back every parameter already set in this call.
            using (var transaction = new Transaction(document, "Create Bend Id's"))
            {
                transaction.Start();

                foreach (var group in groups)
                {
                    var prefixRaw = ResolveAffix(settings.Prefix, document, group.ElementIds);
                    var suffixRaw = ResolveAffix(settings.Suffix, document, group.ElementIds);

                    // The number is taken before any element is checked, so a group in which
                    // nothing gets written still uses up a number and leaves a gap.
                    var sequenceNumber = GetSequenceNumber(prefixRaw, suffixRaw, sequenceByAffixKey, ref globalSequence);
                    var bendId = BuildBendId(prefixRaw, suffixRaw, sequenceNumber);

                    var writableElementIds = new List<ElementId>();

                    foreach (var elementId in group.ElementIds)
                    {
                        var element = document.GetElement(elementId);
                        if (element == null || IsIgnoredElement(element))
                        {
                            continue;
                        }

                        var parameter = element.LookupParameter(settings.ParameterName);
                        if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                        {
                            continue;
                        }

                        // A value that is only whitespace counts as empty and is replaced even
                        // when overwriting is off.
                        if (!settings.OverwriteExisting && !string.IsNullOrWhiteSpace(parameter.AsString()))
                        {
                            continue;
                        }

                        parameter.Set(bendId);
                        summary.WrittenElements++;
                        writableElementIds.Add(elementId);
                    }

                    // Only groups that actually received the ID get a colour assignment, keyed by
                    // the same sequence number used in the ID.
                    if (writableElementIds.Count > 0)
                    {
                        colorAssignments.Add(new BendColorAssignment
                        {
                            SequenceNumber = sequenceNumber,
                            ElementIds = writableElementIds
                        });
                    }

                    // Every group gets a result entry, including groups where nothing was written,
                    // so callers can compare GroupElementIds with WrittenElementIds.
                    groupWriteResults.Add(new BendGroupWriteResult
                    {
                        BendId = bendId,
                        SequenceNumber = sequenceNumber,
                        GroupElementIds = group.ElementIds.ToList(),
                        WrittenElementIds = writableElementIds.ToList()
                    });
                }

                transaction.Commit();
                summary.ColorAssignments = colorAssignments;
                summary.GroupWriteResults = groupWriteResults;
                return summary;
            }
        }

        /// <summary>
        /// Example: groups resolving to (prefix "EMT", no suffix), (none, none), (prefix "EMT", no
        /// suffix), (none, none) receive 1, 1, 2, 2, because the affixed and plain sequences count
        /// independently.
        /// </summary>
        private static int GetSequenceNumber(
            string prefix,
            string suffix,
            IDictionary<string, int> sequenceByAffixKey,
            ref int globalSequence)
        {
            var hasPrefix = !string.IsNullOrWhiteSpace(prefix);
            var hasSuffix = !string.IsNullOrWhiteSpace(suffix);

            // Plain Bend IDs are globally sequential: 1, 2, 3, 4...
            if (!hasPrefix && !hasSuffix)
            {
                return globalSequence++;
            }

            // The separator keeps prefix "A" with no suffix ("A||") apart from suffix "A" with no
            // prefix ("||A").
            var affixKey = prefix + "||" + suffix;

            if (!sequenceByAffixKey.TryGetValue(affixKey, out var current))
            {
                current = 1;
            }

            sequenceByAffixKey[affixKey] = current + 1;
            // Returns the value before the increment, so the first group for a key gets 1 and the
            // stored next value becomes 2.
            return current;
        }

        /// <summary>
        /// Blank parts are left out and the rest are joined with hyphens: prefix "EMT", suffix "B",
        /// number 3 gives "EMT-3-B"; no prefix gives "3-B"; neither gives "3". The invariant
        /// culture keeps digits free of locale formatting.
        /// </summary>
        private static string BuildBendId(string prefix, string suffix, int sequenceNumber)
        {
            var sequenceText = sequenceNumber.ToString(CultureInfo.InvariantCulture);
            var segments = new List<string>();

            if (!string.IsNullOrWhiteSpace(prefix))
            {
                segments.Add(prefix.Trim());
            }

            segments.Add(sequenceText);

            if (!string.IsNullOrWhiteSpace(suffix))
            {
                segments.Add(suffix.Trim());
            }

            return string.Join("-", segments);
        }

        /// <summary>
        /// Works in three modes, checked in order: text containing &lt;Name&gt; tags, text that is
        /// itself a parameter name, and plain literal text returned unchanged.
        /// </summary>
        private static string ResolveAffix(
            string configuredValue,
            Document document,
            IReadOnlyCollection<ElementId> groupElementIds)
        {
            if (string.IsNullOrWhiteSpace(configuredValue))
            {
                return string.Empty;
            }

            var trimmedValue = configuredValue.Trim();

            // Enables tag-style affix values such as <Mark>, <Type Mark>,
            // <Bend Mark>, <Conduit Material> or <Conduit Type>.
            var bracketMatches = Regex.Matches(trimmedValue, @"<\s*([^>]+?)\s*>");
            if (bracketMatches.Count > 0)
            {
                var resolvedValues = new List<string>();

                // Only the tag values are kept and joined with single spaces; any literal text
                // between or around the tags is dropped, so "<Mark>-X" yields just the Mark value.
                foreach (Match match in bracketMatches)
                {
                    var parameterName = match.Groups.Count > 1
                        ? match.Groups[1].Value.Trim()
                        : string.Empty;

                    if (string.IsNullOrWhiteSpace(parameterName))
                    {
                        continue;
                    }

                    var value = ResolveSingleParameterValue(parameterName, document, groupElementIds);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // Tags whose value is blank are skipped, so if every tag resolves empty
                        // the affix becomes empty rather than falling back to the typed text.
                        resolvedValues.Add(value);
                    }
                }

                return string.Join(" ", resolvedValues).Trim();
            }

            // Also supports plain parameter text typed into PREFIX / SUFFIX,
            // for example: Conduit Material, Conduit Type, Mark or Bend Mark.
            var directValue = ResolveSingleParameterValue(trimmedValue, document, groupElementIds);
            // A parameter that exists but has a blank value lands here too, so the typed name
            // itself is then used as literal affix text.
            if (!string.IsNullOrWhiteSpace(directValue))
            {
                return directValue;
            }

            // Preserve ordinary affix text if it is not a parameter name.
            return trimmedValue;
        }

        /// <summary>
        /// Uses the first non-ignored element that has the parameter at all and returns its value
        /// even when blank; later elements in the group are not consulted.
        /// </summary>
        private static string ResolveSingleParameterValue(
            string parameterName,
            Document document,
            IReadOnlyCollection<ElementId> groupElementIds)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                return string.Empty;
            }

            foreach (var elementId in groupElementIds)
            {
                var element = document.GetElement(elementId);
                if (element == null || IsIgnoredElement(element))
                {
                    continue;
                }

                var parameter = element.LookupParameter(parameterName);
                if (parameter == null)
                {
                    continue;
                }

                return GetParameterValueAsText(parameter).Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// String parameters return their raw text; other storage types return Revit's
        /// display-formatted value, so lengths come back in project units with unit symbols and
        /// element ids as names.
        /// </summary>
        private static string GetParameterValueAsText(Parameter parameter)
        {
            if (parameter == null)
            {
                return string.Empty;
            }

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString() ?? string.Empty;

                case StorageType.None:
                case StorageType.Double:
                case StorageType.Integer:
                case StorageType.ElementId:
                    // AsValueString returns the formatted project/displayed value,
                    // not merely the internal number.
                    return parameter.AsValueString() ?? string.Empty;

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The order of checks matters. A sub-category of "Stub 90" or "Angled Bend" always keeps
        /// the element, even if its category is "Conduit Bend". Otherwise "Conduit Bend" is
        /// excluded, elements with no sub-category are kept, a sub-category containing "connector"
        /// is excluded, and the coupling test decides the rest.
        /// </summary>
        private static bool IsIgnoredElement(Element element)
        {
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

            // Elements with no sub-category value return here, before the coupling test, so they
            // are kept even if their family looks like a coupling.
            if (string.IsNullOrWhiteSpace(subCategoryId))
            {
                return false;
            }

            var normalized = subCategoryId.Trim();
            if (normalized.IndexOf("connector", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Passing true also treats family names containing "Coupling" as couplings, which
            // BendLengthService does not do.
            return ElementClassification.IsCouplingElement(element, matchCouplingInFamilyName: true);
        }
    }
}
