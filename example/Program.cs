// The host's part: builds a stand-in document with four conduit runs (SampleDocument), selects them, runs the
// command named on the command line as Revit would (Execute) and prints what changed.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string name = args.Length > 0 ? args[0] : "ColorByBend";
var document = SampleDocument.Build(4, out var ids);

var uiApplication = new UIApplication(document);
// "picks:1007,1008" selects and picks only those elements; else all are selected and picked.
var answers = args.Skip(1).Where(arg => !arg.StartsWith("picks:")).ToList();
var picked = args.Skip(1).Where(arg => arg.StartsWith("picks:"))
    .SelectMany(arg => arg.Substring(6).Split(',')).Select(id => new ElementId(long.Parse(id))).ToList();
if (picked.Count == 0) picked = ids;
uiApplication.ActiveUIDocument.Selection.SetElementIds(picked);
uiApplication.ActiveUIDocument.Selection.Picks.AddRange(picked);
// As the host has the data-profile add-in loaded (here its stand-in, stubs/DataProfile), with one fabrication list.
alleBex.Core.Revit.Integration.API.FieldColumnNames["fabrication"] = ("ALLEBEX Fabrication", new[] { "alleBex_CustomId", "eE_ConduitRun_Id" });
var addInTypes = System.Reflection.Assembly.Load("alleBex.BendId.Integration").GetTypes();
// As Revit does when it loads the add-in, its start class is called first.
foreach (var start in addInTypes.Where(t => typeof(IExternalApplication).IsAssignableFrom(t)))
    ((IExternalApplication)Activator.CreateInstance(start, true)).OnStartup(new UIControlledApplication(uiApplication));
var type = addInTypes
    .FirstOrDefault(t => t.Name == name + "Command" && typeof(IExternalCommand).IsAssignableFrom(t));
if (type == null)
{
    Console.WriteLine("No command named " + name);
    return 2;
}

// Later arguments answer what the command asks: one that names a TaskDialogResult (CommandLink1,
// Yes, ...) answers the next task dialog; each window that opens is printed with its grid rows,
// then a button whose text is the next other argument is clicked, or else the window is closed.
foreach (string arg in answers)
    if (Enum.TryParse(arg, out TaskDialogResult answer)) TaskDialog.Answers.Enqueue(answer);
WindowAnswers.Start(answers.Where(arg => !Enum.TryParse(arg, out TaskDialogResult _)));

string message = "";
var command = (IExternalCommand)Activator.CreateInstance(type, true);
Result result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
// Windows left open (a modeless pane) are answered too, while answers remain.
WindowAnswers.AnswerModelessWindows();
foreach (string line in WindowAnswers.Seen) Console.WriteLine(line);
foreach (string dialog in TaskDialog.Shown) Console.WriteLine("dialog: " + dialog.Replace("\n", " | "));
foreach (string change in document.ChangeLog) Console.WriteLine("changed: " + change);
Console.WriteLine($"{name}: {result} {message}".Trim());
return 0;
