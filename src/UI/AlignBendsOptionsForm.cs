/*
 * A modal dialog for Align Bends: the overall length that no bend may exceed (feet-inches text,
 * 10' by default) and whether bends are lengthened up to it instead of having their couplings
 * aligned. OK is accepted only when the length parses to more than zero.
 */
using System.Drawing;
using System.Windows.Forms;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.UI;

internal sealed class AlignBendsOptionsForm : Form
{
    private readonly TextBox _lengthTextBox;
    private readonly CheckBox _maximizeCheckBox;

    /// <summary>
    /// Set only when OK passes the check, so after a cancel they keep zero and false.
    /// </summary>
    public double OverallLengthFeet { get; private set; }
    public bool MaximizeLength { get; private set; }

    public AlignBendsOptionsForm()
    {
        Text = "Align Bends";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 150);

        Label lengthLabel = new() { Left = 16, Top = 18, Width = 180, Height = 20, Text = "Overall length" };
        _lengthTextBox = new TextBox
        {
            Left = 200,
            Top = 16,
            Width = 204,
            Text = LengthText.FormatFeetAsFeetInches(BendIdSettings.DefaultMaxLengthFeet, 64)
        };
        _maximizeCheckBox = new CheckBox { Left = 16, Top = 52, Width = 388, Text = "Maximize bend lengths up to the overall length" };

        Button cancelButton = new() { Text = "Cancel", Left = 236, Top = 104, Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
        Button okButton = new() { Text = "OK", Left = 324, Top = 104, Width = 80, Height = 30 };
        // A failed parse or a length of zero or less keeps the dialog open with the text
        // untouched.
        okButton.Click += (_, _) =>
        {
            if (!LengthText.TryParseFeetInchesToFeet(_lengthTextBox.Text, out double feet) || feet <= 0)
            {
                MessageBox.Show("Enter an overall length such as 10' or 9' 6\".", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            OverallLengthFeet = feet;
            MaximizeLength = _maximizeCheckBox.Checked;
            DialogResult = DialogResult.OK;
            Close();
        };
        // Enter runs the same check as clicking OK, and Esc cancels.
        AcceptButton = okButton;
        CancelButton = cancelButton;

        Controls.Add(lengthLabel);
        Controls.Add(_lengthTextBox);
        Controls.Add(_maximizeCheckBox);
        Controls.Add(cancelButton);
        Controls.Add(okButton);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
    }
}
