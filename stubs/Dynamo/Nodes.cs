// Stand-in for Dynamo's graph node model (Dynamo.Graph.Nodes): the base class of UI nodes, their
// ports and the attributes that describe them to the library. Only what this project uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ProtoCore.AST.AssociativeAST;

namespace Dynamo.Graph.Nodes
{
    public enum PortType
    {
        Input,
        Output,
    }

    public enum LacingStrategy
    {
        Auto,
        Disabled,
    }

    /// <summary>What a port is: its name, tooltip and, for an input, the value used when nothing is connected.</summary>
    public class PortData
    {
        public PortData(string name, string toolTip, AssociativeNode defaultValue = null)
        {
            Name = name;
            ToolTip = toolTip;
            DefaultValue = defaultValue;
        }

        public string Name { get; set; }
        public string ToolTip { get; set; }
        public AssociativeNode DefaultValue { get; set; }
    }

    public class PortModel
    {
        public PortModel(PortType portType, NodeModel owner, PortData data)
        {
            PortType = portType;
            Owner = owner;
            Name = data?.Name;
            ToolTip = data?.ToolTip;
            DefaultValue = data?.DefaultValue;
        }

        public PortType PortType { get; }
        public NodeModel Owner { get; internal set; }
        public string Name { get; }
        public string ToolTip { get; }
        public AssociativeNode DefaultValue { get; }

        /// <summary>Position among the owner's ports of the same kind, set by RegisterAllPorts.</summary>
        public int Index { get; internal set; }
    }

    /// <summary>
    /// A node of the graph. Subclasses add their ports, build their outputs as assignments in
    /// BuildOutputAst, and may register a data-bridge callback in OnBuilt.
    /// Dynamo.Engine.NodeEvaluator runs a node the way the engine does.
    /// </summary>
    public abstract class NodeModel : INotifyPropertyChanged, IDisposable
    {
        protected NodeModel()
        {
            InPorts = new ObservableCollection<PortModel>();
            OutPorts = new ObservableCollection<PortModel>();
        }

        /// <summary>Used when a saved graph is loaded: the ports come from the file.</summary>
        protected NodeModel(IEnumerable<PortModel> inPorts, IEnumerable<PortModel> outPorts) : this()
        {
            foreach (var p in inPorts ?? Enumerable.Empty<PortModel>()) InPorts.Add(p);
            foreach (var p in outPorts ?? Enumerable.Empty<PortModel>()) OutPorts.Add(p);
            RegisterAllPorts();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised by OnNodeModified; the argument says whether re-execution was forced.</summary>
        public event Action<NodeModel, bool> Modified;

        public Guid GUID { get; } = Guid.NewGuid();

        /// <summary>Prefix of the node's variable names in the built AST.</summary>
        public string AstIdentifierBase => "var_" + GUID.ToString("N");

        public ObservableCollection<PortModel> InPorts { get; }
        public ObservableCollection<PortModel> OutPorts { get; }

        public LacingStrategy ArgumentLacing { get; set; } = LacingStrategy.Auto;

        /// <summary>Set once the evaluator has called OnBuilt.</summary>
        internal bool IsBuilt { get; set; }

        protected void RegisterAllPorts()
        {
            for (int i = 0; i < InPorts.Count; i++) { InPorts[i].Index = i; InPorts[i].Owner = this; }
            for (int i = 0; i < OutPorts.Count; i++) { OutPorts[i].Index = i; OutPorts[i].Owner = this; }
        }

        /// <summary>The variable that receives output port <paramref name="outputIndex"/>.</summary>
        public IdentifierNode GetAstIdentifierForOutputIndex(int outputIndex)
        {
            if (outputIndex < 0 || outputIndex >= OutPorts.Count)
                throw new ArgumentOutOfRangeException(nameof(outputIndex));
            return new IdentifierNode(AstIdentifierBase + "_out" + outputIndex);
        }

        /// <summary>By default every output is null.</summary>
        public virtual IEnumerable<AssociativeNode> BuildOutputAst(List<AssociativeNode> inputAstNodes) =>
            OutPorts.Select((p, i) => (AssociativeNode)AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(i), AstFactory.BuildNullNode())).ToList();

        /// <summary>Called once, before the node is first compiled.</summary>
        protected virtual void OnBuilt() { }

        internal void Build()
        {
            if (IsBuilt) return;
            IsBuilt = true;
            OnBuilt();
        }

        public virtual void OnDeletionStarted(CancelEventArgs e) { }

        public virtual void Dispose() { }

        public virtual void RaisePropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected virtual void OnNodeModified(bool forceExecute = false) => Modified?.Invoke(this, forceExecute);
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class NodeNameAttribute : Attribute
    {
        public NodeNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class NodeCategoryAttribute : Attribute
    {
        public NodeCategoryAttribute(string category) { Category = category; }
        public string Category { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class NodeDescriptionAttribute : Attribute
    {
        public NodeDescriptionAttribute(string description) { Description = description; }
        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class IsDesignScriptCompatibleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class InPortNamesAttribute : Attribute
    {
        public InPortNamesAttribute(params string[] names) { PortNames = names; }
        public string[] PortNames { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class InPortTypesAttribute : Attribute
    {
        public InPortTypesAttribute(params string[] types) { PortTypes = types; }
        public string[] PortTypes { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class InPortDescriptionsAttribute : Attribute
    {
        public InPortDescriptionsAttribute(params string[] descriptions) { PortDescriptions = descriptions; }
        public string[] PortDescriptions { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class OutPortNamesAttribute : Attribute
    {
        public OutPortNamesAttribute(params string[] names) { PortNames = names; }
        public string[] PortNames { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class OutPortTypesAttribute : Attribute
    {
        public OutPortTypesAttribute(params string[] types) { PortTypes = types; }
        public string[] PortTypes { get; }
    }
}
