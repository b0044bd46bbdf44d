/*
 * Colors conduit and fitting groups in the active view by comparing each group's stock length with
 * the configured maximum length. It can also write those lengths and elongations to parameters.
 * Settings are loaded first. The command takes the selected conduits, or every conduit and fitting
 * in the view when none are selected, and BendGroupService groups them. Each group's overall
 * length plus elongation gives a stock length, which is rounded and sorted into one of three
 * buckets: below, full or exceeding. One transaction then clears old colors, paints the buckets
 * and does any parameter writes before the closing notices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class CheckBendLengthsCommand : IExternalCommand
{
    /// <summary>
    /// Fallback colors (yellow, green, red), used when the stored setting cannot be parsed by
    /// ParseStoredColor.
    /// </summary>
    private static readonly System.Drawing.Color DefaultBelowMaxColor = System.Drawing.Color.FromArgb(255, 255, 0);
    private static readonly System.Drawing.Color DefaultFullLengthColor = System.Drawing.Color.FromArgb(0, 200, 0);
    private static readonly System.Drawing.Color DefaultExceedingMaxColor = System.Drawing.Color.FromArgb(255, 0, 0);

    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        return Run(commandData.Application);
    }

    internal static Result Run(UIApplication uiApplication)
    {
        UIDocument? uiDocument = uiApplication.ActiveUIDocument;
        Document? document = uiDocument?.Document;
        View? activeView = document?.ActiveView;

        if (uiDocument == null || document == null || activeView == null)
        {
            TaskDialog.Show("Color by Length", "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        BendIdSettings settings = BendIdSettingsStorage.Load(document);

        double maxLengthFeet = settings.EffectiveMaxLengthFeet;
        // A negative tolerance is clamped to zero, so the full band then shrinks to lengths that
        // round to exactly the maximum.
        double tolerance = Math.Max(0, settings.LengthCheckFullToleranceFeet);

        IReadOnlyCollection<ElementId> selected = CollectSelectedConduitElements(uiDocument, document);
        // Selection wins over the view. Only selected conduits and fittings count, so a selection
        // holding only other categories falls back to the whole view.
        bool useSelection = selected.Count > 0;
        IReadOnlyCollection<ElementId> sourceElements = useSelection
            ? selected
            : CollectCurrentViewSelection(document);

        if (sourceElements.Count == 0)
        {
            TaskDialog.Show("Color by Length", "No conduit or conduit fitting elements were found in the current view.");
            return Result.Succeeded;
        }

        BendGroupService grouper = new();
        BendGroupResult groupResult = grouper.Build(document, sourceElements);

        // Both limits are rounded to thousandths, as each group's length is below. With a max of
        // 10 ft and tolerance 0.5, roundedMax is 10.000 and roundedFullMin is 9.500.
        double roundedMax = RoundToThousandth(maxLengthFeet);
        double roundedFullMin = RoundToThousandth(maxLengthFeet - tolerance);

        BendLengthService lengthService = new();
        bool elongationEnabled = ElongationService.IsEnabled(settings);

        HashSet<ElementId> belowIds = [];
        HashSet<ElementId> fullIds = [];
        HashSet<ElementId> exceedingIds = [];

        // Targets are gathered while looping and written only later, inside the transaction, after
        // coloring.
        List<(IReadOnlyCollection<ElementId> ElementIds, double LengthFeet)> writeTargets = [];
        List<(IReadOnlyCollection<ElementId> ElementIds, double ElongationInches)> elongationWriteTargets = [];
        // Straight-only groups are measured and colored only when the straights setting is on;
        // otherwise just bend groups are used.
        List<BendGroup> lengthGroups = settings.ColorByLengthCheckStraightsEnabled
            ? groupResult.Groups.Concat(groupResult.StraightOnlyGroups).ToList()
            : groupResult.Groups.ToList();

        foreach (BendGroup group in lengthGroups)
        {
            double overallFeet = lengthService.CalculateOverallLengthFeet(document, group.ElementIds);
            double elongationInches = elongationEnabled
                ? ElongationService.CalculateGroupElongationInches(document, group.ElementIds, settings)
                : 0;
            // The elongation is 0 when elongation is disabled, so the stock length comes from the
            // overall length alone.
            double stockFeet = ElongationService.ToStockLengthFeet(overallFeet, elongationInches);
            writeTargets.Add((group.ElementIds, stockFeet));
            elongationWriteTargets.Add((group.ElementIds, elongationInches));

            // Comparing rounded values keeps float noise from changing a bucket. For example,
            // 10.0004 rounds to 10.000, which is not above 10.000, so it falls in full rather than
            // exceeding; 9.4996 rounds to 9.500 and is also full.
            double rounded = RoundToThousandth(stockFeet);

            HashSet<ElementId> bucket;
            if (rounded > roundedMax)
            {
                bucket = exceedingIds;
            }
            else if (rounded >= roundedFullMin)
            {
                bucket = fullIds;
            }
            else
            {
                bucket = belowIds;
            }

            foreach (ElementId elementId in group.ElementIds)
            {
                bucket.Add(elementId);
            }
        }

        System.Drawing.Color belowColor = BendIdSettings.ParseStoredColor(settings.BelowMaxColor, DefaultBelowMaxColor);
        System.Drawing.Color fullColor = BendIdSettings.ParseStoredColor(settings.FullLengthColor, DefaultFullLengthColor);
        System.Drawing.Color excColor = BendIdSettings.ParseStoredColor(settings.ExceedingMaxColor, DefaultExceedingMaxColor);

        BendColoringService coloringService = new();

        using Transaction transaction = new(document, "Color by Length");
        transaction.Start();

        // Clearing matches the source scope. In selection mode only the chosen elements lose their
        // colors, so colors elsewhere in the view are kept.
        if (useSelection)
        {
            coloringService.ClearColorsForElements(activeView, sourceElements);
        }
        else
        {
            coloringService.ClearColorsInView(activeView);
        }

        // Empty buckets are skipped so no color call is made with no elements.
        if (belowIds.Count > 0)
        {
            coloringService.ApplyColorToView(activeView, belowIds, ToRevitColor(belowColor));
        }

        if (fullIds.Count > 0)
        {
            coloringService.ApplyColorToView(activeView, fullIds, ToRevitColor(fullColor));
        }

        if (exceedingIds.Count > 0)
        {
            coloringService.ApplyColorToView(activeView, exceedingIds, ToRevitColor(excColor));
        }

        // Lengths are written only when the option is on and a non-blank parameter name is set.
        if (settings.WriteLengthEnabled && !string.IsNullOrWhiteSpace(settings.WriteLengthParameterName))
        {
            PostEditLengthCheck.WriteLengthToElements(
                document,
                writeTargets,
                settings.WriteLengthParameterName);
        }

        string? elongationNotice = null;
        if (elongationEnabled)
        {
            // The integer returned by the write is passed to BuildSkippedNotice. A non-null notice
            // is shown after commit.
            int elongationResult = ElongationService.WriteElongationToElements(
                document,
                elongationWriteTargets,
                settings.ElongationParameterName);
            elongationNotice = ElongationService.BuildSkippedNotice(
                elongationResult,
                settings.ElongationParameterName);
        }

        transaction.Commit();

        // The no-groups message takes precedence over the elongation notice. The transaction has
        // already committed, so the earlier clearing stays.
        if (lengthGroups.Count == 0)
        {
            TaskDialog.Show("Color by Length", "No valid bend groups were found from the selected elements.");
        }
        else if (elongationNotice != null)
        {
            TaskDialog.Show("Color by Length", elongationNotice);
        }

        return Result.Succeeded;
    }

    /// <summary>
    /// Keeps only valid selected ids whose element belongs to the conduit or conduit fitting
    /// category. Ids of deleted or categoryless elements drop out because their category id is
    /// null.
    /// </summary>
    private static IReadOnlyCollection<ElementId> CollectSelectedConduitElements(
        UIDocument uiDocument,
        Document document)
    {
        ICollection<ElementId> selectedIds = uiDocument.Selection.GetElementIds();
        return selectedIds
            .Where(id => id != null && id != ElementId.InvalidElementId)
            .Where(id =>
            {
                Element? element = document.GetElement(id);
                long? categoryId = element?.Category?.Id.Value;
                return categoryId == (long)BuiltInCategory.OST_Conduit ||
                       categoryId == (long)BuiltInCategory.OST_ConduitFitting;
            })
            .ToList();
    }

    /// <summary>
    /// Collects non-type conduit and fitting instances visible to the active view's collector.
    /// </summary>
    private static IReadOnlyCollection<ElementId> CollectCurrentViewSelection(Document document)
    {
        View activeView = document.ActiveView;
        FilteredElementCollector collector = new(document, activeView.Id);

        ElementMulticategoryFilter categoryFilter = new(
        [
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting
        ]);

        return [.. collector
            .WherePasses(categoryFilter)
            .WhereElementIsNotElementType()
            .ToElementIds()];
    }

    /// <summary>
    /// The alpha channel is dropped because the Revit color takes only red, green and blue.
    /// </summary>
    private static Autodesk.Revit.DB.Color ToRevitColor(System.Drawing.Color color)
    {
        return new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
    }

    /// <summary>
    /// Midpoints round away from zero rather than to the nearest even digit, which is the default
    /// of Math.Round.
    /// </summary>
    private static double RoundToThousandth(double value)
    {
        return Math.Round(value, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Lists names of parameters stored as doubles whose data type is the Length spec, sampled from
    /// conduit and fitting instances.
    /// </summary>
    internal static IReadOnlyList<string> CollectLengthParameterNames(Document document)
    {
        return CollectParameterNames(
            document,
            parameter => parameter.StorageType == StorageType.Double && IsLengthParameter(parameter));
    }

    private static bool IsLengthParameter(Parameter parameter)
    {
        // Any exception while reading the data type is treated as "not a length", so one odd
        // definition cannot stop the scan.
        try
        {
            return parameter.Definition?.GetDataType() == SpecTypeId.Length;
        }
        catch
        {
            return false;
        }
    }

    private static IReadOnlyList<string> CollectParameterNames(
        Document document,
        Func<Parameter, bool> include)
    {
        // The case-insensitive sorted set merges names that differ only in case (the first one
        // seen is kept) and returns them in alphabetical order.
        SortedSet<string> names = new(StringComparer.OrdinalIgnoreCase);

        BuiltInCategory[] categories =
        [
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting
        ];

        foreach (BuiltInCategory category in categories)
        {
            // Only the first 20 instances per category are inspected, so a parameter present only
            // on later elements is not listed.
            IEnumerable<Element> sampled = new FilteredElementCollector(document)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .Take(20);

            foreach (Element element in sampled)
            {
                foreach (Parameter parameter in element.Parameters)
                {
                    if (!include(parameter))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(parameter.Definition?.Name))
                    {
                        names.Add(parameter.Definition.Name);
                    }
                }
            }
        }

        return names.ToArray();
    }
}
