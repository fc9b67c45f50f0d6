/*
 * Shows a recipe's ingredients as rows built from a nutrition analysis and lets the user re-match,
 * re-quantify or exclude each one. Every edit goes into a RecipeOverrideStore, and any change to
 * its text starts a reload. The reload sends the serialized overrides to the OverrideCache and
 * loads a fresh analysis, and a generation counter discards loads that a newer one has replaced.
 * Saving moves to a summary page once the analysis has totals. Otherwise it first asks to exclude
 * the rows that are still flagged and reloads. OK turns the summary's values, the servings and the
 * serialized overrides into Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recipes
{
    /// Reviews how a recipe's ingredients map to nutrition data: each row can be re-matched, given a
    /// different amount or excluded, and once the recipe is resolved the computed values are shown
    /// for confirmation.
    public partial class NutritionOverrideDialog : DialogWindow
    {
        private readonly string recipeName;
        private readonly RecipeOverrideStore overrides;
        private readonly OverrideCache overrideCache;
        private readonly RecipeFieldsEditor servingsInput;
        /// <summary>
        /// Holds the formatted totals shown on the summary page and handed to servingsInput.
        /// OnOkClick builds Result from it, so its amounts are what the dialog returns.
        /// </summary>
        private readonly RecipeDraft2 summaryDraft = new RecipeDraft2();

        /// <summary>
        /// Starts above zero because the constructor replaces non-positive input with 1. Later it
        /// follows the servings editor through OnServingsChanged.
        /// </summary>
        private double selectedServings;
        /// <summary>
        /// Null until a cached or loaded result exists; a result whose Totals is null is treated as
        /// not yet resolved.
        /// </summary>
        private RecipeAnalysisResult analysis;

        /// Bumped on every reload so that a superseded load discards its result.
        private int loadGeneration;
        /// <summary>
        /// Set by OnSaveClick after it excludes flagged rows, so the reload that follows can go on
        /// to the summary page without another click.
        /// </summary>
        private bool saveAfterReload;
        private System.Collections.Generic.List<IngredientRow2> rows = new System.Collections.Generic.List<IngredientRow2>();
        /// <summary>
        /// Starts true so the loading panel shows until a cached result is found or the first load
        /// finishes.
        /// </summary>
        private bool isLoading = true;

        /// <summary>
        /// Assigned only in OnOkClick; stays null when the dialog is cancelled.
        /// </summary>
        public NutrientSet Result { get; private set; }

        public NutritionOverrideDialog(string recipeName, double servings, string overrideText, OverrideCache cache)
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(resetButton, ResourceStrings.Lookup(80625));
            AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(80539));
            AutomationExtensions.SetAutomationId(emptyView, ResourceStrings.Lookup(80525));
            AutomationExtensions.SetAutomationId(saveButton, ResourceStrings.Lookup(80512));
            AutomationExtensions.SetAutomationId(summaryText, ResourceStrings.Lookup(80554));
            AutomationExtensions.SetAutomationId(rowsPanel, ResourceStrings.Lookup(80212));
            AutomationExtensions.SetAutomationId(okButton, ResourceStrings.Lookup(80250));
            Configure(Strings.IngredientsText, 560, 680);
            ResizeMode = ResizeMode.CanResize;

            this.recipeName = recipeName ?? "";
            // For example, servings of 0 or -2 become 1, so per-serving division later never uses
            // a non-positive count.
            selectedServings = servings > 0 ? servings : 1d;
            overrides = new RecipeOverrideStore(overrideText);
            overrideCache = cache;
            // A cache hit lets the rows render at once, before the reload in WindowLoaded. A null
            // state stands for "no overrides", matching what ReloadAsync passes.
            analysis = cache.FindCachedResult(this.recipeName, overrides.IsEmpty ? null : overrides.ToOverrideState());
            if (analysis != null)
            {
                rows = IngredientRow2.Rows(analysis, overrides);
                isLoading = false;
            }

            // The editor reads servings through this delegate, so it always sees the current
            // selectedServings.
            servingsInput = new RecipeFieldsEditor(true) { DefaultServings = GetSelectedServings };
            servingsInput.ServingsChanged += OnServingsChanged;
            servingsHost.Content = servingsInput;

            // ShowRowsPage ends in UpdateRowsState, which builds the row buttons only when a
            // cached result cleared isLoading.
            ShowRowsPage();
        }

        protected override void WindowLoaded(object a, System.Windows.RoutedEventArgs b)
        {
            base.WindowLoaded(a, b);
            // Reloads even after a cache hit; the task is not awaited, so the window finishes
            // loading first.
            ReloadAsync();
        }

        private async Task ReloadAsync()
        {
            // If an edit starts reload 2 while reload 1 is still awaiting, reload 1 finds 1 != 2
            // when it resumes and returns without touching any state.
            int generation = ++loadGeneration;
            isLoading = true;
            UpdateRowsState();

            string name = recipeName;
            double servings = selectedServings;
            Paprika.Shared.Nutrition.RecipeOverrideState state = overrides.IsEmpty ? null : overrides.ToOverrideState();
            // The cache receives the serialized overrides before LoadAsync, so the load uses the
            // same override text as the state passed with it.
            overrideCache.SetOverride(overrides.Serialize());
            RecipeAnalysisResult result = await overrideCache.LoadAsync(name, servings, state);
            if (generation != loadGeneration)
            {
                return;
            }

            analysis = result;
            rows = IngredientRow2.Rows(result, overrides);
            isLoading = false;
            UpdateRowsState();

            // When totals arrived, saving ends on the summary. When they did not, the
            // still-flagged rows are excluded and another reload runs. This repeats until none
            // remain, and the flag is cleared then.
            if (saveAfterReload)
            {
                if (analysis?.Totals != null)
                {
                    saveAfterReload = false;
                    ShowSummary();
                }
                else if (!ExcludeFlaggedRows())
                {
                    saveAfterReload = false;
                }
            }
        }

        /// Excludes every row that still needs attention; returns false when there was none.
        private bool ExcludeFlaggedRows()
        {
            // Rows whose CanEdit is true count as still needing attention.
            List<IngredientRow2> flagged = rows.Where(row => row.CanEdit).ToList();
            foreach (IngredientRow2 row in flagged)
            {
                overrides.Update(row.GroupName, row.IngredientName, entry => entry.Excluded = true);
            }
            // The overrides are updated before this check, but an empty list changes nothing, so
            // false means no reload was started.
            if (flagged.Count == 0)
            {
                return false;
            }
            // Not awaited: true means a reload is in flight, not that it has finished.
            ReloadAsync();
            return true;
        }

        private bool NoIncludedRows
        {
            // True when no row is both editable and included, including when nothing is editable;
            // Save is disabled and ignored in that case.
            get { return !rows.Any(row => row.IsEditable && !row.Excluded); }
        }

        private void ApplyChange(Action<RecipeOverrideStore> change)
        {
            // The text is compared before and after, so an edit that leaves the overrides
            // unchanged, such as a closed dialog with no changes, triggers no reload.
            string before = overrides.ToText;
            change(overrides);
            if (overrides.ToText != before)
            {
                ReloadAsync();
            }
        }

        private void ShowRowsPage()
        {
            Header = Strings.IngredientsText;
            UIElementExtensions.SetVisible(contentGrid, true);
            UIElementExtensions.SetVisible(actionsScroller, false);
            // The rows page and the summary page share the window; each one toggles the same
            // controls, and only one of saveButton and okButton is visible and default at a time.
            UIElementExtensions.SetVisible(resetButton, false);
            UIElementExtensions.SetVisible(saveButton, true);
            saveButton.IsDefault = true;
            UIElementExtensions.SetVisible(okButton, false);
            okButton.IsDefault = false;
            UpdateRowsState();
        }

        private void UpdateRowsState()
        {
            UIElementExtensions.SetVisible(loadingPanel, isLoading);
            UIElementExtensions.SetVisible(emptyView, !isLoading && rows.Count == 0);
            // The empty view's wording depends on whether the nutrition engine is available.
            if (!isLoading && rows.Count == 0)
            {
                bool available = NutritionEngine.Instance.IsAvailable;
                emptyView.Title = available ? Strings.CategorySearchText : Strings.YieldText;
                emptyView.Description = available ? Strings.ServingsLabelText : Strings.CalorieText;
            }
            UIElementExtensions.SetVisible(rowsScroller, !isLoading && rows.Count > 0);
            // Matches the guard at the start of OnSaveClick.
            saveButton.IsEnabled = !isLoading && rows.Count > 0 && !NoIncludedRows;
            if (!isLoading)
            {
                BuildRows();
            }
        }

        private void BuildRows()
        {
            rowsPanel.Children.Clear();
            // Rebuilt from scratch on every state update, so the buttons always reflect the latest
            // rows and overrides.
            foreach (List<IngredientRow2> group in GroupRows(rows))
            {
                // A single-row group is one unindented button labelled with its group name. A
                // larger group gets a header and indented buttons labelled by ingredient name.
                if (group.Count == 1)
                {
                    rowsPanel.Children.Add(CreateRowButton(group[0], group[0].GroupName, false));
                }
                else
                {
                    rowsPanel.Children.Add(new TextBlock { Text = group[0].GroupName, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 8, 6, 2) });
                    foreach (IngredientRow2 row in group)
                    {
                        rowsPanel.Children.Add(CreateRowButton(row, row.IngredientName, true));
                    }
                }
            }
        }

        /// Groups consecutive rows that share a group name.
        private static List<List<IngredientRow2>> GroupRows(List<IngredientRow2> source)
        {
            var groups = new List<List<IngredientRow2>>();
            foreach (IngredientRow2 row in source)
            {
                // Only neighbours are merged: group names A, A, B, A give [A, A], [B], [A].
                if (groups.Count > 0 && groups[groups.Count - 1][0].GroupName == row.GroupName)
                {
                    groups[groups.Count - 1].Add(row);
                }
                else
                {
                    groups.Add(new List<IngredientRow2> { row });
                }
            }
            return groups;
        }

        private UIElement CreateRowButton(IngredientRow2 row, string label, bool indented)
        {
            var title = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            if (row.Excluded)
            {
                title.TextDecorations = TextDecorations.Strikethrough;
            }

            var chips = new WrapPanel();
            string quantity = row.Quantity?.Trim() ?? "";
            string unit = row.Unit?.Trim() ?? "";
            // Excluded and non-editable rows get a single status chip. Other rows show their
            // quantity, unit and ingredient name, then a separator and a chip for the match.
            if (row.Excluded)
            {
                chips.Children.Add(CreateChip(Strings.ProteinText, Gray, ResourceStrings.Lookup(80130)));
            }
            else if (!row.IsEditable)
            {
                chips.Children.Add(CreateChip(Strings.FatText, Gray, ResourceStrings.Lookup(80190)));
            }
            else
            {
                if (quantity.Length > 0)
                {
                    chips.Children.Add(CreateChip(quantity, Gray, null));
                }
                if (unit.Length > 0)
                {
                    chips.Children.Add(CreateChip(unit, Gray, null));
                }
                chips.Children.Add(CreateChip(row.IngredientName, Gray, null));
                chips.Children.Add(new TextBlock { Text = ResourceStrings.Lookup(80174), Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) });
                // A fixed match shows its name in gray plus a status chip. An unfixed match is
                // green if preselected, otherwise orange. No match gives an orange chip.
                if (row.Ingredient != null && row.IsFixed)
                {
                    chips.Children.Add(CreateChip(row.Ingredient.Name, Gray, null));
                    chips.Children.Add(CreateChip(Strings.ProteinText, Gray, ResourceStrings.Lookup(80130)));
                }
                else if (row.Ingredient != null)
                {
                    chips.Children.Add(CreateChip(row.Ingredient.Name, row.IsPreselected ? Green : Orange, null));
                }
                else
                {
                    chips.Children.Add(CreateChip(Strings.CarbohydrateText, Orange, ResourceStrings.Lookup(80170)));
                }
            }

            var content = new StackPanel();
            content.Children.Add(title);
            content.Children.Add(chips);

            var chevron = new TextBlock { Text = ResourceStrings.Lookup(80166), FontFamily = GlyphFontFamily, FontSize = 10, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(chevron, Dock.Right);
            dock.Children.Add(chevron);
            dock.Children.Add(content);

            var button = new Telerik.Windows.Controls.RadButton { Content = dock, IsBackgroundVisible = false };
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(6, 6, 6, 2);
            button.Margin = new Thickness(indented ? 16 : 0, 0, 0, 2);
            button.Opacity = row.Excluded ? 0.55 : 1d;
            AutomationProperties.SetName(button, label);
            AutomationExtensions.SetAutomationId(button, ResourceStrings.Lookup(80162));
            // The lambda captures this row, so the button edits the row it was built for even
            // after rows is replaced.
            button.Click += (sender, e) => EditRow(row);
            return button;
        }

        private static Border CreateChip(string text, Color color, string glyph = null)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            if (glyph != null)
            {
                panel.Children.Add(new TextBlock { Text = glyph, FontFamily = GlyphFontFamily, Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            }
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });

            var border = new Border();
            border.Child = panel;
            border.CornerRadius = new CornerRadius(6);
            border.Padding = new Thickness(8, 3, 8, 3);
            border.Margin = new Thickness(0, 0, 6, 6);
            // The same hue as the glyph, at alpha 56 of 255 (about 22%), as a tinted background.
            border.Background = new SolidColorBrush(Color.FromArgb(56, color.R, color.G, color.B));
            return border;
        }

        /// <summary>
        /// Runs after the line-item dialog closes, whatever way it was closed; ApplyChange then
        /// decides whether anything changed.
        /// </summary>
        private async void EditRow(IngredientRow2 row)
        {
            var dialog = new LineItemDialog(row) { Owner = System.Windows.Window.GetWindow(this) };
            await dialog.ShowDialogAsync();
            ApplyChange(store =>
            {
                // The match id is set only when an item was picked. Quantity and unit are both
                // overwritten, with null stored as "", only when one of them differs from the row.
                store.Update(row.GroupName, row.IngredientName, entry =>
                {
                    if (dialog.PickedItem != null)
                    {
                        entry.FdcId = NutritionEngine.ParseFdcId(dialog.PickedItem.Id);
                    }
                    if (dialog.Quantity != row.Quantity || dialog.Notes != row.Unit)
                    {
                        entry.Quantity = dialog.Quantity ?? "";
                        entry.Unit = dialog.Notes ?? "";
                    }
                });
                // For an included row, IsTaxable marks it excluded and skips ApplySelection for
                // this edit.
                if (dialog.IsTaxable && !row.Excluded)
                {
                    store.Update(row.GroupName, row.IngredientName, entry => entry.Excluded = true);
                    return;
                }
                // ApplySelection runs when an item was picked, or when an excluded row is edited
                // with IsTaxable off. It gets the analysis from before the reload this edit
                // triggers.
                if (dialog.PickedItem != null || row.Excluded && !dialog.IsTaxable)
                {
                    store.ApplySelection(row, analysis);
                }
            });
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (isLoading || rows.Count == 0 || NoIncludedRows)
            {
                return;
            }
            if (analysis?.Totals != null)
            {
                ShowSummary();
                return;
            }

            // Only reached when there are no totals yet; the count of rows still needing attention
            // goes into the confirmation message.
            List<IngredientRow2> pending = rows.Where(row => row.CanEdit).ToList();
            if (pending.Count == 0)
            {
                return;
            }
            string message = Strings.FormatTotalCount(pending.Count);
            if (!await UIElementExtensions.ConfirmAsync(this, message, Strings.SodiumText, Strings.SugarText, Strings.PrivacyText))
            {
                return;
            }
            // Always true here because pending is non-empty; the reload it started reads the flag
            // when it completes.
            saveAfterReload = ExcludeFlaggedRows();
        }

        private void ShowSummary()
        {
            Header = Strings.NotesPlaceholderText;
            UIElementExtensions.SetVisible(contentGrid, false);
            UIElementExtensions.SetVisible(actionsScroller, true);
            UIElementExtensions.SetVisible(resetButton, true);
            UIElementExtensions.SetVisible(saveButton, false);
            saveButton.IsDefault = false;
            UIElementExtensions.SetVisible(okButton, true);
            okButton.IsDefault = true;

            // Null totals get a fixed message. Complete totals with notes list the note names.
            // Otherwise the text is hidden because it is empty.
            Recipe totals = analysis?.Totals;
            if (totals == null)
            {
                summaryText.Text = Strings.FiberText;
            }
            else if (totals.IsComplete && totals.Notes.Count > 0)
            {
                summaryText.Text = string.Format(Strings.CholesterolText, JoinNames(totals.Notes));
            }
            else
            {
                summaryText.Text = "";
            }
            UIElementExtensions.SetVisible(summaryText, summaryText.Text.Length > 0);

            // Title and yield are cleared, and the draft carries only servings and nutrient
            // amounts.
            summaryDraft.Title = "";
            summaryDraft.Yield = "";
            summaryDraft.Servings = selectedServings;
            UpdateSummaryValues();
        }

        private void UpdateSummaryValues()
        {
            // With no totals, values is null and every field is set to "".
            NutrientSet values = analysis?.Totals != null ? NutritionEngine.ComputeNutrition(analysis.Totals, selectedServings) : null;
            foreach (NutritionField field in IngredientUnits.AllUnits)
            {
                double? value = values?.GetValue(field);
                summaryDraft.SetAmount(field, value.HasValue ? IngredientUnits.FormatRoundedNumber(value.Value, null) : "");
            }
            // Assigning the draft again pushes the recomputed amounts into the editor.
            servingsInput.CurrentRecipe = summaryDraft;
        }

        private void OnResetClick(object sender, RoutedEventArgs e)
        {
            // Returns to the rows without clearing overrides or the current analysis.
            ShowRowsPage();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            NutrientSet result = summaryDraft.ToRecipeData();
            result.Servings = selectedServings;
            // The serialized overrides travel with the result so the caller can keep the user's
            // per-ingredient choices.
            result.Overrides = overrides.Serialize();
            Result = result;
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// For ["a", "b", "c"], "a" and "b" are joined with the separator and then formatted with
        /// "c" as the final item.
        /// </summary>
        private static string JoinNames(IReadOnlyList<string> names)
        {
            if (names.Count == 0)
            {
                return "";
            }
            if (names.Count == 1)
            {
                return names[0];
            }
            return string.Format(Strings.StorageText, string.Join(ResourceStrings.Lookup(79950), names.Take(names.Count - 1)), names[names.Count - 1]);
        }
    }
}
