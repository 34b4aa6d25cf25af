/*
 * Drives the settings dialog of an existing main window from code and records each outcome as a
 * text line. After an initial pause it either issues a font command and stops, or posts
 * OpenSettingsCommand and then, after a second pause, searches the window's visual tree for the
 * dialog. Once the dialog is found, environment variables choose a nav section, optional
 * toolbar-pane actions and an optional focus walk. Control work is queued with
 * Dispatcher.UIThread.Post, so log lines can be written before the queued work runs.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>
/// Headless QA probe: VELNORO_SETTINGS_PROBE=1 opens the already-created main window via its
/// real view (no second window ever exists), executes OpenSettingsCommand on the dispatcher,
/// records whether the dialog rendered, then exits. Used to reproduce
/// settings-click-opens-new-window without any human clicking.
/// </summary>
public static class SettingsProbe
{
    public static async System.Threading.Tasks.Task RunAsync(MainWindow window)
    {
        // Only exceptions raised directly in this method reach the catch below; the posted lambdas
        // run later on the dispatcher, outside this try.
        try
        {
            await System.Threading.Tasks.Task.Delay(2000);
            var vm = window.DataContext as MainWindowViewModel;
            if (vm == null) { Log("no vm"); return; }
            // Post only queues the command, so the "issued" line is logged whether or not the
            // command has run or succeeded.
            if (System.Environment.GetEnvironmentVariable("VELNORO_FONT88_PROBE") == "1")
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    vm.SetFontCommand.Execute("Fira Code,FiraCode Nerd Font,monospace"));
                Log("font88: uninstalled pick issued");
                return;
            }
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                vm.OpenSettingsCommand.Execute(null));
            // Nothing confirms the queued command finished; if the dialog has not appeared after
            // this pause, the search below logs "no dialog".
            await System.Threading.Tasks.Task.Delay(900);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The dialog is looked for among the window's own visual descendants, so only a
                // dialog hosted inside this window is found.
                var dialog = window.GetVisualDescendants().OfType<SettingsDialog>().FirstOrDefault();
                if (dialog == null) { Log("no dialog"); return; }
                var nav = dialog.FindControl<ListBox>("NavList");
                // A missing or non-numeric VELNORO_SETTINGS_NAV falls back to section 0, which also
                // opens the UI font picker.
                int idx = int.TryParse(System.Environment.GetEnvironmentVariable("VELNORO_SETTINGS_NAV"), out var v) ? v : 0;
                // The index is not range-checked here, and it is applied only when NavList exists.
                if (nav != null) nav.SelectedIndex = idx;
                if (idx == 0) dialog.FindControl<FontPickerBox>("UiFontPicker")?.OpenPopup();
                if (idx == 1) dialog.FindControl<FontPickerBox>("DfFontPicker")?.OpenPopup();
                if (idx == 5)
                {
                    var toolbarMode = System.Environment.GetEnvironmentVariable("VELNORO_TOOLBAR_PROBE");
                    if (toolbarMode == "unlock" || toolbarMode == "fill")
                    {
                        // The "fill" mode also raises this click first, then adds items.
                        dialog.ToolbarPane.LockButton.RaiseEvent(
                            new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                    }
                    if (toolbarMode == "fill")
                    {
                        var pane = dialog.ToolbarPane;
                        // The candidates are catalog ids absent from Defaults, in catalog order,
                        // capped at 12. For example, 20 entries with 5 defaults leave 15
                        // candidates, and 12 are taken.
                        var available = Velnoro.App.Services.ToolbarCatalog.All
                            .Select(c => c.Id)
                            .Where(id =>
                                Velnoro.App.Services.ToolbarCatalog.Defaults.All(d => d.Id != id))
                            .Take(12)
                            .ToList();
                        var list = pane.AllList;
                        foreach (var id in available)
                        {
                            // If no item has a matching Tag, SelectedItem becomes null and
                            // AddSelected is still called.
                            list.SelectedItem = list.Items.OfType<ListBoxItem>()
                                .FirstOrDefault(i => (string?)i.Tag == id);
                            pane.AddSelected();
                        }
                        pane.TogglePin(6);
                    }
                }
                Log($"opened settings; nav={nav != null}");
                // Keyboard traversal probe: walk focus forward from the nav until we wrap
                // back; logs every stop so focus containment can be verified without a human.
                if (System.Environment.GetEnvironmentVariable("VELNORO_SETTINGS_TABWALK") == "1")
                {
                    Avalonia.Input.IInputElement? cur = nav;
                    // The walk stops after 25 steps, when GetNext returns null, or on returning to
                    // nav.
                    for (int step = 0; step < 25 && cur != null; step++)
                    {
                        cur = Avalonia.Input.KeyboardNavigationHandler.GetNext(cur, Avalonia.Input.NavigationDirection.Next);
                        var control = cur as Control;
                        Log($"tab{step}: {cur?.GetType().Name} name={control?.Name} content={(cur as Button)?.Content}");
                        if (cur == nav) { Log("wrapped to nav"); break; }
                    }
                }
            });
        }
        catch (System.Exception ex) { Log("EX " + ex); }
    }

    internal static void Log(string line)
    {
        // Each call appends to the same fixed file, so output from repeated runs accumulates.
        System.IO.File.AppendAllText("/tmp/dw-settingsprobe.log", line + "\n");
    }
}
