// Stand-in for the Revit UI's add-in entry, views on screen and events (a CAD host, not
// rebuilt): only what is called.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
#pragma warning disable CS0067 // events without a Raise member are for subscribing only: no host here raises them

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>What an add-in sees of the application while it starts up and shuts down.</summary>
    public class UIControlledApplication
    {
        public event EventHandler<IdlingEventArgs> Idling;
    }

    public partial class UIApplication
    {
        public event EventHandler<IdlingEventArgs> Idling;
        /// <summary>The host is idle: calls the Idling handlers, as Revit does between user actions.</summary>
        public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
    }

    public partial class UIDocument
    {
        public Autodesk.Revit.DB.View ActiveView => Document.ActiveView;
        /// <summary>One open window, showing the active view.</summary>
        public IList<UIView> GetOpenUIViews() => new List<UIView> { new UIView(Document.ActiveView) };
    }

    /// <summary>A view's window: 1280 x 720 pixels, zoomed to fit the model.</summary>
    public class UIView
    {
        readonly Autodesk.Revit.DB.View view;
        internal UIView(Autodesk.Revit.DB.View view) { this.view = view; }
        public ElementId ViewId => view.Id;
        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 1280, 720);
        public IList<XYZ> GetZoomCorners()
        {
            var o = Outline.Of(view.Document.All.Select(e => e.get_BoundingBox(null)).Where(b => b != null).SelectMany(b => new[] { b.Min, b.Max }));
            return new List<XYZ> { o.MinimumPoint, o.MaximumPoint };
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs { }
    public class DocumentSavingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.DB
{
    public class Rectangle
    {
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public partial class Document
    {
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public Element GetElement(Reference reference) => GetElement(reference.ElementId);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly ICollection<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = categories; }
        internal override bool Passes(Element e) => e.Category != null && categories.Any(c => (int)c == e.Category.Id.IntegerValue);
    }

    public class Family : Element { }

    public partial class FamilySymbol
    {
        public Family Family => new Family { Name = FamilyName };
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        /// <summary>A model was changed: calls the DocumentChanged handlers, as Revit does after a change.</summary>
        public void RaiseDocumentChanged() => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs());
    }
}

namespace Autodesk.Revit.Attributes
{
    /// <summary>Only the namespace is imported by the project; no member is called.</summary>
    public enum TransactionMode { Manual, ReadOnly }
}
