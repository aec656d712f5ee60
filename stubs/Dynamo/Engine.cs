// Stand-in for Dynamo's engine (Dynamo.Engine): a small evaluator that runs one NodeModel the way
// the engine does for a graph: OnBuilt once, BuildOutputAst, then the returned statements in
// order. Values are plain .NET objects; a list literal evaluates to a List<object>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Dynamo.Graph.Nodes;
using ProtoCore.AST.AssociativeAST;

namespace Dynamo.Engine
{
    public static class NodeEvaluator
    {
        /// <summary>
        /// Runs <paramref name="node"/> on <paramref name="inputs"/> (one per in-port, in port order)
        /// and returns its output values by out-port index. An input that is missing or null takes
        /// the port's default value (null when the port has none). The node's OnBuilt is called the
        /// first time only; data-bridge calls in the AST reach the registered callbacks.
        /// </summary>
        public static object[] Evaluate(NodeModel node, params object[] inputs)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            inputs = inputs ?? new object[0];
            node.Build();

            var scope = new Dictionary<string, object>();
            var inputAstNodes = new List<AssociativeNode>();
            for (int i = 0; i < node.InPorts.Count; i++)
            {
                var id = AstFactory.BuildIdentifier(node.AstIdentifierBase + "_in" + i);
                var port = node.InPorts[i];
                object value = i < inputs.Length ? inputs[i] : null;
                if (value == null && port.DefaultValue != null) value = Eval(port.DefaultValue, scope);
                scope[id.Name] = value;
                inputAstNodes.Add(id);
            }

            foreach (var statement in node.BuildOutputAst(inputAstNodes) ?? Enumerable.Empty<AssociativeNode>())
            {
                if (statement is BinaryExpressionNode b && b.Optr == Operator.assign && b.LeftNode is IdentifierNode target)
                    scope[target.Name] = Eval(b.RightNode, scope);
                else
                    Eval(statement, scope);
            }

            var outputs = new object[node.OutPorts.Count];
            for (int i = 0; i < outputs.Length; i++)
                scope.TryGetValue(node.GetAstIdentifierForOutputIndex(i).Name, out outputs[i]);
            return outputs;
        }

        private static object Eval(AssociativeNode ast, Dictionary<string, object> scope)
        {
            switch (ast)
            {
                case null:
                case NullNode _:
                    return null;
                case IdentifierNode id:
                    if (scope.TryGetValue(id.Name, out var value)) return value;
                    throw new InvalidOperationException("Undefined identifier in the node's AST: " + id.Name);
                case StringNode s:
                    return s.Value;
                case IntNode n:
                    return n.Value;
                case ExprListNode list:
                    return list.Exprs.Select(e => Eval(e, scope)).ToList();
                case FunctionCallNode call:
                    return Call(call, scope);
                default:
                    throw new NotSupportedException("The evaluator cannot evaluate " + ast.GetType().Name + ": " + ast);
            }
        }

        private static object Call(FunctionCallNode call, Dictionary<string, object> scope)
        {
            // Dynamo imports no functions from an assembly that defines NodeModel types: such a
            // call resolves to nothing and gives null. This stand-in is one assembly for several
            // of Dynamo's, the data bridge's among them, so it is left out.
            var assembly = call.Function.Method.DeclaringType.Assembly;
            if (assembly != typeof(NodeModel).Assembly && DefinesNodeModels(assembly)) return null;
            var parameters = call.Function.Method.GetParameters();
            if (parameters.Length != call.FormalArguments.Count)
                throw new InvalidOperationException($"{call.Function.Method.Name} takes {parameters.Length} arguments, the AST gives {call.FormalArguments.Count}.");
            var args = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++)
                args[i] = Convert(Eval(call.FormalArguments[i], scope), parameters[i].ParameterType);
            try
            {
                return call.Function.DynamicInvoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static bool DefinesNodeModels(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            return types.Any(t => t != null && typeof(NodeModel).IsAssignableFrom(t));
        }

        /// <summary>
        /// Converts a value to a parameter type as the engine marshals the node's arguments: a
        /// list to List&lt;T&gt; item by item, a number to another number type, null to a value
        /// type's default.
        /// </summary>
        public static object Convert(object value, Type target)
        {
            if (target == typeof(object)) return value;
            if (value == null) return target.IsValueType && Nullable.GetUnderlyingType(target) == null ? Activator.CreateInstance(target) : null;
            target = Nullable.GetUnderlyingType(target) ?? target;
            if (target.IsInstanceOfType(value)) return value;
            if (IsNumber(value.GetType()) && IsNumber(target))
                return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            if (value is IEnumerable items && target.IsGenericType && target.GetGenericTypeDefinition() == typeof(List<>))
            {
                var typed = (IList)Activator.CreateInstance(target);
                foreach (var x in items) typed.Add(Convert(x, target.GetGenericArguments()[0]));
                return typed;
            }
            throw new InvalidCastException($"Cannot convert a {value.GetType().Name} to the parameter type {target.Name}.");
        }

        private static bool IsNumber(Type t) =>
            t == typeof(int) || t == typeof(long) || t == typeof(double);
    }
}
