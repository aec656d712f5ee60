using System.Collections.Generic;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// The function behind the PrepareGeometry node: sorts the model's faces into analysis and
    /// obstacle faces and writes the scene file that the native library reads.
    /// </summary>
    internal class FuncGeometry
    {
        internal Geometry getGeometry(List<Revit.Elements.Element> elements, string guid, string IsObstacleTag, int? TransparencyThreshold, List<Revit.Elements.Element> elementsOut)
        {
            Geometry geometry = new Geometry(guid);
            // A null list means that none was given: the whole document is searched.
            geometry.PrepareGeometry(elements ?? new List<Revit.Elements.Element>(), IsObstacleTag, TransparencyThreshold, elementsOut);
            geometry.CreateSceneObjFile();
            return geometry;
        }
    }
}
