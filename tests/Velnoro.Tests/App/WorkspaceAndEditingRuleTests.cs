/*
 * Checks the edge cases of the app. It covers how options and environment variables pick a profile
 * and the files to open, and how profile names become folder names. It checks how autosave and
 * session restore cope with failed writes, damaged manifests and files changed or gone on disk. It
 * also checks the rules of tab menus, the rail filter, tab drops, Ctrl+Tab, line and selection
 * transforms, the count and go-to-line dialogs and find-all. Each UI test opens its own window
 * through AppHarness, acts through commands or raised input, asserts on view-model state and
 * closes the window.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;
using Velnoro.App.Views;
using Velnoro.Core.Session;

namespace Velnoro.Tests.App;

/// <summary>The rules, branches and error paths of start-up, files, the session, the rail, panes, editing and find.</summary>
public class WorkspaceAndEditingRuleTests
{
    [Fact]
    public void StartupOptionsPickTheProfileAndTheFiles()
    {
        // Both variables are process-wide, so their values are saved here and put back in finally.
        // Otherwise later tests would see the values set below.
        var (velnoro, doomwriter) = (Environment.GetEnvironmentVariable("VELNORO_PROFILE"), Environment.GetEnvironmentVariable("DOOMWRITER_PROFILE"));
        try
        {
            Environment.SetEnvironmentVariable("VELNORO_PROFILE", null);
            Environment.SetEnvironmentVariable("DOOMWRITER_PROFILE", "legacy");
            // Only the first --profile value counts: "work" wins over "other", and the file
            // argument before it plays no part.
            Assert.Equal("work", StartupOptions.ResolveProfile(["a.txt", "--profile", "work", "--profile", "other"]));
            // The option name matches in any case while the value keeps its case. An empty value
            // after '=' comes back as the empty string instead of falling back to the environment.
            Assert.Equal("Home", StartupOptions.ResolveProfile(["--PROFILE=Home"]));
            Assert.Equal("", StartupOptions.ResolveProfile(["--profile="]));
            // A trailing --profile with no value gives nothing, so the result falls to the
            // environment. With VELNORO_PROFILE unset, DOOMWRITER_PROFILE supplies "legacy".
            Assert.Equal("legacy", StartupOptions.ResolveProfile(["a.txt", "--profile"]));
            Environment.SetEnvironmentVariable("VELNORO_PROFILE", "env");
            // With both variables set and no option, VELNORO_PROFILE is the one used.
            Assert.Equal("env", StartupOptions.ResolveProfile([]));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELNORO_PROFILE", velnoro);
            Environment.SetEnvironmentVariable("DOOMWRITER_PROFILE", doomwriter);
        }

        // The value after --profile, any --name=value, other double-dash options and a trailing
        // --profile are all dropped. A single-dash argument such as -x stays as a file, and each
        // file comes back as a full path from the current directory.
        Assert.Equal([Path.GetFullPath("a.txt"), Path.GetFullPath("-x")],
            StartupOptions.ResolveFiles(["--profile", "work", "a.txt", "--profile=w", "--help", "-x", "--profile"]));
        // --VERSION is answered with 0 even though an unknown option comes first.
        Assert.Equal(0, StartupOptions.Intercept(["--bogus", "--VERSION"], TextWriter.Null, TextWriter.Null));
        // Null means start-up continues: -x counts as a file, -H is not read as help, and
        // --Profile=work is known in any case.
        Assert.Null(StartupOptions.Intercept(["-x", "-H", "--Profile=work"], TextWriter.Null, TextWriter.Null));
    }

    // On the UI thread: the profile is process-wide, and the UI tests save settings through it.
    [AvaloniaFact]
    public void AProfileNameBecomesALowercaseDashedSlugAndSymbolsAloneMeanTheDefault()
    {
        var defaultConfig = AppPaths.ConfigDir;
        try
        {
            // Trace: the outer spaces are trimmed and the letters lowercased. Each run of other
            // characters (the space, the underscore) becomes one dash, and the trailing !! is
            // dropped, giving my-work-notes under profiles in the default config folder.
            AppPaths.UseProfile("  My Work_Notes!! ");
            Assert.Equal("my-work-notes", AppPaths.ProfileName);
            Assert.Equal(Path.Combine(defaultConfig, "profiles", "my-work-notes"), AppPaths.ConfigDir);
            // A name with no letters or digits yields no profile, and the config folder falls back
            // to the default.
            AppPaths.UseProfile("!!!");
            Assert.Null(AppPaths.ProfileName);
            Assert.Equal(defaultConfig, AppPaths.ConfigDir);
        }
        finally
        {
            // An empty name restores the default profile for the tests that follow.
            AppPaths.UseProfile("");
        }
    }

    [AvaloniaFact]
    public void AutosaveReportsAFailingWriteThenItsRecoveryAndKeepsThePendingText()
    {
        var dir = AppHarness.NewDir();
        var (window, vm) = AppHarness.Open(dir);
        var doc = vm.ActiveDocument!;
        doc.Document.Text = "keep me";
        var buffers = Path.Combine(dir, "buffers");
        // Replacing the buffers folder with a plain file makes every buffer write fail until the
        // folder is back.
        Directory.Delete(buffers, true);
        File.WriteAllText(buffers, "a file where the folder should be");

        // FlushSession writes at once instead of waiting for the autosave pause, so the status can
        // be checked straight after.
        vm.FlushSession();
        Assert.StartsWith("AUTOSAVE FAILING: ", vm.StatusMessage);

        File.Delete(buffers);
        Directory.CreateDirectory(buffers);
        // The first flush that succeeds after a failure reports the recovery. It also writes the
        // text the failed flush could not, into the buffer file named by the document Id.
        vm.FlushSession();
        Assert.Equal("Autosave recovered", vm.StatusMessage);
        Assert.Equal("keep me", File.ReadAllText(Path.Combine(buffers, doc.Id + ".txt")));
        window.Close();
    }

    [AvaloniaFact]
    public void ADamagedManifestBringsItsBuffersBackAsRecoveredDirtyDocuments()
    {
        var dir = AppHarness.NewDir();
        var store = new SessionStore(dir);
        store.SaveBuffer(Guid.NewGuid(), "first orphan");
        store.SaveBuffer(Guid.NewGuid(), "second orphan");
        // The buffers are written but the manifest does not parse, so the buffer files are the
        // only record of the documents.
        File.WriteAllText(Path.Combine(dir, "session.json"), "{ not json");

        var (window, vm) = AppHarness.Open(dir);
        // Recovered documents get numbered names. The texts are compared after ordering because
        // nothing fixes which buffer gets which name.
        Assert.Equal(["recovered 1", "recovered 2"], vm.Documents.Select(d => d.DisplayName));
        Assert.Equal(["first orphan", "second orphan"], vm.Documents.Select(d => d.Document.Text).Order());
        Assert.All(vm.Documents, d => Assert.True(d.IsDirty));
        Assert.Equal("Session file was damaged — recovered 2 documents from its buffers", vm.StatusMessage);
        // Recovery reuses the two buffer files instead of writing new copies beside them.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(dir, "buffers")).Length);
        window.Close();
    }

    [AvaloniaFact]
    public void RestoreRereadsCleanFilesFromDiskKeepsDirtyBuffersAndFlagsMissingFiles()
    {
        var dir = AppHarness.NewDir();
        var store = new SessionStore(dir);
        // Writes the buffer and returns the manifest entry, so each document has a saved text as
        // well as its path.
        SessionDocument Doc(string path, bool dirty, string buffer)
        {
            var doc = new SessionDocument { Id = Guid.NewGuid(), FilePath = path, IsDirty = dirty };
            store.SaveBuffer(doc.Id, buffer);
            return doc;
        }
        store.SaveManifest(new SessionManifest
        {
            PaneCount = 1,
            Documents =
            [
                Doc(UiKit.NewFile("clean.txt", "changed since"), false, "stale buffer"),
                Doc(UiKit.NewFile("dirty.txt", "on disk"), true, "unsaved edit"),
                Doc(Path.Combine(AppHarness.NewDir(), "gone.txt"), true, "only copy"),
            ],
        });

        var (window, vm) = AppHarness.Open(dir);
        // The clean document takes the disk text, not its stale buffer. The dirty one keeps its
        // unsaved buffer over the disk text. The one whose file never existed keeps its buffer as
        // the only copy, stays dirty and is flagged missing.
        Assert.Equal(["changed since", "unsaved edit", "only copy"], vm.Documents.Select(d => d.Document.Text));
        Assert.Equal([false, true, true], vm.Documents.Select(d => d.IsDirty));
        Assert.Equal([false, false, true], vm.Documents.Select(d => d.IsMissingOnDisk));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AMissingPathOpensEmptyOnceAndAFailedSaveLeavesTheDocumentDirty()
    {
        var (window, vm) = AppHarness.Open();
        var dir = AppHarness.NewDir();
        // A path that does not exist opens as an empty document under the file's name, flagged
        // missing and kept out of the recent list.
        vm.OpenPath(Path.Combine(dir, "missing.txt"));
        var doc = vm.ActiveDocument!;
        Assert.Equal(("missing.txt", "", true), (doc.DisplayName, doc.Document.Text, doc.IsMissingOnDisk));
        Assert.Empty(vm.RecentFiles);
        // The same path with a '.' segment finds the open document, so the count stays at the
        // start-up untitled document plus this one.
        vm.OpenPath(Path.Combine(dir, ".", "missing.txt"));
        Assert.Equal(2, vm.Documents.Count);

        doc.Document.Text = "text";
        // With its folder deleted the save fails: the failure goes to the status line and the edit
        // stays unsaved.
        Directory.Delete(dir);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.StartsWith("Save failed: ", vm.StatusMessage);
        Assert.True(doc.IsDirty);
        window.Close();
    }

    [AvaloniaFact]
    public void TheTabMenuPinsClosesASelectionAllButPinnedAndOthers()
    {
        var (window, vm) = AppHarness.Open();
        // Documents starts as new 1 followed by a.txt to e.txt in this order.
        var docs = new[] { "a.txt", "b.txt", "c.txt", "d.txt", "e.txt" }
            .Select(n => { vm.OpenPath(UiKit.NewFile(n, n)); return vm.ActiveDocument!; }).ToArray();
        var pane = vm.ActivePane!;
        string[] Open() => vm.Documents.Select(d => d.DisplayName).ToArray();
        IEnumerable<object?> Menu(DocumentViewModel doc, params DocumentViewModel[] selection) =>
            DocumentMenu.Build(vm, pane, doc, window, selection).Items;

        // Pinning moves c.txt to the top of the rail's filtered list, while the Documents order
        // stays as it was, as the assertions below show.
        UiKit.MenuClick(Menu(docs[2]), "Pin");
        Assert.Equal("c.txt", vm.FilteredDocuments[0].DisplayName);

        // The clicked d.txt is not among the selected a.txt and b.txt, so the menu acts on the
        // clicked tab and offers Close Others.
        Assert.Contains(Menu(docs[3], docs[0], docs[1]).OfType<MenuItem>(), i => i.Header as string == "Close Others");
        // Opened on a selected tab, the close item counts the selection and closes both a.txt and
        // b.txt.
        UiKit.MenuClick(Menu(docs[0], docs[0], docs[1]), "Close 2 Selected");
        Assert.Equal(["new 1", "c.txt", "d.txt", "e.txt"], Open());

        // Pinned tabs survive Close All but Pinned, whichever tab the menu was opened on.
        UiKit.MenuClick(Menu(docs[3]), "Close All but Pinned");
        Assert.Equal(["c.txt"], Open());

        // Close Others also closes the pinned c.txt, leaving only the tab the menu was built for.
        vm.OpenPath(docs[4].FilePath!);
        UiKit.MenuClick(Menu(vm.ActiveDocument!), "Close Others");
        Assert.Equal(["e.txt"], Open());
        window.Close();
    }

    [AvaloniaFact]
    public void TheRailFilterTakesADateFirstThenAWildcardThenAPartOfTheName()
    {
        var (window, vm) = AppHarness.Open();
        var old = UiKit.NewFile("old today.md", "old");
        // A write time ten days back puts it outside "today" but inside two weeks, while its name
        // still contains "today".
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
        vm.OpenPath(old);
        vm.OpenPath(UiKit.NewFile("fresh.txt", "fresh"));
        string[] Shown(string filter)
        {
            vm.FilterText = filter;
            return vm.FilteredDocuments.Select(d => d.DisplayName).ToArray();
        }

        // A term that reads as a date range wins over a name match, so old today.md is left out.
        Assert.Equal(["new 1", "fresh.txt"], Shown("today"));
        Assert.Equal(["new 1", "old today.md", "fresh.txt"], Shown("2w"));
        // A term with a wildcard matches whole names and ignores case, so *.MD finds only the .md
        // file. Any other term is a case-blind part of the name.
        Assert.Equal(["old today.md"], Shown("*.MD"));
        Assert.Equal(["fresh.txt"], Shown("FRE"));
        Assert.Equal(3, Shown("").Length);
        window.Close();
    }

    [AvaloniaFact]
    public void TabsDroppedOnAnEditorAStripOrTheDropZoneMoveAndPaneWidthsHold()
    {
        var (window, vm) = AppHarness.Open();
        var a = vm.ActiveDocument!;
        vm.NewDocumentCommand.Execute(null);
        var b = vm.ActiveDocument!;
        vm.NewDocumentCommand.Execute(null);
        var c = vm.ActiveDocument!;
        // With three tabs in one pane, splitting moves the active c to a new right pane, so the
        // layout starts as [[a, b], [c]].
        vm.SplitRightCommand.Execute(null);
        AppHarness.Settle();
        List<DocumentViewModel>[] Layout() => vm.Panes.Select(p => p.Documents.ToList()).ToArray();
        Border Tab(PaneViewModel pane, DocumentViewModel doc) =>
            UiKit.PaneView(window, pane).Tabs.GetVisualDescendants().OfType<Border>().Single(t => t.Classes.Contains("tab") && t.DataContext == doc);

        // A tab dropped on an editor leaves its old pane and goes to the end of the target pane's
        // list.
        UiKit.Drop(UiKit.PaneView(window, vm.Panes[1]).Editor, a);
        Assert.Equal([[b], [c, a]], Layout());

        // A document dropped on a tab goes just before that tab. The emptied left pane is removed,
        // so one pane remains.
        UiKit.Drop(Tab(vm.Panes[1], c), b);
        Assert.Equal([[b, c, a]], Layout());

        // Within one pane a drop reorders: a moves before b.
        UiKit.Drop(Tab(vm.Panes[0], b), a);
        Assert.Equal([[a, b, c]], Layout());

        vm.Panes[0].WidthShare = 3;
        // The drop zone splits off a new right pane holding only the dropped document.
        UiKit.Drop(UiKit.PaneView(window, vm.Panes[0]).DropZone, c);
        Assert.Equal([[a, b], [c]], Layout());
        var columns = ((Grid)window.GetVisualDescendants().OfType<PaneHost>().Single().Content!).ColumnDefinitions;
        // The star columns follow the panes' shares: the left pane keeps the 3 set before the
        // drop, and the new pane starts at 1.
        Assert.Equal([3.0, 1.0], columns.Where(d => d.Width.IsStar).Select(d => d.Width.Value));
        window.Close();
    }

    [AvaloniaFact]
    public void CtrlTabWalksThePaneTabsByRecencyUntilCtrlIsReleased()
    {
        var (window, vm) = AppHarness.Open();
        vm.NewDocumentCommand.Execute(null);
        vm.NewDocumentCommand.Execute(null);
        string Step(RawInputModifiers modifiers)
        {
            window.KeyPress(Key.Tab, modifiers, PhysicalKey.Tab, null);
            return vm.ActiveDocument!.DisplayName;
        }

        // The tabs are new 1, new 2 and new 3, with new 3 active. While Ctrl is held, each Tab
        // steps further back in recency, to new 2 and then new 1.
        Assert.Equal("new 2", Step(RawInputModifiers.Control));
        Assert.Equal("new 1", Step(RawInputModifiers.Control));
        // Releasing Ctrl ends the walk. The next Ctrl+Tab starts afresh from the tab the walk
        // landed on and reaches new 2, and adding Shift steps back the other way to new 1.
        window.KeyRelease(Key.LeftCtrl, RawInputModifiers.None, PhysicalKey.ControlLeft, null);
        Assert.Equal("new 2", Step(RawInputModifiers.Control));
        Assert.Equal("new 1", Step(RawInputModifiers.Control | RawInputModifiers.Shift));
        window.Close();
    }

    [AvaloniaFact]
    public void ALineTransformTakesOnlyTheSelectedLinesAsOneUndoStep()
    {
        var (window, vm) = AppHarness.Open();
        var editor = UiKit.Editor(window, vm);
        editor.Document.Text = "d\nc\nb\na";
        editor.Select(2, 4); // "c\nb\n": ends at the start of the last line, which stays out

        // Only c and b are sorted, to b then c. The d before and the a after are untouched, and
        // the result stays selected without its final break.
        vm.SortLinesAscendingCommand.Execute(null);
        Assert.Equal("d\nb\nc\na", editor.Text);
        Assert.Equal("b\nc", editor.SelectedText);
        // A single undo restores the whole sort, so the transform went in as one undo step.
        vm.UndoCommand.Execute(null);
        Assert.Equal("d\nc\nb\na", editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InsertedLineBreaksFollowTheDocumentsOwnLineEnding()
    {
        // The file uses CRLF, so the status reports CRLF and the breaks the commands insert match
        // it.
        var (window, vm) = AppHarness.Open(null, UiKit.NewFile("crlf.txt", "a\r\nb"));
        var text = vm.ActiveDocument!.Document;
        Assert.Equal("CRLF", vm.EolLabel);
        vm.DuplicateLineCommand.Execute(null);
        // The duplicated line goes in with a CRLF break, not a bare LF.
        Assert.Equal("a\r\na\r\nb", text.Text);

        text.Text = "";
        // The command awaits the count dialog, so the task is started first, the dialog filled in
        // and confirmed with Enter, and only then awaited.
        var inserting = vm.InsertManyCommand.ExecuteAsync("unix");
        UiKit.Dialog<CountDialog>(window).Input.Text = "2";
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await inserting;
        // Two Unix timestamps, each followed by CRLF.
        Assert.Matches(@"^\d+\r\n\d+\r\n$", text.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void TransformsNeedASelectionAndInvalidBase64IsReportedNotApplied()
    {
        var (window, vm) = AppHarness.Open();
        var editor = UiKit.Editor(window, vm);
        editor.Document.Text = "not base64!";
        // With a zero-length selection at offset 3, the case transform leaves the text as it is.
        editor.Select(3, 0);
        vm.UppercaseSelectionCommand.Execute(null);
        Assert.Equal("not base64!", editor.Text);

        editor.Select(0, 11);
        // The whole text is selected but is not valid Base64, so the text stays and the status
        // line says why.
        vm.Base64DecodeCommand.Execute(null);
        Assert.Equal("not base64!", editor.Text);
        Assert.Equal("Selection isn't valid Base64", vm.StatusMessage);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InsertManyClampsTheCountAndTakesTextOrEscapeAsCancel()
    {
        var (window, vm) = AppHarness.Open();
        var text = vm.ActiveDocument!.Document;
        // Each answer is paired with the line breaks it must produce: 5000 clamps to 1000, 0 rises
        // to 1, text inserts nothing, and null means pressing Escape.
        foreach (var (answer, lines) in new[] { ("5000", 1000), ("0", 1), ("ten", 0), (null, 0) })
        {
            text.Text = "";
            var inserting = vm.InsertManyCommand.ExecuteAsync("guid");
            // In the Escape round a valid 3 is typed first, so the cancel is shown to ignore the
            // box.
            UiKit.Dialog<CountDialog>(window).Input.Text = answer ?? "3";
            if (answer is null)
                window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            else
                window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            await inserting;
            // Each inserted GUID ends with a line break, so counting breaks counts the inserted
            // values.
            Assert.Equal(lines, text.Text.Count(ch => ch == '\n'));
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task GoToLineClampsTheNumberAndIgnoresTextOrEscape()
    {
        var (window, vm) = AppHarness.Open();
        var editor = UiKit.Editor(window, vm);
        editor.Document.Text = "1\n2\n3";
        foreach (var (answer, line) in new[] { ("99", 3), ("-4", 1), ("3x", 1), (null, 1) })
        {
            var going = vm.GoToLineCommand.ExecuteAsync(null);
            UiKit.Dialog<GoToLineDialog>(window).Input.Text = answer ?? "2";
            if (answer is null)
                window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            else
                window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            await going;
            Assert.Equal(line, editor.TextArea.Caret.Line);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void FindAllStopsAtTwoThousandHitsAndAnEmptyQueryClearsTheList()
    {
        var (window, vm) = AppHarness.Open();
        // 2500 matches against the cap: the list holds 2000 and the summary says where it stopped.
        vm.ActiveDocument!.Document.Text = new string('x', 2500);
        vm.FindQuery = "x";
        vm.FindAllCommand.Execute(null);
        Assert.Equal(2000, vm.SearchResults.Count);
        Assert.Equal("2000 hits in 1 of 1 open files (stopped at 2000)", vm.SearchSummary);

        // An empty query empties both the list and the summary.
        vm.FindQuery = "";
        vm.FindAllCommand.Execute(null);
        Assert.Empty(vm.SearchResults);
        Assert.Equal("", vm.SearchSummary);
        window.Close();
    }
}
