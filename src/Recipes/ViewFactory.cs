/*
 * Builds WPF elements in code: rounded colored icon badges, styled text, uppercase tags,
 * four-column card grids, detail rows and bulleted lists. Styles are attached by resource
 * reference, with keys fetched through ResourceStrings.Lookup, so they resolve from the element
 * tree at run time. Icon names map to paths through a fixed table, and a fallback path covers
 * unknown or null names. SetFormattedText turns tokenized text into semibold or struck-through
 * runs.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Icon = Paprika.Windows.Views.Icon;

namespace Recipes;

internal static class ViewFactory
{
    /// <summary>
    /// Pairs of string-table keys. The text of the name key is compared with the requested icon
    /// name, and the text of the path key is returned on a match. If two names resolve to the same
    /// text, the first entry wins.
    /// </summary>
    private static readonly (int Name, int Path)[] IconPaths =
    {
        (169860, 169403),
        (169549, 182328),
        (169597, 182315),
        (169581, 181297),
        (169501, 181468),
        (169485, 181465),
        (169533, 169386),
        (169520, 169043),
        (169671, 180085),
        (169725, 181488),
        (169715, 179996),
        (169703, 181451),
        (169652, 182347),
        (169606, 176453),
        (169663, 182360),
        (169310, 176436),
        (169428, 181438),
        (169511, 169055),
        (169685, 174606),
        (169627, 176474),
        (169645, 176384),
        (169415, 182280),
        (169457, 181400),
        (169367, 181415),
    };

    /// <summary>
    /// A linear scan that looks up every name key on each call. A null name skips the scan and
    /// falls through to the default path.
    /// </summary>
    public static string ResolveIconPath(string name)
    {
        if (name != null)
        {
            foreach (var (key, path) in IconPaths)
            {
                if (name == ResourceStrings.Lookup(key))
                {
                    return ResourceStrings.Lookup(path);
                }
            }
        }
        return ResourceStrings.Lookup(181026);
    }

    public static Brush CreateBrush(string color)
    {
        // ConvertFromString accepts hex forms and named colors; a string it cannot parse throws
        // instead of falling back.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Freezing makes the brush immutable, so it can be shared across elements and threads.
        brush.Freeze();
        return brush;
    }

    public static FrameworkElement CreateIconBadge(string icon, string color, double size)
    {
        // The corner radius and icon size scale with size. At 40, the radius is 10.4 and the icon
        // is 20 by 20, centered.
        var badge = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.26),
            Background = CreateBrush(color)
        };
        badge.Child = new Icon
        {
            Source = ResolveIconPath(icon),
            Foreground = Brushes.White,
            Width = size * 0.5,
            Height = size * 0.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return badge;
    }

    public static TextBlock CreateText(string text, string styleKey)
    {
        var block = new TextBlock { Text = text };
        // A resource reference is used instead of a direct lookup, so a missing key leaves the
        // default style rather than throwing, and later resource changes still apply.
        block.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
        return block;
    }

    public static Border CreateTag(string text)
    {
        var tag = new Border();
        tag.Child = CreateText(text.ToUpper(), ResourceStrings.Lookup(180910));
        tag.SetResourceReference(FrameworkElement.StyleProperty, ResourceStrings.Lookup(180713));
        return tag;
    }

    public static FrameworkElement CreateCard(SearchResultKind kind)
    {
        var title = CreateText(FeatureRows.Title(kind), ResourceStrings.Lookup(180635));
        title.TextAlignment = TextAlignment.Center;
        title.FontWeight = FontWeights.Medium;
        title.FontSize = 14d;
        // A fixed height of 38 keeps the title area of every card the same, whatever the title
        // length.
        title.Height = 38d;
        title.Margin = new Thickness(0d, 8d, 0d, 0d);
        var panel = new StackPanel();
        var badge = CreateIconBadge(FeatureRows.GetActionLabel(kind), FeatureRows.GetActionIcon(kind), 40d);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(badge);
        panel.Children.Add(title);
        var card = new Border
        {
            Padding = new Thickness(6d, 14d, 6d, 10d),
            Margin = new Thickness(5d)
        };
        card.Child = panel;
        card.SetResourceReference(FrameworkElement.StyleProperty, ResourceStrings.Lookup(180618));
        // The title doubles as the automation name, so screen readers announce the card by its
        // title.
        SetAccessibleName(card, FeatureRows.Title(kind));
        return card;
    }

    public static UniformGrid CreateCardGrid(IEnumerable<SearchResultKind> kinds)
    {
        // UniformGrid adds rows as needed. For example, nine kinds give three rows, with the last
        // row holding one card.
        var grid = new UniformGrid { Columns = 4 };
        foreach (var kind in kinds)
        {
            grid.Children.Add(CreateCard(kind));
        }
        return grid;
    }

    public static FrameworkElement CreateDetailRow(RowItem item)
    {
        var row = new DockPanel { Margin = new Thickness(0d, 0d, 0d, 18d) };
        var badge = CreateIconBadge(item.ActionLabel, item.ActionIcon, 42d);
        badge.Margin = new Thickness(0d, 0d, 14d, 0d);
        // The badge docks left and keeps its own width. The description, added last, fills the
        // rest because DockPanel lets the last child fill by default.
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        var description = CreateText(item.Description, ResourceStrings.Lookup(180669));
        description.FontWeight = FontWeights.Normal;
        description.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(description);
        return row;
    }

    public static FrameworkElement Row(RowItem item, string tagText)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(CreateText(item.Title, ResourceStrings.Lookup(180648)));
        if (item.IsLocked)
        {
            var tag = CreateTag(tagText);
            tag.Margin = new Thickness(8d, 0d, 0d, 0d);
            header.Children.Add(tag);
        }
        var body = new StackPanel { Margin = new Thickness(14d, 0d, 0d, 0d) };
        body.Children.Add(header);
        var description = CreateText(item.Description, ResourceStrings.Lookup(180311));
        description.Margin = new Thickness(0d, 2d, 0d, 0d);
        body.Children.Add(description);
        var row = new DockPanel();
        var badge = CreateIconBadge(item.ActionLabel, item.ActionIcon, 42d);
        badge.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        row.Children.Add(body);
        return row;
    }

    public static FrameworkElement CreateValueList(IEnumerable<string> values)
    {
        var list = new StackPanel();
        foreach (var value in values)
        {
            var line = new DockPanel { Margin = new Thickness(0d, 1d, 0d, 1d) };
            // The bullet and the value share one text style. The bullet docks left, so the value
            // takes the remaining width beside it.
            var bullet = CreateText(ResourceStrings.Lookup(180344), ResourceStrings.Lookup(180332));
            bullet.Margin = new Thickness(0d, 0d, 7d, 0d);
            DockPanel.SetDock(bullet, Dock.Left);
            line.Children.Add(bullet);
            line.Children.Add(CreateText(value, ResourceStrings.Lookup(180332)));
            list.Children.Add(line);
        }
        return list;
    }

    public static void SetFormattedText(TextBlock block, string text)
    {
        // Clearing first lets the method run again on the same block without duplicating text.
        block.Inlines.Clear();
        foreach (var token in SearchParser.Tokenize(text))
        {
            var run = new Run(token.Text);
            // A token can be both strong and emphasized, which gives a semibold, struck-through
            // run in the primary foreground brush.
            if (token.IsStrong)
            {
                run.FontWeight = FontWeights.SemiBold;
                run.SetResourceReference(TextElement.ForegroundProperty, Windows11ResourceKey.PrimaryForegroundBrush);
            }
            if (token.IsEmphasis)
            {
                run.TextDecorations = TextDecorations.Strikethrough;
            }
            block.Inlines.Add(run);
        }
    }

    private static void SetAccessibleName(UIElement element, string name)
    {
        AutomationProperties.SetName(element, name);
    }
}
