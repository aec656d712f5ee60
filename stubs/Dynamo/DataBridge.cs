// Stand-in for Dynamo's data bridge (VMDataBridge): lets a UI node see values computed in its
// own evaluation. A node registers a callback under an id in OnBuilt and puts
// GenerateBridgeDataAst(id, expression) into its AST; evaluating that call hands the value of
// the expression to the callback.
using System;
using System.Collections;
using System.Collections.Generic;
using ProtoCore.AST.AssociativeAST;

namespace VMDataBridge
{
    public class DataBridge
    {
        private readonly Dictionary<string, Action<object>> callbacks = new Dictionary<string, Action<object>>();

        public static DataBridge Instance { get; } = new DataBridge();

        public void RegisterCallback(string id, Action<object> callback) => callbacks[id] = callback;

        public void UnregisterCallback(string id) => callbacks.Remove(id);

        /// <summary>An AST call that, when evaluated, passes the value of <paramref name="input"/> to the callback of <paramref name="id"/>.</summary>
        public static AssociativeNode GenerateBridgeDataAst(string id, AssociativeNode input) =>
            AstFactory.BuildFunctionCall(new Func<string, object, object>(BridgeData),
                new List<AssociativeNode> { AstFactory.BuildStringNode(id), input });

        /// <summary>
        /// Hands <paramref name="data"/> to the callback registered under <paramref name="id"/>
        /// (if any) as an ArrayList: a list (also nested lists inside it) becomes an ArrayList of
        /// its items, a single value a one-item ArrayList. Returns null.
        /// </summary>
        public static object BridgeData(string id, object data)
        {
            if (id != null && Instance.callbacks.TryGetValue(id, out var callback))
            {
                var marshalled = Marshal(data);
                callback(marshalled as ArrayList ?? new ArrayList { marshalled });
            }
            return null;
        }

        private static object Marshal(object value)
        {
            if (!(value is IList list)) return value;
            var result = new ArrayList(list.Count);
            foreach (var item in list) result.Add(Marshal(item));
            return result;
        }
    }
}
