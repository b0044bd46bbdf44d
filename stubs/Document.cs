// Stand-in for the Revit host API's document (Autodesk.Revit.DB): an in-memory element table with
// transactions that really undo, a change log, and element collectors. Not the real API.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new();
        private readonly List<Action> _undo = new();
        private long _nextId = 1000;

        public Document(string title = "Stand-in Project") { Title = title; Create = new Creation.Document(this); }

        public ApplicationServices.Application Application { get; } = new ApplicationServices.Application();
        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsModified { get; private set; }
        /// <summary>
        /// IsFamilyDocument and IsReadOnly below are always false here, whereas Revit reports true
        /// for a family document or a read-only document.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsReadOnly => false;
        public View ActiveView { get; set; }
        public Creation.Document Create { get; }
        public BindingMap ParameterBindings { get; } = new BindingMap();

        /// <summary>What each transaction changed, in order; read by whoever hosts the document.</summary>
        public List<string> ChangeLog { get; } = new();
        public List<string> CommittedTransactions { get; } = new();
        internal Transaction OpenTransaction { get; set; }
        internal int UndoMark => _undo.Count;

        public IEnumerable<Element> Elements => _elements.Values;

        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            if (element.Id == ElementId.InvalidElementId) element.Id = new ElementId(_nextId++);
            _elements[element.Id] = element;
            if (OpenTransaction != null) RecordChange(element, "created", () => _elements.Remove(element.Id));
            return element;
        }

        public bool Contains(ElementId id) => id != null && _elements.ContainsKey(id);

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });

        /// <summary>
        /// Only the listed ids are removed and returned, whereas Revit also deletes the elements
        /// that depend on them and includes those ids in the result.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            RequireOpenTransaction("Delete");
            var deleted = new List<ElementId>();
            foreach (var id in ids)
            {
                if (!_elements.TryGetValue(id, out var element)) throw new Exceptions.ArgumentException("The element does not exist: " + id);
                foreach (Connector c in GetConnectorsOf(element))
                    foreach (var other in c.Refs.ToList()) c.DisconnectFrom(other);
                _elements.Remove(id);
                RecordChange(element, "deleted", () => _elements[id] = element);
                deleted.Add(id);
            }
            return deleted;
        }

        internal static IEnumerable<Connector> GetConnectorsOf(Element element) =>
            (element as MEPCurve)?.ConnectorManager?.Items ?? (IEnumerable<Connector>)(element as FamilyInstance)?.MEPModel?.ConnectorManager?.Items ?? new List<Connector>();

        public void Regenerate() { foreach (var e in _elements.Values) e.SyncConnectors(); }

        public bool IsModifiable => OpenTransaction != null;

        internal void RequireOpenTransaction(string what)
        {
            if (OpenTransaction == null)
                throw new Exceptions.ModificationOutsideTransactionException($"{what}: cannot modify the document outside a transaction.");
        }

        internal void RecordChange(Element element, string description, Action undo = null)
        {
            IsModified = true;
            ChangeLog.Add($"{element?.Id} {element?.Name}: {description}");
            if (undo != null) _undo.Add(() => { undo(); ChangeLog.Add($"{element?.Id} {element?.Name}: undone ({description})"); });
        }

        internal void UndoTo(int mark)
        {
            for (int i = _undo.Count - 1; i >= mark; i--) _undo[i]();
            _undo.RemoveRange(mark, _undo.Count - mark);
        }
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; set; }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<long>(categories.Select(c => (long)c)); }
        public override bool PassesFilter(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = category; }
        public override bool PassesFilter(Element element) => element.Category != null && element.Category.Id.Value == (long)_category;
    }

    /// <summary>Walks the document's elements (or those a view shows) through the chained filters.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements.ToList();
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View;
            _elements = document.Elements.Where(e => !(e is View) && !(e is ElementType) && !(e is Family) && (view == null || view.Shows(e.Id))).ToList();
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> ids)
        {
            _elements = ids.Select(document.GetElement).Where(e => e != null).ToList();
        }

        public FilteredElementCollector OfClass(Type type) { _elements = _elements.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WherePasses(ElementFilter filter) { _elements = _elements.Where(filter.PassesFilter); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _elements = _elements.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _elements = _elements.Where(e => e is ElementType); return this; }
        public IList<Element> ToElements() => _elements.ToList();
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public int GetElementCount() => _elements.Count();
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId id, XYZ translation)
        {
            document.RequireOpenTransaction("MoveElement");
            var element = document.GetElement(id) ?? throw new Exceptions.ArgumentException("The element does not exist: " + id);
            element.Translate(translation);
        }

        public static void MoveElements(Document document, ICollection<ElementId> ids, XYZ translation)
        {
            foreach (var id in ids) MoveElement(document, id, translation);
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId id, XYZ translation)
        {
            document.RequireOpenTransaction("CopyElement");
            var element = document.GetElement(id) ?? throw new Exceptions.ArgumentException("The element does not exist: " + id);
            var copy = document.Add(element.CopyMoved(translation));
            copy.SyncConnectors();
            return new List<ElementId> { copy.Id };
        }
    }

    public abstract class Binding { }

    public class ElementBinding : Binding
    {
        public ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        private ForgeTypeId DataType { get; }
        public override ForgeTypeId GetDataType() => DataType;
    }

    /// <summary>Project parameters bound to categories.</summary>
    public class BindingMap
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items = new();
        /// <summary>
        /// Always returns true and appends the pair even when the definition is already bound, and
        /// needs no transaction; Revit returns false for an already bound definition and requires
        /// an open transaction.
        /// </summary>
        public bool Insert(Definition key, Binding binding) { _items.Add(new KeyValuePair<Definition, Binding>(key, binding)); return true; }
        public int Size => _items.Count;
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items);
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly DB.Document _document;
        internal Document(DB.Document document) { _document = document; }

        /// <summary>Places a union between two conduit ends that meet, and joins it to both.</summary>
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2)
        {
            _document.RequireOpenTransaction("NewUnionFitting");
            if (connector1 == null || connector2 == null || connector1.Origin.DistanceTo(connector2.Origin) > 1e-3)
                throw new Exceptions.InvalidOperationException("The connectors do not meet; no union can be placed.");
            // The union is the first loaded symbol whose family name contains Union, not the union
            // fitting set on the conduit type as in Revit.
            var symbol = _document.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Family?.Name?.IndexOf("Union", StringComparison.OrdinalIgnoreCase) >= 0);
            if (symbol == null)
                throw new Exceptions.InvalidOperationException("No union fitting family is loaded.");
            var union = new FamilyInstance(symbol, connector1.Origin);
            XYZ direction = connector1.CoordinateSystem.BasisZ;
            union.AddPort(XYZ.Zero, direction.Negate(), connector1.Radius);
            union.AddPort(XYZ.Zero, direction, connector1.Radius);
            _document.Add(union);
            var ports = union.MEPModel.ConnectorManager.Items;
            ports[0].ConnectTo(connector1);
            ports[1].ConnectTo(connector2);
            return union;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The stand-in host's version, as the add-in logs it.</summary>
    public class Application
    {
        /// <summary>
        /// A fixed text here, where Revit gives its release number; VersionBuild below gives this
        /// assembly's version, not a Revit build.
        /// </summary>
        public string VersionNumber => "Stand-in";
        public string VersionBuild => typeof(Application).Assembly.GetName().Version.ToString();
    }
}
