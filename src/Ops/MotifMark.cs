/*
 * Records and checks a mark, held in Revit extensible storage, showing that Motif created an
 * element. Mark attaches an entity of a private schema with one string field set to a fixed maker
 * value, creating the schema on first use. IsMadeByMotif only looks the schema up and returns
 * false when it does not exist yet or the element carries no valid entity.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;

namespace Motif.Ops
{
    /// <summary>Tells apart what Motif made from what was already in the document.</summary>
    internal static class MotifMark
    {
        /// <summary>
        /// This fixed GUID must stay the same for marks written earlier to be recognised.
        /// </summary>
        private static readonly Guid SCHEMA_GUID = new Guid("5B0E2C9A-3D41-4F7B-8A6E-91C7D2E4F013");
        private const string FIELD = "maker";
        private const string MAKER = "Motif";

        public static bool IsMadeByMotif(Element element)
        {
            Schema schema = Schema.Lookup(SCHEMA_GUID);
            if (schema == null) return false;
            Entity entity = element.GetEntity(schema);
            return entity.IsValid() && entity.Get<string>(FIELD) == MAKER;
        }

        public static void Mark(Element element)
        {
            var entity = new Entity(GetOrCreateSchema());
            entity.Set(FIELD, MAKER);
            // Writing to an element needs an open transaction, and this replaces any earlier
            // entity of the same schema.
            element.SetEntity(entity);
        }

        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(SCHEMA_GUID);
            if (schema != null) return schema;

            var builder = new SchemaBuilder(SCHEMA_GUID);
            builder.SetSchemaName("MotifMade");
            builder.SetVendorId("MOTIF");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetDocumentation("Marks an element created by the Motif add-in.");
            builder.AddSimpleField(FIELD, typeof(string));
            return builder.Finish();
        }
    }
}
