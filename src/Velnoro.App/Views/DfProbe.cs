using System.IO;
using System.Linq;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>Headless-test only: switches distraction-free on, and Markdown
/// preview too when VELNORO_DF_MD is "1", after a short settling delay. Fills
/// the document with a little prose first so the view has something to show.
/// Logs to /tmp.</summary>
public static class DfProbe
{
	/// <summary>
	/// Runs off the UI thread until the dispatcher block; every failure is caught and logged, never
	/// rethrown.
	/// </summary>
	public static async Task RunAsync(MainWindow window)
	{
		try
		{
			await Task.Delay(2000);
			if (window.DataContext is not MainWindowViewModel vm) { Log("no vm"); return; }

			// Looked up before the dispatcher hop; a null editor skips both fills but still
			// toggles the mode.
			var editor = window.GetVisualDescendants().OfType<TextEditor>().FirstOrDefault();
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				if (editor != null && Environment.GetEnvironmentVariable("VELNORO_DF_FILL") != "0")
				{
					// Fill is on unless VELNORO_DF_FILL is exactly "0"; 40 paragraphs give the view
					// enough text to scroll.
					editor.Document.Text = string.Join("\n\n", Enumerable.Range(1, 40)
						.Select(i => $"Paragraph {i}. The quick brown fox jumps over the lazy dog, again and again, " +
							"as one man with a pen sets his thoughts down on the page before him rightnow."));
				}
				// Runs after the prose fill, so with VELNORO_DF_MD=1 the Markdown sample replaces the
				// prose.
				if (editor != null && Environment.GetEnvironmentVariable("VELNORO_DF_MD") == "1")
				{
					// Markdown needs formatted text to earn its keep.
					editor.Document.Text =
						"# Distraction-free\n\n" +
						"Some **markdown** with a list:\n\n" +
						"- one\n- two\n- three\n\n" +
						"> a quiet quote on the page\n\n" +
						"And a closing line.";
				}
				// Only an explicit "0" keeps distraction-free off; unset or any other value turns
				// it on.
				if (Environment.GetEnvironmentVariable("VELNORO_DF_ENTER") != "0")
					vm.DistractionFree = true;
				if (Environment.GetEnvironmentVariable("VELNORO_DF_MD") == "1")
					vm.ToggleMarkdownPreviewCommand.Execute(null);
				Log($"filled; DF={vm.DistractionFree} md={vm.ActiveMarkdownPreview}");
			});
		}
		catch (Exception ex) { Log("EX " + ex); }
	}

	/// <summary>
	/// Appends, so the log keeps lines from earlier runs.
	/// </summary>
	internal static void Log(string s) => File.AppendAllText("/tmp/dw-dfprobe.log", s + "\n");
}
