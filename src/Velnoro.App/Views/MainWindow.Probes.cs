/*
 * Starts opt-in diagnostic routines for the main window. Each entry in a fixed table pairs an
 * environment variable with an async routine that receives the window, and StartProbes runs every
 * routine whose variable is set.
 */
namespace Velnoro.App.Views;

public partial class MainWindow
{
    /// <summary>Diagnostic probes, each started once the window is open when its variable is "1".
    /// ChromeProbe installs itself before the window opens instead.</summary>
    private static readonly (string Variable, Func<MainWindow, Task> Run)[] Probes =
    {
        ("VELNORO_SETTINGS_PROBE", SettingsProbe.RunAsync),
        ("VELNORO_CARET_PROBE", CaretProbe.RunAsync),
        ("VELNORO_COLUMN_PROBE", ColumnProbe.RunAsync),
        ("VELNORO_CONTEXT_PROBE", ContextProbe.RunAsync),
        ("VELNORO_DF_PROBE", DfProbe.RunAsync),
        ("VELNORO_DIFF_PROBE", DiffProbe.RunAsync),
        ("VELNORO_DIRTY_PROBE", DirtyProbe.RunAsync),
        ("VELNORO_DND_PROBE", DndProbe.RunAsync),
        ("VELNORO_EDITOR_PROBE", EditorProbe.RunAsync),
        ("VELNORO_MD_PROBE", MarkdownProbe.RunAsync),
        ("VELNORO_MEGALINE_PROBE", MegalineProbe.RunAsync),
        ("VELNORO_MENU_PROBE", MenuProbe.RunAsync),
        ("VELNORO_TOOLBAR_DND_PROBE", ToolbarDndProbe.RunAsync),
    };

    /// <summary>
    /// Only the exact value "1" turns a probe on. Unset, empty, "true" or "0" all leave it off, and
    /// several probes can run at once.
    /// </summary>
    private void StartProbes()
    {
        // The returned task is discarded rather than awaited, so StartProbes returns at once and
        // each probe carries on by itself against the live window.
        foreach (var (variable, run) in Probes)
            if (Environment.GetEnvironmentVariable(variable) == "1")
                _ = run(this);
    }
}
