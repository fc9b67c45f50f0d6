/*
 * Holds a recipe draft as an immutable value: a title, a servings count defaulting to 1, an
 * optional list of IngredientEntry lines and an optional RecipeOverrideState. Equality covers
 * those four fields and the runtime type; Clone is shallow and Deconstruct follows constructor
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Paprika.Shared.Nutrition;
namespace Recipes;
public sealed class RecipeDraft:IEquatable<RecipeDraft>
{
#region Properties
    private readonly string title;
    private readonly decimal servings;
    private readonly IReadOnlyList<IngredientEntry>?lines;
    private readonly RecipeOverrideState?overrides;
    private Type EqualityContract=>GetType();
    public string Title{get=>title;init=>title=value;}
    public decimal Servings{get=>servings;init=>servings=value;}
    public IReadOnlyList<IngredientEntry>?Lines{get=>lines;init=>lines=value;}
    public RecipeOverrideState?Overrides{get=>overrides;init=>overrides=value;}
#endregion Properties
#region Constructors
    /// <summary>Initializes a new instance of the <see cref="RecipeDraft"></see> class.</summary>
    public RecipeDraft(string title,decimal Servings=1m,IReadOnlyList<IngredientEntry>?lines=default,RecipeOverrideState?overrides=default)
    {
        this.title=title;
        // The constructor's Servings parameter fills this field; nothing checks that it is
        // positive or nonzero.
        this.servings=Servings;
        this.lines=lines;
        this.overrides=overrides;
    }
#endregion Constructors
#region Methods
    public override string ToString()
    {
        StringBuilder sb=new StringBuilder();
        sb.Append(ResourceStrings.Lookup(41465));
        sb.Append(ResourceStrings.Lookup(41366));
        if(PrintMembers(sb))
        {
            sb.Append(' ');
        }
        sb.Append('}');
        return sb.ToString();
    }
    private bool PrintMembers(StringBuilder str)
    {
        // Guards against stack exhaustion before the nested Lines and Overrides ToString calls
        // run.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        str.Append(ResourceStrings.Lookup(46850));
        str.Append(Title);
        str.Append(ResourceStrings.Lookup(51682));
        str.Append(Servings.ToString());
        str.Append(ResourceStrings.Lookup(51604));
        // Appending Lines calls the list's own ToString, which for a List<T> prints its type name
        // rather than the entries; Overrides prints through its record ToString.
        str.Append(Lines);
        str.Append(ResourceStrings.Lookup(51591));
        str.Append(Overrides);
        return true;
    }
    public static bool operator !=(RecipeDraft left,RecipeDraft right)
    {
        return!(left==right);
    }
    public static bool operator ==(RecipeDraft left,RecipeDraft right)
    {
        return object.ReferenceEquals(left,right)||(left is not null&&left.Equals(right));
    }
    public override int GetHashCode()
    {
        // The lines hash comes from the list object itself, so for a List<T> it depends on the
        // instance, not the entries.
        return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract)* -1521134295+EqualityComparer<string>.Default.GetHashCode(title))* -1521134295+EqualityComparer<decimal>.Default.GetHashCode(servings))* -1521134295+EqualityComparer<IReadOnlyList<IngredientEntry>?>.Default.GetHashCode(lines))* -1521134295+EqualityComparer<RecipeOverrideState?>.Default.GetHashCode(overrides);
    }
    public override bool Equals(object obj)
    {
        return Equals(obj as RecipeDraft);
    }
    public bool Equals(RecipeDraft? other)
    {
        // Lines use the list's own Equals, so two List<T> instances holding equal entries make the
        // drafts unequal, while Overrides compares through record equality.
        return object.ReferenceEquals(this,other)||other is not null&&EqualityContract==other.EqualityContract&&EqualityComparer<string>.Default.Equals(title,other.title)&&EqualityComparer<decimal>.Default.Equals(servings,other.servings)&&EqualityComparer<IReadOnlyList<IngredientEntry>?>.Default.Equals(lines,other.lines)&&EqualityComparer<RecipeOverrideState?>.Default.Equals(overrides,other.overrides);
    }
    public RecipeDraft Clone()
    {
        return new RecipeDraft(this);
    }
    private RecipeDraft(RecipeDraft original)
    {
        title=original.title;
        servings=original.servings;
        // The clone shares the same Lines list and Overrides instance with the original.
        lines=original.lines;
        overrides=original.overrides;
    }
    public void Deconstruct(out string title,out decimal Servings,out IReadOnlyList<IngredientEntry>?lines,out RecipeOverrideState?overrides)
    {
        title=Title;
        // Servings names the out parameter here, so this.Servings is needed to read the property.
        Servings=this.Servings;
        lines=Lines;
        overrides=Overrides;
    }
#endregion Methods
}
