/*
 * Turns Revit elements into face and line data for spatial analysis and writes that data as OBJ
 * files in the temp folder. PrepareGeometry runs first: it picks elements by category and sorts
 * each element's faces into walkable (FaceIdsAnalysis), blocking (FaceIdsObstacle) and
 * downward-facing (FaceIdsProject) groups. Those faces are appended to Faces, and a face's
 * position there is the id used by FacesToCategory, FaceToElements and the id lists.
 * CreateSceneObjFile then triangulates Faces in that order into SceneObjPath and records which
 * face each triangle came from. GenerateSectionLines cuts the same elements at one height through
 * a temporary section view and returns horizontal edge segments paired with their element ids.
 * CreateFake3DSceneFromLinesObjFile turns such segments into thin vertical strips in
 * SectionsObjPath.
 */
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using static SpatialAnalysisDynamo.GPU;
using Revit.Elements;
using Revit.GeometryConversion;
using RevitServices.Persistence;
using RevitServices.Transactions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitE = Revit.Elements.Element;

namespace SpatialAnalysisDynamo
{
    [IsVisibleInDynamoLibrary(false)]
    public class Geometry
    {
        /// <summary>
        /// Every element PrepareGeometry accepted, keyed by its integer id. GenerateSectionLines
        /// reads the keys to rebuild the element ids it cuts, so this must be filled before that
        /// call. Dictionary.Add throws on a repeated key, and each element passes only one category
        /// filter, so each id is added once per run.
        /// </summary>
        public Dictionary<int, Autodesk.Revit.DB.Element> ElementIds;
        /// <summary>
        /// Collected faces in the order AddFace appended them. A face's index here is its id in
        /// FacesToCategory, FaceToElements, FaceIdsProject, FaceIdsObstacle and FaceIdsAnalysis,
        /// and CreateSceneObjFile walks this list to build TrianglesToFaces. This is null until
        /// PrepareGeometry has run.
        /// </summary>
        public List<Autodesk.Revit.DB.Face> Faces;
        /// <summary>
        /// Face id to the category given to AddFace. This is not always the element's own category:
        /// floors whose function parameter is 1 are stored as OST_Walls, and generic models are
        /// stored as OST_Mass.
        /// </summary>
        public Dictionary<int, Autodesk.Revit.DB.BuiltInCategory> FacesToCategory;
        /// <summary>
        /// Element integer id to the category under which PrepareGeometry handled it. Generic
        /// models are stored here as OST_Mass, and multistory stairs as OST_Stairs.
        /// </summary>
        public Dictionary<int, Autodesk.Revit.DB.BuiltInCategory> ElementsToCategory;
        /// <summary>
        /// PrepareGeometry replaces this with a new empty dictionary each run.
        /// </summary>
        public Dictionary<int, int> FaceRayHitsNumber;
        /// <summary>
        /// Face id to the element that produced the face. For multistory stairs this is the
        /// multistory element, not the individual stair its geometry came from.
        /// </summary>
        public Dictionary<int, Autodesk.Revit.DB.ElementId> FaceToElements;
        /// <summary>
        /// PrepareGeometry replaces this with a new empty dictionary each run.
        /// </summary>
        public Dictionary<int, bool> FaceToVisibility;
        /// <summary>
        /// Global ids of faces that point straight down, taken from walls and columns only.
        /// </summary>
        public List<int> FaceIdsProject;
        /// <summary>
        /// Global ids of blocking faces: wall, column, door, window, panel, mullion, roof and mass
        /// faces, side and bottom faces of ramps, and top faces of floors whose function parameter
        /// is 1.
        /// </summary>
        public List<int> FaceIdsObstacle;
        /// <summary>
        /// Global ids of walkable faces: top faces of other floors, ramps and stair runs, and
        /// treads and landings of multistory stairs.
        /// </summary>
        public List<int> FaceIdsAnalysis;
        public KDNode Tree;
        /// <summary>
        /// Number of triangles CreateSceneObjFile wrote. It is set only after the file write
        /// succeeds.
        /// </summary>
        public int TrianglesCount;
        /// <summary>
        /// Triangle index in the scene OBJ to face id. For example, face 0 with 2 triangles and
        /// face 1 with 3 triangles give [0, 0, 1, 1, 1].
        /// </summary>
        public List<int> TrianglesToFaces;
        /// <summary>
        /// The temp folder path plus a fixed prefix plus GUID. Each call gives the same path for
        /// the same GUID, so later writes overwrite earlier files. The three path properties differ
        /// only by prefix.
        /// </summary>
        public string SceneObjPath { get { return Path.GetTempPath() + "revitscene" + GUID + ".obj"; } }
        public string SectionsObjPath { get { return Path.GetTempPath() + "revitsections" + GUID + ".obj"; } }
        public string VisibilityObjPath { get { return Path.GetTempPath() + "revitobjectvis" + GUID + ".obj"; } }
        /// <summary>
        /// Appended to each temp file name, so instances built with different values write to
        /// different files.
        /// </summary>
        public string GUID = "";


        /// <summary>
        /// Only stores GUID. All collections stay null until PrepareGeometry or CreateSceneObjFile
        /// creates them.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public Geometry(string GUID)
        {
            this.GUID = GUID;
        }

        /// <summary>
        /// Needs PrepareGeometry first, since it reads Faces. Triangles are appended face by face,
        /// in Faces order, and TrianglesToFaces gets one entry per triangle at the same time.
        /// Triangle k in the OBJ therefore belongs to face TrianglesToFaces[k]. Each call builds a
        /// new TrianglesToFaces, so the mapping always matches the file just written.
        /// </summary>
        public void CreateSceneObjFile()
        {
            // Get mesh for each face 
            List<Autodesk.Revit.DB.MeshTriangle> triangles = new List<Autodesk.Revit.DB.MeshTriangle>();
            TrianglesToFaces = new List<int>();
            for (int i = 0; i < Faces.Count; i++)
            {
                // Triangulate is called with no detail argument, so every face gets Revit's
                // default tessellation density.
                var mesh = Faces[i].Triangulate();
                for (int j = 0; j < mesh.NumTriangles; j++)
                {
                    triangles.Add(mesh.get_Triangle(j));
                    TrianglesToFaces.Add(i);
                }
            }
            // If the write throws, TrianglesToFaces has already been replaced but TrianglesCount
            // keeps its old value.
            WriteTrianglesToFile(triangles, SceneObjPath);

            TrianglesCount = triangles.Count();
        }

        /// <summary>
        /// Writes a Wavefront OBJ in which no vertex is shared: each triangle gets its own three
        /// vertex lines. All vertex lines come first, then all face lines. The coordinates are
        /// written as the mesh gives them, with no unit conversion.
        /// </summary>
        void WriteTrianglesToFile(List<Autodesk.Revit.DB.MeshTriangle> Triangles, string FilePath)
        {
            List<string> outList = new List<string>();
            List<string> verts = new List<string>();
            List<string> faces = new List<string>();
            for (int i = 0; i < Triangles.Count(); i++)
            {
                // Coordinates are narrowed to float and formatted with the current culture.
                // Replace(",", ".") turns a comma decimal separator into the point that OBJ
                // readers expect. A culture that uses commas for digit grouping would also have
                // those replaced.
                verts.Add(String.Format("v {0} {1} {2}",
                   (float)Triangles[i].get_Vertex(0).X,
                   (float)Triangles[i].get_Vertex(0).Y,
                   (float)Triangles[i].get_Vertex(0).Z
                    ).Replace(",", "."));
                verts.Add(String.Format("v {0} {1} {2}",
                    (float)Triangles[i].get_Vertex(1).X,
                    (float)Triangles[i].get_Vertex(1).Y,
                    (float)Triangles[i].get_Vertex(1).Z
                    ).Replace(",", "."));
                verts.Add(String.Format("v {0} {1} {2}",
                    (float)Triangles[i].get_Vertex(2).X,
                    (float)Triangles[i].get_Vertex(2).Y,
                    (float)Triangles[i].get_Vertex(2).Z
                    ).Replace(",", "."));

                // OBJ vertex indices start at 1. Triangle i uses the three vertices written for
                // it, 3i+1 to 3i+3. For example, triangle 2 refers to vertices 7, 8 and 9.
                faces.Add(String.Format("f {0} {1} {2}",
                   (i * 3) + 1,
                   (i * 3) + 2,
                   (i * 3) + 3)
                   );
            }
            outList.AddRange(verts);
            outList.AddRange(faces);
            // WriteAllLines creates the file or overwrites an existing one.
            System.IO.File.WriteAllLines(FilePath, outList);
        }

