using System.IO;
using System.Linq;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>Headless-test only: exercises the baseline → edit → undo → redo
/// dirty transitions and logs each one, so the dirty-marker logic can be
/// verified. Runs once shortly after launch, logs to /tmp.</summary>
public static class DirtyProbe
{
	public static async Task RunAsync(MainWindow window)
	{
		try
		{
			await Task.Delay(2000);
			// Only checks that a view model exists; the pane below is looked up through the view.
			if (window.DataContext is not MainWindowViewModel) { Log("no vm"); return; }
			var editorView = window.GetVisualDescendants().OfType<EditorPaneView>().FirstOrDefault();
			if ((editorView?.DataContext as PaneViewModel) is not { } pane) { Log("no pane"); return; }

			// Async lambda: the UI call returns at the first await, so later steps run as posted
			// continuations.
			await Dispatcher.UIThread.InvokeAsync(async () =>
			{
				var doc = pane.Documents.FirstOrDefault();
				if (doc == null) { Log("no doc"); return; }
				// Replace the demo text with something editable and baseline it.
				doc.Document.Text = "hello";
				// The baseline is taken after the text is set, so "hello" counts as clean.
				doc.MarkContentSaved();
				// Each short delay lets change notifications settle before IsDirty is read.
				await Task.Delay(50);
				Log($"baseline: dirty={doc.IsDirty} (expect False)");

				// Offset 5 is the end of "hello".
				doc.Document.Insert(5, " world");
				await Task.Delay(50);
				Log($"after edit: dirty={doc.IsDirty} (expect True)");

				// Undo returns to the baseline text, so dirty should clear without a save.
				doc.Document.UndoStack.Undo();
				await Task.Delay(50);
				Log($"after undo: dirty={doc.IsDirty} (expect False)");

				doc.Document.UndoStack.Redo();
				await Task.Delay(50);
				Log($"after redo: dirty={doc.IsDirty} (expect True)");
			});
		}
		catch (Exception ex) { Log("EX " + ex.ToString()); }
	}

	internal static void Log(string s) => File.AppendAllText("/tmp/dw-dirtyprobe.log", s + "\n");
}
