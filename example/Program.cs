// The start: does the hosts' part (Revit opens the model, Dynamo calls the nodes in graph order)
// and prints a short summary of each node's result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using RevitServices.Persistence;
using SpatialAnalysisDynamo;
using DS = Autodesk.DesignScript.Geometry;

namespace Example
{
    /// <summary>What the graph's nodes hand on to the nodes after them.</summary>
    partial class Graph
    {
        /// <summary>
        /// The model opened in Main, also handed to DocumentManager.
        /// </summary>
        public Autodesk.Revit.DB.Document Doc;
        /// <summary>
        /// Set by the PrepareGeometry node in Grids; every later step reads it.
        /// </summary>
        public Geometry Geometry;
        /// <summary>
        /// The 1.6 m section from the 0.3 m floor grid, used by the 2D isovists and visibility
        /// steps.
        /// </summary>
        public CMap Section;
        /// <summary>
        /// The 0.3 m floor grid's points, used for the plan visualisation in Isovists.
        /// </summary>
        public List<DS.Point> VantagePoints;
        /// <summary>The GPU input of the nodes that have one.</summary>
        public bool Gpu;
    }

    static partial class Program
    {
        /// <summary>
        /// The call order carries the data. Grids fills Geometry, Section and VantagePoints.
        /// Isovists must run before Visibility, which needs Isovist2D, and Graphs before Nodes,
        /// which needs VisibilityGraph. The GPU pass repeats only the steps with a GPU input, and
        /// leaves the stored CPU results in place.
        /// </summary>
        static void Main(string[] args)
        {
            // The first argument, if given, is the model path; otherwise it is model.json beside
            // the executable.
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json");
            var doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path);
            // Dynamo for Revit hands the open document to the nodes through DocumentManager.
            DocumentManager.Instance.CurrentDBDocument = doc;
            // The same document is also set as the active UI document.
            DocumentManager.Instance.CurrentUIApplication = new UIApplication { ActiveUIDocument = new UIDocument(doc) };
            var g = new Graph { Doc = doc };
            Console.WriteLine("Model: " + path);

            Grids(g);
            Isovists(g);
            Graphs(g);
            Visibility(g);
            Nodes(g);

            Console.WriteLine("==== The nodes with a GPU input once more, with GPU = true (the native acceleration library)");
            // Setting Gpu after the CPU pass means that Isovists and Graphs skip their stores and,
            // for Isovists, the plan visualisation.
            g.Gpu = true;
            Isovists(g);
            Graphs(g);
        }

        static partial void Isovists(Graph g);
        static partial void Graphs(Graph g);
        static partial void Visibility(Graph g);
        static partial void Nodes(Graph g);

