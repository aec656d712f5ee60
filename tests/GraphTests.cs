/*
 * Checks the graph nodes of SpatialRelations and the FloydWarshallPathFinder on three kinds of
 * input: the default model with its inner wall and door opening, a 10 ft box, and hand-made 5-node
 * matrices. Graph matrices are flat n by n arrays, read at row times n plus column, where At turns
 * a point's coordinates into its index in the point list. Points and paths are in metres while the
 * model and the distances stored in the matrices are in feet, so expected values are converted
 * with Ft. Paths are checked for their ends, for continuity and for where they cross the inner
 * wall. The assembly attribute turns off parallel test runs because each test resets the shared
 * DocumentManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using RevitServices.Persistence;
using SpatialAnalysisDynamo;
using Xunit;
using DS = Autodesk.DesignScript.Geometry;

// The nodes read the open model through DocumentManager, which each test sets: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class GraphTests
    {
        /// <summary>
        /// Metres per foot; for example, the inner wall's middle at 20 ft lies at 20 * Ft = 6.096
        /// m.
        /// </summary>
        const double Ft = 0.3048;
        static readonly List<Revit.Elements.Element> None = new List<Revit.Elements.Element>();

        static Revit.Elements.Views.View3D View() =>
            new Revit.Elements.Views.View3D((View3D)DocumentManager.Instance.CurrentDBDocument.GetElement(new ElementId(900)));
        /// <summary>
        /// Builds a visibility graph at 1.6 m eye height; without useLinkSize the linkSize of 0.6
        /// is passed but no limit is applied.
        /// </summary>
        static VisibilityGraphSimple Vis(Geometry geo, List<DS.Point> pts, bool useLinkSize = false, double linkSize = 0.6) =>
            (VisibilityGraphSimple)SpatialRelations.BuildVisibilityGraphSimple(geo, pts, None, View(), 1.6, useLinkSize, linkSize)["VisibilityGraph"];
        /// <summary>
        /// Builds an accessibility graph whose links may be at most linkSize metres long, 1.5 by
        /// default.
        /// </summary>
        static AccessibilityGraphSimple Acc(Geometry geo, List<DS.Point> pts, double linkSize = 1.5) =>
            (AccessibilityGraphSimple)SpatialRelations.BuildAccessibilityGraphSimple(geo, pts, None, View(), 1.6, linkSize)["AccessibilityGraph"];
        static List<DS.Point> Grid1m(Geometry geo) => (List<DS.Point>)Grid.CreateVantagePointsAndSectionByFloors(geo, 1, 1.6)["VantagePoints"];
        /// <summary>
        /// Three points 1 m apart on y = 1.5 m, at x 0.5, 1.5 and 2.5.
        /// </summary>
        static List<DS.Point> Line3() => new[] { 0.5, 1.5, 2.5 }.Select(x => DS.Point.ByCoordinates(x, 1.5, 0)).ToList();
        static DS.Point P(double x, double y) => DS.Point.ByCoordinates(x, y, 0);
        /// <summary>
        /// Returns the first point within 1e-6 in x and y, or -1 if none matches.
        /// </summary>
        static int At(List<DS.Point> pts, double x, double y) => pts.FindIndex(p => Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6);
        static bool Linked(float[] adj, List<DS.Point> pts, double x0, double y0, double x1, double y1)
        {
            // The first point gives the row and the second the column.
            float a = adj[At(pts, x0, y0) * pts.Count + At(pts, x1, y1)];
            return !float.IsInfinity(a) && a != float.MaxValue;
        }
        static double[] Column(Dictionary<string, object> r, int k) => ((double[][])r["Properties"]).Select(v => v[k]).ToArray();

        /// <summary>The path runs from (x0, y0) to (x1, y1) m, unbroken, and crosses the inner wall
        /// (x 19.75..20.25 ft) only in the door opening (y 8..12 ft).</summary>
        static void ThroughTheDoor(List<DS.Line> path, double x0, double y0, double x1, double y1)
        {
            Assert.NotNull(path);
            // Compares the path's first start and last end with the expected coordinates, each
            // within 1e-6.
            Assert.Equal(new[] { x0, y0, x1, y1 }, new[] { path[0].StartPoint.X, path[0].StartPoint.Y, path.Last().EndPoint.X, path.Last().EndPoint.Y }, new Near(1e-6));
            // Each segment must begin where the one before it ends.
            for (int i = 1; i < path.Count; i++) Assert.True(path[i].StartPoint.DistanceTo(path[i - 1].EndPoint) < 1e-9);
            // Exactly one segment may cross x = 20 ft going towards larger x; a second crossing or
            // none fails Single.
            var l = path.Single(s => s.StartPoint.X / Ft < 20 && s.EndPoint.X / Ft > 20);
            // Fraction along that segment where x equals 20 ft: from x 5 m to 7 m, t = (6.096 - 5)
            // / 2 = 0.548.
            double t = (20 * Ft - l.StartPoint.X) / (l.EndPoint.X - l.StartPoint.X);
            // The crossing's y, converted to feet, must lie in the opening.
            Assert.InRange((l.StartPoint.Y + t * (l.EndPoint.Y - l.StartPoint.Y)) / Ft, 8, 12);
        }

        /// <summary>
        /// Equality within a fixed tolerance, used by Assert.Equal to compare sequences element by
        /// element.
        /// </summary>
        class Near : IEqualityComparer<double>
        {
            readonly double tol;
            public Near(double tol) { this.tol = tol; }
            public bool Equals(double a, double b) => Math.Abs(a - b) <= tol;
            /// <summary>
            /// A constant hash puts every value in the same bucket, so Equals alone decides;
            /// tolerance equality is not transitive.
            /// </summary>
            public int GetHashCode(double a) => 0;
        }

        [Fact]
        public void BuildVisibilityGraphSimpleLinksPointsInSightThroughTheDoorButNotThroughTheWall()
        {
            var geo = Model.Geometry();
            var pts = Grid1m(geo);
            var vg = Vis(geo, pts);
            // One cell for each ordered pair of points.
            Assert.Equal(pts.Count * pts.Count, vg.GlobalVisibilityDistMatrix.Length);
            // (2, 1) sees (7, 3) through the door, but the wall stands between (2, 1) and (10, 1).
            Assert.True(Linked(vg.GlobalVisibilityAdjMatrix, pts, 2, 1, 7, 3));
            Assert.False(Linked(vg.GlobalVisibilityAdjMatrix, pts, 2, 1, 10, 1));
            // Although the pair has no direct link, its turn count is between 2 and 3.
            Assert.InRange(vg.GlobalVisibilityTurnMatrix[At(pts, 2, 1) * pts.Count + At(pts, 10, 1)], 2, 3);
        }

        [Fact]
        public void APairInsideTheDoorOpeningIsLinkedThoughTheWallGoesOnBeyondIt()
        {
            // The segment runs along the opening (y 8..12 ft) towards the wall's upper part.
            var geo = Model.Geometry();
            // Both points lie on the wall's centre line at y 9 and 11 ft, inside the 8 to 12 ft
            // opening.
            var pts = new List<DS.Point> { P(20 * Ft, 9 * Ft), P(20 * Ft, 11 * Ft) };
            Assert.True(Linked(Vis(geo, pts).GlobalVisibilityAdjMatrix, pts, 20 * Ft, 9 * Ft, 20 * Ft, 11 * Ft));
        }

        [Fact]
        public void GetVisibilityPathSimpleTurnsThroughTheDoor()
        {
            var geo = Model.Geometry();
            var path = SpatialRelations.GetVisibilityPathSimple(Vis(geo, Grid1m(geo)), P(2, 1), P(10, 1));
            // The route through the door takes two or three straight segments.
            Assert.InRange(path.Count, 2, 3);
            // Every segment starts at eye height.
            Assert.All(path, l => Assert.Equal(1.6, l.StartPoint.Z, 9));
            ThroughTheDoor(path, 2, 1, 10, 1);
        }

        [Fact]
        public void CalculateVisibilityPropertiesSimpleOnALineOfPointsWithAndWithoutLinkSize()
        {
            var geo = Model.Geometry(Model.Box(10));
            // The properties are computed relative to the point (0.5, 1.5).
            var all = SpatialRelations.CalculateVisibilityPropertiesSimple(Vis(geo, Line3()), P(0.5, 1.5));
            // Each of the first three rows of property names has three names.
            Assert.Equal(new[] { 3, 3, 3 }, ((List<List<string>>)all["PropertiesNames"]).Take(3).Select(r => r.Count));
            // Column 0 is each point's summed distance to the others, in feet: the ends get 1 + 2
            // = 3 m and the middle 1 + 1 = 2 m.
            Assert.Equal(new[] { 3 / Ft, 2 / Ft, 3 / Ft }, Column(all, 0), new Near(1e-4));
            // Without a link size, each point sees all three points, itself included.
            Assert.Equal(new double[] { 3, 3, 3 }, Column(all, 1));
            // Column 2 is 0 at the given point and 1 at the two others, both seen directly from
            // it.
            Assert.Equal(new double[] { 0, 1, 1 }, Column(all, 2));
            // With UseLinkSize the ends no longer see each other directly.
            var near = SpatialRelations.CalculateVisibilityPropertiesSimple(Vis(geo, Line3(), true, 1.2), P(0.5, 1.5));
            // With a 1.2 m link size the ends, 2 m apart, are not linked: each sees two points and
            // the middle sees three.
            Assert.Equal(new double[] { 2, 3, 2 }, Column(near, 1));
            // The far end is now two steps away, through the middle point.
            Assert.Equal(new double[] { 0, 1, 2 }, Column(near, 2));
        }

        [Fact]
        public void BuildAccessibilityGraphSimpleLinksNeighboursWithinTheLinkSizeThroughTheDoorOnly()
        {
            var geo = Model.Geometry();
            var pts = Grid1m(geo);
            // A 2.1 m link size admits straight neighbours 2 m apart but not diagonals of sqrt(5),
            // about 2.24 m.
            var adj = Acc(geo, pts, 2.1).GlobalAccessAdjMatrix;
            // At y = 3 m (9.84 ft, inside the opening) the pair across the wall is linked; at y =
            // 2 m (6.56 ft) the wall blocks it.
            Assert.True(Linked(adj, pts, 5, 3, 7, 3));
            Assert.False(Linked(adj, pts, 5, 2, 7, 2));
            // (2, 1) to (4, 1) is 2 m and linked; (2, 1) to (4, 2) is 2.24 m, beyond the link
            // size.
            Assert.True(Linked(adj, pts, 2, 1, 4, 1));
            Assert.False(Linked(adj, pts, 2, 1, 4, 2));
            // The stored weight is the distance in feet: 2 m / 0.3048 = 6.5617 ft, checked to 4
            // decimals.
            Assert.Equal(2 / Ft, adj[At(pts, 2, 1) * pts.Count + At(pts, 4, 1)], 4);
        }

        [Fact]
        public void GetAccessibilityPathSimpleWalksThroughTheDoorInShortLinks()
        {
            var geo = Model.Geometry();
            var path = SpatialRelations.GetAccessibilityPathSimple(Acc(geo, Grid1m(geo)), P(2, 1), P(10, 1));
            // With a 1 m grid and a 1.5 m link size, every step is either 1 m or a 1.414 m
            // diagonal.
            Assert.All(path, l => Assert.InRange(l.Length, 0.99, 1.5));
            ThroughTheDoor(path, 2, 1, 10, 1);
        }

        [Fact]
        public void CalculateAccessibilityPropertiesSimpleOnALineOfPoints()
        {
            var geo = Model.Geometry(Model.Box(10));
            // A 1.2 m link size links only neighbours 1 m apart, so the ends connect through the
            // middle.
            var r = SpatialRelations.CalculateAccessibilityPropertiesSimple(Acc(geo, Line3(), 1.2), P(0.5, 1.5));
            Assert.Equal(new[] { 3, 3, 3 }, ((List<List<string>>)r["PropertiesNames"]).Take(3).Select(s => s.Count));
            // Column 0 sums distances along the links: 1 + 2 = 3 m for each end and 1 + 1 = 2 m
            // for the middle.
            Assert.Equal(new[] { 3 / Ft, 2 / Ft, 3 / Ft }, Column(r, 0), new Near(1e-4));
            Assert.Equal(new double[] { 5, 7, 5 }, Column(r, 1));
            // Column 2 counts steps from (0.5, 1.5): 0, 1 and 2, within 1e-5.
            Assert.Equal(new double[] { 0, 1, 2 }, Column(r, 2), new Near(1e-5));
        }

        /// <summary>The graphs that BuildAccessibilityGraph and BuildVisibilityGraph make on the
        /// floor grid (0.3 m cells) of a 10 ft box, and the field of BuildShortestPathsField
        /// towards To.</summary>
        static AccessibilityGraph Field(DS.Point to, out List<DS.Vector> vectors, out VisibilityGraph vg)
        {
            var geo = Model.Geometry(Model.Box(10));
            // Only the section of a 0.3 m floor grid is used; the graphs take their points from
            // it.
            var section = (CMap)Grid.CreateVantagePointsAndSectionByFloors(geo, 0.3, 1.6)["Section"];
            // Every element of Geometry is given to both graphs.
            var ids = geo.ElementIds.Select(s => new ElementId(s.Key)).ToList();
            var ag = new AccessibilityGraph(geo, section, ids, View().InternalElement as View3D, 0, false);
            // Both graphs are computed before BuildShortestPathsField reads the accessibility
            // graph.
            ag.CalculateCPU();
            vg = new VisibilityGraph(geo, section, ids, View().InternalElement as View3D, 1.6, 0.6);
            vg.CalculateCPU();
            // The field's vectors, used afterwards to step from a start point towards `to`.
            vectors = (List<DS.Vector>)SpatialRelations.BuildShortestPathsField(geo, section, ag, to)["vectors"];
            return ag;
        }

        [Fact]
        public void FieldPathWalksFromTheStartToTheEndPoint()
        {
            DS.Point from = P(0.6, 0.6), to = P(2.4, 2.1);
            // The path is followed from `from` along the field's vectors.
            var path = Field(to, out var vectors, out _).FindShortAccessibilityPath(from, to, vectors);
            // It stops where it reaches the end point, with no lines of length 0 after it.
            Assert.All(path, l => Assert.InRange(l.Length, 0.19, 0.21));
            // The last segment must end within 0.15 m of the destination.
            Assert.True(path.Last().EndPoint.DistanceTo(to) < 0.15);
        }

        [Fact]
        public void GetFieldPathFromEyeHeightStepsTowardsTheDestination()
        {
            DS.Point to = P(2.4, 2.1);
            var ag = Field(to, out var vectors, out var vg);
            // The start is raised to 1.6 m, and only the first of the returned paths is checked.
            var path = ((List<List<DS.Point>>)SpatialRelations.GetFieldPath(vectors, ag, vg, new List<DS.Point> { DS.Point.ByCoordinates(0.6, 0.6, 1.6) }, to)["path"])[0];
            // At least one point of the path must come within 0.3 m of the destination in plan.
            Assert.Contains(path, p => Math.Sqrt(Math.Pow(p.X - to.X, 2) + Math.Pow(p.Y - to.Y, 2)) < 0.3);
        }

        [Fact]
        public void UnreachablePairsGiveNoPath()
        {
            // A wall from x 5 to 5.5 ft and y 0 to 11 ft runs across the whole 10 ft box and
            // splits it in two.
            string wall = "{\"class\":\"Wall\",\"category\":\"OST_Walls\",\"solids\":[{\"loop\":[[5,0],[5.5,0],[5.5,11],[5,11]],\"zmin\":0,\"zmax\":10}]},";
            var geo = Model.Geometry(Model.Box(10, wall));
            // The points lie at 3.28 ft and 8.2 ft, one on each side of that wall.
            var pts = new List<DS.Point> { P(1, 1.5), P(2.5, 1.5) };
            // With no route between them, both path functions return null.
            Assert.Null(SpatialRelations.GetVisibilityPathSimple(Vis(geo, pts), pts[0], pts[1]));
            Assert.Null(SpatialRelations.GetAccessibilityPathSimple(Acc(geo, pts, 2), pts[0], pts[1]));
        }

        [Fact]
        public void APlacedFamilyInstanceGivenAsAnElementBlocksTheSightWhereItStands()
        {
            // Not an obstacle of Geometry (IsObstacle 0), so the graphs triangulate it themselves: a
            // 10 x 0.5 ft slab in its family's coordinates, turned 90 degrees and moved to x 5.5..6 ft.
            string slab = "{\"id\":85,\"class\":\"FamilyInstance\",\"category\":\"OST_GenericModel\",\"params\":{\"IsObstacle\":0},\"instance\":true,\"origin\":[6,0.5,0],\"rotation\":90,\"solids\":[{\"loop\":[[0,0],[10,0],[10,0.5],[0,0.5]],\"zmin\":0,\"zmax\":10}]},";
            var geo = Model.Geometry(Model.Box(10, slab));
            // Geometry leaves element 85 out, so only the list passed below brings it into the
            // graphs.
            Assert.DoesNotContain(85, geo.ElementIds.Keys);
            var doc = DocumentManager.Instance.CurrentDBDocument;
            var elements = new List<Revit.Elements.Element> { new Revit.Elements.Element(doc.GetElement(new ElementId(85))) };
            // At 3.28 ft and 8.2 ft the points lie on either side of the slab at 5.5 to 6 ft.
            var pts = new List<DS.Point> { P(1, 1.5), P(2.5, 1.5) };
            var vg = (VisibilityGraphSimple)SpatialRelations.BuildVisibilityGraphSimple(geo, pts, elements, View())["VisibilityGraph"];
            Assert.False(Linked(vg.GlobalVisibilityAdjMatrix, pts, 1, 1.5, 2.5, 1.5));
            // The same for VisibilityGraph on the section's grid: no link crosses the slab.
            var section = (CMap)Grid.CreateVantagePointsAndSectionByFloors(geo, 1, 1.6)["Section"];
            // Adds 85 to Geometry's element ids.
            var ids = geo.ElementIds.Keys.Concat(new[] { 85 }).Select(i => new ElementId(i)).ToList();
            var full = new VisibilityGraph(geo, section, ids, (View3D)doc.GetElement(new ElementId(900)));
            full.CalculateCPU(false, 100);
            var grid = section.GlobalPoints;
            // The grid must have points on both sides of the slab, or the loop below would check
            // nothing.
            Assert.Contains(grid, p => p.X / Ft < 5.5);
            Assert.Contains(grid, p => p.X / Ft > 6);
            // Any pair whose points lie on opposite sides of x = 5.5 ft must have an infinite
            // adjacency value.
            for (int i = 0; i < grid.Count; i++)
                for (int j = 0; j < grid.Count; j++)
                    if ((grid[i].X / Ft < 5.5) != (grid[j].X / Ft < 5.5))
                        Assert.True(float.IsInfinity(full.GlobalVisibilityAdjMatrix[i * grid.Count + j]));
        }

        /// <summary>Edges 0-1-2-3 (1 each) and 0-4-3 (1.5 each): two paths of length 3 from 0 to 3.</summary>
        static void HandMade(out float[] adj, out float[] dist, out float[] turns, out int[] next)
        {
            const int n = 5;
            // Adjacency starts as infinite, distances and turns as MaxValue, so any pair not
            // listed below is unlinked.
            adj = Enumerable.Repeat(float.PositiveInfinity, n * n).ToArray();
            dist = Enumerable.Repeat(float.MaxValue, n * n).ToArray();
            turns = Enumerable.Repeat(float.MaxValue, n * n).ToArray();
            // Each cell in row i starts as i.
            next = Enumerable.Range(0, n * n).Select(k => k / n).ToArray();
            // Each tuple is (from, to, length): first the zero-length diagonal, then the five
            // edges.
            foreach (var e in new[] { (0, 0, 0f), (1, 1, 0f), (2, 2, 0f), (3, 3, 0f), (4, 4, 0f), (0, 1, 1f), (1, 2, 1f), (2, 3, 1f), (0, 4, 1.5f), (4, 3, 1.5f) })
            {
                // Every listed edge is set in both directions: adjacency 1, distance its length,
                // and one turn.
                adj[e.Item1 * n + e.Item2] = adj[e.Item2 * n + e.Item1] = 1;
                dist[e.Item1 * n + e.Item2] = dist[e.Item2 * n + e.Item1] = e.Item3;
                turns[e.Item1 * n + e.Item2] = turns[e.Item2 * n + e.Item1] = 1;
            }
        }

        static List<int> Path(int[] next, int from, int to)
        {
            var path = new List<int>();
            // Fills path with the node ids from `from` to `to` on the 5-node matrix.
            FloydWarshallPathFinder.GetShortestPathIds(next, 5, from, to, ref path);
            return path;
        }

        [Fact]
        public void FloydWarshallTakesTheShortestPathAndOfEqualOnesTheOneWithFewerTurns()
        {
            var op = new ParallelOptions();
            HandMade(out var adj, out var dist, out var turns, out var next);
            // This variant also updates the turn counts and, among paths of equal length, keeps
            // the one with fewer turns.
            FloydWarshallPathFinder.CalculateFloydWarshalEqualityCheckParallel(op, adj, ref next, ref dist, ref turns, 5);
            // Row 0: 0 to 3 costs 3 through 1 and 2, and also 1.5 + 1.5 through 4.
            Assert.Equal(new float[] { 0, 1, 2, 3, 1.5f }, dist.Take(5));
            // From 1 to 4 the path goes through 0: 1 + 1.5 = 2.5.
            Assert.Equal(2.5f, dist[1 * 5 + 4]);
            // Turns grow by one per edge: 0 to 2 needs two edges, and 0 to 3 needs two through 4
            // instead of three through 1 and 2.
            Assert.Equal(new float[] { 1, 1, 2, 2, 1 }, turns.Take(5));
            // Of the two equal paths to 3, the one through 4 has fewer turns.
            Assert.Equal(new[] { 0, 4, 3 }, Path(next, 0, 3));
            Assert.Equal(new[] { 1, 0, 4 }, Path(next, 1, 4));
            // A path from a node to itself is just that node.
            Assert.Equal(new[] { 2 }, Path(next, 2, 2));
            // Without turns the path found first (through 1 and 2) stays.
            HandMade(out adj, out dist, out turns, out next);
            // The plain variant takes no turn matrix and gives the same distances.
            FloydWarshallPathFinder.CalculateFloydWarshalParallel(op, adj, ref next, ref dist, 5);
            Assert.Equal(new float[] { 0, 1, 2, 3, 1.5f }, dist.Take(5));
            Assert.Equal(new[] { 0, 1, 2, 3 }, Path(next, 0, 3));
        }

        [Fact]
        public void RemoveDropsInnerPointsWhoseNeighboursSeeEachOtherAtTheSameLength()
        {
            HandMade(out var adj, out var dist, out var turns, out var next);
            // Remove needs the finished distance matrix.
            FloydWarshallPathFinder.CalculateFloydWarshalParallel(new ParallelOptions(), adj, ref next, ref dist, 5);
            // 0 sees 2 at the length through 1, but not 3; 0 sees 3 through 4 only.
            adj[0 * 5 + 2] = adj[2 * 5 + 0] = 1;
            var path = new List<int> { 0, 1, 2, 3 };
            // Remove edits the list in place: it drops 1 because 0 and 2 are linked and dist 0 to
            // 2 equals the length through 1 (2).
            FloydWarshallPathFinder.Remove(dist, adj, 5, path);
            Assert.Equal(new[] { 0, 2, 3 }, path);
            path = new List<int> { 0, 4, 3 };
            FloydWarshallPathFinder.Remove(dist, adj, 5, path);
            // 4 stays because 0 and 3 have no direct link.
            Assert.Equal(new[] { 0, 4, 3 }, path);
        }
    }
}
