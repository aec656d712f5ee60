/*
 * Checks how Model.Geometry sorts a model's elements into analysis faces, obstacles and elements
 * it leaves out, and the OBJ scene it writes, then checks the Grid nodes built on that geometry.
 * Those nodes place vantage points by floors or by rooms, cut section lines at a given height and
 * return results in metres. Test models are either the default model or Model.Box with extra
 * elements written as JSON in feet, each with a class, a category, optional params and solids
 * given as a 2D loop extruded from zmin to zmax. Inside converts points back to feet so they can
 * be compared with bounds taken from those JSON coordinates. Further cases cover obstacle
 * filtering, placed and rotated family instances and stairs runs grouped under multistory stairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using SpatialAnalysisDynamo;
using Xunit;
using DS = Autodesk.DesignScript.Geometry;

namespace Tests
{
    public class GridTests
    {
        const double Ft = 0.3048;

        static List<DS.Point> Points(Dictionary<string, object> r) => (List<DS.Point>)r["VantagePoints"];
        static CMap Section(Dictionary<string, object> r) => (CMap)r["Section"];
        /// <summary>
        /// Bounds are strict and in feet.
        /// </summary>
        static bool Inside(DS.Point p, double x0, double y0, double x1, double y1)
            => p.X / Ft > x0 && p.X / Ft < x1 && p.Y / Ft > y0 && p.Y / Ft < y1;

        [Fact]
        public void PrepareGeometrySortsFacesAndWritesTheScene()
        {
            var g = Model.Geometry();
            // Analysis faces come only from element 100, and obstacle faces only from 201 to 205
            // and 400.
            Assert.Equal(new[] { 100 }, g.FaceIdsAnalysis.Select(f => g.FaceToElements[f].IntegerValue).Distinct());
            Assert.Equal(new[] { 201, 202, 203, 204, 205, 400 }, g.FaceIdsObstacle.Select(f => g.FaceToElements[f].IntegerValue).Distinct().OrderBy(i => i));
            Assert.DoesNotContain(300, g.ElementIds.Keys);
            Assert.DoesNotContain(500, g.ElementIds.Keys);
            var lines = File.ReadAllLines(g.SceneObjPath);
            // The scene lists three vertex lines per triangle before any face line, so triangles
            // share no vertices.
            Assert.Equal(3 * g.TrianglesCount, lines.TakeWhile(l => l.StartsWith("v ")).Count());
            // The first face refers to the first three vertices, numbered from 1.
            Assert.Equal("f 1 2 3", lines[3 * g.TrianglesCount]);
            // One face entry per triangle.
            Assert.Equal(g.TrianglesCount, g.TrianglesToFaces.Count);
        }

        [Fact]
        public void ByFloorsPlacesPointsInBothRoomsAndTheOpeningButNotInWallsOrTheColumn()
        {
            var r = Grid.CreateVantagePointsAndSectionByFloors(Model.Geometry(), 0.3, 1.6);
            var pts = Points(r);
            // Points fall in both rooms, either side of the inner wall at 19.75 to 20.25 ft, and
            // in the door opening.
            Assert.Contains(pts, p => Inside(p, 0.5, 0.5, 19.75, 19.5));
            Assert.Contains(pts, p => Inside(p, 20.25, 0.5, 39.5, 19.5));
            Assert.Contains(pts, p => Inside(p, 19.5, 8, 20.5, 12));
            // None fall in the column's area or in the wall's parts below and above the opening.
            Assert.DoesNotContain(pts, p => Inside(p, 28, 4, 30, 6) || Inside(p, 19.75, 0.5, 20.25, 8) || Inside(p, 19.75, 12, 20.25, 19.5));
            Assert.All(pts, p => Assert.True(Inside(p, 0.5, 0.5, 39.5, 19.5)));
            // Neighbouring points are one cell apart.
            Assert.Equal(0.3, pts[1].X - pts[0].X, 2);
        }

        [Fact]
        public void SectionLinesLieAtTheCutHeightOnly()
        {
            // A low wall (3 ft) is below the 1.6 m cut and gives no line.
            string low = "{\"id\":77,\"class\":\"Wall\",\"category\":\"OST_Walls\",\"solids\":[{\"loop\":[[5,5],[6,5],[6,6],[5,6]],\"zmin\":0,\"zmax\":3}]},";
            // The 3 ft high wall, element 77, is added to the 10 ft box, and the section is cut at
            // 1.6 m.
            var s = Section(Grid.CreateSection(Model.Geometry(Model.Box(10, low)), 1.6));
            Assert.Equal(16, s.SectionLines.Count);
            // Both ends of each line lie at 1.6 / Ft = 5.249 ft, within 0.01 ft.
            Assert.All(s.SectionLines, l => Assert.True(Math.Abs(l.s.z - 1.6 / Ft) < 0.01 && Math.Abs(l.e.z - 1.6 / Ft) < 0.01));
            Assert.DoesNotContain(77, s.SectionLinesToElementIds);
        }

        [Fact]
        public void CreateSectionGivesTheSameLinesAsTheFloorGridWithoutPoints()
        {
            var g = Model.Geometry();
            var byFloors = Section(Grid.CreateVantagePointsAndSectionByFloors(g, 0.3, 1.6));
            var r = Grid.CreateSection(g, 1.6);
            // CreateSection returns the section alone, with no points and no "VantagePoints"
            // entry.
            Assert.False(r.ContainsKey("VantagePoints"));
            Assert.Equal(byFloors.SectionLines, Section(r).SectionLines);
            Assert.Empty(Section(r).GlobalPoints);
        }

        [Fact]
        public void ByRoomsFillsEachRoomFromItsBoundaryAndWritesABitmap()
        {
            // Deletes the bitmaps first so that the check at the end only sees files written by
            // this run.
            foreach (var id in new[] { 600, 601 }) File.Delete(Path.Combine(Path.GetTempPath(), id + ".bmp"));
            var pts = Points(Grid.CreateVantagePointsAndSectionByRooms(Model.Geometry(), 0.3, 1.6));
            int room1 = pts.Count(p => Inside(p, 0.5, 0.5, 19.75, 19.5)), room2 = pts.Count(p => Inside(p, 20.25, 0.5, 39.5, 19.5));
            // Each room gets more than 300 points, and every point lies in one of the two rooms.
            Assert.True(room1 > 300 && room2 > 300);
            Assert.Equal(pts.Count, room1 + room2);
            Assert.DoesNotContain(pts, p => Inside(p, 28, 4, 30, 6));
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "600.bmp")) && File.Exists(Path.Combine(Path.GetTempPath(), "601.bmp")));
        }

        [Fact]
        public void ByRoomsLeavesOutAnUnplacedAndANotEnclosedRoom()
        {
            // The default model's JSON is read from the test output folder so that a room can be
            // added to it.
            string json = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json"));
            int placed = Points(Grid.CreateVantagePointsAndSectionByRooms(Model.Geometry(json), 0.3, 1.6)).Count;
            // Inserts a room with no location at the start of the element list; the point count
            // must stay the same.
            json = json.Replace("\"elements\": [", "\"elements\": [ { \"id\": 602, \"class\": \"Room\", \"name\": \"Room 3\", \"levelId\": 10 },");
            Assert.Equal(placed, Points(Grid.CreateVantagePointsAndSectionByRooms(Model.Geometry(json), 0.3, 1.6)).Count);
            // Placed, but with no boundary.
            Assert.Equal(placed, Points(Grid.CreateVantagePointsAndSectionByRooms(Model.Geometry(json.Replace("\"Room 3\",", "\"Room 3\", \"location\": [5, 5, 0],")), 0.3, 1.6)).Count);
        }

        [Fact]
        public void GetSectionLinesGivesMetres()
        {
            var s = Section(Grid.CreateSection(Model.Geometry(), 1.6));
            var lines = Grid.GetSectionLines(s);
            Assert.Equal(s.SectionLines.Count, lines.Count);
            // A section line's x in feet times Ft gives the metres line's x, to 4 decimals.
            Assert.Equal(s.SectionLines[0].e.x * Ft, lines[0].EndPoint.X, 4);
            // Points are at the cut height of 1.6 m.
            Assert.Equal(1.6, lines[0].StartPoint.Z, 3);
        }

        [Fact]
        public void DuplicatePointsOfOverlappingFloorsAreDropped()
        {
            // An 11 ft square floor from -1 to 0 ft is added; it covers the box's floor.
            string second = "{\"class\":\"Floor\",\"category\":\"OST_Floors\",\"typeId\":20,\"solids\":[{\"loop\":[[0,0],[11,0],[11,11],[0,11]],\"zmin\":-1,\"zmax\":0}]},";
            int one = Points(Grid.CreateVantagePointsAndSectionByFloors(Model.Geometry(Model.Box(10)), 0.3, 1.6)).Count;
            var pts = Points(Grid.CreateVantagePointsAndSectionByFloors(Model.Geometry(Model.Box(10, second)), 0.3, 1.6));
            Assert.Equal(one, pts.Count);
            // After rounding to 1 mm, no two points share the same x and y.
            Assert.Equal(pts.Count, pts.Select(p => (Math.Round(p.X, 3), Math.Round(p.Y, 3))).Distinct().Count());
        }

        [Fact]
        public void VantagePointLimitThrows()
        {
            // A limit of 50 points is below what the 10 ft box yields at 0.3 m, so the node throws
            // and names the limit.
            var ex = Assert.Throws<Exception>(() => Grid.CreateVantagePointsAndSectionByFloors(Model.Geometry(Model.Box(10)), 0.3, 1.6, 50));
            Assert.Contains("VantagePointsLimit", ex.Message);
        }

        [Fact]
        public void ObstacleTagAndElementsOutFilterElements()
        {
            // Element 78 carries a parameter "Block" set to 0.
            string box = "{\"id\":78,\"class\":\"FamilyInstance\",\"category\":\"OST_GenericModel\",\"params\":{\"Block\":0},\"solids\":[{\"loop\":[[5,5],[6,5],[6,6],[5,6]],\"zmin\":0,\"zmax\":8}]},";
            string json = Model.Box(10, box);
            Assert.Contains(78, Model.Geometry(json).ElementIds.Keys);
            // Naming "Block" as the parameter to check leaves element 78 out, while the default
            // call keeps it.
            Assert.DoesNotContain(78, Model.Geometry(json, "Block").ElementIds.Keys);
            var doc = Model.Open(json);
            var wall = new Revit.Elements.Element(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).First());
            // The wall is passed in the last list, the elements to leave out.
            var g = General.getGeometry(new List<Revit.Elements.Element>(), "t", "IsObstacle", 0, new List<Revit.Elements.Element> { wall });
            Assert.DoesNotContain(wall.Id, g.ElementIds.Keys);
            // Three wall entries remain in the category map after that wall is left out.
            Assert.Equal(3, g.ElementsToCategory.Count(e => e.Value == BuiltInCategory.OST_Walls));
        }

        [Fact]
        public void RunsOfEveryMultistoryStairsAreLeftToTheirGroup()
        {
            // Two multistory stairs, 81 (stairs 61, 62) and 82 (stairs 63); runs 71..73, one per stairs.
            string json = "{\"id\":50,\"class\":\"FamilySymbol\",\"category\":\"OST_StairsRuns\"},";
            // Each stairs gets one run made of two solids: a lower half 0.5 ft high and an upper
            // half 1 ft high.
            for (int i = 1; i <= 3; i++)
                json += $"{{\"id\":{60 + i},\"class\":\"Stairs\",\"category\":\"OST_Stairs\",\"typeId\":50,\"instance\":true,\"solids\":[{{\"loop\":[[{2 * i},1],[{2 * i + 1},1],[{2 * i + 1},3],[{2 * i},3]],\"zmin\":0,\"zmax\":0.5}}]}}," +
                    $"{{\"id\":{70 + i},\"class\":\"StairsRun\",\"category\":\"OST_StairsRuns\",\"stairs\":{60 + i},\"solids\":[{{\"loop\":[[{2 * i},1],[{2 * i + 1},1],[{2 * i + 1},2],[{2 * i},2]],\"zmin\":0,\"zmax\":0.5}},{{\"loop\":[[{2 * i},2],[{2 * i + 1},2],[{2 * i + 1},3],[{2 * i},3]],\"zmin\":0,\"zmax\":1}}]}},";
            // Multistory stairs 81 groups stairs 61 and 62, and 82 groups stairs 63.
            json += "{\"id\":81,\"class\":\"MultistoryStairs\",\"category\":\"OST_MultistoryStairs\",\"stairs\":[61,62]},{\"id\":82,\"class\":\"MultistoryStairs\",\"category\":\"OST_MultistoryStairs\",\"stairs\":[63]},";
            var g = Model.Geometry(Model.Box(10, json));
            Assert.Contains(81, g.ElementIds.Keys);
            Assert.Contains(82, g.ElementIds.Keys);
            // No face is assigned to runs 71 to 73.
            Assert.DoesNotContain(g.FaceToElements.Values, id => id.IntegerValue > 70 && id.IntegerValue < 74);
        }

        [Fact]
        public void PlacedAndRotatedFamilyInstancesGiveTheirFacesWhereTheyStand()
        {
            // Each solid is 2 x 1 ft in its family's coordinates; turned 90 (180) degrees and moved.
            Func<int, string, string, string, double, string> placed = (id, cls, cat, origin, rot) =>
                $"{{\"id\":{id},\"class\":\"{cls}\",\"category\":\"{cat}\",\"typeId\":20,\"instance\":true,\"origin\":[{origin},0],\"rotation\":{rot},\"solids\":[{{\"loop\":[[0,0],[2,0],[2,1],[0,1]],\"zmin\":0,\"zmax\":1}}]}},";
            var g = Model.Geometry(Model.Box(10, placed(81, "FamilyInstance", "OST_Mass", "3,3", 90) + placed(82, "FamilyInstance", "OST_GenericModel", "8,3", 90)
                + placed(83, "FamilyInstance", "OST_Ramps", "5,8", 180) + placed(84, "Floor", "OST_Floors", "10,1", 90)));
            // Expected x and y bounds: 81, turned 90 degrees about (3, 3), maps x 0 to 2 onto y 3
            // to 5 and y 0 to 1 onto x 2 to 3; 83, turned 180 degrees about (5, 8), covers x 3 to
            // 5 and y 7 to 8.
            var expected = new Dictionary<int, double[]> { { 81, new double[] { 2, 3, 3, 5 } }, { 82, new double[] { 7, 8, 3, 5 } }, { 83, new double[] { 3, 5, 7, 8 } }, { 84, new double[] { 9, 10, 1, 3 } } };
            foreach (var e in expected)
            {
                // Triangulates every face of the element and collects all of its triangle
                // vertices.
                var v = g.FaceToElements.Where(f => f.Value.IntegerValue == e.Key).Select(f => g.Faces[f.Key].Triangulate())
                    .SelectMany(m => Enumerable.Range(0, m.NumTriangles).SelectMany(i => new[] { 0, 1, 2 }.Select(k => m.get_Triangle(i).get_Vertex(k)))).ToList();
                Assert.NotEmpty(v);
                // Bounds are rounded to 6 decimals before comparing.
                Assert.Equal(e.Value, new[] { v.Min(p => p.X), v.Max(p => p.X), v.Min(p => p.Y), v.Max(p => p.Y) }.Select(x => Math.Round(x, 6)));
            }
        }
    }
}
