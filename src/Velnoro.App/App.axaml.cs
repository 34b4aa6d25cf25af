/*
 * Sets up the desktop app: loads and applies settings, then builds the main window and its view
 * model from the session service and any files given on the command line. Holds process-wide
 * settings and a distraction-free flag that raises its event only when the value actually changes.
 * Also opens file paths sent by later launches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;
using Velnoro.App.Views;
using Velnoro.Core.Session;

namespace Velnoro.App;

public class App : Application
{
    public static AppSettingsService Settings { get; } = new();

    // Transient, process-wide state that views can observe through DistractionFreeChanged.
    public static bool DistractionFree { get; private set; }

    public static event Action? DistractionFreeChanged;

    public static void SetDistractionFree(bool value)
    {
        // Returning early on an unchanged value keeps observers from being notified when nothing
        // changed.
        if (DistractionFree == value)
            return;
        DistractionFree = value;
        DistractionFreeChanged?.Invoke();
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Removes the first registered binding data validator, so this depends on the order of
            // that list.
            BindingPlugins.DataValidators.RemoveAt(0);

            AppPaths.EnsureCreated();

            DesktopIntegration.EnsureRegistered();

            Settings.Load();
            Settings.Apply();

            var sessionService = new SessionService(new SessionStore(AppPaths.SessionDir));
            var files = StartupOptions.ResolveFiles(desktop.Args ?? []);

            var vm = new MainWindowViewModel(Settings, sessionService, files);
            var window = new MainWindow { DataContext = vm };
            DialogHost.Window = window;

            desktop.MainWindow = window;

            desktop.ShutdownRequested += (_, _) => vm.FlushSession();

            // Another launch forwards its file paths here; this instance opens them
            // and comes forward.
            SingleInstance.ListenForOpenRequests(files =>
            {
                // Posting to the UI thread lets the callback use the view model and window
                // whatever thread it runs on.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    foreach (var file in files)
                        vm.OpenPath(file);

                    // A minimized window is restored first so that activating it brings it into
                    // view.
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Activate();
                });
            });
        }

        base.OnFrameworkInitializationCompleted();
    }
}
