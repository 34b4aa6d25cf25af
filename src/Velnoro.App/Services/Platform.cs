using System;

namespace Velnoro.App.Services;

/// <summary>Facts about the desktop the app runs on.</summary>
public static class Platform
{
    /// <summary>
    /// True under a tiling window manager (i3, Sway, Hyprland and the like), told by the
    /// environment variables they set.
    /// </summary>
    public static bool IsTilingWindowManager()
    {
        // Each of these sets its own socket or instance variable.
        foreach (var v in new[] { "I3SOCK", "SWAYSOCK", "HYPRLAND_INSTANCE_SIGNATURE", "NIRI_SOCKET" })
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(v))) return true;
        // The rest only name themselves in the desktop variables.
        var desktop = (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") + ":"
                       + Environment.GetEnvironmentVariable("XDG_SESSION_DESKTOP") + ":"
                       + Environment.GetEnvironmentVariable("DESKTOP_SESSION")).ToLowerInvariant();
        foreach (var wm in new[] { "i3", "sway", "hyprland", "bspwm", "awesome", "dwm", "qtile", "xmonad", "river", "niri", "herbstluftwm" })
            if (desktop.Contains(wm)) return true;
        return false;
    }
}
