using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core;

internal sealed class BendColoringService
{
    private Document? _solidFillDocument;
    private ElementId _solidFillPatternId = ElementId.InvalidElementId;

    /// <summary>
    /// Colors each assignment's elements in the view with a rotating palette color, or with the
    /// over-length color when any of the assignment's elements is in <paramref name="overLengthElementIds"/>.
    /// </summary>
    public int ApplyToView(
        View view,
        IReadOnlyList<BendColorAssignment> assignments,
        IReadOnlyCollection<ElementId>? overLengthElementIds = null)
    {
        if (view is null || assignments is null || assignments.Count == 0)
        {
            return 0;
        }

        var solidFillPatternId = GetSolidFillPatternId(view.Document);
        int coloredCount = 0;

        foreach (var assignment in assignments)
        {
            var color = overLengthElementIds is not null && assignment.ElementIds.Any(id => overLengthElementIds.Contains(id))
                ? OverLengthColor
                : Palette[Math.Abs(assignment.SequenceNumber - 1) % Palette.Length];

            foreach (var elementId in assignment.ElementIds)
            {
                var element = view.Document.GetElement(elementId);
                if (element is null)
                {
                    continue;
                }

                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                overrides.SetCutLineColor(color);
                if (solidFillPatternId != ElementId.InvalidElementId)
                {
                    overrides.SetSurfaceForegroundPatternId(solidFillPatternId);
                    overrides.SetSurfaceForegroundPatternColor(color);
                    overrides.SetCutForegroundPatternId(solidFillPatternId);
                    overrides.SetCutForegroundPatternColor(color);
                }

                view.SetElementOverrides(elementId, overrides);
                coloredCount++;
            }
        }

        return coloredCount;
    }

    /// <summary>
    /// Clears color overrides on the conduit and conduit-fitting elements of the view. Only elements
    /// whose current override carries a color are reset to a default OverrideGraphicSettings.
    /// </summary>
    public int ClearColorsInView(View view)
    {
        if (view is null)
        {
            return 0;
        }

        var categories = new HashSet<int>
        {
            (int)BuiltInCategory.OST_Conduit,
            (int)BuiltInCategory.OST_ConduitFitting
        };

        int clearedCount = 0;
        var elements = new FilteredElementCollector(view.Document, view.Id)
            .WhereElementIsNotElementType()
            .Where(element => element.Category is not null && categories.Contains((int)element.Category.Id.Value));
        var defaultOverrides = new OverrideGraphicSettings();
        foreach (var element in elements)
        {
            if (element is null) continue;

            var existing = view.GetElementOverrides(element.Id);
            if (!HasColorOverride(existing))
            {
                continue;
            }

            view.SetElementOverrides(element.Id, defaultOverrides);
            clearedCount++;
        }

        return clearedCount;
    }

    /// <summary>
    /// Clears color overrides only on the supplied element IDs. Only writes when the element currently
    /// carries a color override.
    /// </summary>
    public int ClearColorsForElements(View view, IEnumerable<ElementId>? elementIds)
    {
        if (view is null || elementIds is null)
        {
            return 0;
        }

        var defaultOverrides = new OverrideGraphicSettings();
        int clearedCount = 0;
        foreach (var elementId in elementIds.Distinct())
        {
            if (elementId is null || elementId == ElementId.InvalidElementId)
            {
                continue;
            }

            if (view.Document.GetElement(elementId) is null)
            {
                continue;
            }

            var existing = view.GetElementOverrides(elementId);
            if (!HasColorOverride(existing))
            {
                continue;
            }

            view.SetElementOverrides(elementId, defaultOverrides);
            clearedCount++;
        }

        return clearedCount;
    }

    /// <summary>
    /// True when the supplied overrides carry any color assignment we want to strip on clear. Used to
    /// gate the per-element SetElementOverrides call so unmutated elements don't trigger writes.
    /// </summary>
    private static bool HasColorOverride(OverrideGraphicSettings? overrides)
    {
        if (overrides is null)
        {
            return false;
        }

        return overrides.ProjectionLineColor.IsValid
            || overrides.CutLineColor.IsValid
            || overrides.SurfaceForegroundPatternColor.IsValid
            || overrides.CutForegroundPatternColor.IsValid;
    }

    /// <summary>
    /// Paints a single uniform color on a set of element ids in a view (projection lines, cut lines,
    /// and solid-fill foreground patterns when a solid fill pattern exists).
    /// </summary>
    public int ApplyColorToView(View view, IReadOnlyCollection<ElementId>? elementIds, Color color)
    {
        if (view is null || elementIds is null || elementIds.Count == 0)
        {
            return 0;
        }

        var solidFillPatternId = GetSolidFillPatternId(view.Document);
        var overrides = new OverrideGraphicSettings();
        overrides.SetProjectionLineColor(color);
        overrides.SetCutLineColor(color);
        if (solidFillPatternId != ElementId.InvalidElementId)
        {
            overrides.SetSurfaceForegroundPatternId(solidFillPatternId);
            overrides.SetSurfaceForegroundPatternColor(color);
            overrides.SetCutForegroundPatternId(solidFillPatternId);
            overrides.SetCutForegroundPatternColor(color);
        }

        int coloredCount = 0;
        foreach (var elementId in elementIds)
        {
            if (view.Document.GetElement(elementId) is null)
            {
                continue;
            }

            view.SetElementOverrides(elementId, overrides);
            coloredCount++;
        }

        return coloredCount;
    }

    private ElementId GetSolidFillPatternId(Document document)
    {
        if (!ReferenceEquals(_solidFillDocument, document))
        {
            _solidFillDocument = document;
            _solidFillPatternId = new FilteredElementCollector(document)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(element => element.GetFillPattern().IsSolidFill)
                ?.Id ?? ElementId.InvalidElementId;
        }

        return _solidFillPatternId;
    }

    // Red marks runs that exceed the maximum length; the palette rotates through the other runs.
    private static readonly Color OverLengthColor = new(255, 0, 0);
    public static readonly Color CompliantColor = new(0, 168, 168);
    private static readonly Color[] Palette =
    {
        new(0xFF, 0xD7, 0x00),  // Gold         #FFD700
        new(0x1E, 0x90, 0xFF),  // Dodger blue  #1E90FF
        new(0x32, 0xCD, 0x32),  // Lime green   #32CD32
        new(0xFF, 0x8C, 0x00),  // Dark orange  #FF8C00
        new(0x94, 0x00, 0xD3)   // Violet       #9400D3
    };
}
