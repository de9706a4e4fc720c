/*
 * Integer pixel rectangle whose Right and Bottom edges are exclusive. It can be clamped to an
 * image's size.
 */
namespace EasyCrop.Cropping;

public readonly record struct IntRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Example: X=-5, Width=20 in a 10-wide image gives left 0, right 10, width 10; X=15 gives
    /// width 0, so IsEmpty.
    /// </summary>
    public IntRect ClampTo(int imageWidth, int imageHeight)
    {
        int left = Math.Clamp(X, 0, Math.Max(0, imageWidth));
        int top = Math.Clamp(Y, 0, Math.Max(0, imageHeight));
        int right = Math.Clamp(Right, 0, imageWidth);
        int bottom = Math.Clamp(Bottom, 0, imageHeight);
        return new IntRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}
