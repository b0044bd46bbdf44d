// Stand-in for the data-profile API of another add-in, which the results window's Fabrication Data
// tab reaches by reflection (src/Core/AlleBexDataProfileApi.cs). It is not that API: it holds just
// the members looked up there. A list's fields are element parameter names, and a list's one
// profile is named as the list.
using System.Data;
using Autodesk.Revit.DB;

namespace alleBex.Core.Revit.Integration
{
    public static class API
    {
        public enum ProfileDirection { Import, Export }

        public delegate bool OnElementProcessed(int totalElements, int recordNumber, Element element,
            Dictionary<string, string> fieldData, HashSet<string> stopProcessingFields);

        /// <summary>The selection lists: list id -> display name and field names.</summary>
        public static Dictionary<string, (string, string[])> FieldColumnNames { get; } = new();

        /// <summary>Read by the caller and handed back to GetProfileNames; the stand-in hides no profiles by it.</summary>
        public static string IgnoreProfileNamesFeatureIdFilter { get; set; }

        /// <summary>The profile names of the given list, or of every list when no list is given.</summary>
        public static string[] GetProfileNames(Document document, ProfileDirection direction, string hideProfilesByIdParameterName, string selectionListId) =>
            FieldColumnNames.Where(list => selectionListId == null || list.Key == selectionListId).Select(list => list.Value.Item1).ToArray();

        /// <summary>
        /// Reads the profile's fields from each element's parameters. The callback sees each
        /// element's fields, and the fields that it stops are left out from then on. With
        /// mustMatchProfileFilter, elements that do not hold every field are left out.
        /// </summary>
        public static List<KeyValuePair<Element, Dictionary<string, string>>> GetData(IEnumerable<ElementId> elementIds, Document document,
            string profileName, bool mustMatchProfileFilter, OnElementProcessed onElementProcessed)
        {
            string[] fields = Fields(profileName);
            List<Element> elements = elementIds.Select(document.GetElement).Where(element => element != null)
                .Where(element => !mustMatchProfileFilter || fields.All(field => element.LookupParameter(field) != null)).ToList();
            var stopped = new HashSet<string>();
            var data = new List<KeyValuePair<Element, Dictionary<string, string>>>();
            foreach (Element element in elements)
            {
                var fieldData = fields.Where(field => !stopped.Contains(field))
                    .ToDictionary(field => field, field => element.LookupParameter(field)?.AsValueString() ?? "");
                onElementProcessed?.Invoke(elements.Count, data.Count + 1, element, fieldData, stopped);
                foreach (string field in stopped) fieldData.Remove(field);
                data.Add(new KeyValuePair<Element, Dictionary<string, string>>(element, fieldData));
            }

            return data;
        }

        /// <summary>
        /// One row per element, a column per field that is left and the hidden __id column with the
        /// element's unique id. The results window passes false, null and null for the last three
        /// arguments, which the stand-in does not use.
        /// </summary>
        public static DataTable GetAsDataTable(List<KeyValuePair<Element, Dictionary<string, string>>> data, string profileName,
            bool unusedFlag, object unusedArgument1, object unusedArgument2)
        {
            var table = new DataTable(profileName);
            foreach (string field in Fields(profileName).Where(field => data.Any(row => row.Value.ContainsKey(field))))
                table.Columns.Add(field);
            table.Columns.Add("__id");
            foreach (var row in data)
            {
                DataRow tableRow = table.NewRow();
                foreach (var field in row.Value) tableRow[field.Key] = field.Value;
                tableRow["__id"] = row.Key.UniqueId;
                table.Rows.Add(tableRow);
            }

            return table;
        }

        private static string[] Fields(string profileName) =>
            FieldColumnNames.Values.Where(list => list.Item1 == profileName).Select(list => list.Item2).FirstOrDefault() ?? Array.Empty<string>();
    }
}
