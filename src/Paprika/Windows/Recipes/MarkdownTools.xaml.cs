/*
 * Markdown formatting helpers that edit a TextBox, taken as the first item of an assigned
 * RadPanelBarItem. Setting PanelBarItem picks up that TextBox and ties the tools' visibility to
 * its focus. Loading then binds the Bold and Italic commands to it, so the item must be set before
 * load. Every edit goes through InsertText, which replaces the current selection and leaves the
 * caret after the inserted text. Parentheses in names and URLs are percent-encoded before they are
 * put inside link syntax.
 */
using Newtonsoft.Json;
using Paprika.Windows.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Paprika.Windows.Commands;
using Telerik.Windows.Controls;

namespace Paprika.Windows.Recipes
{
    /// <summary>
    /// Interaction logic for MarkdownTools.xaml
    /// </summary>
    public partial class MarkdownTools : BaseControl
    {
        public static readonly DependencyProperty PanelBarItemProperty = DependencyProperty.Register("PanelBarItem", typeof(RadPanelBarItem), typeof(MarkdownTools), new PropertyMetadata(null, PanelBarItemChanged));
        public TextBox EditorTextBox { get; set; }
        public RadPanelBarItem PanelBarItem { get; set; }

        /// <summary>
        /// Runs when the registered PanelBarItem dependency property changes. It expects the new
        /// item's first child to be the editor TextBox and attaches the focus handlers to it.
        /// </summary>
        private static void PanelBarItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tools = d as MarkdownTools;
            var value = (e.NewValue as RadPanelBarItem).Items[0] as TextBox;
            tools.EditorTextBox = value;
            tools.AttachFocusHandlers();
        }

        public MarkdownTools()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// EditorTextBox must already be set here, because both command bindings are added to its
        /// CommandBindings.
        /// </summary>
        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            var bold = new CommandBinding(MarkdownCommandsExtension.Bold, AddBold_Execute);
            var italic = new CommandBinding(MarkdownCommandsExtension.Italic, AddItalic_Execute);

            this.EditorTextBox.CommandBindings.Add(bold);
            this.EditorTextBox.CommandBindings.Add(italic);
        }

        void AddBold_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            MakeBold();
        }

        void AddItalic_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            MakeItalic();
        }

        private string SelectedText
        {
            get
            {
                return this.EditorTextBox.SelectedText;
            }
        }

        public void AttachFocusHandlers()
        {
            // Showing the tools on focus and collapsing them on blur means they are visible only
            // while the editor is being typed in.
            this.EditorTextBox.GotFocus += MarkdownTools_GotFocus;
            this.EditorTextBox.LostFocus += MarkdownTools_LostFocus;
        }

        private void MarkdownTools_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void MarkdownTools_GotFocus(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Puts the marker before the selection and, for a non-empty selection, after it too.
        /// Trailing spaces are moved outside the closing marker, so italic on "word " gives "_word_
        /// ". On an empty selection only the opening marker is inserted.
        /// </summary>
        private void DoMarkdownOperation(string how, bool needsWrapping = true)
        {
            var text = SelectedText;
            var textWrapping = "";

            if (needsWrapping && text.Length > 0)
            {
                textWrapping = how;
                var old = text.Length;
                text = text.TrimEnd();
                // padding counts the trailing whitespace removed by TrimEnd; it is added back as
                // plain spaces after the closing marker.
                var padding = old - text.Length;

                if (padding > 0)
                    textWrapping += new string(' ', padding);
            }

            var final = how + text + textWrapping;

            InsertText(final);
        }

        private void InsertText(string insertion)
        {
            int selectionStart = this.EditorTextBox.SelectionStart;
            this.EditorTextBox.SelectedText = insertion;
            // After the replacement, the caret is put just past the inserted text, with nothing
            // selected.
            this.EditorTextBox.Select(selectionStart + insertion.Length, 0);
        }

        public void MakeItalic()
        {
            DoMarkdownOperation("_");
        }

        public void MakeBold()
        {
            // The bold marker includes a space, so bold on "word " gives "** word** " followed by
            // the moved space.
            DoMarkdownOperation("** ");
        }

        /// <summary>
        /// Each photo name becomes "***[name]*** " and the pieces are joined with " -&gt; ". For
        /// names A and B this gives "***[A]***  -&gt; ***[B]*** ". An empty list inserts an empty
        /// string, which only clears the selection.
        /// </summary>
        public void InsertLinks(List<global::Recipes.RecipePhoto> items)
        {
            var links = new List<string>();

            foreach (var item in items)
            {
                var escapedName = EscapeName(item.Name);

                links.Add($"***[{escapedName}]*** ");
            }

            string joined = String.Join(" -> ", links);

            InsertText(joined);
        }

        public void InsertImage(string text, string uri)
        {
            uri = ContentEscape(uri);

            var escapedText = EscapeName(text);
            // The image markup is prefixed with "_ _ _" and uses the escaped text as its alt text
            // and the escaped uri as its target.
            string asUrl = "_ _ _![" + escapedText + "](" + uri + ")";

            InsertText(asUrl);
        }

        private string ContentEscape(string url)
        {
            var articleName = url.Replace("(", "%28").Replace(")", "%29");

            return articleName;
        }
        
        public void InsertRecipe(global::Recipes.Recipe4 resource)
        {
            var articleName = EscapeName(resource.Name);
            var insert = "***[" + articleName + "]*** ";
            InsertText(insert);
        }

        /// <summary>
        /// Replaces parentheses with %28 and %29, so "Soup (hot)" becomes "Soup %28hot%29".
        /// </summary>
        private string EscapeName(string name)
        {
            var articleName = name.Replace("(", "%28").Replace(")", "%29");

            return articleName;
        }
    }
}
