using System.Windows;
using System.Windows.Controls;

namespace Recipes;

/// <summary>
/// Attached text key: the element shows <see cref="Strings.Localize"/> of the key as its text,
/// content or header.
/// </summary>
public static class Localized
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(Localized), new PropertyMetadata(null, OnKeyChanged));

    public static string GetKey(DependencyObject element) => (string)element.GetValue(KeyProperty);

    public static void SetKey(DependencyObject element, string value) => element.SetValue(KeyProperty, value);

    private static void OnKeyChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        string text = e.NewValue is string key ? Strings.Localize(key) : null;
        switch (element)
        {
            case TextBlock textBlock:
                textBlock.Text = text;
                break;
            case HeaderedItemsControl headered:
                headered.Header = text;
                break;
            case ContentControl content:
                content.Content = text;
                break;
        }
    }
}
