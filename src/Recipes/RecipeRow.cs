/*
 * Wraps a Recipe4 as a list row: most recipe fields are read-only pass-through properties, while
 * Location, IsMarked, IsChecked and Cookbook hold row-level state. Only IsChecked is set through
 * the base SetField; the other setters assign their field directly.
 */
namespace Recipes;

public class RecipeRow : ObservableModel {
    private          Recipe4          recipe;
    public Recipe4 Recipe {
        get {
            return this.recipe;
        }
        set {
            // Every pass-through getter below reads this, so it must be set before they are read;
            // replacing it goes through no SetField call.
            this.recipe = value;
        }
    }
    private          String           location;
    public String Location {
        get {
            return this.location;
        }
        set {
            this.location = value;
        }
    }
    private          Boolean          isMarked;
    public Boolean IsMarked {
        get {
            return this.isMarked;
        }
        set {
            this.isMarked = value;
        }
    }
    private          Boolean          isChecked;
    /// <summary>
    /// Gets or sets a value indicating whether this
    /// <see cref = "RecipeRow" /> is checked.
    /// </summary>
    /// <value><c>true</c> if checked; otherwise, <c>false</c>.</value>
    public Boolean IsChecked {
        get {
            return this.isChecked;
        }
        set {
            // SetField receives the property name from a resource lookup instead of a literal.
            this.SetField(ref this.isChecked, value, ResourceStrings.Lookup(93249));
        }
    }
    public String Name {
        get {
            return this.Recipe.DisplayName;
        }
    }
    public String Ingredients {
        get {
            return this.Recipe.PrepTime;
        }
    }
    public String Instructions {
        get {
            return this.Recipe.CookTime;
        }
    }
    public String TotalTime {
        get {
            return this.Recipe.TotalTime;
        }
    }
    public String Servings {
        get {
            return this.Recipe.Servings;
        }
    }
    public String Difficulty {
        get {
            // The raw Difficulty value is passed through Strings.MapSpecialValueToKey before
            // display.
            return Strings.MapSpecialValueToKey(this.Recipe.Difficulty);
        }
    }
    public Double Rating {
        get {
            return this.Recipe.Rating;
        }
    }
    public String Source {
        get {
            return this.Recipe.Source;
        }
    }
    public String Categories {
        get {
            return this.Recipe.Categories;
        }
    }
    /// <summary>
    /// Set separately on the row, not read from Recipe.
    /// </summary>
    private          String           cookbook;
    public String Cookbook {
        get {
            return this.cookbook;
        }
        set {
            this.cookbook = value;
        }
    }
    public String Created {
        get {
            var nullable = this.Recipe.Created;
            // A missing date gives null instead of an empty string; otherwise the date is
            // formatted with the current culture's short date pattern.
            if(nullable.HasValue == false) {
                return null;
            }
            return nullable.GetValueOrDefault().ToShortDateString();
        }
    }
}
