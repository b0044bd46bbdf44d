/*
 * A fixed dialog that shows a Revit element's id in a read-only, borderless text box so the id can
 * be copied. Rows stack downward through _nextRowTop, and the Close button position and client
 * height are computed from it after all rows are added.
 */
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;

namespace alleBex.BendId.Integration.UI;

internal sealed class SnoopElementForm : System.Windows.Forms.Form
{
    /// <summary>
    /// The top of the next caption/value row. Each AddRow call advances it by 28 px.
    /// </summary>
    private int _nextRowTop = 48;

    public SnoopElementForm(Element element)
    {
        Text = "Snoop Element";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;

        var titleColor = System.Drawing.Color.FromArgb(0, 84, 158);
        Controls.Add(new Label { Left = 16, Top = 16, Width = 420, Height = 20, Text = "Selected element", ForeColor = titleColor });

        AddRow("Element Id:", element.Id.Value.ToString(CultureInfo.InvariantCulture));

        var closeButton = new Button { Text = "Close", Left = 346, Top = _nextRowTop + 12, Width = 90, Height = 30, DialogResult = DialogResult.OK };
        Controls.Add(closeButton);
        AcceptButton = closeButton;
        CancelButton = closeButton;
        // With a single row, _nextRowTop is 76, so the Close button sits at 88 and the client area
        // is 132 px tall.
        ClientSize = new System.Drawing.Size(452, _nextRowTop + 56);
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    private void AddRow(string caption, string value)
    {
        Controls.Add(new Label { Left = 16, Top = _nextRowTop + 3, Width = 130, Height = 20, Text = caption });
        Controls.Add(new TextBox { Left = 150, Top = _nextRowTop, Width = 286, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = System.Drawing.SystemColors.Control, Text = value });
        _nextRowTop += 28;
    }
}
