using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>
/// The main window: title bar with the menu, toolbar, file rail, panes, tool area, status bar and
/// the layer in-app dialogs are drawn on. Chromeless like <see cref="DoomWindow"/>, and zoomed the
/// same way.
/// </summary>
public partial class MainWindow : Window
{
    private MainWindowViewModel? _vm;
    private DocumentViewModel? _watched;
    private WindowState _stateBeforeDistractionFree = WindowState.Normal;

    public MainWindow()
    {
        InitializeComponent();
        Icon = AppSettingsService.MarkIcon(App.Settings.Current.Theme);

        if (OperatingSystem.IsLinux())
        {
            // As DoomWindow: a frameless window gets its resize strips at the edges.
            SystemDecorations = SystemDecorations.None;
            EdgeResize.Install(this, Root);
        }
        // Tiling window managers discard minimize requests, which would leave a dead button.
        MinimizeButton.IsVisible = !Services.Platform.IsTilingWindowManager();

        DragStrip.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        DragStrip.DoubleTapped += (_, _) => ToggleMaximize();

        // The focus navigation handler takes Tab (Ctrl held or not) and the editor's search panel
        // takes Escape before bubbling handlers see them, so these two listen on the tunnel.
        AddHandler(KeyDownEvent, OnWindowPreviewKeyDown, RoutingStrategies.Tunnel);

        InstallRail();
        InstallFileDrop();
        ApplyScale();
        ApplyUiFont();

        if (Environment.GetEnvironmentVariable("VELNORO_CHROME_PROBE") == "1")
            ChromeProbe.Install(this);
        Opened += (_, _) =>
        {
            ShowMenuGestures();
            StartProbes();
        };
        Activated += (_, _) => _vm?.CheckDiskPresence();
        DataContextChanged += (_, _) => Attach(DataContext as MainWindowViewModel);
    }

