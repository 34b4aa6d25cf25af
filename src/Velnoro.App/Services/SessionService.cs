using Avalonia.Threading;
using Velnoro.Core.Session;

namespace Velnoro.App.Services;

/// <summary>
/// Keeps the <see cref="SessionStore"/> in lock-step with the editor.
///
/// The session is not saved on a fixed interval. It is saved when something changes and the editor
/// then goes quiet for a moment. That pause keeps typing fast, and the debounce turns a burst of
/// changes (say, joining two panes) into a single write instead of one per change.
///
/// Each pass writes the buffers whose text changed since the last write, then the manifest.
/// </summary>
public sealed class SessionService
{
    /// <summary>
    /// A pause, not a timer: <see cref="DispatcherTimer"/> is restarted on every change, so the save
    /// lands once the user stops, not every N seconds while they keep typing. Short enough that a
    /// crash or a forced shutdown loses at most a couple of seconds.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Both stay null until Attach; until then Flush writes nothing, but buffer IDs keep collecting
    /// and are written by the first flush after it.
    /// </summary>
    private Func<Velnoro.Core.Session.SessionManifest>? _buildManifest;
    private Func<Guid, string?>? _textOf;

    /// <summary>
    /// A buffer whose text changed since the last write. Kept as an ID rather than a callback, so a
    /// flush is a plain loop over what is pending.
    /// </summary>
    private readonly HashSet<Guid> _pendingBuffers = new();

    /// <summary>
    /// Whether the last write failed.
    ///
    /// Every failure is reported through <see cref="FlushTrouble"/> with its message; the first
    /// success after a failure reports null, so whoever shows the trouble can clear it.
    /// </summary>
    private bool _flushFailing;

    public SessionService(SessionStore store)
    {
        Store = store;
        // The write lands 1.5 s after the last change: a keystroke at 0 s and another at 1 s put
        // it at 2.5 s.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _debounce.Tick += (_, _) => Flush();
    }

    public SessionStore Store { get; }

    /// <summary>
    /// What the session is made of, and how to read a buffer out of it. Set once the shell exists,
    /// because the manifest comes from its panes — which are not built until the window is.
    /// </summary>
    public void Attach(
        Func<Velnoro.Core.Session.SessionManifest> buildManifest,
        Func<Guid, string?> textOf)
    {
        _buildManifest = buildManifest;
        _textOf = textOf;
    }

    /// <summary>
    /// A keystroke. The buffer is marked as pending so its text is written on the next flush.
    /// </summary>
    public void NoteBufferChanged(Guid id)
    {
        _pendingBuffers.Add(id);
        Restart();
    }

    /// <summary>
    /// A structural change — a tab moved, split, pinned, or colour-set. The manifest is built when
    /// the debounced flush runs, so the settled layout is what reaches disk.
    /// </summary>
    public void NoteLayoutChanged() => Restart();

    private void Restart()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Raised with the error message when a write fails, and with null when writing works again
    /// after a failure.
    /// </summary>
    public event Action<string?>? FlushTrouble;

    /// <summary>
    /// Writes the pending buffers and the manifest now. A failed write is retried after the next
    /// pause.
    /// </summary>
    public void Flush()
    {
        // Stopping first means a direct call cancels the pending tick instead of being followed by
        // a second write.
        _debounce.Stop();
        if (_buildManifest is null || _textOf is null)
        {
            return;
        }

        try
        {
            var manifest = _buildManifest();
            // The buffers reach disk before the manifest does.
            foreach (var id in _pendingBuffers)
            {
                var text = _textOf(id);
                // A null text is skipped, and its ID is still cleared below, so it is not asked
                // for again.
                if (text is not null)
                {
                    Store.SaveBuffer(id, text);
                }
            }

            // Cleared only after every save succeeded. If one throws, the whole set stays pending
            // and is written again on the retry, including those already saved.
            _pendingBuffers.Clear();
            Store.SaveManifest(manifest);

            // Null is raised only on the change from failing to working, not after every write.
            if (_flushFailing)
            {
                _flushFailing = false;
                FlushTrouble?.Invoke(null);
            }
        }
        catch (Exception e)
        {
            _flushFailing = true;
            FlushTrouble?.Invoke(e.Message);
            // Schedules the retry with no new change needed. While the failure persists, it
            // repeats every 1.5 s and reports each time.
            Restart();
        }
    }
}
