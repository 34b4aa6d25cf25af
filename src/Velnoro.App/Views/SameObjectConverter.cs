using Avalonia.Media.Imaging;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Collections;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System.Linq;

namespace Velnoro.App.Views;

/// <summary>
/// TabItem.IsSelected from TabControl.SelectedItem == this item. No
/// converter is registered in any resource root (design adaptation
/// - a template binding must resolve one by its x:Key); and no
///     TabControl-side binding is possible: TabControl resets SelectedItem
///     to null when its ItemsSource collection is reassigned (LoadAll) and
///     forgets a SelectedItem that is not yet in the source (reopen).
/// </summary>
public sealed class SameObjectConverter : IMultiValueConverter
{
    public static readonly SameObjectConverter Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count == 2 && values[0] != null && values[0] == values[1];
}
