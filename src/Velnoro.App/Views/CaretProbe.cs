/*
 * Checks that each open document keeps its own caret offset when the active document changes.
 * After a startup delay it finds the first editor pane and its view model. On the UI thread it
 * fills the first document and creates a second one with NewDocumentCommand. It sets offset 12 in
 * the first document and 5 in the second, switches back to each, and logs the offset it reads next
 * to the expected value. Any exception is logged with an "EX" prefix instead of propagating.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Velnoro.App.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Velnoro.App.Views;

// Diagnostic: exercises the open -> switch -> switch-back cycle across two
// documents and logs the caret offsets seen after each switch.
public static class CaretProbe {
    /// <summary>
    /// Each call appends one line to a fixed path, so output from earlier runs stays in the file.
    /// </summary>
    internal static void Log(string s) =>
        File.AppendAllText("/tmp/dw-caretprobe.log", s + "\n");

    public static async Task RunAsync(MainWindow window) {
        try {
            // A fixed wait gives the window time to build its views before they are searched.
            await Task.Delay(2000);
            if (window.DataContext is not MainWindowViewModel vm) { Log("no vm"); return; }
            var pane = window.GetVisualDescendants().OfType<EditorPaneView>()
                .FirstOrDefault()?.DataContext as PaneViewModel;
            if (pane is null) { Log("no pane"); return; }
            // Carets are read from this same view's editor after every switch, so each logged
            // offset belongs to whichever document is active at that moment.
            var editor = window.GetVisualDescendants().OfType<EditorPaneView>()
                .FirstOrDefault()?.Editor;

            await Dispatcher.UIThread.InvokeAsync(async () => {
                var doc1 = pane.Documents.FirstOrDefault();
                if (doc1 is null) { Log("no doc1"); return; }
                doc1.Document.Text = "0123456789 first document body";

                vm.NewDocumentCommand.Execute(null);
                await Task.Delay(200);
                var doc2 = pane.Documents.LastOrDefault();
                // If the command added nothing, LastOrDefault returns the first document again,
                // and the logged count shows that.
                if (doc2 is null || ReferenceEquals(doc2, doc1)) {
                    Log($"no doc2 (count={pane.Documents.Count})");
                    return;
                }
                doc2.Document.Text = "abcdefghij second document body";

                pane.ActiveDocument = doc1;
                // The short waits let the switch take effect before the caret is set or read.
                await Task.Delay(120);
                editor.TextArea.Caret.Offset = 12;
                await Task.Delay(60);

                pane.ActiveDocument = doc2;
                await Task.Delay(120);
                editor.TextArea.Caret.Offset = 5;
                await Task.Delay(60);

                pane.ActiveDocument = doc1;
                await Task.Delay(120);
                Log($"back to doc1: caret={editor.TextArea.Caret.Offset} (expect 12)");

                pane.ActiveDocument = doc2;
                await Task.Delay(120);
                Log($"back to doc2: caret={editor.TextArea.Caret.Offset} (expect 5)");
            });
        }
        catch (Exception ex) { Log("EX " + ex); }
    }
}
