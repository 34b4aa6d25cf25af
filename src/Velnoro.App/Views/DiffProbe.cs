using System.IO;
using System.Linq;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>Headless-only: opens a known file, edits it a little, and fires
/// Compare. Logs to /tmp.</summary>
public static class DiffProbe
{
	public static async Task RunAsync(MainWindow window)
	{
		try
		{
			await Task.Delay(2000);
			if (window.DataContext is not MainWindowViewModel vm) { Log("no vm"); return; }

			// A fixed temp path, so each run overwrites the previous sample.
			var path = Path.Combine(Path.GetTempPath(), "dw-diff-sample.txt");
			// Start from a known file whose content differs from the
			// working text below: line 3 changes, line 4 is replaced,
			// and a new line appears at the end.
			var content = string.Join("\n", ["line one stays here", "second line unchanged",
				"third line to change", "fourth line to remove", "fifth line unchanged",
				"the last saved line"]);
			File.WriteAllText(path, content);
			// Open the file first, so compare targets it.
			await Dispatcher.UIThread.InvokeAsync(() => vm.OpenPath(path));
			// Lets the opened document's editor become visible before it is looked up by
			// visibility.
			await Task.Delay(400);

			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				var editor = window.GetVisualDescendants().OfType<TextEditor>()
					.FirstOrDefault(e => e.IsEffectivelyVisible);
				// With no visible editor the text stays as saved, so the compare shows no changes.
				if (editor != null)
					editor.Document.Text = string.Join("\n", [
						"line one stays here", "second line unchanged", "third line CHANGED now",
						"an inserted line", "fifth line unchanged", "the last saved line",
						"and a new trailing line"]);
			});
			await Task.Delay(300);

			// Settings are changed in the same UI step just before Compare, so the command reads
			// the new value.
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				// VELNORO_DIFF_WINDOW=1: open the compare in its own window.
				if (Environment.GetEnvironmentVariable("VELNORO_DIFF_WINDOW") == "1")
					App.Settings.Update(s => s.OpenDiffInWindow = true);
				vm.CompareWithSavedCommand.Execute(null);
			});
			// Logged once the command has been executed, not when the compare has rendered.
			Log("compare opened");
		}
		catch (Exception ex) { Log("EX " + ex); }
	}

	internal static void Log(string s) => File.AppendAllText("/tmp/dw-diffprobe.log", s + "\n");
}
