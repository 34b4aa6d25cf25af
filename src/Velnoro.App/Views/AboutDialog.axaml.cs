/*
 * Shows the about panel as a modal inside the main window and keeps it open until the close
 * button, the notices button or Escape completes a shared TaskCompletionSource. ShowAsync opens
 * the modal, awaits that task, then closes the modal, so every way out goes through Cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Velnoro.App.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Velnoro.App.Views;

// About dialog — logo, name, version, attribution, privacy note, actions.
public partial class AboutDialog : UserControl, IInAppDialog {
    /// <summary>
    /// TrySetResult in Cancel lets a second close, such as Escape followed by a click, pass without
    /// throwing.
    /// </summary>
    private readonly TaskCompletionSource _closed = new();

    public AboutDialog() {
        InitializeComponent();
        VersionLine.Text = "Version " + VersionString();
    }

    internal static string VersionString() => AppInfo.Version;

    // Third-party notices file next to the binary. Null where the file
    // isn't there, so the button just closes in that case.
    internal static string NoticesPath() {
        string file = System.IO.Path.Combine(AppContext.BaseDirectory,
            "THIRD-PARTY-NOTICES.txt");
        return System.IO.File.Exists(file) ? file : null;
    }

    public static async Task ShowAsync() {
        // Without a MainWindow host the method returns at once and no dialog is built.
        if (DialogHost.Window is not MainWindow window) return;
        var dlg = new AboutDialog();
        window.ShowModal(dlg);
        await dlg._closed.Task;
        window.CloseModal();
    }

    public void Cancel() => _closed.TrySetResult();

    void CloseClicked(object sender, RoutedEventArgs e) => Cancel();

    void NoticesClicked(object sender, RoutedEventArgs e) {
        string path = NoticesPath();
        // The notices open only when the file exists and the host's view model is the main one;
        // the dialog closes either way.
        if (path is not null
            && DialogHost.Window?.DataContext is ViewModels.MainWindowViewModel vm)
            vm.OpenPath(path);
        Cancel();
    }

    void DialogKeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Escape) {
            Cancel();
            // Marking Escape handled keeps it from reaching outer key handlers.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Focus is posted so it runs after attachment finishes, then lands on the button marked
    /// IsDefault, if any.
    /// </summary>
    void AttachedToTree(object sender, VisualTreeAttachmentEventArgs e) =>
        Dispatcher.UIThread.Post(FocusDefaultButton);

    void FocusDefaultButton() =>
        this.GetLogicalDescendants().OfType<Button>()
            .FirstOrDefault(b => b.IsDefault)?.Focus();
}
