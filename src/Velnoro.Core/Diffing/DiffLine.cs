namespace Velnoro.Core.Diffing;

/// <summary>
/// One line of a diff view: its text, its kind, and its 1-based line number in the old (left) and new
/// (right) text; null on the side the line is missing from.
/// </summary>
public readonly record struct DiffLine(string Text, DiffKind Kind, int? OldLine, int? NewLine);
