// The visibility and accessibility graph nodes (SpatialRelations) on the vantage points of a
// coarser grid, with a path from room 600 to room 601 through the door opening.
using System;
using System.Collections.Generic;
using System.Linq;
using SpatialAnalysisDynamo;
using DS = Autodesk.DesignScript.Geometry;

namespace Example
{
    partial class Graph
    {
        /// <summary>The VisibilityGraphSimple that GetVisibilityAverageMultiPaths reads.</summary>
        public object VisibilityGraph;
    }

    static partial class Program
    {
        /// <summary>
        /// Builds a grid coarser than the 0.3 m one of Grids, then a visibility graph and an
        /// accessibility graph on it, and prints each graph's link count, the path between the
        /// first and last probe, and the properties at the grid point nearest each probe.
        /// </summary>
        static partial void Graphs(Graph g)
        {
            // A cell size of 1 keeps the graphs small: with n vantage points each adjacency matrix
            // holds n×n entries.
            var points = (List<DS.Point>)Grid.CreateVantagePointsAndSectionByFloors(g.Geometry, 1, 1.6, 9000)["VantagePoints"];
            var view = new Revit.Elements.Views.View3D((Autodesk.Revit.DB.View3D)g.Doc.GetElement(new Autodesk.Revit.DB.ElementId(900)));
            // An empty element list, passed as the element input of both graph builders.
            var none = new List<Revit.Elements.Element>();
            // A point in room 600, one in room 601 (the wall between them hides each from the
            // other) and one in the door opening, in metres.
            var from = DS.Point.ByCoordinates(2, 1, 0);
            var to = DS.Point.ByCoordinates(10, 1, 0);
            // The order matters: PrintGraph takes probes[0] and probes[2] as the ends of the
            // printed path, and the middle point only as a place to read properties.
            var probes = new[] { from, DS.Point.ByCoordinates(6.096, 3.048, 0), to };

            Console.WriteLine("== SpatialRelations.BuildVisibilityGraphSimple (CellSize 1 m, ViewHeight 1.6 m)");
            var vg = (VisibilityGraphSimple)SpatialRelations.BuildVisibilityGraphSimple(g.Geometry, points, none, view, GPU: g.Gpu)["VisibilityGraph"];
            // Only the CPU graph is kept, because the assignment is skipped when Gpu is true.
            // Nodes reads g.VisibilityGraph, and Main calls Nodes before the GPU pass, so it
            // always gets this graph.
            if (!g.Gpu) g.VisibilityGraph = vg;
            PrintGraph(points, vg.GlobalVisibilityAdjMatrix, SpatialRelations.GetVisibilityPathSimple(vg, from, to),
                SpatialRelations.CalculateVisibilityPropertiesSimple(vg, from), probes);

            Console.WriteLine("== SpatialRelations.BuildAccessibilityGraphSimple (CellSize 1 m, ViewHeight 1.6 m, LinkSize 1.5 m)");
            var ag = (AccessibilityGraphSimple)SpatialRelations.BuildAccessibilityGraphSimple(g.Geometry, points, none, view, 1.6, 1.5, g.Gpu)["AccessibilityGraph"];
            PrintGraph(points, ag.GlobalAccessAdjMatrix, SpatialRelations.GetAccessibilityPathSimple(ag, from, to),
                SpatialRelations.CalculateAccessibilityPropertiesSimple(ag, from, g.Gpu), probes);
        }

        /// <summary>
        /// Takes the matrix in row-major order, so entry k joins point k / n to point k % n.
        /// </summary>
        static void PrintGraph(List<DS.Point> points, float[] adj, List<DS.Line> path, Dictionary<string, object> props, DS.Point[] probes)
        {
            int n = points.Count;
            // Only entries above the diagonal (row < column) are counted, so each pair is counted
            // once and self-links never. Entries of float.MaxValue or infinity mean no link. For
            // example, with n = 3 the candidates are k = 1 (0→1), k = 2 (0→2) and k = 5 (1→2).
            int links = Enumerable.Range(0, adj.Length).Count(k => k / n < k % n && !float.IsInfinity(adj[k]) && adj[k] != float.MaxValue);
            Console.WriteLine("  {0} points, {1} links", n, links);
            // A null path prints "none". Otherwise it prints the start of each line and then the
            // end of the last one, so a path of m lines lists m + 1 points.
            Console.WriteLine("  path {0} -> {1}: {2}", P(probes[0]), P(probes[2]), path == null ? "none" :
                path.Count + " lines: " + string.Join(" ", path.Select(l => P(l.StartPoint)).Concat(new[] { P(path.Last().EndPoint) })));
            // names[0] holds the property names and names[2] their units. Each row of values holds
            // one vantage point's properties, in the order of names[0].
            var names = (List<List<string>>)props["PropertiesNames"];
            var values = (double[][])props["Properties"];
            foreach (var p in probes)
            {
                // The probes need not lie on the grid, so each one is matched to its nearest
                // vantage point by sorting every point by distance.
                int i = Enumerable.Range(0, n).OrderBy(k => points[k].DistanceTo(p)).First();
                Console.WriteLine("  at {0}: {1}", P(points[i]), string.Join(", ", names[0].Select((s, k) => string.Format("{0} {1:0.##} {2}", s, values[i][k], names[2][k]))));
            }
        }
    }
}
