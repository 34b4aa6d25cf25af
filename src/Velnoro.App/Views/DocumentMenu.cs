/*
 * Builds the right-click flyout for a tab header: a single-document menu, or a batch menu over the
 * whole selection when the clicked tab is part of a multi-selection. Each entry is a MenuItem
 * whose Click runs a lambda that calls the main view model with the pane and document captured
 * when the menu was built. Entries that need a file path stay visible but are disabled when the
 * document has none. The helpers at the end reveal the file's folder or open a terminal there,
 * choosing a strategy per operating system and ignoring launch failures.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>
/// Context menu for a tab header. Targets a *pane* by identity: every pane command takes a
/// PaneViewModel + DocumentViewModel (never "the active pane"), so the menu can be opened for any
/// pane — including an inactive one — without selecting it first.
/// </summary>
public static class DocumentMenu
{
    /// <summary>
    /// Context menu for a tab. When the tab is part of a multi-selection (and the click was on a
    /// selected tab), the menu targets the whole set — see <see cref="BuildBatch"/>.
    /// </summary>
    public static MenuFlyout Build(MainWindowViewModel main, PaneViewModel pane, DocumentViewModel doc,
                                   Control anchor, IReadOnlyList<DocumentViewModel>? selection = null)
    {
        // The batch menu takes over only when the selection holds two or more documents and
        // includes the clicked one; right-clicking a tab outside the selection falls through to
        // the single-tab menu.
        if (selection is { Count: > 1 } && selection.Contains(doc))
            return BuildBatch(main, selection, anchor);

        bool hasPath = doc.FilePath != null;
        var f = new MenuFlyout();

        f.Items.Add(Item("Close", () => main.CloseTabAsync(pane, doc)));
        // Disabled when the document is alone in its pane, since there are no other tabs to close.
        f.Items.Add(Item("Close Others", () => main.CloseOtherTabsAsync(pane, doc),
                         pane.Documents.Count > 1));
        f.Items.Add(Item("Close All but Pinned", () => main.CloseAllButPinnedAsync()));

        f.Items.Add(new Separator());
        f.Items.Add(Item(doc.IsPinned ? "Unpin" : "Pin", () => main.TogglePin(doc)));

        f.Items.Add(new Separator());
        f.Items.Add(Item("Move to Other Pane", () => main.MoveTabToOtherPane(pane, doc)));
        f.Items.Add(Item("Duplicate to Other Pane", () => main.DuplicateTabToOtherPane(pane, doc)));

        f.Items.Add(new Separator());
        f.Items.Add(Item("Save", () => main.SaveDocAsync(doc)));
        f.Items.Add(Item("Save As…", () => main.SaveDocAsAsync(doc)));

        // Comparisons (not offered between comparison panes)
        if (!doc.IsDiff)
        {
            f.Items.Add(new Separator());
            // Disabled when the document has no file path.
            f.Items.Add(Item("Compare with Saved…", () => main.CompareDocWithSaved(doc), hasPath));

            var active = main.ActiveDocument;
            // Offered only when some other document is active and neither one is a comparison; the
            // active document is passed first.
            if (active is not null && !active.IsDiff && active != doc)
                f.Items.Add(Item($"Compare with “{active.DisplayName}”",
                                () => main.CompareDocuments(active, doc)));
        }

        f.Items.Add(new Separator());

        var open = new MenuItem { Header = "Open" };
        open.Items.Add(Item("Open Folder", () => OpenFolder(doc), hasPath));
        open.Items.Add(Item("Open Folder in Terminal", () => OpenFolderInTerminal(doc), hasPath));
        f.Items.Add(open);

        var copy = new MenuItem { Header = "Copy" };
        // Item takes an Action, so the Task from CopyAsync is discarded and the click handler does
        // not wait for the copy.
        copy.Items.Add(Item("Filename", () => CopyAsync(anchor, doc.DisplayName)));
        copy.Items.Add(Item("Full Path", () => CopyAsync(anchor, doc.FilePath), hasPath));
        copy.Items.Add(Item("Directory Path", () => CopyAsync(anchor, DirOf(doc)), hasPath));
        f.Items.Add(copy);

        return f;
    }

    // ---------- batch ----------

    static MenuFlyout BuildBatch(MainWindowViewModel main, IReadOnlyList<DocumentViewModel> selection, Control anchor)
    {
        int n = selection.Count;
        return new MenuFlyout
        {
            Items =
            {
                Item($"Close {n} Selected", () => main.CloseDocumentsAsync(selection)),
                Item($"Save {n} Selected", () => main.SaveDocumentsAsync(selection),
                     selection.Any(d => d.IsDirty && d.FilePath is not null)),
                new Separator(),
                Item("Pin Selected", () => main.SetPinned(selection, true),
                     selection.Any(d => !d.IsPinned)),
                Item("Unpin Selected", () => main.SetPinned(selection, false),
                     selection.Any(d => d.IsPinned)),
                new Separator(),
                Item("Move Selected to New Pane", () => main.MoveDocumentsToNewPane(selection)),
                new Separator(),
                Item("Copy Filenames", () => CopyAsync(anchor, string.Join('\n', selection.Select(d => d.DisplayName)))),
                Item("Copy Full Paths", () => CopyAsync(anchor, string.Join('\n', selection.Where(d => d.FilePath is not null).Select(d => d.FilePath))),
                     selection.Any(d => d.FilePath is not null)),
            },
        };
    }

    // ---------- helpers ----------

    static MenuItem Item(string header, Action action, bool enabled = true)
    {
        var mi = new MenuItem { Header = header, IsEnabled = enabled };
        // Each click runs the captured action directly; enabling is fixed when the menu is built
        // and is not re-evaluated later.
        mi.Click += (_, _) => action();
        return mi;
    }

    static string? DirOf(DocumentViewModel doc)
    {
        var p = doc.FilePath;
        // GetDirectoryName can also return null, for example for a root path, which callers treat
        // as nothing to open.
        return p == null ? null : Path.GetDirectoryName(p);
    }

    static async Task CopyAsync(Control anchor, string? text)
    {
        if (text == null) return;
        // If the anchor is not attached to a TopLevel there is no clipboard, and the copy silently
        // does nothing.
        var clipboard = TopLevel.GetTopLevel(anchor)?.Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(text);
    }

    static void OpenFolder(DocumentViewModel doc)
    {
        var path = doc.FilePath;
        if (path == null) return;
        var dir = DirOf(doc);
        if (dir == null) return;

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Explorer's /select, argument opens the parent folder with the file highlighted;
                // the path is quoted so spaces survive.
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            else if (OperatingSystem.IsMacOS())
            {
                var reveal = new ProcessStartInfo("open");
                // The -R flag makes open reveal the file in its folder rather than open the file
                // itself.
                reveal.ArgumentList.Add("-R");
                reveal.ArgumentList.Add(path);
                Process.Start(reveal);
            }
            else
            {
                // Linux: try the freedesktop ShowItems DBus method (highlights in Nautilus/Dolphin), else just opens the dir.
                var uri = new Uri(path).AbsoluteUri;
                // ShowItems takes an array of file URIs plus a startup-id string, which is passed
                // empty here.
                var psi = new ProcessStartInfo("dbus-send",
                    "--session --print-reply --dest=org.freedesktop.FileManager1 --type=method_call " +
                    "/org/freedesktop/FileManager1 org.freedesktop.FileManager1.ShowItems " +
                    "array:string:\"" + uri + "\" string:\"\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using var proc = Process.Start(psi);
                // Falls back to opening the directory if dbus-send could not start or exited
                // non-zero within 2 seconds; a call still running after 2 seconds counts as
                // success.
                if (proc == null || (proc.WaitForExit(2000) && proc.ExitCode != 0))
                    Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
            }
        }
        catch
        {
            // Any exception on the platform path falls back to a shell open of the directory, and
            // a second failure is ignored.
            try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch { }
        }
    }

    static void OpenFolderInTerminal(DocumentViewModel doc)
    {
        var dir = DirOf(doc);
        if (dir == null) return;
        var term = FindTerminal();
        if (term == null) return;
        // The terminal starts with the document's directory as its working directory; launch
        // errors are swallowed.
        try { Process.Start(new ProcessStartInfo(term) { WorkingDirectory = dir, UseShellExecute = true }); } catch { }
    }

    static string? FindTerminal()
    {
        if (OperatingSystem.IsWindows()) return "cmd";
        // On non-Windows systems a non-empty TERMINAL variable wins; otherwise the first candidate
        // found on PATH is used, in list order.
        var env = Environment.GetEnvironmentVariable("TERMINAL");
        if (!string.IsNullOrEmpty(env)) return env;
        foreach (var cand in new[] { "ghostty", "kitty", "alacritty", "foot", "wezterm", "gnome-terminal", "konsole", "xterm" })
            if (ExistsInPath(cand)) return cand;
        return null;
    }

    static bool ExistsInPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (path == null) return false;
        // Empty PATH entries are skipped, and the name must exist as an exact file name, so
        // "kitty" matches only a file named kitty with no extension.
        return path.Split(Path.PathSeparator).Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, name)));
    }
}
