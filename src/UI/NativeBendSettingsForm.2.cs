#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.UI
{
    internal sealed class NativeBendSettingsForm : Form
    {
        private static readonly Color DefaultBelowMaxColor = Color.FromArgb(0xFF, 0xFF, 0x00);
        private static readonly Color DefaultFullLengthColor = Color.FromArgb(0x00, 0xC8, 0x00);
        private static readonly Color DefaultExceedingMaxColor = Color.FromArgb(0xFF, 0x00, 0x00);

        private readonly BendIdSettings _settings;
        private readonly TextBox _optimizeMaxLengthTextBox;
        private readonly TextBox _optimizeMinGapTextBox;
        private readonly CheckBox _optimizeAlignCouplingsCheckBox;
        private readonly CheckBox _optimizeColorBendsCheckBox;
        private readonly CheckBox _ignoreExistingBendsCheckBox;
        private readonly CheckBox _optimizeDebugLogCheckBox;
        private readonly TextBox _toleranceTextBox;
        private readonly Button _belowMaxColorButton;
        private readonly Button _fullLengthColorButton;
        private readonly Button _exceedingMaxColorButton;
        private readonly CheckBox _writeLengthCheckBox;
        private readonly ComboBox _writeLengthParameterComboBox;
        private readonly CheckBox _checkStraightsCheckBox;
        private readonly CheckBox _mergeLengthCheckCheckBox;
        private readonly TabControl _tabControl;
        private readonly TabPage _idSettingsTabPage;
        private readonly ComboBox _idTargetParameterComboBox;
        private readonly ComboBox _idRunIdParameterComboBox;
        private readonly ComboBox _idPrefixComboBox;
        private readonly ComboBox _idSuffixComboBox;
        private readonly CheckBox _idEnableColoringCheckBox;
        private readonly CheckBox _idOverwriteExistingCheckBox;
        private readonly Label _idResultingIdValueLabel;

        // The elongation tab is hidden; its controls are still built and their values saved.
        private const bool ShowElongationTab = false;

        private readonly TabPage _elongationTabPage;
        private readonly CheckBox _elongationEnabledCheckBox;
        private readonly ComboBox _elongationParameterComboBox;
        private readonly RadioButton _elongationCalculatedRadioButton;
        private readonly RadioButton _elongationFixedValueRadioButton;
        private readonly TextBox _elongationFixedValueTextBox;
        private readonly TextBox _elongationA0TextBox;
        private readonly TextBox _elongationA1TextBox;
        private readonly TextBox _elongationB0TextBox;
        private readonly TextBox _elongationB1TextBox;
        private readonly TextBox _elongationEmtFactorTextBox;
        private readonly TextBox _elongationImcFactorTextBox;
        private readonly TextBox _elongationRmcFactorTextBox;
        private readonly TextBox _elongationSizeFactorTextBox;
        private readonly TextBox _elongationMachineFactorTextBox;
        private readonly TextBox _elongationRoundingTextBox;

        private readonly ToolTip _toolTip;

        public NativeBendSettingsForm(
            BendIdSettings settings,
            IReadOnlyList<string> lengthParameters = null,
            IReadOnlyList<string> textParameters = null,
            IReadOnlyList<string> allParameters = null)
        {
            _settings = settings;
            Text = "Native Bend Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(584, 640);

            var generalControls = new List<Control>();
            _toolTip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 400, ReshowDelay = 200 };
            var toolTip = _toolTip;

            generalControls.AddRange(CreateSectionHeader(12, "Optimize Run"));
            double maxLengthFeet = settings.EffectiveMaxLengthFeet;
            var maxLengthLabel = CreateRowLabel(38, "Material Stock Length");
            generalControls.Add(maxLengthLabel);
            _optimizeMaxLengthTextBox = new TextBox
            {
                Left = 296,
                Top = 36,
                Width = 248,
                Text = LengthText.FormatFeetAsFeetInches(maxLengthFeet, 64)
            };
            generalControls.Add(_optimizeMaxLengthTextBox);

            var toleranceLabel = CreateRowLabel(72, "Tolerance");
            generalControls.Add(toleranceLabel);
            _toleranceTextBox = new TextBox
            {
                Left = 296,
                Top = 70,
                Width = 248,
                Text = LengthText.FormatFeetAsFractionalInches(Math.Max(0d, settings.LengthCheckFullToleranceFeet), 64)
            };
            generalControls.Add(_toleranceTextBox);

            double minGap = settings.OptimizeRunMinCouplingGapFeet > 0d
                ? settings.OptimizeRunMinCouplingGapFeet
                : 1d;
            var minGapLabel = CreateRowLabel(106, "Min Distance Between Couplings");
            generalControls.Add(minGapLabel);
            _optimizeMinGapTextBox = new TextBox
            {
                Left = 296,
                Top = 104,
                Width = 248,
                Text = LengthText.FormatFeetAsFeetInches(minGap, 64)
            };
            generalControls.Add(_optimizeMinGapTextBox);

            _writeLengthCheckBox = new CheckBox
            {
                Left = 16,
                Top = 138,
                Width = 276,
                Height = 26,
                Text = "Write Overall Bend Length to Parameter",
                Checked = settings.WriteLengthEnabled,
                AutoSize = false
            };
            _writeLengthParameterComboBox = new ComboBox
            {
                Left = 296,
                Top = 138,
                Width = 248,
                DropDownStyle = ComboBoxStyle.DropDown,
                Enabled = settings.WriteLengthEnabled,
                Text = settings.WriteLengthParameterName ?? string.Empty
            };
            foreach (string argument in lengthParameters ?? Array.Empty<string>()) _writeLengthParameterComboBox.Items.Add(argument);
            _writeLengthCheckBox.CheckedChanged += delegate { _writeLengthParameterComboBox.Enabled = _writeLengthCheckBox.Checked; };
            generalControls.Add(_writeLengthCheckBox);
            generalControls.Add(_writeLengthParameterComboBox);

            _optimizeAlignCouplingsCheckBox = CreateCheckBox(172, "Align couplings when optimizing", settings.OptimizeRunAlignCouplingsEnabled);
            generalControls.Add(_optimizeAlignCouplingsCheckBox);

            _optimizeColorBendsCheckBox = CreateCheckBox(200, "Color bends after optimization", settings.OptimizeRunColorBendsEnabled);
            generalControls.Add(_optimizeColorBendsCheckBox);

            _ignoreExistingBendsCheckBox = CreateCheckBox(228, "Ignore existing bends", settings.OptimizeRunIgnoreExistingBendsEnabled);
            generalControls.Add(_ignoreExistingBendsCheckBox);

            generalControls.AddRange(CreateSectionHeader(266, "Optimization QAQC"));

            int[] swatchLeft = { 16, 198, 380 };
            string[] swatchLabels = { "Below Stock Length", "Stock Length", "Exceeds Stock Length" };
            Label[] swatchLabelControls = new Label[swatchLabels.Length];
            for (int index = 0; index < swatchLabels.Length; index++)
            {
                swatchLabelControls[index] = new Label
                {
                    Left = swatchLeft[index],
                    Top = 290,
                    Width = 164,
                    Height = 18,
                    Text = swatchLabels[index]
                };
                generalControls.Add(swatchLabelControls[index]);
            }

            _belowMaxColorButton = CreateColorButton(
                left: swatchLeft[0],
                top: 310,
                width: 164,
                color: BendIdSettings.ParseStoredColor(settings.BelowMaxColor, DefaultBelowMaxColor));
            _fullLengthColorButton = CreateColorButton(
                left: swatchLeft[1],
                top: 310,
                width: 164,
                color: BendIdSettings.ParseStoredColor(settings.FullLengthColor, DefaultFullLengthColor));
            _exceedingMaxColorButton = CreateColorButton(
                left: swatchLeft[2],
                top: 310,
                width: 164,
                color: BendIdSettings.ParseStoredColor(settings.ExceedingMaxColor, DefaultExceedingMaxColor));
            generalControls.Add(_belowMaxColorButton);
            generalControls.Add(_fullLengthColorButton);
            generalControls.Add(_exceedingMaxColorButton);

            _checkStraightsCheckBox = CreateCheckBox(346, "Include Straight Lengths in QA/QC", settings.ColorByLengthCheckStraightsEnabled);
            generalControls.Add(_checkStraightsCheckBox);

            _mergeLengthCheckCheckBox = CreateCheckBox(
                374,
                "Enable overall length check during edit",
                settings.MergeStraightLengthCheckEnabled);
            generalControls.Add(_mergeLengthCheckCheckBox);

            generalControls.AddRange(CreateSectionHeader(412, "Advanced"));
            _optimizeDebugLogCheckBox = CreateCheckBox(436, "Enable optimization debug log", settings.OptimizeRunDebugLogEnabled);
            generalControls.Add(_optimizeDebugLogCheckBox);

            toolTip.SetToolTip(maxLengthLabel, "The target overall length. Optimize Run divides runs so no bend exceeds it, and length coloring compares calculated lengths against it.");
            toolTip.SetToolTip(_optimizeMaxLengthTextBox, "The target overall length. Optimize Run divides runs so no bend exceeds it, and length coloring compares calculated lengths against it.");
            toolTip.SetToolTip(toleranceLabel, "Lengths within this distance below Max Length still count as full length when coloring.");
            toolTip.SetToolTip(_toleranceTextBox, "Lengths within this distance below Max Length still count as full length when coloring.");
            toolTip.SetToolTip(minGapLabel, "Defines the minimum distance required between two adjacent couplings.");
            toolTip.SetToolTip(_optimizeMinGapTextBox, "Defines the minimum distance required between two adjacent couplings.");
            toolTip.SetToolTip(_writeLengthCheckBox, "Writes each bend group's calculated overall length to the selected parameter on all elements in the group.\nThe value is updated when bends are created, checked, or modified, keeping it current for use in\nschedules, tags, and exports.");
            toolTip.SetToolTip(_writeLengthParameterComboBox, "The parameter that receives the calculated overall length.");
            toolTip.SetToolTip(_optimizeAlignCouplingsCheckBox, "Coordinate parallel runs so couplings align across the rack; aligned runs may receive bends shorter than Max Length.");
            toolTip.SetToolTip(_optimizeColorBendsCheckBox, "Color each bend created by Optimize Run in the view.");
            toolTip.SetToolTip(_ignoreExistingBendsCheckBox, "Leave bends that already carry a bend id untouched and optimize around them. " +
                "When off, every existing coupling in the selection is deleted first so re-optimizing cannot double up couplings.");

            string[] swatchTips =
            {
                "Color for runs shorter than Max Length (by more than the Tolerance).",
                "Color for runs at Max Length (within the Tolerance).",
                "Color for runs longer than Max Length."
            };
            Button[] swatchButtons = { _belowMaxColorButton, _fullLengthColorButton, _exceedingMaxColorButton };
            for (int index = 0; index < swatchTips.Length; index++)
            {
                toolTip.SetToolTip(swatchLabelControls[index], swatchTips[index]);
                toolTip.SetToolTip(swatchButtons[index], swatchTips[index]);
            }
            toolTip.SetToolTip(_checkStraightsCheckBox, "Includes straight conduit sections between bends in length QA/QC checks and color coding.\nWhen disabled, only bend groups are checked and colored by length.");
            toolTip.SetToolTip(_mergeLengthCheckCheckBox, "After an edit (Adjust Length, Merge, Split, Align), re-check the affected runs, refresh their length colors, and update written lengths.");
            toolTip.SetToolTip(_optimizeDebugLogCheckBox, "Write a detailed Optimize Run diagnostic log for troubleshooting.");

            var elongationControls = new List<Control>();
            _elongationEnabledCheckBox = CreateCheckBox(16, "Account for elongation", settings.ElongationEnabled);
            toolTip.SetToolTip(_elongationEnabledCheckBox, "Audit lengths as stock (purchased) lengths — the modeled length minus the elongation each bend adds — and keep each bend's elongation written to the parameter below.");
            elongationControls.Add(_elongationEnabledCheckBox);
            elongationControls.Add(new Label
            {
                Left = 16,
                Top = 46,
                Width = 528,
                Height = 30,
                Text = "Length audits compare the stock (purchased) length: the modeled length minus the elongation the bends add.",
                ForeColor = SystemColors.GrayText
            });
            var elongationParameterLabel = CreateRowLabel(86, "Elongation Parameter");
            elongationControls.Add(elongationParameterLabel);
            _elongationParameterComboBox = new ComboBox
            {
                Left = 296,
                Top = 84,
                Width = 248,
                DropDownStyle = ComboBoxStyle.DropDown,
                Text = settings.ElongationParameterName ?? string.Empty
            };
            foreach (string argument in lengthParameters ?? Array.Empty<string>()) _elongationParameterComboBox.Items.Add(argument);
            const string elongationParameterTip =
                "Required. Each bend's calculated elongation is written to this parameter (text gets decimal inches; length/number parameters get the value) and kept up to date as bends are edited. A missing parameter is skipped and reported.";
            toolTip.SetToolTip(elongationParameterLabel, elongationParameterTip);
            toolTip.SetToolTip(_elongationParameterComboBox, elongationParameterTip);
            elongationControls.Add(_elongationParameterComboBox);
            elongationControls.Add(new Label
            {
                Left = 296,
                Top = 112,
                Width = 248,
                Height = 30,
                Text = "Required. Receives each bend's elongation in decimal inches.",
                ForeColor = SystemColors.GrayText
            });

            elongationControls.AddRange(CreateSectionHeader(150, "Method"));
            bool fixedValueMethod = settings.ElongationMethod == ElongationMethod.FixedValue;
            _elongationCalculatedRadioButton = new RadioButton
            {
                Left = 16,
                Top = 172,
                Width = 528,
                Height = 24,
                Text = "Calculated from the bend model",
                Checked = !fixedValueMethod
            };
            toolTip.SetToolTip(_elongationCalculatedRadioButton, "Each bend's elongation comes from the size/angle model below, scaled by the calibration factors.");
            elongationControls.Add(_elongationCalculatedRadioButton);
            _elongationFixedValueRadioButton = new RadioButton
            {
                Left = 16,
                Top = 200,
                Width = 264,
                Height = 24,
                Text = "Fixed value per bend",
                Checked = fixedValueMethod
            };
            _elongationFixedValueTextBox = new TextBox
            {
                Left = 296,
                Top = 200,
                Width = 248,
                Text = LengthText.FormatFeetAsFractionalInches(
                    Math.Max(0d, settings.ElongationFixedValueInches) / 12d, 64),
                TextAlign = HorizontalAlignment.Right
            };
            const string fixedValueTip = "Every bend contributes this elongation in inches, regardless of trade size or angle. The model coefficients and calibration factors are not used.";
            toolTip.SetToolTip(_elongationFixedValueRadioButton, fixedValueTip);
            toolTip.SetToolTip(_elongationFixedValueTextBox, fixedValueTip);
            elongationControls.Add(_elongationFixedValueRadioButton);
            elongationControls.Add(_elongationFixedValueTextBox);

            elongationControls.AddRange(CreateSectionHeader(238, "Model Coefficients"));
            elongationControls.Add(new Label
            {
                Left = 16,
                Top = 258,
                Width = 528,
                Height = 18,
                Text = "elongation = (A0 + A1 × size) × x + (B0 + B1 × size) × x²,  where x = angle ÷ 90°",
                ForeColor = SystemColors.GrayText
            });

            // Label beside a right-aligned text box, two inputs per row; both are added to the
            // elongation tab's controls.
            TextBox CreateElongationField(int top, bool rightColumn, string labelText, string valueText, string tip)
            {
                int left = rightColumn ? 296 : 16;
                int boxLeft = rightColumn ? 420 : 140;
                var label = new Label
                {
                    Left = left,
                    Top = top + 2,
                    Width = boxLeft - left - 4,
                    Height = 22,
                    Text = labelText,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                var box = new TextBox
                {
                    Left = boxLeft,
                    Top = top,
                    Width = 124,
                    Text = valueText,
                    TextAlign = HorizontalAlignment.Right
                };
                toolTip.SetToolTip(label, tip);
                toolTip.SetToolTip(box, tip);
                elongationControls.Add(label);
                elongationControls.Add(box);
                return box;
            }

            _elongationA0TextBox = CreateElongationField(282, false, "A0", FormatDouble(settings.ElongationA0),
                "First-order coefficient constant term of the elongation model.");
            _elongationA1TextBox = CreateElongationField(282, true, "A1", FormatDouble(settings.ElongationA1),
                "First-order coefficient per inch of trade size.");
            _elongationB0TextBox = CreateElongationField(314, false, "B0", FormatDouble(settings.ElongationB0),
                "Second-order coefficient constant term of the elongation model.");
            _elongationB1TextBox = CreateElongationField(314, true, "B1", FormatDouble(settings.ElongationB1),
                "Second-order coefficient per inch of trade size.");

            elongationControls.AddRange(CreateSectionHeader(354, "Calibration Factors"));
            _elongationEmtFactorTextBox = CreateElongationField(378, false, "EMT Factor", FormatDouble(settings.ElongationFactorEmt),
                "Family multiplier applied to every bend (type detection is not implemented yet).");
            _elongationImcFactorTextBox = CreateElongationField(378, true, "IMC Factor", FormatDouble(settings.ElongationFactorImc),
                "Reserved until conduit type detection is added; not applied yet.");
            _elongationRmcFactorTextBox = CreateElongationField(410, false, "RMC Factor", FormatDouble(settings.ElongationFactorRmc),
                "Reserved until conduit type detection is added; not applied yet.");
            _elongationSizeFactorTextBox = CreateElongationField(410, true, "Size Factor", FormatDouble(settings.ElongationSizeFactor),
                "Optional size-specific correction multiplier.");
            _elongationMachineFactorTextBox = CreateElongationField(442, false, "Machine Factor", FormatDouble(settings.ElongationMachineFactor),
                "Machine, tooling, or die-specific correction multiplier.");
            _elongationRoundingTextBox = CreateElongationField(442, true, "Rounding",
                LengthText.FormatFeetAsFractionalInches(
                    (settings.ElongationRoundingIncrementInches > 0d ? settings.ElongationRoundingIncrementInches : 0.03125) / 12d, 64),
                "Output rounding increment in inches. Default 1/32\".");
            elongationControls.Add(new Label
            {
                Left = 16,
                Top = 478,
                Width = 528,
                Height = 30,
                Text = "IMC and RMC factors are reserved until conduit type detection is added; every bend currently uses the EMT factor.",
                ForeColor = SystemColors.GrayText
            });

            var elongationModelInputs = new Control[]
            {
                _elongationA0TextBox, _elongationA1TextBox, _elongationB0TextBox, _elongationB1TextBox,
                _elongationEmtFactorTextBox, _elongationImcFactorTextBox, _elongationRmcFactorTextBox,
                _elongationSizeFactorTextBox, _elongationMachineFactorTextBox, _elongationRoundingTextBox
            };
            EventHandler updateElongationEnabled = delegate
            {
                bool enabled = _elongationEnabledCheckBox.Checked;
                _elongationParameterComboBox.Enabled = enabled;
                _elongationCalculatedRadioButton.Enabled = enabled;
                _elongationFixedValueRadioButton.Enabled = enabled;
                _elongationFixedValueTextBox.Enabled = enabled && _elongationFixedValueRadioButton.Checked;
                foreach (Control input in elongationModelInputs)
                    input.Enabled = enabled && _elongationCalculatedRadioButton.Checked;
            };
            _elongationEnabledCheckBox.CheckedChanged += updateElongationEnabled;
            _elongationCalculatedRadioButton.CheckedChanged += updateElongationEnabled;
            _elongationFixedValueRadioButton.CheckedChanged += updateElongationEnabled;
            updateElongationEnabled(this, EventArgs.Empty);

            var idControls = new List<Control>();
            idControls.AddRange(CreateSectionHeader(12, "Bend Id"));

            var targetLabel = CreateRowLabel(38, "Target Parameter");
            idControls.Add(targetLabel);
            _idTargetParameterComboBox = CreateParameterComboBox(296, 36, 248, textParameters ?? Array.Empty<string>());
            if (!string.IsNullOrWhiteSpace(settings.ParameterName))
            {
                _idTargetParameterComboBox.Text = settings.ParameterName.Trim();
            }
            else if (_idTargetParameterComboBox.Items.Contains("Comments"))
            {
                _idTargetParameterComboBox.SelectedItem = "Comments";
            }
            else if (_idTargetParameterComboBox.Items.Count > 0)
            {
                _idTargetParameterComboBox.SelectedIndex = 0;
            }
            toolTip.SetToolTip(targetLabel, "Required. The text parameter that receives each generated bend id.");
            toolTip.SetToolTip(_idTargetParameterComboBox, "Required. The text parameter that receives each generated bend id.");
            idControls.Add(_idTargetParameterComboBox);

            var runIdLabel = CreateRowLabel(70, "Run Id Parameter");
            idControls.Add(runIdLabel);
            _idRunIdParameterComboBox = CreateParameterComboBox(296, 68, 248, allParameters ?? Array.Empty<string>());
            _idRunIdParameterComboBox.Text = string.IsNullOrWhiteSpace(settings.RunIdParameterName)
                ? "eE_ConduitRun_Id"
                : settings.RunIdParameterName.Trim();
            toolTip.SetToolTip(runIdLabel, "The parameter holding each element's run id; used to group and traverse runs.");
            toolTip.SetToolTip(_idRunIdParameterComboBox, "The parameter holding each element's run id; used to group and traverse runs.");
            idControls.Add(_idRunIdParameterComboBox);

            idControls.AddRange(CreateSectionHeader(108, "Id Format"));

            var prefixLabel = CreateRowLabel(134, "Prefix (optional)");
            idControls.Add(prefixLabel);
            _idPrefixComboBox = CreateAffixComboBox(296, 132, 248, allParameters ?? Array.Empty<string>(), settings.Prefix);
            idControls.Add(_idPrefixComboBox);

            var suffixLabel = CreateRowLabel(166, "Suffix (optional)");
            idControls.Add(suffixLabel);
            _idSuffixComboBox = CreateAffixComboBox(296, 164, 248, allParameters ?? Array.Empty<string>(), settings.Suffix);
            idControls.Add(_idSuffixComboBox);

            idControls.Add(new Label
            {
                Left = 16,
                Top = 196,
                Width = 528,
                Height = 16,
                Text = "Use one or more parameters, e.g. <my_param> <your_param>.",
                ForeColor = SystemColors.GrayText
            });

            var resultingIdPanel = new Panel
            {
                Left = 16,
                Top = 220,
                Width = 528,
                Height = 30,
                BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle
            };
            resultingIdPanel.Controls.Add(new Label
            {
                Left = 8,
                Top = 7,
                Width = 84,
                Text = "Resulting ID",
                ForeColor = SystemColors.GrayText
            });
            _idResultingIdValueLabel = new Label
            {
                Left = 96,
                Top = 7,
                Width = 424,
                Font = new Font("Consolas", 9F),
                Text = string.Empty
            };
            resultingIdPanel.Controls.Add(_idResultingIdValueLabel);
            idControls.Add(resultingIdPanel);

            _idPrefixComboBox.TextChanged += delegate { UpdateResultingIdPreview(); };
            _idSuffixComboBox.TextChanged += delegate { UpdateResultingIdPreview(); };

            _idEnableColoringCheckBox = CreateCheckBox(262, "Enable bend coloring", settings.EnableBendColoring);
            toolTip.SetToolTip(_idEnableColoringCheckBox, "When enabled, after the bend labels are applied, the bends will be colored. Use the clear color tool to remove colors.");
            idControls.Add(_idEnableColoringCheckBox);

            _idOverwriteExistingCheckBox = CreateCheckBox(290, "Overwrite existing labels", settings.OverwriteExisting);
            toolTip.SetToolTip(_idOverwriteExistingCheckBox, "When enabled, existing bend IDs will be overwritten with new values. When disabled, elements that already have a bend ID will be skipped.");
            idControls.Add(_idOverwriteExistingCheckBox);

            _tabControl = new TabControl
            {
                Left = 8,
                Top = 8,
                Width = 568,
                Height = 584
            };

            var generalTabPage = new TabPage("General") { UseVisualStyleBackColor = true };
            generalTabPage.Controls.AddRange(generalControls.ToArray());
            _tabControl.TabPages.Add(generalTabPage);

            _idSettingsTabPage = new TabPage("Id Settings") { UseVisualStyleBackColor = true };
            _idSettingsTabPage.Controls.AddRange(idControls.ToArray());
            _tabControl.TabPages.Add(_idSettingsTabPage);
            UpdateResultingIdPreview();

            _elongationTabPage = new TabPage("Elongation") { UseVisualStyleBackColor = true };
            _elongationTabPage.Controls.AddRange(elongationControls.ToArray());
            if (ShowElongationTab)
            {
                _tabControl.TabPages.Add(_elongationTabPage);
            }

            var cancelButton = new Button
            {
                Text = "Cancel",
                Left = 408,
                Width = 80,
                Height = 28,
                Top = 600,
                DialogResult = DialogResult.Cancel
            };

            var applyButton = new Button
            {
                Text = "Apply",
                Left = 496,
                Width = 80,
                Height = 28,
                Top = 600,
                DialogResult = DialogResult.OK
            };
            AcceptButton = applyButton;
            CancelButton = cancelButton;
            applyButton.Click += OnApplyButtonClick;

            Controls.AddRange(new Control[] { _tabControl, cancelButton, applyButton });
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        private static string FormatDouble(double value) =>
            value.ToString("0.######", CultureInfo.InvariantCulture);

        private void OnApplyButtonClick(object sender, EventArgs e)
        {
            if (!LengthText.TryParseFeetInchesToFeet(_optimizeMaxLengthTextBox.Text, out double maxLengthFeet) || maxLengthFeet <= 0d)
            {
                MessageBox.Show(
                    "Optimize Run Max Length must be a positive length. Examples: 10' 0\", 9' 6\" or 10",
                    "Native Bend Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (!LengthText.TryParseFeetInchesToFeet(_optimizeMinGapTextBox.Text, out double minGapFeet) || minGapFeet <= 0d)
            {
                MessageBox.Show(
                    "Min Distance Between Couplings must be a positive length. Examples: 1' 0\", 6\" or 1",
                    "Native Bend Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (!LengthText.TryParseInchesToFeet(_toleranceTextBox.Text, out double toleranceFeet) || toleranceFeet < 0d)
            {
                MessageBox.Show(
                    "Tolerance must be a length in inches. Examples: 1/16\", 0.125\" or 1 1/2\"",
                    "Native Bend Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (toleranceFeet >= maxLengthFeet)
            {
                MessageBox.Show(
                    "Tolerance must be less than the Max Length.",
                    "Native Bend Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (_writeLengthCheckBox.Checked && string.IsNullOrWhiteSpace(_writeLengthParameterComboBox.Text))
            {
                MessageBox.Show(
                    "A parameter name is required when Enable overall length calculation is checked.",
                    "Native Bend Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            double elongationA0 = 0d, elongationA1 = 0d, elongationB0 = 0d, elongationB1 = 0d;
            double elongationEmt = 1d, elongationImc = 1d, elongationRmc = 1d;
            double elongationSize = 1d, elongationMachine = 1d;
            double elongationFixedInches = 0d, elongationRounding = 0.03125d;
            if (_elongationEnabledCheckBox.Checked)
            {
                if (string.IsNullOrWhiteSpace(_elongationParameterComboBox.Text))
                {
                    ShowElongationError("An Elongation Parameter is required when Account for elongation is enabled.");
                    return;
                }

                if (_elongationFixedValueRadioButton.Checked)
                {
                    if (!LengthText.TryParseInchesToFeet(_elongationFixedValueTextBox.Text, out double fixedFeet) || fixedFeet <= 0d)
                    {
                        ShowElongationError("Fixed value must be a positive length in inches. Examples: 1/2\", 0.5\" or 1 1/8\"");
                        return;
                    }
                    elongationFixedInches = fixedFeet * 12d;
                }
                else
                {
                    if (!TryParseElongationNumber(_elongationA0TextBox.Text, out elongationA0)
                        || !TryParseElongationNumber(_elongationA1TextBox.Text, out elongationA1)
                        || !TryParseElongationNumber(_elongationB0TextBox.Text, out elongationB0)
                        || !TryParseElongationNumber(_elongationB1TextBox.Text, out elongationB1))
                    {
                        ShowElongationError("Model coefficients must be decimal numbers, e.g. 0.4716 or -0.31113.");
                        return;
                    }
                    if (!TryParseElongationNumber(_elongationEmtFactorTextBox.Text, out elongationEmt) || elongationEmt <= 0d
                        || !TryParseElongationNumber(_elongationImcFactorTextBox.Text, out elongationImc) || elongationImc <= 0d
                        || !TryParseElongationNumber(_elongationRmcFactorTextBox.Text, out elongationRmc) || elongationRmc <= 0d
                        || !TryParseElongationNumber(_elongationSizeFactorTextBox.Text, out elongationSize) || elongationSize <= 0d
                        || !TryParseElongationNumber(_elongationMachineFactorTextBox.Text, out elongationMachine) || elongationMachine <= 0d)
                    {
                        ShowElongationError("Calibration factors must be positive decimal numbers, e.g. 1.0.");
                        return;
                    }
                    if (!LengthText.TryParseInchesToFeet(_elongationRoundingTextBox.Text, out double roundingFeet) || roundingFeet <= 0d)
                    {
                        ShowElongationError("Rounding must be a positive length in inches. Examples: 1/32\", 1/16\" or 0.03125\"");
                        return;
                    }
                    elongationRounding = roundingFeet * 12d;
                }
            }

            if (string.IsNullOrWhiteSpace(_idTargetParameterComboBox.Text))
            {
                ShowIdSettingsError("Target Parameter is required.");
                return;
            }

            _settings.OptimizeRunMaxLengthFeet = maxLengthFeet;
            _settings.OptimizeRunMinCouplingGapFeet = minGapFeet;
            _settings.OptimizeRunAlignCouplingsEnabled = _optimizeAlignCouplingsCheckBox.Checked;
            _settings.OptimizeRunColorBendsEnabled = _optimizeColorBendsCheckBox.Checked;
            _settings.OptimizeRunIgnoreExistingBendsEnabled = _ignoreExistingBendsCheckBox.Checked;
            _settings.OptimizeRunDebugLogEnabled = _optimizeDebugLogCheckBox.Checked;
            _settings.LengthCheckThresholdFeet = maxLengthFeet;
            _settings.LengthCheckFullToleranceFeet = toleranceFeet;
            _settings.WriteLengthEnabled = _writeLengthCheckBox.Checked;
            _settings.WriteLengthParameterName = _writeLengthParameterComboBox.Text.Trim();
            _settings.BelowMaxColor = BendIdSettings.FormatStoredColor(_belowMaxColorButton.BackColor);
            _settings.FullLengthColor = BendIdSettings.FormatStoredColor(_fullLengthColorButton.BackColor);
            _settings.ExceedingMaxColor = BendIdSettings.FormatStoredColor(_exceedingMaxColorButton.BackColor);
            _settings.ColorByLengthCheckStraightsEnabled = _checkStraightsCheckBox.Checked;
            _settings.MergeStraightLengthCheckEnabled = _mergeLengthCheckCheckBox.Checked;
            _settings.ParameterName = _idTargetParameterComboBox.Text.Trim();
            _settings.RunIdParameterName = string.IsNullOrWhiteSpace(_idRunIdParameterComboBox.Text)
                ? "eE_ConduitRun_Id"
                : _idRunIdParameterComboBox.Text.Trim();
            _settings.Prefix = _idPrefixComboBox.Text.Trim();
            _settings.Suffix = _idSuffixComboBox.Text.Trim();
            _settings.EnableBendColoring = _idEnableColoringCheckBox.Checked;
            _settings.OverwriteExisting = _idOverwriteExistingCheckBox.Checked;

            _settings.ElongationEnabled = _elongationEnabledCheckBox.Checked;
            _settings.ElongationParameterName = _elongationParameterComboBox.Text.Trim();
            if (_elongationEnabledCheckBox.Checked)
            {
                if (_elongationFixedValueRadioButton.Checked)
                {
                    _settings.ElongationMethod = ElongationMethod.FixedValue;
                    _settings.ElongationFixedValueInches = elongationFixedInches;
                }
                else
                {
                    _settings.ElongationMethod = ElongationMethod.Calculated;
                    _settings.ElongationA0 = elongationA0;
                    _settings.ElongationA1 = elongationA1;
                    _settings.ElongationB0 = elongationB0;
                    _settings.ElongationB1 = elongationB1;
                    _settings.ElongationFactorEmt = elongationEmt;
                    _settings.ElongationFactorImc = elongationImc;
                    _settings.ElongationFactorRmc = elongationRmc;
                    _settings.ElongationSizeFactor = elongationSize;
                    _settings.ElongationMachineFactor = elongationMachine;
                    _settings.ElongationRoundingIncrementInches = elongationRounding;
                }
            }
        }

        private void ShowElongationError(string message)
        {
            MessageBox.Show(message, "Native Bend Settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (_tabControl.TabPages.Contains(_elongationTabPage))
                _tabControl.SelectedTab = _elongationTabPage;
            DialogResult = DialogResult.None;
        }

        private void ShowIdSettingsError(string message)
        {
            MessageBox.Show(
                message,
                "Native Bend Settings",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            _tabControl.SelectedTab = _idSettingsTabPage;
            DialogResult = DialogResult.None;
        }

        public void SelectIdSettingsTab()
        {
            _tabControl.SelectedTab = _idSettingsTabPage;
        }

        private void UpdateResultingIdPreview()
        {
            List<string> parts = new List<string>();
            string prefix = _idPrefixComboBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                parts.Add(prefix);
            }

            parts.Add("1");
            string suffix = _idSuffixComboBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                parts.Add(suffix);
            }

            _idResultingIdValueLabel.Text = string.Join("-", parts);
        }

        private static ComboBox CreateParameterComboBox(int left, int top, int width, IReadOnlyList<string> items)
        {
            var comboBox = new ComboBox
            {
                Left = left,
                Top = top,
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDown
            };
            foreach (string item in items)
            {
                comboBox.Items.Add(item);
            }

            return comboBox;
        }

        private static ComboBox CreateAffixComboBox(int left, int top, int width, IReadOnlyList<string> items, string selectedValue)
        {
            var comboBox = new ComboBox
            {
                Left = left,
                Top = top,
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDown
            };
            foreach (string item in items)
            {
                comboBox.Items.Add("<" + item + ">");
            }
            comboBox.TextChanged += (sender, e) =>
            {
                var box = sender as ComboBox;
                if (box == null || !box.Focused)
                {
                    return;
                }
                if (box.Text.Contains("<") && !box.DroppedDown)
                {
                    box.DroppedDown = true;
                }
            };
            comboBox.Text = string.IsNullOrWhiteSpace(selectedValue) ? string.Empty : selectedValue.Trim();
            return comboBox;
        }

        // Invariant-culture parse for the unitless model coefficients and calibration factors.
        private static bool TryParseElongationNumber(string text, out double value) =>
            double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static Label CreateRowLabel(int top, string text)
            => new Label
            {
                Left = 16,
                Top = top,
                Width = 272,
                Height = 22,
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft
            };

        private static CheckBox CreateCheckBox(int top, string text, bool isChecked)
            => new CheckBox
            {
                Left = 16,
                Top = top,
                Width = 528,
                Height = 26,
                Text = text,
                Checked = isChecked,
                AutoSize = false
            };

        private static Control[] CreateSectionHeader(int top, string title)
        {
            var label = new Label
            {
                Left = 16,
                Top = top,
                AutoSize = true,
                Text = title.ToUpperInvariant(),
                ForeColor = SystemColors.GrayText
            };
            int ruleLeft = 16 + label.PreferredWidth + 8;
            var rule = new Panel
            {
                Left = ruleLeft,
                Top = top + 7,
                Width = 544 - ruleLeft,
                Height = 1,
                BackColor = Color.Gainsboro
            };
            return new Control[] { label, rule };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _toolTip?.Dispose();
            base.Dispose(disposing);
        }

        private static Button CreateColorButton(int left, int top, int width, Color color)
        {
            var button = new Button
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 24,
                BackColor = color,
                Text = string.Empty,
                FlatStyle = FlatStyle.Flat
            };
            button.Click += delegate
            {
                using (var dialog = new ColorDialog { Color = button.BackColor, FullOpen = true })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        button.BackColor = dialog.Color;
                    }
                }
            };
            return button;
        }
    }
}
