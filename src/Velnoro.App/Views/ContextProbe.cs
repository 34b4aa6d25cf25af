using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Velnoro.App.Services;

namespace Velnoro.App.Views;

/// <summary>
/// Diagnostic probe: after a two-second delay it fills the first editor with sample text, selects
/// part of it and drives a secondary click over the selection through the window's raw-input
/// delegate. Progress and failures are appended to a log file.
/// </summary>
public static class ContextProbe
{
    public static async Task RunAsync(MainWindow window)
    {
        try
        {
            // The editor is looked up only after the wait. With no editor, or no input delegate,
            // the probe logs a line and stops.
            await Task.Delay(2000);
            var editor = window.GetVisualDescendants().OfType<TextEditor>().FirstOrDefault();
            if (editor == null) { Log("no editor"); return; }
            var platformImpl = window.PlatformImpl;
            // The raw-input delegate is read by reflection from the platform implementation. If it
            // is absent or not a delegate, the result is null.
            var input = platformImpl?.GetType().GetProperty("Input")?.GetValue(platformImpl) as Delegate;
            if (input == null) { Log("no input"); return; }
            var mouse = Activator.CreateInstance(typeof(global::Avalonia.Input.MouseDevice), new object?[1])!;
            // Each event takes the next timestamp (1, 2, 3), so the timestamps always rise.
            ulong ts = 1;
            void Raw(RawPointerEventType t, Point p, RawInputModifiers m)
            {
                input.DynamicInvoke(Activator.CreateInstance(typeof(RawPointerEventArgs),
                    new object[] { mouse, ts++, window, t, p, m })!);
            }
            async Task Fire()
            {
                editor.Document.Text = "photosynthesis and mitochondria are cellular topics";
                // Selects "photosynthesis", characters 0 to 13.
                editor.Select(0, 14);
                await Task.Delay(120);
                var tv = editor.TextArea.TextView;
                // (30, 8) is in text-view coordinates and is converted to window coordinates for
                // the raw events. If the conversion fails, the point is (0, 0).
                var p = tv.TranslatePoint(new Point(30, 8), window).GetValueOrDefault();
                Raw(RawPointerEventType.Move, p, 0);
                await Task.Delay(40);
                // The press carries RightMouseButton because the button is held. The release
                // carries none.
                Raw(RawPointerEventType.RightButtonDown, p,
                    RawInputModifiers.RightMouseButton);
                Raw(RawPointerEventType.RightButtonUp, p, 0);
                Log($"right-clicked at {p}");
            }
            // Awaited, so a failure inside the step reaches the catch below.
            await Dispatcher.UIThread.InvokeAsync(Fire);
        }
        catch (Exception ex) { Log("EX " + ex); }
    }

    /// <summary>
    /// Appends, so lines from earlier runs stay in the log.
    /// </summary>
    internal static void Log(string s) =>
        File.AppendAllText("/tmp/dw-contextprobe.log", s + "\n");
}
