/*
 * Defines a Dynamo node that passes its four inputs, with its own GUID added as a second argument,
 * to General.getGeometry and exposes the returned Geometry on its single output. The same result
 * is sent through the data bridge as a two-item list of the GUID and the geometry.
 * DataBridgeCallback is registered under the GUID in OnBuilt and removed in Dispose. It turns that
 * geometry into per-category "elements / faces" strings that a bound control displays. The button
 * command flips val and marks the node modified so Dynamo evaluates it again.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Windows.Media;

using SpatialAnalysisDynamo;

using Autodesk.DesignScript.Runtime;

using Dynamo.Graph.Nodes;
using Dynamo.UI.Commands;
using Revit.Elements;

using Autodesk.Revit.DB;

using Newtonsoft.Json;

using ProtoCore.AST.AssociativeAST;

using VMDataBridge;

using LiveCharts;

using Element = Revit.Elements.Element;

namespace GUIComponents
{
  [NodeName("PrepareGeometry")]
  [NodeCategory("SpatialAnalysisDynamo.SpatialAnalysisDynamo.General")]
  [NodeDescription("Takes Revit geometry and process it in order to perform analysis in next steps.")]
  [InPortTypes("Revit.Elements.Element[]", "string", "double", "Revit.Elements.Element[]")]
  [InPortNames("Elements", "IsObstacleTag", "TransparencyThreshold", "ElementsOut")]
  [InPortDescriptions(
    "Revit geometry which needs to be processed. If not specified then all Walls, Floors, Stairs, Ramps, Columns and Masses will be taken from scene.",
    "Specifies the name of Boolean Project Parameter assigned to doors which control if particular door closed or not and by this allows or not creating the shortest path through it. By default component waits name is set to \"IsObstacle\".",
    "Defines a threshold by which rays could come through the surfaces. Applicable only to Curtain panels. Default value is 0.",
    "Filter out specified Revit geometry which need to be excluded from process.")]
  [OutPortTypes("object")]
  [OutPortNames("Geometry")]
  [IsDesignScriptCompatible]

  public class PrepareGeometryCustomNodeModel : NodeModel
  {
    [JsonIgnore]
    [IsVisibleInDynamoLibrary(false)]
    public DelegateCommand ButtonCommand { get; set; }

    /// <summary>
    /// Each count property is a string for the bound control, and its setter raises PropertyChanged
    /// so the control updates. JsonIgnore keeps these values out of the saved graph, so after
    /// loading they read "0" until the callback runs.
    /// </summary>
    [JsonIgnore]
    public string FloorsValue { get => floorsValue; set { floorsValue = value; RaisePropertyChanged("FloorsValue"); } }
    private string floorsValue = "0";

    [JsonIgnore]
    public string WallsValue { get => wallsValue; set { wallsValue = value; RaisePropertyChanged("WallsValue"); } }
    private string wallsValue = "0";

    [JsonIgnore]
    public string WindowsValue { get => windowsValue; set { windowsValue = value; RaisePropertyChanged("WindowsValue"); } }
    private string windowsValue = "0";

    [JsonIgnore]
    public string DoorsValue { get => doorsValue; set { doorsValue = value; RaisePropertyChanged("DoorsValue"); } }
    private string doorsValue = "0";

    [JsonIgnore]
    public string StairsValue { get => stairsValue; set { stairsValue = value; RaisePropertyChanged("StairsValue"); } }
    private string stairsValue = "0";

    [JsonIgnore]
    public string ColumnsValue { get => columnsValue; set { columnsValue = value; RaisePropertyChanged("ColumnsValue"); } }
    private string columnsValue = "0";

    [JsonIgnore]
    public string TrianglesValue { get => trianglesValue; set { trianglesValue = value; RaisePropertyChanged("TrianglesValue"); } }
    private string trianglesValue = "0";

    [JsonIgnore]
    public string MassesValue { get => massesValue; set { massesValue = value; RaisePropertyChanged("MassesValue"); } }
    private string massesValue = "0";

    /// <summary>
    /// Toggled by ButtonCommand (Refresh), which also makes Dynamo run the node again.
    /// </summary>
    public bool val = false;

    [JsonIgnore]
    private SeriesCollection seriesCollection = new SeriesCollection();

    public PrepareGeometryCustomNodeModel()
    {
      // BuildNullNode makes null the value passed on when this port is left unconnected.
      InPorts.Add(new PortModel(PortType.Input, this, new PortData("Elements", "Revit geometry which need to be processed. If not specified then all Walls, Floors, \nStairs, Ramps, Columns and Masses will taken from scene.",
        AstFactory.BuildNullNode()
      )));

      // When unconnected, this port supplies the string "IsObstacle".
      InPorts.Add(new PortModel(PortType.Input, this, new PortData("ObstacleTag", "Specifies the name of Boolean Project Parameter assigned to objects which controls \nif particular object is obstacle or not and by this allows or not creating the shortest path through it. \nBy default component waits name is set to \"IsObstacle\".",
        AstFactory.BuildStringNode("IsObstacle")
      )));

      // The integer default 0 reaches getGeometry's int? parameter.
      InPorts.Add(new PortModel(PortType.Input, this, new PortData("TransparencyThreshold", "Defines a threshold by which rays could come through the surfaces. \nApplicable only to Curtain panels. Default value is 0.",
              AstFactory.BuildIntNode(0)
      )));
      // Null is passed when nothing is connected here, as with the first port.
      InPorts.Add(new PortModel(PortType.Input, this, new PortData("ElementsOut", "Filter out specified Revit geometry which need to be excluded from process.",
        AstFactory.BuildNullNode()
      )));

      OutPorts.Add(new PortModel(PortType.Output, this, new PortData("Geometry", "Processed geometry.")));

      // Ports must all be added before this call so Dynamo registers every one of them.
      RegisterAllPorts();
      // With lacing disabled, list inputs reach getGeometry whole instead of the call being
      // repeated once per item.
      ArgumentLacing = LacingStrategy.Disabled;

      ButtonCommand = new DelegateCommand(Flip);
    }

    private void Flip(object obj)
    {
      val = !val;
      // Passing true forces Dynamo to run the node again, so the model is read anew.
      OnNodeModified(true);
    }

    /// <summary>
    /// Used by Dynamo when loading a saved graph. It receives the saved ports and assigns
    /// ButtonCommand as the other constructor does.
    /// </summary>
    [JsonConstructor]
    private PrepareGeometryCustomNodeModel(IEnumerable<PortModel> inPorts, IEnumerable<PortModel> outPorts) : base(inPorts, outPorts)
    {
      ButtonCommand = new DelegateCommand(Flip);
    }
    protected override void OnBuilt()
    {
      base.OnBuilt();
      // The key is the GUID string, the same one BuildOutputAst gives to GenerateBridgeDataAst.
      // With a different key, this callback would not receive the node's data.
      DataBridge.Instance.RegisterCallback(GUID.ToString(), DataBridgeCallback);
    }

    public override void Dispose()
    {
      base.Dispose();
      // Removing the registration keeps the bridge from calling back into a node that has been
      // deleted.
      DataBridge.Instance.UnregisterCallback(GUID.ToString());
    }

    private void DataBridgeCallback(object data)
    {
      // The data is the expression list built in BuildOutputAst. Index 0 holds the GUID string and
      // index 1 holds the node's output.
      var dataArray = data as System.Collections.ArrayList;

      var newGeometry = dataArray[1] as SpatialAnalysisDynamo.Geometry;

      // If item 1 is null or is not a Geometry, every displayed count keeps its previous value.
      if (newGeometry == null) return;

      // Each string counts the ElementsToCategory entries and the FacesToCategory entries mapped
      // to one category. For example, 3 floor elements mapped to 12 faces give "3 / 12".
      FloorsValue = string.Format("{0} / {1}",
      newGeometry.ElementsToCategory.Where(s => s.Value == BuiltInCategory.OST_Floors).Count(),
      newGeometry.FacesToCategory.Where(s => s.Value == BuiltInCategory.OST_Floors).Count());

      WallsValue = string.Format("{0} / {1}",
      newGeometry.ElementsToCategory.Where(s => s.Value == BuiltInCategory.OST_Walls).Count(),
      newGeometry.FacesToCategory.Where(s => s.Value == BuiltInCategory.OST_Walls).Count());

      // Stairs and ramps are counted together, so 2 stairs and 1 ramp show 3 elements.
      StairsValue = string.Format("{0} / {1}",
      newGeometry.ElementsToCategory.Where(s => s.Value == BuiltInCategory.OST_Stairs || s.Value == BuiltInCategory.OST_Ramps).Count(),
      newGeometry.FacesToCategory.Where(s => s.Value == BuiltInCategory.OST_Stairs || s.Value == BuiltInCategory.OST_Ramps).Count());

      ColumnsValue =  string.Format("{0} / {1}",
      newGeometry.ElementsToCategory.Where(s => s.Value == BuiltInCategory.OST_Columns).Count(),
      newGeometry.FacesToCategory.Where(s => s.Value == BuiltInCategory.OST_Columns).Count());

      MassesValue =  string.Format("{0} / {1}",
      newGeometry.ElementsToCategory.Where(s => s.Value == BuiltInCategory.OST_Mass).Count(),
      newGeometry.FacesToCategory.Where(s => s.Value == BuiltInCategory.OST_Mass).Count());

      // Only a single total is shown for triangles, since the geometry gives no per-category
      // figure.
      TrianglesValue = string.Format("{0}", newGeometry.TrianglesCount);

      DoorsValue = string.Format("{0} / {1}",
      newGeometry.ElementsToCategory.Where(s => s.Value == BuiltInCategory.OST_Doors).Count(),
      newGeometry.FacesToCategory.Where(s => s.Value == BuiltInCategory.OST_Doors).Count());

      WindowsValue = string.Format("{0} / {1}",
      newGeometry.ElementsToCategory.Where(s => s.Value == BuiltInCategory.OST_Windows).Count(),
      newGeometry.FacesToCategory.Where(s => s.Value == BuiltInCategory.OST_Windows).Count());
    }

    /// <summary>
    /// The output is the prepared geometry; the node's GUID names its scene files. The bridge data
    /// is [GUID, Geometry], read back by DataBridgeCallback.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public override IEnumerable<AssociativeNode> BuildOutputAst(List<AssociativeNode> inputAstNodes)
    {
      // The argument order must match the delegate's parameters (List<Element>, string, string,
      // int?, List<Element>). Because the GUID string is inserted second, the user's ports 1 to 3
      // fill the third to fifth parameters.
      var geometry = AstFactory.BuildFunctionCall(
        new Func<List<Element>, string, string, int?, List<Element>, SpatialAnalysisDynamo.Geometry>(General.getGeometry),
        new List<AssociativeNode> { inputAstNodes[0], AstFactory.BuildStringNode(GUID.ToString()), inputAstNodes[1], inputAstNodes[2], inputAstNodes[3] });
      // The first assignment sets the visible output. The second targets an identifier that is not
      // an output; it exists so the bridge expression is evaluated and sends the GUID and the
      // output to DataBridgeCallback.
      return new[]
      {
        AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(0), geometry),
        AstFactory.BuildAssignment(AstFactory.BuildIdentifier(AstIdentifierBase + "_dataBridge"),
          DataBridge.GenerateBridgeDataAst(GUID.ToString(), AstFactory.BuildExprList(new List<AssociativeNode> { AstFactory.BuildStringNode(GUID.ToString()), GetAstIdentifierForOutputIndex(0) })))
      };
    }
  }
}