        /// <summary>
        /// Fills two parallel outputs: SectionLines[k] was cut from element
        /// SectionLinesToElementIds[k], and every branch adds to both lists together. Candidate
        /// elements are ElementIds, or LocalIds when given, that intersect a slab from Height-1 to
        /// Height. Their horizontal edges are read through a temporary section view and turned into
        /// segments, each category by its own rule. The view is deleted at the end.
        /// </summary>
        public void GenerateSectionLines(
            Autodesk.Revit.DB.BoundingBoxXYZ BoundingBoxFt,
            double Height,
            out List<SharedLine> SectionLines,
            out List<Autodesk.Revit.DB.ElementId> SectionLinesToElementIds,
            List<RevitE> LocalIds = null)
        {
            SectionLines = new List<SharedLine>();
            SectionLinesToElementIds = new List<Autodesk.Revit.DB.ElementId>();

            // ForceCloseTransaction ends any transaction Dynamo holds open. Without it, the Revit
            // Transactions below could not start, because only one can be open in a document at a
            // time.
            Autodesk.Revit.DB.Document doc = DocumentManager.Instance.CurrentDBDocument;
            TransactionManager.Instance.ForceCloseTransaction();

            // DEFINITION OF NEW VIEWPORT

            Autodesk.Revit.DB.BoundingBoxXYZ boundingBox;
            using (Autodesk.Revit.DB.Transaction transaction =
                new Autodesk.Revit.DB.Transaction(doc))
            {
                transaction.Start("Create view BoundingBox");

                boundingBox = new Autodesk.Revit.DB.BoundingBoxXYZ();
                double min_x = BoundingBoxFt.Min.X;
                double min_y = BoundingBoxFt.Min.Y;
                // The box spans the input footprint in X and Y and only one unit in Z, ending at
                // Height.
                double min_z = Height - 1;
                double max_x = BoundingBoxFt.Max.X;
                double max_y = BoundingBoxFt.Max.Y;
                double max_z = Height;
                // The box frame is turned half a turn about the X axis through the box centre.
                // This flips its Y and Z axes, which sets the orientation of the section created
                // from it.
                Autodesk.Revit.DB.XYZ sw_midpoint = new Autodesk.Revit.DB.XYZ((max_x + min_x) / 2, (max_y + min_y) / 2, (max_z + min_z) / 2);
                Autodesk.Revit.DB.XYZ x_axis = new Autodesk.Revit.DB.XYZ(1, 0, 0);
                Autodesk.Revit.DB.Transform tf = Autodesk.Revit.DB.Transform.CreateRotationAtPoint(x_axis, System.Math.PI, sw_midpoint);
                boundingBox.Transform = boundingBox.Transform.Multiply(tf);

                // Min and Max are padded by one unit in X and Y. For example, an input box from
                // (0,0) to (10,20) with Height 5 gives Min (-1,-1,4) and Max (11,21,5).
                boundingBox.Min = new Autodesk.Revit.DB.XYZ(min_x - 1, min_y - 1, min_z);
                boundingBox.Max = new Autodesk.Revit.DB.XYZ(max_x + 1, max_y + 1, max_z);

                transaction.Commit();
            }

            // The outline is built from the same Min and Max values. The filter keeps elements
            // whose bounding boxes intersect it.
            Autodesk.Revit.DB.Outline outline = new Autodesk.Revit.DB.Outline(boundingBox.Min, boundingBox.Max);
            Autodesk.Revit.DB.BoundingBoxIntersectsFilter box_filter = new Autodesk.Revit.DB.BoundingBoxIntersectsFilter(outline);

            // COLLECT THE ELEMENTS IN THE PORT

            List<Autodesk.Revit.DB.ElementId> elementIds = ElementIds.Select(s => new Autodesk.Revit.DB.ElementId(s.Key)).ToList();
            if (LocalIds != null)
            {
                elementIds = LocalIds.Select(s => s.InternalElement.Id).ToList();
            }

            // Revit's FilteredElementCollector throws when the id collection passed to it is
            // empty. An empty ElementIds, or an empty LocalIds, therefore stops the method here.
            var elementCollector = new Autodesk.Revit.DB.FilteredElementCollector(doc, elementIds)
                .WherePasses(box_filter)
                .ToElementIds();


            // CREATE VIEW SECTION

            Autodesk.Revit.DB.ViewFamilyType viewFamilyType = DocumentManager.Instance
                                                              .ElementsOfType<Autodesk.Revit.DB.ViewFamilyType>()
                                                              .FirstOrDefault(x => x.ViewFamily == Autodesk.Revit.DB.ViewFamily.Section);

            Autodesk.Revit.DB.ViewSection viewSection = null;

            using (Autodesk.Revit.DB.Transaction transaction =
                     new Autodesk.Revit.DB.Transaction(doc))
            {
                transaction.Start("Create View Section");

                viewSection = Autodesk.Revit.DB.ViewSection.CreateSection(doc, viewFamilyType.Id, boundingBox);
                viewSection.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.MODEL_GRAPHICS_STYLE).Set(1);

                transaction.Commit();
            }

            // UPDATE VISIBILITIES GRAPHIC OVERRIDES

            using (Autodesk.Revit.DB.Transaction transaction =
                     new Autodesk.Revit.DB.Transaction(doc))
            {
                transaction.Start("Set Mass visibility to true");

                Autodesk.Revit.DB.View view = viewSection;
                Autodesk.Revit.DB.Categories cats = view.Document.Settings.Categories;
                // The category is matched by its display name "Mass". Only the first
                // visibility-controllable match is switched on, so masses yield geometry under the
                // view-based options below.
                foreach (Autodesk.Revit.DB.Category cat in cats)
                {
                    if (cat.get_AllowsVisibilityControl(view) && cat.Name == "Mass")
                    {
                        cat.set_Visible(view, true);
                        break;
                    }
                }

                transaction.Commit();
            }


            // Tying the options to the section view makes get_Geometry return geometry as that
            // view shows it. IncludeNonVisibleObjects also brings in hidden objects. References
            // are not needed, since only edges and points are read.
            Autodesk.Revit.DB.Options zoptions = new Autodesk.Revit.DB.Options();
            zoptions.View = viewSection;
            zoptions.IncludeNonVisibleObjects = true;
            zoptions.ComputeReferences = false;

