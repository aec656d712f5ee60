/*
 * Code-behind for a grid in which hovering a cell sends its row title and column header to the
 * node model as From and To and tints the cell; leaving the cell restores a white background.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SpatialAnalysisDynamo;
using Dynamo.ViewModels;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for ActiveTypesGridControl.xaml
    /// </summary>
    public partial class ActiveTypesGridControl : UserControl
    {
        public ActiveTypesGridControl()
        {
            InitializeComponent();
        }
        private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) //Do not display the 'RowTitle' column
        {
            if (e.PropertyName == "RowTitle")
            {
                e.Cancel = true;
            }
        }

        private void DataGridCell_MouseEnter(object sender, MouseEventArgs e)
        {
            var nodeVM = DataContext as NodeViewModel;
            var node = nodeVM.NodeModel as ActiveTypesGridCustomNodeModel;
            var cell = sender as DataGridCell;
            // Row items are read dynamically, so each must expose a RowTitle whose Value is a
            // string, or this line throws at runtime.
            node.From = (string)(((dynamic)cell.DataContext).RowTitle.Value);
            node.To = cell.Column.Header as string;
            var brushConverter = new BrushConverter();
            cell.Background = (Brush)brushConverter.ConvertFrom("#7ed8d0");
        }

        private void DataGridCell_MouseLeave(object sender, MouseEventArgs e)
        {
            var cell = sender as DataGridCell;
            // Resets to white rather than to the previous brush, so any earlier background is
            // lost.
            cell.Background = Brushes.White;
        }
    }
}
