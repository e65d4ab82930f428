namespace Weldatix.Open3D.Storage
{
    /// <summary>
    /// The colours of a layer. A new material is a plain grey one: ambient 0.2, diffuse 0.8.
    /// </summary>
    public class MaterialStorage
    {
        RGBColor ambientColor = new RGBColor(0.2f, 0.2f, 0.2f);
        RGBColor diffuseColor = new RGBColor(0.8f, 0.8f, 0.8f);

        public RGBColor AmbientColor
        {
            get { return ambientColor; }
            set { ambientColor = value; }
        }

        public RGBColor DiffuseColor
        {
            get { return diffuseColor; }
            set { diffuseColor = value; }
        }
    }

    /// <summary>
    /// A colour whose channels go from 0 to 1.
    /// </summary>
    public class RGBColor
    {
        float r;
        float g;
        float b;

        /// <summary>
        /// For the serializer, which fills the channels after creating the colour.
        /// </summary>
        RGBColor()
        {
        }

        public RGBColor(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public float R
        {
            get { return r; }
            set { r = value; }
        }

        public float G
        {
            get { return g; }
            set { g = value; }
        }

        public float B
        {
            get { return b; }
            set { b = value; }
        }
    }
}
