/*
 * Splits a selection of conduits and conduit fittings into connected runs by following connector
 * links, then labels each run as a bend group (at least one conduit and one fitting) or a
 * straight-only group (conduits and no fittings). Build first keeps only supported categories and
 * then drops ignored elements and branching fittings, so those elements break chains apart. A
 * second adjacency is built over every supported selected element, ignored ones included. It gives
 * each group a run order, so pieces split off one physical run share an order value and sort next
 * to each other. Components that fit neither rule are dropped without being counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core;

internal sealed class BendGroup
{
    /// <summary>
    /// The ids of one connected component, kept in the order the depth-first walk reached them.
    /// </summary>
    public IReadOnlyCollection<ElementId> ElementIds { get; set; } = Array.Empty<ElementId>();
    /// <summary>
    /// Index of the full-selection component the group belongs to; groups cut from the same run get
    /// equal values.
    /// </summary>
    public int RunOrder { get; set; }
    /// <summary>
    /// Set to true only for bend groups; straight-only groups leave it false.
    /// </summary>
    public bool IsComplete { get; set; }
}

internal sealed class BendGroupResult
{
    public int SelectedElementCount { get; set; }
    public int EligibleElementCount { get; set; }
    /// <summary>
    /// Counts eligible conduit fittings with more than two connectors, which are left out of every
    /// group.
    /// </summary>
    public int IgnoredBranchingFittingCount { get; set; }
    /// <summary>
    /// Always equal to the number of entries in StraightOnlyGroups.
    /// </summary>
    public int IgnoredStraightOnlyGroupCount { get; set; }
    public IReadOnlyList<BendGroup> Groups { get; set; } = Array.Empty<BendGroup>();
    public IReadOnlyList<BendGroup> StraightOnlyGroups { get; set; } = Array.Empty<BendGroup>();
}

internal sealed class BendGroupService
{
    public BendGroupResult Build(Document document, IEnumerable<ElementId>? selectedElementIds)
    {
        // A null selection becomes an empty list, and invalid ids and duplicates are removed, so
        // SelectedElementCount counts distinct valid ids.
        var selectedIds = selectedElementIds?
            .Where(id => id is not null && id != ElementId.InvalidElementId)
            .Distinct()
            .ToList() ?? new List<ElementId>();

        if (selectedIds.Count == 0)
        {
            // StraightOnlyGroups keeps its default empty array in both early returns.
            return new BendGroupResult
            {
                SelectedElementCount = 0,
                EligibleElementCount = 0,
                IgnoredBranchingFittingCount = 0,
                IgnoredStraightOnlyGroupCount = 0,
                Groups = Array.Empty<BendGroup>()
            };
        }

        // Only conduit and conduit-fitting elements continue; ids whose element is missing fail
        // the category test.
        var rawSelected = selectedIds.Where(id => IsSupportedElement(document.GetElement(id))).ToHashSet();
        if (rawSelected.Count == 0)
        {
            return new BendGroupResult
            {
                SelectedElementCount = selectedIds.Count,
                EligibleElementCount = 0,
                IgnoredBranchingFittingCount = 0,
                IgnoredStraightOnlyGroupCount = 0,
                Groups = Array.Empty<BendGroup>()
            };
        }

        var ignoredElementIds = rawSelected.Where(id => IsIgnoredElement(document.GetElement(id))).ToHashSet();
        var eligibleIds = rawSelected.Where(id => !ignoredElementIds.Contains(id)).ToHashSet();
        // Ignored elements never reach this test, so the branching count covers eligible fittings
        // only.
        var branchingFittingIds = eligibleIds.Where(id => IsBranchingFitting(document.GetElement(id))).ToHashSet();

        // This graph keeps ignored elements and branching fittings. Example: for conduit A, tee T
        // and conduit B, grouping later splits the run into {A} and {B}, but here A, T and B form
        // one component, so both groups get the same run order.
        var runOrderAdjacency = BuildAdjacency(document, rawSelected.ToList());
        var runOrderByElementId = BuildRunOrderMap(runOrderAdjacency);

        // Branching fittings are removed here, so a tee ends the chains on each of its sides.
        var groupableIds = new HashSet<ElementId>(eligibleIds.Except(branchingFittingIds));
        var groupableAdjacency = BuildAdjacency(document, groupableIds.ToList());
        var groupedComponents = BuildConnectedComponents(groupableAdjacency)
            .Where(component => component.Count > 0)
            .ToList();

        var bendGroups = new List<BendGroup>();
        var straightOnlyGroups = new List<BendGroup>();

        foreach (var component in groupedComponents)
        {
            // Every groupable id is a key of the run-order map, so the minimum is normally found;
            // DefaultIfEmpty stops Min from throwing on an empty sequence.
            var componentRunOrder = component
                .Where(runOrderByElementId.ContainsKey)
                .Select(id => runOrderByElementId[id])
                .DefaultIfEmpty(int.MaxValue)
                .Min();

            // The bend test runs first, so a component that holds both conduits and fittings is
            // never treated as straight-only.
            if (IsValidBendGroup(document, component))
            {
                bendGroups.Add(new BendGroup
                {
                    ElementIds = component,
                    RunOrder = componentRunOrder,
                    IsComplete = true
                });
                continue;
            }

            if (IsStraightOnlyGroup(document, component))
            {
                straightOnlyGroups.Add(new BendGroup
                {
                    ElementIds = component,
                    RunOrder = componentRunOrder
                });
            }
        }

        // RunOrder sorts first, and the smallest element id value breaks ties, so the output order
        // does not depend on hash-set ordering.
        return new BendGroupResult
        {
            SelectedElementCount = selectedIds.Count,
            EligibleElementCount = eligibleIds.Count,
            IgnoredBranchingFittingCount = branchingFittingIds.Count,
            IgnoredStraightOnlyGroupCount = straightOnlyGroups.Count,
            Groups = bendGroups
                .OrderBy(group => group.RunOrder)
                .ThenBy(group => group.ElementIds.Min(id => id.Value))
                .ToList(),
            StraightOnlyGroups = straightOnlyGroups
                .OrderBy(group => group.RunOrder)
                .ThenBy(group => group.ElementIds.Min(id => id.Value))
                .ToList()
        };
    }

    /// <summary>
    /// Numbers components 0, 1, 2 and so on in the order BuildConnectedComponents returns them,
    /// which is by the smallest id value each component contains.
    /// </summary>
    private static Dictionary<ElementId, int> BuildRunOrderMap(Dictionary<ElementId, HashSet<ElementId>> adjacency)
    {
        var orderMap = new Dictionary<ElementId, int>();
        int nextOrder = 0;

        foreach (var component in BuildConnectedComponents(adjacency).Where(component => component.Count > 0))
        {
            foreach (var id in component)
            {
                orderMap[id] = nextOrder;
            }

            nextOrder++;
        }

        return orderMap;
    }

    private static Dictionary<ElementId, HashSet<ElementId>> BuildAdjacency(Document document, IReadOnlyCollection<ElementId> ids)
    {
        // Every id gets an entry even when it has no neighbours, so isolated elements become
        // single-element components. This also lets the reverse-edge write below index any
        // neighbour, because neighbours are limited to ids.
        var adjacency = ids.ToDictionary(id => id, _ => new HashSet<ElementId>());

        foreach (var elementId in ids)
        {
            var element = document.GetElement(elementId);
            if (element is null)
            {
                continue;
            }

            foreach (var neighborId in GetConnectedNeighborIds(element, ids))
            {
                // Edges are written in both directions, so a link seen from only one side still
                // joins both elements.
                adjacency[elementId].Add(neighborId);
                adjacency[neighborId].Add(elementId);
            }
        }

        return adjacency;
    }

    private static IReadOnlyList<List<ElementId>> BuildConnectedComponents(Dictionary<ElementId, HashSet<ElementId>> adjacency)
    {
        var visited = new HashSet<ElementId>();
        var components = new List<List<ElementId>>();

        // Start ids are visited in ascending id value, which fixes the order of the components.
        foreach (var start in adjacency.Keys.OrderBy(id => id.Value))
        {
            // HashSet.Add returns false for an id that an earlier walk already reached.
            if (!visited.Add(start))
            {
                continue;
            }

            var stack = new Stack<ElementId>();
            stack.Push(start);
            var component = new List<ElementId>();

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                component.Add(current);

                foreach (var neighbor in adjacency[current])
                {
                    // Ids are marked visited when pushed, not when popped, so each id enters the
                    // stack and the component at most once.
                    if (!visited.Add(neighbor))
                    {
                        continue;
                    }

                    stack.Push(neighbor);
                }
            }

            components.Add(component);
        }

        return components;
    }

    /// <summary>
    /// Yields the owners of connectors linked to this element that are in candidateIds; one owner
    /// can be yielded more than once, and the adjacency hash sets absorb the repeats.
    /// </summary>
    private static IEnumerable<ElementId> GetConnectedNeighborIds(Element element, IReadOnlyCollection<ElementId> candidateIds)
    {
        var connectors = GetConnectors(element);
        if (connectors is null)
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
                var owner = other.Owner;
                // Links back to the element itself and links to elements outside the candidate set
                // are skipped.
                if (owner is null || owner.Id == element.Id || !candidateIds.Contains(owner.Id))
                {
                    continue;
                }

                yield return owner.Id;
            }
        }
    }

    private static ConnectorSet? GetConnectors(Element element)
        => ConnectorUtility.GetConnectors(element);

    private static bool IsSupportedElement(Element? element)
    {
        // Category ids are compared as long values; a null element or category gives null, which
        // matches neither category.
        var categoryId = element?.Category?.Id.Value;
        return categoryId == (long)BuiltInCategory.OST_Conduit
            || categoryId == (long)BuiltInCategory.OST_ConduitFitting;
    }

    /// <summary>
    /// Elements that don't participate in the run-bend chain: elements categorized as conduit bends
    /// (unless their sub-category is a stub 90 or angled bend), connectors, and couplings.
    /// </summary>
    private static bool IsIgnoredElement(Element? element)
    {
        if (element is null)
        {
            // A null element is treated as not ignored.
            return false;
        }

        // The sub-category check comes first, so a Stub 90 or Angled Bend stays eligible even if
        // its category value is Conduit Bend. The comparison trims the value and ignores case.
        var subCategory = TryGetParameterString(element, "alleBex_SubCategoryId");
        if (!string.IsNullOrWhiteSpace(subCategory))
        {
            var normalized = subCategory.Trim();
            if (normalized.Equals("Stub 90", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Angled Bend", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        var classification = TryGetParameterString(element, "alleBex_CategoryId");
        if (!string.IsNullOrWhiteSpace(classification)
            && classification.Trim().Equals("Conduit Bend", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Matches "connector" anywhere in the sub-category, in any case.
        if (!string.IsNullOrWhiteSpace(subCategory) && subCategory.Trim().IndexOf("connector", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        // When none of the parameter rules decide, the element is ignored only if it is a
        // coupling; family names are checked as well.
        return ElementClassification.IsCouplingElement(element, matchCouplingInFamilyName: true);
    }

    private static string? TryGetParameterString(Element element, string parameterName)
    {
        if (element is null || string.IsNullOrWhiteSpace(parameterName))
        {
            return null;
        }

        // Any exception from the parameter lookup gives null, so the callers treat the parameter
        // as absent.
        try
        {
            return element.LookupParameter(parameterName)?.AsString();
        }
        catch
        {
            return null;
        }
    }

    private static bool IsBranchingFitting(Element? element)
    {
        // Only conduit fittings can count as branching; conduits always return false.
        if (element?.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
        {
            return false;
        }

        var connectors = GetConnectors(element);
        if (connectors is null)
        {
            return false;
        }

        int connectorCount = 0;
        // The connector set is counted by enumerating it. A tee with three connectors counts as
        // branching, but a two-connector elbow or coupling does not.
        foreach (var _ in connectors)
        {
            connectorCount++;
        }

        return connectorCount > 2;
    }

    private static bool IsValidBendGroup(Document document, IReadOnlyCollection<ElementId> component)
    {
        int eligibleCount = 0;
        int pipeCount = 0;
        int fittingCount = 0;

        foreach (var id in component)
        {
            var element = document.GetElement(id);
            // Ignored elements are tested again here, so only eligible conduits and fittings are
            // counted.
            if (element is null || IsIgnoredElement(element))
            {
                continue;
            }

            if (element.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit)
            {
                pipeCount++;
                eligibleCount++;
            }
            else if (element.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting)
            {
                fittingCount++;
                eligibleCount++;
            }
        }

        // Example: one conduit and one elbow give counts 2, 1 and 1, which is a valid bend group,
        // while two conduits alone fail because fittingCount is 0.
        return eligibleCount >= 2 && pipeCount >= 1 && fittingCount >= 1;
    }

    private static bool IsStraightOnlyGroup(Document document, IReadOnlyCollection<ElementId> component)
    {
        int pipeCount = 0;
        int fittingCount = 0;

        foreach (var id in component)
        {
            var element = document.GetElement(id);
            if (element is null || IsIgnoredElement(element))
            {
                continue;
            }

            if (element.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit)
            {
                pipeCount++;
            }
            else if (element.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting)
            {
                fittingCount++;
            }
        }

        // Branching fittings were removed before the components were built, so any fitting counted
        // here is a non-branching one, and even one of them makes the group a non-straight group.
        return pipeCount >= 1 && fittingCount == 0;
    }
}

/// <summary>
/// What CreateBendCommand carries while claiming picked bend groups: each element's group, and the
/// keys (smallest id value) of the groups already claimed.
/// </summary>
internal struct ClaimedBendGroupState
{
    public Dictionary<ElementId, IReadOnlyCollection<ElementId>> GroupByElement;
    public HashSet<long> ClaimedGroupKeys;
}
