using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Folding;
using AvaloniaEdit.TextMate;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velnoro.App.Controls;
using Velnoro.App.Controls.BookmarksPanel;
using Velnoro.App.Controls.FindPanel;
using Velnoro.App.Controls.SecondaryViewHost;
using Velnoro.App.Controls.WelcomeTab;
using Velnoro.App.Helpers;
using Velnoro.App.ViewModels.Editor;
using Velnoro.App.ViewModels.Settings;
using Velnoro.App.ViewModels.Status;
using Velnoro.App.Views.Dialogs;
using Velnoro.Configuration;
using Velnoro.Core;
using Velnoro.Syntax;
using TextMateSharp.Grammars;

namespace Velnoro.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each [RelayCommand] method gets a generated ICommand property (Redo becomes RedoCommand)
    /// that the views bind to. Commands that reach the editor go through
    /// CurrentTabState?.TabEditorState, so they do nothing when no tab or no editor is active.
    /// </summary>
    [RelayCommand]
    private void Redo()
    {
        // Comparing with true also covers a null tab. The redo task is not awaited, so the command
        // returns before the redo completes.
        if (CurrentTabState?.CanRedo == true)
        {
            _ = PerformCurrentTabRedoAsync();
        }
    }

    [RelayCommand]
    private void DuplicateLine()
    {
        CurrentTabState?.TabEditorState?.DuplicateCurrentLine();
    }

    [RelayCommand]
    private void DeleteLine()
    {
        CurrentTabState?.TabEditorState?.DeleteCurrentLine();
    }

    [RelayCommand]
    private void SortLinesAscending()
    {
        CurrentTabState?.TabEditorState?.SortLinesAscending();
    }

    [RelayCommand]
    private void SortLinesDescending()
    {
        CurrentTabState?.TabEditorState?.SortLinesDescending();
    }

    [RelayCommand]
    private void SortLinesUnique()
    {
        CurrentTabState?.TabEditorState?.SortLinesUnique();
    }

    [RelayCommand]
    private void RemoveDuplicateLines()
    {
        CurrentTabState?.TabEditorState?.RemoveDuplicateLines();
    }

    [RelayCommand]
    private void RemoveEmptyLines()
    {
        CurrentTabState?.TabEditorState?.RemoveEmptyLines();
    }

    [RelayCommand]
    private void TrimTrailingWhitespace()
    {
        CurrentTabState?.TabEditorState?.TrimTrailingWhitespace();
    }

    [RelayCommand]
    private void JoinLines()
    {
        CurrentTabState?.TabEditorState?.JoinCurrentLine();
    }

    [RelayCommand]
    private void ConvertIndentToSpaces()
    {
        CurrentTabState?.TabEditorState?.ConvertIndentToSpaces();
    }

    [RelayCommand]
    private void ConvertIndentToTabs()
    {
        CurrentTabState?.TabEditorState?.ConvertIndentToTabs();
    }

    [RelayCommand]
    private void MoveLineUp()
    {
        CurrentTabState?.TabEditorState?.MoveLine(-1);
    }

    [RelayCommand]
    private void MoveLineDown()
    {
        CurrentTabState?.TabEditorState?.MoveLine(1);
    }

    [RelayCommand]
    private void Insert(string? kind)
    {
        CurrentTabState?.TabEditorState?.InsertAtCaret(kind ?? "");
    }

    [RelayCommand]
    private void InsertDateTime()
    {
        CurrentTabState?.TabEditorState?.InsertDateTime(DateTime.Now);
    }

    [RelayCommand]
    private async Task InsertManyAsync(string? kind)
    {
        if (CurrentTabState?.TabEditorState is null)
            return;

        var result = await InsertManyDialog.ShowAsync(_settings.Current.LastInsertManyCount);
        // Only counts from 1 to 10,000,000 are accepted. A cancelled dialog or an out-of-range
        // count changes neither the settings nor the document.
        if (result is null || result.Count is < 1 or > 10_000_000)
            return;

        // The count is saved before inserting so the dialog offers it next time.
        _settings.Update(s => s with { LastInsertManyCount = result.Count });
        CurrentTabState.TabEditorState.InsertManyAtCaret(kind ?? "", result.Count);
    }

    [RelayCommand]
    private void FoldAll()
    {
        CurrentTabState?.TabEditorState?.FoldAll();
    }

    [RelayCommand]
    private void UnfoldAll()
    {
        CurrentTabState?.TabEditorState?.UnfoldAll();
    }

    [RelayCommand]
    private void ExtendSelection()
    {
        CurrentTabState?.TabEditorState?.ExtendSelection();
    }

    [RelayCommand]
    private void ShrinkSelection()
    {
        CurrentTabState?.TabEditorState?.ShrinkSelection();
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        var settingsView = new SettingsView();
        var currentWindow = Helpers.MainWindowHost.Window;
        // With a main window the dialog is modal to it. Without one it opens as a standalone
        // window.
        if (currentWindow is not null)
        {
            await settingsView.ShowDialog(currentWindow);
            return;
        }

        await settingsView.ShowAsync();
    }

    [RelayCommand]
    private async Task ShowAboutAsync()
    {
        var aboutView = new AboutView();
        var currentWindow = Helpers.MainWindowHost.Window;

        if (currentWindow is not null)
        {
            await aboutView.ShowDialog(currentWindow);
            return;
        }

        await aboutView.ShowAsync();
    }

    [RelayCommand]
    private void OpenInBrowser()
    {
        var currentTabState = CurrentTabState;
        if (currentTabState?.TabEditorState is null || !currentTabState.HasFile)
            return;

        var path = currentTabState.TabEditorState.FilePath;
        // Opens only a file that exists on disk. A path that is empty or gone does nothing.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        ProcessLaunchHelper.OpenPath(path);
    }

    [RelayCommand]
    private void Base64Encode()
    {
        CurrentTabState?.TabEditorState?.Base64EncodeSelection();
    }

    [RelayCommand]
    private void Base64Decode()
    {
        CurrentTabState?.TabEditorState?.Base64DecodeSelection();
    }

    [RelayCommand]
    private void UppercaseSelection()
    {
        CurrentTabState?.TabEditorState?.UppercaseSelection();
    }

    [RelayCommand]
    private void LowercaseSelection()
    {
        CurrentTabState?.TabEditorState?.LowercaseSelection();
    }

    [RelayCommand]
    private void TitleCaseSelection()
    {
        CurrentTabState?.TabEditorState?.TitleCaseSelection();
    }

    [RelayCommand]
    private void Find()
    {
        CurrentTabState?.TabEditorState?.Find();
    }

    [RelayCommand]
    private void Replace()
    {
        CurrentTabState?.TabEditorState?.Replace();
    }

    [RelayCommand]
    private void AddNextOccurrence()
    {
        CurrentTabState?.TabEditorState?.AddNextOccurrence();
    }

    [RelayCommand]
    private async Task GoToLineAsync()
    {
        // The line count is refreshed before the dialog opens.
        CurrentTabState?.TabEditorState?.UpdateLineCount();

        var result = await GoToLineDialog.ShowAsync(CurrentFileName);
        // Line and column are 1-based. A cancelled dialog or a value of zero or less leaves the
        // caret where it is.
        if (result is null || result.Line <= 0 || result.Column <= 0)
            return;

        CurrentTabState?.TabEditorState?.GoToLineAndColumn(result.Line, result.Column);
    }

    [RelayCommand]
    private void ToggleBookmark()
    {
        var tabEditorState = CurrentTabState?.TabEditorState;
        if (tabEditorState is null)
            return;

        var result = tabEditorState.ToggleBookmarkAtCurrentLine();
        // A status message is shown only when the bookmarks panel is not set to open on bookmark
        // interactions, and only for a bookmark taken from an issue or an out-of-range request.
        if (result is not null &&
            !_settings.Current.ShowBookmarksPanelOnBookmarkInteractions &&
            (result.FromSpecificIssue || result.IsOutOfBounds))
        {
            FlashStatusMessage(
                result.FromSpecificIssue
                    ? "Bookmark set from issue"
                    : $"Bookmark set at row {result.RequestedLineNumber}");
        }
    }

    [RelayCommand]
    private void NextBookmark()
    {
        var tabEditorState = CurrentTabState?.TabEditorState;
        if (tabEditorState is null)
            return;

        var result = tabEditorState.GoToNextBookmark();
        if (result is not null &&
            !_settings.Current.ShowBookmarksPanelOnBookmarkInteractions)
        {
            FlashStatusMessage(
                result.BookmarkExists
                    ? PluralHelper.Pluralize("bookmark", result.ClampedLineNumber)
                    : "No bookmarks");
        }
    }

    [RelayCommand]
    private void PreviousBookmark()
    {
        var tabEditorState = CurrentTabState?.TabEditorState;
        if (tabEditorState is null)
            return;

        var result = tabEditorState.GoToPreviousBookmark();
        if (result is not null &&
            !_settings.Current.ShowBookmarksPanelOnBookmarkInteractions)
        {
            FlashStatusMessage(
                result.BookmarkExists
                    ? PluralHelper.Pluralize("bookmark", result.ClampedLineNumber)
                    : "No bookmarks");
        }
    }

    [RelayCommand]
    private void ClearBookmarks()
    {
        CurrentTabState?.TabEditorState?.ClearBookmarks();
    }

    [RelayCommand]
    private void SetSyntax(string? syntaxKey)
    {
        CurrentTabState?.TabEditorState?.SetSyntaxByKey(syntaxKey ?? "");
    }

    [RelayCommand]
    private void OpenFindPanel()
    {
        if (CurrentTabState?.TabEditorState is null || FindPanelState is null)
            return;

        // The welcome page is turned off so the editor that the find panel targets is on screen.
        CurrentTabState.IsViewingWelcomePage = false;

        FindPanelState.OpenForEditor(CurrentTabState.TabEditorState);
        HasActiveToolArea = true;
    }

    [RelayCommand]
    private void CloseFindPanel()
    {
        if (FindPanelState is null)
            return;

        FindPanelState.Close();
        CloseToolArea();
    }

    [RelayCommand]
    private void CloseToolArea()
    {
        // HasActiveToolArea is cleared only if a tool was actually open, so an already empty tool
        // area is left as it is.
        var hadVisibleTool = false;

        if (FindPanelState is not null && FindPanelState.IsOpen)
        {
            FindPanelState.Close();
            hadVisibleTool = true;
        }

        if (IsBookmarksPanelOpen)
        {
            IsBookmarksPanelOpen = false;
            hadVisibleTool = true;
        }

        if (hadVisibleTool)
        {
            HasActiveToolArea = false;
        }
    }

    [RelayCommand]
    private void HideToolbar()
    {
        IsToolbarVisible = false;
    }

    [RelayCommand]
    private void ToggleToolAreaPlacement()
    {
        ToolAreaPlacement = ToolAreaPlacement == ToolAreaPlacement.Bottom
            ? ToolAreaPlacement.Side
            : ToolAreaPlacement.Bottom;

        // Placement is stored as the enum's name, for example "Side".
        _settings.Update(s => s with
        {
            ToolAreaPlacement = ToolAreaPlacement.ToString()
        });
    }

    [RelayCommand]
    private void ShowBookmarksPanel()
    {
        if (CurrentTabState?.TabEditorState is null)
            return;

        // Only one tool is shown at a time, so the find panel closes before the bookmarks panel
        // opens.
        FindPanelState?.Close();

        SyncBookmarksPanelToCurrentHistorySelection();

        HasActiveToolArea = true;
        // These nonces are counters that only increase. Each call changes their value, so the
        // panel scrolls to the top and focuses search again even when it is already open.
        BookmarksPanelState.ScrollToTopRequestNonce++;
        BookmarksPanelState.FocusSearchRequestNonce++;
        IsBookmarksPanelOpen = true;
        // Entries are rebuilt after the panel is marked open, so the list matches the current
        // bookmarks.
        RefreshBookmarkEntries();
    }

    [RelayCommand]
    private void CloseBookmarksPanel()
    {
        IsBookmarksPanelOpen = false;
        HasActiveToolArea = false;
    }

    [RelayCommand]
    private void JumpToBookmark(BookmarkEntry? entry)
    {
        if (entry is null)
            return;

        // A bookmark in the current file only moves the caret. Other files must still exist on
        // disk.
        if (entry.IsCurrentFileBookmark)
        {
            CurrentTabState?.TabEditorState?.GoToLineAndColumn(entry.LineNumber, entry.ColumnNumber);
            return;
        }

        if (string.IsNullOrWhiteSpace(entry.FilePath) || !File.Exists(entry.FilePath))
            return;

        var tabState = FindTabStateByFilePath(entry.FilePath);
        if (tabState is not null)
        {
            // The tab is switched before navigating so the caret moves in the editor that is
            // visible. A file with no open tab is opened in a new tab, and the caret is not moved
            // to the bookmark.
            SwitchToTab(tabState);
            tabState.TabEditorState?.GoToLineAndColumn(entry.LineNumber, entry.ColumnNumber);
            return;
        }

        _ = OpenTextFileInNewTabAsync(entry.FilePath);
    }

    [RelayCommand]
    private void RemoveBookmarkEntry(BookmarkEntry? entry)
    {
        if (entry is null)
            return;

        if (entry.IsCurrentFileBookmark)
        {
            CurrentTabState?.TabEditorState?.RemoveBookmark(entry.BookmarkInstance);
            return;
        }

        if (string.IsNullOrWhiteSpace(entry.FilePath) || entry.BookmarkInstance is null)
            return;

        var tabState = FindTabStateByFilePath(entry.FilePath);
        tabState?.TabEditorState?.RemoveBookmark(entry.BookmarkInstance);

        // With no open tab, the saved bookmark records for this path are removed from settings,
        // not just this one bookmark. Paths are compared through FilePath.EqualsPath, not as raw
        // strings.
        if (tabState is null)
        {
            FilePath normalizedPath = new(entry.FilePath);
            var tabBookmarks = _settings.Current.TabBookmarks
                .Where(tabBookmark => !normalizedPath.EqualsPath(tabBookmark.FilePath))
                .ToArray();

            _settings.Update(s => s with { TabBookmarks = tabBookmarks });
        }
    }

    [RelayCommand]
    private void ClearBookmarksEverywhere()
    {
        foreach (var tabState in TabStates)
        {
            tabState.TabEditorState?.ClearBookmarks();
        }

        // Persisted bookmarks are cleared as well, so tabs that are closed lose theirs too.
        _settings.Update(s => s with { TabBookmarks = [] });
    }

    [RelayCommand]
    private void FindAll()
    {
        SearchPanelState.Mode = SearchPanelMode.Find;

        // The tree view runs its own search, and the grep below is skipped.
        if (SearchPanelState.UseTreeResultsView)
        {
            SearchPanelState.RunTreeSearch();
            return;
        }

        var hits = GrepService.Search(
            folder: SearchPanelState.SearchRoot,
            query: SearchPanelState.Query,
            options: SearchPanelState.GetGrepOptions());

        SearchPanelState.SetResults(hits, "results");
    }

    [RelayCommand]
    private void ReplaceAll()
    {
        SearchPanelState.Mode = SearchPanelMode.Replace;

        // In the tree view this runs only the search, and no replacement is made from here.
        if (SearchPanelState.UseTreeResultsView)
        {
            SearchPanelState.RunTreeSearch();
            return;
        }

        // Results are searched once before the replace and once after. The panel ends up showing
        // what still matches in the files after they are rewritten.
        var hits = GrepService.Search(
            folder: SearchPanelState.SearchRoot,
            query: SearchPanelState.Query,
            options: SearchPanelState.GetGrepOptions());

        SearchPanelState.SetResults(hits, "hits before replace");

        var summary = ReplaceInFilesService.Replace(
            folder: SearchPanelState.SearchRoot,
            searchText: SearchPanelState.Query,
            replaceWith: SearchPanelState.ReplacementText,
            options: SearchPanelState.GetGrepOptions());

        if (!SearchPanelState.UseTreeResultsView)
        {
            var refreshedHits = GrepService.Search(
                folder: SearchPanelState.SearchRoot,
                query: SearchPanelState.Query,
                options: SearchPanelState.GetGrepOptions());

            SearchPanelState.SetResults(refreshedHits, "hits after replace");
        }
    }

    [RelayCommand]
    private void OpenHit(SearchHit? hit)
    {
        if (hit is null)
            return;

        _ = OpenSearchHitAsync(hit);
    }

    [RelayCommand]
    private void ReinterpretEncoding(string? encodingName)
    {
        if (string.IsNullOrWhiteSpace(encodingName))
            return;

        // The encoding name is trimmed and lowercased before lookup, so " UTF-8" and "utf-8" are
        // treated the same. Blank names do nothing.
        CurrentTabState?.TabEditorState?.ReinterpretEncoding(
            encodingName.Trim().ToLowerInvariant());

        // The document is saved right away, without awaiting, so the encoding change is written to
        // the file on disk.
        _ = PerformSaveActiveDocumentAsync();
    }

    [RelayCommand]
    private void ConvertEncoding(string? encodingName)
    {
        if (string.IsNullOrWhiteSpace(encodingName))
            return;

        CurrentTabState?.TabEditorState?.ConvertEncoding(
            encodingName.Trim().ToLowerInvariant());

        _ = PerformSaveActiveDocumentAsync();
    }

    [RelayCommand]
    private void ConvertEol(string? lineEnding)
    {
        // A line ending that cannot be parsed does nothing and does not trigger a save.
        if (!LineEndingExtensions.TryParse(lineEnding, out var parsed))
            return;

        CurrentTabState?.TabEditorState?.ConvertDocumentLineEndings(parsed);
        _ = PerformSaveActiveDocumentAsync();
    }

    [RelayCommand]
    private void SetIndentation(string? indentationMode)
    {
        // A null mode is passed on unchanged. The save that follows writes the new indentation to
        // disk.
        CurrentTabState?.TabEditorState?.SetIndentationMode(indentationMode);
        _ = PerformSaveActiveDocumentAsync();
    }

    [RelayCommand]
    private void FormatJson()
    {
        if (CurrentTabState?.TabEditorState is null)
            return;

        var currentText = CurrentTabState.TabEditorState.GetText();
        // The whole document is formatted. On invalid JSON the text stays untouched and only the
        // error is shown. The message box is not awaited.
        if (!TryFormatJson(currentText, out var formattedText, out var errorMessage))
        {
            _ = MessageBoxView.ShowAsync(
                "Format JSON",
                $"The current file does not contain valid JSON.\n\n{errorMessage}");
            return;
        }

        ReplaceCurrentDocumentText(formattedText);
    }

    [RelayCommand]
    private void FormatXml()
    {
        if (CurrentTabState?.TabEditorState is null)
            return;

        var currentText = CurrentTabState.TabEditorState.GetText();
        // Same rule as JSON: invalid XML leaves the document untouched and shows the error.
        if (!TryFormatXml(currentText, out var formattedText, out var errorMessage))
        {
            _ = MessageBoxView.ShowAsync(
                "Format XML",
                $"The current file does not contain valid XML.\n\n{errorMessage}");
            return;
        }

        ReplaceCurrentDocumentText(formattedText);
    }

    [RelayCommand]
    private void SetTheme(string? themeKey)
    {
        // A null key is normalized as an empty string. Only the normalized key is saved to
        // settings.
        _settings.Update(s => s with
        {
            ThemeKey = EditorThemeOptions.NormalizeKey(themeKey ?? "")
        });
    }
}
