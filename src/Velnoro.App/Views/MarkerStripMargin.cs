/*
 * Draws bookmark ticks in an editor gutter margin. Each render pulls the current bookmark line
 * numbers from a caller-supplied delegate and paints a rounded bar beside every visible line whose
 * first document line is in that set. Repaints come from the text view's visual-line changes and
 * from Refresh.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;

namespace Velnoro.App.Views;
/// <summary>
/// A thin vertical strip in the gutter: one small rounded tick per
/// bookmarked line, centred in the strip.
/// </summary>
public sealed class MarkerStripMargin : AbstractMargin
{
	public IBrush Brush { get; set; } = new SolidColorBrush(Color.FromArgb(0xB0, 0x7A, 0xA8, 0x7A));
	/// <summary>
	/// Queried on every render; a null delegate, a null result or an empty list draws nothing.
	/// </summary>
	public Func<System.Collections.Generic.IReadOnlyList<int>>? BookmarkLines { get; set; }

	/// <summary>
	/// Width is half the font size read from TextBlock.FontSizeProperty, so size 14 gives 7 px.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize) => new(FontSize * 0.5, 0);
	private double FontSize => GetValue(global::Avalonia.Controls.TextBlock.FontSizeProperty);

	public override void Render(Avalonia.Media.DrawingContext context)
	{
		TextView? tv = TextView;
		if (tv == null || !tv.VisualLinesValid) return;
		System.Collections.Generic.IReadOnlyList<int>? bookmarks = BookmarkLines?.Invoke();
		if (bookmarks == null || bookmarks.Count == 0) return;

		var bookmarked = new System.Collections.Generic.HashSet<int>(bookmarks);
		// Bar width is max(2, 0.16 × line height) + 3, capped at the strip width; a 20 px line
		// gives 3.2 + 3 = 6.2 px.
		double w = Math.Min(Math.Max(2, tv.DefaultLineHeight * 0.16) + 3, Bounds.Width);
		double x = Math.Max(0, (Bounds.Width - w) / 2);
		foreach (global::AvaloniaEdit.Rendering.VisualLine vl in tv.VisualLines)
			if (bookmarked.Contains(vl.FirstDocumentLine.LineNumber))
				context.DrawRectangle(Brush, null,
					new Avalonia.RoundedRect(new Rect(x, vl.VisualTop - tv.VerticalOffset, w, vl.Height), 1));
	}

	protected override void OnTextViewChanged(global::AvaloniaEdit.Rendering.TextView? oldTextView, global::AvaloniaEdit.Rendering.TextView? newTextView)
	{
		base.OnTextViewChanged(oldTextView, newTextView);
		if (oldTextView != null) oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
		if (newTextView != null) newTextView.VisualLinesChanged += OnVisualLinesChanged;
	}

	private void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

	private void OnMarksChanged() => InvalidateVisual();

	/// <summary>
	/// Redraws the strip after the bookmark set changes.
	/// </summary>
	public void Refresh() => OnMarksChanged();
}
