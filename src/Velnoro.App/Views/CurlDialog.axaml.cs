/*
 * Builds a curl command from a chosen method, a URL, a bearer toggle and editable header rows, and
 * refreshes a live preview through CurlCommand.Build whenever any of these inputs changes.
 * ShowAsync puts the dialog in the main window's modal layer and awaits a TaskCompletionSource. An
 * exit button, the Escape key or Cancel completes it with an Exit choice and the command text.
 * Only the first completion counts, and the modal closes after the await returns.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Velnoro.App.Services;
using Velnoro.Core.Text;

namespace Velnoro.App.Views;

public partial class CurlDialog : UserControl, IInAppDialog
{
	/// <summary>
	/// Completed through TrySetResult, so clicks after the first are ignored and do not throw.
	/// </summary>
	private readonly TaskCompletionSource<Outcome> _result = new();
	/// <summary>
	/// Kept in the same order as the rows in Headers, so headers go into the command in on-screen
	/// order.
	/// </summary>
	private readonly System.Collections.Generic.List<(TextBox name, TextBox value)> _headerRows = new();

	public CurlDialog()
	{
		InitializeComponent();
		// The header list starts with one empty row; the preview starts with the bare command.
		AddHeaderRow();
		UpdatePreview();
	}

	/// <summary>
	/// Falls back to GET when no radio button is checked or the checked button's content is not a
	/// string.
	/// </summary>
	private string SelectedMethod =>
		Methods.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Content as string
		?? "GET";

	private System.Collections.Generic.IEnumerable<(string, string)> HeaderPairs =>
		_headerRows.Select(r => (r.name.Text ?? "", r.value.Text ?? ""));

	private string Command =>
		CurlCommand.Build(SelectedMethod, Url.Text ?? "", Bearer.IsChecked == true, HeaderPairs);

	private void UpdatePreview() => Preview.Text = Command;

	private void AddHeaderRow()
	{
		var name = new TextBox { Watermark = "Accept", Width = 150 };
		var value = new TextBox { Watermark = "application/json", Width = 220 };
		name.TextChanged += (_, _) => UpdatePreview();
		value.TextChanged += (_, _) => UpdatePreview();

		var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
		var remove = new Button { Content = "✕", Classes = { "chip" } };
		row.Children.Add(name);
		row.Children.Add(value);
		row.Children.Add(remove);

		// This tuple holds the two TextBoxes and identifies the row for removal. Tuple equality
		// compares the boxes themselves, so each row's entry is distinct.
		var entry = (name, value);
		remove.Click += (_, _) =>
		{
			Headers.Children.Remove(row);
			_headerRows.Remove(entry);
			// Removing the last row adds a new empty one, so at least one row always exists.
			if (_headerRows.Count == 0) AddHeaderRow();
			UpdatePreview();
		};
		_headerRows.Add(entry);
		Headers.Children.Add(row);
	}

	public static async Task<Outcome> ShowAsync(string? seedUrl = null)
	{
		// Without a MainWindow, the dialog is never shown and the call reports Cancelled with
		// empty text.
		if (DialogHost.Window is not MainWindow window)
			return new(Exit.Cancelled, "");

		CurlDialog dialog = new();
		if (!string.IsNullOrWhiteSpace(seedUrl))
		{
			dialog.Url.Text = seedUrl.Trim();
			// Set before mounting so the preview opens with the command.
			dialog.UpdatePreview();
		}

		window.ShowModal(dialog);
		Outcome outcome = await dialog._result.Task;
		window.CloseModal();
		return outcome;
	}

	public void Cancel() => _result.TrySetResult(new(Exit.Cancelled, ""));

	private void AddHeaderClicked(object? sender, RoutedEventArgs e) => AddHeaderRow();

	/// <summary>
	/// Command is rebuilt here, so the returned text matches the inputs at the moment the user
	/// leaves.
	/// </summary>
	private void Leave(Exit exit) => _result.TrySetResult(new(exit, Command));
	private void TerminalClicked(object? sender, RoutedEventArgs e) => Leave(Exit.Terminal);
	private void ClipboardClicked(object? sender, RoutedEventArgs e) => Leave(Exit.Clipboard);
	private void InsertClicked(object? sender, RoutedEventArgs e) => Leave(Exit.Insert);
	private void CancelClicked(object? sender, RoutedEventArgs e) => Cancel();

	private void MethodChanged(object? sender, RoutedEventArgs e) => UpdatePreview();
	private void UrlChanged(object? sender, TextChangedEventArgs e) => UpdatePreview();
	private void BearerChanged(object? sender, RoutedEventArgs e) => UpdatePreview();

	private void KeyPressed(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			Cancel();
			e.Handled = true;
		}
	}

	/// <summary>
	/// Post defers focusing until after attachment, and the caret moves to the end of any seeded
	/// URL.
	/// </summary>
	private void AttachedToTree(object? sender, VisualTreeAttachmentEventArgs e) =>
		Dispatcher.UIThread.Post(() =>
		{
			Url.Focus();
			Url.CaretIndex = Url.Text?.Length ?? 0;
		});

	public enum Exit
	{
		Cancelled,
		Terminal,
		Clipboard,
		Insert,
	}

	public readonly record struct Outcome(Exit Exit, string Text);
}
