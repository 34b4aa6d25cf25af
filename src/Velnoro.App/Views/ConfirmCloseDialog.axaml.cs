/*
 * Asks, inside the main window, whether to save, discard or keep a document whose text is unsaved.
 * ShowAsync fills in the message, shows the control as a modal and awaits a task that the buttons,
 * Esc or Cancel complete. The first answer wins, and the modal closes before the choice is
 * returned.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Velnoro.App.Services;

namespace Velnoro.App.Views;

/// <summary>How a close-with-unsaved-text resolves.</summary>
public enum CloseChoice { Cancel, Save, Discard }

/// <summary>
/// In-app confirmation shown when a document with unsaved text is closed. Esc cancels.
/// </summary>
public partial class ConfirmCloseDialog : UserControl, IInAppDialog
{
    /// <summary>
    /// Completed once with the user's choice; TrySetResult turns later clicks or Esc presses into
    /// no-ops.
    /// </summary>
    private readonly TaskCompletionSource<CloseChoice> _result = new();

    public ConfirmCloseDialog() => InitializeComponent();

    public static async Task<CloseChoice> ShowAsync(string documentName, bool fileBacked)
    {
        // Without a MainWindow there is nowhere to show the dialog, so the close is treated as
        // cancelled.
        if (DialogHost.Window is not MainWindow window)
            return CloseChoice.Cancel;
        var dialog = new ConfirmCloseDialog();
        if (fileBacked)
        {
            // The normal case: a saved file with unsaved edits.
            dialog.Message.Text = $"\"{documentName}\" has unsaved changes.";
            dialog.Detail.Text = "Closing forgets the unsaved edits. The saved file on disk stays as it is.";
        }
        else
        {
            // Not file-backed: the text was never written anywhere, so closing loses all of it.
            dialog.Message.Text = $"\"{documentName}\" has text that exists nowhere on disk.";
            dialog.Detail.Text = "Closing forgets it. The session keeps everything else, but not closed documents.";
        }
        window.ShowModal(dialog);
        var choice = await dialog._result.Task;
        // Reached only once an answer arrives, so the modal stays up until then.
        window.CloseModal();
        return choice;
    }

    public void Cancel() => _result.TrySetResult(CloseChoice.Cancel);

    private void SaveClicked(object? sender, RoutedEventArgs e)    => _result.TrySetResult(CloseChoice.Save);
    private void DiscardClicked(object? sender, RoutedEventArgs e) => _result.TrySetResult(CloseChoice.Discard);
    private void CancelClicked(object? sender, RoutedEventArgs e)  => Cancel();

    private void AttachedToTree(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Focus is posted to the dispatcher rather than set during attachment, so it is requested
        // on a later pass and the dialog opens on the harmless choice.
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            CancelButton.Focus(Avalonia.Input.NavigationMethod.Tab, Avalonia.Input.KeyModifiers.None);
        });
    }

    private void FocusCancelButton() => CancelButton.Focus(Avalonia.Input.NavigationMethod.Tab, Avalonia.Input.KeyModifiers.None);

    private void DialogKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Escape)
        {
            Cancel();
            // Marked handled so the Escape press does not also reach handlers further up.
            e.Handled = true;
            return;
        }
    }
}
