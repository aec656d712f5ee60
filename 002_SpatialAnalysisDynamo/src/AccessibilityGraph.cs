/*
 * Builds a graph of walkable links between the points of a CMap grid and answers route, measure
 * and direction-field queries from it. CalculateCPU links points that lie within a link distance
 * and whose raised segment hits no face of the given Revit elements, then runs a parallel
 * Floyd–Warshall to fill the distance and next matrices. CalculateGPU instead passes the points
 * and the scene path to a native library that returns all three matrices. The query methods
 * convert Dynamo points from metres to feet, snap them to grid ids and read rows of the distance
 * or next matrix, scaling results back by 0.3048. All three matrices are flat and row-major: the
 * entry for source i and target j sits at i*Count+j, where Count is the number of points in
 * Global1DGrid.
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
    /// The Dynamo attribute keeps this class out of the node library, so it is reached only through
    /// other code.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class AccessibilityGraph
    {
        /// <summary>
        /// Graph Adjacency matrix
        /// </summary>
        public float[] GlobalAccessAdjMatrix;

        /// <summary>
        /// Graph Distance matrix
        /// </summary>
        public float[] GlobalAccessDistMatrix;

        /// <summary>
        /// Graph Next matrix
        /// </summary>
        public int[] GlobalAccessNextMatrix;

        /// <summary>
        /// Set only by the full constructor. The grid-only constructor leaves Geometry, ElementIds
        /// and View3D null, yet Build and CalculateGPU read them.
        /// </summary>
        private Geometry Geometry;
        private CMap Grid;
        private List<ElementId> ElementIds;
        private View3D View3D;

        /// <summary>
        /// SizeParamIndex 7 points at matrixSize, so the native side reports the length of each
        /// returned array. The log buffer is allocated by the caller and filled by the native code.
        /// </summary>
        [DllImport("acceleration.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CalculateAccessibilityGraph")]
        private static extern void CalculateAccessibilityGraph(SharedPoint[] vp, int size, double LinkSize, string path, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out float[] hits, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out float[] dist, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out int[] parent, out int matrixSize, [MarshalAs(UnmanagedType.LPStr)] StringBuilder log, string logPath);
        /// <summary>
        /// Used as the maximum link length only when UseLinkSize is true; otherwise the grid's
        /// DiagonalDist is the limit.
        /// </summary>
        private double LinkSize = 600;
        private bool UseLinkSize = false;
        /// <summary>
        /// One options object, using every logical processor, is shared by the Floyd–Warshall pass
        /// and the measures loop.
        /// </summary>
        private ParallelOptions pOp = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount,
        };

        public AccessibilityGraph(CMap Grid)
        {
            this.Grid = Grid;
        }

        public AccessibilityGraph(Geometry Geometry, CMap Grid, List<ElementId> ElementIds, View3D View3D, double LinkSize, bool UseLinkSize)
        {
            this.Geometry = Geometry;
            this.Grid = Grid;
            this.ElementIds = ElementIds;
            this.View3D = View3D;
            this.LinkSize = LinkSize;
            this.UseLinkSize = UseLinkSize;
        }


        //===============================================================================

        /// <summary>
        /// Calculate Accessibility Graph on CPU using multithreading
        /// </summary>
        public void CalculateCPU()
        {
            // InitMatrices must run before Build, because Build's skip check treats an infinite
            // entry as "not yet linked". Floyd–Warshall then reads the adjacency and updates the
            // next and distance matrices in place.
            InitMatrices(Grid.Global1DGrid.Count());
            Build();
            FloydWarshallPathFinder.CalculateFloydWarshalParallel(pOp, GlobalAccessAdjMatrix, ref GlobalAccessNextMatrix, ref GlobalAccessDistMatrix, Grid.Global1DGrid.Count());
        }

        /// <summary>
        /// Calculate Accessibility Graph on GPU using multithreading
        /// </summary>
        public void CalculateGPU()
        {
            StringBuilder log = new StringBuilder(256);
            SharedPoint[] vp = Grid.Global1DGrid.Select(s => new SharedPoint { x = (float)s.X, y = (float)s.Y, z = (float)s.Z }).ToArray();
            // This overwrites the LinkSize field itself, so the diagonal distance stays in the
            // field after the call.
            if (!UseLinkSize)
                LinkSize = Grid.DiagonalDist;
            // The empty string is passed as the native log path.
            CalculateAccessibilityGraph(vp, Grid.Global1DGrid.Count(), LinkSize, Geometry.SceneObjPath, out GlobalAccessAdjMatrix, out GlobalAccessDistMatrix, out GlobalAccessNextMatrix, out int matrixSize, log, "");
            // Any "ERROR" text in the log aborts with the whole log as the message, even though
            // the out arrays may already have been assigned.
            if (log.ToString().Contains("ERROR"))
            {
                throw new Exception(log.ToString());
            }
            // Each finite adjacency weight becomes a unit weight; for example a returned 2.5
            // becomes 1, while infinities stay infinite.
            for (int i = 0; i < matrixSize; i++)
            {
                GlobalAccessAdjMatrix[i] = float.IsInfinity(GlobalAccessAdjMatrix[i]) ? float.PositiveInfinity : 1; // Not 0
            }
        }

        //===============================================================================

        private void InitMatrices(int Count)
        {
            // Each matrix holds Count*Count entries, so 1,000 grid points need a million entries
            // in each of the three arrays.
            GlobalAccessAdjMatrix = new float[Count * Count];
            GlobalAccessDistMatrix = new float[Count * Count];
            GlobalAccessNextMatrix = new int[Count * Count];
            for (int i = 0; i < Count; i++)
            {
                for (int j = 0; j < Count; j++)
                {
                    GlobalAccessAdjMatrix[i * Count + j] = float.PositiveInfinity;
                    GlobalAccessDistMatrix[i * Count + j] = float.PositiveInfinity;
                    // Every next entry starts out pointing at its own row's source. The diagonal
                    // of the adjacency matrix stays infinite here until
                    // CalculateAdjacencyInsideGrid links each point to itself at distance 0.
                    GlobalAccessNextMatrix[i * Count + j] = i; // Init to default
                }
            }
        }

        /// <summary>
        /// Each sub-grid is linked internally, then paired once with every later sub-grid. Because
        /// links are written symmetrically, pairs with j &lt; i are not needed. For n sub-grids
        /// this makes n(n-1)/2 pair calls.
        /// </summary>
        public void Build()
        {
            for (int i = 0; i < Grid.GlobalGrid.Count(); i++)
            {
                CalculateAdjacencyInsideGrid(i);
                for (int j = i + 1; j < Grid.GlobalGrid.Count(); j++)
                {
                    CalculateAdjacencyBetweenGrid(i, j);
                }
            }
        }

        private void CalculateAdjacencyInsideGrid(int SubGridIndex)
        {
            // The limit is the grid's diagonal step unless a fixed link size was requested.
            float AdjacencyDist = (float)Grid.DiagonalDist;
            AdjacencyDist = (float)(UseLinkSize ? LinkSize : AdjacencyDist);
            // A value of -1 means the sub-grid has no face. Otherwise the face's Revit category
            // decides the case: stair sub-grids get no internal links at all, and an empty ramp
            // sub-grid returns at once.
            if (Grid.GlobalFaceForEachLocalGrid[SubGridIndex] != -1)
            {
                bool IsRamp = (int)Geometry.FacesToCategory[Grid.GlobalFaceForEachLocalGrid[SubGridIndex]] == (int)BuiltInCategory.OST_Ramps;
                bool IsStairs = (int)Geometry.FacesToCategory[Grid.GlobalFaceForEachLocalGrid[SubGridIndex]] == (int)BuiltInCategory.OST_Stairs;
                if (IsRamp)
                {
                    if (Grid.GlobalGrid[SubGridIndex].Count == 0)
                        return;
                }
                if (IsStairs)
                {
                    return;
                }
            }
            for (int i = 0; i < Grid.GlobalGrid[SubGridIndex].Count(); i++)
            {
                int sourceId = Grid.GlobalGrid[SubGridIndex][i];
                Vector3d source = Grid.Global1DGrid[sourceId];
                // Both ray ends are lifted one unit in Z above their grid points, so the
                // obstruction test runs just above the floor. The segment length is unchanged.
                XYZ ls = new XYZ(source.X, source.Y, source.Z + 1);
                // Starting j at i visits each unordered pair once, including the point with
                // itself. That self pair has distance 0, and a zero distance never counts as
                // blocked, so the diagonal becomes 0.
                for (int j = i; j < Grid.GlobalGrid[SubGridIndex].Count(); j++)
                {
                    int targetId = Grid.GlobalGrid[SubGridIndex][j];
                    // Pairs that are already linked are skipped, which avoids a second ray cast.
                    if (GlobalAccessAdjMatrix[sourceId * Grid.Global1DGrid.Count() + targetId] != float.PositiveInfinity)
                        continue;
                    Vector3d target = Grid.Global1DGrid[targetId];
                    XYZ le = new XYZ(target.X, target.Y, target.Z + 1);
                    float Dist = (float)source.DistanceTo(target, 10);
                    // The extra 0.01 lets a diagonal neighbour pass despite rounding; for example,
                    // with a limit of 1.414, a pair at 1.41421 is still linked. This tolerance is
                    // applied inside a sub-grid only.
                    if (Dist <= AdjacencyDist + 0.01f)
                    {
                        // A link is added only when the ray check finds nothing blocking the
                        // segment.
                        if (!CheckIntersectionRevitApi(ls, le, Dist))
                            AddToGlobalAccessAdjMatrix(sourceId, targetId, Dist);
                    }
                }
            }
        }

        /// <summary>
        /// Every point of the first sub-grid is tested against every point of the second. Unlike
        /// the inside case, this has no category filter, no skip for already-linked pairs and no
        /// 0.01 tolerance.
        /// </summary>
        private void CalculateAdjacencyBetweenGrid(int SubGridIndex1, int SubGridIndex2)
        {
            float AdjacencyDist = (float)Grid.DiagonalDist;
            AdjacencyDist = (float)(UseLinkSize ? LinkSize : AdjacencyDist);
            for (int x = 0; x < Grid.GlobalGrid[SubGridIndex1].Count(); x++)
            {
                int sourceId = Grid.GlobalGrid[SubGridIndex1][x];
                Vector3d source = Grid.Global1DGrid[sourceId];
                XYZ ls = new XYZ(source.X, source.Y, source.Z + 1);
                for (int y = 0; y < Grid.GlobalGrid[SubGridIndex2].Count(); y++)
                {
                    int targetId = Grid.GlobalGrid[SubGridIndex2][y];
                    Vector3d target = Grid.Global1DGrid[targetId];
                    XYZ le = new XYZ(target.X, target.Y, target.Z + 1);
                    float Dist = (float)source.DistanceTo(target, 10);
                    if (Dist <= AdjacencyDist)
                    {
                        if (!CheckIntersectionRevitApi(ls, le, Dist))
                            AddToGlobalAccessAdjMatrix(sourceId, targetId, Dist);
                    }
                }
            }
        }

        /// <summary>
        /// Alternative obstruction test that returns the result of KDNode.hit on Geometry.Tree for
        /// the segment from source to target.
        /// </summary>
        private bool CheckIntersectionKD(Vector3d source, Vector3d target, double currentDist)
        {
            Vector3d outpt = null;
            return KDNode.hit(Geometry.Tree, source, target, target - source, ref outpt, "root");
        }


        /// <summary>
        /// A new ReferenceIntersector limited to the faces of ElementIds in View3D is built for
        /// each call. The method returns true only when the nearest face hit lies on the segment
        /// between the two points.
        /// </summary>
        private bool CheckIntersectionRevitApi(XYZ source, XYZ target, double currentDist)
        {
            XYZ secondPoint = target;
            XYZ firstPoint = source;
            XYZ direction = secondPoint - firstPoint;


            ReferenceIntersector referenceIntersector = new ReferenceIntersector(ElementIds, FindReferenceTarget.Face, View3D);

            ReferenceWithContext referenceWithContext = referenceIntersector.FindNearest(firstPoint, direction);
            // If we missed, then bail out
            if (null == referenceWithContext)
            {
                return false;
            }



            // Retrieve the reference
            Reference reference = referenceWithContext.GetReference();

            // Retieve the point XYZ
            XYZ intersection = reference.GlobalPoint;
            // Without a hit point the pair counts as unblocked.
            if (null == intersection)
            {
                return false;
            }

            // Check if the ray passed through the reflection line once
            if (currentDist > 0)
            {
                /// This condition but NearlyEqual the current distance from start to intersection 
                /// with the dinal distance from the start to intersection + from intersection to end 
                /// because the ray may intersect with something more than 1 time
                /// 
                if (!Utils.NearlyEqual((source.DistanceTo(intersection) + target.DistanceTo(intersection)), currentDist, 0.01))
                {
                    // Example: source (0,0,1), target (2,0,1), currentDist 2. A hit at (1,0,1)
                    // gives 1+1=2 and blocks the link; a hit at (5,0,1) gives 5+3=8 and does not.
                    return false;
                }
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Both triangles of both matrices are written, so the graph is undirected. The distance
        /// matrix starts out equal to the edge weights that Floyd–Warshall then relaxes.
        /// </summary>
        private void AddToGlobalAccessAdjMatrix(int i, int j, float value)
        {
            GlobalAccessAdjMatrix[i * Grid.Global1DGrid.Count() + j] = value;
            GlobalAccessAdjMatrix[j * Grid.Global1DGrid.Count() + i] = value;

            GlobalAccessDistMatrix[i * Grid.Global1DGrid.Count() + j] = value;
            GlobalAccessDistMatrix[j * Grid.Global1DGrid.Count() + i] = value;
        }


        /// <summary>
        /// Find the shortest accessibility path from Eye Level to Eye Level between two points
        /// </summary>
        /// <param name="From">The eye level of The start Point</param>
        /// <param name="To">The eye level of the last point</param>
        /// <returns>List of Lines (From-To) for each path point</returns>
        public List<Line> FindShortAccessibilityPath(Point From, Point To)
        {
            // to feet
            Vector3d fromFt = new Vector3d(From.X / 0.3048, From.Y / 0.3048, From.Z / 0.3048);
            // Both ends are snapped to their nearest grid ids before the lookup, so the route
            // joins grid points rather than the exact inputs.
            Vector3d toFt = new Vector3d(To.X / 0.3048, To.Y / 0.3048, To.Z / 0.3048);
            Grid.GetClosestPointOnGridForFromAndToPoints(fromFt, toFt, out int fromId, out int toId);
            // When no route exists the caller receives null rather than an empty list.
            if (GlobalAccessDistMatrix[fromId * Grid.Global1DGrid.Count() + toId] == float.PositiveInfinity)
                return null;
            List<int> path = new List<int>();
            // The id sequence is rebuilt by following the next matrix from fromId to toId.
            FloydWarshallPathFinder.GetShortestPathIds(GlobalAccessNextMatrix, Grid.Global1DGrid.Count(), fromId, toId, ref path);
            return CreateLinesFromPoints(path);
        }

        /// <summary>
        /// A path of k ids gives at most k-1 lines in metres, raised by ZOffset. A path of zero or
        /// one id gives an empty list.
        /// </summary>
        private List<Line> CreateLinesFromPoints(List<int> path, double ZOffset = 0)
        {
            List<Line> lines = new List<Line>();
            for (int i = 0; i < path.Count() - 1; i++)
            {
                Vector3d p1 = Grid.Global1DGrid[path[i]] * 0.3048;
                Vector3d p2 = Grid.Global1DGrid[path[i + 1]] * 0.3048;
                Point From = Point.ByCoordinates(p1.X, p1.Y, p1.Z + ZOffset);
                Point To = Point.ByCoordinates(p2.X, p2.Y, p2.Z + ZOffset);
                // A segment whose construction throws is skipped, so the returned lines can have
                // gaps.
                try
                {
                    Line line = Line.ByStartPointEndPoint(From, To);
                    lines.Add(line);
                }
                catch (Exception)
                {

                }
                // The temporary points are disposed on every iteration, whether or not their line
                // was built.
                From.Dispose();
                To.Dispose();
            }
            return lines;
        }

        //================================================================
        public double[][] СalculateAccessibilityRelationsMeasures(int PropertiesCount, Point From)
        {
            // The method returns one row per grid point with PropertiesCount columns, all starting
            // at zero. Column 0 sums that point's finite distances in feet, column 1 counts visits
            // along walks in the next matrix, and column 2 holds the distance from From in metres,
            // so PropertiesCount must be at least 3.
            InitMatrice(Grid.Global1DGrid.Count(), PropertiesCount, out double[][] values);
            int count = Grid.Global1DGrid.Count();
            Grid.GetClosestPointOnGridForOnePoint(new Vector3d(From.X / 0.3048, From.Y / 0.3048, From.Z / 0.3048), out int fromId);
            object locking = new object();
            // SurroundingDist is the largest finite distance in From's row, converted to metres,
            // and serves as the fallback for unreachable points. If the whole row is infinite, Max
            // has nothing to read and throws.
            double SurroundingDist = ((from a in GlobalAccessDistMatrix.Skip(fromId * Grid.Global1DGrid.Count()).Take(Grid.Global1DGrid.Count())
                                       where a != float.MaxValue
                                       where a != float.PositiveInfinity
                                       select a).Max()) * 0.3048;
            // Source rows run in parallel. Walks from different rows increment column 1 of shared
            // rows, which is why the lock is needed.
            Parallel.For(0, count, pOp, delegate (int i)
            {
                int v = i * Grid.Global1DGrid.Count();
                int j = i;
                for (int y = 0; y < count; y++)
                {
                    int c = y;
                    // The walk follows the next-matrix from the target back toward the source,
                    // counting each visited point, and stops at -1, at a self-pointing entry or at a
                    // point the source cannot reach, which marks a pair never linked.
                    while (j != c)
                    {
                        if (GlobalAccessNextMatrix[v + c] == -1 || c == GlobalAccessNextMatrix[v + c] || GlobalAccessDistMatrix[v + c] == float.PositiveInfinity)
                        {
                            break;
                        }
                        lock (locking)
                        {
                            values[c][1]++;
                        }
                        c = GlobalAccessNextMatrix[v + c];
                    }
                    // The source is counted once per target, so each point gains count visits from
                    // its own row on top of the visits from walks.
                    lock (locking)
                    {
                        values[j][1]++;
                    }

                    // Distances here stay in feet, unlike column 2. Each parallel row writes only
                    // its own column 0.
                    if (GlobalAccessDistMatrix[v + y] != float.PositiveInfinity)
                    {
                        lock (locking)
                        {
                            values[i][0] += GlobalAccessDistMatrix[v + y];
                        }
                    }
                    // The start point's own column 2 keeps its initial 0. For the others, an
                    // unreachable entry takes SurroundingDist; for example, with a farthest
                    // reachable point 50 ft away, it gets 15.24.
                    if (fromId != i)
                    {
                        float distFromStart = GlobalAccessDistMatrix[fromId * Grid.Global1DGrid.Count() + i];
                        values[i][2] = (distFromStart == float.MaxValue || distFromStart == float.PositiveInfinity) ? SurroundingDist : distFromStart * 0.3048;
                    }
                }

            }
            );
            return values;
        }
        //================================================================
        private void InitMatrice(int Count1, int Count2, out double[][] Matrix)
        {
            Matrix = new double[Count1][];
            for (int i = 0; i < Count1; i++)
            {
                Matrix[i] = new double[Count2];
            }
        }
        //===========================================================================================================

        internal List<Vector> GetFieldPath(Geometry geometry, CMap section, AccessibilityGraph accessibilityGraph, Point From)
        {
            // One slot per global point. Points that appear in no filled cell of the section keep
            // a null vector.
            Vector[] vectors = new Vector[section.Global1DGrid.Count()];
            // Each sub-grid's 2D index array marks empty cells with -1. A filled cell indexes
            // GlobalGrid[k], which gives the global point id.
            for (int k = 0; k < section.GlobalGridIndexed.Count(); k++)
            {
                int[,] grid = section.GlobalGridIndexed[k];
                for (int i = 0; i < grid.GetLength(0); i++)
                {
                    for (int j = 0; j < grid.GetLength(1); j++)
                    {
                        if (grid[i, j] == -1)
                            continue;
                        int s = section.GlobalGrid[k][grid[i, j]];
                        int lt = 0;
                        int rt = 0;
                        int tt = 0;
                        int bt = 0;
                        // The four neighbours are along i and along j. At an edge, or next to an
                        // empty cell, the point itself stands in, which turns the central
                        // difference into a one-sided one.
                        if (i == 0 || grid[i - 1, j] == -1)
                            lt = s;
                        else
                            lt = section.GlobalGrid[k][grid[i - 1, j]];
                        if (i == grid.GetLength(0) - 1 || grid[i + 1, j] == -1)
                            rt = s;
                        else
                            rt = section.GlobalGrid[k][grid[i + 1, j]];
                        if (j == grid.GetLength(1) - 1 || grid[i, j + 1] == -1)
                            tt = s;
                        else
                            tt = section.GlobalGrid[k][grid[i, j + 1]];
                        if (j == 0 || grid[i, j - 1] == -1)
                            bt = s;
                        else
                            bt = section.GlobalGrid[k][grid[i, j - 1]];

                        // From is snapped to its grid id to choose the distance row; the section's
                        // global ids then index that row of Grid's matrix.
                        Grid.GetClosestPointOnGridForOnePoint(new Vector3d(From.X / 0.3048, From.Y / 0.3048, From.Z / 0.3048), out int fromId);

                        // Example: left 5 and right 3 give a second component of (5-3)*0.3048 =
                        // 0.61. With equal bottom and top values the first component is 0, so the
                        // normalised vector is (0,1,0), pointing toward the lower distance.
                        float x1y1 = GlobalAccessDistMatrix[fromId * Grid.Global1DGrid.Count() + lt];
                        float x2y1 = GlobalAccessDistMatrix[fromId * Grid.Global1DGrid.Count() + rt];
                        float x1y2 = GlobalAccessDistMatrix[fromId * Grid.Global1DGrid.Count() + bt];
                        float x2y2 = GlobalAccessDistMatrix[fromId * Grid.Global1DGrid.Count() + tt];
                        // Calculate the direction vector which points to the lower position value.
                        // Note: In interpolation, if no data value at x,y, the direction is chosen base on interpolation.
                        vectors[s] = Vector.ByCoordinates((x1y2 - x2y2) * 0.3048, (x1y1 - x2y1) * 0.3048, 0).Normalized();

                        // When the two cells at i-1 and i-2 are empty, the cell at i-3 is filled
                        // and j+1 is filled, the second component is dropped. Near the array edge
                        // the negative index throws, and the catch keeps the gradient vector.
                        try
                        {
                            if (grid[i - 1, j] == -1 && grid[i - 2, j] == -1 && grid[i - 3, j] != -1 && grid[i, j + 1] != -1)
                                vectors[s] = Vector.ByCoordinates((x1y2 - x2y2) * 0.3048, (0) * 0.3048, 0).Normalized();
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            // This mirrors the case above on the i+1 side, and applies only when
                            // the right distance is lower than the left one.
                            if (grid[i + 1, j] == -1 && grid[i + 2, j] == -1 && grid[i + 3, j] != -1 && grid[i, j - 1] != -1 && x2y1 - x1y1 < 0)
                                vectors[s] = Vector.ByCoordinates((x1y2 - x2y2) * 0.3048, (0) * 0.3048, 0).Normalized();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return vectors.ToList();
        }


        /// <summary>
        /// Each start point is advanced StepSize times by Step. The direction at each step is the
        /// sum of the field vectors of up to SmoothCount nearest grid points that lie within
        /// SearchDist in plan and are linked in the given matrix. Each returned path holds
        /// StepSize+1 points.
        /// </summary>
        public List<List<Point>> FindShortAccessibilityPathNew(float[] GlobalVisibilityAdjMatrix, List<Point> StartPoints, List<Vector> Vectors, double SearchDist = 1, double WeightCoef = 0.3, double Step = 0.2, int StepSize = 100, int SmoothCount = 30)
        {
            List<List<Point>> output = new List<List<Point>>();
            // Grid points are converted to metres and flattened to Z 0 for the plan-distance
            // search.
            List<Point> points = Grid.Global1DGrid.Select(s => Point.ByCoordinates(s.X * 0.3048, s.Y * 0.3048, 0)).ToList();
            for (int g = 0; g < StartPoints.Count(); g++)
            {
                List<Point> path = new List<Point>();

                Point currLoc = StartPoints[g];

                path.Add(currLoc);
                Vector3d startFt = new Vector3d(StartPoints[g].X / 0.3048, StartPoints[g].Y / 0.3048, StartPoints[g].Z / 0.3048);

                // fromId is fixed at the start point, so the link filter always reads the start's
                // row, not the row of the current position.
                Grid.GetClosestPointOnGridForOnePoint(startFt, out int fromId);

                for (int i = 0; i < StepSize; i++)
                {
                    List<Point> closePoints = new List<Point>();
                    List<Vector> closeVectors = new List<Vector>();
                    List<Tuple<int, double, double>> weights = new List<Tuple<int, double, double>>();
                    List<double> visibility = new List<double>();

                    Point currLocFlat = Point.ByCoordinates(currLoc.X, currLoc.Y, 0);
                    for (int j = 0; j < points.Count(); j++)
                    {
                        if (points[j].DistanceTo(currLocFlat) <= SearchDist)
                        {
                            if (GlobalVisibilityAdjMatrix[fromId * Grid.Global1DGrid.Count() + j] != float.PositiveInfinity)

                                weights.Add(new Tuple<int, double, double>(j, points[j].DistanceTo(currLoc), 1));
                        }
                    }

                    // Only the SmoothCount nearest candidates contribute vectors, in ascending
                    // order of distance.
                    closeVectors = weights.OrderBy(d => d.Item2).Take(SmoothCount).Select(s => Vectors[s.Item1]).ToList();
                    visibility = weights.OrderBy(d => d.Item2).Take(SmoothCount).Select(s => s.Item3).ToList();

                    Vector nextStep = Vector.ByCoordinates(0, 0, 0);
                    for (int c = 0; c < closeVectors.Count(); c++)
                    {
                        nextStep = nextStep.Add(closeVectors[c].Normalized().Scale(visibility[c]));
                    }

                    // The summed direction is normalised, so every step moves exactly Step,
                    // whatever the number of contributing vectors.
                    nextStep = nextStep.Normalized().Scale(Step);
                    Point newLoc = currLoc.Add(nextStep);
                    path.Add(newLoc);

                    currLoc = newLoc;
                }

                output.Add(path);
            }

            return output;
        }

        //===============================================================================

        /// <summary>
        /// Find the shortest accessibility path from Eye Level to Eye Level between two points
        /// </summary>
        /// <param name="From">The eye level of The start Point</param>
        /// <param name="To">The eye level of the last point</param>
        /// <returns>List of Lines (From-To) for each path point</returns>
        public List<Line> FindShortAccessibilityPath(Point From, Point To, List<Vector> Vectors, double Speed = 0.2, int Iterations = 100)
        {
            // This overload ignores the graph route for drawing. It follows the field vectors from
            // the start for at most Iterations steps of length Speed, one line per step.
            List<Line> lines = new List<Line>();
            // to feet
            Vector3d fromFt = new Vector3d(From.X / 0.3048, From.Y / 0.3048, From.Z / 0.3048);
            Vector3d toFt = new Vector3d(To.X / 0.3048, To.Y / 0.3048, To.Z / 0.3048);
            // Both ends are snapped to grid ids. The end id is used only as the stopping test.
            Grid.GetClosestPointOnGridForFromAndToPoints(fromFt, toFt, out int fromId, out int toId);
            // When the two points are not connected, the walk is not attempted and null is
            // returned.
            if (GlobalAccessDistMatrix[fromId * Grid.Global1DGrid.Count() + toId] == float.PositiveInfinity)
                return null;
            List<int> path = new List<int>();
            // The route is computed only so that its first id can give the walker's starting grid
            // point.
            FloydWarshallPathFinder.GetShortestPathIds(GlobalAccessNextMatrix, Grid.Global1DGrid.Count(), fromId, toId, ref path);
            // current and previous both start at that grid point, in plan and in metres.
            Vector current = Vector.ByCoordinates(Grid.Global1DGrid[path.First()].X * 0.3048, Grid.Global1DGrid[path.First()].Y * 0.3048, 0);
            Vector previous = Vector.ByCoordinates(Grid.Global1DGrid[path.First()].X * 0.3048, Grid.Global1DGrid[path.First()].Y * 0.3048, 0);
            int ind = path.First();
            for (int i = 0; i < Iterations; i++)
            {
                // Each step follows the field vector of the grid point nearest the walker, scaled
                // to Speed.
                Vector speedVect = Vectors[ind].Normalized().Scale(Speed);
                current = current.Add(speedVect);

                Point P1 = null;
                Point P2 = null;

                P1 = Point.ByCoordinates(previous.X, previous.Y, 0);
                P2 = Point.ByCoordinates(current.X, current.Y, 0);

                // Each line runs from the previous plan position to the current one.
                Line l = Line.ByStartPointEndPoint(P1, P2);
                P1.Dispose();
                P2.Dispose();

                previous = Vector.ByCoordinates(current.X, current.Y, 0);
                lines.Add(l);


                // The new position is converted back to feet at Z 0 and re-snapped, which selects
                // the vector for the next step.
                Grid.GetClosestPointOnGridForOnePoint(new Vector3d(current.X / 0.3048, current.Y / 0.3048, 0), out ind);
                // The loop stops early once the walker reaches the end point, where the field
                // converges.
                if (ind == toId)
                {
                    break;
                }
            }

            // Without reaching the end id, exactly Iterations lines are returned.
            return lines;
        }
    }
}
