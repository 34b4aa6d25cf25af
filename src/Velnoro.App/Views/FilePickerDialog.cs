using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace Velnoro.App.Views;

/// <summary>
/// The system's open, save and folder pickers, through the main window's storage provider.
/// Null means cancelled (or no window to host the picker).
/// </summary>
public static class FilePickerDialog
{
    /// <summary>Several files may be picked; their local paths come back in the picker's order.</summary>
    public static async Task<IReadOnlyList<string>?> ShowOpenAsync(string? startDir)
    {
        if (DialogHost.Window?.StorageProvider is not { } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open",
            AllowMultiple = true,
            SuggestedStartLocation = await StartFolder(storage, startDir),
        });
        // Items with no local path (e.g. remote providers) are dropped.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        return paths.Count == 0 ? null : paths;
    }

    public static async Task<string?> ShowSaveAsync(string? startDir, string suggestedName)
    {
        if (DialogHost.Window?.StorageProvider is not { } storage) return null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save As",
            SuggestedFileName = suggestedName,
            SuggestedStartLocation = await StartFolder(storage, startDir),
            ShowOverwritePrompt = true,
        });
        return file?.TryGetLocalPath();
    }

    public static async Task<string?> ShowFolderAsync(string? start)
    {
        if (DialogHost.Window?.StorageProvider is not { } storage) return null;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a folder",
            AllowMultiple = false,
            SuggestedStartLocation = await StartFolder(storage, start),
        });
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    // A missing or unreadable start folder gives null, so the picker opens at its own default.
    private static async Task<IStorageFolder?> StartFolder(IStorageProvider storage, string? dir) =>
        string.IsNullOrEmpty(dir) ? null : await storage.TryGetFolderFromPathAsync(dir);
}
