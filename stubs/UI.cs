// Stand-in for the Revit host API's UI side (Autodesk.Revit.UI and .UI.Selection): the command
// entry point, the active document with its selection, task dialogs, external events and dockable
// panes, with just the members that the add-in calls. Not the real API.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = -1, Succeeded = 0, Failed = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        private readonly Dictionary<Guid, DockablePane> _panes = new();

        public UIApplication(Document document)
        {
            ActiveUIDocument = new UIDocument(document);
            Current = this;
        }

        /// <summary>The application that external events run in (the last one the host made).</summary>
        public static UIApplication Current { get; private set; }

        public UIDocument ActiveUIDocument { get; }

        internal void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            _panes[id.Guid] = new DockablePane(title, data.FrameworkElement);
        }

        public DockablePane GetDockablePane(DockablePaneId id) => _panes.TryGetValue(id.Guid, out var pane) ? pane : null;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }

    /// <summary>An add-in's start class, which the host calls once when it loads the add-in.</summary>
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>What the add-in's start sees of the host: here the registration of dockable panes.</summary>
    public class UIControlledApplication
    {
        private readonly UIApplication _application;
        public UIControlledApplication(UIApplication application) { _application = application; }
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) =>
            _application.RegisterDockablePane(id, title, provider);
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>The pane's content; a WinForms control here, as the stand-in host has no WPF.</summary>
    public class DockablePaneProviderData
    {
        public System.Windows.Forms.Control FrameworkElement { get; set; }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    /// <summary>Shows its content in a modeless window; closing the window hides the pane.</summary>
    public class DockablePane
    {
        private System.Windows.Forms.Form _window;
        internal DockablePane(string title, System.Windows.Forms.Control content) { Title = title; Content = content; }
        public string Title { get; }
        public System.Windows.Forms.Control Content { get; }
        public bool IsShown() => _window is { Visible: true };

        public void Show()
        {
            if (_window == null)
            {
                _window = new System.Windows.Forms.Form { Text = Title, ClientSize = Content.PreferredSize };
                Content.Dock = System.Windows.Forms.DockStyle.Fill;
                _window.Controls.Add(Content);
                _window.FormClosing += (_, e) => { e.Cancel = true; _window.Hide(); };
            }
            _window.Show();
        }

        public void Hide() => _window?.Hide();
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise runs the handler at once in the current application, as the host would when idle.</summary>
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public bool IsPending { get; private set; }

        public void Raise()
        {
            IsPending = true;
            try { _handler.Execute(UIApplication.Current); }
            finally { IsPending = false; }
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    /// <summary>Records each dialog shown; answers with the next queued result, else its default.</summary>
    public class TaskDialog
    {
        public static List<string> Shown { get; } = new();
        public static Queue<TaskDialogResult> Answers { get; } = new();

        private readonly List<string> _links = new();

        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;
        public bool AllowCancellation { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => _links.Add(id + ": " + text);

        public TaskDialogResult Show()
        {
            Shown.Add(string.Join("\n", new[] { "[" + Title + "] " + MainInstruction, MainContent }.Concat(_links)).Trim());
            if (Answers.Count > 0) return Answers.Dequeue();
            return DefaultButton != TaskDialogResult.None ? DefaultButton
                : CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Ok }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The document's selected ids. A pick returns the elements that the user would click (Picks, set
    /// by the host; else the selected ones) that the filter allows, in order (each single pick takes
    /// the next one), or throws OperationCanceledException when none is left. A multiple pick that is
    /// asked again with the same prompt is cancelled, as a user would press Esc, not click the same again.
    /// </summary>
    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new();
        private int _nextPick;
        private string _lastMultiplePrompt;

        internal Selection(Document document) { _document = document; }

        /// <summary>The elements that the user clicks when a command asks for a pick, in order.</summary>
        public List<ElementId> Picks { get; } = new();

        /// <summary>Where a PointOnElement pick lands, per element; else the element's location.</summary>
        public Dictionary<ElementId, XYZ> PickPoints { get; } = new();

        public ICollection<ElementId> GetElementIds() => _ids.ToList();

        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids.ToList(); _nextPick = 0; _lastMultiplePrompt = null; }

        public Reference PickObject(ObjectType objectType, string prompt) => PickObject(objectType, null, prompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string prompt)
        {
            var allowed = Allowed(filter);
            if (_nextPick >= allowed.Count) throw new Exceptions.OperationCanceledException("Pick cancelled: " + prompt);
            return allowed[_nextPick++];
        }

        public IList<Reference> PickObjects(ObjectType objectType, string prompt) => PickObjects(objectType, null, prompt);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string prompt)
        {
            var allowed = Allowed(filter);
            if (allowed.Count == 0 || prompt == _lastMultiplePrompt) throw new Exceptions.OperationCanceledException("Pick cancelled: " + prompt);
            _lastMultiplePrompt = prompt;
            return allowed;
        }

        private List<Reference> Allowed(ISelectionFilter filter) =>
            (Picks.Count > 0 ? Picks : _ids).Select(_document.GetElement)
                .Where(e => e != null && (filter == null || filter.AllowElement(e)))
                .Select(e => new Reference(e) { GlobalPoint = PickPoints.TryGetValue(e.Id, out var p) ? p : PointOf(e) })
                .ToList();

        private static XYZ PointOf(Element e) => e.Location switch
        {
            LocationCurve lc => lc.Curve.Evaluate(0.5, true),
            LocationPoint lp => lp.Point,
            _ => XYZ.Zero
        };
    }
}
