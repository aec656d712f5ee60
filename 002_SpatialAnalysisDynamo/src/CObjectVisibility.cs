/*
 * Measures how much of each building element or room is seen from a set of vantage points, then
 * paints the result into the Revit model. Rays from an RIsovist are cast against element faces
 * with ReferenceIntersector, or intersected in plan with room boundary curves. Each hit is
 * assigned to the nearest line of the hit element's horizontal section, and counts, percentages,
 * angles and distances are gathered in an RVisibility. The coloring side shares static state:
 * CreateColors fills ColorRange, GenerateLineStyles builds LineStyles from it, and only then can
 * ColorLines draw styled model lines or ColorElements override element colors. ClearAnalysysLines
 * removes the drawn lines by their style-name prefix.
 */
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DSCore;
using RevitServices.Persistence;
using RevitServices.Transactions;
using System.Collections.Generic;
using System.Linq;
using static DSCore.DefaultColorRanges;
using Color = Autodesk.Revit.DB.Color;
using Document = Autodesk.Revit.DB.Document;
using Element = Revit.Elements.Element;
using View3D = Revit.Elements.Views.View3D;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Hidden from the Dynamo node library; its static helpers are called from inside the assembly.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    internal class CObjectVisibility
    {
        /// <summary>
        /// Shared gradient set by CreateColors and read by GenerateLineStyles and ColorElements, so
        /// CreateColors has to run before either of them.
        /// </summary>
        private static ColorRange1D ColorRange;
        /// <summary>
        /// Prefix of every line style this class creates; ClearAnalysysLines finds analysis lines
        /// by looking for this text in their style name.
        /// </summary>
        public static string LineStyleName = "HitsLineStyle";
        /// <summary>
        /// Styles ordered from highest to lowest gradient parameter, filled by GenerateLineStyles;
        /// ColorLines indexes into it, so it must be generated before lines are colored.
        /// </summary>
        private static List<GraphicsStyle> LineStyles;

        /// <summary>
        /// Casts each isovist ray from its vantage point against the faces of the given elements in
        /// view3D, and returns one RIntersection per ray that hits a face before reaching the ray's
        /// end point. Rays that miss, or hit beyond their end, are dropped, so the result can be
        /// shorter than the ray list and RayIndex keeps the link back to the ray.
        /// </summary>
        internal static List<RIntersection> CalculateRayVisibilityIntersectionsCPU(List<Element> elements, RIsovist isovist, View3D view3D)
        {
            List<RIntersection> intersections = new List<RIntersection>();
            // Only the listed element ids are targets, so anything else in the model neither
            // blocks nor receives rays.
            var rayIntersector = new ReferenceIntersector(elements.Select(s => new ElementId(s.Id)).ToList(), FindReferenceTarget.Face, view3D.InternalElement as Autodesk.Revit.DB.View3D);
            // Faces inside linked models also count as hits.
            rayIntersector.FindReferencesInRevitLinks = true;

            for (int i = 0; i < isovist.RaysFt.Count(); i++)
            {
                // Several rays share one vantage point; this table gives the vantage point for ray
                // i.
                int VantagePointIndex = isovist.RaysToVantagePoints[i];
                Autodesk.Revit.DB.XYZ VantagePoint = new Autodesk.Revit.DB.XYZ(isovist.VantagePointsFt[VantagePointIndex].X, isovist.VantagePointsFt[VantagePointIndex].Y, isovist.VantagePointsFt[VantagePointIndex].Z);
                Autodesk.Revit.DB.XYZ ray = new Autodesk.Revit.DB.XYZ(isovist.RaysFt[i].X, isovist.RaysFt[i].Y, isovist.RaysFt[i].Z);
                // The stored ray is an end point, not a direction, so the direction is end minus
                // origin; FindNearest gives the closest face along it or null.
                var nearest = rayIntersector.FindNearest(VantagePoint, ray - VantagePoint);
                if (nearest == null) continue;
                Reference reference = nearest.GetReference();
                Autodesk.Revit.DB.XYZ hitPoint = reference.GlobalPoint;
                // Translates the hit's element id back to its position in elements, which is the
                // index every per-element array in RVisibility uses.
                int ElementIndex = elements.Select((s, ind) => new { Position = ind, Id = s.Id }).Where(s => s.Id == reference.ElementId.IntegerValue).First().Position;
                // The ray end point acts as the range limit: on a ray 20 ft long, a face hit 25 ft
                // away is not counted.
                if (hitPoint != null && VantagePoint.DistanceTo(hitPoint) < VantagePoint.DistanceTo(ray))
                {
                    RIntersection intersection = new RIntersection();
                    intersection.IntersectionPoint = hitPoint;
                    intersection.ElementIndex = ElementIndex;
                    intersection.VantagePointIndex = VantagePointIndex;
                    intersection.RayIndex = i;
                    intersections.Add(intersection);
                }
            }
            return intersections;
        }

        /// <summary>
        /// Assigns each ray hit to the closest section line of the element it hit, taken from a
        /// horizontal cut at section.SectionHeightFt. It accumulates per-element and per-line
        /// counts and percentages, plus the angle, length, element and line of each hitting ray.
        /// </summary>
        internal static RVisibility CalculateGeneralVisibility(List<Element> elements, RIsovist isovist, List<RIntersection> intersections, CMap section, Geometry geometry)
        {
            RVisibility rVisibility = new RVisibility();
            List<int> elementIndexes;
            // Cuts the elements at the section height into lines; elementIndexes gives the element
            // id behind each line, in line order.
            CMap.ExtractSectionLocal(geometry, section.SectionHeightFt, elements, out rVisibility.ElementLines, out elementIndexes);
            rVisibility.RVisibilityInit(elements, isovist.RaysFt.Count);
            rVisibility.LinesToElementIndexes = new List<int>();
            // Converts each line's element id to the element's position in elements, so
            // LinesToElementIndexes[k] is the element index owning line k;
            // GetClosestLineForElement filters on it.
            var indexedSElements = elements.Select((s, i) => new { i = i, s = s }).ToList();
            foreach (var item in elementIndexes)
            {
                int index = indexedSElements.Where(s => s.s.Id == item).Select(s => s.i).First();
                rVisibility.LinesToElementIndexes.Add(index);
            }
            // Each hit adds this much to a percentage: with 200 rays one hit is worth 0.5, so an
            // element hit by all 200 rays reaches 100.
            var scaleFactor = 100.0 / isovist.RaysFt.Count();
            for (int i = 0; i < intersections.Count(); i++)
            {
                double minDist;
                int closestLine = GetClosestLineForElement(intersections[i].IntersectionPoint, intersections[i].ElementIndex, rVisibility, out minDist);
                // An element hit where the section gives it no line (such as a low one hit by a
                // 3D isovist's ray) has no line to take the hit.
                if (closestLine == -1)
                    continue;
                rVisibility.ElementsHitCounts[intersections[i].ElementIndex]++;
                rVisibility.LinesHitCounts[closestLine]++;
                // Hits per unit of line length: a 4 ft line hit twice gets 0.5, so long lines do
                // not score higher just for their size.
                rVisibility.LinesHitCountsNormalized[closestLine] = rVisibility.LinesHitCountsNormalized[closestLine] + (1.0 / rVisibility.ElementLines[closestLine].Length);
                rVisibility.RayHitsPerElementPercentage[intersections[i].ElementIndex] += scaleFactor;
                rVisibility.RayHitsPerLinePercentage[closestLine] += scaleFactor;
                Vector3d tempLine = rVisibility.ElementLines[closestLine].End - rVisibility.ElementLines[closestLine].Start;
                Autodesk.Revit.DB.XYZ line = new Autodesk.Revit.DB.XYZ(tempLine.X, tempLine.Y, tempLine.Z);
                Vector3d screenVec = isovist.RaysFt[intersections[i].RayIndex] - isovist.VantagePointsFt[intersections[i].VantagePointIndex];
                // The angle is taken between the ray and the line's normal in plan; the normal is
                // flipped to the side the ray travels toward so their dot product is not negative.
                var clockwisePerpLine = PerpendicularClockwise(line);
                double scalar = clockwisePerpLine.X * screenVec.X + clockwisePerpLine.Y * screenVec.Y;
                if (scalar < 0)
                    clockwisePerpLine = PerpendicularCounterClockwise(line);
                // acos of the normalised XY dot product, stored in radians from 0 to pi/2.
                // Example: line along +X, ray (0,5): the clockwise normal (0,-1) gives -5, so
                // (0,1) is used, cos = 5/5 and the angle is 0, a head-on hit.
                var angle = System.Math.Acos(((clockwisePerpLine.X * screenVec.X) + (clockwisePerpLine.Y * screenVec.Y)) /
                (System.Math.Sqrt(clockwisePerpLine.X * clockwisePerpLine.X + clockwisePerpLine.Y * clockwisePerpLine.Y) * System.Math.Sqrt(screenVec.X * screenVec.X + screenVec.Y * screenVec.Y)));
                rVisibility.RayToLineAnglePerRay[intersections[i].RayIndex] = angle;
                // Distance from the vantage point to the hit point, scaled by Utils.FtToM.
                rVisibility.RayToLineLengthPerRay[intersections[i].RayIndex] = isovist.VantagePointsFt[intersections[i].VantagePointIndex].DistanceTo(intersections[i].IntersectionPoint.X, intersections[i].IntersectionPoint.Y, 10) * Utils.FtToM;
                rVisibility.RayToElementIdPerRay[intersections[i].RayIndex] = intersections[i].ElementIndex;
                rVisibility.RayToLineIdPerRay[intersections[i].RayIndex] = closestLine;
            }
            return rVisibility;
        }

        /// <summary>
        /// Same accounting as CalculateGeneralVisibility, but the lines come from
        /// CMap.ExtractSectionLocalBySegments with segmentLength, so all line-level arrays and
        /// LinesToElementIndexes are indexed by those segment lines.
        /// </summary>
        internal static RVisibility CalculateSegmentedVisibility(List<Element> elements, RIsovist isovist, List<RIntersection> intersections, CMap section, Geometry geometry, double segmentLength)
        {
            RVisibility rVisibility = new RVisibility();
            List<int> elementIndexes;
            CMap.ExtractSectionLocalBySegments(geometry, section.SectionHeightFt, elements, segmentLength, out rVisibility.ElementLines, out elementIndexes);
            rVisibility.RVisibilityInit(elements, isovist.RaysFt.Count);
            rVisibility.LinesToElementIndexes = new List<int>();
            var indexedSElements = elements.Select((s, i) => new { i = i, s = s }).ToList();
            foreach (var item in elementIndexes)
            {
                int index = indexedSElements.Where(s => s.s.Id == item).Select(s => s.i).First();
                rVisibility.LinesToElementIndexes.Add(index);
            }
            var scaleFactor = 100.0 / isovist.RaysFt.Count();
            for (int i = 0; i < intersections.Count(); i++)
            {
                double minDist;
                int closestLine = GetClosestLineForElement(intersections[i].IntersectionPoint, intersections[i].ElementIndex, rVisibility, out minDist);
                // An element hit where the section gives it no line (such as a low one hit by a
                // 3D isovist's ray) has no line to take the hit.
                if (closestLine == -1)
                    continue;
                rVisibility.ElementsHitCounts[intersections[i].ElementIndex]++;
                rVisibility.LinesHitCounts[closestLine]++;
                rVisibility.LinesHitCountsNormalized[closestLine] = rVisibility.LinesHitCountsNormalized[closestLine] + (1.0 / rVisibility.ElementLines[closestLine].Length);
                rVisibility.RayHitsPerElementPercentage[intersections[i].ElementIndex] += scaleFactor;
                rVisibility.RayHitsPerLinePercentage[closestLine] += scaleFactor;
                Vector3d tempLine = rVisibility.ElementLines[closestLine].End - rVisibility.ElementLines[closestLine].Start;
                Autodesk.Revit.DB.XYZ line = new Autodesk.Revit.DB.XYZ(tempLine.X, tempLine.Y, tempLine.Z);
                Vector3d screenVec = isovist.RaysFt[intersections[i].RayIndex] - isovist.VantagePointsFt[intersections[i].VantagePointIndex];
                var clockwisePerpLine = PerpendicularClockwise(line);
                double scalar = clockwisePerpLine.X * screenVec.X + clockwisePerpLine.Y * screenVec.Y;
                if (scalar < 0)
                    clockwisePerpLine = PerpendicularCounterClockwise(line);
                var angle = System.Math.Acos(((clockwisePerpLine.X * screenVec.X) + (clockwisePerpLine.Y * screenVec.Y)) /
                (System.Math.Sqrt(clockwisePerpLine.X * clockwisePerpLine.X + clockwisePerpLine.Y * clockwisePerpLine.Y) * System.Math.Sqrt(screenVec.X * screenVec.X + screenVec.Y * screenVec.Y)));
                rVisibility.RayToLineAnglePerRay[intersections[i].RayIndex] = angle;
                rVisibility.RayToLineLengthPerRay[intersections[i].RayIndex] = isovist.VantagePointsFt[intersections[i].VantagePointIndex].DistanceTo(intersections[i].IntersectionPoint.X, intersections[i].IntersectionPoint.Y, 10) * Utils.FtToM;
                rVisibility.RayToElementIdPerRay[intersections[i].RayIndex] = intersections[i].ElementIndex;
                rVisibility.RayToLineIdPerRay[intersections[i].RayIndex] = closestLine;
            }
            return rVisibility;
        }

        /// <summary>
        /// Works in plan on room boundaries rather than element faces: each ray is flattened to one
        /// height and intersected with all room boundary curves, and the ray is credited to the
        /// room whose boundary it crosses farthest from the vantage point. roomsPerRay lists every
        /// crossing per ray as (room index, distance, line index); testRays is returned empty.
        /// </summary>
        internal static RVisibility CalculateRoomVisibility(RIsovist isovist, out List<List<System.Tuple<int, double, int>>> roomsPerRay, out List<Line> testRays)
        {
            RVisibility rVisibility = new RVisibility();
            testRays = new List<Line>();
            List<Room> roomElements;
            List<Curve> roomCurves;
            List<int> roomCurvesToElements;
            GetRooms(isovist.ViewHeightFt, out roomElements, out roomCurves, out roomCurvesToElements);

            rVisibility.ElementLines = new List<CLine>();
            rVisibility.LinesToElementIndexes = new List<int>();
            // Turns boundary curves into straight CLines: non-line curves are tessellated into
            // chords, so a curve tessellated into 5 points gives 4 lines, each mapped to the same
            // room index.
            for (int i = 0; i < roomCurves.Count(); i++)
            {
                var item = roomCurves[i];
                // Compares the runtime type name, so only exact Revit Line objects are taken as a
                // single segment.
                if (item.GetType().Name != "Line")
                {
                    var tess = item.Tessellate();
                    for (int j = 0; j < tess.Count; j++)
                    {
                        if (j < tess.Count - 1)
                        {
                            rVisibility.ElementLines.Add(new CLine(tess[j], tess[j + 1]));
                            rVisibility.LinesToElementIndexes.Add(roomCurvesToElements[i]);
                        }
                    }
                }
                else
                {
                    rVisibility.ElementLines.Add(new CLine(item.GetEndPoint(0), item.GetEndPoint(1)));
                    rVisibility.LinesToElementIndexes.Add(roomCurvesToElements[i]);
                }
            }
            rVisibility.RVisibilityInit(roomElements, isovist.RaysFt.Count);
            roomsPerRay = new List<List<System.Tuple<int, double, int>>>();
            var scaleFactor = 100.0 / isovist.RaysFt.Count();
            for (int i = 0; i < isovist.RaysFt.Count(); i++)
            {
                int VantagePointIndex = isovist.RaysToVantagePoints[i];

                List<System.Tuple<int, double, int>> tempList = new List<System.Tuple<int, double, int>>();

                // Cut height for this vantage point: its Z less the view height, rounded to 6
                // decimals so both ray ends lie on exactly the same plane.
                var sectionHeightFt = System.Math.Round(isovist.VantagePointsFt[VantagePointIndex].Z - isovist.ViewHeightFt, 6);

                Autodesk.Revit.DB.XYZ VantagePoint = new Autodesk.Revit.DB.XYZ(isovist.VantagePointsFt[VantagePointIndex].X, isovist.VantagePointsFt[VantagePointIndex].Y, sectionHeightFt);
                Autodesk.Revit.DB.XYZ ray = new Autodesk.Revit.DB.XYZ(isovist.RaysFt[i].X, isovist.RaysFt[i].Y, sectionHeightFt);
                double rayLength = VantagePoint.DistanceTo(ray);
                Autodesk.Revit.DB.XYZ LineDir = ray - VantagePoint;
                // Extends the ray by 0.01 ft so a boundary lying exactly at the ray end is still
                // crossed by the bounded line.
                Autodesk.Revit.DB.XYZ rayEnd = LineDir.Normalize() * (rayLength + 0.01) + VantagePoint;

                Autodesk.Revit.DB.Line revitLine = Autodesk.Revit.DB.Line.CreateBound(VantagePoint, rayEnd);
                double maxDist = double.MinValue;
                for (int j = 0; j < roomCurves.Count; j++)
                {
                    IntersectionResultArray results;
                    var intersectRes = roomCurves[j].Intersect(revitLine, out results);
                    // Overlap means the curves cross; only the first crossing point of each
                    // boundary curve is used.
                    if (intersectRes == SetComparisonResult.Overlap)
                    {
                        XYZ p1 = results.get_Item(0).XYZPoint;
                        var distToPoint = VantagePoint.DistanceTo(p1);
                        if (distToPoint <= rayLength + 0.01)
                        {
                            var index = roomCurvesToElements[j];
                            double dist;
                            // Finds which line of that room lies nearest the crossing, since a
                            // tessellated curve was split into several lines.
                            var closest = GetClosestLineForElement(p1, index, rVisibility, out dist);
                            tempList.Add(new System.Tuple<int, double, int>(rVisibility.LinesToElementIndexes[closest], VantagePoint.DistanceTo(p1), closest));
                            // Tracks the farthest crossing; the ray is credited to that boundary
                            // rather than to the first one passed.
                            if (distToPoint > maxDist)
                                maxDist = distToPoint;
                        }
                    }
                }
                if (tempList.Count > 0)
                {
                    // Picks the entry whose distance equals maxDist; both come from the same
                    // computed distance, so exact equality finds it.
                    var selItem = tempList.Find(s => s.Item2 == maxDist);

                    rVisibility.RayToElementIdPerRay[i] = selItem.Item1;
                    rVisibility.RayToLineIdPerRay[i] = selItem.Item3;
                    rVisibility.ElementsHitCounts[selItem.Item1]++;
                    rVisibility.RayHitsPerElementPercentage[selItem.Item1] += scaleFactor;
                    rVisibility.LinesHitCounts[selItem.Item3]++;
                    rVisibility.LinesHitCountsNormalized[selItem.Item3] = rVisibility.LinesHitCountsNormalized[selItem.Item3] + (1.0 / rVisibility.ElementLines[selItem.Item3].Length);
                    rVisibility.RayHitsPerLinePercentage[selItem.Item3] += scaleFactor;
                    Vector3d tempLine = rVisibility.ElementLines[selItem.Item3].End - rVisibility.ElementLines[selItem.Item3].Start;
                    XYZ line = new Autodesk.Revit.DB.XYZ(tempLine.X, tempLine.Y, tempLine.Z);
                    var clockwisePerpLine = PerpendicularClockwise(line);
                    // Same normal flip as the element versions, but against the flattened ray
                    // direction LineDir.
                    double scalar = clockwisePerpLine.X * LineDir.X + clockwisePerpLine.Y * LineDir.Y;
                    if (scalar < 0)
                        clockwisePerpLine = PerpendicularCounterClockwise(line);
                    var angle = System.Math.Acos(((clockwisePerpLine.X * LineDir.X) + (clockwisePerpLine.Y * LineDir.Y)) /
                    (System.Math.Sqrt(clockwisePerpLine.X * clockwisePerpLine.X + clockwisePerpLine.Y * clockwisePerpLine.Y) * System.Math.Sqrt(LineDir.X * LineDir.X + LineDir.Y * LineDir.Y)));
                    // Converted to degrees here, so room angles range from 0 to 90.
                    rVisibility.RayToLineAnglePerRay[i] = angle * (180 / System.Math.PI);
                    rVisibility.RayToLineLengthPerRay[i] = maxDist * Utils.FtToM;
                }
                roomsPerRay.Add(tempList);
            }
            return rVisibility;
        }

        /// <summary>
        /// Rotates the XY part by -90 degrees and drops Z: (1,0,z) becomes (0,-1,0).
        /// </summary>
        private static Autodesk.Revit.DB.XYZ PerpendicularClockwise(Autodesk.Revit.DB.XYZ vector2)
        {
            return new Autodesk.Revit.DB.XYZ(vector2.Y, -vector2.X, 0);
        }

        /// <summary>
        /// Rotates the XY part by +90 degrees and drops Z: (1,0,z) becomes (0,1,0).
        /// </summary>
        private static Autodesk.Revit.DB.XYZ PerpendicularCounterClockwise(Autodesk.Revit.DB.XYZ vector2)
        {
            return new Autodesk.Revit.DB.XYZ(-vector2.Y, vector2.X, 0);
        }

        /// <summary>
        /// Collects every room instance of the current document into roomElements, and the boundary
        /// curves of rooms with a Location into roomCurves; roomCurvesToElements[k] is the position
        /// in roomElements of the room owning curve k.
        /// </summary>
        private static void GetRooms(double sectionHeightFt, out List<Room> roomElements, out List<Curve> roomCurves, out List<int> roomCurvesToElements)
        {
            roomElements = new List<Room>();
            roomCurvesToElements = new List<int>();
            roomCurves = new List<Curve>();
            var Doc = DocumentManager.Instance.CurrentDBDocument;
            ElementCategoryFilter roomsCategoryFilter = new ElementCategoryFilter(BuiltInCategory.OST_Rooms);

            FilteredElementCollector collector = new FilteredElementCollector(Doc);
            var elements = collector.WherePasses(roomsCategoryFilter).WhereElementIsNotElementType().ToElements();
            Autodesk.Revit.DB.Options geometryOptions = new Autodesk.Revit.DB.Options()
            {
                DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Coarse,
                ComputeReferences = true
            };
            foreach (var item in elements)
            {
                var room = item as Room;
                int roomIndex = room.Id.IntegerValue;

                // Rooms without a Location still take a slot in roomElements, keeping per-room
                // arrays aligned, but add no curves.
                if (room.Location != null)
                {
                    List<GPU.SharedLine> allPointLines = new List<GPU.SharedLine>();
                    List<Curve> roomBoundaryCurves = new List<Curve>();

                    GetRoomBoundaryCurves(room, roomBoundaryCurves);

                    foreach (var line in roomBoundaryCurves)
                    {
                        roomCurves.Add(line);
                        // Uses the count before the room is added, which is the index the room
                        // gets at the end of this iteration.
                        roomCurvesToElements.Add(roomElements.Count);
                    }
                }
                roomElements.Add(room);
            }
        }

        // Gets the boundary curves of a room. 
        public static void GetRoomBoundaryCurves(Room room, List<Curve> roomCurves)
        {
            // Each inner list is one boundary loop, so curves of the outer boundary and of any
            // inner loops are all gathered.
            IList<IList<BoundarySegment>> allLines = room.GetBoundarySegments(new SpatialElementBoundaryOptions());

            // Loop over boundaries
            foreach (IList<BoundarySegment> lineList in allLines)
            {
                // Loop over lines in each boundary
                foreach (BoundarySegment items in lineList)
                {
                    // Curves are appended, so the caller's list may already hold curves from other
                    // rooms.
                    roomCurves.Add(items.GetCurve());
                }
            }
        }

        /// <summary>
        /// Draws a model line for each section line with at least one hit, choosing a style by
        /// where its hit count falls between the lowest and highest counts.
        /// ElementLinesToModelLinesIds gets one entry per line in order, -1 for unhit lines or
        /// failed creation, so its positions match ElementLines.
        /// </summary>
        internal static void ColorLines(RVisibility resultVisibility, int rangesCount = 10)
        {
            for (int i = 0; i < resultVisibility.ElementLines.Count(); i++)
            {
                if (resultVisibility.LinesHitCounts[i] == 0)
                    resultVisibility.ElementLinesToModelLinesIds.Add(-1);
                else
                {
                    var ratio = Utils.Map(resultVisibility.LinesHitCounts[i], resultVisibility.LinesHitCounts.Min(), resultVisibility.LinesHitCounts.Max(), 0, 1);
                    // Buckets the ratio: with 10 ranges a ratio of 0.45 gives floor(4.5) = 4; a
                    // ratio of 1 gives 10, which is clamped to the last style.
                    int placing = (int)System.Math.Floor(ratio * rangesCount);
                    if (placing > LineStyles.Count() - 1)
                        placing = LineStyles.Count() - 1;
                    var id = AddModelSegmentLine(LineStyles[placing], resultVisibility.ElementLines[i], i);
                    resultVisibility.ElementLinesToModelLinesIds.Add(id == null ? -1 : id.IntegerValue);
                }
            }
        }

        /// <summary>
        /// Deletes every model line whose style name contains LineStyleName, removing lines drawn
        /// by earlier runs; the style subcategories themselves are kept.
        /// </summary>
        internal static void ClearAnalysysLines()
        {
            List<ElementId> elementsToDelete = new List<ElementId>();
            ElementCategoryFilter linesFilter = new ElementCategoryFilter(BuiltInCategory.OST_Lines);
            var Doc = DocumentManager.Instance.CurrentDBDocument;
            FilteredElementCollector collector = new FilteredElementCollector(Doc);
            var elements = collector.WherePasses(linesFilter).ToElements();
            foreach (var item in elements)
            {
                var modelLine = item as ModelLine;
                if (modelLine != null && modelLine.LineStyle.Name.Contains(LineStyleName))
                {
                    elementsToDelete.Add(modelLine.Id);
                }
            }
            // The list is built first, then all deletions run in one transaction.
            TransactionManager.Instance.EnsureInTransaction(Doc);
            Doc.Delete(elementsToDelete);
            TransactionManager.Instance.TransactionTaskDone();
        }

        /// <summary>
        /// Creates one model curve from a CLine on a sketch plane holding that line and gives it
        /// the style gs. Returns null if any step throws, for example a segment too short for
        /// Line.CreateBound, so callers must handle null.
        /// </summary>
        public static ElementId AddModelSegmentLine(GraphicsStyle gs, CLine item, int index)
        {
            var p1 = new Autodesk.Revit.DB.XYZ(item.StartPoint.X, item.StartPoint.Y, item.StartPoint.Z);
            var p2 = new Autodesk.Revit.DB.XYZ(item.EndPoint.X, item.EndPoint.Y, item.EndPoint.Z);
            TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
            ElementId id = null;
            try
            {
                Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(p1, p2);
                SketchPlane sketch = VR.NewSketchPlaneContainLine(DocumentManager.Instance.CurrentDBDocument, line);
                ModelCurve modelCurve = DocumentManager.Instance.CurrentDBDocument.Create.NewModelCurve(line, sketch);
                modelCurve.LineStyle = gs;
                id = modelCurve.Id;
            }
            catch
            { }

            TransactionManager.Instance.TransactionTaskDone();
            return id;
        }

        /// <summary>
        /// Builds RangesCount line styles sampled from ColorRange at 0, 1/RangesCount and so on, so
        /// 10 ranges give 0, 0.1, ..., 0.9. The list is then reversed, so LineStyles[0] holds the
        /// color at the highest parameter and the last entry the color at 0.
        /// </summary>
        public static void GenerateLineStyles(int RangesCount = 10)
        {
            var Doc = DocumentManager.Instance.CurrentDBDocument;
            LineStyles = new List<GraphicsStyle>();
            var rangeValue = 1.0 / RangesCount;
            var colorValue = 0.0;
            for (int i = 0; i < RangesCount; i++)
            {
                var color = ColorRange1D.GetColorAtParameter(ColorRange, colorValue);
                // Each style name is the prefix followed by its parameter value; passing true
                // replaces any style already carrying that name.
                var gs = CreateModelLineStyle(Doc, LineStyleName + colorValue, new Color(color.Red, color.Green, color.Blue), true);
                LineStyles.Add(gs);
                colorValue += rangeValue;
            }
            LineStyles.Reverse();
        }

        /// <summary>
        /// Returns the projection style of a Lines subcategory named newStyleName. With delete
        /// false an existing one is reused; with delete true it is deleted first and a new one is
        /// made with the given color and line weight 8. Errors while scanning or deleting are
        /// swallowed, and creation still proceeds.
        /// </summary>
        public static GraphicsStyle CreateModelLineStyle(Document doc, string newStyleName, Color color, bool delete = false)
        {
            try
            {
                foreach (Category existingStyle in doc.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories)
                {
                    if (existingStyle.Name == newStyleName && !delete)
                    {
                        return existingStyle.GetGraphicsStyle(GraphicsStyleType.Projection);
                    }
                    else if (existingStyle.Name == newStyleName && delete)
                    {
                        TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
                        doc.Delete(existingStyle.Id);
                        TransactionManager.Instance.TransactionTaskDone();
                    }
                }
            }
            catch
            { }
            GraphicsStyle gsCat = null;
            Categories categories = doc.Settings.Categories;
            Category linesCategory = categories.get_Item(BuiltInCategory.OST_Lines);
            TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
            Category subCategory = categories.NewSubcategory(linesCategory, newStyleName);
            subCategory.SetLineWeight(8, GraphicsStyleType.Projection);
            subCategory.LineColor = color;
            gsCat = subCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
            TransactionManager.Instance.TransactionTaskDone();
            return gsCat;
        }

        /// <summary>
        /// Overrides surface fill, cut fill and projection line color of each element in the active
        /// view by its hit count, mapped between the lowest and highest count onto the min to max
        /// range. The gradient is read at 1 minus that value, the same direction as the reversed
        /// LineStyles.
        /// </summary>
        internal static void ColorElements(List<Element> elements, RVisibility resultVisibility, int min, int max)
        {
            TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
            Autodesk.Revit.DB.View view = DocumentManager.Instance.CurrentUIDocument.ActiveView;
            // One settings object is reused; every setter runs on each pass, so no color carries
            // over from the previous element.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            FilteredElementCollector fillPatternCollector = new FilteredElementCollector(DocumentManager.Instance.CurrentDBDocument);
            fillPatternCollector.OfClass(typeof(FillPatternElement));
            // The first solid fill pattern in the document is used so whole faces show the color.
            FillPatternElement fillPatternElement = fillPatternCollector.ToElements().Cast<FillPatternElement>()
                                            .First(x => x.GetFillPattern().IsSolidFill);

            for (int i = 0; i < elements.Count(); i++)
            {
                var percentage = Utils.Map(resultVisibility.ElementsHitCounts[i], resultVisibility.ElementsHitCounts.Min(), resultVisibility.ElementsHitCounts.Max(), min, max);
                var color = ColorRange1D.GetColorAtParameter(ColorRange, 1 - percentage);
                ogs.SetSurfaceForegroundPatternColor(new Color(color.Red, color.Green, color.Blue));
                ogs.SetSurfaceForegroundPatternId(fillPatternElement.Id);
                ogs.SetProjectionLineColor(new Color(color.Red, color.Green, color.Blue));
                ogs.SetCutForegroundPatternColor(new Color(color.Red, color.Green, color.Blue));
                ogs.SetCutForegroundPatternId(fillPatternElement.Id);
                view.SetElementOverrides(new ElementId(elements[i].Id), ogs);
            }
            TransactionManager.Instance.TransactionTaskDone();
        }

        /// <summary>
        /// Fills the shared ColorRange from the Analysis colors of DefaultColorRanges; it must run
        /// before GenerateLineStyles or ColorElements.
        /// </summary>
        internal static void CreateColors()
        {
            List<DSCore.Color> Colors = new List<DSCore.Color>();
            Colors.AddRange(Analysis);

            var Parameters = new List<double>();
            ColorRange = ColorRange1D.ByColorsAndParameters(Colors, Parameters);
        }

        /// <summary>
        /// Spreads one parameter per color evenly from 0 to 1: three colors give a step of 0.5 and
        /// the values 0, 0.5, 1.
        /// </summary>
        private static List<double> CreateParametersForColors(List<DSCore.Color> colors)
        {
            List<double> parameters = new List<double>();
            var step = 1.0 / (colors.Count() - 1);
            for (int i = 0; i < colors.Count(); i++)
            {
                parameters.Add(i * step);
            }
            return parameters;
        }

        /// <summary>
        /// Returns the index of the line owned by ElementIndex nearest the point in plan, with that
        /// distance in minDist. When the element owns no lines it returns -1 and minDist stays
        /// double.MaxValue; on ties the earlier line wins because the test is strict.
        /// </summary>
        private static int GetClosestLineForElement(Autodesk.Revit.DB.XYZ IntersectionPoint, int ElementIndex, RVisibility resultVisibility, out double minDist)
        {
            minDist = double.MaxValue;
            int lineIndex = -1;
            for (int i = 0; i < resultVisibility.ElementLines.Count; i++)
            {
                if (resultVisibility.LinesToElementIndexes[i] != ElementIndex)
                    continue;
                var line = resultVisibility.ElementLines[i];
                var dist = LineToPointDistance(IntersectionPoint.X, IntersectionPoint.Y, line.Start.X, line.Start.Y, line.End.X, line.End.Y);
                if (dist < minDist)
                {
                    minDist = dist;
                    lineIndex = i;
                }
            }
            return lineIndex;
        }

        /// <summary>
        /// Plan distance from point (x, y) to the segment from (x1, y1) to (x2, y2), clamped to the
        /// segment's ends.
        /// </summary>
        internal static double LineToPointDistance(double x, double y, double x1, double y1, double x2, double y2)
        {
            // The following example computes the closest point between line
            // AB and point E.  If the closest point is X, then D is equal to
            // the distance from A to X divided by the distance from A to B. 
            // If D is 0, then X is A.  If D is 1 then X is B.  If D is 0.5,
            // then X lies between A and B and is the midpoint of AB.
            double x0 = x - x1;
            double y0 = y - y1;
            double x2x1 = x2 - x1;
            double y2y1 = y2 - y1;
            double AExAB = x0 * x2x1 + y0 * y2y1;
            double ABxAB = x2x1 * x2x1 + y2y1 * y2y1;
            // A zero-length segment leaves D at -1 and so measures to the start point.
            double dist = -1;
            if (ABxAB != 0)
                dist = AExAB / ABxAB;
            double dx, dy;
            // Example: A(0,0), B(10,0), E(5,3) gives D = 50/100 = 0.5, X = (5,0) and distance 3;
            // E(-2,1) gives D = -0.2, so X is A and the distance is the square root of 5.
            if (dist < 0)
            {
                dx = x1;
                dy = y1;
            }
            else if (dist > 1)
            {
                dx = x2;
                dy = y2;
            }
            else
            {
                dx = x1 + dist * x2x1;
                dy = y1 + dist * y2y1;
            }
            double dxr = x - dx;
            double dyr = y - dy;
            return System.Math.Sqrt(dxr * dxr + dyr * dyr);
        }
    }
}
