/*
 * Debug probe that fills the first TextEditor in the window's visual tree with fixed text and can
 * change the font size. It then logs the text view's layout and how x offsets map to columns.
 * Finally it replays three mouse clicks through the window's platform input delegate and logs the
 * caret column each one leaves. RunAsync does the setup and measuring on the UI thread, then
 * starts InjectAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using Avalonia.VisualTree;

namespace Velnoro.App.Views;

/// Debug-only: seeds a message into the FIRST editor and injects
/// synthetic clicks through Avalonia's pointer pipeline, reporting where each lands.
public static class EditorProbe
{
    public static async Task RunAsync(MainWindow window)
    {
        // The catch only covers code that runs directly here; lambdas passed to Post run later on
        // the UI thread, outside it.
        try
        {
            // Searching earlier may find no editor, and the probe then ends after logging "no
            // editor".
            await Task.Delay(2000);
            var editor = window.GetVisualDescendants().OfType<TextEditor>().FirstOrDefault();
            if (editor == null) { Log("no editor"); return; }
            // Post only queues the text change, so RunAsync goes on at once; the 600 ms wait below
            // gives the text and any font change time to apply before measuring.
            Dispatcher.UIThread.Post(() =>
            {
                editor.Document.Text = "ABCDEFGHIJ  the quick brown fox\nsecond line for good measure\nthird row here too";
            });
            // VELNORO_PROBE_FONT overrides the font size only when it parses as a double in the
            // current culture; otherwise the setting stays.
            if (double.TryParse(Environment.GetEnvironmentVariable("VELNORO_PROBE_FONT"), out var fontSize))
                App.Settings.Update(s => s.FontSize = fontSize);
            await Task.Delay(600);
            Dispatcher.UIThread.Post(() =>
            {
                var tv = editor.TextArea.TextView;
                // Builds the visual lines so the position lookups below see the current text and
                // font.
                tv.EnsureVisualLines();
                Log($"FontSize={editor.FontSize}  TextView.Margin={tv.Margin}  TextView.{DescribeBounds(tv, window)}");
                foreach (var lm in editor.TextArea.LeftMargins)
                    Log($"leftMargin[{editor.TextArea.LeftMargins.IndexOf(lm)}] {lm.GetType().Name} {DescribeBounds(lm, window)}");
                // Logs where columns 1 to 3 of the first line are drawn, for comparison with the
                // click mapping below.
                for (int c = 1; c <= 3; c++)
                {
                    var p = tv.GetVisualPosition(new TextViewPosition(1, c), VisualYPosition.TextMiddle);
                    Log($"  drawn col{c} x={p.X:0.0} (scrollX={tv.HorizontalOffset:0.0})");
                }
                // Maps each TextView-local x at y=6 to a column; "null" means GetPosition found no
                // position there.
                foreach (double lx in new[] { -4, -1, 0, 1, 2, 4, 6, 8, 12, 18 })
                    Log($"  click x={lx,3} -> col {tv.GetPosition(new Point(lx, 6))?.Column.ToString() ?? "null"}");
                // The task is discarded, so clicks are injected while this posted callback
                // returns.
                _ = InjectAsync(window, editor, tv);
            });
        }
        catch (Exception e) { Log("EX " + e); }
    }

    /// Raw pointer events → window.PlatformImpl.Input → Window, the same path real clicks take.
    private static async Task InjectAsync(MainWindow window, TextEditor editor, TextView tv)
    {
        // Reads the platform's Input property by reflection and casts it to Delegate, so
        // DynamicInvoke can call it; the result is null if either step fails.
        var input = (window.PlatformImpl?.GetType().GetProperty("Input")
            ?.GetValue(window.PlatformImpl)) as System.Delegate;
        if (input == null) { Log("no platform input"); return; }
        // Pointer WITH a MouseDevice, built with a null pointer argument.
        var device = Activator.CreateInstance(typeof(MouseDevice), new object?[] { null });
        // Rises by one per fired event across all clicks, so every event gets a larger timestamp
        // than the one before.
        ulong ts = 1;
        void Fire(RawPointerEventType t, Point p, RawInputModifiers m)
            => input.DynamicInvoke(Activator.CreateInstance(typeof(RawPointerEventArgs),
                device, ts++, window, t, p, m));
        // Turns a TextView-local x at y=8 into window coordinates; if the translation fails,
        // GetValueOrDefault gives (0,0).
        Point P(double localX) => tv.TranslatePoint(new Point(localX, 8), window).GetValueOrDefault();
        // Sends move, press and release at the same point with short pauses, then reads the caret
        // column that the click produced.
        async Task Click(double localX, string label)
        {
            Fire(RawPointerEventType.Move, P(localX), default);
            await Task.Delay(40);
            Fire(RawPointerEventType.LeftButtonDown, P(localX), RawInputModifiers.LeftMouseButton);
            await Task.Delay(40);
            Fire(RawPointerEventType.LeftButtonUp, P(localX), default);
            await Task.Delay(60);
            Log($"{label}: click localX={localX} -> caret col={editor.TextArea.Caret.Column}");
        }
        // Each click is awaited, so its three events finish before the next click starts.
        await Click(74, "mid (col≈15 sanity)");
        await Click(1,  "first glyph");
        await Click(-8, "left-of-glyph (eye line-start)");
    }

    /// <summary>
    /// Takes position from the visual's origin translated into root coordinates and takes size from
    /// Bounds.
    /// </summary>
    static string DescribeBounds(Visual v, Visual root)
    {
        if (v == null) return "null";
        var origin = v.TranslatePoint(new Point(0, 0), root).GetValueOrDefault();
        return $"bounds x={origin.X:0} y={origin.Y:0} w={v.Bounds.Width:0} h={v.Bounds.Height:0}";
    }
    internal static void Log(string s) => File.AppendAllText("/tmp/dw-editorprobe.log", s + "\n");
}
