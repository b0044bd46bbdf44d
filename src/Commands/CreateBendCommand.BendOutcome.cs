/*
 * Declares the three outcomes that CreateBendCommand can report for a bend attempt: Created,
 * AlreadyWithinMax or Failed. The enum is private, so only that class can use it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration.Commands
{
    internal sealed partial class CreateBendCommand : IExternalCommand
    {
        private enum BendOutcome
        {
            Created,
            AlreadyWithinMax,
            Failed
        }
    }
}
