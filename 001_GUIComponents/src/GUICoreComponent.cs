/*
 * Three Dynamo nodes for a Revit spatial-analysis library, each paired with a view customization
 * that puts a WPF control inside the node. Every model registers a DataBridge callback under its
 * GUID string in OnBuilt and removes it in Dispose. Its BuildOutputAst emits a "_dataBridge"
 * assignment that passes chosen values back to that callback after evaluation. The grid node
 * compiles GetVisibilityAverageMultiPaths, feeds its output together with From and To into
 * GetActivitiesPath, and copies the returned rows into Results for the grid. The tooltip node uses
 * its callback to hook Revit's DocumentChanged event, which then hooks Idling, where the hovered
 * line id is read into SelectedItem and compiled into the next GetReverceRays call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using ProtoCore.AST.AssociativeAST;
using Newtonsoft.Json;
using VMDataBridge;
using RevitServices.Persistence;
using Binding = System.Windows.Data.Binding;
using Dynamo.Controls;
using Dynamo.Graph.Nodes;
using Dynamo.Wpf;

namespace GUIComponents
{
    #region active types grid
    /*
        ******************** ACTIVE TYPES GRID
        ******************** -------------------------------------------------
    */
    [NodeName("GetVisibilityAverageMultiPaths")]
    [NodeCategory("SpatialAnalysisDynamo.SpatialAnalysisDynamo.SpatialRelations")]
    [NodeDescription("Retrieves shortest visibility paths information and geometry from multiple origins \nto multiple destinations grouped by activity.")]
    [InPortTypes("VisibilityGraph", "List<OutPortDictionary>", "List<OutPortDictionary>", "string")]
    [InPortNames("VisibilityGraph", "Origins", "Destinations", "CSVFolderPath")]
    [OutPortTypes("OutPortList", "string", "string", "Line")]
    [OutPortNames("Activities", "OriginActivity", "DestinationActivity", "Paths")]
    [IsDesignScriptCompatible]
    public class ActiveTypesGridCustomNodeModel : NodeModel
    {
        #region properties

        /// <summary>
        /// Rows of the averaged activity result from the last evaluation; the view binds the
        /// DataGrid's DataContext to this property, so the change notification is what refreshes
        /// the grid.
        /// </summary>
        [JsonIgnore]
        public List<object> Results
        {
            get { return results; }
            set
            {
                results = value;
                RaisePropertyChanged("Results");
                OnNodeModified();
            }
        }

        /// <summary>
        /// Hovered origin activity; it is compiled into the AST as a string literal, so a new value
        /// only reaches outputs 1 and 3 once the node is rebuilt after OnNodeModified.
        /// </summary>
        [JsonIgnore]
        public string From
        {
            get { return from; }
            set
            {
                from = value;
                RaisePropertyChanged("From");
                OnNodeModified();
            }
        }

        /// <summary>
        /// Hovered destination activity, used the same way as From: output 2 and the third argument
        /// of GetActivitiesPath.
        /// </summary>
        [JsonIgnore]
        public string To
        {
            get { return to; }
            set
            {
                to = value;
                RaisePropertyChanged("To");
                OnNodeModified();
            }
        }

        /// <summary>
        /// Backing fields; the empty-string defaults mean the first build passes "" for both From
        /// and To to GetActivitiesPath.
        /// </summary>
        private List<object> results = new List<object>();
        private string from = "";
        private string to = "";
        #endregion
        #region constructors

        /// <summary>
        /// Port order must match the Func signature in BuildOutputAst, because inputAstNodes is
        /// passed to GetVisibilityAverageMultiPaths positionally.
        /// </summary>
        public ActiveTypesGridCustomNodeModel()
        {
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("VisibilityGraph", "Calculated visibility graph.")));
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("Origins", "List of origin points with associated activity types (See \"ActivityTypes\" component) from which paths should be build.")));
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("Destinations", "List of destination points with associated activity types (See \"ActivityTypes\" component) from which paths should be build.")));
            // The empty-string default lets CSVFolderPath stay unconnected while the other three
            // inputs are wired.
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("CSVFolderPath", "Path to save output results as a CSV file.", AstFactory.BuildStringNode(""))));

            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("Activities", "Result array of values.")));
            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("OriginActivity", "Hovered origin activity.")));
            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("DestinationActivity", "Hovered destination activity.")));
            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("Paths", "Paths lines as Dynamo Geometry.")));
            // Ports must all be added before RegisterAllPorts, which registers the current InPorts
            // and OutPorts collections.
            RegisterAllPorts();

            // With lacing disabled, the Origins and Destinations lists reach the function whole
            // instead of being iterated element by element.
            ArgumentLacing = LacingStrategy.Disabled;
        }

        /// <summary>
        /// Used when a saved graph is loaded; the ports come from the file, so none are added here,
        /// and the JsonIgnore properties start at their field defaults.
        /// </summary>
        [JsonConstructor]
        ActiveTypesGridCustomNodeModel(IEnumerable<PortModel> inPorts, IEnumerable<PortModel> outPorts) :
            base(inPorts, outPorts)
        {
        }
        #endregion

        #region methods

        #region abstract methods

        /// <summary>
        /// The GUID string is the same key GenerateBridgeDataAst uses in BuildOutputAst, which is
        /// how evaluated values find this instance.
        /// </summary>
        protected override void OnBuilt()
        {
            base.OnBuilt();

            DataBridge.Instance.RegisterCallback(GUID.ToString(), DataBridgeCallback); //Action<object>
        }

        /// <summary>
        /// Unregistering by the same key stops a deleted node from receiving bridge data.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            DataBridge.Instance.UnregisterCallback(GUID.ToString());
        }

        private void DataBridgeCallback(object data)
        {
            // The list holds the expressions in the order they are given to GenerateBridgeDataAst,
            // so slot 0 is the activities output.
            var dataArray = data as ArrayList;

            // A null dataArray, or a slot 0 that is not an OutPortList, makes activities.Value
            // throw. resultObject must also be a List<object>, or the cast below fails.
            var activities = dataArray[0] as SpatialAnalysisDynamo.SpatialRelations.OutPortList?;
            // Rows are copied into a fresh list, so assigning Results always replaces the instance
            // the grid is bound to.
            var rows = new List<object>();
            foreach (var item in (List<object>)activities.Value.resultObject)
            {
                rows.Add(item);     
            }
            Results = rows;
        }

        /// <summary>
        /// Activities is the averaged result; the hovered cell's From and To pick the activities
        /// whose paths are drawn. The bridge data is [Activities].
        /// </summary>
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public override IEnumerable<AssociativeNode> BuildOutputAst(List<AssociativeNode> inputAstNodes)
        {
            // Arguments go in port order: visibility graph, origins, destinations, CSV folder
            // path.
            var activities = AstFactory.BuildFunctionCall(
                new Func<SpatialAnalysisDynamo.VisibilityGraphSimple, List<SpatialAnalysisDynamo.SpatialRelations.OutPortDictionary>, List<SpatialAnalysisDynamo.SpatialRelations.OutPortDictionary>, string, SpatialAnalysisDynamo.SpatialRelations.OutPortList>(SpatialAnalysisDynamo.SpatialRelations.GetVisibilityAverageMultiPaths),
                inputAstNodes);
            // Paths reads output 0's identifier instead of repeating the averaging call, so the
            // averaging runs once per evaluation; From and To are fixed as literals at build time.
            var paths = AstFactory.BuildFunctionCall(
                new Func<SpatialAnalysisDynamo.SpatialRelations.OutPortList, string, string, List<List<Autodesk.DesignScript.Geometry.Line>>>(SpatialAnalysisDynamo.SpatialRelations.GetActivitiesPath),
                new List<AssociativeNode> { GetAstIdentifierForOutputIndex(0), AstFactory.BuildStringNode(From), AstFactory.BuildStringNode(To) });
            // Output 3 depends on output 0, and the bridge assignment sends only output 0 to
            // DataBridgeCallback.
            return new[]
            {
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(0), activities),
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(1), AstFactory.BuildStringNode(From)),
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(2), AstFactory.BuildStringNode(To)),
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(3), paths),
                AstFactory.BuildAssignment(AstFactory.BuildIdentifier(AstIdentifierBase + "_dataBridge"),
                    DataBridge.GenerateBridgeDataAst(GUID.ToString(), AstFactory.BuildExprList(new List<AssociativeNode> { GetAstIdentifierForOutputIndex(0) })))
            };
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// Adds the activities grid to the node and binds it to the model's Results.
    /// </summary>
    public class ActiveTypesGridNodeModelNodeViewCustomization : INodeViewCustomization<ActiveTypesGridCustomNodeModel>
    {
        #region methods

        public void CustomizeView(ActiveTypesGridCustomNodeModel model, NodeView nodeView)
        {


            ActiveTypesGridControl control = new ActiveTypesGridControl(); // Actual WPF UI customization
            // The explicit Source makes the binding follow the model instead of whatever
            // DataContext the control inherits.
            var resultsBinding = new Binding("Results")
            {
                Source = model
            };
            // Binding the DataContext, rather than ItemsSource, leaves it to the grid control's
            // own markup to turn Results into rows.
            control.DataGrid.SetBinding(System.Windows.Controls.DataGrid.DataContextProperty, resultsBinding);

            // The control sits in the node's input grid, between the ports.
            nodeView.inputGrid.Children.Add(control);
        }

        /// <summary>
        /// Nothing to release; the binding is owned by the control.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
    }


    #endregion


    /*
        ******************** VISIBILITY TOOLTIP NODE
        ******************** -------------------------------------------------
    */
    #region visibility line tooltip

    [NodeName("VisibilityLineTooltip")]
    [NodeCategory("SpatialAnalysisDynamo.SpatialAnalysisDynamo.ObjectVisibility")]
    [NodeDescription("This component allows to display a tooltip window for segmented visibility analysis model lines. (To start tooltip connect at least Visibility input and MOVE some object in Revit)")]
    [InPortTypes("RVisibility", "bool", "Func<int, object, object>")]
    [InPortNames("Visibility", "Off", "Func")]
    [OutPortTypes("string", "List<int>")]
    [OutPortNames("LineRevitId", "RayIds")]
    [IsDesignScriptCompatible]
    public class LineTooltipNodeModel : NodeModel
    {
        #region properties

        /// <summary>
        /// Index of the line last reported as hovered, -1 until the first Idling pick; the setter
        /// also pulls HitCount, HitPerc and Custom from ObjectVisibility's static state.
        /// </summary>
        [JsonIgnore]
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public int SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                // ObjectVisibility.GetReverceRays keeps the values of the selected line.
                HitCount = SpatialAnalysisDynamo.ObjectVisibility.HitCount;
                HitPerc = SpatialAnalysisDynamo.ObjectVisibility.HitPerc;
                CustomText = SpatialAnalysisDynamo.ObjectVisibility.Custom;
                RaisePropertyChanged("SelectedItem");
                OnNodeModified();
            }
        }

        /// <summary>
        /// Hit count of the selected line; each of these setters raises its own notification and
        /// calls OnNodeModified, so one SelectedItem assignment marks the node modified four times.
        /// </summary>
        [JsonIgnore]
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public int HitCount
        {
            get { return hitCount; }
            set
            {
                hitCount = value;
                RaisePropertyChanged("HitCount");
                OnNodeModified();
            }
        }

        /// <summary>
        /// Hit percentage of the selected line, -1 until a line has been picked.
        /// </summary>
        [JsonIgnore]
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public double HitPerc
        {
            get { return hitPerc; }
            set
            {
                hitPerc = value;
                RaisePropertyChanged("HitPerc");
                OnNodeModified();
            }
        }

        /// <summary>
        /// Text returned by the optional Func input for the selected line, empty until one is
        /// picked.
        /// </summary>
        [JsonIgnore]
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public string CustomText
        {
            get { return customText; }
            set
            {
                customText = value;
                RaisePropertyChanged("CustomText");
                OnNodeModified();
            }
        }

        /// <summary>
        /// -1 serves as the "nothing selected" value for the index and both counters; it is also
        /// what GetReverceRays receives until a line is hovered.
        /// </summary>
        private int selectedItem = -1;
        private int hitCount = -1;
        private double hitPerc = -1;
        private string customText = "";
        #endregion

        #region constructors


        /// <summary>
        /// The three inputs have no default values; the Off slot read in the callback becomes null
        /// when it is not a bool.
        /// </summary>
        public LineTooltipNodeModel()
        {
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("Visibility", "Visibility object.")));
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("Off", "If set to true, then tooltip window will stop appearing.")));
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("Func", "Allows to set a function in order to add custom text into tooltip. \nWaits Python function of two parameters: LineIndex(int) and Visibility(object) \nand with return type of string(as object). \nExample of Python output: OUT = Func[int, object,  object](f1) \nwhere f1 is described earlier function.")));

            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("LineRevitId", "Hovered Line Revit Element Id.")));
            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("RayIds", "Ray ids which are intersected hovered line.")));
            RegisterAllPorts();

            // Disabled lacing passes the Visibility object and the function to GetReverceRays as
            // single values.
            ArgumentLacing = LacingStrategy.Disabled;
        }

        /// <summary>
        /// Used on graph load; the tooltip state is JsonIgnore and is rebuilt by the next Idling
        /// pick.
        /// </summary>
        [JsonConstructor]
        LineTooltipNodeModel(IEnumerable<PortModel> inPorts, IEnumerable<PortModel> outPorts) :
            base(inPorts, outPorts)
        {
        }
        #endregion

        #region methods

        #region abstract methods

        /// <summary>
        /// Registers under the GUID string so the [Visibility, Off] list built in BuildOutputAst
        /// reaches DataBridgeCallback.
        /// </summary>
        protected override void OnBuilt()
        {
            base.OnBuilt();

            DataBridge.Instance.RegisterCallback(GUID.ToString(), DataBridgeCallback); //Action<object>
        }

        /// <summary>
        /// Bridge registration and both Revit handlers are removed here.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            DataBridge.Instance.UnregisterCallback(GUID.ToString());
            // A deleted node or a closed graph leaves no handler behind in Revit.
            UIApplication uiApp = DocumentManager.Instance.CurrentUIApplication;
            uiApp.Idling -= IdlingHandler;
            uiApp.Application.DocumentChanged -= DocumentChangedHandler;
        }

        /// <summary>
        /// Runs after each evaluation with [Visibility, Off]; it only arms or disarms the Revit
        /// event chain and reads no visibility data.
        /// </summary>
        private void DataBridgeCallback(object data)
        {
            var dataArray = data as ArrayList;
            // A missing or non-bool Off becomes null, which the check below treats as false, so
            // the tooltip is armed.
            bool? off = dataArray[1] as bool?;

            UIApplication uiApp = DocumentManager.Instance.CurrentUIApplication;
            if (!(off ?? false))
            {
                // Removing it first keeps one handler however often the node runs before the next
                // document change.
                uiApp.Application.DocumentChanged -= DocumentChangedHandler;
                uiApp.Application.DocumentChanged += DocumentChangedHandler;
            }
            else
            {
                // Off removes the Idling handler and a pending DocumentChanged handler, so no later
                // model change starts the tooltip again.
                uiApp.Idling -= IdlingHandler;
                uiApp.Application.DocumentChanged -= DocumentChangedHandler;
            }
        }

        /// <summary>
        /// One-shot: the first model change after an evaluation swaps this handler for the Idling
        /// handler, so hovering is polled only once Revit has changed something.
        /// </summary>
        void DocumentChangedHandler(object sender, DocumentChangedEventArgs e)
        {
            UIApplication uiApp = DocumentManager.Instance.CurrentUIApplication;

            //check doc changes after script execution 
            uiApp.Idling -= IdlingHandler;
            // Removing before adding keeps a single Idling subscription when several document
            // changes arrive.
            uiApp.Idling += IdlingHandler;
            // Unsubscribing itself means later changes do nothing until the next evaluation
            // re-arms it.
            uiApp.Application.DocumentChanged -= DocumentChangedHandler;
        }

        /// <summary>
        /// Called on every Revit idle tick; it copies ObjectVisibility.CurrentLineId into
        /// SelectedItem, whose setter marks the node modified even when the id is unchanged.
        /// </summary>
        public void IdlingHandler(object sender, IdlingEventArgs args)
        {
            SelectedItem = SpatialAnalysisDynamo.ObjectVisibility.CurrentLineId;
            RaisePropertyChanged("SelectedItem");
        }

        /// <summary>
        /// LineRevitId starts or stops the tooltip; RayIds are the rays of the selected line. The
        /// bridge data is [Visibility, Off].
        /// </summary>
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public override IEnumerable<AssociativeNode> BuildOutputAst(List<AssociativeNode> inputAstNodes)
        {
            // Tooltip receives only the Off input (inputAstNodes[1]).
            var lineId = AstFactory.BuildFunctionCall(new Func<bool, string>(SpatialAnalysisDynamo.ObjectVisibility.Tooltip), new List<AssociativeNode> { inputAstNodes[1] });
            // SelectedItem is baked in as an int literal, so the rays reflect the line picked
            // before this build; the sequence is pick on Idling, rebuild, then evaluate.
            var rays = AstFactory.BuildFunctionCall(
                new Func<SpatialAnalysisDynamo.RVisibility, int, Func<int, object, object>, List<int>>(SpatialAnalysisDynamo.ObjectVisibility.GetReverceRays),
                new List<AssociativeNode> { inputAstNodes[0], AstFactory.BuildIntNode(SelectedItem), inputAstNodes[2] });
            // Only Visibility and Off go into the bridge data; the Func input is used solely by
            // GetReverceRays.
            return new[]
            {
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(0), lineId),
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(1), rays),
                AstFactory.BuildAssignment(AstFactory.BuildIdentifier(AstIdentifierBase + "_dataBridge"),
                    DataBridge.GenerateBridgeDataAst(GUID.ToString(), AstFactory.BuildExprList(new List<AssociativeNode> { inputAstNodes[0], inputAstNodes[1] })))
            };
        }
        #endregion
        #endregion

    }

    /// <summary>
    /// Puts the tooltip control in the node and gives it the whole model as DataContext, so its
    /// bindings can reach SelectedItem, HitCount, HitPerc and CustomText.
    /// </summary>
    public class LineTooltipNodeModelNodeViewCustomization : INodeViewCustomization<LineTooltipNodeModel>
    {
        #region methods

        public void CustomizeView(LineTooltipNodeModel model, NodeView nodeView)
        {
            var control = new LineTooltipControl(); // Actual WPF UI customization
            nodeView.inputGrid.Children.Add(control);

            control.DataContext = model;
        }

        public void Dispose()
        {
        }

        #endregion
    }
    #endregion


    /*
        ******************** ACTIVITY TYPES
        ******************** -------------------------------------------------
    */
    [NodeName("ActivityTypes")]
    [NodeCategory("SpatialAnalysisDynamo.SpatialAnalysisDynamo.SpatialRelations")]
    [NodeDescription("List of Activity Types.")]
    [InPortTypes("Point[]", "string")]
    [InPortNames("LocationPoints", "CustomType")]
    [OutPortTypes("Dictionary<Point, string>")]
    [OutPortNames("Result")]
    [IsDesignScriptCompatible]
    public class SpatialRelationsActivityTypesCustomNodeModel : NodeModel
    {
        #region properties

        /// <summary>
        /// The activity name picked in the combo box; unlike the other nodes' state it carries no
        /// JsonIgnore.
        /// </summary>
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public string SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                RaisePropertyChanged("SelectedItem");
                OnNodeModified();
            }
        }

        /// <summary>
        /// The default must be a key of the view customization's activities dictionary, or
        /// CustomizeView's index lookup fails.
        /// </summary>
        private string selectedItem = "Talking";
        #endregion
        #region constructors

        /// <summary>
        /// CustomType defaults to an empty string, so only LocationPoints has to be connected.
        /// </summary>
        public SpatialRelationsActivityTypesCustomNodeModel()
        {
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("LocationPoints", "Location points which are needed to be labeled with selected activity type.")));
            InPorts.Add(new PortModel(PortType.Input, this, new PortData("CustomType", "Allows to set custom activity type which is not in the default list.", AstFactory.BuildStringNode(""))));
            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("Result", "Result list with assigned activity type for each input point.")));
            RegisterAllPorts();

            // Lacing is disabled so the whole point list is labelled in one call.
            ArgumentLacing = LacingStrategy.Disabled;
        }

        [JsonConstructor]
        SpatialRelationsActivityTypesCustomNodeModel(IEnumerable<PortModel> inPorts, IEnumerable<PortModel> outPorts) :
            base(inPorts, outPorts)
        {
        }
        #endregion

        #region methods

        #region abstract methods


        /// <summary>
        /// Registration is kept symmetrical with Dispose even though the callback does nothing.
        /// </summary>
        protected override void OnBuilt()
        {
            base.OnBuilt();

            DataBridge.Instance.RegisterCallback(GUID.ToString(), DataBridgeCallback); //Action<object>
        }

        public override void Dispose()
        {
            base.Dispose();
            DataBridge.Instance.UnregisterCallback(GUID.ToString());
        }

        /// <summary>
        /// The callback ignores its input. The output comes from the compiled node, not from this
        /// model.
        /// </summary>
        private void DataBridgeCallback(object data)
        {
        }

        /// <summary>
        /// The points are labelled with CustomType when it is given, else with the chosen
        /// activity. The bridge data is [LocationPoints, CustomType].
        /// </summary>
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public override IEnumerable<AssociativeNode> BuildOutputAst(List<AssociativeNode> inputAstNodes)
        {
            // ActivityType gets the CustomType input first and the chosen name second, as a
            // literal fixed when the node is built.
            var type = AstFactory.BuildFunctionCall(new Func<string, string, string>(SpatialAnalysisDynamo.SpatialRelations.ActivityType), new List<AssociativeNode> { inputAstNodes[1], AstFactory.BuildStringNode(SelectedItem) });
            // The chosen type string comes before the point list, matching the Func signature.
            var result = AstFactory.BuildFunctionCall(
                new Func<string, List<Autodesk.DesignScript.Geometry.Point>, SpatialAnalysisDynamo.SpatialRelations.OutPortDictionary>(SpatialAnalysisDynamo.SpatialRelations.CreateActivityTypesDisctionary),
                new List<AssociativeNode> { type, inputAstNodes[0] });
            // The bridge data carries every input unchanged, in port order.
            return new[]
            {
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(0), result),
                AstFactory.BuildAssignment(AstFactory.BuildIdentifier(AstIdentifierBase + "_dataBridge"),
                    DataBridge.GenerateBridgeDataAst(GUID.ToString(), AstFactory.BuildExprList(inputAstNodes)))
            };
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// Adds the activity combo box to the node and syncs its initial selection from the model.
    /// </summary>
    public class SpatialRelationsActivityTypesNodeModelNodeViewCustomization : INodeViewCustomization<SpatialRelationsActivityTypesCustomNodeModel>
    {
        #region properties
        /// <summary>
        /// Maps each built-in activity name to its combo box index; the order has to match the
        /// items of cb_activity.
        /// </summary>
        private readonly Dictionary<string, int> activities =
            new Dictionary<string, int>() { { "Talking", 0 }, { "Eating", 1 }, { "Sleeping", 2 }, { "Working", 3 }, { "Relaxing", 4 }, { "Reading", 5 }, { "Hygiene", 6 }, { "Entrance", 7} };
        #endregion
        #region methods

        public void CustomizeView(SpatialRelationsActivityTypesCustomNodeModel model, NodeView nodeView)
        {

            var control = new SpatialRelationsActivityTypes(); // Actual WPF UI customization
            nodeView.inputGrid.Children.Add(control);

            control.DataContext = model;
            // Looks up the stored name, e.g. "Reading" gives index 5; a SelectedItem that is not
            // one of the eight keys throws KeyNotFoundException here.
            control.cb_activity.SelectedIndex = activities[model.SelectedItem];
        }

        /// <summary>
        /// Nothing to release; the control holds only its DataContext reference to the model.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
