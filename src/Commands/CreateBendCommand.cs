/*
 * Runs the conduit-run optimization command from start to finish. It checks that a project is
 * open, asks how to select elements, then loads the stored settings and collects element ids by
 * the chosen method. Next it logs the options and opens a TransactionGroup. Inside the group it
 * either filters out bends that are already optimized or deletes couplings within the selection,
 * then passes the remaining ids to ExecuteWithOptions. On success the group is assimilated and the
 * result is shown in OptimizeRunSummaryForm; it is rolled back on an exception or when nothing is
 * left to optimize, and in that second case ShowSummary reports it instead.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed partial class CreateBendCommand : IExternalCommand
{
    private const double MinimumConduitLengthFeet = 0.1;
    private const double LengthToleranceFeet = 1.0 / 1000.0;
    private const double MinimumSplitRemainderFeet = 0.5;

    /// <summary>
    /// Revit entry point, which only forwards to Run so the same flow can be started from just a
    /// UIApplication; message and elements are never set, so problems surface through dialogs
    /// rather than Revit's failure message.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return Run(commandData.Application);
    }

    /// <summary>
    /// Returns Failed only when no project document is active and Cancelled when the prompt is
    /// dismissed or no ids are collected; otherwise it returns Succeeded, including the case where
    /// every bend was filtered out, and exceptions thrown during optimization propagate.
    /// </summary>
    internal static Result Run(UIApplication uiApplication)
    {
        UIDocument? uiDocument = uiApplication.ActiveUIDocument;
        Document? document = uiDocument?.Document;
        if (uiDocument == null || document == null)
        {
            TaskDialog.Show("Optimize Run", "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        SelectionUtility.ClearSelection(uiDocument);

        BendIdSelectionMethod selectedMethod;
        // Window selection is the preselected option, and the callback lets the user open the
        // settings command from the prompt; settings are loaded only after the prompt closes, so
        // changes made there apply to this run.
        using (SelectionMethodPromptForm prompt = new SelectionMethodPromptForm("Optimize Run", new[]
        {
            BendIdSelectionMethod.WindowSelection,
            BendIdSelectionMethod.TraverseRuns,
            BendIdSelectionMethod.CurrentView,
        }, BendIdSelectionMethod.WindowSelection, () => BendIdSettingsCommand.Run(uiApplication, activateConductorDetection: false), "Native bend settings (max length, optimization options)"))
        {
            if (prompt.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return Result.Cancelled;
            }

            selectedMethod = prompt.SelectedMethod;
        }

        BendIdSettings settings = BendIdSettingsStorage.Load(document);
        double maximumLengthFeet = settings.EffectiveMaxLengthFeet;
        // A stored gap of zero or less falls back to 1 foot, e.g. a stored 0 gives 1.0 while a
        // stored 0.75 stays 0.75.
        double minimumCouplingGapFeet = settings.OptimizeRunMinCouplingGapFeet > 0
            ? settings.OptimizeRunMinCouplingGapFeet
            : 1.0;
        bool alignCouplingsEnabled = settings.OptimizeRunAlignCouplingsEnabled;
        bool colorBendsEnabled = settings.OptimizeRunColorBendsEnabled;

        IReadOnlyList<ElementId> pickedElements;
        // Any method not matched by the two cases, including WindowSelection, goes to interactive
        // picking.
        switch (selectedMethod)
        {
            case BendIdSelectionMethod.TraverseRuns:
                pickedElements = CollectTraverseElements(document, uiDocument);
                break;
            case BendIdSelectionMethod.CurrentView:
                pickedElements = CollectCurrentViewElements(document);
                break;
            default:
                pickedElements = PickElements(
                    uiDocument,
                    "Select elements across one or more bends, then click Finish.");
                break;
        }

        // An empty list is treated as a cancel and returns before the log is cleared, so the
        // previous run's log survives.
        if (pickedElements.Count == 0)
        {
            return Result.Cancelled;
        }

        // The stopwatch starts after selection, so the reported processing time excludes the
        // user's picking.
        Stopwatch stopwatch = Stopwatch.StartNew();
        DiagnosticsLogger.ClearLog();
        DiagnosticsLogger.Log("=== Optimize Run Started ===");
        DiagnosticsLogger.LogDocumentInfo(document);
        DiagnosticsLogger.LogViewInfo(document.ActiveView);
        DiagnosticsLogger.Log(
            $"Options: max={maximumLengthFeet:0.###}', minGap={minimumCouplingGapFeet:0.###}', alignCouplings={alignCouplingsEnabled}, " +
            $"colorBends={colorBendsEnabled}, selection={selectedMethod}, pickedElements={pickedElements.Count}");
        // Dumps every setting, not just the ones the optimizer receives, so an exported log shows
        // the full configuration.
        LogOptimizationSettings(settings);

        using TransactionGroup transactionGroup = new TransactionGroup(document, "Optimize Run");

        // The group is started before any filtering or coupling deletion, so those changes and the
        // optimization roll back together.
        transactionGroup.Start();
        OptimizeRunResult result;
        try
        {
            IReadOnlyList<ElementId> workElements;
            if (settings.OptimizeRunIgnoreExistingBendsEnabled)
            {
                // Drop the bends that are already optimized; optimize only the rest.
                workElements = FilterOutExistingBends(document, pickedElements, settings);
                // Rolling back discards anything done in the group so far, and the message goes
                // through ShowSummary because there is no OptimizeRunResult to show.
                if (workElements.Count == 0)
                {
                    transactionGroup.RollBack();
                    ShowSummary(
                        "Every selected bend is already optimized (bend id present, or coupling-bounded at or below the stock length); nothing to optimize.\n\nDisable 'Ignore existing bends' in Native Bend Settings to re-optimize them.",
                        settings.OptimizeRunDebugLogEnabled);
                    return Result.Succeeded;
                }
            }
            else
            {
                // Re-optimizing must start clean: remove existing couplings inside
                // the selection first so no coupling is straddled or duplicated.
                int removedCouplings = DeleteCouplingsCommand.ExecuteDeleteWithin(document, pickedElements);
                DiagnosticsLogger.Log($"CreateBend: deleted {removedCouplings} existing coupling(s) before optimizing (Ignore existing bends is off).");
                // Deleting couplings can remove picked elements, so only ids that still resolve in
                // the document are passed on.
                workElements = pickedElements
                    .Where(id => document.GetElement(id) != null)
                    .ToList();
            }

            result = ExecuteWithOptions(
                uiDocument,
                document,
                maximumLengthFeet,
                minimumCouplingGapFeet,
                alignCouplingsEnabled,
                colorBendsEnabled,
                workElements);
        }
        catch
        {
            // The group is rolled back before rethrowing, so a failed run leaves no partial
            // changes behind.
            transactionGroup.RollBack();
            throw;
        }

        // Assimilate merges the group's transactions into a single undo entry named by the group.
        transactionGroup.Assimilate();
        // Measured after assimilation, so the time includes the commit but not the summary dialog.
        result.ProcessingTime = stopwatch.Elapsed;

        using OptimizeRunSummaryForm summaryForm = new OptimizeRunSummaryForm(result, settings.OptimizeRunDebugLogEnabled, () => BendIdSettingsCommand.Run(uiApplication, activateConductorDetection: false));
        summaryForm.ShowDialog();
        return Result.Succeeded;
    }

    private static void LogOptimizationSettings(BendIdSettings settings)
    {
        // Formats with at most four decimals and an invariant '.' separator whatever the locale,
        // e.g. 1.0/3 gives "0.3333" and 2 gives "2".
        static string Num(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        DiagnosticsLogger.Log(
            "SETTINGS\n" +
            $"maxLengthFeet={Num(settings.EffectiveMaxLengthFeet)}\n" +
            $"minCouplingGapFeet={Num(settings.OptimizeRunMinCouplingGapFeet)}\n" +
            $"alignCouplings={settings.OptimizeRunAlignCouplingsEnabled}\n" +
            $"colorBends={settings.OptimizeRunColorBendsEnabled}\n" +
            $"ignoreExistingBends={settings.OptimizeRunIgnoreExistingBendsEnabled}\n" +
            $"debugLogEnabled={settings.OptimizeRunDebugLogEnabled}\n" +
            $"targetParameter='{settings.ParameterName}'\n" +
            $"writeLengthEnabled={settings.WriteLengthEnabled}\n" +
            $"writeLengthParameter='{settings.WriteLengthParameterName}'\n" +
            $"exceedingMaxColor={settings.ExceedingMaxColor}\n" +
            $"elongationEnabled={settings.ElongationEnabled}\n" +
            $"elongationActive={ElongationService.IsEnabled(settings)}\n" +
            $"elongationParameter='{settings.ElongationParameterName}'\n" +
            $"elongationMethod={settings.ElongationMethod}\n" +
            $"elongationFixedValueInches={Num(settings.ElongationFixedValueInches)}\n" +
            $"elongationA0={Num(settings.ElongationA0)}\n" +
            $"elongationA1={Num(settings.ElongationA1)}\n" +
            $"elongationB0={Num(settings.ElongationB0)}\n" +
            $"elongationB1={Num(settings.ElongationB1)}\n" +
            $"elongationFactorEmt={Num(settings.ElongationFactorEmt)}\n" +
            $"elongationFactorImc={Num(settings.ElongationFactorImc)} (inactive until type detection)\n" +
            $"elongationFactorRmc={Num(settings.ElongationFactorRmc)} (inactive until type detection)\n" +
            $"elongationSizeFactor={Num(settings.ElongationSizeFactor)}\n" +
            $"elongationMachineFactor={Num(settings.ElongationMachineFactor)}\n" +
            $"elongationRoundingIncrementInches={Num(settings.ElongationRoundingIncrementInches)}");
    }

    // Surfaces the run summary and, when the debug log is enabled, offers a
    // command link that saves the debug log to the Desktop.
    private static void ShowSummary(string summary, bool offerDebugExport)
    {
        // With export off, a plain dialog is shown and nothing else happens.
        if (!offerDebugExport)
        {
            TaskDialog.Show("Optimize Run", summary);
            return;
        }

        TaskDialog taskDialog = new TaskDialog("Optimize Run")
        {
            MainContent = summary,
            CommonButtons = TaskDialogCommonButtons.Close,
            DefaultButton = TaskDialogResult.Close,
            AllowCancellation = true,
        };
        taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Export Debug - Save the optimization debug log to the Desktop.");
        // Close, Escape (allowed by AllowCancellation) or any result other than the command link
        // ends without exporting.
        if (taskDialog.Show() != TaskDialogResult.CommandLink1)
        {
            return;
        }

        // The local-time timestamp down to the second gives each export its own file name, so
        // exports made in different seconds do not overwrite each other.
        string desktopPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            $"alleBex-OptimizeRun-Debug_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        // The second dialog reports TryExport's boolean outcome, showing the saved path only on
        // success.
        TaskDialog.Show(
            "Optimize Run",
            DiagnosticsLogger.TryExport(desktopPath)
                ? "Debug log saved to:\n" + desktopPath
                : "The debug log could not be exported.");
    }
}
