/*
 * Declares an internal helper class whose members are all private, static, parameterless and void,
 * each with an empty body, so none of them reads, changes or returns any state.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.DesignScript.Geometry;
using SpatialAnalysisDynamo.Helpers;

namespace SpatialAnalysisDynamo.Components
{
    class GPUXMLHelper
    {

        private static void PrepareGeometry() {
        }

         private static void LineChart() {
        }

        private static void IsovistPropertiesNames() {
        }

        private static void ActivityTypes() {
        }

        private static void GetVisibilityAverageMultiPaths() {
        }

        private static void ObjectVisibilityLegend() {
        }

        private static void VisibilityLineTooltip(){
        }

    }
}
