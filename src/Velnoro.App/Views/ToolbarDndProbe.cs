/*
 * Drives a scripted toolbar drag-and-drop against the running window. It opens settings through
 * the view model, then finds the settings dialog and its toolbar pane by walking the visual tree.
 * It then feeds synthetic pointer events into the window's platform input delegate, which it finds
 * by reflection. Each UI step is posted to the dispatcher and followed by a fixed delay, so the
 * sequence relies on the UI settling within those waits rather than on completion signals. The
 * toolbar order is logged before and after the drag so the two can be compared.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>Opens the settings dialog, selects the Toolbar nav row, then drags a
/// toolbar item onto its neighbour by injecting raw pointer input at the Avalonia
/// platform level. Writes before/after to /tmp/dw-tbdnd.log.</summary>
public static class ToolbarDndProbe
{
    public static async Task RunAsync(MainWindow window)
    {
        await Task.Delay(1500);
        // Any exception anywhere in the sequence is written to the log with an EX prefix instead
        // of propagating to the caller.
        try
        {
            var vm = window.DataContext as MainWindowViewModel;
            if (vm is null) { Log("no vm"); return; }
            var impl = window.PlatformImpl;
            // The delegate is looked up first as an Input property on the concrete impl type, then
            // through the ITopLevelImpl interface, which also covers an Input property that is
            // only reachable through that interface.
            var input = (impl?.GetType().GetProperty("Input")?.GetValue(impl)
                ?? impl?.GetType().GetInterfaces()
                    .FirstOrDefault(i => i.Name == "ITopLevelImpl")?.GetProperty("Input")?.GetValue(impl)) as Delegate;
            if (input is null) { Log("no platform input"); return; }
            object mouse = Activator.CreateInstance(typeof(MouseDevice), new object?[] { null })!;
            // The counter increments on every Raw call, so each injected event carries a distinct,
            // rising timestamp.
            ulong ts = 1;
            void Raw(RawPointerEventType type, Point p, RawInputModifiers mods) =>
                input.DynamicInvoke(Activator.CreateInstance(
                    typeof(RawPointerEventArgs),
                    mouse, ts++, window, type, p, mods)!);

            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => vm.OpenSettingsCommand.Execute(null));
            await Task.Delay(900);
            SettingsDialog? dialog = null;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                dialog = window.GetVisualDescendants()
                    .OfType<SettingsDialog>().FirstOrDefault();
                if (dialog is null) { Log("no dialog"); return; }
                var nav = dialog.FindControl<ListBox>("NavList")!;
                // First throws if no item has the tag "toolbar", and the catch block then logs
                // that exception.
                nav.SelectedItem = nav.Items.OfType<ListBoxItem>()
                    .First(i => (string?)i.Tag == "toolbar");
            });
            await Task.Delay(400);
            ToolbarBuilder? builder = null;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                builder = dialog?.ToolbarPane;
                builder?.LockButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            });
            await Task.Delay(400);
            // The builder variable is assigned inside a posted callback, so this check depends on
            // that callback having run during the preceding 400 ms wait.
            if (builder is null) { Log("no builder"); return; }

            Point from = default, to = default;
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                var bar = builder.BarList;
                // The item at index 5 is dragged onto index 4; Center maps each container's
                // midpoint into window coordinates, because the raw events are positioned relative
                // to the window.
                from = Center(bar.ContainerFromIndex(5));
                to = Center(bar.ContainerFromIndex(4));
            });
            await Task.Delay(200);
            Log($"before: {Readable()}  from={from} to={to}");
            const RawInputModifiers left = RawInputModifiers.LeftMouseButton;
            Raw(RawPointerEventType.Move, from, 0);
            await Task.Delay(80);
            Raw(RawPointerEventType.LeftButtonDown, from, left);
            await Task.Delay(80);
            Raw(RawPointerEventType.Move, from + new Point(0, -8), left);
            await Task.Delay(250);
            Raw(RawPointerEventType.Move, to, left);
            await Task.Delay(250);
            // The release carries no modifiers because the left button is no longer held.
            Raw(RawPointerEventType.LeftButtonUp, to, 0);
            await Task.Delay(400);
            Log($"after:  {Readable()}");
            Log("done");
        }
        catch (Exception ex) { Log("EX " + ex); }

        // If TranslatePoint returns null, the point falls back to (0,0).
        Point Center(Control? cell)
            => cell!.TranslatePoint(new Point(cell.Bounds.Width / 2, cell.Bounds.Height / 2), window) ?? default;
    }

    internal static void Log(string line)
        => File.AppendAllText("/tmp/dw-tbdnd.log", line + "\n");

    /// <summary>
    /// When no items are saved, the catalog defaults are used; each item is shown as its Id with a
    /// leading * when pinned, so pinned a and unpinned b read "*a,b".
    /// </summary>
    internal static string Readable()
        => string.Join(",",
            (App.Settings.Current.ToolbarItems
             ?? ToolbarCatalog.Defaults.Select(d => new ToolbarItemSetting
             { Id = d.Id, Pinned = d.Pinned }).ToList())
            .Select(i => (i.Pinned ? "*" : "") + i.Id));
}
