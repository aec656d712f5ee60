/*
 * Defines a Dynamo node that maps values to colours and also draws a legend in a separate window
 * opened when the node is created. BuildOutputAst emits the colour mapping for the output and a
 * data bridge assignment carrying all inputs. After OnBuilt registers DataBridgeCallback under the
 * node's GUID, each evaluation delivers those inputs to the callback, which rebuilds the legend
 * grid row by row. Dispose unregisters the callback and, like deletion, closes the window. A view
 * customization also places an ObjectVisibilityLegend control on the node itself, bound to the
 * model.
 */
using System;
using System.Windows.Controls;
using System.Linq;
using System.ComponentModel;

using Dynamo.ViewModels;
using Dynamo.UI;
using System.Collections;
using System.Collections.Generic;
using Dynamo.Graph.Nodes;

using Autodesk.DesignScript.Geometry;
using ProtoCore.AST.AssociativeAST;
using Newtonsoft.Json;

using System.Windows.Media;

namespace GUIComponents
{
    [NodeName("ObjectVisibilityLegend")]
    [NodeCategory("SpatialAnalysisDynamo.SpatialAnalysisDynamo.ObjectVisibility")]
    [NodeDescription("This component generates a legend window for segmented visibility analysis.")]
    [InPortTypes("List<DSCore.Color>", "List<double>", "int", "string")]
    [InPortNames("Colors", "Values", "GrNum", "Title")]
    [InPortDescriptions("Colors defining a range.", "Values to map to colors.", "Number of groups.", "Title of legend." )]
    [OutPortTypes("List<DSCore.Color>")]
    [OutPortNames("MappedColors")]
    [IsDesignScriptCompatible]
    public class ObjectVisibilityLegendControlNodeModel : NodeModel
    {
        /// <summary>
        /// Legend window owned by this node: both constructors create and show it, and deletion or
        /// disposal closes it.
        /// </summary>
        ObjectVisibilitySplash subWindow;
        public ObjectVisibilityLegendControlNodeModel()
        {
            subWindow = new ObjectVisibilitySplash();
            subWindow.Show();

            // Port order matters, because BuildOutputAst and DataBridgeCallback index the inputs
            // by position in this order.
            this.InPorts.Add(new PortModel(PortType.Input, this, new PortData("Colors", "Colors defining a range.")));
            this.InPorts.Add(new PortModel(PortType.Input, this, new PortData("Values", "Values to map to colors.")));
            // When left unconnected, GrNum defaults to 10 groups and Title to an empty string.
            this.InPorts.Add(new PortModel(PortType.Input, this, new PortData("GrNum", "Number of groups.", AstFactory.BuildIntNode(10))));
            this.InPorts.Add(new PortModel(PortType.Input, this, new PortData("Title", "Title of legend.", AstFactory.BuildStringNode("")) ));            
            this.OutPorts.Add(new PortModel(PortType.Output, this, new PortData("MappedColors", "Mapped colors.")));

            this.RegisterAllPorts();

            ArgumentLacing = LacingStrategy.Disabled;

        }
        
        /// <summary>
        /// Used when a saved graph is loaded. The ports come from the file, so only the window is
        /// recreated here.
        /// </summary>
        [JsonConstructor]
        private ObjectVisibilityLegendControlNodeModel(IEnumerable<PortModel> inPorts, IEnumerable<PortModel> outPorts) : base(inPorts, outPorts)
        {
            subWindow = new ObjectVisibilitySplash();
            subWindow.Show();
        }

        /// <summary>
        /// MappedColors gives each value the colour of its group; the bridge data is [Colors,
        /// Values, GrNum, Title], as DataBridgeCallback reads it.
        /// </summary>
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public override IEnumerable<AssociativeNode> BuildOutputAst(List<AssociativeNode> inputAstNodes)
        {
            // Only the first three inputs feed MapColors; Title affects nothing but the legend.
            var mapped = AstFactory.BuildFunctionCall(
                new Func<List<DSCore.Color>, List<double>, int, List<DSCore.Color>>(SpatialAnalysisDynamo.ObjectVisibility.MapColors),
                new List<AssociativeNode> { inputAstNodes[0], inputAstNodes[1], inputAstNodes[2] });
            return new[]
            {
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(0), mapped),
                AstFactory.BuildAssignment(AstFactory.BuildIdentifier(AstIdentifierBase + "_dataBridge"),
                    VMDataBridge.DataBridge.GenerateBridgeDataAst(GUID.ToString(), AstFactory.BuildExprList(inputAstNodes)))
            };
        }

               
        public override void OnDeletionStarted(CancelEventArgs e)
        {
            base.OnDeletionStarted(e);
            if (subWindow != null)
                subWindow.Close();
        }

