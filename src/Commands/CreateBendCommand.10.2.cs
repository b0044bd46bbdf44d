using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using alleBex.BendId.Integration.Core;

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
