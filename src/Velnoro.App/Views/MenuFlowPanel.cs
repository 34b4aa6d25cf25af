using Avalonia.Controls;
using Avalonia.Input;
using Avalonia;

namespace Velnoro.App.Views;

/// <summary>
/// Lays out menu items in rows. A MenuItem marked SameRow="True" joins the row
/// of the item before it, so a pair lays out as
/// [fixed-width column 1][column-2 filled to the panel edge].
/// Everything unmarked stays one full-width MenuItem per row.
/// </summary>
public sealed class MenuFlowPanel : Panel, INavigableContainer
{
    public static readonly AttachedProperty<bool> SameRowProperty =
        AvaloniaProperty.RegisterAttached<MenuFlowPanel, Control, bool>("SameRow");

    // Arrow keys move in draw order: Next/Down and Previous/Up walk the rows
    // item by item; Right and Left move within the current row.
    IInputElement? INavigableContainer.GetControl(NavigationDirection direction, IInputElement? from, bool wrap)
    {
        // Rows are filtered to focusable, visible, hit-testable items and rows left empty are
        // dropped, so navigation only ever lands on reachable items.
        var rows = BuildRows()
            .Select(r => r.Where(c => c.Focusable && c.IsEffectivelyVisible && c.IsHitTestVisible).ToList())
            .Where(r => r.Count > 0).ToList();
        var flat = rows.SelectMany(r => r).ToList();
        if (flat.Count == 0) return null;

        var cur = from as Control;
        int i = cur is null ? -1 : flat.IndexOf(cur);
        // Null when the focus source is not one of the navigable items; Right and Left then return
        // null instead of guessing a row.
        var row = i < 0 ? null : rows.First(r => r.Contains(flat[i]));

        return direction switch
        {
            NavigationDirection.Next or NavigationDirection.Down => i < 0 ? flat[0] : (i + 1 < flat.Count ? flat[i + 1] : (wrap ? flat[0] : null)),
            NavigationDirection.Previous or NavigationDirection.Up => i < 0 ? flat[^1] : (i > 0 ? flat[i - 1] : (wrap ? flat[^1] : null)),
            NavigationDirection.First => flat[0],
            NavigationDirection.Last => flat[^1],
            NavigationDirection.Right => row is null ? null
                : row.SkipWhile(x => x != flat[i]).Skip(1).FirstOrDefault(),
            NavigationDirection.Left => row is null ? null
                : row.TakeWhile(x => x != flat[i]).LastOrDefault(),
            _ => null,
        };
    }

    public static bool GetSameRow(Control c) => c.GetValue(SameRowProperty);
    public static void SetSameRow(Control c, bool value) => c.SetValue(SameRowProperty, value);

    /// <summary>
    /// Col1 (widest first item across all paired rows) is shared by every
    /// paired row — keeps the two columns lining up down the panel.
    /// </summary>
    private double _col1Width;

    private List<List<Control>> BuildRows()
    {
        var rows = new List<List<Control>>();
        foreach (var child in Children)
        {
            if (child is not Control c) continue;
            // A marked first child has no earlier row to join, so it starts its own row.
            if (GetSameRow(c) && rows.Count > 0)
            {
                rows[^1].Add(c);
            }
            else
            {
                rows.Add(new List<Control> { c });
            }
        }
        return rows;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are measured unconstrained so their natural widths decide the shared column.
        foreach (var child in Children) child.Measure(Size.Infinity);
        var rows = BuildRows();
        // Only paired rows set the column width; with none it is 0. Example: pairs whose first
        // items are 120 and 90 wide give 120 for every paired row.
        _col1Width = rows.Where(r => r.Count > 1).Select(r => r[0].DesiredSize.Width).DefaultIfEmpty(0).Max();

        double width = 0, height = 0;
        foreach (var row in rows)
        {
            // A paired row counts the shared column plus every later item.
            double rowWidth = row.Count > 1
                ? _col1Width + row.Skip(1).Sum(c => c.DesiredSize.Width)
                : row[0].DesiredSize.Width;
            width = Math.Max(width, rowWidth);
            height += row.Max(c => c.DesiredSize.Height);
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        foreach (var row in BuildRows())
        {
            double rowHeight = row.Max(c => c.DesiredSize.Height);
            // A lone item takes the full panel width, whatever its desired width.
            if (row.Count == 1)
            {
                row[0].Arrange(new Rect(0, y, finalSize.Width, rowHeight));
            }
            else
            {
                row[0].Arrange(new Rect(0, y, _col1Width, rowHeight));
                // Items past the second take their desired widths, as measured, and the last fills
                // to the panel edge, clamped at 0 when the panel is narrower than the row.
                double x = _col1Width;
                for (int k = 1; k < row.Count; k++)
                {
                    double w = k < row.Count - 1 ? row[k].DesiredSize.Width : Math.Max(0, finalSize.Width - x);
                    row[k].Arrange(new Rect(x, y, w, rowHeight));
                    x += w;
                }
            }
            y += rowHeight;
        }
        return finalSize;
    }
}
