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
using Paprika.Shared;
using Paprika.Shared.Models;
using Paprika.Utility;
using Paprika.Windows.Base;

#endregion

namespace Paprika.Windows.Meals {
	public partial class EditMealTypeDialog {
		#region Properties

		public MealType Type { get; set; }

		#endregion

		#region Fields

		/// <summary>
		/// Computed but not read in the code shown.
		/// </summary>
		private readonly DateTime monday = DateManager.GetFirstDayOfWeek(DateTime.Today);
		private readonly List<LabeledColor> colors = MealType.Colors;

		#endregion

		public EditMealTypeDialog() {
			InitializeComponent();
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e) {
			base.WindowLoaded(sender, e);

			NameText.Text = Type?.DisplayName;
			ColorComboBox.ItemsSource = colors;
			// A null Type or an unknown colour finds no match, so the first colour is chosen
			// instead.
			var index = colors.FindIndex(color => StringUtils.AreEqual(color.Hex, Type?.Color));

			if (index == -1) {
				index = 0;
			}

			ColorComboBox.SelectedIndex = index;
		}

		private void SaveButtonClick(object sender, RoutedEventArgs e) {
			ActionType actionType;

			var name = NameText.Text;

			// An empty name leaves the dialog open without saving or any message.
			if (name.Length == 0) {
				return;
			}

			if (Type == null) {
				// A new type takes the current maximum order flag as its position.
				Type = new MealType { OrderFlag = Database.MealTypes.GetMaxOrderFlag() };
				actionType = ActionType.Add;
			} else {
				actionType = ActionType.Update;
			}

			// Name is written only when the text differs from DisplayName, so an unchanged display
			// name does not overwrite the stored Name.
			if (name != Type.DisplayName) {
				Type.Name = name;
			}

			Type.Color = colors[ColorComboBox.SelectedIndex].Hex;

			Database.MealTypes.Save(Type, true);

			MessageManager.Default.Send(new DatabaseMessage(Type, actionType, useDelay: true), typeof(MealType));

			DialogResult = true;
		}

		private void CancelButtonClick(object sender, RoutedEventArgs e) {
			DialogResult = false;
		}
	}
}
