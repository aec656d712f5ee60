/*
 * Builds a grid of analysis points over selected faces (geometry.FaceIdsAnalysis) or rooms of a
 * Revit model for Dynamo, and gathers horizontal section lines through them. Each face or placed
 * room is drawn as a small bitmap whose pixels are CellSize apart. Outline and section lines go in
 * as red strokes, a flood fill spreads from a seed pixel, and the painted pixels become grid
 * points. Each local grid that is built goes into shared lists that must stay index-aligned: flat
 * points in Global1DGrid, per-grid id lists in GlobalGrid, and per-grid pixel index arrays and
 * face indices. Ramps and stairs get edge-midpoint handling, and nearest-point lookups map
 * positions to flat-grid indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using CPlan.Geometry;
using RevitServices.Persistence;
using Revit.Elements;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using static SpatialAnalysisDynamo.GPU;
using Autodesk.Revit.DB.Analysis;
using Color = System.Drawing.Color;
using Curve = Autodesk.Revit.DB.Curve;
using Element = Autodesk.Revit.DB.Element;
using Room = Autodesk.Revit.DB.Architecture.Room;

namespace SpatialAnalysisDynamo
{
    [IsVisibleInDynamoLibrary(false)]
    public class CMap
    {
        /// <summary>
        /// Grid spacing in model units (feet, as Revit reports coordinates). It also fixes the
        /// pixel count of each bitmap, so halving it roughly quadruples the points per face.
        /// </summary>
        public double CellSize;
        /// <summary>
        /// Diagonal neighbour distance, √2 × CellSize rounded to Precision digits; with CellSize 1
        /// it is 1.4142135624.
        /// </summary>
        public double DiagonalDist;
        /// <summary>
        /// CellSize squared; with CellSize 0.5 it is 0.25.
        /// </summary>
        public double SquaredCellSize;
        /// <summary>
        /// Added to the Z of every generated grid point, lifting the grid above the surface it was
        /// sampled from.
        /// </summary>
        public double GridZLift = 0.0;

        /// <summary>
        /// Section lines gathered from faces and rooms. Every method here extends this list and
        /// SectionLinesToElementIds together, so entry i of one pairs with entry i of the other.
        /// </summary>
        public List<GPU.SharedLine> SectionLines;
        public List<int> SectionLinesToElementIds;

        /// <summary>
        /// One entry per registered local grid, listing the Global1DGrid indices that grid added;
        /// points already present from an earlier grid are not listed again.
        /// </summary>
        internal List<List<int>> GlobalGrid = new List<List<int>>();
        /// <summary>
        /// Per local grid, a [row, column] array over the bitmap holding each cell's position in
        /// the point list as generated, or -1 outside the fill. It is null for rooms, stairs and
        /// ramps that fell back to edge midpoints.
        /// </summary>
        internal List<int[,]> GlobalGridIndexed = new List<int[,]>();
        /// <summary>
        /// Source face index for each local grid, parallel to GlobalGrid; -1 marks a grid built
        /// from a room.
        /// </summary>
        internal List<int> GlobalFaceForEachLocalGrid = new List<int>();
        /// <summary>
        /// Flat list of every distinct grid point; its indices are the ids stored in GlobalGrid and
        /// returned by the nearest-point lookups.
        /// </summary>
        internal List<Vector3d> Global1DGrid = new List<Vector3d>();


        private List<int> GlobalOffsets = new List<int>();


        public int GlobalDimension;

        /// <summary>
        /// For each Global1DGrid entry, the position in GlobalGrid of the local grid that added it.
        /// </summary>
        internal List<int> From1DTo2DGridList = new List<int>();

        /// <summary>
        /// Builds new Dynamo points from the flat grid on every read, multiplying each coordinate
        /// by Utils.FtToM.
        /// </summary>
        public List<Autodesk.DesignScript.Geometry.Point> GlobalPoints
        {
            get { return Global1DGrid.Select(s => Autodesk.DesignScript.Geometry.Point.ByCoordinates(s.X * Utils.FtToM, s.Y * Utils.FtToM, s.Z * Utils.FtToM)).ToList(); }
        }

        internal double ViewHeight;
        public double SectionHeightFt = 0.0;
        /// <summary>
        /// Number of decimal digits DiagonalDist is rounded to.
        /// </summary>
        private int Precision = 10;

        #region Constructor
        /// <summary>
        /// Only sets spacing values and empty lists; no grid exists until
        /// ExtractGridFromSurfacesNew or ExtractGridFromRooms runs.
        /// </summary>
        internal CMap(double CellSize, double SectionHeightFt)
        {
            this.CellSize = CellSize;
            this.DiagonalDist = Math.Round(Math.Sqrt(2) * CellSize, Precision);
            this.SquaredCellSize = (CellSize) * (CellSize);
            this.GlobalFaceForEachLocalGrid = new List<int>();
            this.From1DTo2DGridList = new List<int>();

            this.SectionLines = new List<SharedLine>();
            this.SectionLinesToElementIds = new List<int>();
            this.SectionHeightFt = SectionHeightFt;
        }
        #endregion

        /// <summary>
        /// Linear scan that finds the nearest flat-grid point to From and to To in one pass. The
        /// strict less-than keeps the first index on ties, and with an empty grid both results stay
        /// -1, which callers must check before indexing.
        /// </summary>
        public void GetClosestPointOnGridForFromAndToPoints(Vector3d From, Vector3d To, out int FromInd, out int ToInd)
        {
            FromInd = -1;
            ToInd = -1;
            double ClosestDistFrom = double.MaxValue;
            double ClosestDistTo = double.MaxValue;
            for (int i = 0; i < Global1DGrid.Count(); i++)
            {
                double distFrom = From.DistanceTo(Global1DGrid[i], 10);
                double distTo = To.DistanceTo(Global1DGrid[i], 10);
                if (distFrom < ClosestDistFrom) { ClosestDistFrom = distFrom; FromInd = i; }
                if (distTo < ClosestDistTo) { ClosestDistTo = distTo; ToInd = i; }
            }
        }

        /// <summary>
        /// Appends section lines for each analysis face to the instance lists without building any
        /// grid. The cut height is the instance's SectionHeightFt added to the face box Z, which
        /// GetBBoxOfFace takes from the face's first edge point.
        /// </summary>
        internal void ExtractSection(Geometry geometry, double sectionHeightFt)
        {
            for (int i = 0; i < geometry.FaceIdsAnalysis.Count(); i++)
            {
                int faceindex = geometry.FaceIdsAnalysis[i];
                Autodesk.Revit.DB.Face face = geometry.Faces[faceindex];
                List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                List<SharedLine> localSecLines;
                List<ElementId> Ids;
                // With SectionHeightFt 3.5 and a face box at Z 10, the cut is made at Z 13.5.
                geometry.GenerateSectionLines(FaceBBox, SectionHeightFt + FaceBBox.Min.Z, out localSecLines, out Ids, null);
                if (localSecLines != null && localSecLines.Count > 0)
                {
                    this.SectionLines.AddRange(localSecLines);
                    this.SectionLinesToElementIds.AddRange(Ids.Select(s => s.IntegerValue));
                }
            }
        }

        /// <summary>
        /// Like ExtractSectionLocal, but each section line is split into pieces of SegmentLength
        /// divided by Utils.FtToM. Every piece is tagged with the element id of the line it came
        /// from. Results go only to the out lists, and the instance is not changed.
        /// </summary>
        internal static void ExtractSectionLocalBySegments(Geometry geometry, double secHeightFt, List<Revit.Elements.Element> Elements, double SegmentLength, out List<CLine> SectionLines, out List<int> SectionLinesToElementIds)
        {
            SectionLines = new List<CLine>();
            SectionLinesToElementIds = new List<int>();
            for (int i = 0; i < geometry.FaceIdsAnalysis.Count(); i++)
            {
                int faceindex = geometry.FaceIdsAnalysis[i];
                Autodesk.Revit.DB.Face face = geometry.Faces[faceindex];
                List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                List<SharedLine> localSecLines;
                List<ElementId> Ids;
                geometry.GenerateSectionLines(FaceBBox, secHeightFt + FaceBBox.Min.Z, out localSecLines, out Ids, Elements);
                double segmentLengthFt = SegmentLength / Utils.FtToM;
                if (localSecLines != null && localSecLines.Count > 0)
                {
                    for (int k = 0; k < localSecLines.Count; k++)
                    {
                        SharedLine line = localSecLines[k];
                        Autodesk.DesignScript.Geometry.Point start = Autodesk.DesignScript.Geometry.Point.ByCoordinates(line.s.x, line.s.y, line.s.z);
                        Autodesk.DesignScript.Geometry.Point end = Autodesk.DesignScript.Geometry.Point.ByCoordinates(line.e.x, line.e.y, line.e.z);
                        Autodesk.DesignScript.Geometry.Line sectionLine = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(start, end);
                        // Division points are measured from the start, so a 10 ft line with
                        // segmentLengthFt 3 gives pieces of 3, 3, 3 and 1 ft, each stored as its
                        // own CLine.
                        Autodesk.DesignScript.Geometry.Point[] divisionPoints = sectionLine.PointsAtSegmentLengthFromPoint(start, segmentLengthFt);
                        Autodesk.DesignScript.Geometry.Curve[] segments = sectionLine.SplitByPoints(divisionPoints);
                        // Division points and segments are Dynamo geometry objects holding native
                        // resources, so each is disposed once it has been used.
                        foreach (Autodesk.DesignScript.Geometry.Point divisionPoint in divisionPoints)
                        {
                            divisionPoint.Dispose();
                        }
                        foreach (Autodesk.DesignScript.Geometry.Curve segment in segments)
                        {
                            SectionLines.Add(new CLine(segment.StartPoint, segment.EndPoint));
                            // Ids[k] pairs with localSecLines[k], so every piece of one line
                            // carries the same element id.
                            SectionLinesToElementIds.Add(Ids[k].IntegerValue);
                            segment.Dispose();
                        }
                        sectionLine.Dispose();
                        start.Dispose();
                        end.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns section lines for all analysis faces as CLine objects in the out lists, passing
        /// Elements on to GenerateSectionLines, and leaves the instance unchanged. Both lists start
        /// empty, so a geometry with no analysis faces gives two empty lists.
        /// </summary>
        public static void ExtractSectionLocal(Geometry geometry, double secHeightFt, List<Revit.Elements.Element> Elements, out List<CLine> SectionLines, out List<int> SectionLinesToElementIds)
        {
            SectionLines = new List<CLine>();
            SectionLinesToElementIds = new List<int>();
            for (int i = 0; i < geometry.FaceIdsAnalysis.Count(); i++)
            {
                int faceindex = geometry.FaceIdsAnalysis[i];
                Autodesk.Revit.DB.Face face = geometry.Faces[faceindex];
                List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                List<SharedLine> localSecLines;
                List<ElementId> Ids;
                geometry.GenerateSectionLines(FaceBBox, secHeightFt + FaceBBox.Min.Z, out localSecLines, out Ids, Elements);
                if (localSecLines != null && localSecLines.Count > 0)
                {
                    SectionLines.AddRange(localSecLines.Select(s => new CLine(s.s, s.e)));
                    SectionLinesToElementIds.AddRange(Ids.Select(s => s.IntegerValue));
                }
            }
        }

        /// <summary>
        /// Single-point variant of the nearest-grid scan: the first index wins ties, and -1 comes
        /// back when the grid is empty.
        /// </summary>
        public void GetClosestPointOnGridForOnePoint(Vector3d Point, out int PointInd)
        {
            PointInd = -1;
            double ClosestDistPoint = double.MaxValue;
            for (int i = 0; i < Global1DGrid.Count(); i++)
            {
                double distFrom = Point.DistanceTo(Global1DGrid[i], 10);
                if (distFrom < ClosestDistPoint) { ClosestDistPoint = distFrom; PointInd = i; }
            }
        }

        /// <summary>
        /// Builds and registers one local grid per analysis face, choosing the method by the face's
        /// category. It throws once the flat grid exceeds VantagePointsLimit. The check runs after
        /// each face is added, so the points of the face that crossed the limit are already in the
        /// global lists when the exception is raised.
        /// </summary>
        internal void ExtractGridFromSurfacesNew(Geometry geometry, double SectionHeightFt, int VantagePointsLimit)
        {
            for (int i = 0; i < geometry.FaceIdsAnalysis.Count(); i++)
            {
                int faceindex = geometry.FaceIdsAnalysis[i];
                Autodesk.Revit.DB.Face face = geometry.Faces[faceindex];
                List<Vector3d> grid;
                int[,] gridindexed = null;
                if ((int)geometry.FacesToCategory[faceindex] == (int)BuiltInCategory.OST_Ramps)
                {
                    // Ramps: the midpoints of the two shortest edges tell flat from sloped.
                    // Exactly equal Z sends the face down the ordinary flat raster path, without
                    // section lines. The face needs at least two edges.
                    List<Vector3d> rampPoints = GenerateGridForRamps(face);
                    if (rampPoints[0].Z == rampPoints[1].Z)
                    {
                        List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                        BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                        List<SharedLine> localSecLines = new List<SharedLine>();
                        grid = GenerateGridForFaceNew(face, faceindex, FaceBBox, FaceOutlineLines, localSecLines, out gridindexed);
                    }
                    else
                    {
                        // Sloped ramp: a flat grid is rasterised at the box Z, and each point is
                        // projected onto the face to take the surface Z. If the pixel map cannot
                        // be built, or any point fails to project, the whole grid is replaced by
                        // the two edge midpoints and the index array is dropped, because it would
                        // no longer match the points.
                        grid = new List<Vector3d>();
                        List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                        BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                        List<SharedLine> localSecLines = new List<SharedLine>();
                        List<Vector3d> vectorGrid = GenerateGridForFaceNew(face, faceindex, FaceBBox, FaceOutlineLines, localSecLines, out gridindexed);
                        if (vectorGrid == null)
                        {
                            grid = GenerateGridForRamps(face);
                        }
                        else
                        {
                            foreach (var p in vectorGrid)
                            {
                                IntersectionResult iResult = face.Project(new XYZ(p.X, p.Y, p.Z));
                                if (iResult == null)
                                {
                                    grid = GenerateGridForRamps(face);
                                    gridindexed = null;
                                    break;
                                }
                                // Only Z comes from the projection; X and Y keep the raster
                                // position, so points stay CellSize apart in plan.
                                grid.Add(new Vector3d(p.X, p.Y, (iResult.XYZPoint.Z + GridZLift)));
                            }
                        }
                    }
                }
                else if ((int)geometry.FacesToCategory[faceindex] == (int)BuiltInCategory.OST_Stairs)
                {
                    // Stairs give a single point, midway between the midpoints of the two longest
                    // edges.
                    grid = GenerateGridForStairRun(face);
                }
                else if ((int)geometry.FacesToCategory[faceindex] == (int)BuiltInCategory.OST_StairsRuns)
                {
                    // Stair runs are rasterised from their outline only. No section lines are cut,
                    // so only the outline strokes bound the fill.
                    List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                    BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                    List<SharedLine> localSecLines = new List<SharedLine>();
                    grid = GenerateGridForFaceNew(face, faceindex, FaceBBox, FaceOutlineLines, localSecLines, out gridindexed);
                }
                else
                {
                    List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                    BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                    List<SharedLine> localSecLines;
                    List<ElementId> Ids;
                    // Other faces: section lines cut above the face become red obstacles in the
                    // pixel map, so the fill stops at cut elements. They are kept in the instance
                    // lists only when a grid was built.
                    geometry.GenerateSectionLines(FaceBBox, SectionHeightFt + FaceBBox.Min.Z, out localSecLines, out Ids, null);
                    grid = GenerateGridForFaceNew(face, faceindex, FaceBBox, FaceOutlineLines, localSecLines, out gridindexed);
                    if (grid != null)
                    {
                        this.SectionLines.AddRange(localSecLines);
                        this.SectionLinesToElementIds.AddRange(Ids.Select(s => s.IntegerValue));
                    }
                }


                // A null grid comes only from a box too small to yield pixels. It is skipped
                // entirely, so no local grid is registered for that face.
                if (grid != null)
                {
                    AddLocalGridToGlobalGrid(grid, faceindex, gridindexed);
                    if (this.Global1DGrid.Count > VantagePointsLimit) { throw new Exception("Vantage points limit is exeeded. Pleace increase VantagePointsLimit value or try other settings to reduce number of points."); }
                }
            }
        }
        /// <summary>
        /// Room-based variant. Analysis faces are used only if they are ramps, stairs or stair
        /// runs, and are handled as in ExtractGridFromSurfacesNew; other faces get no grid here.
        /// Instead, each placed, enclosed room in the current document gets one grid, bounded by
        /// its boundary lines and by section lines cut at its level.
        /// </summary>
        internal void ExtractGridFromRooms(Geometry geometry, double sectionHeightFt)
        {
            // Rooms come from the document Dynamo currently has open, regardless of the geometry
            // argument.
            Document doc = DocumentManager.Instance.CurrentDBDocument;
            ElementCategoryFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_Rooms);
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            IList<Element> rooms = collector.WherePasses(filter).
                                                   WhereElementIsNotElementType().
                                                   ToElements();
            int[,] gridindexed = null;
            for (int i = 0; i < geometry.FaceIdsAnalysis.Count(); i++)
            {
                int faceindex = geometry.FaceIdsAnalysis[i];
                Autodesk.Revit.DB.Face face = geometry.Faces[faceindex];
                List<Vector3d> grid = null;
                if ((int)geometry.FacesToCategory[faceindex] == (int)BuiltInCategory.OST_Ramps)
                {
                    List<Vector3d> rampPoints = GenerateGridForRamps(face);
                    if (rampPoints[0].Z == rampPoints[1].Z)
                    {
                        List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                        BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                        List<SharedLine> localSecLines = new List<SharedLine>();
                        grid = GenerateGridForFaceNew(face, faceindex, FaceBBox, FaceOutlineLines, localSecLines, out gridindexed);
                    }
                    else
                    {
                        grid = new List<Vector3d>();
                        List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                        BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                        List<SharedLine> localSecLines = new List<SharedLine>();
                        List<Vector3d> vectorGrid = GenerateGridForFaceNew(face, faceindex, FaceBBox, FaceOutlineLines, localSecLines, out gridindexed);
                        if (vectorGrid == null)
                        {
                            grid = GenerateGridForRamps(face);
                        }
                        else
                        {
                            foreach (var p in vectorGrid)
                            {
                                IntersectionResult iResult = face.Project(new XYZ(p.X, p.Y, p.Z));
                                if (iResult == null)
                                {
                                    grid = GenerateGridForRamps(face);
                                    gridindexed = null;
                                    break;
                                }
                                grid.Add(new Vector3d(p.X, p.Y, (iResult.XYZPoint.Z + GridZLift)));
                            }
                        }
                    }
                    if (grid != null)
                    {
                        AddLocalGridToGlobalGrid(grid, faceindex, gridindexed);

                    }
                }
                else if ((int)geometry.FacesToCategory[faceindex] == (int)BuiltInCategory.OST_Stairs)
                {
                    grid = GenerateGridForStairRun(face);
                    if (grid != null)
                    {
                        AddLocalGridToGlobalGrid(grid, faceindex, null);

                    }
                }
                else if ((int)geometry.FacesToCategory[faceindex] == (int)BuiltInCategory.OST_StairsRuns)
                {
                    List<SharedLine> FaceOutlineLines = new List<SharedLine>();
                    BoundingBoxXYZ FaceBBox = CMap.GetBBoxOfFace(face, ref FaceOutlineLines);
                    List<SharedLine> localSecLines = new List<SharedLine>();
                    grid = GenerateGridForFaceNew(face, faceindex, FaceBBox, FaceOutlineLines, localSecLines, out gridindexed);
                    if (grid != null)
                    {
                        AddLocalGridToGlobalGrid(grid, faceindex, gridindexed);

                    }
                }
            }
            foreach (Room room in rooms)
            {
                //Get location point
                LocationPoint lp = room.Location as LocationPoint;
                // A room that is not placed has no location and no boundary, so it gets no grid.
                if (lp == null) continue;
                // Bounds start inverted so that the first boundary point sets them;
                // GetRoomSectionLines only ever widens them.
                float minx = float.MaxValue;
                float miny = float.MaxValue;
                float maxx = float.MinValue;
                float maxy = float.MinValue;
                List<SharedLine> localSecLines = new List<SharedLine>();
                List<SharedLine> localRoomSecLines = new List<SharedLine>();
                GetRoomSectionLines(sectionHeightFt, room, ref minx, ref miny, ref maxx, ref maxy, localSecLines);
                // A room that is not enclosed has no boundary lines to bound a grid, so it gets none.
                if (localSecLines.Count == 0) continue;

                foreach (SharedLine line in localSecLines)
                {
                    // A boundary line is left out of the room outline when an identical line, in
                    // either direction, is already in SectionLines. The comparison is exact on
                    // float coordinates.
                    if (!this.SectionLines.Exists(l => ((l.s.x == line.s.x && l.s.y == line.s.y && l.s.z == line.s.z &&
                                                         l.e.x == line.e.x && l.e.y == line.e.y && l.e.z == line.e.z) ||
                                                      ((l.e.x == line.s.x && l.e.y == line.s.y && l.e.z == line.s.z &&
                                                        l.s.x == line.e.x && l.s.y == line.e.y && l.s.z == line.e.z)))))

                    {
                        localRoomSecLines.Add(line);
                    }
                }

                // The first box spans ±100000 in X and Y at the room's Z, so GenerateSectionLines
                // cuts across the whole plan at SectionHeightFt above the room. Those lines become
                // obstacles inside the room's bitmap.
                BoundingBoxXYZ fauxFaceBBox = new BoundingBoxXYZ();
                fauxFaceBBox.Min = new XYZ(-100000, -100000, lp.Point.Z);
                fauxFaceBBox.Max = new XYZ(100000, 100000, lp.Point.Z);

                List<SharedLine> localSecLinesClippingBox;
                List<ElementId> Ids;

                geometry.GenerateSectionLines(fauxFaceBBox, SectionHeightFt + fauxFaceBBox.Min.Z, out localSecLinesClippingBox, out Ids, null);

                // The same box object is then shrunk to the room's boundary extent at the room Z;
                // it sets the bitmap's size and origin.
                fauxFaceBBox.Min = new XYZ(minx, miny, lp.Point.Z);
                fauxFaceBBox.Max = new XYZ(maxx, maxy, lp.Point.Z);
                // The room's location point serves as the flood-fill seed.
                List<Vector3d> grid = GenerateGridForRoomOutline(lp.Point, fauxFaceBBox, localRoomSecLines, localSecLinesClippingBox, room.Id.IntegerValue);
                if (grid != null)
                {
                    // Room grids register with face index -1 and no index array. The lines from
                    // the wide cut are appended for each room, together with their element ids.
                    AddLocalGridToGlobalGrid(grid, -1, null);
                    //add section outlines and geometry for each room
                    this.SectionLines.AddRange(localSecLinesClippingBox);
                    this.SectionLinesToElementIds.AddRange(Ids.Select(s => s.IntegerValue));
                }
            }
        }

        /// <summary>
        /// Turns a room's boundary into straight SharedLines at the room's location Z plus
        /// sectionHeightFt, appending them to localSecLines and widening the ref bounds. Each curve
        /// is tessellated and consecutive points become lines, so a straight segment gives one line
        /// and an arc several. Segments whose ElementId is null add nothing. The caller must pass a
        /// placed room, because lp.Point is read for every line.
        /// </summary>
        public static void GetRoomSectionLines(double sectionHeightFt, Room room, ref float minx, ref float miny, ref float maxx, ref float maxy, List<SharedLine> localSecLines)
        {
            var boundarySegments = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
            LocationPoint lp = room.Location as LocationPoint;
            foreach (var boundary in boundarySegments)
            {
                foreach (var boundSegment in boundary)
                {
                    Curve curve = boundSegment.GetCurve();
                    IList<XYZ> points = curve.Tessellate();
                    if (boundSegment.ElementId == null)
                    {

                    }
                    else
                    {
                        for (int k = 0; k < points.Count - 1; k++)
                        {
                            float p1x = (float)points[k].X;
                            float p1y = (float)points[k].Y;
                            float p1z = (float)(lp.Point.Z + sectionHeightFt);
                            float p2x = (float)points[k + 1].X;
                            float p2y = (float)points[k + 1].Y;
                            float p2z = (float)(lp.Point.Z + sectionHeightFt);
                            if (p1x < minx) minx = p1x;
                            if (p2x < minx) minx = p1x;
                            if (p1y < miny) miny = p1y;
                            if (p2y < miny) miny = p1y;
                            if (p1x > maxx) maxx = p1x;
                            if (p2x > maxx) maxx = p1x;
                            if (p1y > maxy) maxy = p1y;
                            if (p2y > maxy) maxy = p1y;
                            localSecLines.Add(new SharedLine() { s = new SharedPoint() { x = p1x, y = p1y, z = p1z }, e = new SharedPoint() { x = p2x, y = p2y, z = p2z } });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes a flat plan bounding box of a face and appends the face's edges to
        /// FaceOutlineLines. X and Y limits come from edge endpoints, or from tessellation points
        /// for non-line curves. Z for both corners is the first edge's start point, so the box has
        /// zero height. Each stored line runs from the later point (s) back to the earlier one (e).
        /// A face with no edges makes First() throw.
        /// </summary>
        internal static BoundingBoxXYZ GetBBoxOfFace(Autodesk.Revit.DB.Face face, ref List<SharedLine> FaceOutlineLines)
        {
            List<double> xPointsofFace = new List<double>();
            List<double> yPointsofFace = new List<double>();
            double zPointsofFace = face.GetEdgesAsCurveLoops().First().First().GetEndPoint(0).Z;
            foreach (CurveLoop curveLoopOfFace in face.GetEdgesAsCurveLoops())
            {
                foreach (Autodesk.Revit.DB.Curve curve in curveLoopOfFace)
                {
                    // Curves are told apart by runtime type name: anything not named "Line" is
                    // tessellated into consecutive chords.
                    if (curve.GetType().Name != "Line")
                    {
                        var tes = curve.Tessellate();
                        for (int i = 0; i < tes.Count; i++)
                        {
                            xPointsofFace.Add(tes[i].X);
                            yPointsofFace.Add(tes[i].Y);
                            if (i < tes.Count - 1)
                            {
                                FaceOutlineLines.Add(new SharedLine() { e = new SharedPoint() { x = (float)tes[i].X, y = (float)tes[i].Y, z = (float)tes[i].Z }, s = new SharedPoint() { x = (float)tes[i + 1].X, y = (float)tes[i + 1].Y, z = (float)tes[i + 1].Z } });
                            }
                        }
                    }
                    else
                    {
                        FaceOutlineLines.Add(new SharedLine() { e = new SharedPoint() { x = (float)curve.GetEndPoint(0).X, y = (float)curve.GetEndPoint(0).Y, z = (float)curve.GetEndPoint(0).Z }, s = new SharedPoint() { x = (float)curve.GetEndPoint(1).X, y = (float)curve.GetEndPoint(1).Y, z = (float)curve.GetEndPoint(1).Z } });
                        xPointsofFace.Add(curve.GetEndPoint(0).X);
                        xPointsofFace.Add(curve.GetEndPoint(1).X);
                        yPointsofFace.Add(curve.GetEndPoint(0).Y);
                        yPointsofFace.Add(curve.GetEndPoint(1).Y);
                    }
                }
            }
            BoundingBoxXYZ boundingBoxofFace = new BoundingBoxXYZ();
            boundingBoxofFace.Min = new XYZ(xPointsofFace.Min(), yPointsofFace.Min(), zPointsofFace);
            boundingBoxofFace.Max = new XYZ(xPointsofFace.Max(), yPointsofFace.Max(), zPointsofFace);
            return boundingBoxofFace;
        }

        /// <summary>
        /// Reduces a stair face to one point. Edges are sorted longest first, the midpoints
        /// (normalised parameter 0.5) of the two longest are averaged, and GridZLift is added. For
        /// example, midpoints (0,0,0) and (4,2,1) give (2,1,0.5). The face needs at least two
        /// edges.
        /// </summary>
        private List<Vector3d> GenerateGridForStairRun(Autodesk.Revit.DB.Face face)
        {
            List<Vector3d> resGrid = new List<Vector3d>();
            IList<CurveLoop> cvloops = face.GetEdgesAsCurveLoops();
            List<Curve> curves = new List<Curve>();
            foreach (CurveLoop cvloop in cvloops)
            {
                List<Curve> crvs = cvloop.ToList();
                foreach (Curve crv in crvs)
                {
                    curves.Add(crv);
                }
            }
            curves = curves.OrderByDescending(s => s.Length).ToList();
            XYZ p1 = curves[0].Evaluate(0.5, true);
            XYZ p2 = curves[1].Evaluate(0.5, true);
            double x = (p1.X + p2.X) / 2;
            double y = (p1.Y + p2.Y) / 2;
            double z = (p1.Z + p2.Z) / 2;
            resGrid.Add(new Vector3d(x, y, z + GridZLift));
            return resGrid;
        }

        /// <summary>
        /// Returns the midpoints of the face's two shortest edges, each lifted by GridZLift.
        /// Callers compare the two Z values to tell a flat ramp face from a sloped one, and also
        /// use the pair as a fallback grid. The face needs at least two edges.
        /// </summary>
        private List<Vector3d> GenerateGridForRamps(Autodesk.Revit.DB.Face face)
        {
            List<Vector3d> resGrid = new List<Vector3d>();
            IList<CurveLoop> cvloops = face.GetEdgesAsCurveLoops();
            List<Curve> curves = new List<Curve>();
            foreach (CurveLoop cvloop in cvloops)
            {
                List<Curve> crvs = cvloop.ToList();
                foreach (Curve crv in crvs)
                {
                    curves.Add(crv);
                }
            }
            curves = curves.OrderBy(s => s.Length).ToList();
            XYZ p1 = curves[0].Evaluate(0.5, true);
            XYZ p2 = curves[1].Evaluate(0.5, true);
            resGrid.Add(new Vector3d(p1.X, p1.Y, p1.Z + GridZLift));
            resGrid.Add(new Vector3d(p2.X, p2.Y, p2.Z + GridZLift));
            return resGrid;
        }

        /// <summary>
        /// Registers a local grid in the shared lists. A point within 0.01 of any existing
        /// flat-grid point is skipped, and each check scans the whole flat list. Each new point
        /// gets the next flat index and records this grid's position in From1DTo2DGridList. With 10
        /// flat points and 2 local grids, adding three points of which one is a duplicate stores
        /// ids 10 and 11, both mapped to grid 2.
        /// </summary>
        private void AddLocalGridToGlobalGrid(List<Vector3d> grid, int faceIndex, int[,] gridindexed)
        {
            List<int> localGridIds = new List<int>();

            int id1D = this.Global1DGrid.Count();
            int id2D = this.GlobalGrid.Count();
            foreach (Vector3d gridPoint in grid)
            {
                bool isExist = this.Global1DGrid.Any(s => s.IsSimilarTo(gridPoint, 0.01));
                if (isExist)
                {

                    continue;
                }
                localGridIds.Add(id1D);
                this.Global1DGrid.Add(gridPoint);
                this.From1DTo2DGridList.Add(id2D);
                id1D++;
            }
            // All three per-grid lists are appended even when every point was a duplicate, which
            // keeps them index-aligned with each other.
            this.GlobalGrid.Add(localGridIds);
            this.GlobalGridIndexed.Add(gridindexed);
            this.GlobalFaceForEachLocalGrid.Add(faceIndex);
        }

        /// <summary>
        /// Marks the seed pixel blue and writes the bitmap as a BMP file named after the room id in
        /// the system temp folder, replacing any file of that name. SetPixel throws if the seed
        /// lies outside the bitmap.
        /// </summary>
        private void DrawBMP(Bitmap BMP, System.Drawing.Point Point, int RoomId)
        {
            BMP.SetPixel(Point.X, Point.Y, System.Drawing.Color.Blue);
            using (MemoryStream ms = new MemoryStream())
            {
                using (FileStream file = new FileStream(string.Format("{0}{1}.bmp", Path.GetTempPath(), RoomId), FileMode.Create, FileAccess.ReadWrite))
                {
                    BMP.Save(ms, ImageFormat.Bmp);

                    byte[] bitmapData = ms.ToArray();
                    file.Write(bitmapData, 0, bitmapData.Length);
                }
            }
        }

        /// <summary>
        /// Rasterises one face and turns the flood-filled pixels into grid points, scanning rows
        /// and then columns. gridindexed[y, x] holds the point's position in the returned list, or
        /// -1. The returned list and array are what AddLocalGridToGlobalGrid stores for this face.
        /// </summary>
        private List<Vector3d> GenerateGridForFaceNew(Autodesk.Revit.DB.Face Face, int FaceIndex, BoundingBoxXYZ FaceBBox, List<SharedLine> FaceOutlineLines, List<SharedLine> SectionLines, out int[,] gridindexed)
        {
            List<Vector3d> grid = new List<Vector3d>();
            gridindexed = null;
            double XOffset = 0.0;
            double YOffset = 0.0;

            System.Drawing.Point startFillPoint;
            Bitmap BMP = CreatePixelMapNew(Face, FaceBBox, FaceOutlineLines, SectionLines, out startFillPoint, ref XOffset, ref YOffset);
            // A null bitmap means the box is at most half a cell wide or high; the face then gets
            // no grid, and the index array stays null.
            if (BMP == null) { return null; }
            AbstractFloodFiller Filler = new AbstractFloodFiller(BMP);
            QueueLinearFloodFiller FloodFiller = new QueueLinearFloodFiller(Filler);
            int floodIO = FloodFiller.FloodFill(startFillPoint);
            double z = FaceBBox.Min.Z + GridZLift;
            byte[] pixelArray = FloodFiller.Bitmap.Bits;
            gridindexed = new int[FloodFiller.Bitmap.Bitmap.Height, FloodFiller.Bitmap.Bitmap.Width];
            for (int y = 0; y < FloodFiller.Bitmap.Bitmap.Height; y++)
            {
                for (int x = 0; x < FloodFiller.Bitmap.Bitmap.Width; x++)
                {
                    int idx = Filler.Bitmap.Stride * y + x * Filler.Bitmap.PixelFormatSize;
                    // Bytes are read in the order the bitmap stores them. A cell counts only when
                    // its first three bytes are 255, 0, 255, a value that neither red strokes nor
                    // untouched pixels have.
                    if (pixelArray[idx] == 255 && pixelArray[idx + 1] == 0 && pixelArray[idx + 2] == 255)
                    {
                        // Pixel (x, y) lies whole cells from the box minimum; with CellSize 0.5
                        // and Min (10, 20), pixel (3, 4) becomes (11.5, 22).
                        Vector3d point = new Vector3d(FaceBBox.Min.X + x * CellSize, FaceBBox.Min.Y + y * CellSize, z);
                        grid.Add(point);
                        gridindexed[y, x] = grid.Count() - 1;
                    }
                    else
                    {
                        gridindexed[y, x] = -1;
                    }
                }
            }
            BMP.Dispose();

            return grid;
        }

        /// <summary>
        /// Same raster-and-fill as for faces, but seeded at the room's location point and without
        /// an index array; the bitmap is also saved to the temp folder.
        /// </summary>
        private List<Vector3d> GenerateGridForRoomOutline(XYZ LocationPoint, BoundingBoxXYZ BBox, List<SharedLine> FaceOutlineLines, List<SharedLine> SectionLines, int RoomId)
        {
            List<Vector3d> grid = new List<Vector3d>();
            double XOffset = 0.0;
            double YOffset = 0.0;

            System.Drawing.Point startFillPoint;
            Bitmap BMP = CreatePixelMapRoom(LocationPoint, BBox, FaceOutlineLines, SectionLines, out startFillPoint, ref XOffset, ref YOffset);
            if (BMP == null) { return null; }
            AbstractFloodFiller Filler = new AbstractFloodFiller(BMP);
            QueueLinearFloodFiller FloodFiller = new QueueLinearFloodFiller(Filler);
            int floodIO = FloodFiller.FloodFill(startFillPoint);

            double z = BBox.Min.Z + GridZLift;
            byte[] pixelArray = FloodFiller.Bitmap.Bits;
            for (int y = 0; y < FloodFiller.Bitmap.Bitmap.Height; y++)
            {
                for (int x = 0; x < FloodFiller.Bitmap.Bitmap.Width; x++)
                {
                    int idx = Filler.Bitmap.Stride * y + x * Filler.Bitmap.PixelFormatSize;
                    if (pixelArray[idx] == 255 && pixelArray[idx + 1] == 0 && pixelArray[idx + 2] == 255)
                    {
                        Vector3d point = new Vector3d(BBox.Min.X + x * CellSize , BBox.Min.Y + y * CellSize, z);
                        grid.Add(point);
                    }
                }
            }

            // The blue seed mark is drawn only after the cells were read, so it cannot be picked
            // up as a grid cell.
            DrawBMP(BMP, startFillPoint, RoomId);
            BMP.Dispose();
            return grid;
        }

        /// <summary>
        /// Builds a room's obstacle bitmap of (countX + 1) × (countY + 1) pixels, where countX is
        /// the box width over CellSize, rounded. Outline and section lines are drawn in red, and
        /// the seed pixel comes from the room's location point. Returns null when either count
        /// rounds to zero.
        /// </summary>
        private Bitmap CreatePixelMapRoom(XYZ LocationPoint, BoundingBoxXYZ BBox, List<SharedLine> FaceOutlineLines, List<SharedLine> SectionLines, out System.Drawing.Point StartPoint, ref double XOffset, ref double YOffset)
        {
            StartPoint = new System.Drawing.Point();
            double confBBoxWidth = Math.Abs(BBox.Max.X - BBox.Min.X);
            double confBBoxHeight = Math.Abs(BBox.Max.Y - BBox.Min.Y);
            // XOffset and YOffset go into min and are added again for each point, so they cancel
            // out and a point maps by its distance from the box minimum. With Min.X −5, XOffset is
            // 5 and min.X is 0, so a line end at X −3 becomes −3 − 0 + 5 = 2, the same as −3 −
            // (−5).
            if (BBox.Min.X < 0 || BBox.Max.X < 0) XOffset = Math.Abs(Math.Min(BBox.Min.X, BBox.Max.X));
            if (BBox.Min.Y < 0 || BBox.Max.Y < 0) YOffset = Math.Abs(Math.Min(BBox.Min.Y, BBox.Max.Y));
            XYZ min = new XYZ(BBox.Min.X + XOffset, BBox.Min.Y + YOffset, BBox.Min.Z);
            XYZ max = new XYZ(BBox.Max.X + XOffset, BBox.Max.Y + YOffset, BBox.Max.Z);
            int countX = Convert.ToInt32(Math.Round(confBBoxWidth / this.CellSize, 0));
            int countY = Convert.ToInt32(Math.Round(confBBoxHeight / this.CellSize, 0));
            if (countX == 0 || countY == 0) return null;
            // The extra pixel holds points on the far edge: width 10 with CellSize 0.5 gives
            // countX 20 and pixel columns 0 to 20.
            Bitmap bmp = new Bitmap(countX + 1, countY + 1);
            Graphics graph = Graphics.FromImage(bmp);
            Pen pen = new System.Drawing.Pen(Brushes.Red);
            foreach (SharedLine line in FaceOutlineLines)
            {
                Vector3d testLineSTart = new Vector3d(line.s.x - min.X + XOffset, line.s.y - min.Y + YOffset);
                Vector3d testLineEnd = new Vector3d(line.e.x - min.X + XOffset, line.e.y - min.Y + YOffset);
                // Pixel scale is width / countX, which only approximates CellSize; width 10.3 with
                // CellSize 1 gives countX 10, so each pixel spans 1.03 in X.
                double x = Math.Round(testLineSTart.X / confBBoxWidth * countX);
                double y = Math.Round(testLineSTart.Y / confBBoxHeight * countY);
                System.Drawing.Point A = new System.Drawing.Point((int)x, (int)y);
                x = Math.Round(testLineEnd.X / confBBoxWidth * countX);
                y = Math.Round(testLineEnd.Y / confBBoxHeight * countY);
                System.Drawing.Point B = new System.Drawing.Point((int)x, (int)y);
                graph.DrawLine(pen, A, B);
            }
            foreach (SharedLine line in SectionLines)
            {
                Vector3d testLineSTart = new Vector3d(line.s.x - min.X + XOffset, line.s.y - min.Y + YOffset);
                Vector3d testLineEnd = new Vector3d(line.e.x - min.X + XOffset, line.e.y - min.Y + YOffset);
                Drawpixellines(confBBoxWidth, confBBoxHeight, countX, countY, graph, pen, testLineSTart, testLineEnd);
            }
            pen.Dispose();
            graph.Dispose();

            StartPoint = CalculateFillPoint(min, LocationPoint, XOffset, YOffset, confBBoxWidth, confBBoxHeight, countX, countY);

            return bmp;
        }

        /// <summary>
        /// Face version of the obstacle bitmap. It uses the same sizing, offsets and red strokes as
        /// CreatePixelMapRoom, but takes the seed from the face's own triangulation.
        /// </summary>
        private Bitmap CreatePixelMapNew(Autodesk.Revit.DB.Face Face, BoundingBoxXYZ FaceBBox, List<SharedLine> FaceOutlineLines, List<SharedLine> SectionLines, out System.Drawing.Point StartPoint, ref double XOffset, ref double YOffset)
        {
            StartPoint = new System.Drawing.Point();
            double confBBoxWidth = Math.Abs(FaceBBox.Max.X - FaceBBox.Min.X);
            double confBBoxHeight = Math.Abs(FaceBBox.Max.Y - FaceBBox.Min.Y);
            if (FaceBBox.Min.X < 0 || FaceBBox.Max.X < 0) XOffset = Math.Abs(Math.Min(FaceBBox.Min.X, FaceBBox.Max.X));
            if (FaceBBox.Min.Y < 0 || FaceBBox.Max.Y < 0) YOffset = Math.Abs(Math.Min(FaceBBox.Min.Y, FaceBBox.Max.Y));
            XYZ min = new XYZ(FaceBBox.Min.X + XOffset, FaceBBox.Min.Y + YOffset, FaceBBox.Min.Z);
            XYZ max = new XYZ(FaceBBox.Max.X + XOffset, FaceBBox.Max.Y + YOffset, FaceBBox.Max.Z);
            int countX = Convert.ToInt32(Math.Round(confBBoxWidth / this.CellSize, 0));
            int countY = Convert.ToInt32(Math.Round(confBBoxHeight / this.CellSize, 0));
            if (countX == 0 || countY == 0) return null;
            Bitmap bmp = new Bitmap(countX + 1, countY + 1);
            Graphics graph = Graphics.FromImage(bmp);
            Pen pen = new System.Drawing.Pen(Brushes.Red);
            foreach (SharedLine line in FaceOutlineLines)
            {
                Vector3d testLineSTart = new Vector3d(line.s.x - min.X + XOffset, line.s.y - min.Y + YOffset);
                Vector3d testLineEnd = new Vector3d(line.e.x - min.X + XOffset, line.e.y - min.Y + YOffset);
                double x = Math.Round(testLineSTart.X / confBBoxWidth * countX);
                double y = Math.Round(testLineSTart.Y / confBBoxHeight * countY);
                System.Drawing.Point A = new System.Drawing.Point((int)x, (int)y);
                x = Math.Round(testLineEnd.X / confBBoxWidth * countX);
                y = Math.Round(testLineEnd.Y / confBBoxHeight * countY);
                System.Drawing.Point B = new System.Drawing.Point((int)x, (int)y);
                graph.DrawLine(pen, A, B);
            }
            foreach (SharedLine line in SectionLines)
            {
                Vector3d testLineSTart = new Vector3d(line.s.x - min.X + XOffset, line.s.y - min.Y + YOffset);
                Vector3d testLineEnd = new Vector3d(line.e.x - min.X + XOffset, line.e.y - min.Y + YOffset);
                Drawpixellines(confBBoxWidth, confBBoxHeight, countX, countY, graph, pen, testLineSTart, testLineEnd);
            }
            pen.Dispose();
            graph.Dispose();
            // Seed search: triangles are tried largest area first, using each centroid's pixel
            // until one is not pure red. The loop runs at least once because col starts red. If
            // every centroid lands on a red stroke, the last one tried is still returned as the
            // seed.
            Autodesk.Revit.DB.Mesh mesh = Face.Triangulate();
            Func<double, double, double, double> average = (a, b, c) => (a + b + c) / 3.0;
            Color col = Color.Red;
            int index = 0;
            List<MeshTriangle> meshTriangles = new List<MeshTriangle>();
            for (int k = 0; k < mesh.NumTriangles; k++)
            {
                meshTriangles.Add(mesh.get_Triangle(k));
            }
            meshTriangles = meshTriangles.OrderByDescending(ms => Utils.AreaOfTriangle(ms.get_Vertex(0), ms.get_Vertex(1), ms.get_Vertex(2))).ToList();

            while (col.R == 255 && col.G == 0 && col.B == 0)
            {
                XYZ pt = new XYZ(average.Invoke(meshTriangles[index].get_Vertex(0).X, meshTriangles[index].get_Vertex(1).X, meshTriangles[index].get_Vertex(2).X), average.Invoke(meshTriangles[index].get_Vertex(0).Y, meshTriangles[index].get_Vertex(1).Y, meshTriangles[index].get_Vertex(2).Y), average.Invoke(meshTriangles[index].get_Vertex(0).Z, meshTriangles[index].get_Vertex(1).Z, meshTriangles[index].get_Vertex(2).Z));
                StartPoint = CalculateFillPoint(min, pt, XOffset, YOffset, confBBoxWidth, confBBoxHeight, countX, countY);
                col = bmp.GetPixel(StartPoint.X, StartPoint.Y);
                index++;

                if (index == mesh.NumTriangles) { break; }
            }
            return bmp;
        }

        /// <summary>
        /// Maps a model point to pixel coordinates by its offset from the box minimum, scaled to
        /// the pixel counts and rounded. Width 10, countX 20 and an offset of 3.3 give round(6.6) =
        /// 7. Points outside the box map to pixels outside the bitmap.
        /// </summary>
        private static System.Drawing.Point CalculateFillPoint(XYZ minPoint, XYZ pointOnFace, double xOffset, double yOffset, double boundBoxWidth, double boundBoxHeight, int countX, int countY)
        {
            Vector3d offsetedPt = new Vector3d(pointOnFace.X - minPoint.X + xOffset, pointOnFace.Y - minPoint.Y + yOffset);
            int ptPixelX = (int)Math.Round(offsetedPt.X / boundBoxWidth * countX);
            int ptPixelY = (int)Math.Round(offsetedPt.Y / boundBoxHeight * countY);
            return new System.Drawing.Point(ptPixelX, ptPixelY);
        }

        /// <summary>
        /// Draws one red stroke between two box-relative points with the same rounding as
        /// CalculateFillPoint, so strokes and seed share one pixel mapping.
        /// </summary>
        private static void Drawpixellines(double boundBoxWidth, double boundBoxHeight, int countX, int countY, Graphics graph, Pen pen, Vector3d p1, Vector3d p2)
        {
            double x = Math.Round(p1.X / boundBoxWidth * countX);
            double y = Math.Round(p1.Y / boundBoxHeight * countY);
            System.Drawing.Point A = new System.Drawing.Point((int)x, (int)y);
            x = Math.Round(p2.X / boundBoxWidth * countX);
            y = Math.Round(p2.Y / boundBoxHeight * countY);
            System.Drawing.Point B = new System.Drawing.Point((int)x, (int)y);
            graph.DrawLine(pen, A, B);
        }
    }
}
