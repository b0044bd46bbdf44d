using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace alleBex.BendId.Integration.Selection;

/// <summary>Lets conduits and conduit fittings be picked.</summary>
internal sealed class ConduitAndFittingSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element element)
    {
        long? categoryId = element?.Category?.Id.Value;
        return categoryId == (long)BuiltInCategory.OST_Conduit
            || categoryId == (long)BuiltInCategory.OST_ConduitFitting;
    }

    public bool AllowReference(Reference reference, XYZ position) => false;
}

/// <summary>Lets only conduits be picked.</summary>
internal sealed class ConduitOnlySelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element element) =>
        element?.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit;

    public bool AllowReference(Reference reference, XYZ position) => false;
}

/// <summary>Lets a point on a conduit be picked, near the end that is to move.</summary>
internal sealed class StraightEndSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element element) =>
        element?.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit;

    public bool AllowReference(Reference reference, XYZ position) => true;
}
