// Stand-in for Dynamo's DesignScript syntax tree (ProtoCore.AST): the few node kinds that
// NodeModel.BuildOutputAst returns, and the factory that builds them. Dynamo.Engine.NodeEvaluator
// evaluates them.
using System;
using System.Collections.Generic;

namespace ProtoCore.AST
{
    public abstract class Node
    {
    }
}

namespace ProtoCore.AST.AssociativeAST
{
    public abstract class AssociativeNode : Node
    {
    }

    /// <summary>A variable name.</summary>
    public class IdentifierNode : AssociativeNode
    {
        public IdentifierNode(string name) { Name = name; Value = name; }

        public string Name { get; }
        public string Value { get; }

        public override string ToString() => Name;
    }

    public class NullNode : AssociativeNode
    {
        public override string ToString() => "null";
    }

    public class StringNode : AssociativeNode
    {
        public string Value { get; set; }

        public override string ToString() => "\"" + Value + "\"";
    }

    /// <summary>An integer literal; DesignScript integers are 64-bit.</summary>
    public class IntNode : AssociativeNode
    {
        public IntNode(long value) { Value = value; }

        public long Value { get; }

        public override string ToString() => Value.ToString();
    }

    /// <summary>A list literal: {a, b, c}.</summary>
    public class ExprListNode : AssociativeNode
    {
        public List<AssociativeNode> Exprs { get; set; } = new List<AssociativeNode>();

        public override string ToString() => "{" + string.Join(", ", Exprs) + "}";
    }

    /// <summary>A call of a .NET method given as a delegate.</summary>
    public class FunctionCallNode : AssociativeNode
    {
        /// <summary>
        /// This stub keeps the delegate itself, which NodeEvaluator invokes by reflection, and
        /// turns a null argument list into an empty one; Dynamo's FunctionCallNode names the
        /// function with an AST node instead.
        /// </summary>
        public FunctionCallNode(Delegate function, List<AssociativeNode> arguments)
        {
            Function = function ?? throw new ArgumentNullException(nameof(function));
            FormalArguments = arguments ?? new List<AssociativeNode>();
        }

        public Delegate Function { get; }
        public List<AssociativeNode> FormalArguments { get; }

        public override string ToString() => Function.Method.Name + "(" + string.Join(", ", FormalArguments) + ")";
    }

    public enum Operator
    {
        assign,
    }

    /// <summary>Only assignment (identifier = expression) is evaluated.</summary>
    public class BinaryExpressionNode : AssociativeNode
    {
        public BinaryExpressionNode(AssociativeNode left, AssociativeNode right, Operator optr = Operator.assign)
        {
            LeftNode = left;
            RightNode = right;
            Optr = optr;
        }

        public AssociativeNode LeftNode { get; }
        public AssociativeNode RightNode { get; }
        public Operator Optr { get; }

        public override string ToString() => LeftNode + " = " + RightNode + ";";
    }

    public static class AstFactory
    {
        public static IdentifierNode BuildIdentifier(string name) => new IdentifierNode(name);

        public static BinaryExpressionNode BuildAssignment(AssociativeNode lhs, AssociativeNode rhs) =>
            new BinaryExpressionNode(lhs, rhs, Operator.assign);

        public static NullNode BuildNullNode() => new NullNode();

        public static StringNode BuildStringNode(string value) => new StringNode { Value = value };

        public static IntNode BuildIntNode(long value) => new IntNode(value);



        public static ExprListNode BuildExprList(List<AssociativeNode> nodes) =>
            new ExprListNode { Exprs = nodes ?? new List<AssociativeNode>() };

        /// <summary>
        /// A call of the delegate with the given arguments. At evaluation each argument is converted
        /// to the delegate's parameter type, as the engine does (see NodeEvaluator.Convert).
        /// </summary>
        public static FunctionCallNode BuildFunctionCall<T1, TResult>(Func<T1, TResult> function, List<AssociativeNode> arguments) =>
            new FunctionCallNode(function, arguments);

        public static FunctionCallNode BuildFunctionCall<T1, T2, TResult>(Func<T1, T2, TResult> function, List<AssociativeNode> arguments) =>
            new FunctionCallNode(function, arguments);

        public static FunctionCallNode BuildFunctionCall<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> function, List<AssociativeNode> arguments) =>
            new FunctionCallNode(function, arguments);

        public static FunctionCallNode BuildFunctionCall<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> function, List<AssociativeNode> arguments) =>
            new FunctionCallNode(function, arguments);

        public static FunctionCallNode BuildFunctionCall<T1, T2, T3, T4, T5, TResult>(Func<T1, T2, T3, T4, T5, TResult> function, List<AssociativeNode> arguments) =>
            new FunctionCallNode(function, arguments);
    }
}
