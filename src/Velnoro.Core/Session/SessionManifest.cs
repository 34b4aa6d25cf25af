using System;
using System.Collections.Generic;

namespace Velnoro.Core.Session;

/// <summary>
/// The saved layout of a session: the panes, which documents each holds, and the documents
/// themselves. Buffer texts are stored apart from it (see <see cref="SessionStore"/>). Lists start
/// empty, so a blank manifest restores as one empty pane.
/// </summary>
public sealed class SessionManifest
{
    public int PaneCount { get; set; }
    public int ActivePane { get; set; }

    /// <summary>Per pane, its active document; null when none is saved (an empty pane, a diff tab).</summary>
    public List<Guid?> ActiveByPane { get; set; } = new();
    public List<bool> PreviewByPane { get; set; } = new();
    public List<double> SharesByPane { get; set; } = new();
    public List<List<Guid>> DocsByPane { get; set; } = new();

    /// <summary>The side tool left open: "find", "bookmarks", or null.</summary>
    public string? OpenTool { get; set; }

    /// <summary>Null in manifests written before the recent list moved here from the settings.</summary>
    public List<string>? RecentFiles { get; set; }
    public int NextUntitled { get; set; }
    public int NextOpenSeq { get; set; }
    public List<SessionDocument> Documents { get; set; } = new();
}
