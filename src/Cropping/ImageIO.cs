/*
 * Loads images as RGBA pixels and writes results back, with the format chosen from the destination
 * extension. LoadCopy applies the EXIF orientation so pixel coordinates match the upright view,
 * and it reports decode failures as InvalidOperationException. Save refuses a destination that
 * resolves to the original file. For formats outside the SupportsAlpha list it flattens
 * translucent pixels in place, then encodes. DefaultOutsideFill uses the same extension list to
 * choose transparent or black fill for shaped crops.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace EasyCrop.Cropping;

public static class ImageIO
{
    public static Image<Rgba32> LoadCopy(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Image file not found.", path);

        try
        {
            Image<Rgba32> image = Image.Load<Rgba32>(path);
            // Rotates or flips the pixels to match the orientation tag, so later crop coordinates
            // refer to the image as displayed.
            image.Mutate(x => x.AutoOrient());
            return image;
        }
        catch (UnknownImageFormatException ex)
        {
            throw new InvalidOperationException($"Could not read image '{path}'.", ex);
        }
        catch (InvalidImageContentException ex)
        {
            throw new InvalidOperationException($"Could not read image '{path}'.", ex);
        }
    }

    public static bool SupportsAlpha(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension is lowercased first, so ".PNG" also counts.
        return ext is ".png" or ".webp" or ".tif" or ".tiff" or ".gif";
    }

    public static OutsideFill DefaultOutsideFill(string path) =>
        SupportsAlpha(path) ? OutsideFill.Transparent : OutsideFill.Black;

    public static void Save(Image<Rgba32> image, string originalPath, string destinationPath)
    {
        if (Naming.IsOriginalPath(originalPath, destinationPath))
            throw new InvalidOperationException("EasyCrop will not overwrite the original file.");

        // Flattening changes the caller's image itself, not a copy, for .jpg, .bmp and any other
        // extension missing from the list.
        if (!SupportsAlpha(destinationPath))
            FlattenOpaque(image);

        image.Save(destinationPath, EncoderFor(destinationPath));
    }

    private static void FlattenOpaque(Image<Rgba32> image)
    {
        image.ProcessPixelRows(pa =>
        {
            for (int y = 0; y < pa.Height; y++)
            {
                Span<Rgba32> row = pa.GetRowSpan(y);
                for (int x = 0; x < row.Length; x++)
                {
                    Rgba32 p = row[x];
                    if (p.A == 255)
                        continue;

                    // A fully transparent pixel becomes opaque black.
                    if (p.A == 0)
                    {
                        row[x] = new Rgba32(0, 0, 0, 255);
                        continue;
                    }

                    // A partly transparent pixel is blended over black: R=200 with A=128 gives
                    // 200·0.502 ≈ 100.
                    float alpha = p.A / 255f;
                    row[x] = new Rgba32(
                        (byte)Math.Round(p.R * alpha),
                        (byte)Math.Round(p.G * alpha),
                        (byte)Math.Round(p.B * alpha),
                        255);
                }
            }
        });
    }

    /// <summary>
    /// Any extension without a case throws, so saving is limited to these seven spellings.
    /// </summary>
    private static IImageEncoder EncoderFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => new JpegEncoder { Quality = 95 },
        ".png" => new PngEncoder { ColorType = PngColorType.RgbWithAlpha },
        ".tif" or ".tiff" => new TiffEncoder(),
        ".webp" => new WebpEncoder { FileFormat = WebpFileFormatType.Lossy },
        ".bmp" => new BmpEncoder(),
        ".gif" => new GifEncoder(),
        _ => throw new InvalidOperationException("Unsupported save format '" + Path.GetExtension(path) + "'.")
    };
}
