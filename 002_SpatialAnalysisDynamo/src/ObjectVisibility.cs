/*
 * Provides Dynamo nodes that turn Revit elements and an isovist into visibility results, plus a
 * hover tooltip for the analysis lines drawn in the Revit view. The calculation work is done by
 * CObjectVisibility. One node casts rays to collect intersections, and the other nodes feed those
 * intersections into general or segmented visibility, then optionally color elements, draw styled
 * model lines or build Dynamo lines in metres. The tooltip runs on static state: Tooltip
 * subscribes to DocumentChanged, that handler hooks IdlingHandler, and each idle pass hit-tests
 * the cursor against model lines and fills the window from HitCount, HitPerc and Custom, which
 * GetReverceRays sets. Private helpers group hit elements by a parameter value and report
 * per-group counts and percentages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.DesignScript.Runtime;

using RevitServices.Transactions;
using RevitServices.Persistence;
using Autodesk.Revit.UI.Events;
using System.Windows;
using Autodesk.Revit.UI.Selection;
using DSCore;
using Autodesk.Revit.DB.Events;
using System.Windows.Forms;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// Object Visibility Nodes
    /// </summary>
    public class ObjectVisibility
    {
        /// <summary>
        /// do not touch
        /// </summary>
        internal ObjectVisibility() { }

        /// <param name="Elements">Revit elements int the view</param>
        /// <param name="Isovist">Generated isovist</param>
        /// <param name="View3D">Revit 3d view of the elements</param>
        /// <returns name="Intersections">Intersection points of rays and objects</returns>
        [MultiReturn(new[] { "Intersections" })]
        public static Dictionary<string, object> CalculateVisibilityRays(List<Revit.Elements.Element> Elements, RIsovist Isovist,
            Revit.Elements.Views.View3D View3D)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            List<RIntersection> intersects = null;
            // The ray casting happens entirely in CObjectVisibility. The list is returned under
            // the one key named in MultiReturn, so Dynamo shows it as the Intersections output
            // port.
            intersects = CObjectVisibility.CalculateRayVisibilityIntersectionsCPU(Elements, Isovist, View3D);

            stopwatch.Stop();
            long miliseconds = stopwatch.ElapsedMilliseconds;
            return new Dictionary<string, object>
            {
                { "Intersections", intersects }
            };
        }


        /// <returns name="Visibility">Visibility properties class</returns>
        [MultiReturn(new[] { "Visibility" })]
        public static Dictionary<string, object> GeneralVisibility(List<Revit.Elements.Element> Elements, RIsovist Isovist, List<RIntersection> Intersections,
           Geometry Geometry, CMap Section, int Min = 0, int Max = 1, double SegmentLength = 0, bool ColorElements = false, bool ColorLines = false)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            RVisibility visibility = null;
            // A SegmentLength of exactly 0, the default, selects whole-element visibility. Any
            // other value, including a negative one, is passed as the segment length to the
            // segmented calculation.
            if (SegmentLength == 0)
                visibility = CObjectVisibility.CalculateGeneralVisibility(Elements, Isovist, Intersections, Section, Geometry);
            else
                visibility = CObjectVisibility.CalculateSegmentedVisibility(Elements, Isovist, Intersections, Section, Geometry, SegmentLength);

            // CreateColors runs on every call, whether or not either coloring flag is set.
            CObjectVisibility.CreateColors();

            // Min and Max only take effect here, and by default they bound a 0 to 1 range.
            if (ColorElements)
                CObjectVisibility.ColorElements(Elements, visibility, Min, Max);

            if (ColorLines)
            {
                // Old analysis lines are cleared on both branches. A run with ColorLines false
                // therefore removes lines left by an earlier run, and a run with it true replaces
                // them instead of stacking new ones on top. The line styles are generated for 10
                // groups and ColorLines is told the same 10, so the two counts have to change
                // together.
                CObjectVisibility.ClearAnalysysLines();
                CObjectVisibility.GenerateLineStyles(10);
                CObjectVisibility.ColorLines(visibility, 10);
            }
            else
            {
                CObjectVisibility.ClearAnalysysLines();
            }

            stopwatch.Stop();
            long miliseconds = stopwatch.ElapsedMilliseconds;
            return new Dictionary<string, object>
            {
                { "Visibility", visibility }
            };
        }


        /// <returns name="Visibility">Visibility properties class</returns>
        /// <returns name="ModelLinesIds">element ids of model lines generated from rays</returns>
        /// <returns name="DSGLines">The generated lines</returns>
        [MultiReturn(new[] { "Visibility", "ModelLinesIds", "DSGLines", "Test" })]
        public static Dictionary<string, object> GeneralVisibilityCustom(List<Revit.Elements.Element> Elements, RIsovist Isovist,
            List<RIntersection> Intersections,
           Geometry Geometry, CMap Section, double SegmentLength = 0, bool CreateDSGLines = false)
        {
            //declaration
            List<Autodesk.Revit.DB.ElementId> ModelLines = new List<Autodesk.Revit.DB.ElementId>();
            List<Autodesk.DesignScript.Geometry.Line> DSGLines = new List<Autodesk.DesignScript.Geometry.Line>();


            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            RVisibility visibility = null;
            // The SegmentLength choice is the same as in GeneralVisibility: 0 means whole
            // elements, anything else means segments of that length.
            if (SegmentLength == 0)
                visibility = CObjectVisibility.CalculateGeneralVisibility(Elements, Isovist, Intersections, Section, Geometry);
            else
                visibility = CObjectVisibility.CalculateSegmentedVisibility(Elements, Isovist, Intersections, Section, Geometry, SegmentLength);

            CObjectVisibility.CreateColors();

            stopwatch.Stop();
            long miliseconds = stopwatch.ElapsedMilliseconds;


            //create dynamo lines
            if (CreateDSGLines)
            {
                // Each element line is converted from Revit's internal feet to Dynamo metres by
                // multiplying every coordinate by 0.3048. For example, a start at (10, 0, 3) feet
                // becomes (3.048, 0, 0.9144).
                for (int i = 0; i < visibility.ElementLines.Count(); i++)
                {
                    var start = Autodesk.DesignScript.Geometry.Point.ByCoordinates(visibility.ElementLines[i].Start.X * 0.3048, visibility.ElementLines[i].Start.Y * 0.3048, visibility.ElementLines[i].Start.Z * 0.3048);
                    var end = Autodesk.DesignScript.Geometry.Point.ByCoordinates(visibility.ElementLines[i].End.X * 0.3048, visibility.ElementLines[i].End.Y * 0.3048, visibility.ElementLines[i].End.Z * 0.3048);
                    var dsgLine = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(start, end);
                    DSGLines.Add(dsgLine);
                    // The temporary endpoint Points are disposed once the line is built, and only
                    // the Line objects leave the method.
                    start.Dispose();
                    end.Dispose();
                }
            }
            else
            {
                // When Dynamo lines are not requested, Revit model lines are drawn instead, all in
                // the style named by CObjectVisibility.LineStyleName with a black color. One entry
                // is appended to ElementLinesToModelLinesIds for each ElementLine, in the same
                // order. GetReverceRays relies on that order to map a model line id back to the
                // position of its element line.
                var gstyle = CObjectVisibility.CreateModelLineStyle(DocumentManager.Instance.CurrentDBDocument, CObjectVisibility.LineStyleName, new Autodesk.Revit.DB.Color(0, 0, 0), false);
                for (int j = 0; j < visibility.ElementLines.Count(); j++)
                {
                    var modelLine = CObjectVisibility.AddModelSegmentLine(gstyle, visibility.ElementLines[j], j);
                    ModelLines.Add(modelLine);
                    // The value -1 stands in for an element line that produced no model line, so
                    // the positions stay aligned with ElementLines.
                    visibility.ElementLinesToModelLinesIds.Add(modelLine == null ? -1 : modelLine.IntegerValue);
                }
            }

            // The extra Test output passes DSCore's default analysis color range out alongside the
            // results.
            return new Dictionary<string, object>
            {
                { "Visibility", visibility },
                { "ModelLinesIds", ModelLines },
                { "DSGLines", DSGLines },
                {"Test",DSCore.DefaultColorRanges.Analysis }
            };
        }


        /// <summary>
        /// no color, no links, no generating revit lines
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        [MultiReturn(new[] { "Visibility", "Lines", "HitsCount" })]
        public static Dictionary<string, object> SimpleGeneralVisibility(List<Revit.Elements.Element> Elements, RIsovist Isovist, List<RIntersection> Intersections,
                   Geometry Geometry, CMap Section, double SegmentLength = 0)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // The calculation is the same as in the other nodes, but this node has no Revit side
            // effects: nothing is colored, no model lines are drawn and no line ids are recorded.
            RVisibility visibility = null;
            if (SegmentLength == 0)
                visibility = CObjectVisibility.CalculateGeneralVisibility(Elements, Isovist, Intersections, Section, Geometry);
            else
                visibility = CObjectVisibility.CalculateSegmentedVisibility(Elements, Isovist, Intersections, Section, Geometry, SegmentLength);

            stopwatch.Stop();
            long miliseconds = stopwatch.ElapsedMilliseconds;

            var Lines = new List<Autodesk.DesignScript.Geometry.Line>();
            // Dynamo lines are always built here, with the same feet-to-metres factor of 0.3048,
            // and they keep the order of ElementLines, so Lines[j] matches HitsCount[j].
            for (int j = 0; j < visibility.ElementLines.Count(); j++)
            {
                Autodesk.DesignScript.Geometry.Point start = Autodesk.DesignScript.Geometry.Point.ByCoordinates(visibility.ElementLines[j].Start.X * 0.3048, visibility.ElementLines[j].Start.Y * 0.3048, visibility.ElementLines[j].Start.Z * 0.3048);
                Autodesk.DesignScript.Geometry.Point end = Autodesk.DesignScript.Geometry.Point.ByCoordinates(visibility.ElementLines[j].End.X * 0.3048, visibility.ElementLines[j].End.Y * 0.3048, visibility.ElementLines[j].End.Z * 0.3048);
                var line = Autodesk.DesignScript.Geometry.Line.ByStartPointEndPoint(start, end);
                Lines.Add(line);
                start.Dispose();
                end.Dispose();
            }
            return new Dictionary<string, object>
            {
                { "Visibility", visibility },
                { "Lines", Lines },
                { "HitsCount", visibility.LinesHitCounts }
            };
        }


        /// <returns name="Visibility">Visibility properties class</returns>
        /// <returns name="RoomsPerRay">rooms per ray list</returns>
        [MultiReturn(new[] { "Visibility", "RoomsPerRay" })]
        public static Dictionary<string, object> RoomVisibility(RIsovist Isovist, bool ColorLines = false)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            RVisibility visibility = null;
            List<List<Tuple<int, double, int>>> RoomsPerRay;
            List<Autodesk.Revit.DB.Line> Lines;
            // CalculateRoomVisibility works from the isovist alone and fills RoomsPerRay and Lines
            // through out parameters. Only RoomsPerRay, of those two, is passed on in the result.
            visibility = CObjectVisibility.CalculateRoomVisibility(Isovist, out RoomsPerRay, out Lines);

            stopwatch.Stop();
            long miliseconds = stopwatch.ElapsedMilliseconds;
            if (ColorLines)
            {
                // In this node CreateColors runs only when lines are colored. It runs after the
                // old lines are cleared and before the 10 line styles that ColorLines then uses
                // are generated.
                CObjectVisibility.ClearAnalysysLines();
                 CObjectVisibility.CreateColors();
                CObjectVisibility.GenerateLineStyles(10);
                CObjectVisibility.ColorLines(visibility, 10);
            }
            else
            {
                CObjectVisibility.ClearAnalysysLines();

            }
            return new Dictionary<string, object>
            {
                { "Visibility", visibility },
                { "RoomsPerRay", RoomsPerRay }
            };
        }


        /// <summary>
        /// Helper methods
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        // A GUIHelpers.Forms.LineTooltip, typed late-bound so that the class loads where WPF is not installed.
        public static dynamic LineTooltipWindow = null;
        /// <summary>
        /// Holds the style name and id of the model line last found under the cursor, as text.
        /// IdlingHandler sets it.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static string CurrentLine = "";
        /// <summary>
        /// Holds the integer id of that line. It stays -1 until a line is found, and Tooltip
        /// returns it as text.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static int CurrentLineId = -1;
        /// <summary>
        /// The hit count shown in the tooltip. It starts at -1 until GetReverceRays sets it.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static int HitCount = -1;
        /// <summary>
        /// The hit percentage shown in the tooltip, with at most two decimals. It starts at -1
        /// until GetReverceRays sets it.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static double HitPerc = -1;
        /// <summary>
        /// Caller-defined tooltip text, produced by the callback passed to GetReverceRays, or empty
        /// when none is given.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public static string Custom = "";
        /// <summary>
        /// Groups results by the value of one chosen property, so LINQ distinct or grouping calls
        /// can treat two results with the same value as one.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public class UngrouppedResultComparer : IEqualityComparer<UngrouppedResult>
        {
            string GroupProperty = "";
            public UngrouppedResultComparer(string groupProperty)
            {
                GroupProperty = groupProperty;
            }
            /// <summary>
            /// Equality and the hash depend only on the grouping property, with a missing key
            /// treated as the text "null".
            /// </summary>
            public bool Equals(UngrouppedResult x, UngrouppedResult y)
            {
                // A result that lacks the property and one whose property holds the literal text
                // "null" therefore compare equal.
                string x_ = "null";
                string y_ = "null";
                if (x.Properties.ContainsKey(GroupProperty))
                    x_ = x.Properties[GroupProperty];
                if (y.Properties.ContainsKey(GroupProperty))
                    y_ = y.Properties[GroupProperty];
                return x_ == y_;
            }

            public int GetHashCode(UngrouppedResult x)
            {
                string x_ = "null";
                if (x.Properties.ContainsKey(GroupProperty))
                    x_ = x.Properties[GroupProperty];
                // A present key with a null value hashes to 0, while a missing key hashes as the
                // string "null". Equals also treats these two cases as different, so the hash
                // stays consistent with Equals.
                return x_ == null ? 0 : x_.GetHashCode();
            }
        }
        [IsVisibleInDynamoLibrary(false)]
        public static string Tooltip(bool Off = false)
        {
            UIApplication uiApp = DocumentManager.Instance.CurrentUIApplication;
            if (!Off)
            {
                Document doc = DocumentManager.Instance.CurrentDBDocument;
                // The idling handler is not attached directly. DocumentChangedHandler attaches it on the
                // first DocumentChanged event and then detaches itself, so the tooltip only starts
                // tracking after the model has changed once. The handler is hooked once, and a
                // window still open from an earlier call is closed.
                uiApp.Application.DocumentChanged -= DocumentChangedHandler;
                uiApp.Application.DocumentChanged += DocumentChangedHandler;
                if (LineTooltipWindow != null) LineTooltipWindow.Close();
                LineTooltipWindow = new GUIHelpers.Forms.LineTooltip();
            }
            else
            {
                // The window is hidden, then closed, and the field is reset, so the next call with
                // Off false creates a fresh window.
                if (LineTooltipWindow != null)
                {
                    LineTooltipWindow.Hide();
                    LineTooltipWindow.Close();
                    LineTooltipWindow = null;
                }
                // Turning the tooltip off removes the idling handler and a DocumentChanged
                // subscription still pending from an earlier call.
                uiApp.Idling -= IdlingHandler;
                uiApp.Application.DocumentChanged -= DocumentChangedHandler;
            }
            // CurrentLineId is not reset when the tooltip is turned off. The text returned is the
            // id from the most recent idle pass that found a line, or "-1" if none ever did.
            return $"{CurrentLineId}";
        }
        [IsVisibleInDynamoLibrary(false)]
        public static List<DSCore.Color> MapColors(List<DSCore.Color> dsgColors, List<double> values, int numOfGroups)
        {
            var groups = new List<DSCore.Color>();

            var range1d = DSCore.ColorRange1D.ByColorsAndParameters(dsgColors, new List<double> { });
            var parameterPerGroup = 1.0 / numOfGroups;
            var parameterPerColor = 1.0 / (numOfGroups - 1);

            var max = values.Max();
            foreach (var d in values)
            {
                var band = (int)(Utils.Map(d, 0, max, 0, 1) / parameterPerColor);
                var color = DSCore.ColorRange1D.GetColorAtParameter(range1d, 1 - band * parameterPerColor);
                groups.Add(color);
            }
            return groups;
        }
        [IsVisibleInDynamoLibrary(false)]
        private static void DocumentChangedHandler(object sender, DocumentChangedEventArgs e)
        {
            // Hooks IdlingHandler once the model has changed, removing any earlier hook first so
            // that repeated runs leave a single subscription. It then unsubscribes itself, so it
            // runs at most once per Tooltip call.
            UIApplication uiApp = DocumentManager.Instance.CurrentUIApplication;
            UIDocument uiDoc = uiApp.ActiveUIDocument;

            uiApp.Idling -= IdlingHandler;
            uiApp.Idling += new EventHandler<IdlingEventArgs>(
               IdlingHandler);

            uiApp.Application.DocumentChanged -= DocumentChangedHandler;
        }

        [IsVisibleInDynamoLibrary(false)]
        public static double GetRandomNumber(double minimum, double maximum)
        {
            // Returns a value in the range [minimum, maximum). For example, with 0.1 and 0.2, a
            // NextDouble of 0.5 gives 0.15.
            Random random = new Random();
            return random.NextDouble() * (maximum - minimum) + minimum;
        }
        [IsVisibleInDynamoLibrary(false)]
        public static void IdlingHandler(object sender, IdlingEventArgs args)
        {
            // Only model lines whose style name contains this text are tested, so lines drawn in
            // any other style never bring up the tooltip.
            string lineStyleName = "HitsLineStyle";

            UIApplication uiApp = sender as UIApplication;

            UIDocument uiDoc = uiApp.ActiveUIDocument;

            // With no active document, the handler unsubscribes itself. Tracking then stays off
            // until Tooltip is called again and the model changes.
            if (uiDoc == null)
            {
                uiApp.Idling -= IdlingHandler;
                return;
            }

            Document doc = uiDoc.Document;
            Autodesk.Revit.DB.View view = doc.ActiveView;

            // Get UIView from UIDocument and id

            UIView uiView = GetActiveUiView(uiDoc);

            // Get mouse position on screen
            System.Drawing.Point cursorUI = System.Windows.Forms.Cursor.Position;
            // The cursor is turned into fractions of the view window measured from its left and
            // bottom edges. For example, with Left 100, Right 900 and cursor X 500, xs is 0.5.
            // With Top 50, Bottom 650 and cursor Y 350, height is -600 and ys is (350 - 650) /
            // -600 = 0.5. Because screen Y grows downwards, ys increases towards the top.
            Autodesk.Revit.DB.Rectangle view_UIRectangle = uiView.GetWindowRectangle();

            int xtop = view_UIRectangle.Top;
            int ybottom = view_UIRectangle.Bottom;
            double width = view_UIRectangle.Right - view_UIRectangle.Left;
            double height = view_UIRectangle.Top - view_UIRectangle.Bottom;

            double xs = ((double)cursorUI.X - view_UIRectangle.Left) / width;
            double ys = ((double)cursorUI.Y - ybottom) / height;

            // Get current zoom corners
            IList<XYZ> corners = uiView.GetZoomCorners();
            // GetZoomCorners returns the lower-left and upper-right corners of the visible area in
            // model coordinates. The fractions scale their X and Y difference, and Z comes from
            // the first corner, which fits a plan view. For example, with p0.X 0 and d.X 40, an xs
            // of 0.5 gives X 20.
            XYZ p0 = corners[0];
            XYZ p1 = corners[1];
            XYZ d = p1 - p0;

            //any DSG point or XY point with same Z as view direction (plan)
            XYZ cursorPosition = p0 + xs * d.X * XYZ.BasisX + ys * d.Y * XYZ.BasisY;

            //imaginary line getting initialized here
            var start = cursorPosition - new XYZ(GetRandomNumber(0.1, 0.2), GetRandomNumber(0.1, 0.3), 0);
            // A short probe segment is laid across the cursor point in X and Y, starting 0.1 to
            // 0.3 internal units before it and ending 0.2 to 0.4 units after it, with new random
            // offsets on every pass. A line counts as hovered when it crosses this probe, not only
            // when it lies exactly under the cursor.
            var end = cursorPosition + new XYZ(GetRandomNumber(0.2, 0.3), GetRandomNumber(0.2, 0.4), 0);
            //Create ElementCategoryFilter
            ElementCategoryFilter linesFilter = new ElementCategoryFilter(BuiltInCategory.OST_Lines);
            //Apply filter.
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            // Every element in the Lines category is collected again on each idle pass, so newly
            // drawn analysis lines are picked up without any refresh.
            var elements = collector.WherePasses(linesFilter).ToElements();
            var lineFound = false;
            foreach (var element in elements)
            {
                var modelLine = element as ModelLine;
                if (modelLine != null && modelLine.LineStyle.Name.Contains(lineStyleName))
                {
                    //for revit lines
                    XYZ pt1 = modelLine.GeometryCurve.GetEndPoint(0);
                    XYZ pt2 = modelLine.GeometryCurve.GetEndPoint(1);
                    // Only the XY coordinates are compared, so the test ignores the height of the
                    // line.
                    if (LineIntersection(pt1.X, pt1.Y, pt2.X, pt2.Y, start.X, start.Y, end.X, end.Y))
                    {
                        //get screen size
                        System.Drawing.Rectangle resolution = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                        // Each factor is the ratio of physical pixels to WPF device-independent
                        // units. For example, 3840 pixels over a width of 1920 gives 2, so a
                        // cursor at pixel 1000 places the window at 1000 / 2 + 10 = 510.
                        double dpiXF = ((double)resolution.Width / SystemParameters.PrimaryScreenWidth);
                        double dpiYF = ((double)resolution.Height / SystemParameters.PrimaryScreenHeight);


                        // LineTooltipWindow is typed dynamic, so these members are resolved only
                        // at run time. The labels show the values last stored by GetReverceRays;
                        // this handler itself only updates CurrentLine and CurrentLineId.
                        LineTooltipWindow.Show();
                        LineTooltipWindow.Activate();
                        LineTooltipWindow.ScrollV.Focus();
                        CurrentLine = $"{modelLine.LineStyle.Name} {modelLine.Id}";
                        CurrentLineId = modelLine.Id.IntegerValue;
                        LineTooltipWindow.HitCountValLabel.Content = HitCount;
                        LineTooltipWindow.HitPercValLabel.Content = $"{HitPerc:0.##}";
                        LineTooltipWindow.CustomValLabel.Content = Custom;

                        LineTooltipWindow.Left = cursorUI.X / dpiXF + 10;
                        LineTooltipWindow.Top = cursorUI.Y / dpiYF + 10;
                        lineFound = true;
                        // The first matching line in collector order wins, even if several lines
                        // cross the probe.
                        break;
                    }
                }
            }
            if (!lineFound)
            {
                // The window is hidden, not closed, so it can be shown again on a later idle pass.
                LineTooltipWindow.Hide();
            }
        }
        [IsVisibleInDynamoLibrary(false)]
        public static List<int> GetReverceRays(RVisibility Visibility, int LineId, Func<int, object, object> TooltipText)
        {
            // The position of LineId in ElementLinesToModelLinesIds is also the index of its
            // element line. Every ray whose RayToLineIdPerRay entry equals that position is
            // returned. For example, with ids [-1, 501, 502] and LineId 502, the position is 2.
            // With RayToLineIdPerRay [2, 0, 2, 1], the method returns rays [0, 2].
            List<int> raysPerLine = new List<int>();
            int positionInList = -1;
            for (int i = 0; i < Visibility.ElementLinesToModelLinesIds.Count; i++)
            {
                if (Visibility.ElementLinesToModelLinesIds[i] == LineId)
                {
                    positionInList = i;
                    break;
                }
            }
            // A line id not in the list has no rays.
            if (positionInList == -1) return raysPerLine;

            for (int i = 0; i < Visibility.RayToLineIdPerRay.Count(); i++)
            {
                if (Visibility.RayToLineIdPerRay[i] == positionInList)
                    raysPerLine.Add(i);
            }
            // As side effects, the hit percentage, hit count and custom text are stored in the
            // static fields that the tooltip window displays.
            HitPerc = Visibility.RayHitsPerLinePercentage[positionInList];
            HitCount = Visibility.LinesHitCounts[positionInList];

            //custom part
            if (TooltipText != null)
                Custom = (string)TooltipText(positionInList, Visibility);
            else
                Custom = "";

            return raysPerLine;
        }
        /// <summary>
        /// Finds the open UIView showing the active view. It returns null when none of the open
        /// views matches.
        /// </summary>
        private static UIView GetActiveUiView(UIDocument uidoc)
        {
            // Get document and active view
            Document doc = uidoc.Document;
            Autodesk.Revit.DB.View view = doc.ActiveView;

            // Get UIView associated with the view
            IList<UIView> uiviews = uidoc.GetOpenUIViews();
            UIView uiView = null;
            foreach (UIView uv in uiviews)
            {
                if (uv.ViewId.Equals(view.Id))
                {
                    uiView = uv;
                    break;
                }
            }
            return uiView;
        }
        [IsVisibleInDynamoLibrary(false)]

        public static bool LineIntersection
            (
            double start_1_X, double start_1_Y,
            double end_1_X, double end_1_Y,
            double start_2_X, double start_2_Y,
            double end_2_X, double end_2_Y
            )
        {
            // Solves the two segments in parametric form. ua is the position along the first
            // segment and ub the position along the second, with 0 at the start and 1 at the end.
            // They cross, endpoints included, when both lie in [0, 1]. For example, (0,0)-(2,2)
            // against (0,2)-(2,0) gives a denominator of -8 and ua = ub = 0.5, which is the
            // crossing at (1,1).
            var denominator = ((end_2_Y - start_2_Y) * (end_1_X - start_1_X)) - ((end_2_X - start_2_X) * (end_1_Y - start_1_Y));
            var ua = (((end_2_X - start_2_X) * (start_1_Y - start_2_Y)) - ((end_2_Y - start_2_Y) * (start_1_X - start_2_X))) / denominator;
            var ub = (((end_1_X - start_1_X) * (start_1_Y - start_2_Y)) - ((end_1_Y - start_1_Y) * (start_1_X - start_2_X))) / denominator;

            // The operands are doubles, so a zero denominator above yields infinity or NaN instead
            // of throwing. This check then reports parallel and collinear segments as not
            // crossing, even where they overlap.
            if (denominator == 0)
                return false;
            if (ua >= 0 && ua <= 1 && ub >= 0 && ub <= 1)
            {
                return true;
            }
            else
                return false;
        }

        [MultiReturn(new[] { "ParameterHitsPerPoint", "ParameterPercentage" })]
        private static Dictionary<string, object> ByProperty(Geometry Geometry, CMap Section, List<Autodesk.DesignScript.Geometry.Point> VantagePoints, Vector3d[][] HitPoints, List<string> ParametersToInclude,
            int[][] HitIndexes, string GroupByParameter = "VisibilityTag", string VisibilityTag = "VisibilityTag")
        {
            // HitIndexes[i] lists the element ids hit from vantage point i, and an id may repeat.
            // Each id becomes one UngrouppedResult holding its ElementId, its VisibilityTag value
            // and any requested parameters found on the instance or its type. These results are
            // then grouped by GroupByParameter.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            Document doc = DocumentManager.Instance.CurrentDBDocument;
            //proper room visibility
            ElementCategoryFilter roomsFilter = new ElementCategoryFilter(BuiltInCategory.OST_Rooms);
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            var Rooms = collector.WherePasses(roomsFilter).WhereElementIsNotElementType().ToElements();


            var ParameterHitsPerPoint = new List<List<UngrouppedResult>>();
            var groupedPerPoint = new List<Dictionary<string, List<UngrouppedResult>>>();

            for (int i = 0; i < VantagePoints.Count(); i++)
            {
                ParameterHitsPerPoint.Add(new List<UngrouppedResult>());
                groupedPerPoint.Add(new Dictionary<string, List<UngrouppedResult>>());
                for (int j = 0; j < HitIndexes[i].Count(); j++)
                {

                    Element hitElement = doc.GetElement(new Autodesk.Revit.DB.ElementId(HitIndexes[i][j]));
                    // Ids that no longer resolve to an element are skipped, but they still count
                    // in the percentage denominator below.
                    if (hitElement == null)
                    {
                        continue;
                    }
                    ParameterSet paramSet = hitElement.Parameters;
                    ElementType elementType = doc.GetElement(hitElement.GetTypeId()) as ElementType;
                    // A hit element without an ElementType, such as a room, has no type parameters.
                    ParameterSet paramTypeSet = elementType?.Parameters;

                    UngrouppedResult specRes = new UngrouppedResult(new Autodesk.Revit.DB.ElementId(HitIndexes[i][j]));

                    specRes.Properties.Add("ElementId", HitIndexes[i][j].ToString());
                    foreach (Parameter param in paramSet)
                    {
                        if (param.Definition.Name.Equals(VisibilityTag))
                        {
                            specRes.Properties.Add(VisibilityTag, param.AsString());
                        }
                        if (ParametersToInclude != null && ParametersToInclude.Any(s => param.Definition.Name.Equals(s)))
                        {
                            specRes.Properties.Add(param.Definition.Name, param.AsValueString());
                        }
                    }
                    // Type parameters are searched only when the instance did not yield exactly
                    // ElementId, the tag and every requested parameter. With 3 requested
                    // parameters, a count of 5 entries skips the type search.
                    if (paramTypeSet != null && ParametersToInclude != null && specRes.Properties.Count != ParametersToInclude.Count + 2)
                    {
                        foreach (Parameter param in paramTypeSet)
                        {
                            if (ParametersToInclude != null && ParametersToInclude.Any(s => param.Definition.Name.Equals(s)))
                            {
                                specRes.Properties.Add(param.Definition.Name, param.AsValueString());
                            }
                        }
                    }
                    ParameterHitsPerPoint[i].Add(specRes);
                }

                var comparer = new UngrouppedResultComparer(GroupByParameter);

                // Each hit is worth 100 divided by the number of hits. For example, 40 hits give
                // 2.5 each, so a group of 8 hits gets 20 percent. An empty hit list creates no
                // groups, so this ratio is never applied.
                double ratio = 100.0 / HitIndexes[i].Count();
                var grouped = ParameterHitsPerPoint[i].GroupBy(x => (x.Properties.ContainsKey(GroupByParameter)) ? x.Properties[GroupByParameter] : "null");
                var groups = new Dictionary<string, List<UngrouppedResult>>();
                foreach (var group in grouped)
                {
                    // The dictionary key is the formatted summary, such as "Name A;Count 8;Percent
                    // 20.00%". A group is therefore looked up by its full text and not by its
                    // property value alone.
                    groups.Add(new RoomPercentResult() { Name = group.Key, Count = group.Count(), Percent = group.Count() * ratio }.ToString(), group.ToList());
                }
                groupedPerPoint[i] = groups;
            }

            stopwatch.Stop();
            long miliseconds = stopwatch.ElapsedMilliseconds;
            return new Dictionary<string, object>
            {
                { "ParameterHitsPerPoint",  ParameterHitsPerPoint},
                { "ParameterPercentage", groupedPerPoint },
            };
        }

        [MultiReturn(new[] { "ParameterPercentage" })]
        private static Dictionary<string, object> GroupResultsByParameter(List<UngrouppedResult> Results, string GroupByParameter)
        {
            // The grouping is the same as in ByProperty, but no percentage is computed, so every
            // key ends in "Percent 0.00%".
            var grouped = Results.GroupBy(x => (x.Properties.ContainsKey(GroupByParameter)) ? x.Properties[GroupByParameter] : "null");
            var groups = new Dictionary<string, List<UngrouppedResult>>();
            foreach (var group in grouped)
            {
                groups.Add(new RoomPercentResult() { Name = group.Key, Count = group.Count() }.ToString(), group.ToList());
            }
            return new Dictionary<string, object>
            {
                { "ParameterPercentage", groups },
            };
        }

        [IsVisibleInDynamoLibrary(false)]
        private class RoomPercentResult
        {
            /// <summary>
            /// Name holds the grouping value, or "null" for results without the property. Count is
            /// the number of hits in the group, and Percent is its share of all hits.
            /// </summary>
            public string Name;
            public int Count;
            public double Percent;
            public override string ToString()
            {
                // Percent is always shown with two decimals and a percent sign, for example 20
                // becomes "20.00%".
                return string.Format("Name {0};Count {1};Percent {2}%", Name, Count, $"{Percent:0.00}");
            }
        }
        [IsVisibleInDynamoLibrary(false)]
        public class UngrouppedResult
        {
            /// <summary>
            /// Holds the id of the hit element.
            /// </summary>
            public Autodesk.Revit.DB.ElementId ElementId;
            /// <summary>
            /// Maps parameter names to their text values. Keys are unique, so each parameter name
            /// appears at most once per result.
            /// </summary>
            public Dictionary<string, string> Properties;
            public UngrouppedResult(Autodesk.Revit.DB.ElementId ElementId)
            {
                this.ElementId = ElementId;
                Properties = new Dictionary<string, string>();
            }
            public override string ToString()
            {
                // Renders the properties as key=value pairs joined by semicolons, followed by two
                // trailing spaces, for example "ElementId=12;VisibilityTag=A  ".
                return string.Join(";", Properties.Select(x => x.Key + "=" + x.Value).ToArray()) + "  ";
            }
        }
    }
}
