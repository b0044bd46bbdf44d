/*
 * Builds two sorted parameter-name lists for a document with no repeats by case: a text-only one
 * and a broader one. Each starts from fixed default names and adds every project parameter whose
 * binding covers both the Conduit and Conduit Fitting categories. The text list keeps only
 * plain-text definitions from the project. No state is kept, so both lists are rebuilt from the
 * document on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core
{
    internal static class ParameterNamesCache
    {
        /// <summary>
        /// These defaults are included whether or not the project defines them, and they are not
        /// checked against storage type.
        /// </summary>
        private static readonly string[] DefaultTextParameters =
        {
            "BEND_ID",
            "BendId",
            "Bend_ID",
            "CONDUIT_ID",
            "ID",
            "Mark",
            "Description",
            "Comments",
            "eE_ConduitRun_Id"
        };

        /// <summary>
        /// Repeats the text defaults and adds a few names that are not text.
        /// </summary>
        private static readonly string[] DefaultAllParameters =
        {
            "BEND_ID",
            "BendId",
            "Bend_ID",
            "CONDUIT_ID",
            "ID",
            "Mark",
            "Description",
            "Comments",
            "eE_ConduitRun_Id",
            "Family",
            "Type",
            "Size",
            "Trade"
        };

        public static IReadOnlyList<string> GetTextParameterNames(Document document)
        {
            return MergeWithProjectBoundParameters(document, DefaultTextParameters, textParametersOnly: true);
        }

        public static IReadOnlyList<string> GetAllParameterNames(Document document)
        {
            return MergeWithProjectBoundParameters(document, DefaultAllParameters, textParametersOnly: false);
        }

        // Starts from the static defaults, then folds in every parameter bound
        // to both the Conduit and Conduit Fitting categories in this project.
        private static IReadOnlyList<string> MergeWithProjectBoundParameters(
            Document document,
            IReadOnlyList<string> sourceNames,
            bool textParametersOnly)
        {
            // An ordinal case-insensitive set: names that differ only in case collapse to the
            // spelling added first, so a default spelling wins over the project's.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string name in sourceNames)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Blank defaults are dropped and the rest are trimmed.
                    names.Add(name.Trim());
                }
            }

            foreach (string name in CollectProjectBoundParameterNames(document, textParametersOnly))
            {
                names.Add(name);
            }

            return names.ToList();
        }

        private static IReadOnlyList<string> CollectProjectBoundParameterNames(Document document, bool textParametersOnly)
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            // A failure partway through is logged, and the names gathered so far are still
            // returned.
            try
            {
                DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    Definition definition = iterator.Key;
                    if (definition is null)
                    {
                        continue;
                    }

                    // Instance and type bindings both derive from ElementBinding; any other
                    // binding is skipped.
                    if (!(iterator.Current is ElementBinding binding))
                    {
                        continue;
                    }

                    if (!AppliesToConduitAndFitting(binding.Categories))
                    {
                        continue;
                    }

                    if (textParametersOnly && !IsStringDefinition(definition))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(definition.Name))
                    {
                        names.Add(definition.Name.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Log($"Failed reading project-bound parameters: {ex.Message}");
            }

            return names.ToList();
        }

        /// <summary>
        /// True only when the set contains both categories; either one alone, an empty set or null
        /// gives false. It returns as soon as both have been seen.
        /// </summary>
        private static bool AppliesToConduitAndFitting(CategorySet categories)
        {
            if (categories is null)
            {
                return false;
            }

            bool hasConduit = false;
            bool hasConduitFitting = false;

            foreach (Category category in categories)
            {
                if (category?.Id == null)
                {
                    continue;
                }

                // The long ID value is narrowed to int for comparison with the built-in category
                // enum.
                int categoryId = (int)category.Id.Value;
                if (categoryId == (int)BuiltInCategory.OST_Conduit)
                {
                    hasConduit = true;
                }
                else if (categoryId == (int)BuiltInCategory.OST_ConduitFitting)
                {
                    hasConduitFitting = true;
                }

                if (hasConduit && hasConduitFitting)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the plain Text spec counts; any other type, or a definition whose type cannot be
        /// read, is treated as not text.
        /// </summary>
        private static bool IsStringDefinition(Definition definition)
        {
            try
            {
                return definition.GetDataType() == SpecTypeId.String.Text;
            }
            catch
            {
                return false;
            }
        }
    }
}
