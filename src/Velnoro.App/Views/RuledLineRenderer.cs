using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Rendering;

namespace Velnoro.App.Views;

/// <summary>
/// Alignment ruling behind the text (design direction): a faint horizontal
/// line under every text row, full width. Drawn here, not in a Canvas over
/// the TextArea, because AvaloniaEdit paints its own text backgrounds
/// wherever an area repaints (typing included), which erased an overlay
/// below the lines each keystroke. A background renderer paints first, so
/// the current-line tint and selection stay on top. Off (null brush): no
/// line (see: bdefce9a-4329-4aa2-82f8-61f71bf423a7, 69efedb9-0faa-41d4-b10f-279e6742454b).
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
        // two rows) (see: 10e6f3a0-66b2-4c75-bfb4-d01270110718).
        var pen = new Pen(LineBrush, 1);
        // The first index is at least 1, so the first rule lies under row one, never at its top.
        // Example: height 20 and offset 45 give ceil(2.25) = 3, drawn at 60 - 45 = 15.
        var first = System.Math.Max((int)System.Math.Ceiling(vo / lineHeight), 1);
        // Each row is computed from its own index and floored to a whole
        // pixel plus half, so no rounding error adds up from row to row
        // (see: d8e85317-cb6d-4949-8594-f443f93bb8b7).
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
