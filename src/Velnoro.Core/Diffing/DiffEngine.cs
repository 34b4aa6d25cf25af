using System.Collections.Generic;
using DiffPlex;
using DiffPlex.Chunkers;
using DiffPlex.Model;

namespace Velnoro.Core.Diffing;

/// <summary>
/// Line diffs for the compare views, computed by DiffPlex. Whitespace and case count: a line that
/// differs only in indentation is a change. Lines split at CRLF, CR and LF alike, so two texts that
/// differ only in line endings are identical here.
/// </summary>
public static class DiffEngine
{
    private static DiffResult Diff(string left, string right) =>
        Differ.Instance.CreateDiffs(left, right, ignoreWhiteSpace: false, ignoreCase: false, LineChunker.Instance);

    /// <summary>True exactly when <see cref="Compare"/> would find no added or removed line.</summary>
    public static bool Identical(string a, string b) => Diff(a, b).DiffBlocks.Count == 0;

    /// <summary>
    /// The merged view, top to bottom: unchanged lines, and for each change its removed lines
    /// followed by its added ones.
    /// </summary>
    public static IReadOnlyList<DiffLine> Compare(string left, string right)
    {
        DiffResult diff = Diff(left, right);
        var lines = new List<DiffLine>();
        int a = 0, b = 0;   // 0-based positions in the old and new pieces
        void Unchanged(int untilA)
        {
            for (; a < untilA; a++, b++)
                lines.Add(new DiffLine(diff.PiecesOld[a], DiffKind.Unchanged, a + 1, b + 1));
        }
        foreach (DiffBlock block in diff.DiffBlocks)
        {
            Unchanged(block.DeleteStartA);
            for (int i = 0; i < block.DeleteCountA; i++, a++)
                lines.Add(new DiffLine(diff.PiecesOld[a], DiffKind.Removed, a + 1, null));
            for (int i = 0; i < block.InsertCountB; i++, b++)
                lines.Add(new DiffLine(diff.PiecesNew[b], DiffKind.Added, null, b + 1));
        }
        Unchanged(diff.PiecesOld.Count);
        return lines;
    }
}
