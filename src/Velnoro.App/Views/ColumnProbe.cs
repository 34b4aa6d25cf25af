using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Velnoro.App.Views;

// Diagnostic for Column Mode: after open, builds a 20-line document and
// leaves the editor focused. Default: a rectangle selection from line 3 to
// line 12 at column 7, with the caret on line 12. Plain mode
// (VELNORO_COLUMN_MODE=plain): just a plain caret on line 6, no column
// selection at all.
public static class ColumnProbe {
    internal static void Log(string s) => File.AppendAllText("/tmp/dw-columnprobe.log", s + "\n");

    public static async Task RunAsync(MainWindow window) {
        try {
            await Task.Delay(2000);
            var editor = window.GetVisualDescendants().OfType<TextEditor>().FirstOrDefault();
            if (editor is null) { Log("no editor"); return; }
            await Dispatcher.UIThread.InvokeAsync(() => {
                editor.Document.Text = string.Join("\n",
                    Enumerable.Range(1, 20).Select(i => $"hello world on line {i}"));
                var area = editor.TextArea;
                // Exact, case-sensitive match; any other value or an unset variable gives the
                // rectangle.
                if (Environment.GetEnvironmentVariable("VELNORO_COLUMN_MODE") == "plain") {
                    area.Caret.Position = new TextViewPosition(6, 1);
                    area.Focus();
                    Log("plain caret set on line 6");
                } else {
                    var anchor = new TextViewPosition(3, 7);
                    var caret = new TextViewPosition(12, 7);
                    area.Caret.Position = caret;
                    area.Selection = new RectangleSelection(area, anchor, caret);
                    area.Focus();
                    // Logs whether the selection is still a RectangleSelection after focusing.
                    Log($"rectangle selection set: {area.Selection is RectangleSelection}");
                }
            });
        } catch (Exception ex) { Log("EX " + ex); }
    }
}
