using System;

namespace MIVELIA.TraceBoundary
{
    /// <summary>
    /// A point or a direction in plan (WCS X and Y), the space every boundary is traced in.
    /// </summary>
    public readonly struct Vec2
    {
        public readonly double X;
        public readonly double Y;

        public Vec2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);

        public double Length => Math.Sqrt(X * X + Y * Y);

        /// <summary>Direction angle in (-π, π].</summary>
        public double Angle => Math.Atan2(Y, X);

        /// <summary>The vector turned +90° (to its left).</summary>
        public Vec2 Perp => new Vec2(-Y, X);

        public double Dot(Vec2 o) => X * o.X + Y * o.Y;

        /// <summary>Z of the 3D cross product: positive when o lies to the left of this vector.</summary>
        public double Cross(Vec2 o) => X * o.Y - Y * o.X;

        public double DistanceTo(Vec2 o) => (o - this).Length;

        /// <summary>The vector turned counter-clockwise by angle a (radians).</summary>
        public Vec2 Rotate(double a)
        {
            double c = Math.Cos(a);
            double s = Math.Sin(a);
            return new Vec2(X * c - Y * s, X * s + Y * c);
        }
    }
}
