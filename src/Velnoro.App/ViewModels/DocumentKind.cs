namespace Velnoro.App.ViewModels;

/// <summary>What a tab holds: a text document, or a read-only diff of two texts.</summary>
public enum DocumentKind { File, Diff }
