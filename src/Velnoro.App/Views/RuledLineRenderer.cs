using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Rendering;

namespace Velnoro.App.Views;

/// <summary>
/// Alignment ruling behind the text: a faint horizontal
/// line under every text row, full width. Drawn here, not in a Canvas over
/// the TextArea, because AvaloniaEdit paints its own text backgrounds
/// wherever an area repaints (typing included), which erased an overlay
/// below the lines each keystroke. A background renderer paints first, so
/// the current-line tint and selection stay on top. Off (null brush): no
/// line.
/// </summary>
public sealed class RuledLineRenderer : IBackgroundRenderer
{
    public IBrush? LineBrush { get; set; }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (LineBrush == null) return;
        var lineHeight = textView.DefaultLineHeight;
        // Line heights of 1 px or less are skipped, because the loop would then draw a rule on
        // nearly every pixel.
        if (lineHeight <= 1) return;

        var vo = textView.VerticalOffset;
        var width = textView.Bounds.Width; // layer-local, stable
        var height = textView.Bounds.Height;
        // Light colour, whole-pixel rows, 1 px pen: the faint, neat
        // grid (a half-pixel row over a pixel edge blurs to grey across
        // two rows).
        var pen = new Pen(LineBrush, 1);
        // The first index is at least 1, so the first rule lies under row one, never at its top.
        // Example: height 20 and offset 45 give ceil(2.25) = 3, drawn at 60 - 45 = 15.
        var first = System.Math.Max((int)System.Math.Ceiling(vo / lineHeight), 1);
        // Each row is computed from its own index and floored to a whole
        // pixel plus half, so no rounding error adds up from row to row.
        for (var i = first; ; i++)
        {
            var rel = i * lineHeight - vo;
            // Rules stop once they fall below the visible height.
            if (rel > height) break;
            // This skips a row whose rule would lie more than half a pixel above the top edge.
            if (rel < -0.5) continue; // topmost row can start above 0
            drawingContext.DrawLine(pen, new Point(0, System.Math.Floor(rel) + 0.5), new Point(width, System.Math.Floor(rel) + 0.5));
        }
    }
}
