// Stand-in for Dynamo's DesignScript geometry library: plain coordinate classes in metres, only
// the members this project (and the Revit stand-in's conversions) call. Nothing holds native
// resources, so Dispose does nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>Base of every geometry object: disposable, as the callers dispose them.</summary>
    public abstract class DesignScriptEntity : IDisposable
    {
        public virtual void Dispose() { }

        internal static string F(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);
    }

    public class Point : DesignScriptEntity
    {
        private Point(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point ByCoordinates(double x, double y, double z) => new Point(x, y, z);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point Add(Vector vector) => new Point(X + vector.X, Y + vector.Y, Z + vector.Z);

        public double DistanceTo(Point other)
        {
            double dx = other.X - X, dy = other.Y - Y, dz = other.Z - Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() => $"Point(X = {F(X)}, Y = {F(Y)}, Z = {F(Z)})";
    }

    public class Vector : DesignScriptEntity
    {
        private Vector(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector ByCoordinates(double x, double y, double z) => new Vector(x, y, z);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector Add(Vector other) => new Vector(X + other.X, Y + other.Y, Z + other.Z);

        public Vector Scale(double factor) => new Vector(X * factor, Y * factor, Z * factor);

        /// <summary>The unit vector in the same direction; a zero vector stays zero.</summary>
        public Vector Normalized()
        {
            double l = Length;
            return l == 0 ? new Vector(0, 0, 0) : new Vector(X / l, Y / l, Z / l);
        }

        public override string ToString() => $"Vector(X = {F(X)}, Y = {F(Y)}, Z = {F(Z)})";
    }

    /// <summary>A curve: only straight lines exist in this stand-in.</summary>
    public abstract class Curve : DesignScriptEntity
    {
        public abstract Point StartPoint { get; }
        public abstract Point EndPoint { get; }
        public abstract double Length { get; }

        /// <summary>The point at parameter t, 0 at the start and 1 at the end.</summary>
        public abstract Point PointAtParameter(double t);
    }

    public class Line : Curve
    {
        private readonly Point start, end;

        private Line(Point start, Point end) { this.start = start; this.end = end; }

        public static Line ByStartPointEndPoint(Point startPoint, Point endPoint) =>
            new Line(Point.ByCoordinates(startPoint.X, startPoint.Y, startPoint.Z),
                     Point.ByCoordinates(endPoint.X, endPoint.Y, endPoint.Z));

        public override Point StartPoint => start;
        public override Point EndPoint => end;
        public override double Length => start.DistanceTo(end);

        public override Point PointAtParameter(double t) =>
            Point.ByCoordinates(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t, start.Z + (end.Z - start.Z) * t);

        /// <summary>
        /// Points every segmentLength along the line, measured from whichever end is nearer to
        /// point; the ends themselves are not included, so the last piece may be shorter.
        /// </summary>
        public Point[] PointsAtSegmentLengthFromPoint(Point point, double segmentLength)
        {
            double length = Length;
            if (segmentLength <= 0 || length == 0) return new Point[0];
            bool fromEnd = point.DistanceTo(end) < point.DistanceTo(start);
            var result = new List<Point>();
            for (int k = 1; k * segmentLength < length - 1e-9; k++)
            {
                double t = k * segmentLength / length;
                result.Add(PointAtParameter(fromEnd ? 1 - t : t));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Splits the line at the given points (projected onto it), in order from the start;
        /// points at or beyond the ends are ignored.
        /// </summary>
        public Curve[] SplitByPoints(IEnumerable<Point> points)
        {
            double length = Length;
            var cuts = new List<double> { 0 };
            if (length > 0)
            {
                double dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
                cuts.AddRange(points
                    .Select(p => ((p.X - start.X) * dx + (p.Y - start.Y) * dy + (p.Z - start.Z) * dz) / (length * length))
                    .Where(t => t * length > 1e-9 && (1 - t) * length > 1e-9)
                    .OrderBy(t => t));
            }
            cuts.Add(1);
            var pieces = new List<Curve>();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                if ((cuts[i + 1] - cuts[i]) * length <= 1e-9 && cuts.Count > 2) continue;
                pieces.Add(new Line(PointAtParameter(cuts[i]), PointAtParameter(cuts[i + 1])));
            }
            return pieces.ToArray();
        }

        public override string ToString() => $"Line(StartPoint = {start}, EndPoint = {end})";
    }

    /// <summary>A planar surface known by its closed perimeter.</summary>
    public class Surface : DesignScriptEntity
    {
        private Surface(List<Point> points) { PerimeterPoints = points; }

        public static Surface ByPerimeterPoints(IEnumerable<Point> points) => new Surface(points.ToList());

        public IReadOnlyList<Point> PerimeterPoints { get; }
    }

    public class Vertex : DesignScriptEntity
    {
        public Vertex(Point point) { PointGeometry = point; }

        public Point PointGeometry { get; }
    }

    public class Edge : DesignScriptEntity
    {
        public Edge(Curve curve)
        {
            CurveGeometry = curve;
            StartVertex = new Vertex(curve.StartPoint);
            EndVertex = new Vertex(curve.EndPoint);
        }

        public Curve CurveGeometry { get; }
        public Vertex StartVertex { get; }
        public Vertex EndVertex { get; }
    }

    /// <summary>A solid known by its edges, which is all this project reads of it.</summary>
    public class Solid : DesignScriptEntity
    {
        private Solid(Edge[] edges) { Edges = edges; }

        public static Solid ByEdges(IEnumerable<Curve> edges) => new Solid(edges.Select(c => new Edge(c)).ToArray());

        public Edge[] Edges { get; }
    }

    /// <summary>An axis-aligned box.</summary>
    public class BoundingBox : DesignScriptEntity
    {
        private BoundingBox(Point min, Point max) { MinPoint = min; MaxPoint = max; }

        /// <summary>The box spanned by two opposite corners, in any order.</summary>
        public static BoundingBox ByCorners(Point corner1, Point corner2) => new BoundingBox(
            Point.ByCoordinates(Math.Min(corner1.X, corner2.X), Math.Min(corner1.Y, corner2.Y), Math.Min(corner1.Z, corner2.Z)),
            Point.ByCoordinates(Math.Max(corner1.X, corner2.X), Math.Max(corner1.Y, corner2.Y), Math.Max(corner1.Z, corner2.Z)));

        public Point MinPoint { get; }
        public Point MaxPoint { get; }
    }
}
