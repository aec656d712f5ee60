/*
 * Tests GUI node models that run without WPF by evaluating them through NodeEvaluator the way
 * Dynamo's engine does. The tests cover geometry preparation counts and refresh, activity-type
 * labelling, the average-visibility matrix and its CSV file, the isovist property picker and
 * colour banding. The line-tooltip tests drive a node through its data bridge and Revit's
 * DocumentChanged and Idling events, and count its HitCount updates to check when it reacts.
 * Models come from Model, so each test starts from a freshly opened document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dynamo.Engine;
using GUIComponents;
using RevitServices.Persistence;
using SpatialAnalysisDynamo;
using Xunit;
using DS = Autodesk.DesignScript.Geometry;

namespace Tests
{
    /// <summary>The GUIComponents nodes that run without WPF, evaluated as Dynamo's engine does.</summary>
    public class NodeTests
    {
        [Fact]
        public void PrepareGeometryNodeCountsElementsAndFacesPerCategory()
        {
            // A window whose glass is opaque enough and that is marked as an obstacle is kept.
            string window = "{\"id\":60,\"class\":\"Material\",\"transparency\":0}," +
                "{\"id\":61,\"class\":\"FamilySymbol\",\"category\":\"OST_Windows\",\"params\":{\"Glass Material\":{\"elementId\":60,\"group\":\"PG_MATERIALS\",\"type\":\"Material\"}}}," +
                "{\"id\":62,\"class\":\"FamilyInstance\",\"category\":\"OST_Windows\",\"typeId\":61,\"params\":{\"IsObstacle\":1},\"instance\":true," +
                "\"solids\":[{\"loop\":[[3,0.1],[6,0.1],[6,0.4],[3,0.4]],\"zmin\":3,\"zmax\":7}]},";
            // The Box room with the window set into its south wall (y 0.1 to 0.4 of 0 to 0.5).
            var doc = Model.Open(Model.Box(10, window));
            var node = new PrepareGeometryCustomNodeModel();
            // Output 0 of the node is the prepared geometry.
            var geometry = (Geometry)NodeEvaluator.Evaluate(node)[0];
            // The first number matches the element count in the JSON: one floor, four walls and
            // one window.
            Assert.Equal("1 / 1", node.FloorsValue);
            Assert.Equal("4 / 20", node.WallsValue);
            Assert.Equal("1 / 5", node.WindowsValue);
            Assert.Equal(geometry.TrianglesCount.ToString(), node.TrianglesValue);
            Assert.True(File.Exists(geometry.SceneObjPath));
            // The scene file path contains the node's GUID, which keeps it separate per node.
            Assert.Contains(node.GUID.ToString(), geometry.SceneObjPath);
            // Refresh after the window is gone: Dynamo runs a node modified with a forced run again.
            doc.Delete(new ElementId(62));
            // The handler re-evaluates the node only on a forced run, so the refresh below takes
            // effect right away.
            node.Modified += (n, force) => { if (force) NodeEvaluator.Evaluate(n); };
            // The refresh button recounts against the document without element 62.
            node.ButtonCommand.Execute(null);
            Assert.Equal("0 / 0", node.WindowsValue);
        }

        [Fact]
        public void ActivityTypesNodeLabelsThePointsWithTheChosenOrTheCustomType()
        {
            var points = new List<object> { DS.Point.ByCoordinates(1, 1, 0), DS.Point.ByCoordinates(2, 1, 0) };
            var node = new SpatialRelationsActivityTypesCustomNodeModel { SelectedItem = "Eating" };
            // With only points as input, each point gets the selected type.
            var chosen = (SpatialRelations.OutPortDictionary)NodeEvaluator.Evaluate(node, points)[0];
            Assert.Equal(new[] { "Eating", "Eating" }, chosen.result.Values);
            // A third input overrides the selection for every point.
            var custom = (SpatialRelations.OutPortDictionary)NodeEvaluator.Evaluate(node, points, "Meeting")[0];
            Assert.Equal(new[] { "Meeting", "Meeting" }, custom.result.Values);
        }

        [Fact]
        public void GetVisibilityAverageMultiPathsNodeAveragesDistancesAndStepsAndWritesTheCsv()
        {
            var geo = Model.Geometry();
            var pts = (List<DS.Point>)Grid.CreateVantagePointsAndSectionByFloors(geo, 1, 1.6)["VantagePoints"];
            var view = new Revit.Elements.Views.View3D((View3D)DocumentManager.Instance.CurrentDBDocument.GetElement(new ElementId(900)));
            // Builds the visibility graph on a 1 m grid in the 3D view 900.
            var vg = (VisibilityGraphSimple)SpatialRelations.BuildVisibilityGraphSimple(geo, pts, new List<Revit.Elements.Element>(), view)["VisibilityGraph"];
            // Both points lie on the 1 m grid, in metres.
            DS.Point from = DS.Point.ByCoordinates(2, 1, 0), to = DS.Point.ByCoordinates(10, 1, 0);
            var origins = new List<object> { SpatialRelations.CreateActivityTypesDisctionary("Working", new List<DS.Point> { from }) };
            var destinations = new List<object> { SpatialRelations.CreateActivityTypesDisctionary("Eating", new List<DS.Point> { to }) };
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/");
            Directory.CreateDirectory(folder);

            // From and To choose the row and column picked as outputs[1] and the path list, as the
            // assertions below show.
            var node = new ActiveTypesGridCustomNodeModel { From = "Eating", To = "Working" };
            var outputs = NodeEvaluator.Evaluate(node, vg, origins, destinations, folder);

            var lines = SpatialRelations.GetVisibilityPathSimple(vg, from, to);
            // Finds both points among the graph's vantage points by coordinates in feet: 2 m ≈
            // 6.562 ft and 10 m ≈ 32.808 ft, within 0.01.
            int i = vg.VantagePoints.FindIndex(p => p.DistanceTo(2 / 0.3048, 1 / 0.3048, 6) < 0.01), j = vg.VantagePoints.FindIndex(p => p.DistanceTo(10 / 0.3048, 1 / 0.3048, 6) < 0.01);
            // The matrices are flat and row-major with one row per grid point, so entry (i, j) is
            // at i × n + j. The distance entry is scaled by the constant shown.
            double distance = vg.GlobalVisibilityDistMatrix[i * pts.Count + j] * 0.30479999999999996, steps = vg.GlobalVisibilityTurnMatrix[i * pts.Count + j];
            var matrix = ((SpatialRelations.OutPortList)outputs[0]).result;
            // The diagonal is zero; the distance fills the Working row and the step count fills
            // the Eating row.
            Assert.Equal(new[,] { { 0, distance }, { steps, 0 } }, matrix);
            // The path has as many lines as there are steps.
            Assert.Equal(lines.Count, steps);
            // The CSV uses semicolons, with an empty top-left cell, and repeats the matrix with
            // row titles.
            Assert.Equal(new[] { ";Working;Eating", "Working;0;" + distance, "Eating;" + steps + ";0" }, File.ReadAllLines(folder + "objectVisibility_average.csv"));
            // The callback's rows feed the grid; the hovered cell picks the paths.
            Assert.Equal(new[] { "Working", "Eating" }, node.Results.Select(r => (string)((dynamic)r).RowTitle));
            // Output 1 is the From type.
            Assert.Equal("Eating", outputs[1]);
            // One origin and one destination give a single path.
            var path = Assert.Single((List<List<DS.Line>>)outputs[3]);
            Assert.Equal(lines.Count, path.Count);
        }

        [Fact]
        public void Isovist2DPropertiesNamesNodeGivesTheTickedProperties()
        {
            var node = new Isovist2DCheckBoxCustomNodeModel();
            foreach (var item in node.SelectionList.Where(s => s.TheText == "Skewness" || s.TheText == "Area")) item.IsSelected = true;
            // The result follows the list's order, Area before Skewness, and holds only the ticked
            // items.
            Assert.Equal(new object[] { "Area", "Skewness" }, (List<object>)NodeEvaluator.Evaluate(node)[0]);
        }

        [Fact]
        public void MapColorsPutsLargerValuesInBandsTowardTheStartOfTheRange()
        {
            DSCore.Color red = DSCore.Color.ByARGB(255, 255, 0, 0), blue = DSCore.Color.ByARGB(255, 0, 0, 255);
            // The values 0 to 10 are split into 3 bands between the two colours.
            var mapped = ObjectVisibility.MapColors(new List<DSCore.Color> { red, blue }, new List<double> { 0, 4, 5, 9, 10 }, 3);
            // 0 and 4 fall in the first band and take the last colour, blue; 5 and 9 take the
            // midpoint (128); 10 takes the first colour, red.
            Assert.Equal(new[] { 0, 0, 128, 128, 255 }, mapped.Select(c => (int)c.Red));
            Assert.Equal(new[] { 255, 255, 128, 128, 0 }, mapped.Select(c => (int)c.Blue));
        }

        /// <summary>
        /// One ray on one line whose model line id is 7, hit 100% of the time and once in total;
        /// SelectedItem 7 in TooltipNode picks it.
        /// </summary>
        static readonly RVisibility TooltipVisibility = new RVisibility
        {
            ElementLinesToModelLinesIds = new List<int> { 7 }, RayToLineIdPerRay = new[] { 0 },
            RayHitsPerLinePercentage = new[] { 1.0 }, LinesHitCounts = new[] { 1 },
        };

        /// <summary>A tooltip node in a newly opened model, built as the engine builds it for its
        /// first run; idles counts the calls of its Idling handler.</summary>
        static LineTooltipNodeModel TooltipNode(out UIApplication uiApp, out Func<int> idles)
        {
            Model.Open();
            uiApp = DocumentManager.Instance.CurrentUIApplication;
            var node = new LineTooltipNodeModel { SelectedItem = 7 };
            // The evaluator builds the node (OnBuilt registers its data bridge), then calls Tooltip,
            // whose WPF window type does not load under Mono.
            try { NodeEvaluator.Evaluate(node, TooltipVisibility, true); } catch (TypeLoadException) { }
            // Counts changes of HitCount, which the node raises from its Idling handler.
            int calls = 0;
            node.PropertyChanged += (s, e) => { if (e.PropertyName == "HitCount") calls++; };
            idles = () => calls;
            return node;
        }

        /// <summary>A run of the node: its bridge data [Visibility, Off] handed over as the engine does
        /// after the Tooltip call, which cannot run under Mono.</summary>
        static void RunTooltip(LineTooltipNodeModel node, bool off) =>
            VMDataBridge.DataBridge.BridgeData(node.GUID.ToString(), new List<object> { TooltipVisibility, off });

        [Fact]
        public void VisibilityLineTooltipNodeRunTwiceTracksTheLineOncePerIdle()
        {
            var node = TooltipNode(out var uiApp, out var idles);
            // Two runs in a row must not register the Idling handler twice.
            RunTooltip(node, false);
            RunTooltip(node, false);
            uiApp.Application.RaiseDocumentChanged();
            // A run while the tooltip is tracking, then another change.
            RunTooltip(node, false);
            uiApp.Application.RaiseDocumentChanged();
            uiApp.RaiseIdling();
            // Three runs and two changes still give a single update at the one idle.
            Assert.Equal(1, idles());
        }

        [Fact]
        public void VisibilityLineTooltipNodeSetOffDoesNotStartAtTheNextChange()
        {
            var node = TooltipNode(out var uiApp, out var idles);
            RunTooltip(node, false);
            RunTooltip(node, false);
            // A run with Off set to true stops the tracking before any change happens.
            RunTooltip(node, true);
            uiApp.Application.RaiseDocumentChanged();
            uiApp.RaiseIdling();
            // No update happens at the idle after the change.
            Assert.Equal(0, idles());
        }

        [Fact]
        public void VisibilityLineTooltipNodeDeletedIsNoLongerCalledByRevit()
        {
            var node = TooltipNode(out var uiApp, out var idles);
            RunTooltip(node, false);
            uiApp.Application.RaiseDocumentChanged();
            uiApp.RaiseIdling();
            // The first change and idle give one update.
            Assert.Equal(1, idles());
            RunTooltip(node, false);
            // Disposing the node removes its handlers, so the following change and idles raise
            // nothing.
            node.Dispose();
            uiApp.RaiseIdling();
            uiApp.Application.RaiseDocumentChanged();
            uiApp.RaiseIdling();
            // The count stays at the one update from before the dispose.
            Assert.Equal(1, idles());
        }
    }
}
