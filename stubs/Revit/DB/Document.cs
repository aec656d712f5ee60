// Stand-in for the Revit API's document, categories, transactions and collectors (a CAD host,
// not rebuilt): a document holds elements by id; bookkeeping only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Floors = -2000032, OST_Roofs = -2000035, OST_Doors = -2000023, OST_Windows = -2000014,
        OST_Columns = -2000100, OST_StructuralColumns = -2001330, OST_GenericModel = -2000151, OST_Mass = -2003400,
        OST_Stairs = -2000120, OST_StairsRuns = -2000952, OST_StairsLandings = -2000950, OST_MultistoryStairs = -2000970,
        OST_Ramps = -2000180, OST_CurtainWallPanels = -2000170, OST_CurtainWallMullions = -2000171,
        OST_Rooms = -2000160, OST_Levels = -2000240, OST_Views = -2000279, OST_Materials = -2000700,
        OST_Lines = -2000051, OST_Furniture = -2000080, OST_Casework = -2001000, OST_SketchLines = -2000045,
        OST_AnalysisDisplayStyle = -2000580, OST_AnalysisResults = -2000545, OST_IOSSketchGrid = -2000300,
        OST_GenericAnnotation = -2000150, OST_TextNotes = -2000300 - 1, OST_Topography = -2001340
    }

    public enum BuiltInParameter
    {
        INVALID = -1, FUNCTION_PARAM = -1001100, MODEL_GRAPHICS_STYLE = -1005155, VIEW_NAME = -1005100,
        ALL_MODEL_MARK = -1001203, ROOM_NAME = -1006921, ELEM_FAMILY_PARAM = -1002052, VIEWER_BOUND_ACTIVE_FAR = -1005156, PANEL_MATERIAL = -1114103
    }

    public partial class Category
    {
        readonly Dictionary<int, bool> visibleIn = new Dictionary<int, bool>();
        public ElementId Id { get; internal set; }
        public string Name { get; internal set; }
        public Category Parent { get; internal set; }
        public Material Material { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public bool get_AllowsVisibilityControl(View view) => true;
        public bool get_Visible(View view) => !visibleIn.TryGetValue(view.Id.IntegerValue, out bool v) || v;
        public void set_Visible(View view, bool visible) { visibleIn[view.Id.IntegerValue] = visible; }
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        internal readonly List<Category> Items = new List<Category>();
        public int Size => Items.Count;
        public bool Contains(string name) => Items.Any(c => c.Name == name);
        public Category get_Item(string name) => Items.First(c => c.Name == name);
        public IEnumerator<Category> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Categories : IEnumerable<Category>
    {
        readonly Document doc;
        readonly Dictionary<BuiltInCategory, Category> items = new Dictionary<BuiltInCategory, Category>();
        internal Categories(Document doc) { this.doc = doc; }

        internal static string NameOf(BuiltInCategory c)
        {
            switch (c)
            {
                case BuiltInCategory.OST_GenericModel: return "Generic Models";
                case BuiltInCategory.OST_CurtainWallPanels: return "Curtain Panels";
                case BuiltInCategory.OST_CurtainWallMullions: return "Curtain Wall Mullions";
                case BuiltInCategory.OST_StairsRuns: return "Runs";
                case BuiltInCategory.OST_StairsLandings: return "Landings";
                case BuiltInCategory.OST_MultistoryStairs: return "Multistory Stairs";
                default: return c.ToString().Substring(4);
            }
        }

        public Category get_Item(BuiltInCategory c)
        {
            if (!items.TryGetValue(c, out Category cat))
                items[c] = cat = new Category { Id = new ElementId(c), Name = NameOf(c) };
            return cat;
        }
        public Category get_Item(string name) => All.FirstOrDefault(c => c.Name == name);

        /// <summary>A new subcategory, with its own id, and a graphics style for it.</summary>
        public Category NewSubcategory(Category parent, string name)
        {
            if (parent.SubCategories.Contains(name)) throw new ArgumentException("The name is already in use.");
            var sub = new Category { Name = name, Parent = parent };
            var style = sub.Style = new GraphicsStyle { GraphicsStyleCategory = sub };
            doc.Add(style, BuiltInCategory.OST_Lines, name);
            sub.Id = new ElementId(style.Id.IntegerValue + 1);
            doc.ReserveId();
            parent.SubCategories.Items.Add(sub);
            return sub;
        }

        internal IEnumerable<Category> All => Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID).Select(get_Item);
        public int Size => All.Count();
        public IEnumerator<Category> GetEnumerator() => All.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum GraphicsStyleType { Projection, Cut }

    public partial class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; internal set; }
        public GraphicsStyleType GraphicsStyleType => GraphicsStyleType.Projection;
    }

    public class Settings
    {
        public Categories Categories { get; }
        internal Settings(Document doc) { Categories = new Categories(doc); }
    }

    public partial class Document : IDisposable
    {
        readonly SortedDictionary<int, Element> elements = new SortedDictionary<int, Element>();
        int nextId = 1000000;
        public Settings Settings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; internal set; }
        public View ActiveView { get; set; }

        public Document()
        {
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
        }

        internal int ReserveId() => nextId++;

        /// <summary>Adds an element under a new id (or the given one), with its category.</summary>
        public T Add<T>(T e, BuiltInCategory category, string name, int id = 0) where T : Element
        {
            e.Id = new ElementId(id != 0 ? id : nextId++);
            if (id >= nextId) nextId = id + 1;
            e.Document = this;
            e.Name = name ?? "";
            if (category != BuiltInCategory.INVALID) e.Category = Settings.Categories.get_Item(category);
            elements[e.Id.IntegerValue] = e;
            return e;
        }

        internal IEnumerable<Element> All => elements.Values;
        internal IEnumerable<View> Views() => elements.Values.OfType<View>();

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.IntegerValue, out Element e) ? e : null;

        public ICollection<ElementId> Delete(ElementId id)
        {
            if (!elements.Remove(id.IntegerValue) && !DeleteSubcategory(id)) throw new ArgumentException("The element does not exist.");
            return new List<ElementId> { id };
        }
        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.SelectMany(Delete).ToList();

        public void Regenerate() { }
        public void Dispose() { }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    /// <summary>Plain bookkeeping: one open transaction per document.</summary>
    public class Transaction : IDisposable
    {
        static readonly Dictionary<Document, Transaction> open = new Dictionary<Document, Transaction>();
        readonly Document doc;
        TransactionStatus status = TransactionStatus.Uninitialized;
        public string Name { get; private set; }
        public Transaction(Document document) { doc = document; }
        public Transaction(Document document, string name) { doc = document; Name = name; }
        internal static Transaction Open(Document d) => d != null && open.TryGetValue(d, out Transaction t) ? t : null;
        public TransactionStatus Start() => Start(Name);
        public TransactionStatus Start(string name)
        {
            if (Open(doc) != null) throw new System.InvalidOperationException("Another transaction is already open in the document.");
            Name = name; open[doc] = this;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() { open.Remove(doc); return status = TransactionStatus.Committed; }
        public TransactionStatus RollBack() { open.Remove(doc); return status = TransactionStatus.RolledBack; }
        public bool HasStarted() => status == TransactionStatus.Started;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly int id;
        readonly bool inverted;
        public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) { id = (int)category; this.inverted = inverted; }
        public ElementCategoryFilter(ElementId categoryId) { id = categoryId.IntegerValue; }
        internal override bool Passes(Element e) => (e.Category != null && e.Category.Id.IntegerValue == id) != inverted;
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        internal override bool Passes(Element e) => type.IsInstanceOfType(e);
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline outline;
        public BoundingBoxIntersectsFilter(Outline outline) { this.outline = outline; }
        internal override bool Passes(Element e)
        {
            var b = e.get_BoundingBox(null);
            return b != null && outline.Intersects(new Outline(b.Min, b.Max), 0);
        }
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly IList<ElementFilter> filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters; }
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { filters = new[] { a, b }; }
        internal override bool Passes(Element e) => filters.Any(f => f.Passes(e));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> items;
        public FilteredElementCollector(Document document) { items = document.All.ToList(); }
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new ArgumentException("The input collection is empty.");
            items = elementIds.Select(document.GetElement).Where(e => e != null).ToList();
        }
        public FilteredElementCollector(Document document, ElementId viewId) { items = document.All.Where(e => !(e is View) && !(e is ElementType)).ToList(); }

        FilteredElementCollector Keep(Func<Element, bool> f) { items = items.Where(f).ToList(); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) => Keep(filter.Passes);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector WhereElementIsNotElementType() => Keep(e => !(e is ElementType));
        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) throw new ArgumentException("The input collection is empty.");
            var set = new HashSet<int>(ids.Select(i => i.IntegerValue));
            return Keep(e => !set.Contains(e.Id.IntegerValue));
        }
        public IList<Element> ToElements() => items.ToList();
        public ICollection<ElementId> ToElementIds() => items.Select(e => e.Id).ToList();
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Reference
    {
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; internal set; }
        public Reference(ElementId id) { ElementId = id; }
    }

    public enum FindReferenceTarget { Element, Mesh, Edge, Curve, Face, All }

    public class ReferenceWithContext
    {
        readonly Reference reference;
        public double Proximity { get; }
        internal ReferenceWithContext(Reference r, double proximity) { reference = r; Proximity = proximity; }
        public Reference GetReference() => reference;
    }

    /// <summary>Rays against the faces of the target elements; the nearest hit with t > 0.</summary>
    public class ReferenceIntersector
    {
        readonly List<Element> targets;
        public bool FindReferencesInRevitLinks { get; set; }
        public ReferenceIntersector(ICollection<ElementId> elementIds, FindReferenceTarget target, View3D view)
        {
            targets = elementIds.Select(view.Document.GetElement).Where(e => e != null).ToList();
        }
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget target, View3D view) { targets = new FilteredElementCollector(view.Document).WherePasses(filter).ToList(); }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            XYZ dir = direction.Normalize();
            ReferenceWithContext best = null;
            foreach (var e in targets)
                foreach (var s in e.Solids)
                    foreach (var f in s.Faces)
                    {
                        double t = f.RayHit(origin, dir);
                        if (t > 0 && (best == null || t < best.Proximity))
                            best = new ReferenceWithContext(new Reference(e.Id) { GlobalPoint = origin + dir * t }, t);
                    }
            return best;
        }
    }
}
