/*
 * Picks a theme brush for bound text from the app's resources for the current theme variant; any
 * value other than a boxed true, including null, gives the dim brush.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace Velnoro.App.Views;

// true = primary text, false = dim.
// Selected / unselected color.
public sealed class EntryColorConverter : IValueConverter
{
    public static readonly EntryColorConverter Instance = new();
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value is true ? "DoomTextBrush" : "DoomTextDimBrush";
        // Returns null when there is no application or the key isn't found.
        return Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var r) == true ? r : null;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
