// Stand-in for Dynamo's WPF side (node views, view models, commands) and for the Dynamo
// namespaces the project only imports. These compile; they are not meant to run under Mono.
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Dynamo.Controls;
using Dynamo.Graph.Nodes;

namespace Dynamo.Wpf
{
    /// <summary>Customizes the view of a node of type T: the package adds its own controls to the node view.</summary>
    public interface INodeViewCustomization<T> : IDisposable where T : NodeModel
    {
        void CustomizeView(T model, NodeView nodeView);
    }
}

namespace Dynamo.Controls
{
    /// <summary>The view of one node; customizations add their controls to inputGrid.</summary>
    public class NodeView : UserControl
    {
        public Grid inputGrid;

        public NodeView()
        {
            inputGrid = new Grid();
            Content = inputGrid;
        }
    }
}

namespace Dynamo.ViewModels
{
    public class NodeViewModel
    {
        public NodeViewModel(NodeModel model) { NodeModel = model; }

        public NodeModel NodeModel { get; }
    }
}

namespace Dynamo.UI.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;

        public DelegateCommand(Action<object> execute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>Never raised: whether the command can run does not change.</summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }
}

namespace Dynamo.Events
{
    /// <summary>The project only imports this namespace; this marker makes it exist.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace DynamoServices
{
    /// <summary>The project only names this namespace in an alias; this marker makes it exist.</summary>
    internal static class NamespaceMarker
    {
    }
}
