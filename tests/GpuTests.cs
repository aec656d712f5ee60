/*
 * Builds each analysis twice on the same model, once with the GPU flag false and once with it
 * true, and checks that the two results agree. Visibility and accessibility graphs are compared
 * cell by cell with SameMatrix, the paths found on them segment by segment with SamePath, and
 * isovists with SameIsovist under a relative tolerance. Every test calls Model.Geometry before
 * View, and View reads element 900 from DocumentManager's current document. The last test deletes
 * the scene file that Geometry wrote and expects the GPU run to throw an exception whose message
 * contains "ERROR".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RevitServices.Persistence;
using SpatialAnalysisDynamo;
using Xunit;
using DS = Autodesk.DesignScript.Geometry;

namespace Tests
{
    /// <summary>Each GPU path (the native library) gives the CPU path's result on the same model.</summary>
    public class GpuTests
    {
        /// <summary>
        /// Passed as the builders' list of extra elements, so no element beyond those of Geometry
        /// is added.
        /// </summary>
        static readonly List<Revit.Elements.Element> None = new List<Revit.Elements.Element>();
        /// <summary>
        /// Wraps element 900 of whatever document DocumentManager holds, so it must run after
        /// Model.Geometry has opened the test's model.
        /// </summary>
        static Revit.Elements.Views.View3D View() =>
            new Revit.Elements.Views.View3D((View3D)DocumentManager.Instance.CurrentDBDocument.GetElement(new ElementId(900)));
        /// <summary>
        /// Floor vantage points on a 1 m grid at 1.6 m height, taken from the "VantagePoints" entry
        /// of the result.
        /// </summary>
        static List<DS.Point> Grid1m(Geometry geo) => (List<DS.Point>)Grid.CreateVantagePointsAndSectionByFloors(geo, 1, 1.6)["VantagePoints"];
        /// <summary>
        /// Both PositiveInfinity and float.MaxValue mean "no link" in these matrices; HandMade
        /// fills adjacency with the first and distances with the second.
        /// </summary>
        static bool Edge(float d) => !float.IsInfinity(d) && d != float.MaxValue;

        /// <summary>
        /// Only cells that hold a link on the CPU side are compared by value, so one side may say
        /// "no link" with infinity and the other with MaxValue and still pass.
        /// </summary>
        static void SameMatrix(float[] cpu, float[] gpu)
        {
            Assert.Equal(cpu.Length, gpu.Length);
            for (int i = 0; i < cpu.Length; i++)
            {
                // The link pattern must match exactly before any value is compared.
                Assert.Equal(Edge(cpu[i]), Edge(gpu[i]));
                // Linked cells must agree to 3 decimal places.
                if (Edge(cpu[i])) Assert.Equal(cpu[i], gpu[i], 3);
            }
        }

        static void SamePath(List<DS.Line> cpu, List<DS.Line> gpu)
        {
            Assert.Equal(cpu.Count, gpu.Count);
            // Each segment's start and end must lie within 1e-6 of the CPU segment at the same
            // index.
            for (int i = 0; i < cpu.Count; i++) Assert.True(cpu[i].StartPoint.DistanceTo(gpu[i].StartPoint) < 1e-6 && cpu[i].EndPoint.DistanceTo(gpu[i].EndPoint) < 1e-6);
        }

        /// <summary>
        /// Runs once without and once with the link size limit, since the link size changes which
        /// pairs are linked.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VisibilityGraphOnTheGpuEqualsTheCpu(bool useLinkSize)
        {
            var geo = Model.Geometry();
            var pts = Grid1m(geo);
            // 1.999 m: the pairs 2 m apart lie just beyond the link size.
            var g = new[] { false, true }.Select(gpu => (VisibilityGraphSimple)SpatialRelations.BuildVisibilityGraphSimple(geo, pts, None, View(), 1.6, useLinkSize, 1.999, gpu)["VisibilityGraph"]).ToArray();
            // Both the distance matrix and the turn matrix must match.
            SameMatrix(g[0].GlobalVisibilityDistMatrix, g[1].GlobalVisibilityDistMatrix);
            SameMatrix(g[0].GlobalVisibilityTurnMatrix, g[1].GlobalVisibilityTurnMatrix);
            // A path from (2, 1) to (10, 1) m is found on each graph and the two are compared.
            var path = g.Select(v => SpatialRelations.GetVisibilityPathSimple(v, DS.Point.ByCoordinates(2, 1, 0), DS.Point.ByCoordinates(10, 1, 0))).ToArray();
            SamePath(path[0], path[1]);
        }

        [Fact]
        public void AccessibilityGraphAndItsMeasuresOnTheGpuEqualTheCpu()
        {
            var geo = Model.Geometry();
            var pts = Grid1m(geo);
            // Link size 1.5 m, with the same eye height of 1.6 m as the visibility test.
            var g = new[] { false, true }.Select(gpu => (AccessibilityGraphSimple)SpatialRelations.BuildAccessibilityGraphSimple(geo, pts, None, View(), 1.6, 1.5, gpu)["AccessibilityGraph"]).ToArray();
            SameMatrix(g[0].GlobalAccessDistMatrix, g[1].GlobalAccessDistMatrix);
            var path = g.Select(a => SpatialRelations.GetAccessibilityPathSimple(a, DS.Point.ByCoordinates(2, 1, 0), DS.Point.ByCoordinates(10, 1, 0))).ToArray();
            SamePath(path[0], path[1]);
            // Both runs start from the CPU graph g[0], so only the property calculation differs;
            // the rows are then compared exactly.
            var m = new[] { false, true }.Select(gpu => (double[][])SpatialRelations.CalculateAccessibilityPropertiesSimple(g[0], DS.Point.ByCoordinates(2, 1, 0), gpu)["Properties"]).ToArray();
            for (int i = 0; i < m[0].Length; i++) Assert.Equal(m[0][i], m[1][i]);
        }

        /// <summary>
        /// Ray-to-point and hit-object mappings must match exactly; each ray must lie within 1e-3
        /// of its CPU counterpart.
        /// </summary>
        static void SameIsovist(RIsovist cpu, RIsovist gpu, double tolerance)
        {
            Assert.Equal(cpu.RaysToVantagePoints, gpu.RaysToVantagePoints);
            Assert.Equal(cpu.HitObjectsIdToRays, gpu.HitObjectsIdToRays);
            for (int i = 0; i < cpu.RaysFt.Count(); i++) Assert.True(cpu.RaysFt[i].DistanceTo(gpu.RaysFt[i], 6) < 1e-3);
            // Each property may differ by tolerance times its magnitude, floored at 1: with 1e-4,
            // a CPU value of 0.5 allows 1e-4 and a value of 2000 allows 0.2.
            for (int v = 0; v < cpu.PropertiesPerVantagePoints.Count(); v++)
                for (int k = 0; k < cpu.PropertiesPerVantagePoints[v].Length; k++)
                    Assert.True(Math.Abs(cpu.PropertiesPerVantagePoints[v][k] - gpu.PropertiesPerVantagePoints[v][k]) <= tolerance * Math.Max(1, Math.Abs(cpu.PropertiesPerVantagePoints[v][k])), $"point {v} property {k}");
        }

        [Fact]
        public void IsovistsOnTheGpuEqualTheCpu()
        {
            var geo = Model.Geometry();
            var r = Grid.CreateVantagePointsAndSectionByFloors(geo, 1, 1.6);
            var pts = (List<DS.Point>)r["VantagePoints"];
            // Every vantage point looks along the same direction (1, 1, 0).
            var dirs = pts.Select(p => DS.Vector.ByCoordinates(1, 1, 0)).ToList();
            var iso2 = new[] { false, true }.Select(gpu => (RIsovist)Isovist.Isovist2D(geo, (CMap)r["Section"], pts, 20, dirs, 120, 5, gpu)["Isovist"]).ToArray();
            SameIsovist(iso2[0], iso2[1], 1e-4);
            // The 3D isovist runs on the first five points only, with an empty direction list.
            var iso3 = new[] { false, true }.Select(gpu => (RIsovist)Isovist.Isovist3D(geo, pts.Take(5).ToList(), 1.6, 20, new List<DS.Vector>(), GPU: gpu)["Isovist"]).ToArray();
            SameIsovist(iso3[0], iso3[1], 1e-4);
        }

        [Fact]
        public void AMissingSceneFileRaisesTheLibrarysError()
        {
            var geo = Model.Geometry();
            var pts = Grid1m(geo);
            // Removes the OBJ scene that Geometry wrote; only the GPU run (last argument true) is
            // attempted afterwards.
            File.Delete(geo.SceneObjPath);
            var ex = Assert.ThrowsAny<Exception>(() => SpatialRelations.BuildVisibilityGraphSimple(geo, pts, None, View(), 1.6, false, 0.6, true));
            Assert.Contains("ERROR", ex.Message);
        }
    }
}
