// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): the points, vectors and 4x4 matrices
// the plug-in calls, computed for real. Not Autodesk's code; written from the public API's names and meaning.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Comparison tolerances: vectors by the length of their difference, points by their distance.</summary>
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global => new Tolerance(1e-12, 1e-10);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;

        /// <summary>The point as a column (x, y, z, 1) multiplied by the matrix, translation included.</summary>
        public Point3d TransformBy(Matrix3d m) => new Point3d(
            m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
            m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
            m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double k) => new Vector3d(a.X * k, a.Y * k, a.Z * k);
        public static Vector3d operator *(double k, Vector3d a) => a * k;
        public static Vector3d operator /(Vector3d a, double k) => new Vector3d(a.X / k, a.Y / k, a.Z / k);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public Vector3d GetNormal() { double l = Length; return l > 0 ? this / l : this; }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        /// <summary>The unsigned angle, in [0, π]; atan2 keeps it accurate near 0 and π.</summary>
        public double GetAngleTo(Vector3d v) => Math.Atan2(CrossProduct(v).Length, DotProduct(v));
        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance tol) => (this - v).Length <= tol.EqualVector;

        /// <summary>Only the upper 3x3 part applies: a direction has no position to move.</summary>
        public Vector3d TransformBy(Matrix3d m) => new Vector3d(
            m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z,
            m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z,
            m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>A frame: origin and three axes (the translation and the columns of a matrix).</summary>
    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Origin = origin; Xaxis = xAxis; Yaxis = yAxis; Zaxis = zAxis;
        }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    /// <summary>
    /// A 4x4 affine matrix acting on column vectors, so (A * B) applies B first. The 16 values are
    /// row-major; a default (never built) matrix reads as the identity, like AutoCAD's default one.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] m;

        /// <summary>16 values, row by row.</summary>
        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("16 values expected", nameof(data));
            m = (double[])data.Clone();
        }

        public double this[int row, int col] => m == null ? (row == col ? 1.0 : 0.0) : m[row * 4 + col];

        public static Matrix3d Identity => new Matrix3d();

        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[]
        {
            1, 0, 0, v.X,
            0, 1, 0, v.Y,
            0, 0, 1, v.Z,
            0, 0, 0, 1
        });

        /// <summary>Counter-clockwise (right hand about the axis) rotation through center, by Rodrigues' formula.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var k = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[]
            {
                c + t * k.X * k.X, t * k.X * k.Y - s * k.Z, t * k.X * k.Z + s * k.Y, 0,
                t * k.Y * k.X + s * k.Z, c + t * k.Y * k.Y, t * k.Y * k.Z - s * k.X, 0,
                t * k.Z * k.X - s * k.Y, t * k.Z * k.Y + s * k.X, c + t * k.Z * k.Z, 0,
                0, 0, 0, 1
            };
            return Displacement(center.GetAsVector()) * new Matrix3d(r) * Displacement(-center.GetAsVector());
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i * 4 + j] = sum;
                }
            return new Matrix3d(r);
        }

        /// <summary>Gauss-Jordan with partial pivoting; a singular matrix throws (InvalidInput).</summary>
        public Matrix3d Inverse()
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                a[i, 4 + i] = 1;
            }
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int i = col + 1; i < 4; i++)
                    if (Math.Abs(a[i, col]) > Math.Abs(a[piv, col])) piv = i;
                if (Math.Abs(a[piv, col]) < 1e-300)
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
                for (int j = 0; j < 8; j++) { var tmp = a[col, j]; a[col, j] = a[piv, j]; a[piv, j] = tmp; }
                double d = a[col, col];
                for (int j = 0; j < 8; j++) a[col, j] /= d;
                for (int i = 0; i < 4; i++)
                {
                    if (i == col || a[i, col] == 0) continue;
                    double f = a[i, col];
                    for (int j = 0; j < 8; j++) a[i, j] -= f * a[col, j];
                }
            }
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) r[i * 4 + j] = a[i, 4 + j];
            return new Matrix3d(r);
        }

        public bool IsEqualTo(Matrix3d b) => IsEqualTo(b, Tolerance.Global);

        /// <summary>Element by element, within the tolerance's EqualVector.</summary>
        public bool IsEqualTo(Matrix3d b, Tolerance tol)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (Math.Abs(this[i, j] - b[i, j]) > tol.EqualVector) return false;
            return true;
        }

        /// <summary>True when the upper 3x3 columns are mutually orthogonal and of one non-zero length
        /// (rotation, mirror and uniform scale, any translation).</summary>
        public bool IsUniscaledOrtho()
        {
            var cs = CoordinateSystem3d;
            double lx = cs.Xaxis.Length, ly = cs.Yaxis.Length, lz = cs.Zaxis.Length;
            double tol = 1e-9 * lx;
            return lx > 0 && Math.Abs(lx - ly) <= tol && Math.Abs(lx - lz) <= tol
                && Math.Abs(cs.Xaxis.DotProduct(cs.Yaxis)) <= tol * lx
                && Math.Abs(cs.Xaxis.DotProduct(cs.Zaxis)) <= tol * lx
                && Math.Abs(cs.Yaxis.DotProduct(cs.Zaxis)) <= tol * lx;
        }

        /// <summary>Origin = the translation; axes = the first three columns.</summary>
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(
            new Point3d(this[0, 3], this[1, 3], this[2, 3]),
            new Vector3d(this[0, 0], this[1, 0], this[2, 0]),
            new Vector3d(this[0, 1], this[1, 1], this[2, 1]),
            new Vector3d(this[0, 2], this[1, 2], this[2, 2]));
    }

    public class Point3dCollection : List<Point3d> { }

    public class Point2dCollection : List<Point2d> { }

    /// <summary>A list of doubles (the bulges of a Polyline2d).</summary>
    public class DoubleCollection : List<double> { }
}
