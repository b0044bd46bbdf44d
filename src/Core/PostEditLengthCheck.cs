/*
 * Runs a length check on connected conduit runs after an edit. It drops seed ids that are invalid
 * or whose elements no longer exist, then walks connectors breadth-first through conduit and
 * conduit fitting elements. It splits the reached elements into groups with BendGroupService and
 * computes a stock length for each group from its overall length plus any elongation. Each group
 * is sorted as below, at or over the maximum length, and one transaction then colors the active
 * view and writes length and elongation parameters. The result is an elongation notice, or null.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core;

internal static class PostEditLengthCheck
{
    private static readonly System.Drawing.Color DefaultBelowMaxColor = System.Drawing.Color.FromArgb(255, 255, 0);
    private static readonly System.Drawing.Color DefaultFullLengthColor = System.Drawing.Color.FromArgb(0, 200, 0);
    private static readonly System.Drawing.Color DefaultExceedingMaxColor = System.Drawing.Color.FromArgb(255, 0, 0);

    /// <summary>
    /// True when either merge-straight coloring or elongation is on, since ApplyToGroups does the
    /// coloring and elongation writing and nothing else.
    /// </summary>
    public static bool ShouldRun(BendIdSettings settings)
    {
        return settings.MergeStraightLengthCheckEnabled || ElongationService.IsEnabled(settings);
    }

    /// <summary>
    /// Keeps only groups that contain at least one live seed, so groups reached only through
    /// connections are left out; ApplyToReachable keeps them.
    /// </summary>
    public static string ApplyToSeeds(
        Document document,
        IEnumerable<ElementId> seedElementIds,
        BendIdSettings settings)
    {
        List<ElementId> seeds = LiveSeeds(document, seedElementIds);
        if (seeds.Count == 0)
        {
            // Nothing is opened or changed when no seed still resolves to an element.
            return null;
        }

        // The expanded set contains every live seed even if it is not a conduit or fitting,
        // because the walk records each dequeued id before checking its category.
        IReadOnlyCollection<ElementId> expandedIds = ExpandConnectedSupportedElements(document, seeds);
        List<IReadOnlyCollection<ElementId>> groups = CollectGroups(document, expandedIds, settings)
            .Where(group => group.Any(id => seeds.Contains(id)))
            .ToList();

        return ApplyToGroups(document, groups, settings);
    }

    public static string ApplyToReachable(
        Document document,
        IEnumerable<ElementId> seedElementIds,
        BendIdSettings settings)
    {
        List<ElementId> seeds = LiveSeeds(document, seedElementIds);
        if (seeds.Count == 0)
        {
            return null;
        }

        IReadOnlyCollection<ElementId> expandedIds = ExpandConnectedSupportedElements(document, seeds);
        return ApplyToGroups(document, CollectGroups(document, expandedIds, settings).ToList(), settings);
    }

    private static List<ElementId> LiveSeeds(Document document, IEnumerable<ElementId> seedElementIds)
    {
        // A null sequence gives an empty list; invalid ids, ids of deleted elements and repeats
        // are dropped.
        return seedElementIds != null
            ? seedElementIds
                .Where(id => id != null && id != ElementId.InvalidElementId && document.GetElement(id) != null)
                .Distinct()
                .ToList()
            : new List<ElementId>();
    }

    private static IEnumerable<IReadOnlyCollection<ElementId>> CollectGroups(
        Document document,
        IReadOnlyCollection<ElementId> expandedIds,
        BendIdSettings settings)
    {
        // Connected groups are always returned; straight-only groups are added only when straights
        // coloring is enabled. The result is a lazy sequence, so callers enumerate it once.
        BendGroupResult bendGroups = new BendGroupService().Build(document, expandedIds);
        IEnumerable<IReadOnlyCollection<ElementId>> connectedGroups = bendGroups.Groups
            .Select(group => group.ElementIds);
        if (!settings.ColorByLengthCheckStraightsEnabled)
        {
            return connectedGroups;
        }

        // Straight-only groups contribute as length-evaluation groups.
        return connectedGroups.Concat(bendGroups.StraightOnlyGroups.Select(group => group.ElementIds));
    }

    public static string ApplyToGroups(
        Document document,
        IReadOnlyList<IReadOnlyCollection<ElementId>> groups,
        BendIdSettings settings)
    {
        View activeView = document.ActiveView;
        if (activeView == null || groups.Count == 0)
        {
            return null;
        }

        bool mergeColoring = settings.MergeStraightLengthCheckEnabled;
        bool elongationEnabled = ElongationService.IsEnabled(settings);
        double maxLengthFeet = settings.EffectiveMaxLengthFeet;
        // A negative tolerance is treated as zero, so the full-length band never reaches past the
        // maximum.
        double tolerance = Math.Max(0, settings.LengthCheckFullToleranceFeet);
        // Both thresholds are rounded to 3 decimals, the same as each stock length, so values
        // within a thousandth of a foot compare as equal. Example: max 20, tolerance 0.5 gives 20
        // and 19.5; a stock of 19.7 is full, 20.0004 rounds to 20.000 and is still full, 20.0006
        // rounds to 20.001 and exceeds, and 19.4 is below.
        double overLimit = Math.Round(maxLengthFeet, 3, MidpointRounding.AwayFromZero);
        double fullOrWithin = Math.Round(maxLengthFeet - tolerance, 3, MidpointRounding.AwayFromZero);

        BendLengthService calculator = new();
        HashSet<ElementId> belowIds = new();
        HashSet<ElementId> fullIds = new();
        HashSet<ElementId> exceedingIds = new();
        List<(IReadOnlyCollection<ElementId> Ids, double StockLengthFeet)> groupLengths = new();
        List<(IReadOnlyCollection<ElementId> Ids, double ElongationInches)> groupElongations = new();

        foreach (IReadOnlyCollection<ElementId> group in groups)
        {
            double overall = calculator.CalculateOverallLengthFeet(document, group);
            // When elongation is off, a zero elongation is passed on for the stock length and is
            // never written.
            double elongation = elongationEnabled
                ? ElongationService.CalculateGroupElongationInches(document, group, settings)
                : 0d;
            double stock = ElongationService.ToStockLengthFeet(overall, elongation);
            groupLengths.Add((group, stock));
            groupElongations.Add((group, elongation));

            double rounded = Math.Round(stock, 3, MidpointRounding.AwayFromZero);
            // Each group goes into exactly one set, but an id that belongs to more than one group
            // can end up in more than one set.
            HashSet<ElementId> target = rounded > overLimit ? exceedingIds :
                rounded >= fullOrWithin ? fullIds : belowIds;
            foreach (ElementId id in group)
            {
                target.Add(id);
            }
        }

        BendColoringService coloring = new();
        using Transaction transaction = new(document, "Color Lengths");
        transaction.Start();

        // With only elongation enabled, the groups are still sorted, but no colors are applied.
        if (mergeColoring && belowIds.Count > 0)
        {
            coloring.ApplyColorToView(activeView, belowIds,
                ToRevitColor(BendIdSettings.ParseStoredColor(settings.BelowMaxColor, DefaultBelowMaxColor)));
        }

        if (mergeColoring && fullIds.Count > 0)
        {
            coloring.ApplyColorToView(activeView, fullIds,
                ToRevitColor(BendIdSettings.ParseStoredColor(settings.FullLengthColor, DefaultFullLengthColor)));
        }

        if (mergeColoring && exceedingIds.Count > 0)
        {
            coloring.ApplyColorToView(activeView, exceedingIds,
                ToRevitColor(BendIdSettings.ParseStoredColor(settings.ExceedingMaxColor, DefaultExceedingMaxColor)));
        }

        // Length writing depends only on its own setting and a non-blank parameter name, not on
        // coloring.
        if (settings.WriteLengthEnabled && !string.IsNullOrWhiteSpace(settings.WriteLengthParameterName))
        {
            WriteLengthToElements(document, groupLengths, settings.WriteLengthParameterName);
        }

        string elongationNotice = null;
        if (elongationEnabled)
        {
            var writeResult = ElongationService.WriteElongationToElements(
                document, groupElongations, settings.ElongationParameterName);
            elongationNotice = ElongationService.BuildSkippedNotice(writeResult, settings.ElongationParameterName);
        }

        transaction.Commit();
        return elongationNotice;
    }

    /// <summary>
    /// Parameter.Set needs an open transaction, which ApplyToGroups supplies. Elements that are
    /// missing, lack the parameter, or have it read-only are skipped. Double parameters get the raw
    /// feet value. String parameters get up to three decimals plus a foot mark, so 20.1234 becomes
    /// "20.123'" and 19.5 becomes "19.5'". Other storage types are left unchanged.
    /// </summary>
    internal static void WriteLengthToElements(
        Document document,
        IReadOnlyList<(IReadOnlyCollection<ElementId> Ids, double Feet)> groupLengths,
        string parameterName)
    {
        foreach ((IReadOnlyCollection<ElementId> ids, double lengthFeet) in groupLengths)
        {
            string formatted = lengthFeet.ToString("0.###", CultureInfo.InvariantCulture) + "'";
            foreach (ElementId id in ids)
            {
                Parameter parameter = document.GetElement(id)?.LookupParameter(parameterName);
                if (parameter == null || parameter.IsReadOnly)
                {
                    continue;
                }

                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        parameter.Set(lengthFeet);
                        break;
                    case StorageType.String:
                        parameter.Set(formatted);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Alpha is dropped because the Revit color takes only red, green and blue.
    /// </summary>
    private static Autodesk.Revit.DB.Color ToRevitColor(System.Drawing.Color color)
    {
        return new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
    }

    /// <summary>
    /// Breadth-first walk. The visited set both stops cycles and is the result, so unsupported or
    /// deleted seeds are included but their connectors are not followed.
    /// </summary>
    private static IReadOnlyCollection<ElementId> ExpandConnectedSupportedElements(Document document, IEnumerable<ElementId> seedIds)
    {
        Queue<ElementId> queue = new(seedIds.Where(id => id != null && id != ElementId.InvalidElementId));
        HashSet<ElementId> visited = new();

        while (queue.Count > 0)
        {
            ElementId elementId = queue.Dequeue();
            // A neighbor can be queued more than once before it is dequeued; this check skips the
            // repeats.
            if (!visited.Add(elementId))
            {
                continue;
            }

            Element element = document.GetElement(elementId);
            if (!IsSupportedElement(element))
            {
                continue;
            }

            foreach (ElementId neighborId in GetConnectedSupportedNeighborIds(element))
            {
                if (!visited.Contains(neighborId))
                {
                    queue.Enqueue(neighborId);
                }
            }
        }

        return visited;
    }

    /// <summary>
    /// Lazy iterator over connector peers. It skips unconnected connectors, the element itself and
    /// owners of other categories. The same neighbor may be yielded several times, and the caller's
    /// visited set removes the duplicates.
    /// </summary>
    private static IEnumerable<ElementId> GetConnectedSupportedNeighborIds(Element element)
    {
        var connectors = ConnectorUtility.GetConnectors(element);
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

            foreach (Connector other in connector.AllRefs)
            {
                Element owner = other.Owner;
                if (owner == null || owner.Id == element.Id || !IsSupportedElement(owner))
                {
                    continue;
                }

                yield return owner.Id;
            }
        }
    }

    /// <summary>
    /// Null-safe: a null element or an element without a category counts as unsupported.
    /// </summary>
    private static bool IsSupportedElement(Element element)
    {
        return element?.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit
            || element?.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting;
    }
}
