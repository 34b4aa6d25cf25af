using System.Collections.Generic;
using Avalonia.Media;
using AvaloniaEdit.Rendering;
using Velnoro.Core.Diffing;

namespace Velnoro.App.Views;

/// <summary>Paints a tint across every line of a diff document according
/// to its <see cref="DiffKind"/>. Sits below the editor text in Background
/// layer so the text stays crisp against the wash.</summary>
public sealed class DiffLineBackgroundRenderer : IBackgroundRenderer
{
	public IReadOnlyList<DiffLine>? Lines { get; set; }
	public IBrush? AddBrush { get; set; }
	public IBrush? RemoveBrush { get; set; }
	public KnownLayer Layer => KnownLayer.Background;

	public void Draw(TextView textView, DrawingContext drawingContext)
	{
		// Nothing to paint until a diff is assigned.
		if (Lines is null) return;
		foreach (var visualLine in textView.VisualLines)
		{
			// DocumentLineNumber is 1-based; DiffLines is 0-based.
			var index = visualLine.FirstDocumentLine.LineNumber - 1;
			// Lines past the diff list, such as after an edit grows the document, stay untinted.
			if (index < 0 || index >= Lines.Count) continue;
			var brush = Lines[index].Kind switch
			{
				DiffKind.Added   => AddBrush,
				DiffKind.Removed => RemoveBrush,
				_                => null
			};
			// Unchanged lines, or a kind whose brush is unset, get no wash.
			if (brush is null) continue;
			// VisualTop is in document space; subtracting the scroll offset gives view space, e.g.
			// 400 - 380 = 20.
			var top = visualLine.VisualTop - textView.VerticalOffset;
			drawingContext.FillRectangle(brush,
				new Avalonia.Rect(0, top, textView.Bounds.Width, visualLine.Height));
		}
	}
}
