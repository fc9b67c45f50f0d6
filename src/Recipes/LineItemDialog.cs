/*
 * Edits one ingredient row. The constructor copies the row's group name, quantity, unit and
 * excluded flag into the form, shows either the ingredient name or a dimmed placeholder, and draws
 * the current ingredient inside the pick button. Picking opens an IngredientPicker, and a chosen
 * food is kept in PickedItem and redrawn; the row object itself is not written to here. Callers
 * read PickedItem, IsTaxable, Quantity and Notes once the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Recipes
{
	public partial class LineItemDialog : DialogWindow
	{
		/// <summary>
		/// Orange brush color for the placeholder shown when a row has no ingredient.
		/// </summary>
		private static readonly Color WarningColor = Color.FromRgb(255, 149, 0);

		private readonly IngredientRow2 ingredientRow;

		/// <summary>
		/// Stays null until the picker returns a selection, and PickButton_Click falls back to the
		/// row's ingredient while it is null.
		/// </summary>
		private Food pickedItem;

		public Food PickedItem
		{
			get
			{
				return this.pickedItem;
			}
			private set
			{
				this.pickedItem = value;
			}
		}

		/// <summary>
		/// Only an explicit checked state counts, so an unchecked or indeterminate box gives false.
		/// </summary>
		public bool IsTaxable => ((ToggleButton)this.TaxableCheckBox).IsChecked == true;

		public string Quantity => this.QuantityTextBox.Text;

		public string Notes => this.NotesTextBox.Text;

		public LineItemDialog(IngredientRow2 row)
		{
			this.InitializeComponent();
			AutomationExtensions.SetAutomationId(this.PriceTextBlock, ResourceStrings.Lookup(79618));
			AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(79658));
			AutomationExtensions.SetAutomationId(this.TaxableCheckBox, ResourceStrings.Lookup(79838));
			AutomationExtensions.SetAutomationId(this.PickButton, ResourceStrings.Lookup(79810));
			AutomationExtensions.SetAutomationId(this.NameTextBox, ResourceStrings.Lookup(79852));
			AutomationExtensions.SetAutomationId(this.NotesTextBox, ResourceStrings.Lookup(87852));
			AutomationExtensions.SetAutomationId(this.QuantityTextBox, ResourceStrings.Lookup(87803));
			this.Configure(Strings.NutritionText, 440, 0);
			this.ingredientRow = row;
			this.NameTextBox.Text = row.GroupName;
			this.QuantityTextBox.Text = row.Quantity;
			// The row's Unit fills the notes box, so Notes returns whatever unit text the user
			// left there.
			this.NotesTextBox.Text = row.Unit;
			((ToggleButton)this.TaxableCheckBox).IsChecked = row.Excluded;
			// Non-editable rows get fixed placeholder text at 0.7 opacity instead of the row's
			// ingredient name.
			if (row.IsEditable)
			{
				this.PriceTextBlock.Text = row.IngredientName;
			}
			else
			{
				this.PriceTextBlock.Text = Strings.DairyFreeText;
				this.PriceTextBlock.Opacity = 0.7;
			}
			this.ShowIngredient(row.Ingredient);
		}

		/// <summary>
		/// Rebuilds the pick button's content from scratch on each call. A food shows its name plus
		/// an optional smaller category line, and a null food shows an orange placeholder.
		/// </summary>
		private void ShowIngredient(Food food)
		{
			StackPanel stackPanel = new StackPanel();
			stackPanel.HorizontalAlignment = HorizontalAlignment.Left;
			StackPanel stackPanel2 = stackPanel;
			if (food != null)
			{
				((Panel)stackPanel2).Children.Add(new TextBlock
				{
					Text = food.Name,
					TextWrapping = TextWrapping.Wrap
				});
				if (!string.IsNullOrEmpty(food.Category))
				{
					((Panel)stackPanel2).Children.Add(new TextBlock
					{
						Text = food.Category,
						FontSize = 11.0,
						Opacity = 0.7
					});
				}
			}
			else
			{
				((Panel)stackPanel2).Children.Add(new TextBlock
				{
					Text = Strings.OrganicText,
					Foreground = new System.Windows.Media.SolidColorBrush(LineItemDialog.WarningColor)
				});
			}
			// A small faded glyph docked to the right of the button, with its text and font taken
			// from resources.
			TextBlock textBlock = new TextBlock
			{
				Text = ResourceStrings.Lookup(87120),
				FontFamily = new FontFamily(ResourceStrings.Lookup(87116)),
				FontSize = 10.0,
				Opacity = 0.5,
				VerticalAlignment = VerticalAlignment.Center
			};
			// The stack panel is added last, so as DockPanel's last child it fills the space left
			// of the glyph.
			DockPanel dockPanel = new DockPanel();
			DockPanel.SetDock(textBlock, Dock.Right);
			((Panel)dockPanel).Children.Add(textBlock);
			((Panel)dockPanel).Children.Add(stackPanel2);
			this.PickButton.Content = dockPanel;
		}

		private async void PickButton_Click(object sender, RoutedEventArgs e)
		{
			// Seeds the picker with the latest choice. After one pick, for example, the next
			// opening starts from that pick rather than from the row's original ingredient.
			Food food = this.PickedItem ?? this.ingredientRow.Ingredient;
			IngredientPicker picker = new IngredientPicker(this.ingredientRow.IngredientName, food?.Id);
			picker.Owner = Window.GetWindow(this);
			// A true result with no selection is ignored, which leaves the earlier choice and the
			// checkbox untouched.
			if (await picker.ShowDialogAsync() == true && picker.SelectedIngredient != null)
			{
				this.PickedItem = picker.SelectedIngredient;
				this.ShowIngredient(this.PickedItem);
				this.TaxableCheckBox.IsChecked = false;
			}
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = true;
			base.Close();
		}
	}
}
