using System;
using System.Collections.Generic;

namespace Velnoro.Core.Session;

/// <summary>
/// One open document as the session remembers it. Nullable members mean "not recorded": the
/// restore then falls back to the file, the buffer, or a guess.
/// </summary>
public sealed class SessionDocument
{
    /// <summary>Also names the document's buffer in the <see cref="SessionStore"/>.</summary>
    public Guid Id { get; set; }
    public string? FilePath { get; set; }
    public string? UntitledName { get; set; }
    public bool IsDirty { get; set; }
    public int CaretOffset { get; set; }
    public string? Syntax { get; set; }
    public int OpenSeq { get; set; }

    /// <summary>1-based line numbers; null when the document has none.</summary>
    public List<int>? Bookmarks { get; set; }
    public bool Pinned { get; set; }
    public bool? IndentTabs { get; set; }
    public int? IndentSize { get; set; }

    /// <summary>An encoding name as <see cref="Text.DoomEncodings"/> spells it.</summary>
    public string? Encoding { get; set; }

    /// <summary>"CRLF" or "LF", as <see cref="Text.Eol"/> spells it.</summary>
    public string? Eol { get; set; }
    public DateTime? CreatedUtc { get; set; }
    public DateTime? SavedUtc { get; set; }
    public DateTime? ModifiedUtc { get; set; }

    /// <summary>The file's write time when last seen, so a restart can tell an outside change from clock noise.</summary>
    public DateTime? DiskWriteTimeUtc { get; set; }
}
