// Stand-in for Dynamo for Revit's services (RevitServices.*), element wrappers (Revit.Elements),
// geometry conversion (Revit.GeometryConversion) and current document (Revit.Application): the
// host sets the document; wrappers hand the Revit element on.
using System.Collections.Generic;
using System.Linq;
using DB = Autodesk.Revit.DB;

namespace RevitServices.Persistence
{
    public class DocumentManager
    {
        public static DocumentManager Instance { get; } = new DocumentManager();
        public DB.Document CurrentDBDocument { get; set; }
        public Autodesk.Revit.UI.UIApplication CurrentUIApplication { get; set; }
        public Autodesk.Revit.UI.UIDocument CurrentUIDocument => CurrentUIApplication?.ActiveUIDocument;
        public IEnumerable<T> ElementsOfType<T>() where T : DB.Element
            => new DB.FilteredElementCollector(CurrentDBDocument).OfClass(typeof(T)).Cast<T>();
    }
}

namespace RevitServices.Transactions
{
    /// <summary>Dynamo's shared transaction: opened on demand, closed when a task is done.</summary>
    public class TransactionManager
    {
        public static TransactionManager Instance { get; } = new TransactionManager();
        DB.Transaction current;
        public void EnsureInTransaction(DB.Document document)
        {
            if (current != null && current.HasStarted()) return;
            current = new DB.Transaction(document, "Dynamo");
            current.Start();
        }
        public void TransactionTaskDone() => ForceCloseTransaction();
        public void ForceCloseTransaction()
        {
            if (current != null && current.HasStarted()) current.Commit();
            current = null;
        }
    }
}

namespace RevitServices.Elements
{
    /// <summary>Only the namespace is imported by the project; no member is called.</summary>
    public class ElementBinder { }
}

namespace Revit.Elements
{
    /// <summary>Dynamo's wrapper of a Revit element.</summary>
    public partial class Element
    {
        public DB.Element InternalElement { get; }
        public Element(DB.Element element) { InternalElement = element; }
        public int Id => InternalElement.Id.IntegerValue;
        public string Name => InternalElement.Name;
        /// <summary>The element's extent in metres; null when it has no geometry.</summary>
        public Autodesk.DesignScript.Geometry.BoundingBox BoundingBox
        {
            get
            {
                var b = InternalElement.get_BoundingBox(null);
                if (b == null) return null;
                return Autodesk.DesignScript.Geometry.BoundingBox.ByCorners(
                    Autodesk.DesignScript.Geometry.Point.ByCoordinates(b.Min.X * 0.3048, b.Min.Y * 0.3048, b.Min.Z * 0.3048),
                    Autodesk.DesignScript.Geometry.Point.ByCoordinates(b.Max.X * 0.3048, b.Max.Y * 0.3048, b.Max.Z * 0.3048));
            }
        }
        public override string ToString() => GetType().Name + "(Id = " + Id + ")";
        /// <summary>
        /// Any element that is neither a view nor a family instance becomes a plain Element here,
        /// while Dynamo for Revit has wrapper classes of its own for walls, floors, rooms and other
        /// kinds.
        /// </summary>
        public static Element Wrap(DB.Element e)
        {
            switch (e)
            {
                case DB.View3D v when v.IsPerspective: return new Views.PerspectiveView(v);
                case DB.View3D v: return new Views.View3D(v);
                case DB.ViewPlan v: return new Views.FloorPlanView(v);
                case DB.View v: return new Views.View(v);
                case DB.FamilyInstance f: return new FamilyInstance(f);
                default: return new Element(e);
            }
        }
    }

    public partial class FamilyInstance : Element { public FamilyInstance(DB.Element e) : base(e) { } }
}

namespace Revit.Elements.Views
{
    public class View : Revit.Elements.Element { public View(DB.View v) : base(v) { } }
    public class View3D : View { public View3D(DB.View3D v) : base(v) { } }
    public class PerspectiveView : View3D { public PerspectiveView(DB.View3D v) : base(v) { } }
    public class FloorPlanView : View { public FloorPlanView(DB.ViewPlan v) : base(v) { } }
}

namespace Revit.Application
{
    public class Document
    {
        public static Document Current => new Document();
        public Revit.Elements.Views.View ActiveView
            => (Revit.Elements.Views.View)Revit.Elements.Element.Wrap(RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument.ActiveView);
    }
}
