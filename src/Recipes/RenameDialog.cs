/*
 * Renames a PhotoViewModel in place. The box starts with the item's name, which is fully selected
 * and focused on load, and both OK and Enter go through Commit. Commit writes back only non-blank
 * text, so Cancel leaves the name unchanged.
 */
using System.Windows;
using System.Windows.Input;

namespace Recipes
{
	public partial class RenameDialog : DialogWindow
	{
		public PhotoViewModel Item;

		public RenameDialog(PhotoViewModel item)
		{
			this.InitializeComponent();
			AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(90000));
			AutomationExtensions.SetAutomationId(this.NameTextBox, ResourceStrings.Lookup(89986));
			this.Configure(Strings.ChooseFileText, 400, 0);
			this.Item = item;
			this.NameTextBox.Text = item.Name;
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e)
		{
			base.WindowLoaded(sender, e);
			this.NameTextBox.SelectAll();
			this.NameTextBox.Focus();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			this.Commit();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = false;
			base.Close();
		}

		private void NameTextBox_KeyUp(object sender, KeyEventArgs e)
		{
			// Uses KeyUp, so the rename happens when Enter is released.
			if (e.Key == Key.Return)
			{
				this.Commit();
			}
		}

		private void Commit()
		{
			// Blank or whitespace-only text keeps the dialog open. For example, "  Pie " is saved
			// as "Pie".
			if (!string.IsNullOrWhiteSpace(this.NameTextBox.Text))
			{
				this.Item.Name = this.NameTextBox.Text.Trim();
				base.DialogResult = true;
				base.Close();
			}
		}
	}
}
