using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>
/// The settings dialog's Toolbar page: the catalog of buttons, the bar's own items in order
/// (reordered by dragging one onto another), and a preview of the strip. Every change is saved
/// to <see cref="AppSettings.ToolbarItems"/> at once; the main window rebuilds its toolbar on
/// <see cref="AppSettingsService.Changed"/>.
/// </summary>
public partial class ToolbarBuilder : UserControl
{
    // The drag payload: the dragged row's index on the bar, as text.
    private const string Format = "velnoro/toolbar-item";

    private AppSettingsService? _settings;
    // Only the preview reads it, and a non-interactive preview binds no command.
    private MainWindowViewModel? _vm;
    // The bar being edited, in order; each change is saved as a fresh copy.
    private List<ToolbarItemSetting> _items = new();
    // The row a left press landed on, until the pointer moves far enough to drag it.
    private int _pressedIndex = -1;
    private Point _pressedAt;

    public ToolbarBuilder()
    {
        InitializeComponent();
        // Tunnel: the list item handles the press itself (selection) before a bubbling handler
        // would see it.
        BarList.AddHandler(PointerPressedEvent, BarPressed, RoutingStrategies.Tunnel);
        BarList.AddHandler(PointerMovedEvent, BarMoved, RoutingStrategies.Tunnel);
        BarList.AddHandler(PointerReleasedEvent, (_, _) => _pressedIndex = -1, RoutingStrategies.Tunnel);
        BarList.AddHandler(DragDrop.DragOverEvent, BarDragOver);
        BarList.AddHandler(DragDrop.DropEvent, BarDrop);
    }

    /// <summary>Loads the bar from settings (the defaults when none is saved) and fills the
    /// lists and the preview. Called once per dialog.</summary>
    public void Initialize(AppSettingsService settings, MainWindowViewModel? vm)
    {
        _settings = settings;
        _vm = vm;
        _items = (settings.Current.ToolbarItems
                  ?? ToolbarCatalog.Defaults.Select(d => new ToolbarItemSetting { Id = d.Id, Pinned = d.Pinned }))
            .Select(i => new ToolbarItemSetting { Id = i.Id, Pinned = i.Pinned }).ToList();
        AllList.Items.Clear();
        foreach (var cmd in ToolbarCatalog.All)
            AllList.Items.Add(Row(cmd.Label, cmd.Menu, cmd.Id));
        RebuildBar(-1);
    }

    /// <summary>Appends the catalog entry selected in <see cref="AllList"/> to the end of the bar.</summary>
    public void AddSelected()
    {
        if (AllList.SelectedItem is not ListBoxItem { Tag: string id }) return;
        _items.Add(new ToolbarItemSetting { Id = id });
        Commit(_items.Count - 1);
    }

    /// <summary>Pins the bar item at <paramref name="index"/> to the left edge, or unpins it.</summary>
    public void TogglePin(int index)
    {
        _items[index].Pinned = !_items[index].Pinned;
        Commit(index);
    }

    private void LockClicked(object? sender, RoutedEventArgs e)
    {
        EditArea.IsEnabled = !EditArea.IsEnabled;
        LockButton.Content = EditArea.IsEnabled ? "Lock" : "Unlock to edit";
    }

    private void AddClicked(object? sender, RoutedEventArgs e) => AddSelected();

    private void AddSeparatorClicked(object? sender, RoutedEventArgs e)
    {
        _items.Add(new ToolbarItemSetting { Id = ToolbarCatalog.SeparatorId });
        Commit(_items.Count - 1);
    }

    private void PinClicked(object? sender, RoutedEventArgs e)
    {
        if (BarList.SelectedIndex >= 0) TogglePin(BarList.SelectedIndex);
    }

    private void RemoveClicked(object? sender, RoutedEventArgs e)
    {
        var index = BarList.SelectedIndex;
        if (index < 0) return;
        _items.RemoveAt(index);
        // The next row takes the selection, so several can be removed in a row.
        Commit(System.Math.Min(index, _items.Count - 1));
    }

    // Saves the bar, then shows it again with the row at `select` selected.
    private void Commit(int select)
    {
        var saved = _items.Select(i => new ToolbarItemSetting { Id = i.Id, Pinned = i.Pinned }).ToList();
        _settings?.Update(s => s.ToolbarItems = saved);
        RebuildBar(select);
    }

    private void RebuildBar(int select)
    {
        BarList.Items.Clear();
        foreach (var item in _items)
            BarList.Items.Add(item.Id == ToolbarCatalog.SeparatorId
                ? Row("— separator —", item.Pinned ? "pinned" : "", null)
                : Row(ToolbarCatalog.Find(item.Id)?.Label ?? item.Id, item.Pinned ? "pinned" : "", null));
        BarList.SelectedIndex = select;
        if (_settings is not null)
            Preview.Rebuild(_vm!, _items.Select(i => (i.Id, i.Pinned)), _settings.Current, interactive: false);
    }

    // A list row: the label, and a dimmed note docked right.
    private static ListBoxItem Row(string label, string note, string? tag)
    {
        var noteText = new TextBlock { Text = note, Opacity = 0.7 };
        DockPanel.SetDock(noteText, Dock.Right);
        var panel = new DockPanel();
        panel.Children.Add(noteText);
        panel.Children.Add(new TextBlock { Text = label });
        return new ListBoxItem { Content = panel, Tag = tag, Padding = new Thickness(10, 4) };
    }

    // The bar row under a point in BarList's coordinates, or -1.
    private int IndexAt(Point p)
        => (BarList.InputHitTest(p) as Visual)?.FindAncestorOfType<ListBoxItem>(true) is { } row
            ? BarList.IndexFromContainer(row) : -1;

    private void BarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(BarList).Properties.IsLeftButtonPressed) return;
        _pressedAt = e.GetPosition(BarList);
        _pressedIndex = IndexAt(_pressedAt);
    }

    private async void BarMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedIndex < 0 || !e.GetCurrentPoint(BarList).Properties.IsLeftButtonPressed) return;
        // A few pixels of slack, so a plain click that wobbles still just selects.
        var offset = e.GetPosition(BarList) - _pressedAt;
        if (System.Math.Abs(offset.X) + System.Math.Abs(offset.Y) < 4) return;
        var data = new DataObject();
        data.Set(Format, _pressedIndex.ToString());
        _pressedIndex = -1;
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
    }

    private void BarDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(Format) ? DragDropEffects.Move : DragDropEffects.None;
        // Handled, so the window's own drop handling further up does not override the effect.
        e.Handled = true;
    }

    private void BarDrop(object? sender, DragEventArgs e)
    {
        if (e.Data.Get(Format) is not string s || !int.TryParse(s, out var from)) return;
        e.Handled = true;
        // The dragged item takes the target's place; below the last row means the end.
        var to = IndexAt(e.GetPosition(BarList));
        if (to < 0) to = _items.Count - 1;
        if (to == from) return;
        var item = _items[from];
        _items.RemoveAt(from);
        _items.Insert(to, item);
        Commit(to);
    }
}
