/*
 * Shows an OptimizeRunResult as a read-only grid of rows per material and size, which can be
 * switched to rows per run, each view ending in a bold total row. The constructor builds a header,
 * the grid, an optional failures box and a footer, then fills the grid once in the per-material
 * view. Ticking or clearing the checkbox rebuilds the grid. Export Summary writes whatever the
 * grid currently shows, so the CSV follows the chosen view and includes the total row. The
 * diagnostics button appears only on request; it hands a desktop path to
 * DiagnosticsLogger.TryExport and reports the result.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using alleBex.BendId.Integration.Core;

namespace alleBex.BendId.Integration.UI;

internal sealed class OptimizeRunSummaryForm : Form
{
    /// <summary>
    /// Kept so PopulateGrid can rebuild from either row set each time the view is switched.
    /// </summary>
    private readonly OptimizeRunResult _result;
    private readonly DataGridView _grid;
    private Font? _totalFont;

    public OptimizeRunSummaryForm(OptimizeRunResult result, bool offerDebugExport, Action? openSettings = null)
    {
        _result = result;
        Disposed += delegate { _totalFont?.Dispose(); };
        Text = "Optimize Run";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MinimumSize = new Size(720, 380);
        ClientSize = new Size(860, 460);

        var headerPanel = new Panel { Dock = DockStyle.Top, Height = 62 };
        // Stays null when no settings callback is passed, and the header Resize handler checks for
        // that before placing it.
        Button? settingsButton = null;
        if (openSettings is not null)
        {
            settingsButton = new Button { Width = 28, Height = 28, Top = 4, Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat };
            settingsButton.FlatAppearance.BorderSize = 0;
            // If the icon file is missing or cannot be loaded, the button falls back to a gear
            // character.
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
            new ToolTip().SetToolTip(settingsButton, "Native Bend Settings");
            settingsButton.Click += (_, _) => openSettings();
            headerPanel.Controls.Add(settingsButton);
        }
        var title = new Label { Text = "Optimization Summary", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Top = 37, Left = 10 };
        var byRunCheckBox = new CheckBox { Text = "Summarize by Run", AutoSize = true, Top = 35, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // The rebuild also clears the columns, because the Run Id column exists only in the
        // per-run view.
        byRunCheckBox.CheckedChanged += (_, _) => PopulateGrid(byRunCheckBox.Checked);
        var timeLabel = new Label { Text = $"Processing time: {FormatDuration(result.ProcessingTime)}", AutoSize = true, Top = 37, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        headerPanel.Controls.Add(title);
        headerPanel.Controls.Add(byRunCheckBox);
        headerPanel.Controls.Add(timeLabel);
        // Right-anchored controls are placed by hand from the panel width. The time label sits 12
        // px from the right edge, the checkbox 24 px left of the label, and the settings button 8
        // px from the edge. For example, at width 860 with a 150 px label, the label's Left is
        // 698.
        headerPanel.Resize += (_, _) =>
        {
            if (settingsButton is not null)
            {
                settingsButton.Left = headerPanel.ClientSize.Width - settingsButton.Width - 8;
            }
            timeLabel.Left = headerPanel.ClientSize.Width - timeLabel.Width - 12;
            byRunCheckBox.Left = timeLabel.Left - byRunCheckBox.Width - 24;
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false
        };
        // Padding around the grid so the outer column headers (Bends, Waste…)
        // don't sit directly against the form's left/right edges.
        var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 4, 10, 8) };
        gridPanel.Controls.Add(_grid);

        var footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        // Enabled only when the per-material row set is non-empty.
        var exportSummaryButton = new Button { Text = "Export Summary", Width = 120, Height = 30, Top = 5, Left = 4, Anchor = AnchorStyles.Top | AnchorStyles.Left, Enabled = result.Rows.Count > 0 };
        exportSummaryButton.Click += (_, _) => ExportSummary(_grid);
        var closeButton = new Button { Text = "Close", Width = 90, Height = 30, Top = 5, Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
        footerPanel.Controls.Add(exportSummaryButton);
        footerPanel.Controls.Add(closeButton);
        if (offerDebugExport)
        {
            var exportDebugButton = new Button { Text = "Export Diagnostics", Width = 130, Height = 30, Top = 5, Left = exportSummaryButton.Right + 8, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            new ToolTip { AutoPopDelay = 30000 }.SetToolTip(exportDebugButton, "Exports feature activity, errors, and diagnostic information for troubleshooting and tool improvement.\nSend this export to Support along with a copy of the model or optimized area to help investigate\nand resolve any issues encountered.");
            exportDebugButton.Click += (_, _) => ExportDebugLog();
            footerPanel.Controls.Add(exportDebugButton);
        }
        // Keeps the Close button 4 px from the right edge as the footer resizes.
        footerPanel.Resize += (_, _) => closeButton.Left = footerPanel.ClientSize.Width - closeButton.Width - 4;
        CancelButton = closeButton;

        // WinForms docks the last-added controls first. The fill panel is added first, so it takes
        // only the space left after the header, failures box and footer. The footer is added last,
        // so it docks at the very bottom, below the failures box.
        Controls.Add(gridPanel);
        Controls.Add(headerPanel);
        if (result.Failures.Count > 0)
        {
            // The height grows by 16 px per failure from a base of 22, capped at 110. Three
            // failures give 70; six or more give 110.
            var failures = new TextBox
            {
                Dock = DockStyle.Bottom,
                Height = Math.Min(110, 22 + result.Failures.Count * 16),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                ForeColor = Color.Firebrick,
                Text = "Skipped (the elements involved are selected in the model):" + Environment.NewLine + string.Join(Environment.NewLine, result.Failures)
            };
            Controls.Add(failures);
        }
        Controls.Add(footerPanel);

        // The first view is per material and size, matching the checkbox's unchecked starting
        // state.
        PopulateGrid(false);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    /// <summary>
    /// Clears and recreates both columns and rows for the chosen view. In by-run mode it adds a
    /// leading Run Id column and reads RunRows instead of Rows.
    /// </summary>
    private void PopulateGrid(bool byRun)
    {
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        _grid.Columns.Clear();

        if (byRun)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RunId", HeaderText = "Run Id", FillWeight = 100 });
        }
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Material", HeaderText = "Material", FillWeight = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Size", HeaderText = "Size", FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LinearFt", HeaderText = "Linear Ft", FillWeight = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Bends", HeaderText = "Bends", FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Waste", HeaderText = "Waste", FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Couplings", HeaderText = "Couplings", FillWeight = 80 });

        foreach (DataGridViewColumn column in _grid.Columns)
        {
            // Numeric columns are right-aligned, and the three text columns keep the default
            // alignment.
            if (column.Name != "RunId" && column.Name != "Material" && column.Name != "Size")
            {
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }

        var rows = byRun ? _result.RunRows : _result.Rows;
        foreach (var row in rows)
        {
            // Values must follow the column order, so the Run Id is added only when that column
            // exists.
            var values = new List<object?>();
            if (byRun)
            {
                values.Add(row.RunId);
            }
            values.Add(row.Material);
            values.Add(row.Size);
            values.Add(FormatFeet(row.LinearFeet));
            values.Add(row.BendCount.ToString(CultureInfo.InvariantCulture));
            values.Add(FormatPercent(row.WastePercent));
            values.Add(row.CouplingCount.ToString(CultureInfo.InvariantCulture));
            _grid.Rows.Add(values.ToArray());
        }

        // With no rows there is no total row, so an empty grid stays empty.
        if (rows.Count > 0)
        {
            var totalLinearFeet = rows.Sum(row => row.LinearFeet);
            var totalWasteFeet = rows.Sum(row => row.WasteFeet);
            // "Total" goes in the first column. Empty strings pad the remaining text columns so
            // the sums line up: one pad (Size) per material, two pads (Material, Size) per run.
            var totalValues = new List<object?> { "Total" };
            if (byRun)
            {
                totalValues.Add(string.Empty);
            }
            totalValues.Add(string.Empty);
            totalValues.Add(FormatFeet(totalLinearFeet));
            totalValues.Add(rows.Sum(row => row.BendCount).ToString(CultureInfo.InvariantCulture));
            // Waste is weighted by length from the summed WasteFeet rather than averaged over row
            // percentages. For example, 2 ft waste on 40 ft plus 1 ft on 10 ft gives 3/50 = 6.0%,
            // not (5.0 + 10.0)/2 = 7.5%. A zero total length shows 0.0%.
            totalValues.Add(FormatPercent(totalLinearFeet > 0 ? totalWasteFeet / totalLinearFeet * 100 : 0));
            totalValues.Add(rows.Sum(row => row.CouplingCount).ToString(CultureInfo.InvariantCulture));
            var totalIndex = _grid.Rows.Add(totalValues.ToArray());
            foreach (DataGridViewCell totalCell in _grid.Rows[totalIndex].Cells)
            {
                totalCell.Style.Font = _totalFont ??= new Font(Font, FontStyle.Bold);
            }
        }

        _grid.ResumeLayout();
    }

    /// <summary>
    /// Looks in a Resources folder beside the executing assembly. It returns null if the directory
    /// is unknown, the file is absent or loading throws.
    /// </summary>
    private static Image? TryLoadIconImage(string fileName)
    {
        try
        {
            var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                return null;
            }
            var iconPath = Path.Combine(assemblyDirectory, "Resources", fileName);
            return File.Exists(iconPath) ? Image.FromFile(iconPath) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shows up to two decimals, drops trailing zeros and adds a foot mark: 12.5 becomes "12.5'",
    /// 3.456 becomes "3.46'". The invariant culture keeps a dot decimal separator, so the CSV
    /// columns do not gain extra commas.
    /// </summary>
    private static string FormatFeet(double feet) => $"{feet.ToString("0.##", CultureInfo.InvariantCulture)}'";
    private static string FormatPercent(double percent) => $"{percent.ToString("0.0", CultureInfo.InvariantCulture)}%";

    /// <summary>
    /// Under a minute, it shows seconds with one decimal, so 42.37 s becomes "42.4s". Otherwise it
    /// shows whole minutes plus the remaining seconds, so 125.6 s becomes "2m 5s".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
        => duration.TotalMinutes >= 1
            ? $"{(int)duration.TotalMinutes}m {duration.Seconds}s"
            : $"{duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)}s";

    /// <summary>
    /// Writes the displayed cell strings, so units, percent signs and the total row appear in the
    /// file exactly as shown.
    /// </summary>
    private void ExportSummary(DataGridView grid)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Export Summary",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = "csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            FileName = $"alleBex-OptimizeRun-Summary_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };
        // Cancelling the dialog returns without writing anything.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var lines = new List<string>();
            lines.Add(string.Join(",", grid.Columns.Cast<DataGridViewColumn>().Select(column => CsvField(column.HeaderText))));
            lines.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(row => string.Join(",", row.Cells.Cast<DataGridViewCell>().Select(cell => CsvField(cell.Value?.ToString())))));
            File.WriteAllLines(dialog.FileName, lines);
            MessageBox.Show(this, $"Summary exported to:\n{dialog.FileName}", "Export Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, $"The summary could not be exported: {exception.Message}", "Export Summary", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or line break, and doubles any inner
    /// quotes: a"b becomes "a""b". A null value becomes an empty field.
    /// </summary>
    private static string CsvField(string? value)
    {
        var text = value ?? string.Empty;
        return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }

    /// <summary>
    /// Saves to a timestamped file on the desktop without asking for a location. TryExport's
    /// boolean picks the message text and icon.
    /// </summary>
    private void ExportDebugLog()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var filePath = Path.Combine(desktop, $"alleBex-OptimizeRun-Debug_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        var exported = DiagnosticsLogger.TryExport(filePath);
        MessageBox.Show(this, exported ? $"Debug log saved to:\n{filePath}" : "The debug log could not be exported.", "Export Debug", MessageBoxButtons.OK, exported ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }
}
