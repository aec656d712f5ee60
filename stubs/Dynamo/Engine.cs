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
                case DoubleNode d:
                    return d.Value;
                case BooleanNode bo:
                    return bo.Value;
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
        /// Converts a value to a parameter type as the engine marshals arguments: lists to
        /// List&lt;T&gt;, IList&lt;T&gt;, IEnumerable&lt;T&gt;, T[] or ArrayList (item by item), a single value
        /// to a one-item list, numbers between integer and floating types (doubles rounded), null to
        /// a value type's default.
        /// </summary>
        public static object Convert(object value, Type target)
        {
            if (target == typeof(object)) return value;
            if (value == null) return target.IsValueType && Nullable.GetUnderlyingType(target) == null ? Activator.CreateInstance(target) : null;
            var underlying = Nullable.GetUnderlyingType(target);
            if (underlying != null) target = underlying;
            if (target.IsInstanceOfType(value)) return value;

            if (IsNumber(value.GetType()) && (IsNumber(target) || target == typeof(bool)))
            {
                if (IsInteger(target) && (value is double || value is float || value is decimal))
                    value = Math.Round(System.Convert.ToDouble(value, CultureInfo.InvariantCulture), MidpointRounding.AwayFromZero);
                return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            if (value is bool && IsNumber(target))
                return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);

            var itemType = ListItemType(target);
            if (itemType != null)
            {
                var items = value is IEnumerable e && !(value is string) ? e.Cast<object>() : new[] { value };
                var converted = items.Select(x => Convert(x, itemType));
                if (target.IsArray)
                {
                    var list = converted.ToList();
                    var array = Array.CreateInstance(itemType, list.Count);
                    for (int i = 0; i < list.Count; i++) array.SetValue(list[i], i);
                    return array;
                }
                if (itemType == typeof(object) && target.IsAssignableFrom(typeof(ArrayList)))
                    return new ArrayList(converted.ToList());
                var typed = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (var x in converted) typed.Add(x);
                if (target.IsInstanceOfType(typed)) return typed;
            }
            throw new InvalidCastException($"Cannot convert a {value.GetType().Name} to the parameter type {target.Name}.");
        }

        /// <summary>The item type when <paramref name="t"/> is a list type the engine fills item by item, else null.</summary>
        private static Type ListItemType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            if (t == typeof(ArrayList) || t == typeof(IList) || t == typeof(IEnumerable) || t == typeof(ICollection)) return typeof(object);
            if (t.IsGenericType)
            {
                var def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>) || def == typeof(IList<>) || def == typeof(ICollection<>) || def == typeof(IEnumerable<>)
                    || def == typeof(IReadOnlyList<>) || def == typeof(IReadOnlyCollection<>))
                    return t.GetGenericArguments()[0];
            }
            return null;
        }

        private static bool IsInteger(Type t) =>
            t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
            || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte);

        private static bool IsNumber(Type t) =>
            IsInteger(t) || t == typeof(double) || t == typeof(float) || t == typeof(decimal);
    }
}
