/*
 * Crops to a polygon's clamped bounding box. Pixels whose centre falls inside the polygon keep
 * their source colour; every other pixel gets the fill colour. The overload without a fill uses
 * opaque black.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace EasyCrop.Cropping;

public static class OddShapeCrop
{
    public static Image<Rgba32> Apply(Image<Rgba32> source, Polygon polygon) =>
        Apply(source, polygon, OutsideFill.Black);

    public static Image<Rgba32> Apply(Image<Rgba32> source, Polygon polygon, OutsideFill fill)
    {
        if (polygon.IsDegenerate)
            throw new InvalidOperationException("Shape is degenerate.");

        IntRect bounds = polygon.AxisAlignedBounds(source.Width, source.Height);
        if (bounds.IsEmpty)
            throw new InvalidOperationException("Crop rectangle is empty.");

        // The source is copied once into a flat buffer indexed y·width + x, so each lookup in the
        // loop is a plain array read.
        Rgba32 fillPixel = fill.Pixel();
        int sw = source.Width;
        var srcBuf = new Rgba32[sw * source.Height];
        source.CopyPixelDataTo(srcBuf);
        var dstBuf = new Rgba32[bounds.Width * bounds.Height];

        for (int dy = 0; dy < bounds.Height; dy++)
        {
            int sy = bounds.Y + dy;
            int dstRow = dy * bounds.Width;
            for (int dx = 0; dx < bounds.Width; dx++)
            {
                int sx = bounds.X + dx;
                // Sampling at the pixel centre (sx+0.5) keeps an edge pixel only if more than its
                // corner touches the shape. Bounds are already clamped, so sx and sy stay inside
                // the source.
                dstBuf[dstRow + dx] = polygon.Contains(new PointD(sx + 0.5, sy + 0.5))
                    ? srcBuf[sy * sw + sx] : fillPixel;
            }
        }

        return Image.LoadPixelData<Rgba32>(dstBuf, bounds.Width, bounds.Height);
    }
}
