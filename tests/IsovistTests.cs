using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using RevitServices.Persistence;
using SpatialAnalysisDynamo;
using Xunit;
using DS = Autodesk.DesignScript.Geometry;

namespace Tests
{
    public class IsovistTests
    {
        const double Ft = 0.3048;
        static readonly List<DS.Vector> Default = new List<DS.Vector>();

        static List<DS.Point> Points(params double[] xyFt)
            => Enumerable.Range(0, xyFt.Length / 2).Select(i => DS.Point.ByCoordinates(xyFt[2 * i] * Ft, xyFt[2 * i + 1] * Ft, 0)).ToList();

        static List<DS.Vector> Along(double x, double y) => new List<DS.Vector> { DS.Vector.ByCoordinates(x, y, 0) };

        /// <summary>The Isovist2D node on a model (null: the example) cut at 1.6 m.</summary>
        static Dictionary<string, object> Isovist2D(string json, List<DS.Point> points, double range, List<DS.Vector> directions, double angle, double precision)
        {
            var geometry = Model.Geometry(json);
            return Isovist.Isovist2D(geometry, (CMap)Grid.CreateSection(geometry, 1.6)["Section"], points, range, directions, angle, precision);
        }

        static double Dist(Vector3d a, Vector3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        [Fact]
        public void Isovist2DStopsRaysAtWallsAndColumn()
        {
            var result = Isovist2D(null, Points(10, 10, 33, 5), 20, Default, 360, 10);
            var iso = (RIsovist)result["Isovist"];
            var names = (List<List<string>>)result["PropertiesNames"];
            Assert.Equal(new[] { 17, 17, 17, 1 }, names.Select(n => n.Count));
            Assert.Equal("Isovist2D", names[3][0]);
            Assert.All((double[][])result["Properties"], p => Assert.Equal(17, p.Length));
            Assert.Equal(74, iso.RaysFt.Count);
            Assert.Equal(5.249, iso.VantagePointsFt[0].Z, 3);
            // Every ray ends on the walls 201-205 or the column; the second point's ray west (k = 27) on the column.
            Assert.All(iso.HitObjectsIdToRays, id => Assert.Contains(id, new[] { 201, 202, 203, 204, 205, 400 }));
            Assert.Equal(400, iso.HitObjectsIdToRays[37 + 27]);
            Assert.Equal(30, iso.RaysFt[37 + 27].X, 6);
        }

        [Fact]
        public void Isovist3DStopsRaysAtWallsFloorAndColumn()
        {
            var result = Isovist.Isovist3D(Model.Geometry(), Points(33, 5), 1.6, 20, Default);
            var iso = (RIsovist)result["Isovist"];
            Assert.Equal("Volume", ((List<List<string>>)result["PropertiesNames"])[0].Single());
            Assert.Equal(37 * 10, iso.RaysFt.Count);
            // Ray h·10 + m: h = 27 west, h = 9 east; m = 0 at -45°, 4 at -5°, 5 at +5°, 9 at +45°.
            Assert.Equal(400, iso.HitObjectsIdToRays[274]);
            Assert.Equal(100, iso.HitObjectsIdToRays[90]);
            Assert.Equal(204, iso.HitObjectsIdToRays[95]);
            Assert.Equal(-1, iso.HitObjectsIdToRays[99]);
            Assert.Equal(20 / Ft, (iso.RaysFt[99] - iso.VantagePointsFt[0]).Length, 6);
            Assert.True(iso.PropertiesPerVantagePoints[0][0] > 0);
        }

        [Fact]
        public void GetRaysHitPointsAndSurfaceAreInMetres()
        {
            var iso = (RIsovist)Isovist2D(Model.Box(10), Points(5.5, 5.5), 20, Along(0, 1), 90, 45)["Isovist"];
            var rays = Isovist.GetRays(iso).Single();
            Assert.Equal(3, rays.Count);
            Assert.Equal(new[] { 5.5 * Ft, 5.5 * Ft, 1.6, 10.5 * Ft, 10.5 * Ft, 1.6 }.Select(c => Math.Round(c, 9)),
                new[] { rays[0].StartPoint.X, rays[0].StartPoint.Y, rays[0].StartPoint.Z, rays[0].EndPoint.X, rays[0].EndPoint.Y, rays[0].EndPoint.Z }.Select(c => Math.Round(c, 9)));
            Assert.Equal(rays.Select(r => r.EndPoint.Y), Isovist.GetHitPoints(iso).Single().Select(p => p.Y));
            // Three hits closed through the vantage point.
            Assert.Equal(4, Isovist.GetSurface(iso).Single().PerimeterPoints.Count);
        }

        [Fact]
        public void VisualizeResultsBasedOnViewFillsAnalysisViews()
        {
            // Over 1000 points, so that the results go in more than one primitive.
            var geometry = Model.Geometry();
            var grid = Grid.CreateVantagePointsAndSectionByFloors(geometry, 0.2, 1.6);
            var points = (List<DS.Point>)grid["VantagePoints"];
            Assert.True(points.Count > 1000);
            var result = Isovist.Isovist2D(geometry, (CMap)grid["Section"], points, 20, Default, 360, 30);
            var props = (double[][])result["Properties"];
            var doc = DocumentManager.Instance.CurrentDBDocument;
            var plan = new Revit.Elements.Views.FloorPlanView((ViewPlan)doc.GetElement(new ElementId(902)));
            Visualize.VisualizeResultsBasedOnView(points, props, (List<List<string>>)result["PropertiesNames"], plan, true);
            Visualize.VisualizeResultsBasedOnView(points, props, (List<List<string>>)result["PropertiesNames"], plan, false);

            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.Name.StartsWith("SRAnalysis")).ToList();
            Assert.Equal(18, views.Count);
            var all = views.Single(v => v.Name == "SRAnalysis Level 1 902 Isovist2D");
            Assert.IsType<ViewPlan>(all);
            Assert.Equal(2, all.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).AsInteger());
            Assert.Equal("Isovist2D", doc.GetElement(all.AnalysisDisplayStyleId).Name);
            var primitives = SpatialFieldManager.GetSpatialFieldManager(all).Primitives.Values.ToList();
            // FilterNullPoints leaves out the points with a value of 0 here.
            var kept = Enumerable.Range(0, points.Count).Where(i => !props[i].Contains(0)).ToList();
            Assert.Equal(kept.Select(i => Math.Round(points[i].X / Ft, 9)), primitives.SelectMany(p => ((FieldDomainPointsByXYZ)p.Points).Points).Select(p => Math.Round(p.X, 9)));
            Assert.Equal(kept.Select(i => props[i]), primitives.SelectMany(p => p.Values.Values).Select(v => v.Values.ToArray()));
            var area = SpatialFieldManager.GetSpatialFieldManager(views.Single(v => v.Name.EndsWith(" Area"))).Primitives.Values;
            Assert.Equal(props.Select(p => p[1]), area.SelectMany(p => p.Values.Values).Select(v => v.Values.Single()));
        }

