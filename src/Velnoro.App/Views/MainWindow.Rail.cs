using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>The file rail (drag out, drop to reorder, keyboard preview, its menu), the recent
/// files menu, the tool area lists and files dropped from outside.</summary>
public partial class MainWindow
{
    private DocumentViewModel? _railPressedDoc;
    private Point _railPressedAt;

    private void InstallRail()
    {
        // ListBoxItem marks presses handled, so the rail listens to handled events too.
        FileList.AddHandler(PointerPressedEvent, OnRailPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        FileList.AddHandler(PointerMovedEvent, OnRailMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        FileList.AddHandler(PointerReleasedEvent, (_, _) => _railPressedDoc = null,
            RoutingStrategies.Bubble, handledEventsToo: true);

        FileList.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (DragBroker.DocId(e) is null) return;
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
        });
        // A drop on a row places the dragged document before it; below the rows, at the end.
        FileList.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (DragBroker.DocId(e) is not { } id) return;
            _vm?.MoveDocumentBefore(id, DragBroker.DocAt(e.Source)?.Id);
            e.Handled = true;
        });

        // Arrow keys preview: the document shows, the focus stays on the rail.
        FileList.AddHandler(KeyDownEvent, OnRailKeyDown, RoutingStrategies.Tunnel);
        FileList.AddHandler(KeyDownEvent, (_, _) =>
        {
            if (_vm is not null) _vm.RailPreviewNavigation = false;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void OnRailPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(FileList);
        _railPressedDoc = point.Properties.IsLeftButtonPressed ? DragBroker.DocAt(e.Source) : null;
        _railPressedAt = point.Position;
    }

    private async void OnRailMoved(object? sender, PointerEventArgs e)
    {
        if (_railPressedDoc is not { } doc || !e.GetCurrentPoint(FileList).Properties.IsLeftButtonPressed)
            return;
        var moved = e.GetPosition(FileList) - _railPressedAt;
        // A few pixels of slack keep a plain click from turning into a drag.
        if (Math.Abs(moved.X) + Math.Abs(moved.Y) < 6) return;
        _railPressedDoc = null;
        await DragBroker.Run(e, doc);
    }

    private void OnRailKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        if (e.Key == Key.Enter)
        {
            // Enter takes the selected document to the editor.
            _vm.SelectDocumentCommand.Execute(FileList.SelectedItem);
            e.Handled = true;
            return;
        }
        _vm.RailPreviewNavigation = e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End;
    }

    private void FocusRail()
    {
        var item = FileList.SelectedItem is { } selected
            ? FileList.ContainerFromItem(selected)
            : FileList.ContainerFromIndex(0);
        (item ?? FileList).Focus(NavigationMethod.Tab);
    }

    /// <summary>The tab menu for a rail row; a multi-selection gets the batch menu.</summary>
    private void OnFileListContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_vm is null || DragBroker.DocAt(e.Source) is not { } doc) return;
        var anchor = FileList.ContainerFromItem(doc) ?? FileList;
        var selection = FileList.SelectedItems!.OfType<DocumentViewModel>().ToList();
        DocumentMenu.Build(_vm, _vm.FindOwner(doc), doc, anchor, selection).ShowAt(anchor);
        e.Handled = true;
    }

    /// <summary>Recent files are read when the File menu opens (the list raises no change).</summary>
    private void OnFileMenuOpened(object? sender, RoutedEventArgs e)
    {
        if (e.Source != FileMenu || _vm is not { } vm) return;
        RecentMenu.Items.Clear();
        foreach (var path in vm.RecentFiles.ToList())
        {
            // A TextBlock header, so underscores in paths aren't taken as access keys.
            var item = new MenuItem { Header = new TextBlock { Text = path } };
            item.Click += (_, _) => vm.OpenRecent(path);
            RecentMenu.Items.Add(item);
        }
        if (vm.RecentFiles.Count == 0)
            RecentMenu.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
        RecentMenu.Items.Add(new Separator());
        var clear = new MenuItem { Header = "Clear Recent", IsEnabled = vm.RecentFiles.Count > 0 };
        clear.Click += (_, _) => vm.ClearRecent();
        RecentMenu.Items.Add(clear);
    }

    // ------------------------------------------------------------ tool area --

    private void OnFindBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _vm?.FindAllCommand.Execute(null);
        e.Handled = true;
    }

    private void OnHitTapped(object? sender, TappedEventArgs e)
    {
        if ((e.Source as StyledElement)?.DataContext is SearchHit hit)
            _vm?.OpenHitCommand.Execute(hit);
    }

    private void OnHitKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _vm?.OpenHitCommand.Execute(HitList.SelectedItem as SearchHit);
        e.Handled = true;
    }

    private void OnBookmarkTapped(object? sender, TappedEventArgs e)
    {
        // The row's remove button runs its own command.
        if ((e.Source as Visual)?.FindAncestorOfType<Button>(includeSelf: true) is not null) return;
        if ((e.Source as StyledElement)?.DataContext is MainWindowViewModel.BookmarkEntry entry)
            _vm?.JumpToBookmarkCommand.Execute(entry);
    }

    private void OnBookmarkKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _vm?.JumpToBookmarkCommand.Execute(BookmarkList.SelectedItem as MainWindowViewModel.BookmarkEntry);
        e.Handled = true;
    }

    // ---------------------------------------------------------- outside drops --

    /// <summary>Files dropped from outside the app open.</summary>
    private void InstallFileDrop()
    {
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (e.Data.Contains(DataFormats.Files))
                e.DragEffects = DragDropEffects.Copy;
        });
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            foreach (var file in e.Data.GetFiles() ?? [])
                if (file.TryGetLocalPath() is { } path)
                    _vm?.OpenPath(path);
        });
    }
}
