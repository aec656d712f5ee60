// Stand-in for the Revit API's analysis visualisation (a CAD host, not rebuilt): display styles
// and their settings are stored in the document so that the host can read back what is shown.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Analysis
{
    public enum AnalysisDisplayStyleMarkerType { Square, Circle, Triangle }

    public class AnalysisDisplayColoredSurfaceSettings
    {
        public bool ShowGridLines { get; set; } = true;
    }

    public class AnalysisDisplayMarkersAndTextSettings
    {
        public AnalysisDisplayStyleMarkerType MarkerType { get; set; }
        public double MarkerSize { get; set; }
    }

    public class AnalysisDisplayColorEntry
    {
        public Color Color { get; }
        public AnalysisDisplayColorEntry(Color color) { Color = color; }
    }

    public class AnalysisDisplayColorSettings
    {
        List<AnalysisDisplayColorEntry> intermediate = new List<AnalysisDisplayColorEntry>();
        public Color MaxColor { get; set; }
        public Color MinColor { get; set; }
        public void SetIntermediateColors(IList<AnalysisDisplayColorEntry> colors) { intermediate = new List<AnalysisDisplayColorEntry>(colors); }
    }

    public class AnalysisDisplayLegendSettings
    {
        public int NumberOfSteps { get; set; }
        public double Rounding { get; set; }
        public bool ShowDataDescription { get; set; }
        public bool ShowLegend { get; set; }
        public double NumberForScale { get; set; }
        public ElementId TextTypeId { get; set; }
    }

    public class AnalysisDisplayStyle : Element
    {
        public AnalysisDisplayColoredSurfaceSettings SurfaceSettings { get; private set; }
        public AnalysisDisplayMarkersAndTextSettings MarkerSettings { get; private set; }
        public AnalysisDisplayColorSettings ColorSettings { get; private set; }
        public AnalysisDisplayLegendSettings LegendSettings { get; private set; }

        public static AnalysisDisplayStyle CreateAnalysisDisplayStyle(Document document, string name, AnalysisDisplayColoredSurfaceSettings surfaceSettings, AnalysisDisplayColorSettings colorSettings, AnalysisDisplayLegendSettings legendSettings)
            => document.Add(new AnalysisDisplayStyle { SurfaceSettings = surfaceSettings, ColorSettings = colorSettings, LegendSettings = legendSettings }, BuiltInCategory.OST_AnalysisDisplayStyle, name);

        public static AnalysisDisplayStyle CreateAnalysisDisplayStyle(Document document, string name, AnalysisDisplayMarkersAndTextSettings markerSettings, AnalysisDisplayColorSettings colorSettings, AnalysisDisplayLegendSettings legendSettings)
            => document.Add(new AnalysisDisplayStyle { MarkerSettings = markerSettings, ColorSettings = colorSettings, LegendSettings = legendSettings }, BuiltInCategory.OST_AnalysisDisplayStyle, name);
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Only the namespace is imported by the project; no member is called.</summary>
    public class Schema { }
}

namespace Autodesk.Revit.DB.Analysis
{
    public class AnalysisResultSchema
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IList<string> UnitNames { get; private set; } = new List<string>();
        public IList<double> UnitMultipliers { get; private set; } = new List<double>();
        public AnalysisResultSchema(string name, string description) { Name = name; Description = description; }
        public void SetUnits(IList<string> names, IList<double> multipliers) { UnitNames = names; UnitMultipliers = multipliers; }
    }

    public class ValueAtPoint
    {
        public IList<double> Values { get; }
        public ValueAtPoint(IList<double> values) { Values = new List<double>(values); }
    }

    public abstract class FieldDomainPoints
    {
        public abstract int Count { get; }
    }

    public class FieldDomainPointsByUV : FieldDomainPoints
    {
        public IList<UV> Points { get; }
        public FieldDomainPointsByUV(IList<UV> points) { Points = new List<UV>(points); }
        public override int Count => Points.Count;
    }

    public class FieldDomainPointsByXYZ : FieldDomainPoints
    {
        public IList<XYZ> Points { get; }
        public FieldDomainPointsByXYZ(IList<XYZ> points) { Points = new List<XYZ>(points); }
        public override int Count => Points.Count;
    }

    public class FieldValues
    {
        public IList<ValueAtPoint> Values { get; }
        public FieldValues(IList<ValueAtPoint> values) { Values = new List<ValueAtPoint>(values); }
    }

    /// <summary>One primitive: the face it lies on (or none, for points), its points and values.</summary>
    public class SpatialFieldPrimitive
    {
        public Face Face { get; internal set; }
        public Transform Transform { get; internal set; }
        public FieldDomainPoints Points { get; internal set; }
        public FieldValues Values { get; internal set; }
        public int ResultIndex { get; internal set; }
    }

    public class SpatialFieldManager : Element
    {
        readonly List<AnalysisResultSchema> results = new List<AnalysisResultSchema>();
        int nextPrimitive;
        public int NumberOfMeasurements { get; private set; }
        public IList<string> MeasurementNames { get; private set; } = new List<string>();
        public View View { get; private set; }
        public IDictionary<int, SpatialFieldPrimitive> Primitives { get; } = new SortedDictionary<int, SpatialFieldPrimitive>();

        public static SpatialFieldManager GetSpatialFieldManager(View view)
            => view.Document.All.OfType<SpatialFieldManager>().FirstOrDefault(m => m.View == view);

        public static SpatialFieldManager CreateSpatialFieldManager(View view, int numberOfMeasurements)
        {
            if (GetSpatialFieldManager(view) != null) throw new System.InvalidOperationException("The view already has a spatial field manager.");
            return view.Document.Add(new SpatialFieldManager { View = view, NumberOfMeasurements = numberOfMeasurements }, BuiltInCategory.OST_AnalysisResults, "SpatialFieldManager");
        }

        public void SetMeasurementNames(IList<string> names)
        {
            if (names.Count != NumberOfMeasurements) throw new System.ArgumentException("The number of names differs from the number of measurements.");
            MeasurementNames = names;
        }

        public int RegisterResult(AnalysisResultSchema schema) { results.Add(schema); return results.Count - 1; }
        public IList<int> GetRegisteredResults() => Enumerable.Range(0, results.Count).ToList();

        public int AddSpatialFieldPrimitive() => AddSpatialFieldPrimitive(null, Transform.Identity);
        public int AddSpatialFieldPrimitive(Face face, Transform transform)
        {
            Primitives[nextPrimitive] = new SpatialFieldPrimitive { Face = face, Transform = transform };
            return nextPrimitive++;
        }

        public void UpdateSpatialFieldPrimitive(int index, FieldDomainPoints points, FieldValues values, int resultIndex)
        {
            if (!Primitives.TryGetValue(index, out SpatialFieldPrimitive p)) throw new System.ArgumentException("No such primitive.");
            if (points.Count != values.Values.Count) throw new System.ArgumentException("Points and values differ in number.");
            if (values.Values.Any(v => v.Values.Count != NumberOfMeasurements)) throw new System.ArgumentException("A value does not have one entry per measurement.");
            if (resultIndex < 0 || resultIndex >= results.Count) throw new System.ArgumentException("The result is not registered.");
            p.Points = points; p.Values = values; p.ResultIndex = resultIndex;
        }

        public void RemoveSpatialFieldPrimitive(int index) => Primitives.Remove(index);
        public void Clear() => Primitives.Clear();
    }
}
