using System.Globalization;
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Velnoro.Core.Diffing;

namespace Velnoro.App.Views;

/// <summary>
/// The editor's line-number gutter. Replaces AvaloniaEdit's stock <see cref="LineNumberMargin"/>,
/// which only knows line numbers. A diff view has *two* numbering schemes — the line's number in
/// the old file and its number in the new one — so a diff editor gets two number columns, and a
/// changed line is marked.
///
/// The gutter only ever draws the numbers of the lines TextView actually materialised, so memory
/// use follows the viewport rather than the file size.
/// </summary>
public sealed class DoomLineNumberMargin : LineNumberMargin
{
    double _oldRight;
    double _newRight;
    double _markerLeft;

    /// <summary>Per-line info for the current diff editor, indexed by line index. Null otherwise.</summary>
    public IReadOnlyList<DiffLine>? Diff { get; set; }
    public IBrush? AddMarkerBrush { get; set; }
    public IBrush? RemoveMarkerBrush { get; set; }


    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Without diff data the stock single-column measurement applies.
        if (Diff is null)
            return base.MeasureOverride(availableSize);

        var (typeface, fontSize) = Font();

        // Column width: a digit at a time.
        int oldMax = 0, newMax = 0;
        // Column widths come from the largest number on each side across the whole diff, not just
        // the visible lines, so the gutter does not change width while scrolling.
        foreach (var d in Diff)
        {
            if (d.OldLine is { } o && o > oldMax) oldMax = o;
            if (d.NewLine is { } n && n > newMax) newMax = n;
        }
        double digit = TextWidth("0", typeface, fontSize);
        double leftPad = digit;
        double oldWidth = digit * Digits(oldMax);
        double newWidth = digit * Digits(newMax);
        double markerWidth = TextWidth("+", typeface, fontSize);

        // The layout runs left to right as pad, old column, pad, new column, pad, marker, pad. The
        // right edges are kept for right-aligned drawing. With a digit 8 wide and up to 3 digits
        // on each side, old right is 32, new right is 64 and the marker starts at 72.
        _oldRight    = leftPad + oldWidth;
        _newRight    = _oldRight + leftPad + newWidth;
        _markerLeft  = _newRight + leftPad;

        // Height 0 because the margin stretches to the editor's height; only its width matters.
        return new Avalonia.Size(_markerLeft + markerWidth + leftPad, 0);
    }

    public override void Render(DrawingContext context)
    {
        var tv = TextView;
        // Drawing while visual lines are invalid would read stale layout, so the frame is skipped
        // until TextView has rebuilt them.
        if (tv is null || !tv.VisualLinesValid) return;

        var foreground = GetValue(Avalonia.Controls.TextBlock.ForegroundProperty) ?? Brushes.Gray;
        var (typeface, fontSize) = Font();

        if (Diff is null)
        {
            // Plain editor: one number per line, right-aligned against our own bounds.
            double width = Bounds.Width;
            foreach (var vl in tv.VisualLines)
            {
                var ft = new FormattedText(vl.FirstDocumentLine.LineNumber.ToString(CultureInfo.CurrentCulture),
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, foreground);
                double y = vl.GetTextLineVisualYPosition(vl.TextLines[0], VisualYPosition.Baseline);
                context.DrawText(ft, new Point(width - ft.Width, y - ft.Baseline - tv.VerticalOffset));
            }
            return;
        }

        // Diff editor: old-number, new-number, change marker.
        foreach (var vl in tv.VisualLines)
        {
            // LineNumber is 1-based, while Diff is indexed from 0.
            int index = vl.FirstDocumentLine.LineNumber - 1;
            // Lines beyond the diff list, for example while the list and the document are briefly
            // out of step, are skipped rather than indexed out of range.
            if (index < 0 || index >= Diff.Count) continue;
            var line = Diff[index];

            // Offsetting by VerticalOffset turns document coordinates into gutter coordinates, so
            // the numbers line up with the scrolled text.
            double y = vl.GetTextLineVisualYPosition(vl.TextLines[0], VisualYPosition.Baseline) - tv.VerticalOffset;

            if (line.OldLine is { } o)
                DrawRightAligned(context, o.ToString(CultureInfo.CurrentCulture), typeface, fontSize, foreground, _oldRight, y);
            if (line.NewLine is { } n)
                DrawRightAligned(context, n.ToString(CultureInfo.CurrentCulture), typeface, fontSize, foreground, _newRight, y);

            var (marker, brush) = line.Kind switch
            {
                DiffKind.Added   => ("+", AddMarkerBrush ?? foreground),
                DiffKind.Removed => ("−", RemoveMarkerBrush ?? foreground),
                _                => ((string?)null, foreground),
            };
            if (marker != null)
            {
                var ft = new FormattedText(marker, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, brush);
                context.DrawText(ft, new Point(_markerLeft, y - ft.Baseline));
            }
        }
    }

    void DrawRightAligned(DrawingContext context, string text, Typeface typeface, double fontSize,
                          IBrush foreground, double rightX, double y)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                   typeface, fontSize, foreground);
        context.DrawText(ft, new Point(rightX - ft.Width, y - ft.Baseline));
    }

    (Typeface typeface, double fontSize) Font() => (
        new Typeface(
            GetValue(Avalonia.Controls.Documents.TextElement.FontFamilyProperty),
            GetValue(Avalonia.Controls.Documents.TextElement.FontStyleProperty),
            GetValue(Avalonia.Controls.Documents.TextElement.FontWeightProperty)),
        GetValue(Avalonia.Controls.TextBlock.FontSizeProperty));

    static double TextWidth(string text, Typeface typeface, double emSize)
        => new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                             typeface, emSize, Brushes.White).Width;

    static int Digits(int value)
        => value <= 0 ? 1 : (int)Math.Floor(Math.Log10(value)) + 1;
}
