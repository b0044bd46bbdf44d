using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.UI
{
    internal sealed class BendIdResultsForm : Form
    {
        private readonly double _lengthThresholdFeet;
        private readonly double _lengthToleranceFeet;
        private readonly UIDocument _uiDocument;
        private readonly ComboBox _profileComboBox;
        private readonly DataGridView _fabricationGrid;

        public bool SelectionApplied { get; private set; }

        public BendIdResultsForm(
            IReadOnlyList<BendIdGeneratedRow> rows,
            string runIdParameterName,
            string targetParameterName,
            double lengthThresholdFeet,
            UIDocument uiDocument,
            double lengthToleranceFeet = 1.0 / 192.0)
        {
            if (rows == null)
                rows = Array.Empty<BendIdGeneratedRow>();

            _lengthThresholdFeet = lengthThresholdFeet;
            _lengthToleranceFeet = Math.Max(0.0, lengthToleranceFeet);
            _uiDocument = uiDocument;

            Text = "Generated Bend Id Results";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MinimumSize = new Size(1000, 420);
            ClientSize = new Size(1200, 550);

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

            AcceptButton = closeButton;
            CancelButton = closeButton;

            TabControl tabControl = new TabControl
            {
                Left = 12,
                Top = 8,
                Width = ClientSize.Width - 24,
                Height = ClientSize.Height - 58,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            // ================================================================
            // TAB 1 — Bend Data
            // ================================================================
            TabPage bendDataTab = BuildBendDataPage(rows, runIdParameterName, targetParameterName);
            tabControl.TabPages.Add(bendDataTab);

            // ================================================================
            // TAB 2 — Fabrication Data (alleBex data profile)
            // ================================================================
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

            _fabricationGrid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Selected",
                HeaderText = "",
                Width = 30,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Resizable = DataGridViewTriState.False
            });
            _fabricationGrid.CellFormatting += OnFabricationCellFormatting;

            Panel profilePanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40
            };

            Label profileLabel = new Label
            {
                Left = 4,
                Top = 12,
                Width = 80,
                Text = "Data Profile"
            };

            _profileComboBox = new ComboBox
            {
                Left = 88,
                Top = 8,
                Width = 280,
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            Button loadButton = new Button
            {
                Text = "Load",
                Left = 376,
                Top = 7,
                Width = 80,
                Height = 26
            };
            loadButton.Click += (_, __) => OnLoadFabricationData(loadButton);

            profilePanel.Controls.Add(profileLabel);
            profilePanel.Controls.Add(_profileComboBox);
            profilePanel.Controls.Add(loadButton);

            Panel fabricationFooterPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40
            };

            var fabricationModeCombo = new ComboBox
            {
                Width = 140,
                Height = 24,
                Top = 8,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            fabricationModeCombo.Items.Add("Select");
            fabricationModeCombo.Items.Add("Isolate");
            fabricationModeCombo.Items.Add("Temporary Isolate");
            fabricationModeCombo.SelectedIndex = 0;

            var fabricationSelectButton = new Button
            {
                Text = "Select",
                Width = 90,
                Height = 30,
                Top = 5,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            fabricationSelectButton.Click += (_, __) => OnFabricationSelect(fabricationModeCombo.SelectedItem?.ToString());

            fabricationFooterPanel.Controls.Add(fabricationModeCombo);
            fabricationFooterPanel.Controls.Add(fabricationSelectButton);
            fabricationFooterPanel.Resize += (_, __) =>
            {
                fabricationSelectButton.Left = fabricationFooterPanel.ClientSize.Width - fabricationSelectButton.Width - 4;
                fabricationModeCombo.Left = fabricationSelectButton.Left - fabricationModeCombo.Width - 8;
            };

            fabricationTab.Controls.Add(_fabricationGrid);
            fabricationTab.Controls.Add(profilePanel);
            fabricationTab.Controls.Add(fabricationFooterPanel);

            tabControl.TabPages.Add(fabricationTab);

            PopulateProfileNames();

            Controls.Add(tabControl);
            Controls.Add(closeButton);

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        private TabPage BuildBendDataPage(
            IReadOnlyList<BendIdGeneratedRow> rows,
            string runIdParameterName,
            string targetParameterName)
        {
            TabPage page = new TabPage("Bend Data");

            Label summaryLabel = new Label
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

            DataGridViewCheckBoxColumn selectedColumn = new DataGridViewCheckBoxColumn
            {
                Name = "Selected",
                HeaderText = "",
                Width = 30,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Resizable = DataGridViewTriState.False
            };
            grid.Columns.Add(selectedColumn);

            DataGridViewTextBoxColumn bendIdColumn = new DataGridViewTextBoxColumn
            {
                Name = "BendId",
                HeaderText = "Bend Id",
                ReadOnly = true
            };
            bendIdColumn.HeaderCell.ToolTipText = targetParameterName;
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

            DataGridViewTextBoxColumn runIdColumn = new DataGridViewTextBoxColumn
            {
                Name = "RunIdValue",
                HeaderText = "Run Id",
                ReadOnly = true
            };
            runIdColumn.HeaderCell.ToolTipText = runIdParameterName;
            grid.Columns.Add(runIdColumn);

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ElementIds",
                HeaderText = "Element Ids",
                ReadOnly = true
            });

            grid.SortCompare += (_, e) =>
            {
                if (e.Column.Name != "CalculatedLengthFeet" && e.Column.Name != "ElongationInches")
                    return;

                double v1 = (grid.Rows[e.RowIndex1].Cells[e.Column.Index].Tag as double?) ?? 0.0;
                double v2 = (grid.Rows[e.RowIndex2].Cells[e.Column.Index].Tag as double?) ?? 0.0;

                e.SortResult = v1.CompareTo(v2);
                e.Handled = true;
            };

            Color highlightColor = Color.LightCoral;

            foreach (BendIdGeneratedRow row in rows)
            {
                int rowIndex = grid.Rows.Add(new object[]
                {
                    false,
                    row.BendId,
                    LengthText.FormatFeetAsFeetInches(row.CalculatedLengthFeet, 64),
                    LengthText.FormatFeetAsFractionalInches(row.ElongationInches / 12.0, 64),
                    row.RunIdValue,
                    row.ElementIds
                });

                grid.Rows[rowIndex].Cells["CalculatedLengthFeet"].Tag = row.CalculatedLengthFeet;
                grid.Rows[rowIndex].Cells["ElongationInches"].Tag = row.ElongationInches;

                double limit = _lengthThresholdFeet + _lengthToleranceFeet;
                double rounded = Math.Round(row.CalculatedLengthFeet, 3, MidpointRounding.AwayFromZero);
                double roundedLimit = Math.Round(limit, 3, MidpointRounding.AwayFromZero);

                if (rounded > roundedLimit)
                {
                    foreach (DataGridViewCell cell in grid.Rows[rowIndex].Cells)
                        cell.Style.BackColor = highlightColor;
                }
            }

            // Footer with export and selection buttons
            Panel footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40
            };

            Button exportButton = new Button
            {
                Text = "Export to CSV",
                Width = 100,
                Height = 30,
                Left = 4,
                Top = 5,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            exportButton.Click += (_, __) => ExportToCSV(grid);

            var selectionModeCombo = new ComboBox
            {
                Width = 140,
                Height = 24,
                Top = 8,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            selectionModeCombo.Items.Add("Select");
            selectionModeCombo.Items.Add("Isolate");
            selectionModeCombo.Items.Add("Temporary Isolate");
            selectionModeCombo.SelectedIndex = 0;

            var selectButton = new Button
            {
                Text = "Select",
                Width = 90,
                Height = 30,
                Top = 5,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            selectButton.Click += (_, __) => ApplySelectionMode(grid, selectionModeCombo.SelectedItem?.ToString());

            footerPanel.Controls.Add(exportButton);
            footerPanel.Controls.Add(selectionModeCombo);
            footerPanel.Controls.Add(selectButton);
            footerPanel.Resize += (_, __) =>
            {
                selectButton.Left = footerPanel.ClientSize.Width - selectButton.Width - 4;
                selectionModeCombo.Left = selectButton.Left - selectionModeCombo.Width - 8;
            };

            page.Controls.Add(grid);
            page.Controls.Add(summaryLabel);
            page.Controls.Add(footerPanel);

            return page;
        }

        private void PopulateProfileNames()
        {
            try
            {
                IEnumerable<string> names = AlleBexDataProfileApi.GetExportProfileNames(_uiDocument.Document);

                foreach (string name in names)
                    _profileComboBox.Items.Add(name);

                if (_profileComboBox.Items.Count > 0)
                    _profileComboBox.SelectedIndex = 0;
            }
            catch
            {
                // API not available — profile combo stays empty, Load button will prompt user.
            }
        }

        private void OnLoadFabricationData(Button loadButton)
        {
            string profileName = _profileComboBox.SelectedItem as string;
            if (profileName == null || string.IsNullOrWhiteSpace(profileName))
            {
                MessageBox.Show(
                    AlleBexDataProfileApi.IsAvailable
                        ? "Select an alleBex data profile."
                        : "The alleBex data profile API is not available.",
                    "Fabrication Data", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            IReadOnlyList<ElementId> elementIds = CollectCurrentViewElementIds();
            if (elementIds.Count == 0)
            {
                MessageBox.Show("No conduit or conduit fitting elements were found in the current view.",
                    "Fabrication Data", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                loadButton.Enabled = false;
                UseWaitCursor = true;
                Cursor.Current = Cursors.WaitCursor;

                DataTable table = AlleBexDataProfileApi.GetProfileData(
                    _uiDocument.Document, elementIds, profileName, includeEmptyRows: true);

                if (table == null)
                {
                    MessageBox.Show("The alleBex data profile API is not available.",
                        "Fabrication Data", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                _fabricationGrid.DataSource = table;

                DataGridViewColumn idColumn = _fabricationGrid.Columns["__id"];
                if (idColumn != null)
                    idColumn.Visible = false;

                foreach (DataGridViewColumn column in _fabricationGrid.Columns)
                    column.ReadOnly = column.Name != "Selected";

                DataGridViewColumn bendDataColumn = FindBendDataColumn();
                if (bendDataColumn != null)
                {
                    foreach (DataGridViewRow row in _fabricationGrid.Rows)
                    {
                        DataGridViewCell cell = row.Cells[bendDataColumn.Index];
                        cell.ToolTipText = cell.Value?.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                string detail = (ex is TargetInvocationException tie ? tie.InnerException : null)?.Message ?? ex.Message;
                MessageBox.Show("Failed to load fabrication data: " + detail,
                    "Fabrication Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
                Cursor.Current = Cursors.Default;
                loadButton.Enabled = true;
            }
        }

        private IReadOnlyList<ElementId> CollectCurrentViewElementIds()
        {
            Document doc = _uiDocument.Document;
            Autodesk.Revit.DB.View view = doc.ActiveView;

            var categoryFilter = new ElementMulticategoryFilter(new[]
            {
                BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_ConduitFitting
            });

            return new FilteredElementCollector(doc, view.Id)
                .WherePasses(categoryFilter)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();
        }

        private static void ExportToCSV(DataGridView grid)
        {
            using (var saveDialog = new SaveFileDialog())
            {
                saveDialog.Filter = "CSV Files (*.csv)|*.csv";
                saveDialog.DefaultExt = "csv";
                saveDialog.FileName = $"BendIdResults_{DateTime.Now:yyyyMMdd_HHmmss}";

                if (saveDialog.ShowDialog() != DialogResult.OK)
                    return;

                try
                {
                    using (var writer = new StreamWriter(saveDialog.FileName, false, Encoding.UTF8))
                    {
                        string header = string.Join(",", grid.Columns.Cast<DataGridViewColumn>()
                            .Select(col => EscapeCSV(col.HeaderText)));
                        writer.WriteLine(header);

                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            var cells = row.Cells.Cast<DataGridViewCell>()
                                .Select(cell => EscapeCSV(cell.Value?.ToString() ?? string.Empty))
                                .ToList();
                            writer.WriteLine(string.Join(",", cells));
                        }
                    }

                    MessageBox.Show($"Exported to {saveDialog.FileName}", "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to export: {ex.Message}", "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private static string EscapeCSV(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";

            return value;
        }

        private void ApplySelectionMode(DataGridView grid, string mode)
        {
            var selectedRows = new List<DataGridViewRow>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                object val = row.Cells["Selected"].Value;
                if (val is bool b && b)
                    selectedRows.Add(row);
            }

            if (selectedRows.Count == 0)
            {
                MessageBox.Show("Please check at least one row.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var allIds = new List<ElementId>();
            foreach (DataGridViewRow row in selectedRows)
            {
                string idsString = row.Cells["ElementIds"].Value?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(idsString))
                {
                    string[] parts = idsString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string idStr in parts)
                    {
                        if (long.TryParse(idStr.Trim(), out long value))
                            allIds.Add(new ElementId(value));
                    }
                }
            }

            if (allIds.Count == 0)
            {
                MessageBox.Show("No valid element IDs found in checked rows.", "Invalid Data", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ApplyModeAndClose(allIds, mode);
        }

        private DataGridViewColumn FindBendDataColumn()
        {
            return _fabricationGrid.Columns.Cast<DataGridViewColumn>()
                .FirstOrDefault(column => column.Name.Equals("BendData", StringComparison.OrdinalIgnoreCase));
        }

        private void OnFabricationCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex < 0 || !_fabricationGrid.Columns[e.ColumnIndex].Name.Equals("BendData", StringComparison.OrdinalIgnoreCase))
                return;

            if (e.Value is string text && !string.IsNullOrEmpty(text))
            {
                e.Value = StripFromFirstNumber(text);
                e.FormattingApplied = true;
            }
        }

        private static string StripFromFirstNumber(string text)
        {
            int index = text.IndexOfAny(new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
            string prefix = index >= 0 ? text.Substring(0, index) : text;
            return prefix.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private void OnFabricationSelect(string mode)
        {
            var uniqueIds = new HashSet<string>();
            foreach (DataGridViewRow row in _fabricationGrid.Rows)
            {
                var check = row.Cells["Selected"].Value;
                if (!(check is bool && (bool)check))
                    continue;

                if (row.DataBoundItem is DataRowView drv && drv.Row.Table.Columns.Contains("__id"))
                {
                    string uniqueId = drv["__id"] as string;
                    if (!string.IsNullOrWhiteSpace(uniqueId))
                        uniqueIds.Add(uniqueId);
                }
            }

            if (uniqueIds.Count == 0)
            {
                MessageBox.Show("Please check at least one row.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Document doc = _uiDocument.Document;
            List<ElementId> elementIds = uniqueIds
                .Select(uid => doc.GetElement(uid)?.Id)
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Cast<ElementId>()
                .ToList();

            if (elementIds.Count == 0)
            {
                MessageBox.Show("No valid elements were found for the checked rows.",
                    "Invalid Data", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ApplyModeAndClose(elementIds, mode);
        }

        private void ApplyModeAndClose(List<ElementId> elementIds, string mode)
        {
            try
            {
                switch (mode)
                {
                    case "Isolate":
                        using (Transaction transaction = new Transaction(_uiDocument.Document, "Isolate Elements"))
                        {
                            transaction.Start();
                            _uiDocument.Document.ActiveView.IsolateElementsTemporary(elementIds.ToList());
                            _uiDocument.Document.ActiveView.ConvertTemporaryHideIsolateToPermanent();
                            transaction.Commit();
                        }
                        break;

                    case "Temporary Isolate":
                        using (Transaction transaction = new Transaction(_uiDocument.Document, "Temporary Isolate Elements"))
                        {
                            transaction.Start();
                            _uiDocument.Document.ActiveView.IsolateElementsTemporary(elementIds.ToList());
                            transaction.Commit();
                        }
                        break;

                    default:
                        _uiDocument.Selection.SetElementIds(elementIds);
                        break;
                }

                SelectionApplied = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to apply selection: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
