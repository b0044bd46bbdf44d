/*
 * Holds error-check findings as BendErrorRow values and shows them in ErrorCheckResultsForm. The
 * form lists them under a summary, one check box per row, and colours each row by its Issue text.
 * A header check box toggles every row, and shift-click checks a range. The _suppressCheckEvents
 * flag stops the header and the row updates from triggering each other. Apply parses element ids
 * from the checked rows' comma-separated ElementIds text, then selects them, isolates them
 * permanently or isolates them temporarily in the active view, and closes with OK; a failure shows
 * a message and keeps the form open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Drawing;
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace alleBex.BendId.Integration.UI;

/// <summary>
/// ElementIds holds comma-separated numeric ids, which ApplySelectionMode parses back into
/// ElementId values.
/// </summary>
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
    /// <summary>
    /// -1 means no row has been clicked yet, so a shift-click has no anchor and changes only its
    /// own row.
    /// </summary>
    private int _lastCheckedRowIndex = -1;
    /// <summary>
    /// Set while code writes check values, so the handlers that would otherwise react to those
    /// writes return early.
    /// </summary>
    private bool _suppressCheckEvents;

    public ErrorCheckResultsForm(string summary, IReadOnlyList<BendErrorRow> rows, UIDocument uiDocument)
    {
        // A null list is shown as an empty grid.
        rows ??= Array.Empty<BendErrorRow>();
        _uiDocument = uiDocument;
        Text = "Error Check";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MinimumSize = new Size(760, 380);
        ClientSize = new Size(940, 480);

        DataGridView grid = new()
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
        // The handlers test ColumnIndex 0 for this column, so it must stay first.
        grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "Selected",
            HeaderText = "",
            Width = 30,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            Resizable = DataGridViewTriState.False
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "BendId", HeaderText = "Bend Id", ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Issue", HeaderText = "Issue", ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ElementIds", HeaderText = "Element Ids", ReadOnly = true });

        foreach (BendErrorRow row in rows)
        {
            int index = grid.Rows.Add(false, row.BendId, row.Issue, row.ElementIds);
            // "Disconnected" wins over "Missing": an issue naming both is LightCoral, and one
            // naming neither is PeachPuff.
            Color backColor = row.Issue.IndexOf("Disconnected", StringComparison.OrdinalIgnoreCase) >= 0
                ? Color.LightCoral
                : row.Issue.IndexOf("Missing", StringComparison.OrdinalIgnoreCase) >= 0
                    ? Color.LightYellow
                    : Color.PeachPuff;
            foreach (DataGridViewCell cell in grid.Rows[index].Cells)
            {
                cell.Style.BackColor = backColor;
            }
        }

        CheckBox headerCheckBox = new()
        {
            AutoSize = false,
            CheckAlign = ContentAlignment.MiddleCenter
        };
        ToolTip headerToolTip = new();
        headerToolTip.SetToolTip(headerCheckBox, "Check or uncheck every row.");
        // Added as a child of the grid so it can sit over the empty header cell of the check
        // column.
        grid.Controls.Add(headerCheckBox);

        void PositionHeaderCheckBox()
        {
            // Row index -1 gives the header cell. Its rectangle is empty before layout or when the
            // column is scrolled out of view, and the box then keeps its last position.
            Rectangle headerRect = grid.GetCellDisplayRectangle(0, -1, false);
            if (headerRect.Width <= 0 || headerRect.Height <= 0)
            {
                return;
            }

            // Example: a 24 by 30 header gives 24 - 8 = 16 pixels, while an 18-pixel header gives
            // 10, raised to the 13-pixel floor.
            int boxSize = Math.Max(13, Math.Min(headerRect.Height, headerRect.Width) - 8);
            headerCheckBox.Size = new Size(boxSize, boxSize);
            headerCheckBox.Location = new Point(
                headerRect.X + ((headerRect.Width - boxSize) / 2),
                headerRect.Y + ((headerRect.Height - boxSize) / 2));
        }

        grid.HandleCreated += (_, _) => PositionHeaderCheckBox();
        grid.Resize += (_, _) => PositionHeaderCheckBox();
        grid.Scroll += (_, _) => PositionHeaderCheckBox();
        grid.ColumnWidthChanged += (_, _) => PositionHeaderCheckBox();

        void SyncHeaderCheckBoxForEmptyOrUnchecked()
        {
            // An empty grid leaves the header unchecked, and any row whose value is not true
            // unchecks it.
            bool allChecked = grid.Rows.Count > 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                object? value = row.Cells["Selected"].Value;
                if (value is not bool isChecked || !isChecked)
                {
                    allChecked = false;
                    break;
                }
            }

            // Without the flag, setting Checked would fire the header handler and overwrite every
            // row with this value.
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

            // Suppression stops CellValueChanged from re-scanning all rows once for each row
            // written here.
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

            // A clicked check box cell stays in edit mode until committed, so without this the
            // value read below would still be the old state.
            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            bool currentChecked = grid.Rows[e.RowIndex].Cells["Selected"].Value is bool b && b;

            bool shiftHeld = (ModifierKeys & Keys.Shift) == Keys.Shift;
            // Example: anchor row 2 and a shift-click on row 5 set rows 2 to 5 to row 5's new
            // state. The anchor must still be a valid index.
            if (shiftHeld && _lastCheckedRowIndex >= 0 && _lastCheckedRowIndex < grid.Rows.Count)
            {
                int start = Math.Min(_lastCheckedRowIndex, e.RowIndex);
                int end = Math.Max(_lastCheckedRowIndex, e.RowIndex);
                _suppressCheckEvents = true;
                for (int i = start; i <= end; i++)
                {
                    grid.Rows[i].Cells["Selected"].Value = currentChecked;
                }
                _suppressCheckEvents = false;
            }

            _lastCheckedRowIndex = e.RowIndex;
            // Runs even after a range write, because the suppressed writes did not update the
            // header themselves.
            SyncHeaderCheckBoxForEmptyOrUnchecked();
        };

        grid.CellValueChanged += (_, e) =>
        {
            // Catches check changes made outside the suppressed blocks, keeping the header in step
            // with the rows.
            if (!_suppressCheckEvents && e.ColumnIndex == 0 && e.RowIndex >= 0)
            {
                SyncHeaderCheckBoxForEmptyOrUnchecked();
            }
        };

        Label labelSummary = new()
        {
            Dock = DockStyle.Top,
            Height = 104,
            Text = summary,
            Padding = new Padding(10, 8, 10, 0)
        };

        // Bottom panel
        Panel footerPanel = new() { Dock = DockStyle.Bottom, Height = 40 };

        ComboBox selectionModeCombo = new()
        {
            Width = 140,
            Height = 24,
            Top = 8,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        // These item texts are the exact strings ApplySelectionMode switches on; any other text
        // falls through to selection.
        selectionModeCombo.Items.Add("Select");
        selectionModeCombo.Items.Add("Isolate");
        selectionModeCombo.Items.Add("Temporary Isolate");
        selectionModeCombo.SelectedIndex = 0;

        Button applyButton = new()
        {
            Text = "Apply",
            Width = 90,
            Height = 30,
            Top = 5,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        applyButton.Click += (_, _) => ApplySelectionMode(grid, selectionModeCombo.SelectedItem?.ToString());

        Button closeButton = new()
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

        // Position controls on resize
        footerPanel.Resize += (_, _) =>
        {
            // Keeps Apply 4 pixels from the right edge and the combo 8 pixels to its left.
            // Example: a 900-pixel panel puts Apply at 806 and the combo at 658.
            applyButton.Left = footerPanel.ClientSize.Width - applyButton.Width - 4;
            selectionModeCombo.Left = applyButton.Left - selectionModeCombo.Width - 8;
        };

        // Escape closes the form through the Close button, with Cancel as the result.
        CancelButton = closeButton;

        // The fill-docked grid is added before the top and bottom docked controls so it takes only
        // the space they leave.
        Controls.Add(grid);
        Controls.Add(labelSummary);
        Controls.Add(footerPanel);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    private void ApplySelectionMode(DataGridView grid, string? mode)
    {
        List<ElementId> ids = new();
        foreach (DataGridViewRow row in grid.Rows)
        {
            object? value = row.Cells["Selected"].Value;
            // Only a boolean true counts; unchecked rows and rows never touched, whose value is
            // null, are skipped.
            if (value is not true)
            {
                continue;
            }

            string idsText = row.Cells["ElementIds"].Value?.ToString() ?? string.Empty;
            // Parts that do not parse as numbers are dropped, and ids repeated across checked rows
            // are all kept.
            foreach (string part in idsText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(part.Trim(), out long id))
                {
                    ids.Add(new ElementId(id));
                }
            }
        }

        // With no usable id the form stays open so the user can check rows and try again.
        if (ids.Count == 0)
        {
            MessageBox.Show("Please check at least one row.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            switch (mode)
            {
                case "Isolate":
                    using (Transaction tx = new Transaction(_uiDocument.Document, "Isolate Elements"))
                    {
                        tx.Start();
                        // Isolation is applied temporarily and then converted to permanent within
                        // the same transaction, so both changes commit together.
                        _uiDocument.Document.ActiveView.IsolateElementsTemporary(ids);
                        _uiDocument.Document.ActiveView.ConvertTemporaryHideIsolateToPermanent();
                        tx.Commit();
                    }
                    break;

                case "Temporary Isolate":
                    using (Transaction tx = new Transaction(_uiDocument.Document, "Temporary Isolate Elements"))
                    {
                        tx.Start();
                        _uiDocument.Document.ActiveView.IsolateElementsTemporary(ids);
                        tx.Commit();
                    }
                    break;

                default: // Select
                    // Changing the selection needs no transaction, and this branch also handles a
                    // null mode.
                    _uiDocument.Selection.SetElementIds(ids);
                    break;
            }
            // Only reached after the chosen action succeeds, so the caller sees OK only when
            // something was applied.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the form stays open, and the using block disposes any transaction that
            // was not committed.
            MessageBox.Show("Failed to apply selection: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
