/*
 * Wraps a single string, which may be null, as an immutable value compared and hashed by its text,
 * read and written through ValueTextConverter as a bare JSON string or null. Because that
 * converter handles null, a JSON null becomes a ValueText holding null rather than a null
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Recipes;
/// <summary>Wraps a string value that may itself be null.</summary>
[JsonConverter(typeof(ValueTextConverter))]
public sealed class ValueText:IEquatable<ValueText>
{
#region Properties
    /// <summary>The wrapped string.</summary>
    private readonly string text;
    private Type EqualityContract=>GetType();
    public string Text{get=>text;init=>text=value;}
#endregion Properties
#region Constructors
    /// <summary>Initializes a new instance of the <see cref="ValueText"></see> class.</summary>
    /// <param name="text">The string.</param>
    public ValueText(string text)
    {
        // The parameter is non-nullable, but the converter passes null, so Text may be null at run
        // time.
        this.text=text;
    }
#endregion Constructors
#region Methods
    public override string ToString()
    {
        StringBuilder sb=new StringBuilder();
        sb.Append(ResourceStrings.Lookup(41544));
        sb.Append(ResourceStrings.Lookup(41150));
        if(PrintMembers(sb))
        {
            sb.Append(' ');
        }
        sb.Append('}');
        return sb.ToString();
    }
    private bool PrintMembers(StringBuilder str)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        str.Append(ResourceStrings.Lookup(41146));
        // A null Text appends nothing after its label.
        str.Append(Text);
        return true;
    }
    public static bool operator !=(ValueText left,ValueText right)
    {
        return!(left==right);
    }
    public static bool operator ==(ValueText left,ValueText right)
    {
        return object.ReferenceEquals(left,right)||(left is not null&&left.Equals(right));
    }
    public override int GetHashCode()
    {
        // A null text hashes as 0 through the default comparer, so all null-text instances share
        // one hash.
        return EqualityComparer<Type>.Default.GetHashCode(EqualityContract)* -1521134295+EqualityComparer<string>.Default.GetHashCode(text);
    }
    public override bool Equals(object obj)
    {
        return Equals(obj as ValueText);
    }
    public bool Equals(ValueText? other)
    {
        // Text compares ordinally and case-sensitively, so "g" and "G" differ, while two null
        // texts are equal.
        return object.ReferenceEquals(this,other)||other is not null&&EqualityContract==other.EqualityContract&&EqualityComparer<string>.Default.Equals(text,other.text);
    }
    public ValueText Clone()
    {
        return new ValueText(this);
    }
    private ValueText(ValueText original)
    {
        // Strings are immutable, so sharing the reference gives a copy that no later change can
        // affect.
        text=original.text;
    }
    public void Deconstruct(out string str)
    {
        str=this.Text;
    }
#endregion Methods
}
