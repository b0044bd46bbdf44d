// The host's part: a stand-in document with conduit runs, each two conduits joined by a 90-degree
// elbow through their connectors; in run 2 the first straight is two conduits joined by a coupling.
// Run 1 carries bend id B1; the other runs have none yet.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

internal static class SampleDocument
{
    public static Document Build(int runs, out List<ElementId> elementIds)
    {
        var document = new Document();
        document.ActiveView = document.Add(new View { Name = "Level 1" });
        var fittings = Category.GetCategory(document, BuiltInCategory.OST_ConduitFitting);
        var elbow = document.Add(new FamilySymbol { Name = "Conduit Elbow", Category = fittings, Family = document.Add(new Family { Name = "Conduit Elbow", Category = fittings }) });
        var couplingFamily = document.Add(new Family { Name = "Conduit Coupling", Category = fittings });
        couplingFamily.AddParameter("Part Type", StorageType.Integer, 13, builtIn: BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
        var coupling = document.Add(new FamilySymbol { Name = "Conduit Coupling", Category = fittings, Family = couplingFamily });
        var unionFamily = document.Add(new Family { Name = "Conduit Union", Category = fittings });
        unionFamily.AddParameter("Part Type", StorageType.Integer, 13, builtIn: BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
        document.Add(new FamilySymbol { Name = "Conduit Union", Category = fittings, Family = unionFamily });
        elementIds = new List<ElementId>();
        using var transaction = new Transaction(document, "Sample runs");
        transaction.Start();
        for (int run = 0; run < runs; run++)
        {
            double z = run * 2;
            var first = Conduit.Create(document, ElementId.InvalidElementId, new XYZ(0, 0, z), new XYZ(8, 0, z), ElementId.InvalidElementId);
            var bend = new FamilyInstance(elbow, new XYZ(8, 0, z));
            bend.AddPort(XYZ.Zero, new XYZ(-1, 0, 0), 0.375 / 12);
            bend.AddPort(new XYZ(1, 1, 0), new XYZ(0, 1, 0), 0.375 / 12);
            bend.AddParameter("Bend Radius", StorageType.Double, 1.0);
            bend.AddParameter("Angle", StorageType.Double, Math.PI / 2);
            document.Add(bend);
            var second = Conduit.Create(document, ElementId.InvalidElementId, new XYZ(9, 1, z), new XYZ(9, 6, z), ElementId.InvalidElementId);
            first.ConnectorManager.Lookup(1).ConnectTo(bend.MEPModel.ConnectorManager.Lookup(0));
            bend.MEPModel.ConnectorManager.Lookup(1).ConnectTo(second.ConnectorManager.Lookup(0));
            var pieces = new List<Element> { first, bend, second };
            if (run == 1)
            {
                // The first straight becomes 0 to 3.95 and 4.05 to 8, joined by a coupling at 4.
                ((LocationCurve)first.Location).Curve = Line.CreateBound(new XYZ(4.05, 0, z), new XYZ(8, 0, z));
                var start = Conduit.Create(document, ElementId.InvalidElementId, new XYZ(0, 0, z), new XYZ(3.95, 0, z), ElementId.InvalidElementId);
                var joint = document.Add(new FamilyInstance(coupling, new XYZ(4, 0, z)));
                joint.AddPort(new XYZ(-0.05, 0, 0), new XYZ(-1, 0, 0), 0.375 / 12);
                joint.AddPort(new XYZ(0.05, 0, 0), new XYZ(1, 0, 0), 0.375 / 12);
                start.ConnectorManager.Lookup(1).ConnectTo(joint.MEPModel.ConnectorManager.Lookup(0));
                joint.MEPModel.ConnectorManager.Lookup(1).ConnectTo(first.ConnectorManager.Lookup(0));
                pieces.InsertRange(0, new Element[] { start, joint });
            }
            foreach (Element element in pieces)
            {
                element.AddParameter("alleBex_CustomId", StorageType.String, run == 0 ? "B1" : "");
                element.AddParameter("eE_ConduitRun_Id", StorageType.String, "R" + (run + 1));
                elementIds.Add(element.Id);
            }
        }
        transaction.Commit();
        document.ChangeLog.Clear();
        return document;
    }
}
