// Stand-in for the Revit API's rooms and stairs (a CAD host, not rebuilt).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        internal List<BoundarySegment> Boundary = new List<BoundarySegment>();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
            => new List<IList<BoundarySegment>> { Boundary.ToList() };
        public Level Level => Document.GetElement(LevelId) as Level;
    }

    public class SpatialElementBoundaryOptions
    {
    }

    public class BoundarySegment
    {
        readonly Curve curve;
        public ElementId ElementId { get; }
        internal BoundarySegment(Curve curve, ElementId elementId) { this.curve = curve; ElementId = elementId; }
        public Curve GetCurve() => curve;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
    }

    public class Stairs : Element
    {
    }

    public class StairsRun : Element
    {
        internal ElementId StairsId = ElementId.InvalidElementId;
        public Stairs GetStairs() => Document.GetElement(StairsId) as Stairs;
    }

    public class MultistoryStairs : Element
    {
        internal List<ElementId> StairsIds = new List<ElementId>();
        public ISet<ElementId> GetAllStairsIds() => new HashSet<ElementId>(StairsIds);
    }
}
