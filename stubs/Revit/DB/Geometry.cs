// Stand-in for the Revit API's geometry (a CAD host, not rebuilt): every solid is a vertical prism,
// a closed plan polygon extruded from zmin to zmax; faces are planar polygons; edges are bound lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class APIObject : IDisposable
    {
        public virtual void Dispose() { }
    }

    public abstract class GeometryObject : APIObject
    {
    }

    public enum SetComparisonResult { Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract IList<XYZ> Tessellate();
        public Reference Reference { get; internal set; }

        /// <summary>Two lines in plan: Overlap with the crossing point, else Disjoint.</summary>
        public SetComparisonResult Intersect(Curve other, out IntersectionResultArray result)
        {
            result = null;
            // Only X and Y are used, so lines at different heights that cross in plan still give
            // Overlap. Parallel lines give Disjoint, even when they are collinear and overlap.
            // Revit compares the curves in 3D and reports coincident curves as Subset, Superset or
            // Equal.
            XYZ p = GetEndPoint(0), r = GetEndPoint(1) - p, q = other.GetEndPoint(0), s = other.GetEndPoint(1) - q;
            double den = r.X * s.Y - r.Y * s.X;
            if (Math.Abs(den) < 1e-12) return SetComparisonResult.Disjoint;
            XYZ qp = q - p;
            double t = (qp.X * s.Y - qp.Y * s.X) / den, u = (qp.X * r.Y - qp.Y * r.X) / den;
            const double eps = 1e-9;
            if (t < -eps || t > 1 + eps || u < -eps || u > 1 + eps) return SetComparisonResult.Disjoint;
            result = new IntersectionResultArray();
            result.Append(new IntersectionResult { XYZPoint = p + r * t, Parameter = t });
            return SetComparisonResult.Overlap;
        }
        public SetComparisonResult Intersect(Curve other) => Intersect(other, out _);
    }

    public class Line : Curve
    {
        readonly XYZ s, e;
        Line(XYZ s, XYZ e) { this.s = s; this.e = e; }
        public static Line CreateBound(XYZ start, XYZ end)
        {
            // Only lengths under 1e-9 are refused here; Revit refuses any line shorter than the
            // application's short curve tolerance.
            if (start.DistanceTo(end) < 1e-9) throw new ArgumentException("Curve length is too small.");
            return new Line(start, end);
        }
        public XYZ Direction => (e - s).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? s : e;
        public override double Length => s.DistanceTo(e);
        public override XYZ Evaluate(double parameter, bool normalized) => s + (e - s) * (normalized ? parameter : parameter / Length);
        public override IList<XYZ> Tessellate() => new List<XYZ> { s, e };
    }


    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();
        public CurveLoop() { }
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); l.curves.AddRange(curves); return l; }
        public void Append(Curve c) => curves.Add(c);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Edge : GeometryObject
    {
        readonly Line line;
        internal Edge(Line line) { this.line = line; }
        public Curve AsCurve() => line;
        public IList<XYZ> Tessellate() => line.Tessellate();
    }

    public class IntersectionResult : APIObject
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
    }

    public class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        readonly List<IntersectionResult> items = new List<IntersectionResult>();
        public void Append(IntersectionResult r) => items.Add(r);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IntersectionResult this[int i] => items[i];
        public IEnumerator<IntersectionResult> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A planar polygon face; vertices are counter-clockwise seen from outside.</summary>
    public abstract class Face : GeometryObject
    {
        internal List<XYZ> Vertices;
        internal XYZ Normal;
        internal Element Owner;
        public Reference Reference => new Reference(Owner?.Id ?? ElementId.InvalidElementId);

        public double Area
        {
            get
            {
                XYZ sum = XYZ.Zero;
                for (int i = 0; i < Vertices.Count; i++) sum += Vertices[i].CrossProduct(Vertices[(i + 1) % Vertices.Count]);
                return Math.Abs(sum.DotProduct(Normal)) / 2;
            }
        }
        public XYZ ComputeNormal(UV point) => Normal;

        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var loop = new CurveLoop();
            for (int i = 0; i < Vertices.Count; i++) loop.Append(Line.CreateBound(Vertices[i], Vertices[(i + 1) % Vertices.Count]));
            return new List<CurveLoop> { loop };
        }

        // The plane's 2D axes, so that polygon tests can run in the face's plane.
        void Axes(out XYZ u, out XYZ v)
        {
            u = (Math.Abs(Normal.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ).CrossProduct(Normal).Normalize();
            v = Normal.CrossProduct(u);
        }

        internal bool ContainsInPlane(XYZ p, double tol = 1e-9)
        {
            Axes(out XYZ u, out XYZ v);
            var poly = Vertices.Select(q => new[] { q.DotProduct(u), q.DotProduct(v) }).ToList();
            return Polygon.Contains(poly, p.DotProduct(u), p.DotProduct(v), tol);
        }

        /// <summary>Orthogonal projection on the face's plane, UV in its plane axes; null outside the face.</summary>
        public IntersectionResult Project(XYZ point)
        {
            double d = (point - Vertices[0]).DotProduct(Normal);
            XYZ onPlane = point - Normal * d;
            if (!ContainsInPlane(onPlane, 1e-6)) return null;
            Axes(out XYZ u, out XYZ v);
            return new IntersectionResult { XYZPoint = onPlane, UVPoint = new UV(onPlane.DotProduct(u), onPlane.DotProduct(v)) };
        }

        /// <summary>Ear clipping in the face's plane, so concave faces work.</summary>
        public Mesh Triangulate() => Triangulate(0.5);
        public Mesh Triangulate(double levelOfDetail)
        {
            Axes(out XYZ u, out XYZ v);
            var pts = Vertices.Select(q => new[] { q.DotProduct(u), q.DotProduct(v) }).ToList();
            var mesh = new Mesh();
            foreach (var t in Polygon.EarClip(pts)) mesh.Triangles.Add(new MeshTriangle(Vertices[t[0]], Vertices[t[1]], Vertices[t[2]]));
            return mesh;
        }

        /// <summary>Ray (origin + t·dir, t > 0) against the face; t or -1.</summary>
        internal double RayHit(XYZ origin, XYZ dir)
        {
            double den = dir.DotProduct(Normal);
            if (Math.Abs(den) < 1e-12) return -1;
            double t = (Vertices[0] - origin).DotProduct(Normal) / den;
            if (t <= 1e-9) return -1;
            return ContainsInPlane(origin + dir * t, 1e-9) ? t : -1;
        }
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(List<XYZ> vertices, XYZ normal, Element owner) { Vertices = vertices; Normal = normal; Owner = owner; }
        public XYZ Origin => Vertices[0];
    }

    public class Mesh : GeometryObject
    {
        internal List<MeshTriangle> Triangles = new List<MeshTriangle>();
        public int NumTriangles => Triangles.Count;
        public MeshTriangle get_Triangle(int i) => Triangles[i];
        /// <summary>
        /// Lists three points per triangle, so a corner shared by several triangles repeats;
        /// Revit's Mesh.Vertices holds each vertex once.
        /// </summary>
        public IList<XYZ> Vertices => Triangles.SelectMany(t => t.V).ToList();
    }

    public class MeshTriangle : APIObject
    {
        internal XYZ[] V;
        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { V = new[] { a, b, c }; }
        public XYZ get_Vertex(int i) => V[i];
    }

    public class FaceArray : IEnumerable<Face>
    {
        internal List<Face> Items = new List<Face>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Face this[int i] => Items[i];
        public IEnumerator<Face> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        internal List<Edge> Items = new List<Edge>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Edge this[int i] => Items[i];
        public IEnumerator<Edge> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A vertical prism: plan polygon (counter-clockwise) from ZMin to ZMax.</summary>
    public class Solid : GeometryObject
    {
        internal readonly List<double[]> Loop;
        internal readonly double ZMin, ZMax;
        internal readonly Element Owner;
        FaceArray faces;
        EdgeArray edges;

        internal Solid(List<double[]> loop, double zmin, double zmax, Element owner)
        {
            loop = loop.Where((q, i) => { var r = loop[(i + 1) % loop.Count]; return Math.Abs(q[0] - r[0]) + Math.Abs(q[1] - r[1]) > 1e-9; }).ToList();
            if (Polygon.SignedArea(loop) < 0) loop.Reverse();
            Loop = loop; ZMin = zmin; ZMax = zmax; Owner = owner;
        }

        XYZ P(int i, double z) => new XYZ(Loop[i % Loop.Count][0], Loop[i % Loop.Count][1], z);

        public FaceArray Faces
        {
            get
            {
                if (faces != null) return faces;
                faces = new FaceArray();
                int n = Loop.Count;
                faces.Items.Add(new PlanarFace(Enumerable.Range(0, n).Select(i => P(n - i, ZMin)).ToList(), new XYZ(0, 0, -1), Owner));
                faces.Items.Add(new PlanarFace(Enumerable.Range(0, n).Select(i => P(i, ZMax)).ToList(), XYZ.BasisZ, Owner));
                for (int i = 0; i < n; i++)
                {
                    XYZ a = P(i, ZMin), b = P(i + 1, ZMin);
                    XYZ normal = new XYZ(b.Y - a.Y, a.X - b.X, 0).Normalize();
                    faces.Items.Add(new PlanarFace(new List<XYZ> { a, b, P(i + 1, ZMax), P(i, ZMax) }, normal, Owner));
                }
                return faces;
            }
        }

        public EdgeArray Edges
        {
            get
            {
                if (edges != null) return edges;
                edges = new EdgeArray();
                int n = Loop.Count;
                for (int i = 0; i < n; i++) edges.Items.Add(new Edge(Line.CreateBound(P(i, ZMin), P(i + 1, ZMin))));
                for (int i = 0; i < n; i++) edges.Items.Add(new Edge(Line.CreateBound(P(i, ZMax), P(i + 1, ZMax))));
                for (int i = 0; i < n; i++) edges.Items.Add(new Edge(Line.CreateBound(P(i, ZMin), P(i, ZMax))));
                return edges;
            }
        }

        public double Volume => Math.Abs(Polygon.SignedArea(Loop)) * (ZMax - ZMin);
        public double SurfaceArea => Faces.Sum(f => f.Area);

        internal Outline Extent => Outline.Of(Loop.Select(p => new XYZ(p[0], p[1], ZMin)).Concat(Loop.Select(p => new XYZ(p[0], p[1], ZMax))));

        /// <summary>The prism moved by a transform that turns about the vertical axis only.</summary>
        internal Solid Transformed(Transform t)
        {
            var loop = Loop.Select(p => t.OfPoint(new XYZ(p[0], p[1], 0))).Select(q => new[] { q.X, q.Y }).ToList();
            return new Solid(loop, ZMin + t.Origin.Z, ZMax + t.Origin.Z, Owner);
        }

        /// <summary>The prism clipped to an axis-aligned box; null when nothing is left.</summary>
        internal Solid Clip(Outline box)
        {
            double z0 = Math.Max(ZMin, box.MinimumPoint.Z), z1 = Math.Min(ZMax, box.MaximumPoint.Z);
            if (z1 - z0 < 1e-9) return null;
            var poly = Polygon.ClipToRect(Loop, box.MinimumPoint.X, box.MinimumPoint.Y, box.MaximumPoint.X, box.MaximumPoint.Y);
            if (poly.Count < 3 || Math.Abs(Polygon.SignedArea(poly)) < 1e-12) return null;
            return new Solid(poly, z0, z1, Owner);
        }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal readonly List<GeometryObject> Objects = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => Objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Gives back the same geometry and ignores the transform, unlike Revit, which returns a
        /// copy moved by it.
        /// </summary>
        public GeometryElement GetTransformed(Transform t) => this;
    }

    public class GeometryInstance : GeometryObject
    {
        internal GeometryElement Geometry, FamilyGeometry;
        internal Element Owner;
        public GeometryElement GetInstanceGeometry() => Geometry;
        /// <summary>The family's own geometry, in the family's coordinates.</summary>
        public GeometryElement GetSymbolGeometry() => FamilyGeometry;
        public Transform Transform { get; internal set; } = Transform.Identity;
        public ElementType Symbol => (Owner as FamilyInstance)?.Symbol ?? Owner?.Document?.GetElement(Owner.GetTypeId()) as ElementType;
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options : APIObject
    {
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        /// <summary>
        /// Element.get_Geometry reads only View from these options. ComputeReferences changes
        /// nothing here, because faces always build a reference from their owner, whereas Revit
        /// leaves face references null unless it is set.
        /// </summary>
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>Extrudes the first (planar, horizontal) profile loop along +Z into a prism.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options = null)
        {
            // Only the start points of the first loop are read, and extrusionDir and options are
            // ignored, so the prism always rises along +Z from the first point's height. Revit
            // extrudes along the given direction and treats further loops as holes.
            var pts = profileLoops[0].Select(c => c.GetEndPoint(0)).ToList();
            double z = pts[0].Z;
            return new Solid(pts.Select(p => new[] { p.X, p.Y }).ToList(), z, z + extrusionDist, null);
        }
    }

    /// <summary>Plan polygon helpers shared by the solids and faces.</summary>
    internal static class Polygon
    {
        internal static double SignedArea(IList<double[]> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++) { var q = p[i]; var r = p[(i + 1) % p.Count]; a += q[0] * r[1] - r[0] * q[1]; }
            return a / 2;
        }

        internal static bool Contains(IList<double[]> poly, double x, double y, double tol)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double[] a = poly[i], b = poly[j];
                if (DistToSegment(x, y, a, b) <= tol) return true;
                if ((a[1] > y) != (b[1] > y) && x < (b[0] - a[0]) * (y - a[1]) / (b[1] - a[1]) + a[0]) inside = !inside;
            }
            return inside;
        }

        static double DistToSegment(double x, double y, double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1], l = dx * dx + dy * dy;
            double t = l == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / l));
            double px = a[0] + t * dx - x, py = a[1] + t * dy - y;
            return Math.Sqrt(px * px + py * py);
        }

        /// <summary>Triangles as vertex indices, by ear clipping.</summary>
        internal static List<int[]> EarClip(List<double[]> pts)
        {
            var idx = Enumerable.Range(0, pts.Count).ToList();
            if (SignedArea(pts) < 0) idx.Reverse();
            var tris = new List<int[]>();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if (Cross(pts[a], pts[b], pts[c]) <= 1e-12) continue;
                    bool ear = true;
                    foreach (int k in idx)
                        if (k != a && k != b && k != c && InTriangle(pts[k], pts[a], pts[b], pts[c])) { ear = false; break; }
                    if (!ear) continue;
                    tris.Add(new[] { a, b, c });
                    idx.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) break;
            }
            if (idx.Count == 3) tris.Add(new[] { idx[0], idx[1], idx[2] });
            return tris;
        }

        static double Cross(double[] a, double[] b, double[] c) => (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);

        static bool InTriangle(double[] p, double[] a, double[] b, double[] c)
            => Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

        /// <summary>Sutherland–Hodgman clipping of a polygon to a rectangle.</summary>
        internal static List<double[]> ClipToRect(List<double[]> poly, double x0, double y0, double x1, double y1)
        {
            var edges = new Func<double[], double>[] { p => p[0] - x0, p => x1 - p[0], p => p[1] - y0, p => y1 - p[1] };
            var output = poly;
            foreach (var inside in edges)
            {
                var input = output;
                output = new List<double[]>();
                for (int i = 0; i < input.Count; i++)
                {
                    double[] cur = input[i], prev = input[(i + input.Count - 1) % input.Count];
                    double dc = inside(cur), dp = inside(prev);
                    if (dc >= 0)
                    {
                        if (dp < 0) output.Add(Lerp(prev, cur, dp / (dp - dc)));
                        output.Add(cur);
                    }
                    else if (dp >= 0) output.Add(Lerp(prev, cur, dp / (dp - dc)));
                }
                if (output.Count == 0) break;
            }
            return output;
        }

        static double[] Lerp(double[] a, double[] b, double t) => new[] { a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t };
    }
}
