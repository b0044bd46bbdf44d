/*
 * Sets the fabrication column names, opens the fabrication data window from the create-bend-ids
 * command, loads it and selects two checked rows.
 */
using alleBex.BendId.Integration.Commands;
using alleBex.Core.Revit.Integration;
using Xunit;

namespace alleBex.BendId.Integration.Tests;

public class FabricationDataTests
{
    [Fact]
    public void LoadFillsTheGridAndSelectSelectsTheCheckedRows()
    {
        API.FieldColumnNames["fabrication"] = ("ALLEBEX Fabrication", new[] { "alleBex_CustomId", "eE_ConduitRun_Id" });
        var application = Host.Open(2, out var ids, "Continue", "Fabrication Data", "Load", "check:1", "check:3", "Select");

        CreateBendIdsCommand.Run(application);

        Assert.Equal(ids.Count, WindowAnswers.Seen.Count(line => line.StartsWith("  row: False | ") && line.Contains("| stand-in-")));
        Assert.Contains("  row: False | R2-1 | R2 | stand-in-" + ids[7].Value, WindowAnswers.Seen);
        // check:1 and check:3 are expected to select ids 0 and 2, the first and third rows.
        Assert.Equal(new[] { ids[0].Value, ids[2].Value }, application.ActiveUIDocument.Selection.GetElementIds().Select(id => id.Value));
    }
}
