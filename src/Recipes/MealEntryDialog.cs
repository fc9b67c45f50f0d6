/*
 * Dialog that creates or edits a single meal plan entry in Recipe, Alternate or Extra mode, or in
 * Note mode turns a chosen template into several new entries. The mode constructor starts a new
 * entry, and the entry constructor edits one and picks the mode from the entry's fields.
 * WindowLoaded shows the controls for the mode and fills them from the entry or from a preset
 * recipe and date. It then loads the categories that the OK handler later indexes. OK validates
 * the category, saves the entry or entries and publishes an ItemAssignment for each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Recipes
{
	public partial class MealEntryDialog : DialogWindow
	{
		public MealPlanEntry Entry
		{
			get
			{
				return this.entry;
			}
			set
			{
				this.entry = value;
			}
		}

		/// <summary>
		/// Read only in WindowLoaded and only when Entry is null, so it must be set before the
		/// window loads.
		/// </summary>
		public DateTime? SelectedDate
		{
			get
			{
				return this.selectedDate;
			}
			set
			{
				this.selectedDate = value;
			}
		}

		public MealPlanEntry.EntryKind Mode
		{
			get
			{
				return this.mode;
			}
			set
			{
				this.mode = value;
			}
		}

		/// <summary>
		/// Can be preset before loading to prefill a new entry, and the recipe picker replaces it.
		/// </summary>
		public Recipe4 SelectedRecipe
		{
			get
			{
				return this.selectedRecipe;
			}
			set
			{
				this.selectedRecipe = value;
			}
		}

		public MealPlan SelectedTemplate
		{
			get
			{
				return this.selectedTemplate;
			}
			set
			{
				this.selectedTemplate = value;
			}
		}

		private void SetAutomationIds()
		{
			AutomationExtensions.SetAutomationId(this.CancelButton, ResourceStrings.Lookup(95361));
			AutomationExtensions.SetAutomationId(this.Calendar, ResourceStrings.Lookup(95392));
			AutomationExtensions.SetAutomationId(this.TemplateButton, ResourceStrings.Lookup(95065));
			AutomationExtensions.SetAutomationId(this.NameTextBox, ResourceStrings.Lookup(95053));
			AutomationExtensions.SetAutomationId(this.RecipeButton, ResourceStrings.Lookup(171436));
			AutomationExtensions.SetAutomationId(this.OkButton, ResourceStrings.Lookup(179697));
			AutomationExtensions.SetAutomationId(this.MealTypeCombo, ResourceStrings.Lookup(179610));
			AutomationExtensions.SetAutomationId(this.RecipeCombo, ResourceStrings.Lookup(179594));
		}

		/// <summary>
		/// Leaves Entry null, which WindowLoaded and OK treat as creating a new entry. The field
		/// initializer's meal type list stays in use.
		/// </summary>
		public MealEntryDialog(MealPlanEntry.EntryKind mode)
		{
			this.InitializeComponent();
			this.SetAutomationIds();
			this.Configure(Strings.AverageText, 0, 0);
			this.Mode = mode;
		}

		/// <summary>
		/// Swaps in a different meal type list before InitializeComponent. The mode comes from the
		/// entry: a RecipeUid gives Recipe, otherwise IsIngredient gives Extra, otherwise
		/// Alternate. This constructor never picks Note.
		/// </summary>
		public MealEntryDialog(MealPlanEntry entry)
		{
			this.mealTypeChoices = new string[]
			{
				"",
				ResourceStrings.Lookup(182223),
				ResourceStrings.Lookup(182213),
				ResourceStrings.Lookup(182209),
				ResourceStrings.Lookup(182269),
				ResourceStrings.Lookup(182265),
				ResourceStrings.Lookup(182261),
				ResourceStrings.Lookup(182257),
				ResourceStrings.Lookup(182253),
				ResourceStrings.Lookup(182249),
				ResourceStrings.Lookup(182247)
			};
			this.InitializeComponent();
			this.SetAutomationIds();
			this.Configure(Strings.AverageText, 0, 0);
			this.Entry = entry;
			if (this.Entry.RecipeUid != null)
			{
				this.Mode = MealPlanEntry.EntryKind.Recipe;
				return;
			}
			if (this.Entry.IsIngredient)
			{
				this.Mode = MealPlanEntry.EntryKind.Extra;
				return;
			}
			this.Mode = MealPlanEntry.EntryKind.Alternate;
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e)
		{
			base.WindowLoaded(sender, e);
			// The header depends only on whether an entry is being edited.
			base.Header = ((this.Entry != null) ? Strings.AverageText : Strings.WorstText);
			if (this.Mode == MealPlanEntry.EntryKind.Recipe)
			{
				this.StatusText.Text = Strings.ImageSizeText;
			}
			else if (this.Mode == MealPlanEntry.EntryKind.Alternate)
			{
				this.StatusText.Text = Strings.ImageHeightText;
			}
			else if (this.Mode == MealPlanEntry.EntryKind.Note)
			{
				this.StatusText.Text = Strings.ImageRotationText;
			}
			else if (this.Mode == MealPlanEntry.EntryKind.Extra)
			{
				this.StatusText.Text = Strings.TitlePlaceholderText;
			}
			// The recipe button and meal type controls appear only in Recipe mode, the name box
			// only in Alternate and Extra, and the template button only in Note.
			this.RecipeButton.Visibility = ((this.Mode == MealPlanEntry.EntryKind.Recipe) ? Visibility.Visible : Visibility.Collapsed);
			this.NameTextBox.Visibility = ((this.Mode == MealPlanEntry.EntryKind.Alternate || this.Mode == MealPlanEntry.EntryKind.Extra) ? Visibility.Visible : Visibility.Collapsed);
			this.TemplateButton.Visibility = ((this.Mode == MealPlanEntry.EntryKind.Note) ? Visibility.Visible : Visibility.Collapsed);
			UIElementExtensions.SetVisible(this.MealLabel, this.Mode == MealPlanEntry.EntryKind.Recipe);
			UIElementExtensions.SetVisible(this.MealTypeCombo, this.Mode == MealPlanEntry.EntryKind.Recipe);
			this.MealTypeCombo.ItemsSource = this.mealTypeChoices;
			if (this.Entry != null)
			{
				this.Calendar.SelectedDate = this.Entry.Date;
				if (this.Mode == MealPlanEntry.EntryKind.Alternate || this.Mode == MealPlanEntry.EntryKind.Extra)
				{
					this.NameTextBox.Text = this.Entry.Name;
				}
				if (this.Entry.RecipeUid != null)
				{
					this.SelectedRecipe = Stores.MealGroupService.GetRecipeByUid(this.Entry.RecipeUid);
					this.RecipeButton.Content = ((this.SelectedRecipe != null) ? this.SelectedRecipe.DisplayName : null);
					// Restores the entry's stored Scale as the meal type combo text.
					this.MealTypeCombo.Text = this.Entry.Scale;
				}
			}
			else
			{
				// A new entry takes a preset recipe and date if given. With no date the calendar
				// keeps its own value, and OK falls back to today.
				if (this.SelectedRecipe != null)
				{
					this.RecipeButton.Content = this.SelectedRecipe.DisplayName;
				}
				if (this.SelectedDate != null)
				{
					this.Calendar.SelectedDate = this.SelectedDate;
				}
			}
			// Preselects the entry's category, else the default category. If neither matches,
			// FindIndex gives -1, the combo has no selection and OK keeps the dialog open.
			string typeUid = (this.Entry != null) ? this.Entry.TypeUid : null;
			if (typeUid == null)
			{
				ApiResponse defaultCategory = CategoryRegistry.Instance.GetDefaultCategory();
				typeUid = ((defaultCategory != null) ? defaultCategory.Uid : null);
			}
			// Kept in a field because OK reads the chosen category by the combo's SelectedIndex,
			// so this list must match the combo's items.
			this.categories = Stores.Devices.FetchAll();
			this.RecipeCombo.ItemsSource = this.categories;
			this.RecipeCombo.SelectedIndex = this.categories.FindIndex((ApiResponse category) => category.Uid == typeUid);
			// OK needs a recipe in Recipe mode and a template in Note mode. In Note mode the
			// category combo is usable only for templates with untyped entries. Alternate and
			// Extra keep OK as it is and focus the name box.
			if (this.Mode == MealPlanEntry.EntryKind.Recipe)
			{
				this.OkButton.IsEnabled = (this.SelectedRecipe != null);
				return;
			}
			if (this.Mode == MealPlanEntry.EntryKind.Note)
			{
				this.OkButton.IsEnabled = (this.SelectedTemplate != null);
				this.RecipeCombo.IsEnabled = (this.SelectedTemplate != null && this.SelectedTemplate.HasUntypedEntries);
				return;
			}
			if (this.Mode == MealPlanEntry.EntryKind.Alternate || this.Mode == MealPlanEntry.EntryKind.Extra)
			{
				this.NameTextBox.Focus();
			}
		}

		private async void RecipeButton_Click(object sender, RoutedEventArgs e)
		{
			RecipePickerDialog picker = new RecipePickerDialog();
			picker.Owner = this;
			bool? result = await picker.ShowDialogAsync();
			// A false or null picker result keeps the previous recipe. A true result with no
			// recipe disables OK and shows placeholder text.
			if (result.GetValueOrDefault())
			{
				this.SelectedRecipe = picker.SelectedRecipe;
				this.OkButton.IsEnabled = (this.SelectedRecipe != null);
				this.RecipeButton.Content = ((this.SelectedRecipe != null) ? this.SelectedRecipe.DisplayName : Strings.StockLevelText);
			}
		}

		private async void TemplateButton_Click(object sender, RoutedEventArgs e)
		{
			MealPickerDialog picker = new MealPickerDialog
			{
				Owner = this
			};
			// OnTemplateChosen removes itself, so each picker reports only one choice.
			picker.ItemChosen += this.OnTemplateChosen;
			await picker.ShowDialogAsync();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// This takes the loaded category at the combo's selection; with no selection the
			// dialog stays open unless a template needs no chosen category.
			ApiResponse category = (this.RecipeCombo.SelectedIndex >= 0) ? this.categories[this.RecipeCombo.SelectedIndex] : null;
			if (category == null && (this.Mode != MealPlanEntry.EntryKind.Note || this.SelectedTemplate.HasUntypedEntries))
			{
				return;
			}
			// With no date chosen, the entry lands on today.
			DateTime date = this.Calendar.SelectedDate ?? DateTime.Today;
			string text = this.NameTextBox.Text;
			if (this.Mode == MealPlanEntry.EntryKind.Recipe || this.Mode == MealPlanEntry.EntryKind.Alternate || this.Mode == MealPlanEntry.EntryKind.Extra)
			{
				MealPlanEntry entry = this.Entry;
				// Edits publish as Custom. New entries get a fresh order value for their date and
				// publish as Shopping.
				ListKind kind = ListKind.Custom;
				if (entry == null)
				{
					entry = new MealPlanEntry();
					entry.OrderFlag = Stores.Sessions.NextId(date);
					kind = ListKind.Shopping;
				}
				entry.Name = ((this.Mode == MealPlanEntry.EntryKind.Recipe) ? this.SelectedRecipe.DisplayName : text);
				entry.Date = new DateTime?(date);
				// Alternate and Extra entries never keep a recipe link.
				entry.RecipeUid = ((this.Mode == MealPlanEntry.EntryKind.Recipe) ? this.SelectedRecipe?.Uid : null);
				entry.TypeUid = category.Uid;
				entry.OriginalType = CategoryRegistry.Instance.GetOrder(category);
				entry.IsIngredient = (this.Mode == MealPlanEntry.EntryKind.Extra);
				// Empty combo text stores a null Scale, not an empty string.
				if (!string.IsNullOrEmpty(this.MealTypeCombo.Text))
				{
					entry.Scale = this.MealTypeCombo.Text;
				}
				else
				{
					entry.Scale = null;
				}
				Stores.Devices.Touch(category);
				Stores.Sessions.Save(entry, true);
				MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(entry, kind, true), typeof(MealPlanEntry));
			}
			else if (this.Mode == MealPlanEntry.EntryKind.Note)
			{
				List<MealPlanEntry2> list = Stores.Images.FindByPath(this.SelectedTemplate.Uid).ToList<MealPlanEntry2>();
				if (list.Count == 0)
				{
					UIElementExtensions.ShowMessage(this, Strings.CrustText, null);
					return;
				}
				DateTime startDate = date;
				foreach (MealPlanEntry2 planEntry in list)
				{
					// Each template item keeps its own resolved category and falls back to the one
					// chosen in the combo.
					ApiResponse entryCategory = CategoryRegistry.Instance.ResolveCategory(planEntry) ?? category;
					MealPlanEntry newEntry = new MealPlanEntry();
					newEntry.Name = planEntry.Name;
					// Day is 1-based: from a start on the 10th, Day 1 lands on the 10th and Day 3
					// on the 12th.
					newEntry.Date = new DateTime?(startDate.AddDays((double)(planEntry.Day - 1L)));
					newEntry.RecipeUid = planEntry.RecipeUid;
					// The order value is drawn per item for that item's own date.
					newEntry.OrderFlag = Stores.Sessions.NextId(newEntry.Date.Value);
					newEntry.TypeUid = entryCategory.Uid;
					newEntry.OriginalType = CategoryRegistry.Instance.GetOrder(entryCategory);
					newEntry.IsIngredient = planEntry.IsIngredient;
					newEntry.Scale = planEntry.Scale;
					// Touch runs once per template item here, so a template of 5 items touches the
					// category 5 times.
					if (this.SelectedTemplate.HasUntypedEntries)
					{
						Stores.Devices.Touch(category);
					}
					Stores.Sessions.Save(newEntry);
					MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(newEntry, ListKind.Shopping, true), typeof(MealPlanEntry));
				}
			}
			// Only a finished save closes with true. The early returns above leave the dialog
			// open.
			base.DialogResult = new bool?(true);
			base.Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = new bool?(false);
			base.Close();
		}

		private void OnTemplateChosen(object sender, MealPlan template)
		{
			(sender as MealPickerDialog).ItemChosen -= this.OnTemplateChosen;
			this.SelectedTemplate = template;
			this.OkButton.IsEnabled = (this.SelectedTemplate != null);
			// A null template disables OK and puts back the placeholder text.
			this.TemplateButton.Content = ((this.SelectedTemplate != null) ? this.SelectedTemplate.Name : Strings.StockWarningText);
			this.RecipeCombo.IsEnabled = (this.SelectedTemplate != null && this.SelectedTemplate.HasUntypedEntries);
		}

		private MealPlanEntry entry;

		private DateTime? selectedDate;

		private MealPlanEntry.EntryKind mode;

		private Recipe4 selectedRecipe;

		private MealPlan selectedTemplate;

		/// <summary>
		/// Filled in WindowLoaded and parallel to the category combo's items.
		/// </summary>
		private List<ApiResponse> categories;

		/// <summary>
		/// Default meal type list for new entries. The edit constructor replaces it before the
		/// window loads.
		/// </summary>
		private string[] mealTypeChoices = new string[]
		{
			"",
			ResourceStrings.Lookup(179630),
			ResourceStrings.Lookup(179376),
			ResourceStrings.Lookup(182029),
			ResourceStrings.Lookup(182025),
			ResourceStrings.Lookup(182021),
			ResourceStrings.Lookup(182017),
			ResourceStrings.Lookup(182077),
			ResourceStrings.Lookup(182073),
			ResourceStrings.Lookup(182069),
			ResourceStrings.Lookup(182067)
		};
	}
}
