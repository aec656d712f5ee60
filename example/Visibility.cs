// The object and room visibility step of the start: the 2D isovist's rays against the cabinet,
// general visibility with colours, its custom variant, room visibility, and the perspective camera.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SpatialAnalysisDynamo;
using DS = Autodesk.DesignScript.Geometry;
using RE = Revit.Elements;

namespace Example
{
    static partial class Program
    {
        /// <summary>
        /// Runs the object visibility steps when a 2D isovist exists, then moves the perspective
        /// camera and reads its orientation back from Revit.
        /// </summary>
        static partial void Visibility(Graph g)
        {
            // Looks up a model element by integer id and wraps it as a Dynamo element.
            Func<int, RE.Element> el = id => RE.Element.Wrap(g.Doc.GetElement(new ElementId(id)));
            if (g.Isovist2D == null)
                Console.WriteLine("== ObjectVisibility: skipped, there is no 2D isovist");
            else
                ObjectVisibilities(g, el);

            Console.WriteLine("== General.MoveCameraAlongPath (eye (3.048, 3.048, 1.6) m, direction (1, 0.5, 0))");
            // The cast assumes element 901 is a perspective view and throws if it is not.
            var camera = (RE.Views.PerspectiveView)el(901);
            General.MoveCameraAlongPath(camera, DS.Point.ByCoordinates(3.048, 3.048, 1.6), DS.Vector.ByCoordinates(1, 0.5, 0));
            // The orientation is read back from the Revit view, so the eye position it prints is
            // in feet.
            var o = ((View3D)camera.InternalElement).GetOrientation();
            Console.WriteLine("  {0}: eye {1} ft, forward {2}, up {3}, Far Clip Active {4}", camera.Name, o.EyePosition, o.ForwardDirection, o.UpDirection,
                camera.InternalElement.LookupParameter("Far Clip Active").AsInteger());
        }

        /// <summary>
        /// Intersections of the isovist rays with the cabinet are computed once and passed to each
        /// later visibility call.
        /// </summary>
        static void ObjectVisibilities(Graph g, Func<int, RE.Element> el)
        {
            var iso = g.Isovist2D;
            // The cabinet, element 500, is the only object tested.
            var cabinet = new List<RE.Element> { el(500) };
            Console.WriteLine("== ObjectVisibility.CalculateVisibilityRays (2D isovist, cabinet)");
            // Uses the same 3D view, element 900, that the graph builders use.
            var hits = (List<RIntersection>)ObjectVisibility.CalculateVisibilityRays(cabinet, iso, (RE.Views.View3D)el(900))["Intersections"];
            Console.WriteLine("  {0} intersections of {1} rays", hits.Count, iso.RaysFt.Count);

            Console.WriteLine("== ObjectVisibility.GeneralVisibility (ColorElements, ColorLines)");
            var vis = (RVisibility)ObjectVisibility.GeneralVisibility(cabinet, iso, hits, g.Geometry, g.Section, 0, 1, 0, true, true)["Visibility"];
            PrintHits(g, vis);
            // Lists the line subcategories whose names start with "HitsLineStyle", each with its
            // colour.
            var styles = g.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories.Where(c => c.Name.StartsWith("HitsLineStyle"));
            Console.WriteLine("  line styles: {0}", string.Join(" ", styles.Select(c => c.Name + c.LineColor)));
            // Reads the graphic overrides on the cabinet in the active view, and resolves the
            // surface pattern id to its element name.
            var ogs = g.Doc.ActiveView.GetElementOverrides(new ElementId(500));
            Console.WriteLine("  override on the cabinet in {0}: colour {1}, pattern {2}", g.Doc.ActiveView.Name, ogs.SurfaceForegroundPatternColor,
                g.Doc.GetElement(ogs.SurfaceForegroundPatternId).Name);

            Console.WriteLine("== ObjectVisibility.GeneralVisibilityCustom (Dynamo lines, then model lines)");
            // With the last argument true the result is read from "DSGLines" as Dynamo lines; with
            // false, below, it is read from "Visibility".
            var lines = (List<DS.Line>)ObjectVisibility.GeneralVisibilityCustom(cabinet, iso, hits, g.Geometry, g.Section, 0, true)["DSGLines"];
            Console.WriteLine("  {0} Dynamo lines (m), first: {1}-{2}", lines.Count, P(lines[0].StartPoint), P(lines[0].EndPoint));
            vis = (RVisibility)ObjectVisibility.GeneralVisibilityCustom(cabinet, iso, hits, g.Geometry, g.Section, 0, false)["Visibility"];
            PrintHits(g, vis);

            Console.WriteLine("== ObjectVisibility.RoomVisibility (ColorLines)");
            vis = (RVisibility)ObjectVisibility.RoomVisibility(iso, true)["Visibility"];
            PrintHits(g, vis);
            // Rays to no room are taken as the total ray count minus the summed per-room hit
            // counts.
            Console.WriteLine("  rays to no room: {0}", iso.RaysFt.Count - vis.ElementsHitCounts.Sum());
        }

        /// <summary>Hits per element and per line, with the model line drawn for it.</summary>
        static void PrintHits(Graph g, RVisibility vis)
        {
            // ElementIds and ElementsHitCounts are read side by side by index.
            Console.WriteLine("  hits per element: {0}", string.Join(", ", vis.ElementIds.Select((id, i) => g.Doc.GetElement(new ElementId(id)).Name + " " + vis.ElementsHitCounts[i])));
            for (int i = 0; i < vis.ElementLines.Count; i++)
            {
                var line = vis.ElementLines[i];
                // The list of model line ids may be shorter than the list of lines. A line past
                // its end, or an id that does not resolve to a ModelLine, prints without a model
                // line.
                var model = i < vis.ElementLinesToModelLinesIds.Count ? g.Doc.GetElement(new ElementId(vis.ElementLinesToModelLinesIds[i])) as ModelLine : null;
                Console.WriteLine("  line ({0:0.##}, {1:0.##})-({2:0.##}, {3:0.##}) ft: {4} hits{5}", line.Start.X, line.Start.Y, line.End.X, line.End.Y, vis.LinesHitCounts[i],
                    model == null ? "" : $", model line {model.Id} in {model.LineStyle.Name}");
            }
        }
    }
}
