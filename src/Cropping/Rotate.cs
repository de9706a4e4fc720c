using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace EasyCrop.Cropping
{
    /// <summary>
    /// Rotates the image by an arbitrary angle, expanding the canvas to the rotated bounds.
    /// The added bounds area is opaque black (not transparent). The returned
    /// <see cref="RotateMap"/> lets points on the source be remapped onto the rotated image.
    /// </summary>
    public static class Rotate
    {
        /// <summary>
        /// Returns a rotated copy of the image and the map that takes a source point to its
        /// resting place on the rotated image. For a near-zero angle this is an exact clone
        /// with an identity map.
        /// </summary>
        public static Image<Rgba32> Apply(Image<Rgba32> source, double degrees, out RotateMap map)
        {
            // Angles under 0.005 degrees in either direction count as no rotation, the same
            // threshold Remap uses, so the two never disagree about identity.
            if (Math.Abs(degrees) < 0.005)
            {
                map = IdentityMap(source.Width, source.Height);
                return source.Clone();
            }

            int srcW = source.Width;
            int srcH = source.Height;

            double cx = srcW * 0.5;
            double cy = srcH * 0.5;

            Image<Rgba32> result = source.Clone();

            // ImageSharp's rotation expands the canvas to the rotated bounds and leaves the
            // exterior transparent; FillTransparentBlack below then makes it opaque black.
            result.Mutate(c => c
                .BackgroundColor(new Rgba32(0, 0, 0, 255))
                .Rotate((float)degrees, KnownResamplers.Bicubic));

            // The fill also turns any fully transparent pixel the source already had into black,
            // not just the new corners.
            FillTransparentBlack(result);

            // The map pairs the source center with the center of the grown canvas, since rotation
            // turns about the middle and the canvas grows evenly on both sides.
            map = new RotateMap(
                srcW, srcH,
                result.Width, result.Height,
                degrees,
                cx, cy,
                result.Width / 2.0, result.Height / 2.0);

            return result;
        }

        /// <summary>Maps one source point to where it sits on the rotated image.</summary>
        public static PointD Remap(PointD sourcePoint, RotateMap map)
        {
            if (Math.Abs(map.AngleDegrees) < 0.005) return sourcePoint;
            double theta = map.AngleDegrees * Math.PI / 180.0;
            double cos = Math.Cos(theta);
            double sin = Math.Sin(theta);
            double dx = sourcePoint.X - map.CenterSrcX;
            double dy = sourcePoint.Y - map.CenterSrcY;
            // Standard 2D rotation about the source center; with y pointing down, a positive angle
            // turns clockwise on screen. At 90 degrees, offset (10, 0) becomes (0, 10).
            double rx = dx * cos - dy * sin;
            double ry = dx * sin + dy * cos;
            // Adding the destination center accounts for the canvas growth: a 100x50 source turned
            // 90 degrees puts its center (50, 25) at (25, 50).
            return new PointD(rx + map.CenterDstX, ry + map.CenterDstY);
        }

        /// <summary>
        /// Both centers coincide and the angle is zero, so Remap returns points unchanged.
        /// </summary>
        private static RotateMap IdentityMap(int width, int height) =>
            new RotateMap(width, height, width, height, 0.0, width / 2.0, height / 2.0, width / 2.0, height / 2.0);

        /// <summary>
        /// Replaces every fully transparent pixel with opaque black, so the rotated exterior
        /// (and any transparency the source carried) ends up opaque black.
        /// </summary>
        private static void FillTransparentBlack(Image<Rgba32> image)
        {
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < row.Length; x++)
                    {
                        // Only alpha 0 is replaced; partly transparent edge pixels left by bicubic
                        // resampling keep their alpha.
                        if (row[x].A == 0) row[x] = new Rgba32(0, 0, 0, 255);
                    }
                }
            });
        }
    }
}
