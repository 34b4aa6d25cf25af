using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velnoro.App.Services;
using Diffing = Velnoro.Core.Diffing;
using Velnoro.App.Views;
using Velnoro.Core;
using Velnoro.Core.Editing;
using Velnoro.Core.Search;
using Velnoro.Core.Session;
using Velnoro.Core.Text;

namespace Velnoro.App.ViewModels;

/// <summary>
/// The workspace: the opened documents, the find panel, the search results,
/// and the window-level commands. Owns session persistence.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Every open document, including find-result buffers, in open order.</summary>
    public ObservableCollection<DocumentViewModel> Documents { get; } = new();

    /// <summary>The document panes: one normally, two or three in split view. The dock every editor path resolves against.</summary>
    public ObservableCollection<PaneViewModel> Panes { get; } = new();

    /// <summary>Setting the active document switches that document's own pane.</summary>
    public DocumentViewModel? ActiveDocument
    {
        get => ActivePane?.ActiveDocument;
        set
        {
            // Null is ignored. Re-selecting the current document does not re-run activation or the
            // disk check.
            if (value == null || value == ActiveDocument) return;
            Activate(value);
            value.RefreshDiskPresence();
        }
    }

    /// <summary>The file list shown in the sidebar, after the name filter and the sort. Plain list — no tree, ever.</summary>
    public ObservableCollection<DocumentViewModel> FilteredDocuments { get; } = new();

    [ObservableProperty] private string _filterText = "";
    [ObservableProperty] private string _sortColumn = "";
    private readonly List<string> _recentFiles = new();
    private int _nextUntitled = 1;
    private int _nextOpenSeq = 1; // fresh files follow the sort; restored order comes from OpenSeq

    // Find / replace.
    [ObservableProperty] private string _findQuery = "";
    [ObservableProperty] private string _replaceWith = "";
    [ObservableProperty] private string _searchSummary = "";
    public ObservableCollection<SearchHit> SearchResults { get; } = new();

    /// <summary>Every bookmark across all open files, for the Bookmarks panel.</summary>
    public ObservableCollection<BookmarkEntry> BookmarkEntries { get; } = new();

    public MainWindowViewModel(AppSettingsService settings, SessionService session,
        IReadOnlyList<string> filesToOpen)
    {
        _settings = settings;
        _session = session;
        // This is a one-shot timer that clears the status message four seconds after it starts.
        _statusClear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _statusClear.Tick += (_, _) => { _statusClear.Stop(); StatusMessage = null; };

        // The session is restored before the command-line files open, so those files join the
        // restored documents.
        RestoreSession();

        foreach (var path in filesToOpen)
            OpenPath(path);

        // The session is attached last, once the restored and opened documents are all in place.
        // The lookup returns null for an id with no open document.
        _session.Attach(BuildManifest,
            id => Documents.FirstOrDefault(d => d.Id == id)?.Document.Text);
        // A null message means autosave is working again.
        _session.FlushTrouble += msg => Status(msg == null
            ? "Autosave recovered"
            : $"AUTOSAVE FAILING: {msg} — changes are safe only while the app stays open");
        _settings.Changed += () =>
        {
            OnPropertyChanged(nameof(IndentLabel));
            OnPropertyChanged(nameof(WrapForcedOff));
        };
    }

    // ------------------------------------------------------------------ session --

    private void RestoreSession()
    {
        var manifest = _session.Store.Load(out bool damaged);
        // The untitled counter is at least 1, even from a blank manifest.
        _nextUntitled = Math.Max(1, manifest.NextUntitled);
        foreach (var sd in manifest.Documents)
        {
            if (sd.FilePath != null) SafeFile.SweepStray(sd.FilePath);
            bool missing = sd.FilePath != null && !File.Exists(sd.FilePath);

            // A clean saved file is read back from disk; everything else comes from
            // the buffer store, falling back to the disk copy when no buffer exists.
            string text;
            string encoding = sd.Encoding ?? "UTF-8";
            bool cleanReload = false;
            if (sd.FilePath != null && File.Exists(sd.FilePath) && !sd.IsDirty)
            {
                if (TryReadDisk(sd.FilePath, sd.Encoding) is var (diskText, diskEncoding))
                {
                    text = diskText;                         // the file still is what we saved
                    encoding = diskEncoding;                 // the file's own encoding now governs the save path
                    cleanReload = true;
                }
                else
                    text = _session.Store.LoadBuffer(sd.Id) ?? "";   // on disk but unreadable → buffer
            }
            else
                text = _session.Store.LoadBuffer(sd.Id)
                    ?? (sd.FilePath != null && File.Exists(sd.FilePath)
                        && TryReadDisk(sd.FilePath, sd.Encoding) is var (fallbackText, _) ? fallbackText : null)
                    ?? "";

            var doc = new DocumentViewModel(sd.Id, text, sd.FilePath, sd.UntitledName)
            {
                CaretOffset = sd.CaretOffset,
                IsMissingOnDisk = missing,
                SyntaxOverride = sd.Syntax,
                OpenSeq = sd.OpenSeq,
                IndentTabs = sd.IndentTabs,
                IndentSizeOverride = sd.IndentSize,
                EncodingName = encoding,
                EolName = sd.Eol ?? Velnoro.Core.Text.Eol.Detect(text, Velnoro.Core.Text.Eol.PlatformDefault),
                IsPinned = sd.Pinned
            };
            doc.IsDirty = sd.IsDirty;
            if (sd.Bookmarks is { Count: > 0 })
                doc.SetBookmarkLines(sd.Bookmarks);

            // Dates: a saved file's own clock is the truth for Created/Saved.
            if (sd.FilePath != null && File.Exists(sd.FilePath))
            {
                try
                {
                    doc.CreatedUtc = File.GetCreationTimeUtc(sd.FilePath);
                    doc.SavedUtc = File.GetLastWriteTimeUtc(sd.FilePath);
                    // A dirty document keeps its remembered edit time. A clean one takes the
                    // file's write time.
                    doc.ModifiedUtc = doc.IsDirty
                        ? (sd.ModifiedUtc ?? DateTime.UtcNow) : File.GetLastWriteTimeUtc(sd.FilePath);
                }
                catch { doc.CreatedUtc = sd.CreatedUtc ?? DateTime.UtcNow; doc.ModifiedUtc = sd.ModifiedUtc ?? doc.CreatedUtc; doc.SavedUtc = sd.SavedUtc; }
                // Prefer the last-observed disk write time — a restart no longer
                // fakes a phantom "modified externally" flag from the clock wobble.
                if (sd.DiskWriteTimeUtc is { } dw) { doc.DiskWriteTimeUtc = dw; doc.RefreshDiskPresence(); }
                else doc.MarkDiskBaseline();
            }
            else
            {
                var bt = _session.Store.BufferTimes(sd.Id);
                doc.CreatedUtc = sd.CreatedUtc ?? bt?.Created ?? DateTime.UtcNow;
                doc.ModifiedUtc = sd.ModifiedUtc ?? bt?.Modified ?? doc.CreatedUtc;
                doc.SavedUtc = sd.SavedUtc;     // untitled: whatever the manifest remembers
            }

            // A file with no saved indentation setting gets a guess from its own contents.
            if (doc.IndentTabs == null && sd.FilePath != null)
                if (Velnoro.Core.Editing.IndentationDetector.Detect(text, 200, 20000) is { } guess)
                { doc.IndentTabs = guess.UseTabs; doc.IndentSizeOverride = guess.Size; }

            // This runs after the date block on purpose. The text was just read from the file, so
            // the disk baseline and the saved-content mark are both taken from that read. They
            // override the remembered write time applied above.
            if (cleanReload)
            {
                doc.MarkDiskBaseline();
                doc.MarkContentSaved();
            }

            HookDocument(doc);
            Documents.Add(doc);
        }

        // A damaged manifest means some buffers are no longer reachable through it —
        // adopt the orphans so nothing the buffer store still holds is lost.
        if (damaged)
        {
            int n = 0;
            foreach (var (id, text) in _session.Store.OrphanBuffers(manifest))
            {
                // Recovered buffers have no file and are marked dirty so they are not mistaken for
                // saved content. Their names run "recovered 1", "recovered 2", and so on.
                var doc = new DocumentViewModel(id, text, null, $"recovered {++n}") { IsDirty = true };
                var times = _session.Store.BufferTimes(id);
                doc.CreatedUtc = times?.Created ?? DateTime.UtcNow;
                doc.ModifiedUtc = times?.Modified ?? doc.CreatedUtc;
                HookDocument(doc);
                Documents.Add(doc);
            }
            if (n > 0) Status($"Session file was damaged — recovered {n} document{(n == 1 ? "" : "s")} from its buffers");
        }

        // An OpenSeq of 0 means the document never got one, such as a recovered orphan. These are
        // numbered on from the saved counter. Example: NextOpenSeq 7 and two such documents gives
        // them 7 and 8, and the counter ends at 9.
        _nextOpenSeq = Math.Max(1, manifest.NextOpenSeq);
        foreach (var doc in Documents.Where(d => d.OpenSeq == 0))
            doc.OpenSeq = _nextOpenSeq++;

        // At least one pane is always built. Panes[0] below and the clamp of ActivePane both
        // depend on that.
        int paneCount = Math.Max(1, manifest.PaneCount);
        for (int pi = 0; pi < paneCount; pi++)
        {
            var pane = new PaneViewModel(this);
            // Ids with no matching document are skipped, and an id listed twice in one pane is
            // added once.
            if (pi < manifest.DocsByPane.Count)
                foreach (var id in manifest.DocsByPane[pi])
                    if (Documents.FirstOrDefault(d => d.Id == id) is { } doc && !pane.Documents.Contains(doc))
                        pane.Documents.Add(doc);
            pane.MarkdownPreview = pi < manifest.PreviewByPane.Count && manifest.PreviewByPane[pi];
            // A missing, zero or negative share falls back to 1.
            pane.WidthShare = pi < manifest.SharesByPane.Count && manifest.SharesByPane[pi] > 0 ? manifest.SharesByPane[pi] : 1;
            HookPane(pane);
            Panes.Add(pane);
        }
        // Anything unclaimed (a tab gone missing from every pane) goes home.
        foreach (var doc in Documents.Where(d => !Panes.Any(p => p.Documents.Contains(d))))
            Panes[0].Documents.Add(doc);
        for (int pi = 0; pi < Panes.Count; pi++)
        {
            var pane = Panes[pi];
            Guid? activeId = pi < manifest.ActiveByPane.Count ? manifest.ActiveByPane[pi] : null;
            // A missing or unknown active id falls back to the first tab. An empty pane gets null.
            pane.ActiveDocument = pane.Documents.FirstOrDefault(d => d.Id == activeId) ?? pane.Documents.FirstOrDefault();
        }
        ActivePane = Panes[Math.Clamp(manifest.ActivePane, 0, Panes.Count - 1)];
        FindPanelOpen = manifest.OpenTool == "find";
        BookmarksPanelOpen = manifest.OpenTool == "bookmarks";

        _recentFiles.Clear();
        // The recent list is capped at 15 entries, whatever the manifest holds.
        _recentFiles.AddRange((manifest.RecentFiles ?? new()).Take(15));
        // One-way migration from settings-location builds: an old recent list is kept
        // the first time the new location has none, then retired.
        if (_settings.Current.RecentFiles is { } legacyRecent)
        {
            // Legacy entries are only taken when the session list is empty. Files that no longer
            // exist are dropped.
            if (_recentFiles.Count == 0)
                _recentFiles.AddRange(legacyRecent.Where(File.Exists).Take(15));
            _settings.Current.RecentFiles = null;
            _settings.Save();
            // The session is marked changed so the migrated list is written out, since the
            // settings copy has just been cleared.
            _session.NoteLayoutChanged();
        }

        // The workspace never starts empty.
        if (Documents.Count == 0)
            NewDocument();
        RefreshFilter();
        NotifyActiveDocument();
        // Pruning is skipped after damage. A damaged manifest does not list every buffer, so
        // pruning against it would delete the buffers that were just adopted as recovered
        // documents.
        if (!damaged) _session.Store.PruneOrphans(manifest);
    }

    private SessionManifest BuildManifest()
    {
        var m = new SessionManifest { PaneCount = Panes.Count };
        m.ActivePane = ActivePane is { } ap ? Panes.IndexOf(ap) : 0;
        // Transient documents such as diffs are not persisted. An active diff is saved as null,
        // and restore then picks the pane's first tab.
        m.ActiveByPane = Panes.Select(p => p.ActiveDocument is { IsTransient: false } d ? (Guid?)d.Id : null).ToList();
        m.PreviewByPane = Panes.Select(p => p.MarkdownPreview).ToList();
        m.SharesByPane = Panes.Select(p => p.WidthShare).ToList();
        m.DocsByPane = Panes.Select(p => p.Documents.Where(d => !d.IsTransient).Select(d => d.Id).ToList()).ToList();
        m.OpenTool = FindPanelOpen ? "find" : (BookmarksPanelOpen ? "bookmarks" : null);
        m.RecentFiles = new List<string>(_recentFiles);
        m.NextUntitled = _nextUntitled;
        m.NextOpenSeq = _nextOpenSeq;
        m.Documents = Documents.Where(d => !d.IsTransient).Select(d => new SessionDocument
        {
            Id = d.Id,
            FilePath = d.FilePath,
            UntitledName = d.UntitledName,
            IsDirty = d.IsDirty,
            CaretOffset = d.CaretOffset,
            Syntax = d.SyntaxOverride,
            OpenSeq = d.OpenSeq,
            Bookmarks = d.BookmarkLines is { Count: > 0 } bl ? bl.ToList() : null,
            Pinned = d.IsPinned,
            IndentTabs = d.IndentTabs,
            IndentSize = d.IndentSizeOverride,
            Encoding = d.EncodingName,
            Eol = d.EolName,
            CreatedUtc = d.CreatedUtc,
            SavedUtc = d.SavedUtc,
            ModifiedUtc = d.ModifiedUtc,
            DiskWriteTimeUtc = d.DiskWriteTimeUtc
        }).ToList();
        return m;
    }

    /// <summary>Flushes the session straight away (the app is closing).</summary>
    public void FlushSession() => _session.Flush();

    /// <summary>
    /// Notices files changed or removed outside the app — on startup and whenever
    /// the window is reactivated.
    /// </summary>
    public void CheckDiskPresence()
    {
        foreach (var d in Documents)
            d.RefreshDiskPresence();
        MaybePromptExternalChange(ActiveDocument);
    }

    /// <summary>
    /// The arrival hook, called by every path that makes a document active.
    /// Posted as its own dispatcher job so the dialog opens once the activation
    /// has settled (opening one synchronously from the activation would fight the
    /// drag that picks the window up).
    /// </summary>
    public void NoticeActivated(DocumentViewModel doc)
    {
        doc.RefreshDiskPresence();
        // RefreshDiskPresence runs now. Only the prompt is deferred.
        Dispatcher.UIThread.Post(() => MaybePromptExternalChange(doc));
    }

    private async void MaybePromptExternalChange(DocumentViewModel? doc)
    {
        try { await MaybePromptExternalChangeAsync(doc); }
        catch (Exception ex) { Status("External-change check failed: " + ex.Message); }
    }

    private async Task MaybePromptExternalChangeAsync(DocumentViewModel? doc)
    {
        // Re-check the no-dialog conditions: a previous dialog's await can resume
        // after this runs (the dispatcher drains every queued job), and a second
        // one queued behind it must not open once the first is dismissed.
        if (doc == null || doc != ActiveDocument || doc.ExternalChangeAcknowledged) return;
        // Without a host window no dialog is shown, and the flag stays unset so the check can run
        // again later.
        if (DialogHost.Window == null) return;    // no host window to anchor the dialog
        if (doc.IsMissingOnDisk)
        {
            // The flag is set before the await. A check queued behind this dialog then returns
            // early instead of opening a second dialog for the same document.
            doc.ExternalChangeAcknowledged = true;
            // OK keeps the buffer as the document's content; Close closes the document.
            if (!await ExternalChangeDialog.ShowDeletedAsync(doc.DisplayName))
                await CloseDocumentAsync(doc);
        }
        else if (doc.IsModifiedOnDisk)
        {
            doc.ExternalChangeAcknowledged = true;
            // Yes reloads; No keeps the buffer (the editor already shows it — only
            // the prompt is answered).
            if (await ExternalChangeDialog.ShowModifiedAsync(doc.DisplayName))
                ReloadFromDisk(doc);
            else
            {
                // "No" adopts the disk state as seen, and the session is told so the
                // acknowledgement persists.
                doc.AcceptDiskChange();
                _session.NoteBufferChanged(doc.Id);
            }
        }
    }

    /// <summary>Toolbar Reload: the active saved file re-read from disk, no prompt.</summary>
    [RelayCommand]
    private void ReloadActive()
    {
        if (ActiveDocument is { } d) ReloadFromDisk(d);
    }

    /// <summary>"Compare with saved" for the active document.</summary>
    [RelayCommand]
    private void CompareWithSaved()
    {
        if (ActiveDocument is { } d) CompareDocWithSaved(d);
        else Status("No document to compare.");
    }

    /// <summary>
    /// Differences of a saved document against its file on disk, computed on the
    /// spot (not saved as a document first).
    /// </summary>
    public void CompareDocWithSaved(DocumentViewModel doc)
    {
        if (doc.FilePath is not { } path) { Status("This document isn't saved to a file yet — nothing to compare."); return; }
        // Decoded with the document's own encoding.
        if (TryReadDisk(path, doc.EncodingName) is not var (diskText, _))
        { Status("Couldn't read the file on disk."); return; }
        if (Diffing.DiffEngine.Identical(diskText, doc.Document.Text))
        { Status($"No differences — {doc.DisplayName} matches the file on disk."); return; }
        OpenDiff($"⋈ {doc.DisplayName} (saved)", diskText, doc.Document.Text, doc);
    }

    /// <summary>
    /// Differences of one open document against another; the result opens beside the right one.
    /// </summary>
    public void CompareDocuments(DocumentViewModel left, DocumentViewModel right)
    {
        if (left == right) { Status("Pick two different documents to compare."); return; }
        if (Diffing.DiffEngine.Identical(left.Document.Text, right.Document.Text))
        { Status($"No differences — {left.DisplayName} and {right.DisplayName} match."); return; }
        OpenDiff($"⋈ {left.DisplayName} ↔ {right.DisplayName}",
            leftText: left.Document.Text, rightText: right.Document.Text, beside: right);
    }

    private void OpenDiff(string name, string leftText, string rightText, DocumentViewModel beside)
    {
        var lines = Diffing.DiffEngine.Compare(leftText, rightText);
        // Lines are joined with "\n" whatever the document's own line ending is.
        string allText = string.Join("\n", lines.Select(l => l.Text));
        var diff = new DocumentViewModel(Guid.NewGuid(), allText, null, name)
        {
            Kind = DocumentKind.Diff,
            IsTransient = true,
            IsReadOnly = true,
            DiffLines = lines,
            OpenSeq = _nextOpenSeq++
        };
        // Tab (next to what is being compared, in that pane) or window (beside the host window).
        if (_settings.Current.OpenDiffInWindow) DiffWindow.Open(this, diff);
        else PlaceDiffTab(diff, beside);
    }

    /// <summary>The tab lands in the document's own pane, right after the document it compares.</summary>
    private void PlaceDiffTab(DocumentViewModel diff, DocumentViewModel beside)
    {
        // The diff goes to the pane holding the compared document, else the active pane, else the
        // first pane.
        var owner = OwnerOf(beside) ?? ActivePane ?? Panes.FirstOrDefault();
        var listIndex = Documents.IndexOf(beside);
        // In the full list the diff goes right after the compared document, or at the end if that
        // document isn't listed.
        if (listIndex >= 0) Documents.Insert(listIndex + 1, diff); else Documents.Add(diff);
        if (owner != null)
        {
            int i = owner.Documents.IndexOf(beside);
            if (i >= 0) owner.Documents.Insert(i + 1, diff); else owner.Documents.Add(diff);
            ActivePane = owner;
            owner.ActiveDocument = diff;
            owner.RequestEditorFocus();
        }
        RefreshFilter();
        NotifyActiveDocument();
        _session.NoteLayoutChanged();
    }

    /// <summary>A pane changed width through a splitter drag — persist the layout.</summary>
    public void NotePaneLayoutChanged() => _session.NoteLayoutChanged();

    private void ReloadFromDisk(DocumentViewModel doc)
    {
        // With no file path or an unreadable file, reload does nothing and says nothing.
        if (doc.FilePath is not { } path || TryReadDisk(path, doc.EncodingName) is not var (text, _))
            return;
        // The caret is clamped to the new length. Example: caret 500 and a reloaded file of 320
        // characters puts the caret at 320.
        int caret = doc.CaretOffset;
        doc.Document.Text = text;          // its version clock starts over; MarkContentSaved copies it
        // This must follow the text assignment so the saved mark matches the reloaded content.
        doc.MarkContentSaved();
        doc.CaretOffset = Math.Min(caret, doc.Document.TextLength);
        doc.MarkDiskBaseline();             // the baseline clock, too
        try { doc.ModifiedUtc = File.GetLastWriteTimeUtc(path); } catch { }
        ActivePane?.RequestCaret(doc.CaretOffset);
        _session.NoteBufferChanged(doc.Id);
        // The session is flushed at once so the reloaded content is on record straight away.
        _session.Flush();
        Status($"Reloaded {doc.DisplayName}");
    }

    // ------------------------------------------------------------ documents --

    private void HookDocument(DocumentViewModel doc)
    {
        doc.ContentChanged += d =>
        {
            _session.NoteBufferChanged(d.Id);
            // The encoding probe restarts only for edits in the active document.
            if (d == ActiveDocument) RestartEncodingProbe();
        };
        doc.PropertyChanged += DocumentPropertyChanged;
        doc.BookmarksChanged += RebuildBookmarkEntries;
    }

    private void DocumentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender == ActiveDocument && e.PropertyName is nameof(DocumentViewModel.IsDirty)
            or nameof(DocumentViewModel.FilePath))
            OnPropertyChanged(nameof(WindowTitle));
        if (sender == ActiveDocument && e.PropertyName is nameof(DocumentViewModel.FilePath)
            or nameof(DocumentViewModel.DisplayName))
            NotifyIdentity();
        if (sender == ActiveDocument && e.PropertyName == nameof(DocumentViewModel.EolName))
        { NotifyEol(); _session.NoteLayoutChanged(); }
        // A path change on any document can change its name in the filtered list, so the filter
        // refreshes for all of them.
        if (e.PropertyName == nameof(DocumentViewModel.FilePath))
            RefreshFilter();
    }

    private void HookPane(PaneViewModel pane)
    {
        pane.PropertyChanged += (sender, e) =>
        {
            if (e.PropertyName == nameof(PaneViewModel.ActiveDocument))
            {
                // Other panes switching tabs don't change the window's active document, but they
                // still change the saved layout.
                if (sender == ActivePane) NotifyActiveDocument();
                _session.NoteLayoutChanged();
            }
            if (e.PropertyName == nameof(PaneViewModel.MarkdownPreview))
            {
                _session.NoteLayoutChanged();
                if (sender == ActivePane) OnPropertyChanged(nameof(ActiveMarkdownPreview));
            }
        };
    }

    public void SetActivePane(PaneViewModel pane) => ActivePane = pane;

    [RelayCommand]
    private void NewDocument()
    {
        // Untitled names count up from the session's counter: "new 1", "new 2", and so on.
        var doc = new DocumentViewModel(Guid.NewGuid(), "", null, $"new {_nextUntitled++}") { OpenSeq = _nextOpenSeq++ };
        HookDocument(doc);
        AddToList(doc);
        RefreshFilter();
        Activate(doc);
        _session.NoteBufferChanged(doc.Id);
    }

    private void AddToList(DocumentViewModel doc)
    {
        // New documents go to the top or the end of the list as the setting chooses.
        if (_settings.Current.NewFilesAtTop) Documents.Insert(0, doc);
        else Documents.Add(doc);
    }

    /// <summary>The sort becomes the file list's own order until the next manual move.</summary>
    [RelayCommand]
    private void ApplySortToList()
    {
        // Without a sort column there is nothing to apply.
        if (SortColumn.Length == 0) return;
        // LINQ's OrderBy is stable, so pinned documents move to the top and each group keeps the
        // chosen sort. Example: sorted A, P(pinned), B becomes P, A, B.
        var sorted = Sort(Documents).OrderBy(d => d.IsPinned ? 0 : 1).ToList();   // pinned keep the top
        // The first i slots already hold sorted[0..i-1], so sorted[i] sits at index i or later.
        // Each Move only pulls an item forward into place.
        for (int i = 0; i < sorted.Count; i++)
        {
            int from = Documents.IndexOf(sorted[i]);
            if (from != i) Documents.Move(from, i);
        }
        // The sort is cleared because the list order now is the sort. Keeping it would re-sort on
        // the next change.
        SortColumn = "";
        NotifySortGlyphs();
        RefreshFilter();
        _session.NoteLayoutChanged();
        Status("Sort applied to file list");
    }

    private void NotifySortGlyphs()
    {
        OnPropertyChanged(nameof(SortGlyphName));
        OnPropertyChanged(nameof(SortGlyphCreated));
        OnPropertyChanged(nameof(SortGlyphSaved));
        OnPropertyChanged(nameof(SortGlyphModified));
        OnPropertyChanged(nameof(HasSort));
    }

    public string WindowTitle
    {
        get
        {
            var d = ActiveDocument;
            var head = d == null ? "" : d.DisplayName + (d.IsDirty ? " •" : "") + " - ";
            var profile = AppPaths.ProfileName is { } p ? $" [{p}]" : "";
            return head + $"Velnoro Notes v{AppInfo.Version}" + profile;
        }
    }

    public bool WordWrapEnabled
    {
        get => _settings.Current.WordWrap;
        // The setting is stored first, then the change is raised so bindings read the new value.
        set { _settings.Update(s => s.WordWrap = value); OnPropertyChanged(); }
    }

    public bool LineNumbersEnabled
    {
        get => _settings.Current.ShowLineNumbers;
        set { _settings.Update(s => s.ShowLineNumbers = value); OnPropertyChanged(); }
    }

    public bool WhitespaceVisible
    {
        get => _settings.Current.ShowWhitespace;
        set { _settings.Update(s => s.ShowWhitespace = value); OnPropertyChanged(); }
    }
}
