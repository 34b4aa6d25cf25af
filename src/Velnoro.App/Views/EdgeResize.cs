using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Velnoro.App.Views;

/// <summary>
/// Invisible hit strips on a chromeless window's edges so it can be
/// resized with a borderless window (the OS frame is gone, so it draws
/// none — and none of its resize affordance either). Each strip hands
/// the gesture to the windowing system, which resizes it the way a real
/// frame would. The strips only show while the window is in its normal
/// state.
/// </summary>
internal static class EdgeResize
{
    /// <summary>
    /// Edge is the thickness of a side strip; Corner is both the side length of a corner square and
    /// the inset of each side strip. With 5 and 14, a side strip on a 400-wide window spans 372
    /// units.
    /// </summary>
    const double Edge = 5, Corner = 14;

    public static void Install(Window window, Panel host)
    {
        void strip(WindowEdge edge, StandardCursorType cursor, Action<Border> place)
        {
            // A transparent background, not a null one, is what makes the empty border receive
            // pointer hits.
            var s = new Border { Background = Brushes.Transparent, Cursor = new Cursor(cursor) };
            place(s);
            s.PointerPressed += (_, e) =>
            {
                // A press on a strip that is still visible during a state change is ignored unless
                // the window is normal.
                if (window.WindowState != WindowState.Normal) return;
                if (!e.GetCurrentPoint(window).Properties.IsLeftButtonPressed) return;
                // The windowing system takes over the drag from here, so no move or release
                // handling is needed.
                window.BeginResizeDrag(edge, e);
                // Marking the press handled stops it from bubbling to the host's handlers.
                e.Handled = true;
            };
            // Each strip adds its own handler to the window, and nothing removes it. Calling
            // Install twice stacks a second set of strips.
            window.PropertyChanged += (_, e) =>
            {
                if (e.Property == Window.WindowStateProperty)
                    s.IsVisible = window.WindowState == WindowState.Normal;
            };
            // Strips are added after any existing children, so they sit above them in the host's
            // hit order.
            host.Children.Add(s);
        }

        // Edge strips stop short of the corners, which get their own
        // square strips.
        strip(WindowEdge.North, StandardCursorType.TopSide, s =>
        { s.Height = Edge; s.VerticalAlignment = VerticalAlignment.Top;
          s.Margin = new Thickness(Corner, 0, Corner, 0); });
        strip(WindowEdge.South, StandardCursorType.BottomSide, s =>
        { s.Height = Edge; s.VerticalAlignment = VerticalAlignment.Bottom;
          s.Margin = new Thickness(Corner, 0, Corner, 0); });
        strip(WindowEdge.West, StandardCursorType.LeftSide, s =>
        { s.Width = Edge; s.HorizontalAlignment = HorizontalAlignment.Left;
          s.Margin = new Thickness(0, Corner, 0, Corner); });
        strip(WindowEdge.East, StandardCursorType.RightSide, s =>
        { s.Width = Edge; s.HorizontalAlignment = HorizontalAlignment.Right;
          s.Margin = new Thickness(0, Corner, 0, Corner); });
        strip(WindowEdge.NorthWest, StandardCursorType.TopLeftCorner, s =>
        { s.Width = s.Height = Corner; s.HorizontalAlignment = HorizontalAlignment.Left;
          s.VerticalAlignment = VerticalAlignment.Top; });
        strip(WindowEdge.NorthEast, StandardCursorType.TopRightCorner, s =>
        { s.Width = s.Height = Corner; s.HorizontalAlignment = HorizontalAlignment.Right;
          s.VerticalAlignment = VerticalAlignment.Top; });
        strip(WindowEdge.SouthWest, StandardCursorType.BottomLeftCorner, s =>
        { s.Width = s.Height = Corner; s.HorizontalAlignment = HorizontalAlignment.Left;
          s.VerticalAlignment = VerticalAlignment.Bottom; });
        strip(WindowEdge.SouthEast, StandardCursorType.BottomRightCorner, s =>
        { s.Width = s.Height = Corner; s.HorizontalAlignment = HorizontalAlignment.Right;
          s.VerticalAlignment = VerticalAlignment.Bottom; });
    }
}
