/*
 * Represents one ingredient line of a recipe draft as an immutable value: an Index and Length, an
 * optional label and gram weight, an enabled flag and optional quantity and unit texts. Equality
 * and hashing cover all seven fields plus the runtime type, so entries built from the same values
 * compare equal and can key a dictionary. ToString lists each member after its own looked-up
 * label.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
namespace Recipes;
public sealed class IngredientEntry:IEquatable<IngredientEntry>
{
#region Properties
    private readonly int index;
    private readonly int length;
    private readonly string?label;
    private readonly decimal?grams;
    private readonly bool isEnabled;
    private readonly ValueText?quantity;
    private readonly ValueText?unit;
    /// <summary>
    /// Returns the runtime type; Equals requires both sides to share it, and GetHashCode seeds its
    /// hash with it.
    /// </summary>
    private Type EqualityContract=>GetType();
    public int Index{get=>index;init=>index=value;}
    public int Length{get=>length;init=>length=value;}
    public string? Label{get=>label;init=>label=value;}
    public decimal?Grams{get=>grams;init=>grams=value;}
    public bool IsEnabled{get=>isEnabled;init=>isEnabled=value;}
    public ValueText?Quantity{get=>quantity;init=>quantity=value;}
    public ValueText?Unit{get=>unit;init=>unit=value;}
#endregion Properties
#region Constructors
    /// <summary>Initializes a new instance of the <see cref="IngredientEntry"></see> class.</summary>
    public IngredientEntry(int index,int length,string? label=default,decimal?grams=default,bool isEnabled=default,ValueText?quantity=default,ValueText?unit=default)
    {
        this.index=index;
        this.length=length;
        this.label=label;
        this.grams=grams;
        // isEnabled defaults to false, so an entry built from only an index and length starts
        // disabled.
        this.isEnabled=isEnabled;
        this.quantity=quantity;
        this.unit=unit;
    }
#endregion Constructors
#region Methods
    public override string ToString()
    {
        StringBuilder sb=new StringBuilder();
        sb.Append(ResourceStrings.Lookup(41505));
        sb.Append(ResourceStrings.Lookup(41664));
        // PrintMembers always returns true, so a space always precedes the closing brace.
        if(PrintMembers(sb))
        {
            sb.Append(' ');
        }
        sb.Append('}');
        return sb.ToString();
    }
    private bool PrintMembers(StringBuilder str)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, before
        // the nested ToString calls that Append(object) makes for Quantity and Unit.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        str.Append(ResourceStrings.Lookup(47246));
        str.Append(Index.ToString());
        str.Append(ResourceStrings.Lookup(47288));
        str.Append(Length.ToString());
        str.Append(ResourceStrings.Lookup(47270));
        str.Append(Label);
        str.Append(ResourceStrings.Lookup(46933));
        str.Append(Grams.ToString());
        str.Append(ResourceStrings.Lookup(46914));
        str.Append(IsEnabled.ToString());
        str.Append(ResourceStrings.Lookup(46964));
        str.Append(Quantity);
        str.Append(ResourceStrings.Lookup(46878));
        str.Append(Unit);
        return true;
    }
    public static bool operator !=(IngredientEntry left,IngredientEntry right)
    {
        return!(left==right);
    }
    public static bool operator ==(IngredientEntry left,IngredientEntry right)
    {
        // Two null references are equal through ReferenceEquals; a null left operand with a
        // non-null right gives false, and otherwise Equals decides.
        return object.ReferenceEquals(left,right)||(left is not null&&left.Equals(right));
    }
    public override int GetHashCode()
    {
        // Each step multiplies the running hash by -1521134295 and adds the next field's hash; a
        // type hash of 1 and an index hash of 2 give -1521134293. Larger products wrap in the
        // default unchecked context.
        return ((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract)* -1521134295+EqualityComparer<int>.Default.GetHashCode(index))* -1521134295+EqualityComparer<int>.Default.GetHashCode(length))* -1521134295+EqualityComparer<string?>.Default.GetHashCode(label))* -1521134295+EqualityComparer<decimal?>.Default.GetHashCode(grams))* -1521134295+EqualityComparer<bool>.Default.GetHashCode(isEnabled))* -1521134295+EqualityComparer<ValueText?>.Default.GetHashCode(quantity))* -1521134295+EqualityComparer<ValueText?>.Default.GetHashCode(unit);
    }
    public override bool Equals(object obj)
    {
        // Any object that is not an IngredientEntry becomes null here and so compares unequal.
        return Equals(obj as IngredientEntry);
    }
    public bool Equals(IngredientEntry? other)
    {
        // Fields use their default comparers, so a Grams of 2.5m equals one of 2.50m, and Quantity
        // and Unit compare by wrapped text through ValueText.Equals.
        return object.ReferenceEquals(this,other)||other is not null&&EqualityContract==other.EqualityContract&&EqualityComparer<int>.Default.Equals(index,other.index)&&EqualityComparer<int>.Default.Equals(length,other.length)&&EqualityComparer<string?>.Default.Equals(label,other.label)&&EqualityComparer<decimal?>.Default.Equals(grams,other.grams)&&EqualityComparer<bool>.Default.Equals(isEnabled,other.isEnabled)&&EqualityComparer<ValueText?>.Default.Equals(quantity,other.quantity)&&EqualityComparer<ValueText?>.Default.Equals(unit,other.unit);
    }
    public IngredientEntry Clone()
    {
        return new IngredientEntry(this);
    }
    private IngredientEntry(IngredientEntry original)
    {
        // The copy shares the same Label string and ValueText instances with the original.
        index=original.index;
        length=original.length;
        label=original.label;
        grams=original.grams;
        isEnabled=original.isEnabled;
        quantity=original.quantity;
        unit=original.unit;
    }
    public void Deconstruct(out int index,out int length,out string? label,out decimal?grams,out bool isEnabled,out ValueText?quantity,out ValueText?unit)
    {
        index=Index;
        length=Length;
        label=Label;
        grams=Grams;
        isEnabled=IsEnabled;
        quantity=Quantity;
        unit=Unit;
    }
#endregion Methods
}
