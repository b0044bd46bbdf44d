/*
 * A modal dialog for Adjust Length. It shows the given lines about the selected bends or straights,
 * takes either a target overall length or a relative change (both in feet-inches text, the change
 * may be negative), and offers the two adjustment methods whose texts the caller supplies. OK is
 * accepted only when the entered length parses.
 */
using System.Drawing;
using System.Windows.Forms;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.UI;

internal sealed class AdjustBendLengthOptionsForm : Form
{
    /// <summary>
    /// Only the choices read back in Accept are kept as fields; the target-length and equal-method
    /// radios stay local, since each is checked exactly when its partner in the same panel is not.
    /// </summary>
    private readonly RadioButton _relativeRadioButton;
    private readonly TextBox _lengthTextBox;
    private readonly RadioButton _oneEndRadioButton;

    public bool UseRelativeAdjustment { get; private set; }
    public double TargetLengthFeet { get; private set; }
    public double RelativeAdjustmentFeet { get; private set; }
    public bool UseOneEndMethod { get; private set; }

    public AdjustBendLengthOptionsForm(IReadOnlyList<string> infoLines, string equalMethodText, string oneEndMethodText)
    {
        Text = "Adjust Length";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;

        // A running vertical offset: each info line takes 22 pixels, and every control below is
        // placed from it, so the dialog grows with the lines. With three lines, top is 78, the
        // buttons sit at 214 and the client height is 258.
        int top = 12;
        foreach (string line in infoLines)
        {
            Controls.Add(new Label { Left = 16, Top = top, Width = 480, Height = 20, Text = line });
            top += 22;
        }

        RadioButton targetRadioButton = new() { Left = 16, Top = top + 8, Width = 200, Text = "Target overall length", Checked = true };
        _relativeRadioButton = new RadioButton { Left = 16, Top = top + 34, Width = 200, Text = "Change length by (+/-)" };
        _lengthTextBox = new TextBox { Left = 230, Top = top + 20, Width = 140, Text = "10'" };
        // The two mode radios get their own panel so they exclude each other without unchecking a
        // method radio; the text box stays on the form, just right of the panel's 228-pixel width.
        Panel modePanel = new() { Left = 0, Top = 0, Width = 228, Height = top + 64 };
        modePanel.Controls.Add(targetRadioButton);
        modePanel.Controls.Add(_relativeRadioButton);

        RadioButton equalRadioButton = new() { Left = 16, Top = 8, Width = 480, Text = equalMethodText, Checked = true };
        _oneEndRadioButton = new RadioButton { Left = 16, Top = 34, Width = 480, Text = oneEndMethodText };
        // Starts where the mode panel ends; the radio tops inside it are relative to the panel.
        Panel methodPanel = new() { Left = 0, Top = top + 64, Width = 512, Height = 66 };
        methodPanel.Controls.Add(equalRadioButton);
        methodPanel.Controls.Add(_oneEndRadioButton);

        Button cancelButton = new() { Text = "Cancel", Left = 328, Top = top + 136, Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
        Button okButton = new() { Text = "OK", Left = 416, Top = top + 136, Width = 80, Height = 30 };
        // OK has no DialogResult of its own, so a click does not close the dialog; Accept closes
        // it only after the text parses, while Cancel closes at once.
        okButton.Click += (_, _) => Accept();
        AcceptButton = okButton;
        CancelButton = cancelButton;

        Controls.Add(_lengthTextBox);
        Controls.Add(cancelButton);
        Controls.Add(okButton);
        Controls.Add(modePanel);
        Controls.Add(methodPanel);
        ClientSize = new Size(512, top + 180);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    private void Accept()
    {
        bool relative = _relativeRadioButton.Checked;
        string text = _lengthTextBox.Text.Trim();
        // The sign is read before it is stripped, and only in relative mode, so the parser always
        // sees an unsigned length. TrimStart removes every leading sign character, so "--2'" still
        // counts as negative.
        bool negative = relative && text.StartsWith("-", StringComparison.Ordinal);
        if (relative)
        {
            text = text.TrimStart('+', '-').Trim();
        }

        // Zero is rejected for a target length but accepted as a relative change.
        if (!LengthText.TryParseFeetInchesToFeet(text, out double feet) || (!relative && feet <= 0))
        {
            MessageBox.Show("Enter a length such as 10' 6\" or 126\".", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseRelativeAdjustment = relative;
        // The value for the mode not chosen is set to zero.
        TargetLengthFeet = relative ? 0 : feet;
        RelativeAdjustmentFeet = relative ? (negative ? -feet : feet) : 0;
        UseOneEndMethod = _oneEndRadioButton.Checked;
        DialogResult = DialogResult.OK;
        Close();
    }
}
