namespace Velnoro.Core.Search;

/// <summary>One hit of a <see cref="TextSearch"/>: its char offset and length in the searched text.</summary>
public readonly record struct TextMatch(int Offset, int Length);
