/*
 * Sort comparers over untyped objects. Each one casts both arguments to T, so an argument of
 * another type throws InvalidCastException. It then reads one key through its selector and
 * compares the keys ascending or, with the flag false, with the operands swapped.
 * CompositeSortComparer chains any of them into a multi-key sort.
 */
using System;

namespace Recipes;

public class BoolSortComparer<T> : System.Collections.Generic.IComparer<object>
{
    private System.Func<T, bool> keySelector;

    private bool ascending;

    public BoolSortComparer(System.Func<T, bool> keySelector, bool ascending = true)
    {
        this.keySelector = keySelector;
        this.ascending = ascending;
    }

    public int Compare(object x, object y)
    {
        // false sorts before true when ascending.
        bool left = keySelector((T)x);
        bool right = keySelector((T)y);
        if (!ascending)
        {
            return right.CompareTo(left);
        }
        return left.CompareTo(right);
    }
}

public class CompositeSortComparer : System.Collections.Generic.IComparer<object>
{
    private System.Collections.Generic.IComparer<object>[] comparers;

    public CompositeSortComparer(params System.Collections.Generic.IComparer<object>[] comparers)
    {
        this.comparers = comparers;
    }

    /// <summary>
    /// The first comparer that returns a nonzero result decides; later ones only break ties, and an
    /// empty list makes every pair equal. Example: with a bool comparer followed by a string
    /// comparer, two items that are both true give 0 from the first, so their names decide.
    /// </summary>
    public int Compare(object x, object y)
    {
        for (int index = 0; index < comparers.Length; index++)
        {
            int result = comparers[index].Compare(x, y);
            if (result != 0)
            {
                return result;
            }
        }
        return 0;
    }
}

public class DateSortComparer<T> : System.Collections.Generic.IComparer<object>
{
    private System.Func<T, System.DateTime?> keySelector;

    private bool ascending;

    public DateSortComparer(System.Func<T, System.DateTime?> keySelector, bool ascending = true)
    {
        this.keySelector = keySelector;
        this.ascending = ascending;
    }

    public int Compare(object x, object y)
    {
        System.DateTime? left = keySelector((T)x);
        System.DateTime? right = keySelector((T)y);
        int result;
        // Missing dates sort before any present date when ascending, and after all of them when
        // descending, because the whole result is negated.
        if (!left.HasValue && !right.HasValue)
        {
            result = 0;
        }
        else if (left.HasValue && !right.HasValue)
        {
            result = 1;
        }
        else if (!left.HasValue && right.HasValue)
        {
            result = -1;
        }
        else
        {
            result = System.DateTime.Compare(left.Value, right.Value);
        }
        if (!ascending)
        {
            return -result;
        }
        return result;
    }
}

public class DoubleSortComparer<T> : System.Collections.Generic.IComparer<object>
{
    private System.Func<T, double> keySelector;

    private bool ascending;

    public DoubleSortComparer(System.Func<T, double> keySelector, bool ascending = true)
    {
        this.keySelector = keySelector;
        this.ascending = ascending;
    }

    public int Compare(object x, object y)
    {
        // double.CompareTo orders NaN below every other value, so NaN keys come first when
        // ascending.
        double left = keySelector((T)x);
        double right = keySelector((T)y);
        if (!ascending)
        {
            return right.CompareTo(left);
        }
        return left.CompareTo(right);
    }
}

public class LongSortComparer<T> : System.Collections.Generic.IComparer<object>
{
    private System.Func<T, long> keySelector;

    private bool ascending;

    public LongSortComparer(System.Func<T, long> keySelector, bool ascending = true)
    {
        this.keySelector = keySelector;
        this.ascending = ascending;
    }

    public int Compare(object x, object y)
    {
        long left = keySelector((T)x);
        long right = keySelector((T)y);
        if (!ascending)
        {
            return right.CompareTo(left);
        }
        return left.CompareTo(right);
    }
}

public class StringSortComparer<T> : System.Collections.Generic.IComparer<object>
{
    private System.Func<T, string> keySelector;

    private bool ascending;

    public StringSortComparer(System.Func<T, string> keySelector, bool ascending = true)
    {
        this.keySelector = keySelector;
        this.ascending = ascending;
    }

    /// <summary>
    /// The comparison uses the current culture and ignores case, so "apple" and "Apple" compare
    /// equal and fall through to the next comparer in a composite; a null key sorts before any
    /// string.
    /// </summary>
    public int Compare(object x, object y)
    {
        string left = keySelector((T)x);
        string right = keySelector((T)y);
        if (!ascending)
        {
            return string.Compare(right, left, StringComparison.CurrentCultureIgnoreCase);
        }
        return string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
    }
}
