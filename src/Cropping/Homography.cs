/*
 * Fits, inverts and applies a 3x3 projective transform held as nine row-major numbers. Compute
 * turns four point pairs into an 8x9 linear system, and SolveNull solves it with the last entry
 * fixed at 1. Invert and Apply use the same layout, so Invert's result can go straight into Apply
 * to map destination points back to the source.
 */
namespace EasyCrop.Cropping;

public static class Homography
{
    public static double[] Compute(PointD[] source, PointD[] dest)
    {
        if (source.Length != 4 || dest.Length != 4)
            throw new ArgumentException("Need four point pairs.");

        // Each pair adds two rows that express u·(h6x+h7y+h8) = h0x+h1y+h2 and the same for v with
        // h3..h5; entries left unset stay zero.
        var A = new double[8, 9];

        for (int i = 0; i < 4; i++)
        {
            double x = source[i].X;
            double y = source[i].Y;
            double u = dest[i].X;
            double v = dest[i].Y;
            int r = i * 2;

            A[r, 0] = -x;
            A[r, 1] = -y;
            A[r, 2] = -1;
            A[r, 6] = u * x;
            A[r, 7] = u * y;
            A[r, 8] = u;

            A[r + 1, 3] = -x;
            A[r + 1, 4] = -y;
            A[r + 1, 5] = -1;
            A[r + 1, 6] = v * x;
            A[r + 1, 7] = v * y;
            A[r + 1, 8] = v;
        }

        double[] h = SolveNull(A);
        if (Math.Abs(h[8]) > 1e-12)
            for (int i = 0; i < 9; i++)
                h[i] /= h[8];
        return h;
    }

    public static double[] Invert(double[] h)
    {
        var m = new double[3, 3];
        for (int i = 0; i < 9; i++)
            m[i / 3, i % 3] = h[i];

        // Determinant by cofactor expansion along the first row; a value near zero means the four
        // points were collinear or repeated.
        double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) -
                     m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) +
                     m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

        if (Math.Abs(det) < 1e-18)
            throw new InvalidOperationException("Homography is not invertible.");

        // Adjugate over determinant, row-major. For example, the identity [1,0,0,0,1,0,0,0,1]
        // comes back unchanged.
        return
        [
            (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) / det,
            (m[0, 2] * m[2, 1] - m[0, 1] * m[2, 2]) / det,
            (m[0, 1] * m[1, 2] - m[0, 2] * m[1, 1]) / det,
            (m[1, 2] * m[2, 0] - m[1, 0] * m[2, 2]) / det,
            (m[0, 0] * m[2, 2] - m[0, 2] * m[2, 0]) / det,
            (m[0, 2] * m[1, 0] - m[0, 0] * m[1, 2]) / det,
            (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]) / det,
            (m[0, 1] * m[2, 0] - m[0, 0] * m[2, 1]) / det,
            (m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0]) / det
        ];
    }

    public static PointD Apply(double[] h, PointD p)
    {
        // w is the projective divisor. When it is near zero the point maps towards infinity, so
        // the input point is returned as it is.
        double w = h[6] * p.X + h[7] * p.Y + h[8];
        if (Math.Abs(w) < 1e-18)
            return p;

        double x = (h[0] * p.X + h[1] * p.Y + h[2]) / w;
        double y = (h[3] * p.X + h[4] * p.Y + h[5]) / w;
        return new PointD(x, y);
    }

    /// <summary>
    /// Works on a copy so the caller's matrix is left as built.
    /// </summary>
    private static double[] SolveNull(double[,] a)
    {
        var m = new double[8, 9];
        for (int r = 0; r < 8; r++)
            for (int c = 0; c < 9; c++)
                m[r, c] = a[r, c];

        // Gauss-Jordan elimination: move the largest remaining value in this column up as pivot
        // for stability, scale its row to 1, then clear the column from every other row.
        for (int col = 0; col < 8; col++)
        {
            int row = col;
            int pivot = row;
            double best = Math.Abs(m[row, col]);
            for (int r = row + 1; r < 8; r++)
            {
                double value = Math.Abs(m[r, col]);
                if (value > best)
                {
                    best = value;
                    pivot = r;
                }
            }

            // A column with no usable pivot is skipped, leaving its row as it stands.
            if (best < 1e-18)
                continue;

            if (pivot != row)
                for (int c = 0; c < 9; c++)
                    (m[row, c], m[pivot, c]) = (m[pivot, c], m[row, c]);

            double divisor = m[row, col];
            for (int c = col; c < 9; c++)
                m[row, c] /= divisor;

            for (int r = 0; r < 8; r++)
            {
                if (r == row)
                    continue;
                double factor = m[r, col];
                for (int c = col; c < 9; c++)
                    m[r, c] -= factor * m[row, c];
            }
        }

        // With h[8] fixed at 1, each reduced row reads h[row] + Σ m[row,col]·h[col] + m[row,8] =
        // 0, solved from the last row upward.
        var h = new double[9];
        h[8] = 1;
        for (int row = 7; row >= 0; row--)
        {
            double sum = m[row, 8];
            for (int col = row + 1; col < 8; col++)
                sum += m[row, col] * h[col];
            h[row] = -sum;
        }

        return h;
    }
}
