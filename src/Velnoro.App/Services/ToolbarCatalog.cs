/*
 * Holds the fixed list of commands a toolbar button may invoke, each with its id, visible label,
 * menu group and icon resource key, plus the strip used before any configuration exists. Find
 * resolves a stored id to its ToolbarCommand by scanning All, giving null for anything not listed,
 * including the separator id. Every id in Defaults appears in All, each paired with a pinned flag.
 * Icon keys mostly follow "DoomIcon" plus the id; NewDocument, SplitRight and
 * ToggleMarkdownPreview use other keys.
 */
namespace Velnoro.App.Services;

/// <summary>
/// One toolbar button the user may place.
///
/// The set is closed on purpose: only the commands listed here may be offered in Settings, so a
/// typo or a stale name in the hand-editable profile cannot draw a button that does nothing.
///
/// <see cref="Menu"/> is where the command lives in the menu bar, shown so the user can connect a
/// button back to the menu it copied.
/// </summary>
public sealed record ToolbarCommand(string Id, string Label, string Menu, string? IconKey = null);

/// <summary>
/// All is the single source for both lookup and listing, so a command added here becomes findable
/// and placeable at once; the order of All is the order entries are grouped by menu.
/// </summary>
public static class ToolbarCatalog
{
    /// <summary>The separator is not a command; it is a gap between groups of buttons.</summary>
    public const string SeparatorId = "|";

    /// <summary>
    /// Matching uses string ==, which is ordinal and case-sensitive: "Save" finds the Save command,
    /// "save" gives null. SeparatorId "|" also gives null, so a separator entry has to be
    /// recognised before lookup.
    /// </summary>
    public static ToolbarCommand? Find(string id)
    {
        // A plain pass over a few dozen entries; no dictionary is built, so each lookup costs one
        // scan, and if an id were listed twice the first entry would win.
        foreach (var command in All)
        {
            if (command.Id == id)
            {
                return command;
            }
        }

        // Null is how an unknown or stale id from a hand-edited profile is rejected instead of
        // drawing a button with no command behind it.
        return null;
    }

