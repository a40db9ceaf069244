using System;

namespace Facet.Solar
{
    /// <summary>
    /// Immutable 3D vector of doubles, in metres where it stands for a point. Passed <c>in</c> on hot paths.
    /// </summary>
    public readonly struct Vec3
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 UnitZ => new Vec3(0, 0, 1);

        public double LengthSquared => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(LengthSquared);

        public double Dot(in Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;
        public Vec3 Cross(in Vec3 o) => new Vec3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        /// <summary>Unit vector in the same direction; a zero vector stays zero (never NaN).</summary>
        public Vec3 Normalized()
        {
            double len = Length;
            return len > 0.0 ? new Vec3(X / len, Y / len, Z / len) : Zero;
        }

        public static Vec3 operator +(in Vec3 a, in Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(in Vec3 a, in Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(in Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(in Vec3 a, double s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
        public static Vec3 operator /(in Vec3 a, double s) => new Vec3(a.X / s, a.Y / s, a.Z / s);
    }
}
