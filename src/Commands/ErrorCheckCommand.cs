/*
 * Checks the conduit bends in the active view against a bend id held in a configured string
 * parameter, colors the elements by result and reports the problems. Run collects the view's
 * conduits and fittings and groups them into bends through BendGroupService. It reads each
 * element's trimmed label and numbers connectivity components by a breadth-first walk over
 * connectors. An id whose elements fall into more than one component is marked disconnected, and
 * this overrides the per-group checks; the other groups are sorted into missing, inconsistent or
 * OK. Colors are written in one transaction, then a summary dialog or a results form is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration.Commands
{
    /// <summary>
    /// Manual mode lets Run open its own Transaction only for the coloring step; all the analysis
    /// before that only reads the document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal sealed class ErrorCheckCommand : IExternalCommand
    {
        /// <summary>
        /// These texts become the issue text of each BendErrorRow added below.
        /// </summary>
        private const string MissingIdIssue = "Missing bend id";
        private const string InconsistentIdIssue = "Incomplete or mixed bend id";
        private const string DisconnectedIssue = "Disconnected elements";
        /// <summary>
        /// Colors are applied in the order OK, missing, inconsistent, disconnected, matching the
        /// order of the ApplyColor calls in Run.
        /// </summary>
        private static readonly Color OkColor = new Color(0, 200, 0);
        private static readonly Color MissingIdColor = new Color(255, 255, 0);
        private static readonly Color InconsistentIdColor = new Color(255, 140, 0);
        private static readonly Color DisconnectedColor = new Color(255, 0, 0);

        /// <summary>
        /// Execute hands off to Run; message and elements are not used, so failures reach the user
        /// only through dialogs.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Run(commandData.Application);
        }

        /// <summary>
        /// Returns Failed when no project view is open, Cancelled when there is nothing to check,
        /// and Succeeded once colors are committed and the report is closed.
        /// </summary>
        internal static Result Run(UIApplication uiApplication)
        {
            UIDocument uiDocument = uiApplication.ActiveUIDocument;
            Document document = uiDocument?.Document;
            View view = document?.ActiveView;
            if (uiDocument == null || document == null || view == null)
            {
                TaskDialog.Show("Error Check", "Open a Revit project document before running this command.");
                return Result.Failed;
            }

            // A blank ParameterName means no target parameter has been set, so nothing can be
            // read.
            BendIdSettings settings = BendIdSettingsStorage.Load(document);
            if (string.IsNullOrWhiteSpace(settings.ParameterName))
            {
                TaskDialog.Show("Error Check", "Target Parameter is not configured. Run Create Bend Id's and set a Target Parameter first.");
                return Result.Cancelled;
            }

            string parameterName = settings.ParameterName.Trim();
            // Seeds are only the elements owned by the active view; grouping, labels and
            // connectivity all start from these ids.
            IReadOnlyCollection<ElementId> viewSeedIds = CollectViewConduitElements(document);
            if (viewSeedIds.Count == 0)
            {
                TaskDialog.Show("Error Check", "No conduit or conduit fitting elements were found in the current view.");
                return Result.Cancelled;
            }

            // An empty grouping ends the command before any transaction is opened.
            BendGroupResult grouping = new BendGroupService().Build(document, viewSeedIds);
            IReadOnlyList<BendGroup> groups = grouping.Groups;
            if (groups.Count == 0)
            {
                TaskDialog.Show("Error Check", "No valid bends were found in the current view.");
                return Result.Cancelled;
            }

            // Each seed maps to a component number, and elements reached through connectors share
            // that number.
            Dictionary<ElementId, int> componentByElement = BuildConnectivityComponents(document, viewSeedIds);
            // Reverse index from any member to its whole group, used later to widen a disconnected
            // id to full bends; if an element sits in several groups, the last one wins.
            Dictionary<ElementId, IReadOnlyCollection<ElementId>> groupElementsByMemberId = new Dictionary<ElementId, IReadOnlyCollection<ElementId>>();
            foreach (BendGroup group in groups)
            {
                foreach (ElementId elementId in group.ElementIds)
                {
                    groupElementsByMemberId[elementId] = group.ElementIds;
                }
            }

            // Ids are matched without regard to case, so "B1" and "b1" count as one id;
            // reportedLabels holds only seeds with a readable, non-blank label.
            Dictionary<string, List<ElementId>> idMembers = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<ElementId, string> reportedLabels = new Dictionary<ElementId, string>();
            foreach (ElementId seedId in viewSeedIds)
            {
                string label = GetLabel(document.GetElement(seedId), parameterName);
                if (label == null)
                {
                    continue;
                }

                reportedLabels[seedId] = label;
                if (!idMembers.TryGetValue(label, out List<ElementId> members))
                {
                    members = new List<ElementId>();
                    idMembers[label] = members;
                }

                members.Add(seedId);
            }

            HashSet<string> disconnectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<ElementId>> membershipEntry in idMembers)
            {
                // Counts the distinct components among the elements that share an id, with a
                // member that has no component counted as -1. Example: B1 on elements in
                // components 0, 0 and 3 gives 2, so B1 is disconnected.
                int componentCount = membershipEntry.Value
                    .Select(id => componentByElement.TryGetValue(id, out int value) ? value : -1)
                    .Distinct()
                    .Count();
                if (componentCount > 1)
                {
                    disconnectedIds.Add(membershipEntry.Key);
                }
            }

            HashSet<ElementId> okElementIds = new HashSet<ElementId>();
            HashSet<ElementId> missingIdElementIds = new HashSet<ElementId>();
            HashSet<ElementId> inconsistentIdElementIds = new HashSet<ElementId>();
            HashSet<ElementId> disconnectedElementIds = new HashSet<ElementId>();
            List<BendErrorRow> errorRows = new List<BendErrorRow>();
            int okGroupCount = 0;
            int missingIdGroupCount = 0;
            int inconsistentIdGroupCount = 0;

            foreach (BendGroup group in groups)
            {
                // The SortedSet removes duplicate labels without regard to case and keeps them
                // ordered for the " + " joined text.
                SortedSet<string> groupIds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                // Group members with no entry in reportedLabels, including any member that is not
                // a view seed, count here; even one makes an otherwise single-id group
                // inconsistent.
                int unreadableIdCount = 0;
                foreach (ElementId elementId in group.ElementIds)
                {
                    if (reportedLabels.TryGetValue(elementId, out string label))
                    {
                        groupIds.Add(label);
                    }
                    else
                    {
                        unreadableIdCount++;
                    }
                }

                // A group carrying any disconnected id is left out of every count here; its
                // elements are reported once under that id in the loop below.
                if (groupIds.Any(disconnectedIds.Contains))
                {
                    continue;
                }

                // No member has a label, so the group is yellow and its row shows "(none)".
                if (groupIds.Count == 0)
                {
                    missingIdGroupCount++;
                    foreach (ElementId elementId in group.ElementIds)
                    {
                        missingIdElementIds.Add(elementId);
                    }

                    errorRows.Add(new BendErrorRow("(none)", MissingIdIssue, FormatElementIds(group.ElementIds)));
                    continue;
                }

                // Example: labels B1 and B2 give the row "B1 + B2"; label B1 plus one unlabelled
                // member gives "B1". Both cases are orange.
                if (groupIds.Count > 1 || unreadableIdCount > 0)
                {
                    inconsistentIdGroupCount++;
                    foreach (ElementId elementId in group.ElementIds)
                    {
                        inconsistentIdElementIds.Add(elementId);
                    }

                    errorRows.Add(new BendErrorRow(string.Join(" + ", groupIds), InconsistentIdIssue, FormatElementIds(group.ElementIds)));
                    continue;
                }

                // Reached only with exactly one id and every member labelled.
                okGroupCount++;
                foreach (ElementId elementId in group.ElementIds)
                {
                    okElementIds.Add(elementId);
                }
            }

            // Ordered so the disconnected rows list the ids alphabetically, ignoring case.
            foreach (string disconnectedId in disconnectedIds
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
            {
                HashSet<ElementId> disconnectedIdentifiedElements = new HashSet<ElementId>();
                // Starts from the labelled seeds that carry the id and adds every member of each
                // one's bend group, so red covers whole bends, not only the labelled pieces.
                foreach (ElementId reportedElementId in idMembers[disconnectedId])
                {
                    disconnectedIdentifiedElements.Add(reportedElementId);
                    if (groupElementsByMemberId.TryGetValue(reportedElementId, out IReadOnlyCollection<ElementId> groupedElementIds))
                    {
                        foreach (ElementId groupedElementId in groupedElementIds)
                        {
                            disconnectedIdentifiedElements.Add(groupedElementId);
                        }
                    }
                }

                foreach (ElementId elementId in disconnectedIdentifiedElements)
                {
                    disconnectedElementIds.Add(elementId);
                }

                errorRows.Add(new BendErrorRow(
                    disconnectedId,
                    DisconnectedIssue,
                    FormatElementIds(disconnectedIdentifiedElements)));
            }

            BendColoringService coloringService = new BendColoringService();
            // Clearing and recoloring share one transaction, so the change is committed as a
            // single step named Error Check.
            using (Transaction transaction = new Transaction(document, "Error Check"))
            {
                transaction.Start();
                // Clearing runs before any ApplyColor call, so the four sets are painted over a
                // cleared view.
                coloringService.ClearColorsInView(view);
                ApplyColor(coloringService, view, okElementIds, OkColor);
                ApplyColor(coloringService, view, missingIdElementIds, MissingIdColor);
                ApplyColor(coloringService, view, inconsistentIdElementIds, InconsistentIdColor);
                ApplyColor(coloringService, view, disconnectedElementIds, DisconnectedColor);
                transaction.Commit();
            }

            // OK, missing and inconsistent count groups, but disconnected counts ids. Groups
            // skipped as disconnected appear in none of the first three, so the lines need not add
            // up to Bends checked.
            string summary =
                $"Bends checked: {groups.Count}\n" +
                $"OK (green): {okGroupCount}\n" +
                $"Missing bend id (yellow): {missingIdGroupCount}\n" +
                $"Incomplete or mixed bend id (orange): {inconsistentIdGroupCount}\n" +
                $"Disconnected bend ids (red): {disconnectedIds.Count}";

            // No rows means every group was OK, since each other outcome adds a row.
            if (errorRows.Count == 0)
            {
                TaskDialog.Show("Error Check", "No errors found.\n\n" + summary);
                return Result.Succeeded;
            }

            // The form is modal and is disposed once it closes; the command reports Succeeded
            // however it is closed.
            using (ErrorCheckResultsForm resultsForm = new ErrorCheckResultsForm(summary, errorRows, uiDocument))
            {
                resultsForm.ShowDialog();
                return Result.Succeeded;
            }
        }

        /// <summary>
        /// Skips the call for an empty set, so the coloring service is only asked to color elements
        /// that exist.
        /// </summary>
        private static void ApplyColor(
            BendColoringService coloringService,
            View view,
            HashSet<ElementId> elementIds,
            Color color)
        {
            if (elementIds.Count > 0)
            {
                coloringService.ApplyColorToView(view, elementIds, color);
            }
        }

        /// <summary>
        /// Returns null for a null element, a missing or non-string parameter, a blank value or any
        /// exception; otherwise it returns the trimmed text. A null result marks the element as
        /// unlabelled.
        /// </summary>
        private static string GetLabel(Element element, string parameterName)
        {
            try
            {
                Parameter parameter = element?.LookupParameter(parameterName);
                if (parameter?.StorageType != StorageType.String)
                {
                    return null;
                }

                string value = parameter.AsString();
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the numeric ElementId.Value, removes duplicates and sorts ascending; for example
        /// ids 305, 12, 305 become "12, 305".
        /// </summary>
        private static string FormatElementIds(IEnumerable<ElementId> elementIds)
        {
            return string.Join(", ", elementIds.Select(id => id.Value).Distinct().OrderBy(value => value));
        }

        /// <summary>
        /// Reads document.ActiveView, the same view Run checked; element types are excluded, so
        /// only placed instances come back.
        /// </summary>
        private static IReadOnlyCollection<ElementId> CollectViewConduitElements(Document document)
        {
            FilteredElementCollector collector = new FilteredElementCollector(document, document.ActiveView.Id);
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(new[]
            {
                BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_ConduitFitting
            });

            return collector
                .WherePasses(filter)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();
        }

        /// <summary>
        /// Each seed not yet visited opens a new component and floods through connected conduits
        /// and fittings; elements outside the view reached this way take the same number.
        /// nextComponentId grows on every pass, even when the seed itself is unsupported, so
        /// numbers can skip but stay distinct.
        /// </summary>
        private static Dictionary<ElementId, int> BuildConnectivityComponents(Document document, IReadOnlyCollection<ElementId> seedIds)
        {
            Dictionary<ElementId, int> components = new Dictionary<ElementId, int>();
            int nextComponentId = 0;
            foreach (ElementId seedId in seedIds)
            {
                if (components.ContainsKey(seedId))
                {
                    continue;
                }

                Queue<ElementId> pending = new Queue<ElementId>();
                pending.Enqueue(seedId);
                while (pending.Count > 0)
                {
                    ElementId currentId = pending.Dequeue();
                    // An element can be queued by two neighbors before it is visited; this check
                    // stops it being processed twice.
                    if (components.ContainsKey(currentId))
                    {
                        continue;
                    }

                    Element currentElement = document.GetElement(currentId);
                    // Unsupported elements get no component and their connectors are not followed,
                    // so they split a run into separate components.
                    if (!IsSupportedElement(currentElement))
                    {
                        continue;
                    }

                    components[currentId] = nextComponentId;
                    foreach (ElementId neighbor in GetConnectedSupportedNeighborIds(currentElement))
                    {
                        if (!components.ContainsKey(neighbor))
                        {
                            pending.Enqueue(neighbor);
                        }
                    }
                }

                nextComponentId++;
            }

            return components;
        }

        /// <summary>
        /// Lazily yields the owners of connectors joined to this element, skipping the element
        /// itself and any non-conduit owner. The same neighbor can be yielded more than once; the
        /// components map in the caller absorbs repeats.
        /// </summary>
        private static IEnumerable<ElementId> GetConnectedSupportedNeighborIds(Element element)
        {
            ConnectorSet connectors = ConnectorUtility.GetConnectors(element);
            // No connector set means no neighbors, so the sequence ends empty.
            if (connectors == null)
            {
                yield break;
            }

            foreach (Connector connector in connectors)
            {
                if (!connector.IsConnected)
                {
                    continue;
                }

                foreach (Connector referencedConnector in connector.AllRefs)
                {
                    Element owner = referencedConnector.Owner;
                    if (owner == null || owner.Id == element.Id || !IsSupportedElement(owner))
                    {
                        continue;
                    }

                    yield return owner.Id;
                }
            }
        }

        private static bool IsSupportedElement(Element element)
        {
            // Compares the numeric category id with the two built-in categories; a null element or
            // category gives false.
            return element?.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit
                || element?.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting;
        }
    }
}
