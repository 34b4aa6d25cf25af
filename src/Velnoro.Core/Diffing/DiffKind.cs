namespace Velnoro.Core.Diffing;

/// <summary>What a line of a line diff is: in both texts, only in the right (new), or only in the left (old).</summary>
public enum DiffKind
{
    Unchanged,
    Added,
    Removed,
}
