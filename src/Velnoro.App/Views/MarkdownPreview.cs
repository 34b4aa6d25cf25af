/*
 * Turns Markdown text into a tree of Avalonia controls for display. Render parses the text with
 * Markdig and hands each top-level block to BlockView, which picks a builder by block type.
 * Container blocks, list items and quotes recurse back through Stack, and each paragraph's inline
 * content is walked by AddInlines and InlineView into Runs and Spans. Brushes are bound to theme
 * resource keys through Themed, so a theme switch restyles what is already shown. The monospace
 * font is looked up once at the start of each Render and read by the builders for code blocks and
 * inline code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Velnoro.App.Services;
using Inline = Avalonia.Controls.Documents.Inline;
using MdInline = Markdig.Syntax.Inlines.Inline;

namespace Velnoro.App.Views;

/// <summary>
/// The read-only Markdown view of a document: Markdig's parse walked into TextBlocks (headings,
/// paragraphs, lists, quotes, code, links), so the text reads formatted, never as markup.
/// </summary>
public sealed class MarkdownPreview : UserControl
{
    /// <summary>Heading sizes, level 1 to 6, relative to the body text.</summary>
    private static readonly double[] HeadingScale = [2.0, 1.6, 1.35, 1.2, 1.1, 1.0];

    /// <summary>
    /// Root panel of the rendered blocks. It is cleared and refilled on every Render, so nothing
    /// from a previous document lingers.
    /// </summary>
    private readonly StackPanel _blocks = new() { Spacing = 10, Margin = new Thickness(28, 20) };
    // Code takes the editor's own (monospace) font, resolved once a render.
    private FontFamily _mono = FontFamily.Default;

    /// <summary>
    /// The ScrollViewer gives the content vertical scrolling only. With the horizontal bar
    /// disabled, the wrapping TextBlocks are measured to the view's width and long lines fold.
    /// </summary>
    public MarkdownPreview()
    {
        Content = new ScrollViewer
        {
            Content = _blocks,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>Replaces what is shown with the rendering of <paramref name="markdown"/>.</summary>
    public void Render(string markdown)
    {
        // Clearing first means each Render fully replaces the previous output rather than
        // appending to it.
        _blocks.Children.Clear();
        // This must run before the walk below, because Code and CodeInline read _mono while they
        // build. A font change in settings therefore takes effect at the next Render.
        _mono = FontResolver.Resolve(App.Settings.Current.FontFamily);
        // Only top-level blocks are handled here; nested blocks are reached through the recursion
        // in Stack.
        foreach (var block in Markdig.Markdown.Parse(markdown))
            _blocks.Children.Add(BlockView(block));
    }

    /// <summary>
    /// Case order matters because the patterns are tested top to bottom. The specific leaf and
    /// container types come before the general ContainerBlock fallback. A heading's size is
    /// FontSize times HeadingScale[level − 1], with the level clamped to 1..6: at a FontSize of 14,
    /// a level-2 heading is 14 × 1.6 = 22.4.
    /// </summary>
    private Control BlockView(Block block) => block switch
    {
        HeadingBlock heading => Text(heading.Inline, FontSize * HeadingScale[Math.Clamp(heading.Level, 1, 6) - 1], FontWeight.Bold),
        ParagraphBlock paragraph => Text(paragraph.Inline, FontSize, FontWeight.Normal),
        ListBlock list => ListView(list),
        QuoteBlock quote => Quote(quote),
        // FencedCodeBlock is a CodeBlock too.
        CodeBlock code => Code(code),
        ThematicBreakBlock => Themed(new Border { Height = 1, Margin = new Thickness(0, 6) }, Border.BackgroundProperty, "DoomBorderBrush"),
        ContainerBlock container => Stack(container),
        // Raw HTML blocks and the like stay out: the preview shows no markup.
        _ => new Control(),
    };

    /// <summary>
    /// Recurses into each child through BlockView, so nested lists, quotes and code inside a list
    /// item or quote render the same way as at top level.
    /// </summary>
    private StackPanel Stack(ContainerBlock container)
    {
        var panel = new StackPanel { Spacing = 8 };
        foreach (var child in container)
            panel.Children.Add(BlockView(child));
        return panel;
    }

    /// <summary>
    /// A block with no inline content (content is null) still yields an empty TextBlock, so the
    /// spacing of the surrounding StackPanel stays regular.
    /// </summary>
    private TextBlock Text(ContainerInline? content, double size, FontWeight weight)
    {
        var inlines = new InlineCollection();
        if (content is not null)
            AddInlines(inlines, content);
        return new TextBlock { Inlines = inlines, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
    }

    private Control ListView(ListBlock list)
    {
        var panel = new StackPanel { Spacing = 4 };
        // Numbering starts from the list's own start value when it parses as an int. Otherwise,
        // and for unordered lists, it starts at 1. A list starting at "3" with '.' as its
        // delimiter gets the markers "3.", "4.", and so on.
        var number = list.IsOrdered && int.TryParse(list.OrderedStart, out var start) ? start : 1;
        // Only ListItemBlock children get a row; any other child of the list is skipped.
        foreach (var item in list.OfType<ListItemBlock>())
        {
            // MinWidth keeps the item bodies aligned when markers differ in width, for example
            // "9." and "10.".
            var marker = new TextBlock
            {
                Text = list.IsOrdered ? $"{number++}{list.OrderedDelimiter}" : "•",
                MinWidth = 22,
                FontSize = FontSize,
            };
            var row = new DockPanel();
            // The marker is docked left and added first, so the item's content, added last, fills
            // the rest of the row as the DockPanel's last child.
            DockPanel.SetDock(marker, Dock.Left);
            row.Children.Add(marker);
            row.Children.Add(Stack(item));
            panel.Children.Add(row);
        }
        return panel;
    }

    private Control Quote(QuoteBlock quote)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(12, 2, 0, 2),
            Child = Stack(quote),
        };
        // The same border receives two theme bindings: the left bar's brush, and an inherited
        // foreground that dims all the quoted text inside.
        Themed(border, Border.BorderBrushProperty, "DoomAccentMutedBrush");
        return Themed(border, TextElement.ForegroundProperty, "DoomTextDimBrush");
    }

    private Control Code(CodeBlock code)
    {
        // Lines.ToString() gives the block's lines joined into one string, shown verbatim in the
        // editor's monospace font.
        var text = new TextBlock { Text = code.Lines.ToString(), FontFamily = _mono, TextWrapping = TextWrapping.Wrap };
        var border = new Border { Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(4), Child = text };
        return Themed(border, Border.BackgroundProperty, "DoomPanelHighBrush");
    }

    private void AddInlines(InlineCollection target, ContainerInline container)
    {
        foreach (var inline in container)
            target.Add(InlineView(inline));
    }

    /// <summary>
    /// Every Markdig inline maps to exactly one Avalonia inline, so AddInlines can add results one
    /// for one. Kinds that are not handled become an empty Run rather than being dropped or shown
    /// as markup.
    /// </summary>
    private Inline InlineView(MdInline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                // Content is a slice of the source text; ToString copies out only the literal's
                // characters.
                return new Run(literal.Content.ToString());
            case CodeInline code:
                return Themed(new Run(code.Content) { FontFamily = _mono }, TextElement.BackgroundProperty, "DoomPanelHighBrush");
            case LineBreakInline lineBreak:
                // A soft break is a space in the flowing paragraph.
                return lineBreak.IsHard ? new LineBreak() : new Run(" ");
            case HtmlEntityInline entity:
                // Transcoded holds the decoded character of the entity, so an entity written in
                // the source displays as the character it names.
                return new Run(entity.Transcoded.ToString());
            case AutolinkInline autolink:
                return Link(new Span { Inlines = { new Run(autolink.Url) } });
            case LinkInline { IsImage: true } image:
                // An image shows as its alt text.
                return Spanned(new Italic(), image);
            case LinkInline link:
                return Link(Spanned(new Span(), link));
            case EmphasisInline emphasis:
                // Two or more delimiters render bold and a single one italic: "**x**" becomes Bold
                // and "*x*" becomes Italic.
                return Spanned(emphasis.DelimiterCount >= 2 ? new Bold() : new Italic(), emphasis);
            // This general container case comes after LinkInline and EmphasisInline, which are
            // containers too, so they keep their own styling.
            case ContainerInline container:
                return Spanned(new Span(), container);
            default:
                // Raw inline HTML stays out.
                return new Run();
        }
    }

    /// <summary>
    /// Fills the given span with the converted children and returns it, so the caller chooses the
    /// wrapper (Span, Bold or Italic) and its content stays uniform.
    /// </summary>
    private Span Spanned(Span span, ContainerInline children)
    {
        AddInlines(span.Inlines, children);
        return span;
    }

    private Span Link(Span span)
    {
        span.TextDecorations = TextDecorations.Underline;
        return Themed(span, TextElement.ForegroundProperty, "DoomAccentBrush");
    }

    /// <summary>Binds a brush property to a theme resource, so a theme switch restyles what is shown.</summary>
    private T Themed<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // Resources are looked up through this preview control, not through target. That is why
        // runs and spans that are not yet in the visual tree can still be themed.
        target.Bind(property, this.GetResourceObservable(key));
        return target;
    }
}
