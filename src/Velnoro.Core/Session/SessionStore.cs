using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Velnoro.Core.Session;

/// <summary>
/// The session on disk: <c>session.json</c> (the <see cref="SessionManifest"/>) and one UTF-8 file per
/// buffer under <c>buffers/</c>, named by document id. Every write goes through <see cref="SafeFile"/>,
/// so a crash leaves the old or the new copy, never a torn one.
/// </summary>
public sealed class SessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _manifestPath;
    private readonly string _buffersDir;

    /// <summary>Creates the folders at once, so reads, deletes and sweeps need no existence checks.</summary>
    public SessionStore(string dir)
    {
        _manifestPath = Path.Combine(dir, "session.json");
        _buffersDir = Path.Combine(dir, "buffers");
        Directory.CreateDirectory(_buffersDir);
    }

    private string BufferPath(Guid id) => Path.Combine(_buffersDir, id + ".txt");

    /// <summary>
    /// Reads the manifest. A missing file is a first run: a blank manifest. An unreadable one is a
    /// blank manifest too, with <paramref name="damaged"/> set, so the caller adopts the buffers it
    /// can no longer name (<see cref="OrphanBuffers"/>) instead of pruning them.
    /// </summary>
    public SessionManifest Load(out bool damaged)
    {
        damaged = false;
        SafeFile.SweepStray(_manifestPath);
        if (!File.Exists(_manifestPath))
            return new SessionManifest();
        try
        {
            // A file holding just "null" parses fine but is no manifest either.
            if (JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(_manifestPath), JsonOptions) is { } m)
                return m;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        damaged = true;
        return new SessionManifest();
    }

    /// <summary>The buffer's text, or null when it is missing or cannot be read.</summary>
    public string? LoadBuffer(Guid id)
    {
        SafeFile.SweepStray(BufferPath(id));
        try
        {
            return File.ReadAllText(BufferPath(id), Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void SaveBuffer(Guid id, string text) =>
        SafeFile.WriteAllBytes(BufferPath(id), Encoding.UTF8.GetBytes(text));

    public void SaveManifest(SessionManifest manifest) =>
        SafeFile.WriteAllBytes(_manifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));

    /// <summary>The buffer file's creation and last write times (UTC), or null when there is none.</summary>
    public (DateTime Created, DateTime Modified)? BufferTimes(Guid id)
    {
        string path = BufferPath(id);
        return File.Exists(path) ? (File.GetCreationTimeUtc(path), File.GetLastWriteTimeUtc(path)) : null;
    }

    /// <summary>The readable buffers <paramref name="manifest"/> does not list, with their text.</summary>
    public IEnumerable<(Guid Id, string Text)> OrphanBuffers(SessionManifest manifest)
    {
        foreach (Guid id in OrphanIds(manifest))
            if (LoadBuffer(id) is { } text)
                yield return (id, text);
    }

    /// <summary>Deletes every buffer <paramref name="manifest"/> does not list.</summary>
    public void PruneOrphans(SessionManifest manifest)
    {
        foreach (Guid id in OrphanIds(manifest))
            DeleteBuffer(id);
    }

    public void DeleteBuffer(Guid id) => File.Delete(BufferPath(id));

    /// <summary>
    /// Ids of the buffer files not in the manifest. Only names that parse as a Guid count, so temp
    /// files ("….txt.velnoro-tmp") and anything else in the folder are never touched. The list is
    /// taken up front, so callers may delete while iterating.
    /// </summary>
    private List<Guid> OrphanIds(SessionManifest manifest)
    {
        var listed = manifest.Documents.Select(d => d.Id).ToHashSet();
        return Directory.EnumerateFiles(_buffersDir, "*.txt")
            .Select(f => Guid.TryParse(Path.GetFileNameWithoutExtension(f), out Guid id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty && !listed.Contains(id))
            .ToList();
    }
}
