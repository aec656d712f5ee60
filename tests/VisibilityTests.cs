/*
 * Tests object and room visibility, older scene and ray code, camera moves and the add-in App
 * against the Revit document that DocumentManager holds. Isovist turns flat coordinate lists in
 * feet into hand-made rays. Cabinet feeds those rays through CalculateVisibilityRays and cuts a
 * section with Grid.CreateSection, so General, Custom and the reverse-ray test share one scene.
 * Results come back as dictionaries cast by key, so a changed key or value type fails with a
 * lookup or cast error, not an assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitServices.Persistence;
using SpatialAnalysisDynamo;
using Xunit;
using DS = Autodesk.DesignScript.Geometry;
using RE = Revit.Elements;

namespace Tests
{
    /// <summary>Object and room visibility on the example model, with rays chosen here.</summary>
    public class VisibilityTests
    {
        /// <summary>An isovist at the section height (5.25 ft): x0, y0, x1, y1 per ray, eye to end.</summary>
        static RIsovist Isovist(params double[] rays)
        {
            // Every four numbers make one ray tied to its own vantage point, so 16 numbers give
            // four rays; callers must pass a multiple of four.
            var iso = new RIsovist(rays.Length / 4, 5.25, 360);
            for (int i = 0; i < rays.Length; i += 4)
            {
                iso.VantagePointsFt.Add(new Vector3d(rays[i], rays[i + 1], 5.25));
                iso.RaysFt.Add(new Vector3d(rays[i + 2], rays[i + 3], 5.25));
                iso.RaysToVantagePoints.Add(i / 4);
                // Adds a -1 entry per ray so this list stays as long as RaysFt.
                iso.HitObjectsIdToRays.Add(-1);
            }
            return iso;
        }

        static Document Doc => DocumentManager.Instance.CurrentDBDocument;
        /// <summary>
        /// The cast throws if the wrapper that Revit.Elements picks for this id is not a T.
        /// </summary>
        static T Get<T>(int id) where T : RE.Element => (T)RE.Element.Wrap(Doc.GetElement(new ElementId(id)));

        /// <summary>The cabinet (x 2..6, y 16..19.5) hit three times on its east side and once on
        /// its south side.</summary>
        static (List<RE.Element> els, RIsovist iso, List<RIntersection> hits, Geometry geo, CMap section) Cabinet()
        {
            var geo = Model.Geometry();
            var els = new List<RE.Element> { Get<RE.Element>(500) };
            // Three rays leave (10, 17) westward and cross the east face x = 6 at y 17, 17.4 and
            // 16.8, all inside 16..19.5. The fourth runs north along x = 4 from y = 10 and meets
            // the south face y = 16.
            var iso = Isovist(10, 17, 0, 17, 10, 17, 0, 18, 10, 17, 0, 16.5, 4, 10, 4, 25);
            var hits = (List<RIntersection>)ObjectVisibility.CalculateVisibilityRays(els, iso, Get<RE.Views.View3D>(900))["Intersections"];
            // The section is cut at 1.6 m, which is the isovist's 5.25 ft, so the rays lie in the
            // cut plane.
            return (els, iso, hits, geo, (CMap)Grid.CreateSection(geo, 1.6)["Section"]);
        }

        static RVisibility General(bool colour = false)
        {
            var c = Cabinet();
            // The same flag is passed for both colouring arguments, so one call either colours
            // everything or nothing.
            return (RVisibility)ObjectVisibility.GeneralVisibility(c.els, c.iso, c.hits, c.geo, c.section, 0, 1, 0, colour, colour)["Visibility"];
        }

        static RVisibility Custom(bool dynamoLines, out List<DS.Line> lines)
        {
            var c = Cabinet();
            var r = ObjectVisibility.GeneralVisibilityCustom(c.els, c.iso, c.hits, c.geo, c.section, 0, dynamoLines);
            lines = (List<DS.Line>)r["DSGLines"];
            return (RVisibility)r["Visibility"];
        }

        static RVisibility Rooms() => (RVisibility)ObjectVisibility.RoomVisibility(Isovist(10, 10, 30, 10, 10, 10, 10, 15, 10, 10, -5, 10), true)["Visibility"];

        /// <summary>
        /// Takes the first line with that hit count. With the cabinet's counts 0, 0, 1, 3 a count
        /// of 0 is ambiguous, so tests only ask for 1 or 3. A missing count gives index -1 and the
        /// indexer throws.
        /// </summary>
        static CLine Line(RVisibility v, int hits) => v.ElementLines[Array.IndexOf(v.LinesHitCounts, hits)];

        [Fact]
        public void CalculateVisibilityRays_CountsAHitOnlyBeforeTheRaysEnd()
        {
            Model.Open();
            var els = new List<RE.Element> { Get<RE.Element>(500) };
            // Ray 1 stops at x = 8, short of the face at x = 6, and ray 2 runs east away from the
            // cabinet, so only ray 0 hits.
            var hits = (List<RIntersection>)ObjectVisibility.CalculateVisibilityRays(els, Isovist(10, 17, 0, 17, 10, 17, 8, 17, 10, 17, 18, 17), Get<RE.Views.View3D>(900))["Intersections"];
            var hit = Assert.Single(hits);
            Assert.Equal(0, hit.RayIndex);
            Assert.True(hit.IntersectionPoint.IsAlmostEqualTo(new XYZ(6, 17, 5.25)));
        }

        [Fact]
        public void GeneralVisibility_GivesHitsToTheClosestSectionLineOfTheElement()
        {
            var v = General();
            Assert.Equal(new[] { 4 }, v.ElementsHitCounts);
            // The four lines are the rectangle's sides: the east side gets the three westward
            // rays, the south side the northward one, and north and west get none.
            Assert.Equal(new[] { 0, 0, 1, 3 }, v.LinesHitCounts.OrderBy(h => h));
            Assert.True(Line(v, 3).Start.X == 6 && Line(v, 3).End.X == 6);
            Assert.True(Line(v, 1).Start.Y == 16 && Line(v, 1).End.Y == 16);
        }

        [Fact]
        public void GeneralVisibility_ColoursTheElementAndItsLinesByHitCounts()
        {
            var v = General(true);
            var ogs = Doc.ActiveView.GetElementOverrides(new ElementId(500));
            // The pattern id is a fixed element of the test model.
            Assert.Equal(910, ogs.SurfaceForegroundPatternId.IntegerValue);
            Func<int, string> colour = hits => ((GraphicsStyle)((ModelLine)Doc.GetElement(new ElementId(
                v.ElementLinesToModelLinesIds[Array.IndexOf(v.LinesHitCounts, hits)]))).LineStyle).GraphicsStyleCategory.LineColor.ToString();
            Assert.Equal("(0, 0, 255)", colour(3));
            Assert.Equal("(102, 255, 0)", colour(1));
            // Only the two sides with hits get model lines; unhit sides keep -1.
            Assert.Equal(2, v.ElementLinesToModelLinesIds.Count(id => id != -1));
        }

        [Fact]
        public void GeneralVisibilityCustom_MakesDynamoLinesInMetresOrModelLines()
        {
            Custom(true, out var lines);
            Assert.Equal(4, lines.Count);
            // The four sides sum to the perimeter 2 × (4 + 3.5) = 15 ft, which is 4.572 m once
            // converted to metres.
            Assert.Equal(15 * 0.3048, lines.Sum(l => l.Length), 6);
            // Lines lie at the 1.6 m section height, in metres like their lengths.
            Assert.All(lines, l => Assert.Equal(1.6, l.StartPoint.Z, 6));
            var v = Custom(false, out lines);
            Assert.Empty(lines);
            Assert.All(v.ElementLinesToModelLinesIds, id => Assert.IsType<ModelLine>(Doc.GetElement(new ElementId(id))));
            // Without Dynamo lines, every side becomes a model line, even the two unhit ones that
            // General leaves at -1.
            Assert.Equal(4, v.ElementLinesToModelLinesIds.Count);
        }

        [Fact]
        public void GeneralVisibility_OfA3DIsovistSkipsHitsOnAnElementThatTheSectionDoesNotCut()
        {
            // A cabinet (0..7 ft, cut at 5.25 ft) and a table (0..2.5 ft, below the cut) seen from (15, 10).
            string furniture =
                "{\"id\":500,\"class\":\"FamilyInstance\",\"category\":\"OST_GenericModel\",\"name\":\"Cabinet\",\"params\":{\"IsObstacle\":0},\"solids\":[{\"loop\":[[2,16],[6,16],[6,19.5],[2,19.5]],\"zmin\":0,\"zmax\":7}]}," +
                "{\"id\":501,\"class\":\"FamilyInstance\",\"category\":\"OST_GenericModel\",\"name\":\"Table\",\"params\":{\"IsObstacle\":0},\"solids\":[{\"loop\":[[8,8],[12,8],[12,12],[8,12]],\"zmin\":0,\"zmax\":2.5}]},";
            var geo = Model.Geometry(Model.Box(20, furniture));
            var els = new List<RE.Element> { Get<RE.Element>(500), Get<RE.Element>(501) };
            // The eye at (15, 10) ft is passed in metres.
            var iso = (RIsovist)SpatialAnalysisDynamo.Isovist.Isovist3D(geo, new List<DS.Point> { DS.Point.ByCoordinates(15 * 0.3048, 10 * 0.3048, 0) }, 1.6, 20, new List<DS.Vector>())["Isovist"];
            var hits = (List<RIntersection>)ObjectVisibility.CalculateVisibilityRays(els, iso, Get<RE.Views.View3D>(900))["Intersections"];
            // Guards the test: the table must be hit, or the checks below would prove nothing.
            Assert.Contains(hits, h => h.ElementIndex == 1);
            var v = (RVisibility)ObjectVisibility.GeneralVisibility(els, iso, hits, geo, (CMap)Grid.CreateSection(geo, 1.6)["Section"])["Visibility"];
            Assert.True(v.ElementsHitCounts[0] > 0);
            // Only the cut cabinet's hits are counted, and all of them go to its section lines, so
            // the table's hits are dropped, not moved.
            Assert.Equal(hits.Count(h => h.ElementIndex == 0), v.ElementsHitCounts[0]);
            Assert.Equal(v.ElementsHitCounts[0], v.LinesHitCounts.Sum());
        }

        [Fact]
        public void RoomVisibility_GivesARayToTheFarthestRoomBoundaryItCrosses()
        {
            Model.Open();
            var v = Rooms();
            Assert.Equal(new[] { 1, 1 }, v.ElementsHitCounts);
            // Ray 0 ends at element 1 and rays 1 and 2 at element 0, yet each element counts once.
            Assert.Equal(new[] { 1, 0, 0 }, v.RayToElementIdPerRay);
            var line = v.ElementLines[v.RayToLineIdPerRay[0]];
            // Ray 0 runs east to x = 30 and is given the boundary at x = 20.25, the farthest one
            // it crosses.
            Assert.True(line.Start.X == 20.25 && line.End.X == 20.25);
            Assert.Equal(2, v.ElementLinesToModelLinesIds.Count(id => id != -1));
        }

        [Fact]
        public void GetReverceRays_ReturnsTheRaysOfALineMadeByEachNode()
        {
            foreach (var v in new[] { General(true), Custom(false, out _) })
            {
                int id = v.ElementLinesToModelLinesIds[Array.IndexOf(v.LinesHitCounts, 3)];
                // Looking up the east side by its model-line id gives back the three westward
                // rays, and HitCount is left at their number.
                Assert.Equal(new[] { 0, 1, 2 }, ObjectVisibility.GetReverceRays(v, id, null));
                Assert.Equal(3, ObjectVisibility.HitCount);
            }
            var rooms = Rooms();
            // For rooms, the line of ray 0 leads back to ray 0 alone.
            Assert.Equal(new[] { 0 }, ObjectVisibility.GetReverceRays(rooms, rooms.ElementLinesToModelLinesIds[rooms.RayToLineIdPerRay[0]], null));
        }

        /// <summary>A column family (2 x 1 ft in its own coordinates) placed at (14, 6) and turned 90°.</summary>
        const string PlacedColumn = "{\"id\":400,\"class\":\"FamilyInstance\",\"category\":\"OST_Columns\",\"name\":\"Column\",\"instance\":true,\"origin\":[14,6,0],\"rotation\":90," +
            "\"solids\":[{\"loop\":[[-1,-0.5],[1,-0.5],[1,0.5],[-1,0.5]],\"zmin\":0,\"zmax\":10}]},";

        [Fact]
        public void ObjectSceneOLD_PutsAPlacedFamilyWhereItStands()
        {
            Model.Open(Model.Box(20, PlacedColumn));
            var vertices = new CObjectVisibilityOLD().CreateObjectScene(new List<RE.Element> { Get<RE.Element>(400) })
                .SelectMany(t => new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) }).ToList();
            // A box gives 12 triangles, two per face, with three vertices each.
            Assert.Equal(12 * 3, vertices.Count);
            // Turning the 2 × 1 ft profile by 90° makes it 1 ft wide in x and 2 ft deep in y about
            // (14, 6), so x 13.5..14.5 and y 5..7, with a 1e-9 tolerance.
            Assert.All(vertices, p => Assert.True(p.X >= 13.5 - 1e-9 && p.X <= 14.5 + 1e-9 && p.Y >= 5 - 1e-9 && p.Y <= 7 + 1e-9, p.ToString()));
        }

        [Fact]
        public void ObjectSceneOLD_TakesTwoFamiliesInARowWithAnEmptySolid()
        {
            // Families whose coarse geometry is an empty solid, as Revit gives for symbolic-only families.
            string empty = "{\"id\":ID,\"class\":\"FamilyInstance\",\"category\":\"OST_GenericModel\",\"instance\":true,\"solids\":[{\"loop\":[],\"zmin\":0,\"zmax\":0}]},";
            Model.Open(Model.Box(20, empty.Replace("ID", "501") + empty.Replace("ID", "502") + PlacedColumn));
            var scene = new CObjectVisibilityOLD().CreateObjectScene(new List<RE.Element> { Get<RE.Element>(501), Get<RE.Element>(502), Get<RE.Element>(400) });
            // The two empty solids add no triangles and do not stop the scene; all 12 come from
            // the column.
            Assert.Equal(12, scene.Count);
        }

        [Fact]
        public void SimpleVisibilityCPU_OLD_CountsHitsAtTheSamePlanPointOnce()
        {
            Model.Open();
            var column = new List<RE.Element> { Get<RE.Element>(400) };
            // From (33, 5) ft, eye 1.6 m: two targets behind the column's east face at (30, 5) at two heights, one at (30, 4.81).
            var targets = new[] { new[] { new Vector3d(25, 5, 3), new Vector3d(25, 5, 8), new Vector3d(25, 4.5, 5) } };
            var vis = new CObjectVisibilityOLD();
            vis.CalculateSimpleVisibilityCPU(null, column, new List<DS.Point> { DS.Point.ByCoordinates(33 * 0.3048, 5 * 0.3048, 0) }, Get<RE.Views.View3D>(900), targets, 0, 1, 1.6);
            // The two targets at one plan point count as a single hit; the third adds the second.
            Assert.Equal(new[] { 2 }, vis.RayHitsPerObject);
            // Points are stored in metres, and dividing by 0.3048 gives the east face at x = 30 ft
            // for both.
            Assert.Equal(new[] { 30.0, 30.0 }, vis.Points[0].Select(p => Math.Round(p.X / 0.3048, 6)));
        }

        [Fact]
        public void MoveCameraAlongPath_SetsTheCameraInFeetFromAPointInMetres()
        {
            Model.Open();
            var view = Get<RE.Views.PerspectiveView>(901);
            SpatialAnalysisDynamo.General.MoveCameraAlongPath(view, DS.Point.ByCoordinates(3.048, 1.524, 1.6), DS.Vector.ByCoordinates(0, 1, 0));
            var v3d = (View3D)view.InternalElement;
            // 3.048 m and 1.524 m convert to 10 and 5 ft, and the eye height 1.6 m to about 5.249
            // ft.
            Assert.True(v3d.GetOrientation().EyePosition.IsAlmostEqualTo(new XYZ(10, 5, 1.6 / 0.3048)));
            Assert.True(v3d.GetOrientation().ForwardDirection.IsAlmostEqualTo(XYZ.BasisY));
            // The far clip is turned off when the camera moves.
            Assert.Equal(0, v3d.LookupParameter("Far Clip Active").AsInteger());
        }

        [Fact]
        public void App_StartsUpAndShutsDownFromTheHost()
        {
            var app = new SpatialAnalysisDynamo.Helpers.App();
            var host = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, app.OnStartup(host));
            // Startup stores the app in the static Instance.
            Assert.Same(app, SpatialAnalysisDynamo.Helpers.App.Instance);
            Assert.Equal(Result.Succeeded, app.OnShutdown(host));
        }

        [Fact]
        public void App_ShowFormTwiceBeforeASave_HooksTheSaveOnce()
        {
            var doc = Model.Open();
            SpatialAnalysisDynamo.Helpers.App.ShowForm(DocumentManager.Instance.CurrentUIApplication);
            SpatialAnalysisDynamo.Helpers.App.ShowForm(DocumentManager.Instance.CurrentUIApplication);
            // Reads the private delegate field behind Document's DocumentSaving event by
            // reflection to count its subscribers.
            var saving = (Delegate)typeof(Document).GetField("DocumentSaving", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(doc);
            // One subscriber means the second ShowForm did not hook the save again.
            Assert.Single(saving.GetInvocationList());
        }
    }
}
