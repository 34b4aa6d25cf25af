using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Velnoro.App.Views;

/// <summary>
/// Multiple selection: once you deliberately ask (⌘D) for something to be
/// done in more than one place, typing/deleting appears in all of them at
/// once, and the gap closes by itself while you type.
///
/// Selection-based multi-caret is the wrong model for this: TextArea binds
/// typing, deletion, arrows and shift-selection to whatever a selection is,
/// so extra carets either cannot exist without the edit operations
/// faithfully reimplementing all of that per caret (major upkeep, risk to
/// the proven single-caret editing) or exist cosmetically only. This edits
/// each marked location directly through the document:
/// one action is computed once and then replayed at every location, which
/// differs from selection-based multi-caret only by being strictly more
/// transactional (nothing mid-flight is ever half-applied). Edits are
/// therefore still atomic with the intervened action: one undo undoes all
/// copies at once (an undo group is opened at the first intercepted edit
/// and closed on the next action).
///
/// The unit of growth is a WORD: from a caret, the word under it; after
/// that, ⌘D adds the next occurrence of the whole group (the standard
/// contract) until the document stops offering the group: then the circle
/// closes visually; one further ⌘D colours the circle so you can see where
/// you are, and the next ⌘D changes nothing rather than rolling back
/// around. Arrows drop back to single-caret editing.
/// </summary>
public sealed class MultiEditController : IBackgroundRenderer
{
    public enum AddResult { Started, Extended, NoWordAtCaret, FullCircle, NoDocument, CompletedCircle }

    /// An occurrence: the start and end anchors carry each location's own
    /// history. Both anchors survive full deletion and move with surviving
    /// neighbours.
    private sealed record Segment(TextAnchor Start, TextAnchor End);

    private readonly TextEditor _editor;
    private readonly List<Segment> _segments = new();
    private bool _replaying;
    // Set from TextEntering to TextEntered: the TextArea's own edit of the primary while typing.
    private bool _entering;

    /// <summary>
    /// A first call with a selection takes that exact text, otherwise the word under the caret.
    /// Later calls search on from the end of the most recently added segment.
    /// </summary>
    public AddResult AddNextOccurrence()
    {
        var doc = _editor.Document;
        if (doc == null) return AddResult.NoDocument;
        string needle;
        if (_segments.Count == 0)
        {
            var (at, len) = _editor.SelectionLength > 0
                ? (_editor.SelectionStart, _editor.SelectionLength)
                : WordAt(_editor.CaretOffset);
            if (len == 0) return AddResult.NoWordAtCaret;
            Track(at, len);
            SelectPrimary();
            // A word that occurs only once is already the whole group, so the very first call can
            // complete the circle.
            if (NoneLeftAfter(doc, SegmentText(_segments[^1]))) return MarkComplete();
            return AddResult.Started;
        }
        needle = SegmentText(_segments[^1]);
        // Typing can empty the segments. An empty needle would match everywhere, so the group is
        // dropped instead.
        if (needle.Length == 0) { Clear(); return AddResult.NoWordAtCaret; }
        var next = FindNext(doc.Text, needle, _segments[^1].End.Offset);
        // A hit on an already marked start means the search has wrapped round onto the group, so
        // nothing new is added.
        if (next < 0 || _segments.Any(s => s.Start.Offset == next))
            return MarkComplete();
        Track(next, needle.Length);
        SelectPrimary();
        // The gap that closes while typing: the moment the document
        // stops offering the group (coverage), the circle marks itself
        // complete. The next ⌘D then does nothing — it never rolls
        // back.
        if (NoneLeftAfter(doc, needle)) return MarkComplete();
        return AddResult.Extended;
    }

    /// True when searching on from the last segment offers nothing new:
    /// no further hit at all, or the wrap-around lands on a marked start.
    private bool NoneLeftAfter(TextDocument doc, string text)
    {
        // An empty needle never counts as covered, because IndexOf would match it at every offset.
        if (text.Length == 0) return false;
        var after = FindNext(doc.Text, text, _segments[^1].End.Offset);
        // The wrap-around hit is the circle's start: every marked start
        // means the group is covered.
        return after < 0 || _segments.Any(s => s.Start.Offset == after);
    }

