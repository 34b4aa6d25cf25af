using Avalonia.Input;
using Avalonia.Threading;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>The compare view in its own window. It hosts a real
/// EditorPaneView, so the coloured diff is exactly the docked compare's.</summary>
public sealed class DiffWindow : DoomWindow
{
	private DiffWindow(MainWindowViewModel main, DocumentViewModel diff)
	{
		Title = "Compare - " + diff.DisplayName;
		Width = 900;
		Height = 640;
		// A separate pane holds the diff, so it never shows among the main window's tabs.
		var pane = new PaneViewModel(main);
		pane.Documents.Add(diff);
		pane.ActiveDocument = diff;
		var view = new EditorPaneView { DataContext = pane };
		view.MakeStandalone();
		SetChromeContent(view);
		Focusable = true;
		// Focus this window's own editor once it shows, or the window itself
		// when nothing took focus.
		Opened += (_, _) => Dispatcher.UIThread.Post(() =>
		{
			// Posted rather than run inline so the editor exists and can take focus once the
			// window opens.
			pane.RequestEditorFocus();
			if (FocusManager?.GetFocusedElement() == null)
				Focus(NavigationMethod.Unspecified);
		});
		// Escape / Ctrl+W are the window's business, not the editor's.
		AddHandler(KeyDownEvent, CloseKeys, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		// Tunnel catches keys before the editor; Bubble with handledEventsToo catches keys the
		// editor marked handled.
		AddHandler(KeyDownEvent, CloseKeys, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
	}

	public static void Open(MainWindowViewModel main, DocumentViewModel diff)
	{
		var window = new DiffWindow(main, diff);
		// With no owner window it opens unowned.
		var owner = DialogHost.Window;
		if (owner != null) window.Show(owner);
		else window.Show();
	}

	private void CloseKeys(object? _, KeyEventArgs e)
	{
		// Only Ctrl+W closes; W with other modifiers but no Control passes through.
		if (e.Key == Key.Escape || (e.Key == Key.W && e.KeyModifiers.HasFlag(KeyModifiers.Control)))
		{
			Close();
			e.Handled = true;
		}
	}
}
