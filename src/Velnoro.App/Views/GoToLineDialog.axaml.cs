using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Velnoro.App.Views;

/// <summary>
/// "Go to line": asks for a line number in an in-app dialog. Anything that is not a number reads
/// as no answer; the caller clamps the number into the document. Esc cancels.
/// </summary>
public partial class GoToLineDialog : UserControl, IInAppDialog
{
    /// <summary>Null means cancelled or not a number.</summary>
    private readonly TaskCompletionSource<int?> _result = new();

    public GoToLineDialog() => InitializeComponent();

    public static async Task<int?> ShowAsync(int lineCount)
    {
        // With no main window nothing is shown and the answer is null, as if cancelled.
        if (DialogHost.Window is not MainWindow window)
            return null;
        var dialog = new GoToLineDialog();
        dialog.Prompt.Text = $"Go to line (1–{lineCount})";
        window.ShowModal(dialog);
        var answer = await dialog._result.Task;
        window.CloseModal();
        return answer;
    }

    public void Cancel() => _result.TrySetResult(null);

    private void OkClicked(object? sender, RoutedEventArgs e) =>
        _result.TrySetResult(int.TryParse(Input.Text?.Trim(), out var n) ? n : null);

    private void CancelClicked(object? sender, RoutedEventArgs e) => Cancel();

    // Posted so focus lands after attachment.
    private void AttachedToTree(object? sender, VisualTreeAttachmentEventArgs e) =>
        Dispatcher.UIThread.Post(() => Input.Focus(NavigationMethod.Unspecified));

    private void DialogKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        Cancel();
        e.Handled = true;
    }
}
