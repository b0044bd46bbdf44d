using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace alleBex.BendId.Integration.Tests;

/// <summary>Opens the example's sample document as the host would, with the given elements selected.</summary>
internal static class Host
{
    public static UIApplication Open(int runs, out List<ElementId> ids, params string[] windowAnswers)
    {
        TaskDialog.Shown.Clear();
        TaskDialog.Answers.Clear();
        var application = new UIApplication(SampleDocument.Build(runs, out ids));
        application.ActiveUIDocument.Selection.SetElementIds(ids);
        application.ActiveUIDocument.Selection.Picks.AddRange(ids);
        WindowAnswers.Start(windowAnswers);
        return application;
    }

    /// <summary>Empties the bend id of the given elements, as in a document whose bends have no ids yet.</summary>
    public static void ClearBendIds(Document document, IEnumerable<ElementId> ids)
    {
        using var transaction = new Transaction(document, "No ids");
        transaction.Start();
        foreach (var id in ids) document.GetElement(id).LookupParameter("alleBex_CustomId").Set("");
        transaction.Commit();
    }

    public static string Text(this Element element, string name) => element.LookupParameter(name)?.AsString() ?? "";
}
