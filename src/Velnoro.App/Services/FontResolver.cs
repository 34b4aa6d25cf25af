using System;
using System.Linq;
using Avalonia.Media;

namespace Velnoro.App.Services;

/// <summary>
/// Turns a comma-separated font stack into the one family that will actually be drawn.
/// </summary>
public static class FontResolver
{
    /// <summary>
    /// The first installed family of <paramref name="stack"/>; the generic <c>monospace</c> always
    /// counts as installed. Nothing installed gives <see cref="FontFamily.Default"/>.
    /// </summary>
    public static FontFamily Resolve(string stack)
    {
        foreach (var part in stack.Split(','))
        {
            var name = part.Trim();
            if (name.Length == 0) continue;
            // The generic name is the renderer's own fallback, so it never misses.
            if (name.Equals("monospace", StringComparison.OrdinalIgnoreCase)) return new FontFamily(name);
            if (FontManager.Current.SystemFonts.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return new FontFamily(name);
        }
        return FontFamily.Default;
    }
}
