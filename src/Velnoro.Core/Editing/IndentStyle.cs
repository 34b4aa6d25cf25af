namespace Velnoro.Core.Editing;

/// <summary>
/// Represents the indentation style used in a document.
/// </summary>
/// <param name="UseTabs">Whether to use tabs for indentation.</param>
/// <param name="Size">The indentation size.</param>
public readonly record struct IndentStyle(bool UseTabs, int Size);
