using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Weldatix.Plugins.Autocad.O3dPlugin;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weldatix.Tests
{
    /// <summary>
    /// Runs the plug-in as the host does, on drawings built in the AutoCAD stand-in, with the
    /// prompts answered through the console.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own directory, which
        /// Dispose deletes along with everything exported into it.
        /// </summary>
        string dir = Path.Combine(Path.GetTempPath(), "o3d" + Guid.NewGuid().ToString("N"));

        public PluginTests()
        {
            System.IO.Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds a drawing whose file sits in the test directory and makes it the active document,
        /// so the export's default path is that directory plus name with ".o3d" (kinds.dwg gives
        /// kinds.o3d).
        /// </summary>
        Document Open(string name, Action<Transaction, BlockTableRecord> build)
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                // Red is 255,0,0 and Grey is 0,128,255; the material assertions expect these
                // values divided by 255, for example 128 / 255 for Grey's green.
                layers.Add(new LayerTableRecord { Name = "Red", Color = Color.FromRgb(255, 0, 0) });
                layers.Add(new LayerTableRecord { Name = "Grey", Color = Color.FromRgb(0, 128, 255) });
                BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                build(tr, (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite));
                tr.Commit();
            }
            Document doc = new Document(Path.Combine(dir, name + ".dwg"), db);
            Application.DocumentManager.MdiActiveDocument = doc;
            return doc;
        }

        static T Add<T>(BlockTableRecord owner, string layer, T entity) where T : Entity
        {
            // The layer is set before appending because the export groups output by this name.
            // "Mesh", "SubD" and "0" are never added to the layer table.
            entity.Layer = layer;
            owner.AppendEntity(entity);
            return entity;
        }

        static Point3d P(double x, double y, double z)
        {
            return new Point3d(x, y, z);
        }

        static Face Quad(double x, double z)
        {
            // A unit square with all edges visible, spanning x to x + 1 and y 0 to 1 at height z.
            // It should export as two triangles.
            return new Face(P(x, 0, z), P(x + 1, 0, z), P(x + 1, 1, z), P(x, 1, z), true, true, true, true);
        }

        /// <summary>Runs O3DEXPORT with the given console input; each action answers one opening of the options form.</summary>
        static string Run(string input, params Action<MeshTassellationOptionsForm>[] forms)
        {
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            // The command reads its prompts from the console, so input is fed from the string and
            // output captured. Both streams are restored in finally.
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            int opened = 0;
            Form handled = null;
            Exception failure = null;
            // ShowDialog blocks this thread. A Windows Forms timer still ticks inside the dialog's
            // message loop, so it polls every 100 ms for the visible options form.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                MeshTassellationOptionsForm form = System.Windows.Forms.Application.OpenForms.OfType<MeshTassellationOptionsForm>().FirstOrDefault();
                // handled keeps later ticks from answering the same form twice.
                if (form != null && form != handled && form.Visible)
                {
                    handled = form;
                    try
                    {
                        // An extra opening indexes past forms and throws. Like a throwing action,
                        // it is caught, and the form is cancelled so ShowDialog returns.
                        forms[opened++](form);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        form.DialogResult = DialogResult.Cancel;
                    }
                }
            };
            timer.Start();
            try
            {
                Commands.O3dExport();
            }
            finally
            {
                timer.Dispose();
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            // The failure is rethrown only after the console is restored, and the count check
            // catches openings that never happened.
            if (failure != null)
                throw failure;
            Assert.Equal(forms.Length, opened);
            return output.ToString();
        }

        static XElement Layer(string file, string name)
        {
            return XDocument.Load(file).Root.Element("Layers").Elements("ObjectLayer").Single(l => (string)l.Element("Name") == name);
        }

        /// <summary>Each triangle as its sorted corners, the list sorted.</summary>
        static List<string> Triangles(XElement layer)
        {
            // Vertices are flat x,y,z triples, so index k starts at k * 3.
            float[] v = layer.Element("Vertices").Elements().Select(e => (float)e).ToArray();
            int[] f = layer.Element("Faces").Elements().Select(e => (int)e).ToArray();
            List<string> triangles = new List<string>();
            for (int i = 0; i < f.Length; i += 3)
                triangles.Add(T(f.Skip(i).Take(3).Select(k => v[k * 3] + "," + v[k * 3 + 1] + "," + v[k * 3 + 2]).ToArray()));
            triangles.Sort();
            return triangles;
        }

        static string T(params string[] corners)
        {
            // Ordinal ordering gives the same string for the same corners on any culture.
            return string.Join(" ", corners.OrderBy(c => c, StringComparer.Ordinal));
        }

        [Fact]
        public void PluginLoadsAndItsMenuCommandSendsO3dExport()
        {
            Document doc = Open("menu", (tr, model) => { });
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new MenuManager().Initialize();
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.StartsWith("o3dPlugin loaded.", output.ToString());
            AutoCADCommandHandler handler = new AutoCADCommandHandler("O3DEXPORT");
            Assert.True(handler.CanExecute(null));
            handler.Execute(null);
            Assert.Equal("O3DEXPORT ", doc.PendingInput);

            // no drawing open: the plug-in still loads and the menu command does nothing
            Application.DocumentManager.MdiActiveDocument = null;
            new MenuManager().Initialize();
            handler.Execute(null);
            // With no active document, Execute queues nothing, so the earlier document's input is
            // unchanged.
            Assert.Equal("O3DEXPORT ", doc.PendingInput);
        }

        [Fact]
        public void ExportWritesEachEntityKindOnItsLayer()
        {
            Open("kinds", (tr, model) =>
            {
                Add(model, "Red", Quad(0, 0));
                // A repeated fourth corner gives one triangle, and the layer's corners are shared.
                // Four from the quad plus (2,0,0) gives 5 vertices, so 15 floats.
                Add(model, "Red", new Face(P(1, 0, 0), P(1, 1, 0), P(2, 0, 0), P(2, 0, 0), true, true, true, true));
                PolyFaceMesh pfm = Add(model, "Grey", new PolyFaceMesh());
                foreach (Point3d p in new[] { P(0, 0, 5), P(1, 0, 5), P(1, 1, 5), P(0, 1, 5), P(0, 0, 6) })
                    pfm.AppendVertex(new PolyFaceMeshVertex(p));
                pfm.AppendFaceRecord(new FaceRecord(1, 2, 3, 4));
                // Indices are 1-based. -2 still uses vertex 2, and 0 ends the face, making it a
                // triangle.
                pfm.AppendFaceRecord(new FaceRecord(1, -2, 5, 0));
                // A 2 by 3 grid has 1 by 2 cells, so 2 quads and 4 triangles.
                Add(model, "Mesh", new PolygonMesh(PolyMeshType.SimpleMesh, 2, 3,
                    new Point3dCollection(new[] { P(0, 0, 0), P(1, 0, 0), P(2, 0, 0), P(0, 1, 0), P(1, 1, 0), P(2, 1, 0) }), false, false));
                SubDMesh subD = Add(model, "SubD", new SubDMesh());
                subD.SetSubDMesh(new Point3dCollection(new[] { P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0), P(0, 2, 0) }),
                    new Int32Collection(new[] { 4, 0, 1, 2, 3, 3, 3, 2, 4 }), 0);
            });
            Assert.Contains("DONE!", Run("\n"));
            string file = Path.Combine(dir, "kinds.o3d");

            XElement red = Layer(file, "Red");
            Assert.Equal(new[] { "1", "0", "0" }, red.Element("Material").Element("DiffuseColor").Elements().Select(e => e.Value));
            Assert.Equal(5 * 3, red.Element("Vertices").Elements().Count());
            Assert.Equal(new[] { T("0,0,0", "0,1,0", "1,0,0"), T("0,1,0", "1,0,0", "1,1,0"), T("1,0,0", "1,1,0", "2,0,0") }.OrderBy(s => s), Triangles(red));
            Assert.Equal(128 / 255f, (float)Layer(file, "Grey").Element("Material").Element("AmbientColor").Element("G"));
            // The "Mesh" layer is not in the layer table; the test expects its diffuse red to be
            // 0.8.
            Assert.Equal(0.8f, (float)Layer(file, "Mesh").Element("Material").Element("DiffuseColor").Element("R"));

            Assert.Equal(new[] { T("0,0,5", "1,0,5", "1,1,5"), T("0,0,5", "0,1,5", "1,1,5"), T("0,0,5", "0,0,6", "1,0,5") }.OrderBy(s => s), Triangles(Layer(file, "Grey")));
            Assert.Equal(new[] { T("0,0,0", "0,1,0", "1,0,0"), T("0,1,0", "1,0,0", "1,1,0"), T("1,0,0", "1,1,0", "2,0,0"), T("1,1,0", "2,0,0", "2,1,0") }.OrderBy(s => s),
                Triangles(Layer(file, "Mesh")));
            Assert.Equal(new[] { T("0,0,0", "1,0,0", "1,1,0"), T("0,0,0", "0,1,0", "1,1,0"), T("0,1,0", "0,2,0", "1,1,0") }.OrderBy(s => s), Triangles(Layer(file, "SubD")));
        }

        [Fact]
        public void BlockReferencesAreMovedAndTheDrawingIsLeftUnaltered()
        {
            Face inBlock = null;
            Open("blocks", (tr, model) =>
            {
                LayerTable layers = (LayerTable)tr.GetObject(model.Database.LayerTableId, OpenMode.ForRead);
                ((LayerTableRecord)tr.GetObject(layers["Red"], OpenMode.ForWrite)).IsLocked = true;
                BlockTable blocks = (BlockTable)tr.GetObject(model.Database.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord block = new BlockTableRecord { Name = "B" };
                blocks.Add(block);
                inBlock = Add(block, "Red", Quad(0, 0));
                Add(model, "0", new BlockReference(P(10, 0, 2), block.ObjectId));
            });
            string file = Path.Combine(dir, "blocks.o3d");
            Assert.Contains("DONE!", Run(file + "\n"));
            // The block's square is moved by the reference position (10,0,2).
            Assert.Contains(T("10,1,2", "11,0,2", "11,1,2"), Triangles(Layer(file, "Red")));
            // The entity inside the block keeps its own coordinates.
            Assert.Equal(P(1, 1, 0), inBlock.GetVertexAt(2));
            string first = File.ReadAllText(file);

            // The target already exists, so the override question replaces the path prompt, and
            // the file must keep the first export's text.
            string output = Run("yes\n");
            Assert.Contains("Override \"" + file + "\"?", output);
            Assert.DoesNotContain("Export o3d", output);
            Assert.Equal(first, File.ReadAllText(file));
        }

        [Fact]
        public void CancelledOrFailedExportsWriteNothing()
        {
            Open("cancel", (tr, model) => Add(model, "Red", Quad(0, 0)));
            // Ending input at the first prompt cancels the export.
            Assert.DoesNotContain("DONE!", Run(""));
            string missing = Path.Combine(dir, "none", "x.o3d");
            string output = Run(missing + "\n");
            Assert.DoesNotContain("DONE!", output);
            // The message of the directory error is printed, and no file is left anywhere under
            // the directory.
            Assert.Contains("Could not find a part of the path", output);
            Assert.Empty(System.IO.Directory.GetFiles(dir, "*.o3d", SearchOption.AllDirectories));
        }

        [Fact]
        public void SolidsFollowTheTessellationOptions()
        {
            Open("solid", (tr, model) =>
            {
                Solid3d box = Add(model, "Red", new Solid3d());
                box.CreateBox(2, 2, 2);
            });
            string file = Path.Combine(dir, "solid.o3d");
            Run("\n", form =>
            {
                Assert.Equal(0f, form.MaxNodeSpacing);
                form.MaxNodeSpacing = 0.5f;
                ((Button)form.AcceptButton).PerformClick();
            });
            // At spacing 0.5, each side of the 2 by 2 by 2 box is a 4 by 4 grid: 6 × 16 × 2 = 192
            // triangles.
            Assert.Equal(6 * 16 * 2, Triangles(Layer(file, "Red")).Count);
            // 6 × 25 grid points, less 3 inner points per edge counted twice and 2 extra copies
            // per corner: 150 − 36 − 16 = 98 vertices.
            Assert.Equal(5 * 5 * 6 - 12 * 3 - 8 * 2, Layer(file, "Red").Element("Vertices").Elements().Count() / 3);

            string output = Run("\nNo\n", form =>
            {
                // The form reopens with the stored 0.5. Cancelling after setting 0 must leave 192
                // triangles.
                Assert.Equal(0.5f, form.MaxNodeSpacing);
                form.MaxNodeSpacing = 0;
                ((Button)form.CancelButton).PerformClick();
            });
            Assert.Contains("Use previous Mesh Tasselatione Options?", output);
            Assert.Equal(6 * 16 * 2, Triangles(Layer(file, "Red")).Count);
        }
    }
}
