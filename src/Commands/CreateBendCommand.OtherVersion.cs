/*
 * Runs the Optimize Run command. It checks that a project is open, asks how to gather elements,
 * loads the document's bend settings and collects element ids. It then optimizes them inside one
 * transaction group, which is assimilated on success and rolled back on any exception. A setting
 * decides whether bends already optimized are filtered out or the selection's couplings are
 * deleted first. The result is shown in a summary form, and the early "nothing to optimize" path
 * uses a TaskDialog that can export the debug log to the Desktop. Execute only forwards to the
 * static Run, which can also be called directly with a UIApplication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

// Optimize Run: re-balances the straight conduit runs across one bend (or a traversal-expanded run of connected
// bends) within the configured Bend Max Length and minimum coupling gap.
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed partial class CreateBendCommand : IExternalCommand {
    /// <summary>
    /// These lengths are in feet, Revit's internal length unit.
    /// </summary>
    private const double MinimumConduitLengthFeet = 0.1d;
    private const double LengthToleranceFeet = 0.001d;
    private const double MinimumSplitRemainderFeet = 0.5d;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
        return Run(commandData.Application);
    }

    internal static Result Run(UIApplication uiApplication) {
        UIDocument? uiDocument = uiApplication.ActiveUIDocument;
        Document? document = uiDocument?.Document;
        if (uiDocument is null || document is null) {
            TaskDialog.Show("Optimize Run", "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        // Clear leftover selection so a previous Revit command's result doesn't trigger the selection prompt.
        SelectionUtility.ClearSelection(uiDocument);

        BendIdSelectionMethod method;
        // The prompt offers three gathering methods with window selection preselected, and its
        // callback opens the bend settings dialog so options can be changed before choosing.
        using (Integration.UI.SelectionMethodPromptForm prompt = new("Optimize Run", new[] {
            BendIdSelectionMethod.WindowSelection,
            BendIdSelectionMethod.TraverseRuns,
            BendIdSelectionMethod.CurrentView
        }, BendIdSelectionMethod.WindowSelection, () => BendIdSettingsCommand.Run(uiApplication, false), "Native bend settings (max length, optimization options)")) {
            // Any dialog result other than OK cancels before settings are loaded, the log is
            // touched or a transaction is opened.
            if (prompt.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
                return Result.Cancelled;
            }
            method = prompt.SelectedMethod;
        }

        BendIdSettings settings = BendIdSettingsStorage.Load(document);
        double maxLengthFeet = settings.EffectiveMaxLengthFeet; // Bend Max Length
        // A zero or negative configured gap falls back to 1 foot, so a stored 0 gives minGapFeet =
        // 1 and a stored 0.5 stays 0.5.
        double minGapFeet = settings.OptimizeRunMinCouplingGapFeet > 0d
            ? settings.OptimizeRunMinCouplingGapFeet
            : 1d; // fallback when no gap is configured
        bool alignCouplings = settings.OptimizeRunAlignCouplingsEnabled;
        bool colorBends = settings.OptimizeRunColorBendsEnabled;

        // The discard arm covers WindowSelection and any other enum value, so manual picking is
        // the default path.
        IReadOnlyList<ElementId>? elementIds = method switch {
            BendIdSelectionMethod.TraverseRuns => CollectTraverseElements(document, uiDocument),
            BendIdSelectionMethod.CurrentView => CollectCurrentViewElements(document),
            _ => PickElements(uiDocument, "Select elements across one or more bends, then click Finish.")
        };
        // An empty collection ends the command as Cancelled before the log is cleared or any model
        // change is made.
        if (elementIds.Count == 0) {
            return Result.Cancelled;
        }

        // The stopwatch starts after element gathering, so the reported processing time excludes
        // the user's picking.
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The log is cleared on every run, so a later export holds only this run's entries.
        DiagnosticsLogger.ClearLog();
        DiagnosticsLogger.Log("=== Optimize Run Started ===");
        DiagnosticsLogger.LogDocumentInfo(document);
        DiagnosticsLogger.LogViewInfo(document.ActiveView);
        DiagnosticsLogger.Log(
            $"Options: max={maxLengthFeet:0.###}', minGap={minGapFeet:0.###}', alignCouplings={alignCouplings}, " +
            $"colorBends={colorBends}, selection={method}, pickedElements={elementIds.Count}");
        LogOptimizationSettings(settings);

        // Everything below runs inside one transaction group - if any step fails the whole optimization is rolled back.
        using TransactionGroup group = new(document, "Optimize Run");
        group.Start();

        OptimizeRunResult result;
        // Any exception from filtering, deletion or optimization rolls back every transaction in
        // the group and is then rethrown to Revit.
        try {
            IReadOnlyList<ElementId> selectionIds;
            if (settings.OptimizeRunIgnoreExistingBendsEnabled) {
                // Ignore existing bends: bends that already carry a bend id or are bounded by couplings at or below the
                // stock-length limit are treated as already optimized and left exactly as they are.
                selectionIds = FilterOutExistingBends(document, elementIds, settings);
                // When filtering leaves nothing, the group is rolled back, yet the command reports
                // Succeeded rather than Cancelled because no work was needed.
                if (selectionIds.Count == 0) {
                    group.RollBack();
                    ShowSummary(
                        "Every selected bend is already optimized (bend id present, or coupling-bounded at or below the stock length); nothing to optimize." +
                        "\n\nDisable 'Ignore existing bends' in Native Bend Settings to re-optimize them.",
                        settings.OptimizeRunDebugLogEnabled);
                    return Result.Succeeded;
                }
            } else {
                // Ignore existing bends is off: the selection's existing couplings are deleted first, then every
                // remaining element is optimized from scratch.
                int deleted = DeleteCouplingsCommand.ExecuteDeleteWithin(document, elementIds);
                DiagnosticsLogger.Log(
                    $"CreateBend: deleted {deleted} existing coupling(s) before optimizing (Ignore existing bends is off).");
                // Deletion can remove elements that were in the selection, so ids whose element no
                // longer exists (GetElement returns null) are dropped before optimizing.
                selectionIds = elementIds
                    .Where(id => document.GetElement(id) is not null)
                    .ToList();
            }

            result = ExecuteWithOptions(uiDocument, document, maxLengthFeet, minGapFeet, alignCouplings, colorBends, selectionIds);
        } catch {
            group.RollBack();
            throw;
        }

        // Assimilate merges the group's inner transactions into a single undo entry named
        // "Optimize Run".
        group.Assimilate();
        // The elapsed time is read after assimilation, so it includes committing the group.
        result.ProcessingTime = stopwatch.Elapsed;
        using Integration.UI.OptimizeRunSummaryForm summary = new(result, settings.OptimizeRunDebugLogEnabled, () => BendIdSettingsCommand.Run(uiApplication, false));
        summary.ShowDialog();
        return Result.Succeeded;
    }

    private static void LogOptimizationSettings(BendIdSettings settings) {
        // Numbers use invariant culture with up to four decimals, so 1.23456 logs as "1.2346" and
        // 2 logs as "2" regardless of the user's locale.
        static string Num(double value) => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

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

    /// <summary>
    /// Without debug export, only a plain dialog with the summary is shown.
    /// </summary>
    private static void ShowSummary(string summary, bool offerDebugExport) {
        if (!offerDebugExport) {
            TaskDialog.Show("Optimize Run", summary);
            return;
        }

        TaskDialog dialog = new("Optimize Run") {
            MainContent = summary,
            CommonButtons = TaskDialogCommonButtons.Close,
            DefaultButton = TaskDialogResult.Close,
            AllowCancellation = true
        };
        // 1001 is the numeric value of the first command link id, which is why the result is
        // compared as an int below.
        dialog.AddCommandLink((TaskDialogCommandLinkId)1001, "Export Debug - Save the optimization debug log to the Desktop.");
        TaskDialogResult result = dialog.Show();
        // Close, Escape or any other result leaves without exporting.
        if ((int)result != 1001) {
            return;
        }

        // The file name carries a local timestamp to the second, so repeated exports normally
        // create separate files on the Desktop.
        string path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            $"alleBex-OptimizeRun-Debug_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        // TryExport reports success as a bool, and the user sees either the saved path or a
        // failure message.
        TaskDialog.Show("Optimize Run", DiagnosticsLogger.TryExport(path)
            ? $"Debug log saved to:\n{path}"
            : "The debug log could not be exported.");
    }
}
