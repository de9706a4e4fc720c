/*
 * Turns a fill choice into a pixel; any value other than White or Transparent gives opaque black.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace EasyCrop.Cropping;

public static class OutsideFillExtensions
{
    public static Rgba32 Pixel(this OutsideFill fill) => fill switch
    {
        OutsideFill.White => new Rgba32(255, 255, 255, 255),
        OutsideFill.Transparent => new Rgba32(0, 0, 0, 0),
        _ => new Rgba32(0, 0, 0, 255)
    };
}
