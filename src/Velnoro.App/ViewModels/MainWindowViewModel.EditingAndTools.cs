using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velnoro.Core.Editing;
using Velnoro.Core.Formatting;
using Velnoro.Core.Search;
using Velnoro.Core.Text;
using Velnoro.App.Services;

namespace Velnoro.App.ViewModels;

/// <summary>
/// The window's view model: owns the open documents, settings, and the
/// window-level commands.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    // ---- Convert indentation -----------------------------------------

    private void ConvertIndent(bool toTabs)
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        // The resolved size is pinned onto the document below, so later changes to the default
        // indent size don't alter this document.
        int size = doc.IndentSizeOverride ?? _settings.Current.IndentSize;
        ActivePane?.RequestLineTransform(text => LineOps.ConvertIndentation(text, toTabs, size));
        doc.IndentTabs = toTabs;
        doc.IndentSizeOverride = size;
        OnPropertyChanged(nameof(IndentLabel));
        _session.NoteLayoutChanged();
    }

    [RelayCommand] private void ConvertIndentToSpaces() => ConvertIndent(false);
    [RelayCommand] private void ConvertIndentToTabs() => ConvertIndent(true);

    // ---- Move lines (Ctrl+Up/Down) -----------------------------------

    [RelayCommand] private void MoveLineUp() => MoveLine(-1);
    [RelayCommand] private void MoveLineDown() => MoveLine(1);

    private void MoveLine(int direction)
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        TextDocument tdoc = doc.Document;
        // CaretOffset is clamped before GetLineByOffset, which needs an offset within
        // 0..TextLength.
        int caret = Math.Clamp(doc.CaretOffset, 0, tdoc.TextLength);
        var line = tdoc.GetLineByOffset(caret);
        DocumentLine? neighbor = direction < 0 ? line.PreviousLine : line.NextLine;
        if (neighbor is null) return; // already at the top/bottom

        int column = caret - line.Offset;
        var first = direction < 0 ? neighbor : line;
        var second = direction < 0 ? line : neighbor;

        // One undoable unit: both lines' text is read first, then written
        // back swapped.
        string firstT = tdoc.GetText(first.Offset, first.Length);
        string secondT = tdoc.GetText(second.Offset, second.Length);
        using (tdoc.RunUpdate())
        {
            // The lower line is written first so that first.Offset, which lies before it, is still
            // accurate for the second Replace. Reversing the two calls would shift the lower
            // line's region.
            tdoc.Replace(second.Offset, second.Length, firstT);
            tdoc.Replace(first.Offset, first.Length, secondT);
        }
        DocumentLine targetLine = tdoc.GetLineByNumber(line.LineNumber + direction);
        int target = targetLine.Offset + Math.Min(column, targetLine.Length);
        doc.CaretOffset = target;
        ActivePane?.RequestCaret(target);
    }

    // ---- Insert (date/time, GUID) ------------------------------------

    /// <summary>Inserts a value at the caret.</summary>
    private void InsertAtCaret(string value)
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        int caret = Math.Clamp(doc.CaretOffset, 0, doc.Document.TextLength);
        doc.Document.Insert(caret, value);
    }

    /// <summary>Test hook: the same insertion the menu performs.</summary>
    internal void InsertText(string value) => InsertAtCaret(value);

    /// <summary>One inserted value of a kind - "datetime"/"iso"/"unix",
    /// or a guid flavour.</summary>
    private static string OneInsert(string kind) => kind switch
    {
        "datetime" => DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
        "iso" => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        "unix" => DateTimeOffset.Now.ToUnixTimeSeconds().ToString(),
        "guid-upper" => Guid.NewGuid().ToString("D").ToUpperInvariant(),
        "guid-n" => Guid.NewGuid().ToString("N"),
        "guid-b" => Guid.NewGuid().ToString("B"),
        _ => Guid.NewGuid().ToString("D"), // plain "guid" and unknown
    };

    /// <summary>
    /// kind comes from the menu's command parameter. Any unrecognised value inserts a plain
    /// hyphenated GUID.
    /// </summary>
    [RelayCommand]
    private void Insert(string kind) => InsertAtCaret(OneInsert(kind));

    [RelayCommand]
    private void InsertDateTime() => InsertAtCaret(OneInsert("datetime"));

    /// <summary>Ask how many, then insert them one per line.</summary>
    [RelayCommand]
    private async Task InsertManyAsync(string kind)
    {
        if (ActiveDocument is null) return;
        int? count = await Views.CountDialog.ShowAsync(FriendlyName(kind));
        if (count is null) return;
        // Each element calls OneInsert again, so every GUID is fresh. If count is 0, the Join is
        // empty and only a single newline is inserted.
        var lines = Enumerable.Range(0, count.Value).Select(_ => OneInsert(kind));
        string newline = ActiveDocument?.EolName == "CRLF" ? "\r\n" : "\n";
        InsertAtCaret(string.Join(newline, lines) + newline);
    }

    /// <summary>
    /// Everything that isn't a timestamp kind counts as GUIDs, matching the fallback in OneInsert.
    /// </summary>
    private static string FriendlyName(string kind) => kind is "datetime" or "iso" or "unix"
        ? "timestamps" : "GUIDs";

    // ---- Fold / smart selection --------------------------------------

    [RelayCommand] private void FoldAll() => ActivePane?.RequestFoldAll(true);
    [RelayCommand] private void UnfoldAll() => ActivePane?.RequestFoldAll(false);
    [RelayCommand] private void ExtendSelection() => ActivePane?.RequestExtendSelection(false);
    [RelayCommand] private void ShrinkSelection() => ActivePane?.RequestExtendSelection(true);

    [RelayCommand] private Task OpenSettingsAsync() => Views.SettingsDialog.ShowAsync(_settings, null);

    [RelayCommand] private Task ShowAboutAsync() => Views.AboutDialog.ShowAsync();

    // ---- Open in browser ---------------------------------------------

    [RelayCommand]
    private void OpenInBrowser()
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;

        string target;
        // Markdown is checked first, so even a saved .md file is shown rendered, never as raw
        // source.
        if (doc.IsMarkdown)
        {
            // A real page, styled a little so it reads well, written to a
            // temp file named after the document.
            string page = "<!doctype html><html><head><meta charset=\"utf-8\">" +
                          $"<title>{System.Net.WebUtility.HtmlEncode(doc.DisplayName)}</title>" +
                          "<style>body{max-width:820px;margin:2rem auto;padding:0 1rem;" +
                          "font:16px/1.6 system-ui,sans-serif;color:#1f1b14;background:#faf6ec}" +
                          "pre,code{font-family:ui-monospace,monospace;background:#efe7d5;border-radius:3px}" +
                          "pre{padding:10px;overflow-x:auto}img{max-width:100%}</style></head><body>" +
                          Markdig.Markdown.ToHtml(doc.Document.Text) + "</body></html>";
            // The name comes from the document's Id, so every preview of one document overwrites
            // the same temp file.
            string file = Path.Combine(Path.GetTempPath(), $"velnoro-preview-{doc.Id:N}.html");
            // File.WriteAllText writes UTF-8, which matches the meta charset in the page.
            File.WriteAllText(file, page);
            target = new Uri(file).AbsoluteUri;
        }
        else if (doc.FilePath is { } path && File.Exists(path))
        {
            // This opens the file on disk, so unsaved edits to a non-Markdown file are not what
            // the browser shows.
            target = new Uri(path).AbsoluteUri; // HTML and anything else with a handler
        }
        else
        {
            Status("Save the file first to view it in a browser");
            return;
        }

        Status(Browser.Open(target)
            ? $"Opened {doc.DisplayName} in the browser"
            : "No browser handler responded (xdg-open/system default missing?)");
    }

    // ---- Transform ----------------------------------------------------

    [RelayCommand]
    private void Base64Encode() => ActivePane?.RequestTransform(Base64.Encode);

    [RelayCommand]
    private void Base64Decode() => ActivePane?.RequestTransform(s =>
    {
        string? decoded = Base64.TryDecode(s);
        if (decoded is null) Status("Selection isn't valid Base64");
        // Invalid input returns the selection unchanged rather than replacing it with nothing.
        return decoded ?? s;
    });

    [RelayCommand]
    private void UppercaseSelection() => ActivePane?.RequestTransform(s => s.ToUpperInvariant());

    [RelayCommand]
    private void LowercaseSelection() => ActivePane?.RequestTransform(s => s.ToLowerInvariant());

    /// <summary>
    /// ToTitleCase leaves words that are entirely upper case as they are, so the text is lowered
    /// first. "HELLO WORLD" becomes "Hello World".
    /// </summary>
    [RelayCommand]
    private void TitleCaseSelection() => ActivePane?.RequestTransform(
        s => System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant()));

    // ---- Find within file ---------------------------------------------

    [RelayCommand] private void Find() => ActivePane?.RequestSearch(replace: false);
    [RelayCommand] private void Replace() => ActivePane?.RequestSearch(replace: true);

    [RelayCommand] private void AddNextOccurrence() => ActivePane?.RequestAddNextOccurrence();

    // ---- Go to line, bookmarks ---------------------------------------

    [RelayCommand]
    private async Task GoToLineAsync()
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        int? line = await Views.GoToLineDialog.ShowAsync(doc.Document.LineCount);
        if (line is null) return;
        // The dialog's value is clamped into 1..LineCount before the line is looked up.
        line = Math.Clamp(line.Value, 1, doc.Document.LineCount);
        ActivePane?.RequestCaret(doc.Document.GetLineByNumber(line.Value).Offset);
    }

    [RelayCommand]
    private void ToggleBookmark()
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        bool set = doc.ToggleBookmark(doc.CaretOffset);
        _session.NoteLayoutChanged();
        Status(set ? "Bookmark set" : "Bookmark removed");
    }

    [RelayCommand] private void NextBookmark() => JumpBookmark(backwards: false);
    [RelayCommand] private void PreviousBookmark() => JumpBookmark(backwards: true);

    private void JumpBookmark(bool backwards)
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        // A jump crosses files too: past the last in this document it lands
        // on the next (previous) document's first (last) bookmark, and keeps
        // walking until it comes back around.
        var tabs = Documents.Where(d => !d.IsTransient).ToList();
        if (!tabs.Any(d => d.BookmarkLines.Count > 0))
        {
            Status("No bookmarks in any open document");
            return;
        }
        int caretLine = doc.Document.GetLineByOffset(
            Math.Clamp(doc.CaretOffset, 0, doc.Document.TextLength)).LineNumber;

        // Within the current document first.
        int? here = backwards
            ? doc.BookmarkLines.Where(l => l < caretLine).Cast<int?>().LastOrDefault()
            : doc.BookmarkLines.Where(l => l > caretLine).Cast<int?>().FirstOrDefault();
        // The Cast<int?> above makes the ...OrDefault calls yield null rather than 0 when no
        // bookmark lies past the caret. The nearest one is picked only if BookmarkLines is in
        // ascending order.
        if (here is int local)
        {
            ActivePane?.RequestCaret(doc.Document.GetLineByNumber(local).Offset);
            return;
        }

        // Past the end: step through the other documents, in tab order, from
        // this one, taking their nearest bookmark (drifted-off markers skipped).
        int start = Math.Max(0, tabs.IndexOf(doc));
        // IndexOf gives -1 when the active document is transient and so not in the list; start
        // then falls back to the first tab.
        for (int step = 1; step <= tabs.Count; step++)
        {
            // C# % keeps the sign of the left operand, so the sum is reduced, shifted by Count and
            // reduced again to land in 0..Count-1. With start 0, backwards and 3 tabs: (0 - 1) % 3
            // = -1, then (-1 + 3) % 3 = 2, the last tab. The final step (step == Count) comes back
            // to the active document itself.
            DocumentViewModel other = tabs[((start + (backwards ? -step : step)) % tabs.Count + tabs.Count) % tabs.Count];
            // Bookmark lines can exceed the current line count after text is deleted. Those are
            // filtered out here, because GetLineByNumber needs 1..LineCount.
            var lines = other.BookmarkLines.Where(l => l <= other.Document.LineCount).ToList();
            if (lines.Count == 0) continue;
            int line = backwards ? lines[^1] : lines[0];
            var docLine = other.Document.GetLineByNumber(line);
            if (other == doc)
            {
                // Only this one has bookmarks, and we were past all of them.
                ActivePane?.RequestCaret(docLine.Offset);
            }
            else
            {
                Activate(other);
                ActivePane?.RequestSelection(docLine.Offset, docLine.Length);
            }
            return;
        }
        // Reached when every tab's bookmarks lie past its last line, which the check above doesn't
        // filter out.
        Status("No bookmarks in any open document");
    }

    [RelayCommand]
    private void ClearBookmarks()
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        doc.ClearBookmarks();
        _session.NoteLayoutChanged();
        Status("Bookmarks cleared");
    }

    // ---- Syntax override ---------------------------------------------

    [RelayCommand]
    private void SetSyntax(string id)
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        doc.SyntaxOverride = id.Length == 0 ? null : id; // "" = auto-detect
        _session.NoteLayoutChanged();
    }

    // ---- Find / bookmarks panel (Visual Studio-style tool window) -----

    public event Action? FindPanelFocusRequested;

    [RelayCommand]
    private void OpenFindPanel()
    {
        // In distraction-free mode the command does nothing, leaving any open pane state as it is.
        if (DistractionFree) return; // stripped back, not reopened
        BookmarksPanelOpen = false; // one tool at a time, like a single tool window
        FindPanelOpen = true;
        FindPanelFocusRequested?.Invoke();
    }

    [RelayCommand]
    private void CloseFindPanel() => FindPanelOpen = false;

    /// <summary>Either tool open - the pane is one area, and the other
    /// hides when its sibling opens.</summary>
    public bool ToolAreaOpen => FindPanelOpen || BookmarksPanelOpen;
    /// <summary>Shown honestly: a pane can't hang in thin air while the
    /// chrome that frames it is away.</summary>
    public bool ToolAreaVisible => ToolAreaOpen && ChromeVisible;

    [RelayCommand]
    private void CloseToolArea()
    {
        FindPanelOpen = false;
        BookmarksPanelOpen = false;
    }

    // ---- Toolbar visibility ----------------------------------------

    /// <summary>The toolbar's own toggle, independent of the window-wide
    /// chrome, so files can be browsed without buttons.</summary>
    public bool ToolbarVisible
    {
        get => _settings.Current.ToolbarVisible;
        set
        {
            _settings.Update(s => s.ToolbarVisible = value);
            OnPropertyChanged();
            // ToolbarShown is derived from this value, so it gets its own change notification.
            OnPropertyChanged(nameof(ToolbarShown));
        }
    }

    /// <summary>Shown honestly: the toolbar can't hang around in thin air
    /// while the chrome that frames the window is away.</summary>
    public bool ToolbarShown => ToolbarVisible && ChromeVisible;

    [RelayCommand]
    private void HideToolbar() => ToolbarVisible = false;

    // ---- Tool pane orientation ------------------------------------

    /// <summary>Which side the find/bookmarks pane docks to: the right,
    /// or the bottom when you'd rather give the text area its full width.</summary>
    public bool ToolAreaAtBottom
    {
        get => _settings.Current.ToolAreaAtBottom;
        set
        {
            _settings.Update(s => s.ToolAreaAtBottom = value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(ToolAreaPlacementHint));
        }
    }

    [RelayCommand]
    private void ToggleToolAreaPlacement() => ToolAreaAtBottom = !ToolAreaAtBottom;

    /// <summary>For the toggle's tooltip - it names what clicking does,
    /// not where the pane happens to be right now.</summary>
    public string ToolAreaPlacementHint =>
        ToolAreaAtBottom ? "Dock to the right" : "Dock to the bottom";

    public event Action? BookmarksPanelFocusRequested;

    [RelayCommand]
    private void ShowBookmarksPanel()
    {
        if (DistractionFree) return;
        FindPanelOpen = false; // same tool area, single occupant
        BookmarksPanelOpen = true;
        RebuildBookmarkEntries();
        BookmarksPanelFocusRequested?.Invoke();
    }

    [RelayCommand]
    private void CloseBookmarksPanel() => BookmarksPanelOpen = false;

    /// <summary>Rebuild the flat list the panel shows: every open
    /// document's bookmarks, active one first. Does nothing while the
    /// panel is closed.</summary>
    public void RebuildBookmarkEntries()
    {
        if (!BookmarksPanelOpen) return;
        BookmarkEntries.Clear();
        // OrderBy is stable, so the documents after the active one keep their tab order.
        foreach (DocumentViewModel doc in Documents.Where(d => !d.IsTransient)
                                                   .OrderBy(d => d == ActiveDocument ? 0 : 1))
        {
            foreach (int line in doc.BookmarkLines)
            {
                if (line > doc.Document.LineCount) continue;
                DocumentLine dl = doc.Document.GetLineByNumber(line);
                // At most 100 characters are read before trimming, so long lines stay short in the
                // panel.
                string text = doc.Document.GetText(dl.Offset,
                    Math.Min(dl.Length, 100)).Trim();
                BookmarkEntries.Add(new BookmarkEntry(doc, line, text));
            }
        }
    }

    [RelayCommand]
    private void JumpToBookmark(BookmarkEntry? entry)
    {
        // The entry can outlive its document; a closed one is ignored.
        if (entry is null || !Documents.Contains(entry.Doc)) return;
        if (entry.Line > entry.Doc.Document.LineCount) return;
        Activate(entry.Doc);
        var line = entry.Doc.Document.GetLineByNumber(entry.Line);
        ActivePane?.RequestSelection(line.Offset, line.Length);
    }

    [RelayCommand]
    private void RemoveBookmarkEntry(BookmarkEntry? entry)
    {
        if (entry is null || !Documents.Contains(entry.Doc)) return;
        if (entry.Line <= entry.Doc.Document.LineCount)
            entry.Doc.ToggleBookmark(entry.Doc.Document.GetLineByNumber(entry.Line).Offset);
        _session.NoteLayoutChanged();
    }

    [RelayCommand]
    private void ClearBookmarksEverywhere()
    {
        // This includes transient documents, unlike the lists built by the panel and the jump
        // commands.
        foreach (DocumentViewModel doc in Documents)
            doc.ClearBookmarks();
        _session.NoteLayoutChanged();
        Status("All bookmarks cleared");
    }

    // ---- Find in files ------------------------------------------------

    [RelayCommand]
    private void FindAll()
    {
        SearchResults.Clear();
        SearchSummary = "";
        // An empty query leaves both the results and the summary cleared.
        if (FindQuery.Length == 0) return;

        var tabs = Documents.Where(d => !d.IsTransient).ToList();
        int filesWithHits = 0;
        foreach (DocumentViewModel doc in tabs)
        {
            string text = doc.Document.Text;
            bool any = false;
            // Only the remaining budget is requested from each file, so the total never exceeds
            // MaxSearchHits across all files.
            foreach (TextMatch m in TextSearch.FindAll(text, FindQuery, MatchCase, MaxSearchHits - SearchResults.Count))
            {
                DocumentLine line = doc.Document.GetLineByOffset(m.Offset);
                string preview = doc.Document.GetText(line.Offset, Math.Min(line.Length, 200)).Trim();
                SearchResults.Add(new SearchHit(doc, m.Offset, m.Length, line.LineNumber, preview));
                any = true;
            }
            if (any) filesWithHits++;
            if (SearchResults.Count >= MaxSearchHits) break;
        }
        // Hitting the cap exactly also shows the "stopped at" note, since the loop can't tell
        // whether more hits existed.
        string capped = SearchResults.Count >= MaxSearchHits ? $" (stopped at {MaxSearchHits})" : "";
        SearchSummary = $"{SearchResults.Count} hits in {filesWithHits} of {tabs.Count} open files{capped}";
    }

    [RelayCommand]
    private void ReplaceAll()
    {
        if (FindQuery.Length == 0) return;
        int total = 0, files = 0;
        foreach (DocumentViewModel doc in Documents.Where(d => !d.IsTransient))
        {
            var matches = TextSearch.FindAll(doc.Document.Text, FindQuery, MatchCase, int.MaxValue).ToList();
            if (matches.Count == 0) continue;
            files++;
            // One transaction, applied back to front so offsets stay valid.
            using (doc.Document.RunUpdate())
            {
                foreach (TextMatch m in matches.OrderByDescending(m => m.Offset))
                    doc.Document.Replace(m.Offset, m.Length, ReplaceWith);
            }
            total += matches.Count;
        }
        Status($"Replaced {total} across {files} open file{(files == 1 ? "" : "s")}");
        // Offsets in the old results point at pre-replacement text, so the list is rebuilt from
        // the new text.
        FindAll();
    }

    [RelayCommand]
    private void OpenHit(SearchHit? hit)
    {
        if (hit is null || !Documents.Contains(hit.Doc)) return;
        Activate(hit.Doc);
        // A hit's offsets may be stale after edits. The document is still activated, but the
        // selection is only requested while the range fits the current text.
        if (hit.Offset + hit.Length <= hit.Doc.Document.TextLength)
            ActivePane?.RequestSelection(hit.Offset, hit.Length);
    }

    // ---- Encoding convert ---------------------------------------------

    public string EncodingLabel => ActiveDocument?.EncodingName ?? "UTF-8";

    // ---- Per-file encoding (the doom-proofing surface) -----------------

    public bool IsEncodingUtf8 => EncodingLabel == "UTF-8";
    public bool IsEncodingUtf8Bom => EncodingLabel == "UTF-8 BOM";
    public bool IsEncodingUtf16Le => EncodingLabel == "UTF-16 LE";
    public bool IsEncodingUtf16Be => EncodingLabel == "UTF-16 BE";
    public bool IsEncodingAnsi => EncodingLabel == "Windows-1252";

    private void RestartEncodingProbe()
    {
        // The timer is created on first use. Stop then Start restarts the 1.5 s interval, so a run
        // of calls leads to a single check 1.5 s after the last one.
        _encodingProbe ??= CreateEncodingProbe();
        _encodingProbe.Stop();
        _encodingProbe.Start();
    }

    private Avalonia.Threading.DispatcherTimer CreateEncodingProbe()
    {
        var timer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.5),
        };
        timer.Tick += (_, _) =>
        {
            // Stopped in its own tick, so each restart fires at most once instead of repeating
            // every 1.5 s.
            timer.Stop();
            RefreshEncodingRisk();
        };
        return timer;
    }

    /// <summary>
    /// Whether the shown text can't be written in the file's encoding - a
    /// glyph no legacy page has - which is exactly the doom a save would
    /// bake in. Surfaced in the status bar before the user notices at 5pm.
    /// </summary>
    internal void RefreshEncodingRisk()
    {
        DocumentViewModel? doc = ActiveDocument;
        EncodingAtRisk = doc is not null
            && DoomEncodings.CountUnencodable(doc.Document.Text, doc.EncodingName) > 0;
    }

    public string? EncodingRiskTip => EncodingAtRisk
        ? $"Some characters can't be written as {EncodingLabel}. Saving will offer UTF-8."
        : null;

    private void NotifyEncoding()
    {
        // The risk check depends on EncodingName, so it runs before the label notifications fire.
        RefreshEncodingRisk();
        OnPropertyChanged(nameof(EncodingLabel));
        OnPropertyChanged(nameof(IsEncodingUtf8));
        OnPropertyChanged(nameof(IsEncodingUtf8Bom));
        OnPropertyChanged(nameof(IsEncodingUtf16Le));
        OnPropertyChanged(nameof(IsEncodingUtf16Be));
        OnPropertyChanged(nameof(IsEncodingAnsi));
    }

    [RelayCommand]
    private void ReinterpretEncoding(string name)
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        string? path = doc.FilePath;
        // A new file (never saved) has nothing on disk to re-read: just record
        // the chosen encoding so the first save honours it.
        if (path is not null && File.Exists(path))
        {
            // Re-read the file from scratch using the chosen encoding; avaloniaedit's
            // guess is replaced wholesale, no re-encoding maths.
            (string, string)? read = TryReadDisk(path, name);
            // On failure the method returns before EncodingName changes, so the document keeps its
            // old text and label.
            if (read is null)
            {
                Status($"Could not re-read {doc.DisplayName}");
                return;
            }
            (string text, _) = read.Value;
            doc.Document.Text = text;
            // Not an edit: the disk already holds this text under the new label.
            doc.MarkContentSaved();
        }
        // For an unsaved file only the label changes; the text is left as is.
        doc.EncodingName = name;
        NotifyEncoding();
        _session.NoteLayoutChanged();
        Status($"Reinterpreted as {name}");
    }

    [RelayCommand]
    private void ConvertEncoding(string name)
    {
        DocumentViewModel? doc = ActiveDocument;
        // Choosing the current encoding returns early, so the document isn't marked dirty for
        // nothing.
        if (doc is null || doc.EncodingName == name) return;
        // "Convert and save": the text stays, the next save writes the new
        // encoding, so the document is marked as changed.
        doc.EncodingName = name;
        doc.IsDirty = true;
        NotifyEncoding();
        _session.NoteLayoutChanged();
        Status($"Will save as {name}");
    }

    /// <summary>
    /// Identity for the status bar: which program, and which file. Being able
    /// to tell from the window which build and which document is open is
    /// worth the honest inch of status bar.
    /// </summary>
    public string IdentityLabel
    {
        get
        {
            var doc = ActiveDocument;
            return doc is null ? IdentityVersion : $"{IdentityVersion} · {doc.DisplayName}";
        }
    }

    public string IdentityVersion => $"velnoro {AppInfo.Version}";

    public string? IdentityTip => ActiveDocument?.FilePath;
    // ---- Word-wrap guard ---------------------------------------------

    /// <summary>
    /// The one place the safety guard has effect: what to SHOW, without
    /// touching the saved preference. The checkbox keeps reflecting the
    /// setting (so the user's intent - and the way to restore it - stays
    /// visible); this adds a loud, honest note beside it and lets the
    /// editor actually disable wrapping for the huge unwrappable document.
    /// </summary>
    public bool WrapForcedOff =>
        _settings.Current.WordWrap && ActiveDocument is { IsDiff: false } doc
        && doc.WrapUnfriendly;

    public string WrapOffLabel => "wrap off (long lines)";

    public void NotifyWrapGuard() => OnPropertyChanged(nameof(WrapForcedOff));

    /// <summary>Title and status identity update together, so they never
    /// disagree about which build or which file this is.</summary>
    private void NotifyIdentity()
    {
        OnPropertyChanged(nameof(IdentityLabel));
        OnPropertyChanged(nameof(IdentityTip));
    }
    public string EolLabel => ActiveDocument?.EolName ?? Eol.PlatformDefault;

    // The toggle mirrors the active document's ending, so the menu never
    // shows the wrong one for the file in front of the user.
    public bool IsEolCrlf => EolLabel == "CRLF";
    public bool IsEolLf => EolLabel == "LF";

    private void NotifyEol()
    {
        OnPropertyChanged(nameof(EolLabel));
        OnPropertyChanged(nameof(IsEolCrlf));
        OnPropertyChanged(nameof(IsEolLf));
    }

    [RelayCommand]
    private void ConvertEol(string name)
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null || doc.EolName == name) return;
        // Rewrite the text only where it actually needs it.
        string converted = Eol.Convert(doc.Document.Text, name);
        string previous = doc.EolName;
        // One undo unit for the whole document rewrite: the full text swap is
        // recorded as a replace, and the ending change rides on top, so one
        // undo restores the text and its own ending together.
        using (doc.Document.RunUpdate())
        {
            // Assigning Text replaces the whole document, so this is skipped when the endings
            // already match.
            if (converted != doc.Document.Text) doc.Document.Text = converted;
            // Pushed inside the same update so it joins the text replace as one undo step, and
            // undo restores the old EolName together with the old text.
            doc.Document.UndoStack.Push(new EolUndoOperation(doc, previous, name));
        }
        doc.EolName = name;
        NotifyEol();
        _session.NoteLayoutChanged();
        Status($"Line endings: {name}");
    }

    public string IndentLabel
    {
        get
        {
            var doc = ActiveDocument;
            // ?? binds tighter than ?:, so this reads (doc?.IndentTabs ?? !TabsToSpaces) ? "Tabs"
            // : "Spaces: n". With no document, both parts come from the settings.
            return doc?.IndentTabs ?? !_settings.Current.TabsToSpaces
                ? "Tabs" : $"Spaces: {doc?.IndentSizeOverride ?? _settings.Current.IndentSize}";
        }
    }

    [RelayCommand]
    private void SetIndentation(string mode)
    {
        bool tabs = mode == "tabs";
        // Every mode except "spaces2" yields 4, "tabs" included, where the value goes unused.
        int size = mode == "spaces2" ? 2 : 4;
        if (ActiveDocument is { } doc)
        {
            doc.IndentTabs = tabs;
            // Switching to tabs keeps the existing width (or the default), so the tab width stays
            // defined for a later conversion.
            doc.IndentSizeOverride = tabs ? doc.IndentSizeOverride ?? _settings.Current.IndentSize : size;
            OnPropertyChanged(nameof(IndentLabel));
            // The indent is the *view's* setting, so it rides along the
            // session like folds and bookmarks do.
            _session.NoteLayoutChanged();
        }
        else
        {
            _settings.Update(s =>
            {
                s.TabsToSpaces = !tabs;
                // Choosing tabs leaves the default IndentSize untouched.
                if (!tabs) s.IndentSize = size;
            });
        }
    }

    [RelayCommand] private void FormatJson() => FormatWith(DocumentFormatter.FormatJson);
    [RelayCommand] private void FormatXml() => FormatWith(DocumentFormatter.FormatXml);

    private void FormatWith(Func<string, string> formatter)
    {
        DocumentViewModel? doc = ActiveDocument;
        if (doc is null) return;
        try
        {
            doc.Document.Text = formatter(doc.Document.Text);
            Status("Formatted");
        }
        catch (FormatException ex)
        {
            Status(ex.Message);
        }
    }

    [RelayCommand]
    private void SetTheme(string key) => _settings.SetTheme(key);
}
