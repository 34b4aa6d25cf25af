using System.Collections.Generic;
using System.Linq;

namespace Velnoro.Core.Editing;

/// <summary>
/// Which sections a "fold everything" command collapses: every section except one that would swallow the
/// whole document.
///
/// A section that no other section encloses, when it is the only such section, is the document's root - a
/// single-block file (a JSON object spanning every line), a lone indented class declaration - and folding it
/// would hide everything with nothing left to click. Such a section is skipped. When the document is just a
/// run of peer sections at root, there are several outermost sections and nothing is exempted.
/// Pure: ranges in, the section indices to collapse out.
/// </summary>
public static class FoldPlan
{
    /// <summary>
    /// The indices, into <paramref name="sections"/> (0-based start line, inclusive end line, both 0-based),
    /// that "fold everything" should collapse. Order is source order.
    /// </summary>
    public static IReadOnlyList<int> ToFold(IReadOnlyList<(int FirstLine, int LastLine)> sections)
    {
        // A section counts as outermost when no other section holds it; two sections with the same
        // lines hold each other, so neither counts.
        bool IsOutermost(int i) =>
            !sections.Where((_, j) => j != i).Any(o => o.FirstLine <= sections[i].FirstLine && o.LastLine >= sections[i].LastLine);
        // Exempts only when exactly one section is outermost; with zero or several, every section
        // folds.
        bool exemptRoot = Enumerable.Range(0, sections.Count).Count(IsOutermost) == 1;
        return Enumerable.Range(0, sections.Count).Where(i => !(exemptRoot && IsOutermost(i))).ToList();
    }
}
