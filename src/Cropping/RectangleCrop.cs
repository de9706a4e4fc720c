/*
 * Cuts an axis-aligned rectangle, clamped to the image, into a new image and leaves the source
 * unchanged. It throws when nothing remains after clamping.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace EasyCrop.Cropping;

public static class RectangleCrop
{
    public static Image<Rgba32> Cut(Image<Rgba32> source, IntRect bounds)
    {
        IntRect b = bounds.ClampTo(source.Width, source.Height);
        if (b.IsEmpty)
            throw new InvalidOperationException("Crop rectangle is empty.");

        return source.Clone(ctx => ctx.Crop(new Rectangle(b.X, b.Y, b.Width, b.Height)));
    }
}
