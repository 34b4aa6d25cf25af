using Avalonia.Controls;

namespace Velnoro.App.Views;

/// <summary>
/// The window that in-app dialogs are drawn in (set by App at start); owner of secondary windows.
/// </summary>
public static class DialogHost
{
    public static Window? Window { get; set; }
}

/// <summary>A dialog drawn inside the main window; Esc or a click on the dimmed layer cancels it.</summary>
public interface IInAppDialog
{
    void Cancel();
}
