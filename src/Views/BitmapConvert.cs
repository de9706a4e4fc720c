/*
 * Copies an ImageSharp Rgba32 image into a frozen WPF WriteableBitmap at 96 DPI, reordering each
 * pixel's bytes from RGBA to the BGRA layout that Bgra32 expects, so the canvas can display
 * ImageSharp results.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace EasyCrop.Views;

public static class BitmapConvert {
    public static WriteableBitmap ToBitmap(Image<Rgba32> image) {
        var w = image.Width;
        var h = image.Height;
        var bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        // Rows are packed with no padding: at width 3 the stride is 12, so pixel (1, 2) starts at
        // byte 2 * 12 + 1 * 4 = 28.
        var stride = w * 4;
        var pixels = new byte[stride * h];
        image.ProcessPixelRows(accessor => {
            for (var y = 0; y < accessor.Height; y++) {
                var row = accessor.GetRowSpan(y);
                var off = y * stride;
                for (var x = 0; x < row.Length; x++) {
                    var p = row[x];
                    var i = off + x * 4;
                    pixels[i + 0] = p.B;
                    pixels[i + 1] = p.G;
                    pixels[i + 2] = p.R;
                    pixels[i + 3] = p.A;
                }
            }
        });
        bmp.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bmp.Freeze();
        return bmp;
    }
}
