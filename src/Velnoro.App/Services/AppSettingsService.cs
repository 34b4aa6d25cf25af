using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;

namespace Velnoro.App.Services;

/// <summary>One complete palette. Applied as global XAML resources so any control
/// bound to a brush resource re-skins instantly. `Ink` is the text used on
/// accent-lit surfaces; `Danger`/`Warn` are status colors kept off the accent hue.</summary>
public sealed record ThemePalette(
    string Key, string Name, ThemeVariant Variant,
    string Bg, string Panel, string PanelHigh, string Border,
    string Accent, string AccentSoft, string Highlight,
    string Ink, string Text, string TextDim,
    string Danger, string Warn);

/// <summary>
/// Owns the in-memory settings and the palette list; Changed fires after every SetTheme or Update,
/// once the file has been written.
/// </summary>
public sealed class AppSettingsService
{
    public AppSettings Current { get; private set; } = new();
    public event Action? Changed;

    // The dark palettes lead; the light ones follow.
    public static readonly IReadOnlyList<ThemePalette> Palettes = new List<ThemePalette>
    {
        new("doom",      "Doom (green on dark)", ThemeVariant.Dark,  "#0E0F13","#16181F","#1C1F27","#262A34", "#3DDC84","#74E8A8","#A9F0C7", "#0B120D","#FFFFFF","#9BA0AC", "#FF4545","#E6A93A"),
        new("phosphor",  "Phosphor (CRT)",       ThemeVariant.Dark,  "#070B07","#0D140D","#132013","#1E3020", "#33FF66","#7DFFA3","#B8FFCC", "#041007","#D8FFE3","#6FA37F", "#FF5C5C","#D8C24A"),
        new("blood",     "Blood",                ThemeVariant.Dark,  "#120D0E","#1A1214","#221619","#332226", "#FF4B57","#FF7B84","#FFA6AC", "#16090B","#F2ECEC","#AC9BA0", "#FF6B6B","#F0B24A"),
        new("abyss",     "Abyss",                ThemeVariant.Dark,  "#0C0E16","#131624","#191D30","#252A44", "#8B7CFF","#ADA3FF","#C9C2FF", "#0E0B1A","#EDECF5","#9DA0B8", "#FF4545","#E6B450"),
        new("bone",      "Bone (light)",         ThemeVariant.Light, "#F4EDE0","#FBF6EA","#EFE7D5","#DACFB8", "#1F9D55","#178044","#0F6A37", "#FFFFFF","#1F1B14","#6E6152", "#B23A3A","#B07000"),
        new("parchment", "Parchment (warm light)",ThemeVariant.Light, "#EDE2CB","#F6EDDA","#E5D6B8","#D3C09B", "#C67F3B","#A5651F","#7E4C15", "#FFF8EC","#3B2F1E","#7D6B4F", "#A93B32","#9A6400"),
    };

    // Persisted indented so settings.json stays readable by hand.
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Never throws: a missing, empty or corrupt file yields default settings, and the next Save
    /// replaces it.
    /// </summary>
    public void Load()
    {
        // Orphan from a crash mid-save — the real file still holds the last good
        // content, so the temp is just disposable.
        try { File.Delete(AppPaths.SettingsFile + ".tmp"); } catch { }
        try
        {
            // A file holding JSON null also yields defaults through the ?? fallback.
            Current = File.Exists(AppPaths.SettingsFile)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new AppSettings()
                : new AppSettings();
        }
        catch { Current = new AppSettings(); }
    }

