using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Velnoro.App.Services;

namespace Velnoro.App.Views;

public partial class SettingsDialog : UserControl, IInAppDialog
{
    // The dialog's only "result" is that it closed — preferences apply the moment
    // they change (settings.Update), there's nothing to take "on accept".
    private readonly TaskCompletionSource _done = new();

    // Null until ShowAsync primes it — the whole of this dialog is built around a live
    // settings object, a dialog with nobody's settings to edit isn't worth supporting.
    private AppSettingsService? _settings;
    // The shortcut row currently awaiting a keypress, if any — set on row selection,
    // cleared on a keypress, Esc, or leaving the row.
    private string? _armedId;

    // A guard for populating the theme picker without its own handler firing a pointless
    // SetTheme mid-sync.
    private bool _suppressTheme;
    // The same guard for the distraction-free controls (populated in one shot, not user
    // clicks).
    private bool _loadingDf;

    public SettingsDialog() => InitializeComponent();

    // Nothing auto-selects a nav item without user input, so the first row is selected
    // and focused here, letting keyboard navigation start straight away.
    private void OnDialogAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // ContainerFromIndex can return null before the items are realized, hence the
            // null-conditional focus.
            if (NavList.SelectedIndex < 0) NavList.SelectedIndex = 0;
            (NavList.ContainerFromIndex(NavList.SelectedIndex))?.Focus(NavigationMethod.Tab);
        });

    // Picks the right tab on open — the context menu's "Customize Toolbar…" item passes
    // "toolbar" so the user lands on the builder without a second click.
    public static async Task ShowAsync(AppSettingsService settings, string? section = null)
    {
        // Without a MainWindow host the dialog is never shown, and the returned task finishes at
        // once.
        if (DialogHost.Window is not MainWindow window) return;
        var dialog = new SettingsDialog { _settings = settings };
        dialog.RebuildRows();
        // If this changes the slider's value, ScaleChanged fires and writes the clamped value back
        // to settings, so a stored 200 is saved as 160 just by opening the dialog.
        dialog.ScaleSlider.Value = Math.Clamp(settings.Current.ZoomPercent, dialog.ScaleSlider.Minimum, dialog.ScaleSlider.Maximum);
        dialog.UpdateScaleLabel();
        dialog.SetupFontPickers();
        dialog.PopulateDistractionFree();
        dialog.PopulateFiles();
        dialog.PopulatePrefs();
        dialog.ToolbarPane.Initialize(settings, window.DataContext as Velnoro.App.ViewModels.MainWindowViewModel);
        // FindIndex gives -1 for a null or unknown section, which Max turns into 0 (Look & Feel).
        // This runs after every pane is populated, because setting the index raises NavChanged.
        dialog.NavList.SelectedIndex = Math.Max(0,
            dialog.NavList.Items.OfType<ListBoxItem>().ToList().FindIndex(i => (string?)i.Tag == section));
        // The caller stays suspended here until Cancel completes _done. CloseModal then runs
        // exactly once, however many times Close is clicked.
        window.ShowModal(dialog);
        await dialog._done.Task;
        window.CloseModal();
    }

    private void NavChanged(object? sender, SelectionChangedEventArgs e)
    {
        // With nothing selected the Shortcuts pane is shown, which keeps ResetButton's visibility
        // consistent with the pane on screen.
        var tag = (NavList.SelectedItem as ListBoxItem)?.Tag as string ?? "shortcuts";
        ShortcutsPane.IsVisible = tag == "shortcuts";
        LookFeelScroll.IsVisible = tag == "lookfeel";
        DfPane.IsVisible = tag == "df";
        EditorPane.IsVisible = tag == "editor";
        FilesPane.IsVisible = tag == "files";
        ToolbarScrollHost.IsVisible = tag == "toolbar";
        // Reset is a Shortcuts-only concern — it's meaningless on any other
        // tab.
        ResetButton.IsVisible = tag == "shortcuts";
        // A half-armed row must not survive leaving the Shortcuts tab.
        if (tag != "shortcuts") Disarm();
    }

    // Wires all three font pickers — UI, editor (which keeps its family×size stack —
    // only the family field is the picker's, the size still comes from the View menu)
    // and distraction-free's own font — through the dialog's FontPickerBox component,
    // each one persisting live so it reads the same way as the scale slider and theme
    // picker: change it, it saves.
    private void SetupFontPickers()
    {
        if (_settings is null) return;
        UiFontPicker.Initialize(_settings.Current.UiFontFamily);
        // These handlers are attached on every call, so this method must run only once per dialog.
        UiFontPicker.FamilyPicked += fam => _settings.Update(s => s.UiFontFamily = fam);
        DfFontPicker.Initialize(_settings.Current.DistractionFree.Font);
        DfFontPicker.FamilyPicked += fam => _settings.Update(s => s.DistractionFree.Font = fam);
        EditorFontPicker.Initialize(
            Velnoro.App.Services.FontResolver.Resolve(_settings.Current.FontFamily).Name);
        EditorFontPicker.FamilyPicked += fam =>
        {
            // Keep the stack shape modern defaults use (family then monospace) rather
            // than replacing it wholesale — the size/mono fallback still needs to reach.
            var stack = string.IsNullOrWhiteSpace(fam) ? new AppSettings().FontFamily : fam + ",monospace";
            _settings.Update(s => s.FontFamily = stack);
            if (DialogHost.Window?.DataContext is Velnoro.App.ViewModels.MainWindowViewModel vm)
                vm.ReportFontResolution(stack);
        };
        ThemePicker.ItemsSource = AppSettingsService.Palettes.Select(p => p.Name).ToList();
        _suppressTheme = true;
        var idx = AppSettingsService.Palettes.ToList().FindIndex(p => p.Key == _settings.Current.Theme);
        ThemePicker.SelectedIndex = Math.Max(0, idx); // -1 (unknown key) → 0
        _suppressTheme = false;
    }

    private void ThemeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressTheme || _settings is null) return;
        var sel = ThemePicker.SelectedIndex;
        // The bounds check skips -1 and any index past the palette list.
        if (sel >= 0 && sel < AppSettingsService.Palettes.Count)
            _settings.SetTheme(AppSettingsService.Palettes[sel].Key);
    }

    // Populates from settings with the guard up, so the controls' own change handlers
    // don't write the same values straight back.
    private void PopulateDistractionFree()
    {
        if (_settings is null) return;
        var df = _settings.Current.DistractionFree;
        _loadingDf = true;
        DfRuled.IsChecked = df.RuledLines;
        DfSideRules.IsChecked = df.SideRules;
        DfNumbers.IsChecked = df.LineNumbers;
        // Clamped to the slider's 500–1200 range. The label is set here explicitly, since no
        // change event fires when the value is already equal.
        DfWidth.Value = Math.Clamp(df.PageWidth, DfWidth.Minimum, DfWidth.Maximum);
        DfWidthLabel.Text = $"{DfWidth.Value:0} px";
        _loadingDf = false;
    }

    private void DfRuledChanged(object? sender, RoutedEventArgs e)
    {
        if (_loadingDf || _settings is null) return;
        _settings.Update(s => s.DistractionFree.RuledLines = DfRuled.IsChecked ?? false);
    }

    private void DfSideRulesChanged(object? sender, RoutedEventArgs e)
    {
        if (_loadingDf || _settings is null) return;
        _settings.Update(s => s.DistractionFree.SideRules = DfSideRules.IsChecked ?? false);
    }

    private void DfNumbersChanged(object? sender, RoutedEventArgs e)
    {
        if (_loadingDf || _settings is null) return;
        _settings.Update(s => s.DistractionFree.LineNumbers = DfNumbers.IsChecked ?? false);
    }

    private void DfWidthChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The label is updated before the guard, so it follows the slider even while populating.
        DfWidthLabel.Text = $"{e.NewValue:0} px";
        if (_loadingDf || _settings is null) return;
        // Rounding keeps a whole number of pixels; with snapping on, values step by 20.
        _settings.Update(s => s.DistractionFree.PageWidth = Math.Round(e.NewValue));
    }

    // Editor tab — populates without the checkbox's own handler recursing,
    // same guard approach as PopulateDistractionFree.
    private void PopulatePrefs()
    {
        if (_settings is null) return;
        _loadingPrefs = true;
        HighlightOccurrencesBox.IsChecked = _settings.Current.HighlightOccurrences;
        DiffInWindowBox.IsChecked = _settings.Current.OpenDiffInWindow;
        NewFilesAtTopBox.IsChecked = _settings.Current.NewFilesAtTop;
        _loadingPrefs = false;
    }

    private bool _loadingPrefs;

    private void HighlightOccurrencesChanged(object? sender, RoutedEventArgs e)
    {
        if (_loadingPrefs || _settings is null) return;
        _settings.Update(s => s.HighlightOccurrences = HighlightOccurrencesBox.IsChecked ?? false);
    }

    private void DiffInWindowChanged(object? sender, RoutedEventArgs e)
    {
        if (_loadingPrefs || _settings is null) return;
        _settings.Update(s => s.OpenDiffInWindow = DiffInWindowBox.IsChecked ?? false);
    }

    private void NewFilesAtTopChanged(object? sender, RoutedEventArgs e)
    {
        if (_loadingPrefs || _settings is null) return;
        _settings.Update(s => s.NewFilesAtTop = NewFilesAtTopBox.IsChecked ?? false);
    }

    // Files tab — fills the save folder box from settings.
    private void PopulateFiles()
    {
        if (_settings is null) return;
        SaveDirBox.Text = _settings.Current.DefaultSaveDirectory;
        UpdateSaveDirMessage();
    }

    // Enter commits; LostFocus separately commits whatever the user typed without ever
    // pressing Enter (tab/click away do the same thing).
    private void SaveDirKeyDown(object? sender, KeyEventArgs e)
    {
        // Handled so the Enter keypress stops at the box after committing.
        if (e.Key == Key.Enter) { CommitSaveDir(); e.Handled = true; }
    }

    private void SaveDirCommitted(object? sender, RoutedEventArgs e) => CommitSaveDir();

    private void CommitSaveDir()
    {
        if (_settings is null) return;
        // A null or blank box is stored as "", which means the default Documents folder.
        var dir = SaveDirBox.Text?.Trim() ?? "";
        _settings.Update(s => s.DefaultSaveDirectory = dir);
        UpdateSaveDirMessage();
    }

    private async void BrowseSaveDirClicked(object? sender, RoutedEventArgs e)
    {
        if (_settings is null) return;
        var start = _settings.Current.DefaultSaveDirectory;
        try
        {
            // Passing null lets the picker choose its own starting folder when no usable default
            // is set.
            var picked = await FilePickerDialog.ShowFolderAsync(
                string.IsNullOrWhiteSpace(start) ? null : start);
            // A null result means the picker was dismissed, and the stored folder stays as it was.
            if (picked is null) return;
            SaveDirBox.Text = picked;
            _settings.Update(s => s.DefaultSaveDirectory = picked);
            UpdateSaveDirMessage();
        }
        catch { /* leave the current value untouched */ }
    }

    private void ResetSaveDirClicked(object? sender, RoutedEventArgs e)
    {
        if (_settings is null) return;
        SaveDirBox.Text = "";
        _settings.Update(s => s.DefaultSaveDirectory = "");
        UpdateSaveDirMessage();
    }

    // Inline feedback for the save folder: only a non-empty path that's currently
    // missing gets a warning; a blank path, or one that exists, shows nothing.
    private void UpdateSaveDirMessage()
    {
        var dir = SaveDirBox.Text?.Trim();
        // Directory.Exists also returns false for malformed or inaccessible paths, so those get
        // the warning too.
        if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
        {
            SaveDirMessage.Text = "That folder doesn't exist yet — new files save to your Documents folder until it does.";
            SaveDirMessage.IsVisible = true;
        }
        else
        {
            SaveDirMessage.IsVisible = false;
            SaveDirMessage.Text = "";
        }
    }

    // Live on every drag, not just on Thumb release (ValueChangedEvent fires per-change)
    // — the scale gives immediate feedback. Value snaps to TickFrequency (5).
    private void ScaleChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Rounds to a whole percent; with a null _settings only the label updates.
        _settings?.Update(s => s.ZoomPercent = Math.Round(e.NewValue));
        UpdateScaleLabel();
    }

    // The scale's Reset button — back to 100%.
    private void ResetScaleClicked(object? sender, RoutedEventArgs e)
    {
        // ScaleChanged persists 100 through its own handler; nothing is written here directly.
        ScaleSlider.Value = 100;
        UpdateScaleLabel();
    }

    private void UpdateScaleLabel() => ScaleLabel.Text = $"{ScaleSlider.Value:0}%";

    // Closes the dialog; every preference has already been applied.
    public void Cancel() => _done.TrySetResult();

    private void CloseClicked(object? sender, RoutedEventArgs e) => Cancel();

    // Reset reverts every shortcut to default. RebuildRows then shows defaults.
    private void ResetClicked(object? sender, RoutedEventArgs e)
    {
        // An empty override map means no row counts as customized, so every row shows its default
        // dimmed.
        _settings?.Update(s => s.Shortcuts.Clear());
        _armedId = null;
        Message.Text = "";
        RebuildRows();
    }

    // Re-arms on each fresh selection — simpler than OnDialogKeyDown tracking its
    // own "already armed" state separately from the ListBox's own selection.
    private void RowSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_settings is null) return;
        // A cleared selection (from Disarm or RebuildRows) lands here and leaves nothing armed.
        if (Rows.SelectedItem is not ListBoxItem { Tag: string id }) { _armedId = null; return; }
        _armedId = id;
        // First cannot miss here, because every row's Tag comes from Keymap.Definitions in
        // RebuildRows.
        var label = Keymap.Definitions.First(d => d.Id == id).Label;
        Message.Text = "";
        Hint.Text = $"Press the new keys for \"{label}\" now. Esc cancels.";
    }

    private void OnDialogKeyDown(object? sender, KeyEventArgs e)
    {
        if (_settings is null || _armedId is not { } id) return;
        // A lone modifier isn't a chord — keep waiting.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift
            or Key.RightShift or Key.LWin or Key.RWin) return;
        // Marked handled only after the modifier check, so lone Ctrl/Alt/Shift/Win presses still
        // reach other handlers.
        e.Handled = true;
        if (e.Key == Key.Escape) { Disarm(); return; } // Esc cancels the capture
        var combo = new KeyGesture(e.Key, e.KeyModifiers).ToString();
        // The row's own id is excluded, so pressing its current keys is accepted rather than
        // reported as a conflict. Both sides are compared as KeyGesture.ToString text, so they
        // must share that format.
        var conflict = Keymap.Definitions.FirstOrDefault(d => d.Id != id
            && Keymap.EffectiveGesture(_settings.Current, d.Id) == combo);
        // The row stays armed on a conflict, so the next keypress is tried again without
        // reselecting.
        if (conflict is not null) { Message.Text = $"{combo} is already used by \"{conflict.Label}\". Press other keys or Esc."; return; }
        // This is stored as an override even when it equals the default, so the row then shows the
        // bullet.
        _settings.Update(s => s.Shortcuts[id] = combo);
        // Disarm comes before RebuildRows, whose Items.Clear drops the selection anyway.
        Disarm();
        RebuildRows();
    }

    // Clears the armed row and its selection, and restores the guide text.
    private void Disarm()
    {
        _armedId = null;
        // Clearing the selection raises RowSelected, which sets _armedId to null a second time.
        Rows.SelectedItem = null;
        Message.Text = "";
        Hint.Text = "Select a row, then press the new key combination. Esc cancels. "
            + "Menu hints keep showing the defaults.";
    }

    // One row per shortcut: the label, and the effective keys docked right — full
    // strength with a bullet when customized, dimmed at the default.
    private void RebuildRows()
    {
        if (_settings is null) return;
        Rows.Items.Clear();
        foreach (var def in Keymap.Definitions)
        {
            var eff = Keymap.EffectiveGesture(_settings.Current, def.Id);
            var customized = _settings.Current.Shortcuts.ContainsKey(def.Id);
            var keyLabel = new TextBlock { Text = eff + (customized ? "  •" : "") };
            keyLabel.Opacity = customized ? 1.0 : 0.7;
            // The key label is added first and docked right; the title is added last, so as the
            // DockPanel's last child it fills the remaining width.
            DockPanel.SetDock(keyLabel, Dock.Right);
            var headerPanel = new DockPanel();
            headerPanel.Children.Add(keyLabel);
            headerPanel.Children.Add(new TextBlock { Text = def.Label });
            Rows.Items.Add(new ListBoxItem
            {
                Content = headerPanel, Tag = def.Id, Padding = new Avalonia.Thickness(10, 4),
            });
        }
    }
}
