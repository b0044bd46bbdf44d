/*
 * The Native Bend Tools pane: one button per bend tool. The add-in's start registers it with the
 * host under PaneId, and NativeBendToolsCommand shows or hides it. A click runs its command through
 * BendToolsCommandRunner, so the command reaches the document through an ExternalEvent.
 */
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Commands;
using alleBex.BendId.Integration.Core;
using System.Windows.Forms;

namespace alleBex.BendId.Integration.UI;

internal sealed class BendToolsDockPane : UserControl, IDockablePaneProvider
{
    /// <summary>
    /// BendIdApplication registers the pane under this fixed id. Showing it looks the pane up by
    /// the same value, so changing it breaks the link between the two.
    /// </summary>
    public static readonly DockablePaneId PaneId = new(new Guid("5b0c7d3e-2f4a-4c61-9a8e-1d2b3c4e5f60"));

    /// <summary>
    /// One runner serves every button, so all the tools go through the same path to the document.
    /// </summary>
    private readonly BendToolsCommandRunner _runner = new();

    public BendToolsDockPane()
    {
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
        AddTool(buttons, "Create Bend Id's", CreateBendIdsCommand.Run);
        AddTool(buttons, "View Bends", ViewBendsCommand.Run);
        AddTool(buttons, "Error Check", ErrorCheckCommand.Run);
        AddTool(buttons, "Color by Bend", ColorByBendCommand.Run);
        AddTool(buttons, "Color by Length", CheckBendLengthsCommand.Run);
        AddTool(buttons, "Clear Colors", ClearColorsCommand.Run);
        AddTool(buttons, "Optimize Run", CreateBendCommand.Run);
        AddTool(buttons, "Align Bends", AlignBendsCommand.Run);
        AddTool(buttons, "Adjust Length", AdjustBendLengthCommand.Run);
        AddTool(buttons, "Merge Bends", MergeBendsCommand.Run);
        AddTool(buttons, "Split Bend", SplitBendCommand.Run);
        AddTool(buttons, "Merge Straight", MergeStraightCommand.Run);
        AddTool(buttons, "Delete Couplings", DeleteCouplingsCommand.Run);
        AddTool(buttons, "Clear Bend Id's", ClearBendIdsCommand.Run);
        AddTool(buttons, "Snoop Element", SnoopElementCommand.Run);
        Controls.Add(buttons);
        // Each button takes 32 pixels of height: 28 for the button plus its margins, with 8 more
        // at the end. With the 15 tools above, the pane is 488 pixels tall.
        Size = new System.Drawing.Size(200, 32 * buttons.Controls.Count + 8);
    }

    /// <summary>
    /// The host takes this control itself as the pane's content.
    /// </summary>
    public void SetupDockablePane(DockablePaneProviderData data) => data.FrameworkElement = this;

    private void AddTool(FlowLayoutPanel buttons, string name, Func<UIApplication, Result> command)
    {
        Button button = new() { Text = name, Width = 180, Height = 28 };
        // The click only hands the tool's name and command to the runner and never touches the
        // document itself. The button text can differ from the command class, as with Optimize Run
        // and CreateBendCommand.
        button.Click += (_, _) => _runner.Run(name, command);
        buttons.Controls.Add(button);
    }
}
