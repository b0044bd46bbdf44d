// Stand-in for the Revit host API (Autodesk.Revit.DB): a plain in-memory model with just the
// members that the add-in calls, so its commands run outside Revit. Not the real API.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public ElementId(int value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Conduit = -2008132,
        OST_ConduitFitting = -2008128,
        OST_ConduitRun = -2008130,
        OST_DataStorage = -2008100,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = 1,
        FAMILY_CONTENT_PART_TYPE,
        RBS_CONDUIT_DIAMETER_PARAM,
        RBS_CONDUIT_OUTER_DIAM_PARAM,
        RBS_CTC_BOTTOM_ELEVATION,
        RBS_CONDUIT_BEND_RADIUS,
        CONDUIT_STANDARD_TYPE_PARAM,
        ELEM_FAMILY_PARAM,
        ELEM_TYPE_PARAM,
        ALL_MODEL_INSTANCE_COMMENTS,
        ALL_MODEL_DESCRIPTION,
        ALL_MODEL_MARK,
        RBS_PIPE_DIAMETER_PARAM,
        CONDUIT_ANGLE,
        RBS_START_OFFSET_PARAM,
        RBS_END_OFFSET_PARAM,
        SYMBOL_NAME_PARAM,
        ELEM_FAMILY_AND_TYPE_PARAM,
        RBS_ELEC_CONDUIT_TYPE_PARAM,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => TypeId?.GetHashCode() ?? 0;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static readonly ForgeTypeId Length = new ForgeTypeId("autodesk.spec.aec:length");
        public static readonly ForgeTypeId Angle = new ForgeTypeId("autodesk.spec.aec:angle");
        public static readonly ForgeTypeId Number = new ForgeTypeId("autodesk.spec:number");
        public static class String { public static readonly ForgeTypeId Text = new ForgeTypeId("autodesk.spec:string.text"); }
        public static class Boolean { public static readonly ForgeTypeId YesNo = new ForgeTypeId("autodesk.spec:bool.yesno"); }
    }

    public abstract class Definition
    {
        public string Name { get; protected set; }
        public virtual ForgeTypeId GetDataType() => null;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtIn)
        { Name = name; DataType = dataType; BuiltInParameter = builtIn; }
        internal ForgeTypeId DataType { get; }
        public BuiltInParameter BuiltInParameter { get; }
        public override ForgeTypeId GetDataType() => DataType;
    }

    /// <summary>One parameter value held on an in-memory element.</summary>
    public class Parameter
    {
        private object _value;

        public Parameter(Element owner, string name, StorageType storageType, object value = null,
            bool isReadOnly = false, BuiltInParameter builtIn = BuiltInParameter.INVALID, ForgeTypeId dataType = null)
        {
            Element = owner;
            StorageType = storageType;
            IsReadOnly = isReadOnly;
            Definition = new InternalDefinition(name, dataType ?? (storageType == StorageType.Double ? SpecTypeId.Length : storageType == StorageType.String ? SpecTypeId.String.Text : SpecTypeId.Number), builtIn);
            _value = value;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        /// <summary>
        /// Always false in this stub, while Revit reports true for shared parameters.
        /// </summary>
        public bool IsShared => false;
        public bool HasValue => _value != null;
        /// <summary>
        /// Built from the hash code of the parameter's name, unlike Revit, where it is the
        /// parameter's own element id.
        /// </summary>
        public ElementId Id => new ElementId(Definition.Name.GetHashCode());

        public string AsString() => StorageType == StorageType.String ? _value as string : null;
        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (StorageType)
            {
                // Lengths always come out as feet and inches rounded to a sixteenth. For example,
                // 2.5 feet is 480 sixteenths, which is 2 whole feet and 6 inches, giving 2' - 6".
                // Revit instead formats by the document's unit settings.
                case StorageType.Double: return Definition.GetDataType() == SpecTypeId.Length ? FormatFeet(AsDouble()) : AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.Integer: return AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.ElementId: return Element?.Document?.GetElement(AsElementId())?.Name;
                default: return AsString();
            }
        }

        private static string FormatFeet(double feet)
        {
            int totalSixteenths = (int)Math.Round(Math.Abs(feet) * 12.0 * 16.0);
            int wholeFeet = totalSixteenths / (12 * 16);
            double inches = (totalSixteenths - wholeFeet * 12 * 16) / 16.0;
            return (feet < 0 ? "-" : "") + wholeFeet + "' - " + inches.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "\"";
        }

        public bool Set(string value) { if (IsReadOnly || StorageType != StorageType.String) return false; Assign(value); return true; }
        public bool Set(double value) { if (IsReadOnly || StorageType != StorageType.Double) return false; Assign(value); return true; }
        public bool Set(int value)
        {
            if (IsReadOnly) return false;
            if (StorageType == StorageType.Double) { Assign((double)value); return true; }
            if (StorageType != StorageType.Integer) return false;
            Assign(value); return true;
        }
        public bool Set(ElementId value) { if (IsReadOnly || StorageType != StorageType.ElementId) return false; Assign(value); return true; }

        /// <summary>
        /// Accepts only a plain invariant-culture number and stores it unconverted. An Integer
        /// parameter keeps only the whole part, so "3.9" sets 3. Revit reads the text in the
        /// document's display units.
        /// </summary>
        public bool SetValueString(string text)
        {
            if (IsReadOnly) return false;
            if (StorageType == StorageType.String) return Set(text);
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                return StorageType == StorageType.Integer ? Set((int)d) : Set(d);
            return false;
        }

        internal void SetInternal(object value) => _value = value;

        private void Assign(object value)
        {
            Element?.Document?.RequireOpenTransaction("Parameter.Set");
            object old = _value;
            Element?.Document?.RecordChange(Element, $"{Definition.Name} = {Describe(_value)} -> {Describe(value)}", () => _value = old);
            _value = value;
        }

        private static string Describe(object v) => v switch
        {
            null => "<none>",
            double d => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
            _ => v.ToString()
        };
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Category
    {
        internal Category(BuiltInCategory builtIn, string name) { BuiltInCategory = builtIn; Name = name; Id = new ElementId((long)builtIn); }
        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }

        /// <summary>
        /// The document argument is ignored, and each call builds a new Category with a fixed
        /// English name. Revit returns the document's own category.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory builtIn) => Of(builtIn);
        internal static Category Of(BuiltInCategory builtIn) => builtIn switch
        {
            BuiltInCategory.OST_Conduit => new Category(builtIn, "Conduits"),
            BuiltInCategory.OST_ConduitFitting => new Category(builtIn, "Conduit Fittings"),
            BuiltInCategory.OST_ConduitRun => new Category(builtIn, "Conduit Runs"),
            _ => new Category(builtIn, builtIn.ToString())
        };
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new();
        public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>An element of the in-memory document: an id, a category, parameters and an optional location.</summary>
    public class Element
    {
        internal readonly List<Parameter> ParameterList = new();

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public Location Location { get; set; }
        public bool IsValidObject => Document != null && Document.Contains(Id);
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Made from the element id in this stub, while Revit's unique ids are GUID-based strings.
        /// </summary>
        public string UniqueId => "stand-in-" + Id.Value;
        public ParameterSet Parameters => new ParameterSet(ParameterList);

        public Parameter LookupParameter(string name) => ParameterList.FirstOrDefault(p => p.Definition.Name == name);

        public IList<Parameter> GetParameters(string name) => ParameterList.Where(p => p.Definition.Name == name).ToList();

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            ParameterList.FirstOrDefault(p => ((InternalDefinition)p.Definition).BuiltInParameter == parameterId) ?? BuiltInValue(parameterId);

        protected virtual Parameter BuiltInValue(BuiltInParameter parameterId) => null;

        /// <summary>Adds (or replaces) a parameter; used by whoever builds the document.</summary>
        public Parameter AddParameter(string name, StorageType storageType, object value = null, bool isReadOnly = false,
            BuiltInParameter builtIn = BuiltInParameter.INVALID, ForgeTypeId dataType = null)
        {
            ParameterList.RemoveAll(p => p.Definition.Name == name);
            var parameter = new Parameter(this, name, storageType, value, isReadOnly, builtIn, dataType);
            ParameterList.Add(parameter);
            return parameter;
        }

        internal virtual void SyncConnectors() { }

        /// <summary>
        /// Gives a type id only for a FamilyInstance that has a symbol. Revit returns the type id
        /// of any element that has a type, such as a conduit's type.
        /// </summary>
        public ElementId GetTypeId() => (this as FamilyInstance)?.Symbol?.Id ?? ElementId.InvalidElementId;

        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            Entities.TryGetValue(schema.GUID, out var e) ? new ExtensibleStorage.Entity(e) : new ExtensibleStorage.Entity();

        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            Document?.RequireOpenTransaction("SetEntity");
            Entities.TryGetValue(entity.Schema.GUID, out var old);
            Document?.RecordChange(this, "stored " + entity.Schema.SchemaName, () => { if (old == null) Entities.Remove(entity.Schema.GUID); else Entities[entity.Schema.GUID] = old; });
            Entities[entity.Schema.GUID] = new ExtensibleStorage.Entity(entity);
        }

        /// <summary>
        /// Removes the entity at once, with no open-transaction check and no undo record, so a
        /// rollback does not bring it back. Revit requires an open transaction here.
        /// </summary>
        public bool DeleteEntity(ExtensibleStorage.Schema schema) => Entities.Remove(schema.GUID);

        public IList<Guid> GetEntitySchemaGuids() => Entities.Keys.ToList();

        internal Dictionary<Guid, ExtensibleStorage.Entity> Entities { get; } = new();

        /// <summary>Makes an unattached copy of this element moved by offset (ElementTransformUtils.CopyElement).</summary>
        internal virtual Element CopyMoved(XYZ offset)
        {
            var copy = (Element)Activator.CreateInstance(GetType(), true);
            copy.Name = Name; copy.Category = Category;
            foreach (var p in ParameterList)
                copy.AddParameter(p.Definition.Name, p.StorageType, p.StorageType switch
                {
                    StorageType.String => p.AsString(), StorageType.Double => p.AsDouble(),
                    StorageType.Integer => p.AsInteger(), _ => (object)p.AsElementId()
                }, p.IsReadOnly, ((InternalDefinition)p.Definition).BuiltInParameter, p.Definition.GetDataType());
            if (Location is LocationPoint lp) copy.Location = new LocationPoint(lp.Point + offset);
            return copy;
        }

        internal virtual void Translate(XYZ offset)
        {
            if (Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(offset);
            else if (Location is LocationPoint lp)
            {
                XYZ old = lp.Point;
                Document?.RecordChange(this, "moved", () => { lp.Point = old; SyncConnectors(); });
                lp.Point = lp.Point + offset;
                SyncConnectors();
            }
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
    }

    public class Family : Element
    {
        public ElementId FamilyCategoryId => Category?.Id;
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        /// <summary>
        /// Starts true and stays true, so Activate changes nothing. In Revit a symbol can be
        /// inactive, and Activate needs an open transaction.
        /// </summary>
        public bool IsActive { get; private set; } = true;
        public void Activate() => IsActive = true;
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
    }

    public class LocationCurve : Location
    {
        private readonly Element _owner;
        private Curve _curve;
        public LocationCurve(Element owner, Curve curve) { _owner = owner; _curve = curve; }
        public Curve Curve
        {
            get => _curve;
            set
            {
                _owner?.Document?.RequireOpenTransaction("LocationCurve.Curve");
                Curve old = _curve;
                _owner?.Document?.RecordChange(_owner, "moved end points", () => { _curve = old; (_owner as MEPCurve)?.SyncConnectors(); });
                _curve = value;
                (_owner as MEPCurve)?.SyncConnectors();
            }
        }
        public bool Move(XYZ translation) { Curve = _curve.CreateTransformed(translation); return true; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new();
        public void Insert(Element element) { if (!_items.Contains(element)) _items.Add(element); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Color
    {
        private Color() { }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
        public static Color InvalidColorValue { get; } = new Color();
        public override string ToString() => IsValid ? $"RGB({Red},{Green},{Blue})" : "none";
    }

    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            ProjectionLineColor = other.ProjectionLineColor; CutLineColor = other.CutLineColor;
            SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor; SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
            CutForegroundPatternColor = other.CutForegroundPatternColor; CutForegroundPatternId = other.CutForegroundPatternId;
            ProjectionLineWeight = other.ProjectionLineWeight; Halftone = other.Halftone;
        }
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int ProjectionLineWeight { get; private set; } = -1;
        public bool Halftone { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public bool IsEmpty => !ProjectionLineColor.IsValid && !SurfaceForegroundPatternColor.IsValid && !CutLineColor.IsValid
            && !CutForegroundPatternColor.IsValid && ProjectionLineWeight < 0 && !Halftone;
    }

    public class FillPattern
    {
        public FillPattern(bool isSolidFill) { IsSolidFill = isSolidFill; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;
        private FillPatternElement() { }
        public FillPatternElement(string name, bool isSolidFill) { Name = name; _pattern = new FillPattern(isSolidFill); }
        public FillPattern GetFillPattern() => _pattern;
    }

    public enum ViewType { FloorPlan, ThreeD, Section, Elevation, Schedule }

    /// <summary>A view: the elements it shows and the per-element graphic overrides.</summary>
    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        /// <summary>
        /// Always false in this stub, unlike Revit, where view templates report true.
        /// </summary>
        public bool IsTemplate => false;
        public int Scale { get; set; } = 48;
        /// <summary>Element ids shown in this view; null shows every element of the document.</summary>
        public HashSet<ElementId> VisibleIds { get; set; }

        public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
            _overrides.TryGetValue(id, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings overrides)
        {
            Document?.RequireOpenTransaction("SetElementOverrides");
            _overrides.TryGetValue(id, out var old);
            Document?.RecordChange(Document.GetElement(id) ?? this, overrides == null || overrides.IsEmpty ? $"override cleared in {Name}" : $"color {overrides.ProjectionLineColor} in {Name}",
                () => { if (old == null) _overrides.Remove(id); else _overrides[id] = old; });
            if (overrides == null || overrides.IsEmpty) _overrides.Remove(id);
            else _overrides[id] = new OverrideGraphicSettings(overrides);
        }

        internal IEnumerable<ElementId> OverriddenIds => _overrides.Keys;
        internal bool Shows(ElementId id) => VisibleIds == null || VisibleIds.Contains(id);

        /// <summary>Ids shown while a temporary isolate is on; null when none is.</summary>
        public HashSet<ElementId> TemporaryIsolatedIds { get; private set; }

        public void IsolateElementsTemporary(ICollection<ElementId> ids)
        {
            Document?.RequireOpenTransaction("IsolateElementsTemporary");
            TemporaryIsolatedIds = new HashSet<ElementId>(ids);
        }

        public void ConvertTemporaryHideIsolateToPermanent()
        {
            Document?.RequireOpenTransaction("ConvertTemporaryHideIsolateToPermanent");
            if (TemporaryIsolatedIds != null) VisibleIds = TemporaryIsolatedIds;
            TemporaryIsolatedIds = null;
        }
    }

    public class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsSectionBoxActive { get; set; }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    /// <summary>Groups changes; a rollback restores the element table that stood at Start.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _document = document; Name = name; }
        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null) throw new Exceptions.InvalidOperationException("A transaction is already open.");
            _mark = _document.UndoMark;
            _document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// The name is ignored in this stub, while Revit's Start(name) also sets the transaction's
        /// name.
        /// </summary>
        public TransactionStatus Start(string name) => Start();

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.OpenTransaction = null;
            _document.CommittedTransactions.Add(Name);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.UndoTo(_mark);
            _document.OpenTransaction = null;
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public FailureHandlingOptions GetFailureHandlingOptions() => new FailureHandlingOptions();
        /// <summary>
        /// The options are dropped, and GetFailureHandlingOptions hands back a fresh object on each
        /// call. In Revit the options set here govern how failures are handled when the transaction
        /// ends.
        /// </summary>
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class FailureHandlingOptions
    {
        /// <summary>
        /// Both setters ignore their value in this stub, unlike Revit, where they change the
        /// options.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool value) => this;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool value) => this;
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { _document = document; Name = name; }
        public string Name { get; }
        public TransactionStatus Start() { _mark = _document.UndoMark; return _status = TransactionStatus.Started; }
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        /// <summary>
        /// Same as Commit in this stub. Revit's Assimilate merges the group's transactions into one
        /// undo entry, while Commit keeps each one.
        /// </summary>
        public TransactionStatus Assimilate() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() { _document.UndoTo(_mark); return _status = TransactionStatus.RolledBack; }
        public bool HasStarted() => _status == TransactionStatus.Started;
        public TransactionStatus GetStatus() => _status;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private int _mark;
        private TransactionStatus _status;
        public SubTransaction(Document document) { _document = document; }
        /// <summary>
        /// Starts without any open transaction in this stub, while Revit only lets a
        /// sub-transaction start inside an open transaction.
        /// </summary>
        public TransactionStatus Start() { _mark = _document.UndoMark; return _status = TransactionStatus.Started; }
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() { _document.UndoTo(_mark); return _status = TransactionStatus.RolledBack; }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}
