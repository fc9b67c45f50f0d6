/*
 * Builds the spoken strings the session returns: fixed prompts plus formatters for counts,
 * cross-off state, scaling, timers and durations. Many replies are assembled by concatenating
 * values between fragments fetched by numeric key from ResourceStrings.Lookup. The formatters
 * compose: DescribeIngredients uses JoinWithAnd, FormatScaling and FormatScalingUnchanged use
 * FormatFraction, FormatTimerSet uses EnsureSentence, and FormatTimerStarted uses FormatDuration.
 */
using System.Numerics;

namespace Recipes;

public static class Prompts
{
    public const string FirstStepMessage = "This is the first step of the recipe.";
    public const string LastStepMessage = "This is the last step of the recipe.";
    public const string StartCookingPrompt = "Say start cooking to begin the first step.";
    public const string DirectionsLoadFailed = "Unable to load directions for this recipe.";
    public const string NoIngredientsMessage = "This recipe doesn't have any ingredients.";
    public const string CrossOffPrompt = "Which ingredient? You can say something like, cross off the flour.";
    public const string IngredientQuantityPrompt = "Which ingredient? You can say something like, how much flour do I need.";
    public const string ScalePrompt = "How would you like to scale the recipe? You can say double, halve, or triple.";
    public const string TimerPrompt = "How long should the timer be? You can say something like, start a timer for 10 minutes.";
    public const string ListNotFound = "I couldn't find that list.";
    public const string Goodbye = "Goodbye.";

    /// <summary>
    /// Singular wording only for exactly 1; 0 gives "This recipe has 0 steps."
    /// </summary>
    public static string FormatCount(int stepCount)
        => stepCount == 1
            ? "This recipe has 1 step."
            : $"This recipe has {stepCount} steps.";

    public static string FormatCrossedOff(string ingredient)
        => ingredient + " is crossed off.";

    public static string FormatUncrossed(string ingredient)
        => ingredient + " is back in play.";

    public static string FormatAlreadyCrossedOff(string ingredient)
        => $"{ingredient} is already crossed off.";

    public static string FormatAlreadyUncrossed(string ingredient)
        => $"{ingredient} is already in play.";

    public static string FormatNotFound(string ingredient)
        => $"I couldn't find {ingredient} in this recipe. Try saying it a little differently.";

    public static string FormatFound(string text)
        => ResourceStrings.Lookup(119687) + text + ResourceStrings.Lookup(119741);

    /// <summary>
    /// Three shapes: an empty list gives one fixed fragment; one item is wrapped between two
    /// fragments; two or more give the count followed by the JoinWithAnd list.
    /// </summary>
    public static string DescribeIngredients(IList<string> ingredients)
    {
        if (ingredients.Count == 0)
        {
            return ResourceStrings.Lookup(126455);
        }

        if (ingredients.Count != 1)
        {
            return $"{ResourceStrings.Lookup(125539)}{ingredients.Count}{ResourceStrings.Lookup(129345)}{JoinWithAnd(ingredients)}{ResourceStrings.Lookup(129392)}";
        }

        return ResourceStrings.Lookup(129390) + ingredients[0] + ResourceStrings.Lookup(129392);
    }

    /// <summary>
    /// Joins with "or": two items give "a or b", three give "a, b, or c", and an empty list gives
    /// "".
    /// </summary>
    public static string JoinWithAnd(IList<string> options)
    {
        if (options.Count == 0)
        {
            return "";
        }

        if (options.Count == 1)
        {
            return options[0];
        }

        if (options.Count == 2)
        {
            return options[0] + " or " + options[1];
        }

        return string.Join(", ", options.Take(options.Count - 1))
            + ", or "
            + options.Last();
    }

    /// <summary>
    /// A scale whose double value is exactly 1 gets a fixed reply; any other scale is spelled out
    /// by FormatFraction between two fragments.
    /// </summary>
    public static string FormatScaling(Fraction scale)
        => scale.ToDouble() != 1
            ? ResourceStrings.Lookup(129302) + FormatFraction(scale) + ResourceStrings.Lookup(129283)
            : ResourceStrings.Lookup(129281);

    public static string FormatScalingUnchanged(Fraction scale)
        => scale.ToDouble() != 1
            ? ResourceStrings.Lookup(129489) + FormatFraction(scale) + ResourceStrings.Lookup(67219)
            : ResourceStrings.Lookup(67210);

    /// <summary>
    /// A count of 1 uses a fixed fragment in place of the number plus suffix.
    /// </summary>
    public static string FormatTimerSet(int count, string label, string item)
    {
        var amount = count != 1 ? $"{count}{ResourceStrings.Lookup(77496)}" : ResourceStrings.Lookup(77485);
        return $"{ResourceStrings.Lookup(66909)}{amount}{ResourceStrings.Lookup(77126)}{label}{ResourceStrings.Lookup(79768)}{EnsureSentence(item)}{ResourceStrings.Lookup(87994)}";
    }

    public static string FormatTimerStarted(double totalSeconds)
        => "Timer set for " + FormatDuration(totalSeconds) + ".";

    /// <summary>
    /// Null or blank gives "some". A value not ending in "s" (any case) gets "a " in front and "s"
    /// appended, so "egg" becomes "a eggs"; a value already ending in "s" only gets "a " in front.
    /// </summary>
    public static string EnsureSentence(string? value)
    {
        var normalized = value?.Trim() ?? "";

        if (normalized.Length == 0)
        {
            return "some";
        }

        if (!normalized.EndsWith("s", StringComparison.OrdinalIgnoreCase))
        {
            return "a " + normalized + "s";
        }

        return "a " + normalized;
    }

    /// <summary>
    /// 2, 3 and 1/2 get word forms. Any other fraction with a denominator other than 1 is read as
    /// numerator "over" denominator, so 3/4 gives the prefix fragment followed by "3 over 4". Whole
    /// numbers get the numerator between two fragments.
    /// </summary>
    public static string FormatFraction(Fraction quantity)
    {
        if (quantity == new Fraction(2))
        {
            return "two";
        }

        if (quantity == new Fraction(3))
        {
            return "three";
        }

        if (quantity == new Fraction(1, 2))
        {
            return "a half";
        }

        if (quantity.Denominator != 1)
        {
            return ResourceStrings.Lookup(92214) + quantity.Numerator + " over " + quantity.Denominator;
        }

        return ResourceStrings.Lookup(92214) + quantity.Numerator + ResourceStrings.Lookup(96162);
    }

    public static string FormatDuration(double totalSeconds)
    {
        // Math.Round uses banker's rounding by default, so 2.5 seconds becomes 2.
        var seconds = (int)Math.Round(totalSeconds);
        var hours = seconds / 3600;
        // Example: 3725 seconds gives 1 hour, 2 minutes and 5 seconds, read as "1 hour, 2 minutes,
        // 5 seconds"; 3600 gives just "1 hour".
        var minutes = seconds % 3600 / 60;
        var remainingSeconds = seconds % 60;
        var parts = new List<string>();

        if (hours > 0)
        {
            parts.Add(hours == 1 ? "1 hour" : $"{hours} hours");
        }

        if (minutes > 0)
        {
            parts.Add(minutes == 1 ? "1 minute" : $"{minutes} minutes");
        }

        if (remainingSeconds > 0)
        {
            parts.Add(remainingSeconds == 1 ? "1 second" : $"{remainingSeconds} seconds");
        }

        // Sub-second or negative totals leave every part at zero or below, so they read "0
        // seconds".
        return parts.Count == 0 ? "0 seconds" : string.Join(", ", parts);
    }
}
