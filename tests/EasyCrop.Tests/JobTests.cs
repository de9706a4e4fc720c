/*
 * Tests for the crop workflow, covering loading images, crop sessions in each mode, corner
 * editing, rotation, copy naming and saving. Each test builds synthetic images in code and writes
 * any files into a temporary directory owned by the test class instance. Loading and saving go
 * through ImageIO, crop geometry and cutting through CropSession, and copy paths through Naming.
 * The assertions pin exact corner coordinates, output sizes and pixel values, so a change to
 * insets, rounding or edge handling will show up here.
 */
using EasyCrop.Cropping;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace EasyCrop.Tests;

/// <summary>One test per job, through CropSession, ImageIO and Naming as MainWindow calls them.</summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own directory, and Dispose
    /// removes it with all its files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("easycrop").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Every pixel differs from its neighbours, so a shifted cut shows.</summary>
    private static Image<Rgba32> Gradient(int w, int h)
    {
        // The x * 2 and y * 2 channels stay distinct only while both sides are under 128, which
        // holds for every size these tests use.
        var image = new Image<Rgba32>(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                image[x, y] = new Rgba32((byte)(x * 2), (byte)(y * 2), 100, 255);
        return image;
    }

    private string PathOf(string name) => Path.Combine(_dir, name);

    [Fact]
    public void Open_AppliesExifOrientation_RefusesNonImages_AndPicksFillFromExtension()
    {
        using (var image = Gradient(40, 20))
        {
            // EXIF orientation 6 means a 90° turn, so the 40x20 pixels saved here should load as
            // 20x40 once the orientation is applied.
            image.Metadata.ExifProfile = new ExifProfile();
            image.Metadata.ExifProfile.SetValue(ExifTag.Orientation, (ushort)6);
            image.SaveAsJpeg(PathOf("turned.jpg"));
        }
        using (var loaded = ImageIO.LoadCopy(PathOf("turned.jpg")))
            Assert.Equal((20, 40), (loaded.Width, loaded.Height));

        // The file has an image extension but text content, so the refusal must come from
        // decoding, not from the file name.
        File.WriteAllText(PathOf("text.png"), "not an image");
        Assert.Throws<InvalidOperationException>(() => ImageIO.LoadCopy(PathOf("text.png")));
        Assert.Throws<FileNotFoundException>(() => ImageIO.LoadCopy(PathOf("missing.png")));

        // The outside fill is chosen from the file name: PNG gets transparent and JPEG gets black.
        using var png = CropSession.Start(Gradient(10, 10), "a.png", 4, CropMode.OddShape);
        using var jpg = CropSession.Start(Gradient(10, 10), "a.jpg", 4, CropMode.OddShape);
        Assert.Equal(OutsideFill.Transparent, png.OutsideFill);
        Assert.Equal(OutsideFill.Black, jpg.OutsideFill);
    }

    [Fact]
    public void RectangleCrop_StartsInset_DragMovesNeighbours_AndCutsTheBox()
    {
        using var source = Gradient(100, 50);
        using var session = CropSession.Start(source.Clone(), "a.jpg", 6, CropMode.Rectangle);
        // The starting box is inset 8% of each side: 100x50 gives x from 8 to 92 and y from 4 to
        // 46.
        Assert.Equal(new PointD[] { new(8, 4), new(92, 4), new(92, 46), new(8, 46) }, session.Corners);

        // Dragging corner 0 also moves corner 1's y and corner 3's x, so the shape stays a
        // rectangle.
        session.MoveCorner(0, new PointD(20, 10));
        Assert.Equal(new PointD[] { new(20, 10), new(92, 10), new(92, 46), new(20, 46) }, session.Corners);

        using var cut = session.Complete();
        // 92 - 20 = 72 wide and 46 - 10 = 36 high, so the right and bottom edges are exclusive,
        // and the last pixel comes from (91, 45).
        Assert.Equal((72, 36), (cut.Width, cut.Height));
        Assert.Equal(source[20, 10], cut[0, 0]);
        Assert.Equal(source[91, 45], cut[71, 35]);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(8)]
    public void OddShape_FillsOutsideThePolygon_AndKeepsInside(int corners)
    {
        using var source = Gradient(60, 40);
        using var session = CropSession.Start(source.Clone(), "a.png", corners, CropMode.OddShape);
        session.OutsideFill = OutsideFill.White;
        Assert.Equal(corners, session.Corners.Count);

        var polygon = session.CurrentPolygon();
        // The expected output size is the polygon's bounding box, computed here in the same way
        // the cut is sized.
        var box = polygon.AxisAlignedBounds(60, 40);
        using var cut = session.Complete();
        Assert.Equal((box.Width, box.Height), (cut.Width, cut.Height));
        int inside = 0, outside = 0;
        for (int y = 0; y < cut.Height; y++)
            for (int x = 0; x < cut.Width; x++)
            {
                int sx = box.X + x, sy = box.Y + y;
                // A pixel is inside when its centre, offset by 0.5, falls in the polygon.
                bool isInside = polygon.Contains(new PointD(sx + 0.5, sy + 0.5));
                Assert.Equal(isInside ? source[sx, sy] : new Rgba32(255, 255, 255, 255), cut[x, y]);
                if (isInside) inside++; else outside++;
            }
        // This requires both the inside and the outside branches to have been checked.
        Assert.True(inside > 0 && outside > 0);
    }

    [Fact]
    public void Stretch_MovesOneCorner_WarpsToMeanEdges_AndRefusesACollapsedQuad()
    {
        using var session = CropSession.Start(Gradient(100, 100), "a.jpg", 4, CropMode.Rectangle);
        session.Stretch = true;
        // With Stretch on, only corner 2 moves, and its neighbours stay where they were.
        session.MoveCorner(2, new PointD(72, 92));
        Assert.Equal(new PointD[] { new(8, 8), new(92, 8), new(72, 92), new(8, 92) }, session.Corners);

        // Top 84 and bottom 64 give width 74; right sqrt(20^2 + 84^2) and left 84 give height 85.
        using (var warped = session.Complete())
            Assert.Equal((74, 85), (warped.Width, warped.Height));

        // Stacking all four corners on one point leaves no area to warp.
        for (int i = 0; i < 4; i++)
            session.MoveCorner(i, new PointD(50, 50));
        Assert.False(session.CanComplete);
        Assert.Throws<InvalidOperationException>(() => session.Complete());
    }

    [Fact]
    public void Stretch_OfAnUntouchedRectangle_MatchesTheRectangleCut()
    {
        // An unmoved box must warp onto itself pixel for pixel, so rounding in the warp cannot
        // shift the cut.
        using var session = CropSession.Start(Gradient(100, 50), "a.jpg", 4, CropMode.Rectangle);
        using var plain = session.Complete();
        session.Stretch = true;
        using var warped = session.Complete();
        Assert.Equal((plain.Width, plain.Height), (warped.Width, warped.Height));
        for (int y = 0; y < plain.Height; y++)
            for (int x = 0; x < plain.Width; x++)
                Assert.Equal(plain[x, y], warped[x, y]);
    }

    [Fact]
    public void Straighten_CornersFollowTheContent_AndTheAngleAddsUp()
    {
        // A red 7x7 square at x 27–33, y 17–23 on blue, whose centre is (30.5, 20.5).
        var image = new Image<Rgba32>(100, 60, new Rgba32(0, 0, 255, 255));
        for (int y = 17; y < 24; y++)
            for (int x = 27; x < 34; x++)
                image[x, y] = new Rgba32(255, 0, 0, 255);
        using var session = CropSession.Start(image, "a.png", 3, CropMode.OddShape);
        session.MoveCorner(0, new PointD(30.5, 20.5));

        session.RotateWorking(30);
        var corner = session.Corners[0];
        // After a 30° turn, the corner must still sit on red, which shows the corners were rotated
        // with the image.
        var marked = session.Working[(int)corner.X, (int)corner.Y];
        Assert.True(marked.R > 200 && marked.B < 50, $"{marked} under {corner}");

        session.RotateWorking(-10);
        // 30 - 10 = 20, so the angles add up, checked to 6 decimal places.
        Assert.Equal(20, session.BakedAngle, 6);
        session.RotateWorking(-session.BakedAngle);
        Assert.Equal(0, session.BakedAngle, 6);
    }

    [Fact]
    public void Nudge_MovesTheSelectedCorner_AndClampsIntoTheImage()
    {
        using var session = CropSession.Start(Gradient(100, 50), "a.jpg", 4, CropMode.Rectangle);
        // Corner 2 starts at (92, 46) on a 100x50 image.
        session.SelectedCorner = 2;
        session.Nudge(1, 1);
        Assert.Equal(new PointD(93, 47), session.Corners[2]);
        // The clamp limit is the full width and height (100, 50), not the last pixel index.
        session.Nudge(500, 500);
        Assert.Equal(new PointD(100, 50), session.Corners[2]);
    }

    [Fact]
    public void SaveCopy_NumbersTheName_RefusesTheOriginal_AndFlattensOnlyWithoutAlpha()
    {
        string original = PathOf("photo.jpg");
        // No copy exists yet, so numbering starts at 1.
        Assert.Equal(PathOf("photo_1.jpg"), Naming.NextCopyPath(original));
        // An empty file is enough to take the name, so only the file's existence is checked.
        File.WriteAllText(PathOf("photo_1.jpg"), "");
        Assert.Equal(PathOf("photo_2.jpg"), Naming.NextCopyPath(original));

        using var clear = new Image<Rgba32>(16, 16, new Rgba32(200, 100, 50, 0));
        // A target that differs from the original only in letter case is still refused.
        Assert.Throws<InvalidOperationException>(() => ImageIO.Save(clear, original, PathOf("PHOTO.JPG")));

        ImageIO.Save(clear.Clone(), original, PathOf("photo_2.png"));
        using (var png = Image.Load<Rgba32>(PathOf("photo_2.png")))
            Assert.Equal(0, png[8, 8].A);

        // The GIF round trip must keep the alpha of each pixel in the cut.
        using (var shape = CropSession.Start(Gradient(40, 40), PathOf("photo.gif"), 3, CropMode.OddShape))
        using (var cut = shape.Complete())
        {
            ImageIO.Save(cut, original, PathOf("photo_2.gif"));
            using var gif = Image.Load<Rgba32>(PathOf("photo_2.gif"));
            for (int y = 0; y < cut.Height; y++)
                for (int x = 0; x < cut.Width; x++)
                    Assert.Equal(cut[x, y].A, gif[x, y].A);
        }

        // JPEG has no alpha, so the transparent pixel is flattened onto black and its hidden
        // colour (200, 100, 50) is dropped; the < 8 test allows for compression noise.
        ImageIO.Save(clear.Clone(), original, PathOf("photo_2.jpg"));
        using var jpg = Image.Load<Rgba32>(PathOf("photo_2.jpg"));
        var p = jpg[8, 8];
        Assert.True(p.R < 8 && p.G < 8 && p.B < 8, p.ToString());
    }

    [Fact]
    public void ModeRules_LeavingStretchSquaresTheQuad_AndRectangleGivesBackFourCorners()
    {
        using var session = CropSession.Start(Gradient(100, 50), "a.png", 4, CropMode.Rectangle);
        session.Stretch = true;
        // Leaving Stretch turns the corners into their bounding box: x 8 to 92 and y 2 to 46,
        // taken from (8, 4), (80, 2), (92, 46) and (12, 40).
        session.MoveCorner(1, new PointD(80, 2));
        session.MoveCorner(3, new PointD(12, 40));
        session.Stretch = false;
        Assert.Equal(new PointD[] { new(8, 2), new(92, 2), new(92, 46), new(8, 46) }, session.Corners);

        session.Mode = CropMode.OddShape;
        session.CornerCount = 6;
        Assert.Equal(6, session.Corners.Count);
        // Going back to Rectangle resets both the corner list and CornerCount from 6 to 4.
        session.Mode = CropMode.Rectangle;
        Assert.Equal(4, session.Corners.Count);
        Assert.Equal(4, session.CornerCount);
    }
}
