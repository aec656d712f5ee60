/*
 * Runs as a Revit external application that shows a tooltip over Generic Model elements. ShowForm
 * arms a one-shot save handler on the current Dynamo database document; that document's next save
 * creates the form and attaches IdlingHandler to Revit's idle event. Each idle tick maps the
 * cursor inside the active view onto the view's zoom corners, casts a ray through Generic Models
 * in the default 3D view, and looks the hit element's id up in objects_list. A match near the
 * view's level fills and shows the form; anything else hides it. CloseForm, HideForm and
 * OnShutdown dispose the form and detach the idle handler.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitServices.Persistence;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json;
using Microsoft.Win32;
using View = Autodesk.Revit.DB.View;

namespace SpatialAnalysisDynamo.Helpers
{
    class App : IExternalApplication
    {
        //Static Instance of the APP
        public static App _app = null;

        public static App Instance { get { return _app; } }

        //Set of methods to open and close the JSON tooltips on revit
        public static bool CloseForm()
        {
            // Reports whether a form reference existed, so callers detach IdlingHandler only then;
            // the field is cleared even when the form was already disposed.
            bool hadForm = _form != null;
            if (hadForm)
            {
                if (!_form.IsDisposed)
                {
                    _form.Dispose();
                }
                _form = null;
            }
            return hadForm;
        }

        public static void ShowForm(UIApplication uiapp)
        {

            // Hooks the save event, once, only when no live form exists. The tooltip then starts
            // on the next save of the current Dynamo document.
            if (_form == null || _form.IsDisposed) {
                Document currentDoc =
               RevitServices.Persistence.DocumentManager.Instance.CurrentDBDocument;
                // Removing before adding keeps a single subscription if ShowForm runs again before
                // a save; removing a handler that isn't attached does nothing.
                currentDoc.DocumentSaving -= new EventHandler<DocumentSavingEventArgs>(DocumentSavingHandler);
                currentDoc.DocumentSaving += new EventHandler<DocumentSavingEventArgs>(DocumentSavingHandler);
                
            }
        }

        static private void DocumentSavingHandler(object sender, DocumentSavingEventArgs e)
        {
            Document doc = sender as Document;
            // The form is created, still hidden, before IdlingHandler is attached, because the
            // idle handler reads _form.IsDisposed on its first tick.
            _form = new JtTooltipForm2();
            var uiApp = RevitServices.Persistence.DocumentManager.Instance.CurrentUIApplication;
            uiApp.Idling += new EventHandler<IdlingEventArgs>(IdlingHandler);

            // Detaching itself makes this handler fire for one save only; ShowForm must run again
            // to re-arm it.
            doc.DocumentSaving -= new EventHandler<DocumentSavingEventArgs>(DocumentSavingHandler);
        }

        public void HideForm(UIApplication uiapp)
        {
            if (CloseForm()){uiapp.Idling -= new EventHandler<IdlingEventArgs>(IdlingHandler);}
        }


        //startup method when revit is open
        public Result OnStartup(UIControlledApplication application)
        {

            _app = this;                      
            _form = null;

            return Result.Succeeded;
        }

        //close the tooltip when revit is closed
        public Result OnShutdown(UIControlledApplication application)
        {
            if (CloseForm()) { application.Idling -= new EventHandler<IdlingEventArgs>(IdlingHandler); }

            return Result.Succeeded;
        }
    
        //check for active view when Idle
        private static UIView GetActiveUiView(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // Get the UIView that corresponds to the current activeView
            IList<UIView> uiviews = uidoc.GetOpenUIViews();
            UIView uiview = null;
            foreach (UIView uv in uiviews)
            {
                if (uv.ViewId.Equals(view.Id))
                {
                    uiview = uv;
                    break;
                }
            }
            return uiview;
        }

        public static View3D GetView3d(Document doc)
        {
            // Finds the 3D view named exactly {3D}, or null if there is none; ReferenceIntersector
            // needs it as the 3D view to cast rays in.
            return new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => v.Name.Equals("{3D}"));
        }

        //desciption of element
        static string ElementDescription(Element e)
        {
            if (null == e) { return "<null>"; }
            FamilyInstance fi = e as FamilyInstance;
            string typeName = e.GetType().Name;
            string categoryName = null == e.Category ? string.Empty : e.Category.Name + " ";
            string familyName = null == fi ? string.Empty : fi.Symbol.Family.Name + " ";
            string symbolName = null == fi || e.Name.Equals(fi.Symbol.Name) ? string.Empty : fi.Symbol.Name + " ";
            // Example: a FamilyInstance in Generic Models, family Box, id 123, whose name equals
            // its type name TypeA, gives "FamilyInstance Generic Models Box <123 TypeA>".
            return string.Format("{0} {1}{2}{3}<{4} {5}>", typeName, categoryName, familyName, symbolName, e.Id.IntegerValue, e.Name);
        }



        /// <summary>
        /// Entries are read as dynamic and matched on revit_id; while this is null the lookup
        /// throws inside the try and the form is hidden.
        /// </summary>
        public static List<object> objects_list = null;


        //Key method to check nearest element overiding mouse position with raycast
        public static void IdlingHandler(object sender, IdlingEventArgs args)
        {
            //get data           
            UIApplication uiapp = sender as UIApplication;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            // With no active document or a disposed form, the handler detaches itself so later
            // idle ticks do no work.
            if (null == uidoc||_form.IsDisposed)
            {
                uiapp.Idling -= new EventHandler<IdlingEventArgs>(IdlingHandler);
                return;
            }
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            UIView uiview = GetActiveUiView(uidoc);
            Autodesk.Revit.DB.Rectangle urect = uiview.GetWindowRectangle(); //coordinates of the window

            //mouse position
            System.Drawing.Point mousePos = Cursor.Position;

            //get view coordinates 


            int top = urect.Top;
            int bottom = urect.Bottom;

            double width = urect.Right - urect.Left;
            double height = urect.Top - urect.Bottom;

            double scaleX = (mousePos.X - urect.Left) / width;
            // Example: Left 100, Right 500, Top 50, Bottom 350 and cursor (300, 260) give scaleX
            // 200/400 = 0.5 and scaleY -90/-300 = 0.3, measured up from the bottom edge.
            double scaleY = (mousePos.Y - bottom) / height;

            IList<XYZ> ls_zoom = uiview.GetZoomCorners(); //get corners 
            XYZ corner1 = ls_zoom[0]; //rectangle corners
            XYZ corner2 = ls_zoom[1];

            XYZ span = corner2 - corner1;
            // Only X and Y are interpolated, so the origin keeps corner1's Z; corners (0,0) and
            // (40,20) with scales 0.5 and 0.3 give origin (20, 6).
            XYZ rayorigin = corner1 + scaleX * span.X * XYZ.BasisX + scaleY * span.Y * XYZ.BasisY;

            View3D view3d = GetView3d(doc);

            XYZ raydir = view.ViewDirection;
            // The search starts 1000 internal units out along the view direction and runs back
            // along -raydir toward the origin.
            XYZ rayTarget = rayorigin + 1000 * raydir;

            ElementFilter pcatFilter = new ElementCategoryFilter(BuiltInCategory.OST_Roofs, true);

            Level level = ViewLevel(view, doc);

            try
            {
                ElementMulticategoryFilter categoryFilter = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_GenericModel});

                ReferenceIntersector intersector = new ReferenceIntersector(categoryFilter, FindReferenceTarget.Element, view3d);

                ReferenceWithContext nearest = intersector.FindNearest(rayTarget, -raydir);
                string result = "Element not found";

                if (null != nearest)
                {
                    Reference reference = nearest.GetReference();
                    Element e = doc.GetElement(reference);


                    LocationPoint lp = e.Location as LocationPoint;

                    // Accepts only point-located elements whose Z lies strictly within a fixed
                    // band around the level elevation; a null level throws here and the catch
                    // hides the form.
                    if (lp != null && level.Elevation - 0.6561679790026248 < lp.Point.Z && lp.Point.Z < level.Elevation + 0.6561679790026248)
                    {

                        dynamic referenceOBJ = objects_list.Where(ee => ((dynamic)ee).revit_id == e.Id.IntegerValue).FirstOrDefault();

                        if (referenceOBJ != null)
                        {
                            // getType() decides the layout: "AnnotationResult" gets the image and
                            // comment tabs, and every other type gets the survey tabs.
                            if (referenceOBJ.getType() == "AnnotationResult")
                            {
                                _form.SetAnnotationForm(referenceOBJ as CAnnotationObject);
                            }
                            else
                            {
                                _form.SetExpForm(referenceOBJ as CSpatialExperienceObject);
                            }

                            _form.Show();
                            // Re-placing after Show keeps the form at the cursor on ticks where it
                            // was already visible and OnVisibleChanged does not fire.
                            _form.Location = mousePos + new Size(_form.Offset);
                        }
                        else { _form.Hide(); }


                    }
                    else { _form.Hide(); }

                }




                else { _form.Hide(); }
            }


            catch (Exception) { _form.Hide(); }



        }

        private static Level ViewLevel(View view, Document doc)
        {
            View curview = view;
            Level level = null;

            // Matches the view's Associated Level string against every level name; a missing
            // parameter or no match returns null, and with duplicate names the last match wins.
            Parameter paramlevel = curview.LookupParameter("Associated Level");

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            ICollection<Element> levelCollection = collector.OfClass(typeof(Autodesk.Revit.DB.Level)).ToElements();

            foreach (Element e in levelCollection)
            {
                Level level_ = e as Level;
                if (paramlevel != null && level_.Name == paramlevel.AsString())
                {
                    level = level_;
                }
            }

            return level;
        }

        //get data from elements
        static string getElementDataVR(Element e)
        {

            if (null == e) { return "<null>"; }
            FamilyInstance fi = e as FamilyInstance;
            string name = e.Name;
            string comments = "";
            Debug.WriteLine(name);

            // Only elements named "test" are read, concatenating every VRComments parameter value;
            // any other element gives an empty string.
            if (name == "test")
            {
                ParameterSet pss = fi.Parameters;
                foreach (Parameter ps in pss)
                {
                    if (ps.Definition.Name.Equals("VRComments"))
                    {
                        comments += ps.AsString();
                    }
                }
            }

            return comments;
        }

        /// <summary>
        /// Shared by all static handlers: created on save, filled and shown on idle, disposed by
        /// CloseForm.
        /// </summary>
        internal static JtTooltipForm2 _form = null;
    }
}
