using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Button = System.Windows.Forms.Button;
using ComboBox = System.Windows.Forms.ComboBox;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace alleBex.BendId.Integration.UI
{
    internal sealed class BendErrorRow
    {
        public BendErrorRow(string bendId, string issue, string elementIds)
        {
            BendId = bendId;
            Issue = issue;
            ElementIds = elementIds;
        }

        public string BendId { get; }
        public string Issue { get; }
        public string ElementIds { get; }
    }

    internal sealed class ErrorCheckResultsForm : Form
    {
        private readonly UIDocument _uiDocument;
        private int _lastCheckedRowIndex = -1;
        private bool _suppressCheckEvents;

        public ErrorCheckResultsForm(string summary, IReadOnlyList<BendErrorRow> rows, UIDocument uiDocument)
        {
            rows ??= System.Array.Empty<BendErrorRow>();
            _uiDocument = uiDocument;
            Text = "Error Check";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(760, 380);
            ClientSize = new System.Drawing.Size(940, 480);

            var grid = new DataGridView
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

            grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Selected",
                HeaderText = "",
                Width = 30,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Resizable = DataGridViewTriState.False
            });

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "BendId",
                HeaderText = "Bend Id",
                ReadOnly = true
            });

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Issue",
                HeaderText = "Issue",
                ReadOnly = true
            });

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ElementIds",
                HeaderText = "Element Ids",
                ReadOnly = true
            });

            foreach (var item in rows)
            {
                var rowIndex = grid.Rows.Add(false, item.BendId, item.Issue, item.ElementIds);
                var backColor = item.Issue.IndexOf("Disconnected", System.StringComparison.OrdinalIgnoreCase) >= 0
                    ? System.Drawing.Color.LightCoral
                    : item.Issue.IndexOf("Missing", System.StringComparison.OrdinalIgnoreCase) >= 0
                        ? System.Drawing.Color.LightYellow
                        : System.Drawing.Color.PeachPuff;
                foreach (DataGridViewCell cell in grid.Rows[rowIndex].Cells)
                {
                    cell.Style.BackColor = backColor;
                }
            }

            var headerCheckBox = new System.Windows.Forms.CheckBox
            {
                AutoSize = false,
                CheckAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            var headerToolTip = new System.Windows.Forms.ToolTip();
            headerToolTip.SetToolTip(headerCheckBox, "Check or uncheck every row.");
            grid.Controls.Add(headerCheckBox);

            void UpdateHeaderCheckBoxLocation()
            {
                var rect = grid.GetCellDisplayRectangle(0, -1, false);
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    return;
                }

                var size = System.Math.Max(13, System.Math.Min(rect.Height, rect.Width) - 8);
                headerCheckBox.Size = new System.Drawing.Size(size, size);
                headerCheckBox.Location = new System.Drawing.Point(
                    rect.X + (rect.Width - size) / 2,
                    rect.Y + (rect.Height - size) / 2);
            }

            grid.HandleCreated += (_, _) => UpdateHeaderCheckBoxLocation();
            grid.Resize += (_, _) => UpdateHeaderCheckBoxLocation();
            grid.Scroll += (_, _) => UpdateHeaderCheckBoxLocation();
            grid.ColumnWidthChanged += (_, _) => UpdateHeaderCheckBoxLocation();

            void UpdateHeaderCheckBoxState()
            {
                var allChecked = grid.Rows.Count > 0;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    var value = row.Cells["Selected"].Value;
                    if (value is not bool shouldCheck || !shouldCheck)
                    {
                        allChecked = false;
                        break;
                    }
                }

                _suppressCheckEvents = true;
                headerCheckBox.Checked = allChecked;
                _suppressCheckEvents = false;
            }

            headerCheckBox.CheckedChanged += (_, _) =>
            {
                if (_suppressCheckEvents)
                {
                    return;
                }

                _suppressCheckEvents = true;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    row.Cells["Selected"].Value = headerCheckBox.Checked;
                }

                _suppressCheckEvents = false;
            };

            grid.CellContentClick += (_, e) =>
            {
                if (e.ColumnIndex != 0 || e.RowIndex < 0)
                {
                    return;
                }

                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                var value = grid.Rows[e.RowIndex].Cells["Selected"].Value;
                var shouldCheck = value is bool b && b;

                var shiftPressed = (Control.ModifierKeys & Keys.Shift) != 0;
                if (shiftPressed && _lastCheckedRowIndex >= 0 && _lastCheckedRowIndex < grid.Rows.Count)
                {
                    var start = System.Math.Min(_lastCheckedRowIndex, e.RowIndex);
                    var end = System.Math.Max(_lastCheckedRowIndex, e.RowIndex);

                    _suppressCheckEvents = true;
                    for (var rangeIndex = start; rangeIndex <= end; rangeIndex++)
                    {
                        grid.Rows[rangeIndex].Cells["Selected"].Value = shouldCheck;
                    }

                    _suppressCheckEvents = false;
                }

                _lastCheckedRowIndex = e.RowIndex;
                UpdateHeaderCheckBoxState();
            };

            grid.CellValueChanged += (_, e) =>
            {
                if (_suppressCheckEvents || e.ColumnIndex != 0 || e.RowIndex < 0)
                {
                    return;
                }

                UpdateHeaderCheckBoxState();
            };

            var footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40
            };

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

            var applyButton = new Button
            {
                Text = "Apply",
                Width = 90,
                Height = 30,
                Top = 5,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            applyButton.Click += (_, _) =>
            {
                ApplySelectionMode(grid, selectionModeCombo.SelectedItem?.ToString());
            };

            var closeButton = new Button
            {
                Text = "Close",
                Width = 90,
                Height = 30,
                Top = 5,
                Left = 4,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                DialogResult = DialogResult.Cancel
            };

            footerPanel.Controls.Add(closeButton);
            footerPanel.Controls.Add(selectionModeCombo);
            footerPanel.Controls.Add(applyButton);
            footerPanel.Resize += (_, _) =>
            {
                applyButton.Left = footerPanel.ClientSize.Width - applyButton.Width - 4;
                selectionModeCombo.Left = applyButton.Left - selectionModeCombo.Width - 8;
            };

            var summaryLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 104,
                Text = summary,
                Padding = new Padding(10, 8, 10, 0)
            };

            CancelButton = closeButton;
            Controls.Add(grid);
            Controls.Add(summaryLabel);
            Controls.Add(footerPanel);
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        private void ApplySelectionMode(DataGridView grid, string mode)
        {
            var elementIds = new List<ElementId>();

            foreach (DataGridViewRow row in grid.Rows)
            {
                var checkBoxValue = row.Cells["Selected"].Value;
                var isChecked = checkBoxValue is bool b && b;
                if (!isChecked)
                {
                    continue;
                }

                var idText = row.Cells["ElementIds"].Value?.ToString() ?? string.Empty;
                var parts = idText.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    if (long.TryParse(part.Trim(), out var idValue))
                    {
                        elementIds.Add(new ElementId(idValue));
                    }
                }
            }

            if (elementIds.Count == 0)
            {
                MessageBox.Show(
                    "Please check at least one row.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                switch (mode)
                {
                    case "Isolate":
                        using (var transaction = new Transaction(_uiDocument.Document, "Isolate Elements"))
                        {
                            transaction.Start();
                            _uiDocument.Document.ActiveView.IsolateElementsTemporary(elementIds);
                            _uiDocument.Document.ActiveView.ConvertTemporaryHideIsolateToPermanent();
                            transaction.Commit();
                        }

                        break;
                    case "Temporary Isolate":
                        using (var transaction = new Transaction(_uiDocument.Document, "Temporary Isolate Elements"))
                        {
                            transaction.Start();
                            _uiDocument.Document.ActiveView.IsolateElementsTemporary(elementIds);
                            transaction.Commit();
                        }

                        break;
                    default:
                        _uiDocument.Selection.SetElementIds(elementIds);
                        break;
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    "Failed to apply selection: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
