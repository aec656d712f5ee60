// Stand-in for the Revit UI and creation APIs (a CAD host, not rebuilt): only what is called.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        internal readonly Autodesk.Revit.DB.Document Doc;
        internal Document(Autodesk.Revit.DB.Document doc) { Doc = doc; }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public Autodesk.Revit.DB.Document Document { get; }
        public UIDocument(Autodesk.Revit.DB.Document document) { Document = document; }
    }

    public partial class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; } = new Autodesk.Revit.ApplicationServices.Application();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>Only the namespace is imported by the project; no member is called.</summary>
    public class Selection { }
}
