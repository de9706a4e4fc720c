/*
 * Holds the state of one crop: a working RGBA image, the polygon corners in that image's pixel
 * space, the active mode and a stretch flag that only rectangle mode honours. Start builds a
 * session around a default inset polygon. The Mode, Stretch and CornerCount setters rebuild or
 * re-snap the corners so the list always suits the current mode. Edits go through MoveCorner,
 * which clamps into the image and, for a plain rectangle, rewrites all four corners to stay
 * axis-aligned. RotateWorking swaps in a rotated image and carries the corners along, and Complete
 * picks the odd-shape, stretch-warp or rectangle cut.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace EasyCrop.Cropping;

/// <summary>
/// The crop canvas' single source of truth, shared by all three tools.
/// The working bitmap is kept apart from the original path: Straighten rotates the working
/// bitmap in place (corners remapped), and every cut derives from it.
/// </summary>
public sealed class CropSession : IDisposable
{
    /// <summary>
    /// Owned by the session: RotateWorking disposes the old image when it swaps in the rotated one,
    /// and Dispose frees the current one.
    /// </summary>
    private Image<Rgba32> _working;
    private readonly List<PointD> _corners = new();
    private CropMode _mode;
    /// <summary>
    /// Preferred size for non-rectangle polygons, kept within 3..8. Entering rectangle mode
    /// overwrites it with 4, so switching back afterwards keeps four corners.
    /// </summary>
    private int _cornerCount = 4;
    /// <summary>
    /// Only takes effect in rectangle mode; the Stretch getter masks it in any other mode.
    /// </summary>
    private bool _stretch;
    private bool _disposed;

    private CropSession(Image<Rgba32> working, string originalPath)
    {
        _working = working;
        OriginalPath = originalPath;
    }

    /// <summary>
    /// The image becomes the working bitmap and is disposed by the session. A requested count of 12
    /// becomes 8 and 2 becomes 3, and rectangle mode overrides it to 4. RebuildInset runs last
    /// because it reads both mode and count.
    /// </summary>
    public static CropSession Start(Image<Rgba32> image, string path, int cornerCount, CropMode mode)
    {
        var session = new CropSession(image, path)
        {
            _mode = mode,
            _cornerCount = Math.Clamp(cornerCount, 3, 8)
        };

        if (mode == CropMode.Rectangle)
            session._cornerCount = 4;

        session.OutsideFill = ImageIO.DefaultOutsideFill(path);
        session.RebuildInset();
        return session;
    }

    public string OriginalPath { get; }
    public Image<Rgba32> Working => _working;

    public IReadOnlyList<PointD> Corners => _corners;

    public int SelectedCorner { get; set; }

    /// <summary>Cumulative Straighten rotation baked into Working.</summary>
    public double BakedAngle { get; private set; }

    public OutsideFill OutsideFill { get; set; }

    public CropMode Mode
    {
        get => _mode;
        set
        {
            // Reassigning the same mode returns early, so the corners are not rebuilt or snapped.
            if (_mode == value) return;

            _mode = value;

            if (_mode == CropMode.Rectangle)
            {
                _cornerCount = 4;
                // A corner count other than four gets a fresh inset. Four unstretched corners are
                // snapped to their bounding box, so a free quad becomes the axis-aligned rectangle
                // that contains it.
                if (_corners.Count != 4)
                {
                    RebuildInset();
                }
                else if (!_stretch)
                {
                    SnapToAabb();
                }
            }
            else
            {
                // Leaving rectangle mode clears stretch. Corners survive when their count already
                // matches, so a 4-corner odd shape keeps the rectangle's corners.
                _stretch = false;
                if (_corners.Count != _cornerCount)
                    RebuildInset();
            }
        }
    }

    public bool Stretch
    {
        get => _stretch && _mode == CropMode.Rectangle;
        set
        {
            // Outside rectangle mode, any assignment only clears the flag.
            if (_mode != CropMode.Rectangle)
            {
                _stretch = false;
                return;
            }

            if (_stretch == value) return;
            _stretch = value;

            // Turning stretch off snaps a possibly skewed quad back to its bounding box.
            if (!_stretch)
                SnapToAabb();
        }
    }

    public int CornerCount
    {
        get => _mode == CropMode.Rectangle ? 4 : _cornerCount;
        set
        {
            // Clamped before the mode check. In rectangle mode the stored value is reset to 4, so
            // the request is dropped. A rebuild discards the current corner positions.
            _cornerCount = Math.Clamp(value, 3, 8);
            if (_mode == CropMode.Rectangle)
            {
                _cornerCount = 4;
                return;
            }
            if (_corners.Count != _cornerCount)
                RebuildInset();
        }
    }

    public bool CanComplete
    {
        get
        {
            // An odd shape needs a non-degenerate polygon, stretch defers to the warp's own test,
            // and a plain rectangle needs non-empty bounds within the image size.
            var cut = CurrentPolygon();
            if (_mode == CropMode.OddShape) return !cut.IsDegenerate;
            if (Stretch) return !StretchWarp.IsDegenerate(cut);
            return !cut.AxisAlignedBounds(_working.Width, _working.Height).IsEmpty;
        }
    }

    public void MoveCorner(int index, PointD point)
    {
        // An out-of-range index is ignored, and SelectedCorner stays unchanged.
        if (index < 0 || index >= _corners.Count) return;

        point = ClampPoint(point);

        // A plain rectangle rewrites all four corners; in every other case only the one point
        // changes.
        if (_mode == CropMode.Rectangle && !Stretch)
            MoveRectangleCorner(index, point);
        else
            _corners[index] = point;

        SelectedCorner = index;
    }

    public void Nudge(double dx, double dy)
    {
        // SelectedCorner can be stale after the corner count changes, so it is clamped to a valid
        // index.
        int index = Math.Clamp(SelectedCorner, 0, _corners.Count - 1);
        MoveCorner(index, new PointD(_corners[index].X + dx, _corners[index].Y + dy));
    }

    public void RotateWorking(double degrees)
    {
        // Rotations under 0.005 degrees are skipped, so the image is not resampled and BakedAngle
        // does not change.
        if (Math.Abs(degrees) < 0.005) return;

        var rotated = Rotate.Apply(_working, degrees, out var map);
        _working.Dispose();
        _working = rotated;
        BakedAngle += degrees;

        // Corners are remapped first and only then clamped, because the rotated image can have a
        // different size and remapped points may fall past its edges.
        for (int i = 0; i < _corners.Count; i++)
            _corners[i] = Rotate.Remap(_corners[i], map);

        for (int i = 0; i < _corners.Count; i++)
            _corners[i] = ClampPoint(_corners[i]);

        // A rotated rectangle comes back tilted, and snapping restores the axis-aligned box around
        // it.
        if (_mode == CropMode.Rectangle && !Stretch)
            SnapToAabb();
    }

    /// <summary>Runs the current tool's cut; disposing the returned image is the caller's job.</summary>
    public Image<Rgba32> Complete()
    {
        if (!CanComplete)
            throw new InvalidOperationException("Corners are degenerate; straighten the shape.");

        var cut = CurrentPolygon();
        if (_mode == CropMode.OddShape)
            return OddShapeCrop.Apply(_working, cut, OutsideFill);

        if (Stretch)
            return StretchWarp.Warp(_working, cut, 0);

        // The rectangle cut uses the polygon's bounds limited to the working image size.
        var rect = cut.AxisAlignedBounds(_working.Width, _working.Height);
        return RectangleCrop.Cut(_working, rect);
    }

    public Polygon CurrentPolygon() => new(_corners);

    public void Dispose()
    {
        // A second call does nothing, so the working image is disposed only once.
        if (_disposed) return;
        _working.Dispose();
        _disposed = true;
    }

    /// <summary>Concentric default polygon: 4 = the classic inset rect; others just inset evenly.</summary>
    private void RebuildInset()
    {
        int n = _mode == CropMode.Rectangle ? 4 : _cornerCount;
        var poly = Polygon.CreateInset(_working.Width, _working.Height, n);
        _corners.Clear();
        _corners.AddRange(poly.Corners);
    }

    /// <summary>
    /// Example: corners (10,5), (50,8), (48,40), (12,38) give l=10, t=5, r=50, b=40.
    /// </summary>
    private void SnapToAabb()
    {
        if (_corners.Count == 0) return;
        double l = _corners.Min(p => p.X), r = _corners.Max(p => p.X);
        double t = _corners.Min(p => p.Y), b = _corners.Max(p => p.Y);
        SetRect(l, t, r, b);
    }

    private void MoveRectangleCorner(int index, PointD point)
    {
        // The rectangle is read from corners 0 and 2, relying on SetRect's order. Moving corner 1
        // therefore changes r and t, while l and b stay as they were.
        double l = _corners[0].X, t = _corners[0].Y, r = _corners[2].X, b = _corners[2].Y;
        switch (index)
        {
            case 0: l = point.X; t = point.Y; break;
            case 1: r = point.X; t = point.Y; break;
            case 2: r = point.X; b = point.Y; break;
            case 3: l = point.X; b = point.Y; break;
        }

        // Keep a minimum 1px extent; clamp each edge into the image.
        if (r < l + 1) r = l + 1;
        if (b < t + 1) b = t + 1;
        l = Math.Clamp(l, 0, _working.Width);
        r = Math.Clamp(r, 0, _working.Width);
        t = Math.Clamp(t, 0, _working.Height);
        b = Math.Clamp(b, 0, _working.Height);

        // Clamping can undo the minimum extent, so it is checked again, this time capped at the
        // image size.
        if (r < l + 1) r = Math.Min(_working.Width, l + 1);
        if (b < t + 1) b = Math.Min(_working.Height, t + 1);

        SetRect(l, t, r, b);
    }

    /// <summary>
    /// This order (top-left, top-right, bottom-right, bottom-left) defines the corner indices that
    /// MoveRectangleCorner and the canvas rely on.
    /// </summary>
    private void SetRect(double l, double t, double r, double b)
    {
        _corners.Clear();
        _corners.Add(new PointD(l, t));
        _corners.Add(new PointD(r, t));
        _corners.Add(new PointD(r, b));
        _corners.Add(new PointD(l, b));
    }

    /// <summary>
    /// Coordinates may equal Width or Height, which places a corner on the image's outer edge.
    /// </summary>
    private PointD ClampPoint(PointD p) =>
        new(Math.Clamp(p.X, 0, _working.Width), Math.Clamp(p.Y, 0, _working.Height));
}