            // The category tests run in this order, and the first match wins. Doors and windows
            // are caught by the combined branch further down, before the later windows test is
            // reached.
            foreach (Autodesk.Revit.DB.ElementId StructuralElemID in elementCollector)
            {
                Autodesk.Revit.DB.GeometryElement geomElem = doc.GetElement(StructuralElemID).get_Geometry(zoptions);

                // Edges of top-level solids only; solids nested in instances are not included.
                // Only the final else branch uses this list, though it is computed for every
                // element.
                List<Autodesk.Revit.DB.EdgeArray> edgeArrays = geomElem.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Edges).ToList();
                // Columns and ramps go through FromSolid. It reads top-level solids and solids one
                // level inside instances, keeps every horizontal edge at any height and flattens
                // it onto Height.
                if (doc.GetElement(StructuralElemID).Category.Id.IntegerValue == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Columns ||
                    doc.GetElement(StructuralElemID).Category.Id.IntegerValue == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Ramps)
                {
                    foreach (Autodesk.Revit.DB.GeometryObject geomObj1 in geomElem)
                    {
                        Autodesk.Revit.DB.Solid solidObj2 = geomObj1 as Autodesk.Revit.DB.Solid;
                        if (solidObj2 != null)
                        {
                            FromSolid(Height, SectionLines, SectionLinesToElementIds, StructuralElemID, solidObj2);
                        }
                        else
                        {
                            Autodesk.Revit.DB.GeometryInstance geomInstObj = geomObj1 as Autodesk.Revit.DB.GeometryInstance;
                            if (geomInstObj != null)
                            {
                                Autodesk.Revit.DB.GeometryElement instGeomElem = geomInstObj.GetInstanceGeometry();
                                foreach (Autodesk.Revit.DB.GeometryObject geomObj2 in instGeomElem)
                                {
                                    Autodesk.Revit.DB.Solid solidObj = geomObj2 as Autodesk.Revit.DB.Solid;
                                    // The cast gives null for curves, meshes and other non-solids.
                                    // FromSolid does nothing with a null solid.
                                    FromSolid(Height, SectionLines, SectionLinesToElementIds, StructuralElemID, solidObj);
                                }
                            }
                        }
                    }
                }
                else if (doc.GetElement(StructuralElemID).Category.Id.IntegerValue == (int)Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels)
                {
                    foreach (Autodesk.Revit.DB.GeometryObject geomObj1 in geomElem)
                    {
                        Autodesk.Revit.DB.GeometryInstance geomInstObj = geomObj1 as Autodesk.Revit.DB.GeometryInstance;
                        if (geomInstObj != null)
                        {
                            Autodesk.Revit.DB.GeometryElement instGeomElem = geomInstObj.GetInstanceGeometry();
                            foreach (Autodesk.Revit.DB.GeometryObject geomObj2 in instGeomElem)
                            {
                                Autodesk.Revit.DB.Solid solidObj = geomObj2 as Autodesk.Revit.DB.Solid;
                                if (solidObj != null)
                                {
                                    for (int i = 0; i < solidObj.Edges.Size; i++)
                                    {
                                        Autodesk.Revit.DB.Edge Edge = solidObj.Edges[i];
                                        Autodesk.Revit.DB.Curve Curve = Edge.AsCurve();
                                        CreateSectionLines(Height, SectionLines, SectionLinesToElementIds, StructuralElemID, Curve);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (
                    doc.GetElement(StructuralElemID).Category.Id.IntegerValue == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Doors
                    || doc.GetElement(StructuralElemID).Category.Id.IntegerValue == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Windows
                    )
                {
                    // Doors and windows are converted to Dynamo geometry first. Each horizontal
                    // Dynamo Line, at any level, becomes a segment at Height, with X and Y divided
                    // by Utils.FtToM. These segments skip the duplicate check that
                    // CreateSectionLines applies.
                    object[] obj = GetGeometry(doc.GetElement(StructuralElemID));

                    // Counts the segments taken from Dynamo Line objects. The solid-edge pass
                    // below runs only when this stays zero.
                    int counter = 0;
                    foreach (dynamic o in obj)
                    {
                        if (o is Autodesk.DesignScript.Geometry.Line)
                        {
                            Autodesk.DesignScript.Geometry.Line curve = o as Autodesk.DesignScript.Geometry.Line;
                            if (curve.StartPoint.Z == curve.EndPoint.Z)
                            {

                                SectionLinesToElementIds.Add(StructuralElemID);
                                SharedPoint sp = new SharedPoint
                                {
                                    x = (float)(curve.StartPoint.X / Utils.FtToM),
                                    y = (float)(curve.StartPoint.Y / Utils.FtToM),
                                    z = (float)Height
                                };
                                SharedPoint ep = new SharedPoint
                                {
                                    x = (float)(curve.EndPoint.X / Utils.FtToM),
                                    y = (float)(curve.EndPoint.Y / Utils.FtToM),
                                    z = (float)Height
                                };
                                SectionLines.Add(new SharedLine { s = sp, e = ep });
                                counter++;
                            }
                        }
                    }

                    // This fallback runs when no horizontal Dynamo Line was found. It reads the
                    // edges of each converted Dynamo solid and keeps the edges whose start and end
                    // vertices have exactly equal Z. Coordinates are scaled and flattened as in
                    // the first pass.
                    if (counter == 0)
                    {
                        foreach (dynamic obj1 in obj)
                        {
                            if (obj1 is Autodesk.DesignScript.Geometry.Solid)
                            {
                                Autodesk.DesignScript.Geometry.Solid solid = obj1 as Autodesk.DesignScript.Geometry.Solid;
                                foreach (Edge edge in solid.Edges)
                                {
                                    if (edge.StartVertex.PointGeometry.Z == edge.EndVertex.PointGeometry.Z)
                                    {

                                        SectionLinesToElementIds.Add(StructuralElemID);
                                        SharedPoint sp = new SharedPoint
                                        {
                                            x = (float)(edge.StartVertex.PointGeometry.X / Utils.FtToM),
                                            y = (float)(edge.StartVertex.PointGeometry.Y / Utils.FtToM),
                                            z = (float)Height
                                        };
                                        SharedPoint ep = new SharedPoint
                                        {
                                            x = (float)(edge.EndVertex.PointGeometry.X / Utils.FtToM),
                                            y = (float)(edge.EndVertex.PointGeometry.Y / Utils.FtToM),
                                            z = (float)Height
                                        };
                                        SectionLines.Add(new SharedLine { s = sp, e = ep });

                                    }
                                }
                            }
                        }
                    }
                }
                else if (doc.GetElement(StructuralElemID).Category.Name.Contains("Stair") || doc.GetElement(StructuralElemID).Category.Id.IntegerValue == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Stairs)
                {
                    foreach (Autodesk.Revit.DB.GeometryObject geomObj1 in geomElem)
                    {
                        Autodesk.Revit.DB.Solid solidObj2 = geomObj1 as Autodesk.Revit.DB.Solid;
                        if (solidObj2 != null)
                        {
                            FromSolid(Height, SectionLines, SectionLinesToElementIds, StructuralElemID, solidObj2);
                        }
                        else
                        {
                            Autodesk.Revit.DB.GeometryInstance geomInstObj = geomObj1 as Autodesk.Revit.DB.GeometryInstance;
                            if (geomInstObj != null)
                            {
                                Autodesk.Revit.DB.GeometryElement instGeomElem = geomInstObj.GetInstanceGeometry();
                                foreach (Autodesk.Revit.DB.GeometryObject geomObj2 in instGeomElem)
                                {
                                    Autodesk.Revit.DB.Solid solidObj = geomObj2 as Autodesk.Revit.DB.Solid;
                                    FromSolid(Height, SectionLines, SectionLinesToElementIds, StructuralElemID, solidObj);
                                }
                            }
                        }
                    }
                }
                else if (doc.GetElement(StructuralElemID).Category.Id.IntegerValue == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Windows) { continue; }
                else
                {
                    foreach (Autodesk.Revit.DB.EdgeArray edgeArray in edgeArrays)
                    {
                        for (int i = 0; i < edgeArray.Size; i++)
                        {
                            Autodesk.Revit.DB.Edge Edge = edgeArray[i];
                            Autodesk.Revit.DB.Curve Curve = Edge.AsCurve();
                            CreateSectionLines(Height, SectionLines, SectionLinesToElementIds, StructuralElemID, Curve);
                        }
                    }
                }
            }


            // Delete the ViewSection
            using (Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(doc))
            {
                trans.Start("Delete View Section");

                // Deleting the temporary section leaves the document with no extra view once the
                // lines have been read.
                doc.Delete(viewSection.Id);

                trans.Commit();
            }
        }

        /// <summary>
        /// Returns the element's geometry as Dynamo objects, in the order InternalGeometry yields
        /// it. Objects the converter rejects are dropped, except solids, which are retried as a
        /// list of faces with null entries removed. GenerateSectionLines uses this only for doors
        /// and windows.
        /// </summary>
        object[] GetGeometry(Autodesk.Revit.DB.Element thisElement)
        {
            List<object> converted = new List<object>();

            foreach (Autodesk.Revit.DB.GeometryObject geo in InternalGeometry(thisElement))
            {
                var c = GeometryObjectConverter.Convert(geo, null);
                if (c != null)
                {
                    converted.Add(c);
                }
                else
                {
                    var solid = geo as Autodesk.Revit.DB.Solid;

                    if (solid != null)
                    {
                        var faces = GeometryObjectConverter.ConvertToMany(solid, null);
                        if (faces == null)
                            continue;
                        converted.AddRange(faces.Where(x => x != null));
                    }
                }
            }

            return converted.ToArray();

        }

        /// <summary>
        /// Reads the element's geometry with references computed. A GenericForm whose normal
        /// geometry is empty but which has combinations is read again with non-visible objects
        /// included. Instances are then flattened through CollectConcreteGeometry using instance
        /// geometry.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.GeometryObject> InternalGeometry(Autodesk.Revit.DB.Element thisElement)
        {
            var computeReferences = true;

            var options = new Autodesk.Revit.DB.Options() { ComputeReferences = computeReferences };
            var geometryElement = thisElement.get_Geometry(options);

            if (thisElement is Autodesk.Revit.DB.GenericForm && !geometryElement.Any())
            {
                var form = (Autodesk.Revit.DB.GenericForm)thisElement;
                if (!form.Combinations.IsEmpty)
                {
                    var optionsForForms = new Autodesk.Revit.DB.Options() { IncludeNonVisibleObjects = true, ComputeReferences = computeReferences };
                    geometryElement = thisElement.get_Geometry(optionsForForms);
                }
            }

            var useSymbolGeometry = false;
            return CollectConcreteGeometry(geometryElement, useSymbolGeometry);
        }

        /// <summary>
        /// Flattens a geometry tree into its leaf objects. Instances are expanded into instance
        /// geometry, or symbol geometry when asked, and nested GeometryElements are expanded
        /// recursively. useSymbolGeometry affects only the top level, because every recursive call
        /// passes false. Solids with no faces are filtered out at each level. A null input gives an
        /// empty result.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.GeometryObject> CollectConcreteGeometry(Autodesk.Revit.DB.GeometryElement geometryElement, bool useSymbolGeometry = false)
        {
            var geometryObjects = new List<Autodesk.Revit.DB.GeometryObject>();

            if (geometryElement == null)
                return geometryObjects;

            foreach (Autodesk.Revit.DB.GeometryObject obj in geometryElement)
            {
                var instance = obj as Autodesk.Revit.DB.GeometryInstance;
                var element = obj as Autodesk.Revit.DB.GeometryElement;
                if (instance != null)
                {
                    // Instance geometry is in the model's coordinates where the instance is
                    // placed. Symbol geometry is in the family's own coordinates.
                    var concreteGeometry = useSymbolGeometry ? instance.GetSymbolGeometry() : instance.GetInstanceGeometry();
                    geometryObjects.AddRange(CollectConcreteGeometry(concreteGeometry, false));
                }
                else if (element != null)
                {
                    geometryObjects.AddRange(CollectConcreteGeometry(element, false));
                }
                else
                {
                    geometryObjects.Add(obj);
                }
            }

            return geometryObjects.Where(x => !(x is Autodesk.Revit.DB.Solid) || (x as Autodesk.Revit.DB.Solid).Faces.Size > 0);
        }

        /// <summary>
        /// Keeps edges whose two endpoints have exactly equal Z and moves them to Z = Height. A
        /// straight edge becomes one segment. Any other curve is tessellated, and each pair of
        /// neighbouring points becomes a segment. Because every segment is placed at Height, the
        /// Height test in CreateSectionLines always passes, so horizontal edges at any level of the
        /// solid are kept.
        /// </summary>
        static void FromSolid(double Height,
            List<SharedLine> SectionLines,
            List<Autodesk.Revit.DB.ElementId> SectionLinesToElementIds,
            Autodesk.Revit.DB.ElementId elid,
            Autodesk.Revit.DB.Solid solid)
        {
            if (solid != null)
            {
                for (int i = 0; i < solid.Edges.Size; i++)
                {
                    Autodesk.Revit.DB.Edge Edge = solid.Edges[i];
                    Autodesk.Revit.DB.Curve Curve = Edge.AsCurve();
                    var pointStart = Curve.GetEndPoint(0);
                    var pointEnd = Curve.GetEndPoint(1);
                    // Exact equality on doubles means an edge that is horizontal to the eye but
                    // off by rounding is dropped.
                    if (pointStart.Z == pointEnd.Z)
                    {
                        // The test is on the runtime class name, so arcs, ellipses and splines are
                        // all tessellated. For example, an arc tessellated into 5 points gives 4
                        // segments.
                        if (Curve.GetType().Name != "Line")
                        {
                            var conv = Curve.Tessellate();
                            for (int j = 0; j < conv.Count - 1; j++)
                            {
                                // Points are narrowed to float before the Line is built, matching
                                // the float precision of the SharedPoint fields written later.
                                var sx = (float)conv[j].X;
                                var sy = (float)conv[j].Y;
                                var ex = (float)conv[j + 1].X;
                                var ey = (float)conv[j + 1].Y;

                                var sp = new Autodesk.Revit.DB.XYZ(sx, sy, Height);
                                var ep = new Autodesk.Revit.DB.XYZ(ex, ey, Height);

                                var lin = Autodesk.Revit.DB.Line.CreateBound(sp, ep);

                                CreateSectionLines(Height, SectionLines, SectionLinesToElementIds, elid, lin);
                            }
                        }
                        else
                        {
                            var sp = new Autodesk.Revit.DB.XYZ(pointStart.X, pointStart.Y, Height);
                            var ep = new Autodesk.Revit.DB.XYZ(pointEnd.X, pointEnd.Y, Height);
                            var lin = Autodesk.Revit.DB.Line.CreateBound(sp, ep);

                            CreateSectionLines(Height, SectionLines, SectionLinesToElementIds, elid, lin);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes a curve only when both endpoints lie within 0.01 of Height. For example, with
        /// Height 10, endpoints at Z 10.005 and 9.995 pass but 10.02 fails. The curve is
        /// tessellated and each neighbouring pair becomes a float segment. The segment keeps its
        /// own Z rather than being set to Height.
        /// </summary>
        static void CreateSectionLines(double Height,
            List<SharedLine> SectionLines,
            List<Autodesk.Revit.DB.ElementId> SectionLinesToElementIds,
            Autodesk.Revit.DB.ElementId elid,
            Autodesk.Revit.DB.Curve curve)
        {
            if (Math.Abs(curve.GetEndPoint(0).Z - Height) <= 0.01 && Math.Abs(curve.GetEndPoint(1).Z - Height) <= 0.01)
            {
                var conv = curve.Tessellate();
                for (int j = 0; j < conv.Count - 1; j++)
                {
                    var p0x = (float)conv[j].X;
                    var p0y = (float)conv[j].Y;
                    var p0z = (float)conv[j].Z;

                    var p1x = (float)conv[j + 1].X;
                    var p1y = (float)conv[j + 1].Y;
                    var p1z = (float)conv[j + 1].Z;

                    // A segment counts as a duplicate if any stored line has the same float
                    // endpoints, in either order. The check scans every line from every element,
                    // so an edge shared by two elements is credited to the element processed
                    // first. Each check is linear, so the total cost grows with the square of the
                    // line count.
                    var duplicate = SectionLines.Exists(
                        l =>
                        {
                            if (l.s.x == p0x && l.s.y == p0y && l.s.z == p0z && l.e.x == p1x && l.e.y == p1y && l.e.z == p1z ||
                            l.e.x == p0x && l.e.y == p0y && l.e.z == p0z && l.s.x == p1x && l.s.y == p1y && l.s.z == p1z)
                                return true;

                            return false;
                        });

                    // The element id and the line are added together, keeping the two output lists
                    // aligned.
                    if (!duplicate)
                    {
                        SectionLinesToElementIds.Add(elid);
                        SectionLines.Add(new SharedLine
                        {
                            s = new SharedPoint { x = p0x, y = p0y, z = p0z },
                            e = new SharedPoint { x = p1x, y = p1y, z = p1z }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Turns each section line into a vertical rectangle from z-1 to z+1, built from two
        /// triangles so that rays can hit it. The six vertices of line i are written separately, as
        /// 6i+1 to 6i+6. The caller's TrianglesToSectionLines receives i twice, once per triangle,
        /// and is appended to, not cleared. Starting from an empty list, triangle t therefore maps
        /// to line t/2.
        /// </summary>
        public void CreateFake3DSceneFromLinesObjFile(List<GPU.SharedLine> SectionLines,
            List<int> TrianglesToSectionLines)
        {
            List<string> outList = new List<string>();
            List<string> verts = new List<string>();
            List<string> faces = new List<string>();

            for (int i = 0; i < SectionLines.Count; i++)
            {
                // sp
                verts.Add(
                    String.Format("v {0} {1} {2}", 
                        SectionLines[i].s.x, SectionLines[i].s.y, SectionLines[i].s.z + 1).Replace(",", ".")
                );
                // ep
                verts.Add(
                    String.Format("v {0} {1} {2}",
                        SectionLines[i].e.x, SectionLines[i].e.y, SectionLines[i].e.z + 1).Replace(",", ".")
                );
                // ep + delta
                verts.Add(
                    String.Format("v {0} {1} {2}",
                        SectionLines[i].e.x, SectionLines[i].e.y, SectionLines[i].e.z - 1).Replace(",", ".")
                );

                faces.Add(
                    String.Format("f {0} {1} {2}", i * 6 + 1, i * 6 + 2, i * 6 + 3)
                );

                // The first of the two triangle entries for this line.
                TrianglesToSectionLines.Add(i);

                // sp
                verts.Add(
                    String.Format("v {0} {1} {2}",
                        SectionLines[i].s.x, SectionLines[i].s.y, SectionLines[i].s.z + 1).Replace(",", ".")
                );
                // sp + delta
                verts.Add(
                    String.Format("v {0} {1} {2}",
                        SectionLines[i].s.x, SectionLines[i].s.y, SectionLines[i].s.z - 1).Replace(",", ".")
                );
                // ep
                verts.Add(
                    String.Format("v {0} {1} {2}",
                        SectionLines[i].e.x, SectionLines[i].e.y, SectionLines[i].e.z - 1).Replace(",", ".")
                );

                faces.Add(
                    String.Format("f {0} {1} {2}", i * 6 + 4, i * 6 + 5, i * 6 + 6)
                );

                TrianglesToSectionLines.Add(i);
            }

            outList.AddRange(verts);
            outList.AddRange(faces);
            // Overwrites any earlier file at SectionsObjPath for this GUID.
            System.IO.File.WriteAllLines(SectionsObjPath, outList);
        }

        /// <summary>
        /// Clears and refills every element and face collection. It collects the elements of
        /// thirteen categories from Elements, or from the whole document when Elements is empty,
        /// leaving out ElementsOut. Each element's faces are then classified by its category's
        /// rules. Categories are processed in a fixed order, and face ids depend on that order.
        /// Elements must not be null, but ElementsOut may be.
        /// </summary>
        public void PrepareGeometry(List<RevitE> Elements, string IsObstacleTag, int? TransparencyThreshold, List<RevitE> ElementsOut)
        {
            ElementIds = new Dictionary<int, Autodesk.Revit.DB.Element>();
            ElementsToCategory = new Dictionary<int, Autodesk.Revit.DB.BuiltInCategory>();

            Faces = new List<Autodesk.Revit.DB.Face>();
            FacesToCategory = new Dictionary<int, Autodesk.Revit.DB.BuiltInCategory>();
            FaceRayHitsNumber = new Dictionary<int, int>();
            FaceToElements = new Dictionary<int, Autodesk.Revit.DB.ElementId>();
            FaceToVisibility = new Dictionary<int, bool>();

            FaceIdsProject = new List<int>();
            FaceIdsObstacle = new List<int>();
            FaceIdsAnalysis = new List<int>();

            Autodesk.Revit.DB.ElementCategoryFilter floorsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Floors);
            Autodesk.Revit.DB.ElementCategoryFilter wallsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Walls);
            Autodesk.Revit.DB.ElementCategoryFilter stairsRunsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_StairsRuns);
            Autodesk.Revit.DB.ElementCategoryFilter multiStairsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_MultistoryStairs);
            Autodesk.Revit.DB.ElementCategoryFilter rampsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Ramps);
            Autodesk.Revit.DB.ElementCategoryFilter columnsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Columns);
            Autodesk.Revit.DB.ElementCategoryFilter massFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Mass);
            Autodesk.Revit.DB.ElementCategoryFilter panelsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels);
            Autodesk.Revit.DB.ElementCategoryFilter mullionsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallMullions);
            Autodesk.Revit.DB.ElementCategoryFilter roofsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Roofs);
            Autodesk.Revit.DB.ElementCategoryFilter windowsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Windows);
            Autodesk.Revit.DB.ElementCategoryFilter doorsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Doors);
            Autodesk.Revit.DB.ElementCategoryFilter genericModelsFilt = new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel);

            Autodesk.Revit.DB.Document doc = DocumentManager.Instance.CurrentDBDocument;

            List<Autodesk.Revit.DB.ElementId> ids2 = new List<Autodesk.Revit.DB.ElementId>();
            List<Autodesk.Revit.DB.ElementId> idsOut = new List<Autodesk.Revit.DB.ElementId>();

            // ElementsOut is optional. When null or empty, nothing is excluded.
            if (ElementsOut != null && ElementsOut.Count != 0)
            {
                foreach (RevitE el in ElementsOut)
                {
                    idsOut.Add(new Autodesk.Revit.DB.ElementId(el.Id));
                }
            }
            if (Elements.Count != 0)
            {
                foreach (RevitE el in Elements)
                {
                    ids2.Add(new Autodesk.Revit.DB.ElementId(el.Id));
                }
            }

            // A new collector is built for each category because WherePasses narrows the collector
            // it is called on. Reusing one collector would stack the category filters and match
            // nothing after the first.
            var col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> floors = col.WherePasses(floorsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> walls = col.WherePasses(wallsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> stairsRuns = col.WherePasses(stairsRunsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> multiStairs = col.WherePasses(multiStairsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> ramps = col.WherePasses(rampsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> columns = col.WherePasses(columnsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> masses = col.WherePasses(massFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> doors = col.WherePasses(doorsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> curtainPanels = col.WherePasses(panelsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> mullions = col.WherePasses(mullionsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> roofs = col.WherePasses(roofsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> windows = col.WherePasses(windowsFilt).WhereElementIsNotElementType().ToElements();
            col = GetCollector(doc, ids2, idsOut);
            System.Collections.Generic.IList<Autodesk.Revit.DB.Element> genericModels = col.WherePasses(genericModelsFilt).WhereElementIsNotElementType().ToElements();

            // Coarse detail level and computed references apply to every get_Geometry call in this
            // method.
            Autodesk.Revit.DB.Options options = new Autodesk.Revit.DB.Options();
            options.DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Coarse;
            options.ComputeReferences = true;

            double CellSize = 0.6561679790026248;
            // Square of CellSize. GetOnlyTopSrf, and GetOnlyTopHorisontalSrf when filtering, skip
            // faces smaller than this.
            double CellSizeSQR = CellSize * CellSize;
            // Every face normal is sampled at this one parameter point. A curved face is
            // classified by its direction there.
            Autodesk.Revit.DB.UV UV = new Autodesk.Revit.DB.UV(0.5, 0.5);
            // A face counts as vertical in GetOnlyVerticalSrf when its normal's Z lies within this
            // distance of zero.
            double Tolerance = 0.0000001;
            // Reassigned for each ramp and stair run, so faces never carry over between elements.
            List<Autodesk.Revit.DB.Face> topFaces = new List<Autodesk.Revit.DB.Face>();
            List<Autodesk.Revit.DB.ElementId> stairIds = new List<Autodesk.Revit.DB.ElementId>();

            // Multistory stairs
            foreach (Autodesk.Revit.DB.Element e in multiStairs)
            {
                var mpStair = e as Autodesk.Revit.DB.Architecture.MultistoryStairs;
                // stairIds gathers the stairs of every multistory stair, for the run check further
                // down.
                stairIds.AddRange(mpStair.GetAllStairsIds());

                Autodesk.Revit.DB.GeometryElement geomElef = doc.GetElement(mpStair.GetAllStairsIds().First()).get_Geometry(options);

                List<Autodesk.Revit.DB.FaceArray> faceArrays = new List<Autodesk.Revit.DB.FaceArray>();
                List<Autodesk.Revit.DB.BuiltInCategory> categories = new List<Autodesk.Revit.DB.BuiltInCategory>();

                foreach (Autodesk.Revit.DB.GeometryObject geomObj1 in geomElef)
                {
                    Autodesk.Revit.DB.GeometryInstance geomInstObj = geomObj1 as Autodesk.Revit.DB.GeometryInstance;
                    if (geomInstObj != null && geomInstObj.Symbol.Category.Name == "Supports")
                        continue;

                    if (geomInstObj != null)
                    {
                        Autodesk.Revit.DB.GeometryElement instGeomElem = geomInstObj.GetInstanceGeometry();
                        foreach (Autodesk.Revit.DB.GeometryObject geomObj2 in instGeomElem)
                        {
                            Autodesk.Revit.DB.Solid solidObj = geomObj2 as Autodesk.Revit.DB.Solid;
                            if (solidObj != null && solidObj.SurfaceArea == 0)
                                continue;

                            if (solidObj != null && solidObj.Faces.Size > 0)
                            {
                                faceArrays.Add(solidObj.Faces);
                                if (geomInstObj.Symbol.Category.Name == "Landings") categories.Add(Autodesk.Revit.DB.BuiltInCategory.OST_StairsLandings);
                                else categories.Add(Autodesk.Revit.DB.BuiltInCategory.OST_Stairs);
                            }
                        }
                    }
                }

                int counter = 0;
                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    // Filter is false, so there is no minimum area; only faces whose normal is
                    // almost straight up are kept.
                    var toadd = GetOnlyTopHorisontalSrf(faceArray, CellSizeSQR, UV, Filter: false);

                    // For stair solids, only the larger half of the upward faces by area is kept.
                    // Integer division rounds down, so 7 faces keep 3 and a single face keeps
                    // none. Landing faces are all kept.
                    if (categories[counter] == Autodesk.Revit.DB.BuiltInCategory.OST_Stairs)
                        toadd = toadd.OrderByDescending(s => s.Area).Take(toadd.Count / 2).ToList();

                    // All faces are recorded under the multistory element's id, not the stair they
                    // came from.
                    AddFace(toadd, e.Id, categories[counter], ref FaceIdsAnalysis);

                    toadd.Clear();
                    counter++;
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Stairs);
            }

            // Floors
            foreach (Autodesk.Revit.DB.Element e in floors)
            {
                var floor = e as Autodesk.Revit.DB.Floor;
                if (floor == null) continue;
                // The floor type's function parameter chooses the branch below. A value of 1 sends
                // the floor's top faces to obstacles under the OST_Walls category. Any other value
                // sends them to walkable faces.
                int floorFunction = floor.FloorType.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FUNCTION_PARAM).AsInteger();

                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);
                // Top-level solids of the floor.
                List<Autodesk.Revit.DB.FaceArray> faceArrays = geomElef.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList();

                var query = geomElef.Where(s => s is Autodesk.Revit.DB.GeometryInstance).Select(s => s as Autodesk.Revit.DB.GeometryInstance).Select(s => s.GetInstanceGeometry());
                // Floors may hold solids inside instances. For these, instance geometry is read,
                // which is in the model's coordinates, where the instance is placed.
                faceArrays.AddRange(query.SelectMany(s => s).Where(s => s as Autodesk.Revit.DB.Solid != null).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList());

                List<Autodesk.Revit.DB.Face> obstacles = new List<Autodesk.Revit.DB.Face>();

                // Faces with a normal Z above zero, including sloped ones, count as top faces
                // here.
                if (floorFunction == 1)
                {
                    foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                    {
                        var toadd =
                        this.GetOnlyTopSrf(faceArray, CellSizeSQR, UV, obstacles);
                        AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Walls, ref FaceIdsObstacle);
                        toadd.Clear();
                    }
                }
                else
                {
                    foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                    {
                        var toadd =
                        this.GetOnlyTopSrf(faceArray, CellSizeSQR, UV, obstacles);
                        // Faces pointing downward or sideways are gathered into obstacles and then
                        // discarded, so floors add only their top faces.
                        AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Floors, ref FaceIdsAnalysis);
                        toadd.Clear();
                    }
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Floors);
            }

            // Walls
            foreach (Autodesk.Revit.DB.Element e in walls)
            {
                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);

                List<Autodesk.Revit.DB.FaceArray> faceArrays = geomElef.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList();

                List<int> facesToProject;

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    // Vertical and straight-down faces are kept. The down-facing ones are also
                    // listed in facesToProject by their position within toadd.
                    var toadd = GetOnlyVerticalSrf(faceArray, CellSize, UV, Tolerance, out facesToProject);

                    // Faces.Count is read before AddFace grows Faces, so position i in toadd maps
                    // to global id facesBefore + i. For example, with 40 faces already stored and
                    // down-facing faces at positions 2 and 5, FaceIdsProject gets 42 and 45.
                    int facesBefore = Faces.Count();
                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Walls, ref FaceIdsObstacle);
                    foreach (int i in facesToProject)
                    {
                        int indexGlobal = facesBefore + i;
                        FaceIdsProject.Add(indexGlobal);
                    }
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Walls);
            }

            // Ramps
            foreach (Autodesk.Revit.DB.Element e in ramps)
            {
                // Only solids inside instances are read for ramps. Top-level solids are not used.
                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);

                List<Autodesk.Revit.DB.FaceArray> faceArrays = new List<Autodesk.Revit.DB.FaceArray>();
                var query = geomElef.Where(s => s is Autodesk.Revit.DB.GeometryInstance).Select(s => s as Autodesk.Revit.DB.GeometryInstance).Select(s => s.GetInstanceGeometry());
                faceArrays.AddRange(query.SelectMany(s => s).Where(s => s as Autodesk.Revit.DB.Solid != null).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList());

                List<Autodesk.Revit.DB.Face> obstacles = new List<Autodesk.Revit.DB.Face>();
                topFaces = new List<Autodesk.Revit.DB.Face>();
                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    // A ramp's faces pointing up are walkable, and its faces pointing sideways or
                    // down, collected in obstacles, block the way. Both are added under the ramp's
                    // id.
                    topFaces.AddRange(this.GetOnlyTopSrf(faceArray, CellSizeSQR, UV, obstacles));
                }
                // Walkable and blocking faces are added under the same ramp id and category, so
                // FaceToElements links both groups to the ramp.
                AddFace(topFaces, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Ramps, ref FaceIdsAnalysis);
                AddFace(obstacles, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Ramps, ref FaceIdsObstacle);

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Ramps);
            }

            // Stairs runs
            foreach (Autodesk.Revit.DB.Element e in stairsRuns)
            {
                var sr = e as Autodesk.Revit.DB.Architecture.StairsRun;
                
                // Runs whose parent stairs belong to a multistory stair were already handled from
                // the group's first stair above, so they are skipped. This relies on multistory
                // stairs being processed before stair runs.
                Autodesk.Revit.DB.Architecture.Stairs refstairs = sr.GetStairs();
                if (stairIds.Any(s => s.IntegerValue == refstairs.Id.IntegerValue)) continue;

                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);

                List<Autodesk.Revit.DB.FaceArray> faceArrays = geomElef.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList();

                topFaces = new List<Autodesk.Revit.DB.Face>();

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    topFaces.AddRange(this.GetOnlyTopHorisontalSrf(faceArray, CellSizeSQR, UV, Filter: false));
                }
                // As with multistory stairs, only the larger half of the horizontal upward faces
                // by area is kept. For example, 9 faces keep the 4 largest.
                topFaces = topFaces.OrderByDescending(s => s.Area).Take(topFaces.Count / 2).ToList();
                AddFace(topFaces, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Stairs, ref FaceIdsAnalysis);

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Stairs);
            }

