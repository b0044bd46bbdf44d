// The host's part: builds a stand-in document with two conduit runs (SampleDocument), selects them, runs the
// command named on the command line as Revit would (Execute) and prints what changed.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string name = args.Length > 0 ? args[0] : "ColorByBend";
var document = SampleDocument.Build(2, out var ids);

var uiApplication = new UIApplication(document);
uiApplication.ActiveUIDocument.Selection.SetElementIds(ids);
var type = System.Reflection.Assembly.Load("alleBex.BendId.Integration").GetTypes()
    .FirstOrDefault(t => t.Name == name + "Command" && typeof(IExternalCommand).IsAssignableFrom(t));
if (type == null)
{
    Console.WriteLine("No command named " + name);
    return 2;
}

// Each window that opens is printed with its grid rows, then answered: a button whose text is
// among the later arguments is clicked, otherwise the window is closed.
var answers = new Queue<string>(args.Skip(1));
var windows = new System.Windows.Forms.Timer { Interval = 300 };
windows.Tick += (_, _) => AnswerWindows(answers);
windows.Start();

string message = "";
var command = (IExternalCommand)Activator.CreateInstance(type, true);
Result result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
foreach (string dialog in TaskDialog.Shown) Console.WriteLine("dialog: " + dialog.Replace("\n", " | "));
foreach (string change in document.ChangeLog) Console.WriteLine("changed: " + change);
Console.WriteLine($"{name}: {result} {message}".Trim());
return 0;

static void AnswerWindows(Queue<string> answers)
{
    foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
    {
        if (!form.Visible) continue;
        var controls = Flatten(form).ToList();
        Console.WriteLine("window: " + form.Text);
        foreach (var label in controls.OfType<System.Windows.Forms.Label>().Where(l => l.Text.Length > 20))
            Console.WriteLine("  text: " + label.Text.Replace("\r", "").Replace("\n", " | "));
        foreach (var grid in controls.OfType<System.Windows.Forms.DataGridView>())
            foreach (System.Windows.Forms.DataGridViewRow row in grid.Rows)
                Console.WriteLine("  row: " + string.Join(" | ", row.Cells.Cast<System.Windows.Forms.DataGridViewCell>().Select(c => c.FormattedValue)));
        var button = answers.Count > 0 ? controls.OfType<System.Windows.Forms.ButtonBase>().FirstOrDefault(b => b.Text.Replace("&", "") == answers.Peek()) : null;
        if (button != null)
        {
            Console.WriteLine("  clicked: " + answers.Dequeue());
            if (button is System.Windows.Forms.Button b) b.PerformClick(); else ((System.Windows.Forms.CheckBox)button).Checked = true;
        }
        else form.Close();
    }
}

static IEnumerable<System.Windows.Forms.Control> Flatten(System.Windows.Forms.Control control)
{
    foreach (System.Windows.Forms.Control child in control.Controls)
    {
        yield return child;
        foreach (var grandChild in Flatten(child)) yield return grandChild;
    }
}
