/*
 * Builds a tree over Revit triangles and tests line segments against it, returning either the
 * nearest hit point or only whether anything is hit. CTriangle turns Revit XYZ points into
 * vertices and works out the edges used by its ray test. KDNode.buildKDTree splits triangles by
 * their midpoints along the longest axis of their CBoundingBox. KDNode.hit and hitWthtIntersCalc
 * then walk the tree, skipping any subtree whose box the segment misses
 * (CBoundingBox.hitSeparatingAxis) and running CTriangle.isIntersect on the triangles they reach.
 * SpatialGraph holds a grid and Revit element ids, and turns a path of grid indices into Dynamo
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Revit.Elements;
using RevitServices.Persistence;
using Revit.Elements.Views;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Autodesk.Revit.UI.Selection;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB.Analysis;
using System.Runtime.CompilerServices;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Holds the grid, the geometry and the ids of the Revit elements it was built from, and turns
    /// index paths over Grid.Global1DGrid into DesignScript lines.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class SpatialGraph
    {
        List<Autodesk.Revit.DB.ElementId> ElementIds;

        public AccessibilityGraph AccessibilityGraph;
        public VisibilityGraph VisibilityGraph;

        private Geometry Geometry;
        
        private CMap Grid;

        /// <summary>
        /// Limits any parallel loop that is given these options to one worker per logical
        /// processor.
        /// </summary>
        private ParallelOptions pOp = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

        private Vector3d From = new Vector3d();

        // Constructor for Visualization Grid
        public SpatialGraph(CMap Grid)
        {
            // Only the grid and an empty id list are set here, so Geometry stays null with this
            // constructor.
            this.Grid = Grid;
            ElementIds = new List<Autodesk.Revit.DB.ElementId>();
        }

        /// <summary>
        /// Gathers the ids of the passed Elements and of the geometry's elements into one list,
        /// then checks that the active Revit document has at least one 3D view that is not a
        /// template.
        /// </summary>
        public SpatialGraph(Geometry Geometry, CMap Grid, List<Revit.Elements.Element> Elements, bool isCompare=false, bool AllowDiagonal=false, bool isCUDA=false, double ViewHeight = 1.6)
        {
            this.Geometry = Geometry;
            this.Grid = Grid;
            ElementIds = new List<Autodesk.Revit.DB.ElementId>();

            foreach (Revit.Elements.Element Element in Elements)
            {
                ElementIds.Add(new Autodesk.Revit.DB.ElementId(Element.Id));
            }
            // The geometry's ids are appended after the element ids without removing duplicates.
            ElementIds.AddRange(Geometry.ElementIds.Select(s => new Autodesk.Revit.DB.ElementId(s.Key)));

            Autodesk.Revit.DB.Document Document = DocumentManager.Instance.CurrentDBDocument;
            Autodesk.Revit.DB.FilteredElementCollector collector = new Autodesk.Revit.DB.FilteredElementCollector(Document);
            // View templates are left out, so a project whose only 3D views are templates fails
            // the check below.
            Func<Autodesk.Revit.DB.View3D, bool> isNotTemplate = v3 => !((Autodesk.Revit.DB.View)v3).IsTemplate;
            try
            {
                // First throws when no view matches, and the catch below turns that into a message
                // about the missing 3D view.
                Autodesk.Revit.DB.View3D ActiveView = collector.OfClass(typeof(Autodesk.Revit.DB.View3D))
                    .Cast<Autodesk.Revit.DB.View3D>()
                    .First(isNotTemplate);
            }
            catch (Exception E)
            {
                throw new Exception("There is no 3D View in project.");
            }
        }

        

        /// <summary>
        /// Creates lines from the shortest path between start and end points. 
        /// </summary>
        private List<Line> CreateLinesFromPoints(List<int> path, double ZOffset = 0)
        {
            // A path of n indices gives n - 1 lines, one for each pair of neighbours, so a path
            // with zero or one index returns an empty list.
            List<Line> lines = new List<Line>();
            for (int i = 0; i < path.Count() - 1; i++)
            {
                Autodesk.DesignScript.Geometry.Point startPoint;
                Autodesk.DesignScript.Geometry.Point endPoint;

                // Each grid point is scaled by Utils.FtToM before ZOffset is added, so ZOffset is
                // in the scaled units.
                Vector3d start = Grid.Global1DGrid[path[i]]*Utils.FtToM;
                Vector3d end = Grid.Global1DGrid[path[i + 1]]*Utils.FtToM;

                startPoint = Autodesk.DesignScript.Geometry.Point.ByCoordinates(start.X, start.Y, start.Z+ ZOffset);
                endPoint = Autodesk.DesignScript.Geometry.Point.ByCoordinates(end.X, end.Y, end.Z+ ZOffset);
                Line l = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(startPoint, endPoint);
                lines.Add(l);
                
                // Only the temporary points are disposed once the line exists; the lines
                // themselves go back to the caller.
                startPoint.Dispose();
                endPoint.Dispose();
            }
            return lines;

        }
    }

    /// <summary>
    /// An axis-aligned box around the vertices of a set of triangles, with segment-overlap tests
    /// used to prune the tree search.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class CBoundingBox
    {
        internal Vector3d MinPoint;
        internal Vector3d MaxPoint;

        private List<Vector3d> points;

        private double EPSILON = 1e-7;

        /// <summary>
        /// Min and Max throw on an empty sequence, so at least one triangle is needed.
        /// </summary>
        internal CBoundingBox(List<CTriangle> triangles)
        {
            List<Vector3d> points = new List<Vector3d>();
            foreach (CTriangle T in triangles)
            {
                points.AddRange(T.getVertices());
            }
           
            MinPoint = new Vector3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            MaxPoint = new Vector3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));

            this.points = points;
        }

        /// <summary>
        /// Averages every stored vertex, counting shared vertices once per triangle, so the result
        /// can differ from the box centre; KDNode uses it as the split position.
        /// </summary>
        internal Vector3d getCentroid()
        {
            double X = points.Average(p => p.X);
            double Y = points.Average(p => p.Y);
            double Z = points.Average(p => p.Z);
            return new Vector3d(X, Y, Z);
        }

        /// <summary>
        /// fDst1 and fDst2 are the signed distances of P1 and P2 from one face plane; Hit is where
        /// the segment crosses that plane.
        /// </summary>
        private bool GetIntersection(double fDst1, double fDst2, Vector3d P1, Vector3d P2, ref Vector3d Hit)
        {
            // A product of zero or more means both ends are on the same side or one end lies on
            // the plane, so no strict crossing is reported.
            if ((fDst1 * fDst2) >= 0.0f) return false;
            if (fDst1 == fDst2) return false;
            // Example: fDst1 = -2 and fDst2 = 6 give -(-2) / (6 - (-2)) = 0.25, so Hit lies a
            // quarter of the way from P1 to P2.
            Hit = P1 + (P2 - P1) * (-fDst1 / (fDst2 - fDst1));
            return true;
        }

        /// <summary>
        /// Axis 1, 2 and 3 stand for the X, Y and Z face planes, and each checks only the other two
        /// coordinates, using strict bounds, so a hit on a box edge does not count.
        /// </summary>
        private bool InBox(Vector3d Hit, Vector3d B1, Vector3d B2, int Axis)
        {
            if (Axis == 1 && Hit.Z > B1.Z && Hit.Z < B2.Z && Hit.Y > B1.Y && Hit.Y < B2.Y) return true;
            if (Axis == 2 && Hit.Z > B1.Z && Hit.Z < B2.Z && Hit.X > B1.X && Hit.X < B2.X) return true;
            if (Axis == 3 && Hit.X > B1.X && Hit.X < B2.X && Hit.Y > B1.Y && Hit.Y < B2.Y) return true;
            return false;
        }


        /// <summary>
        /// Separating-axis test between the segment L1–L2 and the box: it returns false as soon as
        /// one axis separates them, and true otherwise.
        /// </summary>
        internal bool hitSeparatingAxis(Vector3d L1, Vector3d L2)
        {
            Vector3d P1 = L1;
            Vector3d P2 = L2;

            Vector3d Min = MinPoint;
            Vector3d Max = MaxPoint;

            // c is half the segment vector, and cv is the segment's midpoint measured from the box
            // centre.
            Vector3d c = (P2 - P1) * 0.5;

            Vector3d extent = (Max - Min) * 0.5;

            Vector3d cv = P1 + c - (Min + Max) * 0.5;

            Vector3d AbsD = c.Absolute();

            // Tests on the three box axes. Example: a box from (0,0,0) to (2,2,2) and a segment
            // from (3,1,1) to (5,1,1) give cv.X = 3 > 1 + 1, so they are separate.
            if (Math.Abs(cv.X) > extent.X + AbsD.X) return false;
            if (Math.Abs(cv.Y) > extent.Y + AbsD.Y) return false;
            if (Math.Abs(cv.Z) > extent.Z + AbsD.Z) return false;

            // Tests on the cross products of the segment direction with each box axis; EPSILON
            // lets near-parallel cases that sit on the limit count as overlapping.
            if (Math.Abs(c.Y * cv.Z - c.Z * cv.Y) > (extent.Y * AbsD.Z + extent.Z * AbsD.Y) + EPSILON) return false;
            if (Math.Abs(c.Z * cv.X - c.X * cv.Z) > (extent.Z * AbsD.X + extent.X * AbsD.Z) + EPSILON) return false;
            if (Math.Abs(c.X * cv.Y - c.Y * cv.X) > (extent.X * AbsD.Y + extent.Y * AbsD.X) + EPSILON) return false;

            return true;
        }

        // Returns true if line intersect AABB
        internal bool hit(Vector3d L1, Vector3d L2)
        {

            Vector3d Hit = null;

            Vector3d Min = MinPoint;
            Vector3d Max = MaxPoint;


            // Fast rejection: both ends lie beyond the same face.
            if (L2.X < Min.X && L1.X < Min.X) return false;
            if (L2.X > Max.X && L1.X > Max.X) return false;
            if (L2.Y < Min.Y && L1.Y < Min.Y) return false;
            if (L2.Y > Max.Y && L1.Y > Max.Y) return false;
            if (L2.Z < Min.Z && L1.Z < Min.Z) return false;
            if (L2.Z > Max.Z && L1.Z > Max.Z) return false;


            // An L1 strictly inside the box counts as a hit. Otherwise each of the six face planes
            // is tested for a crossing that lands inside that face.
            if (L1.X > Min.X && L1.X < Max.X &&
                L1.Y > Min.Y && L1.Y < Max.Y &&
                L1.Z > Min.Z && L1.Z < Max.Z)
            {
                Hit = L1;
                return true;
            }
            else if (
                (GetIntersection(L1.X - Min.X, L2.X - Min.X, L1, L2, ref Hit) && InBox(Hit, Min, Max, 1))
            || (GetIntersection(L1.Y - Min.Y, L2.Y - Min.Y, L1, L2, ref Hit) && InBox(Hit, Min, Max, 2))
            || (GetIntersection(L1.Z - Min.Z, L2.Z - Min.Z, L1, L2, ref Hit) && InBox(Hit, Min, Max, 3))
            || (GetIntersection(L1.X - Max.X, L2.X - Max.X, L1, L2, ref Hit) && InBox(Hit, Min, Max, 1))
            || (GetIntersection(L1.Y - Max.Y, L2.Y - Max.Y, L1, L2, ref Hit) && InBox(Hit, Min, Max, 2))
            || (GetIntersection(L1.Z - Max.Z, L2.Z - Max.Z, L1, L2, ref Hit) && InBox(Hit, Min, Max, 3)))
                return true;

            return false;
        }
    }

    /// <summary>
    /// A triangle with precomputed centroid and edges, offering 2D containment tests and
    /// Möller–Trumbore segment and ray intersection tests.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class CTriangle
    {
        internal Vector3d origin;
        internal Vector3d destination;
        internal Vector3d apex;
        internal Vector3d middle;

        public Vector3d bbmin;
        public Vector3d bbmax;

        private Vector3d edge1;
        private Vector3d edge2;

        /// <summary>
        /// KDNode.hit reports a hit only when the nearest triangle's id is not -1, so ids must be
        /// set for hits to count there.
        /// </summary>
        public int id = -1;

        private double EPSILON = 1e-7;

        /// <summary>
        /// edge1 and edge2 are not set by this constructor, and both isIntersect overloads read
        /// them.
        /// </summary>
        internal CTriangle(Vector3d origin, Vector3d destination, Vector3d apex)
        {
            this.origin = origin;
            this.destination = destination;
            this.apex = apex;
            this.middle = calculateMidPoint();
        }

        public CTriangle(Autodesk.Revit.DB.XYZ xYZ1, Autodesk.Revit.DB.XYZ xYZ2, Autodesk.Revit.DB.XYZ xYZ3)
        {
            this.origin = new Vector3d(xYZ1.X, xYZ1.Y, xYZ1.Z);
            this.destination = new Vector3d(xYZ2.X, xYZ2.Y, xYZ2.Z);
            this.apex = new Vector3d(xYZ3.X, xYZ3.Y, xYZ3.Z);
            this.middle = calculateMidPoint();
            // Both edges start at origin; isIntersect builds its determinant and u, v and t values
            // from them.
            this.edge1 = destination - origin;
            this.edge2 = apex - origin;
        }

        public Vector3d[] getVertices()
        {
            return new Vector3d[3] { origin, destination, apex };
        }

        private Vector3d calculateMidPoint()
        {
            double x = (origin.X + destination.X + apex.X) / 3;
            double y = (origin.Y + destination.Y + apex.Y) / 3;
            double z = (origin.Z + destination.Z + apex.Z) / 3;
            return new Vector3d(x, y, z);
        }

        public Vector3d getMidPoint()
        {
            return middle;
        }

        /// <summary>
        /// Z part of the cross product of (p1 - p3) and (p2 - p3), which gives the side of line
        /// p2–p3 on which p1 lies in the XY plane.
        /// </summary>
        private double sign(Vector3d p1, Vector3d p2, Vector3d p3)
        {
            return (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);
        }

        /// <summary>
        /// Uses only X and Y in the side test. Example: triangle (0,0), (1,0), (0,1) and point
        /// (0.25,0.25) give d1 = 0.25, d2 = 0.5 and d3 = 0.25, all the same sign, so the point is
        /// inside.
        /// </summary>
        public bool isPointInTriangle(Vector3d pt)
        {
            Vector3d Origin = origin;
            Vector3d Destination = destination;
            Vector3d Apex = apex;

            // A point equal to a vertex is reported as outside before the side test runs.
            if (Origin == pt) return false;
            if (Destination == pt) return false;
            if (Apex == pt) return false;

            double d1 = sign(pt, Origin, Destination);
            double d2 = sign(pt, Destination, Apex);
            double d3 = sign(pt, Apex, Origin);

            // A zero value counts as non-negative, so a point on an edge is grouped with the
            // positive side.
            return (d1 < 0.0f) == (d2 < 0.0f) && (d2 < 0.0f) == (d3 < 0.0f);
        }


        /// <summary>
        /// Same test as isPointInTriangle, run on copies of the four points with Z set to 0.
        /// </summary>
        public bool isPointInTrianglePlain(Vector3d _pt)
        {
            Vector3d Origin = new Vector3d (origin.X, origin.Y, 0);
            Vector3d Destination = new Vector3d(destination.X, destination.Y, 0); 
            Vector3d Apex = new Vector3d(apex.X, apex.Y, 0);
            Vector3d pt = new Vector3d(_pt.X, _pt.Y, 0);

            if (Origin == pt) return false;
            if (Destination == pt) return false;
            if (Apex == pt) return false;

            double d1 = sign(pt, Origin, Destination);
            double d2 = sign(pt, Destination, Apex);
            double d3 = sign(pt, Apex, Origin);

            return (d1 < 0.0f) == (d2 < 0.0f) && (d2 < 0.0f) == (d3 < 0.0f);
        }

        

        /// <summary>
        /// Ray/triangle test: t is measured in multiples of rayVector from rayOrigin, and it has no
        /// upper bound, so hits beyond the length of rayVector are returned too.
        /// </summary>
        internal bool isIntersect(Vector3d rayOrigin, Vector3d rayVector, out Vector3d IntersectionPoint)
        {
            IntersectionPoint = null;

            //Begin calculating determinant - also used to calculate u parameter
            Vector3d P = rayVector.CrossProduct(edge2);
            //if determinant is near zero, ray lies in plane of triangle
            double det = edge1.DotProduct(P);
            //NOT CULLING
            if (det > -EPSILON && det < EPSILON) return false;
            // One division, reused to scale u, v and t.
            double inv_det = 1f / det;
            Vector3d tvec = rayOrigin - origin;
            //calculate U parameter and test bound
            double u = inv_det * tvec.DotProduct(P);
            //The intersection lies outside of the triangle
            if (u < 0f || u > 1f) return false;
            Vector3d Q = tvec.CrossProduct(edge1);
            //calculate V parameter and test bound
            double v = inv_det * rayVector.DotProduct(Q);
            //The intersection lies outside of the triangle
            if (v < 0f || u + v > 1f) return false;
            double t = inv_det * edge2.DotProduct(Q);
            // Only hits in front of rayOrigin count; a triangle behind it, or touching rayOrigin,
            // is ignored.
            if (t > EPSILON) //ray intersection
            {
                Vector3d direction = rayVector.Normalize2();
                // The point is placed along the direction of rayVector at a distance of t times
                // its length from rayOrigin.
                IntersectionPoint = rayOrigin + direction * (t * rayVector.Length);
                return true;
            }
            // No hit, no win
            return false;
        }

        /// <summary>
        /// Cheaper overload that returns no point. It accepts only 0 &lt; t &lt; 1, trimmed by
        /// EPSILON, so the segment's ends are excluded.
        /// </summary>
        internal bool isIntersect(Vector3d rayOrigin, Vector3d rayVector)
        {

            //Begin calculating determinant - also used to calculate u parameter
            Vector3d P = rayVector.CrossProduct(edge2);
            //if determinant is near zero, ray lies in plane of triangle
            double det = edge1.DotProduct(P);
            //NOT CULLING
            if (det > -EPSILON && det < EPSILON) return false;
            double inv_det = 1f / det;
            Vector3d tvec = rayOrigin - origin;
            //calculate U parameter and test bound
            double u = inv_det * tvec.DotProduct(P);
            //The intersection lies outside of the triangle
            if (u < 0f || u > 1f) return false;
            Vector3d Q = tvec.CrossProduct(edge1);
            //calculate V parameter and test bound
            double v = inv_det * rayVector.DotProduct(Q);
            //The intersection lies outside of the triangle
            if (v < 0f || u + v > 1f) return false;
            // rayVector runs from one point to the other, so only a hit between the two counts.
            double t = inv_det * edge2.DotProduct(Q);
            // Example: t = 0.5 is a hit halfway along, while t = 1 (the triangle passes through
            // the far end) is rejected.
            if (t > EPSILON && t < 1 - EPSILON) //ray intersection
            {
                return true;
            }
            // No hit, no win
            return false;
        }


        public override string ToString()
        {
            return string.Format("id: {0}", id);
        }
    }

    /// <summary>
    /// A tree node. Every node keeps the full list of triangles below it, and a node with triangles
    /// also has a box around them.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class KDNode
    {
        public List<CTriangle> objects;
        public KDNode left;
        public KDNode right;
        public CBoundingBox bbox = null;
        public KDNode(){}

        /// <summary>
        /// Splits recursively until a node has one triangle or every triangle falls on one side;
        /// depth is only passed on.
        /// </summary>
        public static KDNode buildKDTree(List<CTriangle> objects, int depth)
        {
            KDNode node = new KDNode();
            // Inner nodes keep every triangle too, which lets hit test small inner nodes directly
            // without going down to the leaves.
            node.objects = objects;
            node.left = null; node.right = null;

            // An empty node has no box and no children, and the hit methods return false for it.
            if (objects.Count() == 0)
                return node;

            // A single triangle becomes a leaf whose two children are empty lists, so its
            // child-count checks do not meet null.
            if (objects.Count() == 1)
            {
                node.bbox = new CBoundingBox(objects);
                node.left = new KDNode(); node.right = new KDNode();
                node.left.objects = new List<CTriangle>(); node.right.objects = new List<CTriangle>();

                return node;
            }

            node.bbox = new CBoundingBox(objects);
            List<Vector3d> midpoints = new List<Vector3d>();

            foreach (CTriangle obj in objects)
            {
                midpoints.Add(obj.getMidPoint());
            }

            // The split position is the average vertex, not the middle of the box.
            Vector3d centroid = node.bbox.getCentroid();
            List<CTriangle> left = new List<CTriangle>();
            List<CTriangle> right = new List<CTriangle>();

            // x,y or z
            int axis = getLongestAxis(node.bbox);
            //Split the objects into two groups based on the longest axis of the bounding box
            for (int i = 0; i < objects.Count(); i++)
            {
                CTriangle obj = objects[i];
                Vector3d point = midpoints[i];

                // A midpoint at or below the centroid on the axis goes right. Example: with X
                // chosen and centroid.X = 5, a midpoint at X = 3 goes right and one at X = 7 goes
                // left.
                bool side = true;
                switch (axis)
                {
                    case 0: side = centroid.X >= point.X; break;
                    case 1: side = centroid.Y >= point.Y; break;
                    case 2: side = centroid.Z >= point.Z; break;
                }
                // true - right
                // false - left

                if (side) right.Add(obj);
                else left.Add(obj);

            }

            // If one side is empty, stop splitting
            if (right.Count() == 0 && left.Count() != 0)
            {
                // The non-empty side becomes a child with its own box but is not split further,
                // which ends the recursion when a split does not separate the triangles.
                node.left = new KDNode(); node.right = new KDNode();
                node.left.objects = left; node.left.bbox = new CBoundingBox(left);
                node.right.objects = new List<CTriangle>();
                return node;
            }
            if (right.Count() != 0 && left.Count() == 0)
            {
                node.left = new KDNode(); node.right = new KDNode();
                node.left.objects = new List<CTriangle>();
                node.right.objects = right; node.right.bbox = new CBoundingBox(right);
                return node;
            }

            // Both sides are non-empty here, so each call gets fewer triangles and the recursion
            // ends.
            node.right = buildKDTree(right, depth + 1);
            node.left = buildKDTree(left, depth + 1);
            return node;
        }

        /// <summary>
        /// Returns 0, 1 or 2 for X, Y or Z; on a tie the earlier axis wins, so a 4 × 4 × 2 box
        /// gives X.
        /// </summary>
        private static int getLongestAxis(CBoundingBox bbox)
        {
            Vector3d MinPoint = bbox.MinPoint;
            Vector3d MaxPoint = bbox.MaxPoint;

            double[] axises = new double[3];
            axises[0] = Math.Abs(MaxPoint.X - MinPoint.X);
            axises[1] = Math.Abs(MaxPoint.Y - MinPoint.Y);
            axises[2] = Math.Abs(MaxPoint.Z - MinPoint.Z);

            double max_axis = axises.Max();

            return Array.FindIndex(axises, a => a == max_axis);
        }



        // true lies within
        public static bool hit(KDNode node, Vector3d ray_start, Vector3d ray_end, Vector3d ray_vector, ref Vector3d intersection_point, string node_name)
        {
            // intersection_point - relative 0-0-0
            // same with ray_start, and ray_vector

            if (node.bbox == null)
                return false;

            // Prunes the whole subtree when the segment from ray_start to ray_end misses this
            // node's box.
            if (!node.bbox.hitSeparatingAxis(ray_start, ray_end))
                return false;
            else
            {
                // intersection_point comes in by ref and carries the nearest hit found so far, so
                // later triangles must be closer than it to replace it.
                double currentIntersectionPointDistance = intersection_point == null ? double.MaxValue : intersection_point.DistanceTo(ray_start, 10);

                double collidedIntersectionPointDistance = double.MaxValue;



                // Goes down only when a child has triangles and this node holds more than 10;
                // smaller nodes test all their triangles directly.
                if (((node.left != null && node.left.objects.Count() > 0) || (node.right != null && node.right.objects.Count() > 0)) && node.objects.Count() > 10)
                {

                    // Process Left Node
                    bool res = KDNode.hit(node.left, ray_start, ray_end, ray_vector, ref intersection_point, node_name + "|left|");
                    // The right subtree is not visited once the left reports a hit, so the point
                    // returned is the nearest one in the first subtree that reports a hit.
                    if (res == true)
                        return res;

                    // Process Right Node
                    bool res2 = KDNode.hit(node.right, ray_start, ray_end, ray_vector, ref intersection_point, node_name + "|right|");

                    return res2;

                }
                else
                {

                    // intObjId stays -1 unless a triangle in this node improves on the incoming
                    // intersection_point.
                    int intObjId = -1;
                    for (int i = 0; i < node.objects.Count(); i++)
                    {
                        Vector3d curr_intersection_point = null;

                        if (node.objects[i].isIntersect(ray_start, ray_vector, out curr_intersection_point) == true)
                        {

                            collidedIntersectionPointDistance = curr_intersection_point.DistanceTo(ray_start, 10);

                            // A hit must be closer than the current best and closer than the
                            // length of ray_vector, which cuts off hits past that length.
                            if (collidedIntersectionPointDistance < currentIntersectionPointDistance && collidedIntersectionPointDistance < ray_vector.Length)
                            {
                                intersection_point = curr_intersection_point;
                                currentIntersectionPointDistance = collidedIntersectionPointDistance;
                                intObjId = node.objects[i].id;
                                

                            }


                        }
                    }

                    // Returns true only when this node improved the point, so a node whose hits
                    // are all farther than the incoming intersection_point returns false. A
                    // triangle with id -1 can move the point and still leave this false.
                    if (intersection_point != null && intObjId != -1)
                    {

                        return true;

                    }
                    else
                        return false;



                }
            }
        }

        /// <summary>
        /// Same walk as hit but it stops at the first triangle closer than the length of
        /// ray_vector, with no nearest-hit search and no point returned.
        /// </summary>
        public static bool hitWthtIntersCalc(KDNode node, Vector3d ray_start, Vector3d ray_end, Vector3d ray_vector)
        {
            // intersection_point - relative 0-0-0
            // same with ray_start, and ray_vector

            if (node.bbox == null)
                return false;

            if (!node.bbox.hitSeparatingAxis(ray_start, ray_end))
                return false;
            else
            {



                
                double collidedIntersectionPointDistance = double.MaxValue;



                // The threshold here is 20 triangles, not the 10 used by hit.
                if (((node.left != null && node.left.objects.Count() > 0) || (node.right != null && node.right.objects.Count() > 0)) && node.objects.Count() > 20)
                {

                    // Process Left Node
                    bool res = KDNode.hitWthtIntersCalc(node.left, ray_start, ray_end, ray_vector);
                    if (res == true)
                        return res;

                    // Process Right Node
                    bool res2 = KDNode.hitWthtIntersCalc(node.right, ray_start, ray_end, ray_vector);

                    return res2;

                }
                else
                {

                    for (int i = 0; i < node.objects.Count(); i++)
                    {
                        Vector3d curr_intersection_point = null;

                        if (node.objects[i].isIntersect(ray_start, ray_vector, out curr_intersection_point) == true)
                        {

                            collidedIntersectionPointDistance = curr_intersection_point.DistanceTo(ray_start, 10);

                            // Any hit within the length of ray_vector ends the search, whatever
                            // its distance compared with other triangles.
                            if (collidedIntersectionPointDistance < ray_vector.Length)
                            {
                                return true;

                            }


                        }
                    }

                    return false;

                }
            }
        }
    }
}
