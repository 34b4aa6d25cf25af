/*
 * Holds the state of one open editor tab: an AvaloniaEdit TextDocument plus observable flags for
 * dirtiness, disk presence, encoding, line endings, indentation and pin or active state. The
 * constructor hooks TextChanged and the undo stack, so each edit updates dirtiness, the modified
 * time, the preview text and the wrap cache, and then raises ContentChanged. Bookmarks are stored
 * as text anchors that move with edits, and their line numbers are worked out only when asked for.
 * Disk tracking compares the file's last write time with a stored baseline: MarkDiskBaseline or
 * AcceptDiskChange set that baseline, RefreshDiskPresence checks the file against it, and
 * MarkContentSaved makes dirtiness follow the undo stack's saved point. SearchHit ties a match
 * location to its document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using Velnoro.Core.Diffing;
using Velnoro.Core.Search;
using Velnoro.Core.Text;

namespace Velnoro.App.ViewModels;

public partial class DocumentViewModel : ViewModelBase
{
    public Guid Id { get; }
    public TextDocument Document { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName), nameof(PathTooltip), nameof(IsMarkdown), nameof(IsUntitled))]
    private string? _filePath;

    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _isMissingOnDisk;
    [ObservableProperty] private bool _isModifiedOnDisk;

    [ObservableProperty] private string _encodingName = "UTF-8";
    [ObservableProperty] private string _eolName = Eol.PlatformDefault;
    [ObservableProperty] private string? _syntaxOverride;

    [ObservableProperty] private bool _isActiveDocument;
    [ObservableProperty] private bool _isPinned;

    [ObservableProperty] private bool? _indentTabs;
    [ObservableProperty] private int? _indentSizeOverride;

    private readonly List<TextAnchor> _bookmarks = new();

    public event Action? BookmarksChanged;

    public string UntitledName { get; }

    public int CaretOffset { get; set; }

    public DocumentKind Kind { get; init; } = DocumentKind.File;

    public bool IsTransient { get; init; }

    public bool IsReadOnly { get; init; }

    public IReadOnlyList<DiffLine>? DiffLines { get; init; }

    public bool IsDiff => Kind == DocumentKind.Diff;

    /// <summary>
    /// Looks up each live anchor's current line. Edits can move several anchors onto one line, for
    /// example when a line break between two bookmarked lines is deleted, so Distinct merges them
    /// before the list is sorted ascending.
    /// </summary>
    public IReadOnlyList<int> BookmarkLines
        => _bookmarks.Where(a => !a.IsDeleted).Select(a => Document.GetLineByOffset(a.Offset).LineNumber).Distinct()
            .OrderBy(l => l).ToList();

    /// <summary>
    /// The offset is clamped to [0, TextLength] before its line is found. If any bookmark is on
    /// that line, all of them are removed and the method returns false. Otherwise one anchor is
    /// added at the line start and it returns true.
    /// </summary>
    public bool ToggleBookmark(int offset)
    {
        int line = Document.GetLineByOffset(Math.Clamp(offset, 0, Document.TextLength)).LineNumber;
        var existing = _bookmarks.Where(a => !a.IsDeleted && Document.GetLineByOffset(a.Offset).LineNumber == line).ToList();
        if (existing.Count > 0)
        {
            foreach (var a in existing) _bookmarks.Remove(a);
            BookmarksChanged?.Invoke();
            return false;
        }

        AddBookmarkAnchor(line);
        BookmarksChanged?.Invoke();
        return true;
    }

    public void ClearBookmarks()
    {
        if (_bookmarks.Count == 0) return;
        _bookmarks.Clear();
        BookmarksChanged?.Invoke();
    }

    public void SetBookmarkLines(IEnumerable<int> lines)
    {
        // Existing bookmarks are kept, so call ClearBookmarks first to replace the set.
        // Out-of-range lines and repeated numbers are dropped. A line that is already bookmarked
        // gets a second anchor, which BookmarkLines then merges. The event is raised even when
        // nothing was added.
        foreach (int line in lines.Where(l => l >= 1 && l <= Document.LineCount).Distinct())
            AddBookmarkAnchor(line);
        BookmarksChanged?.Invoke();
    }

    private void AddBookmarkAnchor(int line)
    {
        // The anchor sits at the line's start offset. When the text around it is deleted, the
        // Deleted handler removes it from the list and raises BookmarksChanged itself.
        var anchor = Document.CreateAnchor(Document.GetLineByNumber(line).Offset);
        anchor.Deleted += (_, _) =>
        {
            _bookmarks.Remove(anchor);
            BookmarksChanged?.Invoke();
        };
        _bookmarks.Add(anchor);
    }

    [ObservableProperty] private DateTime _createdUtc = DateTime.UtcNow;
    [ObservableProperty] private DateTime? _savedUtc;
    [ObservableProperty] private DateTime _modifiedUtc = DateTime.UtcNow;

    public DateTime? DiskWriteTimeUtc { get; set; }

    public int OpenSeq { get; set; }

    public string CreatedLabel => Local(CreatedUtc);
    public string SavedLabel => SavedUtc is { } s ? Local(s) : "—";
    public string ModifiedLabel => Local(ModifiedUtc);

    private static string Local(DateTime utc)
    {
        var l = utc.ToLocalTime();
        // A time from today is shown as the clock time, such as "14:05". Any other day is shown as
        // month and day, such as "Mar 4".
        return l.Date == DateTime.Today ? l.ToString("HH:mm") : l.ToString("MMM d");
    }

    /// <summary>
    /// When there is no path and UntitledName is null, the name falls back to "new".
    /// </summary>
    public string DisplayName => FilePath is null ? (UntitledName ?? "new") : Path.GetFileName(FilePath);
    public string PathTooltip => FilePath ?? DisplayName + " (not saved to disk)";
    public bool IsUntitled => FilePath is null;

    public string PreviewSnippet
    {
        get
        {
            // Only the first 160 characters are scanned. The result is the first non-blank trimmed
            // line, cut to 60 characters. Trim also removes the '\r' left by CRLF splitting. If
            // the window holds only whitespace, the result is "".
            var text = Document.GetText(0, Math.Min(160, Document.TextLength));
            foreach (var line in text.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length > 0) return t.Length > 60 ? t[..60] : t;
            }
            return "";
        }
    }

    public string Extension => FilePath is null ? "" : Path.GetExtension(FilePath).ToLowerInvariant();
    public bool IsMarkdown => Extension is ".md" or ".markdown";

    public event Action<DocumentViewModel>? ContentChanged;

    public bool ExternalChangeAcknowledged { get; set; } = true;

    public DocumentViewModel(Guid id, string text, string? filePath, string? untitledName)
    {
        Id = id;
        _filePath = filePath;
        UntitledName = untitledName;
        Document = new TextDocument(text);
        Document.TextChanged += (_, _) =>
        {
            // Before the first save, a non-empty buffer counts as dirty. Opening an empty file,
            // typing and then deleting everything therefore reads as clean again. After
            // MarkContentSaved, dirtiness comes from the undo stack's saved point.
            IsDirty = _diskSynced ? !Document.UndoStack.IsOriginalFile : Document.TextLength > 0;
            ModifiedUtc = DateTime.UtcNow;
            // Clears the cache so the next WrapUnfriendly read scans the edited text.
            _wrapUnfriendly = null;
            OnPropertyChanged(nameof(PreviewSnippet));
            OnPropertyChanged(nameof(ModifiedLabel));
            ContentChanged?.Invoke(this);
        };
        Document.UndoStack.PropertyChanged += (_, e) =>
        {
            // After a save the document is the file again; an undo back to that point
            // means clean. Only flip back to clean — new edits are caught by TextChanged.
            if (_diskSynced && e.PropertyName == nameof(UndoStack.IsOriginalFile))
                IsDirty = !Document.UndoStack.IsOriginalFile;
        };
    }

    private bool? _wrapUnfriendly;
    private const int WrapLineCap = 4000;

    public bool WrapUnfriendly
    {
        // The result is computed lazily and stays cached until the next edit.
        get => _wrapUnfriendly ??= ComputeWrapUnfriendly();
    }

    private bool ComputeWrapUnfriendly()
    {
        // When the whole text is 4000 characters or fewer, no line can be longer than the cap, so
        // the line scan is skipped.
        if (Document.TextLength <= WrapLineCap) return false;
        foreach (var line in Document.Lines)
            if (line.Length > WrapLineCap) return true;
        return false;
    }

    // Opened-from-disk baseline: until the first save/change, TextLength is the real signal
    // (an existing-but-empty file is clean). After MarkContentSaved, the undo-stack's
    // original-file flag is the source of truth.
    private bool _diskSynced;

    public void MarkContentSaved()
    {
        _diskSynced = true;
        Document.UndoStack.MarkAsOriginalFile();
        IsDirty = false;
    }

    /// <summary>
    /// A missing file sets IsMissingOnDisk and clears the acknowledgment only on the first
    /// detection. A file that reappears, or one with a newer write time, sets IsModifiedOnDisk
    /// once. If DiskWriteTimeUtc was never recorded, only a reappearance raises that flag. Errors
    /// while reading the write time are swallowed.
    /// </summary>
    public void RefreshDiskPresence()
    {
        if (FilePath is null) return;
        if (!File.Exists(FilePath))
        {
            if (!IsMissingOnDisk)
            {
                IsMissingOnDisk = true;
                ExternalChangeAcknowledged = false;
            }
            IsModifiedOnDisk = false;
            return;
        }
        bool wasMissing = IsMissingOnDisk;
        IsMissingOnDisk = false;
        try
        {
            var diskTime = File.GetLastWriteTimeUtc(FilePath);
            bool newerOnDisk = DiskWriteTimeUtc is { } known && diskTime > known;
            if ((newerOnDisk || wasMissing) && !IsModifiedOnDisk)
            {
                IsModifiedOnDisk = true;
                ExternalChangeAcknowledged = false;
            }
        }
        catch { }
    }

    public void MarkDiskBaseline()
    {
        // Clears the modified flag and records the file's current write time, so later checks
        // compare against this point.
        IsModifiedOnDisk = false;
        ExternalChangeAcknowledged = true;
        if (FilePath is not null && File.Exists(FilePath))
        {
            try { DiskWriteTimeUtc = File.GetLastWriteTimeUtc(FilePath); } catch { }
        }
    }

    /// <summary>
    /// Sets the same baseline as MarkDiskBaseline and then marks the buffer dirty directly,
    /// whatever the undo state. The next edit recomputes dirtiness in TextChanged.
    /// </summary>
    public void AcceptDiskChange()
    {
        IsModifiedOnDisk = false;
        ExternalChangeAcknowledged = true;
        if (FilePath is not null && File.Exists(FilePath))
        {
            try { DiskWriteTimeUtc = File.GetLastWriteTimeUtc(FilePath); } catch { }
        }
        IsDirty = true;
    }
}

public sealed record SearchHit(DocumentViewModel Doc, int Offset, int Length, int Line, string LineText)
{
    public string Label => $"{Doc.DisplayName}  ·  Ln {Line}:  {LineText}";
}
