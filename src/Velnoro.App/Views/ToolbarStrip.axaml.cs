/*
 * Builds a horizontally scrolling toolbar of buttons from an ordered list of ids, split between a
 * pinned panel and a scrolling panel. Rebuild resolves each id through ToolbarCatalog, binds it by
 * reflection to a view-model command, and gives it a tooltip with the key gesture and either an
 * icon or a text label. The arrow buttons appear only when the content overflows; this is
 * rechecked on each scroll change and after each rebuild.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Velnoro.App.Services;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

public partial class ToolbarStrip : UserControl
{
    public ToolbarStrip()
    {
        InitializeComponent();
        Scroll.ScrollChanged += (_, _) => UpdateArrows();
        // Registered for the tunnel phase so it runs before descendants see the event; a wheel
        // Delta.Y of 1 moves the strip 40 units left, and marking it handled stops further wheel
        // handling.
        Scroll.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            Scroll.Offset = Scroll.Offset.WithX(Scroll.Offset.X - e.Delta.Y * 40);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    public void Rebuild(MainWindowViewModel vm, IEnumerable<(string id, bool pinned)> items,
        AppSettings settings, bool interactive = true)
    {
        Pinned.Children.Clear();
        Items.Children.Clear();
        foreach (var (id, pinned) in items)
        {
            var host = pinned ? Pinned : Items;
            if (id == ToolbarCatalog.SeparatorId)
            {
                host.Children.Add(new Border { Classes = { "toolSep" } });
                continue;
            }
            var cmd = ToolbarCatalog.Find(id);
            if (cmd == null)
            {
                continue;
            }
            var btn = new Button();
            if (interactive)
            {
                // The view model must expose an ICommand property named id + "Command"; otherwise
                // the item is dropped, and with no view model every non-separator item is dropped.
                var prop = vm?.GetType().GetProperty(id + "Command");
                if (prop?.GetValue(vm) is not System.Windows.Input.ICommand command)
                {
                    continue;
                }
                btn.Command = command;
            }
            btn.Classes.Add("tool");
            // Keymap ids lowercase the first letter, so "SaveFile" becomes "saveFile".
            var keymapId = char.ToLowerInvariant(id[0]) + id[1..];
            var gesture = Keymap.Definitions.Any(d => d.Id == keymapId)
                ? Keymap.EffectiveGesture(settings, keymapId) : null;
            ToolTip.SetTip(btn, string.IsNullOrWhiteSpace(gesture) ? cmd.Label : cmd.Label + " (" + gesture + ")");
            if (cmd.IconKey != null && this.FindResource(cmd.IconKey) is StreamGeometry geom)
            {
                btn.Content = new Avalonia.Controls.Shapes.Path { Data = geom, Width = 16, Height = 16 };
            }
            else
            {
                btn.Classes.Add("toolText");
                btn.Content = cmd.Label;
            }
            host.Children.Add(btn);
        }
        // Posting at Loaded priority lets the new children be measured before the extent is
        // compared.
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateArrows,
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateArrows()
    {
        // The one-unit margin keeps sub-pixel rounding from showing the arrows.
        var overflow = Scroll.Extent.Width > Scroll.Viewport.Width + 1;
        LeftArrow.IsVisible = overflow;
        RightArrow.IsVisible = overflow;
    }

    private void ScrollLeftClick(object? sender, RoutedEventArgs e)
    {
        Scroll.Offset = Scroll.Offset.WithX(Scroll.Offset.X - 120);
    }

    private void ScrollRightClick(object? sender, RoutedEventArgs e)
    {
        Scroll.Offset = Scroll.Offset.WithX(Scroll.Offset.X + 120);
    }
}
