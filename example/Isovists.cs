// The Isovist nodes and the visualisation of their properties on the plan view.
using System;
using System.Collections.Generic;
using System.Linq;
using SpatialAnalysisDynamo;
using DS = Autodesk.DesignScript.Geometry;

namespace Example
{
    partial class Graph
    {
        /// <summary>The 2D isovist (360°) of the few vantage points below.</summary>
        public RIsovist Isovist2D;
    }

    static partial class Program
    {
        /// <summary>
        /// Runs the 2D isovist twice, once over 360° and once over 90° along +X. It then reads
        /// rays, hit points and surfaces from the 360° result and runs a 3D isovist. On the CPU
        /// pass only, it also maps the 2D properties of the whole grid onto a plan view, in both
        /// view modes.
        /// </summary>
        static partial void Isovists(Graph g)
        {
            // Room 1's centre, beside the door opening in room 1, and east of the column in room 2 (ft 10,10; 17,10; 33,5).
            var points = new List<DS.Point> { DS.Point.ByCoordinates(3.048, 3.048, 0), DS.Point.ByCoordinates(5.1816, 3.048, 0), DS.Point.ByCoordinates(10.0584, 1.524, 0) };
            // An empty direction list, used where no view direction is given: the 360° and 3D
            // isovists.
            var none = new List<DS.Vector>();
            // One direction per vantage point, so the list has exactly as many entries as points.
            var alongX = points.Select(p => DS.Vector.ByCoordinates(1, 0, 0)).ToList();

            Console.WriteLine("== Isovist.Isovist2D (ViewRange 20 m, 360°, Precision 10°)");
            var iso = Isovist.Isovist2D(g.Geometry, g.Section, points, 20, none, 360, 10, g.Gpu);
            var iso2D = (RIsovist)iso["Isovist"];
            // Visibility skips its object steps when g.Isovist2D is null. Because it is set only
            // on the CPU pass, Visibility always works on the CPU isovist.
            if (!g.Gpu) g.Isovist2D = iso2D;
            PrintIsovist2D(iso2D, points);
            var names = (List<List<string>>)iso["PropertiesNames"];
            Console.WriteLine("  properties of {0}:", P(points[0]));
            // Prints only the first vantage point's row of Properties, labelled with the names
            // from names[0] and the units from names[2].
            for (int i = 0; i < names[0].Count; i++)
                Console.WriteLine("    {0} = {1:0.###} {2}", names[0][i], ((double[][])iso["Properties"])[0][i], names[2][i]);

            Console.WriteLine("== Isovist.Isovist2D (90° along +X)");
            var view90 = (RIsovist)Isovist.Isovist2D(g.Geometry, g.Section, points, 20, alongX, 90, 10, g.Gpu)["Isovist"];
            PrintIsovist2D(view90, points);
            // Index 1 of each vantage point's property row is printed as the area.
            Console.WriteLine("  Area (m²): {0}", string.Join(", ", view90.PropertiesPerVantagePoints.Select(p => p[1].ToString("0.###"))));

            Console.WriteLine("== Isovist.GetRays, GetHitPoints, GetSurface (360° isovist)");
            var rays = Isovist.GetRays(iso2D);
            // GetRays returns one list of lines per vantage point, so rays[0][0] is the first ray
            // of the first point.
            Console.WriteLine("  rays per vantage point: {0}; first: {1}-{2}", string.Join(", ", rays.Select(r => r.Count)), P(rays[0][0].StartPoint), P(rays[0][0].EndPoint));
            Console.WriteLine("  hit points per vantage point: {0}", string.Join(", ", Isovist.GetHitPoints(iso2D).Select(h => h.Count)));
            var surfaces = Isovist.GetSurface(iso2D);
            Console.WriteLine("  {0} surfaces, perimeter points: {1}", surfaces.Count, string.Join(", ", surfaces.Select(s => s.PerimeterPoints.Count)));

            Console.WriteLine("== Isovist.Isovist3D (ViewHeight 1.6 m, 360° / 10°, vertical 90° / 10°, tilt 0)");
            var iso3 = Isovist.Isovist3D(g.Geometry, points, 1.6, 20, none, GPU: g.Gpu);
            var r3 = (RIsovist)iso3["Isovist"];
            for (int v = 0; v < points.Count; v++)
                Console.WriteLine("  {0}: {1} rays, hits on {2}, Volume {3:0.##} m³", P(points[v]), r3.RaysToVantagePoints.Count(i => i == v), HitIds(r3, v), r3.PropertiesPerVantagePoints[v][0]);

            // The GPU pass stops here, so the plan visualisation runs once, on the CPU pass.
            if (g.Gpu) return;
            Console.WriteLine("== Visualize.VisualizeResultsBasedOnView (2D properties of the {0} grid points on plan \"Level 1\")", g.VantagePoints.Count);
            // Uses the full grid from Grids rather than the three points above, with no GPU
            // argument.
            var grid = Isovist.Isovist2D(g.Geometry, g.Section, g.VantagePoints, 20, none, 360, 10);
            var plan = new Revit.Elements.Views.FloorPlanView((Autodesk.Revit.DB.ViewPlan)g.Doc.GetElement(new Autodesk.Revit.DB.ElementId(902)));
            foreach (bool allInOne in new[] { true, false })
            {
                // Snapshot of the analysis views before the call. The difference in count, and
                // Except below, pick out the views the call added.
                var before = Views(g.Doc);
                Visualize.VisualizeResultsBasedOnView(g.VantagePoints, (double[][])grid["Properties"], (List<List<string>>)grid["PropertiesNames"], plan, allInOne);
                // This count is cumulative per call, so the second mode's views are measured
                // against a list that already includes the first mode's views.
                Console.WriteLine("  AllInOneView {0}: {1} analysis views", allInOne, Views(g.Doc).Count - before.Count);
                foreach (var view in Views(g.Doc).Except(before))
                {
                    // Each new view's spatial field manager holds the displayed results. Each
                    // primitive's value count is summed over its value lists.
                    var sfm = Autodesk.Revit.DB.Analysis.SpatialFieldManager.GetSpatialFieldManager(view);
                    Console.WriteLine("    \"{0}\": {1} measurements, primitives (points/values each): {2}", view.Name, sfm.NumberOfMeasurements,
                        string.Join(", ", sfm.Primitives.Values.Select(p => p.Points.Count + "/" + p.Values.Values.Sum(v => v.Values.Count))));
                }
            }
        }

