/*
 * Holds the results reported after bend ids are written: a total count, the element sets to colour
 * for each sequence number, and per-group details. Each collection property starts as an empty
 * array, so it is non-null unless a caller assigns null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core
{
    internal sealed class BendColorAssignment
    {
        public int SequenceNumber { get; set; }
        public IReadOnlyCollection<ElementId> ElementIds { get; set; } = new ElementId[0];
    }

    /// <summary>
    /// The group's elements and the elements actually written are kept separately, so the two sets
    /// can differ.
    /// </summary>
    internal sealed class BendGroupWriteResult
    {
        public int SequenceNumber { get; set; }
        public string BendId { get; set; } = string.Empty;
        public IReadOnlyCollection<ElementId> GroupElementIds { get; set; } = new ElementId[0];
        public IReadOnlyCollection<ElementId> WrittenElementIds { get; set; } = new ElementId[0];
    }

    internal sealed class BendIdWriteSummary
    {
        public int WrittenElements { get; set; }
        public IReadOnlyList<BendColorAssignment> ColorAssignments { get; set; } = new BendColorAssignment[0];
        public IReadOnlyList<BendGroupWriteResult> GroupWriteResults { get; set; } = new BendGroupWriteResult[0];
    }
}
