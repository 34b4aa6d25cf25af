using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Velnoro.App.Views;

/// <summary>
/// Rules along the two sides of the page (margin grid preview).
/// </summary>
public sealed class PageEdgeRules : Control
{
    public IBrush? Brush { get; set; }
    /// <summary>Top of the rules: the text surface's own top edge.</summary>
    public double StartY { get; set; }
    public override void Render(DrawingContext context)
    {
        // Nothing is drawn when the control is not taller than StartY.
        if (Brush == null || Bounds.Height <= StartY) return;
        var pen = new Pen(Brush, 1);
        var h = Bounds.Height;
        // Half-pixel x keeps each 1 px rule inside a single pixel column.
        context.DrawLine(pen, new Point(0.5, StartY), new Point(0.5, h));
        context.DrawLine(pen, new Point(Bounds.Width - 0.5, StartY), new Point(Bounds.Width - 0.5, h));
    }
}