        [Fact]
        public void RayEndsAtViewRangeWhereNothingIsHit()
        {
            var iso = (RIsovist)Isovist2D(Model.Box(20), Points(10.5, 10.5), 3, Along(1, 0), 90, 45)["Isovist"];
            // The walls lie 10 ft or more away, beyond the 3 m view range.
            for (int k = 0; k < 3; k++)
            {
                Assert.Equal(-1, iso.HitObjectsIdToRays[k]);
                Assert.Equal(3 / Ft, Dist(iso.RaysFt[k], iso.VantagePointsFt[0]), 6);
            }
        }

        [Fact]
        public void RayCountAndAnglesFor360AndPartialViews()
        {
            Func<double, List<DS.Vector>, double, double[]> angles = (angle, directions, precision) =>
            {
                var iso = (RIsovist)Isovist2D(Model.Box(10), Points(5.5, 5.5), 20, directions, angle, precision)["Isovist"];
                return iso.RaysFt.Select(h => Math.Round((Math.Atan2(h.Y - 5.5, h.X - 5.5) * 180 / Math.PI + 360) % 360, 6) % 360).ToArray();
            };
            // 360° from +Y: starts behind, at 270°, and the last ray repeats the first.
            Assert.Equal(Enumerable.Range(0, 37).Select(k => (270 + 10.0 * k) % 360), angles(360, Default, 10));
            Assert.Equal(new[] { 135.0, 165, 195, 225 }, angles(90, Along(-1, 0), 30));
        }

        [Fact]
        public void IsovistOfEmptySquareRoomHasTheRoomsAreaAndPerimeter()
        {
            var p = ((double[][])Isovist2D(Model.Box(10), Points(3, 7), 20, Default, 360, 1)["Properties"])[0];
            Assert.InRange(p[0], 40 * Ft * 0.995, 40 * Ft * 1.0001);
            Assert.InRange(p[1], 100 * Ft * Ft * 0.995, 100 * Ft * Ft * 1.0001);
        }

        [Fact]
        public void Volume3DOfClosedBoxRoomIsTheRoomsVolume()
        {
            string roof = "{\"class\":\"Element\",\"category\":\"OST_Roofs\",\"solids\":[{\"loop\":[[0,0],[11,0],[11,11],[0,11]],\"zmin\":10,\"zmax\":11}]},";
            var iso = (RIsovist)Isovist.Isovist3D(Model.Geometry(Model.Box(10, roof)), Points(5.5, 5.5), 1.6, 20, Default, 360, 180, 5, 5)["Isovist"];
            Assert.DoesNotContain(-1, iso.HitObjectsIdToRays);
            Assert.InRange(iso.PropertiesPerVantagePoints[0][0], 1000 * Math.Pow(Ft, 3) * 0.98, 1000 * Math.Pow(Ft, 3) * 1.03);
        }
    }
}
