using Velnoro.Core.Editing;
using Velnoro.Core.Text;
using Velnoro.App.Services;
using Velnoro.App.Views;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AvaloniaEdit.Document;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Velnoro.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// When a document is in several panes, this is the first one in pane order.
    /// </summary>
    private PaneViewModel? OwnerOf(DocumentViewModel doc) =>
        Panes.FirstOrDefault(p => p.Documents.Contains(doc));

    /// <summary>
    /// The pane an action on <paramref name="doc"/> should land in:
    /// its tab in the active pane, else its current home, else the
    /// active pane (or the first one).
    /// </summary>
    public PaneViewModel FindOwner(DocumentViewModel doc) =>
        ActivePane?.Documents.Contains(doc) == true ? ActivePane : OwnerOf(doc) ?? ActivePane ?? Panes[0];

    public void TogglePin(DocumentViewModel doc)
    {
        // Pin state changes the filtered list and the saved layout, so both are refreshed.
        doc.IsPinned = !doc.IsPinned;
        RefreshFilter();
        _session.NoteLayoutChanged();
    }

    [RelayCommand]
    public async Task CloseAllButPinnedAsync()
    {
        // Snapshot first: each close changes Documents and can add a blank document.
        foreach (var d in Documents.Where(d => !d.IsPinned).ToList())
            await CloseDocumentAsync(d);
    }

    public async Task CloseDocumentsAsync(System.Collections.Generic.IEnumerable<DocumentViewModel> docs)
    {
        // The list is snapshotted and anything already closed is skipped.
        foreach (var d in docs.ToList())
            if (Documents.Contains(d)) await CloseDocumentAsync(d);
    }

    public async Task SaveDocumentsAsync(System.Collections.Generic.IEnumerable<DocumentViewModel> docs)
    {
        // Untitled documents are skipped, so a bulk save never opens Save As dialogs.
        foreach (var d in docs.Where(d => d.IsDirty && d.FilePath is not null).ToList())
            await SaveDocumentAsync(d);
    }

    public void SetPinned(System.Collections.Generic.IEnumerable<DocumentViewModel> docs, bool pinned)
    {
        foreach (var d in docs) d.IsPinned = pinned;
        RefreshFilter();
        _session.NoteLayoutChanged();
    }

    /// <summary>Move chosen tabs into a brand-new pane after the active one (context-menu key for dnd-stubborn WMs).</summary>
    public void MoveDocumentsToNewPane(System.Collections.Generic.IReadOnlyList<DocumentViewModel> docs)
    {
        // Nothing to move, or no active pane to place the new one after.
        if (docs.Count == 0 || ActivePane is not { } home)
            return;
        var pane = new PaneViewModel(this);
        HookPane(pane);
        Panes.Insert(Panes.IndexOf(home) + 1, pane);
        foreach (var doc in docs)
        {
            var from = OwnerOf(doc);
            // Removing the source tab can close an emptied pane; the new pane is already in Panes,
            // so more than one exists.
            if (from is not null && from != pane)
                RemoveTab(from, doc);
            if (!pane.Documents.Contains(doc))
                pane.Documents.Add(doc);
        }
        // The last document in the list becomes the visible tab.
        pane.ActiveDocument = docs[docs.Count - 1];
        ActivePane = pane;
        NotifyActiveDocument();
        _session.NoteLayoutChanged();
    }

    private void Activate(DocumentViewModel doc)
    {
        // An active pane is set up before anything else.
        ActivePane ??= Panes.FirstOrDefault();
        var pane = ActivePane?.Documents.Contains(doc) == true ? ActivePane : OwnerOf(doc);
        // A document not shown in any pane gets a tab in the active pane.
        if (pane is null && ActivePane is { } active)
        {
            active.Documents.Add(doc);
            pane = active;
        }
        if (pane is null)
            return;
        pane.ActiveDocument = doc;
        ActivePane = pane;
        NotifyActiveDocument();
        _session.NoteLayoutChanged();
        // Preview navigation from the file rail keeps focus where it is.
        if (!RailPreviewNavigation)
            pane.RequestEditorFocus();
        // Re-check the file on disk whenever its tab comes to the front.
        doc.RefreshDiskPresence();
        MaybePromptExternalChange(doc);
    }

    [RelayCommand]
    private void SelectDocument(DocumentViewModel? doc)
    {
        if (doc is not null)
            Activate(doc);
    }

    public event Action? FileRailFocusRequested;
    /// <summary>While set, activating a document leaves keyboard focus where it is.</summary>
    public bool RailPreviewNavigation { get; set; }

    /// <summary>Ask the view to focus the file rail.</summary>
    [RelayCommand]
    private void FocusFileList() => FileRailFocusRequested?.Invoke();

    [RelayCommand]
    private Task CloseDocument(DocumentViewModel? doc) =>
        doc is not null ? CloseDocumentAsync(doc) : Task.CompletedTask;

    public void FocusEditor() => ActivePane?.RequestEditorFocus();

    public void OpenPath(string path)
    {
        // The full path is used for the open-tab check, the buffer path and the recent list.
        // Opening the same file a second way then finds its existing tab.
        path = Path.GetFullPath(path);
        var existing = Documents.FirstOrDefault(d => d.FilePath == path);
        if (existing is not null)
        {
            Activate(existing);
            return;
        }

        // Settle any stray left behind by an interrupted write before reading the target.
        Core.SafeFile.SweepStray(path);

        var disk = TryReadDisk(path);
        // A file that exists but can't be read gets no tab. A path that does not exist opens as an
        // empty buffer marked missing on disk.
        if (disk is null && File.Exists(path))
        {
            // Unreadable is a *known* state; a blank buffer would look like a
            // legitimately empty file and hand the user a save path to destroy it.
            Status("Could not read " + Path.GetFileName(path));
            return;
        }
        var decoded = disk?.Text;
        // A missing file starts as "", which also feeds the line-ending and indentation guesses.
        var doc = new DocumentViewModel(Guid.NewGuid(), decoded ?? "", path, null)
        {
            IsMissingOnDisk = !File.Exists(path),
            OpenSeq = _nextOpenSeq++,
            EncodingName = disk?.Encoding ?? "UTF-8",
            EolName = Eol.Detect(decoded ?? ""),
        };
        if (File.Exists(path))
        {
            try
            {
                doc.CreatedUtc = File.GetCreationTimeUtc(path);
                doc.SavedUtc = File.GetLastWriteTimeUtc(path);
                doc.ModifiedUtc = File.GetLastWriteTimeUtc(path);
            }
            catch
            {
            }
        }
        // Baselines are set after the timestamps, so the new document starts clean and in step
        // with disk.
        doc.MarkDiskBaseline();
        doc.MarkContentSaved();
        // Without a clear indentation pattern, the document's own defaults stay.
        if (IndentationDetector.Detect(decoded ?? "") is { } d)
        {
            doc.IndentTabs = d.UseTabs;
            doc.IndentSizeOverride = d.Size;
        }
        HookDocument(doc);
        AddToList(doc);
        RefreshFilter();
        Activate(doc);
        _session.NoteBufferChanged(doc.Id);
        // Only files that exist on disk go on the recent list.
        if (File.Exists(path))
            AddRecent(path);
    }

    public System.Collections.Generic.IReadOnlyList<string> RecentFiles => _recentFiles;

    private void AddRecent(string path)
    {
        // Removing first keeps each path in the list once.
        _recentFiles.Remove(path); // also bumps a file opened from the list back to the top
        _recentFiles.Insert(0, path);
        // Capped at 15; opening a sixteenth drops the oldest.
        if (_recentFiles.Count > 15)
            _recentFiles.RemoveRange(15, _recentFiles.Count - 15);
        _session.NoteLayoutChanged();
    }

    public void OpenRecent(string path)
    {
        // A stale entry is dropped from the list rather than opened as an empty, missing buffer.
        if (!File.Exists(path))
        {
            Status("File no longer exists: " + Path.GetFileName(path));
            _recentFiles.Remove(path);
            _session.NoteLayoutChanged();
            return;
        }
        OpenPath(path);
    }

    public void ClearRecent()
    {
        _recentFiles.Clear();
        _session.NoteLayoutChanged();
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        var paths = await FilePickerDialog.ShowOpenAsync(StartDirectory());
        if (paths is null)
            return; // cancelled
        foreach (var p in paths)
            OpenPath(p);
    }

    /// <summary>
    /// Null for untitled documents, so the picker uses its own default folder.
    /// </summary>
    private string? StartDirectory() => ActiveDocument?.FilePath is { } p ? Path.GetDirectoryName(p) : null;

    /// <summary>Folder a Save As dialog opens in: the document's own, else Settings (Documents if unset).</summary>
    private string SaveStartDirectory(DocumentViewModel doc) =>
        doc.FilePath is { } p ? Path.GetDirectoryName(p)! : DefaultSaveDirectory();

    private string DefaultSaveDirectory()
    {
        var d = _settings.Current.DefaultSaveDirectory;
        if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d))
            return d;
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Falls back to the user profile when the Documents folder is unset or gone.
        return string.IsNullOrEmpty(docs) || !Directory.Exists(docs)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : docs;
    }

    [RelayCommand]
    private Task SaveAsync() => SaveDocumentAsync(ActiveDocument);

    [RelayCommand]
    private Task SaveAsAsync() => SaveDocumentAsAsync(ActiveDocument);

    [RelayCommand]
    private async Task SaveAllAsync()
    {
        // Untitled documents are skipped here too.
        foreach (var doc in Documents.Where(d => d.IsDirty && d.FilePath is not null).ToList())
            await SaveDocumentAsync(doc);
    }

    private async Task SaveDocumentAsync(DocumentViewModel? doc)
    {
        if (doc is null)
            return;
        if (doc.FilePath is null)
        {
            await SaveDocumentAsAsync(doc);
            return;
        }
        // The encoding check runs before any bytes are written; choosing Cancel in it aborts the
        // save.
        var (proceed, note) = await ConfirmEncodingHoldsAsync(doc);
        if (!proceed)
            return;
        // The UTF-8 switch note is shown only after the write succeeds.
        if (WriteDocument(doc, doc.FilePath) && note is not null)
            Status(note);
    }

    private async Task SaveDocumentAsAsync(DocumentViewModel? doc)
    {
        if (doc is null)
            return;
        var path = await FilePickerDialog.ShowSaveAsync(SaveStartDirectory(doc), doc.DisplayName);
        if (path is null)
            return; // cancelled
        // The path is picked first; a Cancel in the encoding dialog still writes nothing.
        var (proceed, note) = await ConfirmEncodingHoldsAsync(doc);
        if (!proceed)
            return;
        if (WriteDocument(doc, path) && note is not null)
            Status(note);
    }

    /// <summary>
    /// Check that the document's encoding can hold all of its text; if not,
    /// ask whether to switch to UTF-8 or save with loss. Cancelling aborts
    /// the save outright.
    /// </summary>
    private async Task<(bool Proceed, string? Note)> ConfirmEncodingHoldsAsync(DocumentViewModel doc)
    {
        // Decided on the live text.
        var lost = DoomEncodings.CountUnencodable(doc.Document!.Text, doc.EncodingName);
        // Zero means every character round-trips in the current encoding, so no prompt is shown.
        if (lost == 0)
            return (true, null);
        var was = doc.EncodingName;
        switch (await EncodingLossDialog.ShowAsync(lost, was))
        {
            case EncodingLossChoice.SaveUtf8:
                // Set before the write, so WriteDocument encodes as UTF-8.
                doc.EncodingName = "UTF-8";
                NotifyEncoding();
                RefreshEncodingRisk();
                _session.NoteLayoutChanged();
                return (true, $"Saved {doc.DisplayName} as UTF-8. {was} could not hold every character.");
            case EncodingLossChoice.SaveWithLoss:
                return (true, null);
            default:
                return (false, null);
        }
    }

    /// <summary>
    /// A failed write never moves a document onto the new path: that would
    /// re-key its recovery record and tab identity and reroute later saves
    /// at a file that was never written.
    /// </summary>
    internal bool WriteDocument(DocumentViewModel doc, string path)
    {
        try
        {
            // Under SaveWithLoss, characters the encoding can't hold are not written. All document
            // state below changes only after this write returns.
            Core.SafeFile.WriteAllBytes(path, DoomEncodings.EncodeLossy(doc.Document!.Text, doc.EncodingName));
            doc.FilePath = path;
            doc.MarkContentSaved();
            doc.IsMissingOnDisk = false;
            doc.SavedUtc = DateTime.UtcNow;
            doc.MarkDiskBaseline();
            AddRecent(path);
            _session.NoteBufferChanged(doc.Id); // re-key under the new path; drop the now-stale record
            // Force it to disk now: this is the one place losing an autosave
            // window would desync recovery from the file just written.
            _session.Flush();
            Status("Saved " + doc.DisplayName);
            return true;
        }
        catch (Exception ex)
        {
            Status("Save failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Close the active document's tab in the active pane.</summary>
    [RelayCommand]
    private Task CloseActiveDocumentAsync() =>
        ActiveDocument is { } doc && ActivePane is { } pane
            ? CloseTabAsync(pane, doc)
            : Task.CompletedTask;

    /// <summary>Close one open tab: its own pane's copy only, so a document shown in both panes survives the other one's close.</summary>
    public async Task CloseTabAsync(PaneViewModel pane, DocumentViewModel doc)
    {
        // A document shown in other panes only loses this tab, with no save prompt.
        if (pane.Documents.Contains(doc) && Panes.Count(p => p.Documents.Contains(doc)) > 1)
        {
            RemoveTab(pane, doc);
            NotifyActiveDocument();
            _session.NoteLayoutChanged();
            return;
        }
        await CloseDocumentAsync(doc);
    }

    private void RemoveTab(PaneViewModel pane, DocumentViewModel doc)
    {
        var index = pane.Documents.IndexOf(doc);
        if (index < 0)
            return;
        pane.Documents.RemoveAt(index);
        // The next tab is taken from recency before this document's history is dropped.
        var next = pane.MostRecentOther(doc);
        pane.ForgetHistory(doc);
        // Fallback without history: the removed index now points at the tab that followed it, or
        // at the new last tab. Removing index 2 of 3 picks index 1.
        if (pane.ActiveDocument == doc)
            pane.ActiveDocument = next ?? (pane.Documents.Count > 0
                ? pane.Documents[Math.Clamp(index, 0, pane.Documents.Count - 1)]
                : null);
        // An emptied pane closes only while another exists; the last pane may stay empty.
        if (pane.Documents.Count == 0 && Panes.Count > 1)
            ClosePane(pane);
    }

    /// <summary>Close a document in every pane, asking about unsaved changes first.</summary>
    public async Task CloseDocumentAsync(DocumentViewModel doc)
    {
        var untitled = doc.FilePath == null;
        // Untitled buffers count as unsaved work when they hold any text, titled ones when dirty;
        // transient documents never prompt.
        var lost = !doc.IsTransient && (untitled ? doc.Document!.TextLength > 0 : doc.IsDirty);
        if (lost)
        {
            var choice = await ConfirmCloseDialog.ShowAsync(doc.DisplayName, fileBacked: !untitled);
            if (choice == CloseChoice.Cancel)
                return;
            if (choice == CloseChoice.Save)
            {
                await SaveDocumentAsync(doc);
                // A cancelled Save As or a failed write leaves it untitled or dirty, so the close
                // stops and the text stays open.
                if (doc.IsDirty || doc.FilePath == null)
                    return; // the save dialog (or its failure) may itself cancel / leave it dirty
            }
        }
        // Removed from the master list before the tabs go, so pane updates never see it as open.
        Documents.Remove(doc);
        doc.PropertyChanged -= DocumentPropertyChanged;
        _session.Store.DeleteBuffer(doc.Id); // closed means discarded; the next open is a clean read
        foreach (var pane in Panes.Where(p => p.Documents.Contains(doc)).ToList())
            RemoveTab(pane, doc);
        // The list never closes to empty: closing the last document
        // gives one blank working document instead.
        if (Documents.Count == 0)
            NewDocument();
        RefreshFilter();
        NotifyActiveDocument();
        _session.NoteLayoutChanged();
    }

    [RelayCommand]
    private void NextDocument() => CycleDocument(1);

    [RelayCommand]
    private void PreviousDocument() => CycleDocument(-1);

    /// <summary>
    /// True only while <see cref="CycleDocument"/> switches the active pane's
    /// document, so observers can tell a cycle step from a normal activation.
    /// </summary>
    public bool TabCycleStepInProgress { get; private set; }

    /// <summary>Drop any held-Ctrl tab-cycle run — recency moving under a
    /// running cycle would otherwise shift which tab the next step targets.</summary>
    public void ResetTabCycle() => _tabCycle = null;

    /// <summary>Key-up of either Ctrl key ends any in-progress tab-cycle run.</summary>
    public void EndTabCycle()
    {
        // Read before clearing, so only a key-up that actually ends a run reports the tab.
        bool wasCycling = _tabCycle != null;
        _tabCycle = null;

        // Steps inside a run skip NoticeActivated; report the tab the run ended on once.
        if (wasCycling && ActiveDocument is { } doc)
            NoticeActivated(doc);
    }

    private void CycleDocument(int direction)
    {
        var pane = ActivePane;
        // With fewer than two tabs there is nothing to cycle to.
        if (pane is null || pane.Documents.Count < 2)
            return;

        // Snapshot the recency-ordered list on the first step of a held-Ctrl
        // run; restart if the active pane (or its document count) changed.
        if (_tabCycle == null
            || !ReferenceEquals(_tabCyclePane, pane)
            || _tabCycle.Count != pane.Documents.Count)
        {
            _tabCycle = pane.TabsByRecency();
            _tabCyclePane = pane;
            _tabCycleIndex = 0;
            // If the pane's active document is not in the recency list, the run starts from index
            // 0.
            for (int i = 0; i < _tabCycle.Count; i++)
            {
                if (ReferenceEquals(_tabCycle[i], pane.ActiveDocument))
                {
                    _tabCycleIndex = i;
                    break;
                }
            }
        }

        int n = _tabCycle.Count;
        // Adding n keeps the sum non-negative when stepping back from the first entry: with 3
        // tabs, (0 - 1 + 3) % 3 = 2, the last one.
        _tabCycleIndex = (_tabCycleIndex + direction + n) % n;

        // The flag is raised only around the property write, so anything reacting to that change
        // can tell a cycle step from a normal activation.
        TabCycleStepInProgress = true;
        // Write the pane's property directly (not via Activate); EndTabCycle
        // reports the final tab once.
        pane.ActiveDocument = _tabCycle[_tabCycleIndex];
        TabCycleStepInProgress = false;
        NotifyActiveDocument();
    }

    [RelayCommand]
    private void SplitRight()
    {
        if (ActiveDocument is not { } doc || ActivePane is not { } left)
            return;
        var pane = new PaneViewModel(this);
        HookPane(pane);
        Panes.Insert(Panes.IndexOf(left) + 1, pane);
        // Splitting a lone tab duplicates it (the same document, two cursors);
        // splitting a multi-tab pane moves the active tab to the new one.
        if (left.Documents.Count == 1 && left.Documents[0] == doc)
            ShowInPane(doc, pane); // duplicate: refocus the right-side copy
        else
            MoveIntoPane(doc, pane);
    }

    public void ClosePane(PaneViewModel pane)
    {
        // The last pane is never closed.
        if (Panes.Count <= 1)
            return;
        var index = Panes.IndexOf(pane);
        // Tabs go to the pane on the left, or to the second pane when the first is closed. A tab
        // the neighbour already shows is not added twice.
        var neighbour = Panes[index == 0 ? 1 : index - 1];
        foreach (var doc in pane.Documents.ToList())
        {
            pane.Documents.Remove(doc);
            if (!neighbour.Documents.Contains(doc))
                neighbour.Documents.Add(doc);
        }
        Panes.Remove(pane);
        if (ActivePane == pane)
        {
            ActivePane = neighbour;
            // The neighbour keeps its own active tab and falls back to its first only when it had
            // none.
            neighbour.ActiveDocument ??= neighbour.Documents.FirstOrDefault();
        }
        NotifyActiveDocument();
        _session.NoteLayoutChanged();
    }

    /// <summary>Close the focused pane; the last remaining pane stays.</summary>
    [RelayCommand]
    private void CloseActivePane()
    {
        if (ActivePane is { } pane)
            ClosePane(pane);
    }

    private void MoveIntoPane(DocumentViewModel doc, PaneViewModel target)
    {
        // The active pane's tab is preferred when the document is in several panes.
        var from = ActivePane?.Documents.Contains(doc) == true ? ActivePane : OwnerOf(doc);
        if (from is not null && from != target)
            RemoveTab(from, doc);
        ShowInPane(doc, target);
    }

    /// <summary>
    /// Ensure <paramref name="target"/> has a tab for <paramref name="doc"/>,
    /// focus it there, and make the pane active. Unlike
    /// <see cref="MoveIntoPane"/> this never removes a tab — it's how a
    /// duplicate reaches the other pane and how an already-open one is
    /// refocused.
    /// </summary>
    private void ShowInPane(DocumentViewModel doc, PaneViewModel target)
    {
        if (!target.Documents.Contains(doc))
            target.Documents.Add(doc);
        target.ActiveDocument = doc;
        ActivePane = target;
        NotifyActiveDocument();
        _session.NoteLayoutChanged();
        target.RequestEditorFocus();
    }

    /// <summary>The pane after <paramref name="current"/>;
    /// opens one to the right when there is no second pane yet.</summary>
    private PaneViewModel NextOrNewPane(PaneViewModel current)
    {
        // From the last pane this wraps to the first.
        if (Panes.Count > 1)
            return Panes[(Panes.IndexOf(current) + 1) % Panes.Count];

        var pane = new PaneViewModel(this);
        HookPane(pane);
        Panes.Insert(Panes.IndexOf(current) + 1, pane);
        return pane;
    }

    [RelayCommand]
    private void MoveToOtherPane()
    {
        if (ActiveDocument is not null && ActivePane is { } source)
            MoveTabToOtherPane(source, ActiveDocument);
    }

    public void MoveTabToOtherPane(PaneViewModel source, DocumentViewModel doc)
    {
        // The target is resolved while the source is still in Panes. Emptying the source can close
        // it, and its index would then be gone.
        var target = NextOrNewPane(source);
        if (source.Documents.Contains(doc))
            RemoveTab(source, doc);
        ShowInPane(doc, target);
    }

    [RelayCommand]
    private void DuplicateToOtherPane()
    {
        if (ActiveDocument is not null && ActivePane is { } source)
            DuplicateTabToOtherPane(source, ActiveDocument);
    }

    public void DuplicateTabToOtherPane(PaneViewModel source, DocumentViewModel doc) =>
        ShowInPane(doc, NextOrNewPane(source));

    /// <summary>
    /// Goes through CloseTabAsync, so documents also shown in other panes only lose this tab.
    /// </summary>
    public async Task CloseOtherTabsAsync(PaneViewModel pane, DocumentViewModel keep)
    {
        foreach (var doc in pane.Documents.Where(d => d != keep).ToList())
            await CloseTabAsync(pane, doc);
    }

    public Task SaveDocAsync(DocumentViewModel doc) => SaveDocumentAsync(doc);

    public Task SaveDocAsAsync(DocumentViewModel doc) => SaveDocumentAsAsync(doc);

    public void MoveDocumentToPane(PaneViewModel target, Guid docId)
    {
        var doc = Documents.FirstOrDefault(d => d.Id == docId);
        if (doc is not null)
            MoveIntoPane(doc, target);
    }

    public void DropOnStrip(PaneViewModel target, Guid docId, DocumentViewModel? before)
    {
        var doc = Documents.FirstOrDefault(d => d.Id == docId);
        if (doc is null)
            return;
        var from = ActivePane?.Documents.Contains(doc) == true ? ActivePane : OwnerOf(doc);
        if (from == target)
        {
            // Strip drops reorder inside one pane — dragging along a file
            // row must never change which pane any tab belongs to.
            var current = target.Documents.IndexOf(doc);
            // A tab missing from the strip, or dropped onto itself, just gets focused and nothing
            // moves.
            if (current < 0 || before == doc)
            {
                ShowInPane(doc, target);
                return;
            }
            // ObservableCollection.Move takes the index the item ends up at after its own removal.
            // With tabs A,B,C,D, dropping A before C gives to = 2, then 1 below, so the result is
            // B,A,C,D. A null before means the last slot.
            var to = before == null ? target.Documents.Count - 1 : target.Documents.IndexOf(before);
            if (to < 0)
                to = target.Documents.Count - 1;
            // Only a forward move needs the shift; dragging backwards lands exactly at the
            // target's index.
            if (before != null && current < to)
                to--;
            if (current != to)
                target.Documents.Move(current, Math.Clamp(to, 0, target.Documents.Count - 1));
        }
        else
        {
            if (from != null)
                RemoveTab(from, doc);
            if (!target.Documents.Contains(doc))
            {
                // Inserts in front of before; if before is null or not in this strip, the tab is
                // appended.
                var at = before == null ? -1 : target.Documents.IndexOf(before);
                if (at < 0)
                    at = target.Documents.Count;
                target.Documents.Insert(at, doc);
            }
        }
        ShowInPane(doc, target);
    }

    public void OpenInNewPaneAfter(PaneViewModel after, Guid docId)
    {
        // A doc can leave Documents between gesture and drop; silently
        // spawning an empty pane would look like the drop did nothing at all.
        var doc = Documents.FirstOrDefault(d => d.Id == docId);
        if (doc is null)
            return;
        var pane = new PaneViewModel(this);
        HookPane(pane);
        Panes.Insert(Panes.IndexOf(after) + 1, pane);
        MoveIntoPane(doc, pane);
    }

    /// <summary>Reorder: place a document just before another. Null target = move to end.</summary>
    public void MoveDocumentBefore(Guid draggedId, Guid? targetId)
    {
        var dragged = Documents.FirstOrDefault(d => d.Id == draggedId);
        if (dragged is null)
            return;
        var from = Documents.IndexOf(dragged);

        int to;
        if (targetId is { } t)
        {
            var target = Documents.FirstOrDefault(d => d.Id == t);
            if (target is null || target == dragged)
                return;
            // Same index rule as a strip drop: moving item 0 before item 3 ends at index 2.
            to = Documents.IndexOf(target);
            if (from < to)
                to--; // the dragged item's own removal shifted the target down one
        }
        else
        {
            to = Documents.Count - 1;
        }

        if (from == to)
            return;
        // The clamp keeps the destination inside the list.
        Documents.Move(from, Math.Clamp(to, 0, Documents.Count - 1));
        RefreshFilter();
        _session.NoteLayoutChanged();
    }

    // Clipboard and whole-pane operations are executed in the active pane's
    // own editor: each editor watches its pane's property, so exactly one
    // fires per request and targeting stays by construction.
    [RelayCommand]
    private void Cut() => ActivePane?.RequestClipboard("cut");

    [RelayCommand]
    private void Copy() => ActivePane?.RequestClipboard("copy");

    [RelayCommand]
    private void Paste() => ActivePane?.RequestClipboard("paste");

    [RelayCommand]
    private void SelectAll() => ActivePane?.RequestClipboard("selectall");

    [RelayCommand]
    private void BuildCurlCommand() => ActivePane?.RequestCurlBuilder();

    [RelayCommand]
    private void Undo()
    {
        // Undo runs only when the stack reports something to undo.
        var u = ActiveDocument?.Document?.UndoStack;
        if (u is { CanUndo: true })
            u.Undo();
    }

    [RelayCommand]
    private void Redo()
    {
        var u = ActiveDocument?.Document?.UndoStack;
        if (u is { CanRedo: true })
            u.Redo();
    }

    // Whole-line operations: direct buffer edits on the active document.

    [RelayCommand]
    private void DuplicateLine()
    {
        if (ActiveDocument is not { } doc)
            return;
        var d = doc.Document;
        // The caret offset is clamped to the buffer length before the line lookup.
        var line = d.GetLineByOffset(Math.Clamp(doc.CaretOffset, 0, d.TextLength));
        var text = d.GetText(line.Offset, line.Length);
        // The copy is inserted at the end of the caret line, so it becomes the line below and the
        // caret line's text is untouched.
        d.Insert(line.EndOffset, (doc.EolName == "CRLF" ? "\r\n" : "\n") + text);
    }

    [RelayCommand]
    private void DeleteLine()
    {
        if (ActiveDocument is not { } doc)
            return;
        var d = doc.Document;
        var line = d.GetLineByOffset(Math.Clamp(doc.CaretOffset, 0, d.TextLength));
        // TotalLength includes the line's delimiter, so the whole line goes. The last line has
        // none, so the newline before it remains.
        d.Remove(line.Offset, line.TotalLength);
    }

    // Line transforms run in the active pane's editor.
    [RelayCommand]
    private void SortLinesAscending() => ActivePane?.RequestLineTransform(LineOps.SortAscending);

    [RelayCommand]
    private void SortLinesDescending() => ActivePane?.RequestLineTransform(LineOps.SortDescending);

    [RelayCommand]
    private void SortLinesUnique() => ActivePane?.RequestLineTransform(LineOps.SortUnique);

    [RelayCommand]
    private void RemoveDuplicateLines() => ActivePane?.RequestLineTransform(LineOps.RemoveDuplicateLines);

    [RelayCommand]
    private void RemoveEmptyLines() => ActivePane?.RequestLineTransform(LineOps.RemoveEmptyLines);

    [RelayCommand] private void TrimTrailingWhitespace() => ActivePane?.RequestLineTransform(LineOps.TrimTrailingWhitespace);
    [RelayCommand] private void JoinLines() => ActivePane?.RequestLineTransform(LineOps.JoinLines);
}
