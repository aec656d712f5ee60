/*
 * Builds a line-of-sight graph over a set of vantage points in a Revit model and answers path and
 * summary queries on it. The constructor converts the points to feet, sets up four flattened N×N
 * row-major matrices (adjacency, distance, turns, next), and collects each element's triangles
 * with its bounding box. CalculateCPU tests every pair of points against those triangles and then
 * runs the Floyd-Warshall step. CalculateGPU hands the points and the scene file path to a native
 * library, which fills the matrices instead. One of the two must run before the path and measure
 * queries, because these read only the matrices.
 */
using Autodesk.DesignScript.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Geometry;
using RevitServices.Persistence;
using Autodesk.Revit.DB;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using static SpatialAnalysisDynamo.GPU;
using Face = Autodesk.Revit.DB.Face;
using Mesh = Autodesk.Revit.DB.Mesh;
using Solid = Autodesk.Revit.DB.Solid;
using Line = Autodesk.DesignScript.Geometry.Line;

namespace SpatialAnalysisDynamo
{
    [IsVisibleInDynamoLibrary(false)]
    public class VisibilityGraphSimple
    {
        /// <summary>
        /// Flattened N×N matrices indexed as i * N + j, where N is the vantage point count;
        /// unreached cells hold +infinity (adjacency) or float.MaxValue (distance, turns).
        /// </summary>
        public float[] GlobalVisibilityAdjMatrix;
        public float[] GlobalVisibilityDistMatrix;
        public float[] GlobalVisibilityTurnMatrix;
        public int[] GlobalVisibilityNextMatrix;

        /// <summary>
        /// Supplies the scene file path for the native call and, for elements it already holds, the
        /// faces used instead of Revit geometry.
        /// </summary>
        private Geometry Geometry;
        private List<ElementId> ElementIds;
        /// <summary>
        /// Triangles per element, kept parallel to ElementBB so that index k in one matches index k
        /// in the other.
        /// </summary>
        private List<List<CTriangle>> ElementTriangles;
        //min,max
        private List<Tuple<Vector3d, Vector3d>> ElementBB;
        /// <summary>
        /// Vantage points in feet, already raised by the section height; path and measure queries
        /// snap inputs to the nearest of these.
        /// </summary>
        public List<Vector3d> VantagePoints;

        /// <summary>
        /// Maximum link length in feet, applied only when UseLinkSize is true.
        /// </summary>
        private double LinkSizeFt = 600;

        private View3D View3D;
        private Document doc;

        public double GridZLift = 0;
       
        public double SectionHeightFt = 0;

        private bool UseLinkSize = false;

        /// <summary>
        /// Shared by Build, the Floyd-Warshall step and the relations measures so that each uses at
        /// most one thread per processor.
        /// </summary>
        ParallelOptions pOp = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

        public VisibilityGraphSimple(Geometry Geometry, List<Autodesk.DesignScript.Geometry.Point> VantagePoints, List<ElementId> ElementIds, View3D View3D,
                                     double SectionHeightFt,
                                     double LinkSizeFt,
                                     bool UseLinkSize)
        {

            this.Geometry = Geometry;
            // Dividing by 0.3048 turns metres into feet; the section height is then added so every
            // sight line is tested at eye level rather than at floor level.
            this.VantagePoints = VantagePoints.Select(s =>
                                new Vector3d(s.X / 0.3048,s.Y / 0.3048, s.Z / 0.3048-GridZLift+SectionHeightFt)).ToList();
            this.ElementIds = ElementIds;
            this.View3D = View3D;
            this.LinkSizeFt = LinkSizeFt;
            this.SectionHeightFt = SectionHeightFt;
            this.UseLinkSize = UseLinkSize;

            doc = DocumentManager.Instance.CurrentDBDocument;

            // Sizes the matrices for N points and fills them with their "not connected" values;
            // the graph is not built yet.
            InitMatrices(VantagePoints.Count());

            ExtractTriangles(Geometry, ElementIds, View3D);
        }

