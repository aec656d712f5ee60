/*
 * Computes 3D isovists from vantage points against the triangulated faces of the Revit geometry.
 * The rays are cast either in managed code or by the native acceleration library. In both paths,
 * each ray's end point, owning vantage point and hit element id are appended to three parallel
 * lists of the RIsovist, and one Volume value is stored per vantage point. Outputs then regroups
 * the rays per vantage point and hands back the properties and hit points.
 */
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
    /// 3D isovists: from each vantage point raised by ViewHeight, for every horizontal angle (as in
    /// 2D) a vertical fan of rays centred on the tilt, against the triangles of the geometry's
    /// faces. A vantage point's rays are horizontal-major: ray h·(vertical count) + m. Coordinates
    /// are in feet; Volume in cubic metres.
    /// </summary>
    internal class CIsovist3D
    {
        /// <summary>Rows: names, descriptions, units, and the suffix of styles and analysis views.</summary>
        public static List<List<string>> PropertiesNames = new List<List<string>>()
        {
            new List<string>() { "Volume" },
            new List<string>() { "Volume seen from the vantage point: the sum over the rays of r³/3·cos(elevation)·Δh·Δv." },
            new List<string>() { "m³" },
            new List<string>() { "Isovist3D" },
        };

        internal static RIsovist CalculateIsovist3DCPU(Geometry Geometry, List<Point> VantagePoints, double ViewHeight, double ViewRange, List<Vector> ViewDirections, double HorizontalViewAngle, double VerticalViewAngle, double HorizontalPrecision, double VerticalPrecision, double VerticalTilt, out double[][] Properties, out Vector3d[][] HitPoints)
        {
            // The faces are triangulated once per call, and every ray is tested against the whole
            // triangle list.
            List<CTriangle> triangles = Triangles(Geometry);
            // Both counts include both ends of their span: 90° at precision 10 gives 10 angles and
            // 60° at precision 15 gives 5, so 50 rays per vantage point.
            int horizontalCount = (int)(HorizontalViewAngle / HorizontalPrecision) + 1, verticalCount = (int)(VerticalViewAngle / VerticalPrecision) + 1;
            double dh = HorizontalPrecision * Math.PI / 180, dv = VerticalPrecision * Math.PI / 180, range = ViewRange / Utils.FtToM;
            // ViewHeight is in metres here, like the vantage points, and goes on to the isovist in
            // feet.
            RIsovist Isovist = new RIsovist(VantagePoints.Count, ViewHeight / Utils.FtToM, HorizontalViewAngle);
            for (int v = 0; v < VantagePoints.Count; v++)
            {
                Vector3d eye = Eye(VantagePoints[v], ViewHeight);
                Isovist.VantagePointsFt.Add(eye);
                double volume = 0;
                for (int h = 0; h < horizontalCount; h++)
                {
                    double a = (CIsovist2D.Azimuth(ViewDirections[v]) - HorizontalViewAngle / 2 + h * HorizontalPrecision) * Math.PI / 180;
                    for (int m = 0; m < verticalCount; m++)
                    {
                        // Elevation runs upward from VerticalTilt - VerticalViewAngle/2; example
                        // tilt 0, angle 60, precision 15: -30, -15, 0, 15, 30 degrees.
                        double e = (VerticalTilt - VerticalViewAngle / 2 + m * VerticalPrecision) * Math.PI / 180;
                        Vector3d direction = new Vector3d(Math.Cos(e) * Math.Cos(a), Math.Cos(e) * Math.Sin(a), Math.Sin(e));
                        // A ray that hits nothing returns range and still adds a point at full
                        // range, with face -1.
                        double t = Cast(eye, direction, range, triangles, out int face);
                        AddRay(Isovist, Geometry, v, eye + direction * t, face);
                        // Each ray adds its spherical volume element with t converted to metres;
                        // cos(e) narrows the horizontal step away from the horizon, and
                        // unobstructed rays add a full-range wedge.
                        volume += Math.Pow(t * Utils.FtToM, 3) / 3 * Math.Cos(e) * dh * dv;
                    }
                }
                Isovist.PropertiesPerVantagePoints[v] = new double[] { volume };
            }
            return Outputs(Isovist, out Properties, out HitPoints);
        }

        /// <summary>
        /// The acceleration library casts the rays (the view direction's z carries the tilt) and
        /// computes Volume; the face each ray ends on, which it does not report, is found by casting
        /// toward the hit point.
        /// </summary>
        internal static RIsovist CalculateIsovist3DGPU(Geometry Geometry, List<Point> VantagePoints, double ViewHeight, double ViewRange, List<Vector> ViewDirections, double HorizontalViewAngle, double VerticalViewAngle, double HorizontalPrecision, double VerticalPrecision, double VerticalTilt, string LogPath, out double[][] Properties, out Vector3d[][] HitPoints)
        {
            SharedPoint[] vp = VantagePoints.Select(s => new SharedPoint { x = (float)(s.X / Utils.FtToM), y = (float)(s.Y / Utils.FtToM), z = (float)(s.Z / Utils.FtToM) }).ToArray();
            // The tilt reaches the native routine only through each view direction's z and
            // horizontal length; the view angles and precisions are passed separately.
            double tilt = VerticalTilt * Math.PI / 180;
            SharedPoint[] vd = ViewDirections.Select(s => CIsovist2D.Azimuth(s) * Math.PI / 180)
                .Select(a => new SharedPoint { x = (float)(Math.Cos(tilt) * Math.Cos(a)), y = (float)(Math.Cos(tilt) * Math.Sin(a)), z = (float)Math.Sin(tilt) }).ToArray();
            StringBuilder log = new StringBuilder(256);
            CalculateIsovist3D(vp, vd, vp.Length, ViewHeight / Utils.FtToM, ViewRange / Utils.FtToM, HorizontalViewAngle, HorizontalPrecision, VerticalViewAngle, VerticalPrecision,
                Geometry.SceneObjPath, out SharedPoint[] hits, out float[] props, out int hitsSize, out int propsSize, log, LogPath);
            if (log.ToString().Contains("ERROR")) { throw new Exception(log.ToString()); }

            List<CTriangle> triangles = Triangles(Geometry);
            // Rays per vantage point are inferred from the returned hit count by integer division,
            // not from the angles.
            int raysCount = hitsSize / vp.Length;
            RIsovist Isovist = new RIsovist(vp.Length, ViewHeight / Utils.FtToM, HorizontalViewAngle);
            for (int v = 0; v < vp.Length; v++)
            {
                Vector3d eye = Eye(VantagePoints[v], ViewHeight);
                Isovist.VantagePointsFt.Add(eye);
                // props is read at index v: one Volume value per vantage point.
                Isovist.PropertiesPerVantagePoints[v] = new double[] { props[v] };
                for (int r = v * raysCount; r < (v + 1) * raysCount; r++)
                {
                    Vector3d hit = new Vector3d(hits[r].x, hits[r].y, hits[r].z), direction = hit - eye;
                    int face = -1;
                    // The direction is normalised, and the 1e-3 ft margin past the hit lets the
                    // triangle at the hit pass Cast's strict range test; a hit on the eye keeps
                    // face -1.
                    if (direction.Length > 0) { Cast(eye, direction * (1 / direction.Length), direction.Length + 1e-3, triangles, out face); }
                    AddRay(Isovist, Geometry, v, hit, face);
                }
            }
            return Outputs(Isovist, out Properties, out HitPoints);
        }

        static Vector3d Eye(Point VantagePoint, double ViewHeight)
        {
            // The height is added before conversion, so the point and ViewHeight are both in
            // metres and the result is in feet.
            return new Vector3d(VantagePoint.X, VantagePoint.Y, VantagePoint.Z + ViewHeight) * (1 / Utils.FtToM);
        }

        /// <summary>The triangles of every face; a triangle's id is its face's index.</summary>
        static List<CTriangle> Triangles(Geometry Geometry)
        {
            // A face's triangles carry its index as id, which AddRay later maps to an element
            // through Geometry.FaceToElements.
            List<CTriangle> triangles = new List<CTriangle>();
            for (int f = 0; f < Geometry.Faces.Count; f++)
            {
                Autodesk.Revit.DB.Mesh mesh = Geometry.Faces[f].Triangulate();
                for (int j = 0; j < mesh.NumTriangles; j++)
                {
                    Autodesk.Revit.DB.MeshTriangle t = mesh.get_Triangle(j);
                    triangles.Add(new CTriangle(t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2)) { id = f });
                }
            }
            return triangles;
        }

        /// <summary>Distance along the unit direction to the nearest triangle, at most range; Face is
        /// that triangle's face index, or -1.</summary>
        static double Cast(Vector3d eye, Vector3d direction, double range, List<CTriangle> triangles, out int Face)
        {
            Face = -1;
            foreach (CTriangle triangle in triangles)
            {
                // Only hits nearer than the current best shrink range, so afterwards range is the
                // nearest hit distance and Face its face; ties keep the earlier triangle.
                if (triangle.isIntersect(eye, direction, out Vector3d hit) && (hit - eye).Length < range)
                {
                    range = (hit - eye).Length;
                    Face = triangle.id;
                }
            }
            return range;
        }

        static void AddRay(RIsovist Isovist, Geometry Geometry, int VantagePoint, Vector3d Hit, int Face)
        {
            // The three lists grow together, so a ray has the same index in each.
            Isovist.RaysFt.Add(Hit);
            Isovist.RaysToVantagePoints.Add(VantagePoint);
            // Face -1 means no hit; otherwise the face index maps to its element's integer id.
            Isovist.HitObjectsIdToRays.Add(Face < 0 ? -1 : Geometry.FaceToElements[Face].IntegerValue);
        }

        static RIsovist Outputs(RIsovist Isovist, out double[][] Properties, out Vector3d[][] HitPoints)
        {
            // Properties is the same array object as the isovist's, not a copy.
            Properties = Isovist.PropertiesPerVantagePoints;
            // For each vantage point the whole ray list is scanned, and its rays are kept in cast
            // order.
            HitPoints = Isovist.VantagePointsFt.Select((p, v) => Isovist.RaysFt.Where((r, i) => Isovist.RaysToVantagePoints[i] == v).ToArray()).ToArray();
            return Isovist;
        }
    }
}
