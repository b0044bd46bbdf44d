using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.UI
{
    internal static class BendViewer
    {
        public static BendViewerResult ShowBendsInCurrentView(
            Document document,
            UIDocument uiDocument,
            string targetParameterName,
            string runIdParameterName,
            double lengthThresholdFeet,
            bool offerCreateWhenEmpty = false,
            BendIdSettings settings = null)
        {
            var activeView = document.ActiveView;
            var collector = new FilteredElementCollector(document, activeView.Id)
                .WherePasses(new ElementMulticategoryFilter(new[] { BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting }))
                .WhereElementIsNotElementType();

            var elements = collector.ToElements();
            var groupedByBendId = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in elements)
            {
                var bendIdParameter = element.LookupParameter(targetParameterName);
                if (bendIdParameter == null || bendIdParameter.StorageType != StorageType.String)
                {
                    continue;
                }

                var bendId = bendIdParameter.AsString();
                if (string.IsNullOrWhiteSpace(bendId))
                {
                    continue;
                }

                if (!groupedByBendId.TryGetValue(bendId, out var bucket))
                {
                    bucket = new List<Element>();
                    groupedByBendId[bendId] = bucket;
                }

                bucket.Add(element);
            }

            if (groupedByBendId.Count == 0)
            {
                if (offerCreateWhenEmpty)
                {
                    var result = MessageBox.Show(
                        "No existing bends found in the current view. Do you want to Create Bend Id's now?",
                        "View Bends",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Question);

                    return result == DialogResult.OK
                        ? BendViewerResult.CreateRequested
                        : BendViewerResult.Closed;
                }

                MessageBox.Show(
                    "No existing bends found in the current view.",
                    "View Bends",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return BendViewerResult.Closed;
            }
            var lengthService = new BendLengthService();

            var allElementIds = elements.Select(element => element.Id);
            var bendGroups = new BendGroupService().Build(document, allElementIds).Groups;
            var groupByElement = new Dictionary<ElementId, IReadOnlyCollection<ElementId>>();
            foreach (var group in bendGroups)
            {
                foreach (var elementId in group.ElementIds)
                {
                    groupByElement[elementId] = group.ElementIds;
                }
            }

            var elongationEnabled = settings != null && ElongationService.IsEnabled(settings);

            var rows = groupedByBendId
                .Select(group =>
                {
                    var groupElementIds = group.Value.Select(element => element.Id).ToList();
                    var resolvedGroupElementId = groupElementIds
                        .Select(id => groupByElement.TryGetValue(id, out var found) ? found : null)
                        .FirstOrDefault(resolved => resolved != null) ?? groupElementIds;
                    var extraInches = elongationEnabled
                        ? ElongationService.CalculateGroupElongationInches(document, resolvedGroupElementId, settings)
                        : 0.0;
                    var lengthFeet = lengthService.CalculateOverallLengthFeet(document, resolvedGroupElementId);
                    var adjustedLengthFeet = ElongationService.ToStockLengthFeet(lengthFeet, extraInches);
                    var runId = group.Value
                        .Select(element => GetParameterText(element, runIdParameterName))
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                    var ids = string.Join(", ", resolvedGroupElementId.Select(id => id.Value).Distinct().OrderBy(value => value));
                    return new BendIdGeneratedRow(group.Key, adjustedLengthFeet, extraInches, runId ?? string.Empty, ids);
                })
                .OrderBy(row => row.BendId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var toleranceFeet = settings != null
                ? settings.LengthCheckFullToleranceFeet
                : 0.0625 / 12.0;
            using var form = new BendIdResultsForm(rows, runIdParameterName, targetParameterName, lengthThresholdFeet, uiDocument, toleranceFeet);
            form.ShowDialog();
            return form.SelectionApplied ? BendViewerResult.SelectionApplied : BendViewerResult.Closed;
        }

        private static string GetParameterText(Element element, string parameterName)
        {
            var parameter = element.LookupParameter(parameterName);
            if (parameter == null || parameter.StorageType != StorageType.String)
            {
                return string.Empty;
            }

            return parameter.AsString() ?? string.Empty;
        }
    }
}