    /// <summary>Sets Avalonia's global scale factor from the desktop's own scale on
    /// Linux. Must run before the toolkit starts. Windows and macOS already scale
    /// per-monitor, so this is Linux-only.</summary>
    public static void ApplyZoomEnvironment()
    {
        try
        {
            // An explicit override is never second-guessed.
            // A variable that is set but empty counts as unset and is overwritten below.
            if (Environment.GetEnvironmentVariable("AVALONIA_GLOBAL_SCALE_FACTOR") is { Length: > 0 }) return;

            if (!OperatingSystem.IsLinux()) return;

            // Ask the desktop for its scale, kept within sane bounds.
            var scale = Math.Clamp(LinuxSystemScale(), 0.5, 3.0);
            // Values within 0.01 of 1 leave the variable unset. For example, 1.005 sets nothing,
            // 1.5 sets "1.5", and a reported 4 is clamped to 3.
            if (Math.Abs(scale - 1.0) < 0.01) return;   // ordinary monitor, both stacks at 1x
            // Invariant culture writes "1.5" with a dot whatever the user's locale.
            Environment.SetEnvironmentVariable(
                "AVALONIA_GLOBAL_SCALE_FACTOR", scale.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>The scale the desktop is actually rendered at. Under Hyprland the
    /// compositor's own answer is used; elsewhere GDK_SCALE is the best available
    /// estimate.</summary>
    private static double LinuxSystemScale()
    {
        // Hyprland's answer wins over GDK_SCALE. If hyprctl fails or reports nothing, GDK_SCALE is
        // still tried.
        if (Environment.GetEnvironmentVariable("HYPRLAND_INSTANCE_SIGNATURE") is { Length: > 0 })
        {
            if (HyprlandFocusedScale() is { } scale) return scale;
        }
        // GDK_SCALE outside 1–3 or not a number is ignored, so "0.5" or "2x" falls through to 1.0.
        if (double.TryParse(Environment.GetEnvironmentVariable("GDK_SCALE"),
                System.Globalization.CultureInfo.InvariantCulture, out var gdk)
            && gdk is >= 1 and <= 3)
            return gdk;
        // Returning 1.0 makes the caller leave the scale variable unset.
        return 1.0;
    }

    /// <summary>The compositor reports every monitor's scale in one call — prefer
    /// whichever has focus, fall back to the first. It runs once, before the
    /// toolkit exists.</summary>
    private static double? HyprlandFocusedScale()
    {
        try
        {
            // Starts hyprctl directly, with no shell, and captures stdout for parsing.
            var psi = new ProcessStartInfo("hyprctl", "-j monitors") { RedirectStandardOutput = true, UseShellExecute = false };
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            // Output is drained before waiting so the child cannot block on a full pipe.
            var output = proc.StandardOutput.ReadToEnd();
            // A hyprctl still running after 2 s is killed and the scale is treated as unknown.
            if (!proc.WaitForExit(2000)) { proc.Kill(); return null; }
            using var doc = JsonDocument.Parse(output);
            double? focused = null, first = null;
            // A non-array root, a non-numeric "scale" or a non-boolean "focused" throws, and the
            // catch below turns that into null.
            foreach (var m in doc.RootElement.EnumerateArray())
            {
                // Entries without a scale are skipped and never count as the first.
                if (!m.TryGetProperty("scale", out var s)) continue;
                var scale = s.GetDouble();
                first ??= scale;
                if (m.TryGetProperty("focused", out var f) && f.GetBoolean())
                    focused = scale;
            }
            // For example, [{scale 1}, {scale 2, focused}] gives 2. Without a focused entry it
            // gives 1, and an empty array gives null.
            return focused ?? first;
        }
        catch { return null; }
    }

    /// <summary>Applies the current theme's resources. Call once the windowing system
    /// is up and before building UI.</summary>
    public void Apply() => ApplyTheme(Current.Theme);

    /// <summary>Switch the active palette — brushes re-resolve live — and persist it.</summary>
    public void SetTheme(string key)
    {
        // The theme is stored and applied before saving. If Save throws, the new theme is already
        // live but Changed is not raised.
        Current.Theme = key;
        ApplyTheme(key);
        Save();
        Changed?.Invoke();
    }

    /// <summary>Apply a mutation, persist, and tell listeners to refresh live open UI.</summary>
    public void Update(Action<AppSettings> mutate)
    {
        // mutate edits Current in place. If it throws, nothing is saved or raised, though any
        // edits it already made stay in memory.
        mutate(Current);
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// IO errors propagate to the caller. A failed save can leave the .tmp file behind for Load to
    /// delete.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(AppPaths.ConfigDir);
        // Write to a temp file and move it over, so a crash mid-save never leaves a
        // half-written settings file.
        var tmp = AppPaths.SettingsFile + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            fs.Write(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(Current, JsonOptions)));
            // Forces the bytes to disk before the rename, so the moved file carries the full
            // content.
            fs.Flush(flushToDisk: true);
        }
        // The move replaces the old file in one step, so readers see either the old content or the
        // new.
        File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
    }

    /// <summary>Replaces the dynamic theme brush resources. Every control's Background/
    /// Foreground/Border binds to one of these {DynamicResource} tokens, so the swap
    /// re-skins already-open windows.</summary>
    private static void ApplyTheme(string key)
    {
        // Before the Application exists this does nothing, so Apply must run again once it does.
        var app = Application.Current;
        if (app is null) return;
        // An unknown key falls back to the first palette, while Current.Theme keeps the key as
        // stored.
        var p = Palettes.FirstOrDefault(x => x.Key == key) ?? Palettes[0];
        app.RequestedThemeVariant = p.Variant;

        // In light mode the panels sit a step above the page, so Bg and Panel
        // swap roles.
        bool light = p.Variant == ThemeVariant.Light;
        // Light example: on Bone the page gets #FBF6EA and the panels get #F4EDE0.
        SetBrush(app, "DoomBgBrush", light ? p.Panel : p.Bg);
        SetBrush(app, "DoomPanelBrush", light ? p.Bg : p.Panel);
        SetBrush(app, "DoomPanelHighBrush", p.PanelHigh);
        SetBrush(app, "DoomBorderBrush", p.Border);
        SetBrush(app, "DoomAccentBrush", p.Accent);
        SetBrush(app, "DoomAccentSoftBrush", p.AccentSoft);
        SetBrush(app, "DoomHighlightBrush", p.Highlight);
        SetBrush(app, "DoomInkBrush", p.Ink);
        SetBrush(app, "DoomTextBrush", p.Text);
        SetBrush(app, "DoomTextDimBrush", p.TextDim);
        SetBrush(app, "DoomDangerBrush", p.Danger);
        SetBrush(app, "DoomWarnBrush", p.Warn);

        // Muted accent = accent pulled toward the bg. Computed here so it always
        // sits between the live accent and the surface behind it.
        var accentC = Color.Parse(p.Accent);
        var bgC = Color.Parse(p.Bg);
        // Uses the palette's own Bg, not the swapped one. On Doom, accent (61,220,132) blended
        // toward bg (14,15,19) at 0.45 gives (39,127,81) after truncation.
        var mutedC = Lerp(accentC, bgC, 0.45);
        app.Resources["DoomAccentMutedBrush"] = new SolidColorBrush(mutedC);
        // Subtle inset ring for selection/focus — a step nearer the text than PanelHigh.
        app.Resources["DoomRailFocusBrush"] = new SolidColorBrush(Lerp(
            Color.Parse(p.PanelHigh), Color.Parse(p.Text), 0.10));
        // Alpha 0x40 is 64/255, about 25% of the live accent.
        app.Resources["DoomSelectionBrush"] = new SolidColorBrush(
            Color.FromArgb(0x40, accentC.R, accentC.G, accentC.B));

        // Git added/removed line backgrounds — semi-transparent so they tint text
        // selection and read correctly over any panel color.
        app.Resources["DoomDiffAddBrush"]    = new SolidColorBrush(Avalonia.Media.Color.FromArgb(0x2A, 0x3D, 0xDC, 0x84));
        // These diff colours are fixed, equal to Doom's accent and danger, so they stay the same
        // under every theme.
        app.Resources["DoomDiffRemoveBrush"] = new SolidColorBrush(Avalonia.Media.Color.FromArgb(0x2A, 0xFF, 0x45, 0x45));
        // Solid foregrounds for +/- / file-status text.
        app.Resources["DoomDiffAddInkBrush"]    = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0x3D, 0xDC, 0x84));
        app.Resources["DoomDiffRemoveInkBrush"] = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xFF, 0x45, 0x45));

        // Diagonal gradient from the soft accent to the full accent.
        app.Resources["DoomEmberBrush"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse(p.AccentSoft), 0),
                new GradientStop(Color.Parse(p.Accent), 1),
            },
        };

        // Flyouts, context menus, combo boxes and scrollbars draw from Fluent's own
        // theme resources; themed here they re-resolve live along with everything else.
        SetBrush(app, "MenuFlyoutPresenterBackground", p.Panel);
        SetBrush(app, "MenuFlyoutPresenterBorderBrush", p.Border);
        SetBrush(app, "MenuFlyoutItemBackgroundPointerOver", p.PanelHigh);
        SetBrush(app, "MenuFlyoutItemBackgroundSelected", p.PanelHigh);
        SetBrush(app, "MenuFlyoutSubItemBackgroundPointerOver", p.PanelHigh);
        SetBrush(app, "TopLevelMenuItemBackgroundPointerOver", p.PanelHigh);
        SetBrush(app, "TopLevelMenuItemBackgroundSelected", p.PanelHigh);
        // The menu bar stays transparent so the window surface shows through.
        SetBrush(app, "MenuBarBackground", "#00000000");
        SetBrush(app, "MenuFlyoutSeparatorThemeColorBrush", p.Border);
        SetBrush(app, "FlyoutPresenterBackground", p.Panel);
        SetBrush(app, "ComboBoxDropDownBackground", p.Panel);
        // The search panel follows the same bg/panel split as the rest.
        SetBrush(app, "SearchPanelBackgroundBrush", light ? p.Bg : p.Panel);
        SetBrush(app, "SearchPanelBorderBrush", p.Border);
        // Scrollbars.
        SetBrush(app, "ScrollBarThumbFill", p.Border);
        SetBrush(app, "ScrollBarThumbFillPointerOver", p.TextDim);
        SetBrush(app, "ScrollBarThumbFillPressed", p.TextDim);
        SetBrush(app, "ScrollBarThumbFillDisabled", p.Panel);
        // Transparent track parts let the panel behind show until the pointer is over the
        // scrollbar.
        SetBrush(app, "ScrollBarTrackFill", "#00000000");
        SetBrush(app, "ScrollBarTrackFillPointerOver", p.Panel);
        SetBrush(app, "ScrollBarTrackStroke", "#00000000");
        SetBrush(app, "ScrollBarTrackStrokePointerOver", p.Border);
        SetBrush(app, "ScrollBarBackground", "#00000000");
        SetBrush(app, "ScrollBarBackgroundPointerOver", p.Panel);
        SetBrush(app, "ScrollBarForeground", p.TextDim);
        // Scrollbar arrow glyphs.
        SetBrush(app, "ScrollBarButtonArrowForeground", p.TextDim);
        SetBrush(app, "ScrollBarButtonArrowForegroundPointerOver", p.Text);
        SetBrush(app, "ScrollBarPanningThumbBackground", p.Border);

        // Pin every accent alias to the muted accent so Fluent's own accent never
        // shows through.
        foreach (var k in new[]
        {
            "SystemAccentColor", "SystemAccentColorDark1", "SystemAccentColorDark2",
            "SystemAccentColorDark3", "SystemAccentColorLight1", "SystemAccentColorLight2",
            "SystemAccentColorLight3",
        })
            app.Resources[k] = mutedC;

        // The window icon — the mark, tinted to the active accent.
        ApplyWindowIcon(app, p.Key);
    }

    /// <summary>The installed mark PNGs, decoded once per variant and cached.</summary>
    private static readonly Dictionary<string, WindowIcon> IconCache = new();

    /// <summary>
    /// Only successful loads are cached, so a missing asset returns null and is looked up again on
    /// the next call. Keys map to asset names, so "doom" loads mark-doom-256.png.
    /// </summary>
    public static WindowIcon? MarkIcon(string key)
    {
        try
        {
            if (IconCache.TryGetValue(key, out var cached)) return cached;
            var uri = new Uri($"avares://velnoro/Assets/mark-{key}-256.png");
            if (!AssetLoader.Exists(uri)) return null;
            using var s = AssetLoader.Open(uri);
            return IconCache[key] = new WindowIcon(s);
        }
        catch { return null; }
    }

    /// <summary>Point every open window at the variant's icon, so windows already
    /// open when the theme changes follow too.</summary>
    private static void ApplyWindowIcon(Application app, string key)
    {
        // When no asset exists for this key, windows keep the icon they already had.
        var icon = MarkIcon(key);
        if (icon is null) return;
        // Only windows open at this moment are updated. Under any other lifetime, icons are left
        // alone.
        if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime cd)
            foreach (var w in cd.Windows) w.Icon = icon;
    }

    /// <summary>Linear blend of two opaque colors; alpha forced to 255.</summary>
    private static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
        0xFF,
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// hex must be a colour that Color.Parse accepts; "#00000000" is fully transparent.
    /// </summary>
    private static void SetBrush(Application app, string key, string hex)
        => app.Resources[key] = new SolidColorBrush(Color.Parse(hex));
}
