/*
 * Computes 2D and 3D isovists from vantage points and turns the results into Dynamo geometry or
 * Revit annotations. Isovist2D and Isovist3D time a call to the CPU or GPU backend and return the
 * resulting RIsovist with its per-point properties. GetRays, GetHitPoints and GetSurface then
 * regroup that RIsovist's rays by vantage point. Other helpers write into the Revit document:
 * filled regions, analysis-visualization primitives and text notes. Two static dictionaries keep
 * the ids of created filled regions and text notes between calls, so later runs can find, delete
 * or move what earlier runs made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Every member is static, and the constructor is internal, so the class cannot be instantiated
    /// outside its assembly.
    /// </summary>
    public class Isovist
    {
        /// <summary>
        /// Maps an element's integer Id to the ElementId of the text note made for it.
        /// CreateTextNote reuses and moves that note on later calls instead of adding another.
        /// Being static, the map survives between node runs.
        /// </summary>
        private static Dictionary<int, ElementId> ObjectTags = new Dictionary<int, ElementId>();
        /// <summary>
        /// Null until the first GetFilledRegion call. Keys are created filled-region ids; values
        /// are the caller's GUID followed by the vantage point index. A later call deletes every
        /// entry whose value contains its GUID.
        /// </summary>
        public static Dictionary<ElementId, string> filledRegionIds = null;


        internal Isovist() { }

        /// <summary>
        /// The dictionary keys match the MultiReturn names. The section height comes from
        /// Section.SectionHeightFt, and Time is reported in seconds.
        /// </summary>
        [MultiReturn("Isovist", "Properties", "PropertiesNames", "Time")]
        public static Dictionary<string, object> Isovist2D(Geometry Geometry, CMap Section, List<Autodesk.DesignScript.Geometry.Point> VantagePoints, [DefaultArgument("20.0")] double ViewRange, [DefaultArgument("Vector.ByCoordinates(0, 1, 0)")] List<Autodesk.DesignScript.Geometry.Vector> ViewDirections, double ViewAngle = 360, double Precision = 10, bool GPU = false)
        {
            // Timing covers default-direction creation and the backend call. The watch stops
            // before the temporary vectors are disposed.
            var watch = System.Diagnostics.Stopwatch.StartNew();

            // if view direction is not provided, default views will be generated
            bool defaultIsTemp = false;
            // Any count other than one direction per vantage point is discarded, not only an empty
            // list. For example, three points with one direction give three +Y entries.
            // Enumerable.Repeat fills the list with the same Vector instance.
            if (ViewDirections.Count != VantagePoints.Count)
            { ViewDirections = System.Linq.Enumerable.Repeat(Vector.ByCoordinates(0,1,0), VantagePoints.Count).ToList();
                // Marks the directions as created here, so only these are disposed after the
                // calculation; caller-supplied vectors are left alone.
                defaultIsTemp = true;
            }


            RIsovist Isovist = null;

            // Both backends take the same arguments and return an RIsovist.
            if (GPU)
            { Isovist = CIsovist2D.CalculateIsovist2DGPU(Geometry, Section, VantagePoints, Section.SectionHeightFt, ViewRange, ViewDirections, ViewAngle, Precision); }
            else
            { Isovist = CIsovist2D.CalculateIsovist2DCPU(Geometry, Section, VantagePoints, Section.SectionHeightFt, ViewRange, ViewDirections, ViewAngle, Precision); }

            watch.Stop();
            var elapsedMs = watch.ElapsedMilliseconds;
            if(defaultIsTemp)
            {
                foreach (Vector vd in ViewDirections) { vd.Dispose(); }
            }

            // Time is milliseconds divided by 1000.0, so 1534 ms is reported as 1.534.
            return new Dictionary<string, object>
            {
                { "Isovist",Isovist },
                { "Properties",Isovist.PropertiesPerVantagePoints },
                { "PropertiesNames",CIsovist2D.PropertiesNames},
                {"Time",elapsedMs/1000.0 }
            };
        }


        /// <summary>
        /// Builds one list per vantage point, then sends every ray to its list through
        /// RaysToVantagePoints. Each line runs from its vantage point to the ray end, and both ends
        /// are scaled by Utils.FtToM. Lines keep the order of RaysFt. A vantage point with no rays
        /// yields an empty list.
        /// </summary>
        public static List<List<Autodesk.DesignScript.Geometry.Line>> GetRays(RIsovist Isovist)
        {
            // The array is sized by vantage count so the index from RaysToVantagePoints addresses
            // it directly. Each slot is filled first so Add never meets null.
            List<Autodesk.DesignScript.Geometry.Line>[] RaysByVantagePoint = new List<Autodesk.DesignScript.Geometry.Line>[Isovist.VantagePointsFt.Count()];
            for (int v = 0; v < Isovist.VantagePointsFt.Count(); v++)
            { RaysByVantagePoint[v] = new List<Autodesk.DesignScript.Geometry.Line>(); }


            for (int r = 0; r < Isovist.RaysFt.Count(); r++)
            {
                // This value must lie in [0, vantage count); otherwise the array access throws.
                int v = Isovist.RaysToVantagePoints[r];
                Autodesk.DesignScript.Geometry.Point p1 = Autodesk.DesignScript.Geometry.Point.ByCoordinates(Isovist.VantagePointsFt[v].X * Utils.FtToM, Isovist.VantagePointsFt[v].Y * Utils.FtToM, Isovist.VantagePointsFt[v].Z * Utils.FtToM);
                Autodesk.DesignScript.Geometry.Point p2 = Autodesk.DesignScript.Geometry.Point.ByCoordinates(Isovist.RaysFt[r].X * Utils.FtToM, Isovist.RaysFt[r].Y * Utils.FtToM, Isovist.RaysFt[r].Z * Utils.FtToM);
                RaysByVantagePoint[v].Add(Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(p1, p2));
                // The endpoints are disposed once the line exists. The line itself is returned and
                // belongs to the caller.
                p1.Dispose();
                p2.Dispose();
            }
            return RaysByVantagePoint.ToList();
        }


        /// <summary>
        /// Uses the same grouping as GetRays, but returns only each ray's end point, scaled by
        /// Utils.FtToM. These points are not disposed here.
        /// </summary>
        public static List<List<Autodesk.DesignScript.Geometry.Point>> GetHitPoints(RIsovist Isovist)
        {
            List<Autodesk.DesignScript.Geometry.Point>[] HitsByVantagePoint = new List<Autodesk.DesignScript.Geometry.Point>[Isovist.VantagePointsFt.Count()];
            for (int v = 0; v < Isovist.VantagePointsFt.Count(); v++) { HitsByVantagePoint[v] = new List<Autodesk.DesignScript.Geometry.Point>(); }
            for (int r = 0; r < Isovist.RaysFt.Count(); r++)
            {
                int v = Isovist.RaysToVantagePoints[r];
                HitsByVantagePoint[v].Add(Autodesk.DesignScript.Geometry.Point.ByCoordinates(Isovist.RaysFt[r].X * Utils.FtToM, Isovist.RaysFt[r].Y * Utils.FtToM, Isovist.RaysFt[r].Z * Utils.FtToM));
            }
            return HitsByVantagePoint.ToList();
        }


        /// <summary>
        /// Runs in three transaction steps. It first deletes regions left by an earlier call with
        /// the same GUID. It then ensures the region type "IsovistRegionSolid" exists. Finally it
        /// draws one filled region per vantage point in the active view, outlining that point's hit
        /// points. Returns 1 once all regions are created.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        private static int GetFilledRegion(List<Autodesk.DesignScript.Geometry.Point> VantagePoints, string GUID, Vector3d[][] HitPoints, double? ViewAngle = 360.0, string FilledRegionTypeNameTemplate = "Solid Black")
        {
            Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
            // A null angle counts as a full circle, so the outline gets no centre vertex.
            if (ViewAngle == null) ViewAngle = 360;
            string TypeName = "IsovistRegionSolid";
            Revit.Elements.FilledRegionType RegionType = null;

            List<ElementId> idsToRemove = new List<ElementId>();
            RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(doc);
            if (filledRegionIds != null)
            {
                try
                {
                    // Matching uses Contains, so GUID "ab" matches stored values "ab0" and "ab1"
                    // alike. An id whose element is already gone from the document is only dropped
                    // from the dictionary. An exception ends the scan silently, but ids collected
                    // before it are still removed.
                    foreach (KeyValuePair<ElementId, string> kv in filledRegionIds)
                    {
                        if (kv.Value.Contains(GUID))
                        {
                            if (doc.GetElement(kv.Key) != null) doc.Delete(kv.Key);
                            idsToRemove.Add(kv.Key);
                        }
                    }
                }
                catch (Exception e) { }
            } else { filledRegionIds = new Dictionary<ElementId, string>(); }
            RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();

            // Removal happens after the enumeration because changing a Dictionary while
            // enumerating it throws InvalidOperationException.
            foreach (ElementId id in idsToRemove) { filledRegionIds.Remove(id); }

            RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(doc);
            // A failed lookup is caught so RegionType stays null, and the type is then created
            // below.
            try
            { RegionType = Revit.Elements.FilledRegionType.ByName(TypeName); } catch (Exception e) { }
            if (RegionType == null)
            {
                // The new type starts as a copy of the template, "Solid Black" by default. It is
                // then fetched again by name, so the code below uses the wrapper's
                // InternalElement. Its colour is set to RGB(126, 216, 208) and masking is turned
                // off.
                Revit.Elements.FilledRegionType template = Revit.Elements.FilledRegionType.ByName(FilledRegionTypeNameTemplate);

                ElementType elementType = template.InternalElement as ElementType;
                Autodesk.Revit.DB.ElementType dup = elementType.Duplicate(TypeName);

                RegionType = Revit.Elements.FilledRegionType.ByName(TypeName);
                Autodesk.Revit.DB.FilledRegionType dbRegionType = RegionType.InternalElement as Autodesk.Revit.DB.FilledRegionType;
                dbRegionType.ForegroundPatternColor = new Autodesk.Revit.DB.Color(126, 216, 208);
                dbRegionType.IsMasking = false;
            }
            RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();

            // Each vantage point gets its own transaction, so each region is committed separately.
            // Hit points go into XYZ unscaled, while the vantage point is divided by Utils.FtToM.
            // HitPoints must therefore already be in the units the vantage point is converted to.
            for (int p = 0; p < HitPoints.Count(); p++)
            {
                RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(doc);
                List<Autodesk.Revit.DB.XYZ> xyzs = new List<Autodesk.Revit.DB.XYZ>();
                List<Autodesk.Revit.DB.Curve> revitLines = new List<Autodesk.Revit.DB.Curve>();
                for (int v = 0; v < HitPoints[p].Count(); v++)
                {
                    var xyz = new Autodesk.Revit.DB.XYZ(HitPoints[p][v].X, HitPoints[p][v].Y, HitPoints[p][v].Z);
                    xyzs.Add(xyz);
                }
                // For a partial view angle, the vantage point is appended at the first hit's
                // height, and the segment from it to the first hit is added first. With hits h0–h4
                // and centre c, the loop is c→h0, then h0→h1 … h3→h4 and h4→c from the loop below.
                // At 360 no closing segment is added, so the loop closes only if the last hit
                // coincides with the first.
                if (ViewAngle != 360.0)
                {
                    var center = new Autodesk.Revit.DB.XYZ(VantagePoints[p].X / Utils.FtToM, VantagePoints[p].Y / Utils.FtToM, HitPoints[p][0].Z);
                    xyzs.Add(center);
                    revitLines.Add(Autodesk.Revit.DB.Line.CreateBound(xyzs.Last(), xyzs.First()));
                }
                for (int v = 0; v < xyzs.Count() - 1; v++)
                {
                    Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(xyzs[v], xyzs[v + 1]);
                    revitLines.Add(line);
                }

                Autodesk.Revit.DB.CurveLoop curveLoop = Autodesk.Revit.DB.CurveLoop.Create(revitLines);

                Autodesk.Revit.DB.FilledRegion reg = Autodesk.Revit.DB.FilledRegion.Create(
                  doc,
                  RegionType.InternalElement.Id,
                  Revit.Application.Document.Current.ActiveView.InternalElement.Id,
                  new List<Autodesk.Revit.DB.CurveLoop>() { curveLoop });
                // The key is the GUID plus index; GUID "ab" and p = 2 give "ab2". The next call
                // with "ab" finds it through Contains.
                filledRegionIds[reg.Id] = string.Format("{0}{1}", GUID, p);

                RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();
            }
            return 1;
        }

        /// <summary>
        /// Groups hit points per vantage point as GetHitPoints does, then closes each outline and
        /// builds a Surface from its perimeter. Below 360°, the vantage point is appended as the
        /// wedge apex. At 360°, the last hit point is removed instead; with no hits for that point,
        /// RemoveAt(-1) throws ArgumentOutOfRangeException. The perimeter points are disposed
        /// afterwards, and only the surfaces are returned.
        /// </summary>
        public static List<Autodesk.DesignScript.Geometry.Surface> GetSurface(RIsovist Isovist)
        {
            Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
            List<Autodesk.DesignScript.Geometry.Surface> res = new List<Autodesk.DesignScript.Geometry.Surface>();
            List<Autodesk.DesignScript.Geometry.Point>[] HitsByVantagePoint = new List<Autodesk.DesignScript.Geometry.Point>[Isovist.VantagePointsFt.Count()];
            for (int v = 0; v < Isovist.VantagePointsFt.Count(); v++) { HitsByVantagePoint[v] = new List<Autodesk.DesignScript.Geometry.Point>(); }
            for (int r = 0; r < Isovist.RaysFt.Count(); r++)
            {
                int v = Isovist.RaysToVantagePoints[r];
                HitsByVantagePoint[v].Add(Autodesk.DesignScript.Geometry.Point.ByCoordinates(Isovist.RaysFt[r].X * Utils.FtToM, Isovist.RaysFt[r].Y * Utils.FtToM, Isovist.RaysFt[r].Z * Utils.FtToM));
            }
            for (int v = 0; v < Isovist.VantagePointsFt.Count(); v++)
            {
                RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(doc);
                // ViewAngleGrad is compared exactly to 360.
                if (Isovist.ViewAngleGrad != 360) { HitsByVantagePoint[v].Add(Autodesk.DesignScript.Geometry.Point.ByCoordinates(Isovist.VantagePointsFt[v].X * Utils.FtToM, Isovist.VantagePointsFt[v].Y * Utils.FtToM, Isovist.VantagePointsFt[v].Z * Utils.FtToM)); }
                else {HitsByVantagePoint[v].RemoveAt(HitsByVantagePoint[v].Count - 1); }
                res.Add(Autodesk.DesignScript.Geometry.Surface.ByPerimeterPoints(HitsByVantagePoint[v]));
                // Disposing and clearing the points leaves only the surface alive; the surface
                // belongs to the caller.
                foreach (Autodesk.DesignScript.Geometry.Point p in HitsByVantagePoint[v]) { p.Dispose(); }
                HitsByVantagePoint[v].Clear();
                RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();
            }
            return res;
        }



        /// <summary>
        /// Paints one flat value per face in the active view using Revit's analysis visualization
        /// framework. It gets or creates the view's SpatialFieldManager with the single measurement
        /// "Hits" and ensures the style through Utils.CreateStyle. It then reuses or registers a
        /// result schema and adds one primitive per eligible face.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        private static void VisualizeFacedHitsOn3DView(Geometry Geometry, List<int> HitValues,string StyleName)
        {
            List<string> PropertiesNamesList = new List<string> { "Hits" };
            Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
            int resultIdx = -1;
            Autodesk.Revit.DB.View activeView = doc.ActiveView;

            // The check reads the view's name text, not its view type; any name containing "3D"
            // passes.
            if (!activeView.Name.Contains("3D")) { throw new Exception("3D View expected to be active"); }
            SpatialFieldManager sfm = SpatialFieldManager.GetSpatialFieldManager(activeView);
            if (sfm == null)
            {
                sfm = SpatialFieldManager.CreateSpatialFieldManager(activeView,
                  PropertiesNamesList.Count());
            }
            
            sfm.SetMeasurementNames(PropertiesNamesList);

            Utils.CreateStyle(doc, StyleName,true);

            // The same value is written at these four UV points, so each face shows a single
            // uniform colour.
            IList<Autodesk.Revit.DB.UV> uvPts = new List<Autodesk.Revit.DB.UV>
            { new Autodesk.Revit.DB.UV(0, 0),
            new Autodesk.Revit.DB.UV(0, 1),
            new Autodesk.Revit.DB.UV(1, 0),
            new Autodesk.Revit.DB.UV(1, 1)};



            IList<ValueAtPoint> valList = new List<Autodesk.Revit.DB.Analysis.ValueAtPoint>();

            IList<int> result = sfm.GetRegisteredResults();
            // The first registered result is reused. A new schema, using StyleName for both name
            // and description, is registered only when none exists.
            if (result.Count() == 0)
            {
                AnalysisResultSchema resultSchema = new AnalysisResultSchema(StyleName, StyleName);

                resultIdx = sfm.RegisterResult(resultSchema);
            }
            else
            {
                resultIdx = result.First();
            }
            FieldDomainPointsByUV fieldPoints;
            FieldValues fieldValues;


            Dictionary<int, Tuple<int, List<int>>> AVF2Faces = new Dictionary<int, Tuple<int, List<int>>>();

            // HitValues is indexed in parallel with Geometry.Faces. Faces of stairs or floors are
            // skipped, as are faces whose element is hidden in the view.
            for (int f = 0; f < HitValues.Count; f++)
            {
                int face = f;
                if ((int)Geometry.FacesToCategory[face] == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Stairs) { continue; }
                if ((int)Geometry.FacesToCategory[face] == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Floors) { continue; }
                if (doc.GetElement(Geometry.FaceToElements[face]).IsHidden(activeView)) { continue; }
                Autodesk.Revit.DB.Face revitFace = Geometry.Faces[face];
                // The normal is taken at UV (0,0), normalised, and divided by Utils.FtToM. The
                // primitive is therefore lifted off the face along that normal rather than drawn
                // on it.
                Autodesk.Revit.DB.XYZ normal = revitFace.ComputeNormal(new Autodesk.Revit.DB.UV());
                normal = normal.Normalize();
                normal = normal / Utils.FtToM;
                Autodesk.Revit.DB.Transform off = Autodesk.Revit.DB.Transform.CreateTranslation(normal);
                int id = sfm.AddSpatialFieldPrimitive(revitFace, off);
                valList = Enumerable.Repeat(new ValueAtPoint(new Double[] { HitValues[f]}), 4).ToList();
                fieldPoints = new Autodesk.Revit.DB.Analysis.FieldDomainPointsByUV(uvPts);
                fieldValues = new Autodesk.Revit.DB.Analysis.FieldValues(valList);

                sfm.UpdateSpatialFieldPrimitive(id, fieldPoints, fieldValues, resultIdx);

            }

        }



        /// <summary>
        /// Paints each grid point's property vector onto the face it lies on. An existing
        /// SpatialFieldManager on the active view is deleted in its own Transaction and recreated,
        /// so earlier results vanish and the measurement count matches PropertiesNamesList. A first
        /// pass groups grid indices by face. A second pass projects them to UV and sends them in
        /// batches.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static void VisualizeFacedResultsOnCurrentView(Geometry Geometry, CMap Section, double[][] Properties, List<string> PropertiesNamesList, string StyleName)
        {
            Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
            int resultIdx = -1;
            Autodesk.Revit.DB.View activeView = doc.ActiveView;
            
            SpatialFieldManager sfm = SpatialFieldManager.GetSpatialFieldManager(activeView);
            if (sfm == null)
            {
                sfm = SpatialFieldManager.CreateSpatialFieldManager(activeView,
                  PropertiesNamesList.Count());
            }
            else
            {
                using (Transaction transaction = new Transaction(doc))
                {
                    transaction.Start("DELETE AVF Display Style");
                    doc.Delete(sfm.Id);
                    transaction.Commit();
                }
                sfm = SpatialFieldManager.CreateSpatialFieldManager(activeView,
                  PropertiesNamesList.Count());
            }

            sfm.SetMeasurementNames(PropertiesNamesList);

            Utils.CreateStyle(doc, StyleName, true);

            // These two lists are shared across faces and batches, which is why they are cleared
            // after every update below.
            IList<Autodesk.Revit.DB.UV> uvPts = new List<Autodesk.Revit.DB.UV>();


            IList<ValueAtPoint> valList = new List<Autodesk.Revit.DB.Analysis.ValueAtPoint>();

            IList<int> result = sfm.GetRegisteredResults();
            if (result.Count() == 0)
            {
                AnalysisResultSchema resultSchema = new AnalysisResultSchema(StyleName, StyleName);
                resultIdx = sfm.RegisterResult(resultSchema);
            }
            else
            {
                resultIdx = result.First();
            }
            FieldDomainPointsByUV fieldPoints;
            FieldValues fieldValues;



           
            int count = 1;
            Dictionary<int, Tuple<int, List<int>>> AVF2Faces = new Dictionary<int, Tuple<int, List<int>>>();
            // A grid index i leads to its face through From1DTo2DGridList, then
            // GlobalFaceForEachLocalGrid. Points on stairs or topography are skipped, as are
            // points whose property row is null.
            for (int i = 0; i < Section.Global1DGrid.Count; i++)
            {
                int face = Section.GlobalFaceForEachLocalGrid[Section.From1DTo2DGridList[i]];
                if ((int)Geometry.FacesToCategory[face] == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Stairs) { continue; }
                if ((int)Geometry.FacesToCategory[face] == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Topography) { continue; }
                // This scaled copy is used only for the level filter below; the second pass reads
                // Global1DGrid unscaled.
                Vector3d p = Section.Global1DGrid[i] * Utils.FtToM;
                double[] vals = Properties[i];
                if(vals == null) { continue; }
                if(!activeView.Name.Contains("3D") && activeView.GenLevel != null)
                {
                    double lvl = activeView.GenLevel.Elevation;
                    // In views not named "3D" that have a level, only points within 100 m of the
                    // view's level elevation are kept. Every comparison is made in feet.
                    if(!(lvl + 100 / Utils.FtToM > p.Z/ Utils.FtToM && p.Z / Utils.FtToM > lvl - 100 / Utils.FtToM)) { continue; }
                }

                // A primitive is added only the first time a face is met, lifted 0.005 /
                // Utils.FtToM along +Z. AVF2Faces keeps the primitive id and the grid indices that
                // belong to that face.
                if (!AVF2Faces.ContainsKey(face))
                {
                    Autodesk.Revit.DB.Face revitFace = Geometry.Faces[face];
                    Autodesk.Revit.DB.Transform off = Autodesk.Revit.DB.Transform.CreateTranslation(new Autodesk.Revit.DB.XYZ(0, 0, 0.005 / Utils.FtToM));
                    int id = sfm.AddSpatialFieldPrimitive(revitFace, off);
                    AVF2Faces[face] = new Tuple<int, List<int>>(id, new List<int>());
                }
                AVF2Faces[face].Item2.Add(i);
            }

            foreach (KeyValuePair<int, Tuple<int, List<int>>> kvp in AVF2Faces)
            {
                // The counter restarts for each face. The value lists are cleared at each flush
                // and after the final update of each face, so no face gets another's points.
                count = 1;
                int avfidx = kvp.Value.Item1;
                // Points that do not project onto the face are skipped before count++, so count
                // only tracks accepted points. With 2500 accepted points, updates are sent at 1000
                // and 2000, and the final update after the loop sends the remaining 500. With
                // exactly 1000, that final update gets empty lists.
                for(int v = 0;v < kvp.Value.Item2.Count();v++)
                {
                    Vector3d p = Section.Global1DGrid[kvp.Value.Item2[v]];
                    double[] vals = Properties[kvp.Value.Item2[v]];
                    Autodesk.Revit.DB.XYZ pt = new Autodesk.Revit.DB.XYZ(p.X, p.Y, p.Z);
                    Autodesk.Revit.DB.Face revitFace = Geometry.Faces[kvp.Key];
                    Autodesk.Revit.DB.IntersectionResult res = revitFace.Project(pt);
                    if (res == null) { continue; }
                    valList.Add(new ValueAtPoint(vals));
                    uvPts.Add(res.UVPoint);
                    if (count % 1000 == 0)
                    {
                        fieldPoints = new Autodesk.Revit.DB.Analysis.FieldDomainPointsByUV(uvPts);
                        fieldValues = new Autodesk.Revit.DB.Analysis.FieldValues(valList);
                        sfm.UpdateSpatialFieldPrimitive(avfidx, fieldPoints, fieldValues, resultIdx);

                        valList.Clear();
                        uvPts.Clear();
                    }
                    count++;
                }
                fieldPoints = new Autodesk.Revit.DB.Analysis.FieldDomainPointsByUV(uvPts);
                fieldValues = new Autodesk.Revit.DB.Analysis.FieldValues(valList);
                sfm.UpdateSpatialFieldPrimitive(avfidx, fieldPoints, fieldValues, resultIdx);
                valList.Clear();
                uvPts.Clear();
            }

        }


        /// <summary>
        /// Returns a new +Y vector, the same direction the Isovist nodes use when directions are
        /// missing.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        private static object GetDefaultVector()
        {
            return Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 1, 0);
        }

        /// <summary>
        /// Follows the same pattern as Isovist2D, but with separate horizontal and vertical angles
        /// and precisions, a tilt, and an eye height (ViewHeight, default 1.6). The GPU call takes
        /// an extra empty string argument. The Properties and HitPoints out values are received,
        /// but the returned dictionary reads Isovist.PropertiesPerVantagePoints.
        /// </summary>
        [MultiReturn("Isovist", "Properties", "PropertiesNames", "Time")]
        public static Dictionary<string, object> Isovist3D(Geometry Geometry, List<Autodesk.DesignScript.Geometry.Point> VantagePoints,[DefaultArgument("1.6")]  double ViewHeight,[DefaultArgument("20.0")]  double ViewRange,[DefaultArgument("Vector.ByCoordinates(0, 1, 0)")] List<Autodesk.DesignScript.Geometry.Vector> ViewDirections, double HorizontalViewAngle = 360, double VerticalViewAngle = 90, double HorizontalPrecision = 10, double VerticalPrecision = 10, double VerticalTilt = 0, bool GPU = false)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();

            // if view direction is not provided, default views will be generated
            bool defaultIsTemp = false;
            if (ViewDirections.Count != VantagePoints.Count)
            { ViewDirections = Enumerable.Repeat(Vector.ByCoordinates(0, 1, 0), VantagePoints.Count).ToList();
                defaultIsTemp = true;
            }

            double[][] Properties;
            Vector3d[][] HitPoints;

            RIsovist Isovist = null;

            if (GPU)
            { Isovist = CIsovist3D.CalculateIsovist3DGPU(Geometry, VantagePoints, ViewHeight, ViewRange, ViewDirections, HorizontalViewAngle, VerticalViewAngle, HorizontalPrecision, VerticalPrecision, VerticalTilt, "", out Properties, out HitPoints); }
            else
            { Isovist = CIsovist3D.CalculateIsovist3DCPU(Geometry, VantagePoints, ViewHeight, ViewRange, ViewDirections, HorizontalViewAngle, VerticalViewAngle, HorizontalPrecision, VerticalPrecision, VerticalTilt, out Properties, out HitPoints); }

            watch.Stop();
            var elapsedMs = watch.ElapsedMilliseconds;
            if(defaultIsTemp)
            {
                foreach (Vector vd in ViewDirections) { vd.Dispose(); }
            }

            return new Dictionary<string, object>
            {
                { "Isovist",Isovist },
                { "Properties",Isovist.PropertiesPerVantagePoints },
                { "PropertiesNames",CIsovist3D.PropertiesNames},
                {"Time",elapsedMs/1000.0 }
            };
        }




        /// <summary>
        /// Reads the element's bounding box and its coarse geometry with references, both from its
        /// symbol and from the element itself. It measures the angle between +Y and the element's
        /// facing orientation and builds two points from it, returned under "p1" and "p2".
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        private static Dictionary<string,object> TEST_OBB_RAY_INTERSECTION(Revit.Elements.FamilyInstance Element, List<List<Autodesk.DesignScript.Geometry.Line>> Rays)
        {
            Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
            Autodesk.DesignScript.Geometry.BoundingBox cb = Element.BoundingBox;

            Vector3d Min = new Vector3d(cb.MinPoint.X, cb.MinPoint.Y, cb.MinPoint.Z);
            Vector3d Max = new Vector3d(cb.MaxPoint.X, cb.MaxPoint.Y, cb.MaxPoint.Z);

            Autodesk.Revit.DB.XYZ bbmin = new Autodesk.Revit.DB.XYZ(cb.MinPoint.X, cb.MinPoint.Y, cb.MinPoint.Z);
            Autodesk.Revit.DB.XYZ bbmax = new Autodesk.Revit.DB.XYZ(cb.MaxPoint.X, cb.MaxPoint.Y, cb.MaxPoint.Z);

            Autodesk.Revit.DB.Options opt = new Autodesk.Revit.DB.Options();
            opt.DetailLevel = ViewDetailLevel.Coarse;
            opt.ComputeReferences = true;

            Autodesk.Revit.DB.FamilyInstance localElement = Element.InternalElement as Autodesk.Revit.DB.FamilyInstance;


            // MAIN ELEMENT DATA
            GeometryElement gElem = localElement.Symbol.get_Geometry(opt);
            IEnumerable<GeometryInstance> o = gElem
                   .Where(s => s is GeometryInstance)
                   .Select(s => s as GeometryInstance);

            gElem = localElement.get_Geometry(opt);
            gElem = gElem.GetTransformed(Autodesk.Revit.DB.Transform.Identity);

            IEnumerable<GeometryInstance> inst = gElem
                   .Where(s => s is GeometryInstance)
                   .Select(s => s as GeometryInstance);

            Autodesk.Revit.DB.Transform tr;



            Autodesk.DesignScript.Geometry.Point p1 = null;
            Autodesk.DesignScript.Geometry.Point p2 = null;

            Vector3d origin = new Vector3d(0, 0, 0);
            Vector3d up = new Vector3d(0, 1, 0);
            Vector3d normal = new Vector3d(Element.FacingOrientation.X, Element.FacingOrientation.Y, Element.FacingOrientation.Z);

            // Acos of the normalised dot product gives the angle in radians; a facing of (1,0,0)
            // gives cos 0, so π/2.
            double radians = (up.DotProduct(normal)) / (up.Length * normal.Length);
            radians = Math.Acos(radians);

            double ang1 = origin.DistanceTo(Min, 10);
            double ang2 = origin.DistanceTo(Min, 10);
            // This is the spherical-to-Cartesian formula with azimuth 0, giving (0, r·sinθ,
            // r·cosθ). With r = 2 and θ = π/2, that is (0, 2, 0).
            Vector3d P1 = new Vector3d(origin.X + ang1 * Math.Sin(radians) * Math.Sin(0), origin.Y + ang1 * Math.Sin(radians) * Math.Cos(0), origin.Z + ang1 * Math.Cos(radians));
            Vector3d P2 = new Vector3d(origin.X + ang1 * Math.Sin(radians) * Math.Sin(0), origin.Y + ang1 * Math.Sin(radians) * Math.Cos(0), origin.Z + ang1 * Math.Cos(radians));

            p1 = Autodesk.DesignScript.Geometry.Point.ByCoordinates(P1.X, P1.Y, P1.Z);
            p2 = Autodesk.DesignScript.Geometry.Point.ByCoordinates(P2.X, P2.Y, P2.Z);




            // The transform is read and inverted only when the element's geometry holds at least
            // one GeometryInstance; only the first one is used.
            if (inst.Count() != 0)
            {
                GeometryInstance s = inst.First();

                tr = s.Transform;
                tr = tr.Inverse;


                foreach (List<Autodesk.DesignScript.Geometry.Line> lList in Rays)
                {
                    for (int l = 0; l < lList.Count(); l++)
                    {
                    }
                }
            }
            Dictionary<string, object> dd = new Dictionary<string, object>
                {
                    { "p1", p1 }, { "p2", p2 }
                };
            return dd;
        }




        /// <summary>
        /// Puts a text note for each element in the active view, all inside one TransactionManager
        /// step. The text is the element's list index over its percent, to at most two decimals.
        /// For example, e = 3 and 12.3456 give "3\r\n12.35%". Percents needs at least as many
        /// entries as Elements.
        /// </summary>
        private static void CreateTextNote(List<Revit.Elements.Element> Elements, List<double> Percents)
        {
            Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
            Autodesk.Revit.DB.View activeView = doc.ActiveView;

            RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(doc);

            ElementId elementType = Revit.Elements.TextNoteType.Default().InternalElement.Id;
            Autodesk.Revit.DB.TextNoteOptions textNoteOptions = new Autodesk.Revit.DB.TextNoteOptions()
            {
                HorizontalAlignment = Autodesk.Revit.DB.HorizontalTextAlignment.Left,
                KeepRotatedTextReadable = true,
                Rotation = 0.0,
                TypeId = elementType
            };
            for (int e = 0; e < Elements.Count; e++)
            {
                Revit.Elements.Element element = Elements[e];
                Autodesk.DesignScript.Geometry.Point loc = null;
                // Point-located elements use their point, and curve-located ones use the curve's
                // point at parameter 0.5. Any other location kind leaves cur null, and the element
                // gets no note.
                if (element.GetLocation() is Autodesk.DesignScript.Geometry.Point) loc = (element.GetLocation() as Autodesk.DesignScript.Geometry.Point);
                else
                {
                    Autodesk.DesignScript.Geometry.Curve cur = element.GetLocation() as Autodesk.DesignScript.Geometry.Curve;
                    if (cur == null) continue;
                    loc = cur.PointAtParameter(0.5);
                }
                // The Dynamo location is divided by Utils.FtToM before becoming a Revit XYZ.
                Autodesk.Revit.DB.XYZ point = new Autodesk.Revit.DB.XYZ(loc.X, loc.Y, loc.Z) / Utils.FtToM;
                string txt = string.Format("{0}\r\n{1}%", e, string.Format("{0:0.##}", Percents[e]));

                Autodesk.Revit.DB.TextNote textNote = null;
                // If the stored note was deleted from the document, the lookup yields null. A new
                // note is then created and the map entry overwritten.
                if (ObjectTags.ContainsKey(element.Id))
                {
                    textNote = doc.GetElement(ObjectTags[element.Id]) as Autodesk.Revit.DB.TextNote;
                }
                if (textNote == null)
                {
                    textNote = Autodesk.Revit.DB.TextNote.Create(doc, activeView.Id, point, txt, textNoteOptions);
                    ObjectTags[element.Id] = textNote.Id;
                }
                else
                {
                    // An existing note is only moved to the new point, and only when the shift is
                    // not almost zero. Its text is not rewritten.
                    Autodesk.Revit.DB.XYZ shift = point - textNote.Coord;
                    if (!shift.IsAlmostEqualTo(Autodesk.Revit.DB.XYZ.Zero)) { textNote.Location.Move(shift); }
                }
            }
            RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();

        }
    }


}
