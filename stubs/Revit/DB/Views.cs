// Stand-in for the Revit API's view-specific parts (a CAD host, not rebuilt): duplicating and
// renaming views, a view's analysis display style, elements hidden in a view, filled regions and
// text notes; and the members of Dynamo for Revit's element wrappers that the isovist nodes call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DS = Autodesk.DesignScript.Geometry;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Hidden in the view: its category is switched off there (this host hides no
        /// single elements).</summary>
        public bool IsHidden(View view) => Category != null && !Category.get_Visible(view);

        /// <summary>A copy under a new id and name, with its own parameters.</summary>
        internal T CopyAs<T>(string name) where T : Element
        {
            var e = (T)MemberwiseClone();
            typeof(Element).GetField(nameof(ParameterList), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(e, ParameterList.Select(p => p.Copy()).ToList());
            return Document.Add(e, BuiltInCategory.INVALID, name);
        }
    }

    public partial class Parameter
    {
        internal Parameter Copy() => new Parameter(Definition, StorageType, value) { BuiltIn = BuiltIn, IsReadOnly = IsReadOnly };
    }

    public partial class ElementType
    {
        public ElementType Duplicate(string name)
        {
            if (Document.All.Any(e => e.GetType() == GetType() && e.Name == name)) throw new ArgumentException("The name is already in use.");
            return CopyAs<ElementType>(name);
        }
    }

    public partial class View
    {
        public ElementId AnalysisDisplayStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Templates cannot be copied; 3D views have no dependent copies.</summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && !(option == ViewDuplicateOption.AsDependent && this is View3D);

        /// <summary>A copy of the view (same class, level, crop box, orientation and parameters),
        /// named "&lt;name&gt; Copy &lt;n&gt;"; like every Revit view it has a model graphics style.</summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option)) throw new InvalidOperationException("The view cannot be duplicated.");
            int n = 1;
            while (Document.Views().Any(v => v.Name == Name + " Copy " + n)) n++;
            View copy = CopyAs<View>(Name + " Copy " + n);
            if (copy.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE) == null) copy.AddParameter("Model Graphics Style", StorageType.Integer, 0, BuiltInParameter.MODEL_GRAPHICS_STYLE);
            return copy.Id;
        }
    }

    public partial class Location
    {
        public bool Move(XYZ translation)
        {
            if (!(this is LocationPoint p)) return false;
            p.Point = p.Point + translation;
            return true;
        }
    }

    public partial class Transform
    {
        /// <summary>For a rotation and translation: the transposed basis, moving back by the origin.</summary>
        public Transform Inverse
        {
            get
            {
                var t = new Transform { BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X), BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y), BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z) };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class FilledRegionType : ElementType
    {
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public bool IsMasking { get; set; }
    }

    /// <summary>A region drawn in one view, bounded by its curve loops.</summary>
    public class FilledRegion : Element
    {
        public ElementId OwnerViewId { get; private set; }
        internal IList<CurveLoop> Boundaries;
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            var r = document.Add(new FilledRegion { OwnerViewId = viewId, Boundaries = boundaries }, BuiltInCategory.INVALID, "Filled region");
            r.TypeId = typeId;
            return r;
        }
    }

    public enum HorizontalTextAlignment { Left, Center, Right }

    public class TextNoteOptions
    {
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public bool KeepRotatedTextReadable { get; set; }
        public double Rotation { get; set; }
        public ElementId TypeId { get; set; }
    }

    public class TextNote : Element
    {
        public ElementId OwnerViewId { get; private set; }
        public string Text { get; set; }
        public XYZ Coord => ((LocationPoint)Location).Point;
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            var t = document.Add(new TextNote { OwnerViewId = viewId, Text = text, Location = new LocationPoint(position) }, BuiltInCategory.OST_TextNotes, "Text note");
            t.TypeId = options.TypeId;
            return t;
        }
    }
}

namespace Revit.Elements
{
    public partial class Element
    {
        /// <summary>The location in metres: a point, or a line for curve-located elements.</summary>
        public DS.DesignScriptEntity GetLocation()
        {
            Func<Autodesk.Revit.DB.XYZ, DS.Point> m = p => DS.Point.ByCoordinates(p.X * 0.3048, p.Y * 0.3048, p.Z * 0.3048);
            switch (InternalElement.Location)
            {
                case Autodesk.Revit.DB.LocationPoint p: return m(p.Point);
                case Autodesk.Revit.DB.LocationCurve c: return DS.Line.ByStartPointEndPoint(m(c.Curve.GetEndPoint(0)), m(c.Curve.GetEndPoint(1)));
                default: return null;
            }
        }
    }

    public partial class FamilyInstance
    {
        public DS.Vector FacingOrientation
        {
            get { var f = ((Autodesk.Revit.DB.FamilyInstance)InternalElement).FacingOrientation; return DS.Vector.ByCoordinates(f.X, f.Y, f.Z); }
        }
    }

    public class FilledRegionType : Element
    {
        FilledRegionType(Autodesk.Revit.DB.FilledRegionType t) : base(t) { }
        /// <summary>The document's filled region type of that name, or null.</summary>
        public static FilledRegionType ByName(string name)
        {
            var t = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument.All.OfType<Autodesk.Revit.DB.FilledRegionType>().FirstOrDefault(e => e.Name == name);
            return t == null ? null : new FilledRegionType(t);
        }
    }

    public class TextNoteType : Element
    {
        TextNoteType(Autodesk.Revit.DB.TextNoteType t) : base(t) { }
        /// <summary>The document's first text note type, or null when it has none.</summary>
        public static TextNoteType Default()
        {
            var t = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument.All.OfType<Autodesk.Revit.DB.TextNoteType>().FirstOrDefault();
            return t == null ? null : new TextNoteType(t);
        }
    }
}