        protected override void OnBuilt()
        {
            base.OnBuilt();
            // Registration is keyed by the same GUID string that BuildOutputAst passes to
            // GenerateBridgeDataAst.
            VMDataBridge.DataBridge.Instance.RegisterCallback(GUID.ToString(), DataBridgeCallback);            
        }
        public override void Dispose()
        {
            base.Dispose();
            VMDataBridge.DataBridge.Instance.UnregisterCallback(GUID.ToString());
            if (subWindow != null)
                subWindow.Close();
        }

        private void DataBridgeCallback(object data)
        {

            if (subWindow == null)
                return;

            ArrayList dataArray = data as ArrayList;

            // Values and group count are required; without either, or with no values, the legend
            // is left as it was. Colours may be null and then produce an empty list.
            if (dataArray[1] == null)
                return;            
            if (dataArray[2] == null)
                return; 

            // A missing colour list becomes an empty list rather than null, so the copy loop below
            // simply adds nothing.
            ArrayList col_list = dataArray[0] == null ?
                                 new ArrayList() : dataArray[0] as ArrayList;
                        
            ArrayList val_list = dataArray[1] as ArrayList;
            if (val_list.Count == 0)
                return;
            int n_groups = Int32.Parse(dataArray[2].ToString());
            string titleText = dataArray[3] as string;
         
            // Clearing both the children and the row definitions first makes each evaluation
            // replace the legend instead of stacking new rows under the old ones.
            subWindow.gridLegend.Children.Clear();
            subWindow.gridLegend.RowDefinitions.Clear();
            // The minimum height allows 20 units per group and uses the count before capping, so
            // 10 groups give 200.
            subWindow.MinHeight = 20*n_groups;

            List<DSCore.Color> cols = new List<DSCore.Color>();
            List<double> vals = new List<double>();
            for (int i=0; i < val_list.Count; i++)
            {
                // Each value is parsed from its text through float, so it is rounded to single
                // precision before being stored as a double.
                vals.Add(float.Parse(val_list[i].ToString()));
            }
            for (int i = 0; i < col_list.Count; i++)
            {
                cols.Add(col_list[i] as DSCore.Color);
            }

            // The range is built from the colours alone, with an empty parameter list.
            DSCore.ColorRange1D cr = DSCore.ColorRange1D.ByColorsAndParameters(cols, new List<double>());
                        
            // The group count is capped by the number of values before rowHeight and stepVal are
            // computed from it, so the rows always span the whole value range.
            if (n_groups > vals.Count)
                n_groups = vals.Count;

            double rowHeight = 1.0 / n_groups;
            // stepVal spreads the colour parameter from 1 down to 0 across the groups; with 10
            // groups it is 1/9, so row 9 samples parameter 0. A single group samples parameter 1.
            double stepVal = n_groups > 1 ? 1.0 / (n_groups-1) : 0;
            // Max and Min cannot meet an empty sequence here, because an empty value list has
            // already returned.
            double maxVal = vals.Max();
            double minVal = vals.Min();

            for (int i = 0; i < n_groups; i++)            
            {
                // Row i passes the fraction i/n_groups to Map with the ranges 0 to 1 and minVal to
                // maxVal. With 4 groups the fractions are 0, 0.25, 0.5 and 0.75. Fraction 1 never
                // reaches a colour row; the maximum is written by AddNewLastRow instead.
                double r = SpatialAnalysisDynamo.Utils.Map(rowHeight*i, 0,1, minVal, maxVal);
                // The parameter runs from 1 at the top row down to 0 at the last colour row, so
                // the colour order is reversed against the value order.
                DSCore.Color c = DSCore.ColorRange1D.GetColorAtParameter(cr, 1-stepVal * i);
                // The label shows at most two decimals, so 12.345 becomes 12.35 and 3.0 becomes 3.
                AddNewColorRow(new SolidColorBrush(System.Windows.Media.Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue)), String.Format("{0:0.##}", r), i , rowHeight);
            }

