/*
 * Builds a recipe form in code: a three-column grid of label, editor and optional unit text. The
 * rows are for servings, title, yield and one box for each field in IngredientUnits.AllUnits.
 * Assigning CurrentRecipe copies the recipe into the boxes through RefreshFromRecipe. The updating
 * flag keeps the change events that this copy raises from writing back. User edits pass through
 * ApplyEdit, which writes to the recipe and raises ValuesChanged. Edits made while no recipe is
 * assigned are ignored. A servings change either just stores the new count or, with
 * ScaleIngredients, rescales the recipe and reloads every box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes;

public class RecipeFieldsEditor : UserControl
{
    private readonly TextBox titleBox;
    private readonly TextBox yieldBox;
    private readonly RadNumericUpDown servingsBox;
    private readonly TextBlock servingsLabel;
    private RecipeDraft2? recipe;
    /// <summary>
    /// True only while RefreshFromRecipe copies values into the boxes; the handlers check it so
    /// programmatic updates don't edit the recipe or raise events.
    /// </summary>
    private bool updating;
    private bool scaleIngredients;
    /// <summary>
    /// One box per field from IngredientUnits.AllUnits. The automation-id lines below index fixed
    /// fields, so the constructor throws KeyNotFoundException if AllUnits lacks any of them.
    /// </summary>
    private readonly Dictionary<NutritionField, TextBox> nutrientBoxes = new();

    // Servings used when the recipe has none saved.
    public Func<double> DefaultServings { get; set; } = () => 1;

    // When set, changing servings rescales the recipe instead of just
    // relabeling the value.
    public bool ScaleIngredients
    {
        get => scaleIngredients;
        set => scaleIngredients = value;
    }

    /// <summary>
    /// Raised only for servings changes, always together with ValuesChanged.
    /// </summary>
    public event EventHandler? ServingsChanged;
    public event EventHandler? ValuesChanged;

    /// <summary>
    /// With showServings false the servings box is still created and wired, but it gets no grid
    /// row. Columns are label (star), editor (150) and unit (40).
    /// </summary>
    public RecipeFieldsEditor(bool showServings)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        servingsLabel = Label(Strings.Servings);
        // Whole numbers from 1 to 9999.
        servingsBox = new RadNumericUpDown
        {
            Minimum = 1,
            Maximum = 9999,
            SmallChange = 1,
            NumberDecimalDigits = 0,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 2, 0, 2)
        };
        AutomationProperties.SetName(servingsBox, Strings.Servings);
        servingsBox.ValueChanged += ServingsBox_ValueChanged;
        if (showServings)
            Edit(grid, servingsLabel, servingsBox, null);

        titleBox = new TextBox { Margin = new Thickness(8, 2, 0, 2) };
        AutomationProperties.SetName(titleBox, Strings.DirectionsText);
        titleBox.TextChanged += TitleBox_TextChanged;
        Edit(grid, Label(Strings.DirectionsText), titleBox, null);
        // The title has no unit, so its box also takes the unit column.
        Grid.SetColumnSpan(titleBox, 2);


        yieldBox = CreateValueBox(Strings.PrepTimeText);
        yieldBox.TextChanged += YieldBox_TextChanged;
        Edit(grid, Label(Strings.PrepTimeText), yieldBox, ResourceStrings.Lookup(80066));


        foreach (var item in IngredientUnits.AllUnits)
        {
            var name = IngredientUnits.GetUnitSymbol(item);
            var box = CreateValueBox(name);
            // Each iteration's lambda captures its own item and box, so every box writes only its
            // own field, through ApplyEdit.
            box.TextChanged += (_, _) => ApplyEdit(() => recipe!.SetAmount(item, box.Text));
            nutrientBoxes[item] = box;
            // Volume-like fields get an indented label. The enum's default value gets no unit
            // text.
            Edit(grid, Label(name, IngredientUnits.IsVolumeLike(item)), box,
                item == default ? null : IngredientUnits.GetUnitSuffix(item));
        }


        AutomationExtensions.SetAutomationId(titleBox, ResourceStrings.Lookup(80034));
        AutomationExtensions.SetAutomationId(yieldBox, ResourceStrings.Lookup(78628));
        AutomationExtensions.SetAutomationId(servingsBox, ResourceStrings.Lookup(78786));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Calcium], ResourceStrings.Lookup(78825));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Magnesium], ResourceStrings.Lookup(78729));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Calories], ResourceStrings.Lookup(78764));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Fiber], ResourceStrings.Lookup(78345));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.VitaminA], ResourceStrings.Lookup(85060));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Zinc], ResourceStrings.Lookup(85093));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Carbohydrates], ResourceStrings.Lookup(85005));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Sodium], ResourceStrings.Lookup(85028));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Water], ResourceStrings.Lookup(85247));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Iron], ResourceStrings.Lookup(85216));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.SaturatedFat], ResourceStrings.Lookup(85127));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Sugar], ResourceStrings.Lookup(85156));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Protein], ResourceStrings.Lookup(84810));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.TotalFat], ResourceStrings.Lookup(84836));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.VitaminC], ResourceStrings.Lookup(84745));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.TransFat], ResourceStrings.Lookup(84777));
        AutomationExtensions.SetAutomationId(nutrientBoxes[NutritionField.Potassium], ResourceStrings.Lookup(84938));
        Content = grid;
    }

    /// <summary>
    /// The setter always refreshes, but a null value makes the refresh return at once, so the boxes
    /// keep their old text.
    /// </summary>
    public RecipeDraft2? CurrentRecipe
    {
        get => recipe;
        set
        {
            recipe = value;
            RefreshFromRecipe();
        }
    }

    public void RefreshFromRecipe()
    {
        if (recipe == null)
            return;
        updating = true;
        try
        {
            titleBox.Text = recipe.Title;
            yieldBox.Text = recipe.Yield;
            foreach (var entry in nutrientBoxes) entry.Value.Text = recipe.GetAmount(entry.Key);
            // Falls back to DefaultServings when the recipe has no saved servings. The
            // ValueChanged this raises is ignored because updating is set.
            servingsBox.Value = recipe.Servings ?? DefaultServings();
        }
        finally
        {
            // The finally clears the flag even if a recipe getter throws; otherwise every later
            // edit would be dropped.
            updating = false;
        }
    }

    private void ApplyEdit(Action edit)
    {
        if (updating || recipe == null)
            return;
        edit();
        ValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ServingsBox_ValueChanged(object? sender, RadRangeBaseValueChangedEventArgs e)
    {
        // A cleared box has a null Value and is ignored.
        if (updating || recipe == null ||
            servingsBox.Value is not { } val)
            return;
        if (ScaleIngredients)
        {
            // Passes the new count and the old one. Going from 4 to 6 passes (6, 4); with no saved
            // servings and the default of 1, it passes (6, 1). The refresh then reloads the boxes
            // with the recipe's values after SetServings.
            recipe.SetServings(val, recipe.Servings ?? DefaultServings());
            RefreshFromRecipe();
        }
        else recipe.Servings = val;
        ServingsChanged?.Invoke(this, EventArgs.Empty);
        ValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    private static TextBlock Label(string text, bool indent = false)
    {
        return new TextBlock
        {
            Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(indent ? 16 : 0, 2, 0, 2),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
    }

    private static TextBox CreateValueBox(string name)
    {
        var box = new TextBox
        {
            TextAlignment = TextAlignment.Right, Margin = new Thickness(8, 2, 0, 2)
        };
        AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>
    /// Appends an auto-height row with the label in column 0, the editor in column 1 and, if a unit
    /// is given, its text in column 2. It returns the new row's index.
    /// </summary>
    private static int Edit(Grid grid, TextBlock label, FrameworkElement editor, string? unit)
    {
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(label, row);
        grid.Children.Add(label);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);
        if (unit != null)
        {
            var unitText = new TextBlock
            {
                Text = unit, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetRow(unitText, row);
            Grid.SetColumn(unitText, 2);
            grid.Children.Add(unitText);
        }

        return row;
    }

    private void TitleBox_TextChanged(object? sender, TextChangedEventArgs e) => ApplyEdit(ApplyTitle);

    /// <summary>
    /// The ! relies on ApplyEdit having already returned when recipe is null.
    /// </summary>
    private void ApplyTitle() => recipe!.Title = titleBox.Text;

    private void YieldBox_TextChanged(object? sender, TextChangedEventArgs e) => ApplyEdit(ApplyYield);

    private void ApplyYield() => recipe!.Yield = yieldBox.Text;
}
