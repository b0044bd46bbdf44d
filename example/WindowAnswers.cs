// The host's part: answers the WinForms windows that a command opens. Each window is recorded with
// its longer texts and grid rows; a button whose text is the next answer is clicked, or else the
// window is closed.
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
    }

    private static void OnTick(object? sender, EventArgs e)
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Visible) continue;
            List<Control> controls = Flatten(form).ToList();
            Seen.Add("window: " + form.Text);
            foreach (Label label in controls.OfType<Label>().Where(label => label.Text.Length > 20))
                Seen.Add("  text: " + label.Text.Replace("\r", "").Replace("\n", " | "));
            foreach (DataGridView grid in controls.OfType<DataGridView>())
                foreach (DataGridViewRow row in grid.Rows)
                    Seen.Add("  row: " + string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Select(cell => cell.FormattedValue)));
            ButtonBase? button = Answers.Count > 0 ? controls.OfType<ButtonBase>().FirstOrDefault(b => b.Text.Replace("&", "") == Answers.Peek()) : null;
            if (button == null)
            {
                form.Close();
                continue;
            }
            Seen.Add("  clicked: " + Answers.Dequeue());
            if (button is Button pushButton) pushButton.PerformClick();
            else ((CheckBox)button).Checked = true;
        }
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
