using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace EasyCrop.Cropping
{
    /// <summary>
    /// Projective four-corner warp for the "stretch" geometry. The four points bound the quad;
    /// the output is sized from the average of opposite-edge lengths so a rectangle maps to a
    /// same-size rectangle and a skewed quad keeps a sensible resolution.
    /// </summary>
    public static class StretchWarp
    {
        /// <summary>True when the quad has collapsed enough that the warp would be unusable.</summary>
        public static bool IsDegenerate(Polygon quad) =>
            quad.Count != 4 || quad.IsDegenerate;

        /// <summary>
        /// Warps the quad out of the source. <paramref name="maxEdge"/> caps the
        /// output's longer side (0 = no cap). Sampling is bicubic; samples that fall outside
        /// the source are opaque black.
        /// </summary>
        public static Image<Rgba32> Warp(Image<Rgba32> source, Polygon quad, int maxEdge = 0)
        {
            // The corner count is checked first so a wrong count gets ArgumentException rather
            // than the degenerate-quad error.
            if (quad.Count != 4)
            {
                throw new ArgumentException("Stretch needs four corners.", nameof(quad));
            }

            if (IsDegenerate(quad))
            {
                throw new InvalidOperationException("Corners are degenerate; straighten the quad.");
            }

            // Opposite edges: (0,1)/(3,2) pair across x, (1,2)/(0,3) across y.
            int outW = (int)Math.Round((EdgeLength(quad, 0) + EdgeLength(quad, 2)) * 0.5);
            // Edges 0 and 2 are top and bottom, 1 and 3 are right and left. A quad with a 200 top
            // and 100 bottom gives width 150.
            int outH = (int)Math.Round((EdgeLength(quad, 1) + EdgeLength(quad, 3)) * 0.5);
            // Clamping to the source size keeps a quad reaching past the image from producing a
            // larger output than the source.
            outW = Math.Clamp(outW, 1, source.Width);
            outH = Math.Clamp(outH, 1, source.Height);

            if (maxEdge > 0)
            {
                int longest = Math.Max(outW, outH);
                if (longest > maxEdge)
                {
                    // Scaling both sides by one factor keeps the aspect ratio: 3000x1500 with
                    // maxEdge 1000 becomes 1000x500.
                    double cap = maxEdge / (double)longest;
                    outW = Math.Max(1, (int)Math.Round(outW * cap));
                    outH = Math.Max(1, (int)Math.Round(outH * cap));
                }
            }

            // Corner order must match the quad's order: top-left, top-right, bottom-right,
            // bottom-left.
            PointD[] dst =
            {
                new PointD(0, 0), new PointD(outW, 0), new PointD(outW, outH), new PointD(0, outH)
            };
            // The inverse maps each output pixel back into the source, so every output pixel gets
            // exactly one sample and no holes appear.
            var toSrc = Homography.Invert(Homography.Compute(
                new[] { quad[0], quad[1], quad[2], quad[3] }, dst));

            var srcPixels = new Rgba32[source.Width * source.Height];
            source.CopyPixelDataTo(srcPixels);
            var output = new Rgba32[outW * outH];
            int w = source.Width, h = source.Height;
            var black = new Rgba32(0, 0, 0, 255);
            for (int y = 0; y < outH; y++)
            {
                int row = y * outW;
                for (int x = 0; x < outW; x++)
                {
                    // Sampling at the pixel center keeps a rectangular quad from shifting the
                    // image by half a pixel.
                    var p = Homography.Apply(toSrc, new PointD(x + 0.5, y + 0.5));
                    // The outside test uses the mapped point, not the taps; points just inside the
                    // border still sample with clamped taps.
                    output[row + x] = p.X < 0 || p.Y < 0 || p.X >= w || p.Y >= h
                        ? black
                        : SampleCubic(srcPixels, w, h, p);
                }
            }

            return Image.LoadPixelData<Rgba32>(output, outW, outH);
        }

        private static double EdgeLength(Polygon quad, int i)
        {
            var a = quad[i];
            var b = quad[(i + 1) % 4];
            return (b - a).Length;
        }

        /// <summary>Catmull-Rom bicubic with clamped taps (no wraparound at the quad edge).</summary>
        private static Rgba32 SampleCubic(Rgba32[] pixels, int width, int height, PointD p)
        {
            // Sample at texel centers: map continuous-space p through the 0.5 pixel offset.
            double fx = p.X - 0.5, fy = p.Y - 0.5;
            int ix = (int)Math.Floor(fx);
            int iy = (int)Math.Floor(fy);
            double tx = fx - ix, ty = fy - iy;

            Span<float> wx = stackalloc float[4];
            Span<float> wy = stackalloc float[4];
            CubicWeights(tx, wx);
            CubicWeights(ty, wy);

            float r = 0, g = 0, b = 0, a = 0;
            for (int j = 0; j < 4; j++)
            {
                // Clamping repeats edge pixels for taps off the image instead of reading black or
                // wrapping around.
                int sy = Math.Clamp(iy + j - 1, 0, height - 1);
                int row = sy * width;
                for (int i = 0; i < 4; i++)
                {
                    int sx = Math.Clamp(ix + i - 1, 0, width - 1);
                    float weight = wx[i] * wy[j];
                    var px = pixels[row + sx];
                    r += px.R * weight;
                    g += px.G * weight;
                    b += px.B * weight;
                    a += px.A * weight;
                }
            }

            // Catmull-Rom overshoots near sharp edges, so sums can fall below 0 or above 255 and
            // must be clamped.
            return new Rgba32(
                (byte)Math.Clamp((int)Math.Round(r), 0, 255),
                (byte)Math.Clamp((int)Math.Round(g), 0, 255),
                (byte)Math.Clamp((int)Math.Round(b), 0, 255),
                (byte)Math.Clamp((int)Math.Round(a), 0, 255));
        }

        private static void CubicWeights(double t, Span<float> w)
        {
            static float K(double x)
            {
                x = Math.Abs(x);
                // This is the Catmull-Rom kernel (a = -0.5): 1 at 0, 0 at 1 and 2.
                if (x <= 1) return (float)((1.5 * x - 2.5) * x * x + 1);
                if (x < 2) return (float)(((-0.5 * x + 2.5) * x - 4) * x + 2);
                return 0;
            }
            w[0] = K(t + 1); w[1] = K(t); w[2] = K(t - 1); w[3] = K(t - 2);
            float sum = w[0] + w[1] + w[2] + w[3];
            // Renormalizing keeps a flat color area exactly flat despite float rounding in the
            // weights.
            if (Math.Abs(sum) > 1e-8) { w[0] /= sum; w[1] /= sum; w[2] /= sum; w[3] /= sum; }
        }
    }
}
