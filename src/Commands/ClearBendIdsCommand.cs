/*
 * Clears the bend id text parameter, named in the stored settings, on conduits and fittings. The
 * user picks the scope from a task dialog: every such element in the active view, or the current
 * selection plus interactively picked elements. All writes happen in one transaction. Elements
 * lacking the parameter, holding it as non-text, or holding it read-only are counted and skipped.
 * A summary dialog reports how many had a non-blank value. If Execute fails, it puts the exception
 * type and text into the message and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;

namespace alleBex.BendId.Integration.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class ClearBendIdsCommand : IExternalCommand
{
    private const string CommandName = "Clear Bend Id's";

    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        try
        {
            return Run(commandData.Application);
        }
        catch (Exception exception)
        {
            // Surface the real failure instead of Revit's generic
            // "external command issue" dialog.
            message = exception.GetType().Name + ": " + exception.Message;
            throw;
        }
    }

    internal static Result Run(UIApplication uiApplication)
    {
        UIDocument? uiDocument = uiApplication.ActiveUIDocument;
        Document? document = uiDocument?.Document;

        if (document == null || uiDocument == null)
        {
            TaskDialog.Show(CommandName, "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        // A null name becomes empty, and surrounding whitespace is trimmed before the lookup.
        string parameterName = BendIdSettingsStorage.Load(document).ParameterName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(parameterName))
        {
            TaskDialog.Show(
                CommandName,
                "No bend id parameter is defined. Set the Target Parameter in Native Bend Settings first.");
            return Result.Cancelled;
        }

        TaskDialog dialog = new(CommandName)
        {
            MainInstruction = "Clear bend id's from which elements?",
            MainContent = "The bend id parameter '" + parameterName + "' will be cleared.",
            CommonButtons = TaskDialogCommonButtons.Cancel,
            DefaultButton = TaskDialogResult.Cancel,
            AllowCancellation = true
        };
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "By View - Clear the bend id from every conduit and fitting in the current view.");
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "By Selection - Select one or more elements to clear their bend id.");

        // Cancel, Esc or closing the dialog returns neither command link, so the command ends as
        // Cancelled.
        TaskDialogResult scope = dialog.Show();

        IReadOnlyCollection<ElementId> targetIds;
        if (scope == TaskDialogResult.CommandLink1)
        {
            targetIds = CollectViewElements(document);
            if (targetIds.Count == 0)
            {
                TaskDialog.Show(CommandName, "The current view contains no conduit or conduit fittings.");
                return Result.Succeeded;
            }
        }
        else if (scope == TaskDialogResult.CommandLink2)
        {
            // An empty pick result ends quietly as Cancelled, with no dialog.
            targetIds = CollectPickedElements(uiDocument);
            if (targetIds.Count == 0)
            {
                return Result.Cancelled;
            }
        }
        else
        {
            return Result.Cancelled;
        }

        int cleared = 0;
        int hadValue = 0;
        int missingParameter = 0;
        int readOnly = 0;

        using (Transaction transaction = new(document, CommandName))
        {
            transaction.Start();

            foreach (ElementId id in targetIds)
            {
                // Ids with no element are skipped without being counted in any skip category.
                Element? element = document.GetElement(id);
                if (element == null)
                {
                    continue;
                }

                Parameter? parameter = element.LookupParameter(parameterName);
                if (parameter == null)
                {
                    missingParameter++;
                    continue;
                }

                if (parameter.IsReadOnly)
                {
                    readOnly++;
                    continue;
                }

                // Non-text parameters are counted together with missing ones, which is why the
                // summary line says "missing or not text".
                if (parameter.StorageType != StorageType.String)
                {
                    missingParameter++;
                    continue;
                }

                // Only values that were non-blank count toward the summary, but blank values are
                // still set to empty.
                if (!string.IsNullOrWhiteSpace(parameter.AsString()))
                {
                    hadValue++;
                }

                parameter.Set(string.Empty);
                cleared++;
            }

            transaction.Commit();
        }

        // "Processed" counts every target id, including skipped ones and ids whose element was not
        // found.
        List<string> lines =
        [
            $"Elements processed: {targetIds.Count}",
            $"Bend id's cleared: {hadValue}"
        ];

        if (missingParameter > 0)
        {
            lines.Add($"Skipped (parameter '{parameterName}' missing or not text): {missingParameter}");
        }
        if (readOnly > 0)
        {
            lines.Add($"Skipped (parameter read-only): {readOnly}");
        }

        TaskDialog.Show(CommandName, string.Join("\n", lines));
        return Result.Succeeded;
    }

    /// <summary>
    /// True only for elements in the conduit or conduit fitting category. A null element or null
    /// category yields a null id, which matches neither.
    /// </summary>
    private static bool IsSupportedElement(Element? element)
    {
        long? categoryId = element?.Category?.Id.Value;
        return categoryId == (long)BuiltInCategory.OST_Conduit ||
               categoryId == (long)BuiltInCategory.OST_ConduitFitting;
    }

    private static IReadOnlyCollection<ElementId> CollectViewElements(Document document)
    {
        ElementMulticategoryFilter categoryFilter = new(
        [
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting
        ]);

        return [.. new FilteredElementCollector(document, document.ActiveView.Id)
            .WherePasses(categoryFilter)
            .WhereElementIsNotElementType()
            .ToElementIds()];
    }

    private static IReadOnlyCollection<ElementId> CollectPickedElements(UIDocument uiDocument)
    {
        // Supported elements already selected are seeded first. The set keeps ids that are also
        // picked from being listed twice.
        HashSet<ElementId> collected = uiDocument.Selection.GetElementIds()
            .Where(id => id != null && id != ElementId.InvalidElementId)
            .Where(id => IsSupportedElement(uiDocument.Document.GetElement(id)))
            .ToHashSet();

        try
        {
            // The picker is limited by the conduit-and-fitting filter and returns once the user
            // clicks Finish.
            IList<Reference> picks = uiDocument.Selection.PickObjects(
                ObjectType.Element,
                new ConduitAndFittingSelectionFilter(),
                "Select conduit/conduit fittings to clear their bend id, then click Finish.");

            foreach (Reference pick in picks)
            {
                collected.Add(pick.ElementId);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // User pressed Esc — keep whatever was picked so far.
        }

        return collected;
    }
}
