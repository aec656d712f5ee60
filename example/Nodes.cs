// The Dynamo UI nodes of GUIComponents that run without WPF, through the stand-in's evaluator:
// ActivityTypes, GetVisibilityAverageMultiPaths and Isovist2DPropertiesNames. The tooltip, legend
// and About nodes open WPF windows and are left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamo.Engine;
using GUIComponents;
using SpatialAnalysisDynamo;
using DS = Autodesk.DesignScript.Geometry;

namespace Example
{
    static partial class Program
    {
        /// <summary>
        /// Origin and destination points are tagged with activities through the ActivityTypes node.
        /// The two tagged outputs then feed the averaging node, which also reads the visibility
        /// graph that Graphs stored. Last, the property-name node is run with two boxes ticked.
        /// </summary>
        static partial void Nodes(Graph g)
        {
            Console.WriteLine("== ActivityTypes node: \"Working\" in room 1, custom \"Meeting\" in room 2");
            var working = new SpatialRelationsActivityTypesCustomNodeModel { SelectedItem = "Working" };
            // Evaluate returns the node's outputs as a list. Output 0 is an OutPortDictionary that
            // maps each input point to its activity.
            var origins = NodeEvaluator.Evaluate(working, new List<object> { DS.Point.ByCoordinates(2, 1, 0), DS.Point.ByCoordinates(2, 4, 0) })[0];
            var meeting = new SpatialRelationsActivityTypesCustomNodeModel();
            // This model has no SelectedItem, so the extra "Meeting" argument supplies the
            // activity name.
            var destinations = NodeEvaluator.Evaluate(meeting, new List<object> { DS.Point.ByCoordinates(10, 1, 0), DS.Point.ByCoordinates(10, 5, 0) }, "Meeting")[0];
            foreach (var d in new[] { origins, destinations }.Cast<SpatialRelations.OutPortDictionary>())
                Console.WriteLine("  {0}", string.Join(" ", d.result.Select(kv => P(kv.Key) + " " + kv.Value)));

            Console.WriteLine("== GetVisibilityAverageMultiPaths node (hovered cell: Working -> Meeting)");
            // From and To select the activity pair that the averaging uses.
            var average = new ActiveTypesGridCustomNodeModel { From = "Working", To = "Meeting" };
            string folder = Path.GetTempPath();
            // Needs g.VisibilityGraph, which Graphs fills only on its CPU run; Main calls Graphs
            // before Nodes, so it is set. The node also writes its CSV into folder, which is read
            // back below.
            var outputs = NodeEvaluator.Evaluate(average, g.VisibilityGraph, new List<object> { origins }, new List<object> { destinations }, folder);
            foreach (Newtonsoft.Json.Linq.JObject row in average.Results)
                Console.WriteLine("  row from the callback: {0}", row.ToString(Newtonsoft.Json.Formatting.None));
            Console.WriteLine("  CSV: {0}", File.ReadAllText(Path.Combine(folder, "objectVisibility_average.csv")).Replace(Environment.NewLine, " | "));
            // Outputs 1 and 2 hold the origin and destination activities, and output 3 holds one
            // list of lines per path.
            Console.WriteLine("  OriginActivity {0}, DestinationActivity {1}", outputs[1], outputs[2]);
            foreach (var path in (List<List<DS.Line>>)outputs[3])
                Console.WriteLine("  path: {0}", string.Join(" ", new[] { P(path[0].StartPoint) }.Concat(path.Select(l => P(l.EndPoint)))));

            Console.WriteLine("== Isovist2DPropertiesNames node (Area and DriftAngle ticked)");
            var names = new Isovist2DCheckBoxCustomNodeModel();
            // Items are ticked by their display text. The node's first output lists the selected
            // names.
            foreach (var item in names.SelectionList.Where(i => i.TheText == "Area" || i.TheText == "DriftAngle")) item.IsSelected = true;
            Console.WriteLine("  {0}", string.Join(", ", (List<object>)NodeEvaluator.Evaluate(names)[0]));
        }
    }
}
