using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

/// <summary>
/// Process-wide drag plumbing for moving documents: starts a drag carrying a document's id and
/// resolves the document or id back on the receiving side.
/// </summary>
public static class DragBroker
{
    public const string Format = "velnoro/doc";

    /// <summary>
    /// A drag is in progress between setting Active true and the finally block, even if the drop
    /// throws.
    /// </summary>
    static bool _active;

    /// <summary>Tooltip text for the floating drag indicator. Set with <see cref="Active"/>.</summary>
    public static string? Label { get; private set; }

    /// <summary>Fires with the new value whenever a drag starts or ends (app-wide).</summary>
    public static event Action<bool>? Changed;

    public static bool Active
    {
        get => _active;
        private set
        {
            // Changed fires only on real transitions, so repeated sets raise no duplicate events.
            if (_active == value) return;
            _active = value;
            Changed?.Invoke(value);
        }
    }

    public static async Task Run(PointerEventArgs trigger, DocumentViewModel doc)
    {
        CloseTooltipsAlong(trigger.Source as StyledElement);
        var data = new DataObject();
        // Only the id travels in the payload as text; the receiver must resolve it back to a
        // document, so a drop from another process or a stale id yields nothing.
        data.Set(Format, doc.Id.ToString());
        Label = doc.DisplayName;
        Active = true;
        try { await DragDrop.DoDragDrop(trigger, data, DragDropEffects.Move); }
        finally { Active = false; }
    }

    /// <summary>
    /// Closes the tooltips of the pressed control and everything above it, so none lingers
    /// while a drag is in progress.
    /// </summary>
    internal static void CloseTooltipsAlong(StyledElement? source)
    {
        for (var h = source; h is not null; h = h.Parent)
            if (h is Control c && ToolTip.GetTip(c) is not null)
                ToolTip.SetIsOpen(c, false);
    }

    public static Guid? DocId(DragEventArgs e)
        => e.Data.Get(Format) is string s && Guid.TryParse(s, out var g) ? g : null;

    public static DocumentViewModel? DocAt(object? source)
    {
        // Walks up from the hit element to the first ancestor whose DataContext is a document, so
        // drops on inner parts of a tab still resolve.
        for (var h = source as StyledElement; h is not null; h = h.Parent)
            if (h.DataContext is DocumentViewModel d) return d;
        return null;
    }
}
