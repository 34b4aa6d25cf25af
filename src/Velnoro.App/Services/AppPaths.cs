using System;
using System.IO;
using System.Linq;

namespace Velnoro.App.Services;

/// <summary>
/// Where velnoro keeps its files - on every platform, in the one place the user looks
/// for a config: <c>$XDG_CONFIG_HOME/velnoro</c> on Linux, <c>Library/Application
/// Support/velnoro</c> on macOS, <c>%APPDATA%\velnoro</c> on Windows; the local data
/// folder's <c>velnoro</c> for the data. One config everywhere, no per-OS exceptions.
/// Two trees:
/// * <b>config</b> - settings only (<c>settings.json</c>). Light, user-owned, the thing
///   worth backing up.
/// * <b>data</b> - reconstructible state (the session: open files and last contents).
/// </summary>
public static class AppPaths
{
    /// <summary><c>%AppData%\velnoro</c> on Windows - settings that travel between machines.</summary>
    private static string ConfigRoot { get; } = ResolveRoot(Environment.SpecialFolder.ApplicationData);

    /// <summary><c>%LocalAppData%\velnoro</c> on Windows - machine-local scratch and state.</summary>
    private static string DataRoot { get; } = ResolveRoot(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Switch to a named profile for this session. Must run before anything reads
    /// the config. An empty name keeps the default (unprofiled) layout.
    /// </summary>
    public static void UseProfile(string name)
    {
        // The profile is set first because every scoped path reads it. Migration works on the
        // unprofiled roots, so it moves the whole old tree whatever profile is chosen.
        _profile = Slug(name);
        MigrateLegacyRoot(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "doomwriter"), ConfigRoot);
        MigrateLegacyRoot(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "doomwriter"), DataRoot);
    }

    /// <summary>The active profile's folder name, or null for the default layout.</summary>
    public static string? ProfileName => _profile.Length == 0 ? null : _profile;

    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet; EnsureCreated makes it
    /// later. Both roots are computed once, at type initialisation.
    /// </summary>
    internal static string ResolveRoot(Environment.SpecialFolder folder) =>
        Path.Combine(Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify), "velnoro");

    private static string Scoped(string root) =>
        _profile.Length == 0 ? root : Path.Combine(root, "profiles", _profile);

    /// <summary>Where settings live (default layout, or this profile's).</summary>
    public static string ConfigDir => Scoped(ConfigRoot);

    /// <summary>Where machine-local state and scratch live (scoped like the config).</summary>
    public static string DataDir => Scoped(DataRoot);

    /// <summary>The single, hand-editable settings file (default layout, or this profile's).</summary>
    public static string SettingsFile => Path.Combine(ConfigDir, "settings.json");

    /// <summary>The session, per profile so two profiles never stomp each other's tabs.</summary>
    public static string SessionDir => Path.Combine(DataDir, "session");

    /// <summary>Create the locations up front.</summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(ConfigDir);
        // SessionDir sits inside DataDir, so this call also creates DataDir.
        Directory.CreateDirectory(SessionDir);
    }

    /// <summary>Move an old-name root into place the first time the new name is seen.</summary>
    internal static void MigrateLegacyRoot(string legacy, string current)
    {
        try
        {
            // Existing data under the new name is never overwritten. Any failure, such as a move
            // across volumes, leaves the old folder where it was.
            if (Directory.Exists(legacy) && !Directory.Exists(current))
            {
                Directory.Move(legacy, current);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Empty means the default layout. It is set once per process through UseProfile.
    /// </summary>
    private static string _profile = "";

    private static string Slug(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }
        // Example: "  My Work_Notes!! " becomes "my-work-notes--" here, then "my-work-notes" after
        // collapsing and trimming. A name made only of symbols becomes empty and so falls back to
        // the default layout.
        var slug = new string(name.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        // A single Replace leaves runs behind ("----" gives "--"), so it repeats until no pair
        // remains.
        while (slug.Contains("--"))
        {
            slug = slug.Replace("--", "-");
        }
        return slug.Trim('-');
    }
}
