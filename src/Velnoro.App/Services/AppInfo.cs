using System.Reflection;

namespace Velnoro.App.Services;

/// <summary>
/// Identity strings some places key off. The name and the display name are not the same on
/// purpose: names/config/storage of velnoro are lowercase, but the display name is <c>Velnoro Notes</c>.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// ResolveRoot uses its own "velnoro" literal rather than Name, so changing Name alone does not
    /// move the config or data folders.
    /// </summary>
    public const string Name = "velnoro";
    public const string DisplayName = "Velnoro Notes";

    /// <summary>
    /// The release version stamped at build time, without the source-revision suffix;
    /// falls back to the assembly version, then to "0".
    /// </summary>
    public static string? Version =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0]
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
        ?? "0";
}
