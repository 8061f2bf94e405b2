// Stand-in for the Revit API's extensible storage (Autodesk.Revit.DB.ExtensibleStorage), which no
// registry serves: schemas registered by GUID for the session, entities kept per element.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        internal readonly HashSet<string> Fields = new HashSet<string>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registered) return Registered.TryGetValue(guid, out Schema schema) ? schema : null;
        }

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID)) throw new InvalidOperationException("A schema with this GUID already exists.");
                Registered.Add(schema.GUID, schema);
            }
            return schema;
        }
    }

    public class SchemaBuilder
    {
        private readonly Schema schema;

        public SchemaBuilder(Guid guid) { schema = new Schema(guid); }

        public void SetSchemaName(string name) { }
        public void SetVendorId(string vendorId) { }
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void SetDocumentation(string documentation) { }
        public void AddSimpleField(string name, Type type) { schema.Fields.Add(name); }
        public Schema Finish() { return Schema.Register(schema); }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>An invalid entity, as GetEntity gives for an element without one.</summary>
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }
        public bool IsValid() { return Schema != null; }

        public T Get<T>(string field)
        {
            Check(field);
            return values.TryGetValue(field, out object value) ? (T)value : default(T);
        }

        public void Set<T>(string field, T value)
        {
            Check(field);
            values[field] = value;
        }

        private void Check(string field)
        {
            if (Schema == null || !Schema.Fields.Contains(field)) throw new ArgumentException("No field \"" + field + "\" in this schema.");
        }
    }
}
