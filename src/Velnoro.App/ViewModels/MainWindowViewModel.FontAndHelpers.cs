/*
 * Holds the main window's font, zoom, Markdown preview and quit commands, plus its status-line
 * helper and property-change hooks. Font and size commands write through _settings.Update, and
 * choosing a font then reports through Status what FontResolver resolves. The panel and
 * distraction-free hooks re-raise notifications for computed layout properties, and the panel
 * hooks also tell _session that the layout changed. TryReadDisk decodes a file's bytes through
 * DoomEncodings.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velnoro.App.Services;
using Velnoro.App.Views;
using Velnoro.Core.Text;

namespace Velnoro.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Stores the editor font family in the settings, then says what is actually being
    /// drawn and why.
    /// </summary>
    [RelayCommand]
    private void SetFont(string family)
    {
        _settings.Update(s => s.FontFamily = family);
        ReportFontResolution(family);
    }

    /// <summary>
    /// Reports what the renderer will actually draw for a requested family.
    /// </summary>
    public void ReportFontResolution(string stack)
    {
        // Only the first name in the comma-separated stack counts as the request; for example,
        // "Fira Code, monospace" gives "Fira Code".
        string requested = stack.Split(',')[0].Trim();
        string drawn = FontResolver.Resolve(stack).Name;
        // A resolved name of "Default" or an empty one, after any leading '$' is trimmed, is
        // treated as the app default.
        bool fellBack = drawn.TrimStart('$') is "Default" or "";
        string drawnLabel = fellBack ? "the app default" : $"\"{drawn}\"";
        // An empty or generic "monospace" request is never reported as missing; otherwise any
        // case-insensitive mismatch with the drawn name is.
        if (requested.Length > 0 && !requested.Equals("monospace", StringComparison.OrdinalIgnoreCase)
                                 && !requested.Equals(drawn, StringComparison.OrdinalIgnoreCase))
        {
            Status($"\"{requested}\" isn't installed — using {drawnLabel}");
        }
        else
        {
            Status($"Editor font: {drawn}");
        }
    }

    // ---- Zoom ------------------------------------------------------------------------

    [RelayCommand] private void FontBigger() => NudgeFont(+1);
    [RelayCommand] private void FontSmaller() => NudgeFont(-1);
    [RelayCommand] private void FontReset() => _settings.Update(s => s.FontSize = 14d);

    /// <summary>
    /// Each step moves one point and stays within 8–32, so at 32 FontBigger computes 33 and clamps
    /// back to 32.
    /// </summary>
    private void NudgeFont(int delta)
        => _settings.Update(s => s.FontSize = Math.Clamp(s.FontSize + delta,
            8d, 32d));

    [RelayCommand]
    private void ToggleMarkdownPreview()
    {
        if (ActivePane is { } p) p.MarkdownPreview = !p.MarkdownPreview;
    }

    [RelayCommand]
    private void Quit() => DialogHost.Window?.Close();

    /// <summary>
    /// Reads <paramref name="path"/> as text, in the <i>given</i> encoding when one is
    /// known and otherwise in the detected one. Returns null when it can't be read, so the
    /// caller's current bytes stay untouched.
    /// </summary>
    private static (string Text, string Encoding)? TryReadDisk(string path, string knownEncoding = null)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // A known encoding is returned unchanged alongside the text; otherwise the detected
            // encoding is returned.
            return knownEncoding is null
                ? DoomEncodings.Decode(bytes)
                : (DoomEncodings.DecodeAs(bytes, knownEncoding), knownEncoding);
        }
        catch
        {
            // Any read or decode failure is swallowed and gives null instead of an exception.
            return null;
        }
    }

    internal void Status(string message)
    {
        StatusMessage = message;
        // Stopping before starting restarts the countdown, so each new message gets the full
        // interval.
        _statusClear.Stop();
        _statusClear.Start();
    }

    partial void OnFilterTextChanged(string value)
        => RefreshFilter();

    partial void OnDistractionFreeChanged(bool value)
    {
        OnPropertyChanged(nameof(ChromeVisible));
        OnPropertyChanged(nameof(ToolAreaVisible));
        OnPropertyChanged(nameof(ToolbarShown));
    }

    partial void OnFindPanelOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(ToolAreaOpen));
        OnPropertyChanged(nameof(ToolAreaVisible));
        _session.NoteLayoutChanged();
    }

    partial void OnBookmarksPanelOpenChanged(bool value)
    {
        // Entries are rebuilt only when the panel opens, not when it closes.
        if (value)
        {
            RebuildBookmarkEntries();
        }

        OnPropertyChanged(nameof(ToolAreaOpen));
        OnPropertyChanged(nameof(ToolAreaVisible));
        _session.NoteLayoutChanged();
    }

    partial void OnEncodingAtRiskChanged(bool value)
        => OnPropertyChanged(nameof(EncodingRiskTip));
}
