// Stand-in for the Revit application opening a model (a CAD host, not rebuilt): the model is a
// plain JSON file in feet, read into a Document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {

        /// <summary>
        /// Reads {"elements": [...]}; each element has "class" (Floor, FloorType, Wall, WallType,
        /// FamilyInstance, FamilySymbol, Room, Level, Material, View3D, ViewPlan, ViewFamilyType,
        /// Element, FillPatternElement, Stairs, StairsRun, MultistoryStairs), optional "id", "category" (a BuiltInCategory name), "name", "typeId",
        /// "levelId", "params" (name: number, string or {"elementId": id, "group", "type"}),
        /// "builtInParams" (BuiltInParameter name: value), "solids" ([{"loop": [[x, y], ...],
        /// "zmin", "zmax"}]), "instance" (solids through a GeometryInstance), "origin" and "rotation" (degrees about Z: where the family's
        /// coordinates, in which its solids are then given, stand), "location" ([x, y, z]
        /// or [[x, y, z], [x, y, z]]), "elevation" (levels), "transparency" (materials),
        /// "boundary" (rooms: [{"start": [x, y], "end": [x, y], "element": id}]), "viewFamily",
        /// "perspective", "eye", "forward", "up" (views), "stairs" (a run: its stairs' id; a
        /// multistory stairs: the ids of its stairs).
        /// </summary>
        public Document OpenDocumentFile(string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var doc = new Document { Application = this };
            foreach (JObject j in json["elements"])
            {
                Element e = Create((string)j["class"] ?? "Element");
                string cat = (string)j["category"];
                BuiltInCategory bic = cat == null ? Default(e) : (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), cat);
                doc.Add(e, bic, (string)j["name"], (int?)j["id"] ?? 0);
                Fill(doc, e, j);
            }
            if (doc.ActiveView == null) doc.ActiveView = doc.All.OfType<ViewPlan>().FirstOrDefault();
            return doc;
        }

        static Element Create(string cls)
        {
            switch (cls)
            {
                case "Floor": return new Floor();
                case "FloorType": return new FloorType();
                case "Wall": return new Wall();
                case "WallType": return new WallType();
                case "FamilyInstance": return new FamilyInstance();
                case "FamilySymbol": return new FamilySymbol();
                case "Room": return new Room();
                case "Level": return new Level();
                case "Material": return new Material();
                case "View3D": return new View3D();
                case "ViewPlan": return new ViewPlan();
                case "ViewFamilyType": return new ViewFamilyType();
                case "Element": return new Element();
                case "FillPatternElement": return new FillPatternElement();
                case "Stairs": return new Stairs();
                case "StairsRun": return new StairsRun();
                case "MultistoryStairs": return new MultistoryStairs();
                default: throw new ArgumentException("Unknown element class " + cls);
            }
        }

        static BuiltInCategory Default(Element e)
        {
            if (e is Room) return BuiltInCategory.OST_Rooms;
            if (e is Level) return BuiltInCategory.OST_Levels;
            if (e is Material) return BuiltInCategory.OST_Materials;
            if (e is View) return BuiltInCategory.OST_Views;
            return BuiltInCategory.INVALID;
        }

        static XYZ Xyz(JToken t) => new XYZ((double)t[0], (double)t[1], t.Count() > 2 ? (double)t[2] : 0);

        static void Fill(Document doc, Element e, JObject j)
        {
            if (j["typeId"] != null) e.TypeId = new ElementId((int)j["typeId"]);
            if (j["levelId"] != null) e.LevelId = new ElementId((int)j["levelId"]);
            foreach (var p in (j["params"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (p.Value is JObject o)
                {
                    var par = e.AddParameter(p.Name, StorageType.ElementId, new ElementId((int)o["elementId"]));
                    if (o["group"] != null) par.Definition.ParameterGroup = (BuiltInParameterGroup)Enum.Parse(typeof(BuiltInParameterGroup), (string)o["group"]);
                    if (o["type"] != null) par.Definition.ParameterType = (ParameterType)Enum.Parse(typeof(ParameterType), (string)o["type"]);
                }
                else if (p.Value.Type == JTokenType.Integer) e.AddParameter(p.Name, StorageType.Integer, (int)p.Value);
                else if (p.Value.Type == JTokenType.Float) e.AddParameter(p.Name, StorageType.Double, (double)p.Value);
                else e.AddParameter(p.Name, StorageType.String, (string)p.Value);
            }
            foreach (var p in (j["builtInParams"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                e.AddParameter(p.Name, StorageType.Integer, (int)p.Value, (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), p.Name));
            e.SolidsInInstance = (bool?)j["instance"] ?? false;
            if (j["origin"] != null) e.Placement = Transform.CreateTranslation(Xyz(j["origin"])).Multiply(Transform.CreateRotationAtPoint(XYZ.BasisZ, ((double?)j["rotation"] ?? 0) * Math.PI / 180, XYZ.Zero));
            foreach (JObject s in j["solids"] ?? new JArray())
                e.Solids.Add(new Solid(s["loop"].Select(q => new[] { (double)q[0], (double)q[1] }).ToList(), (double)s["zmin"], (double)s["zmax"], e).Transformed(e.Placement));
            var loc = j["location"];
            if (loc != null) e.Location = loc[0] is JArray ? (Location)new LocationCurve(Line.CreateBound(Xyz(loc[0]), Xyz(loc[1]))) : new LocationPoint(Xyz(loc));

            switch (e)
            {
                case Level l: l.Elevation = (double?)j["elevation"] ?? 0; break;
                case Material m: m.Transparency = (int?)j["transparency"] ?? 0; break;
                case ViewFamilyType t: t.ViewFamily = (ViewFamily)Enum.Parse(typeof(ViewFamily), (string)j["viewFamily"]); break;
                case Room r:
                    double z = (r.Location as LocationPoint)?.Point.Z ?? 0;
                    foreach (JObject b in j["boundary"] ?? new JArray())
                    {
                        var s = Xyz(b["start"]); var en = Xyz(b["end"]);
                        var id = b["element"] == null ? null : new ElementId((int)b["element"]);
                        r.Boundary.Add(new BoundarySegment(Line.CreateBound(new XYZ(s.X, s.Y, z), new XYZ(en.X, en.Y, z)), id));
                    }
                    break;
                case View3D v:
                    v.IsPerspective = (bool?)j["perspective"] ?? false;
                    if (j["eye"] != null) v.Orientation = new ViewOrientation3D(Xyz(j["eye"]), Xyz(j["up"]), Xyz(j["forward"]));
                    if (v.IsPerspective) v.AddParameter("Far Clip Active", StorageType.Integer, 1, BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
                    break;
                case ViewPlan p: p.ViewType = ViewType.FloorPlan; break;
                case StairsRun sr: if (j["stairs"] != null) sr.StairsId = new ElementId((int)j["stairs"]); break;
                case MultistoryStairs ms: foreach (var id in j["stairs"] ?? new JArray()) ms.StairsIds.Add(new ElementId((int)id)); break;
            }
        }
    }
}
