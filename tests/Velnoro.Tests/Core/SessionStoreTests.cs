/*
 * Exercises the on-disk session store: a manifest describing panes and open documents, plus one
 * buffer per document id holding its text. Load reports through an out flag whether an existing
 * manifest could not be read, and then returns an empty manifest. Buffers that no listed document
 * owns are orphans, which can be listed with their text and pruned.
 */
using Velnoro.Core.Session;
using Xunit;

namespace Velnoro.Tests.Core;

public class SessionStoreTests
{
    [Fact]
    public void ManifestAndBuffersSurviveARoundTrip()
    {
        using var dir = new TempDir();
        var store = new SessionStore(dir.Path);
        // Nothing saved yet: a blank manifest, and a first run is not damage.
        Assert.Empty(store.Load(out bool damaged).Documents);
        Assert.False(damaged);

        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // The text mixes CRLF, an accented letter and a character outside the Basic Multilingual
        // Plane, so the buffer must round-trip exactly, line endings included.
        store.SaveBuffer(a, "héllo\r\n😀");
        store.SaveManifest(new SessionManifest
        {
            PaneCount = 2, ActivePane = 1, NextUntitled = 3, NextOpenSeq = 9, OpenTool = "find",
            ActiveByPane = [a, null], PreviewByPane = [false, true], SharesByPane = [1.5, 1],
            DocsByPane = [[a], [b]], RecentFiles = ["/x/y.txt"],
            Documents =
            [
                new SessionDocument { Id = a, UntitledName = "new 1", IsDirty = true, CaretOffset = 4, Bookmarks = [2], Encoding = "UTF-16 LE", Eol = "CRLF", CreatedUtc = created },
                new SessionDocument { Id = b, FilePath = "/x/y.txt", Pinned = true, IndentTabs = false, IndentSize = 2, OpenSeq = 5 },
            ],
        });

        // A second store on the same folder shows the data is read back from disk and not held by
        // the first instance.
        var reopened = new SessionStore(dir.Path);
        var m = reopened.Load(out damaged);
        Assert.False(damaged);
        Assert.Equal((2, 1, 3, 9, "find"), (m.PaneCount, m.ActivePane, m.NextUntitled, m.NextOpenSeq, m.OpenTool));
        // Null entries in per-pane lists survive, so a pane with no active document stays that
        // way.
        Assert.Equal([a, null], m.ActiveByPane);
        Assert.Equal([false, true], m.PreviewByPane);
        Assert.Equal([1.5, 1], m.SharesByPane);
        Assert.Equal(b, m.DocsByPane[1].Single());
        Assert.Equal("/x/y.txt", m.RecentFiles!.Single());
        var (da, db) = (m.Documents[0], m.Documents[1]);
        Assert.Equal((a, "new 1", true, 4, "UTF-16 LE", "CRLF", created), (da.Id, da.UntitledName, da.IsDirty, da.CaretOffset, da.Encoding, da.Eol, da.CreatedUtc));
        Assert.Equal([2], da.Bookmarks!);
        // a never set IndentTabs and b never set Bookmarks, so both come back null rather than as
        // defaults.
        Assert.Null(da.IndentTabs);
        Assert.Equal(("/x/y.txt", true, false, 2, 5), (db.FilePath, db.Pinned, db.IndentTabs, db.IndentSize, db.OpenSeq));
        Assert.Null(db.Bookmarks);

        Assert.Equal("héllo\r\n😀", reopened.LoadBuffer(a));
        Assert.NotNull(reopened.BufferTimes(a));
        // b never had SaveBuffer called, so it has neither text nor buffer times.
        Assert.Null(reopened.LoadBuffer(b));
        Assert.Null(reopened.BufferTimes(b));
        Assert.Empty(reopened.OrphanBuffers(m));   // every buffer is listed
        reopened.DeleteBuffer(a);
        Assert.Null(reopened.LoadBuffer(a));
    }

    [Fact]
    public void DamagedManifestLeavesItsBuffersAsOrphans()
    {
        using var dir = new TempDir();
        var store = new SessionStore(dir.Path);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        store.SaveBuffer(a, "first");
        store.SaveBuffer(b, "second");
        // A non-Guid file beside the buffers must be ignored by orphan listing and pruning.
        File.WriteAllText(dir.File("buffers/not-a-guid.txt"), "keep");
        // A truncated, invalid manifest sets the damaged flag and yields an empty document list
        // instead of throwing.
        File.WriteAllText(dir.File("session.json"), "{ \"PaneCount\": 2, garbage");

        var m = store.Load(out bool damaged);
        Assert.True(damaged);
        Assert.Empty(m.Documents);
        // With no documents listed, both saved buffers are orphans and come back with their text;
        // sorting by id removes any dependence on enumeration order.
        Assert.Equal(
            new[] { (a, "first"), (b, "second") }.OrderBy(o => o.Item1),
            store.OrphanBuffers(m).OrderBy(o => o.Id));

        // Pruning deletes the orphan buffers, so their text cannot be loaded afterwards.
        store.PruneOrphans(m);
        Assert.Empty(store.OrphanBuffers(m));
        Assert.Null(store.LoadBuffer(a));
        // Only buffer files (Guid names) are pruned.
        Assert.True(File.Exists(dir.File("buffers/not-a-guid.txt")));
    }
}
