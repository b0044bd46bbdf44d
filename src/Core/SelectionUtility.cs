/*
 * Clears the current selection of a UI document; it does nothing for a null document or an empty
 * selection.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace alleBex.BendId.Integration.Core;

internal static class SelectionUtility
{
    public static void ClearSelection(UIDocument uiDocument)
    {
        if (uiDocument == null)
        {
            return;
        }

        if (uiDocument.Selection.GetElementIds().Count == 0)
        {
            return;
        }

        uiDocument.Selection.SetElementIds(new List<ElementId>());
    }
}
