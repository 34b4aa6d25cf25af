using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>The tab strip: clicks, the tab menu, Ctrl+click multi-selection, and document drag and drop.</summary>
public partial class EditorPaneView
{
    // Ctrl+clicked tabs: the set the tab menu acts on.
    private readonly List<DocumentViewModel> _picked = new();
    // The tab pressed with the left button, until the pointer is released or a drag starts.
    private DocumentViewModel? _pressed;
    private Point _pressedAt;

    private MainWindowViewModel? Main => TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel;

    /// <summary>No tab strip and no drop zone: the pane stands alone (DiffWindow).</summary>
    public void MakeStandalone()
    {
        _standalone = true;
        TabStrip.IsVisible = false;
        DropZone.IsVisible = false;
    }

    private void WireTabs()
    {
        // The close button handles its own press, so only presses on the tab itself arrive here.
        Tabs.AddHandler(PointerPressedEvent, OnTabPressed);
        Tabs.AddHandler(PointerMovedEvent, OnTabMoved);
        Tabs.AddHandler(PointerReleasedEvent, (_, _) => _pressed = null);
        TabStrip.AddHandler(DragDrop.DragOverEvent, OnDocumentDragOver);
        TabStrip.AddHandler(DragDrop.DropEvent, OnStripDrop);
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDocumentDragOver);
        DropZone.AddHandler(DragDrop.DropEvent, OnDropZoneDrop);
        // The text area may claim drag events for its own text drops, so handled ones are seen too.
        Editor.AddHandler(DragDrop.DragOverEvent, OnDocumentDragOver, RoutingStrategies.Bubble, handledEventsToo: true);
        Editor.AddHandler(DragDrop.DropEvent, OnEditorDrop, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private static Border? TabOf(object? source) =>
        (source as Visual)?.GetSelfAndVisualAncestors().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("tab"));

    private void OnTabPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_pane is null || TabOf(e.Source) is not { DataContext: DocumentViewModel doc } tab)
            return;
        var point = e.GetCurrentPoint(tab);
        if (point.Properties.IsRightButtonPressed)
        {
            if (Main is { } main)
                DocumentMenu.Build(main, _pane, doc, tab, _picked.Where(_pane.Documents.Contains).ToList()).ShowAt(tab);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed)
            return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // The tab already showing is the first member of a new multi-selection.
            if (_picked.Count == 0 && _pane.ActiveDocument is { } active && active != doc)
                _picked.Add(active);
            if (!_picked.Remove(doc))
                _picked.Add(doc);
        }
        else
        {
            _picked.Clear();
            _pressed = doc;
            _pressedAt = e.GetPosition(this);
            _pane.ShowDocumentCommand.Execute(doc);
        }
        ShowPicked();
        e.Handled = true;
    }

    private async void OnTabMoved(object? sender, PointerEventArgs e)
    {
        if (_pressed is not { } doc || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        var moved = e.GetPosition(this) - _pressedAt;
        // A few pixels of travel tell a drag from a click.
        if (Math.Abs(moved.X) + Math.Abs(moved.Y) < 6)
            return;
        _pressed = null;
        await DragBroker.Run(e, doc);
    }

    private void ShowPicked()
    {
        foreach (var tab in Tabs.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("tab")))
            tab.Classes.Set("picked", tab.DataContext is DocumentViewModel d && _picked.Contains(d));
    }

    private void OnDragChanged(bool active) => DropZone.IsVisible = active && !_standalone;

    private void OnDocumentDragOver(object? sender, DragEventArgs e)
    {
        // Only document drags are ours; files from outside go on to the window.
        if (DragBroker.DocId(e) is null)
            return;
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnStripDrop(object? sender, DragEventArgs e)
    {
        if (_pane is null || DragBroker.DocId(e) is not { } id || Main is not { } main)
            return;
        // Dropped on a tab: lands before it; on the bare strip: at the end.
        main.DropOnStrip(_pane, id, DragBroker.DocAt(e.Source));
        e.Handled = true;
    }

    private void OnEditorDrop(object? sender, DragEventArgs e)
    {
        if (_pane is null || DragBroker.DocId(e) is not { } id)
            return;
        _pane.DropDocument(id);
        e.Handled = true;
    }

    private void OnDropZoneDrop(object? sender, DragEventArgs e)
    {
        if (_pane is null || DragBroker.DocId(e) is not { } id)
            return;
        _pane.DropInNewPane(id);
        e.Handled = true;
    }
}
