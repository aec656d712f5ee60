/*
 * Exposes Dynamo nodes that build a CMap section from geometry and return it, some with its
 * vantage points, plus a node that turns a CMap's section lines back into Dynamo lines. Lengths
 * coming in from Dynamo are divided by a shared factor before reaching CMap, and coordinates going
 * out are multiplied by it, so CMap works in its own units. A caller first runs one of the Create
 * methods and then passes the returned CMap to GetSectionLines.
 */
using System.Collections.Generic;
using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Geometry;
using ProtoGeometry = global::Autodesk.DesignScript.Geometry;

namespace SpatialAnalysisDynamo
{
    public static class Grid
    {
        /// <summary>
        /// Dividing by this converts Dynamo lengths into CMap units, and multiplying converts back.
        /// </summary>
        private const double DynamoConversionFactor = 0.30479999999999996;

        #region dynamo methods

        /// <summary>
        /// Dynamo shows each name here as an output port, so the names must match the dictionary
        /// keys.
        /// </summary>
        [MultiReturn(new[] { "VantagePoints", "Section" })]
        public static Dictionary<string, object> CreateVantagePointsAndSectionByFloors(Geometry Geometry, double CellSize = 0.3, double SectionHeight = 1.6, int VantagePointsLimit = 9000)
        {
            // With the defaults, CellSize 0.3 becomes about 0.984 and SectionHeight 1.6 about
            // 5.25.
            CellSize = CellSize / DynamoConversionFactor;
            SectionHeight = SectionHeight / DynamoConversionFactor;
            CMap sectionMap = new CMap(CellSize, SectionHeight);
            // VantagePointsLimit is a count, so it is passed on without conversion.
            sectionMap.ExtractGridFromSurfacesNew(Geometry, SectionHeight, VantagePointsLimit);
            return new Dictionary<string, object>
            {
                {"VantagePoints", sectionMap.GlobalPoints },
                {"Section", sectionMap }
            };
        }


        [MultiReturn(new[] { "Section" })]
        public static Dictionary<string, object> CreateSection(Geometry Geometry, double SectionHeight = 1.6)
        {
            double cellSize = 0.9842519685039371;
            SectionHeight = SectionHeight / DynamoConversionFactor;
            CMap sectionMap = new CMap(cellSize, SectionHeight);
            // Builds only the section, so no vantage points are returned.
            sectionMap.ExtractSection(Geometry, SectionHeight);
            return new Dictionary<string, object>
            {
                {"Section", sectionMap }
            };
        }

        [MultiReturn(new[] { "VantagePoints", "Section" })]
        public static Dictionary<string, object> CreateVantagePointsAndSectionByRooms(Geometry Geometry, double CellSize = 0.3, double SectionHeight = 1.6)
        {
            CellSize = CellSize / DynamoConversionFactor;
            SectionHeight = SectionHeight / DynamoConversionFactor;
            CMap sectionMap = new CMap(CellSize, SectionHeight);
            sectionMap.ExtractGridFromRooms(Geometry, SectionHeight);
            return new Dictionary<string, object>
            {
                {"VantagePoints", sectionMap.GlobalPoints },
                {"Section", sectionMap }
            };
        }

        public static List<Line> GetSectionLines (CMap Section)
        {
            List<Line> SectionLines = new List<Line>();
            foreach (GPU.SharedLine line in Section.SectionLines)
            {
                // Each endpoint of the stored line is scaled back into Dynamo units.
                ProtoGeometry.Point s = ProtoGeometry.Point.ByCoordinates(line.s.x * DynamoConversionFactor, line.s.y * DynamoConversionFactor, line.s.z * DynamoConversionFactor);
                ProtoGeometry.Point e = ProtoGeometry.Point.ByCoordinates(line.e.x * DynamoConversionFactor, line.e.y * DynamoConversionFactor, line.e.z * DynamoConversionFactor);
                ProtoGeometry.Line sectionLine = ProtoGeometry.Line.ByStartPointEndPoint(s, e);
                SectionLines.Add(sectionLine);
                // The endpoints are only needed to build the line, so they are disposed on each
                // pass; the lines go to the caller.
                s.Dispose();
                e.Dispose();
            }
            return SectionLines;
        }

        #endregion
    }
}
