/*
 * Asks how to save when some characters can't be encoded, using a modal in-app dialog, and returns
 * the answer as a task. ShowAsync fills in the text, opens the dialog on the main window, waits
 * for an answer, then closes the modal.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Velnoro.App.Services;

namespace Velnoro.App.Views;

/// <summary>How a save that would lose characters resolves.</summary>
public enum EncodingLossChoice { Cancel, SaveUtf8, SaveWithLoss }

/// <summary>
/// The one pre-save ask: some characters can't be written in the file's encoding.
/// The answer is scoped to this save; nothing is remembered across files.
/// </summary>
public partial class EncodingLossDialog : UserControl, IInAppDialog
{
    /// <summary>
    /// The first answer wins; TrySetResult turns any later click, Escape or Cancel into a no-op.
    /// </summary>
    readonly TaskCompletionSource<EncodingLossChoice> _result = new();

    public EncodingLossDialog()
    {
        InitializeComponent();

        // Focus starts on the safe answer.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Utf8Button.Focus(NavigationMethod.Tab));
    }

    public static async Task<EncodingLossChoice> ShowAsync(int lostCount, string encodingName)
    {
        var window = DialogHost.Window as MainWindow;
        // With no MainWindow there is nowhere to show the dialog, so the save resolves as Cancel
        // without asking.
        if (window == null) return EncodingLossChoice.Cancel;

        var dialog = new EncodingLossDialog();
        // Exactly one character gets singular wording; for example, 3 gives "3 characters can't be
        // written as …".
        dialog.Message.Text = lostCount == 1
            ? "1 character can't be written as " + encodingName + "."
            : $"{lostCount} characters can't be written as {encodingName}.";
        dialog.Detail.Text =
            $"Save as UTF-8 keeps every character. Save with ? writes the file as {encodingName} " +
            $"and replaces each one with a question mark. This file is set to save as {encodingName}; " +
            $"UTF-8 holds all of them.";

        window.ShowModal(dialog);
        // The modal stays open until a button, Escape or an outside Cancel call completes the
        // result.
        var choice = await dialog._result.Task;
        window.CloseModal();
        return choice;
    }

    void Utf8Clicked(object? sender, RoutedEventArgs e) => _result.TrySetResult(EncodingLossChoice.SaveUtf8);
    void LossClicked(object? sender, RoutedEventArgs e) => _result.TrySetResult(EncodingLossChoice.SaveWithLoss);
    void CancelClicked(object? sender, RoutedEventArgs e) => Cancel();

    /// <summary>
    /// Only completes the result; ShowAsync closes the modal once its await resumes.
    /// </summary>
    public void Cancel() => _result.TrySetResult(EncodingLossChoice.Cancel);

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys are left unhandled so they keep bubbling.
        if (e.Key != Key.Escape) return;
        Cancel();
        e.Handled = true;
    }
}
