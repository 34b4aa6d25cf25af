/*
 * Pins down how the line diff numbers each side: unchanged lines carry old and new numbers,
 * removed lines only the old and added lines only the new.
 */
using Velnoro.Core.Diffing;
using Xunit;

namespace Velnoro.Tests.Core;

public class DiffEngineTests
{
    [Fact]
    public void CompareNumbersEachSideAndMarksAddedAndRemoved()
    {
        Assert.Equal(
            [
                new DiffLine("a", DiffKind.Unchanged, 1, 1),
                new DiffLine("b", DiffKind.Removed, 2, null),
                new DiffLine("c", DiffKind.Unchanged, 3, 2),
                new DiffLine("d", DiffKind.Added, null, 3),
            ],
            DiffEngine.Compare("a\nb\nc", "a\nc\nd"));

        Assert.False(DiffEngine.Identical("a\nb\nc", "a\nc\nd"));
        // Whitespace counts; line endings do not.
        Assert.False(DiffEngine.Identical("a", "a "));
        Assert.True(DiffEngine.Identical("a\r\nb", "a\nb"));
        Assert.All(DiffEngine.Compare("a\r\nb", "a\nb"), l => Assert.Equal(DiffKind.Unchanged, l.Kind));
    }
}
