namespace Velnoro.Core.Editing;

/// <summary>
/// One foldable range: the offset of its opening bracket, the offset just past its closing one,
/// and the text shown while it is folded.
/// </summary>
public readonly record struct FoldRegion(int Start, int End, string Placeholder);
