/*
 * Helpers shared by the headless app tests. They write throwaway files into fresh folders from
 * AppHarness, and they find a pane's view or editor by matching its DataContext against a view
 * model. They also raise click, menu and drop events directly rather than moving a pointer. Every
 * helper that raises an event ends with AppHarness.Settle, so bindings and layout have caught up
 * before the test asserts. The Single lookups make a test fail when a control is absent or appears
 * more than once.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Velnoro.App.ViewModels;
using Velnoro.App.Views;

namespace Velnoro.Tests.App;

/// <summary>Small lookups the app tests share.</summary>
internal static class UiKit
{
    public static string NewFile(string name, string text) => NewFile(name, Encoding.UTF8.GetBytes(text));

    public static string NewFile(string name, byte[] bytes)
    {
        // Each file gets its own new folder, so two calls with the same name never collide.
        var path = Path.Combine(AppHarness.NewDir(), name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public static EditorPaneView PaneView(MainWindow window, PaneViewModel pane) =>
        window.GetVisualDescendants().OfType<EditorPaneView>().Single(v => v.DataContext == pane);

    public static AvaloniaEdit.TextEditor Editor(MainWindow window, MainWindowViewModel vm) =>
        PaneView(window, vm.ActivePane!).Editor;

    /// <summary>The one in-app dialog of this type the window is showing.</summary>
    public static T Dialog<T>(MainWindow window) where T : Control
    {
        // Settling first lets a dialog opened by a command that was just started reach the visual
        // tree before it is looked up.
        AppHarness.Settle();
        return window.GetVisualDescendants().OfType<T>().Single();
    }

    public static void Click(Control root, string content)
    {
        Click(root.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == content));
    }

    public static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        AppHarness.Settle();
    }

    public static void Click(MenuItem item)
    {
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        AppHarness.Settle();
    }

    public static MenuItem MenuItemOf(IEnumerable<object?> items, string header) =>
        items.OfType<MenuItem>().Single(i => i.Header as string == header);

    public static void MenuClick(IEnumerable<object?> items, string header) => Click(MenuItemOf(items, header));

    /// <summary>The File menu's Recent entry for a path (or a plain header), built as the menu opens.</summary>
    public static MenuItem RecentItem(MainWindow window, string header)
    {
        // Recent entries are built only when the File menu opens, so the menu is opened, settled,
        // searched and closed again. A path entry's header is a TextBlock and a plain entry's
        // header is a string, so both forms are matched.
        window.FileMenu.IsSubMenuOpen = true;
        AppHarness.Settle();
        var item = window.RecentMenu.Items.OfType<MenuItem>()
            .Single(i => (i.Header as TextBlock)?.Text == header || i.Header as string == header);
        window.FileMenu.IsSubMenuOpen = false;
        return item;
    }

    public static async Task<string?> ClipboardText(MainWindow window)
    {
        AppHarness.Settle();
        return await window.Clipboard!.GetTextAsync();
    }

#pragma warning disable CS0618 // DragBroker still speaks DataObject
    /// <summary>Drops a document on a target the way DragBroker's drag delivers it.</summary>
    public static void Drop(Interactive target, DocumentViewModel doc)
    {
        var data = new DataObject();
        // Only the document's Id, as text under DragBroker.Format, travels with the drop.
        data.Set(DragBroker.Format, doc.Id.ToString());
        target.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, target, default, KeyModifiers.None));
        AppHarness.Settle();
    }
#pragma warning restore CS0618
}
