using System;
using System.Diagnostics;

namespace Velnoro.App.Services;

/// <summary>
/// The one way the app hands the user off to a browser. Every web lookup in the app
/// funnels through here.
/// </summary>
public static class Browser
{
    /// <summary>Test seam: set to intercept launches, so the real browser never
    /// starts under `dotnet test`.</summary>
    internal static Func<string, bool>? LaunchOverride;

    /// <summary>Opens a plain URL in the user's preferred browser. Returns whether a
    /// launch was attempted — it can't promise the page loaded, only that the browser
    /// started.</summary>
    public static bool Open(string uri)
    {
        // When a hook is set, it alone decides the result and no process starts.
        if (LaunchOverride is { } hook) return hook(uri);
        try
        {
            // With UseShellExecute, the OS opens the URL in its default handler.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", uri);
            else
                // No UseShellExecute equivalent without spawning a shell — and a
                // shell would re-parse the URL's `&` and `?` as operators.
                Process.Start("xdg-open", uri);
            // True only means Process.Start did not throw. A missing opener throws and returns
            // false.
            return true;
        }
        catch { return false; }
    }

    /// <summary>Searches the web for text on Google, escaped so special characters
    /// arrive intact.</summary>
    public static void Search(string text)
        => Open("https://www.google.com/search?q=" + Uri.EscapeDataString(text.Trim()));
}
