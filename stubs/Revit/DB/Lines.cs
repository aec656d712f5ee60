// Stand-in for the Revit API's line styles (subcategories of Lines and their graphics styles),
// model lines on sketch planes, fill patterns and element overrides in views (a CAD host, not
// rebuilt): stored in the document so that the host can read back what would be shown.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Categories
    {
        [System.Runtime.CompilerServices.IndexerName("ByBuiltIn")]
        public Category this[BuiltInCategory c] => get_Item(c);
    }

    public partial class Category
    {
        internal GraphicsStyle Style;
        readonly Dictionary<GraphicsStyleType, int> lineWeights = new Dictionary<GraphicsStyleType, int>();
        /// <summary>
        /// The graphics style type is ignored in this stub, so projection and cut give the same
        /// style, unlike Revit, where a category has a graphics style of its own for each.
        /// </summary>
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) { lineWeights[graphicsStyleType] = lineWeight; }
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) => Style;
    }

    public partial class Document
    {
        /// <summary>Deleting a subcategory deletes its graphics style too.</summary>
        bool DeleteSubcategory(ElementId id)
        {
            var sub = Settings.Categories.SelectMany(c => c.SubCategories).FirstOrDefault(c => c.Id == id);
            if (sub == null) return false;
            sub.Parent.SubCategories.Items.Remove(sub);
            elements.Remove(sub.Style.Id.IntegerValue);
            return true;
        }
    }

    public class Plane
    {
        public XYZ Normal { get; }
        public XYZ Origin { get; }
        Plane(XYZ normal, XYZ origin) { Normal = normal; Origin = origin; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal.Normalize(), origin);
    }

    public class SketchPlane : Element
    {
        Plane plane;
        public Plane GetPlane() => plane;
        public static SketchPlane Create(Document document, Plane plane)
            => document.Add(new SketchPlane { plane = plane }, BuiltInCategory.INVALID, "");
    }

    public abstract class CurveElement : Element
    {
        public Curve GeometryCurve { get; internal set; }
        public Element LineStyle { get; set; }
    }
    public class ModelCurve : CurveElement { }
    public class ModelLine : ModelCurve { }

    public class FillPattern
    {
        public string Name { get; }
        /// <summary>
        /// In this stub, a pattern counts as solid only by this exact name, while in Revit solid
        /// fill is a property of the pattern itself, whatever it is called.
        /// </summary>
        public bool IsSolidFill => Name == "<Solid fill>";
        internal FillPattern(string name) { Name = name; }
    }

    public class FillPatternElement : Element
    {
        public FillPattern GetFillPattern() => new FillPattern(Name);
    }

    public class OverrideGraphicSettings
    {
        public Color SurfaceForegroundPatternColor { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color ProjectionLineColor { get; private set; }
        public Color CutForegroundPatternColor { get; private set; }
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) { CutForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }

    public partial class View
    {
        readonly Dictionary<int, OverrideGraphicSettings> overrides = new Dictionary<int, OverrideGraphicSettings>();
        /// <summary>Keeps a copy, so later changes to the settings do not reach the element.</summary>
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) { overrides[elementId.IntegerValue] = overrideGraphicSettings.Copy(); }
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => overrides.TryGetValue(elementId.IntegerValue, out var o) ? o.Copy() : new OverrideGraphicSettings();
    }

    public class LinePatternElement : Element { }

    /// <summary>The arrays' items by the accessor name.</summary>
    public static class ArrayItems
    {
        public static IntersectionResult get_Item(this IntersectionResultArray array, int index) => array[index];
        public static Face get_Item(this FaceArray array, int index) => array[index];
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>A model line in the sketch plane (the curve must lie in it); the caller sets
        /// its line style.</summary>
        public Autodesk.Revit.DB.ModelCurve NewModelCurve(Autodesk.Revit.DB.Curve curve, Autodesk.Revit.DB.SketchPlane sketchPlane)
        {
            var plane = sketchPlane.GetPlane();
            // This stub tests only the curve's two end points and makes a ModelLine of every
            // curve, while Revit checks the whole curve and returns a ModelArc or another subclass
            // for curves that are not lines.
            if (new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) }.Any(p => Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > 1e-6))
                throw new ArgumentException("Curve must be in the plane.");
            return Doc.Add(new Autodesk.Revit.DB.ModelLine { GeometryCurve = curve }, Autodesk.Revit.DB.BuiltInCategory.OST_Lines, "Model Lines");
        }
    }
}
