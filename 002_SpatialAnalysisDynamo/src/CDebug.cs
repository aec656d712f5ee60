/*
 * Provides debugging helpers: assertions that throw when numbers, integers or lists differ,
 * exporters that write isovist and accessibility inputs and results as plain text files into one
 * folder per test, and a semicolon CSV writer and reader. Each exporter builds its folder from
 * FolderPath, TestName and the vantage point count, converts metric positions to feet as floats,
 * and writes every list as a count header line followed by one item per line. Dots replace commas
 * so that decimal commas from the current culture do not appear. The scene OBJ is copied next, and
 * result files follow only when result data is passed. ImportCSV parses each cell to an int, a
 * double, null or the raw string, pads rows to one length and can transpose the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Interfaces;
using DSCore;
using Revit.Elements;
using Revit.Elements.Views;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Holds only static helpers; the empty internal constructor adds no state, so no instance is
    /// needed to call anything here.
    /// </summary>
    internal class CDebug
    {
        internal CDebug()
        {
        }

        /// <summary>
        /// Passes when the absolute difference is at most Tolerance, including exactly equal to it,
        /// and otherwise throws a plain Exception with the message "Error". With the default 0.01,
        /// A=1.0 and B=1.005 pass, while A=1.0 and B=1.02 throw.
        /// </summary>
        public static void AsssetNumber(double A, double B, double Tolerance = 0.01)
        {
            if (System.Math.Abs(A - B) > Tolerance)
            {
                throw new Exception("Error");
            }
        }

        /// <summary>
        /// Compares exactly, with no tolerance, and throws the same generic "Error" exception on
        /// any difference.
        /// </summary>
        public static void AsssetInteger(int A, int B)
        {
            if (A != B)
            {
                throw new Exception("Error");
            }
        }

        /// <summary>
        /// Checks lengths first and throws "Error" with no index if they differ. It then compares
        /// element by element with the same at-most-Tolerance rule as AsssetNumber and stops at the
        /// first mismatch. Two empty lists pass.
        /// </summary>
        public static void AsssetListNumbers(List<double> A, List<double> B, double Tolerance = 0.01)
        {
            if (A.Count() != B.Count()) throw new Exception("Error");
            for (int i = 0; i < A.Count(); i++)
            {
                if (System.Math.Abs(A[i] - B[i]) > Tolerance)
                {
                    // The message carries the zero-based index of the first failing element; for
                    // example, a mismatch at the third element gives "Error 2".
                    throw new Exception(string.Format("Error {0}", i));
                }
            }
        }

        /// <summary>
        /// Uses the same length check and first-mismatch reporting as AsssetListNumbers, but with
        /// exact integer equality.
        /// </summary>
        public static void AsssetListIntegers(List<int> A, List<int> B)
        {
            if (A.Count() != B.Count()) throw new Exception("Error");
            for (int i = 0; i < A.Count(); i++)
            {
                if (A[i] != B[i])
                {
                    throw new Exception(string.Format("Error {0}", i));
                }
            }
        }

        /// <summary>
        /// Writes the 2D isovist test case: vantage points, view directions, obstacle segments from
        /// Grid.SectionLines, scalar settings and a copy of the section OBJ. When Result is given,
        /// it also writes rays, ray-to-point and hit-object mappings, and one file for each of 17
        /// property columns.
        /// </summary>
        public static void ExportIsovist2D(
            Geometry Geometry,
            GPU.Params2D.CMap Grid,
            List<Point> VantagePoints,
            [DefaultArgument("20.0")] double ViewRange,
            [DefaultArgument("Vector.ByCoordinates(0, 1, 0)")] List<Vector> ViewDirections,
            double ViewAngle = 360.0,
            double Precision = 10.0,
            string FolderPath = "C:\\Users\\jdoe\\Documents\\Projects\\5. SpatialAnalysisLib\\accelerationlibTest\\data\\", 
            string TestName = "test_isovist2d",
            GPU.Params2D.Results.RIsovist Result = null
            )
        {
            System.Boolean SingleDirection = false;
            // The point count is appended to the name, so 5 points with the default TestName give
            // a folder named test_isovist2d_5. FolderPath is joined by plain concatenation, so it
            // must already end with a separator.
            TestName = TestName + "_" + VantagePoints.Count();
            var FullPath = FolderPath + TestName + "\\";
            if (!System.IO.Directory.Exists(FullPath))
            {
                System.IO.Directory.CreateDirectory(FullPath);
            }

            // When the direction count does not match the point count, the given list is replaced
            // by one +Y vector per point. SingleDirection records that these vectors were made
            // here, so only they are disposed later and vectors from the caller are left alone.
            if (ViewDirections.Count != VantagePoints.Count)
            {
                ViewDirections = Enumerable.Repeat(Vector.ByCoordinates(0.0, 1.0, 0.0), VantagePoints.Count).ToList();
                SingleDirection = true;
            }

            // Meters are divided by 0.3048 to give feet, so X = 3.048 becomes 10. Grid.GridZLift
            // is subtracted after the conversion, so it is taken as a value in feet.
            var VantagePoints_ = VantagePoints.Select(s => new GPU.SharedPoint
            {
                x = (float)(s.X / 0.3048),
                y = (float)(s.Y / 0.3048),
                z = (float)(s.Z / 0.3048 - Grid.GridZLift)
            }).ToArray();


            // Direction components are unitless, so they are narrowed to float with no scaling.
            var Vectors_ = ViewDirections.Select(s => new GPU.SharedPoint
            {
                x = (float)s.X,
                y = (float)s.Y,
                z = (float)s.Z
            }).ToArray();

            System.Collections.Generic.List<System.Int32> BorderSizes = new List<int>();
            // This call receives the section lines and a fresh, empty size list. It runs before
            // Geometry.SectionsObjPath is copied further down.
            Geometry.CreateFake3DSceneFromLinesObjFile(Grid.SectionLines,BorderSizes);

            ///Vantage Points
            List<string> lines = new List<string>();
            //header
            lines.Add(VantagePoints_.Count().ToString());
            // Each point becomes "x y z". Fields are separated by spaces, so the comma replacement
            // only turns culture decimal commas into dots; for example, "1,5 2 3" becomes "1.5 2
            // 3".
            foreach (var p in VantagePoints_)
            {
                lines.Add(string.Format("{0} {1} {2}", p.x, p.y, p.z).Replace(",", "."));
            }
            // WriteAllLines overwrites any file left by an earlier export to the same folder.
            File.WriteAllLines(FullPath + "vantage_points.txt", lines);

            ///Vectors
            //header
            lines = new List<string>();
            lines.Add(Vectors_.Count().ToString());
            foreach (var p in Vectors_)
            {
                lines.Add(string.Format("{0} {1} {2}", p.x, p.y, p.z).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "vector_directions.txt", lines);


            ///Obstacles Lines
            //header
            lines = new List<string>();
            // Each segment gives one line of six numbers, the start point s and then the end point
            // e. These values are written exactly as stored in Grid.SectionLines, with no unit
            // conversion.
            lines.Add(Grid.SectionLines.Count().ToString());
            foreach (var line in Grid.SectionLines)
            {
                lines.Add(string.Format("{0} {1} {2} {3} {4} {5}", line.s.x, line.s.y, line.s.z, line.e.x, line.e.y, line.e.z).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "obstacle_lines.txt", lines);

            //Other
            lines = new List<string>();
            ////get obstacle heigt
            ////get view range
            lines.Add((Grid.SectionHeightFt).ToString().Replace(",", "."));
            // The order of other.txt is fixed: section height (already in feet), view range
            // converted to feet, view angle, then precision. A ViewRange of 20 is written as about
            // 65.6168.
            lines.Add((ViewRange / 0.3048).ToString().Replace(",", "."));
            lines.Add((ViewAngle).ToString().Replace(",", "."));
            lines.Add((Precision).ToString().Replace(",", "."));
            File.WriteAllLines(FullPath + "other.txt", lines);

            // Passing true as the overwrite flag lets the export run again into an existing folder
            // without failing on the OBJ copy.
            File.Copy(Geometry.SectionsObjPath, FullPath + "revit_obj.obj", true);

            ///Dispose
            if (SingleDirection)
            {
                // Only the +Y vectors created above reach this loop; they are disposed before the
                // optional result section.
                foreach (var direction in ViewDirections)
                {
                    direction.Dispose();
                }
            }



            ///////////Results
            // Without a Result only the input files are written.
            if (Result == null) return;
            //header
            lines = new List<string>();
            // Each ray entry is narrowed to float per component and written as "x y z", with the
            // ray count as the header.
            lines.Add(Result.RaysFt.Count().ToString());
            foreach (var l in Result.RaysFt)
            {
                lines.Add(string.Format("{0} {1} {2}",(float)(l.X),(float)(l.Y),(float)(l.Z)).Replace(",", "."));
            }
            File.WriteAllLines(FullPath+ "result_RaysFt.txt", lines);


            ///////////Results
            lines = new List<string>();
            // Each entry is written in its default string form with no comma replacement, one per
            // line after the count.
            lines.Add(Result.RaysToVantagePoints.Count().ToString());
            foreach (var l in Result.RaysToVantagePoints)
            {
                lines.Add(string.Format("{0}",l));
            }
            File.WriteAllLines(FullPath + "result_RaysToVantagePoints.txt", lines);


            ///////////Results
            lines = new List<string>();
            lines.Add(Result.HitObjectsIdToRays.Count().ToString());
            foreach (var l in Result.HitObjectsIdToRays)
            {
                lines.Add(string.Format("{0}", l));
            }
            File.WriteAllLines(FullPath + "result_HitObjectsIdToRays.txt", lines);




            //Perimeter
            lines = new List<string>();
            // PropertiesPerVantagePoints holds one row per vantage point. This file and each one
            // after it take a single column by index, 0 through 16, and every file uses the row
            // count as its header. Every row therefore needs at least 17 entries.
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[0]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_Perimeter.txt", lines);
            
            //Area
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                // Column 1 of each row; the pattern stays the same, and only the index and file
                // name change from block to block.
                lines.Add((l[1]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_Area.txt", lines);

            //AreaDistWeigth
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[2]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_AreaDistWeigth.txt", lines);

            //Compactness
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[3]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_Compactness.txt", lines);

            //Circularity
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[4]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_Circularity.txt", lines);

            //Convex defficiency
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[5]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_ConvexDeficiency.txt", lines);

            //RealSurfacePerimeter
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[6]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_RealSurfacePerimeter.txt", lines);


            //Occlusivity
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[7]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_Occlusivity.txt", lines);

            //Occlusivity Count
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                // Column 8 goes to the occlusion count file, while column 7 above goes to the
                // occlusivity file.
                lines.Add((l[8]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_OcclusionCount.txt", lines);

            //StandardDeviation
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[9]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_StandardDeviation.txt", lines);

            //Skewness
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[10]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_Skewness.txt", lines);

            //MinRadialLength
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[11]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_MinRadialLength.txt", lines);

            //MaxRadialLength
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[12]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_MaxRadialLength.txt", lines);

            //MeanRadialLength
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[13]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_MeanRadialLength.txt", lines);

            //Angularity
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[14]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_Angularity.txt", lines);


            //DriftMagnitude
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[15]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_DriftMagnitude.txt", lines);
                       
            //DriftAngle
            lines = new List<string>();
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                // Column 16 is the last column read, which is why each row must hold at least 17
                // values.
                lines.Add((l[16]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_DriftAngle.txt", lines);
        }

        /// <summary>
        /// The 3D variant differs from ExportIsovist2D. Every point gets the same height,
        /// ViewHeight, no obstacle line file is written, other.txt holds six settings, the scene
        /// OBJ comes from SceneObjPath, and only property column 0 is exported as the volume.
        /// </summary>
        public static void ExportIsovist3D(
            Geometry Geometry,
            List<Point> VantagePoints,
            [DefaultArgument("1.6")] double ViewHeight,
            [DefaultArgument("20.0")] double ViewRange,
            [DefaultArgument("Vector.ByCoordinates(0, 1, 0)")] List<Vector> ViewDirections,
            double HorizontalViewAngle = 360.0,
            double VerticalViewAngle = 90.0,
            double HorizontalPrecision = 10.0,
            double VerticalPrecision = 10.0,
            double VerticalTilt = 0.0,
            string FolderPath = "C:\\Users\\jdoe\\Documents\\Projects\\5. SpatialAnalysisLib\\accelerationlibTest\\data\\",
            string TestName = "test_isovist3d",
            GPU.Params3D.Results.RIsovist Result = null)
        {
            System.Boolean SingleDirection = false;
            TestName = TestName + "_" + VantagePoints.Count();
            var FullPath = FolderPath + TestName + "\\";
            if (!System.IO.Directory.Exists(FullPath))
            {
                System.IO.Directory.CreateDirectory(FullPath);
            }

            if (ViewDirections.Count != VantagePoints.Count)
            {
                ViewDirections = Enumerable.Repeat(Vector.ByCoordinates(0.0, 1.0, 0.0), VantagePoints.Count).ToList();
                SingleDirection = true;
            }

            // The Z of each input point is ignored and ViewHeight in feet is used instead; 1.6
            // becomes about 5.2493 for every point.
            var VantagePoints_ = VantagePoints.Select(s => new GPU.SharedPoint
            {
                x = (float)(s.X / 0.3048),
                y = (float)(s.Y / 0.3048),
                z = (float)(ViewHeight / 0.3048)
            }).ToArray();


            var Vectors_ = ViewDirections.Select(s => new GPU.SharedPoint
            {
                x = (float)s.X,
                y = (float)s.Y,
                z = (float)s.Z
            }).ToArray();

            ///Vantage Points
            List<string> lines = new List<string>();
            //header
            lines.Add(VantagePoints_.Count().ToString());
            foreach (var p in VantagePoints_)
            {
                lines.Add(string.Format("{0} {1} {2}", p.x, p.y, p.z).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "vantage_points.txt", lines);

            ///Vectors
            //header
            lines = new List<string>();
            lines.Add(Vectors_.Count().ToString());
            foreach (var p in Vectors_)
            {
                lines.Add(string.Format("{0} {1} {2}", p.x, p.y, p.z).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "vector_directions.txt", lines);
            
            //Other
            lines = new List<string>();
            // A reader depends on this fixed order: range in feet, then horizontal angle,
            // horizontal precision, vertical angle, vertical precision and tilt. Only the range is
            // converted.
            lines.Add((ViewRange / 0.3048).ToString().Replace(",", "."));
            lines.Add((HorizontalViewAngle).ToString().Replace(",", "."));
            lines.Add((HorizontalPrecision).ToString().Replace(",", "."));
            lines.Add((VerticalViewAngle).ToString().Replace(",", "."));
            lines.Add((VerticalPrecision).ToString().Replace(",", "."));
            lines.Add((VerticalTilt).ToString().Replace(",", "."));
            File.WriteAllLines(FullPath + "other.txt", lines);


            // The copy overwrites any existing revit_obj.obj in the test folder.
            File.Copy(Geometry.SceneObjPath, FullPath + "revit_obj.obj", true);

            ///Dispose
            if (SingleDirection)
            {
                // As in the 2D export, only the +Y vectors created in this method are disposed.
                foreach (var direction in ViewDirections)
                {
                    direction.Dispose();
                }
            }

            ///////////Rays
            if (Result == null) return;
            //////header
            lines = new List<string>();
            // Result files start here; a null Result ends the method after the inputs and the OBJ
            // copy.
            lines.Add(Result.RaysFt.Count().ToString());
            foreach (var l in Result.RaysFt)
            {
                lines.Add(string.Format("{0} {1} {2}", (float)(l.X), (float)(l.Y), (float)(l.Z)).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_RaysFt.txt", lines);


            ///////////Results
            lines = new List<string>();
            lines.Add(Result.RaysToVantagePoints.Count().ToString());
            foreach (var l in Result.RaysToVantagePoints)
            {
                lines.Add(string.Format("{0}", l));
            }
            File.WriteAllLines(FullPath + "result_RaysToVantagePoints.txt", lines);


            ///////////Results
            lines = new List<string>();
            lines.Add(Result.HitObjectsIdToRays.Count().ToString());
            foreach (var l in Result.HitObjectsIdToRays)
            {
                lines.Add(string.Format("{0}", l));
            }
            File.WriteAllLines(FullPath + "result_HitObjectsIdToRays.txt", lines);



            //Volume
            lines = new List<string>();
            // Only column 0 of each property row is read, so rows need just one entry here.
            lines.Add(Result.PropertiesPerVantagePoints.Count().ToString());
            foreach (var l in Result.PropertiesPerVantagePoints)
            {
                lines.Add((l[0]).ToString().Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_Properties_Volume.txt", lines);

        }

        /// <summary>
        /// Writes the accessibility test case: vantage points at ViewHeight, the adjacency,
        /// distance and next matrices of AccessibilityGraph, view height and link size in feet, and
        /// the scene OBJ. When Properties is given, it also writes three metric files.
        /// AccessibilityGraph is read without a null check, so it must be supplied.
        /// </summary>
        public static void ExportAccessibility(
            Geometry Geometry,
            List<Point> VantagePoints,
            [DefaultArgument("[]")] List<Element> Elements,
            View3D View3D,
            double ViewHeight = 1.6,
            double LinkSize = 0.6,
            GPU.Params3D.Results.AccessibilityGraph AccessibilityGraph = null,
            string FolderPath = "C:\\Users\\jdoe\\Documents\\Projects\\5. SpatialAnalysisLib\\accelerationlibTest\\data\\",
            string TestName = "test_accessibility",
            double[][] Properties = null)
        {
            TestName = TestName + "_" + VantagePoints.Count();
            var FullPath = FolderPath + TestName + "\\";
            if (!System.IO.Directory.Exists(FullPath))
            {
                System.IO.Directory.CreateDirectory(FullPath);
            }

            // The point count is kept because the Properties files below use it as their header
            // instead of Properties.Length.
            var pointCount = VantagePoints.Count();

            // As in the 3D isovist export, every point takes ViewHeight as its Z in feet, whatever
            // Z the input point has.
            var VantagePoints_ = VantagePoints.Select(s => new GPU.SharedPoint
            {
                x = (float)(s.X / 0.3048),
                y = (float)(s.Y / 0.3048),
                z = (float)(ViewHeight / 0.3048)
            }).ToArray();


            ///Vantage Points
            List<string> lines = new List<string>();
            //header
            lines.Add(VantagePoints_.Count().ToString());
            foreach (var p in VantagePoints_)
            {
                lines.Add(string.Format("{0} {1} {2}", p.x, p.y, p.z).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "vantage_points.txt", lines);


            lines = new List<string>();
            // Each matrix is enumerated element by element, one value per line, after a header
            // holding its element count.
            lines.Add(AccessibilityGraph.GlobalAccessAdjMatrix.Count().ToString());
            foreach (var l in AccessibilityGraph.GlobalAccessAdjMatrix)
            {
                lines.Add(string.Format("{0}", l).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "adjacency_matrix.txt", lines);

            lines = new List<string>();
            lines.Add(AccessibilityGraph.GlobalAccessDistMatrix.Count().ToString());
            foreach (var l in AccessibilityGraph.GlobalAccessDistMatrix)
            {
                lines.Add(string.Format("{0}", l).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "distance_matrix.txt", lines);

            lines = new List<string>();
            lines.Add(AccessibilityGraph.GlobalAccessNextMatrix.Count().ToString());
            foreach (var l in AccessibilityGraph.GlobalAccessNextMatrix)
            {
                lines.Add(string.Format("{0}", l).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "next_matrix.txt", lines);

            ////Other
            lines = new List<string>();
            // Both values are converted to feet; with the defaults, 1.6 becomes about 5.2493 and
            // 0.6 becomes about 1.9685.
            lines.Add((ViewHeight / 0.3048).ToString().Replace(",", "."));
            lines.Add((LinkSize / 0.3048).ToString().Replace(",", "."));
            File.WriteAllLines(FullPath + "other.txt", lines);

            // Unlike the 2D export, this copies the full scene OBJ from SceneObjPath.
            File.Copy(Geometry.SceneObjPath, FullPath + "revit_obj.obj", true);

            // Without Properties only the input and graph files are written.
            if (Properties == null) return;
            lines = new List<string>();
            lines.Add(pointCount.ToString());
            // Columns 0, 1 and 2 of each Properties row go to closeness, betweenness and step
            // depth, narrowed to float.
            foreach (var l in Properties.Select(s => s[0]))
            {
                lines.Add(string.Format("{0}", (float)l).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_MetricCloseness.txt", lines);
            
            
            
            lines = new List<string>();
            lines.Add(pointCount.ToString());
            // Column 1 of each row, narrowed to float and written with a dot as the decimal mark.
            foreach (var l in Properties.Select(s => s[1]))
            {
                lines.Add(string.Format("{0}", (float)l).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_MetricBetwenness.txt", lines);


            lines = new List<string>();
            lines.Add(pointCount.ToString());
            // Column 2 of each row; every Properties row needs at least three entries.
            foreach (var l in Properties.Select(s => s[2]))
            {
                lines.Add(string.Format("{0}", (float)l).Replace(",", "."));
            }
            File.WriteAllLines(FullPath + "result_MetricStepDepth.txt", lines);
        }

        /// <summary>
        /// The path is resolved through DSCore's AbsolutePath before writing. Each row becomes one
        /// line of cells in their default string form, joined by semicolons, and an existing file
        /// is overwritten.
        /// </summary>
        public static void ExportCSV(string filePath, object[][] data)
        {
            using (StreamWriter writer = new StreamWriter(DSCore.IO.FileSystem.AbsolutePath(filePath)))
            {
                foreach (object[] row in data)
                {
                    int i = 0;
                    foreach (object cell in row)
                    {
                        writer.Write(cell);
                        if (++i < row.Length) //i = 1, total = 5 => true
                            writer.Write(";");
                    }
                    // Every row ends with a line break, so an empty row becomes an empty line.
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Throws FileNotFoundException for a null, empty or missing path. Otherwise it returns a
        /// list of object arrays, one per line, all padded to the longest row, or the transposed
        /// table when transpose is true.
        /// </summary>
        public static System.Collections.IList ImportCSV(string filePath, bool transpose = false)
        {
            if (string.IsNullOrEmpty(filePath) || !DSCore.IO.FileSystem.FileExists(filePath))
            {
                throw new System.IO.FileNotFoundException();
            }
            var table = new List<object[]>();
            int maxRowLength = 0;
            // The stream is handed to the StreamReader, whose disposal at the end of the using
            // block also closes it.
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            /// Add FileShare for multifile editing
            using (StreamReader sr = new StreamReader(fs))
            {
                while (!sr.EndOfStream)
                {
                    // Splitting on ';' mirrors ExportCSV; an empty line gives a single empty cell,
                    // which becomes null.
                    string[] inRow = sr.ReadLine().Split(';');
                    int index = 0;
                    object[] outRow = new object[inRow.Length];
                    foreach (string cell in inRow)
                    {
                        try
                        {
                            // Blank cells become null. A cell with a dot or comma is parsed as an
                            // invariant double after commas are turned into dots, so "1,5" gives
                            // 1.5. Any other cell is tried as an int with the current culture.
                            // When parsing fails, the catch keeps the original text, so "abc",
                            // "1.234,5" and an int overflow like "3000000000" stay strings.
                            if (string.IsNullOrEmpty(cell) || string.IsNullOrWhiteSpace(cell)) outRow[index] = null;
                            else
                            if (cell.Contains(".") || cell.Contains(","))
                                outRow[index] = double.Parse(cell.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                            else
                                outRow[index] = int.Parse(cell);
                        }
                        catch (Exception)
                        {
                            outRow[index] = cell;
                        }
                        index++;
                    }
                    // The longest row length is tracked so that shorter rows can be padded once
                    // reading is done.
                    maxRowLength = System.Math.Max(maxRowLength, outRow.Length);
                    table.Add(outRow);
                }
            }
            // ensure non-jagged rows for transposition
            for (int i = 0; i < table.Count(); i++)
            {
                var n = table[i].Count();
                // A row shorter than the longest is copied into a longer array with null at the
                // end; for example, with a longest length of 3, a row [a] becomes [a, null, null].
                if (n < maxRowLength)
                {
                    var row = new object[maxRowLength];
                    Array.Copy(table[i], row, n);
                    // fill remaining cells with null
                    for (int j = n; j < maxRowLength; j++)
                    {
                        row[j] = null;
                    }
                    table[i] = row;
                }
            }
            // Transposition uses DSCore's List.Transpose and relies on the padding above to give
            // rectangular input.
            if (transpose)
                return List.Transpose(table);
            else
                return table;
        }
    }
}
