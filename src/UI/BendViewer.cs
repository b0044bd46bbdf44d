/*
 * Collects the conduit and conduit fitting instances visible in the active view and groups those
 * with a non-blank string value in the target parameter by that value. It then shows one row per
 * group in BendIdResultsForm. When no group exists it shows a message instead, or asks whether to
 * create identifiers, and reports the answer through BendViewerResult. For each group, length and
 * elongation are measured over the connected set that BendGroupService builds from every collected
 * element, not only over the tagged elements. The caller gets DataChanged only when the form
 * reports that a selection was applied.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;
using System.Windows.Forms;
using View = Autodesk.Revit.DB.View;

namespace alleBex.BendId.Integration.UI;

internal static class BendViewer
{
    public static BendViewerResult ShowBendsInCurrentView(
        Document document,
        UIDocument uiDocument,
        string targetParameterName,
        string runIdParameterName,
        double lengthThresholdFeet,
        bool offerCreateWhenEmpty = false,
        BendIdSettings? settings = null)
    {
        View activeView = document.ActiveView;
        ElementMulticategoryFilter categoryFilter = new(new[]
        {
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting
        });
        // Passing the view id limits the collector to elements visible in the active view, and
        // excluding element types leaves only placed instances.
        IList<Element> bendElements = new FilteredElementCollector(document, activeView.Id)
            .WherePasses(categoryFilter)
            .WhereElementIsNotElementType()
            .ToElements();

        // Ids are compared ignoring case, so "B1" and "b1" share one group, keyed by whichever
        // spelling is met first.
        Dictionary<string, List<Element>> bendGroups = new(StringComparer.OrdinalIgnoreCase);
        foreach (Element element in bendElements)
        {
            Parameter? bendIdParameter = element.LookupParameter(targetParameterName);
            // Elements that lack the parameter or store it as a non-string type take no part in
            // grouping.
            if (bendIdParameter is null || bendIdParameter.StorageType != StorageType.String)
            {
                continue;
            }

            string bendId = bendIdParameter.AsString();
            if (string.IsNullOrWhiteSpace(bendId))
            {
                continue;
            }

            if (!bendGroups.TryGetValue(bendId, out List<Element>? elements))
            {
                elements = [];
                bendGroups[bendId] = elements;
            }

            elements.Add(element);
        }

        if (bendGroups.Count == 0)
        {
            if (offerCreateWhenEmpty)
            {
                DialogResult answer = MessageBox.Show(
                    "No existing bends found in the current view. Do you want to Create Bend Id's now?",
                    "View Bends",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question);

                // OK asks the caller to run creation; Cancel, or closing the box, just ends.
                return answer == DialogResult.OK ? BendViewerResult.CreateRequested : BendViewerResult.Closed;
            }

            MessageBox.Show(
                "No existing bends found in the current view.",
                "View Bends",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return BendViewerResult.Closed;
        }

        BendLengthService lengthService = new();
        BendGroupService groupService = new();
        // All collected elements are passed, tagged or not, so a detected group can include
        // untagged pieces joined to tagged ones.
        var detectedBends = groupService.Build(document, bendElements.Select(element => element.Id));
        Dictionary<ElementId, IReadOnlyCollection<ElementId>> groupByElement = new();
        // Maps each element id to the full id set of its detected group; an id found in several
        // groups keeps the last one.
        foreach (BendGroup group in detectedBends.Groups)
        {
            foreach (ElementId id in group.ElementIds)
            {
                groupByElement[id] = group.ElementIds;
            }
        }

        bool elongationEnabled = settings is not null && ElongationService.IsEnabled(settings);
        // Used only when no settings are supplied.
        double fullToleranceFeet = settings?.LengthCheckFullToleranceFeet ?? BendIdSettings.DefaultLengthCheckFullToleranceFeet;
        List<BendIdGeneratedRow> rows = bendGroups
            .Select(group =>
            {
                List<ElementId> elementIds = group.Value.Select(element => element.Id).ToList();
                // Uses the detected group of the first tagged element that has one, and falls back
                // to the tagged elements themselves. Example: tagged ids 10 and 11, with 11 in
                // detected group {11, 12, 13}, give {11, 12, 13}.
                IReadOnlyCollection<ElementId>? detectedGroupIds = elementIds
                    .Select(id => groupByElement.TryGetValue(id, out IReadOnlyCollection<ElementId>? ids) ? ids : null)
                    .FirstOrDefault(resolved => resolved is not null)
                    ?? elementIds;

                double elongationInches = elongationEnabled
                    ? ElongationService.CalculateGroupElongationInches(document, detectedGroupIds, settings!)
                    : 0;

                double lengthFeet = ElongationService.ToStockLengthFeet(
                    lengthService.CalculateOverallLengthFeet(document, detectedGroupIds),
                    elongationInches);

                // The run id is the first non-blank run text among the tagged elements, in
                // collector order, or empty if none has one.
                string runId = group.Value
                    .Select(element => GetParameterText(element, runIdParameterName))
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? string.Empty;

                // Example: ids 13, 11, 12, 11 become "11, 12, 13".
                string elementIdsText = string.Join(", ", detectedGroupIds.Select(id => id.Value).Distinct().OrderBy(value => value));
                return new BendIdGeneratedRow(group.Key, lengthFeet, elongationInches, runId, elementIdsText);
            })
            .OrderBy(row => row.BendId, StringComparer.OrdinalIgnoreCase)
            .ToList();

        using BendIdResultsForm form = new(rows, runIdParameterName, targetParameterName, lengthThresholdFeet, uiDocument, fullToleranceFeet);
        form.ShowDialog();
        return form.SelectionApplied ? BendViewerResult.DataChanged : BendViewerResult.Closed;
    }

    /// <summary>
    /// Returns empty text for a missing parameter, a non-string parameter or a null value, so
    /// callers can test with IsNullOrWhiteSpace.
    /// </summary>
    private static string GetParameterText(Element element, string parameterName)
    {
        Parameter? parameter = element.LookupParameter(parameterName);
        if (parameter is null || parameter.StorageType != StorageType.String)
        {
            return string.Empty;
        }

        return parameter.AsString() ?? string.Empty;
    }
}
