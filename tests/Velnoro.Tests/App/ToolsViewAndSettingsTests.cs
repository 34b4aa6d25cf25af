/*
 * Headless end-to-end tests of the editor's tools, view options, settings and desktop integration.
 * Each test opens a real MainWindow through AppHarness, often on temporary files. It acts through
 * the same paths a user takes: view-model commands, context menus built by DocumentMenu, dialog
 * buttons and simulated key presses. It then checks what reaches the editor control, its margins
 * and renderers, the clipboard, files on disk or launched programs. Settings are global through
 * VelnoroApp.Settings, so tests that change them save the old values first and restore them in
 * finally. Outside launches are redirected through override hooks or through scripts placed first
 * on PATH, and are reset after use.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using AvaloniaEdit.Highlighting;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;
using Velnoro.App.Views;
using Velnoro.Core.Diffing;
using Velnoro.Core.Formatting;
using Velnoro.Core.Text;
using VelnoroApp = Velnoro.App.App;
using static Velnoro.Tests.App.UiKit;

namespace Velnoro.Tests.App;

/// <summary>Headless tests of bookmarks, encodings, formatting, compare, disk changes, preview, the curl builder, syntax, view, settings, the toolbar, About, the tab and text menus, probes and the desktop entry, each going through the program's own joins.</summary>
public class ToolsViewAndSettingsTests
{
    /// <summary>
    /// Finds the open document for a path; Single fails the test if the path is open zero times or
    /// twice.
    /// </summary>
    private static DocumentViewModel Doc(MainWindowViewModel vm, string path) => vm.Documents.Single(d => d.FilePath == path);

    /// <summary>
    /// Settle lets the pane view swap in the selected document, so caret and editor checks that
    /// follow act on the right text.
    /// </summary>
    private static void Show(MainWindowViewModel vm, DocumentViewModel doc)
    {
        vm.SelectDocumentCommand.Execute(doc);
        AppHarness.Settle();
    }

    [AvaloniaFact]
    public void BookmarksToggleJumpAcrossFilesPanelAndGutter()
    {
        // Two three-line files let bookmarks sit in two documents, so the jumps can cross from one
        // file to the other.
        string a = NewFile("a.txt", "a1\na2\na3"), b = NewFile("b.txt", "b1\nb2\nb3");
        var (window, vm) = AppHarness.Open(null, a, b);
        var view = PaneView(window, vm.ActivePane!);
        DocumentViewModel docA = Doc(vm, a), docB = Doc(vm, b);

        Show(vm, docA);
        view.Editor.CaretOffset = 3;                       // line 2
        vm.ToggleBookmarkCommand.Execute(null);
        Assert.Equal([2], docA.BookmarkLines);
        var marks = view.Editor.TextArea.LeftMargins.OfType<MarkerStripMargin>().Single();
        // The gutter margin reads bookmark lines through a delegate, so it shows the document's
        // current set rather than a copy.
        Assert.Equal([2], marks.BookmarkLines!());         // the gutter tick follows the document

        Show(vm, docB);
        view.Editor.CaretOffset = 6;                       // line 3
        vm.ToggleBookmarkCommand.Execute(null);

        Show(vm, docA);
        view.Editor.CaretOffset = 3;
        vm.NextBookmarkCommand.Execute(null);              // past a's last: on to b
        AppHarness.Settle();
        Assert.Same(docB, vm.ActiveDocument);
        // A jump selects the bookmarked line's text, so the selected text shows which line was
        // reached.
        Assert.Equal("b3", view.Editor.SelectedText);
        vm.PreviousBookmarkCommand.Execute(null);          // before b's first: back to a
        AppHarness.Settle();
        Assert.Same(docA, vm.ActiveDocument);
        Assert.Equal("a2", view.Editor.SelectedText);

        vm.ShowBookmarksPanelCommand.Execute(null);
        Assert.Equal([(docA, 2), (docB, 3)], vm.BookmarkEntries.Select(e => (e.Doc, e.Line)));
        vm.JumpToBookmarkCommand.Execute(vm.BookmarkEntries[1]);
        AppHarness.Settle();
        Assert.Same(docB, vm.ActiveDocument);
        Assert.Equal("b3", view.Editor.SelectedText);
        // Removing an entry removes that line's bookmark from its document, and the panel list
        // drops it as well.
        vm.RemoveBookmarkEntryCommand.Execute(vm.BookmarkEntries.Single(e => e.Doc == docB));
        Assert.Empty(docB.BookmarkLines);
        Assert.Single(vm.BookmarkEntries);

        // Clearing everywhere empties every document and the panel together.
        vm.ClearBookmarksEverywhereCommand.Execute(null);
        Assert.Empty(docA.BookmarkLines);
        Assert.Empty(vm.BookmarkEntries);

        Show(vm, docB);
        vm.ToggleBookmarkCommand.Execute(null);
        vm.ClearBookmarksCommand.Execute(null);            // the active document only
        Assert.Empty(docB.BookmarkLines);
        window.Close();
    }

    [AvaloniaFact]
    public async Task EncodingsDetectConvertRiskTipAndLineEndingsInOneUndo()
    {
        // Bytes chosen so that both the encoding and the CRLF ending are detected from the file.
        var path = NewFile("w.txt", [0x63, 0x61, 0x66, 0xE9, 0x0D, 0x0A, 0x78]);   // "café\r\nx" in 1252
        var (window, vm) = AppHarness.Open(null, path);
        var doc = vm.ActiveDocument!;
        Assert.Equal("café\r\nx", doc.Document.Text);
        Assert.Equal("Windows-1252", vm.EncodingLabel);
        // IsEncodingAnsi and EolLabel are read back from what was detected at load.
        Assert.True(vm.IsEncodingAnsi);
        Assert.Equal("CRLF", vm.EolLabel);

        // Converting the ending rewrites the text itself, which gives the single undo step checked
        // next.
        vm.ConvertEolCommand.Execute("LF");
        Assert.Equal("café\nx", doc.Document.Text);
        Assert.True(vm.IsEolLf);
        vm.UndoCommand.Execute(null);                      // text and ending come back together
        Assert.Equal("café\r\nx", doc.Document.Text);
        Assert.Equal("CRLF", vm.EolLabel);

        // Converting an encoding changes only how the file will be saved, so the text is unchanged
        // but the document becomes dirty.
        vm.ConvertEncodingCommand.Execute("UTF-16 LE");
        Assert.True(doc.IsDirty);
        await vm.SaveCommand.ExecuteAsync(null);
        // 0xFF 0xFE is the UTF-16 little-endian byte order mark, followed by the text with its
        // restored CRLF.
        Assert.Equal([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("café\r\nx")], File.ReadAllBytes(path));
        Assert.False(doc.IsDirty);

        // Every character of "café\r\nx" exists in Windows-1252, so there is nothing at risk yet.
        vm.ConvertEncodingCommand.Execute("Windows-1252");
        Assert.False(vm.EncodingAtRisk);
        var view = PaneView(window, vm.ActivePane!);
        view.Editor.Document.Insert(0, "✓");               // typed: the tip follows once typing pauses
        // The wait is longer than the typing pause, and Settle then runs the queued check that
        // sets the risk tip.
        await Task.Delay(1800);
        AppHarness.Settle();
        Assert.True(vm.EncodingAtRisk);
        Assert.Contains("Windows-1252", vm.EncodingRiskTip);
        window.Close();
    }

    [AvaloniaFact]
    public void FormatJsonAndXml()
    {
        var (window, vm) = AppHarness.Open();
        var doc = vm.ActiveDocument!;
        const string json = "{\"a\":[1,2],\"b\":{\"c\":true}}";
        doc.Document.Text = json;
        vm.FormatJsonCommand.Execute(null);
        // The result is compared with the formatter's own output, so the test pins where
        // formatting happens and not the exact layout.
        Assert.Equal(DocumentFormatter.FormatJson(json), doc.Document.Text);
        Assert.NotEqual(json, doc.Document.Text);
        Assert.Equal("Formatted", vm.StatusMessage);

        const string xml = "<r><c a=\"1\"/><d>t</d></r>";
        doc.Document.Text = xml;
        vm.FormatXmlCommand.Execute(null);
        Assert.Equal(DocumentFormatter.FormatXml(xml), doc.Document.Text);
        Assert.NotEqual(xml, doc.Document.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void CompareWithSavedAndTwoDocumentsInATabOrWindow()
    {
        var path = NewFile("c.txt", "one\ntwo\nthree");
        // Without the theme applied, the diff brushes checked below would have no resources to
        // bind to.
        VelnoroApp.Settings.Apply();                             // as App does before the window: the theme's brushes
        var (window, vm) = AppHarness.Open(null, path);
        var view = PaneView(window, vm.ActivePane!);
        var doc = vm.ActiveDocument!;
        // "one\n" fills offsets 0–3, so the 3 characters replaced from offset 4 are "two", giving
        // "one\nTWO\nthree" in the buffer.
        view.Editor.Document.Replace(4, 3, "TWO");

        // The comparison uses the unsaved buffer against the file on disk, so only the edited line
        // differs.
        vm.CompareWithSavedCommand.Execute(null);
        AppHarness.Settle();
        var diff = vm.ActiveDocument!;
        Assert.True(diff is { IsDiff: true, IsReadOnly: true });
        var tabs = vm.ActivePane!.Documents;
        Assert.Same(diff, tabs[tabs.IndexOf(doc) + 1]);    // right after what it compares
        var expected = DiffEngine.Compare("one\ntwo\nthree", "one\nTWO\nthree");
        // The diff document's text is the engine's result lines joined with "\n", in the same
        // order.
        Assert.Equal(string.Join("\n", expected.Select(l => l.Text)), diff.Document.Text);
        Assert.True(view.Editor.IsReadOnly);
        var numbers = view.Editor.TextArea.LeftMargins.OfType<DoomLineNumberMargin>().Single();
        Assert.Same(diff.DiffLines, numbers.Diff);         // two number columns
        // One background renderer tints the same line list as the number margin. Both brushes must
        // be set from the theme.
        var tint = view.Editor.TextArea.TextView.BackgroundRenderers.OfType<DiffLineBackgroundRenderer>().Single();
        Assert.Same(diff.DiffLines, tint.Lines);
        Assert.NotNull(tint.AddBrush);
        Assert.NotNull(tint.RemoveBrush);

        // Compare two documents from the tab menu: the active one against the tab clicked.
        vm.NewDocumentCommand.Execute(null);
        var other = vm.ActiveDocument!;
        other.Document.Text = "one\ntwo";
        Show(vm, doc);
        // The menu is built for the other tab while doc is active; its compare entry names the
        // active document, and picking it compares the two.
        var menu = DocumentMenu.Build(vm, vm.ActivePane!, other, view);
        MenuClick(menu.Items, $"Compare with “{doc.DisplayName}”");
        Assert.Equal($"⋈ c.txt ↔ {other.DisplayName}", vm.ActiveDocument!.DisplayName);
        Assert.True(vm.ActiveDocument.IsDiff);

        // Or in its own window, owned by the main window.
        bool before = VelnoroApp.Settings.Current.OpenDiffInWindow;
        try
        {
            VelnoroApp.Settings.Update(s => s.OpenDiffInWindow = true);
            Show(vm, doc);
            int count = vm.Documents.Count;
            vm.CompareWithSavedCommand.Execute(null);
            AppHarness.Settle();
            // In window mode no tab is added. The diff instead appears in a DiffWindow owned by
            // the main window, holding its own editor pane.
            Assert.Equal(count, vm.Documents.Count);
            var diffWindow = window.OwnedWindows.OfType<DiffWindow>().Single();
            var standalone = diffWindow.GetVisualDescendants().OfType<EditorPaneView>().Single();
            Assert.Contains("TWO", standalone.Editor.Document.Text);
            diffWindow.Close();
        }
        finally
        {
            VelnoroApp.Settings.Update(s => s.OpenDiffInWindow = before);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void ChangedOnDiskAsksOnActivationAndReloads()
    {
        var path = NewFile("d.txt", "mine");
        var (window, vm) = AppHarness.Open(null, path);
        var doc = vm.ActiveDocument!;

        // Rewriting the file and moving its write time ahead makes the next check see an external
        // change.
        File.WriteAllText(path, "theirs");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        vm.CheckDiskPresence();                            // what the window does on activation
        var dialog = Dialog<ExternalChangeDialog>(window);
        Assert.Contains("changed on disk", dialog.Message.Text);
        // ActionButton is the reload choice for a changed file. The buffer takes the disk text and
        // is clean again.
        Click(dialog.ActionButton);                        // Reload
        Assert.Equal("theirs", doc.Document.Text);
        Assert.False(doc.IsDirty);
        Assert.Empty(window.GetVisualDescendants().OfType<ExternalChangeDialog>());

        // After deletion the same dialog reports "deleted" instead of "changed".
        File.Delete(path);
        vm.CheckDiskPresence();
        dialog = Dialog<ExternalChangeDialog>(window);
        Assert.Contains("deleted", dialog.Message.Text);
        // SafeButton keeps the document open with its text and marks it missing on disk rather
        // than closing it.
        Click(dialog.SafeButton);                          // Keep Text
        Assert.Contains(doc, vm.Documents);
        Assert.True(doc.IsMissingOnDisk);
        Assert.Equal("theirs", doc.Document.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void MarkdownPreviewAndOpenInBrowser()
    {
        // The Markdown file holds a heading and a paragraph with emphasis, so both the preview and
        // the browser page can be checked. The plain file checks the non-Markdown browser path.
        string md = NewFile("n.md", "# Title\n\nSome *soft* text\n"), txt = NewFile("p.txt", "plain");
        var (window, vm) = AppHarness.Open(null, md, txt);
        var view = PaneView(window, vm.ActivePane!);
        Show(vm, Doc(vm, md));

        // The preview replaces the editor in the pane: one is shown and the other hidden.
        vm.ToggleMarkdownPreviewCommand.Execute(null);
        AppHarness.Settle();
        Assert.True(vm.ActiveMarkdownPreview);
        Assert.True(view.Preview.IsVisible);
        Assert.False(view.Editor.IsVisible);
        // The preview builds TextBlocks in code, so they are found in the logical tree. The inline
        // text joins runs without markup.
        var blocks = view.Preview.GetLogicalDescendants().OfType<TextBlock>().ToList();
        var heading = blocks.Single(t => t.Inlines?.Text == "Title");
        Assert.Equal(FontWeight.Bold, heading.FontWeight);
        Assert.Contains(blocks, t => t.Inlines?.Text == "Some soft text");   // emphasis drawn, not marked up

        var launched = new List<string>();
        // The hook records every URI instead of starting a browser; finally restores the default
        // launcher.
        Browser.LaunchOverride = uri => { launched.Add(uri); return true; };
        try
        {
            vm.OpenInBrowserCommand.Execute(null);
            // For Markdown the launched URI points to a generated HTML file, which is read back to
            // check the rendered heading and emphasis.
            var page = File.ReadAllText(new Uri(launched.Single()).LocalPath);
            Assert.Contains("<h1", page);
            Assert.Contains("<em>soft</em>", page);
            Assert.Equal("Opened n.md in the browser", vm.StatusMessage);

            Show(vm, Doc(vm, txt));
            vm.OpenInBrowserCommand.Execute(null);
            // A plain file is opened directly through its own file URI, with no HTML page
            // generated.
            Assert.Equal(new Uri(txt).AbsoluteUri, launched[1]);
        }
        finally
        {
            Browser.LaunchOverride = null;
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task CurlBuilderInsertClipboardAndTerminal()
    {
        var (window, vm) = AppHarness.Open();
        var view = PaneView(window, vm.ActivePane!);
        var doc = vm.ActiveDocument!;
        // "call " fills offsets 0–4, so the URL spans 5–27 and caret offset 10 falls inside it.
        doc.Document.Text = "call https://example.com/api now";
        const string url = "https://example.com/api";

        // Every open reseeds the dialog from the caret, which is why each stage below starts from
        // the URL again.
        CurlDialog OpenBuilder()
        {
            view.Editor.CaretOffset = 10;                  // inside the URL
            vm.BuildCurlCommandCommand.Execute(null);
            var dialog = Dialog<CurlDialog>(window);
            Assert.Equal(url, dialog.Url.Text);            // seeded from the caret
            return dialog;
        }

        var dialog = OpenBuilder();
        dialog.Bearer.IsChecked = true;
        string sent = "";
        // The override captures the command handed to the terminal instead of opening one, and
        // reports it as printed.
        TerminalLauncher.LaunchOverride = command => { sent = command; return TerminalLauncher.Prefill.Printed; };
        try
        {
            Click(dialog.Terminal);
        }
        finally
        {
            TerminalLauncher.LaunchOverride = null;
        }
        // The expected text is built with the same arguments the dialog holds: method, URL, bearer
        // flag and one empty header pair.
        Assert.Equal(CurlCommand.Build("GET", url, true, [("", "")]), sent);
        Assert.Contains("Authorization: Bearer", sent);

        dialog = OpenBuilder();
        dialog.Methods.Children.OfType<RadioButton>().Single(r => r.Content as string == "POST").IsChecked = true;
        Click(dialog.Clipboard);
        // Choosing POST changes the copied command; the clipboard text is read back from the
        // window.
        Assert.Equal(CurlCommand.Build("POST", url, false, [("", "")]), await window.Clipboard!.GetTextAsync());

        dialog = OpenBuilder();
        Click(dialog, "Insert");
        // Insert puts the command at the caret, offset 10, between "call https" and
        // "://example.com/api now", and then closes the dialog.
        Assert.Equal("call https" + CurlCommand.Build("GET", url, false, [("", "")]) + "://example.com/api now",
            doc.Document.Text);
        Assert.Empty(window.GetVisualDescendants().OfType<CurlDialog>());
        window.Close();
    }

    [AvaloniaFact]
    public void SyntaxColouringByExtensionAndSetSyntax()
    {
        var path = NewFile("s.cs", "class A { }");
        var (window, vm) = AppHarness.Open(null, path);
        var editor = Editor(window, vm);
        // C# colouring comes from the ".cs" extension alone.
        Assert.Equal("C#", editor.SyntaxHighlighting?.Name);

        vm.SetSyntaxCommand.Execute("xml");
        Assert.Equal("XML", editor.SyntaxHighlighting?.Name);
        vm.SetSyntaxCommand.Execute("plain");
        Assert.Null(editor.SyntaxHighlighting);
        // An empty name clears the override, so colouring falls back to the extension and
        // SyntaxOverride reads null.
        vm.SetSyntaxCommand.Execute("");                   // back to the extension
        Assert.Equal("C#", editor.SyntaxHighlighting?.Name);
        Assert.Null(vm.ActiveDocument!.SyntaxOverride);

        vm.OpenPath(NewFile("n.md", "# Heading\ntext"));   // as Set Syntax > Markdown: headings keep the line height
        Assert.Equal("MarkDown", Editor(window, vm).SyntaxHighlighting?.Name);
        window.Close();
    }

    [AvaloniaFact]
    public void ViewWrapGuardNumbersWhitespaceFontSizeThemeScaleFonts()
    {
        var s = VelnoroApp.Settings.Current;
        // The view settings are global, so their values are captured here and written back in
        // finally.
        var (wrap, numbers, spaces, size, theme, zoom, ui) =
            (s.WordWrap, s.ShowLineNumbers, s.ShowWhitespace, s.FontSize, s.Theme, s.ZoomPercent, s.UiFontFamily);
        var (window, vm) = AppHarness.Open();
        var editor = Editor(window, vm);
        try
        {
            vm.WordWrapEnabled = true;
            Assert.True(editor.WordWrap);
            // A single line of 5000 characters trips the long-line guard, which turns wrapping off
            // in the editor only.
            editor.Document.Text = new string('x', 5000);  // one line past the long-line guard
            AppHarness.Settle();
            Assert.True(vm.WrapForcedOff);
            Assert.False(editor.WordWrap);
            // The wrap-off label is shown while the guard holds wrapping off.
            Assert.True(window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == vm.WrapOffLabel).IsVisible);
            Assert.True(vm.WordWrapEnabled);               // the preference itself stays

            // Turning line numbers off removes the margin, and turning them on adds exactly one
            // back, never a duplicate.
            vm.LineNumbersEnabled = false;
            Assert.Empty(editor.TextArea.LeftMargins.OfType<DoomLineNumberMargin>());
            vm.LineNumbersEnabled = true;
            Assert.Single(editor.TextArea.LeftMargins.OfType<DoomLineNumberMargin>());
            vm.WhitespaceVisible = true;
            Assert.True(editor.Options.ShowSpaces && editor.Options.ShowTabs);

            // Reset runs first so the asserted sizes don't depend on what earlier tests left
            // behind.
            vm.FontResetCommand.Execute(null);
            vm.FontBiggerCommand.Execute(null);
            Assert.Equal(15, editor.FontSize);
            vm.FontSmallerCommand.Execute(null);
            vm.FontSmallerCommand.Execute(null);
            Assert.Equal(13, editor.FontSize);

            vm.SetThemeCommand.Execute("bone");
            AppHarness.Settle();
            // The editor background follows the theme once Settle has applied the new resources.
            Assert.Equal(Color.Parse("#FBF6EA"), ((ISolidColorBrush)editor.Background!).Color);   // light themes write on their panel shade

            // Zoom is applied as a scale transform on the shell, so 150 percent gives a ScaleX of
            // 1.5. The UI font family is set on the window.
            VelnoroApp.Settings.Update(x => { x.ZoomPercent = 150; x.UiFontFamily = "monospace"; });
            var shell = window.GetVisualDescendants().OfType<LayoutTransformControl>().First();
            Assert.Equal(1.5, ((ScaleTransform)shell.LayoutTransform!).ScaleX);
            Assert.Equal("monospace", window.FontFamily.Name);
        }
        finally
        {
            VelnoroApp.Settings.Update(x =>
            {
                (x.WordWrap, x.ShowLineNumbers, x.ShowWhitespace, x.FontSize, x.ZoomPercent, x.UiFontFamily) =
                    (wrap, numbers, spaces, size, zoom, ui);
            });
            // The theme is restored through SetTheme so its resources are swapped back as well as
            // the stored value.
            VelnoroApp.Settings.SetTheme(theme);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void DistractionFreePageAndEscape()
    {
        // Applies the theme's brushes first, so the ruled-line renderer has a brush to pick up.
        VelnoroApp.Settings.Apply();                             // as App does before the window: the theme's brushes
        var (window, vm) = AppHarness.Open();
        var view = PaneView(window, vm.ActivePane!);
        // The distraction-free settings are read once, so each assertion compares the view with
        // its own configured value.
        var df = VelnoroApp.Settings.Current.DistractionFree;

        // Entering distraction-free mode sets the app-wide flag, goes full screen and hides the
        // chrome.
        vm.ToggleDistractionFreeCommand.Execute(null);
        AppHarness.Settle();
        Assert.True(VelnoroApp.DistractionFree);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        Assert.False(vm.ChromeVisible);
        // The pane view is looked up again so the assertions read the view that is shown now.
        view = PaneView(window, vm.ActivePane!);
        Assert.Equal(df.PageWidth, view.Editor.MaxWidth);
        Assert.Equal(df.SideRules, view.EdgeRules.IsVisible);
        Assert.Equal(df.RuledLines, view.Editor.TextArea.TextView.BackgroundRenderers.OfType<RuledLineRenderer>().Single().LineBrush is not null);
        Assert.Equal(df.LineNumbers, view.Editor.TextArea.LeftMargins.OfType<DoomLineNumberMargin>().Any());

        // Escape leaves the mode. Both flags drop, the window returns to normal, and MaxWidth is
        // infinite again, meaning no page limit.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        AppHarness.Settle();
        Assert.False(vm.DistractionFree);
        Assert.False(VelnoroApp.DistractionFree);
        Assert.Equal(WindowState.Normal, window.WindowState);
        Assert.True(double.IsPositiveInfinity(Editor(window, vm).MaxWidth));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SettingsDialogRebindsShortcutsWithConflictAndResetAndSaveFolder()
    {
        var (window, vm) = AppHarness.Open();
        // The default save folder is kept and restored in finally, because the test changes the
        // global setting.
        var saveDir = VelnoroApp.Settings.Current.DefaultSaveDirectory;
        // The dialog is awaited only after Close, since the task finishes when the dialog closes.
        var shown = vm.OpenSettingsCommand.ExecuteAsync(null);
        var dialog = Dialog<SettingsDialog>(window);
        // Selecting a navigation item by its tag switches the dialog to that section; Settle lets
        // it appear.
        void Section(string tag)
        {
            dialog.NavList.SelectedItem = dialog.NavList.Items.OfType<ListBoxItem>().Single(i => (string?)i.Tag == tag);
            AppHarness.Settle();
        }
        try
        {
            Section("shortcuts");
            void Capture(string id, Key key, RawInputModifiers modifiers, PhysicalKey physical)
            {
                // The row for a command is selected and focused, so the next key press is captured
                // as its new shortcut.
                dialog.Rows.SelectedItem = dialog.Rows.Items.OfType<ListBoxItem>().Single(i => (string?)i.Tag == id);
                ((ListBoxItem)dialog.Rows.SelectedItem!).Focus();
                window.KeyPress(key, modifiers, physical, null);
            }
            Capture("save", Key.Y, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Y);
            Assert.Equal("Ctrl+Shift+Y", VelnoroApp.Settings.Current.Shortcuts["save"]);
            // No window key binding fires behind an open dialog; they come back when it closes.
            Assert.Empty(window.KeyBindings);
            // Reset drops every custom binding, leaving the shortcut map empty.
            Click(dialog.ResetButton);
            Assert.Empty(VelnoroApp.Settings.Current.Shortcuts);

            var folder = AppHarness.NewDir();
            Section("files");
            dialog.SaveDirBox.Text = folder;
            dialog.SaveDirBox.Focus();
            // Enter in the folder box commits the path; no error message is shown for an existing
            // folder.
            window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Assert.Equal(folder, VelnoroApp.Settings.Current.DefaultSaveDirectory);
            Assert.False(dialog.SaveDirMessage.IsVisible);

            // A taken combination is refused with its owner named, and does not run that command.
            Section("shortcuts");
            int documents = vm.Documents.Count;
            // Ctrl+N already belongs to "New". The capture is refused and names that owner, no
            // document opens, and "save" keeps no custom binding.
            Capture("save", Key.N, RawInputModifiers.Control, PhysicalKey.N);
            Assert.Contains("\"New\"", dialog.Message.Text);
            Assert.Equal(documents, vm.Documents.Count);
            Assert.False(VelnoroApp.Settings.Current.Shortcuts.ContainsKey("save"));

            Click(dialog, "Close");
            await shown;
            Assert.Empty(window.GetVisualDescendants().OfType<SettingsDialog>());
            // Once the dialog has closed, the window's key bindings are rebuilt, with Save back on
            // its default.
            Assert.Contains(window.KeyBindings, k => k.Gesture.ToString() == "Ctrl+S" && k.Command == vm.SaveCommand);
        }
        finally
        {
            // The shortcut and save-folder settings are global, so both are restored even if an
            // assertion fails.
            VelnoroApp.Settings.Update(s => { s.Shortcuts.Clear(); s.DefaultSaveDirectory = saveDir; });
            window.Close();
        }
    }

    [AvaloniaFact]
    public void ToolbarFromSettingsHideCustomizeAndToolAreaPlacement()
    {
        var (window, vm) = AppHarness.Open();
        var bar = window.Toolbar;
        try
        {
            // The bar is rebuilt from the settings list. A pinned item goes to the pinned panel,
            // and the separator id becomes a bordered divider between items.
            VelnoroApp.Settings.Update(s => s.ToolbarItems =
            [
                new() { Id = "Save", Pinned = true }, new() { Id = ToolbarCatalog.SeparatorId }, new() { Id = "FormatJson" },
            ]);
            Assert.Same(vm.SaveCommand, bar.Pinned.Children.OfType<Button>().Single().Command);
            Assert.Single(bar.Items.Children.OfType<Border>(), b => b.Classes.Contains("toolSep"));
            Assert.Same(vm.FormatJsonCommand, bar.Items.Children.OfType<Button>().Single().Command);

            // The item list is captured once; the same items serve for both "Customize…" and "Hide
            // Toolbar".
            var menuItems = bar.ContextMenu!.Items.Cast<object>().ToList();
            MenuClick(menuItems, "Customize…");
            var dialog = Dialog<SettingsDialog>(window);
            Assert.True(dialog.ToolbarScrollHost.IsVisible);
            var builder = dialog.ToolbarPane;
            Click(builder.LockButton);
            builder.AllList.SelectedItem = builder.AllList.Items.OfType<ListBoxItem>().Single(i => (string?)i.Tag == "Find");
            // Adding an item appends it to the stored list and to the live bar straight away.
            builder.AddSelected();
            Assert.Equal("Find", VelnoroApp.Settings.Current.ToolbarItems![^1].Id);
            Assert.Contains(bar.Items.Children.OfType<Button>(), b => b.Command == vm.FindCommand);
            // Cancel closes the dialog, and Settle lets it leave the tree before the next menu
            // click.
            dialog.Cancel();
            AppHarness.Settle();

            MenuClick(menuItems, "Hide Toolbar");
            Assert.False(bar.IsVisible);

            // The placement toggles between the right and the bottom dock, checked both ways.
            vm.ToggleToolAreaPlacementCommand.Execute(null);
            Assert.Equal(Dock.Bottom, DockPanel.GetDock(window.ToolArea));
            vm.ToggleToolAreaPlacementCommand.Execute(null);
            Assert.Equal(Dock.Right, DockPanel.GetDock(window.ToolArea));
        }
        finally
        {
            // Resets the toolbar list, its visibility and the tool area position to their defaults
            // for later tests.
            VelnoroApp.Settings.Update(s => { s.ToolbarItems = null; s.ToolbarVisible = true; s.ToolAreaAtBottom = false; });
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task AboutDialogAndThirdPartyNotices()
    {
        var (window, vm) = AppHarness.Open();
        var shown = vm.ShowAboutCommand.ExecuteAsync(null);
        var dialog = Dialog<AboutDialog>(window);
        Assert.Contains(AppInfo.Version!, dialog.VersionLine.Text);
        // The notices button closes the dialog and opens the notices text as the active document.
        Click(dialog.Notices);
        await shown;
        Assert.Empty(window.GetVisualDescendants().OfType<AboutDialog>());
        var notices = vm.ActiveDocument!;
        Assert.Equal("THIRD-PARTY-NOTICES.txt", notices.DisplayName);
        // The notices must name both UI and Markdown libraries that the app ships with.
        Assert.Contains("Avalonia", notices.Document.Text);
        Assert.Contains("Markdig", notices.Document.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TabMenuCopiesAndOpensTheFolder()
    {
        var path = NewFile("t.txt", "x");
        var dir = Path.GetDirectoryName(path)!;
        var (window, vm) = AppHarness.Open(null, path);
        var view = PaneView(window, vm.ActivePane!);
        var doc = vm.ActiveDocument!;
        var menu = DocumentMenu.Build(vm, vm.ActivePane!, doc, view);
        var copy = MenuItemOf(menu.Items, "Copy");
        var open = MenuItemOf(menu.Items, "Open");

        // Clicks a copy entry by header and reads the clipboard back, one entry after another.
        async Task<string?> Copied(string header)
        {
            MenuClick(copy.Items, header);
            return await window.Clipboard!.GetTextAsync();
        }
        Assert.Equal("t.txt", await Copied("Filename"));
        Assert.Equal(path, await Copied("Full Path"));
        Assert.Equal(dir, await Copied("Directory Path"));

        // The folder openers start programs: stand-ins (first on PATH, and $TERMINAL) record what they get.
        var stubs = AppHarness.NewDir();
        var log = Path.Combine(stubs, "log");
        string Stub(string name, string body)
        {
            var file = Path.Combine(stubs, name);
            File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
            // The scripts need the user execute bit to be started; this call relies on a Unix file
            // system.
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return file;
        }
        Stub("dbus-send", $"echo \"$@\" >> '{log}'");
        var terminal = Stub("term", $"pwd >> '{log}'");
        // PATH and TERMINAL are process-wide, so both are restored in finally.
        var (oldPath, oldTerminal) = (Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("TERMINAL"));
        try
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + oldPath);
            Environment.SetEnvironmentVariable("TERMINAL", terminal);
            MenuClick(open.Items, "Open Folder");
            MenuClick(open.Items, "Open Folder in Terminal");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Environment.SetEnvironmentVariable("TERMINAL", oldTerminal);
        }
        // The programs run without being awaited, so the log is polled for up to about five
        // seconds until both lines appear.
        for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++)
            await Task.Delay(100);
        var lines = File.ReadAllLines(log);
        // The file-manager request uses the FileManager1 ShowItems D-Bus call with the file's URI.
        Assert.Contains(lines, l => l.Contains("org.freedesktop.FileManager1.ShowItems") && l.Contains(new Uri(path).AbsoluteUri));
        // The terminal is started in the file's folder, which its pwd line records.
        Assert.Contains(dir, lines);
        window.Close();
    }

    [AvaloniaFact]
    public void WebSearchAndOpenLinkFromTheTextMenu()
    {
        var (window, vm) = AppHarness.Open();
        var editor = Editor(window, vm);
        editor.Document.Text = "fix a&b see https://example.org/x?q=1 end";
        var launched = new List<string>();
        Browser.LaunchOverride = uri => { launched.Add(uri); return true; };
        try
        {
            // The items are captured once; the menu is refreshed by a context request before each
            // use.
            var menu = editor.ContextMenu!;
            var items = menu.Items.Cast<object>().ToList();
            // Offsets 4–6 select "a&b".
            editor.Select(4, 3);                            // "a&b"
            editor.TextArea.RaiseEvent(new ContextRequestedEventArgs());   // menu key / right click
            AppHarness.Settle();
            MenuClick(items, "Search the Web for Selection");
            menu.Close();

            // Offset 15 lies inside the URL, so "Open Link" is enabled for the link under the
            // caret.
            editor.Select(15, 0);                           // caret inside the link
            editor.TextArea.RaiseEvent(new ContextRequestedEventArgs());
            AppHarness.Settle();
            var link = MenuItemOf(items, "Open Link");
            Assert.True(link.IsEnabled);
            Click(link);
            menu.Close();
        }
        finally
        {
            Browser.LaunchOverride = null;
        }
        // The search URL carries the selection with "&" escaped as "%26". The link opens exactly
        // as written in the text.
        Assert.Equal(["https://www.google.com/search?q=a%26b", "https://example.org/x?q=1"], launched);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AProbeStartsFromItsVariableAndLogs()
    {
        const string log = "/tmp/dw-dirtyprobe.log";
        // Only output appended after this offset is read, so earlier runs' lines in the log don't
        // count.
        long start = File.Exists(log) ? new FileInfo(log).Length : 0;
        // The variable is cleared in finally right after opening, because the probe is chosen only
        // when the window opens.
        Environment.SetEnvironmentVariable("VELNORO_DIRTY_PROBE", "1");
        MainWindow window;
        try
        {
            (window, _) = AppHarness.Open();               // the window starts it once opened
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELNORO_DIRTY_PROBE", null);
        }
        string Fresh()
        {
            if (!File.Exists(log)) return "";
            // ReadWrite sharing lets the running probe keep writing while the test reads.
            using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(start, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
        // The probe runs without being awaited, so the log is polled until its last step appears.
        for (int i = 0; i < 60 && !Fresh().Contains("after redo"); i++)
            await Task.Delay(100);
        var lines = Fresh().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(
            ["baseline: dirty=False (expect False)", "after edit: dirty=True (expect True)",
             "after undo: dirty=False (expect False)", "after redo: dirty=True (expect True)"],
            lines);
        window.Close();
    }

    [AvaloniaFact]
    public void DesktopEntryWrittenUnderTheDataFolder()
    {
        var file = Path.Combine(AppHarness.Root, "data", "applications", "velnoro.desktop");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A stale entry is written first, so the test proves the entry is rewritten rather than
        // only created.
        File.WriteAllText(file, "[Desktop Entry]\nExec=/old/place/velnoro %F\n");   // stale: the binary moved

        DesktopIntegration.EnsureRegistered();

        var entry = File.ReadAllText(file);
        // The tests run in the dotnet host, which is handed the app's own assembly.
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\" \"{typeof(DesktopIntegration).Assembly.Location}\" %F", entry);
        Assert.Contains("Name=Velnoro Notes", entry);
        Assert.DoesNotContain("/old/place", entry);
    }
}
