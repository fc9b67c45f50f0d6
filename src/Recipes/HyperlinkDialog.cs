/*
 * A modal window that collects a link's URL and an optional display title. The Insert button is
 * enabled only while the URL box has content. After a true DialogResult the caller reads Url and
 * LinkTitle. Cancel closes the window with false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
	public partial class HyperlinkDialog : DialogWindow
	{
		public string LinkTitle
		{
			get
			{
				// When the title box has no content by HasContent's test, the URL stands in as the
				// title, so a link inserted without a title shows its URL.
				if (!StringExtensions.HasContent(this.LinkTitleTextBox.Text))
				{
					return this.Url;
				}
				return this.LinkTitleTextBox.Text;
			}
			set
			{
				this.LinkTitleTextBox.Text = value;
			}
		}

		public string Url
		{
			get
			{
				return this.UrlTextBox.Text;
			}
			set
			{
				this.UrlTextBox.Text = value;
			}
		}

		public HyperlinkDialog()
		{
			this.InitializeComponent();
			AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(94050));
			AutomationExtensions.SetAutomationId(this.InsertButton, ResourceStrings.Lookup(94004));
			AutomationExtensions.SetAutomationId(this.LinkTitleTextBox, ResourceStrings.Lookup(94170));
			AutomationExtensions.SetAutomationId(this.UrlTextBox, ResourceStrings.Lookup(94157));
			this.Configure(Strings.CookbookIndexText, 400, 0);
		}

		private void UrlTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Runs on each change to the URL box, so Insert stays enabled only while a URL is
			// present.
			this.InsertButton.IsEnabled = StringExtensions.HasContent(this.UrlTextBox.Text);
		}

		private void InsertButton_Click(object sender, RoutedEventArgs e)
		{
			// Repeats the check so that a click arriving while the URL box is empty leaves the
			// dialog open.
			if (StringExtensions.HasContent(this.UrlTextBox.Text))
			{
				base.DialogResult = true;
				base.Close();
			}
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = false;
			base.Close();
		}
	}
}
