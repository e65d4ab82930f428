// Stand-in for AutoCAD's managed API: points, vectors, transforms and colours.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public double DistanceTo(Point3d point)
        {
            return (point - this).Length;
        }

        public Point3d TransformBy(Matrix3d leftSide)
        {
            double[] m = leftSide.Elements;
            return new Point3d(m[0] * X + m[1] * Y + m[2] * Z + m[3],
                m[4] * X + m[5] * Y + m[6] * Z + m[7],
                m[8] * X + m[9] * Y + m[10] * Z + m[11]);
        }

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static bool operator ==(Point3d a, Point3d b)
        {
            // Coordinates compare exactly here, with no tolerance, while AutoCAD compares points
            // within the global tolerance.
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Point3d a, Point3d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point3d && (Point3d)obj == this;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() * 31 ^ Z.GetHashCode() * 961;
        }
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection()
        {
        }

        public Point3dCollection(Point3d[] pointArray)
            : base(pointArray)
        {
        }
    }

    /// <summary>
    /// An affine transform, a 4x4 matrix stored row by row; points are column vectors.
    /// </summary>
    public struct Matrix3d
    {
        double[] elements;

        Matrix3d(double[] elements)
        {
            this.elements = elements;
        }

        internal double[] Elements
        {
            get { return elements ?? Identity.elements; }
        }

        public static Matrix3d Identity
        {
            get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); }
        }

        public static Matrix3d Displacement(Vector3d vector)
        {
            return new Matrix3d(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });
        }

        /// <summary>Rotation by angle (radians) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            double l = axis.Length, x = axis.X / l, y = axis.Y / l, z = axis.Z / l;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            Matrix3d r = new Matrix3d(new double[] {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1 });
            Point3d moved = center.TransformBy(r);
            return Displacement(center - moved) * r;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] m = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        m[i * 4 + j] += a.Elements[i * 4 + k] * b.Elements[k * 4 + j];
            return new Matrix3d(m);
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public class Color
    {
        Color(System.Drawing.Color colorValue)
        {
            ColorValue = colorValue;
        }

        public System.Drawing.Color ColorValue { get; private set; }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(System.Drawing.Color.FromArgb(red, green, blue));
        }
    }
}
