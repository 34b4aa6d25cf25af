using Avalonia.Controls;
using System;
using System.IO;

namespace Velnoro.App.Views;

// Diagnostic: logs the window client size, window state, and the three
// chrome buttons' IsVisible/Bounds on window Opened and on every
// ClientSize/WindowState change, to a file in the temp folder.
public static class ChromeProbe {
    public static void Install(MainWindow window) {
        // Unlike the other probes, this log goes under the system temp folder.
        string path = Path.Combine(Path.GetTempPath(), "dw-chromeprobe.log");
        void Log(string why) {
            try {
                // Controls are looked up on every call, so a missing one logs as empty instead of
                // throwing.
                var minimize = window.FindControl<Button>("MinimizeButton");
                var maximize = window.FindControl<Button>("MaximizeButton");
                var panel = window.FindControl<StackPanel>("WindowButtons");
                // Millisecond timestamps show the order of resize and state events that fire
                // together.
                string line = $"{DateTime.Now:HH:mm:ss.fff} {why} " +
                    $"client={window.ClientSize.Width:F0}x{window.ClientSize.Height:F0} " +
                    $"state={window.WindowState} " +
                    $"min[vis={minimize?.IsVisible} bounds={minimize?.Bounds}] " +
                    $"max[vis={maximize?.IsVisible} bounds={maximize?.Bounds}] " +
                    $"panel[vis={panel?.IsVisible} bounds={panel?.Bounds}]";
                File.AppendAllText(path, line + "\n");
            } catch (Exception ex) { File.AppendAllText(path, "EX " + ex.Message + "\n"); }
        }
        window.Opened += (_, _) => Log("opened");
        window.PropertyChanged += (_, e) => {
            // Two separate checks, so each property change logs at most one line.
            if (e.Property == TopLevel.ClientSizeProperty) Log("resize");
            if (e.Property == Window.WindowStateProperty) Log("state");
        };
    }
}
