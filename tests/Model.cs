/*
 * Opens a Revit document from JSON and registers it as the current document and active UI
 * document, so the nodes under test see it. It also turns that document into node geometry, and
 * writes the JSON of a walled square room that other tests extend with extra elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitServices.Persistence;
using SpatialAnalysisDynamo;

namespace Tests
{
    /// <summary>Opens a model as the host does and hands it to the nodes.</summary>
    static class Model
    {
        /// <summary>
        /// Without json, opens model.json beside the test assembly; with json, writes it to a new
        /// temporary file and opens that. The document must be set as current before the nodes run,
        /// because they read it from DocumentManager.
        /// </summary>
        public static Document Open(string json = null)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json");
            if (json != null) { path = Path.GetTempFileName(); File.WriteAllText(path, json); }
            var doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path);
            DocumentManager.Instance.CurrentDBDocument = doc;
            DocumentManager.Instance.CurrentUIApplication = new UIApplication { ActiveUIDocument = new UIDocument(doc) };
            return doc;
        }

        /// <summary>
        /// Each call opens the model again and passes a new GUID, so earlier calls share no
        /// identifier with it. Every element tagged IsObstacle is an obstacle by default.
        /// </summary>
        public static Geometry Geometry(string json = null, string tag = "IsObstacle", List<Revit.Elements.Element> elementsOut = null)
        {
            Open(json);
            return General.getGeometry(new List<Revit.Elements.Element>(), Guid.NewGuid().ToString(), tag, 0, elementsOut);
        }

        /// <summary>A square room (walls 0.5 ft thick, 10 ft high, floor at 0) of the given inner
        /// size, with extra elements as JSON text.</summary>
        public static string Box(double size, string extra = "")
        {
            // For size 10: the outside runs 0 to 11 ft and the room inside runs 0.5 to 10.5 ft.
            double a = 0.5, b = size + 0.5, c = size + 1;
            // Writes a wall as a rectangular footprint from (x0, y0) to (x1, y1), extruded from z
            // 0 to 10.
            Func<double, double, double, double, string> wall = (x0, y0, x1, y1) =>
                $"{{\"class\":\"Wall\",\"category\":\"OST_Walls\",\"solids\":[{{\"loop\":[[{x0},{y0}],[{x1},{y0}],[{x1},{y1}],[{x0},{y1}]],\"zmin\":0,\"zmax\":10}}]}},";
            // The south and north walls run the full width, while the west and east walls fill
            // only the gap between them. The extra text sits just before the views and must end
            // with a comma.
            return "{\"elements\":[" +
                "{\"id\":20,\"class\":\"FloorType\",\"category\":\"OST_Floors\",\"builtInParams\":{\"FUNCTION_PARAM\":0}}," +
                $"{{\"class\":\"Floor\",\"category\":\"OST_Floors\",\"typeId\":20,\"solids\":[{{\"loop\":[[0,0],[{c},0],[{c},{c}],[0,{c}]],\"zmin\":-1,\"zmax\":0}}]}}," +
                wall(0, 0, c, a) + wall(0, b, c, c) + wall(0, a, a, b) + wall(b, a, c, b) + extra +
                "{\"id\":900,\"class\":\"View3D\",\"name\":\"{3D}\"},{\"class\":\"ViewPlan\",\"name\":\"Level 1\"}," +
                "{\"class\":\"ViewFamilyType\",\"viewFamily\":\"Section\"}]}";
        }
    }
}
