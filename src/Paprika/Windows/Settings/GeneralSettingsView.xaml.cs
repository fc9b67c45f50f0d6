/*
 * Shows the general and browser display settings. ControlLoaded fills the controls from
 * AppSettings2, and after that each combo box handler stores its own setting straight away,
 * returning early when the value is unchanged. Most handlers then publish the setting's key on the
 * MessageBus, while the GPU and render mode handlers show a warning that visual settings changed.
 * SaveSettings handles only the default URL text box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Paprika.Windows.Base;
using Recipes;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Settings
{
	/// <summary>
	/// Interaction logic for GeneralSettingsView.xaml
	/// </summary>
	public partial class GeneralSettingsView : BaseControl, ISettingsStore
	{

		public GeneralSettingsView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			DefaultUrlTextBox.Text = AppSettings2.DefaultBrowserUrl2;

			PluginsEnabledComboBox.SetFirstItemSelected(AppSettings2.BrowserPluginsEnabled2);
			GpuEnabledComboBox.SetFirstItemSelected(AppSettings2.BrowserGpuEnabled2);
			AlphabetizeCategoriesComboBox.SetFirstItemSelected(AppSettings2.AlphabetizeCategories2);
			ShowImagePlaceholderComboBox.SetFirstItemSelected(AppSettings2.ShowImagePlaceholder2);
			// The font size is stored as a string; a value not in FontFamilyExtensions.All gives
			// index -1 and no selection.
			var fontSize = FontFamilyExtensions.FromName(AppSettings2.FontSize2);
			// The items are the titles of FontFamilyExtensions.All in the same order, so a
			// selected index maps back to the same entry in All.
			FontSizeComboBox.ItemsSource = FontFamilyExtensions.All.Select(size => FontFamilyExtensions.GetTitle(size));
			FontSizeComboBox.SelectedIndex = FontFamilyExtensions.All.IndexOf(fontSize);
			// Render mode is stored as an enum member name, and its position in Enum.GetNames
			// becomes the combo box index, or -1 when the stored name is not a member.
			RenderModeComboBox.SelectedIndex = Array.IndexOf(Enum.GetNames(typeof(RenderMode)), AppSettings2.RenderMode2);
		}

		public void SaveSettings()
		{
			if (DefaultUrlTextBox.Text != AppSettings2.DefaultBrowserUrl2)
			{
				AppSettings2.DefaultBrowserUrl2 = DefaultUrlTextBox.Text;
			}
		}


		#region Events

		private void AlphabetizeCategoriesComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = AlphabetizeCategoriesComboBox.IsFirstItemSelected();
			// Returning when the selection matches the stored value keeps the setting from being
			// written and its key from being published.
			if (show == AppSettings2.AlphabetizeCategories2)
				return;

			AppSettings2.AlphabetizeCategories2 = show;
			// The key is published only after the new value is stored, so anything handling the
			// message reads the new setting.
			global::Recipes.MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.AlphabetizeCategories),
				AppSettings2.Key.AlphabetizeCategories);
		}

		private void ShowImagePlaceholderComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = ShowImagePlaceholderComboBox.IsFirstItemSelected();
			if (show == AppSettings2.ShowImagePlaceholder2)
				return;

			AppSettings2.ShowImagePlaceholder2 = show;
			global::Recipes.MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.ShowImagePlaceholder),
				AppSettings2.Key.ShowImagePlaceholder);
		}

		private void FontSizeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The selected index is used directly on FontFamilyExtensions.All, which relies on
			// ItemsSource having been built from All in ControlLoaded.
			var size = FontFamilyExtensions.All[FontSizeComboBox.SelectedIndex];
			var ss = FontFamilyExtensions.GetName(size);
			if (ss == AppSettings2.FontSize2)
				return;
			AppSettings2.FontSize2 = ss;
			global::Recipes.MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.FontSize), AppSettings2.Key.FontSize);
		}

		private void PluginsEnabledComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = PluginsEnabledComboBox.IsFirstItemSelected();
			if (show == AppSettings2.BrowserPluginsEnabled2)
				return;

			AppSettings2.BrowserPluginsEnabled2 = show;
			global::Recipes.MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.BrowserPluginsEnabled),
				AppSettings2.Key.BrowserPluginsEnabled);
		}

		private void GpuEnabledComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = GpuEnabledComboBox.IsFirstItemSelected();
			if (show == AppSettings2.BrowserGpuEnabled2)
				return;

			AppSettings2.BrowserGpuEnabled2 = show;
			// Nothing is published for this setting; the user is warned instead.
			UIElementExtensions.ShowWarning(this, Strings.VisualSettingsChanged, Strings.Settings, null);
		}

		private void RenderModeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The index maps back through Enum.GetNames(typeof(RenderMode)), the same array
			// ControlLoaded used to select it.
			var show = Enum.GetNames(typeof(RenderMode))[RenderModeComboBox.SelectedIndex];
			if (show == AppSettings2.RenderMode2)
				return;

			AppSettings2.RenderMode2 = show;
			UIElementExtensions.ShowWarning(this, Strings.VisualSettingsChanged, Strings.Settings, null);
		}

		#endregion
	}
}
