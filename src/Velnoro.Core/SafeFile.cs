using System.IO;

namespace Velnoro.Core;

/// <summary>
/// Crash-safe file writes: the bytes go to a sibling temp file, are flushed to disk, and only then
/// moved over the target, so the target is always either the old or the new content, never half of
/// one. Two temp names tell an interrupted write apart: <c>.velnoro-tmp</c> while the bytes are being
/// written, renamed to <c>.velnoro-new</c> once they are all on disk.
/// </summary>
public static class SafeFile
{
    private static string Partial(string path) => path + ".velnoro-tmp";
    private static string Complete(string path) => path + ".velnoro-new";

    /// <summary>Writes <paramref name="bytes"/> to <paramref name="path"/> through the two temp stages.</summary>
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        using (var fs = new FileStream(Partial(path), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes);
            fs.Flush(flushToDisk: true);
        }
        // The rename marks the temp complete, so SweepStray can trust it if the move below never runs.
        File.Move(Partial(path), Complete(path), overwrite: true);
        File.Move(Complete(path), path, overwrite: true);
    }

    /// <summary>
    /// Settles what an interrupted <see cref="WriteAllBytes"/> left beside <paramref name="path"/>: a
    /// complete temp with no target takes the target's place; a complete temp beside an existing
    /// target, and any partial temp, are removed (the target stays what the disk last agreed on).
    /// </summary>
    public static void SweepStray(string path)
    {
        if (File.Exists(Complete(path)))
        {
            if (File.Exists(path)) File.Delete(Complete(path));
            else File.Move(Complete(path), path);
        }
        // Checked first: File.Delete throws when the folder itself is gone (a file on a removed drive).
        if (File.Exists(Partial(path))) File.Delete(Partial(path));
    }
}
