/*
 * Builds accessibility and visibility graphs from Geometry and Revit elements and then queries
 * them for shortest paths, distance and step matrices, per-activity averages and graph measures,
 * exposing each step as a Dynamo node. Each Build node collects element ids from the keys of
 * Geometry.ElementIds plus the extra Elements, divides length inputs by Utils.FtToM, constructs
 * the graph, and fills it with either its CPU or its GPU calculation. It then returns the graph
 * and the elapsed seconds. The path, matrix and property nodes take that built graph as input and
 * read its flat distance and turn matrices, multiplying distances back by Utils.FtToM. The
 * activity nodes run in order: CreateActivityTypesDisctionary tags points with an activity,
 * GetVisibilityAverageMultiPaths averages over every pair of tagged groups into an OutPortList,
 * and GetActivitiesPath reads stored path lines back out of that OutPortList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Geometry;

using System.Diagnostics;
using Newtonsoft.Json;
using Autodesk.Revit.DB;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Holds only static node methods and the two result structs; the constructor is internal, so
    /// code outside the assembly cannot create an instance.
    /// </summary>
    public class SpatialRelations
    {
        #region Internal methods 
        internal SpatialRelations() { }                
        #endregion

        #region Public Nodes

        /// <summary>
        /// Builds an AccessibilityGraph over a CMap section and returns it with the build time in
        /// seconds; the timer covers id collection, construction and calculation. ViewHeight is
        /// accepted but not passed to the graph.
        /// </summary>
        [MultiReturn(new[] { "AccessibilityGraph", "Time" })]
        static Dictionary<string, object> BuildAccessibilityGraph(
            Geometry Geometry, 
            CMap Section,       
            [DefaultArgument("[]")] List<Revit.Elements.Element> Elements,
            Revit.Elements.Views.View3D View3D,
            double ViewHeight = 1.6, 
            double LinkSize = 0.6, 
            bool UseLinkSize = false, 
            bool GPU = false
            )
        {
            //start measuring algorithm time
            Stopwatch timer = Stopwatch.StartNew();
            // Element ids come from the keys of Geometry.ElementIds; the extra Elements are
            // appended without a duplicate check, so an element given both ways appears twice.
            var elementsIds = Geometry.ElementIds.Select(s => new ElementId(s.Key)).ToList();
            foreach (var item in Elements)
            {
                elementsIds.Add(new ElementId(item.Id));
            }
            // LinkSize is divided by Utils.FtToM before it reaches the graph, so the graph sees it
            // in the scaled unit rather than the value typed into the node.
            LinkSize /= Utils.FtToM;
            AccessibilityGraph AccessibilityGraph = new AccessibilityGraph(
                Geometry, 
                Section,
                 elementsIds,
                 View3D.InternalElement as Autodesk.Revit.DB.View3D,
                 LinkSize,
                 UseLinkSize
                 );

            // Both branches fill the same graph object in place; only the calculation route
            // differs, and the returned object is the same either way.
            if (GPU)
            {
                AccessibilityGraph.CalculateGPU();
            }
            else
            {
                AccessibilityGraph.CalculateCPU();
            }
            
            //stop measuring algorithm time
            timer.Stop();
            // ElapsedMilliseconds is a whole number, and dividing by 1000.0 keeps the fraction, so
            // 2350 ms is reported as 2.35 seconds.
            double elapsedMs = timer.ElapsedMilliseconds;
            var returnValue = new Dictionary<string, object>{
                       { "AccessibilityGraph", AccessibilityGraph },
                       { "Time", elapsedMs/1000.0 }
                        };
            return returnValue;
        }
        /// <summary>
        /// Same as BuildAccessibilityGraph but built over an explicit list of vantage points
        /// instead of a CMap section, and ViewHeight is scaled as well and passed to the graph.
        /// </summary>
        [MultiReturn(new[] { "AccessibilityGraph", "Time" })]
        public static Dictionary<string, object> BuildAccessibilityGraphSimple(
            Geometry Geometry,
            List<Autodesk.DesignScript.Geometry.Point> VantagePoints,
            [DefaultArgument("[]")] List<Revit.Elements.Element> Elements,
            Revit.Elements.Views.View3D View3D,
            double ViewHeight = 1.6,
            double LinkSize = 0.42426,
            bool GPU = false)
        {
            //start measuring algorithm time
            Stopwatch timer = Stopwatch.StartNew();
            var elementsIds = Geometry.ElementIds.Select(s => new ElementId(s.Key)).ToList();
            foreach (var item in Elements)
            {
                elementsIds.Add(new ElementId(item.Id));
            }
            // Both lengths are divided by Utils.FtToM, so a ViewHeight of 1.6 reaches the graph as
            // 1.6 / Utils.FtToM.
            LinkSize /= Utils.FtToM;
            ViewHeight /= Utils.FtToM;
            AccessibilityGraphSimple AccessibilityGraph = new AccessibilityGraphSimple(
                Geometry,
                 VantagePoints,
                 elementsIds,
                 View3D.InternalElement as Autodesk.Revit.DB.View3D,
                 LinkSize,
                 ViewHeight
                 );

            if (GPU)
            {
                AccessibilityGraph.CalculateGPU();
            }
            else
            {
                AccessibilityGraph.CalculateCPU();
            }

            //stop measuring algorithm time
            timer.Stop();
            double elapsedMs = timer.ElapsedMilliseconds;
            var returnValue = new Dictionary<string, object>{
                       { "AccessibilityGraph", AccessibilityGraph },
                       { "Time", elapsedMs/1000.0 }
                        };
            return returnValue;
        }
        /// <summary>
        /// Builds a VisibilityGraph over a CMap section. Unlike the accessibility builder,
        /// UseLinkSize and LinkSize go to the calculate call rather than the constructor, and the
        /// constructor receives ViewHeight unscaled and a fixed 0.6.
        /// </summary>
        [MultiReturn(new[] { "VisibilityGraph", "Time" })]
        static Dictionary<string, object> BuildVisibilityGraph(
            Geometry Geometry,
            CMap Section,
            [DefaultArgument("[]")] List<Revit.Elements.Element> Elements,
            Revit.Elements.Views.View3D View3D,
            double ViewHeight = 1.6,
            bool UseLinkSize = false,
            double LinkSize = 0.6,
            bool GPU = false
            )
        {
            //start measuring algorithm time
            Stopwatch timer = Stopwatch.StartNew();

            var elementsIds = Geometry.ElementIds.Select(s => new ElementId(s.Key)).ToList();
            foreach (var item in Elements)
            {
                elementsIds.Add(new ElementId(item.Id));
            }
            // Only LinkSize is scaled here; ViewHeight goes to the constructor as entered.
            LinkSize /= Utils.FtToM;
            VisibilityGraph VisibilityGraph = new VisibilityGraph(
                Geometry,
                Section,
                 elementsIds,
                 View3D.InternalElement as Autodesk.Revit.DB.View3D,
                 ViewHeight,
                 0.6
                 );

            //calculate the graph
            if (GPU)
            {
                VisibilityGraph.CalculateGPU(UseLinkSize, LinkSize);
            }
            else
            {
                VisibilityGraph.CalculateCPU(UseLinkSize, LinkSize);
            }

            //stop measuring algorithm time
            timer.Stop();
            double elapsedMs = timer.ElapsedMilliseconds;
            var returnValue = new Dictionary<string, object>{
                       { "VisibilityGraph", VisibilityGraph },
                       { "Time", elapsedMs/1000.0 }
                        };
            return returnValue;
        }
        /// <summary>
        /// Vantage-point form of the visibility builder: ViewHeight, LinkSize and UseLinkSize all
        /// go to the constructor after the two lengths are divided by Utils.FtToM, and the
        /// calculate calls take no arguments.
        /// </summary>
        [MultiReturn(new[] { "VisibilityGraph", "Time" })]
        public static Dictionary<string, object> BuildVisibilityGraphSimple(
            Geometry Geometry,
            List<Autodesk.DesignScript.Geometry.Point> VantagePoints,
            [DefaultArgument("[]")] List<Revit.Elements.Element> Elements,
            Revit.Elements.Views.View3D View3D,
            double ViewHeight = 1.6,
            bool UseLinkSize = false,
            double LinkSize = 0.6,
            bool GPU = false
            )
        {
            //start measuring algorithm time
            Stopwatch timer = Stopwatch.StartNew();

            var elementsIds = Geometry.ElementIds.Select(s => new ElementId(s.Key)).ToList();
            foreach (var item in Elements)
            {
                elementsIds.Add(new ElementId(item.Id));
            }

            LinkSize /= Utils.FtToM;
            ViewHeight /= Utils.FtToM;

            VisibilityGraphSimple VisibilityGraph = new VisibilityGraphSimple(
                Geometry,
                VantagePoints,
                 elementsIds,
                 View3D.InternalElement as Autodesk.Revit.DB.View3D,
                 ViewHeight,
                 LinkSize,
                 UseLinkSize
                 );

            //calculate the graph
            if (GPU)
            {
                VisibilityGraph.CalculateGPU();
            }
            else
            {
                VisibilityGraph.CalculateCPU();
            }

            //stop measuring algorithm time
            timer.Stop();
            double elapsedMs = timer.ElapsedMilliseconds;
            var returnValue = new Dictionary<string, object>{
                       { "VisibilityGraph", VisibilityGraph },
                       { "Time", elapsedMs/1000.0 }
                        };
            return returnValue;
        }
        /// <summary>
        /// Returns the graph's own shortest accessibility path between the two points as Dynamo
        /// lines, with no processing here.
        /// </summary>
        static List<Autodesk.DesignScript.Geometry.Line> GetAccessibilityPath(
            AccessibilityGraph AccessibilityGraph, Autodesk.DesignScript.Geometry.Point Origin,
            Autodesk.DesignScript.Geometry.Point Destination)
        {
           return AccessibilityGraph.FindShortAccessibilityPath(Origin, Destination);
        }
        public static List<Autodesk.DesignScript.Geometry.Line> GetAccessibilityPathSimple(
            AccessibilityGraphSimple AccessibilityGraph, 
            Autodesk.DesignScript.Geometry.Point Origin,
            Autodesk.DesignScript.Geometry.Point Destination)
        {
            return AccessibilityGraph.FindShortAccessibilityPath(Origin, Destination);
        }
        /// <summary>
        /// FindShortVisibilityPath also reports the grid indices it matched for the two points;
        /// this node discards them and returns only the lines.
        /// </summary>
        static List<Autodesk.DesignScript.Geometry.Line> GetVisibilityPath(
            VisibilityGraph VisibilityGraph, Autodesk.DesignScript.Geometry.Point Origin,
            Autodesk.DesignScript.Geometry.Point Destination)
        {
            int originIndex, destinationIndex;
            return VisibilityGraph.FindShortVisibilityPath(Origin, Destination, out originIndex, out destinationIndex);
        }
        public static List<Autodesk.DesignScript.Geometry.Line> GetVisibilityPathSimple(
            VisibilityGraphSimple VisibilityGraph,
            Autodesk.DesignScript.Geometry.Point Origin,
            Autodesk.DesignScript.Geometry.Point Destination)
        {
            int originIndex, destinationIndex;
            return VisibilityGraph.FindShortVisibilityPath(Origin, Destination, out originIndex, out destinationIndex);
        }
        /// <summary>
        /// For every origin and destination pair, finds the shortest visibility path and reads its
        /// metric distance and turn count. It returns these keyed by a path id and can also write
        /// both as semicolon-separated matrices, with origins as rows and destinations as columns.
        /// </summary>
        [MultiReturn(new[] { "PathsIds", "PathsGeometry", "MetricDistance", "Steps" })]
        [IsVisibleInDynamoLibrary(false)]
        static Dictionary<string, object> GetVisibilityMultiPaths(
        VisibilityGraph VisibilityGraph, 
        List<Autodesk.DesignScript.Geometry.Point> Origins,
        List<Autodesk.DesignScript.Geometry.Point> Destinations,
        [DefaultArgument("[]")] List<string> OriginsTitles,
        [DefaultArgument("[]")] List<string> DestinationsTitles,
        string CSVFolderPath = "")
        {
            List<List<Autodesk.DesignScript.Geometry.Line>> lines = new List<List<Autodesk.DesignScript.Geometry.Line>>();
            List<string> PathsIds = new List<string>();

            Dictionary<string, double> MetricDistance = new Dictionary<string, double>(); // path/distance 
            Dictionary<string, int> Steps = new Dictionary<string, int>(); // path/visualSteps

            // The two builders hold the metric matrix and the steps matrix as CSV text; both share
            // the same header row of destination labels.
            var stringMatricesDistance = new StringBuilder();
            var stringMatricesSteps = new StringBuilder();
            // row is first used for the header labels and is then reallocated for each origin, so
            // the header is never overwritten by distances.
            string[] row = new string[Destinations.Count()];
            string[] stepsRow = new string[Destinations.Count()];
            // Titles are used only when both title lists match their point lists in length. The
            // default empty title lists fall into the numeric branch, where ids look like "2/5"
            // instead of "2_A/5_B".
            if (Origins.Count() == OriginsTitles.Count() && Destinations.Count() == DestinationsTitles.Count())
            {
                for (int i = 0; i < Destinations.Count(); i++)
                {
                    row[i] = String.Format("{0}_{1}", i, DestinationsTitles[i]);
                }
                stringMatricesDistance.AppendLine(";" + string.Join(";", row));
                stringMatricesSteps.AppendLine(";" + string.Join(";", row));
                for (int o = 0; o < Origins.Count(); o++)
                {
                    row = new string[Destinations.Count()];
                    stepsRow = new string[Destinations.Count()];
                    for (int d = 0; d < Destinations.Count(); d++)
                    {
                        // The id joins origin index and title with destination index and title,
                        // for example "0_Lobby/2_Exit". Because both indices are included, ids
                        // stay unique even when titles repeat, so the later Dictionary.Add calls
                        // do not meet a duplicate key.
                        string id = String.Format("{0}_{1}/{2}_{3}", o, OriginsTitles[o], d, DestinationsTitles[d]);
                        PathsIds.Add(id);
                        int originIndex, destinationIndex;
                        lines.Add(VisibilityGraph.FindShortVisibilityPath(
                            Origins[o], Destinations[d], out originIndex, out destinationIndex));
                        // The distance matrix is a flat row-major array whose row width is the
                        // number of grid points. With 100 grid points, origin index 3 and
                        // destination index 7, the cell is 3 * 100 + 7 = 307, and the stored value
                        // is multiplied by Utils.FtToM.
                        double distance = VisibilityGraph.GlobalVisibilityDistMatrix[
                            originIndex * Enumerable.Count(VisibilityGraph.Grid.Global1DGrid) + destinationIndex]
                            * Utils.FtToM;
                        // The turn matrix uses the same flat indexing; its value is cast to int
                        // and becomes the visual step count.
                        int steps = (int)VisibilityGraph.GlobalVisibilityTurnMatrix[
                            originIndex * Enumerable.Count(VisibilityGraph.Grid.Global1DGrid) + destinationIndex];

                        MetricDistance.Add(id, distance);
                        Steps.Add(id, steps);
                        row[d] = distance.ToString();
                        stepsRow[d] = steps.ToString();
                    }
                    // Each CSV row starts with the origin label followed by a semicolon, which
                    // aligns it under the header that starts with an empty first cell.
                    stringMatricesDistance.AppendLine(String.Format("{0}_{1};", o, OriginsTitles[o]) + string.Join(";", row));
                    stringMatricesSteps.AppendLine(String.Format("{0}_{1};", o, OriginsTitles[o]) + string.Join(";", stepsRow));
                }
            }
            else
            {
                // Numeric branch: destination columns and origin rows are labelled only by their
                // index, and ids take the form "origin/destination".
                for (int d = 0; d < Destinations.Count(); d++)
                {
                    row[d] = String.Format("{0}", d);
                }
                stringMatricesDistance.AppendLine(";" + string.Join(";", row));
                stringMatricesSteps.AppendLine(";" + string.Join(";", row));
                for (int o = 0; o < Origins.Count(); o++)
                {
                    row = new string[Destinations.Count()];
                    stepsRow = new string[Destinations.Count()];
                    for (int d = 0; d < Destinations.Count(); d++)
                    {
                        string id = String.Format("{0}/{1}", o, d);
                        PathsIds.Add(id);
                        int originIndex, destinationIndex;
                        lines.Add(VisibilityGraph.FindShortVisibilityPath(
                            Origins[o], Destinations[d], out originIndex, out destinationIndex));
                        double distance = VisibilityGraph.GlobalVisibilityDistMatrix[
                            originIndex * Enumerable.Count(VisibilityGraph.Grid.Global1DGrid) + destinationIndex]
                            * Utils.FtToM;
                        int steps = (int)VisibilityGraph.GlobalVisibilityTurnMatrix[
                            originIndex * Enumerable.Count(VisibilityGraph.Grid.Global1DGrid) + destinationIndex];

                        MetricDistance.Add(id, distance);
                        Steps.Add(id, steps);
                        row[d] = distance.ToString();
                        stepsRow[d] = steps.ToString();
                    }
                    stringMatricesDistance.AppendLine(String.Format("{0};", o) + string.Join(";", row));
                    stringMatricesSteps.AppendLine(String.Format("{0};", o) + string.Join(";", stepsRow));
                }
            }

            // An empty CSVFolderPath skips writing. The file names are appended by plain
            // concatenation, so the path must end with a directory separator, or the names are
            // glued onto the last folder name. WriteAllText replaces any existing file.
            if (CSVFolderPath != "")
            {
                System.IO.File.WriteAllText(CSVFolderPath + "objectVisibility_metric.csv", stringMatricesDistance.ToString());
                System.IO.File.WriteAllText(CSVFolderPath + "objectVisibility_steps.csv", stringMatricesSteps.ToString());
            }
            var returnValue = new Dictionary<string, object>{
                       { "PathsIds", PathsIds },
                       { "PathsGeometry", lines },
                       { "MetricDistance", MetricDistance },
                       { "Steps", Steps }
            };
            return returnValue;
        }
        /// <summary>
        /// Averages visibility distance and turn count between activity groups. Each
        /// OutPortDictionary maps points to one activity name, and activities are numbered in
        /// first-seen order, origins before destinations. In the square matrix, a cell above the
        /// diagonal holds the average distance for a pair, the mirrored cell below holds the
        /// average turn count, and the path lines are stored under both cells.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static OutPortList GetVisibilityAverageMultiPaths(
        VisibilityGraphSimple VisibilityGraph,
            List<OutPortDictionary> Origins,
            List<OutPortDictionary> Destinations, 
            string CSVFolderPath = "")
        {
            Dictionary<string, int> activities = new Dictionary<string, int>();
            int count = 0;
            foreach (var item in Origins)
            {
                // A group's activity is read from its first entry only, which relies on every
                // point in the group carrying the same name, as CreateActivityTypesDisctionary
                // produces. First throws on an empty dictionary.
                if (!activities.ContainsKey(item.result.First().Value)) {
                    activities.Add(item.result.First().Value, count);
                    count++;
                }
            }
            foreach (var item in Destinations)
            {
                if (!activities.ContainsKey(item.result.First().Value))
                {
                    activities.Add(item.result.First().Value, count);
                    count++;
                }
            }
            OutPortList outputElement;
            outputElement = new OutPortList();
            StringBuilder stringMatricesDistance = new StringBuilder();

            // Activity pairs that never meet keep 0 in both cells and null in Lines; the diagonal
            // stays 0 because same-activity pairs are skipped below.
            double[,] matrix = new double[activities.Count(), activities.Count()]; // object/distance array average
            outputElement.Lines = new List<List<CLine>>[activities.Count(), activities.Count()]; 
            outputElement.activities = activities;
            for (int o = 0; o<Origins.Count(); o++)
            { 
               Dictionary<Autodesk.DesignScript.Geometry.Point, string> Origin = Origins[o].result;
               string originActivity = Origin.First().Value;

                for (int d = 0; d < Destinations.Count(); d++)
                {
                    Dictionary<Autodesk.DesignScript.Geometry.Point, string> Destination = Destinations[d].result;
 
                    string destinationActivity = Destination.First().Value;
                    // Groups with the same activity are skipped, so no path or average is computed
                    // from an activity to itself.
                    if (originActivity == destinationActivity) continue;

                    List<double> distances = new List<double>();
                    List<double> visualSteps = new List<double>();
                    List<List<CLine>> Lines = new List<List<CLine>>();

                    // Every point of the origin group is paired with every point of the
                    // destination group, so a group of 2 and a group of 3 give 6 paths whose
                    // values are averaged.
                    for (int i = 0; i < Origin.Count(); i++)
                    {
                        Autodesk.DesignScript.Geometry.Point origin = Origin.ElementAt(i).Key;
                        
                        for (int j = 0; j < Destination.Count(); j++)
                        {
                            Autodesk.DesignScript.Geometry.Point destination = Destination.ElementAt(j).Key;
                            int originIndex, destinationIndex;

                            List<CLine> pathline = VisibilityGraph.FindShortVisibilityCPath(origin, destination,
                                out originIndex, out destinationIndex);
                            Lines.Add(pathline);
                            // Here the flat matrix row width is the number of vantage points,
                            // because the Simple graph indexes its matrices by vantage point
                            // rather than by grid cell.
                            double distance = 
                                VisibilityGraph.GlobalVisibilityDistMatrix[
                                originIndex * Enumerable.Count(VisibilityGraph.VantagePoints) + destinationIndex] 
                                * Utils.FtToM;
                            int steps = (int)VisibilityGraph.GlobalVisibilityTurnMatrix[
                                originIndex * Enumerable.Count(VisibilityGraph.VantagePoints) + destinationIndex];

                            distances.Add(distance);
                            visualSteps.Add(steps);
                        }
                    }

                    // Sorting the two activity indices puts distance above the diagonal and steps
                    // below it, whichever group was the origin. For activities A at 0 and B at 1,
                    // matrix[0,1] gets the average distance and matrix[1,0] the average steps. If
                    // both A to B and B to A are evaluated, the later pair overwrites the earlier.
                    int index1 = Math.Min(activities[originActivity], activities[destinationActivity]);
                    int index2 = Math.Max(activities[originActivity], activities[destinationActivity]);
                    matrix[index1, index2] = distances.Average();
                    matrix[index2, index1] = visualSteps.Average();
                    outputElement.Lines[index1, index2] = Lines;
                    outputElement.Lines[index2, index1] = Lines;
                }
            }
            var resultObject = new List<object>();
            // The CSV header lists activity names in index order, so row and column positions
            // match the matrix indices.
            stringMatricesDistance.AppendLine(";" + string.Join(";", activities.Select(s => s.Key)));
            for (int i = 0; i < activities.Count(); i++)
            {
                // Each CSV row is row i of the matrix as given by Utils.GetRow, so it mixes step
                // averages left of the diagonal with distance averages right of it.
                stringMatricesDistance.AppendLine(
                     activities.ElementAt(i).Key + ";"
                    + string.Join<double>(";", Utils.GetRow(activities.Count(), activities.Count(), matrix, i)));
                // Each row is also turned into a dictionary keyed by "RowTitle" and the activity
                // names, so Dynamo can display it as a named record.
                var results = new Dictionary<string, object>();
                results["RowTitle"] = activities.ElementAt(i).Key;
                for (int j = 0; j < activities.Count(); j++)
                {
                    results[activities.ElementAt(j).Key] = matrix[i, j];
                }
                // Serializing and then deserializing as object turns the dictionary into a
                // Json.NET object, which is what ends up in resultObject.
                string json = JsonConvert.SerializeObject(results, Formatting.Indented);
                object jsonObject = JsonConvert.DeserializeObject<object>(json);

                resultObject.Add(jsonObject);
            }
            if (CSVFolderPath != "")
            {
                System.IO.File.WriteAllText(CSVFolderPath + "objectVisibility_average.csv", stringMatricesDistance.ToString());
            }
            outputElement.resultObject = resultObject;
            outputElement.result = matrix;
            return outputElement;
        }
        /// <summary>
        /// Returns the stored path lines between two activities as Dynamo lines, one inner list per
        /// origin–destination point pair. It reads the OutPortList produced by
        /// GetVisibilityAverageMultiPaths, and an activity name missing from its dictionary makes
        /// the lookup throw.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static List<List<Autodesk.DesignScript.Geometry.Line>> GetActivitiesPath(OutPortList Activities, 
            string OriginActivity, string DestinationActivity)
        {
            List<List<Autodesk.DesignScript.Geometry.Line>> result =
                new List<List<Autodesk.DesignScript.Geometry.Line>>();
            // An empty name, or the same activity given twice, yields an empty list without any
            // lookup.
            if (OriginActivity != "" && DestinationActivity != "" && OriginActivity != DestinationActivity)
            {
                int originIndex = Activities.activities[OriginActivity];
                int destinationIndex = Activities.activities[DestinationActivity];
                List<List<CLine>> pathLines = Activities.Lines[originIndex, destinationIndex];
                // Returns null, not an empty list, when the two activities were never paired,
                // because their Lines cell was never assigned.
                if (pathLines == null) return null;
                foreach (var path in pathLines)
                {
                    List<Autodesk.DesignScript.Geometry.Line> pathLine = new List<Autodesk.DesignScript.Geometry.Line>();
                    foreach (CLine elem in path)
                    {
                        // CLine endpoints are copied into new Dynamo points, which are disposed as
                        // soon as the line is built since only the line is returned.
                        var p = Autodesk.DesignScript.Geometry.Point.ByCoordinates(
                            elem.Start.X, elem.Start.Y, elem.Start.Z);
                        var q = Autodesk.DesignScript.Geometry.Point.ByCoordinates(
                            elem.End.X, elem.End.Y, elem.End.Z);
                        Autodesk.DesignScript.Geometry.Line line = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(p ,q);
                        pathLine.Add(line);

                        p.Dispose();
                        q.Dispose();
                    }
                    result.Add(pathLine);
                }
                
            }
            return result;
        }
        /// <summary>
        /// Runs the visibility graph's measure calculation from Origin and returns the measure
        /// values along with descriptive metadata and the run time.
        /// </summary>
        [MultiReturn(new[] { "Properties", "PropertiesNames", "Time" })]
        static Dictionary<string, object> CalculateVisibilityProperties(
            VisibilityGraph VisibilityGraph, 
            Autodesk.DesignScript.Geometry.Point Origin)
        {
            // The metadata holds four lists: measure names, descriptions, units and a category
            // label. The count of names (3) tells the graph how many measures to produce, so
            // adding a name here changes the shape of the result.
            List<List<string>> result = new List<List<string>>(){
                new List<string>(){"VisualCloseness", "VisualDegreeCentrality", "VisualStepDepth"},
                new List<string>(){"Accumulates short visibility distance lengths for each point to all other points.",
                    "Number of points visible from each point.",
                    "Number of turns from Input point to all other points."
                },
                new List<string>(){"Mm", "Counts", "Counts"},
                new List<string>(){"Visibility"},
            };
            Stopwatch timer = Stopwatch.StartNew();
            double[][] visibilityData =
                VisibilityGraph.СalculateVisibilityRelationsMeasures(Origin, result[0].Count());
            timer.Stop();

            // time is a long, so time/1000 is whole-number division and 2350 ms is reported as 2
            // seconds, unlike the Build nodes that divide by 1000.0.
            long time = timer.ElapsedMilliseconds;
            var returnValue = new Dictionary<string, object>{
                       { "Properties", visibilityData},
                       { "PropertiesNames", result },
                       { "Time", time/1000 }
                   };
            return returnValue;
        }
        /// <summary>
        /// Vantage-point form of CalculateVisibilityProperties, with the same metadata, measure
        /// count and whole-second timing.
        /// </summary>
        [MultiReturn(new[] { "Properties", "PropertiesNames", "Time" })]
        public static Dictionary<string, object> CalculateVisibilityPropertiesSimple(
            VisibilityGraphSimple VisibilityGraph,
            Autodesk.DesignScript.Geometry.Point Origin)
        {
            List<List<string>> result = new List<List<string>>(){
                new List<string>(){"VisualCloseness", "VisualDegreeCentrality", "VisualStepDepth"},
                new List<string>(){"Accumulates short visibility distance lengths for each point to all other points.",
                    "Number of points visible from each point.",
                    "Number of turns from Input point to all other points."
                },
                new List<string>(){"Mm", "Counts", "Counts"},
                new List<string>(){"Visibility"},
            };
            Stopwatch timer = Stopwatch.StartNew();
            double[][] visibilityData =
                VisibilityGraph.СalculateVisibilityRelationsMeasures(Origin, result[0].Count());
            timer.Stop();

            long time = timer.ElapsedMilliseconds;
            var returnValue = new Dictionary<string, object>{
                       { "Properties", visibilityData},
                       { "PropertiesNames", result },
                       { "Time", time/1000 }
                   };
            return returnValue;
        }
        /// <summary>
        /// Runs the accessibility measure calculation. Its argument order is measure count first
        /// and then Origin, the reverse of the visibility call.
        /// </summary>
        [MultiReturn(new[] { "Properties", "PropertiesNames", "Time" })]
        static Dictionary<string, object> CalculateAccessibilityProperties(
            AccessibilityGraph AccessibilityGraph, Autodesk.DesignScript.Geometry.Point Origin)
        {
            
            List<List<string>> result = new List<List<string>>(){
                new List<string>(){"MetricCloseness", "MetricBetweenness", "MetricStepDepth"},
                new List<string>(){"Accumulates short accessibility distance lengths for each point to all other points.",
                    "Number of times particular point is participate in shortest path calculation from each point to all others.",
                    "Shortest accessibility distance from Input point to all other points."
                },
                new List<string>(){"Mm", "Counts", "M"},
                new List<string>(){"Accessibility"},
            };
            Stopwatch timer = Stopwatch.StartNew();
            // The Cyrillic-looking method name is called exactly as declared on the graph type, so
            // it must keep that spelling to resolve.
            double[][] accessibilityData =
                AccessibilityGraph.СalculateAccessibilityRelationsMeasures(result[0].Count(), Origin);
            timer.Stop();
            
            long time = timer.ElapsedMilliseconds;
            var returnValue = new Dictionary<string, object>{
                       { "Properties", accessibilityData},
                       { "PropertiesNames", result },
                       { "Time", time/1000 }
                        };
            return returnValue;
        }
        /// <summary>
        /// Same as CalculateAccessibilityProperties for the vantage-point graph, with a flag that
        /// selects a GPU measure calculation instead of the CPU one.
        /// </summary>
        [MultiReturn(new[] { "Properties", "PropertiesNames", "Time" })]
        public static Dictionary<string, object> CalculateAccessibilityPropertiesSimple(
            AccessibilityGraphSimple AccessibilityGraph, Autodesk.DesignScript.Geometry.Point Origin,
            bool GPU = false)
        {

            List<List<string>> result = new List<List<string>>(){
                new List<string>(){"MetricCloseness", "MetricBetweenness", "MetricStepDepth"},
                new List<string>(){"Accumulates short accessibility distance lengths for each point to all other points.",
                    "Number of times particular point is participate in shortest path calculation from each point to all others.",
                    "Shortest accessibility distance from Input point to all other points."
                },
                new List<string>(){"Mm", "Counts", "M"},
                new List<string>(){"Accessibility"},
            };
            // Only the measure calculation is timed; building the metadata lists happens before
            // the timer starts.
            Stopwatch timer = Stopwatch.StartNew();
            double[][] accessibilityData;
            if (GPU)
            {
                accessibilityData =
                    AccessibilityGraph.СalculateAccessibilityRelationsMeasuresGPU(result[0].Count(), Origin);
            }
            else
            {
                accessibilityData =
                    AccessibilityGraph.СalculateAccessibilityRelationsMeasures(result[0].Count(), Origin);
            }

            timer.Stop();

            long time = timer.ElapsedMilliseconds;
            var returnValue = new Dictionary<string, object>{
                       { "Properties", accessibilityData},
                       { "PropertiesNames", result },
                       { "Time", time/1000 }
                        };
            return returnValue;
        }
        /// <summary>
        /// Tags every given point with the same activity name, producing the group format that
        /// GetVisibilityAverageMultiPaths reads. Dictionary.Add throws if a point equal to an
        /// earlier key is added.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static OutPortDictionary CreateActivityTypesDisctionary(string ActivityType,
            List<Autodesk.DesignScript.Geometry.Point> Points)
        {
            OutPortDictionary typeDictionary;
            typeDictionary = new OutPortDictionary();
            typeDictionary.result = new Dictionary<Autodesk.DesignScript.Geometry.Point, string>();
            foreach (Autodesk.DesignScript.Geometry.Point point in Points)
            {
                typeDictionary.result.Add(point, ActivityType);
            }
            return typeDictionary;
        }
        /// <summary>
        /// The activity of the ActivityTypes node: CustomType when it is given, else the chosen
        /// item. It lives here because Dynamo imports no functions from an assembly with NodeModels.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static string ActivityType(string CustomType, string SelectedItem)
        {
            // An empty CustomType counts as not given, so the selected item is used.
            return string.IsNullOrEmpty(CustomType) ? SelectedItem : CustomType;
        }
        /// <summary>
        /// A struct whose only field is a reference, so copies of it share the same dictionary.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public struct OutPortDictionary
        {
            public Dictionary<Autodesk.DesignScript.Geometry.Point, string> result;
        }
        /// <summary>
        /// Result of GetVisibilityAverageMultiPaths, carrying everything GetActivitiesPath needs to
        /// look up paths by activity name.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public struct OutPortList
        {
            public List<object> resultObject;
            /// <summary>
            /// Indexed by activity indices, with the same list stored at [a,b] and [b,a]; cells for
            /// pairs never evaluated are null.
            /// </summary>
            public List<List<CLine>>[,] Lines; // from object to object
            /// <summary>
            /// Above the diagonal are average distances; below it are average turn counts for the
            /// same pair.
            /// </summary>
            public double[,] result; // object/distance array average
            /// <summary>
            /// Maps each activity name to its row and column index in result and Lines.
            /// </summary>
            public Dictionary<string, int> activities;
        }
        /// <summary>
        /// Delegates to AccessibilityGraph.GetFieldPath, passing the geometry, section, the graph
        /// itself and the destination, and returns the resulting vectors under "vectors".
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        [MultiReturn(new[] { "vectors" })]
        public static Dictionary<string, object> BuildShortestPathsField(
            Geometry Geometry,
            CMap Section,
            AccessibilityGraph AccessibilityGraph, Autodesk.DesignScript.Geometry.Point Destination)
        {

            List<Autodesk.DesignScript.Geometry.Vector> vectors = AccessibilityGraph.GetFieldPath(
                Geometry, Section,
                AccessibilityGraph, Destination);
            var returnValue = new Dictionary<string, object>{
                       { "vectors", vectors }
                   };
            return returnValue;
        }
        /// <summary>
        /// Traces paths from each origin through the given vector field by calling
        /// FindShortAccessibilityPathNew with the visibility graph's adjacency matrix. The fixed
        /// 0.3 sits between SearchDist and Step in that call; the result is one point list per
        /// origin.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        [MultiReturn(new[] { "path" })]
        public static Dictionary<string, object> GetFieldPath(List<Autodesk.DesignScript.Geometry.Vector> Vectors,
            AccessibilityGraph AccessibilityGraph, VisibilityGraph VisibilityGraph, 
            List<Autodesk.DesignScript.Geometry.Point> Origins, 
            Autodesk.DesignScript.Geometry.Point Destination, double SearchDist = 1.0, 
            double Step = 0.2, int StepSize = 100, int SmoothCount = 30)
        {

            List<List<Autodesk.DesignScript.Geometry.Point>> path = AccessibilityGraph.FindShortAccessibilityPathNew(
                VisibilityGraph.GlobalVisibilityAdjMatrix, Origins, Vectors, 
                SearchDist, 0.3, Step, StepSize, SmoothCount);
            var returnValue = new Dictionary<string, object>{
                       { "path", path }
                   };
            return returnValue;
        }
        #endregion
    }
}
