/*
 * Adds a CheckBoxControl to the isovist node's input grid and sets the node model as its
 * DataContext, so the control's bindings resolve against that model.
 */
using System.Windows;
using System.Windows.Controls;
using Dynamo.Controls;
using Dynamo.Wpf;

namespace GUIComponents
{
    public class Isovist2DCheckBoxModelNodeViewCustomization : INodeViewCustomization<Isovist2DCheckBoxCustomNodeModel>
    {
        public void CustomizeView(Isovist2DCheckBoxCustomNodeModel model, NodeView nodeView)
        {
            var control = new CheckBoxControl();
            nodeView.inputGrid.Children.Add(control);
            control.DataContext = model;
        }

        public void Dispose() { }

    }
}
