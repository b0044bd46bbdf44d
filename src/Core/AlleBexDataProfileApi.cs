/*
 * Reaches an alleBex API type loaded in the current AppDomain through reflection only, so nothing
 * here binds to it at compile time. Each public entry point first finds the API type by its full
 * name. It returns an empty list or null when that type or a needed member is absent. Profile
 * names are requested for the Export direction and scoped by the fabrication list ID found in the
 * API's static name lookup. Profile data is fetched through GetData with a callback that marks the
 * excluded fields, converted to a DataTable, and then stripped of those same columns. No lookup
 * result is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core
{
    internal static class AlleBexDataProfileApi
    {
        /// <summary>
        /// Matched as a case-insensitive prefix of each lookup entry's display name, so names with
        /// a suffix also match.
        /// </summary>
        private const string FabricationColumnListDisplayName = "ALLEBEX Fabrication";
        /// <summary>
        /// Used twice: the callback adds them to the per-element stop set, and they are removed
        /// from the finished table, so the columns stay out even when the callback cannot be bound.
        /// </summary>
        private static readonly string[] ExcludedFieldNames = { "is2Piece", "Bend1Length", "Bend2Length" };

        /// <summary>
        /// Scans every loaded assembly on each call and returns the first type found, or null; with
        /// throwOnError false a missing type yields null instead of an exception.
        /// </summary>
        private static Type GetApiType()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("alleBex.Core.Revit.Integration.API", throwOnError: false))
                .FirstOrDefault(type => type != null);
        }

        /// <summary>
        /// Repeats the full assembly scan on every read.
        /// </summary>
        public static bool IsAvailable => GetApiType() != null;

        /// <summary>
        /// Takes the first static property, public or not, whose type is exactly the lookup
        /// dictionary type. It falls back to static fields only when no such property yields an
        /// IDictionary, and returns null when neither does.
        /// </summary>
        private static IDictionary GetFieldColumnNamesLookup(Type apiType)
        {
            IDictionary dictionary = apiType.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(candidate => IsFieldColumnNamesLookupType(candidate.PropertyType))
                ?.GetValue(null) as IDictionary;
            if (dictionary != null) return dictionary;

            return apiType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(candidate => IsFieldColumnNamesLookupType(candidate.FieldType))
                ?.GetValue(null) as IDictionary;
        }

        // Resolve the fabrication list's Item ID from the workspace's
        // FieldColumnNames lookup (Key = Item ID, Value.Item1 = display name,
        // the stock "ALLEBEX Fabrication" or a name starting with it).
        private static string GetFabricationSelectionListId(Type apiType)
        {
            IDictionary fieldColumnNames = GetFieldColumnNamesLookup(apiType);
            if (fieldColumnNames == null)
            {
                return null;
            }

            foreach (DictionaryEntry entry in fieldColumnNames)
            {
                var columnInfo = entry.Value;
                // Entries are boxed value tuples, so Item1 is read as a field through reflection;
                // a null value or a non-string Item1 skips the entry.
                string displayName = columnInfo?.GetType().GetField("Item1")?.GetValue(columnInfo) as string;
                if (displayName != null
                    && displayName.StartsWith(FabricationColumnListDisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching entry in enumeration order wins; a key that is not a
                    // string comes back as null.
                    return entry.Key as string;
                }
            }

            return null;
        }

        public static IReadOnlyList<string> GetExportProfileNames(Document document)
        {
            Type apiType = GetApiType();
            Type directionType = apiType?.GetNestedType("ProfileDirection", BindingFlags.Public);
            MethodInfo getProfileNamesMethod = apiType?.GetMethod("GetProfileNames", BindingFlags.Public | BindingFlags.Static);
            // Any missing piece gives an empty list rather than an exception.
            if (apiType == null || directionType == null || getProfileNamesMethod == null)
            {
                return Array.Empty<string>();
            }

            // Scope the profile list to the fabrication workspace.
            string fabricationSelectionListId = GetFabricationSelectionListId(apiType);
            // May be null when the API exposes no such property; it is passed on as it is.
            string hideProfilesByIdParameterName =
                apiType.GetProperty("IgnoreProfileNamesFeatureIdFilter", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null) as string;

            // Enum.Parse throws if the direction enum has no Export member.
            object exportDirection = Enum.Parse(directionType, "Export");
            // The argument order must match the API method's parameter order; a result that is not
            // a string array becomes an empty list.
            return getProfileNamesMethod.Invoke(null, new[] { document, exportDirection, hideProfilesByIdParameterName, fabricationSelectionListId }) as string[]
                ?? Array.Empty<string>();
        }

        public static DataTable GetProfileData(
            Document document,
            IEnumerable<ElementId> elementIds,
            string exportProfileName,
            bool mustMatchProfileFilter)
        {
            Type apiType = GetApiType();
            if (apiType == null)
            {
                return null;
            }

            // Chosen by name, by a count of five parameters and by an element-ID sequence as the
            // first parameter, so one overload is picked without the ambiguity GetMethod raises on
            // overloaded names.
            MethodInfo getDataMethod = apiType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(method => method.Name == "GetData"
                    && method.GetParameters().Length == 5
                    && method.GetParameters()[0].ParameterType == typeof(IEnumerable<ElementId>));
            MethodInfo getAsDataTableMethod = apiType.GetMethod("GetAsDataTable", BindingFlags.Public | BindingFlags.Static);
            if (getDataMethod == null || getAsDataTableMethod == null)
            {
                return null;
            }

            // The callback may be null when binding failed; the column removal below still applies
            // in that case.
            object profileData = getDataMethod.Invoke(
                null,
                new object[] { elementIds, document, exportProfileName, mustMatchProfileFilter, CreateExcludedFieldsCallback(apiType) });
            // The data call's result goes straight into the conversion; a result that is not a
            // DataTable comes back as null.
            DataTable dataTable = getAsDataTableMethod.Invoke(null, new object[] { profileData, exportProfileName, false, null, null }) as DataTable;
            // Remove any excluded columns that still made it into the table.
            if (dataTable != null)
            {
                foreach (string excludedFieldName in ExcludedFieldNames)
                {
                    // DataColumnCollection.Remove throws for a name it does not hold, hence the
                    // Contains check.
                    if (dataTable.Columns.Contains(excludedFieldName))
                    {
                        dataTable.Columns.Remove(excludedFieldName);
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Binds the private handler below to the API's nested delegate type. Returns null when the
        /// type or the handler is missing, or when CreateDelegate rejects the signature.
        /// </summary>
        private static Delegate CreateExcludedFieldsCallback(Type apiType)
        {
            Type callbackType = apiType.GetNestedType("OnElementProcessed", BindingFlags.Public);
            MethodInfo handler = typeof(AlleBexDataProfileApi).GetMethod(
                nameof(OnElementProcessedHandler),
                BindingFlags.NonPublic | BindingFlags.Static);
            if (callbackType == null || handler == null)
            {
                return null;
            }

            try
            {
                return Delegate.CreateDelegate(callbackType, handler);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The signature must line up with the API's OnElementProcessed delegate for binding to
        /// succeed. The handler ignores the element and field data and, for each element, adds
        /// every excluded name to the stop set; the HashSet drops repeats. It returns true for
        /// every element.
        /// </summary>
        private static bool OnElementProcessedHandler(
            int totalElements,
            int recordNumber,
            Element element,
            Dictionary<string, string> fieldData,
            HashSet<string> stopProcessingFields)
        {
            foreach (string excludedFieldName in ExcludedFieldNames)
            {
                stopProcessingFields.Add(excludedFieldName);
            }

            return true;
        }

        /// <summary>
        /// Exact match only: Dictionary&lt;string, (string, string[])&gt;. Subclasses and other
        /// dictionary types are rejected.
        /// </summary>
        internal static bool IsFieldColumnNamesLookupType(Type type)
        {
            return type != null
                && type.IsGenericType
                && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)
                && type.GetGenericArguments()[0] == typeof(string)
                && type.GetGenericArguments()[1] == typeof((string, string[]));
        }
    }
}
