using Avalonia;
using Velnoro.App.Services;

namespace Velnoro.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Attach before any option handling so text written to Console.Out or Console.Error
        // reaches the launching shell.
        AttachParentConsoleOnWindows();

        // Options that finish on their own return an exit code here, before any profile or
        // instance lock is taken.
        if (StartupOptions.Intercept(args, Console.Out, Console.Error) is { } exitCode)
            return exitCode;

        // The profile must be chosen before the instance check, so the lock applies to this
        // profile only.
        AppPaths.UseProfile(StartupOptions.ResolveProfile(args));

        if (!SingleInstance.TryAcquire())
        {
            var scope = AppPaths.ProfileName is { } p ? $" for profile '{p}'" : "";
            var files = StartupOptions.ResolveFiles(args);
            // Forwarding an empty file list still brings the running copy to the front.
            if (SingleInstance.ForwardOpenRequest(files))
            {
                Console.Error.WriteLine(files.Count > 0
                    ? $"velnoro is already running{scope}; forwarded {files.Count} file(s) to it."
                    : $"velnoro is already running{scope}; bringing it to front. Run a separate copy with --profile <name>.");
            }
            else
            {
                Console.Error.WriteLine($"velnoro is already running{scope}. Run a separate copy with --profile <name>.");
            }
            // A second launch always exits with 0, whether or not forwarding succeeded.
            return 0;
        }

        // Runs before the Avalonia app is built, so the zoom setting applies from startup.
        AppSettingsService.ApplyZoomEnvironment();
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    /// <summary>
    /// A Windows GUI-subsystem binary has no console attached. When started from a shell
    /// and output is not redirected, attach to the parent's console so console output and
    /// child processes have a valid console to write to. No-op when there is no parent console.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    private static void AttachParentConsoleOnWindows()
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            if (Console.IsOutputRedirected)
                return;
            AttachConsole(-1); // ATTACH_PARENT_PROCESS
        }
        catch
        {
            // No parent console to attach to — harmless.
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            // Popups are drawn in the owning window's overlay layer instead of as separate X11 windows.
            .With(new X11PlatformOptions { OverlayPopups = true })
            .LogToTrace();
}
