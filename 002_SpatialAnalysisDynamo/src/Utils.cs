/*
 * Helpers for a Dynamo package doing spatial analysis in Revit, all hidden from the Dynamo
 * library. They cover tolerance comparison and linear range mapping, copying rows out of
 * rectangular arrays, a segment-versus-box overlap test, triangle area, building a cube solid, and
 * finding or creating an analysis display style by name. The static methods share only the
 * constants and keep no state between calls. CreateStyle closes Dynamo's open transaction before
 * running its own Revit transactions, so it needs a context where the document can be modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB;
using RevitServices.Transactions;
using System.Diagnostics;
using Autodesk.DesignScript.Runtime;

namespace SpatialAnalysisDynamo
{
    [IsVisibleInDynamoLibrary(false)]
    public static class Utils
    {
        internal const double FtToM = 0.30479999999999996;
        /// <summary>
        /// Multiplying radians by this gives degrees, e.g. Math.PI / 2 becomes 90.
        /// </summary>
        internal const double ConvertRadToGrad = (180 / Math.PI);
        /// <summary>
        /// Slack added to the cross-axis tests in AABBHitRay so that rounding errors near a
        /// boundary do not reject a touching segment.
        /// </summary>
        internal const double EPSILON = 1e-7;

        /// <summary>
        /// Reads the file version from the executing assembly's file metadata on disk, not from its
        /// assembly version attribute.
        /// </summary>
        public static string GetAssemblyVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            return fileVersion.FileVersion;
        }

        [IsVisibleInDynamoLibrary(false)]
        public static string DescribeButtonMessage(string input)
        {
            return "Button displays: " + input;
        }

        [IsVisibleInDynamoLibrary(false)]
        public static string DescribeWindowMessage(string GUID, string input)
        {
            // GUID must have at least five characters, or Substring throws
            // ArgumentOutOfRangeException.
            return "Window displays: Data bridge callback of node " + GUID.Substring(startIndex: 0, length: 5) + ": " + input;
        }

        [IsVisibleInDynamoLibrary(false)]
        public static string[] BuildCheckboxList(List<string> list)
        {
            return list.ToArray();
        }

        [IsVisibleInDynamoLibrary(false)]
        public static double MultiplyInputByNumber(double input)
        {
            return input * 10.0;
        }

        [IsVisibleInDynamoLibrary(false)]
        public static double MultiplyTwoNumbers(double a, double b)
        {
            return a * b;
        }

        /// <summary>
        /// Uses an absolute tolerance, not a relative one: 1.0 and 1.0 + 5e-11 count as equal, and
        /// 1e-12 and 3e-11 do too.
        /// </summary>
        public static bool NearlyEqual(double a, double b, double epsilon = 1e-10)
        {
            // The exact check returns true for two equal infinities, whose difference would not be
            // a number.
            if (a == b)
            {
                return true;
            }
            // Handle comparisons of floating point numbers.
            else if (Math.Abs(a - b) > epsilon)
            {
                return false;
            }
            // A difference exactly equal to epsilon still counts as equal.
            return true;

        }

        /// <summary>
        /// Creates an analysis  display style the given name.
        /// </summary>
        /// <param name="doc">The document in which the display style will be created.</param>
        /// <param name="styleName">The given name of the style to be created.</param>
        /// <returns>Returns the Id of the created display style object.</returns>
        [IsVisibleInDynamoLibrary(false)]
        internal static ElementId CreateStyle(Document doc, string styleName, bool isSurface = false)
        {
            // Closes the transaction held by Dynamo's TransactionManager, so the Revit Transaction
            // started below can open.
            TransactionManager.Instance.ForceCloseTransaction();
            AnalysisDisplayStyle sketch_style = null;
            ElementId sketch_id = null;
            string style_name = styleName;
            var collector = new FilteredElementCollector(doc);
            var elementCollection = collector.OfClass(typeof(AnalysisDisplayStyle)).ToElements();
            // Exact, case-sensitive name match. The query is deferred, so it runs again at each
            // Count and ElementAt call.
            var elementsFiltered = elementCollection.Where(element => element.Name == style_name);
            // With no style of that name a new one is built. Otherwise the first existing match is
            // reused, and its settings are left unchanged.
            if (elementsFiltered.Count() == 0)
            {
                // first create the Analysis Display Style
                using (Transaction t = new Transaction(doc))
                {
                    t.Start("Create AVF Display Style");
                    AnalysisDisplayColoredSurfaceSettings surfaceSettings = null;
                    AnalysisDisplayMarkersAndTextSettings markerSettings = null;
                    // Only one of the two settings objects is created, and the
                    // CreateAnalysisDisplayStyle overload chosen below by the same flag is the one
                    // that uses it.
                    if (isSurface)
                    {
                        surfaceSettings = new AnalysisDisplayColoredSurfaceSettings();
                        surfaceSettings.ShowGridLines = false;
                    }
                    else
                    {
                        markerSettings = new AnalysisDisplayMarkersAndTextSettings();
                        markerSettings.MarkerType = AnalysisDisplayStyleMarkerType.Circle;
                        markerSettings.MarkerSize = 0.01640419947506562;
                    }
                    AnalysisDisplayColorSettings colorSettings = new AnalysisDisplayColorSettings();
                    Color maxColor = new Color((byte)255, (byte)0, (byte)0);
                    Color minColor = new Color((byte)0, (byte)6, (byte)130);
                    colorSettings.MaxColor = maxColor;
                    var colors = new List<AnalysisDisplayColorEntry>
                {
                    new AnalysisDisplayColorEntry(new Color((byte)250, (byte)240, (byte)0)),
                    new AnalysisDisplayColorEntry(new Color((byte)37, (byte)247, (byte)0)),
                    new AnalysisDisplayColorEntry(new Color((byte)1,  (byte)222, (byte)211)),
                };
                    // After reversing, the intermediate colours run cyan, green, yellow between
                    // the dark blue minimum and the red maximum.
                    colors.Reverse();
                    colorSettings.SetIntermediateColors(colors);
                    colorSettings.MinColor = minColor;
                    var legendSettings = new AnalysisDisplayLegendSettings();
                    legendSettings.NumberOfSteps = 10;
                    legendSettings.Rounding = 0.05;
                    legendSettings.ShowDataDescription = false;
                    legendSettings.ShowLegend = false;
                    legendSettings.NumberForScale = 100.0;
                    var collectorText = new FilteredElementCollector(doc);
                    var textTypes = collectorText.OfClass(typeof(TextNoteType)).ToElements();
                    var textTypeFiltered = collectorText.Where(element => element.Name == "LegendText");
                    // The legend uses a text note type named LegendText only when one exists.
                    // Otherwise the style keeps its default text type.
                    if (textTypeFiltered.Count() > 0)
                    {
                        TextNoteType textype = textTypeFiltered.Cast<TextNoteType>().ElementAt(0);
                        legendSettings.TextTypeId = textype.Id;
                    }

                    if (isSurface) sketch_style = AnalysisDisplayStyle.CreateAnalysisDisplayStyle(doc, style_name, surfaceSettings, colorSettings, legendSettings);
                    else
                    {
                        sketch_style = AnalysisDisplayStyle.CreateAnalysisDisplayStyle(doc, style_name, markerSettings, colorSettings, legendSettings);
                    }

                    sketch_id = sketch_style.Id;

                    t.Commit();
                }
            }
            else
            {
                // The transaction here only wraps reading the existing style's Id. If that throws,
                // the catch reads the Id again without a transaction and logs the message.
                try
                {

                    using (Transaction t = new Transaction(doc))
                    {
                        t.Start("Create AVF Display Style");
                        // When several styles share the name, the first one returned by the
                        // collector is used.
                        sketch_style = elementsFiltered.Cast<AnalysisDisplayStyle>().ElementAt(0);
                        sketch_id = sketch_style.Id;
                        t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    sketch_id = elementsFiltered.Cast<AnalysisDisplayStyle>().ElementAt(0).Id;
                    Debug.WriteLine(ex.Message);
                }
            }

            return sketch_id;
        }

        [IsVisibleInDynamoLibrary(false)]
        public static Solid CreateCube(double d)
        {
            // Builds a cube with edge d around the origin, e.g. d = 2 spans -1 to 1 on every axis.
            return CreateRectangularPrism(XYZ.Zero, d, d, d);
        }

        private static Solid CreateRectangularPrism(XYZ center, double d1, double d2, double d3)
        {
            var profile = new List<Curve>();

            // The base square lies at z = -d3/2, and the extrusion by d3 along +Z raises the top
            // to z = +d3/2.
            var pt1 = new XYZ(-d1 / 2, -d2 / 2, -d3 / 2);
            var pt2 = new XYZ(-d1 / 2, d2 / 2, -d3 / 2);
            var pt3 = new XYZ(d1 / 2, d2 / 2, -d3 / 2);
            var pt4 = new XYZ(d1 / 2, -d2 / 2, -d3 / 2);

            // The edges run pt1, pt2, pt3, pt4 and back to pt1, each ending where the next begins,
            // which gives CurveLoop.Create the closed, contiguous profile it needs.
            profile.Add(Line.CreateBound(pt1, pt2)); profile.Add(Line.CreateBound(pt2, pt3));
            profile.Add(Line.CreateBound(pt3, pt4)); profile.Add(Line.CreateBound(pt4, pt1));
            var cl = CurveLoop.Create(profile);

            // Invalid ids mean no material and no graphics style are given to the solid.
            var op = new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);
            return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { cl }, XYZ.BasisZ, d3, op);
        }

        [IsVisibleInDynamoLibrary(false)]
        public static bool NonAABBHitRay(Vector3d L1, Vector3d L2, Vector3d min, Vector3d max)
        {
            return false;
        }

        /// <summary>
        ///     Test intersection between a ray and the outer bounds
        ///     of the given axis-aligned bounding box.
        /// </summary>
        /// <param name="L1">Ray start</param>
        /// <param name="L2">Ray end</param>
        /// <param name="Diff">Directional vector of the ray</param>
        /// <param name="min">Minimum value for the box</param>
        /// <param name="max">Maximum value for the box</param>
        /// <returns>intersection result (boolean)</returns>
        /// <see href="http://www.realtimerendering.com/intersections.html"/>
        [IsVisibleInDynamoLibrary(false)]

        public static bool AABBHitRay(Vector3d L1, Vector3d L2, Vector3d Diff, Vector3d min, Vector3d max)
        {
            // Separating-axis test: the segment is treated as its midpoint L1 + Diff/2 plus a
            // half-vector Diff2, and the box as its centre plus half-extents r.
            Vector3d Diff2 = Diff * 0.5;
            Vector3d r = max - min;
            r = r * 0.5;
            // c is the segment midpoint relative to the box centre. Example: box (0,0,0) to
            // (2,2,2), L1 (-1,1,1), Diff (4,0,0) give Diff2 (2,0,0), r (1,1,1) and c (0,0,0), so
            // every test passes and the result is true.
            var c = L1 + Diff2 - (min + max) * 0.5;
            var wExtent = Diff2.Absolute();
            // These three tests check the box face normals: the projected distance between the
            // centres must not exceed the box half-extent plus the segment's half-extent on that
            // axis.
            if (Math.Abs(c.X) > r.X + wExtent.X) return false;
            if (Math.Abs(c.Y) > r.Y + wExtent.Y) return false;
            if (Math.Abs(c.Z) > r.Z + wExtent.Z) return false;
            // These three tests check the axes given by the cross product of the segment direction
            // with each box axis.
            if (Math.Abs(Diff2.Y * c.Z - Diff2.Z * c.Y) > (r.Y * wExtent.Z + r.Z * wExtent.Y + EPSILON)) return false;
            if (Math.Abs(Diff2.Z * c.X - Diff2.X * c.Z) > (r.Z * wExtent.X + r.X * wExtent.Z + EPSILON)) return false;
            if (Math.Abs(Diff2.X * c.Y - Diff2.Y * c.X) > (r.X * wExtent.Y + r.Y * wExtent.X + EPSILON)) return false;
            return true;
        }

        [IsVisibleInDynamoLibrary(false)]
        public static double AreaOfTriangle(XYZ pt1, XYZ pt2, XYZ pt3)
        {
            // Heron's formula from the three side lengths, e.g. sides 3, 4, 5 give s = 6 and
            // sqrt(6*3*2*1) = 6.
            double a = pt1.DistanceTo(pt2);
            double b = pt2.DistanceTo(pt3);
            double c = pt3.DistanceTo(pt1);
            double s = (a + b + c) / 2;
            return Math.Sqrt(s * (s - a) * (s - b) * (s - c));
        }

        public static int[] GetRow(int d1, int d2, int[,] rectArray, int rowToGet)
        {
            // C# rectangular arrays are row-major, so a row starts at byte offset sizeof(int) * d2
            // * row. With d2 = 3, row 2 starts at byte 24, which is element 6. d2 must equal the
            // real column count, and a row past the end makes BlockCopy throw.
            int[] exportArray = new int[d2];
            Buffer.BlockCopy(rectArray, sizeof(int) * d2 * rowToGet, exportArray, 0, sizeof(int) * d2);
            return exportArray;
        }

        public static double[] GetRow(int d1, int d2, double[,] rectArray, int rowToGet)
        {
            // Same byte arithmetic with eight-byte doubles, e.g. d2 = 3 and row 1 start at byte
            // 24.
            double[] exportArray = new double[d2];
            Buffer.BlockCopy(rectArray, sizeof(double) * d2 * rowToGet, exportArray, 0, sizeof(double) * d2);
            return exportArray;
        }

        public static double Map(double x, double inMin, double inMax, double outMin, double outMax)
        {
            // Equal input bounds would divide by zero, so the lower output bound is returned
            // instead.
            if (inMax == inMin)
            {
                return outMin;
            }

            // Linear and unclamped: 5 mapped from [0,10] to [100,200] gives 150, and 15 gives 250.
            return (x - inMin) * (outMax - outMin) / (inMax - inMin) + outMin;
        }
    }

    /// <summary>
    /// Pairs a display string with a selected flag.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class BoolStringClass
    {
        /// <summary>
        /// The string
        /// </summary>
        public string TheText { get; set; }
        /// <summary>
        /// If true, show as selected
        /// </summary>
        public bool IsSelected { get; set; }
    }

}
