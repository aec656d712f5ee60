/*
 * Adds a PrepareGeometryControl to the node's input grid and uses the node model as its
 * DataContext, so the control's bindings read the model's count strings and ButtonCommand.
 */
using System.Windows;
using System.Windows.Controls;

using Dynamo.Wpf;
using Dynamo.Controls;
using GUIComponents;

namespace GUIComponents
{
  public class PrepareGeometryNodeModelNodeViewCustomization : INodeViewCustomization<PrepareGeometryCustomNodeModel>
  {

    public void CustomizeView(PrepareGeometryCustomNodeModel model, NodeView nodeView)
    {
      var control = new PrepareGeometryControl();
      nodeView.inputGrid.Children.Add(control);
      control.DataContext = model;
    }
    public void Dispose()
    {
    }
  }
}
