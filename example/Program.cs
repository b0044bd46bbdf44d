// The host's part: builds a stand-in document with two conduit runs, selects them, runs the
// command named on the command line as Revit would (Execute) and prints what changed.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;

string name = args.Length > 0 ? args[0] : "ColorByBend";
var document = new Document();
document.ActiveView = document.Add(new View { Name = "Level 1" });
var ids = new List<ElementId>();
for (int run = 0; run < 2; run++)
{
    var conduit = Conduit.Create(document, ElementId.InvalidElementId, new XYZ(0, run * 5, 0), new XYZ(8, run * 5, 0), ElementId.InvalidElementId);
    conduit.AddParameter("alleBex_CustomId", StorageType.String, "B" + (run + 1));
    conduit.AddParameter("eE_ConduitRun_Id", StorageType.String, "R" + (run + 1));
    ids.Add(conduit.Id);
}

var uiApplication = new UIApplication(document);
uiApplication.ActiveUIDocument.Selection.SetElementIds(ids);
var type = System.Reflection.Assembly.Load("alleBex.BendId.Integration").GetTypes()
    .FirstOrDefault(t => t.Name == name + "Command" && typeof(IExternalCommand).IsAssignableFrom(t));
if (type == null)
{
    Console.WriteLine("No command named " + name);
    return 2;
}

string message = "";
var command = (IExternalCommand)Activator.CreateInstance(type, true);
Result result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
foreach (string dialog in TaskDialog.Shown) Console.WriteLine("dialog: " + dialog.Replace("\n", " | "));
foreach (string change in document.ChangeLog) Console.WriteLine("changed: " + change);
Console.WriteLine($"{name}: {result} {message}".Trim());
return 0;
