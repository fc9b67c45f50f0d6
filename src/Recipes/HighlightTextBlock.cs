/*
 * Shows a string in a TextBlock with the first case-insensitive occurrence of a search term in
 * bold. A change to either dependency property runs RebuildInlines, which replaces all inlines
 * with up to three Runs: the text before the match, the match and the text after it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Recipes;

/// <summary>
/// TextBlock 内嵌 Run 高亮控件。
///
/// 用 HighlightedText 作为显示文本，HighlightTerm 匹配子串时以粗体（及资源画刷）显示。
/// </summary>
public class HighlightTextBlock : TextBlock
{
    public static readonly DependencyProperty HighlightedTextProperty = DependencyProperty.Register(ResourceStrings.Lookup(116157), typeof(string), typeof(HighlightTextBlock), new PropertyMetadata("", new PropertyChangedCallback(OnHighlightChanged)));

    public static readonly DependencyProperty HighlightTermProperty = DependencyProperty.Register(ResourceStrings.Lookup(115798), typeof(string), typeof(HighlightTextBlock), new PropertyMetadata("", new PropertyChangedCallback(OnHighlightChanged)));

    public string HighlightedText
    {
        get
        {
            return (string)GetValue(HighlightedTextProperty);
        }
        set
        {
            SetValue(HighlightedTextProperty, value);
        }
    }

    public string HighlightTerm
    {
        get
        {
            return (string)GetValue(HighlightTermProperty);
        }
        set
        {
            SetValue(HighlightTermProperty, value);
        }
    }

    private static void OnHighlightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((HighlightTextBlock)d).RebuildInlines();
    }

    private void RebuildInlines()
    {
        string text = HighlightedText ?? "";
        string term = HighlightTerm ?? "";
        base.Inlines.Clear();
        // An empty term skips the search, so the whole text shows without highlighting. Example:
        // text "Apple pie" with term "PIE" matches at 6 under the current culture. That gives
        // "Apple " plain and "pie" bold, keeping the text's own casing.
        int index = ((term.Length > 0) ? text.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) : (-1));
        if (index < 0)
        {
            base.Inlines.Add(new Run(text));
            return;
        }
        if (index > 0)
        {
            base.Inlines.Add(new Run(text.Substring(0, index)));
        }
        Run run = new Run(text.Substring(index, term.Length))
        {
            FontWeight = FontWeights.Bold
        };
        // The highlight brush is optional. If the resource is not found, the bold run keeps the
        // inherited foreground.
        if (TryFindResource(ResourceStrings.Lookup(116171)) is Brush foreground)
        {
            run.Foreground = foreground;
        }
        base.Inlines.Add(run);
        if (index + term.Length < text.Length)
        {
            base.Inlines.Add(new Run(text.Substring(index + term.Length)));
        }
    }
}
