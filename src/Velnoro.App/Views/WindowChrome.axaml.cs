using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace Velnoro.App.Views;

/// <summary>
/// Minimal custom title bar that wraps any window content: a draggable strip
/// with a title and minimize / maximize / close buttons.
/// </summary>
public partial class WindowChrome : UserControl
{
    public WindowChrome()
    {
        InitializeComponent();

        // Drag the window by the empty strip.
        DragStrip.PointerPressed += (_, e) =>
        {
            // Only the left button starts a move; BeginMoveDrag takes the press event.
            if (Host is { } window && e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
                window.BeginMoveDrag(e);
        };
        DragStrip.DoubleTapped += (_, _) => ToggleMaximize();

        AttachedToVisualTree += (_, _) =>
        {
            // Tiling window managers (i3/Hyprland/Sway) discard minimize
            // requests, leaving a dead button.
            if (Services.Platform.IsTilingWindowManager())
                MinimizeButton.IsVisible = false;

            if (Host is not { } host) return;
            // Sync the glyph first, so a window already maximized before attach shows the restore
            // icon.
            UpdateMaximizeGlyph();
            // Subscribed here because Host is null until the control sits in a window's visual
            // tree.
            host.PropertyChanged += OnHostPropertyChanged;
        };
        DetachedFromVisualTree += (_, e) =>
        {
            // Pairs with the attach handler; without it each re-attach would add another handler.
            // The root the control leaves is taken from the event: Host is already null here.
            if (e.Root is Window host) host.PropertyChanged -= OnHostPropertyChanged;
        };
    }

    /// <summary>Title shown in the strip.</summary>
    public string TitleText
    {
        get => TitleTextBlock.Text ?? "";
        set => TitleTextBlock.Text = value;
    }

    /// <summary>
    /// Null when not attached or when the top level is not a Window; every caller checks this.
    /// </summary>
    private Window? Host => TopLevel.GetTopLevel(this) as Window;

    private void OnMinimize(object? sender, RoutedEventArgs e)
    {
        if (Host is { } window) window.WindowState = WindowState.Minimized;
    }

    private void OnMaximize(object? sender, RoutedEventArgs e) => ToggleMaximize();

    private void OnClose(object? sender, RoutedEventArgs e) => Host?.Close();

    private void ToggleMaximize()
    {
        if (Host is not { } window) return;
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnHostPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.WindowStateProperty)
            UpdateMaximizeGlyph();
    }

    /// <summary>Maximize shows a restore glyph while the window is maximized.</summary>
    private void UpdateMaximizeGlyph()
    {
        // A null Host compares as not maximized, giving the maximize glyph.
        bool maximized = Host?.WindowState == WindowState.Maximized;
        MaximizeGlyph.Data = Avalonia.Media.Geometry.Parse(maximized
            ? "M 2,0 H 10 V 8 H 8 V 10 H 0 V 2 H 2 Z M 2,2 V 8 H 8 V 2 Z"
            : "M 0,0 H 10 V 10 H 0 Z");
        ToolTip.SetTip(MaximizeButton, maximized ? "Restore" : "Maximize");
    }
}
