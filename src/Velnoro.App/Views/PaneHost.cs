using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>
/// The side-by-side panes: one column per pane, each its own editor
/// instance (see: EditorPaneView). Rebuilds when the pane list changes.
/// </summary>
public sealed class PaneHost : UserControl
{
    private MainWindowViewModel? _viewModel;
    private readonly Grid _grid = new();

    public PaneHost()
    {
        Content = _grid;
        DataContextChanged += (_, _) =>
        {
            // The previous view model is unsubscribed before the new one is attached, so old pane
            // lists stop triggering rebuilds.
            if (_viewModel != null)
                _viewModel.Panes.CollectionChanged -= PanesChanged;
            _viewModel = DataContext as MainWindowViewModel;
            if (_viewModel != null)
                _viewModel.Panes.CollectionChanged += PanesChanged;
            Rebuild();
        };
        App.DistractionFreeChanged += Rebuild;
        // This unsubscribes the static event, which would otherwise keep this control alive.
        DetachedFromVisualTree += (_, _) => App.DistractionFreeChanged -= Rebuild;
    }

    private void PanesChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        // Every change rebuilds the grid from scratch. Widths survive only through WidthShare.
        _grid.Children.Clear();
        _grid.ColumnDefinitions.Clear();
        if (_viewModel == null) return;
        // Distraction-free: only the focused pane's editor, the others
        // disappear.
        var visible = App.DistractionFree
            ? _viewModel.Panes.Where(p => p.IsActive).DefaultIfEmpty(_viewModel.Panes.FirstOrDefault()).Take(1)
            : _viewModel.Panes;

        // Side by side, shares taken from the panes (1 each when
        // there is nothing: an even split); a same-row splitter
        // between the columns resizes them (recorded
        // in the pane view model, so it survives a rebuild).
        var col = 0;
        foreach (var pane in visible)
        {
            if (pane == null) continue;
            if (col > 0)
            {
                // Splitters sit in Auto columns at odd indexes, so pane columns are the only Star
                // columns.
                _grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                var splitter = new GridSplitter { Width = 4, ResizeDirection = GridResizeDirection.Columns };
                splitter.DragCompleted += (_, _) => CaptureShares();
                Avalonia.Controls.Grid.SetColumn(splitter, col);
                _grid.Children.Add(splitter);
                col++;
            }
            // A share of zero or less falls back to 1, so three unset panes split evenly 1:1:1.
            var share = pane.WidthShare > 0 ? pane.WidthShare : 1;
            // A minimum width of a readable line, so nothing can squash a
            // column into vertical text.
            _grid.ColumnDefinitions.Add(new ColumnDefinition(share, GridUnitType.Star) { MinWidth = 220 });
            var view = new EditorPaneView { DataContext = pane };
            Avalonia.Controls.Grid.SetColumn(view, col);
            _grid.Children.Add(view);
            col++;
        }
    }

    /// Copies the current column widths into the panes.
    private void CaptureShares()
    {
        // In distraction-free mode only one column exists, so its width must not overwrite the
        // hidden panes' shares.
        if (_viewModel == null || App.DistractionFree) return;
        var stars = _grid.ColumnDefinitions.Where(c => c.Width.IsStar).ToList();
        var panes = _viewModel.Panes.ToList();
        // Star columns are matched to panes by position. Any count mismatch skips the capture.
        if (stars.Count != panes.Count) return;
        // GridSplitter leaves pixel-sized stars; shares are kept on the scale of 1, where new panes start.
        var average = stars.Sum(c => c.Width.Value) / stars.Count;
        for (var i = 0; i < panes.Count; i++)
            panes[i].WidthShare = stars[i].Width.Value / average;
        _viewModel.NotePaneLayoutChanged();
    }
}

/// <summary>
/// The rectangle's second caret, drawn in the caret layer over the text so
/// opacity works and the real caret stays its normal height.
/// The second caret is a visual: the selection, where the rectangle
/// lives, is all the document ever knows about the column.
/// </summary>
public sealed class RectangleCaretRenderer : IBackgroundRenderer
{
    public TextArea? TextArea { get; set; }
    public IBrush? Brush { get; set; }

    public KnownLayer Layer => KnownLayer.Caret; // with the real caret, above the text

    public void Draw(TextView textView, DrawingContext context)
    {
        if (Brush == null || !textView.VisualLinesValid) return;
        if (TextArea?.Selection is not RectangleSelection r) return;
        var top = Math.Min(r.StartPosition.Line, r.EndPosition.Line);
        var bottom = Math.Max(r.StartPosition.Line, r.EndPosition.Line);
        // A band of a single line needs no ghost, because the real caret already covers it.
        if (bottom <= top) return;
        // The column x comes from the selection's end position, shifted by the horizontal scroll.
        var x = textView.GetVisualPosition(r.EndPosition, VisualYPosition.LineTop).X - textView.ScrollOffset.X;
        var pen = new Pen(Brush, 1.6);
        // The real caret already marks its own line: the ghost skips
        // exactly that one line of the band, wherever the caret is.
        var caretLine = TextArea.Caret.Line;
        foreach (var visual in textView.VisualLines)
        {
            var n = visual.FirstDocumentLine.LineNumber;
            if (n < top || n > bottom || n == caretLine) continue;
            // Visual tops are document coordinates, so the scroll offset is subtracted to get
            // layer coordinates.
            var y = visual.VisualTop - textView.VerticalOffset;
            context.DrawLine(pen, new Point(x, y + 1), new Point(x, y + visual.Height - 1)); // the real caret's inset
        }
    }
}

/// <summary>
/// The word-highlighting mode: every segment in Segments gets the
/// occurrence highlight, a faint rounded fill drawn in the selection
/// layer.
/// </summary>
public sealed class OccurrenceHighlightRenderer : IBackgroundRenderer
{
    public List<TextSegment> Segments { get; } = new();
    /// <summary>
    /// An alpha of 0x2E keeps the fill faint, so the text under it stays readable.
    /// </summary>
    private static readonly IBrush Fill = new SolidColorBrush(Color.FromArgb(0x2E, 0x88, 0x88, 0x88), 1);

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        foreach (var segment in Segments)
        {
            var builder = new BackgroundGeometryBuilder { CornerRadius = 2 };
            builder.AddSegment(textView, segment);
            var geometry = builder.CreateGeometry();
            if (geometry != null)
                drawingContext.DrawGeometry(Fill, null, geometry);
        }
    }
}
