namespace Velnoro.App.Services;

/// <summary>
/// Keeps one process per profile. A second launch hands its files to the first and exits.
///
/// Forwarding is best-effort: if the running instance crashed, the second one becomes the first and
/// opens the session itself, which seeds those files anyway.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// Held in a static field so the handle stays open, and the profile locked, for the life of the
    /// process.
    /// </summary>
    private static FileStream? _lock;
    private static FileSystemWatcher? _watcher;

    private static string RequestDir =>
        Path.Combine(AppPaths.DataDir, "open-requests");

    /// <summary>
    /// True when this process now owns the profile. The lock is released by process exit, so there
    /// is nothing to clean up afterwards.
    /// </summary>
    public static bool TryAcquire()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            // FileShare.None makes a second open of the same file fail with IOException while this
            // handle is open.
            _lock = new FileStream(
                Path.Combine(AppPaths.DataDir, "instance.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            return true;
        }
        catch (IOException)
        {
            // Only IOException means the profile is taken; any other exception reaches the caller.
            return false;
        }
    }

    /// <summary>
    /// Asks the running instance to open these files. Write-then-rename so it can never parse a half
    /// file.
    /// </summary>
    public static bool ForwardOpenRequest(IReadOnlyList<string> files)
    {
        try
        {
            Directory.CreateDirectory(RequestDir);
            var name = Guid.NewGuid().ToString("N");
            var temp = Path.Combine(RequestDir, name + ".tmp");
            var real = Path.Combine(RequestDir, name + ".txt");
            // The .tmp name does not match the watcher's *.txt filter, so only the rename below
            // announces the request.
            File.WriteAllLines(temp, files);
            File.Move(temp, real);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts watching for other instances' requests. Anything already waiting is cleared first:
    /// requests left over from an earlier run would otherwise arrive as duplicates.
    /// </summary>
    public static void ListenForOpenRequests(Action<IReadOnlyList<string>> onFiles)
    {
        try
        {
            Directory.CreateDirectory(RequestDir);
            foreach (var stale in Directory
                         .EnumerateFiles(RequestDir, "*.txt")
                         .Concat(Directory.EnumerateFiles(RequestDir, "*.tmp")))
            {
                try { File.Delete(stale); } catch { /* another instance may own it */ }
            }

            // Created covers a .txt written in place; Renamed covers the .tmp-to-.txt move. Both
            // are raised on a watcher thread, not the UI thread.
            _watcher = new FileSystemWatcher(RequestDir, "*.txt") { EnableRaisingEvents = true };
            _watcher.Created += (_, e) => Drain(e.FullPath, onFiles);
            _watcher.Renamed += (_, e) => Drain(e.FullPath, onFiles);
        }
        catch
        {
            // Single-instance forwarding is a convenience; the app still works without it.
        }
    }

    private static void Drain(string path, Action<IReadOnlyList<string>> onFiles)
    {
        // Six tries 40 ms apart, about a quarter second in all. A file still locked after that
        // stays until the next start clears it.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                // Blank lines are dropped; a request naming no files still calls onFiles, with an
                // empty list.
                var lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
                // Deleted before the callback, so a request is handed over at most once.
                File.Delete(path);
                onFiles(lines);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(40); // writer not finished
            }
            catch
            {
                return;
            }
        }
    }
}
