// The host's part: answers the WinForms windows that a command opens. Each window is recorded with
// its longer texts and grid rows; the next answers type into it, check its boxes and click a
// button named by them, or else the window is closed.
using System.Windows.Forms;

internal static class WindowAnswers
{
    private static readonly Queue<string> Answers = new();
    private static System.Windows.Forms.Timer? _timer;

    public static List<string> Seen { get; } = new();

    /// <summary>Answers the windows that open on this thread's message loop from here on.</summary>
    public static void Start(IEnumerable<string> answers)
    {
        Answers.Clear();
        foreach (string answer in answers) Answers.Enqueue(answer);
        Seen.Clear();
        _timer ??= new System.Windows.Forms.Timer { Interval = 200 };
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>Windows left open after a command (a modeless pane) are answered while answers remain.</summary>
    public static void AnswerModelessWindows()
    {
        while (Answers.Count > 0 && Application.OpenForms.Cast<Form>().Any(form => form.Visible))
        {
            Application.DoEvents();
            if (Answers.Count > 0) OnTick(null, EventArgs.Empty);
        }

        Application.DoEvents();
    }

    // Only the newest visible window is answered: a dialog opened from another one comes first.
    private static void OnTick(object? sender, EventArgs e)
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Visible).Reverse().Take(1).ToList())
        {
            List<Control> controls = Flatten(form).ToList();
            Seen.Add("window: " + form.Text);
            foreach (Label label in controls.OfType<Label>().Where(label => label.Text.Length > 20))
                Seen.Add("  text: " + label.Text.Replace("\r", "").Replace("\n", " | "));
            foreach (DataGridView grid in controls.OfType<DataGridView>())
                foreach (DataGridViewRow row in grid.Rows)
                    Seen.Add("  row: " + string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Select(cell => cell.FormattedValue)));
            if (!Answer(form, controls)) form.Close();
        }
    }

    // Takes the answers meant for this window: "=text" types into its first text box, a tab page's
    // text selects it, "check:N" checks row N of the visible grid, a check box or radio button is
    // checked, and a visible button is clicked, which ends the window's turn.
    private static bool Answer(Form form, List<Control> controls)
    {
        bool answered = false;
        while (Answers.Count > 0)
        {
            string answer = Answers.Peek();
            if (answer.StartsWith("=") && controls.OfType<TextBox>().FirstOrDefault() is { } textBox)
            {
                textBox.Text = Answers.Dequeue().Substring(1);
                Seen.Add("  typed: " + textBox.Text);
                answered = true;
                continue;
            }

            if (controls.OfType<TabPage>().FirstOrDefault(page => page.Text == answer) is { } tab)
            {
                ((TabControl)tab.Parent).SelectedTab = tab;
                Seen.Add("  tab: " + Answers.Dequeue());
                answered = true;
                continue;
            }

            if (answer.StartsWith("check:") && controls.OfType<DataGridView>().FirstOrDefault(grid => grid.Visible) is { } checkGrid)
            {
                checkGrid.Rows[int.Parse(answer.Substring(6)) - 1].Cells[0].Value = true;
                Seen.Add("  checked: row " + Answers.Dequeue().Substring(6));
                answered = true;
                continue;
            }

            ButtonBase? button = controls.OfType<ButtonBase>().FirstOrDefault(b => b.Visible && b.Text.Replace("&", "") == answer);
            if (button == null) return answered;
            Seen.Add("  clicked: " + Answers.Dequeue());
            if (button is Button pushButton)
            {
                // Clicked from the message loop, not this tick, so a dialog it opens is answered too.
                form.BeginInvoke(new Action(pushButton.PerformClick));
                return true;
            }

            if (button is CheckBox checkBox) checkBox.Checked = true;
            else ((RadioButton)button).Checked = true;
            answered = true;
        }

        return answered;
    }

    private static IEnumerable<Control> Flatten(Control control)
    {
        foreach (Control child in control.Controls)
        {
            yield return child;
            foreach (Control grandChild in Flatten(child)) yield return grandChild;
        }
    }
}
