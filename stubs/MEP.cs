// Stand-in for the Revit host API's MEP model (Autodesk.Revit.DB, .DB.Electrical): conduits,
// fittings and their connectors, joined to each other in memory. Not the real API.
using System.Collections;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 128, AnyEnd = 129 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }

    /// <summary>One end of a conduit or fitting; joined connectors see each other in AllRefs.</summary>
    public class Connector
    {
        private readonly List<Connector> _refs = new();
        private readonly XYZ _localOffset;
        private readonly XYZ _localDirection;

        internal Connector(Element owner, int id, XYZ localOffset, XYZ localDirection, double radius)
        {
            Owner = owner; Id = id; _localOffset = localOffset; _localDirection = localDirection.Normalize(); Radius = radius;
            Sync();
        }

        public Element Owner { get; }
        public int Id { get; }
        public XYZ Origin { get; private set; }
        public Transform CoordinateSystem { get; private set; }
        /// <summary>
        /// The connector type, shape and domain are fixed here, and MEPSystem below is always null,
        /// whereas in Revit they follow the owning element and its system.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        public ConnectorProfileType Shape => ConnectorProfileType.Round;
        public Domain Domain => Domain.DomainCableTrayConduit;
        public double Radius { get; }
        public double Width => Radius * 2;
        public double Height => Radius * 2;
        public MEPSystem MEPSystem => null;
        public ConnectorManager ConnectorManager => (Owner as MEPCurve)?.ConnectorManager ?? (Owner as FamilyInstance)?.MEPModel?.ConnectorManager;
        public bool IsConnected => _refs.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(_refs);
        public bool IsConnectedTo(Connector other) => _refs.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (other == null || other == this || IsConnectedTo(other)) return;
            if (Owner.Id == other.Owner.Id) throw new Exceptions.InvalidOperationException("Cannot connect an element to itself.");
            Owner.Document?.RequireOpenTransaction("Connector.ConnectTo");
            Link(other);
            Owner.Document?.RecordChange(Owner, $"connected to {other.Owner.Id}", () => Unlink(other));
        }

        public void DisconnectFrom(Connector other)
        {
            if (!IsConnectedTo(other)) throw new Exceptions.InvalidOperationException("The connectors are not connected.");
            Owner.Document?.RequireOpenTransaction("Connector.DisconnectFrom");
            Unlink(other);
            Owner.Document?.RecordChange(Owner, $"disconnected from {other.Owner.Id}", () => Link(other));
        }

        internal void Link(Connector other) { _refs.Add(other); other._refs.Add(this); }
        internal void Unlink(Connector other) { _refs.Remove(other); other._refs.Remove(this); }
        internal IReadOnlyList<Connector> Refs => _refs;

        internal void Sync()
        {
            XYZ origin = XYZ.Zero;
            XYZ direction = _localDirection;
            if (Owner.Location is LocationCurve lc)
            {
                origin = lc.Curve.GetEndPoint(Id);
                XYZ along = ((Line)lc.Curve).Direction;
                direction = Id == 0 ? along.Negate() : along;
            }
            else if (Owner.Location is LocationPoint lp)
            {
                origin = lp.Point + _localOffset;
            }
            Origin = origin;
            CoordinateSystem = new Transform { Origin = origin, BasisZ = direction };
        }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(_items);
    }

    public class ConnectorSetIterator : IEnumerator
    {
        private readonly List<Connector> _items;
        private int _index = -1;
        internal ConnectorSetIterator(List<Connector> items) { _items = items; }
        public object Current => _items[_index];
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
    }

    public class ConnectorManager
    {
        internal ConnectorManager(Element owner, List<Connector> connectors) { Owner = owner; Items = connectors; }
        internal List<Connector> Items { get; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(Items);
        public ConnectorSet UnusedConnectors => new ConnectorSet(Items.Where(c => !c.IsConnected));
        public Connector Lookup(int index) => Items.FirstOrDefault(c => c.Id == index);
    }

    public abstract class MEPSystem : Element { }

    /// <summary>A straight run element with one connector at each end of its line.</summary>
    public abstract class MEPCurve : Element
    {
        private ConnectorManager _manager;

        /// <summary>
        /// The connector radii are taken from Diameter on first access and then kept, whereas in
        /// Revit a connector's radius follows the element's current size.
        /// </summary>
        public ConnectorManager ConnectorManager => _manager ??= new ConnectorManager(this, new List<Connector>
        {
            new Connector(this, 0, XYZ.Zero, XYZ.BasisX, Diameter / 2),
            new Connector(this, 1, XYZ.Zero, XYZ.BasisX, Diameter / 2)
        });

        public double Diameter
        {
            get => get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0;
        }

        public MEPSystem MEPSystem => null;

        internal override void SyncConnectors() { if (_manager != null) foreach (var c in _manager.Items) c.Sync(); }

        protected override Parameter BuiltInValue(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.CURVE_ELEM_LENGTH && Location is LocationCurve lc
                ? new Parameter(this, "Length", StorageType.Double, lc.Curve.Length, true, BuiltInParameter.CURVE_ELEM_LENGTH)
                : null;

        internal override Element CopyMoved(XYZ offset)
        {
            var copy = (MEPCurve)base.CopyMoved(offset);
            copy.Location = new LocationCurve(copy, ((LocationCurve)Location).Curve.CreateTransformed(offset));
            return copy;
        }
    }

    public class MEPModel
    {
        internal MEPModel(ConnectorManager manager) { ConnectorManager = manager; }
        public ConnectorManager ConnectorManager { get; }
    }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(ConnectorManager manager) : base(manager) { }
    }

    /// <summary>A placed family (a bend, coupling or union fitting) whose connectors sit at fixed offsets from its point.</summary>
    public class FamilyInstance : Element
    {
        private readonly List<(XYZ Offset, XYZ Direction)> _ports = new();
        private MEPModel _model;

        protected FamilyInstance() { }

        public FamilyInstance(FamilySymbol symbol, XYZ point)
        {
            Symbol = symbol;
            Name = symbol?.Name ?? "";
            Category = symbol?.Category;
            Location = new LocationPoint(point);
        }

        public FamilySymbol Symbol { get; set; }
        /// <summary>
        /// Host and SuperComponent are always null here and the subcomponent list is always empty,
        /// whereas Revit reports these for hosted and nested families.
        /// </summary>
        public Element Host => null;
        public Element SuperComponent => null;
        public ICollection<ElementId> GetSubComponentIds() => new List<ElementId>();
        public bool HasPorts => _ports.Count > 0;

        /// <summary>Adds a connector at an offset from the instance point, facing outward along direction.</summary>
        public void AddPort(XYZ offset, XYZ direction, double radius = 0)
        {
            _ports.Add((offset, direction));
            _model = null;
            PortRadius = radius;
        }

        private double PortRadius { get; set; }

        public MEPModel MEPModel
        {
            get
            {
                if (_model == null && _ports.Count > 0)
                {
                    var connectors = _ports.Select((p, i) => new Connector(this, i, p.Offset, p.Direction, PortRadius)).ToList();
                    _model = new MechanicalFitting(new ConnectorManager(this, connectors));
                }
                return _model;
            }
        }

        internal override void SyncConnectors() { if (_model != null) foreach (var c in _model.ConnectorManager.Items) c.Sync(); }

        internal override Element CopyMoved(XYZ offset)
        {
            var copy = (FamilyInstance)base.CopyMoved(offset);
            copy.Symbol = Symbol;
            foreach (var p in _ports) copy._ports.Add(p);
            copy.PortRadius = PortRadius;
            return copy;
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitType : ElementType { }

    /// <summary>A straight conduit between two points.</summary>
    public class Conduit : MEPCurve
    {
        private Conduit() { }

        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ start, XYZ end, ElementId levelId)
        {
            // The type and level ids are ignored, the diameter is a fixed value, and no open
            // transaction is required; Revit takes the diameter from the conduit type, assigns the
            // level, and throws outside a transaction.
            var conduit = new Conduit { Category = Category.Of(BuiltInCategory.OST_Conduit), Name = "Conduit" };
            conduit.Location = new LocationCurve(conduit, Line.CreateBound(start, end));
            conduit.AddParameter("Diameter(Trade Size)", StorageType.Double, 0.75 / 12, builtIn: BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            document.Add(conduit);
            return conduit;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>Stand-in pipe: a straight MEP curve.</summary>
    public class Pipe : MEPCurve { }
}
