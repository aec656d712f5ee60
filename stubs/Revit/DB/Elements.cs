// Stand-in for the Revit API's elements (a CAD host, not rebuilt): an element has a category, a
// name, parameters, an optional type element, a location and prism geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Document Document { get; internal set; }
        public Category Category { get; internal set; }
        public Location Location { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        internal ElementId TypeId = ElementId.InvalidElementId;
        internal readonly List<Parameter> ParameterList = new List<Parameter>();
        // Solids given directly, or through a GeometryInstance (families).
        internal readonly List<Solid> Solids = new List<Solid>();
        internal bool SolidsInInstance;
        // Where the family's own coordinates stand in the model (solids are kept in world coordinates).
        internal Transform Placement = Transform.Identity;

        public ElementId GetTypeId() => TypeId;
        public ParameterSet Parameters => new ParameterSet(ParameterList);
        public Parameter LookupParameter(string name) => ParameterList.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter p) => ParameterList.FirstOrDefault(q => q.BuiltIn == p);

        internal Parameter AddParameter(string name, StorageType storage, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            var p = new Parameter(new Definition(name), storage, value) { BuiltIn = builtIn };
            ParameterList.Add(p);
            return p;
        }

        /// <summary>The element's solids; with a section view in the options, each one clipped to
        /// the world extent of the section box.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            if (Solids.Count == 0) return null;
            Outline clip = (options?.View as ViewSection)?.CropBox?.WorldExtent();
            var solids = Solids.Select(s => clip == null ? s : s.Clip(clip)).Where(s => s != null).Cast<GeometryObject>().ToList();
            var ge = new GeometryElement();
            if (SolidsInInstance)
            {
                var inner = new GeometryElement();
                inner.Objects.AddRange(solids);
                var symbol = new GeometryElement();
                symbol.Objects.AddRange(solids.Select(s => ((Solid)s).Transformed(Placement.Inverse)));
                ge.Objects.Add(new GeometryInstance { Geometry = inner, FamilyGeometry = symbol, Transform = Placement, Owner = this });
            }
            else ge.Objects.AddRange(solids);
            return ge;
        }

        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            // The view argument is ignored, so any view gives the model extent of all solids; in
            // Revit, a view can give a different box, or null when the element is not shown in it.
            if (Solids.Count == 0) return null;
            var o = Outline.Of(Solids.SelectMany(s => new[] { s.Extent.MinimumPoint, s.Extent.MaximumPoint }));
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }

        public void Dispose() { }
    }

    public partial class ElementType : Element
    {
        public string FamilyName { get; internal set; } = "";
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum BuiltInParameterGroup { INVALID = -1, PG_MATERIALS, PG_GEOMETRY, PG_DATA, PG_IDENTITY_DATA, PG_GRAPHICS, PG_CONSTRAINTS }
    public enum ParameterType { Invalid, Text, Integer, Number, Length, Material, YesNo }

    public class Definition
    {
        public string Name { get; }
        public BuiltInParameterGroup ParameterGroup { get; internal set; } = BuiltInParameterGroup.PG_DATA;
        public ParameterType ParameterType { get; internal set; } = ParameterType.Integer;
        internal Definition(string name) { Name = name; }
    }

    public partial class Parameter
    {
        object value;
        internal BuiltInParameter BuiltIn = BuiltInParameter.INVALID;
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        internal Parameter(Definition d, StorageType s, object v) { Definition = d; StorageType = s; value = v; }
        public int AsInteger() => value is ElementId e ? e.IntegerValue : Convert.ToInt32(value ?? 0);
        /// <summary>
        /// Returns the text of any stored value, whatever the StorageType; in Revit, AsString gives
        /// null for a parameter that does not store a string.
        /// </summary>
        public string AsString() => value?.ToString();
        public string AsValueString() => value?.ToString();
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Every Set overload stores its value and returns true without looking at IsReadOnly,
        /// whereas Revit refuses to set a read-only parameter.
        /// </summary>
        public bool Set(int v) { value = StorageType == StorageType.Double ? (object)(double)v : v; return true; }
        public bool Set(double v) { value = v; return true; }
        public bool Set(string v) { value = v; return true; }
        public bool Set(ElementId v) { value = v; return true; }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly List<Parameter> items;
        internal ParameterSet(List<Parameter> items) { this.items = items; }
        public int Size => items.Count;
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Location { }
    public class LocationPoint : Location
    {
        public XYZ Point { get; internal set; }
        internal LocationPoint(XYZ p) { Point = p; }
    }
    public class LocationCurve : Location
    {
        public Curve Curve { get; internal set; }
        internal LocationCurve(Curve c) { Curve = c; }
    }

    public partial class Level : Element
    {
        public double Elevation { get; internal set; }
    }

    public partial class Material : Element
    {
        public int Transparency { get; set; }
        public Color Color { get; set; } = new Color(128, 128, 128);
    }

    public class FloorType : ElementType { }
    public class WallType : ElementType { }
    public class Floor : Element
    {
        public FloorType FloorType => Document.GetElement(TypeId) as FloorType;
    }
    public class Wall : Element
    {
        public WallType WallType => Document.GetElement(TypeId) as WallType;
    }
    public partial class FamilySymbol : ElementType { }
    public class PanelType : FamilySymbol { }
    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol => Document.GetElement(TypeId) as FamilySymbol;
        public XYZ FacingOrientation { get; internal set; } = XYZ.BasisY;
    }
    public class GenericForm : Element
    {
        public GeomCombinationSet Combinations { get; } = new GeomCombinationSet();
    }
    /// <summary>
    /// IsEmpty is fixed at true here, whatever the form holds, unlike Revit, where it reflects the
    /// combinations in the set.
    /// </summary>
    public class GeomCombinationSet { public bool IsEmpty => true; }
    public class TextNoteType : ElementType { }

    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Section, Elevation, Drafting, Legend, Schedule, Sheet }
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Section, Schedule, DrawingSheet, DraftingView, Legend }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public partial class View : Element
    {
        public virtual ViewType ViewType { get; internal set; }
        /// <summary>
        /// Fixed at false in this stub, so no view counts as a template; in Revit, view templates
        /// report true.
        /// </summary>
        public bool IsTemplate => false;
        public Level GenLevel => Document.GetElement(LevelId) as Level;
        public BoundingBoxXYZ CropBox { get; set; }
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public XYZ ViewDirection { get; internal set; } = new XYZ(0, 0, -1);
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public override string Name { get => base.Name; set { if (Document != null && Document.Views().Any(v => v != this && v.Name == value)) throw new ArgumentException("Name must be unique."); base.Name = value; } }
    }

    public partial class ViewPlan : View { }

    public partial class ViewSection : View
    {
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            var v = new ViewSection { ViewType = ViewType.Section, CropBox = sectionBox };
            document.Add(v, BuiltInCategory.OST_Views, "Section " + (document.Views().Count() + 1));
            v.TypeId = viewFamilyTypeId;
            v.AddParameter("Model Graphics Style", StorageType.Integer, 0, BuiltInParameter.MODEL_GRAPHICS_STYLE);
            return v;
        }
    }

    public class ViewOrientation3D
    {
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
    }

    public partial class View3D : View
    {
        public bool IsPerspective { get; internal set; }
        internal ViewOrientation3D Orientation = new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY);
        public ViewOrientation3D GetOrientation() => Orientation;
        public void SetOrientation(ViewOrientation3D o) { Orientation = o; }
        public override ViewType ViewType => ViewType.ThreeD;
    }
}
