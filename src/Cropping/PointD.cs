/*
 * Immutable double-precision point or vector with value equality, adding vector arithmetic, length
 * and the 2D cross product.
 */
namespace EasyCrop.Cropping;

/// <summary>Double-precision point in image pixel space.</summary>
public readonly record struct PointD(double X, double Y)
{
    public static PointD operator +(PointD a, PointD b) => new(a.X + b.X, a.Y + b.Y);

    public static PointD operator -(PointD a, PointD b) => new(a.X - b.X, a.Y - b.Y);

    public static PointD operator *(PointD a, double s) => new(a.X * s, a.Y * s);

    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>
    /// Gives the z part of the 3D cross product: (1,0) with (0,1) gives 1, and the sign shows the
    /// turn direction.
    /// </summary>
    public double Cross(PointD other) => X * other.Y - Y * other.X;
}
