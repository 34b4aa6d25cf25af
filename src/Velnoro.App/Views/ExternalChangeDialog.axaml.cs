using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Velnoro.App.Views;

/// <summary>
/// In-app question about an open file that changed or vanished on disk. The safe answer (keep
/// the text as shown) is the default button, and Esc gives it too.
/// </summary>
public partial class ExternalChangeDialog : UserControl, IInAppDialog
{
    /// <summary>First answer wins; later clicks or a late Esc are ignored.</summary>
    private readonly TaskCompletionSource<bool> _result = new();

    /// <summary>The result the safe button and Esc give; the other button gives its opposite.</summary>
    private bool _safeAnswer;

    public ExternalChangeDialog() => InitializeComponent();

    /// <summary>The file is gone from disk: true keeps the text open, false closes the document.</summary>
    public static Task<bool> ShowDeletedAsync(string name) =>
        ShowAsync($"\"{name}\" was deleted or moved on disk.",
            "Keep the text open (save it to write the file again), or close the document and forget it.",
            action: "Close", safe: "Keep Text", safeAnswer: true);

    /// <summary>The file changed on disk: true reloads it, false keeps the text in the editor.</summary>
    public static Task<bool> ShowModifiedAsync(string name) =>
        ShowAsync($"\"{name}\" was changed on disk by another program.",
            "Reload it to show the new version, or keep the text shown here.",
            action: "Reload", safe: "Keep Mine", safeAnswer: false);

    private static async Task<bool> ShowAsync(string message, string detail, string action, string safe, bool safeAnswer)
    {
        // With no main window nothing is asked, and the buffer is left as it is.
        if (DialogHost.Window is not MainWindow window) return safeAnswer;
        var dialog = new ExternalChangeDialog { _safeAnswer = safeAnswer };
        dialog.Message.Text = message;
        dialog.Detail.Text = detail;
        dialog.ActionButton.Content = action;
        dialog.SafeButton.Content = safe;
        window.ShowModal(dialog);
        var answer = await dialog._result.Task;
        window.CloseModal();
        return answer;
    }

    public void Cancel() => _result.TrySetResult(_safeAnswer);

    private void ActionClicked(object? sender, RoutedEventArgs e) => _result.TrySetResult(!_safeAnswer);
    private void SafeClicked(object? sender, RoutedEventArgs e) => Cancel();

    // Posted so focus lands after attachment; the safe answer takes it, so a stray Enter keeps
    // the text.
    private void AttachedToTree(object? sender, VisualTreeAttachmentEventArgs e) =>
        Dispatcher.UIThread.Post(() => SafeButton.Focus(NavigationMethod.Tab));

    private void DialogKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        Cancel();
        e.Handled = true;
    }
}
