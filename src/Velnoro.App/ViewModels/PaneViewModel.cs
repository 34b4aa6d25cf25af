using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Velnoro.App.ViewModels;

/// <summary>
/// A view-model for one editor pane: its own row of open tabs ("carousel"),
/// the active one of them, and where the caret is in it. The main window keeps
/// the multi-open document list and status/prompt/preference behaviour, routing
/// the editing gestures here by the pane that was focused.
/// </summary>
public partial class PaneViewModel : ViewModelBase
{
    /// <summary>All of this pane's tabs, in display order.</summary>
    public ObservableCollection<DocumentViewModel> Documents { get; } = new();

    private readonly MainWindowViewModel _owner;

    [ObservableProperty]
    private DocumentViewModel? _activeDocument;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _markdownPreview;

    public PaneViewModel(MainWindowViewModel owner)
    {
        _owner = owner;
    }

    /// <summary>Called by the shell when this pane gets focus/click.</summary>
    public void NotifyFocused() => _owner.SetActivePane(this);

    /// <summary>Most recently activated document of this pane other than <paramref name="except"/>, still open.</summary>
    public DocumentViewModel? MostRecentOther(DocumentViewModel? except)
    {
        // History can still hold documents that have since left this pane, so each one is checked
        // against Documents. Returns null when only except, or nothing, is left.
        for (var i = _history.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(_history[i], except) && Documents.Contains(_history[i]))
            {
                return _history[i];
            }
        }
        return null;
    }

    /// <summary>This pane's tabs, most recently used first (for the recency row).</summary>
    public IReadOnlyList<DocumentViewModel> TabsByRecency()
    {
        // The first pass lists documents by last activation, newest first; the set drops repeats
        // and skips entries no longer in Documents. The second pass appends never-activated tabs
        // in display order. Example: Documents [A, B, C] and history [A, C] give [C, A, B].
        var seen = new HashSet<DocumentViewModel>();
        var list = new List<DocumentViewModel>();
        for (var i = _history.Count - 1; i >= 0; i--)
        {
            if (Documents.Contains(_history[i]) && seen.Add(_history[i]))
            {
                list.Add(_history[i]);
            }
        }
        foreach (var doc in Documents)
        {
            if (seen.Add(doc))
            {
                list.Add(doc);
            }
        }
        return list;
    }

    /// <summary>Drop a document from this pane's activation history (it moved or closed).</summary>
    public void ForgetHistory(DocumentViewModel doc) => _history.Remove(doc);

    /// <summary>Status bar text: "Ln x, Col y" of this pane's caret.</summary>
    public string CaretLabel => $"Ln {CaretLine}, Col {CaretColumn}";

    /// <summary>
    /// Caret position is 1-based, like the label. A change to either line or column re-raises
    /// CaretLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CaretLabel))]
    private int _caretLine = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CaretLabel))]
    private int _caretColumn = 1;

    /// <summary>Move the caret of this pane's editor to a document offset.</summary>
    public event Action<int>? CaretMoveRequested;

    /// <summary>
    /// Each Request method raises its event only when a view has subscribed. With no subscriber the
    /// request is dropped and nothing happens.
    /// </summary>
    public void RequestCaret(int offset) => CaretMoveRequested?.Invoke(offset);

    /// <summary>Open the find bar (<c>true</c> = with replace) in this pane.</summary>
    public event Action<bool>? SearchRequested;

    public void RequestSearch(bool replace) => SearchRequested?.Invoke(replace);

    /// <summary>Give keyboard focus to this pane's editor.</summary>
    public event Action? EditorFocusRequested;

    public void RequestEditorFocus() => EditorFocusRequested?.Invoke();

    /// <summary>Select a character range in this pane.</summary>
    public event Action<int, int>? SelectionRequested;

    public void RequestSelection(int offset, int length) => SelectionRequested?.Invoke(offset, length);

    /// <summary>Apply a text transform to this pane's document.</summary>
    public event Action<Func<string, string>>? TransformRequested;

    public void RequestTransform(Func<string, string> transform) => TransformRequested?.Invoke(transform);

    /// <summary>Apply a line transform to this pane's document.</summary>
    public event Action<Func<string, string>>? LineTransformRequested;

    public void RequestLineTransform(Func<string, string> transform) => LineTransformRequested?.Invoke(transform);

    /// <summary>Extend (shrink=false) or shrink (shrink=true) the selection in this pane.</summary>
    public event Action<bool>? ExtendSelectionRequested;

    public void RequestExtendSelection(bool shrink) => ExtendSelectionRequested?.Invoke(shrink);

    /// <summary>Collapse (<paramref name="fold"/>=true) or expand (false) every foldable section in this pane.</summary>
    public event Action<bool>? FoldAllRequested;

    public void RequestFoldAll(bool fold) => FoldAllRequested?.Invoke(fold);

    /// <summary>Select the next occurrence of this pane's own selection.</summary>
    public event Action? AddNextOccurrenceRequested;

    public void RequestAddNextOccurrence() => AddNextOccurrenceRequested?.Invoke();

    /// <summary>Clipboard command from the right-click menu (cut | copy | paste | copyall | copypath).</summary>
    public event Action<string>? ClipboardRequested;

    public void RequestClipboard(string action) => ClipboardRequested?.Invoke(action);

    /// <summary>Open the Curl builder dialog.</summary>
    public event Action? CurlBuilderRequested;

    public void RequestCurlBuilder() => CurlBuilderRequested?.Invoke();

    /// <summary>This pane's share of the split-screen width.</summary>
    public double WidthShare { get; set; } = 1;

    /// <summary>A tab dropped onto this pane moves here.</summary>
    public void DropDocument(Guid docId) => _owner.MoveDocumentToPane(this, docId);

    /// <summary>A tab dropped beside this pane opens in a new pane after it.</summary>
    public void DropInNewPane(Guid docId) => _owner.OpenInNewPaneAfter(this, docId);

    [RelayCommand]
    private void ClosePane() => _owner.ClosePane(this);

    [RelayCommand]
    private Task CloseDocument() =>
        ActiveDocument is { } doc ? _owner.CloseDocumentAsync(doc) : Task.CompletedTask;

    [RelayCommand]
    private void ToggleMarkdownPreview()
    {
        MarkdownPreview = !MarkdownPreview;
    }

    // Closing goes through the owner with this pane, so the tab is closed where it was clicked,
    // not in whichever pane is active.
    [RelayCommand]
    private Task CloseTab(DocumentViewModel? doc) =>
        doc is not null ? _owner.CloseTabAsync(this, doc) : Task.CompletedTask;

    [RelayCommand]
    private void ShowDocument(DocumentViewModel? doc)
    {
        if (doc is null)
        {
            return;
        }
        // Setting ActiveDocument records the history entry before the pane becomes the owner's
        // active pane and the editor takes focus.
        ActiveDocument = doc;
        NotifyFocused();
        RequestEditorFocus();
        _owner.NoticeActivated(doc);
    }

    // Activation order of this pane's documents, most recent last.
    private readonly List<DocumentViewModel> _history = new();

    /// <summary>
    /// Removing and re-adding keeps one entry per document, newest last. A tab-cycle step sets
    /// ActiveDocument itself, so the cycle is reset only for other activations.
    /// </summary>
    partial void OnActiveDocumentChanged(DocumentViewModel? value)
    {
        // A null active document leaves the history and the tab cycle as they are.
        if (value is null)
        {
            return;
        }
        _history.Remove(value);
        _history.Add(value);
        if (!_owner.TabCycleStepInProgress)
        {
            _owner.ResetTabCycle();
        }
    }
}