        /// <summary>
        /// Point text with three decimals, used in every printout.
        /// </summary>
        static string P(DS.Point p) => string.Format("({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);
        /// <summary>
        /// Overload for section lines, with two decimals; PrintGrid passes it as a method group.
        /// </summary>
        static string P(SpatialAnalysisDynamo.GPU.SharedLine l) => string.Format("({0:0.##}, {1:0.##}, {2:0.##})-({3:0.##}, {4:0.##}, {5:0.##})", l.s.x, l.s.y, l.s.z, l.e.x, l.e.y, l.e.z);

        static void Grids(Graph g)
        {
            Console.WriteLine("== PrepareGeometry node (General.getGeometry), default inputs");
            var prepare = new GUIComponents.PrepareGeometryCustomNodeModel();
            // Evaluating with no inputs uses the node's default inputs. Output 0 is the prepared
            // Geometry.
            g.Geometry = (Geometry)Dynamo.Engine.NodeEvaluator.Evaluate(prepare)[0];
            var geo = g.Geometry;
            Console.WriteLine("  counters (elements / faces): floors {0}, walls {1}, windows {2}, doors {3}, stairs and ramps {4}, columns {5}, masses {6}, triangles {7}",
                prepare.FloorsValue, prepare.WallsValue, prepare.WindowsValue, prepare.DoorsValue, prepare.StairsValue, prepare.ColumnsValue, prepare.MassesValue, prepare.TrianglesValue);
            // Elements are grouped by category, and each group's faces are counted from
            // FacesToCategory under the same category.
            foreach (var byCat in geo.ElementsToCategory.GroupBy(kv => kv.Value))
                Console.WriteLine("  {0}: {1} elements, {2} faces", byCat.Key, byCat.Count(), geo.FacesToCategory.Count(f => f.Value == byCat.Key));
            Console.WriteLine("  analysis faces {0}, obstacle faces {1}, triangles {2}", geo.FaceIdsAnalysis.Count, geo.FaceIdsObstacle.Count, geo.TrianglesCount);
            Console.WriteLine("  scene file {0} ({1} lines)", geo.SceneObjPath, File.ReadAllLines(geo.SceneObjPath).Length);
            // Dynamo's scheduler runs a node again when it is modified with a forced run.
            prepare.Modified += (node, force) => { if (force) Dynamo.Engine.NodeEvaluator.Evaluate(node); };
            // Runs the node's button command. The Modified handler above re-evaluates the node
            // only on a forced run, so the handler must be attached before this call for the
            // counters below to be refreshed.
            prepare.ButtonCommand.Execute(null);
            Console.WriteLine("  after Refresh, counters: floors {0}, walls {1}, windows {2}, doors {3}, stairs and ramps {4}, columns {5}, masses {6}, triangles {7}",
                prepare.FloorsValue, prepare.WallsValue, prepare.WindowsValue, prepare.DoorsValue, prepare.StairsValue, prepare.ColumnsValue, prepare.MassesValue, prepare.TrianglesValue);

            Console.WriteLine("== Grid.CreateVantagePointsAndSectionByFloors (CellSize 0.3 m, SectionHeight 1.6 m)");
            var byFloors = Grid.CreateVantagePointsAndSectionByFloors(geo, 0.3, 1.6, 9000);
            g.VantagePoints = (List<DS.Point>)byFloors["VantagePoints"];
            g.Section = (CMap)byFloors["Section"];
            PrintGrid(g.VantagePoints, g.Section);

            Console.WriteLine("== Grid.CreateSection (SectionHeight 1.6 m)");
            // Passing null points makes PrintGrid print the section alone.
            PrintGrid(null, (CMap)Grid.CreateSection(geo, 1.6)["Section"]);

            Console.WriteLine("== Grid.CreateVantagePointsAndSectionByRooms (CellSize 0.3 m)");
            var byRooms = Grid.CreateVantagePointsAndSectionByRooms(geo, 0.3, 1.6);
            PrintGrid((List<DS.Point>)byRooms["VantagePoints"], (CMap)byRooms["Section"]);
            // Only the path where each room's bitmap is expected is printed, built from the room's
            // integer id; the file itself is not checked.
            foreach (var room in new Autodesk.Revit.DB.FilteredElementCollector(g.Doc).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms))
                Console.WriteLine("  bitmap of {0}: {1}", room.Name, Path.Combine(Path.GetTempPath(), room.Id.IntegerValue + ".bmp"));

            Console.WriteLine("== Grid.GetSectionLines");
            var lines = Grid.GetSectionLines(g.Section);
            Console.WriteLine("  {0} Dynamo lines (m), first: {1}", lines.Count, string.Join(" ", lines.Take(3).Select(l => P(l.StartPoint) + "-" + P(l.EndPoint))));
        }

        /// <summary>
        /// points may be null; section must not be.
        /// </summary>
        static void PrintGrid(List<DS.Point> points, CMap section)
        {
            if (points != null)
                Console.WriteLine("  {0} vantage points (m), first: {1}", points.Count, string.Join(" ", points.Take(3).Select(P)));
            // Section lines are printed in feet, unlike the points, which are in metres.
            Console.WriteLine("  {0} section lines (ft), first: {1}", section.SectionLines.Count, string.Join(" ", section.SectionLines.Take(3).Select(P)));
        }
    }
}