    private AddResult MarkComplete()
    {
        // Only the first completing call reports CompletedCircle and recolours. Every later call
        // reports FullCircle and changes nothing.
        var newlyComplete = !IsComplete;
        if (newlyComplete) { IsComplete = true; Redraw(); }
        return newlyComplete ? AddResult.CompletedCircle : AddResult.FullCircle;
    }

    public void Clear()
    {
        // The undo group is closed before the early return, so even an empty controller never
        // leaves a group open.
        CloseUndoGroup();
        IsComplete = false;
        if (_segments.Count == 0) return;
        _segments.Clear();
        Redraw();
    }

    /// Everything inside one edit is one undo unit: open a resp. close
    /// the group around a batch of edits (covers the intercepted
    /// editing action's own deletions too, because they are emitted
    /// synchronously while handling the key, before control returns).
    private bool _undoGroupOpen;

    private void OpenUndoGroup()
    {
        if (_undoGroupOpen) return;
        _editor.Document.UndoStack.StartUndoGroup();
        _undoGroupOpen = true;
    }

    public MultiEditController(TextEditor editor)
    {
        _editor = editor;
        _editor.TextArea.TextEntering += OnTextEntering;
        _editor.TextArea.TextEntered += OnTextEntered;
        _editor.TextArea.AddHandler(InputElement.KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);
        _editor.TextArea.Caret.PositionChanged += OnCaretMoved;
        // Any other edit (paste, cut, indent...) changes one location only, so the group ends.
        _editor.TextChanged += (_, _) => { if (!_replaying && !_entering && IsActive) Clear(); };
        _editor.TextArea.TextView.BackgroundRenderers.Add(this);
    }

    /// More than one segment: the initial word plus at least one more.
    public bool IsActive => Prune() > 1;

    /// Removes collapsed segments (deletion consumed them) and reports the
    /// remaining count.
    private int Prune()
    {
        // A segment whose anchor is deleted is dropped here. Every reader of IsActive prunes
        // first.
        _segments.RemoveAll(s => s.Start.IsDeleted || s.End.IsDeleted);
        return _segments.Count;
    }
    private void CloseUndoGroup()
    {
        if (!_undoGroupOpen) return;
        _undoGroupOpen = false;
        _editor.Document.UndoStack.EndUndoGroup();
    }

    private void OnTextEntering(object? sender, TextInputEventArgs e)
    {
        if (!IsActive || _replaying || string.IsNullOrEmpty(e.Text)) return;
        _entering = true;
        OpenUndoGroup();
        // The primary is always the last segment added, and it is the one the TextArea edits
        // itself.
        var primary = _segments[^1];
        // Typing over the selection replaces it; only a matching selection
        // means typing at the mirrored location.
        if (_editor.SelectionLength == 0) return;
        if (_editor.SelectionStart != primary.Start.Offset ||
            _editor.SelectionLength != primary.End.Offset - primary.Start.Offset)
        {
            Clear();
            return;
        }
        // The selected original => replace it at every location, from
        // the bottom up so offsets above stay valid.
        Replay(doc =>
        {
            // The primary is left out because the TextArea replaces its own selection. The others
            // are removed last first, so earlier offsets are untouched while the loop runs.
            foreach (var s in Enumerable.Reverse(_segments.Take(_segments.Count - 1).ToList()))
            {
                var len = s.End.Offset - s.Start.Offset;
                if (len > 0) doc.Remove(s.Start.Offset, len);
            }
        });
    }

