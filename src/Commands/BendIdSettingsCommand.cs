using System.Windows.Forms;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration.Commands;

/// <summary>
/// Opens the bend id settings of the active document in NativeBendSettingsForm and, when the user
/// applies them, saves them back through BendIdSettingsStorage.
/// </summary>
internal static class BendIdSettingsCommand
{
    public static Result Run(UIApplication uiApplication, bool selectIdSettingsTab = false, bool activateConductorDetection = false)
    {
        var document = uiApplication?.ActiveUIDocument?.Document;
        if (document is null)
        {
            return Result.Failed;
        }

        BendIdSettings settings = BendIdSettingsStorage.Load(document);
        IReadOnlyList<string> allParameters = ParameterNamesCache.GetAllParameterNames(document);
        using var form = new NativeBendSettingsForm(settings, allParameters, ParameterNamesCache.GetTextParameterNames(document), allParameters);
        if (selectIdSettingsTab)
        {
            form.SelectIdSettingsTab();
        }

        if (form.ShowDialog() != DialogResult.OK)
        {
            return Result.Cancelled;
        }

        BendIdSettingsStorage.Save(document, settings);
        return Result.Succeeded;
    }
}
