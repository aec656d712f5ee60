using System.Collections.Generic;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using SpatialAnalysisDynamo.Helpers;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Drawing helpers for the model and the results of a VR session that the tooltips read.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public static class VR
    {
        /// <summary>
        /// Folder of the session's JSON files; annotation screenshots are read from it as PNG files.
        /// </summary>
        public static string _JSONFolderPath = "";

        /// <summary>
        /// The spatial experience results of the session, one per participant.
        /// </summary>
        public static List<CSpatialExperience> spatial_exp_results = new List<CSpatialExperience>();

        /// <summary>
        /// A sketch plane through the line's start. Its normal is the part of Z across the line (X
        /// for a vertical line), so the plane contains the line; a level line gets a level plane.
        /// </summary>
        public static SketchPlane NewSketchPlaneContainLine(Document doc, Line line)
        {
            XYZ direction = line.Direction;
            XYZ normal = XYZ.BasisZ - direction * direction.Z;
            if (normal.IsZeroLength())
                normal = XYZ.BasisX;
            return SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(normal.Normalize(), line.GetEndPoint(0)));
        }
    }
}
