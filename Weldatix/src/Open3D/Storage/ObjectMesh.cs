using System;
using System.Collections.Generic;

namespace Weldatix.Open3D.Storage
{
    /// <summary>
    /// A 3D mesh made of named layers, each with its own material, vertices and triangles.
    /// </summary>
    public class ObjectMesh : IDisposable
    {
        ObjectLayerCollection layers = new ObjectLayerCollection();

        public ObjectLayerCollection Layers
        {
            get { return layers; }
            set { layers = value; }
        }

        /// <summary>
        /// Drops the layers and their arrays.
        /// </summary>
        public void Dispose()
        {
            layers.Clear();
        }
    }

    /// <summary>
    /// The layers of a mesh, in the order they were added.
    /// </summary>
    public class ObjectLayerCollection : List<ObjectLayer>
    {
        /// <summary>
        /// Position of the first layer with the given name, -1 when there is none.
        /// </summary>
        public int IndexOf(string layerName)
        {
            return FindIndex(layer => layer.Name == layerName);
        }
    }

    /// <summary>
    /// One layer: x y z per vertex in Vertices, three vertex indices per triangle in Faces.
    /// </summary>
    public class ObjectLayer
    {
        string name;
        MaterialStorage material;
        float[] vertices;
        int[] faces;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public MaterialStorage Material
        {
            get { return material; }
            set { material = value; }
        }

        public float[] Vertices
        {
            get { return vertices; }
            set { vertices = value; }
        }

        public int[] Faces
        {
            get { return faces; }
            set { faces = value; }
        }
    }
}
