using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.UI;
using System.Collections.Generic;
using System.Linq;

namespace alleBex.BendId.Integration.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal sealed class SnoopElementCommand : IExternalCommand
    {
        private const string CommandName = "Snoop Element";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Run(commandData.Application);
        }

        internal static Result Run(UIApplication uiApplication)
        {
            UIDocument uiDocument = uiApplication.ActiveUIDocument;
            Document document = uiDocument?.Document;

            if (document == null || uiDocument == null)
            {
                TaskDialog.Show(CommandName, "Open a Revit project document before running this command.");
                return Result.Failed;
            }

            Element element = ResolveElement(uiDocument, document);

            if (element == null)
            {
                return Result.Cancelled;
            }

            using (SnoopElementForm form = new SnoopElementForm(element))
            {
                form.ShowDialog();
                return Result.Succeeded;
            }
        }

        private static Element ResolveElement(UIDocument uiDocument, Document document)
        {
            List<ElementId> selectedIds = uiDocument.Selection
                .GetElementIds()
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .ToList();

            if (selectedIds.Count == 1)
            {
                Element selected = document.GetElement(selectedIds[0]);

                if (selected != null)
                {
                    return selected;
                }
            }

            try
            {
                Reference reference = uiDocument.Selection.PickObject(ObjectType.Element, "Select one element to snoop.");
                return reference == null ? null : document.GetElement(reference.ElementId);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }
    }
}
