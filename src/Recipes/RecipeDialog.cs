/*
 * Dialog that creates or edits an ApiResponse's name, color choice, all-day flag and export time.
 * With no Recipe set, OK creates one with a fresh order value and publishes it as Shopping. An
 * existing one is updated and published as Custom.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Recipes
{
	public partial class RecipeDialog : DialogWindow
	{
		public ApiResponse Recipe
		{
			get
			{
				return this.recipe;
			}
			set
			{
				this.recipe = value;
			}
		}

		public RecipeDialog()
		{
			this.InitializeComponent();
			AutomationExtensions.SetAutomationId(this.AllDayCheckBox, ResourceStrings.Lookup(88840));
			AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(89027));
			AutomationExtensions.SetAutomationId(this.TimePicker, ResourceStrings.Lookup(89077));
			AutomationExtensions.SetAutomationId(this.TitleTextBox, ResourceStrings.Lookup(89058));
			AutomationExtensions.SetAutomationId(this.OkButton, ResourceStrings.Lookup(88984));
			this.Configure(Strings.ChooseImageText, 300, 0);
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e)
		{
			base.WindowLoaded(sender, e);
			this.TitleTextBox.Text = ((this.Recipe != null) ? this.Recipe.DisplayName : null);
			this.OptionCombo.ItemsSource = this.SlotChoices;
			// Preselects the choice whose color equals the recipe's and uses the first choice when
			// none matches.
			int num = this.SlotChoices.FindIndex(new Predicate<BoundedCache>(this.MatchesColor));
			if (num == -1)
			{
				num = 0;
			}
			this.OptionCombo.SelectedIndex = num;
			this.AllDayCheckBox.IsChecked = new bool?(this.Recipe?.ExportAllDay ?? false);
			// ExportTime is stored in seconds, so 3600 shows as 1:00. A missing recipe shows zero.
			this.TimePicker.SelectedTime = new TimeSpan?(TimeSpan.FromSeconds((double)(this.Recipe?.ExportTime ?? 0L)));
			this.UpdateTimePickerState();
		}

		private void AllDayCheckBox_Changed(object sender, RoutedEventArgs e)
		{
			this.UpdateTimePickerState();
		}

		private void UpdateTimePickerState()
		{
			// Only a checked box disables the picker. Unchecked or indeterminate enables it.
			this.TimePicker.IsEnabled = !this.AllDayCheckBox.IsChecked.GetValueOrDefault();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			ListKind kind = ListKind.Custom;
			string text = this.TitleTextBox.Text;
			// An empty title keeps the dialog open.
			if (text.Length == 0)
			{
				return;
			}
			if (this.Recipe == null)
			{
				this.Recipe = new ApiResponse();
				this.Recipe.OrderFlag = Stores.Devices.NextId();
				kind = ListKind.Shopping;
			}
			// Name is written only when the text differs from DisplayName, so an untouched title
			// leaves Name as it is.
			if (text != this.Recipe.DisplayName)
			{
				this.Recipe.Name = text;
			}
			// The combo index selects from the same SlotChoices list that WindowLoaded bound.
			this.Recipe.Color = this.SlotChoices[this.OptionCombo.SelectedIndex].Key;
			this.Recipe.ExportAllDay = (this.AllDayCheckBox.IsChecked ?? false);
			TimeSpan? selectedTime = this.TimePicker.SelectedTime;
			// A cleared picker keeps the previous ExportTime. A picked 1:30 stores 5400, and the
			// cast drops fractional seconds.
			if (selectedTime != null)
			{
				TimeSpan valueOrDefault = selectedTime.GetValueOrDefault();
				this.Recipe.ExportTime = (long)valueOrDefault.TotalSeconds;
			}
			Stores.Devices.Save(this.Recipe, true);
			MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(this.Recipe, kind, true), typeof(ApiResponse));
			base.DialogResult = new bool?(true);
			base.Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = new bool?(false);
			base.Close();
		}

		private bool MatchesColor(BoundedCache choice)
		{
			return ThemeBrushes.AreColorsEqual(choice.Key, this.Recipe?.Color);
		}

		private List<BoundedCache> SlotChoices { get; set; } = ApiResponse.SlotChoices;

		private ApiResponse recipe;
	}
}
