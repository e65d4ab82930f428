// Stand-in for AutoCAD's managed API: a plain mesher for solids. Each face of the solid gives
// four-node elements; with MaxNodeSpacing above 0 a face is split into a grid whose element
// sides are no longer than it. The other tolerances are accepted and not used.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Brep : IDisposable
    {
        public Brep(Solid3d entity)
        {
            Faces = entity.faces;
        }

        internal Point3d[][] Faces { get; private set; }

        public void Dispose()
        {
        }
    }

    public class Mesh2dControl : IDisposable
    {
        public double DistanceTolerance { get; set; }
        public double AngleTolerance { get; set; }
        public double MaxAspectRatio { get; set; }
        public double MaxNodeSpacing { get; set; }

        public void Dispose()
        {
        }
    }

    public class Mesh2dFilter : IDisposable
    {
        internal readonly List<KeyValuePair<Brep, Mesh2dControl>> Entries = new List<KeyValuePair<Brep, Mesh2dControl>>();

        public void Insert(Brep brep, Mesh2dControl control)
        {
            Entries.Add(new KeyValuePair<Brep, Mesh2dControl>(brep, control));
        }

        public void Dispose()
        {
        }
    }

    public class Node : IDisposable
    {
        internal Node(Point3d point)
        {
            Point = point;
        }

        public Point3d Point { get; private set; }

        public void Dispose()
        {
        }
    }

    public class Element2d : IDisposable
    {
        internal Element2d(params Point3d[] nodes)
        {
            Nodes = nodes.Select(p => new Node(p)).ToList();
        }

        public List<Node> Nodes { get; private set; }

        public void Dispose()
        {
        }
    }

    public class Mesh2d : IDisposable
    {
        public Mesh2d(Mesh2dFilter filter)
        {
            Element2ds = new List<Element2d>();
            foreach (KeyValuePair<Brep, Mesh2dControl> entry in filter.Entries)
            {
                double spacing = entry.Value.MaxNodeSpacing;
                foreach (Point3d[] f in entry.Key.Faces)
                {
                    int nu = spacing > 0 ? Math.Max(1, (int)Math.Ceiling(Math.Max(f[0].DistanceTo(f[1]), f[3].DistanceTo(f[2])) / spacing)) : 1;
                    int nv = spacing > 0 ? Math.Max(1, (int)Math.Ceiling(Math.Max(f[0].DistanceTo(f[3]), f[1].DistanceTo(f[2])) / spacing)) : 1;
                    // Bilinear point of the face at (u, v) in 0..1.
                    Func<int, int, Point3d> at = (i, j) =>
                    {
                        double u = (double)i / nu, v = (double)j / nv;
                        double[] w = { (1 - u) * (1 - v), u * (1 - v), u * v, (1 - u) * v };
                        return new Point3d(w[0] * f[0].X + w[1] * f[1].X + w[2] * f[2].X + w[3] * f[3].X,
                            w[0] * f[0].Y + w[1] * f[1].Y + w[2] * f[2].Y + w[3] * f[3].Y,
                            w[0] * f[0].Z + w[1] * f[1].Z + w[2] * f[2].Z + w[3] * f[3].Z);
                    };
                    for (int j = 0; j < nv; j++)
                        for (int i = 0; i < nu; i++)
                            Element2ds.Add(new Element2d(at(i, j), at(i + 1, j), at(i + 1, j + 1), at(i, j + 1)));
                }
            }
        }

        public List<Element2d> Element2ds { get; private set; }

        public void Dispose()
        {
        }
    }
}