    /// <summary>
    /// Grouped in menu order File, Edit, Search, View, Format, Tools; each entry's Menu value
    /// matches the group comment above it. Labels are display text and may differ from ids, e.g.
    /// "UppercaseSelection" shows as "UPPERCASE" and "OpenFindPanel" as "Find in Open Files", so
    /// lookups go by Id only.
    /// </summary>
    public static readonly IReadOnlyList<ToolbarCommand> All = new[]
    {
        // File
        new ToolbarCommand("NewDocument", "New", "File", "DoomIconNew"),
        new ToolbarCommand("Open", "Open", "File", "DoomIconOpen"),
        new ToolbarCommand("Save", "Save", "File", "DoomIconSave"),
        new ToolbarCommand("SaveAs", "Save As", "File", "DoomIconSaveAs"),
        new ToolbarCommand("SaveAll", "Save All", "File", "DoomIconSaveAll"),
        new ToolbarCommand("CompareWithSaved", "Compare with Saved", "File", "DoomIconCompareWithSaved"),
        new ToolbarCommand("OpenInBrowser", "Open in Browser", "File", "DoomIconOpenInBrowser"),
        new ToolbarCommand("CloseActiveDocument", "Close Document", "File", "DoomIconCloseActiveDocument"),
        new ToolbarCommand("CloseAllButPinned", "Close All but Pinned", "File", "DoomIconCloseAllButPinned"),
        new ToolbarCommand("OpenSettings", "Settings", "File", "DoomIconOpenSettings"),

        // Edit
        new ToolbarCommand("Undo", "Undo", "Edit", "DoomIconUndo"),
        new ToolbarCommand("Redo", "Redo", "Edit", "DoomIconRedo"),
        new ToolbarCommand("Cut", "Cut", "Edit", "DoomIconCut"),
        new ToolbarCommand("Copy", "Copy", "Edit", "DoomIconCopy"),
        new ToolbarCommand("Paste", "Paste", "Edit", "DoomIconPaste"),
        new ToolbarCommand("SelectAll", "Select All", "Edit", "DoomIconSelectAll"),
        new ToolbarCommand("ExtendSelection", "Extend Selection", "Edit", "DoomIconExtendSelection"),
        new ToolbarCommand("ShrinkSelection", "Shrink Selection", "Edit", "DoomIconShrinkSelection"),
        new ToolbarCommand("AddNextOccurrence", "Select Next Occurrence", "Edit", "DoomIconAddNextOccurrence"),
        new ToolbarCommand("DuplicateLine", "Duplicate Line", "Edit", "DoomIconDuplicateLine"),
        new ToolbarCommand("DeleteLine", "Delete Line", "Edit", "DoomIconDeleteLine"),
        new ToolbarCommand("MoveLineUp", "Move Line Up", "Edit", "DoomIconMoveLineUp"),
        new ToolbarCommand("MoveLineDown", "Move Line Down", "Edit", "DoomIconMoveLineDown"),
        new ToolbarCommand("UppercaseSelection", "UPPERCASE", "Edit", "DoomIconUppercaseSelection"),
        new ToolbarCommand("LowercaseSelection", "lowercase", "Edit", "DoomIconLowercaseSelection"),
        new ToolbarCommand("TitleCaseSelection", "Title Case", "Edit", "DoomIconTitleCaseSelection"),
        new ToolbarCommand("SortLinesAscending", "Sort Ascending", "Edit", "DoomIconSortLinesAscending"),
        new ToolbarCommand("SortLinesDescending", "Sort Descending", "Edit", "DoomIconSortLinesDescending"),
        new ToolbarCommand("SortLinesUnique", "Sort Unique", "Edit", "DoomIconSortLinesUnique"),
        new ToolbarCommand("RemoveDuplicateLines", "Remove Duplicates", "Edit", "DoomIconRemoveDuplicateLines"),
        new ToolbarCommand("RemoveEmptyLines", "Remove Empty Lines", "Edit", "DoomIconRemoveEmptyLines"),
        new ToolbarCommand("TrimTrailingWhitespace", "Trim Trailing", "Edit", "DoomIconTrimTrailingWhitespace"),
        new ToolbarCommand("JoinLines", "Join Lines", "Edit", "DoomIconJoinLines"),

        // Search
        new ToolbarCommand("Find", "Find", "Search", "DoomIconFind"),
        new ToolbarCommand("Replace", "Replace", "Search", "DoomIconReplace"),
        new ToolbarCommand("OpenFindPanel", "Find in Open Files", "Search", "DoomIconOpenFindPanel"),
        new ToolbarCommand("GoToLine", "Go to Line", "Search", "DoomIconGoToLine"),
        new ToolbarCommand("ToggleBookmark", "Toggle Bookmark", "Search", "DoomIconToggleBookmark"),
        new ToolbarCommand("NextBookmark", "Next Bookmark", "Search", "DoomIconNextBookmark"),
        new ToolbarCommand("PreviousBookmark", "Previous Bookmark", "Search", "DoomIconPreviousBookmark"),
        new ToolbarCommand("ClearBookmarks", "Clear Bookmarks", "Search", "DoomIconClearBookmarks"),
        new ToolbarCommand("ShowBookmarksPanel", "Show Bookmarks", "Search", "DoomIconShowBookmarksPanel"),

        // View
        new ToolbarCommand("ToggleDistractionFree", "Distraction-Free", "View", "DoomIconToggleDistractionFree"),
        new ToolbarCommand("ToggleMarkdownPreview", "Markdown Preview", "View", "DoomIconEye"),
        new ToolbarCommand("FoldAll", "Fold All", "View", "DoomIconFoldAll"),
        new ToolbarCommand("UnfoldAll", "Unfold All", "View", "DoomIconUnfoldAll"),
        new ToolbarCommand("SplitRight", "Split Right", "View", "DoomIconSplit"),
        new ToolbarCommand("CloseActivePane", "Close Pane", "View", "DoomIconCloseActivePane"),
        new ToolbarCommand("MoveToOtherPane", "Move to Other Pane", "View", "DoomIconMoveToOtherPane"),
        new ToolbarCommand("DuplicateToOtherPane", "Duplicate to Other Pane", "View", "DoomIconDuplicateToOtherPane"),
        new ToolbarCommand("FontBigger", "Bigger Text", "View", "DoomIconFontBigger"),
        new ToolbarCommand("FontSmaller", "Smaller Text", "View", "DoomIconFontSmaller"),
        new ToolbarCommand("FontReset", "Reset Text Size", "View", "DoomIconFontReset"),
        new ToolbarCommand("ToggleToolAreaPlacement", "Tool Area Placement", "View", "DoomIconToggleToolAreaPlacement"),

        // Format
        new ToolbarCommand("FormatJson", "Format JSON", "Format", "DoomIconFormatJson"),
        new ToolbarCommand("FormatXml", "Format XML", "Format", "DoomIconFormatXml"),
        new ToolbarCommand("ConvertIndentToSpaces", "Indent → Spaces", "Format", "DoomIconConvertIndentToSpaces"),
        new ToolbarCommand("ConvertIndentToTabs", "Indent → Tabs", "Format", "DoomIconConvertIndentToTabs"),

        // Tools
        new ToolbarCommand("Base64Encode", "Base64 Encode", "Tools", "DoomIconBase64Encode"),
        new ToolbarCommand("Base64Decode", "Base64 Decode", "Tools", "DoomIconBase64Decode"),
    };

    /// <summary>The unconfigured strip.</summary>
    public static readonly IReadOnlyList<(string Id, bool Pinned)> Defaults = new[]
    {
        ("NewDocument", true), ("Open", true), ("Save", true), ("SaveAll", true),
        ("Undo", false), ("Redo", false), ("Find", false), ("SplitRight", false),
        ("ToggleMarkdownPreview", false), ("FormatJson", false),
    };
}
