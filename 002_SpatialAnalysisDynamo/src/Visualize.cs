/*
 * Shows point analysis results in Revit views through the Analysis Visualization Framework.
 * VisualizeResultsBasedOnView picks or duplicates a result view named "SRAnalysis <source name>
 * <source id> <property>", then hands points and values to one of two writers. In the all-in-one
 * mode, one writer puts every property into a single spatial field manager with several
 * measurements. Otherwise the other writer fills one view per property. Both writers share SFPids,
 * which lets a rerun remove the primitives that the previous run added. Both also convert metres
 * to feet and split the points into primitives of 1000.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RevitServices.Persistence;
using RevitServices.Transactions;
using Point = Autodesk.DesignScript.Geometry.Point;



namespace SpatialAnalysisDynamo
{
    public class Visualize
    {
        internal Visualize()
        {

        }

                /// <summary>
                /// Properties[i] holds the values for VantagePoints[i], in the order of
                /// PropertiesNames[0]. PropertiesNames[0], [1] and [2] hold names, descriptions and
                /// units, and PropertiesNames[3][0] is the suffix of the combined view. A null View
                /// means the document's active view.
                /// </summary>
                public static void VisualizeResultsBasedOnView( List<Point> VantagePoints,
                                                        double[][] Properties,
                                                        List<List<string>> PropertiesNames,
                                                        Revit.Elements.Views.View View = null ,
                                                        bool AllInOneView = true,
                                                        bool FilterNullPoints=true)
        {
            Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
            Autodesk.Revit.DB.View activeView = View == null ? doc.ActiveView : View.InternalElement as Autodesk.Revit.DB.View;
            Autodesk.Revit.DB.View ResultView = null;

            // Dynamo keeps its own transaction open; closing it first lets the explicit
            // Transaction objects below start and commit.
            TransactionManager.Instance.ForceCloseTransaction();

            if (AllInOneView)
            {
                // This one name is the suffix for finding and naming the combined view, and it
                // also names the analysis style and result schema.
                string properiesName = PropertiesNames[3][0];


                // The loop starts from the chosen view. If that view is already a result view for
                // this property, it is reused. If it is a result view for another property, the
                // code looks for its sibling; if there is none, the code steps back to the source
                // view and retries it as a plain view.
                while (true)
                {

                    if (activeView.Name.Contains("SRAnalysis"))
                    {

                        // For example, with properiesName "Visibility", a view named "SRAnalysis
                        // L1 12345 Visibility" is reused as it is. This test is case-sensitive,
                        // but the sibling lookup below is not.
                        if (activeView.Name.EndsWith(" " + properiesName))
                        {
                            ResultView = activeView;
                            break;
                        }

                        // The name ends with "<source id> <property>", for example "SRAnalysis L1
                        // 12345 count" gives 12345. idMatches[0] throws if the name does not have this
                        // shape.
                        MatchCollection idMatches = Regex.Matches(activeView.Name.ToLower(), "[0-9]+ [a-z2-3]+$");
                        idMatches = Regex.Matches(idMatches[0].Value, "[0-9]+");
                        int sourceViewId = Int32.Parse(idMatches[0].Value);
                        // With source id 12345 and "Visibility", this searches for any view whose
                        // lower-cased name ends with " 12345 visibility".
                        ResultView = ViewByNameEnding(string.Format("{0} {1}",
                                                                    sourceViewId,
                                                                    properiesName.ToLower())
                                                                    , doc);
                        if (!(ResultView is null)) break;

                        // The source view becomes the current view. On the next pass its name
                        // normally lacks the marker, so the plain-view branch below runs.
                        activeView = doc.GetElement(new ElementId(sourceViewId)) as Autodesk.Revit.DB.View; //if it is gen level
                        continue;



                    }

                    // An existing copy of the view is reused, else a new one is duplicated. If the
                    // view cannot be duplicated, ResultView stays null and the check below throws.
                    ResultView = ViewByNameEnding(string.Format("{0} {1}",
                                                                activeView.Id,
                                                                properiesName.ToLower())
                                                                , doc);
                    if (ResultView is null && activeView.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing))
                    {


                        using (Transaction t = new Transaction( doc))
                        {

                            t.Start(string.Format("Create new [Analysis {0} {1}] View", activeView.Name, properiesName));
                            ResultView = doc.GetElement(activeView.Duplicate(ViewDuplicateOption.WithDetailing)) as Autodesk.Revit.DB.View;
                            // Braces are stripped from the source name, so "{3D}" with id 12345
                            // gives "SRAnalysis 3D 12345 Visibility". The id sits just before the
                            // property, which is where the regex above expects it.
                            ResultView.Name = string.Format("SRAnalysis {0} {1} {2}",
                                activeView.Name.Replace("}", "").Replace("{", ""),
                                activeView.Id,
                                properiesName);


                            t.Commit();
                        }
                    }
                    // The plain-view branch always ends the loop after one pass, whether or not a
                    // view was found or made.
                    break;
                }


                if (ResultView is null) { throw new Exception("Views couldn't be created"); }


                using (Transaction t = new Transaction(doc))
                {
                    t.Start("Change view style");

                    // The result view's model graphics style is set on every run, in its own
                    // committed transaction.
                    ResultView.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).Set(2);
                    t.Commit();
                }


                List<int> filteredPointIndexes = new List<int>();
                if (FilterNullPoints)
                {
                    // Properties is indexed with the same i as the points, so it needs at least as
                    // many rows as VantagePoints.
                    for (int i = 0; i < VantagePoints.Count<Point>(); i++)
                    {
                        // With FilterNullPoints on, a point is dropped when all of its values are
                        // exactly 0.
                        if (Properties[i].All( s=> s == 0))
                        {
                            filteredPointIndexes.Add(i);
                        }

                    }


                }



                // The indexes gathered above are skipped by the writer. PropertiesNames[0] become
                // the measurement names, and properiesName names the style and schema.
                createVisualisationForManyProperties(ResultView, PropertiesNames[0], PropertiesNames[1], VantagePoints, Properties, properiesName, filteredPointIndexes);


            }
            else
            {




                // activeView is not reset between properties. If an earlier iteration moved it to
                // the source view, later properties start from there. If it is a result view, each
                // later property finds its own sibling through the id in the name.
                for (int i = 0; i < PropertiesNames[0].Count(); i++)
                {
                    string name = PropertiesNames[0][i];
                    string description = PropertiesNames[1][i];
                    string unit = PropertiesNames[2][i];
                    while (true)
                    {

                        if (activeView.Name.Contains("SRAnalysis"))
                        {

                            if (activeView.Name.EndsWith(" " + name))
                            {
                                ResultView = activeView;
                                break;
                            }

                            // The same pattern as above, so that the all-in-one view's name, whose
                            // suffix holds a digit, matches here too.
                            MatchCollection idMatches = Regex.Matches(activeView.Name.ToLower(), "[0-9]+ [a-z2-3]+$");
                            idMatches = Regex.Matches(idMatches[0].Value, "[0-9]+");
                            int sourceViewId = Int32.Parse(idMatches[0].Value);
                            ResultView = ViewByNameEnding(string.Format("{0} {1}",
                                                                        sourceViewId,
                                                                        name.ToLower())
                                                                        , doc);
                            if (!(ResultView is null)) break;

                            activeView = doc.GetElement(new ElementId(sourceViewId)) as Autodesk.Revit.DB.View; //if it is gen level



                            continue;



                        }

                        // As in the all-in-one branch, an existing copy of a plain view is looked
                        // up before a new one is duplicated.
                        ResultView = ViewByNameEnding(string.Format("{0} {1}",
                                                                    activeView.Id,
                                                                    name.ToLower())
                                                                    , doc);



                        if (ResultView is null && activeView.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing))
                        {


                            using (Transaction t = new Transaction(doc))
                            {

                                t.Start(string.Format("Create new [Analysis {0} {1}] View", activeView.Name, name));
                                ResultView = doc.GetElement(activeView.Duplicate(ViewDuplicateOption.WithDetailing)) as Autodesk.Revit.DB.View;
                                ResultView.Name = string.Format("SRAnalysis {0} {1} {2}",
                                    activeView.Name.Replace("}", "").Replace("{", ""),
                                    activeView.Id,
                                    name);


                                t.Commit();
                            }
                        }
                        break;






                    }

                    if (ResultView is null) { throw new Exception("Views couldn't be created"); }


                    using (Transaction t = new Transaction(doc))
                    {
                        t.Start("Change view style");
                        ResultView.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).Set(2);
                        t.Commit();
                    }

                    // Passing i as the property index ties the order of PropertiesNames[0] to the
                    // column order of each Properties row.
                    createVisualisationForOneProperty(ResultView, name, description, unit, VantagePoints, Properties, i);
                }
            }
        }

                /// <summary>
                /// Returns the first view whose lower-cased name ends with a space and NameEnding, so
                /// NameEnding must already be lower case. "12 count" does not match a view named
                /// "112 count" nor "12 counts".
                /// </summary>
                internal static Autodesk.Revit.DB.View ViewByNameEnding(string NameEnding, Autodesk.Revit.DB.Document Doc)
        {
            FilteredElementCollector viewcol = new FilteredElementCollector(Doc);
            viewcol.OfClass(typeof(Autodesk.Revit.DB.View));
            // The first match in collector order wins. If several views share the ending, this
            // code does not define which one is returned.
            foreach (Element el in viewcol)
            {
                Autodesk.Revit.DB.View view = (Autodesk.Revit.DB.View)el;

                if (view.Name.ToLower().EndsWith(" " + NameEnding)) return view;
            }

            return null;
        }

                /// <summary>
                /// Primitive ids per view id, so that a rerun removes the previous points first.
                /// The dictionary is static and lives only for the session, so after a restart a
                /// view missing from it has all its primitives cleared instead.
                /// </summary>
                private static Dictionary<int, List<int>> SFPids = new Dictionary<int, List<int>>();


        /// <summary>
        /// Writes one value per point for column PropertyInd into a manager with a single
        /// measurement. A rerun swaps out the earlier primitives, and the analysis style is set
        /// last.
        /// </summary>
        private static void createVisualisationForOneProperty(Autodesk.Revit.DB.View activeview , string PropertieName , string PropertieDescription , string PropertieUnit ,List<Point> VantagePoints ,double[][] Properties ,int PropertyInd)
        {
            int resultIndex = -1;

                        Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;


            SpatialFieldManager sfm = SpatialFieldManager.GetSpatialFieldManager(activeview);
            if (sfm == null)
            {
                // A new manager is created with one measurement, to match the single name set just
                // below.
                sfm = SpatialFieldManager.CreateSpatialFieldManager(activeview, 1);
            }

            sfm.SetMeasurementNames(new List<string>() { PropertieName });



            // A display style element named after the property is obtained here. It is only
            // assigned to the view at the end, after all primitives are filled.
            ElementId Analysisstyle = Utils.CreateStyle(doc, 
                PropertieName,
                isSurface: false);



            IList<Autodesk.Revit.DB.XYZ> points = new List<Autodesk.Revit.DB.XYZ>();
            IList<ValueAtPoint> values = new List<ValueAtPoint>();

            IList<int> registeredResults = sfm.GetRegisteredResults();

            // A result schema is registered only the first time for a manager. Later runs reuse
            // the first registered result, so a changed unit or name is not applied to an existing
            // view.
            if (registeredResults.Count == 0)
            {

                AnalysisResultSchema resultSchema = new AnalysisResultSchema(PropertieName , PropertieName);
                // The list gives one unit with multiplier 1, so values are shown as they are
                // given.
                resultSchema.SetUnits(new List<string> { PropertieUnit}, Enumerable.Repeat(1D, 1).ToList());

                resultIndex = sfm.RegisterResult(resultSchema);

                SFPids[activeview.Id.IntegerValue] = new List<int>();






            }
            else
            {
                resultIndex = registeredResults.First();
                // A manager that survives a session restart has no entry in SFPids. Clearing it
                // whole stops old points from piling up next to new ones.
                if (!SFPids.ContainsKey(activeview.Id.IntegerValue)) { sfm.Clear(); SFPids[activeview.Id.IntegerValue] = new List<int>(); }
                foreach (int id in SFPids[activeview.Id.IntegerValue])
                {
                    sfm.RemoveSpatialFieldPrimitive(id);
                }
                SFPids[activeview.Id.IntegerValue].Clear();
            }


            // The first primitive id is recorded before any points are added, so the next run
            // removes it even if no point passes the level filter.
            int primitiveIndex = sfm.AddSpatialFieldPrimitive();
            SFPids[activeview.Id.IntegerValue].Add(primitiveIndex);
            
            // j counts only the points that are kept, starting at 1, so a batch is sent after
            // every 1000th kept point. For example, 2500 kept points give primitives of 1000, 1000
            // and 500. If the count is an exact multiple of 1000, the last primitive gets empty
            // lists.
            var j = 1;
            for (int i = 0; i < VantagePoints.Count(); i++)
            {
                Point point = VantagePoints[i];
                double val = Properties[i][PropertyInd];

                // In non-3D views with a level, only points within 1/3.048 ft (0.1 m, about 0.328
                // ft) of the view level elevation are shown. Skipped points do not advance j.
                if (activeview.GetType().Name != "View3D" && activeview.GenLevel != null)
                {
                    var levelElevation = activeview.GenLevel.Elevation;
                    // For example, with a level at 10 ft, a point at Z = 3.1 m becomes 10.17 ft.
                    // That lies inside 9.67 to 10.33 ft, so the point is kept.
                    if (levelElevation + 1/3.048 <= point.Z / 0.3048 || point.Z / 0.3048 <= levelElevation - 1/3.048) { continue; }


                }
                Autodesk.Revit.DB.XYZ xyz = new Autodesk.Revit.DB.XYZ (point.X / 0.3048, point.Y / 0.3048, point.Z / 0.3048);

                values.Add(new ValueAtPoint(new List<double> { val }));
                points.Add(xyz);
                if (j % 1000 == 0) // BatchSize
                {


                    // Sends the full batch to the current primitive, then opens a new primitive,
                    // records its id and empties both lists for the next batch.
                    FieldDomainPointsByXYZ pointsByXYZ = new FieldDomainPointsByXYZ(points);
                    FieldValues valueList = new FieldValues(values);
                    sfm.UpdateSpatialFieldPrimitive(primitiveIndex, pointsByXYZ, valueList, resultIndex);
                    primitiveIndex = sfm.AddSpatialFieldPrimitive();
                    SFPids[activeview.Id.IntegerValue].Add(primitiveIndex);
                    values.Clear();
                    points.Clear();

                }
                j++;
            }


            // adding the rest 
            FieldDomainPointsByXYZ pointsByXYZ1 = new FieldDomainPointsByXYZ(points);
            FieldValues valueList1 = new FieldValues(values);
            // The rest of the points go into the last primitive opened, which may be the first one
            // if fewer than 1000 were kept.
            sfm.UpdateSpatialFieldPrimitive(primitiveIndex, pointsByXYZ1, valueList1, resultIndex);

            // Only the style assignment gets an explicit transaction here; the spatial field
            // updates above run without one.
            using (Transaction t = new Transaction(doc))
            {
                t.Start("Change Analysis style for view");
                activeview.AnalysisDisplayStyleId = Analysisstyle;
                t.Commit();
            }
        }

        /// <summary>
        /// Works like the single-property writer, but each point carries one value per name in
        /// PropertieNames. Points listed in filteredPointIndexes are skipped, and the style and
        /// schema are named by StyleName.
        /// </summary>
        private static void createVisualisationForManyProperties(Autodesk.Revit.DB.View activeview, List<string> PropertieNames, List<string> PropertiesDescription, List<Point> VantagePoints, double[][] Properties, string StyleName,List<int> filteredPointIndexes = null)
        {
            int resultIndex = -1;

            Autodesk.Revit.DB.Document doc = RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;


            SpatialFieldManager sfm = SpatialFieldManager.GetSpatialFieldManager(activeview);
            // The measurement count is fixed when the manager is created, so a reused view that
            // was built with a different count gets a new manager.
            if (sfm != null && sfm.NumberOfMeasurements != PropertieNames.Count())
            {
                using (Transaction t = new Transaction(doc))
                {
                    t.Start("Delete AVF manager");
                    // The old manager is deleted in its own committed transaction, so the new
                    // manager below can be created on the same view.
                    doc.Delete(sfm.Id);
                    t.Commit();
                }
                sfm = null;
            }
            if (sfm == null)
            {
                sfm = SpatialFieldManager.CreateSpatialFieldManager(activeview, PropertieNames.Count());
            }

            sfm.SetMeasurementNames(PropertieNames);



            ElementId Analysisstyle = Utils.CreateStyle(doc,
                StyleName,
                isSurface: false);



            IList<Autodesk.Revit.DB.XYZ> points = new List<Autodesk.Revit.DB.XYZ>();
            IList<ValueAtPoint> values = new List<ValueAtPoint>();

            IList<int> registeredResults = sfm.GetRegisteredResults();

            if (registeredResults.Count == 0)
            {

                // No units are set on this schema, unlike in the single-property writer.
                AnalysisResultSchema resultSchema = new AnalysisResultSchema(StyleName, StyleName);

                
               
                resultIndex = sfm.RegisterResult(resultSchema);

                SFPids[activeview.Id.IntegerValue] = new List<int>();






            }
            else
            {
                resultIndex = registeredResults.First();
                // As in the single-property writer, a view unknown to SFPids is cleared whole, and
                // the recorded primitives are removed one by one.
                if (!SFPids.ContainsKey(activeview.Id.IntegerValue)) { sfm.Clear(); SFPids[activeview.Id.IntegerValue] = new List<int>(); }
                foreach (int id in SFPids[activeview.Id.IntegerValue])
                {
                    sfm.RemoveSpatialFieldPrimitive(id);
                }
                SFPids[activeview.Id.IntegerValue].Clear();
            }


            int primitiveIndex = sfm.AddSpatialFieldPrimitive();
            SFPids[activeview.Id.IntegerValue].Add(primitiveIndex);

            var j = 1;
            for (int i = 0; i < VantagePoints.Count(); i++)
            {
                // Filtered points are skipped before the level test, and like points skipped by
                // the level test, they do not advance j.
                if (filteredPointIndexes != null && filteredPointIndexes.Contains(i))
                {
                    continue;
                }

                Point point = VantagePoints[i];

                // Each row must hold exactly as many values as there are measurement names set on
                // the manager.
                double[] val = Properties[i];

                if (activeview.GetType().Name != "View3D" && activeview.GenLevel != null)
                {
                    var levelElevation = activeview.GenLevel.Elevation;
                    // This is the same level test as in the single-property writer: in a non-3D
                    // view with a level, points more than 0.1 m above or below the level are not
                    // shown.
                    if (levelElevation + 1 / 3.048 <= point.Z / 0.3048 || point.Z / 0.3048 <= levelElevation - 1 / 3.048) { continue; }


                }
                Autodesk.Revit.DB.XYZ xyz = new Autodesk.Revit.DB.XYZ(point.X / 0.3048, point.Y / 0.3048, point.Z / 0.3048);

                values.Add(new ValueAtPoint(val)); // as many values as names
                points.Add(xyz);
                // The same 1000-point batching as in the single-property writer applies, with each
                // batch recorded in SFPids for removal on the next run.
                if (j % 1000 == 0) // BatchSize
                {


                    FieldDomainPointsByXYZ pointsByXYZ = new FieldDomainPointsByXYZ(points);
                    FieldValues valueList = new FieldValues(values);
                    sfm.UpdateSpatialFieldPrimitive(primitiveIndex, pointsByXYZ, valueList, resultIndex);
                    primitiveIndex = sfm.AddSpatialFieldPrimitive();
                    SFPids[activeview.Id.IntegerValue].Add(primitiveIndex);
                    values.Clear();
                    points.Clear();

                }
                j++;
            }


            // adding the rest 
            FieldDomainPointsByXYZ pointsByXYZ1 = new FieldDomainPointsByXYZ(points);
            FieldValues valueList1 = new FieldValues(values);
            sfm.UpdateSpatialFieldPrimitive(primitiveIndex, pointsByXYZ1, valueList1, resultIndex);



            using (Transaction t = new Transaction(doc))
            {
                t.Start("Change Analysis style for view");

                // The style named after the combined suffix is applied to the result view, in a
                // transaction.
                activeview.AnalysisDisplayStyleId = Analysisstyle;
                t.Commit();
            }
        }


    }
}
