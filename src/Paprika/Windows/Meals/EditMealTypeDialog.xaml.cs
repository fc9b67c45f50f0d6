/*
 * Dialog that creates a new meal type when Type is null, or edits the given one, letting the user
 * set its name and pick a color from the fixed slot choices. Save stores the type through the
 * device store, publishes an assignment message, and closes the dialog.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Media;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;
using Paprika.Windows.Base;
using Recipes;
using MealType = Recipes.ApiResponse;
using LabeledColor = Recipes.BoundedCache;

#endregion

namespace Paprika.Windows.Meals {
	public partial class EditMealTypeDialog {
		#region Properties

		public MealType Type { get; set; }

		#endregion

		#region Fields

		private readonly DateTime monday = DateTime.Today.StartOfWeek();
		private readonly List<LabeledColor> colors = MealType.SlotChoices;

		#endregion

		public EditMealTypeDialog() {
			InitializeComponent();
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e) {
			base.WindowLoaded(sender, e);

			NameText.Text = Type?.DisplayName;
			ColorComboBox.ItemsSource = colors;
			// Selects the choice whose color equals the type's; a new type or an unmatched color
			// falls back to the first choice.
			var index = colors.FindIndex(color => ThemeBrushes.AreColorsEqual(color.Key, Type?.Color));

			if (index == -1) {
				index = 0;
			}

			ColorComboBox.SelectedIndex = index;
		}

		private void SaveButtonClick(object sender, RoutedEventArgs e) {
			ListKind actionType;

			var name = NameText.Text;

			if (name.Length == 0) {
				return;
			}

			// New types take the next order value and are published as Shopping, while edits are
			// published as Custom.
			if (Type == null) {
				Type = new MealType { OrderFlag = Stores.Devices.NextId() };
				actionType = ListKind.Shopping;
			} else {
				actionType = ListKind.Custom;
			}

			if (name != Type.DisplayName) {
				Type.Name = name;
			}

			Type.Color = colors[ColorComboBox.SelectedIndex].Key;

			Stores.Devices.Save(Type, true);

			MessageBus.Instance.Publish(new ItemAssignment(Type, actionType, true), typeof(MealType));

			DialogResult = true;
		}

		private void CancelButtonClick(object sender, RoutedEventArgs e) {
			DialogResult = false;
		}
	}
}
