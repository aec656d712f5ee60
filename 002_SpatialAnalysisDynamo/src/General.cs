/*
 * Holds two static helpers. getGeometry normalizes a null TransparencyThreshold and passes its
 * arguments on to FuncGeometry. MoveCameraAlongPath points a perspective view from a given eye
 * position along a direction, inside its own Revit transaction.
 */
using System.Collections.Generic;


namespace SpatialAnalysisDynamo
{
    public class General
    {
        internal General()
        {

        }
        /// <summary>
        /// The attribute hides this helper from the Dynamo node library, so only other code calls
        /// it.
        /// </summary>
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public static Geometry getGeometry(List<Revit.Elements.Element> elements, string guid, string IsObstacleTag = "IsObstacle", int? TransparencyThreshold = 0, List<Revit.Elements.Element> elementsOut = null)
        {
            FuncGeometry funcGeom = new FuncGeometry();
            // A null threshold from a Dynamo input becomes 0, so FuncGeometry always receives a
            // value.
            if (TransparencyThreshold == null) TransparencyThreshold = 0;
            return funcGeom.getGeometry(elements, guid, IsObstacleTag, TransparencyThreshold, elementsOut);
        }

        public static void MoveCameraAlongPath(Revit.Elements.Views.PerspectiveView PerspectiveView, Autodesk.DesignScript.Geometry.Point EyePosition, Autodesk.DesignScript.Geometry.Vector Direction)
        {
            Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
            Autodesk.Revit.DB.View3D View = PerspectiveView.InternalElement as Autodesk.Revit.DB.View3D;
            Autodesk.Revit.DB.XYZ direction = new Autodesk.Revit.DB.XYZ( Direction.X, Direction.Y, Direction.Z);
            using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(doc))
            {  // Start a new transaction
                transaction.Start("Move Camera");
                // Dynamo points are in metres and Revit's internal unit is feet, so each
                // coordinate is divided by 0.3048; for example 3.048 m becomes 10 ft. The up
                // vector is always world Z. The direction is only used as a heading, so it is not
                // scaled.
                View.SetOrientation(new Autodesk.Revit.DB.ViewOrientation3D(new Autodesk.Revit.DB.XYZ( EyePosition.X / 0.3048, EyePosition.Y / 0.3048, EyePosition.Z / 0.3048), new Autodesk.Revit.DB.XYZ(0, 0, 1), direction));
                // The "Far Clip Active" parameter is set to 0 so that distant geometry stays
                // visible from the new camera position.
                Autodesk.Revit.DB.Parameter far = View.LookupParameter("Far Clip Active");
                far.Set(0);
                // Regenerating before the commit makes the view's new orientation show at once.
                doc.Regenerate();
                transaction.Commit();
                    }
        }
    }
}