            // Columns
            foreach (Autodesk.Revit.DB.Element e in columns)
            {
                // Columns read both top-level solids and solids one level inside instances. Nested
                // solids with no faces are skipped; a top-level solid with no faces simply adds
                // nothing.
                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);

                List<Autodesk.Revit.DB.FaceArray> faceArrays = new List<Autodesk.Revit.DB.FaceArray>();
                foreach (Autodesk.Revit.DB.GeometryObject geomObj1 in geomElef)
                {
                    Autodesk.Revit.DB.Solid solidObj2 = geomObj1 as Autodesk.Revit.DB.Solid;
                    if (solidObj2 != null)
                    {
                        faceArrays.Add(solidObj2.Faces);
                    }
                    else
                    {
                        Autodesk.Revit.DB.GeometryInstance geomInstObj = geomObj1 as Autodesk.Revit.DB.GeometryInstance;
                        if (geomInstObj != null)
                        {
                            Autodesk.Revit.DB.GeometryElement instGeomElem = geomInstObj.GetInstanceGeometry();
                            foreach (Autodesk.Revit.DB.GeometryObject geomObj2 in instGeomElem)
                            {
                                Autodesk.Revit.DB.Solid solidObj = geomObj2 as Autodesk.Revit.DB.Solid;
                                if (solidObj != null && solidObj.Faces.Size > 0)
                                {
                                    faceArrays.Add(solidObj.Faces);
                                }
                            }
                        }
                    }
                }

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    List<int> facesToProject;
                    var toadd = GetOnlyVerticalSrf(faceArray, CellSize, UV, Tolerance, out facesToProject);

