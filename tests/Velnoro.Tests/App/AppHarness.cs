using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;
using Velnoro.App.Views;
using Velnoro.Core.Session;

[assembly: AvaloniaTestApplication(typeof(Velnoro.Tests.App.AppHarness))]
// App.Settings and DialogHost.Window are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velnoro.Tests.App;

/// <summary>
/// Runs the real <see cref="Velnoro.App.App"/> headless. AppPaths reads XDG_CONFIG_HOME/XDG_DATA_HOME
/// once, at type init, so they point at a temp folder as soon as this assembly loads.
/// </summary>
public static class AppHarness
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "velnoro-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void PointPathsAtTemp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Velnoro.App.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>A fresh temp folder under <see cref="Root"/>.</summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The window and view model joined as App.OnFrameworkInitializationCompleted joins them, over a
    /// session folder of the test's own (so tests never share a session).
    /// </summary>
    public static (MainWindow Window, MainWindowViewModel Vm) Open(string? sessionDir = null, params string[] files)
    {
        Velnoro.App.App.Settings.Apply();
        var session = new SessionService(new SessionStore(sessionDir ?? NewDir()));
        var vm = new MainWindowViewModel(Velnoro.App.App.Settings, session, files);
        var window = new MainWindow { DataContext = vm };
        DialogHost.Window = window;
        window.Show();
        Settle();
        return (window, vm);
    }

    /// <summary>Lets layout, bindings and posted work run.</summary>
    public static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }
}
