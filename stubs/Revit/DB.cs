// Stand-in for the Revit API (Autodesk.Revit.DB), which no registry serves: only the members that
// Motif calls, doing the work in memory. A Document holds elements by id; transactions and groups
// track what they create so that a roll-back removes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum DisplayUnit { IMPERIAL, METRIC }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class ElementSet { }

    public sealed class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object other) { return other is ElementId id && id.IntegerValue == IntegerValue; }
        public override int GetHashCode() { return IntegerValue; }
        public override string ToString() { return IntegerValue.ToString(); }
    }

    public class Document
    {
        private readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        private int nextId = 1000;
        internal Transaction OpenTransaction;
        internal TransactionGroup OpenGroup;

        /// <summary>Stand-in only: a new project, as Revit opens one.</summary>
        public Document(string title, DisplayUnit units, ApplicationServices.Application application)
        {
            Title = title;
            DisplayUnitSystem = units;
            Application = application;
        }

        public string Title { get; }
        public string PathName { get { return ""; } }
        public DisplayUnit DisplayUnitSystem { get; }
        public ApplicationServices.Application Application { get; }
        public bool IsReadOnly { get { return false; } }
        public bool IsModifiable { get { return OpenTransaction != null; } }

        public Element GetElement(ElementId id)
        {
            return id != null && elements.TryGetValue(id, out Element element) ? element : null;
        }

        internal IEnumerable<Element> Elements { get { return elements.Values; } }

        internal ElementId Add(Element element)
        {
            RequireTransaction();
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements.Add(element.Id, element);
            OpenTransaction.Created.Add(element.Id);
            return element.Id;
        }

        internal void Remove(IEnumerable<ElementId> ids)
        {
            foreach (ElementId id in ids) elements.Remove(id);
        }

        internal void RequireTransaction()
        {
            if (!IsModifiable)
                throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
        }
    }

    /// <summary>Stand-in only: what a transaction and a group share. Each keeps the ids of the
    /// elements created under it, so that rolling it back removes them.</summary>
    public abstract class TransactionScope : IDisposable
    {
        protected readonly Document Document;
        internal readonly List<ElementId> Created = new List<ElementId>();
        protected TransactionStatus Status;

        protected TransactionScope(Document document) { Document = document; }

        public TransactionStatus RollBack()
        {
            End();
            Document.Remove(Created);
            return Status = TransactionStatus.RolledBack;
        }

        protected abstract void End();

        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class Transaction : TransactionScope
    {
        public Transaction(Document document, string name) : base(document) { }

        public TransactionStatus Start()
        {
            if (Document.IsModifiable) throw new InvalidOperationException("A transaction is already open.");
            Document.OpenTransaction = this;
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            End();
            Document.OpenGroup?.Created.AddRange(Created);
            return Status = TransactionStatus.Committed;
        }

        protected override void End()
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            Document.OpenTransaction = null;
        }
    }

    public class TransactionGroup : TransactionScope
    {
        public TransactionGroup(Document document, string name) : base(document) { }

        public TransactionStatus Start()
        {
            if (Document.IsModifiable || Document.OpenGroup != null)
                throw new InvalidOperationException("A transaction or group is already open.");
            Document.OpenGroup = this;
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate()
        {
            End();
            return Status = TransactionStatus.Committed;
        }

        protected override void End()
        {
            if (Status != TransactionStatus.Started || Document.IsModifiable)
                throw new InvalidOperationException("The group is not started or a transaction inside it is still open.");
            Document.OpenGroup = null;
        }
    }

    public class Element
    {
        private readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        private string name;

        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public string Name { get { return name; } set { Modify(); name = value; } }

        public Entity GetEntity(Schema schema)
        {
            return entities.TryGetValue(schema.GUID, out Entity entity) ? entity : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            Modify();
            entities[entity.Schema.GUID] = entity;
        }

        /// <summary>Every change needs an open transaction, as in Revit.</summary>
        protected void Modify() { Document?.RequireTransaction(); }

        internal static T Add<T>(Document document, T element, string name) where T : Element
        {
            document.Add(element);
            element.Name = name;
            return element;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> found;

        public FilteredElementCollector(Document document) { found = document.Elements.ToList(); }

        public FilteredElementCollector OfClass(Type type)
        {
            found = found.Where(type.IsInstanceOfType).ToList();
            return this;
        }

        public IEnumerator<Element> GetEnumerator() { return found.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Material : Element
    {
        private ElementId appearanceAssetId = ElementId.InvalidElementId;
        private ElementId surfaceForegroundPatternId = ElementId.InvalidElementId;
        private ElementId cutForegroundPatternId = ElementId.InvalidElementId;
        private Color surfaceForegroundPatternColor = new Color(0, 0, 0);
        private Color cutForegroundPatternColor = new Color(0, 0, 0);
        private Color color = new Color(127, 127, 127);
        private int transparency;
        private bool useRenderAppearanceForShading;

        public static ElementId Create(Document document, string name)
        {
            if (new FilteredElementCollector(document).OfClass(typeof(Material)).Any(material => material.Name == name))
                throw new ArgumentException("The name \"" + name + "\" is already in use.");
            return Add(document, new Material(), name).Id;
        }

        public ElementId AppearanceAssetId { get { return appearanceAssetId; } set { Modify(); appearanceAssetId = value; } }
        public ElementId SurfaceForegroundPatternId { get { return surfaceForegroundPatternId; } set { Modify(); surfaceForegroundPatternId = value; } }
        public Color SurfaceForegroundPatternColor { get { return surfaceForegroundPatternColor; } set { Modify(); surfaceForegroundPatternColor = value; } }
        public ElementId CutForegroundPatternId { get { return cutForegroundPatternId; } set { Modify(); cutForegroundPatternId = value; } }
        public Color CutForegroundPatternColor { get { return cutForegroundPatternColor; } set { Modify(); cutForegroundPatternColor = value; } }
        public Color Color { get { return color; } set { Modify(); color = value; } }
        public int Transparency { get { return transparency; } set { Modify(); transparency = value; } }
        public bool UseRenderAppearanceForShading { get { return useRenderAppearanceForShading; } set { Modify(); useRenderAppearanceForShading = value; } }
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get { return new ForgeTypeId("autodesk.unit.unit:millimeters"); } }
        public static ForgeTypeId Inches { get { return new ForgeTypeId("autodesk.unit.unit:inches"); } }
        public static ForgeTypeId Feet { get { return new ForgeTypeId("autodesk.unit.unit:feet"); } }
    }

    public static class UnitUtils
    {
        /// <summary>Feet in one of each unit; feet are Revit's internal length unit.</summary>
        private static readonly Dictionary<string, double> FEET = new Dictionary<string, double>
        {
            [UnitTypeId.Millimeters.TypeId] = 1 / 304.8,
            [UnitTypeId.Inches.TypeId] = 1 / 12.0,
            [UnitTypeId.Feet.TypeId] = 1
        };

        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) { return value * FEET[unit.TypeId]; }

        public static double Convert(double value, ForgeTypeId from, ForgeTypeId to)
        {
            return value * FEET[from.TypeId] / FEET[to.TypeId];
        }
    }
}