    /// <summary>Wires the window to its view model (App sets the DataContext once).</summary>
    private void Attach(MainWindowViewModel? vm)
    {
        _vm = vm;
        if (vm is null) return;
        vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.DistractionFree):
                    ApplyDistractionFree(vm.DistractionFree);
                    break;
                case nameof(MainWindowViewModel.ActiveDocument):
                    WatchActiveDocument(vm.ActiveDocument);
                    // A refilled rail dropped its selection, and the binding still holds the
                    // unchanged value, so it would not select the row again.
                    FileList.SelectedItem ??= vm.ActiveDocument;
                    break;
                case nameof(MainWindowViewModel.ToolAreaAtBottom):
                    PlaceToolArea();
                    break;
            }
        };
        vm.FileRailFocusRequested += FocusRail;
        vm.FindPanelFocusRequested += () => Dispatcher.UIThread.Post(() =>
        {
            FindBox.Focus();
            FindBox.SelectAll();
        }, DispatcherPriority.Loaded);
        vm.BookmarksPanelFocusRequested += () => Dispatcher.UIThread.Post(
            () => BookmarkList.Focus(), DispatcherPriority.Loaded);

        foreach (var palette in AppSettingsService.Palettes)
            ThemeMenu.Items.Add(new MenuItem
            {
                Header = palette.Name,
                ToggleType = MenuItemToggleType.Radio,
                Command = vm.SetThemeCommand,
                CommandParameter = palette.Key,
            });

        App.Settings.Changed += OnSettingsChanged;
        OnSettingsChanged();
        PlaceToolArea();
        WatchActiveDocument(vm.ActiveDocument);
    }

    private void OnSettingsChanged()
    {
        ApplyScale();
        ApplyUiFont();
        RebindKeys();
        RebuildToolbar();
        foreach (var item in ThemeMenu.Items.OfType<MenuItem>())
            item.IsChecked = (string?)item.CommandParameter == App.Settings.Current.Theme;
    }

    // ------------------------------------------------------------------ chrome --

    private void OnMinimize(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximize(object? sender, RoutedEventArgs e) => ToggleMaximize();

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void ToggleMaximize() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>The zoom setting scales everything inside the window, as DoomWindow does.</summary>
    private void ApplyScale()
    {
        double zoom = Math.Clamp(App.Settings.Current.ZoomPercent, 60, 200) / 100.0;
        ScaleShell.LayoutTransform = Math.Abs(zoom - 1.0) < 0.001 ? null : new ScaleTransform(zoom, zoom);
    }

    /// <summary>An empty interface font keeps the theme's own.</summary>
    private void ApplyUiFont()
    {
        var stack = App.Settings.Current.UiFontFamily;
        if (string.IsNullOrWhiteSpace(stack))
            ClearValue(FontFamilyProperty);
        else
            FontFamily = FontResolver.Resolve(stack);
    }

    /// <summary>Distraction-free: full screen (chrome hides through ChromeVisible); leaving
    /// restores the window state it had.</summary>
    private void ApplyDistractionFree(bool on)
    {
        App.SetDistractionFree(on);
        if (on)
        {
            _stateBeforeDistractionFree = WindowState;
            WindowState = WindowState.FullScreen;
        }
        else
        {
            WindowState = _stateBeforeDistractionFree;
        }
        // PaneHost rebuilt its editors, so the one in front takes the focus again.
        Dispatcher.UIThread.Post(() => _vm?.FocusEditor(), DispatcherPriority.Loaded);
    }

    /// <summary>The wrap guard depends on the active document's text.</summary>
    private void WatchActiveDocument(DocumentViewModel? doc)
    {
        if (ReferenceEquals(doc, _watched)) return;
        if (_watched is not null) _watched.ContentChanged -= OnActiveContentChanged;
        _watched = doc;
        if (doc is not null) doc.ContentChanged += OnActiveContentChanged;
    }

    private void OnActiveContentChanged(DocumentViewModel doc) => _vm?.NotifyWrapGuard();

    // ---------------------------------------------------------------- toolbar --

    private void RebuildToolbar()
    {
        var settings = App.Settings.Current;
        var items = settings.ToolbarItems?.Select(i => (i.Id, i.Pinned)) ?? ToolbarCatalog.Defaults;
        Toolbar.Rebuild(_vm!, items, settings);
    }

    private void OnHideToolbar(object? sender, RoutedEventArgs e) => _vm?.HideToolbarCommand.Execute(null);

    private void OnCustomizeToolbar(object? sender, RoutedEventArgs e) =>
        _ = SettingsDialog.ShowAsync(App.Settings, "toolbar");

    // --------------------------------------------------------------- tool area --

    private void PlaceToolArea()
    {
        bool bottom = _vm!.ToolAreaAtBottom;
        DockPanel.SetDock(ToolArea, bottom ? Dock.Bottom : Dock.Right);
        ToolArea.Width = bottom ? double.NaN : 340;
        ToolArea.Height = bottom ? 240 : double.NaN;
        ToolArea.BorderThickness = bottom ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
    }

    // ------------------------------------------------------------------- keys --

    /// <summary>Each Keymap definition bound to the view model's command of the same name, with
    /// the user's gesture. Rebuilt whenever the settings change; none while a dialog is up, so
    /// its keys (a shortcut being recorded, say) reach the dialog instead of a command behind it.</summary>
    private void RebindKeys()
    {
        KeyBindings.Clear();
        if (ModalLayer.IsVisible) return;
        foreach (var def in Keymap.Definitions)
        {
            var gesture = Keymap.EffectiveGesture(App.Settings.Current, def.Id);
            if (string.IsNullOrWhiteSpace(gesture) || CommandFor(def.Id) is not { } command)
                continue;
            KeyBindings.Add(new KeyBinding { Gesture = KeyGesture.Parse(gesture), Command = command });
        }
    }

    /// <summary>Keymap ids are command names with a lowercase first letter.</summary>
    private System.Windows.Input.ICommand? CommandFor(string id) =>
        _vm?.GetType().GetProperty(char.ToUpperInvariant(id[0]) + id[1..] + "Command")?.GetValue(_vm)
            as System.Windows.Input.ICommand;

    /// <summary>Menus show the default gestures of the commands they run.</summary>
    private void ShowMenuGestures()
    {
        var defaults = new AppSettings();
        foreach (var item in MainMenu.GetLogicalDescendants().OfType<MenuItem>())
        {
            if (item.Command is null) continue;
            var def = Keymap.Definitions.FirstOrDefault(d => ReferenceEquals(CommandFor(d.Id), item.Command));
            if (def is not null && Keymap.EffectiveGesture(defaults, def.Id) is { Length: > 0 } text)
                item.InputGesture = KeyGesture.Parse(text);
        }
    }

    /// <summary>Escape cancels the topmost dialog (after the dialog had its own say).</summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || TopDialog is not { } dialog) return;
        dialog.Cancel();
        e.Handled = true;
    }

    /// <summary>Ctrl+Tab / Ctrl+Shift+Tab walk the active pane's tabs by recency; Escape leaves
    /// distraction-free.</summary>
    private void OnWindowPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        if (e.Key == Key.Tab && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                _vm.PreviousDocumentCommand.Execute(null);
            else
                _vm.NextDocumentCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _vm.DistractionFree && TopDialog is null)
        {
            _vm.ExitDistractionFreeCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>Letting go of Ctrl ends the tab-cycle run.</summary>
    private void OnWindowKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.LeftCtrl or Key.RightCtrl)
            _vm?.EndTabCycle();
    }

    // ------------------------------------------------------------------ modal --

    /// <summary>Draws <paramref name="dialog"/> inside the window over the dimmed layer.</summary>
    public void ShowModal(Control dialog)
    {
        var frame = new Border
        {
            Child = dialog,
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // Bound as resource observables so a theme switch re-skins an open dialog too.
        frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("DoomPanelBrush"));
        frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("DoomBorderBrush"));
        ModalLayer.Children.Add(frame);
        ModalLayer.IsVisible = true;
        KeyBindings.Clear();
    }

    /// <summary>Removes the topmost dialog; the layer hides with the last one.</summary>
    public void CloseModal()
    {
        ModalLayer.Children.RemoveAt(ModalLayer.Children.Count - 1);
        // The dim border is always the first child.
        ModalLayer.IsVisible = ModalLayer.Children.Count > 1;
        if (ModalLayer.IsVisible) return;
        RebindKeys();
        _vm?.FocusEditor();
    }

    private IInAppDialog? TopDialog =>
        ModalLayer.Children.Count > 1 && ModalLayer.Children[^1] is Border { Child: IInAppDialog dialog }
            ? dialog : null;

    private void OnModalDimPressed(object? sender, PointerPressedEventArgs e)
    {
        TopDialog?.Cancel();
        e.Handled = true;
    }
}
