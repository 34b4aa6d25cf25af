using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>
/// Headless-test only: simulates in-window drags with raw pointer events
/// and logs the pane/tab state around each one: a rail file onto the first
/// pane's drop zone, a rail file onto the second pane's body, and the second
/// pane's first tab onto the first pane's tab strip. Logs to /tmp/dw-probe.log.
/// </summary>
public static class DndProbe
{
	public static async Task RunAsync(MainWindow window)
	{
		try
		{
			if (window.DataContext is not MainWindowViewModel vm) { Log("no vm"); return; }
			// Reads the platform's input delegate by reflection, first as a public property, then
			// via the ITopLevelImpl interface.
			if ((window.PlatformImpl?.GetType().GetProperty("Input")?.GetValue(window.PlatformImpl) ??
				window.PlatformImpl?.GetType().GetInterfaces().FirstOrDefault(i => i.Name == "ITopLevelImpl")?.GetProperty("Input")?.GetValue(window.PlatformImpl))
				is not Delegate input) { Log("no platform input"); return; }

			// A real MouseDevice so the window's incoming-drag tracking works.
			var mouse = Activator.CreateInstance(typeof(MouseDevice), new object?[1])!;
			// Each event gets the next timestamp, so they stay strictly increasing.
			ulong timestamp = 1;

			void Raw(RawPointerEventType type, Point p, RawInputModifiers mods)
			{
				var args = Activator.CreateInstance(typeof(RawPointerEventArgs), mouse, timestamp++, window, type, p, mods)!;
				input.DynamicInvoke(args);
			}
			string Panes() => string.Join(" | ", vm.Panes.Select(
				p => string.Join(",", p.Documents.Select(d => d.DisplayName + (p.ActiveDocument == d ? "*" : "")))));
			// The visual's centre in window coordinates; an untranslatable visual maps to (0,0).
			Point ToWin(Visual visual) =>
				visual.TranslatePoint(new Point(visual.Bounds.Width / 2, visual.Bounds.Height / 2), window) ?? default;
			Control RailItem(int index) =>
				window.FileList.ContainerFromIndex(index) ?? throw new InvalidOperationException("no rail item " + index);
			EditorPaneView PaneAt(int index) =>
				window.GetVisualDescendants().OfType<EditorPaneView>().ElementAt(index);

			// The target is a function so it is measured after the drag starts, when layout may
			// have changed.
			async Task Drag(Point from, Func<Point> to, string what)
			{
				Log($"drag {what}: start " + Panes());
				Raw(RawPointerEventType.Move, from, RawInputModifiers.None);
				await Task.Delay(80);
				Raw(RawPointerEventType.LeftButtonDown, from, RawInputModifiers.LeftMouseButton);
				await Task.Delay(80);
				// slight initial movement so it crosses the drag threshold
				Raw(RawPointerEventType.Move, from + new Point(12, 0), RawInputModifiers.LeftMouseButton);
				await Task.Delay(250);
				Log($"  in flight: broker={DragBroker.Active}");
				// creep there in several moves, the way a real pointer does
				var target = to();
				// A 30px approach then the target gives hover logic a move before the drop.
				Raw(RawPointerEventType.Move, target - new Point(30, 0), RawInputModifiers.LeftMouseButton);
				await Task.Delay(120);
				Raw(RawPointerEventType.Move, target, RawInputModifiers.LeftMouseButton);
				// A long hold lets drop-zone hover feedback settle before release.
				await Task.Delay(2500);
				Raw(RawPointerEventType.LeftButtonUp, target, RawInputModifiers.None);
				await Task.Delay(300);
				Log("  after: " + Panes());
			}

			Log("probe start: " + Panes());

			// 1. rail file -> the first pane's drop zone
			await Drag(ToWin(RailItem(2)), () =>
			{
				var pane = PaneAt(0);
				var zone = pane.DropZone;
				return pane.TranslatePoint(
					new Point(pane.Bounds.Width - zone.Bounds.Width / 2, pane.Bounds.Height * 0.6), window) ?? default;
			}, "rail->dropzone");

			// 2. rail file -> the second pane's body: opens in that pane
			await Drag(ToWin(RailItem(1)), () => ToWin(PaneAt(1).Editor), "rail->pane body");

			// 3. the second pane's first tab -> the first pane's strip
			Func<Point> firstTab = () =>
				ToWin(PaneAt(1).Tabs.GetRealizedContainers().OfType<Control>().First());
			await Drag(firstTab(), () => ToWin(PaneAt(0).TabStrip), "tab->other strip");

			Log("probe done: " + Panes());
		}
		catch (Exception ex) { Log("probe failed: " + ex); }
	}

	internal static void Log(string line) => File.AppendAllText("/tmp/dw-probe.log", line + "\n");
}
