/*
 * Headless end-to-end tests of the app's main paths. They cover the command line and
 * single-instance forwarding, and a full start from the desktop lifetime through quit. They cover
 * opening, saving and reloading files, the close prompt, session save and restore, recent files,
 * the rail's table sort and drag order, and pane splits and widths. They also cover clipboard and
 * undo, line, selection and insert commands, indentation, smart selection and multi-caret editing,
 * folding, the search panel, go to line and find across open files. Each UI test opens a window
 * through AppHarness and drives it through commands, raised events or headless key and mouse
 * input. It settles where layout must catch up and closes the window at the end.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;
using Velnoro.App.Views;
using Velnoro.Core.Session;
using VelnoroApp = Velnoro.App.App;

namespace Velnoro.Tests.App;

/// <summary>Headless tests of the command line, start-up and quit, files, the session, the rail, panes, editing and find, each going through the program's own joins.</summary>
public class WorkspaceAndEditingTests
{
    [Fact]
    public void CommandLineAnswersVersionAndHelpAndRefusesUnknownOptions()
    {
        var output = new StringWriter();
        // --version prints the program name with AppInfo.Version and exits with 0.
        Assert.Equal(0, StartupOptions.Intercept(["--version"], output, TextWriter.Null));
        Assert.Equal($"velnoro {AppInfo.Version}", output.ToString().Trim());

        output = new StringWriter();
        // --help is answered even after a file argument.
        Assert.Equal(0, StartupOptions.Intercept(["notes.txt", "--help"], output, TextWriter.Null));
        Assert.Contains("Usage: velnoro [options] [files...]", output.ToString());

        var error = new StringWriter();
        // An unknown option exits with 2 and names the option on the error writer.
        Assert.Equal(2, StartupOptions.Intercept(["notes.txt", "--bogus"], TextWriter.Null, error));
        Assert.Contains("unknown option '--bogus'", error.ToString());

        // Null means no early exit: files and a known --profile let start-up go on.
        Assert.Null(StartupOptions.Intercept(["notes.txt", "--profile", "work"], TextWriter.Null, TextWriter.Null));
    }

    // On the UI thread: the profile is process-wide, and the UI tests save settings through it.
    [AvaloniaFact]
    public void ASecondLaunchForwardsItsFilesAndAProfileGetsItsOwnSettingsAndSession()
    {
        var defaultSession = AppPaths.SessionDir;
        // The profile is process-wide, so finally resets it. "Work 2" becomes the work-2 folder.
        AppPaths.UseProfile("Work 2");
        try
        {
            // The session folder moves to profiles/work-2 inside the folder that holds the default
            // session folder.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(defaultSession)!, "profiles", "work-2", "session"), AppPaths.SessionDir);
            // Saving the settings now writes into the profile's own folder under the harness root.
            VelnoroApp.Settings.Save();
            Assert.True(File.Exists(Path.Combine(AppHarness.Root, "config", "velnoro", "profiles", "work-2", "settings.json")));
            var vm = new MainWindowViewModel(VelnoroApp.Settings, new SessionService(new SessionStore(AppPaths.SessionDir)), []);
            // The window title names the profile in brackets.
            Assert.EndsWith(" [work-2]", vm.WindowTitle);

            // The first acquire in this process succeeds and a second fails, as a second launch's
            // would.
            Assert.True(SingleInstance.TryAcquire());
            Assert.False(SingleInstance.TryAcquire());

            // The running side's callback completes this source with the list it receives. The
            // wait is bounded at ten seconds, so a lost request fails the test instead of hanging
            // it.
            var received = new TaskCompletionSource<IReadOnlyList<string>>();
            SingleInstance.ListenForOpenRequests(files => received.TrySetResult(files));
            var forwarded = StartupOptions.ResolveFiles(["one.txt", "two.md"]);
            Assert.True(SingleInstance.ForwardOpenRequest(forwarded));
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)), "the running copy never got the request");
            // The forwarded list, already made of full paths by ResolveFiles, arrives unchanged.
            Assert.Equal(forwarded, received.Task.Result);
        }
        finally
        {
            AppPaths.UseProfile("");
        }
    }

    [AvaloniaFact]
    public void TheAppStartsFromItsLifetimeWithSettingsSessionAndArgumentsAndItsShutdownFlushesTheSession()
    {
        if (Directory.Exists(AppPaths.SessionDir)) Directory.Delete(AppPaths.SessionDir, recursive: true);
        var store = new SessionStore(AppPaths.SessionDir);
        var draftId = Guid.NewGuid();
        store.SaveBuffer(draftId, "draft\nsecond line");
        store.SaveManifest(new SessionManifest
        {
            PaneCount = 1, NextUntitled = 4, DocsByPane = [[draftId]], ActiveByPane = [draftId],
            Documents = [new SessionDocument { Id = draftId, UntitledName = "new 3", IsDirty = true, CaretOffset = 7, Bookmarks = [2] }],
        });
        var argument = UiKit.NewFile("argument.txt", "from the command line");

        AppPaths.EnsureCreated();
        // The real settings file is put aside here. Finally writes it back, then reloads and
        // applies it so that later tests see the old settings.
        var settingsBefore = File.Exists(AppPaths.SettingsFile) ? File.ReadAllText(AppPaths.SettingsFile) : null;
        File.WriteAllText(AppPaths.SettingsFile, """{ "Theme": "bone", "WordWrap": false }""");
        var app = Application.Current!;
        // The argument file reaches the App as the command line of its lifetime.
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = [argument] };
        try
        {
            // A fresh App, as the lifetime is fixed once the running one has started.
            new VelnoroApp { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
            desktop.ShutdownRequested += (_, e) => e.Cancel = true;   // after App's flush: the test process's dispatcher goes on
            var window = (MainWindow)desktop.MainWindow!;
            var vm = (MainWindowViewModel)window.DataContext!;
            window.Show();
            AppHarness.Settle();

            // The bone theme from the settings file gives a light variant and its own background
            // brush, and WordWrap false reaches the editor.
            Assert.Equal(ThemeVariant.Light, app.RequestedThemeVariant);
            Assert.Equal(Color.Parse("#FBF6EA"), ((ISolidColorBrush)app.Resources["DoomBgBrush"]!).Color);
            Assert.False(UiKit.Editor(window, vm).WordWrap);
            var draft = vm.Documents[0];
            // The draft comes back with its name, text, dirty flag and caret. The argument file
            // opens after it as the active document.
            Assert.Equal(("new 3", "draft\nsecond line", true, 7), (draft.DisplayName, draft.Document.Text, draft.IsDirty, draft.CaretOffset));
            Assert.Equal([2], draft.BookmarkLines);
            Assert.Equal(2, vm.Documents.Count);
            Assert.Equal(argument, vm.ActiveDocument!.FilePath);
            Assert.Equal("from the command line", vm.ActiveDocument.Document.Text);

            UiKit.Editor(window, vm).Document.Insert(0, "kept across quit, ");
            // Quit only hides the window here; the buffer check after TryShutdown shows that the
            // edit made just before quitting was flushed.
            vm.QuitCommand.Execute(null);
            Assert.False(window.IsVisible);
            desktop.TryShutdown();                             // as the running lifetime does once its last window closed
            Assert.Equal("kept across quit, from the command line", store.LoadBuffer(vm.ActiveDocument.Id));
        }
        finally
        {
            desktop.Dispose();
            if (settingsBefore is null) File.Delete(AppPaths.SettingsFile);
            else File.WriteAllText(AppPaths.SettingsFile, settingsBefore);
            VelnoroApp.Settings.Load();
            VelnoroApp.Settings.Apply();
        }
    }

    [AvaloniaFact]
    public async Task NewOpenSaveSaveAllAndReload()
    {
        var (window, vm) = AppHarness.Open();
        // The start-up untitled document is new 1, so the next one is new 2.
        vm.NewDocumentCommand.Execute(null);
        Assert.Equal("new 2", vm.ActiveDocument!.DisplayName);

        var a = UiKit.NewFile("a.txt", "alpha");
        var b = Path.Combine(Path.GetDirectoryName(a)!, "b.txt");
        File.WriteAllText(b, "beta");
        vm.OpenPath(a);
        var docA = vm.ActiveDocument!;
        Assert.Equal("alpha", docA.Document.Text);
        // Inserting at offset 5, the end of "alpha", marks the document dirty; Save writes it and
        // clears the flag.
        docA.Document.Insert(5, "!");
        Assert.True(docA.IsDirty);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("alpha!", File.ReadAllText(a));
        Assert.False(docA.IsDirty);

        vm.OpenPath(b);
        var docB = vm.ActiveDocument!;
        docA.Document.Insert(0, ">");
        docB.Document.Insert(0, ">");
        // Save All writes both edited files in one go and clears both flags.
        await vm.SaveAllCommand.ExecuteAsync(null);
        Assert.Equal((">alpha!", ">beta"), (File.ReadAllText(a), File.ReadAllText(b)));
        Assert.False(docA.IsDirty || docB.IsDirty);

        File.WriteAllText(b, "changed on disk");
        // Reload rereads the active file from disk and leaves it clean.
        vm.ReloadActiveCommand.Execute(null);
        Assert.Equal("changed on disk", docB.Document.Text);
        Assert.False(docB.IsDirty);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ClosingUnsavedTextAsksToSaveDiscardOrCancel()
    {
        var (window, vm) = AppHarness.Open();
        var draft = vm.ActiveDocument!;
        draft.Document.Text = "words nowhere on disk";

        // The close command awaits the prompt, so the task starts first and is awaited after a
        // button is clicked.
        var closing = vm.CloseActiveDocumentCommand.ExecuteAsync(null);
        var dialog = UiKit.Dialog<ConfirmCloseDialog>(window);
        // An untitled document's prompt says its text exists nowhere on disk.
        Assert.Contains("exists nowhere on disk", dialog.Message.Text);
        UiKit.Click(dialog, "Cancel");
        await closing;
        Assert.Contains(draft, vm.Documents);

        // Save on an untitled document goes to Save As; the picker gives no path here, so it stays.
        closing = vm.CloseActiveDocumentCommand.ExecuteAsync(null);
        UiKit.Click(UiKit.Dialog<ConfirmCloseDialog>(window), "Save…");
        await closing;
        Assert.Contains(draft, vm.Documents);

        closing = vm.CloseActiveDocumentCommand.ExecuteAsync(null);
        UiKit.Click(UiKit.Dialog<ConfirmCloseDialog>(window), "Discard");
        await closing;
        // Closing the last document leaves a fresh untitled one, numbered new 2 instead of reusing
        // new 1.
        Assert.Equal(["new 2"], vm.Documents.Select(d => d.DisplayName));

        var path = UiKit.NewFile("kept.txt", "v1");
        vm.OpenPath(path);
        var doc = vm.ActiveDocument!;
        doc.Document.Text = "v2";
        closing = vm.CloseActiveDocumentCommand.ExecuteAsync(null);
        // For a document with a path, Save… writes the file, the close then goes through and no
        // prompt is left.
        UiKit.Click(UiKit.Dialog<ConfirmCloseDialog>(window), "Save…");
        await closing;
        Assert.Equal("v2", File.ReadAllText(path));
        Assert.DoesNotContain(doc, vm.Documents);
        Assert.Empty(window.GetVisualDescendants().OfType<ConfirmCloseDialog>());
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheSessionIsSavedAfterAPauseAndComesBackAfterARestart()
    {
        var sessionDir = AppHarness.NewDir();
        var (window, vm) = AppHarness.Open(sessionDir);
        var draft = vm.ActiveDocument!;
        var editor = UiKit.Editor(window, vm);
        draft.Document.Text = "one\ntwo\nthree";
        editor.CaretOffset = 5;
        vm.ToggleBookmarkCommand.Execute(null);
        vm.OpenPath(UiKit.NewFile("side.txt", "side"));
        // With two tabs, the split moves the active side.txt to the right pane.
        vm.SplitRightCommand.Execute(null);
        vm.Panes[0].WidthShare = 2;
        // The share is set directly, so the layout change is reported to the view model by hand.
        vm.NotePaneLayoutChanged();
        vm.OpenFindPanelCommand.Execute(null);

        var manifest = Path.Combine(sessionDir, "session.json");
        // Nothing is written at once: the session is saved only after a pause, and the manifest
        // appears within the 2.2 seconds waited here.
        Assert.False(File.Exists(manifest));
        await Task.Delay(2200);
        AppHarness.Settle();
        Assert.True(File.Exists(manifest));
        window.Close();

        (window, vm) = AppHarness.Open(sessionDir);
        // A new window on the same folder restores the text, dirty flag, caret, bookmark, both
        // panes, the width share and the open find panel.
        var back = vm.Documents.Single(d => d.Id == draft.Id);
        Assert.Equal(("one\ntwo\nthree", true, 5), (back.Document.Text, back.IsDirty, back.CaretOffset));
        Assert.Equal([2], back.BookmarkLines);
        Assert.Equal(2, vm.Panes.Count);
        Assert.Equal(("side.txt", 2.0), (vm.Panes[1].ActiveDocument!.DisplayName, vm.Panes[0].WidthShare));
        Assert.True(vm.FindPanelOpen);
        window.Close();
    }

    [AvaloniaFact]
    public void RecentFilesReopenDropAStaleEntryAndClear()
    {
        var (window, vm) = AppHarness.Open();
        var a = UiKit.NewFile("a.txt", "a");
        var b = UiKit.NewFile("b.txt", "b");
        vm.OpenPath(a);
        vm.OpenPath(b);
        // Recent files are listed newest first.
        Assert.Equal([b, a], vm.RecentFiles);
        vm.CloseDocumentCommand.Execute(vm.Documents.Single(d => d.FilePath == a));

        // A Recent entry reopens a closed file and moves it to the front.
        UiKit.RecentItem(window, a).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(a, vm.ActiveDocument!.FilePath);
        Assert.Equal([a, b], vm.RecentFiles);

        File.Delete(b);
        // A stale entry is removed when clicked, and the status line names the file.
        UiKit.RecentItem(window, b).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal([a], vm.RecentFiles);
        Assert.Equal("File no longer exists: b.txt", vm.StatusMessage);

        UiKit.RecentItem(window, "Clear Recent").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Empty(vm.RecentFiles);
        window.Close();
    }

    [AvaloniaFact]
    public void TheRailSortsAsATableAppliesTheSortReordersByDragAndPreviewsWithArrows()
    {
        var (window, vm) = AppHarness.Open();
        foreach (var name in new[] { "b.txt", "a.txt", "c.txt" })
            vm.OpenPath(UiKit.NewFile(name, name));
        string[] Names(IEnumerable<DocumentViewModel> docs) => docs.Select(d => d.DisplayName).ToArray();

        // Finally switches table mode off, so a failed assertion does not leave the rail in table
        // layout.
        vm.ToggleTableModeCommand.Execute(null);
        try
        {
            foreach (var column in new[] { "created", "saved", "modified" })
            {
                vm.SortByCommand.Execute(column);
                AppHarness.Settle();
                var header = window.GetVisualDescendants().OfType<Button>().Single(b => b.CommandParameter as string == column);
                // Each sorted header must be wide enough for its text with the sort arrow added.
                Assert.True(((TextBlock)header.Content!).TextLayout.Width <= header.Bounds.Width, column + ": the sort arrow is cut off");
            }
            // Sorting by name puts the untitled new 1 after the file names, and a second click on
            // the same column reverses the order.
            vm.SortByCommand.Execute("name");
            Assert.Equal(["a.txt", "b.txt", "c.txt", "new 1"], Names(vm.FilteredDocuments));
            vm.SortByCommand.Execute("name");
            Assert.Equal(" ▼", vm.SortGlyphName);
            // Applying the sort writes the shown descending order into Documents and then clears
            // the sort.
            vm.ApplySortToListCommand.Execute(null);
            Assert.Equal(["new 1", "c.txt", "b.txt", "a.txt"], Names(vm.Documents));
            Assert.False(vm.HasSort);
        }
        finally
        {
            vm.TableMode = false;
        }

        AppHarness.Settle();
        var rows = window.FileList.GetVisualDescendants().OfType<ListBoxItem>().ToList();
        // Dropping a.txt on the c.txt row moves it to just before c.txt.
        UiKit.Drop(rows.Single(r => r.DataContext is DocumentViewModel { DisplayName: "c.txt" }),
            vm.Documents.Single(d => d.DisplayName == "a.txt"));
        Assert.Equal(["new 1", "a.txt", "c.txt", "b.txt"], Names(vm.Documents));

        AppHarness.Settle();
        // With a.txt active and its row focused, Down activates the next row, c.txt, and keeps the
        // focus in the list.
        vm.ActiveDocument = vm.Documents[1];
        window.FileList.ContainerFromIndex(1)!.Focus();
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        AppHarness.Settle();
        Assert.Equal("c.txt", vm.ActiveDocument!.DisplayName);
        Assert.True(window.FocusManager!.GetFocusedElement() is Visual focused && window.FileList.IsVisualAncestorOf(focused));
        window.Close();
    }

    [AvaloniaFact]
    public void PanesSplitMoveDuplicateAndClose()
    {
        var (window, vm) = AppHarness.Open();
        var first = vm.ActiveDocument!;
        List<DocumentViewModel>[] Layout() => vm.Panes.Select(p => p.Documents.ToList()).ToArray();

        vm.SplitRightCommand.Execute(null); // a lone tab is shown on both sides
        Assert.Equal([[first], [first]], Layout());
        vm.CloseActivePaneCommand.Execute(null);
        Assert.Equal([[first]], Layout());

        vm.NewDocumentCommand.Execute(null);
        var second = vm.ActiveDocument!;
        vm.SplitRightCommand.Execute(null); // of several tabs, the active one moves
        AppHarness.Settle();
        // The split moves the active second into the new right pane, which becomes active, and a
        // second pane view appears once settled.
        Assert.Equal([[first], [second]], Layout());
        Assert.Same(vm.Panes[1], vm.ActivePane);
        Assert.Equal(2, window.GetVisualDescendants().OfType<EditorPaneView>().Count());

        // Duplicating from the right pane adds second to the end of the left pane and makes the
        // left pane active. Moving it then takes it out of the left pane, and the right pane
        // already holds it.
        vm.DuplicateToOtherPaneCommand.Execute(null);
        Assert.Equal([[first, second], [second]], Layout());
        Assert.Same(vm.Panes[0], vm.ActivePane);
        vm.MoveToOtherPaneCommand.Execute(null);
        Assert.Equal([[first], [second]], Layout());

        // Closing a pane merges its tabs into the remaining one.
        vm.CloseActivePaneCommand.Execute(null);
        AppHarness.Settle();
        Assert.Equal([[first, second]], Layout());
        Assert.Single(window.GetVisualDescendants().OfType<EditorPaneView>());

        // A splitter drag leaves star widths in pixels; the shares keep their proportions on the scale of 1.
        vm.SplitRightCommand.Execute(null);
        AppHarness.Settle();
        var grid = (Grid)window.GetVisualDescendants().OfType<PaneHost>().Single().Content!;
        var stars = grid.ColumnDefinitions.Where(c => c.Width.IsStar).ToList();
        (stars[0].Width, stars[1].Width) = (new GridLength(600, GridUnitType.Star), new GridLength(300, GridUnitType.Star));
        grid.Children.OfType<GridSplitter>().Single().RaiseEvent(new VectorEventArgs { RoutedEvent = Thumb.DragCompletedEvent });
        Assert.Equal([1.333, 0.667], vm.Panes.Select(p => Math.Round(p.WidthShare, 3)));
        vm.SplitRightCommand.Execute(null);                // a new pane, at 1, is sized between the two, not squashed
        AppHarness.Settle();
        var widths = vm.Panes.Select(p => UiKit.PaneView(window, p).Bounds.Width).ToArray();
        // The new pane's width falls strictly between those of the 1.333 and 0.667 panes.
        Assert.InRange(widths[2], widths[1] + 1, widths[0] - 1);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UndoRedoAndTheClipboardCommandsWorkInTheActiveEditor()
    {
        var path = UiKit.NewFile("clip.txt", "hello world");
        var (window, vm) = AppHarness.Open(null, path);
        var editor = UiKit.Editor(window, vm);
        window.FilterBox.Focus(); // where a click on the toolbar or menu leaves the focus

        // Select All and the clipboard commands act on the active editor even though the filter
        // box has focus.
        vm.SelectAllCommand.Execute(null);
        Assert.Equal("hello world", editor.SelectedText);
        editor.Select(0, 6);
        vm.CopyCommand.Execute(null);
        Assert.Equal("hello ", await UiKit.ClipboardText(window));
        // Cut removes the six copied characters, leaving "world", and a paste at offset 5, its
        // end, appends the copied text.
        vm.CutCommand.Execute(null);
        Assert.Equal("world", editor.Text);
        editor.CaretOffset = 5;
        vm.PasteCommand.Execute(null);
        AppHarness.Settle();
        Assert.Equal("worldhello ", editor.Text);

        // Undo removes only the paste, and Redo puts it back.
        vm.UndoCommand.Execute(null);
        Assert.Equal("world", editor.Text);
        vm.RedoCommand.Execute(null);
        Assert.Equal("worldhello ", editor.Text);

        // The editor's context menu copies the whole text and, for a saved file, its full path.
        UiKit.MenuClick(editor.ContextMenu!.Items, "Copy All");
        Assert.Equal("worldhello ", await UiKit.ClipboardText(window));
        UiKit.MenuClick(editor.ContextMenu!.Items, "Copy Path");
        Assert.Equal(path, await UiKit.ClipboardText(window));
        window.Close();
    }

    [AvaloniaFact]
    public void LineOperations()
    {
        var (window, vm) = AppHarness.Open();
        var text = vm.ActiveDocument!.Document;
        var editor = UiKit.Editor(window, vm);

        text.Text = "one\ntwo\nthree";
        // Offset 5 is inside "two", the second line.
        editor.CaretOffset = 5;
        vm.DuplicateLineCommand.Execute(null);
        Assert.Equal("one\ntwo\ntwo\nthree", text.Text);
        vm.DeleteLineCommand.Execute(null);
        Assert.Equal("one\ntwo\nthree", text.Text);
        editor.CaretOffset = 5;
        // The caret is set again after the delete. Move Line Up swaps two with one, and Move Line
        // Down, with the caret following the moved line, swaps it back.
        vm.MoveLineUpCommand.Execute(null);
        Assert.Equal("two\none\nthree", text.Text);
        vm.MoveLineDownCommand.Execute(null);
        Assert.Equal("one\ntwo\nthree", text.Text);
        // Undo reverts only the last move.
        vm.UndoCommand.Execute(null);
        Assert.Equal("two\none\nthree", text.Text);

        // With no selection, each step below acts on the whole text, and each expected text is the
        // input to the next step.
        text.Text = "b  \na\n\nb\n";
        (Action Run, string After)[] steps =
        [
            (() => vm.TrimTrailingWhitespaceCommand.Execute(null), "b\na\n\nb\n"),
            (() => vm.RemoveEmptyLinesCommand.Execute(null), "b\na\nb\n"),
            (() => vm.RemoveDuplicateLinesCommand.Execute(null), "b\na\n"),
            (() => vm.SortLinesAscendingCommand.Execute(null), "a\nb\n"),
            (() => vm.SortLinesDescendingCommand.Execute(null), "b\na\n"),
            (() => text.Insert(0, "a\n"), "a\nb\na\n"),
            (() => vm.SortLinesUniqueCommand.Execute(null), "a\nb\n"),
            (() => vm.JoinLinesCommand.Execute(null), "a b\n"),
        ];
        // The trailing spaces go, then the empty line, then the second b. Sorting gives a b and
        // descending gives b a. An inserted a makes a b a, the unique sort gives a b, and joining
        // gives "a b" with the final break kept.
        foreach (var (run, after) in steps)
        {
            run();
            Assert.Equal(after, text.Text);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void SelectionTransformsChangeTheSelectionAndKeepItSelected()
    {
        var (window, vm) = AppHarness.Open();
        var editor = UiKit.Editor(window, vm);
        editor.Document.Text = "say hello WORLD";
        // Offset 4 for 11 characters selects "hello WORLD". Each transform replaces only that span
        // and leaves its result selected for the next.
        editor.Select(4, 11);
        (Action Run, string After)[] steps =
        [
            (() => vm.UppercaseSelectionCommand.Execute(null), "HELLO WORLD"),
            (() => vm.LowercaseSelectionCommand.Execute(null), "hello world"),
            (() => vm.TitleCaseSelectionCommand.Execute(null), "Hello World"),
            (() => vm.Base64EncodeCommand.Execute(null), "SGVsbG8gV29ybGQ="),
            (() => vm.Base64DecodeCommand.Execute(null), "Hello World"),
        ];
        foreach (var (run, after) in steps)
        {
            run();
            // The "say " prefix must survive every step untouched.
            Assert.Equal("say " + after, editor.Text);
            Assert.Equal(after, editor.SelectedText);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task InsertValuesAtTheCaretAndManyWithACount()
    {
        var (window, vm) = AppHarness.Open();
        var text = vm.ActiveDocument!.Document;
        vm.InsertDateTimeCommand.Execute(null);
        // The date and time go in at the caret as year-month-day followed by hours and minutes.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d$", text.Text);
        (string Kind, string Pattern)[] kinds =
        [
            ("iso", @"\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ"), ("unix", @"\d{10,}"),
            ("guid", "[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}"), ("guid-upper", "[0-9A-F]{8}(-[0-9A-F]{4}){3}-[0-9A-F]{12}"),
            ("guid-n", "[0-9a-f]{32}"), ("guid-b", @"\{[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\}"),
        ];
        foreach (var (kind, pattern) in kinds)
        {
            text.Text = "";
            // Each kind inserts one value on its own, matched against its pattern across the whole
            // text.
            vm.InsertCommand.Execute(kind);
            Assert.Matches($"^{pattern}$", text.Text);
        }

        text.Text = "";
        var inserting = vm.InsertManyCommand.ExecuteAsync("guid-n");
        var dialog = UiKit.Dialog<CountDialog>(window);
        // The prompt names the allowed range of 1 to 1000.
        Assert.Equal("How many GUIDs? (1–1000)", dialog.Prompt.Text);
        dialog.Input.Text = "3";
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await inserting;
        var lines = text.Text.Split('\n');
        // Three values, each followed by a break, split into four parts with the last one empty,
        // and the three values differ.
        Assert.Equal(4, lines.Length);
        Assert.All(lines[..3], l => Assert.Matches("^[0-9a-f]{32}$", l));
        Assert.Equal(3, lines[..3].Distinct().Count());
        window.Close();
    }

    [AvaloniaFact]
    public void IndentationIsDetectedSetAndConverted()
    {
        var path = UiKit.NewFile("tabbed.c", "int f()\n{\n\tif (x)\n\t\ty();\n}\n");
        var (window, vm) = AppHarness.Open(null, path);
        var editor = UiKit.Editor(window, vm);
        // Tabs at line starts are detected, so the editor keeps real tabs.
        Assert.Equal("Tabs", vm.IndentLabel);
        Assert.False(editor.Options.ConvertTabsToSpaces);

        vm.ConvertIndentToSpacesCommand.Execute(null);
        // Converted at width 4, one tab becomes four spaces and two tabs become eight.
        Assert.Equal("int f()\n{\n    if (x)\n        y();\n}\n", editor.Text);
        Assert.Equal("Spaces: 4", vm.IndentLabel);

        // Setting two-space indentation changes only the editor options and the label, not the
        // text.
        vm.SetIndentationCommand.Execute("spaces2");
        Assert.Equal("Spaces: 2", vm.IndentLabel);
        Assert.True(editor.Options.ConvertTabsToSpaces);
        Assert.Equal(2, editor.Options.IndentationSize);

        vm.ConvertIndentToTabsCommand.Execute(null);
        // Converted back at width 2, four spaces become two tabs and eight become four.
        Assert.Equal("int f()\n{\n\t\tif (x)\n\t\t\t\ty();\n}\n", editor.Text);
        Assert.Equal("Tabs", vm.IndentLabel);
        window.Close();
    }

    [AvaloniaFact]
    public void SmartSelectionMultiEditAndHighlights()
    {
        var (window, vm) = AppHarness.Open();
        var editor = UiKit.Editor(window, vm);
        editor.Document.Text = "call(alpha, beta) alpha";

        // The caret at 7 is inside alpha. The first extend takes the word, the next the whole text
        // inside the parentheses, and shrink steps back to the word.
        editor.Select(7, 0);
        vm.ExtendSelectionCommand.Execute(null);
        Assert.Equal("alpha", editor.SelectedText);
        vm.ExtendSelectionCommand.Execute(null);
        Assert.Equal("alpha, beta", editor.SelectedText);
        vm.ShrinkSelectionCommand.Execute(null);
        Assert.Equal("alpha", editor.SelectedText);

        var occurrences = editor.TextArea.TextView.BackgroundRenderers.OfType<OccurrenceHighlightRenderer>().Single();
        // With alpha selected, both of its occurrences are highlighted, at offsets 5 and 18.
        Assert.Equal([5, 18], occurrences.Segments.Select(s => s.StartOffset));

        editor.Select(4, 0);
        var brackets = editor.TextArea.TextView.BackgroundRenderers.OfType<BracketHighlightRenderer>().Single();
        // With the caret at 4, before the opening parenthesis, the pair is highlighted at 4 and at
        // its closing match at 16.
        Assert.Equal((4, 16), (brackets.First, brackets.Second));

        // Starting from a caret in alpha, two adds cover both alphas. Typing then replaces both,
        // and a single undo reverts both.
        editor.Select(6, 0);
        vm.AddNextOccurrenceCommand.Execute(null);
        vm.AddNextOccurrenceCommand.Execute(null);
        editor.TextArea.PerformTextInput("x");
        Assert.Equal("call(x, beta) x", editor.Text);
        vm.UndoCommand.Execute(null);
        Assert.Equal("call(alpha, beta) alpha", editor.Text);
        // A cut over the primary ends the group, so later typing lands at the caret alone.
        editor.Select(6, 0);
        vm.AddNextOccurrenceCommand.Execute(null);
        vm.AddNextOccurrenceCommand.Execute(null);
        vm.CutCommand.Execute(null);
        editor.TextArea.PerformTextInput("x");
        Assert.Equal("call(alpha, beta) x", editor.Text);

        // A small grid for a column selection. Columns are 1-based, so columns 2 to 3 span the
        // second character of each line.
        editor.Document.Text = "abcd\nefgh\nijkl";
        AppHarness.Settle();
        var view = editor.TextArea.TextView;
        // Converts a line and column into window coordinates, allowing for the scroll offset, so
        // the mouse can aim at them.
        Point At(int line, int column) => view.TranslatePoint(
            view.GetVisualPosition(new TextViewPosition(line, column), VisualYPosition.LineMiddle) - view.ScrollOffset, window)!.Value;
        window.MouseDown(At(1, 2), MouseButton.Left, RawInputModifiers.Alt);
        window.MouseMove(At(3, 3), RawInputModifiers.Alt | RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(3, 3), MouseButton.Left, RawInputModifiers.Alt);
        editor.TextArea.PerformTextInput("X");
        Assert.Equal("aXcd\neXgh\niXkl", editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void FoldAllFoldsAllButALoneRootAndUnfoldAllOpensEverything()
    {
        var path = UiKit.NewFile("fold.cs", "namespace N\n{\n    class A\n    {\n        void F()\n        {\n        }\n    }\n}\n");
        var (window, vm) = AppHarness.Open(null, path);
        var folding = (FoldingManager)UiKit.Editor(window, vm).TextArea.TextView.GetService(typeof(FoldingManager))!;
        // The namespace, the class and the method each give one fold.
        Assert.Equal(3, folding.AllFoldings.Count());

        vm.FoldAllCommand.Execute(null);
        // Fold All leaves the lone outermost fold open and folds the two inside it.
        Assert.Equal([false, true, true], folding.AllFoldings.Select(f => f.IsFolded));
        vm.UnfoldAllCommand.Execute(null);
        Assert.DoesNotContain(folding.AllFoldings, f => f.IsFolded);
        window.Close();
    }

    [AvaloniaFact]
    public async Task FindAndReplaceOpenTheSearchPanelAndGoToLineMovesTheCaret()
    {
        var (window, vm) = AppHarness.Open();
        var editor = UiKit.Editor(window, vm);
        editor.Document.Text = "alpha\nbeta\ngamma\nbeta";
        // Offset 6 for 4 selects the first beta, which seeds the search panel's pattern.
        editor.Select(6, 4);

        vm.FindCommand.Execute(null);
        AppHarness.Settle();
        var panel = editor.SearchPanel;
        Assert.False(panel.IsClosed);
        Assert.True(window.FocusManager!.GetFocusedElement() is Visual box && panel.IsVisualAncestorOf(box));   // the query goes to the box
        Assert.Equal(("beta", false), (panel.SearchPattern, panel.IsReplaceMode));
        // Replace reuses the open panel and turns on replace mode.
        vm.ReplaceCommand.Execute(null);
        Assert.True(panel.IsReplaceMode);

        var going = vm.GoToLineCommand.ExecuteAsync(null);
        var dialog = UiKit.Dialog<GoToLineDialog>(window);
        // The prompt shows the range 1 to the document's 4 lines. The spaces around the answer are
        // ignored.
        Assert.Equal("Go to line (1–4)", dialog.Prompt.Text);
        dialog.Input.Text = " 3 ";
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await going;
        Assert.Equal((3, 1), (editor.TextArea.Caret.Line, editor.TextArea.Caret.Column));
        // The pane's caret line follows the editor's caret.
        Assert.Equal(3, vm.ActivePane!.CaretLine);
        window.Close();
    }

    [AvaloniaFact]
    public void FindInOpenFilesListsHitsOpensOneAndReplacesEverywhere()
    {
        var (window, vm) = AppHarness.Open();
        vm.ActiveDocument!.Document.Text = "a cat\nno dog";
        vm.OpenPath(UiKit.NewFile("pets.txt", "Cat and cat"));
        vm.OpenPath(UiKit.NewFile("none.txt", "nothing"));

        vm.FindQuery = "cat";
        vm.FindAllCommand.Execute(null);
        // Matching ignores case: Cat and cat in pets.txt, plus the cat in new 1, make 3 hits in 2
        // of the 3 open files.
        Assert.Equal("3 hits in 2 of 3 open files", vm.SearchSummary);
        // Hits come in document order, then by position inside each document.
        Assert.Equal(["new 1", "pets.txt", "pets.txt"], vm.SearchResults.Select(h => h.Doc.DisplayName));

        var hit = vm.SearchResults[2];
        vm.OpenHitCommand.Execute(hit);
        var editor = UiKit.Editor(window, vm);
        Assert.Equal("pets.txt", vm.ActiveDocument!.DisplayName);
        // Opening the third hit activates pets.txt and selects the lowercase cat at offset 8,
        // length 3.
        Assert.Equal((8, 3), (editor.SelectionStart, editor.SelectionLength));

        vm.ReplaceWith = "bird";
        vm.ReplaceAllCommand.Execute(null);
        // Replace All changes every hit in both files, and the search then runs again and finds
        // nothing.
        Assert.Equal("Replaced 3 across 2 open files", vm.StatusMessage);
        Assert.Equal("bird and bird", vm.ActiveDocument.Document.Text);
        Assert.Equal("a bird\nno dog", vm.Documents[0].Document.Text);
        Assert.Equal("0 hits in 0 of 3 open files", vm.SearchSummary);
        window.Close();
    }
}
