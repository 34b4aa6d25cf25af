/*
 * Tracks which pane is active and keeps the panes' and documents' active flags in step with it,
 * and builds the filtered, sorted document list the window shows. Setting ActivePane marks each
 * pane, then NotifyActiveDocument raises every property derived from the active document and flags
 * the matching document. RefreshFilter rebuilds FilteredDocuments from Documents. SortBy and the
 * TableMode setter change the sort state first and then call RefreshFilter, so the list always
 * reflects the latest state.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velnoro.App.Services;

namespace Velnoro.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly AppSettingsService _settings;
    private readonly SessionService _session;
    private readonly DispatcherTimer _statusClear;

    /// <summary>
    /// Each change to StatusMessage also raises a change notice for HasStatus.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _sortDescending;

    [ObservableProperty]
    private bool _distractionFree;

    private IReadOnlyList<DocumentViewModel>? _tabCycle;
    private PaneViewModel? _tabCyclePane;
    private int _tabCycleIndex;

    private const int MaxSearchHits = 2000;

    [ObservableProperty]
    private bool _findPanelOpen;

    [ObservableProperty]
    private bool _matchCase;

    [ObservableProperty]
    private bool _bookmarksPanelOpen;

    [ObservableProperty]
    private bool _encodingAtRisk;

    private DispatcherTimer? _encodingProbe;

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    private PaneViewModel? _activePane;

    /// <summary>The pane that tabs and edit commands target.</summary>
    public PaneViewModel? ActivePane
    {
        get => _activePane;
        private set
        {
            // Setting the same pane again returns early, so no notices are raised and no pane
            // flags are rewritten.
            if (ReferenceEquals(_activePane, value))
            {
                return;
            }

            _activePane = value;
            // Only the pane that is reference-equal to the new value gets IsActive true; setting
            // null clears every pane.
            foreach (var pane in Panes)
            {
                pane.IsActive = ReferenceEquals(pane, value);
            }

            OnPropertyChanged(nameof(ActivePane));
            OnPropertyChanged(nameof(ActiveMarkdownPreview));
            NotifyActiveDocument();
        }
    }

    /// <summary>Whether the active tab shows rendered Markdown; drives the preview menu's checkmark.</summary>
    public bool ActiveMarkdownPreview => ActivePane?.MarkdownPreview ?? false;

    private void NotifyActiveDocument()
    {
        OnPropertyChanged(nameof(ActiveDocument));
        OnPropertyChanged(nameof(ActiveMarkdownPreview));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(IndentLabel));
        OnPropertyChanged(nameof(WrapForcedOff));
        NotifyIdentity();
        NotifyEncoding();
        NotifyEol();

        // ActiveDocument is read after the notices, and every document is flagged by reference
        // equality, so at most one document is marked active.
        var active = ActiveDocument;
        foreach (var doc in Documents)
        {
            doc.IsActiveDocument = ReferenceEquals(doc, active);
        }
    }

    /// <summary>A filter is a date when it parses as one; otherwise it matches file names.</summary>
    private void RefreshFilter()
    {
        var filter = FilterText.Trim();
        // A date takes priority. When the filter parses as a date, wildcard stays false and names
        // are not matched at all.
        var since = Velnoro.Core.Search.DateFilter.ParseSince(filter, DateTime.Now);
        bool wildcard = since is null && Velnoro.Core.Search.Wildcard.LooksLikePattern(filter);
        // When there is no date, an empty trimmed filter keeps every document. ModifiedUtc is
        // converted to local time before it is compared with the parsed lower bound.
        var filtered = Documents.Where(doc => since is { } lower
            ? doc.ModifiedUtc.ToLocalTime() >= lower
            : filter.Length == 0 || (wildcard
                ? Velnoro.Core.Search.Wildcard.IsMatch(filter, doc.DisplayName)
                : doc.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)));

        // Column sorting applies only in table mode with a column chosen. Otherwise OrderBy is
        // stable, so pinned documents (key 0) come before unpinned ones (key 1) and each group
        // keeps its order.
        IEnumerable<DocumentViewModel> ordered = TableMode && SortColumn.Length > 0
            ? Sort(filtered)
            : filtered.OrderBy(d => d.IsPinned ? 0 : 1);

        // The same collection instance is cleared and refilled instead of being replaced.
        FilteredDocuments.Clear();
        foreach (var doc in ordered)
        {
            FilteredDocuments.Add(doc);
        }

        OnPropertyChanged(nameof(ActiveDocument));
    }

    private IEnumerable<DocumentViewModel> Sort(IEnumerable<DocumentViewModel> docs)
    {
        // Any unrecognised column, including "name", sorts by DisplayName. A null SavedUtc becomes
        // DateTime.MinValue, so never-saved documents come first when sorting ascending.
        Func<DocumentViewModel, IComparable> key = SortColumn switch
        {
            "created" => d => d.CreatedUtc,
            "saved" => d => d.SavedUtc ?? DateTime.MinValue,
            "modified" => d => d.ModifiedUtc,
            _ => d => d.DisplayName,
        };
        return SortDescending ? docs.OrderByDescending(key) : docs.OrderBy(key);
    }

    /// <summary>Result-list display: a plain list, or a sortable table with date columns.
    /// Persists across sessions.</summary>
    public bool TableMode
    {
        get => _settings.Current.FileListTable;
        set
        {
            // The value is stored in settings rather than a field, then the list is refiltered
            // because its ordering depends on this mode.
            _settings.Update(s => s.FileListTable = value);
            OnPropertyChanged();
            RefreshFilter();
        }
    }

    /// <summary>Whether the title/menu chrome and status bar show (false in distraction-free mode).</summary>
    public bool ChromeVisible => !DistractionFree;

    [RelayCommand]
    private void ToggleDistractionFree() => DistractionFree = !DistractionFree;

    [RelayCommand]
    private void ExitDistractionFree()
    {
        // This command only turns the mode off and never turns it on, unlike the toggle.
        if (DistractionFree)
        {
            DistractionFree = false;
        }
    }

    public string SortGlyphName => Glyph("name");
    public string SortGlyphCreated => Glyph("created");
    public string SortGlyphSaved => Glyph("saved");
    public string SortGlyphModified => Glyph("modified");

    public bool HasSort => SortColumn.Length > 0;

    /// <summary>
    /// For example, with SortColumn "saved" and SortDescending true, SortGlyphSaved is " ▼" and the
    /// other three glyphs are empty.
    /// </summary>
    private string Glyph(string column) =>
        SortColumn != column ? "" : SortDescending ? " ▼" : " ▲";

    [RelayCommand]
    private void ToggleTableMode() => TableMode = !TableMode;

    [RelayCommand]
    private void SortBy(string column)
    {
        // Choosing the current column again flips the direction. Choosing a new column starts
        // ascending; for example, "name" then "name" gives descending, and a following "created"
        // resets to ascending.
        if (SortColumn == column)
        {
            SortDescending = !SortDescending;
        }
        else
        {
            SortColumn = column;
            SortDescending = false;
        }

        NotifySortGlyphs();
        RefreshFilter();
    }
}
