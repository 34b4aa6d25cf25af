using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Velnoro.App.Views;

/// <summary>
/// A font family field for the settings dialog: a text box over a drop-down list holding the
/// default entry, a short curated list, then every installed family, filtered by what is typed.
/// Picking an entry raises <see cref="FamilyPicked"/> at once; there is no Apply step.
/// </summary>
public partial class FontPickerBox : UserControl
{
    // Offered first for the editor; only the ones actually installed are listed.
    private static readonly string[] MonoFaces =
        { "Cascadia Code", "JetBrains Mono", "Fira Code", "DejaVu Sans Mono", "Liberation Mono", "Noto Sans Mono" };

    // Offered first for distraction-free writing, for the pen-and-paper feel.
    private static readonly string[] HandwrittenFaces =
        { "Caveat", "Patrick Hand", "Kalam", "Indie Flower", "Architects Daughter", "Comic Neue", "Segoe Print", "Bradley Hand" };

    /// <summary>The text of the entry that stands for "no family of its own" (picked as "").</summary>
    public string DefaultLabel { get; set; } = "Default";

    /// <summary>Lists the installed monospace faces of <see cref="MonoFaces"/> first.</summary>
    public bool MonoCurated { get; set; }

    /// <summary>Lists the installed handwritten faces of <see cref="HandwrittenFaces"/> first.</summary>
    public bool IncludeHandwritten { get; set; }

    /// <summary>Raised with the picked family; "" is the default entry.</summary>
    public event Action<string>? FamilyPicked;

    /// <summary>One row of the list. ToString is what the list shows.</summary>
    private sealed record FontChoice(string Family, string Label)
    {
        public override string ToString() => Label;
    }

    // The family currently in effect; the box falls back to it whenever the list closes.
    private string _family = "";
    // Built on first open: the installed fonts don't change while the dialog is up.
    private List<FontChoice>? _choices;
    // The text last written from code. TextChanged arrives posted, after the write, so its
    // echo is recognised by the text rather than by a flag around the write.
    private string? _written;

    public FontPickerBox()
    {
        InitializeComponent();
        // The text box handles its own presses, so the click that opens the list is caught
        // on release, handled or not.
        Box.AddHandler(PointerReleasedEvent, (_, _) => OpenPopup(), RoutingStrategies.Bubble, true);
        // Tunnel, so arrows and Enter steer the list before the text box (or the dialog's
        // default button) acts on them.
        Box.AddHandler(KeyDownEvent, BoxKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Shows the family in effect; "" leaves the box empty with the default label as
    /// its watermark.</summary>
    public void Initialize(string family)
    {
        _family = family;
        Box.Watermark = DefaultLabel;
        ShowText(family);
    }

    /// <summary>Opens the full list with the family in effect selected.</summary>
    public void OpenPopup()
    {
        // A click into the open box only moves the caret; it must not drop the filter.
        if (Drop.IsOpen) return;
        ShowList("");
    }

    private void ShowList(string filter)
    {
        _choices ??= BuildChoices();
        var shown = _choices.Where(c => c.Label.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        List.ItemsSource = shown;
        // Unfiltered, the current family is marked; filtered, the best match is ready for Enter.
        List.SelectedIndex = filter.Length == 0
            ? shown.FindIndex(c => string.Equals(c.Family, _family, StringComparison.OrdinalIgnoreCase))
            : 0;
        Drop.IsOpen = true;
        // Posted: the rows exist only once the opened list has been laid out.
        Dispatcher.UIThread.Post(() => { if (List.SelectedItem is { } s) List.ScrollIntoView(s); },
            DispatcherPriority.Loaded);
    }

    private List<FontChoice> BuildChoices()
    {
        var installed = FontManager.Current.SystemFonts.Select(f => f.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        var curated = (MonoCurated ? MonoFaces : Array.Empty<string>())
            .Concat(IncludeHandwritten ? HandwrittenFaces : Array.Empty<string>())
            .Where(f => installed.Contains(f, StringComparer.OrdinalIgnoreCase));
        // Distinct keeps a curated face at the top and drops its second, alphabetical row.
        return curated.Concat(installed).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(n => new FontChoice(n, n))
            .Prepend(new FontChoice("", DefaultLabel))
            .ToList();
    }

    private void Pick(FontChoice choice)
    {
        _family = choice.Family;
        // Closing puts the picked family back in the box (DropClosed).
        Drop.IsOpen = false;
        FamilyPicked?.Invoke(choice.Family);
    }

    private void ShowText(string text)
    {
        _written = text;
        Box.Text = text;
    }

    private void BoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        var echo = Box.Text == _written;
        _written = null;
        if (!echo) ShowList(Box.Text ?? "");
    }

    private void BoxKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down when !Drop.IsOpen:
                OpenPopup();
                break;
            case Key.Down:
                List.SelectedIndex = Math.Min(List.SelectedIndex + 1, List.ItemCount - 1);
                break;
            case Key.Up when Drop.IsOpen:
                List.SelectedIndex = Math.Max(List.SelectedIndex - 1, 0);
                break;
            case Key.Enter when Drop.IsOpen && List.SelectedItem is FontChoice choice:
                Pick(choice);
                break;
            // Escape closes the list only; the dialog stays open.
            case Key.Escape when Drop.IsOpen:
                Drop.IsOpen = false;
                break;
            default:
                return;
        }
        if (List.SelectedItem is { } sel) List.ScrollIntoView(sel);
        e.Handled = true;
    }

    private void DropClicked(object? sender, RoutedEventArgs e) => OpenPopup();

    private void ListTapped(object? sender, TappedEventArgs e)
    {
        // Only a tap on a row picks; one on the scroll bar leaves the list open.
        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true) is not null
            && List.SelectedItem is FontChoice choice)
            Pick(choice);
    }

    private void ListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && List.SelectedItem is FontChoice choice) Pick(choice);
        else if (e.Key == Key.Escape) Drop.IsOpen = false;
        else return;
        e.Handled = true;
    }

    // Whatever was typed but not picked gives way to the family in effect.
    private void DropClosed(object? sender, EventArgs e) => ShowText(_family);
}
