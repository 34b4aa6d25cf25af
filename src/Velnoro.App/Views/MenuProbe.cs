using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Velnoro.App.Views;

/// <summary>
/// In-process probe for the flow-menu layout: after a short wait it optionally
/// applies a zoom from VELNORO_MENU_SCALE, opens the top-level menu item chosen by
/// VELNORO_MENU_INDEX and, when VELNORO_MENU_HOVER is "1", synthesizes a pointer move
/// over a submenu item. Results are appended to a log file.
/// </summary>
public static class MenuProbe
{
    public static async Task RunAsync(MainWindow window)
    {
        try
        {
            // The fixed delays give the window and a zoom change time to settle before the menu is
            // searched.
            await Task.Delay(2000);
            string? scale = Environment.GetEnvironmentVariable("VELNORO_MENU_SCALE");
            // Parsed with the current culture; an unparseable value leaves the zoom as it is.
            if (scale is not null && double.TryParse(scale, out double pct))
            {
                App.Settings.Update(x => x.ZoomPercent = pct);
            }

            await Task.Delay(600);

            var menu = window.GetVisualDescendants().OfType<Avalonia.Controls.Menu>().FirstOrDefault();
            var topItems = menu?.Items.OfType<MenuItem>().ToList();
            int idx = int.TryParse(Environment.GetEnvironmentVariable("VELNORO_MENU_INDEX"), out int i) ? i : 0;
            // An out-of-range index is clamped to the first or last top-level item.
            var top = topItems is { Count: > 0 } ? topItems[Math.Clamp(idx, 0, topItems.Count - 1)] : null;
            if (menu is null || top is null)
            {
                Log("no menu/top item");
                return;
            }

            // Opening the menu and focusing touch controls, so this runs on the UI thread; it is
            // awaited, so exceptions inside this lambda reach the outer catch.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                menu.Open();
                top.Focus();
                top.IsSubMenuOpen = true;
                Log($"opened '{top.Header}'; scale={App.Settings.Current.ZoomPercent}");

                // Optional: hover a submenu item.
                if (Environment.GetEnvironmentVariable("VELNORO_MENU_HOVER") == "1")
                {
                    await Task.Delay(400);
                    string? wantHeader = Environment.GetEnvironmentVariable("VELNORO_MENU_HOVER_HEADER");
                    var target = wantHeader is { Length: > 0 }
                        ? window.GetVisualDescendants().OfType<MenuItem>().FirstOrDefault(b => b.Header as string == wantHeader)
                        : window.GetVisualDescendants().OfType<MenuItem>().FirstOrDefault(b => b.Classes.Contains("flowRight"));
                    if (target is null) { Log("no target item realized"); return; }
                    Log($"target '{target.Header}' h={target.Bounds.Height:0.0} w={target.Bounds.Width:0.0}");
                    var impl = window.PlatformImpl;
                    // The window's platform input delegate is looked up by reflection; a missing
                    // property ends the hover with a log line.
                    var input = impl?.GetType().GetProperty("Input")?.GetValue(impl) as Delegate;
                    if (input is null) { Log("no platform input"); return; }
                    var mouse = Activator.CreateInstance(typeof(MouseDevice), new object?[] { null });
                    // Aims at the target's centre in window coordinates, falling back to the
                    // origin when it cannot be translated.
                    var pt = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window) ?? default;
                    var args = Activator.CreateInstance(typeof(RawPointerEventArgs), new object[]
                    {
                        mouse!, 1ul, window, RawPointerEventType.Move, pt, RawInputModifiers.None,
                    });
                    input.DynamicInvoke(args);
                    Log($"hovered inlineN at {pt}");
                }
            });
        }
        catch (Exception ex) { Log("EX " + ex); }
    }

    /// <summary>
    /// Lines are appended and never truncated, so entries from earlier runs stay in the log.
    /// </summary>
    internal static void Log(string line)
        => File.AppendAllText("/tmp/dw-menuprobe.log", line + "\n");
}
