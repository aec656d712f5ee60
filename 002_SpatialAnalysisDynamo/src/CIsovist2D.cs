using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static SpatialAnalysisDynamo.GPU;
using Point = Autodesk.DesignScript.Geometry.Point;
using Vector = Autodesk.DesignScript.Geometry.Vector;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// 2D isovists: from each vantage point, raised by the section height, rays in plan against the
    /// section lines. Ray k of a vantage point leaves at (view direction - ViewAngle/2 + k·Precision)
    /// degrees, counter-clockwise from +X, and ends at the first line or at ViewRange. Coordinates
    /// are in feet; the properties in metres, square metres and degrees.
    /// </summary>
    internal class CIsovist2D
    {
        /// <summary>
        /// Rows: names (in the order of the Isovist2DPropertiesNames node and of every properties
        /// array), descriptions, units, and the suffix of styles and analysis views.
        /// </summary>
        public static List<List<string>> PropertiesNames = new List<List<string>>()
        {
            new List<string>() { "Perimeter", "Area", "AreaDistWeigth", "Compactness", "Circularity", "ConvexDeficiency",
                "RealSurfacePerimeter", "Occlusivity", "OcclusionCount", "StandardDeviation", "Skewness",
                "MinRadialLength", "MaxRadialLength", "MeanRadialLength", "Angularity", "DriftMagnitude", "DriftAngle" },
            new List<string>() { "Length of the isovist polygon's boundary.", "Area of the isovist polygon.",
                "Area of the ray fan weighted by the distance of each fan triangle from the vantage point.",
                "4π·Area / Perimeter²: 1 for a circle.", "Perimeter² / (4π·Area): 1 for a circle.",
                "Share of the convex hull not covered by the isovist.", "Boundary length lying on visible surfaces.",
                "Boundary length open to unseen space.", "Number of open boundary edges.",
                "Standard deviation of the radial lengths.", "Skewness of the radial lengths.",
                "Shortest ray.", "Longest ray.", "Mean ray length.", "Mean absolute turning angle at the polygon's vertices.",
                "Distance from the vantage point to the isovist's centroid.", "Direction to the centroid, counter-clockwise from +X." },
            new List<string>() { "m", "m²", "m", "", "", "", "m", "m", "Counts", "m", "", "m", "m", "m", "°", "m", "°" },
            new List<string>() { "Isovist2D" },
        };

        internal static RIsovist CalculateIsovist2DCPU(Geometry Geometry, CMap Section, List<Point> VantagePoints, double SectionHeightFt, double ViewRange, List<Vector> ViewDirections, double ViewAngle, double Precision)
        {
            int raysCount = (int)(ViewAngle / Precision) + 1;
            RIsovist Isovist = new RIsovist(VantagePoints.Count, SectionHeightFt, ViewAngle);
            for (int v = 0; v < VantagePoints.Count; v++)
            {
                Vector3d eye = Eye(VantagePoints[v], SectionHeightFt);
                Isovist.VantagePointsFt.Add(eye);
                int[] lines = new int[raysCount];
                for (int k = 0; k < raysCount; k++)
                {
                    double a = (Azimuth(ViewDirections[v]) - ViewAngle / 2 + k * Precision) * Math.PI / 180;
                    double t = Cast(eye, Math.Cos(a), Math.Sin(a), ViewRange / Utils.FtToM, Section.SectionLines, out lines[k]);
                    AddRay(Isovist, Section, v, new Vector3d(eye.X + Math.Cos(a) * t, eye.Y + Math.Sin(a) * t, eye.Z), lines[k]);
                }
                Isovist.PropertiesPerVantagePoints[v] = Properties(eye, Isovist.RaysFt.Skip(v * raysCount).ToList(), lines, ViewAngle == 360, Section.SectionLines);
            }
            return Isovist;
        }

        /// <summary>
        /// The acceleration library casts the rays and computes the properties; the line each ray
        /// ends on, which the library does not report, is found by casting toward its hit point.
        /// </summary>
        internal static RIsovist CalculateIsovist2DGPU(Geometry Geometry, CMap Section, List<Point> VantagePoints, double SectionHeightFt, double ViewRange, List<Vector> ViewDirections, double ViewAngle, double Precision)
        {
            SharedPoint[] vp = VantagePoints.Select(s => new SharedPoint { x = (float)(s.X / Utils.FtToM), y = (float)(s.Y / Utils.FtToM), z = (float)(s.Z / Utils.FtToM) }).ToArray();
            SharedPoint[] vd = ViewDirections.Select(s => new SharedPoint { x = (float)s.X, y = (float)s.Y, z = (float)s.Z }).ToArray();
            StringBuilder log = new StringBuilder(256);
            CalculateIsovist2D(vp, vd, vp.Length, Section.SectionLines.ToArray(), Section.SectionLines.Count, SectionHeightFt, ViewRange / Utils.FtToM, ViewAngle, Precision,
                "", out SharedPoint[] hits, out float[] props, out int hitsSize, out int propsSize, log, "");
            if (log.ToString().Contains("ERROR")) { throw new Exception(log.ToString()); }

            int raysCount = (int)(ViewAngle / Precision) + 1;
            RIsovist Isovist = new RIsovist(vp.Length, SectionHeightFt, ViewAngle);
            for (int v = 0; v < vp.Length; v++)
            {
                Vector3d eye = Eye(VantagePoints[v], SectionHeightFt);
                Isovist.VantagePointsFt.Add(eye);
                Isovist.PropertiesPerVantagePoints[v] = props.Skip(v * 17).Take(17).Select(p => (double)p).ToArray();
                for (int r = v * raysCount; r < (v + 1) * raysCount; r++)
                {
                    double dx = hits[r].x - eye.X;
                    double dy = hits[r].y - eye.Y;
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    int line = -1;
                    if (length > 0)
                    {
                        Cast(eye, dx / length, dy / length, length + 1e-3, Section.SectionLines, out line);
                    }
                    AddRay(Isovist, Section, v, new Vector3d(hits[r].x, hits[r].y, eye.Z), line);
                }
            }
            return Isovist;
        }

        static Vector3d Eye(Point VantagePoint, double SectionHeightFt)
        {
            return new Vector3d(VantagePoint.X / Utils.FtToM, VantagePoint.Y / Utils.FtToM, VantagePoint.Z / Utils.FtToM + SectionHeightFt);
        }

        /// <summary>Plan direction in degrees, counter-clockwise from +X; +Y for a vertical one.</summary>
        internal static double Azimuth(Vector ViewDirection)
        {
            if (Math.Abs(ViewDirection.X) + Math.Abs(ViewDirection.Y) < 1e-12) { return 90; }
            return Math.Atan2(ViewDirection.Y, ViewDirection.X) * Utils.ConvertRadToGrad;
        }

        static void AddRay(RIsovist Isovist, CMap Section, int VantagePoint, Vector3d Hit, int Line)
        {
            Isovist.RaysFt.Add(Hit);
            Isovist.RaysToVantagePoints.Add(VantagePoint);
            Isovist.HitObjectsIdToRays.Add(Line < 0 ? -1 : Section.SectionLinesToElementIds[Line]);
        }

        /// <summary>Distance along the unit plan direction (dx, dy) to the nearest line, at most
        /// range; Line is that line's index, or -1.</summary>
        static double Cast(Vector3d eye, double dx, double dy, double range, List<SharedLine> Lines, out int Line)
        {
            Line = -1;
            for (int s = 0; s < Lines.Count; s++)
            {
                double ex = Lines[s].e.x - Lines[s].s.x;
                double ey = Lines[s].e.y - Lines[s].s.y;
                double wx = Lines[s].s.x - eye.X;
                double wy = Lines[s].s.y - eye.Y;
                double den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-12)
                {
                    continue;
                }
                double t = (wx * ey - wy * ex) / den;
                double u = (wx * dy - wy * dx) / den;
                if (t > 1e-6 && t < range && u >= -1e-9 && u <= 1 + 1e-9)
                {
                    range = t;
                    Line = s;
                }
            }
            return range;
        }

        /// <summary>
        /// The 17 properties of one isovist from its ray ends (feet). The polygon is the ray ends,
        /// for 360° without the last one (it repeats the first), else closed through the eye.
        /// </summary>
        static double[] Properties(Vector3d eye, List<Vector3d> hits, int[] lines, bool full, List<SharedLine> Lines)
        {
            double M = Utils.FtToM;
            int n = full ? hits.Count - 1 : hits.Count;
            List<Vector3d> poly = hits.Take(n).ToList();
            if (!full) { poly.Add(eye); }
            int m = poly.Count;

            double perimeter = 0, area2 = 0, cx = 0, cy = 0, turning = 0;
            for (int k = 0; k < m; k++)
            {
                Vector3d a = poly[k], b = poly[(k + 1) % m], c = poly[(k + 2) % m];
                double cross = a.X * b.Y - a.Y * b.X;
                perimeter += Dist(a, b);
                area2 += cross;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
                // turning angle at b
                turning += Math.Abs(Math.Atan2((b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X), (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y)));
            }
            double area = Math.Abs(area2) / 2 * M * M;
            perimeter *= M;

            // Edges between consecutive ray ends: on a surface when both rays end on one line or
            // on lines sharing an end, else open to unseen space.
            double weighted = 0, real = 0, occlusivity = 0, occlusions = 0;
            for (int k = 0; k < (full && n > 1 ? n : n - 1); k++)
            {
                int j = (k + 1) % n;
                Vector3d a = hits[k], b = hits[j];
                double fan = Math.Abs((a.X - eye.X) * (b.Y - eye.Y) - (a.Y - eye.Y) * (b.X - eye.X)) / 2 * M * M;
                weighted += fan * Dist(eye, new Vector3d((eye.X + a.X + b.X) / 3, (eye.Y + a.Y + b.Y) / 3)) * M;
                if (lines[k] >= 0 && lines[j] >= 0 && (lines[k] == lines[j] || SharesEnd(Lines[lines[k]], Lines[lines[j]]))) { real += Dist(a, b) * M; }
                else { occlusivity += Dist(a, b) * M; occlusions++; }
            }

            double[] r = hits.Take(n).Select(h => Dist(eye, h) * M).ToArray();
            double mean = r.Length > 0 ? r.Average() : 0;
            double sd = r.Length > 0 ? Math.Sqrt(r.Average(x => (x - mean) * (x - mean))) : 0;
            double skewness = sd > 1e-12 ? r.Average(x => Math.Pow(x - mean, 3)) / (sd * sd * sd) : 0;

            Vector3d centroid = Math.Abs(area2) > 1e-12 ? new Vector3d(cx / (3 * area2), cy / (3 * area2))
                : new Vector3d(poly.Average(p => p.X), poly.Average(p => p.Y));
            double drift = Dist(eye, centroid) * M;
            double driftAngle = drift > 1e-12 ? (Math.Atan2(centroid.Y - eye.Y, centroid.X - eye.X) * Utils.ConvertRadToGrad + 360) % 360 : 0;
            double hull = HullArea(poly) * M * M;

            return new double[] { perimeter, area, area > 0 ? weighted / area : 0,
                perimeter > 0 ? 4 * Math.PI * area / (perimeter * perimeter) : 0, area > 0 ? perimeter * perimeter / (4 * Math.PI * area) : 0,
                hull > 0 ? (hull - area) / hull : 0, real, occlusivity, occlusions, sd, skewness,
                r.Length > 0 ? r.Min() : 0, r.Length > 0 ? r.Max() : 0, mean,
                m >= 3 ? turning * Utils.ConvertRadToGrad / m : 0, drift, driftAngle };
        }

        static double Dist(Vector3d a, Vector3d b)
        {
            return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }

        /// <summary>Lines whose ends lie within 0.01 ft of each other are connected.</summary>
        static bool SharesEnd(SharedLine a, SharedLine b)
        {
            return new[] { a.s, a.e }.Any(p => new[] { b.s, b.e }.Any(q => Dist(new Vector3d(p.x, p.y), new Vector3d(q.x, q.y)) <= 0.01));
        }

        /// <summary>Positive when o, a, b turn counter-clockwise.</summary>
        static double Turn(Vector3d o, Vector3d a, Vector3d b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>Area of the convex hull (monotone chain).</summary>
        static double HullArea(List<Vector3d> points)
        {
            List<Vector3d> sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            List<Vector3d> hull = new List<Vector3d>();
            // The lower chain, then the upper chain over the points in reverse order.
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (Vector3d p in sorted)
                {
                    while (hull.Count >= start + 2 && Turn(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
                sorted.Reverse();
            }
            double area2 = 0;
            for (int k = 0; k < hull.Count; k++)
            {
                Vector3d a = hull[k];
                Vector3d b = hull[(k + 1) % hull.Count];
                area2 += a.X * b.Y - a.Y * b.X;
            }
            return Math.Abs(area2) / 2;
        }
    }
}
