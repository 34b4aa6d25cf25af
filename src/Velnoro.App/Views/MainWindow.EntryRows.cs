/*
 * Builds list-item controls in code: a one-line trimmed title, and a row of title, detail and
 * path, each bound by property name to the item's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Velnoro.App.Views;

public partial class MainWindow : Window
{
	// Single trimmed line bound to the item's title.
	private static Control BuildTrimmedTitleItem()
	{
		var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		return title;
	}

	// Row: bold title, dimmed detail, dimmed trimmed path filling the rest.
	private static Control BuildEntryRow()
	{
		// Children take DockPanel's default left dock in add order, and the last child gets the
		// leftover width, so the trimmed path has to be added last.
		var row = new DockPanel();

		var title = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			Margin = new Thickness(0, 0, 10, 0)
		};
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		row.Children.Add(title);

		var detail = new TextBlock { Margin = new Thickness(0, 0, 10, 0) };
		detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
		// GetResourceObservable follows the resource, so a theme or resource change recolours the
		// text without rebuilding the row.
		detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("DoomTextDimBrush"));
		row.Children.Add(detail);

		var path = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
		path.Bind(TextBlock.TextProperty, new Binding("Path"));
		path.Bind(TextBlock.ForegroundProperty, path.GetResourceObservable("DoomTextDimBrush"));
		row.Children.Add(path);

		return row;
	}
}
