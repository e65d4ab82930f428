/*
 * Exports the active drawing's model-space geometry to an .o3d file as triangle meshes grouped by
 * layer. O3dExport chooses or reuses a target path, loads layer colours, then walks model space
 * and the entities inside each block reference. Each entity goes to AddObject, which routes
 * polyface, polygon and subdivision meshes, 3D faces and 3D solids to their own routines. Each
 * routine appends vertices and triangle indices to the ObjectLayer for the entity's layer, offset
 * by that layer's current vertex count. Coincident vertices are then merged per layer and the mesh
 * is saved. Static fields keep the path, colours and tessellation settings between runs.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;

using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.BoundaryRepresentation;

using Weldatix.Open3D.Storage;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Weldatix.Plugins.Autocad.O3dPlugin
{
    public class Commands
    {
        /// <summary>
        /// Path used by the previous export. It is cleared when the next export runs on a different
        /// drawing, so the reuse prompt is offered only for the same drawing.
        /// </summary>
        static string lastExportPath = "";
        /// <summary>
        /// Name of the drawing that lastExportPath belongs to. It is set only after a path has been
        /// confirmed, so a cancelled dialog leaves it unchanged.
        /// </summary>
        static string lastExportDoc = "";

        /// <summary>
        /// Map from layer name to colour, rebuilt at the start of each export and read by GetLayer
        /// when it creates a layer.
        /// </summary>
        static Dictionary<string, Color> colorTable;

        /// <summary>
        /// Becomes true once the tessellation form has been shown in this session. After that,
        /// later exports ask on the command line whether to keep the settings instead of opening
        /// the form straight away.
        /// </summary>
        static bool optionsShown = false;
        /// <summary>
        /// Tessellation settings handed to Mesh2dControl in AddSolid. The form can replace them,
        /// and the new values carry over to later exports.
        /// </summary>
        static float distanceTolerance = 0.01f;
        static float angleTolerance = 10.0f;
        static float maxAspectRatio = 0.0f;
        static float maxNodeSpacing = 0.0f;
        /// <summary>
        /// Set back to true at the end of every export and cleared by CheckToShowOptionsForm, so
        /// the settings question comes up at most once per export, at the first solid met.
        /// </summary>
        static bool showOptions = true;

        [CommandMethod("o3dExport")]
        public static void O3dExport()
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            Document doc = Application.DocumentManager.MdiActiveDocument;

            bool showDialog = true;

            // A remembered path from another drawing is dropped, so the else branch below builds a
            // fresh default for this drawing.
            if (lastExportPath != "" && doc.Name != lastExportDoc)
            {
                lastExportPath = "";
            }

            if (lastExportPath != "")
            {
                // Answering Yes reuses the path without a dialog. Answering No, or cancelling the
                // prompt, falls through to the save dialog with the old path preselected.
                PromptKeywordOptions keyword = new PromptKeywordOptions("Override \"" + lastExportPath + "\"?");
                keyword.AllowNone = false;
                keyword.Keywords.Add("Yes");
                keyword.Keywords.Add("No");
                keyword.Keywords.Default = "Yes";

                PromptResult result = doc.Editor.GetKeywords(keyword);
                if (result.Status == PromptStatus.OK && result.StringResult == "Yes")
                {
                    showDialog = false;
                }
            }
            else
            {
                // The default target sits beside the drawing with the same base name, e.g.
                // part.dwg gives part.o3d in the same folder.
                lastExportPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(doc.Name),
                    System.IO.Path.GetFileNameWithoutExtension(doc.Name) + ".o3d");
            }

            if (showDialog)
            {
                SaveFileDialog dlg = new SaveFileDialog("Export o3d", lastExportPath, "o3d", "aaa", SaveFileDialog.SaveFileDialogFlags.DoNotTransferRemoteFiles);
                // Cancelling leaves without exporting and without updating lastExportDoc.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                lastExportPath = dlg.Filename;
            }
            lastExportDoc = doc.Name;

            ObjectMesh mesh = new ObjectMesh();
            try
            {
                // Filled before any entity is processed, because GetLayer colours a layer only at
                // the moment it creates it.
                colorTable = GetLayerColors();

                using (Transaction transaction = db.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = transaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    // Enumerate the object in the model space
                    int objectNr = 0;
                    // objectNr counts model-space entities only; the entities of a block reference
                    // share the number of that reference.
                    foreach (ObjectId objId in modelSpace)
                    {
                        objectNr++;

                        DBObject dbObject = transaction.GetObject(objId, OpenMode.ForRead);
                        // A block reference matches no branch in AddObject, so it adds nothing
                        // itself; its geometry is added by the loop below.
                        AddObject(mesh, transaction, objectNr, dbObject);

                        // Only the entities of the referenced block definition are visited. If one
                        // of them is itself a block reference, AddObject ignores it, so its
                        // contents are not reached.
                        if (dbObject is BlockReference)
                        {
                            BlockReference br = (BlockReference)dbObject;
                            BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                            foreach (ObjectId blockReferenceObjId in blockTableRecord)
                            {
                                // Each block entity is opened for write in its own transaction so
                                // it can be moved into world space by the block transform.
                                // Aborting that transaction afterwards throws away the move, so
                                // the drawing itself is not altered. An entity on a locked layer is
                                // opened all the same, as the move is never kept.
                                Transaction blockTransaction = db.TransactionManager.StartTransaction();
                                try
                                {
                                    Entity blockEntity = (Entity)blockTransaction.GetObject(blockReferenceObjId, OpenMode.ForWrite, false, true);
                                    blockEntity.TransformBy(br.BlockTransform);

                                    AddObject(mesh, blockTransaction, objectNr, blockEntity);

                                    blockTransaction.Abort();
                                }
                                finally
                                {
                                    if (blockTransaction != null)
                                    {
                                        blockTransaction.Dispose();
                                    }
                                }
                            }
                        }
                    }

                    // Nothing was changed in this transaction. Committing ends it before merging
                    // and saving, which work only on the in-memory mesh.
                    transaction.Commit();

                    // Merging runs once per layer after every entity is in, so coincident vertices
                    // from different objects on the same layer end up shared as well.
                    foreach (ObjectLayer l in mesh.Layers)
                    {
                        RemoveDuplicateVertex(l);
                    }

                    StorageManager.Singleton.Save(mesh, lastExportPath);

                    doc.Editor.WriteMessage("DONE!");
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including one from Save, is reported on the command line and ends
                // the export. The mesh is still disposed below.
                doc.Editor.WriteMessage(ex.Message);
            }
            finally
            {
                mesh.Dispose();
            }
            // This still runs after a reported error because the catch does not rethrow, so the
            // next export asks about the settings again.
            showOptions = true;
        }

        /// <summary>
        /// Builds the colour map from the layer table. Any exception stops the walk, and the
        /// entries gathered so far are returned. An empty map means every layer keeps the default
        /// material.
        /// </summary>
        static Dictionary<string, Color> GetLayerColors()
        {
            Dictionary<string, Color> ret = new Dictionary<string, Color>();
            try
            {
                Database acCurDb;
                acCurDb = Application.DocumentManager.MdiActiveDocument.Database;

                using (Transaction transaction = acCurDb.TransactionManager.StartTransaction())
                {
                    LayerTable layerTable = transaction.GetObject(acCurDb.LayerTableId, OpenMode.ForRead) as LayerTable;

                    foreach (ObjectId objId in layerTable)
                    {
                        LayerTableRecord layer = transaction.GetObject(objId, OpenMode.ForRead) as LayerTableRecord;

                        ret.Add(layer.Name, layer.Color.ColorValue);
                    }
                }
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// Dispatches on the runtime type of the entity. Entities of any other type add nothing to
        /// the mesh.
        /// </summary>
        static void AddObject(ObjectMesh mesh, Transaction transaction, int objectNr, DBObject dbObject)
        {
            if (dbObject is PolyFaceMesh)
            {
                PolyFaceMesh pfm = (PolyFaceMesh)dbObject;
                AddPolyFaceMesh(transaction, pfm, mesh, objectNr);
            }
            else if (dbObject is PolygonMesh)
            {
                PolygonMesh pm = (PolygonMesh)dbObject;
                AddPolygonMesh(transaction, pm, mesh, objectNr);
            }
            else if (dbObject is SubDMesh)
            {
                SubDMesh sdm = (SubDMesh)dbObject;
                AddSubDMesh(transaction, sdm, mesh, objectNr);
            }
            else if (dbObject is Face)
            {
                Face face = (Face)dbObject;
                AddFace(transaction, face, mesh, objectNr);
            }
            else if (dbObject is Solid3d)
            {
                Solid3d solid = (Solid3d)dbObject;

                // The tessellation settings are settled just before the first solid of an export
                // is meshed, and only if the drawing contains a solid at all.
                if (showOptions)
                {
                    CheckToShowOptionsForm();
                }

                AddSolid(transaction, solid, mesh, objectNr);
            }
        }

        /// <summary>
        /// The first call in a session opens the form. In later exports, the first solid triggers a
        /// command-line question instead. Only an answer other than Yes opens the form again; a
        /// cancelled prompt keeps the current settings.
        /// </summary>
        private static void CheckToShowOptionsForm()
        {
            if (!optionsShown)
            {
                ShowOptionsForm();
                optionsShown = true;
            }
            else
            {
                PromptKeywordOptions keyword = new PromptKeywordOptions("Use previous Mesh Tasselatione Options?");
                keyword.AllowNone = false;
                keyword.Keywords.Add("Yes");
                keyword.Keywords.Add("No");
                keyword.Keywords.Default = "Yes";

                PromptResult result = Application.DocumentManager.MdiActiveDocument.Editor.GetKeywords(keyword);
                if (result.Status == PromptStatus.OK && result.StringResult != "Yes")
                {
                    ShowOptionsForm();
                }
            }
            // Cleared on every path, so AddObject does not ask again until O3dExport resets the
            // flag.
            showOptions = false;
        }

        /// <summary>
        /// Seeds the form with the current values. They are copied back only when the form closes
        /// with OK, so cancelling leaves the settings as they were.
        /// </summary>
        private static void ShowOptionsForm()
        {
            MeshTassellationOptionsForm form = new MeshTassellationOptionsForm();
            form.DistanceTolerance = distanceTolerance;
            form.AngleTolerance = angleTolerance;
            form.MaxAspectRatio = maxAspectRatio;
            form.MaxNodeSpacing = maxNodeSpacing;
            if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                distanceTolerance = form.DistanceTolerance;
                angleTolerance = form.AngleTolerance;
                maxAspectRatio = form.MaxAspectRatio;
                maxNodeSpacing = form.MaxNodeSpacing;
            }
        }

        /// <summary>
        /// Reads a polyface mesh, whose subentities are vertex records and face records. Face
        /// records refer to vertices by 1-based position. Vertices are written in order into an
        /// array sized for NumVertices, and each face becomes one or two triangles indexed into the
        /// layer.
        /// </summary>
        static void AddPolyFaceMesh(Transaction transaction, PolyFaceMesh pfm, ObjectMesh mesh, int objectNr)
        {
            string layerName = pfm.Layer;
            ObjectLayer layer = GetLayer(mesh, layerName);

            int objIndex = 0;
            // vIndex is the number of vertices the layer already holds, so local indices are
            // shifted past them. For example, with 10 existing vertices, face index 1 maps to
            // layer vertex 10.
            int vIndex = layer.Vertices.Length / 3;

            float[] vertices = new float[pfm.NumVertices * 3];
            List<int> faces = new List<int>();

            foreach (ObjectId objId in pfm)
            {
                DBObject dbObject = transaction.GetObject(objId, OpenMode.ForRead);
                if (dbObject is PolyFaceMeshVertex)
                {
                    PolyFaceMeshVertex v = (PolyFaceMeshVertex)dbObject;
                    vertices[objIndex] = (float)v.Position.X;
                    vertices[objIndex + 1] = (float)v.Position.Y;
                    vertices[objIndex + 2] = (float)v.Position.Z;
                    objIndex += 3;

                    v.Dispose();
                }
                else if (dbObject is FaceRecord)
                {
                    FaceRecord face = (FaceRecord)dbObject;

                    // The sign of a face index only marks edge visibility, so Abs keeps the
                    // vertex. A zero index means the corner is unused, and the first triangle is
                    // then skipped.
                    int v1 = System.Math.Abs(face.GetVertexAt(0));
                    int v2 = System.Math.Abs(face.GetVertexAt(1));
                    int v3 = System.Math.Abs(face.GetVertexAt(2));

                    if (v1 > 0 && v2 > 0 && v3 > 0)
                    {
                        faces.Add(vIndex + v1 - 1);
                        faces.Add(vIndex + v2 - 1);
                        faces.Add(vIndex + v3 - 1);
                    }

                    // A fourth corner turns the record into a quad, which is emitted as a second
                    // triangle (v3, v4, v1): the quad is split along its diagonal v1-v3, as in
                    // AddSubDMesh.
                    int v4 = System.Math.Abs(face.GetVertexAt(3));
                    // A fourth index of zero, or one repeating the first, adds no second triangle.
                    if (v4 > 0 && v4 != v1)
                    {
                        faces.Add(vIndex + v3 - 1);
                        faces.Add(vIndex + v4 - 1);
                        faces.Add(vIndex + v1 - 1);
                    }

                    face.Dispose();
                }
            }

            // Concat with ToArray builds new arrays, so the layer's arrays are replaced for each
            // object rather than grown in place.
            layer.Vertices = layer.Vertices.Concat(vertices).ToArray();
            layer.Faces = layer.Faces.Concat(faces).ToArray();
        }

        /// <summary>
        /// Triangulates a polygon mesh whose vertices are read row by row, with NSize vertices per
        /// row, so vertex (i, m) sits at i * NSize + m.
        /// </summary>
        static void AddPolygonMesh(Transaction transaction, PolygonMesh pm, ObjectMesh mesh, int objectNr)
        {
            string layerName = pm.Layer;
            ObjectLayer layer = GetLayer(mesh, layerName);

            List<float> vertices = new List<float>();
            List<int> faces = new List<int>();

            int vIndex = layer.Vertices.Length / 3;
            foreach (ObjectId objId in pm)
            {
                DBObject dbObject = transaction.GetObject(objId, OpenMode.ForRead);
                if (dbObject is PolygonMeshVertex)
                {
                    PolygonMeshVertex v = (PolygonMeshVertex)dbObject;
                    vertices.Add((float)v.Position.X);
                    vertices.Add((float)v.Position.Y);
                    vertices.Add((float)v.Position.Z);

                    v.Dispose();
                }
            }

            int j = pm.NSize;
            // Each pair of neighbouring rows and columns forms a quad, which is split into two
            // triangles. With 3 rows of 4 vertices, the 12 vertices give i in 0..1 and m in 0..2,
            // so 6 quads and 12 triangles. The first quad yields (0, 4, 1) and (1, 4, 5).
            for (int i = 0; i < vertices.Count / 3 / j - 1; i++)
            {
                for (int m = 0; m < j - 1; m++)
                {
                    int p = vIndex + i * j + m;
                    faces.Add(p);
                    faces.Add(p + j);
                    faces.Add(p + 1);

                    faces.Add(p + 1);
                    faces.Add(p + j);
                    faces.Add(p + j + 1);
                }
            }

            layer.Vertices = layer.Vertices.Concat(vertices).ToArray();
            layer.Faces = layer.Faces.Concat(faces).ToArray();
        }

        /// <summary>
        /// Takes the subdivided vertices and faces of a subdivision mesh. The face array is a
        /// stream in which each face is its corner count followed by that many 0-based vertex
        /// indices.
        /// </summary>
        static void AddSubDMesh(Transaction transaction, SubDMesh subDMesh, ObjectMesh mesh, int objectNr)
        {
            string layerName = subDMesh.Layer;
            ObjectLayer layer = GetLayer(mesh, layerName);

            int vIndex = layer.Vertices.Length / 3;

            int vertexIndex = 0;
            Point3dCollection vertices = subDMesh.SubDividedVertices;
            float[] avertices = new float[vertices.Count * 3];
            foreach (Point3d p in vertices)
            {
                avertices[vertexIndex++] = (float)p.X;
                avertices[vertexIndex++] = (float)p.Y;
                avertices[vertexIndex++] = (float)p.Z;
            }
            vertices.Clear();
            vertices = null;

            vertexIndex = 0;
            int eleNumCount = 0;
            Int32Collection elems = subDMesh.SubDividedFaceArray;
            // The first pass counts triangles so the face array can be sized exactly. A 3-corner
            // face gives one triangle, a 4-corner face gives two, and any other count gives none
            // but is still stepped over. For [3,0,1,2, 4,2,3,4,5] the count is 3 and the array
            // holds 9 indices.
            while (vertexIndex < elems.Count)
            {
                int numela = elems[vertexIndex];
                if (numela == 3)
                {
                    eleNumCount++;
                }
                else if (numela == 4)
                {
                    eleNumCount += 2;
                }
                vertexIndex += numela + 1;
            }

            vertexIndex = 0;
            int indFace = 0;
            int[] faces = new int[eleNumCount * 3];
            // This pass must step exactly like the counting pass so that indFace ends at the
            // array's length. A quad a, b, c, d becomes (a, b, c) and (c, d, a).
            while (vertexIndex < elems.Count)
            {
                int numela = elems[vertexIndex];
                if (numela == 3)
                {
                    faces[indFace++] = vIndex + elems[vertexIndex + 1];
                    faces[indFace++] = vIndex + elems[vertexIndex + 2];
                    faces[indFace++] = vIndex + elems[vertexIndex + 3];
                }
                else if (numela == 4)
                {
                    faces[indFace++] = vIndex + elems[vertexIndex + 1];
                    faces[indFace++] = vIndex + elems[vertexIndex + 2];
                    faces[indFace++] = vIndex + elems[vertexIndex + 3];
                    faces[indFace++] = vIndex + elems[vertexIndex + 3];
                    faces[indFace++] = vIndex + elems[vertexIndex + 4];
                    faces[indFace++] = vIndex + elems[vertexIndex + 1];
                }
                vertexIndex += numela + 1;
            }

            elems.Clear();
            elems = null;

            layer.Vertices = layer.Vertices.Concat(avertices).ToArray();
            layer.Faces = layer.Faces.Concat(faces).ToArray();

            faces = null;
            avertices = null;
        }

        /// <summary>
        /// Adds a 3D face as three or four new vertices. A fourth corner equal to the third marks a
        /// triangle. Otherwise the quad is split along the diagonal between the second and fourth
        /// corners into (0, 3, 1) and (1, 3, 2), relative to vIndex.
        /// </summary>
        static void AddFace(Transaction transaction, Face face, ObjectMesh mesh, int objectNr)
        {
            string layerName = face.Layer;
            ObjectLayer layer = GetLayer(mesh, layerName);

            List<float> fvertices = new List<float>();
            int[] faces = null;

            int vIndex = layer.Vertices.Length / 3;

            Point3d p1 = face.GetVertexAt(0);
            Point3d p2 = face.GetVertexAt(1);
            Point3d p3 = face.GetVertexAt(2);

            fvertices.Add((float)p1.X);
            fvertices.Add((float)p1.Y);
            fvertices.Add((float)p1.Z);

            fvertices.Add((float)p2.X);
            fvertices.Add((float)p2.Y);
            fvertices.Add((float)p2.Z);

            fvertices.Add((float)p3.X);
            fvertices.Add((float)p3.Y);
            fvertices.Add((float)p3.Z);

            Point3d p4 = face.GetVertexAt(3);
            if (p4 != p3)
            {
                fvertices.Add((float)p4.X);
                fvertices.Add((float)p4.Y);
                fvertices.Add((float)p4.Z);

                faces = new int[6] { vIndex, vIndex + 3, vIndex + 1, vIndex + 1, vIndex + 3, vIndex + 2 };
            }
            else
            {
                faces = new int[3] { vIndex, vIndex + 1, vIndex + 2 };
            }

            layer.Vertices = layer.Vertices.Concat(fvertices).ToArray();
            layer.Faces = layer.Faces.Concat(faces).ToArray();

            faces = null;
            fvertices = null;
        }        

        /// <summary>
        /// Returns the layer of that name, creating it on first use with a material coloured from
        /// colorTable and with empty arrays. Because of this, the routines above can always read
        /// Vertices.Length and Concat onto both arrays.
        /// </summary>
        private static ObjectLayer GetLayer(ObjectMesh mesh, string layerName)
        {
            int layerIndex = mesh.Layers.IndexOf(layerName);

            ObjectLayer layer;
            if (layerIndex == -1)
            {
                layer = new ObjectLayer();
                layer.Name = layerName;
                layer.Material = new MaterialStorage();
                if (colorTable != null && colorTable.ContainsKey(layerName))
                {
                    Color col = colorTable[layerName];
                    // Channels are scaled from 0..255 to 0..1, so R=255, G=128, B=0 gives 1.0,
                    // about 0.502 and 0.0. Ambient and diffuse get the same colour. A layer
                    // missing from the map keeps the material's default colours.
                    layer.Material.AmbientColor = layer.Material.DiffuseColor = new RGBColor(col.R / 255.0f, col.G / 255.0f, col.B / 255.0f);
                }

                layer.Vertices = new float[] { };
                layer.Faces = new int[] { };
                mesh.Layers.Add(layer);
            }
            else
            {
                layer = mesh.Layers[layerIndex];
            }

            return layer;
        }

        /// <summary>
        /// Meshes a 3D solid through its boundary representation, using the stored tessellation
        /// settings. Every 2D element gets its own copies of its nodes, so neighbouring elements
        /// repeat shared points until RemoveDuplicateVertex merges them.
        /// </summary>
        static void AddSolid(Transaction transaction, Solid3d solid, ObjectMesh mesh, int objectNr)
        {
            ObjectLayer layer = GetLayer(mesh, solid.Layer);

            using (Brep brepSolid = new Brep(solid))
            {
                using (Mesh2dControl mesh2DCtrl = new Mesh2dControl())
                {
                    mesh2DCtrl.DistanceTolerance = distanceTolerance;
                    mesh2DCtrl.AngleTolerance = angleTolerance;
                    mesh2DCtrl.MaxAspectRatio = maxAspectRatio;
                    mesh2DCtrl.MaxNodeSpacing = maxNodeSpacing;

                    List<float> vertices = new List<float>();
                    List<int> faces = new List<int>();

                    int vIndex = layer.Vertices.Length / 3;

                    using (Mesh2dFilter m2dFilter = new Mesh2dFilter())
                    {
                        m2dFilter.Insert(brepSolid, mesh2DCtrl);

                        using (Mesh2d m2d = new Mesh2d(m2dFilter))
                        {
                            foreach (Element2d el2d in m2d.Element2ds)
                            {
                                int numVertex = 0;
                                foreach (Node node in el2d.Nodes)
                                {
                                    vertices.Add((float)node.Point.X);
                                    vertices.Add((float)node.Point.Y);
                                    vertices.Add((float)node.Point.Z);
                                    node.Dispose();

                                    numVertex += 1;
                                }

                                el2d.Dispose();

                                // Three nodes make one triangle. Any other count is treated as a
                                // quad over the first four nodes, split into (0, 3, 1) and (1, 3,
                                // 2). vIndex then moves past every node added, so the next element
                                // starts after them.
                                if (numVertex == 3)
                                {
                                    faces.Add(vIndex);
                                    faces.Add(vIndex + 1);
                                    faces.Add(vIndex + 2);
                                }
                                else
                                {
                                    faces.Add(vIndex);
                                    faces.Add(vIndex + 3);
                                    faces.Add(vIndex + 1);

                                    faces.Add(vIndex + 1);
                                    faces.Add(vIndex + 3);
                                    faces.Add(vIndex + 2);
                                }

                                vIndex += numVertex;
                            }
                        }
                    }

                    layer.Vertices = layer.Vertices.Concat(vertices).ToArray();
                    layer.Faces = layer.Faces.Concat(faces).ToArray();
                }
            }
        }

        /// <summary>
        /// Rebuilds the layer's vertex array from its faces by walking the index list in order.
        /// Each distinct coordinate triple gets the next new index the first time it is met, and
        /// every face index is rewritten to it. Vertices that no face refers to are dropped, and
        /// the new order is the order of first use.
        /// </summary>
        private static void RemoveDuplicateVertex(ObjectLayer layer)
        {
            List<float> newVertices = new List<float>();
            Hashtable vertices = new Hashtable();

            for (int i = 0; i < layer.Faces.Length; i++)
            {
                // Coordinates are matched by their string form, so two vertices merge only when
                // all three floats print identically. For example, faces (0,1,2) and (3,4,5),
                // where vertex 3 repeats vertex 2 and vertex 5 repeats vertex 1, leave 4 vertices
                // and faces (0,1,2) and (2,3,1).
                string key = (layer.Vertices[layer.Faces[i] * 3]).ToString() + "|" +
                    (layer.Vertices[layer.Faces[i] * 3 + 1]).ToString() + "|" +
                    (layer.Vertices[layer.Faces[i] * 3 + 2]).ToString();

                if (!vertices.ContainsKey(key))
                {
                    vertices.Add(key, newVertices.Count / 3);

                    newVertices.Add(layer.Vertices[layer.Faces[i] * 3]);
                    newVertices.Add(layer.Vertices[layer.Faces[i] * 3 + 1]);
                    newVertices.Add(layer.Vertices[layer.Faces[i] * 3 + 2]);
                }

                int index = (int)vertices[key];
                // The old index in this slot has already been read above, so it can be overwritten
                // in place. Later slots still hold indices into the original vertex array, which
                // is replaced only after the loop.
                layer.Faces[i] = index;
            }

            layer.Vertices = newVertices.ToArray();
            newVertices.Clear();
            vertices.Clear();
        }
    }
}
