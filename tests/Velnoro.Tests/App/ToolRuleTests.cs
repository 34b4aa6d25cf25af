/*
 * Headless UI tests of the error and edge paths around the editor's tools. Each test opens the app
 * through AppHarness, either with temporary files or with an untitled document. It drives the view
 * model's commands or the shown dialogs, then checks file bytes on disk, document text, the dirty
 * flag and status messages. Dialogs are answered by button text through the UiKit helpers. Static
 * hooks such as Browser.LaunchOverride are reset in finally blocks so that later tests start
 * clean.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Velnoro.App.Services;
using Velnoro.App.Views;
using static Velnoro.Tests.App.UiKit;

namespace Velnoro.Tests.App;

/// <summary>The rules, branches and error paths of encodings, formatting, compare, disk changes, the browser and bookmark jumps that core tests don't cover.</summary>
public class ToolRuleTests
{
    /// <summary>
    /// Code page 1252 comes from the code-pages provider, since the base runtime does not ship it.
    /// The tests write and compare file bytes in this encoding.
    /// </summary>
    private static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    [AvaloniaFact]
    public async Task EncodingLossOnSaveCancelKeepsTheFileSaveWithLossWritesQuestionMarksUtf8Converts()
    {
        // The one byte of "é" is invalid UTF-8, so the app falls back to Windows-1252 and labels
        // the document that way.
        var path = NewFile("l.txt", Ansi.GetBytes("café"));   // é: no UTF-8, so read as Windows-1252
        var (window, vm) = AppHarness.Open(null, path);
        var doc = vm.ActiveDocument!;
        var editor = Editor(window, vm);
        // Offset 4 is just after "café", so the text becomes "café✓". "✓" has no Windows-1252
        // byte, which is what triggers the loss dialog on save.
        editor.Document.Insert(4, "✓");

        // Starts the save without awaiting it, because the save stays pending until the dialog is
        // answered. It then finds and clicks the dialog, awaits the save, and checks that the
        // dialog has closed.
        async Task<EncodingLossDialog> Save(string answer)
        {
            var saving = vm.SaveCommand.ExecuteAsync(null);
            var dialog = Dialog<EncodingLossDialog>(window);
            Click(dialog, answer);
            await saving;
            Assert.Empty(window.GetVisualDescendants().OfType<EncodingLossDialog>());
            return dialog;
        }

        // Cancel must leave the bytes on disk exactly as loaded and keep the document dirty, so
        // the unsaved edit is not lost.
        Assert.Equal("1 character can't be written as Windows-1252.", (await Save("Cancel")).Message.Text);
        Assert.Equal(Ansi.GetBytes("café"), File.ReadAllBytes(path));
        Assert.True(doc.IsDirty);

        // "Save with ?" writes the unrepresentable "✓" as "?" but keeps "✓" in the buffer, so the
        // next save still counts it.
        await Save("Save with ?");
        Assert.Equal(Ansi.GetBytes("café?"), File.ReadAllBytes(path));
        Assert.Equal("Windows-1252", doc.EncodingName);
        Assert.False(doc.IsDirty);

        // Offset 5 is after "café✓", giving "café✓★". Both symbols now fail in Windows-1252, hence
        // the message says 2 characters.
        editor.Document.Insert(5, "★");
        // Converting to UTF-8 writes every character and switches the document's label. The status
        // message reports the switch.
        Assert.Equal("2 characters can't be written as Windows-1252.", (await Save("Save as UTF-8")).Message.Text);
        Assert.Equal(Encoding.UTF8.GetBytes("café✓★"), File.ReadAllBytes(path));
        Assert.Equal("UTF-8", vm.EncodingLabel);
        Assert.Contains("as UTF-8", vm.StatusMessage);
        window.Close();
    }

    [AvaloniaFact]
    public void FormatOfInvalidJsonOrXmlReportsInTheStatusBarAndKeepsTheText()
    {
        var (window, vm) = AppHarness.Open();
        var doc = vm.ActiveDocument!;
        // Each input is truncated or mismatched so the formatter fails. Both JSON and XML must
        // leave the text untouched and report something other than "Formatted".
        foreach (var (text, format) in new[] { ("{\"a\": [1,", vm.FormatJsonCommand), ("<r><c></r>", vm.FormatXmlCommand) })
        {
            doc.Document.Text = text;
            // Clearing the status first proves that the message checked below came from this
            // format attempt.
            vm.StatusMessage = "";
            format.Execute(null);
            Assert.Equal(text, doc.Document.Text);
            Assert.False(string.IsNullOrWhiteSpace(vm.StatusMessage));
            Assert.NotEqual("Formatted", vm.StatusMessage);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void ReinterpretRereadsTheDiskSoAWrongPickIsUndoneByTheRightOneAndAnUntitledOnlyRelabels()
    {
        var bytes = Ansi.GetBytes("café");
        var path = NewFile("r.txt", bytes);
        var (window, vm) = AppHarness.Open(null, path);
        var doc = vm.ActiveDocument!;

        // Reinterpreting decodes the file on disk again with the chosen encoding; it is not an
        // edit, so the document stays clean.
        vm.ReinterpretEncodingCommand.Execute("UTF-8");
        Assert.Equal("caf?", doc.Document.Text);           // é is no UTF-8: the decoder marks it
        Assert.Equal("UTF-8", vm.EncodingLabel);
        Assert.False(doc.IsDirty);                        // not an edit: nothing to save
        vm.ReinterpretEncodingCommand.Execute("Windows-1252");
        Assert.Equal("café", doc.Document.Text);
        // Going back to Windows-1252 restores "café", and the file itself was never rewritten by
        // either pick.
        Assert.Equal(bytes, File.ReadAllBytes(path));

        vm.NewDocumentCommand.Execute(null);
        var untitled = vm.ActiveDocument!;
        untitled.Document.Text = "naïve";
        // An untitled document has no bytes on disk to decode again, so a reinterpret only changes
        // its encoding label and leaves its text alone.
        vm.ReinterpretEncodingCommand.Execute("UTF-16 BE");
        Assert.Equal("naïve", untitled.Document.Text);
        Assert.Equal("UTF-16 BE", untitled.EncodingName);
        window.Close();
    }

    [AvaloniaFact]
    public void CompareWithNothingToShowSaysSoAndOpensNoTab()
    {
        // The two files have identical content, so every comparison below has nothing to show.
        string a = NewFile("a.txt", "same\ntext"), b = NewFile("b.txt", "same\ntext");
        var (window, vm) = AppHarness.Open(null, a, b);
        var docB = vm.ActiveDocument!;
        var docA = vm.Documents.Single(d => d.FilePath == a);
        int count = vm.Documents.Count;

        // The active document is b.txt, the last one opened, and its buffer matches its file.
        vm.CompareWithSavedCommand.Execute(null);
        Assert.Equal("No differences — b.txt matches the file on disk.", vm.StatusMessage);
        vm.CompareDocuments(docA, docB);
        Assert.Equal("No differences — a.txt and b.txt match.", vm.StatusMessage);
        // Comparing a document with itself is refused before any comparison is made.
        vm.CompareDocuments(docA, docA);
        Assert.Equal("Pick two different documents to compare.", vm.StatusMessage);
        vm.NewDocumentCommand.Execute(null);
        // The new untitled document has no file to compare against. The count then rises by one
        // only for that new tab, and no diff tab is opened on any path.
        vm.CompareWithSavedCommand.Execute(null);
        Assert.Contains("isn't saved to a file", vm.StatusMessage);
        Assert.Equal(count + 1, vm.Documents.Count);
        Assert.DoesNotContain(vm.Documents, d => d.IsDiff);
        window.Close();
    }

    [AvaloniaFact]
    public void ExternalChangeOtherAnswersCloseADeletedFileOrKeepMyTextAsUnsaved()
    {
        string gone = NewFile("gone.txt", "g"), kept = NewFile("kept.txt", "mine");
        var (window, vm) = AppHarness.Open(null, gone, kept);
        var docKept = vm.ActiveDocument!;

        // The kept document is the active one and unedited, so the rewrite on disk is an external
        // change.
        File.WriteAllText(kept, "theirs");
        // Moving the write time a minute ahead makes the file's timestamp plainly differ from the
        // one recorded at load, even when the rewrite lands in the same clock tick.
        File.SetLastWriteTimeUtc(kept, DateTime.UtcNow.AddMinutes(1));
        // "Keep Mine" keeps the buffer, and because it no longer matches the new file content, the
        // document turns dirty.
        vm.CheckDiskPresence();
        Click(Dialog<ExternalChangeDialog>(window), "Keep Mine");
        Assert.Equal("mine", docKept.Document.Text);
        Assert.True(docKept.IsDirty);                     // it no longer matches the file

        var docGone = vm.Documents.Single(d => d.FilePath == gone);
        File.Delete(gone);
        // A deleted file is only found when its document becomes active, which shows the dialog.
        // "Close" then removes the tab.
        vm.SelectDocumentCommand.Execute(docGone);         // asked on activation
        Click(Dialog<ExternalChangeDialog>(window), "Close");
        Assert.DoesNotContain(docGone, vm.Documents);
        window.Close();
    }

    [AvaloniaFact]
    public void BrowserAndBookmarkJumpsWithNothingToActOnSaySo()
    {
        var (window, vm) = AppHarness.Open();
        vm.ActiveDocument!.Document.Text = "not saved";
        int launches = 0;
        // The counting override stands in for a real browser launch, and finally restores the
        // default launcher for other tests.
        Browser.LaunchOverride = _ => { launches++; return true; };
        try
        {
            vm.OpenInBrowserCommand.Execute(null);
        }
        finally
        {
            Browser.LaunchOverride = null;
        }
        // With no file behind the document, no launch happens at all; the status tells the user to
        // save first.
        Assert.Equal(0, launches);
        Assert.Equal("Save the file first to view it in a browser", vm.StatusMessage);

        vm.NextBookmarkCommand.Execute(null);
        Assert.Equal("No bookmarks in any open document", vm.StatusMessage);
        window.Close();
    }
}
