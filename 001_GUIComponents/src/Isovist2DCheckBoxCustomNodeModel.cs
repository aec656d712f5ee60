/*
 * Defines a Dynamo node whose view lists seventeen 2D isovist property names as checkboxes. The
 * node outputs the names of the checked entries as a list of strings, in list order. Checkbox
 * state lives in the BoolStringClass entries of SelectionList. SelectionList carries no
 * JsonIgnore, unlike the command property.
 */
using Autodesk.DesignScript.Runtime;
using Dynamo.Graph.Nodes;
using Newtonsoft.Json;
using ProtoCore.AST.AssociativeAST;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dynamo.Controls;
using Dynamo.UI.Commands;
using Dynamo.Wpf;
using SpatialAnalysisDynamo;

namespace GUIComponents
{
    [NodeName("Isovist2DPropertiesNames")]
    [NodeCategory("SpatialAnalysisDynamo.SpatialAnalysisDynamo.Isovist")]
    [NodeDescription("Returns a list with all properties available for 2D Isovist and allows to include/exlude them from the list.")]
    [OutPortTypes("string[]")] //Define OutPort datatype
    [OutPortNames("Properties")] //Define OutPort name
    [IsDesignScriptCompatible]
    public class Isovist2DCheckBoxCustomNodeModel : NodeModel
    {
        /// <summary>
        /// All seventeen entries start unchecked, and their order here fixes the order of names in
        /// the output.
        /// </summary>
        List<BoolStringClass> selectionList = new List<BoolStringClass>
        {
            new BoolStringClass() {IsSelected = false, TheText = "Perimeter"},
            new BoolStringClass() {IsSelected = false, TheText = "Area"},
            new BoolStringClass() {IsSelected = false, TheText = "AreaDistWeigth"},
            new BoolStringClass() {IsSelected = false, TheText = "Compactness"},
            new BoolStringClass() {IsSelected = false, TheText = "Circularity"},
            new BoolStringClass() {IsSelected = false, TheText = "ConvexDeficiency"},
            new BoolStringClass() {IsSelected = false, TheText = "RealSurfacePerimeter"},
            new BoolStringClass() {IsSelected = false, TheText = "Occlusivity"},
            new BoolStringClass() {IsSelected = false, TheText = "OcclusionCount"},
            new BoolStringClass() {IsSelected = false, TheText = "StandardDeviation"},
            new BoolStringClass() {IsSelected = false, TheText = "Skewness"},
            new BoolStringClass() {IsSelected = false, TheText = "MinRadialLength"},
            new BoolStringClass() {IsSelected = false, TheText = "MaxRadialLength"},
            new BoolStringClass() {IsSelected = false, TheText = "MeanRadialLength"},
            new BoolStringClass() {IsSelected = false, TheText = "Angularity"},
            new BoolStringClass() {IsSelected = false, TheText = "DriftMagnitude"},
            new BoolStringClass() {IsSelected = false, TheText = "DriftAngle"},
        };

        /// <summary>
        /// The setter raises change notification and calls OnNodeModified(false) to mark the node
        /// modified. Toggling IsSelected on an existing entry does not pass through this setter.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public List<BoolStringClass> SelectionList
        {
            get { return selectionList; }
            set
            {
                selectionList = value;
                RaisePropertyChanged("SelectionList");
                OnNodeModified(false);
            }
        }

        /// <summary>
        /// JsonIgnore keeps this command out of the node's serialized form.
        /// </summary>
        [JsonIgnore]
        [IsVisibleInDynamoLibrary(false)]
        public DelegateCommand CheckBoxCommand_Checked { get; set; }

        public Isovist2DCheckBoxCustomNodeModel()
        {
            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("Properties", "List of selected 2D Isovist properties.")));

            RegisterAllPorts();

            // set the ArgumentLacing mode.
            ArgumentLacing = LacingStrategy.Disabled;

            // Assigning the field back through the setter makes construction raise PropertyChanged
            // and mark the node modified.
            this.SelectionList = selectionList;
        }

        /// <summary>
        /// Field initializers run in this constructor too, so SelectionList starts as the
        /// seventeen-entry default list here as well.
        /// </summary>
        [JsonConstructor]
        private Isovist2DCheckBoxCustomNodeModel(IEnumerable<PortModel> inPorts, IEnumerable<PortModel> outPorts) : base(inPorts, outPorts)
        {
            
        }

        /// <summary>
        /// Only raises notification for SelectionList; it does not call OnNodeModified.
        /// </summary>
        private void CheckBox_Unchecked(Object sender, RoutedEventArgs e)
        {
            RaisePropertyChanged("SelectionList");
            
        }

        /// <summary>
        /// Public counterpart of CheckBox_Unchecked: it raises SelectionList notification without
        /// marking the node modified.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public void Changed()
        {
            RaisePropertyChanged("SelectionList");
        }

        private Boolean CanShowMessage(Object obj)
        {
            return true;
        }

        /// <summary>
        /// Builds a list literal of string nodes from the checked entries, ignoring inputs; with
        /// Area and Skewness checked the output is ["Area", "Skewness"], and with none checked it
        /// is an empty list.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public override IEnumerable<AssociativeNode> BuildOutputAst(List<AssociativeNode> inputAstNodes)
        {
            //Define result
            var result = new[]
            {
                AstFactory.BuildAssignment(// create AST for a bridge graph assignment
                    GetAstIdentifierForOutputIndex(0), // output variables are accessed via GetAstIdentifierForOutputIndex, which helps name the variable and keep track of it.
                    AstFactory.BuildExprList(SelectionList.Where(x => x.IsSelected).Select(y => AstFactory.BuildStringNode(y.TheText)).ToList<AssociativeNode>())
                    
                ),

            };
            // return outputs
            return result;
        }
    }
}
