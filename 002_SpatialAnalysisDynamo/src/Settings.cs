/*
 * Holds process-wide values: four hash-prefixed marker strings and one numeric threshold, all
 * public static and reassignable.
 */
namespace SpatialAnalysisDynamo
{
    public static class Settings
    {
        public static string NON_GRID = "#NonGrid";
        public static string NON_OBSTACLE = "#NonObstacle";
        public static string IS_OBSTACLE = "#IsObstacle";
        public static string AS_GLOBAL = "#AsGlobal";
        public static double TRANSPARENCY_THRESHOLD = 30;
    }
}
