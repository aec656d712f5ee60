/*
 * Wraps native routines in acceleration.dll that compute visibility and accessibility graphs, 2D
 * and 3D isovists and per-element ray hits, and converts Dynamo and Revit data to and from them.
 * Inputs are packed into arrays of SharedPoint and SharedLine, and lengths are mostly divided by
 * Utils.FtToM before the call. The graph and isovist wrappers throw when the returned log contains
 * "ERROR", then read the flat output arrays in fixed-size blocks per vantage point. The 2D isovist
 * first gathers obstacle segments at the view height with a temporary section view and writes them
 * as a triangle OBJ file, whose path the native call receives. Object visibility triangulates
 * element faces into a temporary OBJ, maps each hit triangle back to its element, and paints the
 * counts through Revit's analysis display, taking hit points in the raw form that GPUIsovist3D
 * returns.
 */
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using RevitServices.Persistence;
using RevitServices.Transactions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Line = Autodesk.DesignScript.Geometry.Line;
using Point = Autodesk.DesignScript.Geometry.Point;
using Face = Autodesk.Revit.DB.Face;
using Solid = Autodesk.Revit.DB.Solid;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Holds only static wrappers; the internal constructor keeps code outside the assembly from
    /// creating instances.
    /// </summary>
    public class GPU
    {
        /// <summary>
        /// Sequential layout keeps x, y and z as three consecutive floats, so an array of these
        /// crosses to native code as a packed buffer of float triples; field order and types must
        /// match the native side.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SharedPoint
        {
            public float x;
            public float y;
            public float z;
        }

        /// <summary>
        /// Two points, start s then end e, laid out as six consecutive floats; GetSectionLinesLoc
        /// fills these and the 2D isovist passes them as obstacles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SharedLine
        {
            public SharedPoint s, e;
        }

        /// <summary>
        /// SizeParamIndex 8 is the zero-based position of matrixSize, so the marshaller sizes hits,
        /// dist, turns and parent from the count the native call writes there. The log
        /// StringBuilder is a caller-allocated buffer that receives text.
        /// </summary>
        [DllImport("acceleration.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        unsafe static extern void CalculateVisibilityGraph(SharedPoint[] vp, int size, double vh,
            string path, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] out float[] hits,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] out float[] dist,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] out float[] turns,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] out int[] parent, out int matrixSize,
            [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder log,
            string logPath);

        /// <summary>
        /// Same scheme as the visibility call without turns; index 7 is matrixSize, which sizes
        /// hits, dist and parent.
        /// </summary>
        [DllImport("acceleration.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        unsafe static extern void CalculateAccessibilityGraph(SharedPoint[] vp, int size, double LinkSize,
            string path, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out float[] hits,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out float[] dist,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out int[] parent, out int matrixSize,
            [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder log,
            string logPath);

        /// <summary>
        /// hits is sized by hitsSize (index 12) and props by propsSize (index 13), so the two
        /// outputs can differ in length. obst carries sizeobst segments, and one count, sizevd,
        /// describes both vp and vd.
        /// </summary>
        [DllImport("acceleration.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern void CalculateIsovist2D(SharedPoint[] vp, SharedPoint[] vd, int sizevd,
            SharedLine[] obst, int sizeobst, double ViewHeight, double ViewRange, double HorizontalViewAngle,
            double HorizontalPrecision,
            string path, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 12)] out SharedPoint[] hits,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 13)] out float[] props, 
            out int hitsSize, out int propsSize, [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder log,
            string logPath);

        /// <summary>
        /// Like the 2D call but with no obstacle array, so the scene reaches the native side only
        /// through path; vertical angle and step join the horizontal ones, and indices 12 and 13
        /// again point at hitsSize and propsSize.
        /// </summary>
        [DllImport("acceleration.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern void CalculateIsovist3D(SharedPoint[] vp, SharedPoint[] vd, int sizevd,
            double ViewHeight, double ViewRange, double HorizontalViewAngle, double HorizontalPrecision, double VerticalViewAngle, double VerticalPrecision,
            string path, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 12)] out SharedPoint[] hits,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 13)] out float[] props,
            out int hitsSize, out int propsSize, [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder log,
            string logPath);

        /// <summary>
        /// hp is described by two counts, sizehpx and sizehpy, which GPUObjectVisibility fills with
        /// the vantage count and the hit points per vantage; hits and tri are both sized by
        /// matrixSize (index 9).
        /// </summary>
        [DllImport("acceleration.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        unsafe static extern void CalculateObjectVisibility(SharedPoint[] vp, int size, SharedPoint[] hp,
            int sizehpx, int sizehpy, string path, double ViewHeight,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out SharedPoint[] hits,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out int[] tri, out int matrixSize,
            [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder log,
            string logPath);

        internal GPU()
        {
        }

        /// <summary>
        /// Sends every grid point to the native visibility routine and wraps the returned matrices
        /// in a new SpatialGraph over the same grid.
        /// </summary>
        [MultiReturn(new[] { "SpatialGraph", "Time" })]
        private static Dictionary<string, object> GPUBuildVisibilityGraph(Geometry Geometry, CMap Grid, bool UseLinkSize = false, double ViewHeight = 1.6, string LogPath = "")
        {
            var sw = Stopwatch.StartNew();
            // size tells the native side how many SharedPoints vp holds; both come from the same
            // Global1DGrid in the same order.
            var size = Grid.Global1DGrid.Count();
            var vp = Grid.Global1DGrid.Select(s => new SharedPoint { x = (float)s.X, y = (float)s.Y, z = (float)s.Z }).ToArray();
            float[] hits, dist, turns;
            int[] parent;
            int matrixSize = 0;
            // Only the path is passed; this method does not write the file, so the native routine
            // gets whatever revit.obj is in the temp folder.
            var filepath = System.IO.Path.GetTempPath() + "revit.obj";

            StringBuilder log = new StringBuilder(256);

            // The view height is divided by Utils.FtToM, while the grid points in vp are passed as
            // float casts without conversion.
            CalculateVisibilityGraph(vp, size, ViewHeight / Utils.FtToM, filepath, out hits, out dist, out turns, out parent, out matrixSize, log, LogPath);


            // Any log text containing "ERROR" aborts the method, with the whole log as the
            // exception message, before any output array is read.
            if (log.ToString().Contains("ERROR"))
            {
                throw new Exception(log.ToString());
            }

            // The graph records the ViewHeight (metres) that the native side used.
            var VisibilityGraph = new VisibilityGraph(Grid, ViewHeight);
            // The adjacency matrix is rebuilt from hits, while dist, turns and parent are stored
            // exactly as returned.
            VisibilityGraph.GlobalVisibilityAdjMatrix = new float[matrixSize];
            VisibilityGraph.GlobalVisibilityDistMatrix = dist;
            VisibilityGraph.GlobalVisibilityTurnMatrix = turns;
            VisibilityGraph.GlobalVisibilityNextMatrix = parent;

            for (int i = 0; i < matrixSize; i++)
            {
                // Infinite hits, positive or negative, become PositiveInfinity and every other
                // value, NaN included, becomes 1, so the matrix holds only two values: hits {3.2,
                // inf, 0} give {1, inf, 1}.
                if (float.IsInfinity(hits[i]))
                    VisibilityGraph.GlobalVisibilityAdjMatrix[i] = float.PositiveInfinity;
                else
                    VisibilityGraph.GlobalVisibilityAdjMatrix[i] = 1;
            }

            // Only the VisibilityGraph part of this SpatialGraph is filled.
            SpatialGraph SpatialGraph = new SpatialGraph(Grid);
            SpatialGraph.VisibilityGraph = VisibilityGraph;

            sw.Stop();
            // ElapsedMilliseconds is a long, so time / 1000 gives truncated whole seconds: 2750 ms
            // reports 2.
            var time = sw.ElapsedMilliseconds;

            return new Dictionary<string, object>
            {
                { "SpatialGraph", SpatialGraph },
                { "Time", time / 1000 }
            };
        }

        /// <summary>
        /// Same flow as the visibility graph for walkable links: grid points go to the native
        /// accessibility routine, and its matrices are wrapped in a new SpatialGraph.
        /// </summary>
        [MultiReturn(new[] { "SpatialGraph", "Time" })]
        private static Dictionary<string, object> GPUBuildAccessibilityGraph(Geometry Geometry, CMap Grid, bool AllowDiagonal = false, string LogPath = "")
        {
            var sw = Stopwatch.StartNew();
            var size = Grid.Global1DGrid.Count();
            var vp = Grid.Global1DGrid.Select(s => new SharedPoint { x = (float)s.X, y = (float)s.Y, z = (float)s.Z }).ToArray();
            float[] hits, dist;
            int[] parent;
            int matrixSize = 0;
            var filepath = System.IO.Path.GetTempPath() + "revit.obj";

            // AllowDiagonal picks which grid distance is sent as link size, Grid.DiagonalDist when
            // true and Grid.CellSize otherwise; like the grid points, neither is divided by
            // Utils.FtToM.
            var linkSize = AllowDiagonal ? Grid.DiagonalDist : Grid.CellSize;
            StringBuilder log = new StringBuilder(256);

            CalculateAccessibilityGraph(vp, size, linkSize, filepath, out hits, out dist, out parent, out matrixSize, log, LogPath);

            if (log.ToString().Contains("ERROR"))
            {
                throw new Exception(log.ToString());
            }

            // Only the AccessibilityGraph part of the new SpatialGraph is filled; dist and parent
            // are stored as returned.
            var AccessibilityGraph = new AccessibilityGraph(Grid);
            AccessibilityGraph.GlobalAccessAdjMatrix = new float[matrixSize];
            AccessibilityGraph.GlobalAccessDistMatrix = dist;
            AccessibilityGraph.GlobalAccessNextMatrix = parent;

            // Same two-value rebuild as the visibility graph: infinite hits become
            // PositiveInfinity, everything else 1.
            for (int i = 0; i < matrixSize; i++)
            {
                if (float.IsInfinity(hits[i]))
                    AccessibilityGraph.GlobalAccessAdjMatrix[i] = float.PositiveInfinity;
                else
                    AccessibilityGraph.GlobalAccessAdjMatrix[i] = 1;
            }

            var SpatialGraph = new SpatialGraph(Grid);
            SpatialGraph.AccessibilityGraph = AccessibilityGraph;
            sw.Stop();
            var time = sw.ElapsedMilliseconds;

            return new Dictionary<string, object>
            {
                { "SpatialGraph", SpatialGraph },
                { "Time", time / 1000 }
            };
        }

        /// <summary>
        /// Cuts the model at the view height into obstacle segments, writes them as the scene file,
        /// runs the native 2D isovist for every vantage point and turns the returned hit points
        /// into Dynamo lines. HitPoints and PropertiesNames are returned as 0, and Properties is
        /// the native props array unchanged.
        /// </summary>
        [MultiReturn(new[] { "Rays", "HitPoints", "Properties", "PropertiesNames", "Time" })]
        private static Dictionary<string, object> GPUIsovist2D(Geometry Geometry,
            Autodesk.DesignScript.Geometry.BoundingBox BoundingBox, List<Autodesk.DesignScript.Geometry.Point> VantagePoints,
            [DefaultArgument("1.6")] double ViewHeight, [DefaultArgument("20.0")] double ViewRange, 
            [DefaultArgument("Vector.ByCoordinates(0, 1, 0)")] List<Vector> ViewDirections,
            double ViewAngle = 360, double Precision = 10, bool CreateRays = false, string LogPath = "")
        {
            // ViewHeight and ViewRange are divided by Utils.FtToM before reaching Revit and the
            // native side; ViewAngle and Precision pass through unchanged.
            var ViewHeightFeet = ViewHeight / Utils.FtToM;
            var sw = Stopwatch.StartNew();

            // Vantage coordinates are divided by Utils.FtToM, while the view directions below are
            // cast to float without scaling.
            var vp = VantagePoints.Select(s => new SharedPoint { x = (float)(s.X / Utils.FtToM), y = (float)(s.Y / Utils.FtToM), z = (float)(s.Z / Utils.FtToM) }).ToArray();
            var vd = ViewDirections.Select(s => new SharedPoint { x = (float)(s.X), y = (float)(s.Y), z = (float)(s.Z) }).ToArray();



            // This name matches the file that CreateFake3DSceneFromLines writes into the same temp
            // folder, and this path is what the native call is given.
            var filepath = System.IO.Path.GetTempPath() + "revit2d.obj";
            StringBuilder log = new StringBuilder(256);
            SharedPoint[] hit;
            float[] props;
            int hitsSize = 0;
            int propsSize = 0;

            // Obstacles are gathered and the scene file is written before the native call, and
            // both use ViewHeightFeet as the cut height.
            var lines = GetSectionLinesLoc(Geometry, BoundingBox, ViewHeightFeet);
            CreateFake3DSceneFromLines(lines);

            // vp.Count() is passed as the count for both vp and vd, and lines.Count() as the
            // obstacle count.
            CalculateIsovist2D(vp, vd, vp.Count(), lines.ToArray(), lines.Count(), ViewHeightFeet, ViewRange / Utils.FtToM, ViewAngle, Precision
                , filepath, out hit, out props, out hitsSize, out propsSize, log, LogPath);
            if (log.ToString().Contains("ERROR"))
            {
                throw new Exception(log.ToString());
            }

            //Create Rays
            var RaysPerVantage = ((int)(ViewAngle / Precision) + 1);
            // Rays per vantage is the angle divided by the step, truncated, plus one: 360 and 10
            // give 37, and 100 and 30 give 3 + 1 = 4.
            var revitRays = new List<Line>();
            
            // The hit array is read in fixed blocks, with vantage point i owning indices i *
            // RaysPerVantage to i * RaysPerVantage + RaysPerVantage - 1. The native side must use the
            // same ray count.
            for (int i = 0; i < vp.Count(); i++)
            {
                // Each ray starts at the vantage X and Y with Z replaced by ViewHeight, in Dynamo
                // units, and ends at the hit point multiplied back by Utils.FtToM.
                var v = Point.ByCoordinates(VantagePoints[i].X, VantagePoints[i].Y, ViewHeight);
                for (int j = 0; j < RaysPerVantage; j++)
                {
                    var idx = i * RaysPerVantage + j;
                    var p2 = Point.ByCoordinates(hit[idx].x * Utils.FtToM, hit[idx].y * Utils.FtToM, hit[idx].z * Utils.FtToM);
                    revitRays.Add(Line.ByStartPointEndPoint(v, p2));
                    // The end point is disposed once its line is built, and the shared start point
                    // after its vantage's last ray.
                    p2.Dispose();
                }
                v.Dispose();
            }

            sw.Stop();
            var time = sw.ElapsedMilliseconds;

            return new Dictionary<string, object>
            {
                { "Rays", revitRays },
                {"HitPoints", 0 },
                { "Properties", props},
                {"PropertiesNames", 0 },
                { "Time", time / 1000 }
            };
        }

        /// <summary>
        /// Runs the native 3D isovist from each vantage point against the scene file named by
        /// FilePath, returning one Dynamo line per ray, the raw hit coordinates and the native
        /// props array.
        /// </summary>
        [MultiReturn(new[] { "Rays", "HitPoints", "Properties", "PropertiesNames", "Time" })]
        private static Dictionary<string, object> GPUIsovist3D(Geometry Geometry, List<Autodesk.DesignScript.Geometry.Point> VantagePoints,
            [DefaultArgument("1.6")] double ViewHeight, [DefaultArgument("20.0")] double ViewRange, [DefaultArgument("Vector.ByCoordinates(0, 1, 0)")] List<Vector> ViewDirections,
            double HorizontalViewAngle = 360, double HorizontalPrecision = 10, double VerticalViewAngle = 90.0, double VerticalPrecision = 10,
            bool CreateRays = false, string LogPath = "", string FilePath = "")
        {
            var ViewHeightFeet = ViewHeight / Utils.FtToM;
            var sw = Stopwatch.StartNew();

            var vp = VantagePoints.Select(s => new SharedPoint { x = (float)(s.X / Utils.FtToM), y = (float)(s.Y / Utils.FtToM), z = (float)(s.Z / Utils.FtToM) }).ToArray();
            var vd = ViewDirections.Select(s => new SharedPoint { x = (float)(s.X), y = (float)(s.Y), z = (float)(s.Z) }).ToArray();

            // FilePath goes straight to the native call; nothing is written here, so the scene is
            // whatever file the caller names.
            var filepath = FilePath;
            StringBuilder log = new StringBuilder(256);
            SharedPoint[] hit;
            float[] props;
            int hitsSize = 0, propsSize = 0;

            // As in the 2D isovist, vp.Count() is the count for both vp and vd, and lengths are
            // divided by Utils.FtToM while angles and steps are not.
            CalculateIsovist3D(vp, vd, vp.Count(), ViewHeightFeet, ViewRange / Utils.FtToM, HorizontalViewAngle, HorizontalPrecision, VerticalViewAngle, VerticalPrecision
                , filepath, out hit, out props, out hitsSize, out propsSize, log, LogPath);
            if (log.ToString().Contains("ERROR"))
            {
                throw new Exception(log.ToString());
            }

            //Create Rays
            var RaysPerVantage = ((int)(HorizontalViewAngle / HorizontalPrecision) + 1) * ((int)(VerticalViewAngle / VerticalPrecision) + 1);
            // Horizontal and vertical ray counts multiply: (360 / 10 + 1) * (90 / 10 + 1) = 37 *
            // 10 = 370 rays per vantage, read from hit in blocks of that size.
            var revitRays = new List<Line>();
            // hitPoints keeps the native coordinates without multiplying by Utils.FtToM, in
            // vantage-major order; GPUObjectVisibility takes them in this form and splits them
            // evenly per vantage.
            List<Vector3d> hitPoints = new List<Vector3d>();
            for (int i = 0; i < vp.Count(); i++)
            {
                var v = Point.ByCoordinates(VantagePoints[i].X, VantagePoints[i].Y, ViewHeight);
                for (int j = 0; j < RaysPerVantage; j++)
                {
                    
                    var idx = i * RaysPerVantage + j;
                    var p2 = Point.ByCoordinates(hit[idx].x * Utils.FtToM, hit[idx].y * Utils.FtToM, hit[idx].z * Utils.FtToM);
                    revitRays.Add(Line.ByStartPointEndPoint(v, p2));
                    hitPoints.Add(new Vector3d(hit[idx].x, hit[idx].y, hit[idx].z));
                    p2.Dispose();
                }
                v.Dispose();
            }

            sw.Stop();
            var time = sw.ElapsedMilliseconds;

            return new Dictionary<string, object>
            {
                { "Rays", revitRays },
                {"HitPoints", hitPoints},
                { "Properties", props},
                {"PropertiesNames", 0 },
                { "Time", time / 1000 }
            };
        }

        /// <summary>
        /// Casts rays from each vantage toward given hit points against a triangle mesh of the
        /// elements, counts the hits per element and per vantage, and paints each element's count
        /// onto its faces in the active view.
        /// </summary>
        [MultiReturn(new[] { "RayHitsPerObject", "RayHitsPerPoint", "RayHitsPerObjectPercentage" })]
        private static Dictionary<string, object> GPUObjectVisibility(List<Revit.Elements.Element> Elements,
            List<Autodesk.DesignScript.Geometry.Point> VantagePoints, List<Vector3d> HitPoints, double Min = 0.0, double Max = 1.0, 
            double ViewHeight = 1.6, string StyleName = "ObjectVisibility")
        {
            var sw = Stopwatch.StartNew();
            List<string> Measures = new List<string> { "Hits" };
            var doc = DocumentManager.Instance.CurrentDBDocument;
            int regId = -1;
            var view = doc.ActiveView;

            // An existing manager is deleted in its own transaction and a new one is created, so
            // each run starts the view with no earlier results; Measures has one entry, so the
            // manager carries one measurement.
            SpatialFieldManager sfm = SpatialFieldManager.GetSpatialFieldManager(view);
            if (null == sfm)
                sfm = SpatialFieldManager.CreateSpatialFieldManager(view, Measures.Count());
            else
            {
                using(var t = new Transaction(doc))
                {
                    t.Start("DELETE AVF Display Style");
                    doc.Delete(sfm.Id);
                    t.Commit();
                }
                sfm = SpatialFieldManager.CreateSpatialFieldManager(view, Measures.Count());
            }

                


            sfm.SetMeasurementNames(Measures);

            Utils.CreateStyle(doc, StyleName, true);
            // These are the four corners of a face's unit UV square; every face below gets one
            // value at all four, so each face shows a single colour.
            IList<UV> uvPts = new List<UV>() { new UV(0, 0), new UV(0, 1), new UV(1, 0), new UV(1, 1) };
            IList<ValueAtPoint> valList = new List<ValueAtPoint>();

            IList<int> schemaIds = sfm.GetRegisteredResults();

            // With no registered schema, one named StyleName is registered; otherwise the first
            // existing id is reused as it is.
            if (schemaIds.Count() == 0)
            {
                var schema = new Autodesk.Revit.DB.Analysis.AnalysisResultSchema(StyleName, StyleName);
                regId = sfm.RegisterResult(schema);
            }
            else
            {
                regId = schemaIds.First();
            }

            List<List<Autodesk.Revit.DB.Face>> FacesForElements = new List<List<Autodesk.Revit.DB.Face>>();
            Options geomOpt = new Options();
            geomOpt.DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Coarse;
            geomOpt.ComputeReferences = true;

            List<MeshTriangle> triangles = new List<MeshTriangle>();
            // Maps an inclusive (first, last) range of triangle indices to the element's position
            // in Elements, which turns triangle indices from the native call back into elements.
            Dictionary<Tuple<int, int>, int> triidxtoelementidx = new Dictionary<Tuple<int, int>, int>();
            for (int i = 0; i < Elements.Count(); i++)
            {
                var element = Elements[i];
                List<Face> ElementFaces = new List<Face>();

                Autodesk.Revit.DB.Element rvtElem = element.InternalElement;
                GeometryElement el = rvtElem.get_Geometry(geomOpt);

                el = el.GetTransformed(Autodesk.Revit.DB.Transform.Identity);
                List<Autodesk.Revit.DB.FaceArray> faceArrayList =
                    el.Where(s => s is Solid).Select(s => s as Solid).Select(s => s.Faces).ToList();

                //Get Geometry from internal GeometryInstance
                var blockInstances = el.Where(s => s is GeometryInstance).Select(s => s as GeometryInstance);
                var blockGeometry = blockInstances.Select(s => s.GetInstanceGeometry());
                // Faces inside family instances live in the instance geometry, in the model's
                // coordinates. Without this step, instance-based elements would contribute no
                // triangles and could never be hit.
                faceArrayList.AddRange(
                    blockGeometry.SelectMany(s => s)
                    .Select(s => s as Solid).Where(s => s != null)
                    .Select(s => s.Faces).ToList());
                // triidxbefore is where this element's triangles will start in the shared list.
                var triidxbefore = triangles.Count();


                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrayList)
                {
                    for (int j = 0; j < faceArray.Size; j++)
                    {
                        Autodesk.Revit.DB.Face f = faceArray[j];
                        ElementFaces.Add(f);

                        // Every face is triangulated and its triangles are appended in order, so a
                        // list index is also the triangle's position in the OBJ file written
                        // below.
                        var mesh = f.Triangulate();
                        for (int k = 0; k < mesh.NumTriangles; k++)
                        {
                            triangles.Add(mesh.get_Triangle(k));
                        }
                    }
                }
                // Each element owns the inclusive triangle range from triidxbefore to triangleidx.
                // For example, with 10 triangles before it and 4 of its own, the range is (10,
                // 13). An element with no triangles gets no range (two in a row would give the
                // same key), so no index falls to it.
                var triangleidx = triangles.Count() - 1;
                if (triangleidx >= triidxbefore)
                    triidxtoelementidx.Add(new Tuple<int, int>(triidxbefore, triangleidx), i);
                // FacesForElements keeps the untriangulated faces in Elements order for painting
                // later, with an entry even for an element with no faces.
                FacesForElements.Add(ElementFaces);
            }

            var objlist = new List<string>();
            //Create a temporary .obj with the original geometry
            var vertices = new List<string>();
            var faces = new List<string>();
            // Each triangle writes its own three vertices with none shared, so triangle i uses
            // vertices 3i+1 to 3i+3 in the OBJ's 1-based numbering: triangle 0 is f 1 2 3, and
            // triangle 2 is f 7 8 9. Replacing commas with dots keeps decimals such as 1,5
            // readable as 1.5 where the culture writes commas.
            for (int i = 0; i < triangles.Count(); i++)
            {
                vertices.Add((($@"v {(float)triangles[i].get_Vertex(0).X} {(float)triangles[i].get_Vertex(0).Y} {(float)triangles[i].get_Vertex(0).Z}").Replace(",",".")));
                vertices.Add(($@"v {(float)triangles[i].get_Vertex(1).X} {(float)triangles[i].get_Vertex(1).Y} {(float)triangles[i].get_Vertex(1).Z}").Replace(",", "."));
                vertices.Add(($@"v {(float)triangles[i].get_Vertex(2).X} {(float)triangles[i].get_Vertex(2).Y} {(float)triangles[i].get_Vertex(2).Z}").Replace(",", "."));
                faces.Add(($@"f {i*3+1} {i*3+2} {i*3+3}"));
            }
            // All vertex lines come before all face lines, as the face indices assume.
            objlist.AddRange(vertices);
            objlist.AddRange(faces);

            // The GUID gives each run its own temp file, so concurrent or repeated runs do not
            // overwrite one another. It is deleted once the native call has read it.
            var path = System.IO.Path.GetTempPath() + "revitobj" + Guid.NewGuid() + ".obj";
            File.WriteAllLines(path, objlist);

            // Vantage points are divided by Utils.FtToM, but hit points are cast as they are,
            // matching the unscaled HitPoints that GPUIsovist3D returns.
            var vpsensor = VantagePoints.Select(s => new SharedPoint { x = (float)(s.X / Utils.FtToM), y = (float)(s.Y / Utils.FtToM), z = (float)(s.Z / Utils.FtToM) }).ToArray();
            var posray = HitPoints.Select(s => new SharedPoint { x = (float)s.X, y = (float)s.Y, z = (float)s.Z }).ToArray();
            StringBuilder log = new StringBuilder(256);
            var ViewHeightFeetVisibility = ViewHeight / Utils.FtToM;
            string logPath = "";
            SharedPoint[] hits;
            int[] triIdx;
            int hitsSize = 0;
            // numpoints is each vantage's share of HitPoints by integer division: 740 points over
            // 2 vantages gives 370, and any remainder is dropped. With no vantage points this
            // division throws.
            int numpoints = HitPoints.Count() / vpsensor.Count();
            // hp is described as vpsensor.Count() blocks of numpoints, and triIdx is read below at
            // i * numpoints + j in the same vantage-major order.
            CalculateObjectVisibility(vpsensor, vpsensor.Count(), posray, vpsensor.Count(), numpoints, path,
                ViewHeightFeetVisibility
                , out hits, out triIdx, out hitsSize, log, logPath);
            // The scene file is removed right after the native call; if that call throws, the file
            // stays in the temp folder.
            File.Delete(path);

            int[] TotalScore = new int[Elements.Count()];
            float[] TotalScorePercentage = new float[Elements.Count()];
            int[] RayHitsPerPoint = new int[VantagePoints.Count()];

            for (int i = 0; i < VantagePoints.Count(); i++)
            {
                for (int j = 0; j < numpoints; j++)
                {
                    int hitidx = i * numpoints + j;
                    // -1 in triIdx marks a ray that hit no triangle; any other value is looked up
                    // in the range map, and First throws when no range contains it.
                    if (triIdx[hitidx] != -1)
                    {
                        var elementRange = triidxtoelementidx
                            .Where(el => (el.Key.Item1 <= triIdx[hitidx] && el.Key.Item2 >= triIdx[hitidx])).First();

                        // Each hit is counted twice: once for the element owning the triangle and
                        // once for the vantage that cast the ray.
                        TotalScore[elementRange.Value]++;
                        RayHitsPerPoint[i]++;
                    }
                }
            }
            //Create result list
            var PercentScale = 100.0f / HitPoints.Count();
            // Percentages are shares of all HitPoints, not of one vantage's rays: with 740 points
            // each hit is worth 100 / 740, so 74 hits on an element make 10%.
            for (int i = 0; i < Elements.Count(); i++)
            {
                TotalScorePercentage[i] = TotalScore[i] * PercentScale;
            }


            //Color Sensors in Elements
            Solid legendCube = Utils.CreateCube(0.01);
            // Two faces of a small cube carry the constant values Max and Min, so the registered
            // results always include both alongside the element scores.
            var SpatialFieldPointMaxId = sfm.AddSpatialFieldPrimitive(legendCube.Faces[0], Autodesk.Revit.DB.Transform.Identity);
            FieldDomainPoints fdPntMax = new FieldDomainPointsByUV(uvPts);
            FieldValues vValMax = new FieldValues(Enumerable.Repeat(new ValueAtPoint(new double[] { Max }), 4).ToList<ValueAtPoint>());
            // The legend primitives use the same corner points and result schema regId as the
            // element faces.
            sfm.UpdateSpatialFieldPrimitive(SpatialFieldPointMaxId, fdPntMax, vValMax, regId);
            var SpatialFieldPointMinId = sfm.AddSpatialFieldPrimitive(legendCube.Faces[1], Autodesk.Revit.DB.Transform.Identity);
            FieldDomainPoints fdPntMin = new FieldDomainPointsByUV(uvPts);
            FieldValues vValMin = new FieldValues(Enumerable.Repeat(new ValueAtPoint(new double[] { Min }), 4).ToList<ValueAtPoint>());
            sfm.UpdateSpatialFieldPrimitive(SpatialFieldPointMinId, fdPntMin, vValMin, regId);


            for (int i = 0; i < Elements.Count(); i++)
            {
                foreach (var f in FacesForElements[i])
                {
                    // The normal is taken at UV (0,0), normalized and divided by Utils.FtToM, and
                    // each painted primitive is translated by it, so the coloured surface sits
                    // that far in front of the face; a curved face is shifted by the normal at
                    // that one point.
                    XYZ normal = f.ComputeNormal(new UV());
                    normal = (normal.Normalize()) / Utils.FtToM;
                    Autodesk.Revit.DB.Transform translation = Autodesk.Revit.DB.Transform.CreateTranslation(normal);

                    var SpatialFieldPrimitiveId = sfm.AddSpatialFieldPrimitive(f,
                        translation);

                    // A face carries its element's raw hit count, not the percentage, at all four
                    // UV corners.
                    valList = Enumerable.Repeat(new ValueAtPoint(new double[] { TotalScore[i] }), 4).ToList<ValueAtPoint>();

                    FieldDomainPoints fdPnt = new FieldDomainPointsByUV(uvPts);
                    FieldValues vVals = new FieldValues(valList);
                    sfm.UpdateSpatialFieldPrimitive(SpatialFieldPrimitiveId, fdPnt, vVals, regId);
                }
            }

            


            sw.Stop();
            var time = sw.ElapsedMilliseconds;
            return new Dictionary<string, object>
            {
                { "RayHitsPerObject", TotalScore },
                { "RayHitsPerPoint", RayHitsPerPoint },
                { "RayHitsPerObjectPercentage", TotalScorePercentage }
            };
        }

        /// <summary>
        /// Writes each obstacle segment as one triangle whose vertices are its start, its end, and
        /// its end shifted by -1 in y and z; for example (0,0,5)-(2,0,5) gives third vertex
        /// (2,-1,4), and segment i becomes face 3i+1 3i+2 3i+3. The file is the temp revit2d.obj
        /// that GPUIsovist2D passes to the native call.
        /// </summary>
        private static void CreateFake3DSceneFromLines(List<SharedLine> lines)
        {
            var objlist = new List<string>();
            //Create a temporary .obj with the original geometry
            var vertices = new List<string>();
            var faces = new List<string>();
            for (int i = 0; i < lines.Count(); i++)
            {
                vertices.Add((($@"v {lines[i].s.x} {lines[i].s.y} {lines[i].s.z}").Replace(",", ".")));
                vertices.Add((($@"v {lines[i].e.x} {lines[i].e.y} {lines[i].e.z}").Replace(",", ".")));
                vertices.Add((($@"v {lines[i].e.x} {lines[i].e.y-1} {lines[i].e.z-1}").Replace(",", ".")));
                faces.Add(($@"f {i * 3 + 1} {i * 3 + 2} {i * 3 + 3}"));
            }
            objlist.AddRange(vertices);
            objlist.AddRange(faces);
            var tmpPath = System.IO.Path.GetTempPath();
            // WriteAllLines replaces any earlier file of that name.
            File.WriteAllLines(tmpPath + "revit2d.obj", objlist);
        }



        /// <summary>
        /// Gathers, for the elements of Geometry whose bounds meet a slab one unit deep below
        /// Height, the edge segments lying at Height, by reading their geometry through a temporary
        /// section view. Height arrives already divided by Utils.FtToM, while the bounding box X
        /// and Y are divided here.
        /// </summary>
        private static List<SharedLine> GetSectionLinesLoc(Geometry Geometry, Autodesk.DesignScript.Geometry.BoundingBox BoundingBox, double Height)
        {
            var doc = DocumentManager.Instance.CurrentDBDocument;
            var sectionLines = new List<SharedLine>();
            // Any open transaction is closed first so the local Transactions can start; each step
            // below commits on its own.
            TransactionManager.Instance.ForceCloseTransaction();
            Autodesk.Revit.DB.BoundingBoxXYZ sectionBox;
            using (var t = new Transaction(doc))
            {
                t.Start("Create view BoundingBox");

                sectionBox = new Autodesk.Revit.DB.BoundingBoxXYZ();
                var x1 = BoundingBox.MinPoint.X / Utils.FtToM;
                var y1 = BoundingBox.MinPoint.Y / Utils.FtToM;
                // The box runs from one unit below the cut height up to it: Height 5.25 gives Z
                // from 4.25 to 5.25.
                var z1 = Height - 1;
                var x2 = BoundingBox.MaxPoint.X / Utils.FtToM;
                var y2 = BoundingBox.MaxPoint.Y / Utils.FtToM;
                var z2 = Height;

                var center = new Autodesk.Revit.DB.XYZ((x2 + x1) / 2, (y2 + y1) / 2, (z2 + z1) / 2);
                var axis = new Autodesk.Revit.DB.XYZ(1, 0, 0);
                // A rotation of Math.PI about the X axis through the box centre maps the box's Y
                // axis to -Y and its Z axis to -Z; Min and Max are then set in box coordinates.
                var transform = Autodesk.Revit.DB.Transform.CreateRotationAtPoint(axis, Math.PI, center);
                sectionBox.Transform = sectionBox.Transform.Multiply(transform);
                sectionBox.Min = new Autodesk.Revit.DB.XYZ(x1, y1, z1);
                sectionBox.Max = new Autodesk.Revit.DB.XYZ(x2, y2, z2);

                t.Commit();
            }

            // The filter uses Min and Max directly as model coordinates without the rotation, so
            // elements are picked by an axis-aligned box.
            Autodesk.Revit.DB.Outline outLn = new Autodesk.Revit.DB.Outline(sectionBox.Min, sectionBox.Max);
            Autodesk.Revit.DB.BoundingBoxIntersectsFilter bbfilter = new Autodesk.Revit.DB.BoundingBoxIntersectsFilter(outLn);
            // Only elements whose ids are keys of Geometry.ElementIds are candidates.
            var geometryElementIds = Geometry.ElementIds.Select(s => new ElementId(s.Key)).ToList();
            var filteredElementIds =
            new FilteredElementCollector(doc, geometryElementIds).WherePasses(bbfilter).ToElementIds();

            // The first section view family type found is used to create the view.
            var viewFamilyType = DocumentManager.Instance.ElementsOfType<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == Autodesk.Revit.DB.ViewFamily.Section);
            Autodesk.Revit.DB.ViewSection viewSec;
            using (var t = new Transaction(doc))
            {
                t.Start("Create View Section");
                viewSec = Autodesk.Revit.DB.ViewSection.CreateSection(doc, viewFamilyType.Id, sectionBox);

                t.Commit();
            }

            Autodesk.Revit.DB.Options opt = new Autodesk.Revit.DB.Options();
            // With View set, element geometry is extracted as it appears in the temporary section
            // view.
            opt.View = viewSec;
            opt.ComputeReferences = true;

            foreach (var e in filteredElementIds)
            {
                var el = doc.GetElement(e).get_Geometry(opt);


                var eSolids = el.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid)
                    .Select(s => s.Faces).ToList();
                //Get Geometry from internal GeometryInstance
                var eBlockInstances = el.Where(s => s is GeometryInstance).Select(s => s as GeometryInstance);
                var eBlockGeometry = eBlockInstances.Select(s => s.GetInstanceGeometry());

                eSolids.AddRange(
                    eBlockGeometry.SelectMany(s => s)
                    .Select(s => s as Autodesk.Revit.DB.Solid)
                    .Where(s => s != null)
                    .Select(s => s.Faces).ToList());

                foreach (var fArr in eSolids)
                {
                    for (int i = 0; i < fArr.Size; i++)
                    {
                        var f = fArr[i];
                        var ls = f.GetEdgesAsCurveLoops();
                        foreach (var l in ls)
                        {
                            foreach (var c in l)
                            {
                                // A curve is kept only when both end points are within 0.01 of
                                // Height in Z, so only edges lying in the cut plane become
                                // obstacles.
                                if (Math.Abs(c.GetEndPoint(0).Z - Height)
                                    <= 0.01
                                    && Math.Abs(c.GetEndPoint(1).Z - Height) <= 0.01)
                                {
                                    // Tessellation turns a curve into a polyline; n points give n
                                    // - 1 segments.
                                    var tes = c.Tessellate();
                                    for (int j = 0; j < tes.Count - 1; j++)
                                    {
                                        
                                        float p0x = (float)tes[j].X;
                                        float p0y = (float)tes[j].Y;
                                        float p0z = (float)tes[j].Z;
                                        float p1x = (float)tes[j + 1].X;
                                        float p1y = (float)tes[j + 1].Y;
                                        float p1z = (float)tes[j + 1].Z;
                                        // The negated OR terms each mean exact equality in x and
                                        // y, so a segment is skipped when a kept one has the same
                                        // end points in either direction, ignoring z: after
                                        // (0,0)-(1,0) is kept, (1,0)-(0,0) is skipped. Each new
                                        // segment is checked against every kept one.
                                        if (!sectionLines.Exists(line =>
                                         !((line.e.x != p0x || line.e.y != p0y) || (line.s.x != p1x || line.s.y != p1y)) 
                                         || !((line.s.x != p0x || line.s.y != p0y) || (line.e.x != p1x || line.e.y != p1y))))
                                            sectionLines.Add(new SharedLine { s = new SharedPoint { x = p0x, y = p0y, z = p0z}, e = new SharedPoint { x =p1x, y = p1y, z = p1z } });
                                    }
                                }
                            }
                        }

                    }
                }
            }

            // The section view is deleted only after its geometry is read; if anything above
            // throws, the view stays in the document.
            using (var t = new Transaction(doc))
            {
                t.Start("Delete View Section");
                doc.Delete(viewSec.Id);
                t.Commit();
            }
            return sectionLines;
        }

        /// <summary>
        /// Returns section edges at a height as Dynamo lines in Dynamo units: the slab is built
        /// from the floor plan view's bounding box and rotated by anglerad about axisdsg, taken as
        /// a direction, through its centre, and every document element whose bounds meet the slab
        /// is examined.
        /// </summary>
        [MultiReturn(new[] { "Lines" })]
        static Dictionary<string, object> GetSectionLines([DefaultArgument("[]")] List<Revit.Elements.Element> Elements,
            Revit.Elements.Views.FloorPlanView view, Autodesk.DesignScript.Geometry.Point axisdsg, double height = 1.6,
             double anglerad = 0)
        {
            var doc = DocumentManager.Instance.CurrentDBDocument;
            // height is converted once, so the slab Z range and every later edge comparison use
            // the converted value.
            height /= Utils.FtToM;

            Autodesk.Revit.DB.BoundingBoxXYZ sectionBox;
            var bbox = view.BoundingBox;
            TransactionManager.Instance.ForceCloseTransaction();
            using (var t = new Transaction(doc))
            {
                t.Start("Create View Section");

                sectionBox = new Autodesk.Revit.DB.BoundingBoxXYZ();
                var x1 = bbox.MinPoint.X / Utils.FtToM;
                var y1 = bbox.MinPoint.Y / Utils.FtToM;
                var z1 = height - 1;
                var x2 = bbox.MaxPoint.X / Utils.FtToM;
                var y2 = bbox.MaxPoint.Y / Utils.FtToM;
                var z2 = height;
                var center = new Autodesk.Revit.DB.XYZ((x2 + x1) / 2, (y2 + y1) / 2, (z2 + z1) / 2);
                var axis = new Autodesk.Revit.DB.XYZ(axisdsg.X, axisdsg.Y, axisdsg.Z);
                var transform = Autodesk.Revit.DB.Transform.CreateRotationAtPoint(axis, anglerad, center);
                sectionBox.Transform = sectionBox.Transform.Multiply(transform);
                sectionBox.Min = new Autodesk.Revit.DB.XYZ(bbox.MinPoint.X / Utils.FtToM, bbox.MinPoint.Y / Utils.FtToM, height - 1);
                sectionBox.Max = new Autodesk.Revit.DB.XYZ(bbox.MaxPoint.X / Utils.FtToM, bbox.MaxPoint.Y / Utils.FtToM, height);

                t.Commit();
            }

            Autodesk.Revit.DB.Outline outLn = new Autodesk.Revit.DB.Outline(sectionBox.Min, sectionBox.Max);
            Autodesk.Revit.DB.BoundingBoxIntersectsFilter bbfilter = new Autodesk.Revit.DB.BoundingBoxIntersectsFilter(outLn);
            // The collector covers the whole document, so any element meeting the slab can
            // contribute lines.
            var filteredElement =
            new FilteredElementCollector(doc);

            var filteredElementIds = filteredElement.WherePasses(bbfilter).ToElementIds();

            List<Autodesk.DesignScript.Geometry.Line> cLines = new List<Autodesk.DesignScript.Geometry.Line>();

            var viewFamilyType = DocumentManager.Instance.ElementsOfType<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == Autodesk.Revit.DB.ViewFamily.Section);
            Autodesk.Revit.DB.ViewSection viewSec;
            using (var t = new Transaction(doc))
            {
                t.Start("Create View Section");
                viewSec = Autodesk.Revit.DB.ViewSection.CreateSection(doc, viewFamilyType.Id, sectionBox);

                t.Commit();
            }

            Autodesk.Revit.DB.Options opt = new Autodesk.Revit.DB.Options();
            opt.View = viewSec;
            opt.ComputeReferences = true;

            foreach (var e in filteredElementIds)
            {
                var el = doc.GetElement(e).get_Geometry(opt);


                var eSolids = el.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid)
                    .Select(s => s.Faces).ToList();

                //Get Geometry from internal GeometryInstance
                var eBlockInstances = el.Where(s => s is GeometryInstance).Select(s => s as GeometryInstance);
                var eBlockGeometry = eBlockInstances.Select(s => s.GetInstanceGeometry());

                eSolids.AddRange(
                    eBlockGeometry.SelectMany(s => s)
                    .Select(s => s as Autodesk.Revit.DB.Solid).Where(s => s != null)
                    .Select(s => s.Faces).ToList());

                foreach (var fArr in eSolids)
                {
                    for (int i = 0; i < fArr.Size; i++)
                    {
                        var f = fArr[i];

                        var ls = f.GetEdgesAsCurveLoops();


                        foreach (var l in ls)
                        {
                            foreach (var c in l)
                            {

                                if (Math.Abs(c.GetEndPoint(0).Z - height)
                                    <= 0.01
                                    && Math.Abs(c.GetEndPoint(1).Z - height) <= 0.01)
                                {
                                    var tes = c.Tessellate();
                                    for (int j = 0; j < tes.Count - 1; j++)
                                    {
                                        // Coordinates are multiplied back by Utils.FtToM and
                                        // rounded through float before becoming Dynamo points.
                                        var p0 = Autodesk.DesignScript.Geometry.Point.ByCoordinates(
                                            (float)(tes[j].X * Utils.FtToM),
                                            (float)(tes[j].Y * Utils.FtToM),
                                            (float)(tes[j].Z * Utils.FtToM));
                                        var p1 = Autodesk.DesignScript.Geometry.Point.ByCoordinates(
                                            (float)(tes[j + 1].X * Utils.FtToM),
                                            (float)(tes[j + 1].Y * Utils.FtToM),
                                            (float)(tes[j + 1].Z * Utils.FtToM));
                                        // Same either-direction duplicate test as
                                        // GetSectionLinesLoc, comparing Dynamo line end points in
                                        // X and Y only.
                                        if (!cLines.Exists(s =>
                                         !((s.StartPoint.X != p0.X || s.StartPoint.Y != p0.Y)
                                         || (s.EndPoint.X != p1.X || s.EndPoint.Y != p1.Y))
                                         || !((s.EndPoint.X != p0.X || s.EndPoint.Y != p0.Y)
                                         || (s.StartPoint.X != p1.X || s.StartPoint.Y != p1.Y))
                                         ))
                                            cLines.Add(Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(p0, p1));
                                        // Both points are disposed whether or not a line was
                                        // added.
                                        p0.Dispose();
                                        p1.Dispose();
                                    }
                                }
                            }
                        }

                    }
                }
            }

            // The temporary section view is removed after all lines are gathered, as in
            // GetSectionLinesLoc.
            using (var t = new Transaction(doc))
            {
                t.Start("Delete View Section");
                doc.Delete(viewSec.Id);
                t.Commit();
            }
            return new Dictionary<string, object>
            {
                { "Lines", cLines }
            };
        }
    }
}
