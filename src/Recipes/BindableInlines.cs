/*
 * Lets a TextBlock's inlines be supplied through an attached property, which replaces the block's
 * inlines whenever a new collection is set. It also builds alternating plain and semibold runs
 * from delimited text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Recipes
{
    public static class BindableInlines
    {
        public static IEnumerable<Inline> GetBindableInlines(DependencyObject obj)
        {
            return (IEnumerable<Inline>)obj.GetValue(BindableInlinesProperty);
        }

        public static void SetBindableInlines(DependencyObject obj, IEnumerable<Inline> value)
        {
            obj.SetValue(BindableInlinesProperty, value);
        }

        private static void OnBindableInlinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only TextBlocks react to the property; on other objects the value is stored but
            // ignored, and a null new value leaves the current inlines in place.
            var textBlock = d as TextBlock;
            if (textBlock != null)
            {
                var inlines = e.NewValue as IEnumerable;
                if (inlines != null)
                {
                    textBlock.Inlines.Clear();
                    textBlock.Inlines.AddRange(inlines);
                }
            }
        }

        public static void SetBoldSegments(this TextBlock textBlock, string text)
        {
            textBlock.Inlines.Clear();
            // Odd-indexed segments lie between separator pairs, so with separator S the text aSbSc
            // splits into a, b and c, and only b is semibold. Empty segments are skipped but still
            // count toward parity, so text that starts with S makes its first non-empty run bold.
            string[] segments = text.Split(ResourceStrings.Lookup(86547), StringSplitOptions.None);
            for (int i = 0; i < segments.Length; i++)
            {
                if (segments[i].Length != 0)
                {
                    var run = new Run(segments[i]);
                    if (i % 2 == 1)
                    {
                        run.FontWeight = FontWeights.SemiBold;
                    }

                    textBlock.Inlines.Add(run);
                }
            }
        }

        public static readonly DependencyProperty BindableInlinesProperty = DependencyProperty.RegisterAttached(
            ResourceStrings.Lookup(86390),
            typeof(IEnumerable<Inline>),
            typeof(BindableInlines),
            new PropertyMetadata(null, OnBindableInlinesChanged));
    }
}
