// Stand-in for Dynamo's DesignScript runtime attributes: plain markers that tell the library
// loader how to show a member. Nothing reads them here.
using System;

namespace Autodesk.DesignScript.Runtime
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class IsVisibleInDynamoLibraryAttribute : Attribute
    {
        public IsVisibleInDynamoLibraryAttribute(bool visible) { Visible = visible; }

        public bool Visible { get; }
    }

    /// <summary>Names the keys of the dictionary a method returns, one output port each.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.ReturnValue, AllowMultiple = false)]
    public sealed class MultiReturnAttribute : Attribute
    {
        public MultiReturnAttribute(params string[] keys) { Keys = keys; }

        public string[] Keys { get; }
    }

    /// <summary>A DesignScript expression used as the parameter's value when the port is left open.</summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class DefaultArgumentAttribute : Attribute
    {
        public DefaultArgumentAttribute(string argumentExpression) { ArgumentExpression = argumentExpression; }

        public string ArgumentExpression { get; }
    }
}