            // Row index n_groups is one past the last colour row. It becomes the title row, while
            // the maximum label goes back into the row above it.
            AddNewLastRow(String.Format("{0:0.##}", maxVal), titleText, n_groups, rowHeight);
        }
        /// <summary>
        /// Each row gets a star height of rowHeight. Since every row gets the same value, they
        /// share the grid height equally: the swatch goes in column 0 and its value label in column
        /// 1.
        /// </summary>
        private void AddNewColorRow(SolidColorBrush color, string text, int rowIndex, double rowHeight )
        {
            RowDefinition gridRow = new RowDefinition();
            gridRow.Height = new System.Windows.GridLength(rowHeight, System.Windows.GridUnitType.Star);
            subWindow.gridLegend.RowDefinitions.Add(gridRow);

            // The bottom margin leaves a small gap between neighbouring swatches.
            System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle
            {
                Fill = color,
                Stroke = color,
                StrokeThickness = 2,
                Margin = new System.Windows.Thickness(0, 0, 0, 2)
            };

            // The negative top margin lifts the text so that it sits near the upper edge of its
            // band, beside the boundary value it names.
            System.Windows.Controls.Label label = new System.Windows.Controls.Label
            {
                Content = text,
                Margin = new System.Windows.Thickness(0, -8, 0, 0),
                Padding = new System.Windows.Thickness(5, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                
            };

            subWindow.gridLegend.Children.Add(rect);
            subWindow.gridLegend.Children.Add(label);

            Grid.SetRow(rect, rowIndex);
            Grid.SetColumn(rect, 0);
            Grid.SetRow(label, rowIndex);
            Grid.SetColumn(label, 1);
        }
        private void AddNewLastRow(string textMax, string textTitle, int rowIndex, double rowHeight)
        {
            RowDefinition gridRow = new RowDefinition();
            gridRow.Height = new System.Windows.GridLength(rowHeight, System.Windows.GridUnitType.Star);
            subWindow.gridLegend.RowDefinitions.Add(gridRow);

            System.Windows.Controls.Label maxLabel = new System.Windows.Controls.Label
            {
                Content = textMax,
                Margin = new System.Windows.Thickness(0, 0, 0, 0),
                Padding = new System.Windows.Thickness(5, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,

            };
            System.Windows.Controls.Label titleLabel = new System.Windows.Controls.Label
            {
                Content = textTitle,
                Margin = new System.Windows.Thickness(0, 0, 0, 0),
                Padding = new System.Windows.Thickness(0, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,

            };
            subWindow.gridLegend.Children.Add(maxLabel);
            subWindow.gridLegend.Children.Add(titleLabel);
            // The maximum label is placed in the last colour row, aligned to the bottom, so it
            // marks the upper end of the range below that row's own top-aligned label.
            Grid.SetRow(maxLabel, rowIndex-1);
            Grid.SetColumn(maxLabel, 1);

            // The title takes its own row and spans both columns, so it is centred under the
            // swatches and labels.
            Grid.SetRow(titleLabel, rowIndex);
            Grid.SetColumn(titleLabel, 0);
            Grid.SetColumnSpan(titleLabel, 2);
        }
        
    }

    public class ObjectVisibilityLegendNodeViewCustomization : Dynamo.Wpf.INodeViewCustomization<ObjectVisibilityLegendControlNodeModel>
    {
        /// <summary>
        /// The embedded legend control uses the node model as its DataContext and is added to the
        /// node's input grid.
        /// </summary>
        public void CustomizeView(ObjectVisibilityLegendControlNodeModel model, Dynamo.Controls.NodeView nodeView)
        {
            ObjectVisibilityLegend legendControl = new ObjectVisibilityLegend();

            legendControl.DataContext = model;
            nodeView.inputGrid.Children.Add(legendControl);
        }

        public void Dispose()
        {
            // No dispose behavior needed
        }
    }
}
