/*
 * Shows a modal results window with two tabs that both end by acting on model elements. The Bend
 * Data tab is filled once from the rows passed to the constructor, flags overlong runs, and
 * exports its visible text to CSV. The Fabrication Data tab starts empty and, on Load, binds a
 * table fetched for the conduit and fittings in the active view under the chosen profile. Both
 * tabs gather checked rows into element ids and hand them to one shared routine that selects or
 * isolates them, sets SelectionApplied and closes the form; if that step fails, the form stays
 * open.
 */
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;
using System.IO;
using Color = System.Drawing.Color;
using ComboBox = System.Windows.Forms.ComboBox;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;
using View = Autodesk.Revit.DB.View;

namespace alleBex.BendId.Integration.UI
{
    /// <summary>
    /// Holds the document handle and the length limit for the form's lifetime; the bend grid is
    /// local to its tab builder, while the fabrication grid and profile list are fields because the
    /// Load and Select handlers reach them after construction.
    /// </summary>
    internal sealed class BendIdResultsForm : Form
    {
        /// <summary>
        /// Limit used only when the bend rows are colored, together with the tolerance below.
        /// </summary>
        private readonly double _lengthThresholdFeet;
        /// <summary>
        /// Always zero or more, because the constructor clamps negative input.
        /// </summary>
        private readonly double _lengthToleranceFeet;
        private readonly UIDocument _uiDocument;
        private readonly ComboBox _profileComboBox;
        private readonly DataGridView _fabricationGrid;

        /// <summary>
        /// Becomes true only after ApplyModeAndClose finishes without an exception, so a caller can
        /// tell a real selection or isolate apart from a plain Close.
        /// </summary>
        public bool SelectionApplied { get; private set; }

