using System;
using System.IO;

namespace Velnoro.App.Services;

/// <summary>Makes the app known to the desktop (launcher entry), where the desktop needs it.</summary>
public static class DesktopIntegration
{
    /// <summary>
    /// On Linux, writes the user's <c>applications/velnoro.desktop</c> for this executable when it
    /// is missing or stale; does nothing elsewhere. Never throws.
    /// </summary>
    public static void EnsureRegistered()
    {
        try
        {
            if (!OperatingSystem.IsLinux() || Environment.ProcessPath is not { } exe) return;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify), "applications");
            var file = Path.Combine(dir, AppInfo.Name + ".desktop");
            var entry = string.Join("\n",
                "[Desktop Entry]",
                "Type=Application",
                "Name=" + AppInfo.DisplayName,
                "Comment=Text editor",
                $"Exec={Command(exe)} %F",
                "Icon=" + AppInfo.Name,
                "Terminal=false",
                "Categories=Utility;TextEditor;",
                "MimeType=text/plain;",
                "StartupWMClass=" + AppInfo.Name,
                "");
            // Rewritten only when the content differs, e.g. after the binary moved.
            if (File.Exists(file) && File.ReadAllText(file) == entry) return;
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, entry);
        }
        catch
        {
            // A read-only home or odd permissions only cost the launcher entry.
        }
    }

    /// <summary>The quoted program; run by the dotnet host, the host and then this app's assembly.</summary>
    private static string Command(string exe) =>
        Path.GetFileNameWithoutExtension(exe) == "dotnet"
            ? $"\"{exe}\" \"{typeof(DesktopIntegration).Assembly.Location}\""
            : $"\"{exe}\"";
}
