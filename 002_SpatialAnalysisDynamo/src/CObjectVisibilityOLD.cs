/*
 * Counts, for each Revit element, how many sight rays from a set of vantage points reach it, then
 * colours the elements in the active view by that count. The GPU path triangulates every element
 * into one triangle list, writes it as an OBJ file and hands the vantage points, ray end points
 * and file path to the native CalculateObjectVisibility; each returned triangle index is then
 * traced back to an element through inclusive index ranges. The CPU path casts each ray with
 * Revit's ReferenceIntersector, but only against elements whose bounding box the ray crosses. Both
 * paths reset and fill the shared result fields and then call ColorObject, which reads those
 * fields, so it must run after them. Helpers also create coloured line subcategories, draw model
 * lines with them and delete those lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Geometry;
using RevitServices.Persistence;
using RevitServices.Transactions;
using Revit.Elements;
using DSCore;
using DSColor = DSCore.Color;
using Autodesk.Revit.DB;
using Element = Revit.Elements.Element;
using Face = Autodesk.Revit.DB.Face;
using Solid = Autodesk.Revit.DB.Solid;
using Mesh = Autodesk.Revit.DB.Mesh;
using Curve = Autodesk.Revit.DB.Curve;
using SketchPlane = Autodesk.Revit.DB.SketchPlane;
using ModelCurve = Autodesk.Revit.DB.ModelCurve;
using Math = System.Math;

namespace SpatialAnalysisDynamo
{
    [IsVisibleInDynamoLibrary(false)]
    public class CObjectVisibilityOLD
    {
        /// <summary>
        /// Faces of each element, one inner list per element in input order; refilled by each
        /// CreateObjectScene call.
        /// </summary>
        List<List<Face>> elementsFaces;
        /// <summary>
        /// Hit count per element, indexed like the input element list.
        /// </summary>
        public List<int> RayHitsPerObject;
        /// <summary>
        /// Hits of each element as a percentage of TotalRaysCount, appended by ColorObject.
        /// </summary>
        public List<double> RayHitsPerObjectPercentsge;
        /// <summary>
        /// One list per vantage point, built from the vantage-by-element hit matrix.
        /// </summary>
        public List<List<int>> RayHitsPerPoint;
        /// <summary>
        /// Hit positions in metres per element; Ids holds the matching (vantage index, ray index)
        /// pair at the same position.
        /// </summary>
        public List<List<Autodesk.DesignScript.Geometry.Point>> Points;
        public List<List<Tuple<int, int>>> Ids;
        public List<Tuple<int, int, int, int>> IdsTest;
        public List<ElementId> SegmentIds;
        public int[] SplittedSectionLinesHits;
        List<string> PropertiesNamesList = new List<string> { "Hits" };
        List<List<List<int>>> intersectedRays;
        /// <summary>
        /// Key is an inclusive range of indexes into the triangle list from CreateObjectScene, and
        /// the value is the element's index in the input list.
        /// </summary>
        Dictionary<Tuple<int, int>, int> trianglesToElementId;
        /// <summary>
        /// Filled by GenerateLineStyles in reverse order, so index 0 holds the colour at gradient
        /// parameter 1.
        /// </summary>
        public List<GraphicsStyle> LineStyles;
        /// <summary>
        /// Min and Max are the output range that ColorObject maps hit counts into before picking a
        /// colour.
        /// </summary>
        double Min = 0;
        double Max = 1;
        /// <summary>
        /// Overwritten by every Calculate method with ViewHeight divided by 0.3048, which turns
        /// metres into feet.
        /// </summary>
        double ViewHeightFt = 5.249343832020998;
        int RaysCountPerOnePoint = 0;
        int TotalRaysCount = 0;
        int ElementsCount = 0;
        public List<double> SplittedSectionLinesHitsAngles;
        public List<double> SplittedSectionLinesHitsDistances;
        /// <summary>
        /// Prefix of every style name made by GenerateLineStyles; ClearAnalysysLines deletes model
        /// lines whose style name contains it.
        /// </summary>
        public string LineStyleName = "HitsLineStyle";
        /// <summary>
        /// SizeParamIndex 9 is the zero-based position of matrixSize, so the hits and tri arrays
        /// are marshalled with matrixSize entries. The hit points arrive as one flat array of
        /// sizehpx by sizehpy entries, and the scene is read from the path argument.
        /// </summary>
        [DllImport("acceleration.dll", EntryPoint = "CalculateObjectVisibility", CallingConvention = CallingConvention.Cdecl)]
        static extern void CalculateObjectVisibility(
            GPU.SharedPoint[] vp, 
            int size, 
            GPU.SharedPoint[] hp, 
            int sizehpx,
            int sizehpy, 
            string path,
            double ViewHeight,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out GPU.SharedPoint[] hits,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] out int[] tri,
            out int matrixSize,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder log,
            string logPath);
        /// <summary>
        /// Ray end points are expected in feet and vantage points and ViewHeight in metres; results
        /// are stored in metres.
        /// </summary>
        public void CalculateSimpleVisibilityGPU(Geometry Geometry, List<Element> Elements, List<Autodesk.DesignScript.Geometry.Point> VantagePoints, Vector3d[][] HitPoints, double Min, double Max, double ViewHeight)
        {
            this.Min = Min;
            this.Max = Max;
            this.ViewHeightFt = ViewHeight / 0.3048;
            // The ray count is taken from the first vantage point only, so each vantage point must
            // have that many end points for the flat indexing below to line up.
            RaysCountPerOnePoint = HitPoints[0].Count();
            TotalRaysCount = HitPoints[0].Count() * HitPoints.Count();
            ElementsCount = Elements.Count();

            RayHitsPerObject = new List<int>();
            RayHitsPerObjectPercentsge = new List<double>();
            RayHitsPerPoint = new List<List<int>>();
            Points = new List<List<Autodesk.DesignScript.Geometry.Point>>();
            Ids = new List<List<Tuple<int, int>>>();
            IdsTest = new List<Tuple<int, int, int, int>>();
            SegmentIds = new List<ElementId>();


            // Must run before the hit loop, because it rebuilds trianglesToElementId, which is
            // used to find the element of each hit triangle.
            List<MeshTriangle> Triangles = CreateObjectScene(Elements);
            // The native call receives this same path, so the file must be written before it runs.
            WriteSceneObj(Geometry.VisibilityObjPath, Triangles);

            // Metres become feet: a vantage point at x = 3.048 m is sent as 10 ft. Values are
            // narrowed to float.
            GPU.SharedPoint[] VantagePointsPoints = VantagePoints.Select(s => new GPU.SharedPoint() { x = (float)(s.X / 0.3048), y = (float)(s.Y / 0.3048), z = (float)(s.Z / 0.3048)}).ToArray();
            // Flattened row by row: all rays of vantage point 0, then all rays of vantage point 1,
            // matching i * HitLenght + j below.
            GPU.SharedPoint[] HitPointsArray = HitPoints.SelectMany(s => s).Select(s => new GPU.SharedPoint() { x = (float)s.X, y = (float)s.Y, z = (float)s.Z}).ToArray();

            StringBuilder Log = new StringBuilder(256);
            string LogPath = "";

            int HitLenght = RaysCountPerOnePoint;

            CalculateObjectVisibility(
                VantagePointsPoints, 
                VantagePointsPoints.Count(), 
                HitPointsArray, 
                VantagePointsPoints.Count(), 
                HitLenght, 
                Geometry.VisibilityObjPath, 
                ViewHeightFt, 
                out GPU.SharedPoint[] hits, 
                out int[] tri, 
                out int matrixSize,
                Log,
                LogPath);

            int[] RayHitsPerObjectTemp = new int[Elements.Count()];
            float[] RayHitsPerObjectPercentsgeTemp = new float[Elements.Count()];
            int[] RayHitsPerPointTemp = new int[VantagePoints.Count()];
            int[,] RayHitsPerPointTempMat = new int[VantagePoints.Count(), Elements.Count()];

            // One empty list per element, so hits can be added by element index.
            for (int i = 0; i < Elements.Count(); i++)
            {
                Points.Add(new List<Autodesk.DesignScript.Geometry.Point>());
                Ids.Add(new List<Tuple<int, int>>());
            }

            for (int i = 0; i < VantagePoints.Count(); i++)
                for (int j = 0; j < HitLenght; j++)
                {
                    // With 100 rays per point, ray 5 of vantage point 2 is entry 205 of hits and
                    // tri.
                    int hitidx = i * HitLenght + j;
                    // An entry of -1 in tri is read as a ray that hit nothing.
                    if (tri[hitidx] != -1)
                    {
                        // Searches the ranges one by one for the one that holds the triangle
                        // index. With ranges (0, 11) -> 0 and (12, 30) -> 1, triangle 15 belongs
                        // to element 1. First throws InvalidOperationException if no range holds
                        // the index.
                        KeyValuePair<Tuple<int, int>, int> hitElement = trianglesToElementId.Where(el => el.Key.Item1 <= tri[hitidx] && el.Key.Item2 >= tri[hitidx]).First();
                        RayHitsPerObjectTemp[hitElement.Value]++;
                        RayHitsPerPointTempMat[i, hitElement.Value]++;
                        // The native hit position is in feet and is stored in metres.
                        Points[hitElement.Value].Add(Autodesk.DesignScript.Geometry.Point.ByCoordinates(hits[hitidx].x * 0.3048, hits[hitidx].y * 0.3048, hits[hitidx].z * 0.3048));
                        Ids[hitElement.Value].Add(new Tuple<int, int>(i, j));
                    }
                }

            // ColorObject reads RayHitsPerObject, so the list is set before the call.
            RayHitsPerObject = RayHitsPerObjectTemp.ToList();
            ColorObject(Elements);

            for (int i = 0; i < VantagePoints.Count(); i++)
            {
                // Passes row i of the vantage-by-element matrix to Utils.GetRow and stores the
                // result as vantage point i's list.
                RayHitsPerPoint.Add(Utils.GetRow(VantagePoints.Count(), Elements.Count(), RayHitsPerPointTempMat, i).ToList());
            }
        }
        public void CalculateSimpleVisibilityCPU(Geometry Geometry, List<Element> Elements, List<Autodesk.DesignScript.Geometry.Point> VantagePoints, Revit.Elements.Views.View3D View3D, Vector3d[][] HitPoints, double Min, double Max, double ViewHeight)
        {
            this.Min = Min;
            this.Max = Max;
            this.ViewHeightFt = ViewHeight / 0.3048;
            RaysCountPerOnePoint = HitPoints[0].Count();
            TotalRaysCount = HitPoints[0].Count() * HitPoints.Count();
            ElementsCount = Elements.Count();

            // Filled with zeros so counts can be increased by index in the loop below.
            RayHitsPerObject = Enumerable.Repeat(0, ElementsCount).ToList();
            RayHitsPerObjectPercentsge = new List<double>();
            RayHitsPerPoint = new List<List<int>>();
            Points = new List<List<Autodesk.DesignScript.Geometry.Point>>();
            Ids = new List<List<Tuple<int, int>>>();

            List<int> FaceOrder = new List<int>();
            List<double> FaceAreas = new List<double>();
            int[,] RayHitsPerPointTempMat = new int[VantagePoints.Count(), Elements.Count()];



            // Only the given elements are hit-tested, and only at their faces, as seen in the
            // given 3D view; references inside Revit links are also returned.
            ReferenceIntersector RefIntersector = new ReferenceIntersector(Elements.Select(s => new ElementId(s.Id)).ToList(), FindReferenceTarget.Face, View3D.InternalElement as Autodesk.Revit.DB.View3D);
            RefIntersector.FindReferencesInRevitLinks = true;

            for (int i = 0; i < Elements.Count(); i++)
            {
                Points.Add(new List<Autodesk.DesignScript.Geometry.Point>());
                Ids.Add(new List<Tuple<int, int>>());
            }


            // Loop order is element, then vantage point, then ray. A ray can be cast once for
            // every element whose box it crosses, and a hit only counts for element j when the
            // nearest face along the ray belongs to j.
            for (int j = 0; j < Elements.Count(); j++)
            {
                Element e = Elements[j];
                // The box corners are compared below with metre-valued points, so they are taken
                // as metres.
                var BB = e.BoundingBox;
                Vector3d min = new Vector3d(BB.MinPoint.X, BB.MinPoint.Y, BB.MinPoint.Z);
                Vector3d max = new Vector3d(BB.MaxPoint.X, BB.MaxPoint.Y, BB.MaxPoint.Z);
                for (int i = 0; i < VantagePoints.Count(); i++)
                {
                    Autodesk.DesignScript.Geometry.Point VantagePoint = VantagePoints[i];
                    // The eye is the vantage point raised by ViewHeight: in metres for the box
                    // test, and in feet for Revit on the next line. For a vantage point at z = 0
                    // and a ViewHeight of 1.5, that gives 1.5 m and about 4.92 ft.
                    Vector3d pStart = new Vector3d(VantagePoint.X, VantagePoint.Y, VantagePoint.Z + ViewHeight);
                    XYZ pStartPnt = new XYZ(pStart.X / 0.3048, pStart.Y / 0.3048, VantagePoint.Z / 0.3048 + ViewHeightFt);
                    
                    for (int k = 0; k < HitPoints[i].Count();k++)        
                    {
                        // The ray end comes in feet and is converted to metres so it can be tested
                        // against the box.
                        Vector3d pEndPntVec = new Vector3d(HitPoints[i][k].X * 0.3048, HitPoints[i][k].Y * 0.3048, HitPoints[i][k].Z * 0.3048);
                        // When Utils.AABBHitRay returns false, the costly Revit query is skipped.
                        bool aabbhit = Utils.AABBHitRay(pStart, pEndPntVec, pEndPntVec - pStart, min, max);
                        if (aabbhit)
                        {
                            XYZ pEndPnt = new XYZ(HitPoints[i][k].X, HitPoints[i][k].Y, HitPoints[i][k].Z);
                            // FindNearest is given a direction, not an end point, so it can report
                            // a face beyond the ray end; the distance check below drops those
                            // hits.
                            ReferenceWithContext nearest = RefIntersector.FindNearest(pStartPnt, pEndPnt - pStartPnt);
                            if (nearest != null)
                            {
                                Reference nearestReference = nearest.GetReference();
                                XYZ intersection = nearestReference.GlobalPoint;

                                // The hit counts only if the nearest face belongs to the element
                                // of the current outer loop; a nearer element blocks the ray.
                                if (nearestReference.ElementId.IntegerValue == e.Id)
                                {
                                    if (intersection != null)
                                    {
                                        // Keeps only hits closer to the eye than the ray end
                                        // point.
                                        if (pStartPnt.DistanceTo(intersection) < pStartPnt.DistanceTo(pEndPnt))
                                        {
                                            // A hit is dropped when this element already has a
                                            // point with the same X and Y, in metres as Points
                                            // holds them, rounded to 6 decimals. Z is not
                                            // compared, so two hits that differ only in height
                                            // are counted once.
                                            if (!Points[j].Exists(s => Math.Round(s.X, 6) == Math.Round(intersection.X * 0.3048, 6) && Math.Round(s.Y, 6) == Math.Round(intersection.Y * 0.3048, 6)))
                                            {
                                                RayHitsPerPointTempMat[i, j]++;
                                                RayHitsPerObject[j]++;
                                                Points[j].Add(Autodesk.DesignScript.Geometry.Point.ByCoordinates(intersection.X * 0.3048, intersection.Y * 0.3048, intersection.Z * 0.3048));
                                                Ids[j].Add(new Tuple<int, int>(i, k));
                                            }

                                        }

                                    }
                                }
                            }
                        }

                    }

                }

            }
            // Runs after every element has been counted, because the colour depends on the
            // smallest and largest counts.
            ColorObject(Elements);

            for (int i = 0; i < VantagePoints.Count(); i++)
            {
                RayHitsPerPoint.Add(Utils.GetRow(VantagePoints.Count(), Elements.Count(), RayHitsPerPointTempMat, i).ToList());
            }


        }
        /// <summary>
        /// Resets the same result fields as the other calculations, clears the angle and distance
        /// lists, and gets the active document; it counts no hits.
        /// </summary>
        public void CalculateSimpleSegmentedVisibilityCPU(Geometry Geometry, List<Element> Elements, CMap Section, List<Autodesk.DesignScript.Geometry.Point> VantagePoints, Revit.Elements.Views.View3D View3D, Vector3d[][] HitPoints, double Min, double Max, double ViewHeight, double SegmentLength = 1, double SegmentLengthTres = 0.1)
        {
            Autodesk.Revit.DB.Document doc = DocumentManager.Instance.CurrentDBDocument;
            this.Min = Min;
            this.Max = Max;
            this.ViewHeightFt = ViewHeight / 0.3048;
            RaysCountPerOnePoint = HitPoints[0].Count();
            TotalRaysCount = HitPoints[0].Count() * HitPoints.Count();
            ElementsCount = Elements.Count();

            RayHitsPerObject = Enumerable.Repeat(0, ElementsCount).ToList();
            RayHitsPerObjectPercentsge = new List<double>();
            RayHitsPerPoint = new List<List<int>>();
            Points = new List<List<Autodesk.DesignScript.Geometry.Point>>();
            Ids = new List<List<Tuple<int, int>>>();
            IdsTest = new List<Tuple<int, int, int, int>>();
            SegmentIds = new List<ElementId>();
            SplittedSectionLinesHitsAngles = new List<double>();
            SplittedSectionLinesHitsDistances = new List<double>();

            List<int> FaceOrder = new List<int>();
        }
        /// <summary>
        /// Rotates the XY part by -90 degrees and drops Z: (1, 0, 5) becomes (0, -1, 0).
        /// </summary>
        private static XYZ PerpendicularClockwise(XYZ vector2)
        {
            return new XYZ(vector2.Y, -vector2.X, 0.0);
        }
        /// <summary>
        /// Rotates the XY part by +90 degrees and drops Z: (1, 0, 5) becomes (0, 1, 0).
        /// </summary>
        private static XYZ PerpendicularCounterClockwise(XYZ vector2)
        {
            return new XYZ(-vector2.Y, vector2.X, 0.0);
        }
        /// <summary>
        /// Every style made by GenerateLineStyles is named LineStyleName plus a number, so lines
        /// drawn with any of them match the Contains test. All matches are deleted in one
        /// transaction step.
        /// </summary>
        private void ClearAnalysysLines(Autodesk.Revit.DB.Document doc)
        {
            List<ElementId> LinesToDelete = new List<ElementId>();
            ElementCategoryFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_Lines);
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            IList<Autodesk.Revit.DB.Element> AllSetElements = collector.WherePasses(filter).ToElements();
            foreach (Autodesk.Revit.DB.Element e in AllSetElements)
            {
                ModelLine modelLine = e as ModelLine;
                if (modelLine != null && modelLine.LineStyle.Name.Contains(LineStyleName))
                {
                    LinesToDelete.Add(modelLine.Id);
                }
            }
            TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
            doc.Delete(LinesToDelete);
            TransactionManager.Instance.TransactionTaskDone();
        }
        /// <summary>
        /// Makes RangesCount + 1 styles. Each existing style with the same name is deleted and made
        /// again with its new colour, because Delete is true.
        /// </summary>
        public void GenerateLineStyles(List<CLine> SplittedSectionLines, int[] SectionLinesHits, List<int> SplittedSectionLinesToLineIds, int[] SplittedSectionLinesHits, Autodesk.Revit.DB.Document doc, int RangesCount = 10)
        {
            List<DSColor> colors = new List<DSColor>();
            // colors is still empty at this point, so the parameter list comes back empty; the
            // analysis colours are added only afterwards.
            List<double> colorParameters = CreateParametersForColors(colors);
            colors.AddRange(DefaultColorRanges.Analysis);
            ColorRange1D finalColorRange = ColorRange1D.ByColorsAndParameters(colors, colorParameters);
            LineStyles = new List<GraphicsStyle>();

            // With RangesCount 10, styles are made at parameters 0, 0.1, ... 0.9. The loop adds
            // 0.1 to CurPerc each time, so the name suffixes carry any rounding error of that sum.
            double Perc = 1.0 / RangesCount;
            double CurPerc = 0;

            for (int RangeIdx = 0; RangeIdx < RangesCount; RangeIdx++)
            {
                DSColor col = ColorRange1D.GetColorAtParameter(finalColorRange, CurPerc);
                GraphicsStyle GS = CreateModelLineStyle(doc, LineStyleName + CurPerc, new Autodesk.Revit.DB.Color(col.Red, col.Green, col.Blue), true);
                LineStyles.Add(GS);
                CurPerc += Perc;
            }
            // An extra style at parameter 1 closes the gradient; its name uses CurPerc after the
            // loop, which is about 1.
            DSColor lastColor = ColorRange1D.GetColorAtParameter(finalColorRange, 1);
            LineStyles.Add(CreateModelLineStyle(doc, LineStyleName + CurPerc, new Autodesk.Revit.DB.Color(lastColor.Red, lastColor.Green, lastColor.Blue), true));
            LineStyles.Reverse();
        }
        /// <summary>
        /// CLine coordinates are passed to Revit without unit conversion. Any exception, such as
        /// Line.CreateBound refusing two points closer than Revit's short-curve tolerance, is
        /// swallowed, and the method then returns null.
        /// </summary>
        static ElementId AddModelSegmentLine(Autodesk.Revit.DB.Document doc, GraphicsStyle gs, CLine item)
        {
            XYZ start = new XYZ(item.StartPoint.X, item.StartPoint.Y, item.StartPoint.Z);
            XYZ end = new XYZ(item.EndPoint.X, item.EndPoint.Y, item.EndPoint.Z);
            TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
            ElementId eId = null;
            try
            {
                Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(start, end);
                
                SketchPlane sketchPlane = VR.NewSketchPlaneContainLine(doc, line);
                ModelCurve modelCurve = doc.Create.NewModelCurve(line as Curve, sketchPlane);
                modelCurve.LineStyle = gs;
                eId = modelCurve.Id;
            }
            catch (Exception)
            {

            }

            TransactionManager.Instance.TransactionTaskDone();
            return eId;
        }
        /// <summary>
        /// Looks through the subcategories of Lines. On a name match with Delete false, it returns
        /// the existing projection style. With Delete true, it deletes the match and goes on.
        /// Without an early return, it creates the subcategory with line weight 8 and the given
        /// colour. Exceptions during the search are swallowed.
        /// </summary>
        static GraphicsStyle CreateModelLineStyle(Autodesk.Revit.DB.Document doc, string newStyleName, Autodesk.Revit.DB.Color color, bool Delete = false)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement));
            GraphicsStyle graphicsStyle;
            Categories categories;
            Autodesk.Revit.DB.Category category;

            try
            {
                Categories allCategories = doc.Settings.Categories;
                Autodesk.Revit.DB.Category lineCategory = allCategories.get_Item(BuiltInCategory.OST_Lines);

                CategoryNameMap categoryNameMap = lineCategory.SubCategories;

                foreach (Autodesk.Revit.DB.Category SubCat in categoryNameMap)
                {
                    if (SubCat.Name == newStyleName && Delete == false)
                    {
                        return SubCat.GetGraphicsStyle(GraphicsStyleType.Projection);
                    }
                    else if (SubCat.Name == newStyleName && Delete == true)
                    {
                        TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
                        doc.Delete(SubCat.Id);
                        TransactionManager.Instance.TransactionTaskDone();

                    }
                }
            }
            catch (Exception)
            {
                

            }



            graphicsStyle = null;
            categories = doc.Settings.Categories;
            category = categories.get_Item((BuiltInCategory.OST_Lines));

            TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
            Autodesk.Revit.DB.Category newLineSubcategory = categories.NewSubcategory(category, newStyleName);
            doc.Regenerate();

            newLineSubcategory.SetLineWeight(8, GraphicsStyleType.Projection);
            newLineSubcategory.LineColor = color;

            graphicsStyle = newLineSubcategory.GetGraphicsStyle(GraphicsStyleType.Projection);
            TransactionManager.Instance.TransactionTaskDone();

            return graphicsStyle;
        }
        /// <summary>
        /// Each element's count is mapped from the range between the smallest and largest counts
        /// into Min..Max, and the colour is read at 1 minus that value. With counts 2, 5 and 8 and
        /// Min 0, Max 1, the element with 5 hits gets parameter 0.5 and the one with 8 gets 0.
        /// </summary>
        public void ColorObject(List<Element> Elements)
        {

            List<DSColor> colors = new List<DSColor>();
            List<double> colorParameters = CreateParametersForColors(colors);
            colors.AddRange(DefaultColorRanges.Analysis);
            ColorRange1D finalColorRange = ColorRange1D.ByColorsAndParameters(colors, colorParameters);

            TransactionManager.Instance.EnsureInTransaction(DocumentManager.Instance.CurrentDBDocument);
            Autodesk.Revit.DB.View activeView = DocumentManager.Instance.CurrentUIDocument.ActiveView;
            // One settings object is reused for every element; each pass sets all five fields
            // before applying it, so no colour carries over.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();

            // Get fill pattern
            FilteredElementCollector fillPatternCollector = new FilteredElementCollector(DocumentManager.Instance.CurrentDBDocument);
            fillPatternCollector.OfClass(typeof(FillPatternElement));

            // First throws if the document has no solid fill pattern.
            FillPatternElement solidFill = fillPatternCollector.Cast<FillPatternElement>().First(x => x.GetFillPattern().IsSolidFill);

            // With 400 rays in total, each hit is worth 0.25 percent, so 10 hits give 2.5. If
            // TotalRaysCount is zero, the double division gives infinity.
            double CountPercentige = (100 / Convert.ToDouble(TotalRaysCount));

            for (int i = 0; i < ElementsCount; i++)
            {
                // RayHitsPerObject and Elements must each have at least ElementsCount entries.
                // Percentages are appended, so the list must have been reset by a Calculate method
                // first.
                int RayHits = RayHitsPerObject[i];
                RayHitsPerObjectPercentsge.Add(RayHits * CountPercentige);

                double mappedHits = Map(Convert.ToDouble(RayHits), Convert.ToDouble(RayHitsPerObject.Min()), Convert.ToDouble(RayHitsPerObject.Max()), Convert.ToDouble(Min), Convert.ToDouble(Max));

                DSColor col = ColorRange1D.GetColorAtParameter(finalColorRange, 1-mappedHits);

                Autodesk.Revit.DB.Color colorTransparent = new Autodesk.Revit.DB.Color(col.Red, col.Green, col.Blue);

                ogs.SetSurfaceForegroundPatternColor(colorTransparent);
                ogs.SetSurfaceForegroundPatternId(solidFill.Id);
                ogs.SetProjectionLineColor(colorTransparent);
                ogs.SetCutForegroundPatternColor(colorTransparent);
                ogs.SetCutForegroundPatternId(solidFill.Id);

                activeView.SetElementOverrides(new ElementId(Elements[i].Id), ogs);
            }


            TransactionManager.Instance.TransactionTaskDone();


        }
        /// <summary>
        /// Map will rescale the number to a different range
        /// </summary>
        public double Map(double x, double inMin, double inMax, double outMin, double outMax)
        {
            // With equal input bounds, the scale factor would divide by zero, so outMin is
            // returned. Otherwise x = 5 with input 2..8 and output 0..1 gives 0.5. Values outside
            // the input range map outside the output range.
            if (inMax == inMin) return outMin;
            return (x - inMin) * (outMax - outMin) / (inMax - inMin) + outMin;
        }
        /// <summary>
        /// Spaces parameters evenly from 0 to 1: four colours give 0, 1/3, 2/3 and 1. An empty list
        /// gives no parameters, and a single colour gives NaN, because delta is 1/0 and 0 times
        /// infinity is NaN.
        /// </summary>
        private static List<double> CreateParametersForColors(List<DSColor> colors)
        {
            List<double> pars = new List<double>();
            double delta = 1.00 / (colors.Count() - 1);
            for (int i = 0; i < colors.Count(); i++)
            {
                pars.Add(i * delta);
            }
            return pars;
        }
        /// <summary>
        /// Reads coarse geometry of each element. It takes Solid objects at the top level and Solid
        /// objects directly inside each geometry instance, in model position. Deeper instances and
        /// other geometry are skipped. Triangles are appended in element order, so each element's
        /// triangles occupy one contiguous index range.
        /// </summary>
        public List<MeshTriangle> CreateObjectScene(List<Element> Elements)
        {
            List<MeshTriangle> Triangles = new List<MeshTriangle>();
            trianglesToElementId = new Dictionary<Tuple<int, int>, int>();
            elementsFaces = new List<List<Face>>();
            Autodesk.Revit.DB.Options opt = new Autodesk.Revit.DB.Options();
            opt.DetailLevel = ViewDetailLevel.Coarse;
            opt.ComputeReferences = true;
            for (int i = 0; i < Elements.Count(); i++)
            {
                List<Face> Faces = new List<Face>();
                Element element = Elements[i];
                Autodesk.Revit.DB.Element internalElement = element.InternalElement;
                GeometryElement geo = internalElement.get_Geometry(opt);
                geo = geo.GetTransformed(Transform.Identity);
                List<FaceArray> faceArrays = geo.Where(s => s is Solid).Select(s => s as Solid).Select(s => s.Faces).ToList();
                IEnumerable<GeometryElement> instanceGeometries = geo.Where(s => s is GeometryInstance).Select(s => s as GeometryInstance).Select(s => s.GetInstanceGeometry());
                faceArrays.AddRange(instanceGeometries.SelectMany(s => s).Select(s => s as Solid).Where(s => s != null).Select(s => s.Faces).ToList());
                int prevCount = Triangles.Count();
                foreach (FaceArray fa in faceArrays)
                {

                    for (int j = 0; j < fa.Size; j++)
                    {
                        Face face = fa.get_Item(j);
                        Faces.Add(face);
                        Mesh mesh = face.Triangulate();
                        for (int k = 0; k < mesh.NumTriangles; k++)
                        {
                            Triangles.Add(mesh.get_Triangle(k));
                        }
                    }
                }


                var newCount = Triangles.Count() - 1;
                // The range is inclusive at both ends. If the first element has 12 triangles, it
                // maps to (0, 11) and the next element starts at 12. An element with no triangles
                // gets no range (two in a row would both give (n, n-1)), so it never receives hits.
                if (newCount >= prevCount)
                    trianglesToElementId.Add(Tuple.Create(prevCount, newCount), i);
                elementsFaces.Add(Faces);
            }
            return Triangles;

        }
        /// <summary>
        /// Each triangle writes its own three vertices, so none are shared. Face lines use 1-based
        /// indexes: triangle 0 becomes f 1 2 3 and triangle 1 becomes f 4 5 6. Face k in the file
        /// is therefore triangle k of the list, the same index that trianglesToElementId ranges
        /// use.
        /// </summary>
        public void WriteSceneObj(string Path, List<MeshTriangle> Triangles)
        {
            List<string> objLines = new List<string>();

            List<string> vertexLines = new List<string>();
            List<string> faceLines = new List<string>();
            for (int i = 0; i < Triangles.Count(); i++)
            {
                // string.Format uses the current culture, so commas are replaced to keep decimal
                // points valid in the OBJ file under cultures that write decimal commas.
                vertexLines.Add(string.Format("v {0} {1} {2}", (float)Triangles[i].get_Vertex(0).X, (float)Triangles[i].get_Vertex(0).Y, (float)Triangles[i].get_Vertex(0).Z).Replace(",", "."));
                vertexLines.Add(string.Format("v {0} {1} {2}", (float)Triangles[i].get_Vertex(1).X, (float)Triangles[i].get_Vertex(1).Y, (float)Triangles[i].get_Vertex(1).Z).Replace(",", "."));
                vertexLines.Add(string.Format("v {0} {1} {2}", (float)Triangles[i].get_Vertex(2).X, (float)Triangles[i].get_Vertex(2).Y, (float)Triangles[i].get_Vertex(2).Z).Replace(",", "."));
                faceLines.Add(string.Format("f {0} {1} {2}", i * 3 + 1, i * 3 + 2, i * 3 + 3));
            }
            objLines.AddRange(vertexLines);
            objLines.AddRange(faceLines);
            System.IO.File.WriteAllLines(Path, objLines);
        }
    }
}
