/*
 * Picks a free file name for a cropped copy and detects when a path points at the original file.
 */
namespace EasyCrop.Cropping;

public static class Naming
{
    public static string NextCopyPath(string originalPath)
    {
        string folder = Path.GetDirectoryName(originalPath) ?? "";
        string stem = Path.GetFileNameWithoutExtension(originalPath);
        string ext = Path.GetExtension(originalPath);

        // Tries stem_1.ext, stem_2.ext and so on and returns the first that does not exist, up to
        // stem_9999.
        for (int i = 1; i < 10000; i++)
        {
            string candidate = Path.Combine(folder, $"{stem}_{i}{ext}");
            if (!File.Exists(candidate))
                return candidate;
        }

        throw new InvalidOperationException("Could not find a free _N filename.");
    }

    /// <summary>
    /// Both paths are made absolute and compared ignoring case, so "./A.png" and "a.png" in the
    /// same folder match.
    /// </summary>
    public static bool IsOriginalPath(string originalPath, string candidatePath) =>
        string.Equals(
            Path.GetFullPath(originalPath),
            Path.GetFullPath(candidatePath),
            StringComparison.OrdinalIgnoreCase);
}