        public BendIdResultsForm(
            IReadOnlyList<BendIdGeneratedRow> rows,
            string runIdParameterName,
            string targetParameterName,
            double lengthThresholdFeet,
            UIDocument uiDocument,
            double lengthToleranceFeet = BendIdSettings.DefaultLengthCheckFullToleranceFeet)
        {
            // A null list becomes empty, so the count label shows 0 and the row loop adds nothing
            // instead of throwing.
            rows ??= Array.Empty<BendIdGeneratedRow>();
            _lengthThresholdFeet = lengthThresholdFeet;
            // A negative tolerance would lower the flagging limit below the threshold, so it is
            // clamped to zero.
            _lengthToleranceFeet = Math.Max(0d, lengthToleranceFeet);
            _uiDocument = uiDocument;

            Text = "Generated Bend Id Results";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(1000, 420);
            ClientSize = new System.Drawing.Size(1200, 550);

            Button closeButton = new Button
            {
                Text = "Close",
                Width = 90,
                Height = 30,
                Left = ClientSize.Width - 102,
                Top = ClientSize.Height - 42,
                DialogResult = DialogResult.OK,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // Enter and Esc both trigger the same button, so either key closes the dialog with an
            // OK result.
            AcceptButton = closeButton;
            CancelButton = closeButton;

            TabControl tabs = new TabControl
            {
                Left = 12,
                Top = 8,
                Width = ClientSize.Width - 24,
                Height = ClientSize.Height - 58,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            // The bend tab is built first so it is the page shown on opening.
            tabs.TabPages.Add(BuildBendDataPage(rows, runIdParameterName, targetParameterName));

            TabPage fabricationTab = new TabPage("Fabrication Data");
            _fabricationGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false
            };
            // Unbound checkbox column added before any data binds; when a table is bound later its
            // columns are generated after this one, so the checkbox stays first and keeps its name
            // for the Select handler.
            DataGridViewCheckBoxColumn selColumn = new DataGridViewCheckBoxColumn
            {
                Name = "Selected",
                HeaderText = "",
                Width = 30,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Resizable = DataGridViewTriState.False,
            };
            _fabricationGrid.Columns.Add(selColumn);
            // Only rewrites what the BendData column displays; the bound value stays whole for the
            // tooltip.
            _fabricationGrid.CellFormatting += OnFabricationCellFormatting;

            Panel fabricationToolbar = new Panel { Dock = DockStyle.Top, Height = 40 };
            Label profileLabel = new Label { Left = 4, Top = 12, Width = 80, Text = "Data Profile" };
            _profileComboBox = new ComboBox { Left = 88, Top = 8, Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };

            Button loadDataButton = new Button { Text = "Load", Left = 376, Top = 7, Width = 80, Height = 26 };
            // The button is passed in so the handler can disable it while data loads and enable it
            // again afterward.
            loadDataButton.Click += (_, _) => OnLoadFabricationData(loadDataButton);

            fabricationToolbar.Controls.Add(profileLabel);
            fabricationToolbar.Controls.Add(_profileComboBox);
            fabricationToolbar.Controls.Add(loadDataButton);

            Panel fabricationFooterPanel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            ComboBox fabricationModeCombo = new ComboBox
            {
                Width = 140,
                Height = 24,
                Top = 8,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            fabricationModeCombo.Items.Add("Select");
            fabricationModeCombo.Items.Add("Isolate");
            fabricationModeCombo.Items.Add("Temporary Isolate");
            fabricationModeCombo.SelectedIndex = 0;

            Button fabricationSelectButton = new Button
            {
                Text = "Select",
                Width = 90,
                Height = 30,
                Top = 5,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            // A null selected item falls to the default Select branch in ApplyModeAndClose.
            fabricationSelectButton.Click += (_, _) =>
            {
                OnFabricationSelect(fabricationModeCombo.SelectedItem?.ToString());
            };

            fabricationFooterPanel.Controls.Add(fabricationModeCombo);
            fabricationFooterPanel.Controls.Add(fabricationSelectButton);
            // The controls are anchored left, so their right alignment comes only from this
            // handler, which recomputes it each time the docked panel changes width.
            fabricationFooterPanel.Resize += (_, _) =>
            {
                fabricationSelectButton.Left = fabricationFooterPanel.ClientSize.Width - fabricationSelectButton.Width - 4;
                fabricationModeCombo.Left = fabricationSelectButton.Left - fabricationModeCombo.Width - 8;
            };

            // The Fill grid is added before the docked toolbar and footer so it lies on top of the
            // z-order, is laid out last, and takes only the space they leave.
            fabricationTab.Controls.Add(_fabricationGrid);
            fabricationTab.Controls.Add(fabricationToolbar);
            fabricationTab.Controls.Add(fabricationFooterPanel);
            tabs.TabPages.Add(fabricationTab);

            // Runs after the combo box exists; if the profile call throws, the list stays empty
            // and Load later shows a warning.
            PopulateProfileNames();

            Controls.Add(tabs);
            Controls.Add(closeButton);
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            // Scaling settings come after every control is added, so the designed pixel sizes are
            // scaled together for the screen DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>
        /// Builds the read-only bend grid, its numeric sorting, the over-length coloring and the
        /// export and select footer; the grid is captured by the button handlers instead of being
        /// stored in a field.
        /// </summary>
        private TabPage BuildBendDataPage(IReadOnlyList<BendIdGeneratedRow> rows, string runIdParameterName, string targetParameterName)
        {
            TabPage bendTab = new TabPage("Bend Data");

            Label countLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Text = $"Bend Count: {rows.Count}    Run Id parameter: {runIdParameterName}",
                Padding = new Padding(4, 6, 4, 0)
            };

            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                RowHeadersVisible = false
            };

            DataGridViewCheckBoxColumn selColumn = new DataGridViewCheckBoxColumn
            {
                Name = "Selected",
                HeaderText = "",
                Width = 30,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Resizable = DataGridViewTriState.False,
            };
            // Rows.Add fills cells by position, so the order of these column adds must match the
            // value order passed for each row below.
            grid.Columns.Add(selColumn);

            DataGridViewTextBoxColumn bendIdColumn = new DataGridViewTextBoxColumn
            {
                Name = "BendId",
                HeaderText = "Bend Id",
                ReadOnly = true,
                ToolTipText = targetParameterName
            };
            grid.Columns.Add(bendIdColumn);

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CalculatedLengthFeet",
                HeaderText = "Overall Length",
                ReadOnly = true
            });

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ElongationInches",
                HeaderText = "Elongation",
                ReadOnly = true
            });

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "RunIdValue",
                HeaderText = "Run Id",
                ReadOnly = true,
                ToolTipText = runIdParameterName
            });

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ElementIds",
                HeaderText = "Element Ids",
                ReadOnly = true
            });

            // Length and elongation cells show formatted text that would sort as strings, so these
            // two columns compare the raw doubles kept in each cell's Tag; other columns return
            // early and keep the default text sort.
            grid.SortCompare += (_, e) =>
            {
                if (e.Column.Name != "CalculatedLengthFeet" && 
                    e.Column.Name != "ElongationInches")
                    return;

                // A cell with no double in its Tag counts as 0.0, so it sorts first in ascending
                // order.
                double val1 = grid.Rows[e.RowIndex1].Cells[e.Column.Index].Tag as double? ?? 0.0;
                double val2 = grid.Rows[e.RowIndex2].Cells[e.Column.Index].Tag as double? ?? 0.0;
                e.SortResult = val1.CompareTo(val2);
                e.Handled = true;
            };

            Color lengthAlertColor = Color.LightCoral;
            foreach (BendIdGeneratedRow row in rows)
            {
                // Values go in column order: unchecked box, id, formatted length, formatted
                // elongation, run id and element ids.
                int rowIndex = grid.Rows.Add(
                    false,
                    row.BendId, 
                    LengthText.FormatFeetAsFeetInches(row.CalculatedLengthFeet, 64), 
                    LengthText.FormatFeetAsFractionalInches(row.ElongationInches / 12d, 64),
                    row.RunIdValue, 
                    row.ElementIds);

                // Raw numbers are kept in Tag for SortCompare, since the cell values are display
                // strings.
                grid.Rows[rowIndex].Cells["CalculatedLengthFeet"].Tag = row.CalculatedLengthFeet;
                grid.Rows[rowIndex].Cells["ElongationInches"].Tag = row.ElongationInches;

                // Both sides are rounded to three decimals before the strict comparison; with a
                // threshold of 10.0 and a tolerance of 0.005, the limit is 10.005, so 10.0054
                // rounds to 10.005 and is not flagged while 10.006 is.
                double rowLength = Math.Round(row.CalculatedLengthFeet, 3, MidpointRounding.AwayFromZero);
                double thresholdTolerance = Math.Round(_lengthThresholdFeet + _lengthToleranceFeet, 3, MidpointRounding.AwayFromZero);
                if (rowLength > thresholdTolerance)
                {
                    // Every cell, checkbox included, is colored, so the whole row stands out.
                    foreach (DataGridViewCell cell in grid.Rows[rowIndex].Cells)
                    {
                        cell.Style.BackColor = lengthAlertColor;
                    }
                }
            }

            Panel footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 40 };

            Button exportButton = new Button
            {
                Text = "Export to CSV",
                Width = 100,
                Height = 30,
                Left = 4,
                Top = 5,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            
            // Export writes what the grid shows, in its current order, not the raw Tag numbers.
            exportButton.Click += (_, _) => ExportToCSV(grid);

            ComboBox selectionModeCombo = new ComboBox
            {
                Width = 140,
                Height = 24,
                Top = 8,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            selectionModeCombo.Items.Add("Select");
            selectionModeCombo.Items.Add("Isolate");
            selectionModeCombo.Items.Add("Temporary Isolate");
            selectionModeCombo.SelectedIndex = 0;

            Button applyButton = new Button
            {
                Text = "Select",
                Width = 90,
                Height = 30,
                Top = 5,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            applyButton.Click += (_, _) =>
            {
                // Checked boxes drive the action, not the highlighted rows, even though the grid
                // allows multi-row selection.
                ApplySelectionMode(grid, selectionModeCombo.SelectedItem?.ToString());
            };

            footerPanel.Controls.Add(exportButton);
            footerPanel.Controls.Add(selectionModeCombo);
            footerPanel.Controls.Add(applyButton);
            footerPanel.Resize += (_, _) =>
            {
                applyButton.Left = footerPanel.ClientSize.Width - applyButton.Width - 4;
                selectionModeCombo.Left = applyButton.Left - selectionModeCombo.Width - 8;
            };

            // Grid first again so it fills what the label and footer leave.
            bendTab.Controls.Add(grid);
            bendTab.Controls.Add(countLabel);
            bendTab.Controls.Add(footerPanel);
            return bendTab;
        }

        /// <summary>
        /// Fills the profile dropdown once and preselects the first name, so Load can run without a
        /// choice by the user.
        /// </summary>
        private void PopulateProfileNames()
        {
            try
            {
                IReadOnlyList<string> names = AlleBexDataProfileApi.GetExportProfileNames(_uiDocument.Document);
                foreach (string name in names)
                {
                    _profileComboBox.Items.Add(name);
                }

                if (_profileComboBox.Items.Count > 0)
                {
                    _profileComboBox.SelectedIndex = 0;
                }
            }
            catch
            {
                // No profiles available; leave dropdown empty.
            }
        }

        /// <summary>
        /// Fetches profile data for every conduit and conduit fitting in the active view, binds it
        /// to the fabrication grid, then locks all columns but the checkbox and adds full-text
        /// tooltips to the BendData column.
        /// </summary>
        private void OnLoadFabricationData(Button loadButton)
        {
            string? profileName = _profileComboBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(profileName))
            {
                // An empty selection is reported one of two ways, depending on whether the profile
                // API says it is available.
                _ = MessageBox.Show(
                    AlleBexDataProfileApi.IsAvailable ? "Select an alleBex data profile." : "The alleBex data profile API is not available.",
                    "Fabrication Data",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Elements are collected before any UI state changes, so these early exits leave
            // nothing to restore.
            IReadOnlyList<ElementId> elementIds = CollectCurrentViewElementIds();
            if (elementIds.Count == 0)
            {
                _ = MessageBox.Show(
                    "No conduit or conduit fitting elements were found in the current view.",
                    "Fabrication Data",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // A return inside this try still runs the finally block, so the cursor and button
            // always come back.
            try
            {
                loadButton.Enabled = false;
                UseWaitCursor = true;
                Cursor.Current = Cursors.WaitCursor;

                // A null table is treated as the API being unavailable, not as an empty result.
                DataTable? dataTable = AlleBexDataProfileApi.GetProfileData(_uiDocument.Document, elementIds, profileName!, true);
                if (dataTable is null)
                {
                    _ = MessageBox.Show(
                        "The alleBex data profile API is not available.",
                        "Fabrication Data",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Binding replaces any earlier load; the generated columns follow the unbound
                // checkbox column.
                _fabricationGrid.DataSource = dataTable;

                // Hide the __id helper column
                DataGridViewColumn? idColumn = _fabricationGrid.Columns["__id"];
                // The hidden column stays in the bound table, because OnFabricationSelect reads
                // each row's unique id from it.
                if (idColumn is not null)
                {
                    idColumn.Visible = false;
                }

                // All columns are read-only except the Selected checkbox
                foreach (DataGridViewColumn column in _fabricationGrid.Columns)
                {
                    column.ReadOnly = column.Name != "Selected";
                }

                // Show full BendData text as a tooltip on hover
                DataGridViewColumn? bendDataColumn = FindBendDataColumn();
                if (bendDataColumn is not null)
                {
                    foreach (DataGridViewRow row in _fabricationGrid.Rows)
                    {
                        DataGridViewCell cell = row.Cells[bendDataColumn.Index];
                        // The tooltip holds the untrimmed value, since the cell itself shows only
                        // the text before its first digit.
                        cell.ToolTipText = cell.Value?.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // When the failure comes wrapped in a TargetInvocationException, the inner message
                // is shown, because it names the real cause.
                string message = (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message;
                _ = MessageBox.Show(
                    "Failed to load fabrication data: " + message,
                    "Fabrication Data",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
                Cursor.Current = Cursors.Default;
                loadButton.Enabled = true;
            }
        }

        /// <summary>
        /// Returns ids of non-type conduit and conduit fitting elements visible to the collector
        /// scoped to the active view.
        /// </summary>
        private IReadOnlyList<ElementId> CollectCurrentViewElementIds()
        {
            Document doc = _uiDocument.Document;
            View view = doc.ActiveView;

            ElementMulticategoryFilter filter = new(new[]
            {
                BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_ConduitFitting,
            });

            return new FilteredElementCollector(doc, view.Id)
                .WherePasses(filter)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();
        }

        /// <summary>
        /// Asks for a path, then writes one header line and one line per grid row using the
        /// displayed cell values; the checkbox column becomes an empty header and True, False or an
        /// empty field per row.
        /// </summary>
        private static void ExportToCSV(DataGridView grid)
        {
            using SaveFileDialog saveDialog = new()
            {
                Filter = "CSV Files (*.csv)|*.csv",
                DefaultExt = "csv",
                FileName = $"BendIdResults_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            // Cancelling the dialog writes nothing and shows no message.
            if (saveDialog.ShowDialog() != DialogResult.OK)
                return;

            // Write errors, such as a locked or read-only file, are reported in a message box
            // instead of escaping the click handler.
            try
            {
                using StreamWriter writer = new(saveDialog.FileName, false, System.Text.Encoding.UTF8);
                
                // Write header
                string header = string.Join(",", grid.Columns.Cast<DataGridViewColumn>().Select(col => EscapeCSV(col.HeaderText)));
                writer.WriteLine(header);

                // Write data rows
                foreach (DataGridViewRow row in grid.Rows)
                {
                    string line = string.Join(",", row.Cells.Cast<DataGridViewCell>()
                        .Select(cell => EscapeCSV(cell.Value?.ToString() ?? string.Empty))
                        .ToList());
                    writer.WriteLine(line);
                }

                MessageBox.Show(
                    $"Exported to {saveDialog.FileName}",
                    "Export Complete",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to export: {ex.Message}",
                    "Export Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Null and empty both give an empty field; a value with a comma, quote or newline is
        /// wrapped in quotes with inner quotes doubled, so a"b becomes "a""b".
        /// </summary>
        private static string EscapeCSV(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Turns the checked bend rows into element ids by splitting each row's Element Ids text on
        /// commas and parsing each part as a long; parts that do not parse are skipped, and each
        /// empty case stops with its own warning.
        /// </summary>
        private void ApplySelectionMode(DataGridView grid, string? mode)
        {
            List<DataGridViewRow> selectedRows = [];

            foreach (DataGridViewRow gridRow in grid.Rows)
            {
                object? checkboxValue = gridRow.Cells["Selected"].Value;
                // An unchecked box is false and a never-touched box is null, and both are skipped.
                if (checkboxValue is bool isChecked && isChecked)
                {
                    selectedRows.Add(gridRow);
                }
            }

            if (selectedRows.Count == 0)
            {
                MessageBox.Show(
                    "Please check at least one row.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            List<ElementId> selectedElementIds = [];
            foreach (DataGridViewRow gridRow in selectedRows)
            {
                string elementIdsText = gridRow.Cells["ElementIds"].Value?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(elementIdsText))
                    continue;

                // A value such as "101, 205" gives ids 101 and 205; spaces are trimmed and empty
                // parts dropped.
                foreach (string idPart in elementIdsText.Split([','], StringSplitOptions.RemoveEmptyEntries))
                {
                    if (long.TryParse(idPart.Trim(), out long idValue))
                    {
                        selectedElementIds.Add(new ElementId(idValue));
                    }
                }
            }

            if (selectedElementIds.Count == 0)
            {
                MessageBox.Show(
                    "No valid element IDs found in checked rows.",
                    "Invalid Data",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The ids may repeat across rows; they are passed on as collected.
            ApplyModeAndClose(selectedElementIds, mode);
        }

        private DataGridViewColumn? FindBendDataColumn()
        {
            return _fabricationGrid.Columns.Cast<DataGridViewColumn>()
                .FirstOrDefault(column => column.Name.Equals("BendData", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shows BendData cells cut off at their first digit, on one line; other columns and header
        /// cells are left to the default formatting.
        /// </summary>
        private void OnFabricationCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // A negative column index is a row header cell, which has no column to look up.
            if (e.ColumnIndex < 0)
            {
                return;
            }

            string columnName = _fabricationGrid.Columns[e.ColumnIndex].Name;
            if (!columnName.Equals("BendData", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (e.Value is string text && !string.IsNullOrEmpty(text))
            {
                e.Value = StripFromFirstNumber(text);
                // Marking formatting as applied keeps the grid from formatting the value again, so
                // the shortened text is what appears.
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// Keeps the text before the first ASCII digit and turns line breaks into spaces:
        /// "Offset\r\n90 deg" gives "Offset", text with no digits is kept whole, and text starting
        /// with a digit becomes empty.
        /// </summary>
        private static string StripFromFirstNumber(string text)
        {
            int index = text.IndexOfAny(['0', '1', '2', '3', '4', '5', '6', '7', '8', '9']);
            string stripped = index >= 0 ? text.Substring(0, index) : text;
            return stripped.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Reads the unique id from the hidden column of each checked bound row, resolves each id
        /// to an element in the document, and passes the ids found to the shared apply step.
        /// </summary>
        private void OnFabricationSelect(string? mode)
        {
            HashSet<string> selectedUniqueIds = [];

            foreach (DataGridViewRow gridRow in _fabricationGrid.Rows)
            {
                object? checkboxValue = gridRow.Cells["Selected"].Value;
                // The pattern matches only a boxed true, so null and false rows are skipped.
                if (checkboxValue is not true)
                    continue;

                if (gridRow.DataBoundItem is not DataRowView rowView)
                    continue;

                // A table without the helper column cannot be mapped back to elements, so its rows
                // are ignored.
                if (!rowView.Row.Table.Columns.Contains("__id"))
                    continue;

                string? uniqueId = rowView["__id"] as string;
                if (!string.IsNullOrWhiteSpace(uniqueId))
                {
                    // The set drops repeated unique ids, so each element is passed on once.
                    selectedUniqueIds.Add(uniqueId);
                }
            }

            if (selectedUniqueIds.Count == 0)
            {
                _ = MessageBox.Show(
                    "Please check at least one row.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            Document document = _uiDocument.Document;
            // Unique ids that no longer resolve in the document are dropped rather than stopping
            // the whole action.
            List<ElementId> elementIds = selectedUniqueIds
                .Select(uniqueId => document.GetElement(uniqueId)?.Id)
                .Where(elementId => elementId is not null && elementId != ElementId.InvalidElementId)
                .Cast<ElementId>()
                .ToList();

            if (elementIds.Count == 0)
            {
                _ = MessageBox.Show(
                    "No valid elements were found for the checked rows.",
                    "Invalid Data",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            ApplyModeAndClose(elementIds, mode);
        }

        /// <summary>
        /// Applies the chosen mode to the active view or the current selection, then records
        /// success and closes; on any exception it shows the message and leaves the dialog open so
        /// the user can retry.
        /// </summary>
        private void ApplyModeAndClose(List<ElementId> elementIds, string? mode)
        {
            try
            {
                switch (mode)
                {
                    // Isolation is applied first as temporary and then made permanent, both in one
                    // transaction, so a single undo step covers the change.
                    case "Isolate":
                        using (Transaction isolateTransaction = new(_uiDocument.Document, "Isolate Elements"))
                        {
                            _ = isolateTransaction.Start();
                            _uiDocument.Document.ActiveView.IsolateElementsTemporary(elementIds.ToList());
                            _uiDocument.Document.ActiveView.ConvertTemporaryHideIsolateToPermanent();
                            _ = isolateTransaction.Commit();
                        }
                        break;

                    case "Temporary Isolate":
                        using (Transaction tempIsolateTransaction = new(_uiDocument.Document, "Temporary Isolate Elements"))
                        {
                            _ = tempIsolateTransaction.Start();
                            _uiDocument.Document.ActiveView.IsolateElementsTemporary(elementIds.ToList());
                            _ = tempIsolateTransaction.Commit();
                        }
                        break;

                    // Any other mode, null included, becomes a plain selection change, which needs
                    // no transaction.
                    default: // "Select"
                        _uiDocument.Selection.SetElementIds(elementIds);
                        break;
                }

                // Set only after the mode succeeds, so an exception skips it and the form stays
                // open.
                SelectionApplied = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(
                    "Failed to apply selection: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
