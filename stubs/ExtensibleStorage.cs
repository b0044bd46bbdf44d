// Stand-in for the Revit host API's extensible storage (Autodesk.Revit.DB.ExtensibleStorage):
// schemas registered per process, entities that hold field values on elements. Not the real API.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(Schema schema, string name, Type valueType) { Schema = schema; FieldName = name; ValueType = valueType; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new();
        private readonly List<Field> _fields = new();

        internal Schema(Guid guid, string name, IEnumerable<(string Name, Type Type)> fields)
        {
            GUID = guid; SchemaName = name;
            foreach (var f in fields) _fields.Add(new Field(this, f.Name, f.Type));
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => _fields.ToList();

        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (Registry) return Registry.Values.ToList(); }

        internal static Schema Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(schema.GUID)) throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registry[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<(string Name, Type Type)> _fields = new();
        private string _name;

        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        /// <summary>
        /// The access levels, vendor id and documentation are dropped here, so reads and writes are
        /// never restricted, whereas Revit enforces the levels against the calling add-in's vendor
        /// id.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetDocumentation(string text) => this;

        public FieldBuilder AddSimpleField(string name, Type type)
        {
            if (_fields.Any(f => f.Name == name)) throw new Exceptions.ArgumentException("Duplicate field name: " + name);
            _fields.Add((name, type));
            return new FieldBuilder();
        }

        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields));
    }

    public class FieldBuilder
    {
        public FieldBuilder SetDocumentation(string text) => this;
        /// <summary>
        /// The spec is dropped, and Entity here takes no unit when setting or getting a value,
        /// whereas Revit asks for a unit on floating-point fields.
        /// </summary>
        public FieldBuilder SetSpec(ForgeTypeId spec) => this;
    }

    /// <summary>Values of one schema's fields; copied into and out of an element.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> _values = new();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Entity(Entity other) { Schema = other.Schema; foreach (var kv in other._values) _values[kv.Key] = kv.Value; }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public void Set<T>(Field field, T value)
        {
            if (field == null) throw new Exceptions.ArgumentNullException("field");
            if (field.Schema.GUID != Schema?.GUID) throw new Exceptions.ArgumentException("The field belongs to another schema.");
            if (!field.ValueType.IsAssignableFrom(typeof(T))) throw new Exceptions.ArgumentException($"Field {field.FieldName} holds {field.ValueType.Name}, not {typeof(T).Name}.");
            _values[field.FieldName] = value;
        }

        public void Set<T>(string fieldName, T value) => Set(Schema.GetField(fieldName), value);

        public T Get<T>(Field field)
        {
            if (field == null) throw new Exceptions.ArgumentNullException("field");
            if (!IsValid()) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            return _values.TryGetValue(field.FieldName, out var v) ? (T)v : default;
        }

        public T Get<T>(string fieldName) => Get<T>(Schema.GetField(fieldName));
    }

    /// <summary>A document element that only holds entities.</summary>
    public class DataStorage : Element
    {
        private DataStorage() { }

        public static DataStorage Create(Document document)
        {
            document.RequireOpenTransaction("DataStorage.Create");
            return document.Add(new DataStorage { Name = "Data Storage", Category = Category.Of(BuiltInCategory.OST_DataStorage) });
        }
    }
}
