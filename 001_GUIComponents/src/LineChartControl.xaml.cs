using System.Windows.Controls;
using Dynamo.ViewModels;
using LiveCharts;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for LineChartControl.xaml
    /// </summary>
    public partial class LineChartControl : UserControl
    {
        public LineChartControl()
        {
            InitializeComponent();
        }
        private void Chart_OnDataHover(object sender, ChartPoint p)//This event is fired when user hovers over a data point
        {
            var node = this.DataContext as LineChartCustomNodeModel;
            // The hovered point's Key becomes the node's vantage point id; it stays set after
            // hovering ends.
            node.VantagePointId = p.Key;
        }
    }
}
