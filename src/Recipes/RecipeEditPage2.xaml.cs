/*
 * Recipe editor page that points the base editor's abstract text box, combo box and rating
 * properties at its own XAML fields and gives each control an automation name. It counts pending
 * photos as unsaved changes, and it saves those photos before handing off to the base save. A
 * prompt maps a dialog choice onto an item state, and ApplyChanges merges imported data into the
 * shared Document. A Telerik image-editor tool records the start and end points of a drag as a
 * rectangle.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Media.Imaging.Tools;

namespace Recipes {
   /// <summary>
   /// Interaction logic for RecipeEditPage2.xaml
   /// </summary>
   public partial class RecipeEditPage2 : RecipeEditor2 {
      /// <summary>
      /// When null, saving skips the photo step and HasChanges relies on the base check alone.
      /// </summary>
      public PhotoEditorView CurrentRecipe { set; get; } = null;
      /// <summary>
      /// Set only while SavePhotosAsync runs, so a second save request during that await is
      /// ignored.
      /// </summary>
      private bool _savingPhotos = false;
      public RecipeEditPage2() {
         InitializeComponent();
         // Give each control a UI Automation name so accessibility tools and UI tests can find it
         // by a readable label.
         AutomationExtensions.SetAutomationName(cancelButton, "Undo View Changes");
         AutomationExtensions.SetAutomationName(CookTextBox, "Cook Time");
         AutomationExtensions.SetAutomationName(descriptionItem, "Show recipe categories");
         AutomationExtensions.SetAutomationName(DescriptionTextBox, "Recipe description");
         AutomationExtensions.SetAutomationName(DirectionsTextBox, "Recipe directions");
         AutomationExtensions.SetAutomationName(NotesItem, "Notes to cook");
         AutomationExtensions.SetAutomationName(NotesTextBox, "Recipe Notes");
         AutomationExtensions.SetAutomationName(nutritionItem, "Recipe Nutrition Facts");
         AutomationExtensions.SetAutomationName(NutritionTextBox, "Recipe Nutrition Facts Text");
         AutomationExtensions.SetAutomationName(PrepTextBox, "Prep time");
         AutomationExtensions.SetAutomationName(saveButton, "Save Changes to this recipe");
         AutomationExtensions.SetAutomationName(SourceTextBox, "Recipe Source");
         AutomationExtensions.SetAutomationName(TotalTextBox, "Total Cook Time");
         AutomationExtensions.SetAutomationName(IngredientsTextBox, "Recipe Ingredients");
         AutomationExtensions.SetAutomationName(NameTextBox, "Recipe Name");
         AutomationExtensions.SetAutomationName(ServingsTextBox, "Servings Made");
      }
      /// <summary>
      /// These overrides let the base editor read and write this page's XAML fields without knowing
      /// their names.
      /// </summary>
      protected override TextBox PrepTextBox => prepField;
      protected override TextBox CookTextBox => cookField;
      protected override TextBox TotalTextBox => totalField;
      protected override TextBox ServingsTextBox => ServingsField;
      protected override TextBox SourceTextBox => SourceField;
      protected override TextBox NameTextBox => nameField;
      protected override TextBox IngredientsTextBox => ingredientsField;
      protected override TextBox DescriptionTextBox => descriptionField;
      protected override TextBox DirectionsTextBox => directionsField;
      protected override TextBox NotesTextBox => notesField;
      protected override TextBox NutritionTextBox => nutritionField;
      protected override RadComboBox DifficultyComboBox => DifficultyField;
      protected override RadRating Rating => RatingField;
      protected override void ControlLoaded(object sender, RoutedEventArgs e) {
         base.ControlLoaded(sender, e);
         UpdateFields();
      }
      /// <summary>
      /// Pending photos count as changes even when no text field differs.
      /// </summary>
      protected override bool HasChanges() => (CurrentRecipe?.HasPhotos ?? false) || base.HasChanges();
      public async Task<ItemState?> PickDifficultyAsync() {
         // Pull the typed text into Document first so HasBasicInfo judges what the user sees.
         UpdateRecipeFromTextFields();
         if (!Document.HasBasicInfo) {
            return ItemState.Active; //no need to prompt if it's not valid.
         }
         var result = await ChoiceDialog.ShowAsync(Window.GetWindow(this),
                     Strings.WeeksText,
                     Strings.MonthsText,
                     Strings.YearsText,
                     Strings.StarsText,
                     false);
         // A dismissed dialog returns no value, so the caller gets null. Index 0 gives Active, 1
         // gives Archived, and any other index also gives null.
         if (!result.HasValue) return null;
         return result.Value switch {
            0 => ItemState.Active,
            1 => ItemState.Archived,
            _ => null,
         };
      }
      public void ApplyChanges(RecipeCollection Data, ItemState r) {
         // Sync the fields into Document before the import, then refresh them so the form shows
         // the merged result.
         UpdateRecipeFromTextFields();
         Document.ApplyImport(Data, r);
         UpdateFields();
      }
      public void ClearForm() {
         NameTextBox.Clear();
         ServingsTextBox.Clear();
         PrepTextBox.Clear();
         CookTextBox.Clear();
         TotalTextBox.Clear();
         SourceTextBox.Clear();
         IngredientsTextBox.Clear();
         DirectionsTextBox.Clear();
         NotesTextBox.Clear();
         NutritionTextBox.Clear();
         DescriptionTextBox.Clear();
         // Categories get a fresh empty list instead of being cleared in place.
         Rating.Value = 0;
         Document.Categories = new List<RecipeCategory>();
      }

      public void TriggerSave() {
         // Runs the same path as a click, including the reentrancy guards.
         SaveClicked(saveButton, new RoutedEventArgs());
      }

      protected override async void SaveClicked(object sender, RoutedEventArgs e) {
         // Both flags are checked, so a click during photo saving or during the base save does
         // nothing.
         if (IsSaving || _savingPhotos) return;
         if (CurrentRecipe != null) {
            _savingPhotos = true;
            try {
               await CurrentRecipe.SavePhotosAsync();
            } finally {
               // Reset in finally so a failed photo save does not block later saves. The exception
               // still skips base.SaveClicked.
               _savingPhotos = false;
            }
         }
         base.SaveClicked(sender, e);
      }
   }

   public class RectangleSelectionTool : SelectionTool {
      RadImageEditor Editor;
      public Rect? SelectedRect {
         get {
            // No rectangle is available until one drag has both started and ended.
            if (_StartPoint == null || _EndPoint == null) return null;
            // Rect(Point, Point) spans both corners in any drag direction. For example, start
            // (50,40) and end (10,10) give X=10, Y=10, width 40 and height 30.
            return new Rect(_StartPoint.Value, _EndPoint.Value);
         }
      }

      Point? _StartPoint = null;
      Point? _EndPoint = null;
      public override void AttachUI(ToolInitInfo toolInitInfo) {
         base.AttachUI(toolInitInfo);
         Editor = toolInitInfo.ImageEditor;
         // The tool has no settings panel to show, so the editor's container is hidden while it is
         // attached.
         Editor.ToolSettingsContainer.Hide();
      }
      protected override void StartDraw(Point point) {
         base.StartDraw(point);
         _StartPoint = point;
      }
      protected override void EndDraw(Point point) {
         base.EndDraw(point);
         _EndPoint = point;
      }
   }

}
