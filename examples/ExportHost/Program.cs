using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Weldatix.Plugins.Autocad.O3dPlugin;

namespace Weldatix.Examples.ExportHost
{
    /// <summary>
    /// Does AutoCAD's part for the o3d plug-in: opens a drawing (built here in the AutoCAD
    /// stand-in), loads the plug-in and runs the commands typed on the console.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Relative paths and the default name resolve against the current directory.
            string path = Path.GetFullPath(args.Length > 0 ? args[0] : "drawing.dwg");
            Document doc = new Document(path, BuildDrawing());
            // This is set before any application is initialized, so the drawing is already active
            // when their Initialize runs.
            Application.DocumentManager.MdiActiveDocument = doc;

            Assembly plugin = typeof(MenuManager).Assembly;
            // Every concrete type in the plug-in assembly that implements IExtensionApplication is
            // created through its public parameterless constructor. A type without one makes
            // Activator throw.
            IExtensionApplication[] applications = plugin.GetTypes()
                .Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToArray();
            foreach (IExtensionApplication application in applications)
                application.Initialize();

            while (true)
            {
                // A command may leave the next line in PendingInput. It is cleared right away so
                // that it runs only once, and an empty value falls back to the console.
                string line = doc.PendingInput;
                doc.PendingInput = null;
                if (string.IsNullOrEmpty(line))
                {
                    Console.Write("Command: ");
                    line = Console.ReadLine();
                }
                // End of console input gives null. It ends the loop, so Terminate still runs.
                if (line == null)
                    break;
                string name = line.Trim();
                if (name == "")
                    continue;
                // Searches the public static methods of every plug-in type for a CommandMethod
                // whose global name matches, ignoring case, and takes the first match. The method
                // is invoked with no arguments, so it must take none.
                MethodInfo command = plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .FirstOrDefault(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase)));
                if (command == null)
                    Console.WriteLine("Unknown command \"" + name + "\".");
                else
                    command.Invoke(null, null);
            }
            // Terminate runs in the same order as Initialize.
            foreach (IExtensionApplication application in applications)
                application.Terminate();
        }

        /// <summary>
        /// A small drawing: three coloured layers, one entity of each kind that the plug-in
        /// exports, and a block reference, moved and turned, to a block that holds some of them.
        /// </summary>
        static Database BuildDrawing()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                AddLayer(tr, layers, "Walls", Color.FromRgb(200, 40, 40));
                AddLayer(tr, layers, "Roof", Color.FromRgb(40, 90, 200));
                AddLayer(tr, layers, "Solids", Color.FromRgb(60, 180, 60));

                BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                Add(tr, model, new Face(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0), true, true, true, true), "Walls");
                // The third and fourth corners are equal, so this face is a triangle with its apex
                // at (5, 5, 8).
                Add(tr, model, new Face(new Point3d(0, 0, 5), new Point3d(10, 0, 5), new Point3d(5, 5, 8), new Point3d(5, 5, 8), true, true, true, true), "Roof");

                PolyFaceMesh polyFace = new PolyFaceMesh();
                // The polyface goes into model space before any vertex is appended, as AutoCAD
                // accepts vertices only for a polyface that is already in a database.
                Add(tr, model, polyFace, "Walls");
                foreach (Point3d p in new[] { new Point3d(0, 0, 3), new Point3d(4, 0, 3), new Point3d(4, 4, 3), new Point3d(0, 4, 3), new Point3d(2, 2, 6) })
                {
                    PolyFaceMeshVertex vertex = new PolyFaceMeshVertex(p);
                    polyFace.AppendVertex(vertex);
                    tr.AddNewlyCreatedDBObject(vertex, true);
                }
                polyFace.AppendFaceRecord(new FaceRecord(1, 2, 3, 4));
                // Vertex numbers are 1-based. Here -2 marks an invisible edge and 0 leaves the
                // fourth corner unused, which gives a triangle on vertices 1, 2 and 5.
                polyFace.AppendFaceRecord(new FaceRecord(1, -2, 5, 0));

                Point3dCollection grid = new Point3dCollection();
                // A 3 x 3 grid with points 2 units apart starting at x 20. Only the centre point
                // is raised to z 1. The points are added row by row, the order PolygonMesh expects
                // for MSize and NSize of 3.
                for (int row = 0; row < 3; row++)
                    for (int column = 0; column < 3; column++)
                        grid.Add(new Point3d(20 + column * 2, row * 2, row == 1 && column == 1 ? 1 : 0));
                Add(tr, model, new PolygonMesh(PolyMeshType.SimpleMesh, 3, 3, grid, false, false), "Roof");

                SubDMesh subD = new SubDMesh();
                // The index array holds two faces: a quad (4: 0, 1, 2, 3) and a triangle (3: 3, 2,
                // 4).
                subD.SetSubDMesh(new Point3dCollection(new[] { new Point3d(30, 0, 0), new Point3d(32, 0, 0), new Point3d(32, 2, 0), new Point3d(30, 2, 0), new Point3d(31, 4, 0) }),
                    new Int32Collection(new[] { 4, 0, 1, 2, 3, 3, 3, 2, 4 }), 0);
                Add(tr, model, subD, "Roof");

                Solid3d box = new Solid3d();
                // The box is centred on the origin. Moving it up by 2 puts its base on z 0,
                // spanning y 18 to 22.
                box.CreateBox(4, 4, 4);
                box.TransformBy(Matrix3d.Displacement(new Vector3d(0, 20, 2)));
                Add(tr, model, box, "Solids");

                BlockTableRecord pillar = new BlockTableRecord { Name = "Pillar" };
                blocks.Add(pillar);
                tr.AddNewlyCreatedDBObject(pillar, true);
                Add(tr, pillar, new Face(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 0, 3), new Point3d(0, 0, 3), true, true, true, true), "Walls");
                Solid3d post = new Solid3d();
                post.CreateBox(1, 1, 3);
                Add(tr, pillar, post, "Solids");
                BlockReference reference = new BlockReference(new Point3d(40, 0, 0), pillar.ObjectId);
                // This turns the reference 90 degrees about Z around its insertion point. The
                // point stays at (40, 0, 0), and the block's X axis now runs along the drawing's
                // Y.
                reference.TransformBy(Matrix3d.Rotation(Math.PI / 2, new Vector3d(0, 0, 1), new Point3d(40, 0, 0)));
                // Layer "0" always exists, because the database creates it.
                Add(tr, model, reference, "0");

                // Without Commit, disposing the transaction aborts it and undoes everything built
                // above.
                tr.Commit();
            }
            return db;
        }

        static void AddLayer(Transaction tr, LayerTable layers, string name, Color color)
        {
            LayerTableRecord layer = new LayerTableRecord { Name = name, Color = color };
            layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }

        static void Add(Transaction tr, BlockTableRecord owner, Entity entity, string layer)
        {
            entity.Layer = layer;
            owner.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }
    }
}
