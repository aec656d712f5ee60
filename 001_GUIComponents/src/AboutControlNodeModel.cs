/*
 * Defines a Dynamo node with one output that always yields null, and a WPF view customization that
 * shows an about control with the running assembly version. After an HTTP request for a JSON
 * version record, it shows an available-version label and link when the fetched version differs.
 * The node registers a data-bridge callback under its GUID once built and removes it on dispose;
 * the callback does nothing. One static HttpClient serves every node view, and its Accept header
 * is reset each time a view is customized.
 */
using Dynamo.Controls;
using Dynamo.Graph.Nodes;
using Dynamo.Wpf;
using Newtonsoft.Json;
using ProtoCore.AST.AssociativeAST;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using VMDataBridge;
using Autodesk.DesignScript.Runtime;
using Dynamo.Engine;
using RevitServices.Elements;
using RevitServices.Persistence;
using Revit.Elements;
using Dynamo.Events;
using SpatialAnalysisDynamo;

namespace GUIComponents
{
    [NodeName("About")]
    [NodeCategory("SpatialAnalysisDynamo")]
    [NodeDescription("This component provides general information about package and availability of new versions.")]
    [OutPortTypes("")]
    [OutPortNames("")]
    [IsDesignScriptCompatible]
    public class AboutControlNodeModel : NodeModel
    {

        public AboutControlNodeModel()
        {
            // The single output port has an empty name and description, matching the empty
            // OutPortNames and OutPortTypes attributes.
            OutPorts.Add(new PortModel(PortType.Output, this, new PortData("", "")));
            RegisterAllPorts();

            // set the ArgumentLacing mode.
            ArgumentLacing = LacingStrategy.Disabled;
        }

        /// <summary>
        /// Json.NET uses this constructor when loading a saved graph; ports come from the file, and
        /// ArgumentLacing is not set here.
        /// </summary>
        [JsonConstructor]
        private AboutControlNodeModel(IEnumerable<PortModel> inPorts, IEnumerable<PortModel> outPorts) : base(inPorts, outPorts)
        {
            
        }

        protected override void OnBuilt()
        {
            base.OnBuilt();
            // The callback is keyed by the node's GUID string, and Dispose removes it by the same
            // key, so the two calls must stay paired.
            DataBridge.Instance.RegisterCallback(GUID.ToString(), DataBridgeCallback);
        }

        public override void Dispose()
        {
            base.Dispose();    // Cleaning up the node first.
            DataBridge.Instance.UnregisterCallback(GUID.ToString());
        }
        void DataBridgeCallback(object data)
        {
        }

        /// <summary>
        /// Ignores any inputs and assigns null to output 0, so downstream nodes always receive
        /// null.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public override IEnumerable<AssociativeNode> BuildOutputAst(List<AssociativeNode> inputAstNodes)
        {
            // return empty outputs
            var results = new[]
            {
                AstFactory.BuildAssignment(GetAstIdentifierForOutputIndex(0),AstFactory.BuildNullNode()),
            };

            return results;
        }

    }
    public class AboutControlNodeModelNodeViewCustomization : INodeViewCustomization<AboutControlNodeModel>
    {
        /// <summary>
        /// Every view instance uses this one client, so each CustomizeView call changes the
        /// DefaultRequestHeaders of the same object.
        /// </summary>
        public static HttpClient client = new HttpClient();

        /// <summary>
        /// Because the method is async void, it returns to Dynamo at the first await, and the
        /// control is already in the view when the version check finishes.
        /// </summary>
        public async void CustomizeView(AboutControlNodeModel model, NodeView nodeView)
        {
            var control = new AboutControl();
            
            string currentVersion = Utils.GetAssemblyVersion();

            control.labelVersion.Content =  "Current version: " + currentVersion;
            nodeView.inputGrid.Children.Add(control);
            control.DataContext = model;
            
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            string newVersion = "";
            try
            {
                // The request is awaited, so the UI thread goes on while it runs and the labels
                // below are set when it ends; any failure, including a missing "v" field or a
                // non-JSON body, falls to the catch and leaves newVersion empty.
                var response = await client.GetStringAsync("http://updates.example/sad/home/GetVersion");
                dynamic versionInfo = JsonConvert.DeserializeObject(response);

                // Takes the "v" token's raw value; a body of {"v":"1.2.0"} gives "1.2.0", while a
                // numeric v fails the string cast and lands in the catch.
                newVersion = (string)versionInfo.v.Value;
            }
            catch (Exception)
            {
                newVersion = "";
            }

            // Versions are compared as exact strings, so any differing text counts, e.g. "1.2"
            // against "1.2.0" shows the label.
            if (!string.IsNullOrEmpty(newVersion) && currentVersion != newVersion)
            {
                control.labelNewVersion.Content = "Available version: " + newVersion;
                control.labelNewLink.Visibility = Visibility.Visible;
            }
        }
        public void Dispose() { }

    }
}
