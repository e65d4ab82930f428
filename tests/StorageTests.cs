using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using Weldatix.Open3D.Storage;

namespace Weldatix.Tests
{
    public class StorageTests
    {
        [Fact]
        public void SaveWritesEveryLayerValue()
        {
            ObjectMesh mesh = new ObjectMesh();
            ObjectLayer wall = new ObjectLayer();
            wall.Name = "Wall";
            wall.Material = new MaterialStorage();
            wall.Material.DiffuseColor = new RGBColor(1f, 0.5f, 0.25f);
            wall.Vertices = new float[] { 0, 0, 0, 1.5f, 0, 0, 0, -2, 3 };
            wall.Faces = new int[] { 0, 1, 2 };
            ObjectLayer roof = new ObjectLayer();
            roof.Name = "Roof";
            roof.Material = new MaterialStorage();
            roof.Vertices = new float[0];
            roof.Faces = new int[0];
            mesh.Layers.Add(wall);
            mesh.Layers.Add(roof);
            // IndexOf matches by name and gives -1 when no layer has it.
            Assert.Equal(1, mesh.Layers.IndexOf("Roof"));
            Assert.Equal(-1, mesh.Layers.IndexOf("None"));

            string path = Path.GetTempFileName();
            // The file is longer than the output, so Save must truncate it or the XML would not
            // load.
            File.WriteAllText(path, new string('x', 10000));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Italian writes 1.5 as "1,5". The float casts read invariant text, so
            // culture-dependent output would fail them.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("it-IT");
            try
            {
                StorageManager.Singleton.Save(mesh, path);
            }
            finally
            {
                // Culture belongs to the thread, so it is restored for the other tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            XElement[] layers = XDocument.Load(path).Root.Element("Layers").Elements("ObjectLayer").ToArray();
            File.Delete(path);
            Assert.Equal(new[] { "Wall", "Roof" }, layers.Select(l => (string)l.Element("Name")));
            XElement diffuse = layers[0].Element("Material").Element("DiffuseColor");
            Assert.Equal(new[] { 1f, 0.5f, 0.25f }, new[] { (float)diffuse.Element("R"), (float)diffuse.Element("G"), (float)diffuse.Element("B") });
            // Ambient green 0.2 is the default a new MaterialStorage is expected to save.
            Assert.Equal(0.2f, (float)layers[1].Element("Material").Element("AmbientColor").Element("G"));
            Assert.Equal(wall.Vertices, layers[0].Element("Vertices").Elements().Select(v => (float)v));
            Assert.Equal(new[] { 0, 1, 2 }, layers[0].Element("Faces").Elements().Select(f => (int)f));
            // Empty arrays still write their element, with no children.
            Assert.Empty(layers[1].Element("Faces").Elements());
        }
    }
}