                    int facesBefore = Faces.Count();
                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Columns, ref FaceIdsObstacle);
                    foreach (int i in facesToProject)
                    {
                        int indexGlobal = facesBefore + i;
                        FaceIdsProject.Add(indexGlobal);
                    }
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Columns);
            }

            // Masses
            foreach (Autodesk.Revit.DB.Element e in masses)
            {
                // A mass is included by default. It is dropped if any parameter named
                // IsObstacleTag reads 0. If several parameters share the name, the first one that
                // reads 0 decides.
                Autodesk.Revit.DB.ParameterSet parameters = e.Parameters;
                int obstacleValue = 1;
                foreach (Autodesk.Revit.DB.Parameter p in parameters)
                {
                    if (p.Definition.Name.Equals(IsObstacleTag))
                    {
                        obstacleValue = p.AsInteger();
                        if (obstacleValue == 0) { break; }
                    }
                }
                if (obstacleValue == 0) { continue; }

                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);
                List<Autodesk.Revit.DB.FaceArray> faceArrays = geomElef.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList();
                var query = geomElef.Where(s => s is Autodesk.Revit.DB.GeometryInstance).Select(s => s as Autodesk.Revit.DB.GeometryInstance).Select(s => s.GetInstanceGeometry());
                faceArrays.AddRange(query.SelectMany(s => s).Where(s => s as Autodesk.Revit.DB.Solid != null).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList());

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    // Every face of a mass is an obstacle, whatever its direction or size.
                    var toadd = this.GetAllSrf(faceArray);

                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Mass, ref FaceIdsObstacle);
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Mass);
            }

            // Generic models
            foreach (Autodesk.Revit.DB.Element e in genericModels)
            {
                // Same inclusion rule as masses. The faces are stored under the OST_Mass category,
                // not OST_GenericModel.
                Autodesk.Revit.DB.ParameterSet parameters = e.Parameters;
                int obstacleValue = 1;
                foreach (Autodesk.Revit.DB.Parameter p in parameters)
                {
                    if (p.Definition.Name.Equals(IsObstacleTag))
                    {
                        obstacleValue = p.AsInteger();
                        if (obstacleValue == 0) { break; }
                    }
                }
                if (obstacleValue == 0) { continue; }

                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);
                List<Autodesk.Revit.DB.FaceArray> faceArrays = geomElef.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList();
                var query = geomElef.Where(s => s is Autodesk.Revit.DB.GeometryInstance).Select(s => s as Autodesk.Revit.DB.GeometryInstance).Select(s => s.GetInstanceGeometry());
                faceArrays.AddRange(query.SelectMany(s => s).Where(s => s as Autodesk.Revit.DB.Solid != null).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList());

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    var toadd = this.GetAllSrf(faceArray);

                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Mass, ref FaceIdsObstacle);
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Mass);
            }

            // Doors
            foreach (Autodesk.Revit.DB.Element e in doors)
            {
                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);
                Autodesk.Revit.DB.ParameterSet parameters = e.Parameters;
                // Unlike masses, a door is excluded by default. Only the first parameter named
                // IsObstacleTag is read, and the door is kept only when its value is non-zero.
                int obstacleValue = 0;
                foreach (Autodesk.Revit.DB.Parameter p in parameters)
                {
                    if (p.Definition.Name.Equals(IsObstacleTag))
                    {
                        obstacleValue = p.AsInteger();
                        break;
                    }
                }
                if (obstacleValue == 0) { continue; }

                // Only solids inside instances are read for doors. Top-level solids are not used.
                List<Autodesk.Revit.DB.FaceArray> faceArrays = new List<Autodesk.Revit.DB.FaceArray>();
                foreach (Autodesk.Revit.DB.GeometryObject thisGeometryObject in geomElef)
                {
                    var instance = thisGeometryObject as Autodesk.Revit.DB.GeometryInstance;
                    if (instance != null)
                    {
                        var someGeometryElement = instance.GetInstanceGeometry();

                        foreach (var someObj in someGeometryElement)
                        {
                            Autodesk.Revit.DB.Solid solid = someObj as Autodesk.Revit.DB.Solid;
                            if (solid != null && solid.Faces.Size > 0)
                            {
                                faceArrays.Add(solid.Faces);
                            }
                        }
                    }
                }

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    List<int> facesToProject;
                    // The down-facing positions returned here are not added to FaceIdsProject,
                    // unlike for walls and columns.
                    var toadd = GetOnlyVerticalSrf(faceArray, CellSize, UV, Tolerance, out facesToProject);

                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Doors, ref FaceIdsObstacle);
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Doors);
            }

            // Curtain wall panels
            foreach (Autodesk.Revit.DB.Element e in curtainPanels)
            {
                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);

                // Panels whose type is not a PanelType, for example walls placed as panels, are
                // skipped entirely.
                var panelType = doc.GetElement(e.GetTypeId()) as Autodesk.Revit.DB.PanelType;
                if (panelType == null) continue;
                // A panel with no material counts as fully opaque, with transparency 0.
                Autodesk.Revit.DB.ElementId matid = panelType.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.PANEL_MATERIAL).AsElementId();
                Autodesk.Revit.DB.Material mat = doc.GetElement(matid) as Autodesk.Revit.DB.Material;
                int transp = 0;
                if (mat == null) transp=0; else transp = mat.Transparency;

                // Panels more transparent than the threshold are left out. For example, threshold
                // 50 skips transparency 60 and keeps 40. A null TransparencyThreshold makes the
                // lifted comparison false, so no panel is skipped.
                if (transp > TransparencyThreshold) { continue; }

                List<Autodesk.Revit.DB.FaceArray> faceArrays = new List<Autodesk.Revit.DB.FaceArray>();
                foreach (Autodesk.Revit.DB.GeometryObject thisGeometryObject in geomElef)
                {
                    var instance = thisGeometryObject as Autodesk.Revit.DB.GeometryInstance;
                    if (instance != null)
                    {
                        var someGeometryElement = instance.GetInstanceGeometry();

                        foreach (var someObj in someGeometryElement)
                        {
                            Autodesk.Revit.DB.Solid solid = someObj as Autodesk.Revit.DB.Solid;
                            if (solid != null && solid.Faces.Size > 0)
                            {
                                faceArrays.Add(solid.Faces);
                            }
                        }
                    }
                }

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    List<int> facesToProject;
                    var toadd = GetOnlyVerticalSrf(faceArray, CellSize, UV, Tolerance, out facesToProject);

                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels, ref FaceIdsObstacle);
                    
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels);
            }

            // Curtain wall mullions
            foreach (Autodesk.Revit.DB.Element e in mullions)
            {
                // Mullion faces come only from solids nested in instances, through GetFaceArrays.
                var faceArrays = GetFaceArrays(e.get_Geometry(options));

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    List<int> facesToProject;
                    var toadd = GetOnlyVerticalSrf(faceArray, CellSize, UV, Tolerance, out facesToProject);

                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallMullions, ref FaceIdsObstacle);
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallMullions);
            }

            // Roofs
            foreach (Autodesk.Revit.DB.Element e in roofs)
            {
                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);

                // Top-level solids of the roof; all their faces are obstacles.
                List<Autodesk.Revit.DB.FaceArray> faceArrays = geomElef.Where(s => s is Autodesk.Revit.DB.Solid).Select(s => s as Autodesk.Revit.DB.Solid).Select(s => s.Faces).ToList();

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    var toadd = this.GetAllSrf(faceArray);

                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Roofs, ref FaceIdsObstacle);
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Roofs);
            }

            // Windows
            foreach (Autodesk.Revit.DB.Element e in windows)
            {
                Autodesk.Revit.DB.GeometryElement geomElef = e.get_Geometry(options);
                // Material from the window type's glass parameter, or null if the type has none.
                // The cast to FamilyInstance assumes every window is one.
                Autodesk.Revit.DB.Material mat = GetMaterial(doc, (e as Autodesk.Revit.DB.FamilyInstance).Symbol);

                bool skipTransparent;
                // With a glass material, the window is skipped when its transparency exceeds a
                // positive threshold. For example, threshold 50 and transparency 80 skip it. A
                // threshold of 0 or null never skips here.
                if (mat != null)
                    skipTransparent = mat.Transparency > TransparencyThreshold && TransparencyThreshold > 0;
                // Without a glass material a window counts as transparent unless it is tagged as
                // an obstacle.
                else
                    skipTransparent = e.LookupParameter(IsObstacleTag) == null || e.LookupParameter(IsObstacleTag).AsInteger() == 0;

                if (skipTransparent) { continue; }

                int obstacleValue = 0;
                Autodesk.Revit.DB.Parameter obstacleParameter = e.LookupParameter(IsObstacleTag);
                if (obstacleParameter != null) obstacleValue = obstacleParameter.AsInteger();

                // A threshold of exactly 0 keeps only windows tagged as obstacles. For example,
                // threshold 0, glass transparency 80 and no tag pass the check above and are
                // skipped here. With threshold null, a window with glass is kept, because null ==
                // 0 is false.
                if (obstacleValue == 0 && TransparencyThreshold == 0) { continue; }

                List<Autodesk.Revit.DB.FaceArray> faceArrays = new List<Autodesk.Revit.DB.FaceArray>();
                foreach (Autodesk.Revit.DB.GeometryObject thisGeometryObject in geomElef)
                {
                    var instance = thisGeometryObject as Autodesk.Revit.DB.GeometryInstance;
                    if (instance != null)
                    {
                        var someGeometryElement = instance.GetInstanceGeometry();

                        foreach (var someObj in someGeometryElement)
                        {
                            Autodesk.Revit.DB.Solid solid = someObj as Autodesk.Revit.DB.Solid;
                            if (solid != null && solid.Faces.Size > 0)
                            {
                                faceArrays.Add(solid.Faces);
                            }
                        }
                    }
                }

                foreach (Autodesk.Revit.DB.FaceArray faceArray in faceArrays)
                {
                    List<int> facesToProject;
                    var toadd = GetOnlyVerticalSrf(faceArray, CellSize, UV, Tolerance, out facesToProject);

                    AddFace(toadd, e.Id, Autodesk.Revit.DB.BuiltInCategory.OST_Windows, ref FaceIdsObstacle);
                    toadd.Clear();
                }

                // Basic
                ElementIds.Add(e.Id.IntegerValue, e);
                ElementsToCategory.Add(e.Id.IntegerValue, Autodesk.Revit.DB.BuiltInCategory.OST_Windows);
            }
        }

        /// <summary>
        /// Collects the face arrays of solids with at least one face that sit one level inside
        /// instances. Solids at the top level of geom are not included.
        /// </summary>
        private static List<Autodesk.Revit.DB.FaceArray> GetFaceArrays(Autodesk.Revit.DB.GeometryElement geom)
        {
            List<Autodesk.Revit.DB.FaceArray> faceArrays = new List<Autodesk.Revit.DB.FaceArray>();
            foreach (Autodesk.Revit.DB.GeometryObject thisGeometryObject in geom)
            {
                var instance = thisGeometryObject as Autodesk.Revit.DB.GeometryInstance;
                if (instance != null)
                {
                    var someGeometryElement = instance.GetInstanceGeometry();

                    foreach (var someObj in someGeometryElement)
                    {
                        Autodesk.Revit.DB.Solid solid = someObj as Autodesk.Revit.DB.Solid;
                        if (solid != null && solid.Faces.Size > 0)
                        {
                            faceArrays.Add(solid.Faces);
                        }
                    }
                }
            }

            return faceArrays;
        }

        /// <summary>
        /// Scans all the type's parameters for a material-typed ElementId parameter in the
        /// materials group whose name contains "Glas". The check is case-sensitive and also matches
        /// "Glass". There is no break, so the last matching parameter wins. An invalid id falls
        /// back to the type category's material, if any. The result is null when no parameter
        /// matches.
        /// </summary>
        public Autodesk.Revit.DB.Material GetMaterial(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.FamilySymbol familySymbol)
        {
            Autodesk.Revit.DB.Material mat = null;

            foreach (Autodesk.Revit.DB.Parameter parameter in familySymbol.Parameters)
            {
                Autodesk.Revit.DB.Definition definition = parameter.Definition;

                // We're looking for the glass material parameter in the materials group
                if (parameter.StorageType == Autodesk.Revit.DB.StorageType.ElementId)
                {
                    if (Autodesk.Revit.DB.BuiltInParameterGroup.PG_MATERIALS == definition.ParameterGroup
                        && Autodesk.Revit.DB.ParameterType.Material == definition.ParameterType
                        && definition.Name.Contains("Glas"))
                    {
                        Autodesk.Revit.DB.ElementId id = parameter.AsElementId();
                        if (Autodesk.Revit.DB.ElementId.InvalidElementId.IntegerValue == id.IntegerValue)
                        {
                            if (familySymbol.Category != null)
                            {
                                mat = familySymbol.Category.Material;
                            }
                        }
                        else
                        {
                            mat = document.GetElement(id) as Autodesk.Revit.DB.Material;
                        }
                    }
                }
            }

            return mat;
        }

        /// <summary>
        /// Four cases: only ids collects those ids; only idsOut collects the whole document minus
        /// idsOut; both collect ids minus idsOut; neither collects the whole document. Excluding is
        /// only ever called with a non-empty list.
        /// </summary>
        static Autodesk.Revit.DB.FilteredElementCollector GetCollector(Autodesk.Revit.DB.Document doc, List<Autodesk.Revit.DB.ElementId> ids, List<Autodesk.Revit.DB.ElementId> idsOut)
        {
            if (ids.Count() != 0 && idsOut.Count() == 0)
                return new Autodesk.Revit.DB.FilteredElementCollector(doc, ids);
            else if (ids.Count() == 0 && idsOut.Count() != 0)
                return new Autodesk.Revit.DB.FilteredElementCollector(doc).Excluding(idsOut);
            else if (ids.Count() != 0 && idsOut.Count() != 0)
                return new Autodesk.Revit.DB.FilteredElementCollector(doc, ids).Excluding(idsOut);
            else
                return new Autodesk.Revit.DB.FilteredElementCollector(doc);
        }

        /// <summary>
        /// New faces get consecutive ids starting at the current Faces.Count, before they are
        /// appended, so each id equals the face's final index in Faces. For example, with 10 stored
        /// faces, 3 new faces get ids 10, 11 and 12. Dictionary.Add throws if an id is already
        /// present, so FacesToCategory and FaceToElements must stay in step with Faces.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        void AddFace(List<Autodesk.Revit.DB.Face> faces, Autodesk.Revit.DB.ElementId elementUniqueId, Autodesk.Revit.DB.BuiltInCategory category, ref List<int> FaceList)
        {
            for (int i = 0; i < faces.Count(); i++)
            {
                int id = Faces.Count() + i;
                FacesToCategory.Add(id, category);
                FaceList.Add(id);
                FaceToElements.Add(id, elementUniqueId);
            }
            if (faces.Count() > 0) Faces.AddRange(faces);
        }

        /// <summary>
        /// Skips faces smaller than CellSizeSQR. Faces whose normal has any upward component are
        /// returned. All other kept faces, whether vertical or downward, go into the caller's
        /// obstacles list. For example, a normal of (0.6, 0, 0.8) counts as top and (1, 0, 0) as
        /// obstacle.
        /// </summary>
        List<Autodesk.Revit.DB.Face> GetOnlyTopSrf(Autodesk.Revit.DB.FaceArray FaceArray, double CellSizeSQR, Autodesk.Revit.DB.UV UV, List<Autodesk.Revit.DB.Face> obstacles)
        {
            List<Autodesk.Revit.DB.Face> faces = new List<Autodesk.Revit.DB.Face>();

            for (int i = 0; i < FaceArray.Size; i++)
            {
                var el = FaceArray[i];
                if (el.Area < CellSizeSQR)
                    continue;

                Autodesk.Revit.DB.XYZ normal = el.ComputeNormal(UV);
                if (normal.Z > 0)
                {
                    faces.Add(el);
                    continue;
                }

                obstacles.Add(el);
            }

            return faces;
        }

        /// <summary>
        /// Returns only faces whose normal is almost exactly (0,0,1) by IsAlmostEqualTo's default
        /// tolerance, so sloped faces are dropped. With Filter false, faces of any area are
        /// considered.
        /// </summary>
        List<Autodesk.Revit.DB.Face> GetOnlyTopHorisontalSrf(Autodesk.Revit.DB.FaceArray FaceArray, double CellSizeSQR, Autodesk.Revit.DB.UV UV, bool Filter = true)
        {
            List<Autodesk.Revit.DB.Face> faces = new List<Autodesk.Revit.DB.Face>();
            Autodesk.Revit.DB.XYZ projZUnit = new Autodesk.Revit.DB.XYZ(0, 0, 1);

            for (int i = 0; i < FaceArray.Size; i++)
            {
                var el = FaceArray[i];
                if (Filter && el.Area < CellSizeSQR)
                    continue;

                Autodesk.Revit.DB.XYZ normal = el.ComputeNormal(UV);
                if (normal.IsAlmostEqualTo(projZUnit))
                {
                    faces.Add(el);
                }
            }

            return faces;
        }

        /// <summary>
        /// Copies every face of the array, with no filtering by size or direction.
        /// </summary>
        List<Autodesk.Revit.DB.Face> GetAllSrf(Autodesk.Revit.DB.FaceArray FaceArray)
        {
            List<Autodesk.Revit.DB.Face> faces = new List<Autodesk.Revit.DB.Face>();
            for (int i = 0; i < FaceArray.Size; i++)
            {
                faces.Add(FaceArray[i]);
            }
            return faces;
        }

        /// <summary>
        /// The area limit is the value passed in, which is CellSize, not its square, in every
        /// call. Faces pointing straight down and faces within Tolerance of
        /// vertical are both kept.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        List<Autodesk.Revit.DB.Face> GetOnlyVerticalSrf(Autodesk.Revit.DB.FaceArray FaceArray, double MinArea, Autodesk.Revit.DB.UV UV, double Tolerance, out List<int> FacesToProject, Autodesk.Revit.DB.XYZ Offset = null)
        {
            List<Autodesk.Revit.DB.Face> faces = new List<Autodesk.Revit.DB.Face>();
            Autodesk.Revit.DB.XYZ projZ = new Autodesk.Revit.DB.XYZ(0, 0, -1);

            FacesToProject = new List<int>();

            Autodesk.Revit.DB.Transform tr;
            if (Offset != null) tr = Autodesk.Revit.DB.Transform.CreateTranslation(Offset);

            for (int i = 0; i < FaceArray.Size; i++)
            {
                var el = FaceArray[i];
                if (el.Area < MinArea)
                    continue;

                Autodesk.Revit.DB.XYZ normal = el.ComputeNormal(UV);

                // The face's position is recorded before it is added, so the entry equals its
                // index in the returned list. For example, if two faces are already kept, a
                // downward face gets entry 2.
                if (normal.IsAlmostEqualTo(projZ))
                {
                    FacesToProject.Add(faces.Count());
                    faces.Add(el);
                    continue;
                }

                // For example, with Tolerance 0.0000001, a face whose normal has Z of 0.00000005
                // is kept as vertical, and one with Z of 0.001 is dropped.
                if (normal.Z >= -Tolerance && normal.Z <= Tolerance)
                {
                    faces.Add(el);
                }
            }

            return faces;
        }
    }
}
