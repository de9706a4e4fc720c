/*
 * A closed shape in image coordinates, with an edge from the last corner back to the first. It
 * gives the area, pixel bounds and inside test that the shaped crop uses, and it builds starting
 * shapes inset inside an image. The corners are copied when the polygon is built, so later changes
 * to the caller's list do not affect it.
 */
namespace EasyCrop.Cropping;

public sealed class Polygon
{
    private readonly PointD[] _corners;

    public Polygon(IReadOnlyList<PointD> corners)
    {
        if (corners == null || corners.Count == 0)
            throw new ArgumentException("Polygon needs corners.", nameof(corners));

        _corners = corners.ToArray();
    }

    public int Count => _corners.Length;
    public IReadOnlyList<PointD> Corners => _corners;
    public PointD this[int i] => _corners[i];

    public double Area
    {
        get
        {
            // Shoelace formula; taking the absolute value makes the winding direction irrelevant.
            // A unit square sums to 2 and gives area 1.
            double sum = 0;
            for (int i = 0; i < _corners.Length; i++)
            {
                PointD a = _corners[i];
                PointD b = _corners[(i + 1) % _corners.Length];
                sum += a.X * b.Y - b.X * a.Y;
            }

            return Math.Abs(sum) * 0.5;
        }
    }

    /// <summary>
    /// Fewer than three corners, or less than one square pixel of area, counts as degenerate.
    /// </summary>
    public bool IsDegenerate => Count < 3 || Area < 1;

    public IntRect AxisAlignedBounds(int imageWidth, int imageHeight)
    {
        double minX = _corners[0].X;
        double maxX = _corners[0].X;
        double minY = _corners[0].Y;
        double maxY = _corners[0].Y;
        for (int i = 1; i < _corners.Length; i++)
        {
            minX = Math.Min(minX, _corners[i].X);
            maxX = Math.Max(maxX, _corners[i].X);
            minY = Math.Min(minY, _corners[i].Y);
            maxY = Math.Max(maxY, _corners[i].Y);
        }

        // Floor and ceiling widen the box to cover every pixel the shape touches before it is
        // clamped to the image.
        int left = (int)Math.Floor(minX);
        int top = (int)Math.Floor(minY);
        int right = (int)Math.Ceiling(maxX);
        int bottom = (int)Math.Ceiling(maxY);
        return new IntRect(left, top, right - left, bottom - top).ClampTo(imageWidth, imageHeight);
    }

    public bool Contains(PointD p)
    {
        bool inside = false;
        for (int i = 0; i < _corners.Length; i++)
        {
            PointD a = _corners[i];
            PointD b = _corners[(i + 1) % _corners.Length];
            // Ray cast to the right: only edges that straddle the horizontal line through p are
            // counted. The strict > makes a vertex on that line count once.
            if ((a.Y > p.Y) == (b.Y > p.Y))
                continue;
            if (p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y + 1e-18) + a.X)
                inside = !inside;
        }

        return inside;
    }

    public static Polygon CreateInset(int width, int height, int cornerCount)
    {
        // The corner count is clamped to 3..8 and the shape sits in a box inset 8% from each side.
        int count = Math.Clamp(cornerCount, 3, 8);
        double padX = width * 0.08;
        double padY = height * 0.08;
        double left = padX;
        double top = padY;
        double right = width * 0.92;
        double bottom = height * 0.92;

        if (count == 4)
            return new Polygon([new(left, top), new(right, top), new(right, bottom), new(left, bottom)]);

        double rectW = right - left;
        double rectH = bottom - top;
        double perimeter = 2 * (rectW + rectH);
        var pts = new PointD[count];
        // Other counts place corners evenly along the box perimeter, clockwise from the top-left.
        // For 100x100 with three corners the perimeter is 336, giving (8,8), (92,36) and (36,92).
        for (int i = 0; i < count; i++)
            pts[i] = PointOnRectPerimeter(left, top, rectW, rectH, perimeter * i / count);

        return new Polygon(pts);
    }

    private static PointD PointOnRectPerimeter(double x0, double y0, double rw, double rh, double dist)
    {
        double d1 = rw;
        double d2 = d1 + rh;
        double d3 = d2 + rw;
        // The distance is walked along the top, right, bottom and left edges in turn.
        if (dist <= d1) return new PointD(x0 + dist, y0);
        if (dist <= d2) return new PointD(x0 + rw, y0 + (dist - d1));
        if (dist <= d3) return new PointD(x0 + rw - (dist - d2), y0 + rh);
        return new PointD(x0, y0 + rh - (dist - d3));
    }
}
