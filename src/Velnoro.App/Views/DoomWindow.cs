using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace Velnoro.App.Views;

/// <summary>
/// Base for Doom-themed secondary windows. Its content sits inside a LayoutTransformControl so the
/// user's zoom setting scales the whole window — chrome, tab bar, text, images and all.
/// </summary>
public abstract class DoomWindow : Window
{
    readonly LayoutTransformControl _scaleShell = new();
    readonly WindowChrome _chrome = new();

    protected DoomWindow()
    {
        ExtendClientAreaToDecorationsHint  = true;
        ExtendClientAreaChromeHints        = ExtendClientAreaChromeHints.NoChrome;
        // A value of -1 lets the platform choose the draggable title height while the client area
        // extends into the decorations.
        ExtendClientAreaTitleBarHeightHint = -1;

        SyncTheme();
        App.Settings.Changed += OnSettingsChanged;
        // Unsubscribes on close, since the static settings event would otherwise keep every closed
        // window alive and keep updating it.
        Closed += (_, _) => App.Settings.Changed -= OnSettingsChanged;
    }

    /// <summary>Installs <paramref name="inner"/> under the Doom chrome, on every platform.</summary>
    protected void SetChromeContent(Control inner)
    {
        _chrome.TitleText = Title ?? "";

        var panel = new DockPanel();
        DockPanel.SetDock(_chrome, Dock.Top);
        panel.Children.Add(_chrome);
        panel.Children.Add(inner);

        _scaleShell.Child = panel;

        if (OperatingSystem.IsLinux())
        {
            // A frameless window cannot be dragged at its edges. So the shell goes inside an
            // overlay Panel, which takes no layout part of its own: the shell still occupies
            // exactly the window's bounds, so the whole window zooms as one — and the edges get
            // resize handling.
            SystemDecorations = SystemDecorations.None;
            var host = new Panel();
            host.Children.Add(_scaleShell);
            EdgeResize.Install(this, host);
            Content = host;
        }
        else
        {
            Content = _scaleShell;
        }
        // The scale is applied after the content is installed, so the current zoom holds from the
        // first layout.
        ApplyScale();
    }

    void OnSettingsChanged()
    {
        SyncTheme();
        ApplyScale();
    }

    void SyncTheme()
    {
        if (Application.Current is not { } app) return;
        RequestedThemeVariant = app.RequestedThemeVariant;
        // Only a resolved IBrush replaces the background; otherwise the previous one stays.
        if (app.TryGetResource("DoomBgBrush", app.ActualThemeVariant, out var bg) && bg is IBrush brush)
            Background = brush;
    }

    void ApplyScale()
    {
        // Zoom is clamped to 60–200%, so 150 becomes a factor of 1.5. A factor within 0.001 of 1
        // drops the transform entirely rather than scaling by 1.
        double zoom = Math.Clamp(App.Settings.Current.ZoomPercent, 60, 200) / 100.0;
        _scaleShell.LayoutTransform = Math.Abs(zoom - 1.0) < 0.001 ? null : new ScaleTransform(zoom, zoom);
    }
}
