using Autodesk.Revit.DB;
namespace SpatialAnalysisDynamo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using RevS = RevitServices;
    using DSCore = Autodesk.DesignScript.Geometry;

    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]

    public class VisibilityGraph
    {
        public float[] GlobalVisibilityAdjMatrix;
        public float[] GlobalVisibilityDistMatrix;
        public float[] GlobalVisibilityTurnMatrix;
        public int[] GlobalVisibilityNextMatrix;

        Geometry Geometry;
        public CMap Grid;
        List<ElementId> ElementIds;
        List<List<CTriangle>> ElementTriangles;
        List<Tuple<Vector3d, Vector3d>> ElementBB;
        View3D View3D;
        public double ViewHeight; // Ft. Height of the view point from the EyeViewGrid.

        Document doc;
        double LinkSize = 600;

        [DllImport("acceleration.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static void CalculateVisibilityGraph(GPU.SharedPoint[] vp, int size, double vh, double ls, string path,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out float[] hits,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out float[] dist,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out float[] turns,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out int[] parent,
            out int matrixSize,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder log,
            string logPath
        );

        ParallelOptions pOp = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

        public VisibilityGraph(Geometry Geometry, CMap Grid, List<ElementId> ElementIds, View3D View3D, double ViewHeight = 1.6, double LinkSize = 0.6)
        {
            this.Geometry = Geometry;
            this.Grid = Grid;
            this.ElementIds = ElementIds;
            this.View3D = View3D;
            // Input is metres and the model works in feet, so 1.6 m becomes 1.6 / 0.3048 ≈ 5.25
            // ft.
            this.ViewHeight = ViewHeight / Utils.FtToM;
            this.LinkSize = LinkSize;

            doc = RevS.Persistence.DocumentManager.Instance.CurrentDBDocument;

            InitMatrices(Grid.Global1DGrid.Count());
            ExtractTriangles(Geometry, ElementIds, View3D);

        }

        public VisibilityGraph(CMap Grid, double ViewHeight = 1.6)
        {
            this.Grid = Grid;
            this.ViewHeight = ViewHeight / Utils.FtToM;
        }
        /// <summary>
        /// Calculates Visibility and Shortest relationships using CPU
        /// </summary>
        /// <param name="Compare">TESTING</param>
        /// <param name="LinkSizeFt">Max Link Distance btw two points</param>
        public void CalculateCPU(bool Compare = false, double LinkSizeFt = 1.9685039370078743)
        {
            // The value is taken in feet and compared with distances between grid points; the
            // default 1.9685 ft is 0.6 m.
            LinkSize = LinkSizeFt;
            // The matrices are rebuilt here, sized to the grid's point count squared, so a second
            // run never sums onto the last one; with 1,000 points each matrix holds 1,000,000
            // entries.
            InitMatrices(Grid.Global1DGrid.Count());
            Build(Compare);
            // Runs only after Build has filled all direct links, since the path finder relaxes
            // over the full adjacency, distance and turn matrices.
            FloydWarshallPathFinder.CalculateFloydWarshalEqualityCheckParallel(pOp, GlobalVisibilityAdjMatrix, ref GlobalVisibilityNextMatrix, ref GlobalVisibilityDistMatrix, ref GlobalVisibilityTurnMatrix, Grid.Global1DGrid.Count());
        }
        /// <summary>
        /// Calculates Visibility and Shortest relationships using GPU
        /// </summary>
        /// <param name="Compare">TESTING</param>
        /// <param name="LinkSizeFt">Max Link Distance btw two points (Ft)</param>
        public void CalculateGPU(bool Compare = false, double LinkSizeFt = 1.9685039370078743)
        {
            LinkSize = LinkSizeFt;
            StringBuilder log = new StringBuilder(256);
            // The native routine takes single-precision points, so the coordinates are narrowed to
            // float here.
            GPU.SharedPoint[] vp = Grid.Global1DGrid.Select(s => new GPU.SharedPoint { x = (float)s.X, y = (float)s.Y, z = (float)s.Z }).ToArray();

            CalculateVisibilityGraph(vp, Grid.Global1DGrid.Count(), ViewHeight, LinkSize, Geometry.SceneObjPath,
                out GlobalVisibilityAdjMatrix, out GlobalVisibilityDistMatrix, out GlobalVisibilityTurnMatrix,
                out GlobalVisibilityNextMatrix, out int matrixSize, log, ""
            );

            // The native routine reports failure only through text in the log buffer, so a line
            // holding "ERROR" is turned into an exception before its matrices are used.
            if(log.ToString().Contains("ERROR"))
            {
                throw new Exception(log.ToString());
            }

            // matrixSize comes back from the native routine and bounds this loop; the managed
            // array is not sized from the grid here.
            for (int i = 0; i < matrixSize; i++)
            {
                // The native routine marks pairs it left unlinked as infinite, so this turns every
                // other entry into 1, which gives the same 0/1 adjacency the CPU path writes
                // before the measures are summed.
                GlobalVisibilityAdjMatrix[i] = float.IsInfinity(GlobalVisibilityAdjMatrix[i]) ? float.PositiveInfinity : 1;
            }

        }

        /// <summary>
        /// Retrieves mesh triangles from Revit elements, and puts them in containers grouped by element. Also, creates bounding boxes of elements containing the group of triangles. This is use for fast scene intercestion calculations.
        /// </summary>
        /// <param name="Geometry">Generated geometry from vasari face category faces.</param>
        /// <param name="ElementIds">Selected elements for the visibility graph scene.</param>
        /// <param name="View3D">Input view.</param>
        private void ExtractTriangles(Geometry Geometry, List<ElementId> ElementIds, View3D View3D)
        {
            Options opt = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = true
            };
            ElementTriangles = new List<List<CTriangle>>();
            ElementBB = new List<Tuple<Vector3d, Vector3d>>();
            foreach (var elementId in ElementIds)
            {
                Element e = doc.GetElement(elementId); // this doc is the current active document.
                // Elements with no bounding box in this view are skipped, so they add no triangles
                // and never block a line.
                BoundingBoxXYZ eBB = e.get_BoundingBox(View3D);
                if (eBB == null)
                    continue;
                // Create a bounding box for the element.
                Vector3d MinBB = new Vector3d(eBB.Min.X, eBB.Min.Y, eBB.Min.Z);
                Vector3d MaxBB = new Vector3d(eBB.Max.X, eBB.Max.Y, eBB.Max.Z);
                // If it is not part of geometry, try to reconstruct the
                // mesh triangles from revit geometry.
                if (Geometry.ElementIds.ContainsKey(elementId.IntegerValue) == false)
                {
                    //Create mesh triangles from Element Object
                    GeometryElement eGeometry = e.get_Geometry(opt);
                    // Get list of solids of revit geometry.
                    List<FaceArray> solidFaceArray =
                        eGeometry
                        .Where(s => s is Solid)
                        .Select(s => s as Solid)
                        .Select(s => s.Faces)
                        .ToList();
                    // Get list of instances in geometry.
                    var geometryInstances = eGeometry.Where(s => s is GeometryInstance).Select(s => s as GeometryInstance).Select(s => s.GetInstanceGeometry());

                    // Add list of faces from geometry instances.
                    solidFaceArray.AddRange(
                        geometryInstances.SelectMany(s => s)
                        .Select(s => s as Solid)
                        .Where(s => s != null)
                        .Select(s => s.Faces)
                        .ToList()
                    );
                    // Use Revit functions to triangulate Revit faces.
                    List<CTriangle> NewTriangles = new List<CTriangle>();

                    foreach (var faceArray in solidFaceArray)
                    {
                        for (int i = 0; i < faceArray.Size; i++)
                        { // We got a face
                            Face face = faceArray[i];
                            Mesh RevitMesh = face.Triangulate();
                            for (int j = 0; j < RevitMesh.NumTriangles; j++)
                            {
                                MeshTriangle RevitTri = RevitMesh.get_Triangle(j);
                                CTriangle newTriangle = new CTriangle(RevitTri.get_Vertex(0), RevitTri.get_Vertex(1), RevitTri.get_Vertex(2));
                                // Each triangle carries its element's box, so a triangle can test
                                // against the box without going back to the element.
                                newTriangle.bbmax = MaxBB;
                                newTriangle.bbmin = MinBB;
                                NewTriangles.Add(newTriangle);
                            }
                        }
                    }
                    // ElementTriangles and ElementBB are added to together in both branches, so
                    // index i in one matches index i in the other, which CheckIntersectionKD
                    // relies on.
                    ElementTriangles.Add(NewTriangles);
                    ElementBB.Add(new Tuple<Vector3d, Vector3d>(MinBB, MaxBB));
                }
                else
                { // else, just get triangles the vasari mehses already have.
                    IEnumerable<int> faceCatFaces = Geometry
                        .FaceToElements
                        .Where(s => s.Value.IntegerValue == elementId.IntegerValue)
                        .Select(s => s.Key);

                    var newTriangles = new List<CTriangle>();
                    foreach (var face in faceCatFaces)
                    {
                        Mesh RevitMesh = Geometry.Faces[face].Triangulate();
                        for (int i = 0; i < RevitMesh.NumTriangles; i++)
                        {
                            MeshTriangle RevitTri = RevitMesh.get_Triangle(i);
                            CTriangle newTriangle = new CTriangle(RevitTri.get_Vertex(0), RevitTri.get_Vertex(1), RevitTri.get_Vertex(2));
                            newTriangles.Add(newTriangle);
                        }
                    }
                    ElementTriangles.Add(newTriangles);
                    ElementBB.Add(new Tuple<Vector3d, Vector3d>(MinBB, MaxBB));
                }
            }
        }
        /// <summary>
        /// Initializes values of visibility, distance, turn, and next matrix with the size of Count
        /// </summary>
        /// <param name="Count">Number of columns and/or rows of the matrix. It must be equal to the number of points on the grid.</param>
        private void InitMatrices(int Count)
        {
            GlobalVisibilityAdjMatrix = new float[Count * Count];
            GlobalVisibilityDistMatrix = new float[Count * Count];
            GlobalVisibilityTurnMatrix = new float[Count * Count];
            GlobalVisibilityNextMatrix = new int[Count * Count];
            for (int i = 0; i < Count * Count; i++)
            {
                // Positive infinity means "not visible"; the builders skip and fill only cells
                // still holding it, and the path and measure code treat it and float.MaxValue as
                // "no link".
                GlobalVisibilityAdjMatrix[i] = float.PositiveInfinity;
                GlobalVisibilityDistMatrix[i] = float.MaxValue;
                GlobalVisibilityTurnMatrix[i] = float.MaxValue;
                // Entry i holds the row index i / Count, so each pair's next hop starts out as its
                // source point; with Count 3, entries 0 to 2 hold 0, 3 to 5 hold 1 and 6 to 8 hold
                // 2.
                GlobalVisibilityNextMatrix[i] = (i) / (Count);
            }
        }


        /// <summary>
        /// This function takes care of visibility calculations. First, it will calculate the visibilities inside each of the EyeViewGrid's groups. And, then between each groups.
        /// </summary>
        public void Build(bool compare = false)
        {
            if (compare)
            {
                // Compare mode applies the LinkSize limit only between groups; pairs inside one
                // group are linked whatever their distance.
                for (int g1 = 0; g1 < Grid.GlobalGrid.Count(); g1++)
                {
                    CalculateVisibilityInsideGrid(g1);
                    // g2 starts after g1 and the writes are symmetric, so each pair of groups is
                    // tested once.
                    for (int g2 = g1 + 1; g2 < Grid.GlobalGrid.Count(); g2++)
                    {
                        CalculateVisibilityBetweenGridWithCompare(g1, g2);
                    }
                }
            }
            else
            {
                for (int g1 = 0; g1 < Grid.GlobalGrid.Count(); g1++)
                {
                    CalculateVisibilityInsideGrid(g1);
                    for (int g2 = g1 + 1; g2 < Grid.GlobalGrid.Count(); g2++)
                    {
                        CalculateVisibilityBetweenGrid(g1, g2);
                    }
                }
            }
        }

        /// <summary>
        /// This function calculates viisibility inside each of the EyeViewGrid's groups. It will mark two peoints(in the same group) visible when there is no intercestion between ther visibility line and the geometry of the scene.
        /// </summary>
        /// <param name="SubGridIndex">Index of the group, needs to calculate visibilioties in terms of only internally.</param>
        private void CalculateVisibilityInsideGrid(int SubGridIndex)
        {
            int currSubGridCount = Grid.GlobalGrid[SubGridIndex].Count();
            Parallel.For(0, currSubGridCount, pOp, i =>
            {
                int pID1 = Grid.GlobalGrid[SubGridIndex][i];
                Vector3d p1 = Grid.Global1DGrid[pID1];
                Vector3d p1v = new Vector3d(p1.X, p1.Y, p1.Z + ViewHeight);
                // j starts at i, so each pair inside a group is tested once, including a point
                // with itself, which gets distance 0 and counts as visible.
                for (int j = i; j < currSubGridCount; j++)
                {
                    int pID2 = Grid.GlobalGrid[SubGridIndex][j];
                    // Parallel threads write both cells of a pair, so a cell already set is
                    // skipped.
                    if (GlobalVisibilityAdjMatrix[pID1 * Grid.Global1DGrid.Count() + pID2] != float.PositiveInfinity) continue; // not necessary, Just in case!
                    Vector3d p2 = Grid.Global1DGrid[pID2];
                    Vector3d p2v = new Vector3d(p2.X, p2.Y, p2.Z + ViewHeight);

                    // Both ends are raised by ViewHeight so the ray runs at eye level, while the
                    // distance stays measured between the floor points.
                    if (!CheckIntersectionKD(p1v, p2v))
                    {
                        // The 10 is passed through to DistanceTo as given.
                        float dist = (float)p1.DistanceTo(p2, 10);
                        AddToGlobalVisibilityAdjMatrix(pID1, pID2, dist);
                    }
                }
            });
        }

        /// <summary>
        /// Marks two Points Visible when:
        /// <list type="bullet">
        /// <item><description>　Dist(p1, p2) &lt;= LS 　</description></item>
        /// <item><description>　Visibility line between p1 and p2 does not intercept with the scene.</description></item>
        /// </list>
        /// </summary>
        /// <param name="SubGridIndex1">Index of the first group to calculate visibility from.</param>
        /// <param name="SubGridIndex2">Index of the second group to calculate visibility to.</param>

        private void CalculateVisibilityBetweenGridWithCompare(int SubGridIndex1, int SubGridIndex2)
        {
            Parallel.For(0, Grid.GlobalGrid[SubGridIndex1].Count(), pOp, i =>
            {
                int pID1 = Grid.GlobalGrid[SubGridIndex1][i];
                Vector3d p1 = Grid.Global1DGrid[pID1];
                Vector3d p1v = new Vector3d(p1.X, p1.Y, p1.Z + ViewHeight);
                for (int j = 0; j < Grid.GlobalGrid[SubGridIndex2].Count(); j++)
                {
                    int pID2 = Grid.GlobalGrid[SubGridIndex2][j];
                    Vector3d p2 = Grid.Global1DGrid[pID2];
                    Vector3d p2v = new Vector3d(p2.X, p2.Y, p2.Z + ViewHeight);
                    float dist = (float)p1.DistanceTo(p2, 10);
                    // Cheap distance test runs first so the ray test only runs on pairs within
                    // LinkSize.
                    if (dist <= LinkSize) 
                        if (!CheckIntersectionKD(p1v, p2v))
                            AddToGlobalVisibilityAdjMatrix(pID1, pID2, dist);

                }
            });
        }


        /// <summary>
        /// Marks two Points Visible when:
        /// <list type="bullet">
        /// <item><description>Visibility line between p1 and p2 does not intercept with the scene.</description></item>
        /// </list>
        /// </summary>
        /// <param name="SubGridIndex1">Index of the first group to calculate visibility from.</param>
        /// <param name="SubGridIndex2">Index of the second group to calculate visibility to.</param>
        private void CalculateVisibilityBetweenGrid(int SubGridIndex1, int SubGridIndex2)
        {
            Parallel.For(0, Grid.GlobalGrid[SubGridIndex1].Count(), pOp, i =>
            {
                int pID1 = Grid.GlobalGrid[SubGridIndex1][i];
                Vector3d p1 = Grid.Global1DGrid[pID1];
                Vector3d p1v = new Vector3d(p1.X, p1.Y, p1.Z + ViewHeight);
                for (int j = 0; j < Grid.GlobalGrid[SubGridIndex2].Count(); j++)
                {
                    int pID2 = Grid.GlobalGrid[SubGridIndex2][j];
                    Vector3d p2 = Grid.Global1DGrid[pID2];
                    Vector3d p2v = new Vector3d(p2.X, p2.Y, p2.Z + ViewHeight);
                    if (!CheckIntersectionKD(p1v, p2v))
                    {
                        float dist = (float)p1.DistanceTo(p2, 10);
                        AddToGlobalVisibilityAdjMatrix(pID1, pID2, dist);
                    }
                }
            });
        }


        /// <summary>
        /// Check if the source-target visibility line intercetps with any kind of geometry in the scene.
        /// First, it will do a very fast Ray-AABB intercestion calulation to reject impossible intercestions. Then, will move to a more precise calulation by using Ray-Triangle intercestion.
        /// </summary>
        /// <param name="source">The first point to create a visibility line.</param>
        /// <param name="target">The second point to create a visibility line.</param>
        /// <returns>True if intercetps with the scene. False if visibility line does not interact with the scene.</returns>
        private bool CheckIntersectionKD(Vector3d source, Vector3d target)
        {
            Vector3d dir = target - source;
            for (int i = 0; i < ElementBB.Count(); i++)
            {
                // Ray against box rejects whole elements before any triangle is tested; one
                // triangle hit is enough to block the line.
                bool hitsBox = Utils.AABBHitRay(source, target, dir, ElementBB[i].Item1, ElementBB[i].Item2);
                if (hitsBox)
                {
                    var triangles = ElementTriangles[i];
                    foreach (var triangle in triangles)
                    {
                        if (triangle.isIntersect(source, dir)) return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Add the calculated distance and visibility info in to the related GlobalVisibilityMartixes.
        /// </summary>
        /// <param name="i">Index of the first pont.</param>
        /// <param name="j">Index of the second point.</param>
        /// <param name="value">Calculated distance between 2 points.</param>
        private void AddToGlobalVisibilityAdjMatrix(int i, int j, float value)
        {
            // Every write is mirrored, since visibility is symmetric and the path finder reads
            // either direction.
            GlobalVisibilityAdjMatrix[i * Grid.Global1DGrid.Count() + j] = 1;
            GlobalVisibilityAdjMatrix[j * Grid.Global1DGrid.Count() + i] = 1;

            GlobalVisibilityDistMatrix[i * Grid.Global1DGrid.Count() + j] = value;
            GlobalVisibilityDistMatrix[j * Grid.Global1DGrid.Count() + i] = value;

            // A direct link counts as one turn; the path finder builds turn counts along longer
            // routes from this.
            GlobalVisibilityTurnMatrix[i * Grid.Global1DGrid.Count() + j] = 1;
            GlobalVisibilityTurnMatrix[j * Grid.Global1DGrid.Count() + i] = 1;
        }

        public List<DSCore.Line> FindShortVisibilityPath(DSCore.Point From, DSCore.Point To, out int FromInd, out int Toind)
        {
            // Dynamo points are in metres and the grid in feet, so both ends are scaled before the
            // nearest grid points are found.
            Vector3d From1 = new Vector3d(From.X / Utils.FtToM, From.Y / Utils.FtToM, From.Z / Utils.FtToM),
                     To1 = new Vector3d(To.X / Utils.FtToM, To.Y / Utils.FtToM, To.Z / Utils.FtToM);

            List<int> Paths = new List<int>();

            Grid.GetClosestPointOnGridForFromAndToPoints(From1, To1, out FromInd, out Toind);

            // MaxValue and PositiveInfinity both mean no route, in which case null is returned and
            // no lines are made.
            if (GlobalVisibilityDistMatrix[FromInd * Grid.Global1DGrid.Count() + Toind] == float.MaxValue ||
                GlobalVisibilityDistMatrix[FromInd * Grid.Global1DGrid.Count() + Toind] == float.PositiveInfinity) return null;
            else
            {
                FloydWarshallPathFinder.GetShortestPathIds(GlobalVisibilityNextMatrix, Grid.Global1DGrid.Count(), FromInd, Toind, ref Paths);
                // Remove reads the distance and adjacency matrices to drop needless inner points
                // from the route; it changes only the route, not the matrices.
                FloydWarshallPathFinder.Remove(GlobalVisibilityDistMatrix,
                                                GlobalVisibilityAdjMatrix,
                                               Grid.Global1DGrid.Count(),
                                               Paths
                );
                // The height goes back to metres here, since the line points are scaled from feet
                // to metres.
                return CreateLinesFromPoints(Paths, ViewHeight * Utils.FtToM);
            }
        }


        public List<CLine> FindShortVisibilityCPath(DSCore.Point From, DSCore.Point To, out int FromInd, out int Toind)
        {
            Vector3d From1 = new Vector3d(From.X / Utils.FtToM, From.Y / Utils.FtToM, From.Z / Utils.FtToM),
                     To1 = new Vector3d(To.X / Utils.FtToM, To.Y / Utils.FtToM, To.Z / Utils.FtToM);

            List<int> Paths = new List<int>();

            Grid.GetClosestPointOnGridForFromAndToPoints(From1, To1, out FromInd, out Toind);

            if (GlobalVisibilityDistMatrix[FromInd * Grid.Global1DGrid.Count() + Toind] == float.MaxValue ||
                GlobalVisibilityDistMatrix[FromInd * Grid.Global1DGrid.Count() + Toind] == float.PositiveInfinity) return null;
            else
            {
                FloydWarshallPathFinder.GetShortestPathIds(GlobalVisibilityNextMatrix, Grid.Global1DGrid.Count(), FromInd, Toind, ref Paths);
                FloydWarshallPathFinder.Remove(GlobalVisibilityDistMatrix,
                                                GlobalVisibilityAdjMatrix,
                                               Grid.Global1DGrid.Count(),
                                               Paths
                );
                return CreateLinesFromCPoints(Paths, ViewHeight * Utils.FtToM);
            }
        }

        /// <summary>
        /// It will generate line object from the list of Ids of points, which the paths contains.
        /// </summary>
        /// <param name="path">Path that contains ID of points in the path.</param>
        /// <param name="ZOffset">Offset of the Z of points, if it is required</param>
        /// <returns>The list of lines for the path.</returns>
        private List<DSCore.Line> CreateLinesFromPoints(List<int> path, double ZOffset = 0)
        {
            List<DSCore.Line> lines = new List<DSCore.Line>();

            for (int i = 0; i < path.Count() - 1; i++)
            {
                Vector3d From1 = Grid.Global1DGrid[path[i]] * Utils.FtToM;
                Vector3d To1 = Grid.Global1DGrid[path[i + 1]] * Utils.FtToM;
                // The temporary end points are disposed once the line is made, as Dynamo geometry
                // holds native resources.
                DSCore.Point From = DSCore.Point.ByCoordinates(From1.X, From1.Y, From1.Z + ZOffset);
                DSCore.Point To = DSCore.Point.ByCoordinates(To1.X, To1.Y, To1.Z + ZOffset);
                DSCore.Line line = DSCore.Line.ByStartPointEndPoint(From, To);
                lines.Add(line);
                From.Dispose();
                To.Dispose();
            }

            return lines;
        }


        private List<CLine> CreateLinesFromCPoints(List<int> path, double ZOffset = 0)
        {
            List<CLine> lines = new List<CLine>();

            for (int i = 0; i < path.Count() - 1; i++)
            {
                Vector3d From1 = Grid.Global1DGrid[path[i]] * Utils.FtToM;
                From1.Z += ZOffset;
                Vector3d To1 = Grid.Global1DGrid[path[i + 1]] * Utils.FtToM;
                To1.Z += ZOffset;
                CLine cLine = new CLine(From1, To1);
                lines.Add(cLine);
            }
            return lines;
        }

        /// <summary>
        /// It will calculate Visibility and Shortest relationships of a point to all possible points on the graph.
        /// </summary>
        /// <param name="From">The point to calculate relarionships for.</param>
        /// <returns>Returns an array of relationship properties for the olny given point.</returns>

        public double[][] СalculateVisibilityRelationsMeasures(DSCore.Point From, int PropertiesCount)
        {
            double[][] values;
            int N = Grid.Global1DGrid.Count();
            InitMatrice(N, PropertiesCount, out values);
            Grid.GetClosestPointOnGridForOnePoint(new Vector3d(From.X / Utils.FtToM, From.Y / Utils.FtToM, From.Z / Utils.FtToM), out int fromId);
            int count = Grid.Global1DGrid.Count();

            // Max throws if this row has no reachable entry; the largest reachable turn count then
            // stands in for every point with no route.
            double maxTurns = Enumerable.Take(Enumerable.Skip(GlobalVisibilityTurnMatrix, fromId * N), N).Where(a => a != float.MaxValue && a != float.PositiveInfinity).Max();

            Parallel.For(0, count, pOp, i =>
            {
                int row = i * N;
                for (int j = 0; j < count; j++)
                {
                    // Column 0 sums the finite distances from point i and column 1 counts its
                    // visible points; values are summed across all points j.
                    if (GlobalVisibilityDistMatrix[row + j] != float.MaxValue && GlobalVisibilityDistMatrix[row + j] != float.PositiveInfinity)
                    {
                        values[i][0] += (GlobalVisibilityDistMatrix[row + j]);
                    }
                    if (GlobalVisibilityAdjMatrix[row + j] != float.PositiveInfinity)
                    {
                        values[i][1] += GlobalVisibilityAdjMatrix[row + j];
                    }
                }
                // The start point's own turn value is left at 0.
                if (fromId != i)
                {
                    values[i][2] = (GlobalVisibilityTurnMatrix[fromId * N + i] != float.MaxValue && GlobalVisibilityTurnMatrix[fromId * N + i] != float.PositiveInfinity) ? GlobalVisibilityTurnMatrix[fromId * N + i] : maxTurns;
                }
            });
            var maxDistSum = values.Select(s => s[0]).Max();
            for (int i = 0; i < count; i++)
            {
                // Points whose distance sum is 0 or 1 are set to the largest sum found, so the
                // emptiest points rank with the farthest.
                if (values[i][0] == 1 || values[i][0] == 0) values[i][0] = maxDistSum;
            }
            return values;
        }

        private void InitMatrice(int Count1, int Count2, out double[][] Matrix)
        {
            Matrix = new double[Count1][];
            for (int i = 0; i < Count1; i++)
            {
                Matrix[i] = new double[Count2];
            }
        }
    }
}
