/*
 * Runs a stored delegate later, on Revit's API execution path, through an ExternalEvent. Run
 * records the command and its display name and raises the event; when Revit calls Execute, the
 * delegate is taken, cleared and invoked. Any exception is logged and shown in a dialog instead of
 * propagating. Only one request is held at a time.
 */
using System;
using Autodesk.Revit.UI;

namespace alleBex.BendId.Integration.Core
{
    /// <summary>
    /// Modeless API contexts created from WPF callbacks are not a valid document-write context.
    /// ExternalEvent queues the native command back through Revit's normal API execution path.
    /// </summary>
    internal sealed class BendToolsCommandRunner : IExternalEventHandler
    {
        private readonly ExternalEvent _externalEvent;
        private Func<UIApplication, Result> _command;
        private string _commandName = "Native Bend Tools";

        public BendToolsCommandRunner()
        {
            _externalEvent = ExternalEvent.Create(this);
        }

        public void Run(string commandName, Func<UIApplication, Result> command)
        {
            // A request made while another is still pending is dropped rather than queued, and the
            // earlier command is the one that runs.
            if (_externalEvent.IsPending)
            {
                return;
            }

            _commandName = commandName;
            _command = command;
            _externalEvent.Raise();
        }

        public void Execute(UIApplication app)
        {
            var command = _command;
            // Clearing before the call means a second Execute without a new Run does nothing, and
            // a command that calls Run again can queue a fresh request.
            _command = null;

            if (command is null)
            {
                return;
            }

            try
            {
                // The Result the command returns is ignored.
                command(app);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Log("EXCEPTION in " + _commandName + ": " + ex.GetType().Name + ": " + ex.Message);
                TaskDialog.Show(_commandName, ex.GetType().Name + ": " + ex.Message);
            }
        }

        public string GetName() => "Bend Id Integration Command Runner";
    }
}
