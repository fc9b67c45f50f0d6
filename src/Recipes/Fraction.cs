/*
 * Exact rational numbers on BigInteger, used for recipe quantities: each constructor call reduces
 * by the gcd and moves the sign to the numerator, and the arithmetic methods and operators build
 * their results through it. Static parsers turn integers, decimals, glyphs such as ½, "a/b" text,
 * spelled-out words and whole-plus-fraction pairs into fractions, and decimals are approximated by
 * continued fractions in FromDouble. The formatting methods go the other way, printing mixed
 * numbers or, when a denominator is large, a rounded decimal. Numerator and Denominator have
 * public setters, so an instance can hold an unreduced pair, which is why Equals and GetHashCode
 * reduce copies before comparing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Recipes;

public class Fraction
{
    public BigInteger Numerator { get; set; }
    public BigInteger Denominator { get; set; }

    /// <summary>
    /// Divides both parts by the gcd of their magnitudes and, for a negative denominator, flips
    /// both signs, so 4/-6 is stored as -2/3.
    /// </summary>
    public Fraction(BigInteger numerator, BigInteger denominator)
    {
        var gcd = Gcd(AbsValue(numerator), AbsValue(denominator));
        if (denominator < 0)
        {
            Numerator = -numerator / gcd;
            Denominator = -denominator / gcd;
        }
        else
        {
            Numerator = numerator / gcd;
            Denominator = denominator / gcd;
        }
        if (Denominator == 0) Denominator = 1;
    }

    public Fraction(BigInteger numerator) : this(numerator, 1) { }

    /// <summary>
    /// Goes through the constructor, so the copy is reduced even when this instance was set
    /// unreduced through the setters.
    /// </summary>
    public Fraction Copy()
    {
        return new Fraction(Numerator, Denominator);
    }

    public Fraction Add(Fraction other)
    {
        // Scales both numerators to the least common denominator; for 1/4 + 1/6 the lcm is 12 and
        // the numerator is 3·1 + 2·1 = 5, giving 5/12, and the constructor removes any common
        // factor left.
        var lcm = Lcm(Denominator, other.Denominator);
        return new Fraction((lcm / Denominator) * Numerator + (lcm / other.Denominator) * other.Numerator, lcm);
    }

    public Fraction Subtract(Fraction other)
    {
        return Add(other.Negate());
    }

    public Fraction Multiply(Fraction other)
    {
        return new Fraction(Numerator * other.Numerator, Denominator * other.Denominator);
    }

    public Fraction Divide(Fraction other)
    {
        // Multiplies by the reciprocal: a/b ÷ c/d is built as (a·d)/(b·c) and reduced by the
        // constructor.
        return new Fraction(Numerator * other.Denominator, Denominator * other.Numerator);
    }

    public Fraction Negate()
    {
        return new Fraction(-Numerator, Denominator);
    }

    /// <summary>
    /// Euclid's algorithm on the numerator's magnitude and the denominator leaves their gcd in n;
    /// for 6/8 the pairs run (6,8), (8,6), (6,2), (2,0), so n is 2 and the result is 3/4.
    /// </summary>
    public void Reduce()
    {
        var sign = (BigInteger)(Numerator >= 0 ? 1 : -1);
        var n = Numerator * sign;
        for (BigInteger d = Denominator; d != 0;)
        {
            BigInteger t = d;
            d = n % d;
            n = t;
        }
        // Dividing by the positive gcd n reduces only the magnitude, so the sign is kept.
        Numerator /= n;
        Denominator /= n;
    }

    /// <summary>
    /// Both sides are rebuilt through the constructor before the parts are compared, so 2/4 equals
    /// 1/2 even if one of them was set unreduced.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is Fraction other)
        {
            var f1 = new Fraction(Numerator, Denominator);
            var f2 = new Fraction(other.Numerator, other.Denominator);
            return f1.Numerator == f2.Numerator && f1.Denominator == f2.Denominator;
        }
        return false;
    }

    /// <summary>
    /// Hashes the reduced pair so that fractions equal under Equals hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var frac = new Fraction(Numerator, Denominator);
        return HashCode.Combine(frac.Numerator, frac.Denominator);
    }

    /// <summary>
    /// Euclid's algorithm: Gcd(12, 18) steps through (18, 12), (12, 6), (6, 0) and returns 6;
    /// Gcd(x, 0) returns x.
    /// </summary>
    public static BigInteger Gcd(BigInteger a, BigInteger b)
    {
        var m = a;
        var n = b;
        while (n != 0)
        {
            var temp = n;
            n = m % n;
            m = temp;
        }
        return m;
    }

    public static BigInteger Lcm(BigInteger a, BigInteger b)
    {
        // Divides before multiplying to keep the intermediate small: Lcm(4, 6) is 4 / 2 * 6 = 12.
        return AbsValue(a) / Gcd(a, b) * AbsValue(b);
    }

    public static BigInteger AbsValue(BigInteger a)
    {
        return BigInteger.Abs(a);
    }

    /// <summary>
    /// Builds continued-fraction convergents n1/d1, with n0/d0 the one before, and stops once the
    /// leftover fractional part is at most tolerance times d1 squared. For 1.5 the first convergent
    /// is 1/1; the leftover 0.5 gives x = 2, the next convergent is (1 + 2·1)/(0 + 2·1) = 3/2, and
    /// a leftover of 0 ends the loop.
    /// </summary>
    public static Fraction FromDouble(double value, double tolerance = 1e-6)
    {
        double x = value;
        double floorX = Math.Floor(x);
        BigInteger n0 = 1, d0 = 0, n1 = new BigInteger(floorX), d1 = 1;

        while (x - floorX > tolerance * (double)d1 * (double)d1)
        {
            x = 1d / (x - floorX);
            floorX = Math.Floor(x);
            var n2 = n1;
            var d2 = d1;
            n1 = n0 + new BigInteger(floorX) * n1;
            d1 = d0 + new BigInteger(floorX) * d1;
            n0 = n2;
            d0 = d2;
        }

        return new Fraction(n1, d1);
    }

    /// <summary>
    /// Tries an integer first so whole numbers stay exact; otherwise it parses a decimal in the
    /// current culture and approximates it, so "0.5" gives 1/2. Returns null when neither parse
    /// succeeds.
    /// </summary>
    public static Fraction? ParseNumber(string str)
    {
        if (BigInteger.TryParse(str, out var intResult))
        {
            return new Fraction(intResult);
        }
        else if (decimal.TryParse(str, out var doubleResult))
        {
            return FromDouble((double)doubleResult, 1e-6);
        }
        return null;
    }

    public static Fraction? ParseVulgarFraction(string str)
    {
        switch (str)
        {
            case "½": return new Fraction(1, 2);
            case "⅓": return new Fraction(1, 3);
            case "⅔": return new Fraction(2, 3);
            case "¼": return new Fraction(1, 4);
            case "¾": return new Fraction(3, 4);
            case "⅕": return new Fraction(1, 5);
            case "⅖": return new Fraction(2, 5);
            case "⅗": return new Fraction(3, 5);
            case "⅘": return new Fraction(4, 5);
            case "⅙": return new Fraction(1, 6);
            case "⅚": return new Fraction(5, 6);
            case "⅛": return new Fraction(1, 8);
            case "⅜": return new Fraction(3, 8);
            case "⅝": return new Fraction(5, 8);
            case "⅞": return new Fraction(7, 8);
            default: return null;
        }
    }

    /// <summary>
    /// Holds each glyph that ParseVulgarFraction knows, used by ParseFractionText as a quick
    /// membership test.
    /// </summary>
    public static string validFractionText = "½⅓⅔¼¾⅕⅖⅗⅘⅙⅚⅛⅜⅝⅞";
    /// <summary>
    /// Accepts only unsigned digit runs on both sides of a single slash, with nothing else around
    /// them.
    /// </summary>
    private static Regex fractionRegex = new Regex(@"^(\d+)/(\d+)$");

    public static Fraction? ParseFractionText(string str)
    {
        // Contains tests for a substring, so an empty string or a run of several glyphs also
        // passes here and then gets null from the switch.
        if (validFractionText.Contains(str))
        {
            return ParseVulgarFraction(str);
        }

        var fractionMatch = fractionRegex.Match(str);
        if (fractionMatch.Success)
        {
            var numerator = BigInteger.Parse(fractionMatch.Groups[1].Value);
            var denominator = BigInteger.Parse(fractionMatch.Groups[2].Value);
            return new Fraction(numerator, denominator);
        }

        return null;
    }

    private static List<string> spellNumbers = new List<string>
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"
    };
    private static List<string> teenNumbers = new List<string>
    {
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"
    };
    private static List<string> tenNumbers = new List<string>
    {
        "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"
    };
    private static List<string> halfNames = new List<string> { "half", "demi", ResourceStrings.Lookup(127914) };
    private static List<string> thirdNames = new List<string> { "third" };
    private static List<string> quarterNames = new List<string> { "fourth", "quarter" };
    private static List<string> weirdQuarter = new List<string> { "dozen", ResourceStrings.Lookup(66767) };

    /// <summary>
    /// Matching is exact and case-sensitive, checked against the lists in order.
    /// </summary>
    public static Fraction? ParseWord(string str)
    {
        int spellIndex = spellNumbers.IndexOf(str);
        if (spellIndex >= 0)
        {
            return new Fraction(spellIndex);
        }

        spellIndex = teenNumbers.IndexOf(str);
        if (spellIndex >= 0)
        {
            // Teens start at eleven, so index 0 gives 0 + 1 + 10 = 11.
            return new Fraction(spellIndex + 1 + 10);
        }

        spellIndex = tenNumbers.IndexOf(str);
        if (spellIndex >= 0)
        {
            // Tens start at twenty, so index 0 gives (0 + 2) * 10 = 20.
            return new Fraction((spellIndex + 2) * 10);
        }

        if (halfNames.Contains(str))
        {
            return new Fraction(1, 2);
        }

        if (thirdNames.Contains(str))
        {
            return new Fraction(1, 3);
        }

        if (quarterNames.Contains(str))
        {
            return new Fraction(1, 4);
        }

        // Words in this list give 12, not 1/4, whatever the list name suggests.
        if (weirdQuarter.Contains(str))
        {
            return new Fraction(12);
        }

        // Only this exact spelling, with the typographic apostrophe, matches.
        if (str == "baker’s dozen")
        {
            return new Fraction(13);
        }

        return null;
    }

    /// <summary>
    /// Both parts must parse: "2" with "¾" gives 2 + 3/4 = 11/4, and if either fails the result is
    /// null.
    /// </summary>
    public static Fraction? ParseSum(string whole, string frac)
    {
        var wholeFraction = ParseNumber(whole);
        var fracFraction = ParseFractionText(frac);
        if (wholeFraction != null && fracFraction != null)
        {
            return wholeFraction.Add(fracFraction);
        }
        return null;
    }

    public static Fraction? FromDoubleDefault(double number)
    {
        return FromDouble(number, 1e-6);
    }

    /// <summary>
    /// Null or empty text returns null without creating a QuantityParser; otherwise the parser's
    /// result is passed through, null included.
    /// </summary>
    public static Fraction? ParseWithParser(string range)
    {
        if (!string.IsNullOrEmpty(range))
        {
            var handler = new QuantityParser();
            var fraction = handler.ParseQuantity(range);
            if (fraction != null)
            {
                return fraction;
            }
        }
        return null;
    }

    // Arithmetic operators
    public static Fraction operator +(Fraction left, Fraction right) => left.Add(right);
    public static Fraction operator -(Fraction left, Fraction right) => left.Subtract(right);
    public static Fraction operator /(Fraction left, Fraction right) => left.Divide(right);
    public static Fraction operator *(Fraction left, Fraction right) => left.Multiply(right);

    // Use Equals to determine equality instead of ==
    public static bool operator ==(Fraction left, Fraction right)
    {
        // A null left equals only a null right; otherwise Equals decides, and it returns false for
        // a null right because null is not a Fraction.
        if (left is null)
        {
            return right is null;
        }
        return left.Equals(right);
    }

    public static bool operator !=(Fraction left, Fraction right) => !(left == right);

    public double ToDouble()
    {
        return (double)Numerator / (double)Denominator;
    }

    public override string ToString()
    {
        if (Denominator == 1)
            return $"{Numerator}";
        return $"{Numerator}/{Denominator}";
    }

    /// <summary>
    /// Picks the number of decimals by magnitude, formatted in the current culture: 123.4 gives
    /// "123", 12.34 gives "12.3", 1.234 gives "1.23". Negative values always take the two-decimal
    /// form.
    /// </summary>
    public string ToShortString()
    {
        var value = ToDouble();

        var currentInfo = System.Globalization.NumberFormatInfo.CurrentInfo;
        var numberFormatInfo = (System.Globalization.NumberFormatInfo)currentInfo.Clone();

        if (value >= 100.0) return value.ToString("0");
        else if (value >= 10.0) return value.ToString("0.0");
        return value.ToString("0.00");
    }


    /// <summary>
    /// Denominators up to maxDenominator print as mixed numbers. A larger one is rounded through
    /// ToShortString and read back; if the read-back value still has a large denominator, the
    /// decimal text is returned, so 33/32 prints as "1.03", which reads back as 103/100. Otherwise
    /// the read-back fraction prints as a mixed number.
    /// </summary>
    public string ToMixedOrLimited(int maxDenominator = 16)
    {
        if (Denominator > maxDenominator)
        {
            var asDecimal = ToShortString();
            var asFraction = Fraction.ParseNumber(asDecimal);
            if (asFraction != null && asFraction.Denominator > maxDenominator)
            {
                return asDecimal;
            }
            return asFraction.ToMixedString();
        }
        return ToMixedString();
    }

    /// <summary>
    /// Applies the same test that ToMixedOrLimited uses to choose the decimal form.
    /// </summary>
    public bool IsLongExpansion(int maxDenominator = 16)
    {
        if (Denominator > maxDenominator)
        {
            var asFractionFromDec = Fraction.ParseNumber(ToShortString());
            if (asFractionFromDec != null)
            {
                return asFractionFromDec.Denominator > maxDenominator;
            }
        }
        return false;
    }

    /// <summary>
    /// Relies on BigInteger division truncating: 7/2 gives "3 1/2", 1/2 gives "1/2", 4/1 gives "4",
    /// and zero gives an empty string.
    /// </summary>
    public string ToMixedString()
    {
        var quotient = Numerator / Denominator;
        if (Numerator == 0) return "";
        if (quotient == 0) return $"{Numerator}/{Denominator}";
        var remainder = Numerator % Denominator;
        if (remainder == 0) return $"{quotient}";
        return $"{quotient} {remainder}/{Denominator}";
    }
}
