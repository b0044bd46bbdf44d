/*
 * A modal dialog that lets the user pick one of the offered BendIdSelectionMethod values from a
 * drop-down list and exposes the choice through SelectedMethod once Continue is pressed. The list
 * holds display strings, and the choice is mapped back to the enum by its text, so
 * GetSelectionMethodDisplayText and ParseSelectionMethod must stay in step. The settings button
 * runs the supplied callback without closing the dialog.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.UI;

internal sealed class SelectionMethodPromptForm : Form
{
    private readonly ComboBox _methodComboBox;

    /// <summary>
    /// Set only in the Continue click handler. After Cancel it keeps the enum's default value.
    /// </summary>
    public BendIdSelectionMethod SelectedMethod { get; private set; }

    public SelectionMethodPromptForm(
        string title,
        IReadOnlyList<BendIdSelectionMethod> methods,
        BendIdSelectionMethod initialMethod,
        Action openSettings,
        string settingsToolTip)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 168);

        // Placed from the initial 420 px client width, 8 px in from the right edge, and
        // right-anchored after that.
        var settingsButton = new Button
        {
            Width = 28,
            Height = 28,
            Top = 8,
            Left = ClientSize.Width - 28 - 8,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat
        };
        settingsButton.FlatAppearance.BorderSize = 0;

        var settingsImage = TryLoadIconImage("Settings_20x20.png");
        if (settingsImage is not null)
        {
            settingsButton.Image = settingsImage;
            settingsButton.ImageAlign = ContentAlignment.MiddleCenter;
            Disposed += delegate { settingsImage.Dispose(); };
        }
        else
        {
            settingsButton.Text = "⚙";
        }

        new ToolTip().SetToolTip(settingsButton, settingsToolTip);
        settingsButton.Click += (_, _) => openSettings();

        var methodLabel = new Label
        {
            Left = 16,
            Top = 44,
            Width = 388,
            Height = 18,
            Text = "Selection method"
        };

        _methodComboBox = new ComboBox
        {
            Left = 16,
            Top = 68,
            Width = 388,
            DropDownStyle = ComboBoxStyle.DropDownList
        };

        // The drop-down lists the entries in the same order as methods.
        foreach (var method in methods)
        {
            _methodComboBox.Items.Add(GetSelectionMethodDisplayText(method));
        }

        // Falls back to the first entry when the initial method is not among those offered.
        // methods must be non-empty, since the fallback reads Items[0].
        var initialText = GetSelectionMethodDisplayText(initialMethod);
        _methodComboBox.SelectedItem = _methodComboBox.Items.Contains(initialText)
            ? initialText
            : _methodComboBox.Items[0];

        var cancelButton = new Button
        {
            Text = "Cancel",
            Left = 228,
            Width = 80,
            Top = 124,
            Height = 30,
            DialogResult = DialogResult.Cancel
        };

        var okButton = new Button
        {
            Text = "Continue",
            Left = 316,
            Width = 88,
            Top = 124,
            Height = 30,
            DialogResult = DialogResult.OK,
            BackColor = Color.FromArgb(37, 99, 235),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };

        okButton.FlatAppearance.BorderSize = 0;
        // The combo holds strings, so the choice is parsed back to the enum here. The DropDownList
        // style keeps the text to one of the listed entries.
        okButton.Click += (_, _) => SelectedMethod = ParseSelectionMethod(_methodComboBox.SelectedItem?.ToString());
        AcceptButton = okButton;
        CancelButton = cancelButton;

        Controls.Add(settingsButton);
        Controls.Add(methodLabel);
        Controls.Add(_methodComboBox);
        Controls.Add(cancelButton);
        Controls.Add(okButton);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    private static Image? TryLoadIconImage(string fileName)
    {
        try
        {
            string? assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                return null;
            }
            string iconPath = Path.Combine(assemblyDirectory, "Resources", fileName);
            return File.Exists(iconPath) ? Image.FromFile(iconPath) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Any value outside the four known cases is shown as "Window selection".
    /// </summary>
    private static string GetSelectionMethodDisplayText(BendIdSelectionMethod method)
        => method switch
        {
            BendIdSelectionMethod.WindowSelection => "Window selection",
            BendIdSelectionMethod.TraverseRuns => "Traverse runs",
            BendIdSelectionMethod.SingleSelect => "Single select",
            BendIdSelectionMethod.CurrentView => "Current view",
            _ => "Window selection"
        };

    /// <summary>
    /// The inverse of GetSelectionMethodDisplayText. Null or unrecognised text yields
    /// WindowSelection.
    /// </summary>
    private static BendIdSelectionMethod ParseSelectionMethod(string? displayText)
        => displayText switch
        {
            "Traverse runs" => BendIdSelectionMethod.TraverseRuns,
            "Single select" => BendIdSelectionMethod.SingleSelect,
            "Current view" => BendIdSelectionMethod.CurrentView,
            _ => BendIdSelectionMethod.WindowSelection
        };
}
