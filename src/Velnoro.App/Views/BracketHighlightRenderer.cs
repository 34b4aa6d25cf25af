using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Velnoro.App.Views;

// Paints the bracket-pair pill through AvaloniaEdit's own background-renderer
// host, one character-wide rounded box at each of the two offsets. A -1 in
// either slot draws nothing, so a stale highlight doesn't linger when the
// caret moves off a bracket.
public sealed class BracketHighlightRenderer : IBackgroundRenderer {
    /// <summary>
    /// Alpha 60 of 255 is about 24% fill; the outline at 102 is 40%.
    /// </summary>
    static readonly IBrush Fill = new SolidColorBrush(Color.FromArgb(60, 0x88, 0x88, 0x88));
    static readonly Pen Outline = new Pen(
        new SolidColorBrush(Color.FromArgb(102, 0x88, 0x88, 0x88)));

    public int First { get; set; } = -1;
    public int Second { get; set; } = -1;

    public KnownLayer Layer => KnownLayer.Selection;

    public void Clear() { First = -1; Second = -1; }

    public void Draw(TextView textView, DrawingContext drawingContext) {
        if (First < 0 || Second < 0) return;
        foreach (int off in new[] { First, Second }) {
            // One builder per offset, so each bracket gets its own rounded box even when the two
            // are adjacent.
            var builder = new BackgroundGeometryBuilder { CornerRadius = 2 };
            builder.AddSegment(textView, new TextSegment { StartOffset = off, Length = 1 });
            var geometry = builder.CreateGeometry();
            // Null when the offset lies on no visible line, so an off-screen bracket draws
            // nothing.
            if (geometry is not null) drawingContext.DrawGeometry(Fill, Outline, geometry);
        }
    }
}