    private void OnTextEntered(object? sender, TextInputEventArgs e)
    {
        _entering = false;
        if (!IsActive || _replaying || string.IsNullOrEmpty(e.Text)) return;
        var primary = _segments[^1];
        // Offset of the typed text inside the primary. Example: primary at 10, "ab" typed leaving
        // the caret at 14, gives 14 - 2 - 10 = 2.
        var relative = _editor.CaretOffset - e.Text.Length - primary.Start.Offset;
        if (relative < 0) { Clear(); return; }
        Replay(doc =>
        {
            // Offsets are read from the anchors on each pass, so an insert at one segment shifts
            // the anchors of later segments with it.
            foreach (var s in _segments.Take(_segments.Count - 1).ToList())
                doc.Insert(s.Start.Offset + relative, e.Text);
        });
        // Typing a character ends the undo unit, so each keystroke at every location undoes in one
        // step.
        CloseUndoGroup();
    }

    /// Backspace/Delete at every location. Runs in the tunnel so the
    /// TextArea's own single-caret backspace never sees the key. A whole
    /// surrogate pair goes together on both sides (a half surrogate is
    /// invalid text); any other state (selection, arrows...) drops back
    /// to single-caret editing untouched.
    private void OnKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        // Any key ends a pending group, so the next action starts a fresh undo unit. Keys arriving
        // during replay leave it open.
        if (!_replaying) CloseUndoGroup();
        if (!IsActive) return;
        if (e.Key == Key.Escape)
        {
            Clear();
            // Escape only leaves multi-editing; it goes no further.
            e.Handled = true;
            return;
        }
        // Enter is not handled. The newline goes through normal single-caret editing once the
        // group is dropped.
        if (e.Key == Key.Enter) { Clear(); return; }
        if (e.Key != Key.Back && e.Key != Key.Delete) return;
        if (_editor.SelectionLength > 0) { Clear(); return; }
        var primary = _segments[^1];
        var caret = _editor.CaretOffset;
        var relative = caret - primary.Start.Offset;
        // Backspace removes the char before the caret, Delete the one at it. Example: caret at
        // start+3 gives 2 for Back and 3 for Delete.
        var deleteAt = e.Key == Key.Back ? relative - 1 : relative;
        // A deletion that would reach outside the primary cannot be mirrored exactly, so the
        // controller drops to single-caret editing.
        if (deleteAt < 0 || primary.Start.Offset + deleteAt >= primary.End.Offset)
        {
            Clear();
            return;
        }
        var word = _editor.Document.GetText(
            primary.Start.Offset, primary.End.Offset - primary.Start.Offset);
        var deleteLen = 1;
        if (e.Key == Key.Back)
        {
            // Backspace joins the pair: deleting starting at the low
            // surrogate.
            if (char.IsLowSurrogate(word[deleteAt]) && deleteAt > 0 && char.IsHighSurrogate(word[deleteAt - 1]))
            {
                deleteAt--;
                deleteLen = 2;
            }
        }
        else if (char.IsHighSurrogate(word[deleteAt]) && deleteAt + 1 < word.Length && char.IsLowSurrogate(word[deleteAt + 1]))
        {
            deleteLen = 2;
        }
        // This check repeats the bounds test after a surrogate pair has widened deleteLen to 2.
        if (primary.Start.Offset + deleteAt + deleteLen > primary.End.Offset)
        {
            Clear();
            return;
        }
        // The key is marked handled only once the deletion is known to be mirrorable, so the
        // TextArea's own deletion never runs as well.
        e.Handled = true;
        Replay(doc =>
        {
            // The primary is included here, and segments are processed last first so earlier
            // offsets stay valid.
            foreach (var s in Enumerable.Reverse(_segments).ToList())
                doc.Remove(s.Start.Offset + deleteAt, deleteLen);
        });
        // The caret is set after the replay because _replaying is false again, and OnCaretMoved
        // then finds it inside the primary.
        _editor.CaretOffset = primary.Start.Offset + deleteAt;
    }

    private void Replay(Action<TextDocument> apply)
    {
        _replaying = true;
        try
        {
            // RunUpdate batches all copies into one document update.
            using (_editor.Document.RunUpdate())
                apply(_editor.Document);
        }
        finally
        {
            // The flag is reset in finally, so an exception during replay never leaves the
            // handlers permanently muted.
            _replaying = false;
        }
        Redraw();
    }

    /// A caret outside the primary's range exits: exactness over growth.
    private void OnCaretMoved(object? sender, EventArgs e)
    {
        if (_replaying || Prune() == 0) return;
        var primary = _segments[^1];
        var caret = _editor.CaretOffset;
        // A caret exactly at the end is still inside, because typing at the word's end must keep
        // mirroring.
        if (caret < primary.Start.Offset || caret > primary.End.Offset)
        {
            Clear();
        }
    }

    private void Track(int offset, int length)
    {
        var start = _editor.Document.CreateAnchor(offset);
        // With these movement types, text inserted at either edge lands inside the segment rather
        // than next to it.
        start.MovementType = AnchorMovementType.BeforeInsertion; // growth at the edge stays inside
        start.SurviveDeletion = true;                            // emptiness is a state, not death
        var end = _editor.Document.CreateAnchor(offset + length);
        end.MovementType = AnchorMovementType.AfterInsertion;    // growth at the edge stays inside
        end.SurviveDeletion = true;
        _segments.Add(new Segment(start, end));
        Redraw();
    }

    /// Only the primary's document selection is ours to show: it is
    /// selected, the caret goes to its end and is brought into view.
    private void SelectPrimary()
    {
        var primary = _segments[^1];
        _editor.Select(primary.Start.Offset, primary.End.Offset - primary.Start.Offset);
        _editor.TextArea.Caret.Offset = primary.End.Offset;
        _editor.TextArea.Caret.BringCaretToView();
    }

    private string SegmentText(Segment s) =>
        _editor.Document.GetText(s.Start.Offset, Math.Max(0, s.End.Offset - s.Start.Offset));

    /// The word under the caret: word characters around it, empty where
    /// there is none.
    private (int At, int Length) WordAt(int offset)
    {
        bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_';
        var doc = _editor.Document;
        var start = offset;
        while (start > 0 && IsWord(doc.GetCharAt(start - 1))) start--;
        var end = offset;
        while (end < doc.TextLength && IsWord(doc.GetCharAt(end))) end++;
        return (start, end - start);
    }

    private int FindNext(string text, string needle, int from)
    {
        // The start is clamped because IndexOf throws when it is past the end of the text.
        var hit = text.IndexOf(needle, Math.Min(from, text.Length), StringComparison.Ordinal);
        if (hit >= 0) return hit;
        // The search wraps round to the top, which NoneLeftAfter and the caller read as a hit on
        // the group's own start.
        return text.IndexOf(needle, 0, StringComparison.Ordinal); // wraps round
    }

    // -- visualisation ---

    public IBrush OutlineBrush { get; set; } = new SolidColorBrush(Color.FromArgb(0xFF, 0x7A, 0xA8, 0x7A), 1);
    public IBrush CompleteBrush { get; set; } = new SolidColorBrush(Color.FromArgb(0xFF, 0x9A, 0xD8, 0x9A), 1); // green

    internal bool IsComplete { get; private set; }

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_segments.Count == 0) return;
        // One pen is shared by all segments. It turns green once the circle is complete.
        var pen = new Pen(IsComplete ? CompleteBrush : OutlineBrush, 1);
        foreach (var s in _segments)
        {
            var builder = new BackgroundGeometryBuilder { CornerRadius = 2 };
            builder.AddSegment(textView, new TextSegment
            {
                StartOffset = s.Start.Offset,
                EndOffset = Math.Max(s.Start.Offset, s.End.Offset)
            });
            var geo = builder.CreateGeometry();
            if (geo is not null) drawingContext.DrawGeometry(null, pen, geo);
        }
    }

    private void Redraw() => _editor.TextArea.TextView.InvalidateLayer(Layer);
}