        /// <summary>
        /// Only views whose names start with "SRAnalysis" are counted as analysis views.
        /// </summary>
        static List<Autodesk.Revit.DB.View> Views(Autodesk.Revit.DB.Document doc)
            => new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Where(v => v.Name.StartsWith("SRAnalysis")).ToList();

        /// <summary>
        /// Takes the hit ids of the rays belonging to vantage point v, groups them by id and sorts
        /// the groups. It prints each as "id×count", with a negative id shown as "none".
        /// </summary>
        static string HitIds(RIsovist iso, int v)
            => string.Join(" ", iso.HitObjectsIdToRays.Where((id, i) => iso.RaysToVantagePoints[i] == v).GroupBy(id => id).OrderBy(k => k.Key).Select(k => (k.Key < 0 ? "none" : k.Key.ToString()) + "×" + k.Count()));

        /// <summary>
        /// RaysFt shares its indices with RaysToVantagePoints, so filtering by index gives each
        /// vantage point's rays. The first three are printed in feet.
        /// </summary>
        static void PrintIsovist2D(RIsovist iso, List<DS.Point> points)
        {
            for (int v = 0; v < points.Count; v++)
            {
                var hits = iso.RaysFt.Where((r, i) => iso.RaysToVantagePoints[i] == v).ToList();
                Console.WriteLine("  {0}: {1} rays, hits on {2}; first (ft): {3}", P(points[v]), hits.Count, HitIds(iso, v),
                    string.Join(" ", hits.Take(3).Select(h => string.Format("({0:0.##}, {1:0.##})", h.X, h.Y))));
            }
        }
    }
}
