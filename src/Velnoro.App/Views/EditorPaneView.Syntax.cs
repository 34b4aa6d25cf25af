using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using Velnoro.App.ViewModels;
using Velnoro.Core.Editing;

namespace Velnoro.App.Views;

/// <summary>Syntax colouring (AvaloniaEdit's built-in definitions) and brace folding.</summary>
public partial class EditorPaneView
{
    /// <summary>Set Syntax ids whose AvaloniaEdit definition has another name.</summary>
    private static readonly Dictionary<string, string> DefinitionNames = new()
    {
        ["csharp"] = "C#",
        ["xml"] = "XML",
        ["markdown"] = "MarkDown",
        ["json"] = "Json",
    };

    /// <summary>The C#/C/D/JS/JSON family, whose structure is its braces.</summary>
    private static readonly HashSet<string> BraceIds =
        ["csharp", "c", "d", "javascript", "json"];

    private static readonly HashSet<string> BraceExtensions =
        [".cs", ".c", ".h", ".d", ".js", ".mjs", ".json"];

    private FoldingManager? _folding;

    /// <summary>"" (null) picks by file extension; "plain" is no colouring.</summary>
    private static IHighlightingDefinition? Definition(DocumentViewModel doc)
    {
        var manager = HighlightingManager.Instance;
        return doc.SyntaxOverride switch
        {
            // By extension .md would take "MarkDownWithFontSize", whose headings overlap the next line.
            null when doc.IsMarkdown => manager.GetDefinition("MarkDown"),
            null => manager.GetDefinitionByExtension(doc.Extension),
            "plain" => null,
            var id => manager.GetDefinition(DefinitionNames.GetValueOrDefault(id, id))
                      ?? manager.GetDefinitionByExtension("." + id),
        };
    }

    /// <summary>
    /// AvaloniaEdit's definitions are drawn for a light page (black punctuation, dark magenta keys).
    /// On a dark theme each colour's lightness is mirrored, hue kept, so the text stays readable. The
    /// colours are shared by every editor, so their light originals are kept to switch back.
    /// </summary>
    private static readonly Dictionary<HighlightingColor, HighlightingBrush?> LightColours = new();

    private static IHighlightingDefinition? FitToTheme(IHighlightingDefinition? definition)
    {
        bool dark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
        foreach (var colour in definition?.NamedHighlightingColors ?? [])
        {
            if (!LightColours.TryGetValue(colour, out var light))
                LightColours[colour] = light = colour.Foreground;
            colour.Foreground = dark && light?.GetColor(null) is { } c ? new SimpleHighlightingBrush(Mirror(c.ToHsl())) : light;
        }
        return definition;
    }

    private static Color Mirror(HslColor c) => HslColor.FromHsl(c.H, c.S, Math.Max(c.L, 1 - c.L)).ToRgb();

    private static bool Braced(DocumentViewModel doc) =>
        doc.SyntaxOverride is { } id ? BraceIds.Contains(id) : BraceExtensions.Contains(doc.Extension);

    private void ApplySyntax()
    {
        var doc = _shown;
        Editor.SyntaxHighlighting = doc is null ? null : FitToTheme(Definition(doc));
        if (doc is not null && Braced(doc))
            _folding ??= FoldingManager.Install(Editor.TextArea);
        else
            DropFolding();
        UpdateFoldings();
    }

    /// <summary>A folding manager belongs to one document, so it goes whenever the document does.</summary>
    private void DropFolding()
    {
        if (_folding is null)
            return;
        FoldingManager.Uninstall(_folding);
        _folding = null;
    }

    private void UpdateFoldings() =>
        _folding?.UpdateFoldings(BraceFoldingScanner.Scan(Editor.Document.Text)
            .Select(r => new NewFolding(r.Start, r.End) { Name = r.Placeholder }), -1);

    /// <summary>Fold All folds what FoldPlan picks (all but a lone root); Unfold All opens everything.</summary>
    private void FoldAll(bool fold)
    {
        if (_folding is null)
            return;
        UpdateFoldings();
        var sections = _folding.AllFoldings.ToList();
        if (!fold)
        {
            foreach (var section in sections)
                section.IsFolded = false;
            return;
        }
        var doc = Editor.Document;
        var lines = sections
            .Select(f => (doc.GetLineByOffset(f.StartOffset).LineNumber - 1, doc.GetLineByOffset(f.EndOffset).LineNumber - 1))
            .ToList();
        foreach (var index in FoldPlan.ToFold(lines))
            sections[index].IsFolded = true;
    }
}
