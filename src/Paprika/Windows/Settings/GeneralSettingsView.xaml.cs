using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Paprika.Utils;
using Paprika.Windows.Base;
using Paprika.Windows.Utility;

namespace Paprika.Windows.Settings
{
	/// <summary>
	/// Interaction logic for GeneralSettingsView.xaml
	/// </summary>
	public partial class GeneralSettingsView : BaseControl, ISettingsView
	{

		public GeneralSettingsView()
		{
			InitializeComponent();
		}

		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			DefaultUrlTextBox.Text = PaprikaSettings.DefaultPaprikaPage;

			PluginsEnabledComboBox.SetSelected(PaprikaSettings.BrowserPluginsEnabled);
			GpuEnabledComboBox.SetSelected(PaprikaSettings.GpuEnabled);
			AlphabetizeCategoriesComboBox.SetSelected(PaprikaSettings.AlphabetizeCategories);
			ShowImagePlaceholderComboBox.SetSelected(PaprikaSettings.ShowImagePlaceholder);
			// The font size is stored as a string; a value not in UiConstants.FontSizes gives
			// index -1 and no selection.
			var fontSize = PaprikaSettings.FontSize.AsFontSize();
			FontSizeComboBox.ItemsSource = UiConstants.FontSizes.Select(size => size.AsString());
			FontSizeComboBox.SelectedIndex = UiConstants.FontSizes.IndexOf(fontSize);
			RenderModeComboBox.SelectedIndex = Array.IndexOf(Enum.GetNames(typeof(RenderMode)), PaprikaSettings.RenderMode);
		}

		/// <summary>
		/// Only the default page is saved here; every other option is stored as soon as its
		/// selection changes.
		/// </summary>
		public void SaveSettings()
		{
			if (DefaultUrlTextBox.Text != PaprikaSettings.DefaultPaprikaPage)
			{
				PaprikaSettings.DefaultPaprikaPage = DefaultUrlTextBox.Text;
			}
		}


		#region Events

		/// <summary>
		/// Returning when the value equals the stored one keeps the load-time SetSelected calls
		/// from storing it again or sending a message.
		/// </summary>
		private void AlphabetizeCategoriesComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = AlphabetizeCategoriesComboBox.GetSelected();
			if (show == PaprikaSettings.AlphabetizeCategories)
				return;

			PaprikaSettings.AlphabetizeCategories = show;
			// The key is also passed as the token, so only listeners registered for this setting
			// receive it.
			global::Recipes.MessageBus.Instance.Publish(new SettingsChangedMessage(PaprikaSettings.Key.AlphabetizeCategories),
				PaprikaSettings.Key.AlphabetizeCategories);
		}

		private void ShowImagePlaceholderComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = ShowImagePlaceholderComboBox.GetSelected();
			if (show == PaprikaSettings.ShowImagePlaceholder)
				return;

			PaprikaSettings.ShowImagePlaceholder = show;
			global::Recipes.MessageBus.Instance.Publish(new SettingsChangedMessage(PaprikaSettings.Key.ShowImagePlaceholder),
				PaprikaSettings.Key.ShowImagePlaceholder);
		}

		private void FontSizeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var size = UiConstants.FontSizes[FontSizeComboBox.SelectedIndex];
			// The setting is compared and stored as size.ToString(), so the comparison is between
			// strings.
			var ss = size.ToString();
			if (ss == PaprikaSettings.FontSize)
				return;
			PaprikaSettings.FontSize = ss;
			global::Recipes.MessageBus.Instance.Publish(new SettingsChangedMessage(PaprikaSettings.Key.FontSize), PaprikaSettings.Key.FontSize);
		}

		private void PluginsEnabledComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = PluginsEnabledComboBox.GetSelected();
			if (show == PaprikaSettings.BrowserPluginsEnabled)
				return;

			PaprikaSettings.BrowserPluginsEnabled = show;
			global::Recipes.MessageBus.Instance.Publish(new SettingsChangedMessage(PaprikaSettings.Key.BrowserPluginsEnabled),
				PaprikaSettings.Key.BrowserPluginsEnabled);
		}

		/// <summary>
		/// GPU and render mode changes take effect only after a restart, so a restart is requested
		/// instead of sending a message.
		/// </summary>
		private void GpuEnabledComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var show = GpuEnabledComboBox.GetSelected();
			if (show == PaprikaSettings.GpuEnabled)
				return;

			PaprikaSettings.GpuEnabled = show;
			RequestRestart(Strings.VisualSettingsChanged, Strings.Settings, null);
		}

		private void RenderModeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The index maps to an enum name, so the XAML items must follow RenderMode's
			// declaration order.
			var show = Enum.GetNames(typeof(RenderMode))[RenderModeComboBox.SelectedIndex];
			if (show == PaprikaSettings.RenderMode)
				return;

			PaprikaSettings.RenderMode = show;
			RequestRestart(Strings.VisualSettingsChanged, Strings.Settings, null);
		}

		#endregion
	}
}
