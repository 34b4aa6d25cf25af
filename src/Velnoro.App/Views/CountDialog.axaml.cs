/*
 * Prompts in the main window for a line count and returns it as a nullable int. ShowAsync sets the
 * prompt, shows the control as a modal and awaits a task that OK, Cancel or Esc completes, then
 * closes the modal. Null means cancelled or unparseable.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Velnoro.App.Services;

namespace Velnoro.App.Views;

/// <summary>
/// "Insert N lines": asks for a single count in an in-app dialog. The answer is clamped to
/// 1–1000; anything that is not a number reads as no answer. Esc cancels.
/// </summary>
public partial class CountDialog : UserControl, IInAppDialog
{
    /// <summary>
    /// Set once. TrySetResult makes any later OK, Cancel or Esc a no-op.
    /// </summary>
    private readonly TaskCompletionSource<int?> _result = new();

    public CountDialog() => InitializeComponent();

    public static async Task<int?> ShowAsync(string what)
    {
        // With no MainWindow to host the dialog, the result is no answer.
        if (DialogHost.Window is not MainWindow window)
            return null;
        var dialog = new CountDialog();
        dialog.Prompt.Text = $"How many {what}? (1–1000)";
        window.ShowModal(dialog);
        var answer = await dialog._result.Task;
        window.CloseModal();
        return answer;
    }

    public void Cancel() => _result.TrySetResult(null);

    /// <summary>
    /// Parses, then clamps. "0" or "-3" gives 1 and "5000" gives 1000. "abc", empty text or a
    /// number beyond int range fails TryParse and yields null.
    /// </summary>
    private void OkClicked(object? sender, RoutedEventArgs e) =>
        _result.TrySetResult(int.TryParse(Input.Text, out var n) ? Math.Clamp(n, 1, 1000) : null);

    private void CancelClicked(object? sender, RoutedEventArgs e) => Cancel();

    private void AttachedToTree(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Posted so focus and select-all run on a later dispatcher pass. Selecting all lets typing
        // replace whatever the box holds.
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            Input.Focus(Avalonia.Input.NavigationMethod.Unspecified, Avalonia.Input.KeyModifiers.None);
            Input.SelectAll();
        });
    }

    private void FocusInput() { Input.Focus(Avalonia.Input.NavigationMethod.Unspecified, Avalonia.Input.KeyModifiers.None); Input.SelectAll(); }

    private void DialogKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Escape)
        {
            Cancel();
            // Marked handled so the Escape press goes no further up the tree.
            e.Handled = true;
            return;
        }
    }
}
