using System;
using System.Linq;
using System.Threading.Tasks;
using AvaloniaEdit;
using Avalonia.Threading;
using Avalonia.VisualTree;

// Headless markdown verification: fills the editor with a document that
// exercises every construct, sets syntax from the env and logs what the
// active document reports.
namespace Velnoro.App.Views;
public static class MarkdownProbe
{
	public static async Task RunAsync(MainWindow window)
	{
		try
		{
		// Waits two seconds so the window has built its visual tree and data context before
		// probing.
		await Task.Delay(2000);
		Velnoro.App.ViewModels.MainWindowViewModel? vm = window.DataContext as Velnoro.App.ViewModels.MainWindowViewModel;
		if (vm == null) { Log("no vm"); return; }
		// May be null; the document text is then skipped but the syntax is still set and logged.
		AvaloniaEdit.TextEditor? editor = window.GetVisualDescendants().OfType<AvaloniaEdit.TextEditor>().FirstOrDefault();
		await Dispatcher.UIThread.InvokeAsync(() =>
		{
			if (editor is not null)
			editor.Document.Text = "# Heading one\n\nSome **bold** and *italic* and `inline code`.\n\n- a list item\n- another\n\n> a blockquote\n\n[a link](https://x)\n\n```csharp\nvar x = 1;\n```\n";
			// An unset variable falls back to markdown.
			string lang = Environment.GetEnvironmentVariable("VELNORO_MD_LANG") ?? "markdown";
			vm.SetSyntaxCommand.Execute(lang);
			Log($"set syntax='{lang}'; active='{vm.ActiveDocument?.SyntaxOverride}'");
		});
		}
		catch (Exception ex) { Log("EX " + ex); }
	}

	internal static void Log(string s)
	{
		// Appends, so output from earlier runs stays in the file.
		System.IO.File.AppendAllText("/tmp/dw-mdprobe.log", s + "\n");
	}
}
