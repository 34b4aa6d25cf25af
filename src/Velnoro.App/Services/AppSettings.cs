using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velnoro.App.Services;

/// <summary>The user's settings, as stored in the settings file.</summary>
public sealed class AppSettings
{
    public bool ShowWhitespace { get; set; }

    public bool ToolAreaAtBottom { get; set; }

    /// <summary>
    /// Null lists are left out of the file instead of being written as null. A file without the key
    /// reads back as null, which stands for "not set".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? RecentFiles { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ToolbarItemSetting>? ToolbarItems { get; set; }

    public bool FileListTable { get; set; }

    public bool NewFilesAtTop { get; set; }

    public bool OpenDiffInWindow { get; set; }

    public string Theme { get; set; } = "doom";

    /// <summary>
    /// A comma-separated fallback list in one string, tried in order until an installed font
    /// matches.
    /// </summary>
    public string FontFamily { get; set; } = "Cascadia Code,CaskaydiaMono Nerd Font,Consolas,Menlo,monospace";

    public string UiFontFamily { get; set; } = "";

    public double FontSize { get; set; } = 14;

    public bool WordWrap { get; set; } = true;

    public bool ShowLineNumbers { get; set; } = true;

    public bool TabsToSpaces { get; set; } = true;

    public int IndentSize { get; set; } = 4;

    public double ZoomPercent { get; set; } = 100;

    public string DefaultSaveDirectory { get; set; } = "";

    /// <summary>
    /// Starts empty rather than null, so lookups work on a fresh settings object.
    /// </summary>
    public Dictionary<string, string> Shortcuts { get; set; } = new();

    public bool ToolbarVisible { get; set; } = true;

    public bool HighlightOccurrences { get; set; } = true;

    /// <summary>
    /// Starts as a fresh instance, so a file without this section still yields the distraction-free
    /// defaults.
    /// </summary>
    public DistractionFreeSettings DistractionFree { get; set; } = new();
}

/// <summary>A user-configurable toolbar button.</summary>
public sealed class ToolbarItemSetting
{
    public string Id { get; set; } = "";

    /// <summary>Pinned to the top row; anything not pinned sits on the line below.</summary>
    public bool Pinned { get; set; }
}

/// <summary>The settable part of the distraction-free state.</summary>
public sealed class DistractionFreeSettings
{
    /// <summary>Show line numbers; off by default.</summary>
    public bool LineNumbers { get; set; } = false;

    public bool RuledLines { get; set; } = true;

    public bool SideRules { get; set; } = true;

    public double PageWidth { get; set; } = 820;

    /// <summary>Font family for distraction-free; empty keeps the editor's own.</summary>
    public string Font { get; set; } = "";
}
