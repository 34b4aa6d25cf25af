/*
 * Runs a scripted benchmark against the window's active document. After a short settle delay, it
 * times editor redraws of a JSON document holding one huge string value under each grammar, length
 * and wrap setting. It then synthesises one mouse-wheel notch and records how far the editor
 * scrolls. Results are appended as tab-separated rows through Log, which writes both the file and
 * stderr. If the view-model, a visual TextEditor or an active document is missing, it logs that
 * and stops early. Any exception is logged, and the process then exits with code 0 in every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using AvaloniaEdit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;

// Layout-cost calibration for very long lines: times a forced redraw of a
// JSON document holding one huge string value across lengths, word wrap
// on/off and grammar, then measures how far one wheel notch scrolls.
// Numbers go to /tmp/velnoro-megaline.log; the process exits when done.
namespace Velnoro.App.Views;
public static class MegalineProbe
{
	const string LogPath = "/tmp/velnoro-megaline.log";
	static readonly int[] Lengths = { 1000, 2000, 4000, 8000, 16000, 24000, 32000,
		48148, 64000, 100000 };

	public static async Task RunAsync(MainWindow window)
	{
		try
		{
			Velnoro.App.ViewModels.MainWindowViewModel? vm = window.DataContext as Velnoro.App.ViewModels.MainWindowViewModel;
			if (vm == null) { Log("no vm"); return; }
			await Task.Delay(600);
			TextEditor? editor = window.GetVisualDescendants().OfType<TextEditor>().FirstOrDefault();
			if (editor == null) { Log("no editor"); return; }
			Velnoro.App.ViewModels.DocumentViewModel? doc = vm.ActiveDocument;
			if (doc == null) { Log("no document"); return; }

			Log($"# velnoro megaline calibration  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
			Log($"# viewport={editor.Bounds.Width:F0}x{editor.Bounds.Height:F0} " +
				$"font={editor.FontFamily} size={editor.FontSize} lineheight={editor.TextArea.TextView.DefaultLineHeight:F2}");
			Log("len\twrap\tgrammar\tlayout_ms");

			// Grammar pass: plain vs json at three lengths, wrap on and off.
			foreach (string lang in new[] { "plain", "json" })
			{
				vm.SetSyntaxCommand.Execute(lang);
				await Task.Delay(150);
				foreach (int length in new[] { 4000, 16000, 48148 })
				{
					// The payload is one very long line between short ones, so the string length
					// alone sets that line's layout size.
					doc.Document.Text = "{\n  \"a\": 1,\n  \"data\": \"" + new string('A', length) + "\",\n  \"b\": 2\n}";
					await Task.Delay(150);
					foreach (bool wrap in new[] { true, false })
					{
						editor.WordWrap = wrap;
						await Task.Delay(60);
						TimeRedraw(ref editor);
						// The first redraw is a discarded warm-up, and the lower of the next two
						// timings is logged.
						double ms = Math.Min(TimeRedraw(ref editor), TimeRedraw(ref editor));
						Log($"{length}\t{(wrap ? "on" : "off")}\t{lang}\t{ms:F1}");
					}
				}
			}
			// The length sweep runs after this reset and labels its rows auto.
			vm.SetSyntaxCommand.Execute("");

			// Length sweep with the syntax reset, wrap on and off.
			foreach (int len in Lengths)
			{
				doc.Document.Text = "{\n  \"a\": 1,\n  \"data\": \"" + new string('A', len) + "\",\n  \"b\": 2\n}";
				await Task.Delay(120);
				foreach (bool wrap in new[] { true, false })
				{
					editor.WordWrap = wrap;
					await Task.Delay(60);
					TimeRedraw(ref editor);
					double ms = Math.Min(TimeRedraw(ref editor), TimeRedraw(ref editor));
					Log($"{len}\t{(wrap ? "on" : "off")}\tauto\t{ms:F1}");
				}
			}

			// One wheel notch through the platform input delegate,
			// measured in pixels of vertical offset.
			IWindowImpl? platformImpl = window.PlatformImpl;
			// Input is read by reflection from the platform window; when it is absent, the wheel
			// step is logged as unmeasured.
			var input = platformImpl?.GetType().GetProperty("Input")?.GetValue(platformImpl) as Delegate;
			if (input != null)
			{
				editor.WordWrap = false;
				doc.Document.Text = string.Join("\n", Enumerable.Range(0, 4000).Select(i => $"line {i}"));
				await Task.Delay(200);
				// Flushing render jobs first makes the before offset reflect the laid-out
				// 4000-line document.
				Dispatcher.UIThread.RunJobs(DispatcherPriority.Render);
				double before = editor.VerticalOffset;
				// MouseDevice and RawMouseWheelEventArgs are created by reflection, and a (0, -1)
				// delta represents one notch.
				object mouse = Activator.CreateInstance(typeof(MouseDevice), new object?[] { null })!;
				Point center = editor.TranslatePoint(new Point(editor.Bounds.Width / 2, editor.Bounds.Height / 2), window) ?? default;
				object wheel = Activator.CreateInstance(
					typeof(RawMouseWheelEventArgs),
					mouse, 1UL, window, center, new Vector(0, -1), RawInputModifiers.None
				)!;
				input.DynamicInvoke(wheel);
				await Task.Delay(150);
				Dispatcher.UIThread.RunJobs(DispatcherPriority.Render);
				// Logging the offset difference beside the line height lets lines per notch be
				// read off directly.
				Log($"# wheel: one notch moved {editor.VerticalOffset - before:F2} px " +
					$"(line height {editor.TextArea.TextView.DefaultLineHeight:F2})");
			}
			else
			{
				Log("# wheel: no platform input, step unmeasured");
			}
			Log("# done");
		}
		catch (Exception ex) { File.AppendAllText(LogPath, "EX " + ex + "\n"); }
		finally
		{
			// The probe run ends the process.
			await Task.Delay(200);
			Environment.Exit(0);
		}
	}

	internal static void Log(string line)
	{
		File.AppendAllText(LogPath, line + "\n");
		Console.Error.WriteLine("[megaline] " + line);
	}

	/// <summary>
	/// Marks the view for redraw and remeasure, then times only the synchronous run of queued
	/// render-priority jobs, returning milliseconds.
	/// </summary>
	private static double TimeRedraw(ref TextEditor editor)
	{
		editor.TextArea.TextView.Redraw();
		editor.InvalidateMeasure();
		Stopwatch sw = Stopwatch.StartNew();
		Dispatcher.UIThread.RunJobs(DispatcherPriority.Render);
		sw.Stop();
		return sw.Elapsed.TotalMilliseconds;
	}
}
