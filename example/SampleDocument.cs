// The host's part: a stand-in document with conduit runs, each two conduits joined by a 90-degree
// elbow through their connectors; in run 2 the first straight is two conduits joined by a coupling.
// Runs 3 and 4 turn twice: in run 3 a coupling joins the two bends, run 4 is one bend of two
// elbows. Run 5, for the tests, adds a coupling and a third bend to run 3's shape. Run 1 carries
// bend id B1; the other runs have none yet.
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
        // The bend id is a project text parameter bound to conduits and conduit fittings.
        var categories = new CategorySet();
        categories.Insert(Category.GetCategory(document, BuiltInCategory.OST_Conduit));
        categories.Insert(fittings);
        document.ParameterBindings.Insert(new ExternalDefinition("alleBex_CustomId", SpecTypeId.String.Text), new InstanceBinding(categories));
        elementIds = new List<ElementId>();
        using var transaction = new Transaction(document, "Sample runs");
        transaction.Start();
        for (int run = 0; run < runs; run++)
        {
            double z = run * 2;
            List<Element> pieces = run < 2 ? OneBend(document, elbow, coupling, z, run == 1) : TwoBends(document, elbow, coupling, z, run != 3);
            if (run == 4) pieces.AddRange(ThirdBend(document, elbow, coupling, (Conduit)pieces.Last(), z));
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

    // Runs 1 and 2: 0 to 8 along x, an elbow, then 1 to 6 along y. With a coupling, the first
    // straight is 0 to 3.95 and 4.05 to 8, joined by a coupling at 4 (listed first).
    private static List<Element> OneBend(Document document, FamilySymbol elbow, FamilySymbol coupling, double z, bool withCoupling)
    {
        var first = Straight(document, new XYZ(0, 0, z), new XYZ(8, 0, z));
        var bend = Elbow(document, elbow, first, new XYZ(8, 0, z));
        var second = Straight(document, new XYZ(9, 1, z), new XYZ(9, 6, z));
        Connect(bend, 1, second, 0);
        var pieces = new List<Element> { first, bend, second };
        if (withCoupling)
        {
            var start = Straight(document, new XYZ(0, 0, z), new XYZ(3.95, 0, z));
            ((LocationCurve)first.Location).Curve = Line.CreateBound(new XYZ(4.05, 0, z), new XYZ(8, 0, z));
            pieces.InsertRange(0, new Element[] { start, Coupling(document, coupling, start, first) });
        }
        return pieces;
    }

    // Runs 3 and 4: 2 feet up to an elbow, 0 to 3 along x (two conduits joined by a coupling in
    // run 3), an elbow, and 1 more foot along y: two bends joined by a coupling, or one bend of two.
    private static List<Element> TwoBends(Document document, FamilySymbol elbow, FamilySymbol coupling, double z, bool withCoupling)
    {
        var tail = Straight(document, new XYZ(-1, -3, z), new XYZ(-1, -1, z));
        var firstBend = Elbow(document, elbow, tail, new XYZ(-1, -1, z), new XYZ(0, 1, 0), new XYZ(1, 0, 0));
        var pieces = new List<Element> { tail, firstBend };
        var straight = Straight(document, new XYZ(0, 0, z), new XYZ(withCoupling ? 1.5 : 3, 0, z));
        Connect(firstBend, 1, straight, 0);
        pieces.Add(straight);
        if (withCoupling)
        {
            var rest = Straight(document, new XYZ(1.6, 0, z), new XYZ(3, 0, z));
            pieces.Add(Coupling(document, coupling, straight, rest));
            pieces.Add(straight = rest);
        }
        var secondBend = Elbow(document, elbow, straight, new XYZ(3, 0, z));
        var last = Straight(document, new XYZ(4, 1, z), new XYZ(4, 2, z));
        Connect(secondBend, 1, last, 0);
        pieces.Add(secondBend);
        pieces.Add(last);
        return pieces;
    }

    // Run 5 (built for five runs or more) is run 3 with a coupling after its last conduit, now 1 to
    // 1.5 along y, a third bend: 1.6 to 5 along y, an elbow, and 7 feet along x, then a coupling
    // and an open straight 0.5 feet long.
    private static List<Element> ThirdBend(Document document, FamilySymbol elbow, FamilySymbol coupling, Conduit last, double z)
    {
        ((LocationCurve)last.Location).Curve = Line.CreateBound(new XYZ(4, 1, z), new XYZ(4, 1.5, z));
        var next = Straight(document, new XYZ(4, 1.6, z), new XYZ(4, 5, z));
        var joint = Coupling(document, coupling, last, next);
        var bend = Elbow(document, elbow, next, new XYZ(4, 5, z), new XYZ(0, 1, 0), new XYZ(1, 0, 0));
        var end = Straight(document, new XYZ(5, 6, z), new XYZ(12, 6, z));
        Connect(bend, 1, end, 0);
        var open = Straight(document, new XYZ(12.1, 6, z), new XYZ(12.6, 6, z));
        return new List<Element> { joint, next, bend, end, Coupling(document, coupling, end, open), open };
    }

    private static Conduit Straight(Document document, XYZ start, XYZ end) =>
        Conduit.Create(document, ElementId.InvalidElementId, start, end, ElementId.InvalidElementId);

    // A 90-degree elbow (radius 1) at the end of the conduit before it, turning from inDirection to outDirection.
    private static FamilyInstance Elbow(Document document, FamilySymbol symbol, Conduit before, XYZ at, XYZ? inDirection = null, XYZ? outDirection = null)
    {
        inDirection ??= new XYZ(1, 0, 0);
        outDirection ??= new XYZ(0, 1, 0);
        var bend = new FamilyInstance(symbol, at);
        bend.AddPort(XYZ.Zero, inDirection.Negate(), 0.375 / 12);
        bend.AddPort(inDirection + outDirection, outDirection, 0.375 / 12);
        bend.AddParameter("Bend Radius", StorageType.Double, 1.0);
        bend.AddParameter("Angle", StorageType.Double, Math.PI / 2);
        document.Add(bend);
        Connect(before, 1, bend, 0);
        return bend;
    }

    // A coupling 0.1 feet long in the gap between two conduits in line.
    private static FamilyInstance Coupling(Document document, FamilySymbol symbol, Conduit left, Conduit right)
    {
        XYZ leftEnd = ((LocationCurve)left.Location).Curve.GetEndPoint(1), rightStart = ((LocationCurve)right.Location).Curve.GetEndPoint(0);
        var joint = document.Add(new FamilyInstance(symbol, (leftEnd + rightStart) / 2));
        joint.AddPort(leftEnd - joint.LocationPoint(), (leftEnd - rightStart).Normalize(), 0.375 / 12);
        joint.AddPort(rightStart - joint.LocationPoint(), (rightStart - leftEnd).Normalize(), 0.375 / 12);
        Connect(left, 1, joint, 0);
        Connect(joint, 1, right, 0);
        return joint;
    }

    private static XYZ LocationPoint(this Element element) => ((LocationPoint)element.Location).Point;

    private static void Connect(Element from, int fromIndex, Element to, int toIndex) =>
        Ports(from).Lookup(fromIndex).ConnectTo(Ports(to).Lookup(toIndex));

    private static ConnectorManager Ports(Element element) =>
        element is MEPCurve curve ? curve.ConnectorManager : ((FamilyInstance)element).MEPModel.ConnectorManager;
}
