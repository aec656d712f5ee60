/*
 * Builds an accessibility graph over vantage points and answers route and centrality queries on
 * it. The constructor converts the points from metres to feet. CalculateCPU or CalculateGPU must
 * then run: CalculateCPU uses Revit ray tests plus an all-pairs step, and CalculateGPU uses the
 * native acceleration.dll routine. Either one fills the shared n×n row-major matrices that the
 * later queries read, where entry i*n+j is pair (i, j) and infinity stands for no link.
 * FindShortAccessibilityPath turns the next table into Dynamo lines in metres. The two measures
 * methods derive per-point values, either in managed code or through the native library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using static SpatialAnalysisDynamo.GPU;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.DesignScript.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using Line = Autodesk.DesignScript.Geometry.Line;
using Point = Autodesk.DesignScript.Geometry.Point;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Accessibility graph over a plain list of vantage points (feet): pairs within the link size
    /// are linked when the segment between them, lifted by the view height, meets no obstacle face.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class AccessibilityGraphSimple
    {
        /// <summary>
        /// Row-major n×n edge lengths in feet for direct links only; on the CPU path, entries stay
        /// positive infinity where no clear line of sight was found.
        /// </summary>
        public float[] GlobalAccessAdjMatrix;
        /// <summary>
        /// Starts as a copy of the links and is handed by ref to the all-pairs step;
        /// FindShortAccessibilityPath and the measures read it as route lengths in feet.
        /// </summary>
        public float[] GlobalAccessDistMatrix;
        /// <summary>
        /// Next table for rebuilding routes: InitMatrices seeds entry (r, c) with r, and the
        /// measures walk treats entry i*n+c as the point before c on the route from i.
        /// </summary>
        public int[] GlobalAccessNextMatrix;

        private Geometry Geometry;
        private List<Vector3d> VantagePoints;
        private List<ElementId> ElementIds;
        private View3D View3D;
        private double LinkSize;
        private double ViewHeight;
        /// <summary>
        /// Caps every Parallel.For in this class at one worker per logical processor.
        /// </summary>
        private ParallelOptions pOp = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

        /// <summary>
        /// SizeParamIndex 7 is matrixSize, so the three returned arrays are marshalled with the
        /// element count the native side reports there.
        /// </summary>
        [DllImport("acceleration.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CalculateAccessibilityGraph")]
        private static extern void CalculateAccessibilityGraph(SharedPoint[] vp, int size, double LinkSize, string path, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out float[] hits, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out float[] dist, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out int[] parent, out int matrixSize, [MarshalAs(UnmanagedType.LPStr)] StringBuilder log, string logPath);

        /// <summary>
        /// SizeParamIndex 2 is n, so each returned measure array holds one value per vantage point.
        /// </summary>
        [DllImport("acceleration.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CalculateAccessibilityMeasures")]
        private static extern void CalculateAccessibilityMeasures(float[] dist, int[] next, int n, int fromId, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out double[] closeness, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out double[] betweenness, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out double[] stepDepth, [MarshalAs(UnmanagedType.LPStr)] StringBuilder log);

        /// <summary>
        /// Nothing is computed here; the three matrices stay null until CalculateCPU or
        /// CalculateGPU runs, so the queries must not be called before that.
        /// </summary>
        public AccessibilityGraphSimple(Geometry Geometry, List<Point> VantagePoints, List<ElementId> ElementIds, View3D View3D, double LinkSize, double ViewHeight)
        {
            this.Geometry = Geometry;
            // Dynamo metres to Revit feet.
            this.VantagePoints = VantagePoints.Select(s => new Vector3d(s.X / 0.3048, s.Y / 0.3048, s.Z / 0.3048)).ToList();
            this.ElementIds = ElementIds;
            this.View3D = View3D;
            this.LinkSize = LinkSize;
            this.ViewHeight = ViewHeight;
        }

        /// <summary>
        /// Each outer iteration handles only row i's pairs with j ≥ i and writes both (i, j) and
        /// (j, i), so every unordered pair is tested once.
        /// </summary>
        public void CalculateCPU()
        {
            int n = VantagePoints.Count;
            InitMatrices(n);
            Parallel.For(0, n, pOp, i =>
            {
                // Both segment ends are raised by ViewHeight, so the sight test runs at eye level
                // rather than through the floor points.
                XYZ ls = new XYZ(VantagePoints[i].X, VantagePoints[i].Y, VantagePoints[i].Z + ViewHeight);
                // j starts at i: the diagonal gets distance 0, as in AccessibilityGraph.
                for (int j = i; j < n; j++)
                {
                    // Example: with LinkSize 3 ft, a pair 3.005 ft apart is still tested, while
                    // one 3.02 ft apart is skipped.
                    float Dist = (float)VantagePoints[i].DistanceTo(VantagePoints[j], 10);
                    // The 0.01 margin lets exact diagonal neighbours through despite float rounding.
                    if (Dist > LinkSize + 0.01f)
                        continue;
                    XYZ le = new XYZ(VantagePoints[j].X, VantagePoints[j].Y, VantagePoints[j].Z + ViewHeight);
                    // On the diagonal Dist is 0 and CheckIntersectionRevitApi returns false at
                    // once, which is how the zero self-distance gets stored.
                    if (!CheckIntersectionRevitApi(ls, le, Dist))
                    {
                        GlobalAccessAdjMatrix[i * n + j] = Dist;
                        GlobalAccessAdjMatrix[j * n + i] = Dist;
                        GlobalAccessDistMatrix[i * n + j] = Dist;
                        GlobalAccessDistMatrix[j * n + i] = Dist;
                    }
                }
            });
            // Runs only after the parallel loop has placed every link; Dist and Next go by ref and
            // the later queries read them afterwards.
            FloydWarshallPathFinder.CalculateFloydWarshalParallel(pOp, GlobalAccessAdjMatrix, ref GlobalAccessNextMatrix, ref GlobalAccessDistMatrix, n);
        }

        public void CalculateGPU()
        {
            // The native routine writes its messages here; any message containing ERROR is
            // rethrown as an exception.
            StringBuilder log = new StringBuilder(256);
            // The native routine tests the segments between the points as given, so they go lifted.
            SharedPoint[] vp = VantagePoints.Select(s => new SharedPoint { x = (float)s.X, y = (float)s.Y, z = (float)(s.Z + ViewHeight) }).ToArray();
            // The matrices are replaced by the returned arrays, so InitMatrices is not needed
            // here; ElementIds and View3D are not passed, and the scene goes in through
            // Geometry.SceneObjPath.
            CalculateAccessibilityGraph(vp, vp.Length, LinkSize, Geometry.SceneObjPath, out GlobalAccessAdjMatrix, out GlobalAccessDistMatrix, out GlobalAccessNextMatrix, out int matrixSize, log, "");
            if (log.ToString().Contains("ERROR"))
                throw new Exception(log.ToString());
        }

        /// <summary>
        /// Every distance starts at infinity (no link) and every next entry at its row index;
        /// example with Count 3: entry 5 is pair (1, 2) and gets 1.
        /// </summary>
        private void InitMatrices(int Count)
        {
            GlobalAccessAdjMatrix = new float[Count * Count];
            GlobalAccessDistMatrix = new float[Count * Count];
            GlobalAccessNextMatrix = new int[Count * Count];
            for (int i = 0; i < Count * Count; i++)
            {
                GlobalAccessAdjMatrix[i] = float.PositiveInfinity;
                GlobalAccessDistMatrix[i] = float.PositiveInfinity;
                GlobalAccessNextMatrix[i] = i / Count;
            }
        }

        /// <summary>True when a face of the obstacle elements lies on the segment from source to target.</summary>
        private bool CheckIntersectionRevitApi(XYZ source, XYZ target, double currentDist)
        {
            // A zero-length segment, such as a point paired with itself, never counts as blocked
            // and skips the Revit query.
            if (currentDist <= 0)
                return false;
            // A new intersector per call limits hits to faces of ElementIds as seen in View3D;
            // FindNearest yields null when the ray meets nothing.
            ReferenceIntersector referenceIntersector = new ReferenceIntersector(ElementIds, FindReferenceTarget.Face, View3D);
            ReferenceWithContext referenceWithContext = referenceIntersector.FindNearest(source, target - source);
            // Example: source to target 10 ft; a hit 4 ft out gives 4 + 6 = 10 and blocks, a hit
            // 12 ft out gives 12 + 2 = 14 and does not.
            XYZ intersection = referenceWithContext?.GetReference().GlobalPoint;
            // The ray is unbounded: a hit beyond the target does not block.
            return intersection != null && Utils.NearlyEqual(source.DistanceTo(intersection) + target.DistanceTo(intersection), currentDist, 0.01);
        }

        /// <summary>
        /// Returns null when the vantage points nearest to From and To have no route; otherwise one
        /// Dynamo line per hop, in metres.
        /// </summary>
        public List<Line> FindShortAccessibilityPath(Point From, Point To)
        {
            int n = VantagePoints.Count;
            int fromId = GetClosestPoint(From), toId = GetClosestPoint(To);
            // Both ends snap to their nearest vantage points first, so any Dynamo point can be
            // passed in.
            if (float.IsInfinity(GlobalAccessDistMatrix[fromId * n + toId]))
                return null;
            List<int> path = new List<int>();
            FloydWarshallPathFinder.GetShortestPathIds(GlobalAccessNextMatrix, n, fromId, toId, ref path);
            List<Line> lines = new List<Line>();
            for (int i = 0; i < path.Count - 1; i++)
            {
                // Feet back to metres for Dynamo.
                Vector3d p1 = VantagePoints[path[i]] * 0.3048, p2 = VantagePoints[path[i + 1]] * 0.3048;
                Point a = Point.ByCoordinates(p1.X, p1.Y, p1.Z), b = Point.ByCoordinates(p2.X, p2.Y, p2.Z);
                lines.Add(Line.ByStartPointEndPoint(a, b));
                // Only the lines are returned, so the temporary endpoint points are disposed here.
                a.Dispose();
                b.Dispose();
            }
            return lines;
        }

        /// <summary>Index of the vantage point nearest to the given Dynamo point.</summary>
        private int GetClosestPoint(Point P)
        {
            // Example: (3.048, 0, 0) m becomes (10, 0, 0) ft. Returns -1 for an empty point list,
            // and because the comparison is strict the first of equally near points wins.
            Vector3d p = new Vector3d(P.X / 0.3048, P.Y / 0.3048, P.Z / 0.3048);
            int best = -1;
            double dist = double.MaxValue;
            for (int i = 0; i < VantagePoints.Count; i++)
            {
                double d = p.DistanceTo(VantagePoints[i], 10);
                if (d < dist) { dist = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Column 0: sum of the finite distances from each point (ft); column 1: how often each
        /// point lies on a shortest route; column 2: distance from the start point in metres, the
        /// largest finite one for points it cannot reach.
        /// </summary>
        public double[][] СalculateAccessibilityRelationsMeasures(int PropertiesCount, Point From)
        {
            int count = VantagePoints.Count;
            // PropertiesCount must be at least 3, since columns 0 to 2 are always written.
            double[][] values = Enumerable.Range(0, count).Select(s => new double[PropertiesCount]).ToArray();
            int fromId = GetClosestPoint(From);
            object locking = new object();
            // Largest finite distance from the start point, in metres; unreachable points take it
            // in column 2.
            double SurroundingDist = GlobalAccessDistMatrix.Skip(fromId * count).Take(count).Where(a => a != float.MaxValue && !float.IsInfinity(a)).Max() * 0.3048;
            Parallel.For(0, count, pOp, i =>
            {
                int v = i * count;
                for (int y = 0; y < count; y++)
                {
                    // Walk from the target back to the source along next; a self-pointing entry
                    // marks a pair never linked.
                    int c = y;
                    // Example: route 0 → 2 → 5 with next[0][5] = 2 and next[0][2] = 0; for i 0 and
                    // y 5, points 5 and 2 are counted, then c reaches 0 and the walk stops.
                    while (i != c && GlobalAccessNextMatrix[v + c] != -1 && c != GlobalAccessNextMatrix[v + c])
                    {
                        // Other iterations can bump the same row c, so this increment is locked;
                        // values[i][0] is written only by iteration i and takes no lock.
                        lock (locking) values[c][1]++;
                        c = GlobalAccessNextMatrix[v + c];
                    }
                    // The source is counted once per target y, y equal to i included, so every
                    // point scores at least count in column 1.
                    lock (locking) values[i][1]++;
                    if (!float.IsInfinity(GlobalAccessDistMatrix[v + y]))
                        values[i][0] += GlobalAccessDistMatrix[v + y];
                }
                float d = GlobalAccessDistMatrix[fromId * count + i];
                // The start point's own column 2 stays 0.
                if (fromId != i)
                    values[i][2] = (d == float.MaxValue || float.IsInfinity(d)) ? SurroundingDist : d * 0.3048;
            });
            return values;
        }

        /// <summary>
        /// The same three columns come from the native routine, which reads the stored Dist and
        /// Next matrices; its closeness, betweenness and step-depth arrays fill columns 0, 1 and 2.
        /// </summary>
        public double[][] СalculateAccessibilityRelationsMeasuresGPU(int PropertiesCount, Point From)
        {
            int count = VantagePoints.Count;
            StringBuilder log = new StringBuilder(256);
            CalculateAccessibilityMeasures(GlobalAccessDistMatrix, GlobalAccessNextMatrix, count, GetClosestPoint(From), out double[] closeness, out double[] betweenness, out double[] stepDepth, log);
            if (log.ToString().Contains("ERROR"))
                throw new Exception(log.ToString());
            return Enumerable.Range(0, count).Select(i =>
            {
                double[] row = new double[PropertiesCount];
                row[0] = closeness[i]; row[1] = betweenness[i]; row[2] = stepDepth[i];
                return row;
            }).ToArray();
        }
    }
}
