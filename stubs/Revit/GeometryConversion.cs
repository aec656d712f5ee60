// Stand-in for Dynamo for Revit's geometry conversion (a host, not rebuilt): Revit geometry in
// feet becomes Dynamo geometry in metres.
using System.Collections.Generic;
using System.Linq;
using DB = Autodesk.Revit.DB;
using DS = Autodesk.DesignScript.Geometry;

namespace Revit.GeometryConversion
{
    public static class GeometryObjectConverter
    {
        const double M = 0.3048;

        static DS.Point P(DB.XYZ p) => DS.Point.ByCoordinates(p.X * M, p.Y * M, p.Z * M);
        static DS.Line L(DB.Curve c) => DS.Line.ByStartPointEndPoint(P(c.GetEndPoint(0)), P(c.GetEndPoint(1)));

        /// <summary>A solid, curve or point as one Dynamo object; null for what has no single form.</summary>
        public static object Convert(DB.GeometryObject geometryObject, object reference = null)
        {
            switch (geometryObject)
            {
                case DB.Solid s: return DS.Solid.ByEdges(s.Edges.Select(e => (DS.Curve)L(e.AsCurve())));
                case DB.Curve c: return L(c);
                default: return null;
            }
        }

        /// <summary>A solid's faces as Dynamo surfaces.</summary>
        public static IEnumerable<object> ConvertToMany(DB.Solid solid, object reference = null)
            => solid.Faces.Select(f => (object)DS.Surface.ByPerimeterPoints(f.GetEdgesAsCurveLoops()[0].Select(c => P(c.GetEndPoint(0)))));
    }
}
