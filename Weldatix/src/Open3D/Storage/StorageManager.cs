using System.IO;
using System.Xml.Serialization;

namespace Weldatix.Open3D.Storage
{
    /// <summary>
    /// Writes meshes to .o3d files: the mesh serialised as XML, numbers culture-invariant.
    /// </summary>
    public class StorageManager
    {
        static StorageManager singleton;
        XmlSerializer serializer = new XmlSerializer(typeof(ObjectMesh));

        public static StorageManager Singleton
        {
            get
            {
                if (singleton == null)
                    singleton = new StorageManager();
                return singleton;
            }
        }

        StorageManager()
        {
        }

        /// <summary>
        /// Writes every layer, with its name, material colours, vertices and faces, to path,
        /// replacing the file.
        /// </summary>
        public void Save(ObjectMesh mesh, string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(stream, mesh);
            }
        }
    }
}
