using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;

namespace Velnoro.App.Services;

/// <summary>
/// One rebindable shortcut. <see cref="Id"/> is the view model's command name with a lowercase
/// first letter ("save" drives SaveCommand); <see cref="DefaultGesture"/> is KeyGesture text.
/// </summary>
public sealed record KeymapDefinition(string Id, string Label, string DefaultGesture);

/// <summary>The app's keyboard shortcuts: the defaults, and the user's overrides on top.</summary>
public static class Keymap
{
    /// <summary>
    /// Every command that has a shortcut. Editor-native keys (clipboard, undo) stay with the
    /// editor and are not listed. "D0" is the 0 key, since a bare "0" parses as no key at all.
    /// </summary>
    public static readonly IReadOnlyList<KeymapDefinition> Definitions = new KeymapDefinition[]
    {
        // File
        new("newDocument", "New", "Ctrl+N"),
        new("open", "Open", "Ctrl+O"),
        new("save", "Save", "Ctrl+S"),
        new("saveAs", "Save As", "Ctrl+Shift+S"),
        new("saveAll", "Save All", "Ctrl+Alt+S"),
        new("closeActiveDocument", "Close Document", "Ctrl+W"),
        new("nextDocument", "Next Document", "Ctrl+PageDown"),
        new("previousDocument", "Previous Document", "Ctrl+PageUp"),
        new("openSettings", "Settings", "Ctrl+OemComma"),
        new("quit", "Quit", "Ctrl+Q"),

        // Edit
        new("addNextOccurrence", "Select Next Occurrence", "Ctrl+D"),
        new("duplicateLine", "Duplicate Line", "Ctrl+Shift+D"),
        new("deleteLine", "Delete Line", "Ctrl+Shift+K"),
        new("moveLineUp", "Move Line Up", "Ctrl+Up"),
        new("moveLineDown", "Move Line Down", "Ctrl+Down"),
        new("insertDateTime", "Insert Date/Time", "F5"),

        // Search
        new("find", "Find", "Ctrl+F"),
        new("replace", "Replace", "Ctrl+H"),
        new("openFindPanel", "Find in Open Files", "Ctrl+Shift+F"),
        new("goToLine", "Go to Line", "Ctrl+G"),
        new("toggleBookmark", "Toggle Bookmark", "Ctrl+F2"),
        new("nextBookmark", "Next Bookmark", "F2"),
        new("previousBookmark", "Previous Bookmark", "Shift+F2"),

        // View
        new("toggleDistractionFree", "Distraction-Free", "F11"),
        new("toggleMarkdownPreview", "Markdown Preview", "Ctrl+Shift+M"),
        new("fontBigger", "Bigger Text", "Ctrl+OemPlus"),
        new("fontSmaller", "Smaller Text", "Ctrl+OemMinus"),
        new("fontReset", "Reset Text Size", "Ctrl+D0"),
    };

    /// <summary>
    /// The keys in force for <paramref name="id"/>: the user's override, else the default, as
    /// KeyGesture.ToString text (the form the settings dialog stores and compares).
    /// </summary>
    public static string EffectiveGesture(AppSettings settings, string id)
    {
        var text = settings.Shortcuts.TryGetValue(id, out var own)
            ? own
            : Definitions.First(d => d.Id == id).DefaultGesture;
        return KeyGesture.Parse(text).ToString();
    }
}
