/*
 * Builds a modal settings dialog from a BendIdSettings instance. It has a General page and an Id
 * Settings page, plus an Elongation page whose controls are always built but which is only added
 * as a tab when ShowElongationTab is true. Each control starts from the stored settings, with
 * fallbacks wherever a stored value is missing or not positive. When Apply is clicked, the inputs
 * are checked in a fixed order. The first failure shows a warning, keeps the dialog open by
 * setting DialogResult to None, and may switch to the page at fault. Only after every check passes
 * are the values written back into the same settings object the caller passed in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.UI
{
    /// <summary>
    /// A fixed-size dialog. Its only output is the state of the BendIdSettings object it was given
    /// and the DialogResult left by the Apply or Cancel button. All layout uses absolute pixel
    /// positions: labels sit in a column from x=16 and inputs in a column from x=296 to x=544.
    /// </summary>
    internal sealed class NativeBendSettingsForm : Form
    {
        // Elongation layout constants for the right-hand column of coefficient labels and inputs.
        private const int ElongationLabelRightColumnX = 296;
        private const int ElongationInputRightColumnX = 420;

        // Default QA/QC length colors used when no color is stored.
        private static readonly Color DefaultBelowMaxColor = Color.FromArgb(255, 255, 0);
        private static readonly Color DefaultFullLengthColor = Color.FromArgb(0, 200, 0);
        private static readonly Color DefaultExceedingMaxColor = Color.FromArgb(255, 0, 0);

        // The Elongation tab is hidden; its controls are still built. Set to true to show it.
        private static readonly bool ShowElongationTab = false;

        // Owns the tooltips shown over form controls; disposed with the form.
        private readonly ToolTip _toolTip;

        /// <summary>
        /// The caller's instance is edited in place, and only by OnApplyButtonClick after all
        /// validation passes. A cancelled dialog or a rejected Apply leaves it exactly as it was
        /// passed in.
        /// </summary>
        private readonly BendIdSettings _settings;
        /// <summary>
        /// Holds feet-inches text. On Apply this one value is written to both
        /// OptimizeRunMaxLengthFeet and LengthCheckThresholdFeet, so the optimizer limit and the
        /// QA/QC threshold stay equal.
        /// </summary>
        private readonly TextBox _optimizeMaxLengthTextBox;
        private readonly TextBox _optimizeMinGapTextBox;
        private readonly CheckBox _optimizeAlignCouplingsCheckBox;
        private readonly CheckBox _optimizeColorBendsCheckBox;
        private readonly CheckBox _ignoreExistingBendsCheckBox;
        private readonly CheckBox _optimizeDebugLogCheckBox;
        /// <summary>
        /// Holds the tolerance as inches text. Apply converts it to feet and requires it to be at
        /// least zero and less than the stock length.
        /// </summary>
        private readonly TextBox _toleranceTextBox;
        /// <summary>
        /// The BackColor of each colour button is the only place the chosen colour is kept. Apply
        /// reads it back with FormatStoredColor.
        /// </summary>
        private readonly Button _belowMaxColorButton;
        private readonly Button _fullLengthColorButton;
        private readonly Button _exceedingMaxColorButton;
        private readonly CheckBox _writeLengthCheckBox;
        private readonly ComboBox _writeLengthParameterComboBox;
        private readonly CheckBox _checkStraightsCheckBox;
        private readonly CheckBox _mergeLengthCheckCheckBox;
        /// <summary>
        /// Shared by the error helpers so that a failed check can bring the page at fault to the
        /// front.
        /// </summary>
        private readonly TabControl _tabControl;
        /// <summary>
        /// This page is always added to _tabControl, so ShowIdSettingsError and SelectIdSettingsTab
        /// can always select it.
        /// </summary>
        private readonly TabPage _idSettingsTabPage;
        private readonly ComboBox _idTargetParameterComboBox;
        private readonly ComboBox _idRunIdParameterComboBox;
        private readonly ComboBox _idPrefixComboBox;
        private readonly ComboBox _idSuffixComboBox;
        private readonly CheckBox _idEnableColoringCheckBox;
        private readonly CheckBox _idOverwriteExistingCheckBox;
        /// <summary>
        /// Shows an example ID built by UpdateResultingIdPreview from the current prefix and suffix
        /// text.
        /// </summary>
        private readonly Label _idResultingIdValueLabel;
        /// <summary>
        /// Always created and filled, even when it is not added as a tab. Because of this, Apply
        /// still reads, checks and saves the elongation controls with their initial values.
        /// </summary>
        private readonly TabPage _elongationTabPage;
        private readonly CheckBox _elongationEnabledCheckBox;
        private readonly ComboBox _elongationParameterComboBox;
        /// <summary>
        /// Both radio buttons sit on the same page, so checking one clears the other. The checked
        /// one decides which elongation inputs Apply validates and saves.
        /// </summary>
        private readonly RadioButton _elongationCalculatedRadioButton;
        private readonly RadioButton _elongationFixedValueRadioButton;
        private readonly TextBox _elongationFixedValueTextBox;
        /// <summary>
        /// The coefficient and factor boxes hold invariant-culture numbers written by FormatDouble
        /// and read back by TryParseElongationNumber.
        /// </summary>
        private readonly TextBox _elongationA0TextBox;
        private readonly TextBox _elongationA1TextBox;
        private readonly TextBox _elongationB0TextBox;
        private readonly TextBox _elongationB1TextBox;
        private readonly TextBox _elongationEmtFactorTextBox;
        private readonly TextBox _elongationImcFactorTextBox;
        private readonly TextBox _elongationRmcFactorTextBox;
        private readonly TextBox _elongationSizeFactorTextBox;
        private readonly TextBox _elongationMachineFactorTextBox;
        /// <summary>
        /// Unlike the factor boxes, the rounding box holds fractional-inch length text and is
        /// parsed as inches.
        /// </summary>
        private readonly TextBox _elongationRoundingTextBox;

        /// <summary>
        /// Each parameter list is optional, and a null list gives an empty dropdown.
        /// lengthParameters fills the write-length and elongation dropdowns, textParameters fills
        /// Target Parameter, and allParameters fills Run Id and the prefix/suffix dropdowns.
        /// </summary>
        public NativeBendSettingsForm(
            BendIdSettings settings,
            IReadOnlyList<string>? lengthParameters = null,
            IReadOnlyList<string>? textParameters = null,
            IReadOnlyList<string>? allParameters = null)
        {
            // Kept so that OnApplyButtonClick can write into this same instance later.
            _settings = settings;

            Text = "Native Bend Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // The client area is 584 by 640. The tab control takes 8..592 vertically and the
            // buttons sit at y=600. These are 96-DPI pixels, scaled by the AutoScale settings at
            // the end of the constructor.
            ClientSize = new Size(584, 640);

            // General tab controls.
            var generalControls = new List<Control>();

            // Tooltips, created once up front so every child tab can attach its hints to a
            // row-aligned label/control pair. The tip is set on both halves of each pair so the
            // hint still appears when hovering the column that is not its declared owner.
            _toolTip = new ToolTip
            {
                AutoPopDelay = 15000,
                InitialDelay = 400,
                ReshowDelay = 200
            };

            // CreateSectionHeader returns a heading label and a rule panel, so it is added with
            // AddRange.
            generalControls.AddRange(CreateSectionHeader(12, "Optimize Run"));

            // The displayed value comes from EffectiveMaxLengthFeet. Apply writes the edited value
            // to OptimizeRunMaxLengthFeet and LengthCheckThresholdFeet instead.
            var optimizeRunLengthSettings = settings.EffectiveMaxLengthFeet;
            // Row labels are placed 2 px lower than their input (38 against 36), so the label text
            // lines up with the text box text. The text rows step down by 34 px: 38, 72, 106.
            var optimizeMaxLengthLabel = CreateRowLabel(38, "Material Stock Length");
            generalControls.Add(optimizeMaxLengthLabel);
            _optimizeMaxLengthTextBox = new TextBox
            {
                Left = 296,
                Top = 36,
                Width = 248,
                Text = LengthText.FormatFeetAsFeetInches(optimizeRunLengthSettings, 64)
            };
            generalControls.Add(_optimizeMaxLengthTextBox);

            var toleranceLabel = CreateRowLabel(72, "Tolerance");
            generalControls.Add(toleranceLabel);
            _toleranceTextBox = new TextBox
            {
                Left = 296,
                Top = 70,
                Width = 248,
                Text = LengthText.FormatFeetAsFractionalInches(Math.Max(0, settings.LengthCheckFullToleranceFeet), 64)
            };
            generalControls.Add(_toleranceTextBox);

            // Min distance between couplings defaults to 1 ft when the stored value is not positive.
            var optimizeRunGapSettings = settings.OptimizeRunMinCouplingGapFeet > 0 ? settings.OptimizeRunMinCouplingGapFeet : 1.0;

            var optimizeMinGapLabel = CreateRowLabel(106, "Min Distance Between Couplings");
            generalControls.Add(optimizeMinGapLabel);
            _optimizeMinGapTextBox = new TextBox
            {
                Left = 296,
                Top = 104,
                Width = 248,
                Text = LengthText.FormatFeetAsFeetInches(optimizeRunGapSettings, 64)
            };
            generalControls.Add(_optimizeMinGapTextBox);

            // This checkbox is 276 px wide instead of the full 528 used by CreateCheckBox, because
            // it shares its row with the parameter dropdown at x=296.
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

            // The dropdown starts enabled only when the stored write-length flag is on, so it
            // matches the checkbox before the user changes anything.
            _writeLengthParameterComboBox = new ComboBox
            {
                Left = 296,
                Top = 138,
                Width = 248,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Enabled = settings.WriteLengthEnabled
            };
            // Items are added in the order given. Duplicates in the list become duplicate entries.
            foreach (var parameter in lengthParameters ?? Array.Empty<string>())
            {
                _writeLengthParameterComboBox.Items.Add(parameter);
            }
            _writeLengthParameterComboBox.Text = settings.WriteLengthParameterName ?? string.Empty;

            // Keeps the dropdown usable only while the checkbox is checked. Apply then insists on
            // a parameter name only in that same case.
            _writeLengthCheckBox.CheckedChanged += delegate
            {
                _writeLengthParameterComboBox.Enabled = _writeLengthCheckBox.Checked;
            };

            generalControls.Add(_writeLengthCheckBox);
            generalControls.Add(_writeLengthParameterComboBox);

            // The checkbox rows below step down by 28 px: 172, 200, 228.
            _optimizeAlignCouplingsCheckBox = CreateCheckBox(
                172,
                "Align couplings when optimizing",
                settings.OptimizeRunAlignCouplingsEnabled);
            generalControls.Add(_optimizeAlignCouplingsCheckBox);

            _optimizeColorBendsCheckBox = CreateCheckBox(
                200,
                "Color bends after optimization",
                settings.OptimizeRunColorBendsEnabled);
            generalControls.Add(_optimizeColorBendsCheckBox);

            _ignoreExistingBendsCheckBox = CreateCheckBox(
                228,
                "Ignore existing bends",
                settings.OptimizeRunIgnoreExistingBendsEnabled);
            generalControls.Add(_ignoreExistingBendsCheckBox);

            // Starts the QA/QC colour group: three labels above three matching colour buttons.
            generalControls.AddRange(CreateSectionHeader(266, "Optimization QAQC"));

            // The three columns are 164 px wide with an 18 px gap. 16+164+18 = 198, 198+164+18 =
            // 380, and 380+164 = 544, the shared right edge.
            var belowMaxLabel = new Label
            {
                Left = 16,
                Top = 290,
                Width = 164,
                Height = 18,
                Text = "Below Stock Length"
            };
            generalControls.Add(belowMaxLabel);

            var fullLengthLabel = new Label
            {
                Left = 198,
                Top = 290,
                Width = 164,
                Height = 18,
                Text = "Stock Length"
            };
            generalControls.Add(fullLengthLabel);

            var exceedingMaxLabel = new Label
            {
                Left = 380,
                Top = 290,
                Width = 164,
                Height = 18,
                Text = "Exceeds Stock Length"
            };
            generalControls.Add(exceedingMaxLabel);

            // Each button starts with its stored colour. ParseStoredColor is given the matching
            // Default* colour to use when nothing usable is stored.
            _belowMaxColorButton = CreateColorButton(16, 310, 164, BendIdSettings.ParseStoredColor(settings.BelowMaxColor, DefaultBelowMaxColor));
            _fullLengthColorButton = CreateColorButton(198, 310, 164, BendIdSettings.ParseStoredColor(settings.FullLengthColor, DefaultFullLengthColor));
            _exceedingMaxColorButton = CreateColorButton(380, 310, 164, BendIdSettings.ParseStoredColor(settings.ExceedingMaxColor, DefaultExceedingMaxColor));
            generalControls.Add(_belowMaxColorButton);
            generalControls.Add(_fullLengthColorButton);
            generalControls.Add(_exceedingMaxColorButton);

            _checkStraightsCheckBox = CreateCheckBox(
                346,
                "Include Straight Lengths in QA/QC",
                settings.ColorByLengthCheckStraightsEnabled);
            generalControls.Add(_checkStraightsCheckBox);

            // Controls whether an overall length check runs during edits. It is saved to
            // MergeStraightLengthCheckEnabled.
            _mergeLengthCheckCheckBox = CreateCheckBox(374, "Enable overall length check during edit", settings.MergeStraightLengthCheckEnabled);
            generalControls.Add(_mergeLengthCheckCheckBox);

            generalControls.AddRange(CreateSectionHeader(412, "Advanced"));

            _optimizeDebugLogCheckBox = CreateCheckBox(436, "Enable optimization debug log", settings.OptimizeRunDebugLogEnabled);
            generalControls.Add(_optimizeDebugLogCheckBox);

            // The label and its input get the same text, so the hint appears over either half of
            // the row.
            _toolTip.SetToolTip(optimizeMaxLengthLabel, "The target overall length. Optimize Run divides runs so no bend exceeds it, and length coloring compares calculated lengths against it.");
            _toolTip.SetToolTip(_optimizeMaxLengthTextBox, "The target overall length. Optimize Run divides runs so no bend exceeds it, and length coloring compares calculated lengths against it.");
            _toolTip.SetToolTip(toleranceLabel, "Lengths within this distance below Max Length still count as full length when coloring.");
            _toolTip.SetToolTip(_toleranceTextBox, "Lengths within this distance below Max Length still count as full length when coloring.");
            _toolTip.SetToolTip(optimizeMinGapLabel, "Defines the minimum distance required between two adjacent couplings.");
            _toolTip.SetToolTip(_optimizeMinGapTextBox, "Defines the minimum distance required between two adjacent couplings.");
            _toolTip.SetToolTip(_writeLengthCheckBox, "Writes each bend group's calculated overall length to the selected parameter on all elements in the group.\nThe value is updated when bends are created, checked, or modified, keeping it current for use in\nschedules, tags, and exports.");
            _toolTip.SetToolTip(_writeLengthParameterComboBox, "The parameter that receives the calculated overall length.");
            _toolTip.SetToolTip(_optimizeAlignCouplingsCheckBox, "Coordinate parallel runs so couplings align across the rack; aligned runs may receive bends shorter than Max Length.");
            _toolTip.SetToolTip(_optimizeColorBendsCheckBox, "Color each bend created by Optimize Run in the view.");
            _toolTip.SetToolTip(_ignoreExistingBendsCheckBox, "Leave bends that already carry a bend id untouched and optimize around them. When off, every existing coupling in the selection is deleted first so re-optimizing cannot double up couplings.");
            // The hints, buttons and labels are parallel arrays in the order below, full,
            // exceeding. Index i of each must refer to the same colour band.
            var qaQcColorHints = new[]
            {
                "Color for runs shorter than Max Length (by more than the Tolerance).",
                "Color for runs at Max Length (within the Tolerance).",
                "Color for runs longer than Max Length."
            };
            Button[] qaQcColorButtons = { _belowMaxColorButton, _fullLengthColorButton, _exceedingMaxColorButton };
            Label[] qaQcColorLabels = { belowMaxLabel, fullLengthLabel, exceedingMaxLabel };
            // Assigns each hint to both the label and the button in its column.
            for (var i = 0; i < qaQcColorHints.Length; i++)
            {
                _toolTip.SetToolTip(qaQcColorLabels[i], qaQcColorHints[i]);
                _toolTip.SetToolTip(qaQcColorButtons[i], qaQcColorHints[i]);
            }
            _toolTip.SetToolTip(_checkStraightsCheckBox, "Includes straight conduit sections between bends in length QA/QC checks and color coding.\nWhen disabled, only bend groups are checked and colored by length.");
            _toolTip.SetToolTip(_mergeLengthCheckCheckBox, "After an edit (Adjust Length, Merge, Split, Align), re-check the affected runs, refresh their length colors, and update written lengths.");
            _toolTip.SetToolTip(_optimizeDebugLogCheckBox, "Write a detailed Optimize Run diagnostic log for troubleshooting.");

            // Elongation tab controls.
            var elongationControls = new List<Control>();
            // Collects only the inputs of the calculated model. UpdateElongationWorksheetState
            // enables or disables everything in this list together, while the fixed-value box is
            // handled separately.
            var elongationModelInputs = new List<Control>();

            // A local helper that places one label/input pair in the left or right coefficient
            // column. It sets the tooltip on both halves and adds both to elongationControls,
            // which it captures. It returns the text box so the caller can store it in a field.
            TextBox CreateElongationCoefficientInputs(int top, bool rightColumn, string labelText, string valueText, string tip)
            {
                // The left column puts the label at 16 and the input at 140, and the right column
                // uses 296 and 420. Both columns therefore give the label 120 px: 140-16-4 = 120
                // and 420-296-4 = 120.
                var labelLeft = rightColumn ? ElongationLabelRightColumnX : 16;
                var inputLeft = rightColumn ? ElongationInputRightColumnX : 140;

                var label = new Label
                {
                    Left = labelLeft,
                    Top = top + 2,
                    Width = inputLeft - labelLeft - 4,
                    Height = 22,
                    Text = labelText,
                    TextAlign = ContentAlignment.MiddleLeft
                };

                // A width of 124 ends the right-column input at 420+124 = 544, the common right
                // edge. The left-column input ends at 264.
                var input = new TextBox
                {
                    Left = inputLeft,
                    Top = top,
                    Width = 124,
                    Text = valueText,
                    TextAlign = HorizontalAlignment.Right
                };

                _toolTip.SetToolTip(label, tip);
                _toolTip.SetToolTip(input, tip);
                elongationControls.Add(label);
                elongationControls.Add(input);

                return input;
            }

            // Recomputes which elongation controls are enabled. When the checkbox is off,
            // everything is disabled. When it is on, the method radios and parameter dropdown are
            // enabled, and then only the fixed box or only the model inputs, depending on the
            // checked radio. It reads the fields and the elongationModelInputs list, so it must
            // run only after both are filled.
            void UpdateElongationWorksheetState()
            {
                var enabled = _elongationEnabledCheckBox.Checked;
                _elongationParameterComboBox.Enabled = enabled;
                _elongationCalculatedRadioButton.Enabled = enabled;
                _elongationFixedValueRadioButton.Enabled = enabled;
                // The fixed box is editable only when elongation is on and the fixed method is
                // selected. The model inputs below follow the same rule with the calculated
                // method.
                _elongationFixedValueTextBox.Enabled = enabled && _elongationFixedValueRadioButton.Checked;

                foreach (var input in elongationModelInputs)
                {
                    input.Enabled = enabled && _elongationCalculatedRadioButton.Checked;
                }
            }

            // The elongation controls start again at top 16 because they sit on their own page.
            _elongationEnabledCheckBox = CreateCheckBox(16, "Account for elongation", settings.ElongationEnabled);
            _toolTip.SetToolTip(_elongationEnabledCheckBox, "Audit lengths as stock (purchased) lengths — the modeled length minus the elongation each bend adds — and keep each bend's elongation written to the parameter below.");
            elongationControls.Add(_elongationEnabledCheckBox);

            var elongationDescriptionLabel = new Label
            {
                Left = 16,
                Top = 46,
                Width = 528,
                Height = 30,
                Text = "Length audits compare the stock (purchased) length: the modeled length minus the elongation the bends add.",
                ForeColor = SystemColors.GrayText
            };
            elongationControls.Add(elongationDescriptionLabel);

            var elongationWorksheetLabel = CreateRowLabel(86, "Elongation Parameter");
            elongationControls.Add(elongationWorksheetLabel);
            // Shares the lengthParameters list with the write-length dropdown, since both receive
            // a numeric or length value.
            _elongationParameterComboBox = new ComboBox
            {
                Left = 296,
                Top = 84,
                Width = 248,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            foreach (var parameter in lengthParameters ?? Array.Empty<string>())
            {
                _elongationParameterComboBox.Items.Add(parameter);
            }
            _elongationParameterComboBox.Text = settings.ElongationParameterName ?? string.Empty;
            _toolTip.SetToolTip(elongationWorksheetLabel, "Required. Each bend's calculated elongation is written to this parameter (text gets decimal inches; length/number parameters get the value) and kept up to date as bends are edited. A missing parameter is skipped and reported.");
            _toolTip.SetToolTip(_elongationParameterComboBox, "Required. Each bend's calculated elongation is written to this parameter (text gets decimal inches; length/number parameters get the value) and kept up to date as bends are edited. A missing parameter is skipped and reported.");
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

            // Method: calculated from the model, or a fixed value per bend.
            elongationControls.AddRange(CreateSectionHeader(150, "Method"));
            // Any stored method other than FixedValue starts the dialog with the calculated radio
            // checked.
            var useFixedValue = settings.ElongationMethod == ElongationMethod.FixedValue;
            _elongationCalculatedRadioButton = new RadioButton
            {
                Left = 16,
                Top = 172,
                Width = 528,
                Height = 24,
                Text = "Calculated from the bend model",
                Checked = !useFixedValue
            };
            _toolTip.SetToolTip(_elongationCalculatedRadioButton, "Each bend's elongation comes from the size/angle model below, scaled by the calibration factors.");
            elongationControls.Add(_elongationCalculatedRadioButton);
            _elongationFixedValueRadioButton = new RadioButton
            {
                Left = 16,
                Top = 200,
                Width = 264,
                Height = 24,
                Text = "Fixed value per bend",
                Checked = useFixedValue
            };
            // The stored value is in inches and the formatter takes feet, so it is divided by 12
            // first. For example, a stored 0.5 in becomes 0.041667 ft before it is formatted as
            // fractional inches.
            _elongationFixedValueTextBox = new TextBox
            {
                // Shown as fractional inches; the stored value is in inches.
                Left = 296,
                Top = 200,
                Width = 248,
                Text = LengthText.FormatFeetAsFractionalInches(
                    Math.Max(0, settings.ElongationFixedValueInches) / 12.0, 64),
                TextAlign = HorizontalAlignment.Right
            };
            _toolTip.SetToolTip(_elongationFixedValueRadioButton, "Every bend contributes this elongation in inches, regardless of trade size or angle. The model coefficients and calibration factors are not used.");
            _toolTip.SetToolTip(_elongationFixedValueTextBox, "Every bend contributes this elongation in inches, regardless of trade size or angle. The model coefficients and calibration factors are not used.");
            elongationControls.Add(_elongationFixedValueRadioButton);
            elongationControls.Add(_elongationFixedValueTextBox);

            // The model coefficient rows at 282 and 314 each hold two inputs, one per column.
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
            // Coefficients appear in two columns to keep the tab on one screen.
            _elongationA0TextBox = CreateElongationCoefficientInputs(282, false, "A0", FormatDouble(settings.ElongationA0), "First-order coefficient constant term of the elongation model.");
            _elongationA1TextBox = CreateElongationCoefficientInputs(282, true, "A1", FormatDouble(settings.ElongationA1), "First-order coefficient per inch of trade size.");
            _elongationB0TextBox = CreateElongationCoefficientInputs(314, false, "B0", FormatDouble(settings.ElongationB0), "Second-order coefficient constant term of the elongation model.");
            _elongationB1TextBox = CreateElongationCoefficientInputs(314, true, "B1", FormatDouble(settings.ElongationB1), "Second-order coefficient per inch of trade size.");

            elongationControls.AddRange(CreateSectionHeader(354, "Calibration Factors"));
            _elongationEmtFactorTextBox = CreateElongationCoefficientInputs(378, false, "EMT Factor", FormatDouble(settings.ElongationFactorEmt), "Family multiplier applied to every bend (type detection is not implemented yet).");
            _elongationImcFactorTextBox = CreateElongationCoefficientInputs(378, true, "IMC Factor", FormatDouble(settings.ElongationFactorImc), "Reserved until conduit type detection is added; not applied yet.");
            _elongationRmcFactorTextBox = CreateElongationCoefficientInputs(410, false, "RMC Factor", FormatDouble(settings.ElongationFactorRmc), "Reserved until conduit type detection is added; not applied yet.");
            _elongationSizeFactorTextBox = CreateElongationCoefficientInputs(410, true, "Size Factor", FormatDouble(settings.ElongationSizeFactor), "Optional size-specific correction multiplier.");
            _elongationMachineFactorTextBox = CreateElongationCoefficientInputs(442, false, "Machine Factor", FormatDouble(settings.ElongationMachineFactor), "Machine, tooling, or die-specific correction multiplier.");
            // The rounding increment falls back to 1/32 in when the stored value is zero or
            // negative. That inch value is divided by 12, giving 0.0026042 ft, before it is
            // formatted.
            _elongationRoundingTextBox = CreateElongationCoefficientInputs(442, true, "Rounding", LengthText.FormatFeetAsFractionalInches((settings.ElongationRoundingIncrementInches > 0 ? settings.ElongationRoundingIncrementInches : BendIdSettings.DefaultElongationRoundingIncrementInches) / 12.0, 64), "Output rounding increment in inches. Default 1/32\".");
            elongationControls.Add(new Label
            {
                Left = 16,
                Top = 478,
                Width = 528,
                Height = 30,
                Text = "IMC and RMC factors are reserved until conduit type detection is added; every bend currently uses the EMT factor.",
                ForeColor = SystemColors.GrayText
            });

            // Filled only after every model text box field exists. It must be filled before the
            // first UpdateElongationWorksheetState call below, or those inputs would keep their
            // default enabled state.
            elongationModelInputs.AddRange(new Control[]
            {
                _elongationA0TextBox,
                _elongationA1TextBox,
                _elongationB0TextBox,
                _elongationB1TextBox,
                _elongationEmtFactorTextBox,
                _elongationImcFactorTextBox,
                _elongationRmcFactorTextBox,
                _elongationSizeFactorTextBox,
                _elongationMachineFactorTextBox,
                _elongationRoundingTextBox
            });

            // The checkbox and both radios call the same state update. Switching the method raises
            // CheckedChanged on both radios, and each call gives the same result.
            _elongationEnabledCheckBox.CheckedChanged += delegate { UpdateElongationWorksheetState(); };
            _elongationCalculatedRadioButton.CheckedChanged += delegate { UpdateElongationWorksheetState(); };
            _elongationFixedValueRadioButton.CheckedChanged += delegate { UpdateElongationWorksheetState(); };
            // Sets the initial enabled state from the stored settings before the dialog is shown.
            UpdateElongationWorksheetState();

            var idControls = new List<Control>();
            idControls.AddRange(CreateSectionHeader(12, "Bend Id"));

            var targetParameterLabel = CreateRowLabel(38, "Target Parameter");
            idControls.Add(targetParameterLabel);
            // The Target Parameter list is built from the text parameters only, because the ID is
            // written as text.
            _idTargetParameterComboBox = CreateParameterComboBox(296, 36, 248, textParameters ?? Array.Empty<string>());
            // Picks the initial target in this order: the trimmed stored name, then "Comments" if
            // it is offered, then the first item. With no stored name and an empty list, nothing
            // is selected, and Apply then rejects the dialog with "Target Parameter is required."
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
            _toolTip.SetToolTip(targetParameterLabel, "Required. The text parameter that receives each generated bend id.");
            _toolTip.SetToolTip(_idTargetParameterComboBox, "Required. The text parameter that receives each generated bend id.");
            idControls.Add(_idTargetParameterComboBox);

            var runIdParameterLabel = CreateRowLabel(70, "Run Id Parameter");
            idControls.Add(runIdParameterLabel);
            _idRunIdParameterComboBox = CreateParameterComboBox(296, 68, 248, allParameters ?? Array.Empty<string>());
            // Falls back to the built-in run id parameter name when none is stored. Apply uses the
            // same fallback if the box is left blank.
            _idRunIdParameterComboBox.Text = string.IsNullOrWhiteSpace(settings.RunIdParameterName)
                ? "eE_ConduitRun_Id"
                : settings.RunIdParameterName.Trim();
            _toolTip.SetToolTip(runIdParameterLabel, "The parameter holding each element's run id; used to group and traverse runs.");
            _toolTip.SetToolTip(_idRunIdParameterComboBox, "The parameter holding each element's run id; used to group and traverse runs.");
            idControls.Add(_idRunIdParameterComboBox);

            idControls.AddRange(CreateSectionHeader(108, "Id Format"));

            var prefixLabel = CreateRowLabel(134, "Prefix (optional)");
            idControls.Add(prefixLabel);
            // Prefix and suffix offer every parameter name wrapped in angle brackets. They start
            // from the stored affix text, trimmed.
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

            // A light grey bordered strip that shows the example ID produced by the current prefix
            // and suffix.
            var resultingIdPanel = new Panel
            {
                Left = 16,
                Top = 220,
                Width = 528,
                Height = 30,
                BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle
            };
            resultingIdPanel.Controls.Add(new Label { Left = 8, Top = 7, Width = 84, Text = "Resulting ID", ForeColor = SystemColors.GrayText });
            // Uses a fixed-pitch font at 9 pt for the preview value. It starts empty until
            // UpdateResultingIdPreview fills it.
            _idResultingIdValueLabel = new Label
            {
                Left = 96,
                Top = 7,
                Width = 424,
                Font = new Font("Consolas", 9f),
                Text = string.Empty
            };
            resultingIdPanel.Controls.Add(_idResultingIdValueLabel);
            idControls.Add(resultingIdPanel);

            // These handlers are attached only after CreateAffixComboBox has set the initial text.
            // That first change therefore does not refresh the preview, which is why
            // UpdateResultingIdPreview is also called after the pages are built.
            _idPrefixComboBox.TextChanged += delegate { UpdateResultingIdPreview(); };
            _idSuffixComboBox.TextChanged += delegate { UpdateResultingIdPreview(); };

            // Saved to EnableBendColoring and independent of the Optimize Run colouring option on
            // the General page.
            _idEnableColoringCheckBox = CreateCheckBox(262, "Enable bend coloring", settings.EnableBendColoring);
            _toolTip.SetToolTip(_idEnableColoringCheckBox, "When enabled, after the bend labels are applied, the bends will be colored. Use the clear color tool to remove colors.");
            idControls.Add(_idEnableColoringCheckBox);

            _idOverwriteExistingCheckBox = CreateCheckBox(290, "Overwrite existing labels", settings.OverwriteExisting);
            _toolTip.SetToolTip(_idOverwriteExistingCheckBox, "When enabled, existing bend IDs will be overwritten with new values. When disabled, elements that already have a bend ID will be skipped.");
            idControls.Add(_idOverwriteExistingCheckBox);

            // The tab control is 568 wide at x=8, leaving 8 px on each side of the 584 px client
            // area. Its bottom edge at 592 leaves room for the buttons at 600.
            _tabControl = new TabControl
            {
                Left = 8,
                Top = 8,
                Width = 568,
                Height = 584
            };

            var generalTabPage = new TabPage("General")
            {
                UseVisualStyleBackColor = true
            };
            // The General controls are added in one batch from the list built above.
            generalTabPage.Controls.AddRange(generalControls.ToArray());
            _tabControl.TabPages.Add(generalTabPage);

            _idSettingsTabPage = new TabPage("Id Settings")
            {
                UseVisualStyleBackColor = true
            };
            _idSettingsTabPage.Controls.AddRange(idControls.ToArray());
            _tabControl.TabPages.Add(_idSettingsTabPage);

            // Fills the preview once from the initial prefix and suffix, since no TextChanged
            // handler was attached when they were set.
            UpdateResultingIdPreview();

            // The page is filled in every case. Only the tab is conditional, so the fields read by
            // Apply and ShowElongationError always exist.
            _elongationTabPage = new TabPage("Elongation")
            {
                UseVisualStyleBackColor = true
            };
            _elongationTabPage.Controls.AddRange(elongationControls.ToArray());
            if (ShowElongationTab)
            {
                _tabControl.TabPages.Add(_elongationTabPage);
            }

            // DialogResult.Cancel closes the dialog without running any validation or writing any
            // settings.
            var cancelButton = new Button
            {
                Text = "Cancel",
                Left = 408,
                Width = 80,
                Height = 28,
                Top = 600,
                DialogResult = DialogResult.Cancel
            };

            // The button's DialogResult is OK. The Click handler sets the form's DialogResult to
            // None when a check fails, which keeps the dialog open.
            var applyButton = new Button
            {
                Text = "Apply",
                Left = 496,
                Width = 80,
                Height = 28,
                Top = 600,
                DialogResult = DialogResult.OK
            };

            // Enter acts like clicking Apply, including all validation, and Esc acts like Cancel.
            AcceptButton = applyButton;
            CancelButton = cancelButton;
            applyButton.Click += OnApplyButtonClick;

            Controls.AddRange(new Control[]
            {
                _tabControl,
                cancelButton,
                applyButton
            });

            // The layout above is written in 96-DPI pixels. Dpi scaling resizes it on displays
            // with a different DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        // Formats a coefficient in InvariantCulture so the text does not depend on the user's
        // regional decimal separator.
        private static string FormatDouble(double value)
        {
            // "0.######" gives at most six decimals and drops trailing zeros. For example, 1.0
            // gives "1", -0.31113 gives "-0.31113", and 0.12345678 gives "0.123457". A saved value
            // is therefore rounded to six places if Apply saves the calculated model.
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Validates in this order: stock length, coupling gap, tolerance, tolerance against stock
        /// length, write-length parameter, elongation, then Target Parameter. It stops at the first
        /// failure with a warning and sets DialogResult to None. It writes nothing to _settings
        /// until every check has passed.
        /// </summary>
        private void OnApplyButtonClick(object sender, EventArgs e)
        {
            // The stock length must parse as feet-inches and be strictly positive, so a value of 0
            // is rejected.
            if (!LengthText.TryParseFeetInchesToFeet(_optimizeMaxLengthTextBox.Text, out var maxLengthFeet) || maxLengthFeet <= 0)
            {
                MessageBox.Show(
                    "Optimize Run Max Length must be a positive length. Examples: 10' 0\", 9' 6\" or 10",
                    "Native Bend Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // Overrides the OK result set by the Apply button, so the dialog stays open for
                // correction.
                DialogResult = DialogResult.None;
                return;
            }

            // The coupling gap must also be strictly positive. The constructor's 1 ft default only
            // affects the initial display.
            if (!LengthText.TryParseFeetInchesToFeet(_optimizeMinGapTextBox.Text, out var optimizeMinGapFeet) || optimizeMinGapFeet <= 0)
            {
                MessageBox.Show(
                    "Min Distance Between Couplings must be a positive length. Examples: 1' 0\", 6\" or 1",
                    "Native Bend Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // Zero is a valid tolerance here, unlike the stock length and the gap. Only a parse
            // failure or a negative value is rejected.
            if (!LengthText.TryParseInchesToFeet(_toleranceTextBox.Text, out var toleranceFeet) || toleranceFeet < 0)
            {
                MessageBox.Show(
                    "Tolerance must be a length in inches. Examples: 1/16\", 0.125\" or 1 1/2\"",
                    "Native Bend Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // Both values are in feet at this point. For example, with a 10 ft stock length, a
            // tolerance of 10 ft or more is rejected, and a value just under 10 ft is accepted.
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

            // A parameter name is needed only while writing is enabled. A blank name with the
            // checkbox off is allowed and saved as an empty string.
            if (_writeLengthCheckBox.Checked && string.IsNullOrWhiteSpace(_writeLengthParameterComboBox.Text))
            {
                MessageBox.Show(
                    "A parameter name is required when Enable overall length calculation is checked.",
                    "Native Bend Settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // Validate elongation; retain the stored method and model when disabled.
            double elongationFixedValueInches = 0.0, elongationA0 = 0.0, elongationA1 = 0.0, elongationB0 = 0.0, elongationB1 = 0.0;
            // These defaults are placeholders. A value is written to _settings only by the branch
            // that parsed it, so a default from an unused branch never reaches the settings.
            double emtFactor = 1.0, imcFactor = 1.0, rmcFactor = 1.0, sizeFactor = 1.0, machineFactor = 1.0, roundingInches = BendIdSettings.DefaultElongationRoundingIncrementInches;
            // When elongation is off, none of its inputs are checked. Apply can then succeed even
            // if those boxes contain text that would not parse.
            if (_elongationEnabledCheckBox.Checked)
            {
                // The elongation parameter is required only while elongation is enabled, whichever
                // method is chosen.
                if (string.IsNullOrWhiteSpace(_elongationParameterComboBox.Text))
                {
                    ShowElongationError("An Elongation Parameter is required when Account for elongation is enabled.");
                    return;
                }

                if (_elongationFixedValueRadioButton.Checked)
                {
                    // The fixed value must be greater than zero. It is parsed as inches into feet
                    // and converted back to inches below. For example, 0.5/12 ft gives 0.5 in.
                    if (!LengthText.TryParseInchesToFeet(_elongationFixedValueTextBox.Text, out var fixedValueFeet) || fixedValueFeet <= 0)
                    {
                        ShowElongationError("Fixed value must be a positive length in inches. Examples: 1/2\", 0.5\" or 1 1/8\"");
                        return;
                    }

                    elongationFixedValueInches = fixedValueFeet * 12.0;
                }
                else
                {
                    // Coefficients may be zero or negative; they only have to parse. The chain
                    // stops at the first box that fails, so later boxes are not read once one
                    // fails.
                    if (!TryParseElongationNumber(_elongationA0TextBox.Text, out elongationA0) ||
                        !TryParseElongationNumber(_elongationA1TextBox.Text, out elongationA1) ||
                        !TryParseElongationNumber(_elongationB0TextBox.Text, out elongationB0) ||
                        !TryParseElongationNumber(_elongationB1TextBox.Text, out elongationB1))
                    {
                        ShowElongationError("Model coefficients must be decimal numbers, e.g. 0.4716 or -0.31113.");
                        return;
                    }

                    // Every factor must parse and be greater than zero, so 0 or -1 in any box
                    // rejects the whole group with a single message.
                    if (!TryParseElongationNumber(_elongationEmtFactorTextBox.Text, out emtFactor) || emtFactor <= 0 ||
                        !TryParseElongationNumber(_elongationImcFactorTextBox.Text, out imcFactor) || imcFactor <= 0 ||
                        !TryParseElongationNumber(_elongationRmcFactorTextBox.Text, out rmcFactor) || rmcFactor <= 0 ||
                        !TryParseElongationNumber(_elongationSizeFactorTextBox.Text, out sizeFactor) || sizeFactor <= 0 ||
                        !TryParseElongationNumber(_elongationMachineFactorTextBox.Text, out machineFactor) || machineFactor <= 0)
                    {
                        ShowElongationError("Calibration factors must be positive decimal numbers, e.g. 1.0.");
                        return;
                    }

                    // The rounding increment is parsed as inches and must be greater than zero
                    // before it is converted to inches for storage.
                    if (!LengthText.TryParseInchesToFeet(_elongationRoundingTextBox.Text, out var roundingFeet) || roundingFeet <= 0)
                    {
                        ShowElongationError("Rounding must be a positive length in inches. Examples: 1/32\", 1/16\" or 0.03125\"");
                        return;
                    }

                    roundingInches = roundingFeet * 12.0;
                }
            }

            // The target parameter is checked last, so errors on the General page and in the
            // elongation inputs are reported before this one.
            if (string.IsNullOrWhiteSpace(_idTargetParameterComboBox.Text))
            {
                ShowIdSettingsError("Target Parameter is required.");
                return;
            }

            // All checks have passed, so every write below happens together, with no further early
            // return.
            _settings.OptimizeRunMaxLengthFeet = maxLengthFeet;
            _settings.OptimizeRunMinCouplingGapFeet = optimizeMinGapFeet;
            _settings.OptimizeRunAlignCouplingsEnabled = _optimizeAlignCouplingsCheckBox.Checked;
            _settings.OptimizeRunColorBendsEnabled = _optimizeColorBendsCheckBox.Checked;
            _settings.OptimizeRunIgnoreExistingBendsEnabled = _ignoreExistingBendsCheckBox.Checked;
            _settings.OptimizeRunDebugLogEnabled = _optimizeDebugLogCheckBox.Checked;
            // The same parsed stock length also becomes the length-check threshold, which keeps
            // the two settings equal.
            _settings.LengthCheckThresholdFeet = maxLengthFeet;
            _settings.LengthCheckFullToleranceFeet = toleranceFeet;
            _settings.WriteLengthEnabled = _writeLengthCheckBox.Checked;
            // The name is trimmed and saved even when writing is disabled, so an existing
            // selection is kept for later.
            _settings.WriteLengthParameterName = _writeLengthParameterComboBox.Text.Trim();
            // Each colour is read back from its button's BackColor, which CreateColorButton
            // updates when a new colour is picked.
            _settings.BelowMaxColor = BendIdSettings.FormatStoredColor(_belowMaxColorButton.BackColor);
            _settings.FullLengthColor = BendIdSettings.FormatStoredColor(_fullLengthColorButton.BackColor);
            _settings.ExceedingMaxColor = BendIdSettings.FormatStoredColor(_exceedingMaxColorButton.BackColor);
            _settings.ColorByLengthCheckStraightsEnabled = _checkStraightsCheckBox.Checked;
            _settings.MergeStraightLengthCheckEnabled = _mergeLengthCheckCheckBox.Checked;
            _settings.ParameterName = _idTargetParameterComboBox.Text.Trim();
            // A blank run id box falls back to the same default name the constructor shows.
            _settings.RunIdParameterName = string.IsNullOrWhiteSpace(_idRunIdParameterComboBox.Text)
                ? "eE_ConduitRun_Id"
                : _idRunIdParameterComboBox.Text.Trim();
            _settings.Prefix = _idPrefixComboBox.Text.Trim();
            _settings.Suffix = _idSuffixComboBox.Text.Trim();
            _settings.EnableBendColoring = _idEnableColoringCheckBox.Checked;
            _settings.OverwriteExisting = _idOverwriteExistingCheckBox.Checked;
            // The enabled flag and parameter name are saved in every case. The method and model
            // settings below are saved only when elongation is enabled.
            _settings.ElongationEnabled = _elongationEnabledCheckBox.Checked;
            _settings.ElongationParameterName = _elongationParameterComboBox.Text.Trim();
            // While elongation is disabled, the stored method, fixed value and model settings keep
            // their previous values.
            if (_elongationEnabledCheckBox.Checked)
            {
                // The fixed branch leaves the stored coefficients and factors as they were, and
                // the calculated branch leaves the stored fixed value as it was. Switching methods
                // therefore never overwrites the other method's settings.
                if (_elongationFixedValueRadioButton.Checked)
                {
                    _settings.ElongationMethod = ElongationMethod.FixedValue;
                    _settings.ElongationFixedValueInches = elongationFixedValueInches;
                }
                else
                {
                    _settings.ElongationMethod = ElongationMethod.Calculated;
                    _settings.ElongationA0 = elongationA0;
                    _settings.ElongationA1 = elongationA1;
                    _settings.ElongationB0 = elongationB0;
                    _settings.ElongationB1 = elongationB1;
                    _settings.ElongationFactorEmt = emtFactor;
                    _settings.ElongationFactorImc = imcFactor;
                    _settings.ElongationFactorRmc = rmcFactor;
                    _settings.ElongationSizeFactor = sizeFactor;
                    _settings.ElongationMachineFactor = machineFactor;
                    _settings.ElongationRoundingIncrementInches = roundingInches;
                }
            }
        }

        /// <summary>
        /// Shows an elongation error and keeps the dialog open. It brings the Elongation page
        /// forward only when that page is one of the tabs.
        /// </summary>
        private void ShowElongationError(string message)
        {
            MessageBox.Show(message, "Native Bend Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // The Elongation tab may be hidden; select it only when it is shown.
            if (_tabControl.TabPages.Contains(_elongationTabPage))
            {
                _tabControl.SelectedTab = _elongationTabPage;
            }

            // Cancels the OK result from the Apply button, in the same way as the inline checks.
            DialogResult = DialogResult.None;
        }

        /// <summary>
        /// Shows the error, switches to the Id Settings page, which is always present, and keeps
        /// the dialog open.
        /// </summary>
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

        /// <summary>
        /// Selects the Id Settings page on request, without any validation or message.
        /// </summary>
        public void SelectIdSettingsTab()
        {
            _tabControl.SelectedTab = _idSettingsTabPage;
        }

        /// <summary>
        /// Joins the trimmed prefix, a sample number and the trimmed suffix with hyphens, skipping
        /// any part that is blank. For example, prefix "&lt;Level&gt;" and suffix "&lt;Zone&gt;"
        /// give "&lt;Level&gt;-1-&lt;Zone&gt;", an empty prefix gives "1-&lt;Zone&gt;", and both
        /// empty gives "1".
        /// </summary>
        private void UpdateResultingIdPreview()
        {
            var tokens = new List<string>();
            var prefix = _idPrefixComboBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                tokens.Add(prefix);
            }

            // The number 1 stands for the sequence number, so the preview always shows at least
            // one token.
            tokens.Add("1");

            var suffix = _idSuffixComboBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                tokens.Add(suffix);
            }

            _idResultingIdValueLabel.Text = string.Join("-", tokens);
        }

        /// <summary>
        /// Builds a select-only dropdown filled with the given names in order. The caller decides
        /// the initial selection.
        /// </summary>
        private static ComboBox CreateParameterComboBox(int left, int top, int width, IReadOnlyList<string> items)
        {
            var comboBox = new ComboBox
            {
                Left = left,
                Top = top,
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            foreach (var item in items)
            {
                comboBox.Items.Add(item);
            }

            return comboBox;
        }

        /// <summary>
        /// Builds a dropdown whose items are the parameter names wrapped in angle brackets, for
        /// example "&lt;Mark&gt;", and whose text can also be typed. A helper opens the list while
        /// the text contains "&lt;". The initial text is the trimmed stored value, or empty when
        /// that value is null or blank.
        /// </summary>
        private static ComboBox CreateAffixComboBox(int left, int top, int width, IReadOnlyList<string> items, string? selectedValue)
        {
            var comboBox = new ComboBox
            {
                Left = left,
                Top = top,
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDown
            };

            foreach (var item in items)
            {
                comboBox.Items.Add($"<{item}>");
            }

            // Attached before the initial text is set. The handler returns early when the control
            // is not focused, so setting the text during construction never opens the list.
            comboBox.TextChanged += (sender, e) =>
            {
                if (sender is not ComboBox current || !current.Focused)
                {
                    return;
                }

                // Opens the list only when it is not already open, so repeated text changes do not
                // keep reopening it.
                if (current.Text.Contains("<") && !current.DroppedDown)
                {
                    current.DroppedDown = true;
                }
            };

            // Raises TextChanged once. The focus check above makes that a no-op, and the preview
            // handlers are not attached yet.
            comboBox.Text = string.IsNullOrWhiteSpace(selectedValue) ? string.Empty : selectedValue.Trim();
            return comboBox;
        }

        // Parses an elongation coefficient or factor as an invariant-format number, matching FormatDouble.
        private static bool TryParseElongationNumber(string? text, out double value)
        {
            // A null text is treated as empty and so fails. NumberStyles.Float accepts surrounding
            // spaces, a leading sign, a decimal point and an exponent, but not thousands
            // separators. For example, "-0.31113" and "1e-3" parse, while "1,5" fails.
            return double.TryParse(
                (text ?? string.Empty).Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Labels fill the 272 px label column, ending at 288 and leaving an 8 px gap before the
        /// inputs at 296. Text is centred vertically within a 22 px row.
        /// </summary>
        private static Label CreateRowLabel(int top, string text)
        {
            return new Label
            {
                Left = 16,
                Top = top,
                Width = 272,
                Height = 22,
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        // Checkboxes that carry a longer label use the full content width on their own row
        // instead of sharing a 272px label column with a control.
        private static CheckBox CreateCheckBox(int top, string text, bool isChecked)
        {
            return new CheckBox
            {
                Left = 16,
                Top = top,
                Width = 528,
                Height = 26,
                Text = text,
                Checked = isChecked,
                AutoSize = false
            };
        }

        // Small grey heading label with a rule beside it that runs to the right edge of the
        // content, used to divide a tab into themed groups.
        private static Control[] CreateSectionHeader(int top, string title)
        {
            // The rule ends at 544, the same right edge used by the inputs.
            const int headerLeft = 16;
            const int headerRight = 544;

            // The label sizes itself to its text, which is uppercased without regard to culture.
            var label = new Label
            {
                Left = headerLeft,
                Top = top,
                AutoSize = true,
                Text = title.ToUpperInvariant(),
                ForeColor = SystemColors.GrayText
            };

            // Starts the rule 8 px after the label's preferred width. For example, a 100 px title
            // puts the rule at 124, with a width of 544-124 = 420.
            var ruleLeft = headerLeft + label.PreferredWidth + 8;
            // Offset 7 px down so the 1 px line sits about halfway up the heading text.
            var rule = new Panel
            {
                Left = ruleLeft,
                Top = top + 7,
                Width = headerRight - ruleLeft,
                Height = 1,
                BackColor = Color.Gainsboro
            };

            return new Control[] { label, rule };
        }

        /// <summary>
        /// Creates an empty flat button that acts as a colour swatch. Its BackColor is both what is
        /// shown and the value Apply later saves.
        /// </summary>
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

            // The handler uses the button variable from this call, so each button edits only its
            // own colour.
            button.Click += (_, _) =>
            {
                // The dialog opens on the current colour with the custom-colour panel expanded.
                // The using statement disposes it when the handler ends.
                using var dialog = new ColorDialog
                {
                    Color = button.BackColor,
                    FullOpen = true
                };

                // The colour changes only when the picker returns OK. Cancelling leaves the
                // existing swatch as it was.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    button.BackColor = dialog.Color;
                }
            };

            return button;
        }

        /// <summary>
        /// Releases the ToolTip, which is a component rather than a child control. It is not in the
        /// Controls collection, so it is disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