        /// <summary>
        /// Native counterpart of Build plus the path step; SizeParamIndex 9 points at matrixSize,
        /// so the marshaller uses the returned count as the length of all four output arrays.
        /// </summary>
        [DllImport("acceleration.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CalculateVisibilityGraph([In] SharedPoint[] vp, int size,double vh, double ls, string path,
                                                           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out float[] hits,
                                                           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out float[] dist,
                                                           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out float[] turns,
                                                           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out int[] parent,
                                                           out int matrixSize,
                                                           [MarshalAs(UnmanagedType.LPStr)] StringBuilder log,
                                                           string logPath
                                                           );

        public void CalculateCPU()
        {
            // Resets the matrices first, so a second call starts from an empty graph rather than
            // adding to the previous one.
            InitMatrices(VantagePoints.Count());
            Build();

            // The adjacency matrix is only read here, while next, distance and turns are passed by
            // ref and carry the results.
            FloydWarshallPathFinder.CalculateFloydWarshalEqualityCheckParallel(pOp,
                                                                               GlobalVisibilityAdjMatrix,
                                                                               ref GlobalVisibilityNextMatrix,
                                                                               ref GlobalVisibilityDistMatrix,
                                                                               ref GlobalVisibilityTurnMatrix,
                                                                               VantagePoints.Count());
        }


        public void CalculateGPU()
        {

            // Buffer the native code writes its log into; any text containing "ERROR" aborts the
            // run below.
            StringBuilder log = new StringBuilder(256);
            // The native side takes single-precision coordinates, so the feet values are narrowed
            // to float here.
            SharedPoint[] vp = VantagePoints.Select(s => new SharedPoint() { x = (float)s.X, y = (float)s.Y, z = (float)s.Z }).ToArray();
            int rlen;
            // Passing 0 as the link size when UseLinkSize is false turns off the length limit; the
            // four out arrays replace the ones made by the constructor, and rlen receives their
            // length.
            CalculateVisibilityGraph(vp, VantagePoints.Count(), 0, UseLinkSize ? LinkSizeFt : 0, Geometry.SceneObjPath, out GlobalVisibilityAdjMatrix, out GlobalVisibilityDistMatrix, out GlobalVisibilityTurnMatrix, out GlobalVisibilityNextMatrix, out rlen, log, "");

            if (log.ToString().Contains("ERROR"))
            {
                throw new Exception(log.ToString());
            }

            // Normalises the returned adjacency: any infinite entry becomes +infinity and every
            // other entry becomes 1. For example, a returned 37.5 becomes 1, and -infinity becomes
            // +infinity.
            for (int i = 0; i < rlen; i++)
            {
                this.GlobalVisibilityAdjMatrix[i] = float.IsInfinity(this.GlobalVisibilityAdjMatrix[i]) ? float.PositiveInfinity : 1;
            }
        }



        private void ExtractTriangles(Geometry Geometry, List<ElementId> ElementIds, View3D View3D)
        {
            // Fine detail so the triangulated faces follow the element's full modelled shape.
            Options op = new Options();
            op.DetailLevel = ViewDetailLevel.Fine;
            op.ComputeReferences = true;

            ElementTriangles = new List<List<CTriangle>>();
            ElementBB = new List<Tuple<Vector3d, Vector3d>>();

            foreach (var elementId in ElementIds)
            {

                Element e = doc.GetElement(elementId);
                // Elements with no box in this view are skipped entirely, so ElementTriangles and
                // ElementBB can be shorter than ElementIds and their indices need not match it.
                BoundingBoxXYZ bb = e.get_BoundingBox(View3D);

                if (bb == null)
                    continue;

                Vector3d min = new Vector3d(bb.Min.X, bb.Min.Y, bb.Min.Z);
                Vector3d max = new Vector3d(bb.Max.X, bb.Max.Y, bb.Max.Z);

                // Elements not in Geometry are read from Revit directly; the others reuse
                // Geometry's faces mapped to this element.
                if (!Geometry.ElementIds.ContainsKey(elementId.IntegerValue))
                {
                    GeometryElement eGeometry = e.get_Geometry(op);

                    // Collects faces from top-level solids and, below, from solids inside
                    // instances, using GetInstanceGeometry so those faces come back already placed
                    // in model coordinates.
                    List<FaceArray> solidFaceArray = eGeometry.Where(s => s is Solid).Select(s => s as Solid).Select(s => s.Faces).ToList();
                    IEnumerable<GeometryElement> geometryInstances = eGeometry.Where(s => s is GeometryInstance).Select(s => s as GeometryInstance).Select(s => s.GetInstanceGeometry());

                    solidFaceArray.AddRange(geometryInstances.SelectMany(s => s).Select(s => s as Solid).Where(s => s != null).Select(s => s.Faces));

                    List<CTriangle> CTriangles = new List<CTriangle>();
                    foreach (var faceArray in solidFaceArray)
                    { 
                        for (int j = 0; j < faceArray.Size; j++)
                        {
                            Face face = faceArray[j];

                            Mesh m = face.Triangulate();

                            for (int i = 0; i < m.NumTriangles; i++)
                            {
                                MeshTriangle mt = m.get_Triangle(i);
                                // Triangles from this branch carry the element's box; those built
                                // in the other branch do not.
                                CTriangle ctri = new CTriangle(mt.get_Vertex(0), mt.get_Vertex(1), mt.get_Vertex(2)) { bbmax = max, bbmin = min };
                                CTriangles.Add(ctri);
                            }
                        }
                    }
                    ElementTriangles.Add(CTriangles);
                    ElementBB.Add(new Tuple<Vector3d, Vector3d>(min, max));
                }
                else
                {
                    // Finds every face id whose mapped element matches this one by integer value.
                    var FaceIds = Geometry.FaceToElements.Where(s => s.Value.IntegerValue == elementId.IntegerValue).Select(s => s.Key);
                    List<CTriangle> tris = new List<CTriangle>();
                    foreach(var fid in FaceIds)
                    {
                        Mesh m = Geometry.Faces[fid].Triangulate();
                        for (int i = 0; i < m.NumTriangles; i++)
                        {
                            MeshTriangle mt = m.get_Triangle(i);
                            CTriangle ctri = new CTriangle(mt.get_Vertex(0), mt.get_Vertex(1), mt.get_Vertex(2));
                            tris.Add(ctri);
                        }
                    }
                    ElementTriangles.Add(tris);
                    // Both branches add one box per kept element, which keeps ElementBB aligned
                    // with ElementTriangles.
                    ElementBB.Add(new Tuple<Vector3d, Vector3d>(min, max));
                }
            }
        }


        private void InitMatrices(int Count)
        {
            GlobalVisibilityAdjMatrix = new float[Count* Count];
            GlobalVisibilityDistMatrix = new float[Count* Count];
            GlobalVisibilityTurnMatrix = new float[Count* Count];
            GlobalVisibilityNextMatrix = new int[Count* Count];
            for (int i = 0; i < Count * Count; i++)
            {
                GlobalVisibilityAdjMatrix[i] = float.PositiveInfinity;
                GlobalVisibilityDistMatrix[i] = float.MaxValue;
                GlobalVisibilityTurnMatrix[i] = float.MaxValue;
                // Each entry starts as its row index: with Count 3, entry 5 is row 1, column 2, so
                // it starts as 1.
                GlobalVisibilityNextMatrix[i] = i / Count;
            }
        }



        public void Build()
        {
            // Each pair is visited from both ends, once as (i, j) and once as (j, i); each visit
            // that finds a clear line writes both symmetric cells.
            Parallel.For(0, VantagePoints.Count(), pOp, i =>
            {
                var v1 = VantagePoints[i];
                Vector3d source = new Vector3d(v1.X, v1.Y, v1.Z);
                for (int j = 0; j < VantagePoints.Count(); j++)
                {
                    var v2 = VantagePoints[j];
                    Vector3d target = new Vector3d(v2.X, v2.Y, v2.Z);
                    float dist = (float)v1.DistanceTo(v2, 10);

                    // With UseLinkSize only pairs within LinkSizeFt are tested and linked.
                    if (!UseLinkSize || dist <= LinkSizeFt)
                    {
                        // A pair is linked only when no element triangle blocks the segment
                        // between the two points.
                        if (!CheckIntersectionKD(source, target))
                            AddToGlobalVisibilityAdjMatrix(i, j, dist);
                    }
                }
            }
            );
        }
        private bool CheckIntersectionKD(Vector3d source, Vector3d target)
        {
            // The direction is not normalised: its length equals the distance between the two
            // points, so the triangle test receives the full segment.
            Vector3d dir = target - source;
            // Scans the elements one by one, using each bounding box as a cheap filter before
            // testing that element's triangles; the first hit ends the search.
            for (int k = 0; k < ElementBB.Count(); k++)
            {
                var bb = ElementBB[k];
                Vector3d min = bb.Item1;
                Vector3d max = bb.Item2;
                if (Utils.AABBHitRay(source, target, dir, min, max))
                {
                    foreach (var ct in ElementTriangles[k])
                    {
                        if (ct.isIntersect(source, dir))
                            return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Writes both (i, j) and (j, i), so the graph stays symmetric; a direct link counts as one
        /// turn and its distance is the straight-line length in feet.
        /// </summary>
        private void AddToGlobalVisibilityAdjMatrix(int i, int j, float value)
        {
            GlobalVisibilityAdjMatrix[i * VantagePoints.Count() + j] = 1;
            GlobalVisibilityAdjMatrix[j * VantagePoints.Count() + i] = 1;

            GlobalVisibilityDistMatrix[i * VantagePoints.Count() + j] = value;
            GlobalVisibilityDistMatrix[j * VantagePoints.Count() + i] = value;

            GlobalVisibilityTurnMatrix[i * VantagePoints.Count() + j] = 1;
            GlobalVisibilityTurnMatrix[j * VantagePoints.Count() + i] = 1;
        }


        public List<Line> FindShortVisibilityPath(Autodesk.DesignScript.Geometry.Point From, Autodesk.DesignScript.Geometry.Point To, out int FromInd, out int Toind)
        {
            // Converts the query points to feet and adds the same section height as the vantage
            // points, so the nearest-point search compares like with like.
            Vector3d fromFt = new Vector3d(From.X / 0.3048, From.Y / 0.3048, From.Z / 0.3048 + SectionHeightFt);
            Vector3d toFt = new Vector3d(To.X / 0.3048, To.Y / 0.3048, To.Z / 0.3048 + SectionHeightFt);

            List<int> path = new List<int>();

            GetClosestPointOnGridForFromAndToPoints(fromFt,
                                                    toFt,
                                                    out FromInd,
                                                    out Toind);

            // Either "not connected" value in the distance cell means there is no path between the
            // two snapped points, and null is returned.
            if (GlobalVisibilityDistMatrix[FromInd * VantagePoints.Count() + Toind] == float.MaxValue ||
                GlobalVisibilityDistMatrix[FromInd * VantagePoints.Count() + Toind] == float.PositiveInfinity)
                return null;

            // Rebuilds the sequence of point indices from the next matrix, from FromInd to Toind.
            FloydWarshallPathFinder.GetShortestPathIds(GlobalVisibilityNextMatrix, VantagePoints.Count(), FromInd, Toind, ref path);
            // Remove reads the distance and adjacency matrices to drop needless inner points
            // from the path; it changes only the path, not the matrices.
            FloydWarshallPathFinder.Remove(GlobalVisibilityDistMatrix, GlobalVisibilityAdjMatrix, VantagePoints.Count(), path);
            // Returns one line per pair of neighbouring path points, so a path with k points gives
            // k-1 lines.
            return CreateLinesFromPoints(path,0);
        }

        /// <summary>
        /// Same query as FindShortVisibilityPath, but returns CLine objects instead of Dynamo
        /// geometry.
        /// </summary>
        public List<CLine> FindShortVisibilityCPath(Autodesk.DesignScript.Geometry.Point From, Autodesk.DesignScript.Geometry.Point To, out int FromInd, out int Toind)
        {
            Vector3d fromFt = new Vector3d(From.X / 0.3048, From.Y / 0.3048, From.Z / 0.3048 + SectionHeightFt);
            Vector3d toFt = new Vector3d(To.X / 0.3048, To.Y / 0.3048, To.Z / 0.3048 + SectionHeightFt);

            List<int> path = new List<int>();

            GetClosestPointOnGridForFromAndToPoints(fromFt,
                                                    toFt,
                                                    out FromInd,
                                                    out Toind);

            if (GlobalVisibilityDistMatrix[FromInd * VantagePoints.Count() + Toind] == float.MaxValue ||
                GlobalVisibilityDistMatrix[FromInd * VantagePoints.Count() + Toind] == float.PositiveInfinity)
                return null;

            FloydWarshallPathFinder.GetShortestPathIds(GlobalVisibilityNextMatrix, VantagePoints.Count(), FromInd, Toind, ref path);
            FloydWarshallPathFinder.Remove(GlobalVisibilityDistMatrix, GlobalVisibilityAdjMatrix, VantagePoints.Count(), path);
            return CreateLinesFromCPoints(path, 0);
        }


        List<Autodesk.DesignScript.Geometry.Line> CreateLinesFromPoints(List<int> path,double ZOffset = 0)
        {
            var result = new List<Autodesk.DesignScript.Geometry.Line>();
            for (int i = 0; i < path.Count() - 1; i++)
            {
                // Multiplying by 0.3048 turns the stored feet back into metres for Dynamo.
                Vector3d v1 = VantagePoints[path[i]] * (0.3048);
                Vector3d v2 = VantagePoints[path[i + 1]] * (0.3048);
                Autodesk.DesignScript.Geometry.Point p1 = Autodesk.DesignScript.Geometry.Point.ByCoordinates(v1.X, v1.Y, v1.Z + ZOffset);
                Autodesk.DesignScript.Geometry.Point p2 = Autodesk.DesignScript.Geometry.Point.ByCoordinates(v2.X, v2.Y, v2.Z + ZOffset);
                var line = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(p1, p2);
                result.Add(line);

                // Only the temporary end points are disposed here; the lines go to the caller.
                p1.Dispose();
                p2.Dispose();
            }
            return result;
        }

        List<CLine> CreateLinesFromCPoints(List<int> path, double ZOffset = 0)
        {
            var result = new List<CLine>();
            for (int i = 0; i < path.Count() - 1; i++)
            {
                // ZOffset is added after the conversion, so it is in metres.
                Vector3d v1 = VantagePoints[path[i]] * (0.3048);
                v1.Z += ZOffset;
                Vector3d v2 = VantagePoints[path[i + 1]] * (0.3048);
                v2.Z += ZOffset;
                CLine line = new CLine(v1, v2);
                result.Add(line);
            }
            return result;
        }
        //---------------------------relations measures---------------------------
        public double[][] СalculateVisibilityRelationsMeasures(Autodesk.DesignScript.Geometry.Point From,int PropertiesCount)
        {
            // One row per vantage point and PropertiesCount columns, all starting at 0; columns 0
            // to 2 are written below, so PropertiesCount must be at least 3.
            double[][] Values;
            int fromId;

            int N = VantagePoints.Count();
            InitMatrice(N, PropertiesCount, out Values);

            GetClosestPointOnGridForOnePoint(new Vector3d(From.X / 0.3048, From.Y / 0.3048, From.Z / 0.3048 + SectionHeightFt), out fromId);

            int count = VantagePoints.Count();

            // Largest finite turn count from the snapped point; LINQ Max throws
            // InvalidOperationException if that row has no finite entry.
            float maxTurns = GlobalVisibilityTurnMatrix.Skip(fromId * N).Take(N).Where(a => a != float.MaxValue && a != float.PositiveInfinity).Max();
            Parallel.For(0, count, pOp, i =>
            {
                int row = i * N;
                for (int j = 0; j < count; j++)
                {
                    // Column 0 sums the finite distances in row i.
                    if (GlobalVisibilityDistMatrix[row + j] != float.MaxValue && GlobalVisibilityDistMatrix[row + j] != float.PositiveInfinity)
                    {
                        Values[i][0] += GlobalVisibilityDistMatrix[row + j];
                    }
                    // Column 1 sums the adjacency entries that are not infinite; with entries of 1
                    // this is the number of points linked to i.
                    if (GlobalVisibilityAdjMatrix[row + j] != float.PositiveInfinity)
                    {
                        Values[i][1] += GlobalVisibilityAdjMatrix[row + j];
                    }
                }
                // Column 2 holds the turn count from the snapped point to i, or maxTurns when i
                // cannot be reached; the snapped point's own entry stays 0.
                if (fromId != i)
                {
                    Values[i][2] = (GlobalVisibilityTurnMatrix[(fromId * N) + i] != (float.MaxValue) && GlobalVisibilityTurnMatrix[(fromId * N) + i] != float.PositiveInfinity) ?
                                  (GlobalVisibilityTurnMatrix[(fromId * N) + i]) : maxTurns;
                }
            });
            // Rows whose distance sum is exactly 0 or 1.0 are given the largest sum instead. For
            // example, a point with no finite distances sums to 0 and then takes the maximum.
            double maxDistSum = Values.Select(s => s[0]).Max();
            for (int i = 0; i < count; i++)
            {
                if (Values[i][0] == 1.0 || Values[i][0] == 0)
                    Values[i][0] = maxDistSum;
            }

            return Values;
        }
        private void InitMatrice(int Count1, int Count2, out double[][] Matrix)
        {
            Matrix = new double[Count1][];
            for (int i = 0; i < Count1; i++)
            {
                Matrix[i] = new double[Count2];
            }
        }

        /// <summary>
        /// Linear scan over all vantage points; the strict comparison keeps the lowest index on a
        /// tie, and an empty list leaves PointInd at -1.
        /// </summary>
        public void GetClosestPointOnGridForOnePoint(Vector3d Point, out int PointInd)
        {
            PointInd = -1;
            double dist = double.MaxValue;

            for (int i = 0; i < VantagePoints.Count; i++)
            {
                double dist1 = Point.DistanceTo(VantagePoints[i], 10);
                if (dist1 < dist)
                {
                    dist = dist1;
                    PointInd = i;
                }
            }

        }

        /// <summary>
        /// Finds the nearest vantage point for both query points in a single pass, with the same
        /// tie and empty-list behaviour as the one-point version.
        /// </summary>
        public void GetClosestPointOnGridForFromAndToPoints(Vector3d From,
                                                            Vector3d To,
                                                            out int FromInd,
                                                            out int ToInd)
        {
            FromInd = -1;
            ToInd = -1;
            double distFT = double.MaxValue;
            double distTT = double.MaxValue;
            for (int i = 0; i < VantagePoints.Count; i++)
            {
                double distF = From.DistanceTo(VantagePoints[i], 10);
                double distT = To.DistanceTo(VantagePoints[i], 10);
                if (distF < distFT)
                {
                    distFT = distF;
                    FromInd = i;
                }
                if (distT < distTT)
                {
                    distTT = distT;
                    ToInd = i;
                }
            }
        }
    }
}
