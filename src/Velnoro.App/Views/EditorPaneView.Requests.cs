using Avalonia.Controls;
using Avalonia.Input;
using Velnoro.App.Services;
using Velnoro.Core.Editing;

namespace Velnoro.App.Views;

/// <summary>The pane's request events, served in this pane's editor, and the text's right-click menu.</summary>
public partial class EditorPaneView
{
    // Selections given up by Extend Selection, newest on top, for Shrink to give back.
    private readonly Stack<(int Start, int Length)> _selectionTrail = new();
    // The selection Extend/Shrink last set; any other selection starts a fresh trail.
    private (int Start, int Length)? _extendedTo;
    // Where the text was right-clicked, for Open Link; null for a menu opened from the keyboard.
    private int? _pointerOffset;
    // The link the open menu offers, found as it opened.
    private string? _menuLink;

    private void MoveCaret(int offset)
    {
        Editor.Select(Math.Clamp(offset, 0, Editor.Document.TextLength), 0);
        Reveal();
    }

    private void SelectRange(int offset, int length)
    {
        Editor.Select(offset, length);
        Reveal();
    }

    private void FocusEditor() => Editor.TextArea.Focus();

    private void OpenSearch(bool replace)
    {
        var panel = Editor.SearchPanel;
        panel.IsReplaceMode = replace;
        // A one-line selection seeds the query, as editors do.
        var selected = Editor.SelectedText;
        if (selected.Length > 0 && !selected.Contains('\n'))
            panel.SearchPattern = selected;
        panel.Open();
        // Posted: on the first open the panel's template, and so its box, is not applied yet.
        Avalonia.Threading.Dispatcher.UIThread.Post(panel.Reactivate, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Replaces each selected range by its transform, all as one undo step.</summary>
    private void TransformSelection(Func<string, string> transform)
    {
        if (Editor.IsReadOnly || Editor.SelectionLength == 0)
            return;
        var doc = Editor.Document;
        var segments = Editor.TextArea.Selection.Segments.ToList();
        string? last = null;
        using (doc.RunUpdate())
        {
            // From the bottom up, so the offsets above stay valid.
            for (var i = segments.Count - 1; i >= 0; i--)
            {
                var text = doc.GetText(segments[i]);
                var result = transform(text);
                if (i == 0)
                    last = result;
                if (result != text)
                    doc.Replace(segments[i].StartOffset, segments[i].Length, result);
            }
        }
        if (segments.Count == 1 && last is not null)
            Editor.Select(segments[0].StartOffset, last.Length);
    }

    /// <summary>
    /// Runs a line transform over the selected lines, else over the whole text, as one undo step.
    /// Only the part that differs is replaced, so bookmarks and the caret outside it stay put.
    /// </summary>
    private void TransformLines(Func<string, string> transform)
    {
        if (Editor.IsReadOnly)
            return;
        var doc = Editor.Document;
        int start = 0, end = doc.TextLength;
        var selectionOnly = Editor.SelectionLength > 0;
        if (selectionOnly)
        {
            var first = doc.GetLineByOffset(Editor.SelectionStart);
            var selectionEnd = Editor.SelectionStart + Editor.SelectionLength;
            var last = doc.GetLineByOffset(selectionEnd);
            // A selection ending at the very start of a line does not take that line in.
            if (last != first && selectionEnd == last.Offset)
                last = last.PreviousLine;
            start = first.Offset;
            end = last.EndOffset;
        }
        var old = doc.GetText(start, end - start);
        var result = transform(old);
        if (result == old)
            return;
        int head = 0, tail = 0;
        while (head < old.Length && head < result.Length && old[head] == result[head])
            head++;
        while (tail < old.Length - head && tail < result.Length - head && old[^(tail + 1)] == result[^(tail + 1)])
            tail++;
        using (doc.RunUpdate())
            doc.Replace(start + head, old.Length - head - tail, result.Substring(head, result.Length - head - tail));
        if (selectionOnly)
            Editor.Select(start, result.Length);
    }

    /// <summary>Extend grows the selection a step (SelectionExtender); shrink gives the steps back.</summary>
    private void ExtendSelection(bool shrink)
    {
        var current = (Editor.SelectionStart, Editor.SelectionLength);
        if (_extendedTo != current)
            _selectionTrail.Clear();
        if (shrink)
        {
            if (_selectionTrail.Count == 0)
                return;
            var back = _selectionTrail.Pop();
            Editor.Select(back.Start, back.Length);
            _extendedTo = back;
            return;
        }
        if (SelectionExtender.Extend(Editor.Document.Text, current.SelectionStart, current.SelectionLength) is not { } next)
            return;
        _selectionTrail.Push(current);
        Editor.Select(next.Start, next.Length);
        _extendedTo = next;
    }

    private void AddNextOccurrence() => _multi.AddNextOccurrence();

    private async void RunClipboard(string action)
    {
        switch (action)
        {
            case "cut": Editor.Cut(); break;
            case "copy": Editor.Copy(); break;
            case "paste": Editor.Paste(); break;
            case "selectall": Editor.Select(0, Editor.Document.TextLength); break;
            case "copyall": await SetClipboard(Editor.Document.Text); break;
            case "copypath":
                if (_shown?.FilePath is { } path)
                    await SetClipboard(path);
                break;
        }
    }

    private Task SetClipboard(string text) =>
        TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;

    /// <summary>The curl builder, seeded with the URL at the caret; its command goes where the user chose.</summary>
    private async void OpenCurlBuilder()
    {
        var outcome = await CurlDialog.ShowAsync(UrlAt(Editor.CaretOffset));
        switch (outcome.Exit)
        {
            case CurlDialog.Exit.Insert:
                Editor.Document.Insert(Editor.CaretOffset, outcome.Text);
                break;
            case CurlDialog.Exit.Clipboard:
                await SetClipboard(outcome.Text);
                break;
            case CurlDialog.Exit.Terminal:
                TerminalLauncher.Run(outcome.Text);
                break;
        }
        Editor.TextArea.Focus();
    }

    private string? UrlAt(int offset)
    {
        var text = Editor.Document.Text;
        return TextOperand.UrlAt(text, offset) is { } url ? text.Substring(url.Start, url.Length) : null;
    }

    private void OnTextPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(Editor.TextArea).Properties.IsRightButtonPressed)
            return;
        var view = Editor.TextArea.TextView;
        // TextView positions are in document space, so the scroll offset is added back.
        _pointerOffset = view.GetPosition(e.GetPosition(view) + view.ScrollOffset) is { } at
            ? Editor.Document.GetOffset(at.Location)
            : null;
    }

    private ContextMenu BuildTextMenu()
    {
        var menu = new ContextMenu();
        MenuItem Item(string header, Action run)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
            return item;
        }
        var cut = Item("Cut", () => RunClipboard("cut"));
        Item("Copy", () => RunClipboard("copy"));
        var paste = Item("Paste", () => RunClipboard("paste"));
        Item("Copy All", () => RunClipboard("copyall"));
        var copyPath = Item("Copy Path", () => RunClipboard("copypath"));
        menu.Items.Add(new Separator());
        var search = Item("Search the Web for Selection", () => Browser.Search(Editor.SelectedText));
        var link = Item("Open Link", () => { if (_menuLink is { } url) Browser.Open(url); });
        menu.Items.Add(new Separator());
        Item("Build curl Command…", OpenCurlBuilder);
        menu.Opening += (_, _) =>
        {
            cut.IsEnabled = paste.IsEnabled = !Editor.IsReadOnly;
            copyPath.IsEnabled = _shown?.FilePath is not null;
            search.IsEnabled = Editor.SelectionLength > 0;
            _menuLink = UrlAt(_pointerOffset ?? Editor.CaretOffset);
            _pointerOffset = null;
            link.IsEnabled = _menuLink is not null;
        };
        return menu;
    }
}
