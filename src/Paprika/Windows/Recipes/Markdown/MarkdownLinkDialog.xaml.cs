/*
 * Collects a link title and a URL. The properties read and write the text boxes directly, so the
 * caller can prefill them and read them back after OK.
 */
using System;
using System.Windows;
using Paprika.Windows.Base;

namespace Paprika.Windows.Recipes.Markdown
{
    public partial class MarkdownLinkDialog : BaseWindow
    {
        public String TitleText
        {
            get { return titleTextBox.Text; }
            set { titleTextBox.Text = value; }
        }

        public String UrlText
        {
            get { return urlTextBox.Text; }
            set { urlTextBox.Text = value; }
        }

        public MarkdownLinkDialog()
        {
            InitializeComponent();
        }

        private void OkClick(Object sender, RoutedEventArgs e)
        {
            // Either box empty leaves the dialog open. Only length is checked, so text that is all
            // whitespace is accepted.
            if (titleTextBox.Text.Length == 0 || urlTextBox.Text.Length == 0)
            {
                return;
            }

            DialogResult = true;
        }

        private void CancelClick(Object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
