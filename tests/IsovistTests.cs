/*
 * Tests the isovist nodes and the visualisation of their results in Revit analysis views. Each
 * test opens a model through Model, either the default model.json or JSON text such as a Box room,
 * and builds geometry and a 1.6 m section or a floor grid from it. It then either runs Isovist2D
 * or Isovist3D and checks ray counts, ray angles, hit element ids, ray lengths and properties, or
 * runs Visualize and checks the analysis views and spatial field primitives it creates. The tests
 * share the DocumentManager document, which each Model.Open replaces, and Visualize's static
 * SFPids dictionary, which Restart empties.
 */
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
        /// <summary>
        /// Metres per foot: test coordinates are written in feet and multiplied by this factor, and
        /// results kept in feet are divided by it.
        /// </summary>
        const double Ft = 0.3048;
        /// <summary>
        /// An empty direction list; with it, the 360° view starts its rays at 270°, as the
        /// ray-angle test checks.
        /// </summary>
        static readonly List<DS.Vector> Default = new List<DS.Vector>();

        /// <summary>
        /// Reads the arguments as x,y pairs in feet and makes metre points at z = 0, so Points(10,
        /// 10, 33, 5) gives two points; an odd trailing value is dropped by the integer division.
        /// </summary>
        static List<DS.Point> Points(params double[] xyFt)
            => Enumerable.Range(0, xyFt.Length / 2).Select(i => DS.Point.ByCoordinates(xyFt[2 * i] * Ft, xyFt[2 * i + 1] * Ft, 0)).ToList();

        /// <summary>
        /// A single horizontal view direction, used with a partial view angle.
        /// </summary>
        static List<DS.Vector> Along(double x, double y) => new List<DS.Vector> { DS.Vector.ByCoordinates(x, y, 0) };

        /// <summary>The Isovist2D node on a model (null: the example) cut at 1.6 m.</summary>
        static Dictionary<string, object> Isovist2D(string json, List<DS.Point> points, double range, List<DS.Vector> directions, double angle, double precision)
        {
            // A null json opens the default model.json; any other text is opened as the model
            // itself.
            var geometry = Model.Geometry(json);
            // Cuts the section at 1.6 m and takes its "Section" entry, which Isovist2D needs
            // together with the same geometry.
            return Isovist.Isovist2D(geometry, (CMap)Grid.CreateSection(geometry, 1.6)["Section"], points, range, directions, angle, precision);
        }

        /// <summary>
        /// Measures distance in plan only and ignores Z, so a vantage point at eye height and a ray
        /// end can be compared directly.
        /// </summary>
        static double Dist(Vector3d a, Vector3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        [Fact]
        public void Isovist2DStopsRaysAtWallsAndColumn()
        {
            // 360° at 10° steps gives 37 rays per point, because the last ray repeats the first,
            // so two points give the 74 rays checked below.
            var result = Isovist2D(null, Points(10, 10, 33, 5), 20, Default, 360, 10);
            var iso = (RIsovist)result["Isovist"];
            var names = (List<List<string>>)result["PropertiesNames"];
            // Three rows hold 17 property names each, and a fourth row holds only the node name.
            Assert.Equal(new[] { 17, 17, 17, 1 }, names.Select(n => n.Count));
            Assert.Equal("Isovist2D", names[3][0]);
            Assert.All((double[][])result["Properties"], p => Assert.Equal(17, p.Length));
            Assert.Equal(74, iso.RaysFt.Count);
            // The cut height in feet: 1.6 / 0.3048 ≈ 5.249.
            Assert.Equal(5.249, iso.VantagePointsFt[0].Z, 3);
            // Every ray ends on the walls 201-205 or the column; the second point's ray west (k = 27) on the column.
            Assert.All(iso.HitObjectsIdToRays, id => Assert.Contains(id, new[] { 201, 202, 203, 204, 205, 400 }));
            // The second point's rays begin at index 37; with rays starting at 270° and stepping
            // 10°, k = 27 points at 270 + 270 = 540 ≡ 180°, which is due west.
            Assert.Equal(400, iso.HitObjectsIdToRays[37 + 27]);
            // That ray stops at x = 30 ft, 3 ft west of the vantage point at x = 33 ft.
            Assert.Equal(30, iso.RaysFt[37 + 27].X, 6);
        }

        [Fact]
        public void Isovist3DStopsRaysAtWallsFloorAndColumn()
        {
            // One point, a 1.6 m eye height and a 20 m range; the default sampling gives 37
            // horizontal directions times 10 vertical ones.
            var result = Isovist.Isovist3D(Model.Geometry(), Points(33, 5), 1.6, 20, Default);
            var iso = (RIsovist)result["Isovist"];
            Assert.Equal("Volume", ((List<List<string>>)result["PropertiesNames"])[0].Single());
            Assert.Equal(37 * 10, iso.RaysFt.Count);
            // Ray h·10 + m: h = 27 west, h = 9 east; m = 0 at -45°, 4 at -5°, 5 at +5°, 9 at +45°.
            Assert.Equal(400, iso.HitObjectsIdToRays[274]);
            // Ray 90 points east and 45° down, and it ends on element 100.
            Assert.Equal(100, iso.HitObjectsIdToRays[90]);
            Assert.Equal(204, iso.HitObjectsIdToRays[95]);
            // The east ray 45° upward reaches nothing, so its hit id is -1.
            Assert.Equal(-1, iso.HitObjectsIdToRays[99]);
            // An unhit ray runs the full range: 20 / 0.3048 ≈ 65.617 ft, measured in 3D here.
            Assert.Equal(20 / Ft, (iso.RaysFt[99] - iso.VantagePointsFt[0]).Length, 6);
            // Property 0 is the volume, which is positive for this point.
            Assert.True(iso.PropertiesPerVantagePoints[0][0] > 0);
        }

        [Fact]
        public void GetRaysHitPointsAndSurfaceAreInMetres()
        {
            // Box(10) spans 0.5 to 10.5 ft inside, so (5.5, 5.5) is its centre; 90° around +Y at
            // 45° steps gives rays at 45°, 90° and 135°.
            var iso = (RIsovist)Isovist2D(Model.Box(10), Points(5.5, 5.5), 20, Along(0, 1), 90, 45)["Isovist"];
            var rays = Isovist.GetRays(iso).Single();
            Assert.Equal(3, rays.Count);
            // The first ray, at 45°, runs from the vantage point at 1.6 m to the inner corner
            // (10.5, 10.5) ft. Values are converted to metres and rounded to 9 digits so floating
            // error does not fail the comparison.
            Assert.Equal(new[] { 5.5 * Ft, 5.5 * Ft, 1.6, 10.5 * Ft, 10.5 * Ft, 1.6 }.Select(c => Math.Round(c, 9)),
                new[] { rays[0].StartPoint.X, rays[0].StartPoint.Y, rays[0].StartPoint.Z, rays[0].EndPoint.X, rays[0].EndPoint.Y, rays[0].EndPoint.Z }.Select(c => Math.Round(c, 9)));
            // Each hit point matches the end of its ray.
            Assert.Equal(rays.Select(r => r.EndPoint.Y), Isovist.GetHitPoints(iso).Single().Select(p => p.Y));
            // Three hits closed through the vantage point.
            Assert.Equal(4, Isovist.GetSurface(iso).Single().PerimeterPoints.Count);
        }

        [Fact]
        public void VisualizeResultsBasedOnViewFillsAnalysisViews()
        {
            // Over 1000 points, so that the results go in more than one primitive.
            var geometry = Model.Geometry();
            // A 0.2 m grid on each floor, with the section cut at 1.6 m.
            var grid = Grid.CreateVantagePointsAndSectionByFloors(geometry, 0.2, 1.6);
            var points = (List<DS.Point>)grid["VantagePoints"];
            Assert.True(points.Count > 1000);
            var result = Isovist.Isovist2D(geometry, (CMap)grid["Section"], points, 20, Default, 360, 30);
            var props = (double[][])result["Properties"];
            var doc = DocumentManager.Instance.CurrentDBDocument;
            // Element 902 is the plan named Level 1.
            var plan = new Revit.Elements.Views.FloorPlanView((ViewPlan)doc.GetElement(new ElementId(902)));
            // With true, a single all-in-one view named after the node is created, holding every
            // property.
            Visualize.VisualizeResultsBasedOnView(points, props, (List<List<string>>)result["PropertiesNames"], plan, true);
            // With false, one view is created per property.
            Visualize.VisualizeResultsBasedOnView(points, props, (List<List<string>>)result["PropertiesNames"], plan, false);

            // The analysis views are found by their "SRAnalysis" name prefix.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.Name.StartsWith("SRAnalysis")).ToList();
            // 1 all-in-one view plus 17 per-property views gives 18.
            Assert.Equal(18, views.Count);
            // The view name is built as "SRAnalysis", the source view name, its id, and the node
            // name.
            var all = views.Single(v => v.Name == "SRAnalysis Level 1 902 Isovist2D");
            Assert.IsType<ViewPlan>(all);
            Assert.Equal(2, all.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).AsInteger());
            // The all-in-one view uses an analysis display style named after the node.
            Assert.Equal("Isovist2D", doc.GetElement(all.AnalysisDisplayStyleId).Name);
            var primitives = SpatialFieldManager.GetSpatialFieldManager(all).Primitives.Values.ToList();
            // FilterNullPoints leaves out the points whose values are all 0.
            var kept = Enumerable.Range(0, points.Count).Where(i => !props[i].All(v => v == 0)).ToList();
            // The primitives, concatenated, keep the points in input order; their X values are in
            // feet, so each point's metre X is divided by Ft.
            Assert.Equal(kept.Select(i => Math.Round(points[i].X / Ft, 9)), primitives.SelectMany(p => ((FieldDomainPointsByXYZ)p.Points).Points).Select(p => Math.Round(p.X, 9)));
            // Each point in the all-in-one view carries its whole row of 17 values.
            Assert.Equal(kept.Select(i => props[i]), primitives.SelectMany(p => p.Values.Values).Select(v => v.Values.ToArray()));
            var area = SpatialFieldManager.GetSpatialFieldManager(views.Single(v => v.Name.EndsWith(" Area"))).Primitives.Values;
            // The Area view holds property index 1 of every point as its single value.
            Assert.Equal(props.Select(p => p[1]), area.SelectMany(p => p.Values.Values).Select(v => v.Values.Single()));
        }

        /// <summary>The example's floor grid (1 m cells) with its 2D isovist properties.</summary>
        static Dictionary<string, object> GridIsovist(out List<DS.Point> points)
        {
            var geometry = Model.Geometry();
            // A 1 m grid at a 1.6 m cut keeps the point count small for the visualisation tests.
            var grid = Grid.CreateVantagePointsAndSectionByFloors(geometry, 1, 1.6);
            points = (List<DS.Point>)grid["VantagePoints"];
            return Isovist.Isovist2D(geometry, (CMap)grid["Section"], points, 20, Default, 360, 30);
        }

        /// <summary>
        /// Returns null when no view has that name, and throws when more than one does.
        /// </summary>
        static View AnalysisView(string name)
            => new FilteredElementCollector(DocumentManager.Instance.CurrentDBDocument).OfClass(typeof(View)).Cast<View>().SingleOrDefault(v => v.Name == name);

        /// <summary>
        /// Wraps a DB view in the Dynamo view element that Visualize accepts.
        /// </summary>
        static Revit.Elements.Views.View Wrap(View view) => (Revit.Elements.Views.View)Revit.Elements.Element.Wrap(view);

        static Revit.Elements.Views.View Plan() => Wrap((View)DocumentManager.Instance.CurrentDBDocument.GetElement(new ElementId(902)));

        /// <summary>
        /// Collects the points of all primitives in the view's spatial field manager.
        /// </summary>
        static List<XYZ> ShownPoints(View view)
            => SpatialFieldManager.GetSpatialFieldManager(view).Primitives.Values.SelectMany(p => ((FieldDomainPointsByXYZ)p.Points).Points).ToList();

        /// <summary>A new session: the primitive ids recorded by the previous one are gone.</summary>
        static void Restart()
            => ((System.Collections.IDictionary)typeof(Visualize).GetField("SFPids", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();

        [Fact]
        public void VisualizeWithoutViewUsesTheActiveView()
        {
            var result = GridIsovist(out var points);
            // No view is passed, so the results go to the active view; the assertion expects that
            // to be plan 902 after Model.Open.
            Visualize.VisualizeResultsBasedOnView(points, (double[][])result["Properties"], (List<List<string>>)result["PropertiesNames"]);
            Assert.NotEmpty(ShownPoints(AnalysisView("SRAnalysis Level 1 902 Isovist2D")));
        }

        [Fact]
        public void VisualizeRerunFromThePlanReusesItsAnalysisView()
        {
            var result = GridIsovist(out var points);
            var names = (List<List<string>>)result["PropertiesNames"];
            Visualize.VisualizeResultsBasedOnView(points, (double[][])result["Properties"], names, Plan());
            Visualize.VisualizeResultsBasedOnView(points, (double[][])result["Properties"], names, Plan());
            // The count equals the point count and not twice that, so the second run replaced the
            // first run's points instead of adding to them.
            Assert.Equal(points.Count, ShownPoints(AnalysisView("SRAnalysis Level 1 902 Isovist2D")).Count);
        }

        [Fact]
        public void VisualizeRerunOnAnalysisViewsAfterARestartReplacesTheirPoints()
        {
            var result = GridIsovist(out var points);
            var props = (double[][])result["Properties"];
            var names = (List<List<string>>)result["PropertiesNames"];
            Visualize.VisualizeResultsBasedOnView(points, props, names, Plan(), true);
            // Both the all-in-one view and the per-property views now exist.
            Visualize.VisualizeResultsBasedOnView(points, props, names, Plan(), false);
            Restart();
            var all = AnalysisView("SRAnalysis Level 1 902 Isovist2D");
            var area = AnalysisView("SRAnalysis Level 1 902 Area");
            // The analysis views themselves are passed as targets, after their recorded primitive
            // ids were cleared.
            Visualize.VisualizeResultsBasedOnView(points, props, names, Wrap(all), true);
            Visualize.VisualizeResultsBasedOnView(points, props, names, Wrap(area), false);
            // Each view shows the grid once, with no copy left over from before the restart.
            Assert.Equal(points.Count, ShownPoints(all).Count);
            Assert.Equal(points.Count, ShownPoints(area).Count);
        }

        [Fact]
        public void VisualizeEachPropertyFromTheAllInOneView()
        {
            var result = GridIsovist(out var points);
            var props = (double[][])result["Properties"];
            var names = (List<List<string>>)result["PropertiesNames"];
            Visualize.VisualizeResultsBasedOnView(points, props, names, Plan(), true);
            // Starting from the all-in-one view with false still fills the per-property views of
            // the same plan.
            Visualize.VisualizeResultsBasedOnView(points, props, names, Wrap(AnalysisView("SRAnalysis Level 1 902 Isovist2D")), false);
            // DriftAngle is property index 16.
            Assert.Equal(props.Select(p => p[16]), SpatialFieldManager.GetSpatialFieldManager(AnalysisView("SRAnalysis Level 1 902 DriftAngle")).Primitives.Values.SelectMany(p => p.Values.Values).Select(v => v.Values.Single()));
        }

        [Fact]
        public void VisualizeFewerPropertiesOnTheAllInOneView()
        {
            var result = GridIsovist(out var points);
            var props = (double[][])result["Properties"];
            var names = (List<List<string>>)result["PropertiesNames"];
            Visualize.VisualizeResultsBasedOnView(points, props, names, Plan(), true);
            // Area and DriftAngle only, as the Isovist2DPropertiesNames node ticks them.
            var two = names.Take(3).Select(row => new List<string> { row[1], row[16] }).Concat(new[] { names[3] }).ToList();
            var view = AnalysisView("SRAnalysis Level 1 902 Isovist2D");
            // The property matrix is cut to the same two columns as the names.
            Visualize.VisualizeResultsBasedOnView(points, props.Select(p => new[] { p[1], p[16] }).ToArray(), two, Wrap(view), true);
            var sfm = SpatialFieldManager.GetSpatialFieldManager(view);
            // The all-in-one view's measurements are replaced by the two ticked ones.
            Assert.Equal(new[] { "Area", "DriftAngle" }, sfm.MeasurementNames);
            Assert.All(sfm.Primitives.Values.SelectMany(p => p.Values.Values), v => Assert.Equal(2, v.Values.Count));
        }

        [Fact]
        public void VisualizeAreaAfterAreaDistWeigthGetsItsOwnView()
        {
            var result = GridIsovist(out var points);
            var props = (double[][])result["Properties"];
            var names = (List<List<string>>)result["PropertiesNames"];
            // Builds name rows that keep only property k in each of the three name rows, followed
            // by the node-name row.
            Func<int, List<List<string>>> only = k => names.Take(3).Select(row => new List<string> { row[k] }).Concat(new[] { names[3] }).ToList();
            // AreaDistWeigth, index 2, is shown first; its name begins with "Area".
            Visualize.VisualizeResultsBasedOnView(points, props.Select(p => new[] { p[2] }).ToArray(), only(2), Plan(), false);
            // Area, index 1, follows; the assertions below require its own view rather than reuse
            // of the one before.
            Visualize.VisualizeResultsBasedOnView(points, props.Select(p => new[] { p[1] }).ToArray(), only(1), Plan(), false);
            var values = new Func<string, IEnumerable<double>>(n => SpatialFieldManager.GetSpatialFieldManager(AnalysisView("SRAnalysis Level 1 902 " + n)).Primitives.Values.SelectMany(p => p.Values.Values).Select(v => v.Values.Single()));
            Assert.Equal(props.Select(p => p[2]), values("AreaDistWeigth"));
            Assert.Equal(props.Select(p => p[1]), values("Area"));
        }

        [Fact]
        public void VisualizeOnASectionViewShowsEveryPoint()
        {
            var result = GridIsovist(out var points);
            var doc = DocumentManager.Instance.CurrentDBDocument;
            // A section through a 40 × 20 × 10 ft box, created with element 903 as its view family
            // type.
            var section = ViewSection.CreateSection(doc, new ElementId(903), new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(40, 20, 10) });
            Visualize.VisualizeResultsBasedOnView(points, (double[][])result["Properties"], (List<List<string>>)result["PropertiesNames"], Wrap(section));
            // The analysis view name uses the section's own name and id.
            Assert.Equal(points.Count, ShownPoints(AnalysisView("SRAnalysis " + section.Name + " " + section.Id + " Isovist2D")).Count);
        }

        [Fact]
        public void FacedResultsGiveEachFaceOnlyItsOwnPoints()
        {
            // A second floor slab from x = 11 to 21 ft, next to the Box floor that spans 0 to 11
            // ft, so the grid lies on two faces.
            string second = "{\"class\":\"Floor\",\"category\":\"OST_Floors\",\"typeId\":20,\"solids\":[{\"loop\":[[11,0],[21,0],[21,11],[11,11]],\"zmin\":-1,\"zmax\":0}]},";
            var geometry = Model.Geometry(Model.Box(10, second));
            var doc = DocumentManager.Instance.CurrentDBDocument;
            // Element 900 is the 3D view, made active because these results go to the current
            // view.
            doc.ActiveView = (View)doc.GetElement(new ElementId(900));
            var section = (CMap)Grid.CreateVantagePointsAndSectionByFloors(geometry, 1, 1.6)["Section"];
            // Maps each global grid index to its local grid, and that local grid to its face.
            var faces = Enumerable.Range(0, section.Global1DGrid.Count).Select(i => section.GlobalFaceForEachLocalGrid[section.From1DTo2DGridList[i]]).ToList();
            Assert.Equal(2, faces.Distinct().Count());
            // Each point's value is its face number, so the primitives can be checked against the
            // faces.
            Isovist.VisualizeFacedResultsOnCurrentView(geometry, section, faces.Select(f => new double[] { f }).ToArray(), new List<string> { "Face" }, "Faces");
            var primitives = SpatialFieldManager.GetSpatialFieldManager(doc.ActiveView).Primitives.Values.ToList();
            // One primitive per face.
            Assert.Equal(2, primitives.Count);
            // Each primitive holds exactly the points whose face equals its value.
            Assert.All(primitives, p => Assert.Equal(faces.Count(f => f == p.Values.Values[0].Values[0]), p.Points.Count));
            Assert.All(primitives, p => Assert.Single(p.Values.Values.Select(v => v.Values[0]).Distinct()));
        }

        [Fact]
        public void FacedResultsOnASectionViewShowEveryPoint()
        {
            var geometry = Model.Geometry();
            var doc = DocumentManager.Instance.CurrentDBDocument;
            doc.ActiveView = ViewSection.CreateSection(doc, new ElementId(903), new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(40, 20, 10) });
            var section = (CMap)Grid.CreateVantagePointsAndSectionByFloors(geometry, 1, 1.6)["Section"];
            // A constant value of 1 is given to each grid point.
            Isovist.VisualizeFacedResultsOnCurrentView(geometry, section, section.Global1DGrid.Select(p => new[] { 1.0 }).ToArray(), new List<string> { "One" }, "Ones");
            // The point counts of all primitives sum to the full grid size, so the section view
            // drops no point.
            Assert.Equal(section.Global1DGrid.Count, SpatialFieldManager.GetSpatialFieldManager(doc.ActiveView).Primitives.Values.Sum(p => p.Points.Count));
        }

        [Fact]
        public void RayEndsAtViewRangeWhereNothingIsHit()
        {
            // Box(20) has its centre at (10.5, 10.5) ft; three rays around +X, with a 3 m range.
            var iso = (RIsovist)Isovist2D(Model.Box(20), Points(10.5, 10.5), 3, Along(1, 0), 90, 45)["Isovist"];
            // The walls lie 10 ft or more away, beyond the 3 m view range.
            for (int k = 0; k < 3; k++)
            {
                Assert.Equal(-1, iso.HitObjectsIdToRays[k]);
                // An unhit ray ends at the range: 3 / 0.3048 ≈ 9.843 ft in plan.
                Assert.Equal(3 / Ft, Dist(iso.RaysFt[k], iso.VantagePointsFt[0]), 6);
            }
        }

        [Fact]
        public void RayCountAndAnglesFor360AndPartialViews()
        {
            // Returns each ray end's angle in degrees around the centre (5.5, 5.5) ft. Adding 360
            // before % 360 folds negative atan2 results into range, and the second % 360 turns a
            // value that rounds to 360 into 0.
            Func<double, List<DS.Vector>, double, double[]> angles = (angle, directions, precision) =>
            {
                var iso = (RIsovist)Isovist2D(Model.Box(10), Points(5.5, 5.5), 20, directions, angle, precision)["Isovist"];
                return iso.RaysFt.Select(h => Math.Round((Math.Atan2(h.Y - 5.5, h.X - 5.5) * 180 / Math.PI + 360) % 360, 6) % 360).ToArray();
            };
            // 360° from +Y: starts behind, at 270°, and the last ray repeats the first.
            Assert.Equal(Enumerable.Range(0, 37).Select(k => (270 + 10.0 * k) % 360), angles(360, Default, 10));
            // Around -X (180°) with a 90° span, the rays start at 180 - 45 = 135° and step 30° up
            // to 225°, which gives four rays.
            Assert.Equal(new[] { 135.0, 165, 195, 225 }, angles(90, Along(-1, 0), 30));
        }

        [Fact]
        public void IsovistOfEmptySquareRoomHasTheRoomsAreaAndPerimeter()
        {
            // A 1° step inside a 10 ft square room; p[0] is the perimeter and p[1] the area.
            var p = ((double[][])Isovist2D(Model.Box(10), Points(3, 7), 20, Default, 360, 1)["Properties"])[0];
            // 40 ft = 12.192 m; the small shortfall allowed reflects rays that do not land exactly
            // on the corners.
            Assert.InRange(p[0], 40 * Ft * 0.995, 40 * Ft * 1.0001);
            // 100 ft² ≈ 9.2903 m².
            Assert.InRange(p[1], 100 * Ft * Ft * 0.995, 100 * Ft * Ft * 1.0001);
        }

        [Fact]
        public void Volume3DOfClosedBoxRoomIsTheRoomsVolume()
        {
            // A roof slab from 10 to 11 ft over the whole 11 ft footprint closes the room above
            // the 10 ft walls.
            string roof = "{\"class\":\"Element\",\"category\":\"OST_Roofs\",\"solids\":[{\"loop\":[[0,0],[11,0],[11,11],[0,11]],\"zmin\":10,\"zmax\":11}]},";
            var iso = (RIsovist)Isovist.Isovist3D(Model.Geometry(Model.Box(10, roof)), Points(5.5, 5.5), 1.6, 20, Default, 360, 180, 5, 5)["Isovist"];
            // In a closed room, every ray hits something.
            Assert.DoesNotContain(-1, iso.HitObjectsIdToRays);
            // The enclosed volume is 10 × 10 × 10 ft = 1000 ft³ ≈ 28.317 m³, checked within -2%
            // and +3%.
            Assert.InRange(iso.PropertiesPerVantagePoints[0][0], 1000 * Math.Pow(Ft, 3) * 0.98, 1000 * Math.Pow(Ft, 3) * 1.03);
        }
    }
}
