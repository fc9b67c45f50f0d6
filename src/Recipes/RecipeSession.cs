/*
 * Holds one recipe's lines and the user's progress through them, and turns parsed commands into
 * CommandResult values. Load cleans both lists with WordMatcher.CleanText and records in
 * lineIndexes the Ingredients positions that pass IsIngredientLine. Navigation works on positions
 * in lineIndexes, while CurrentIndex stores the underlying Ingredients index and step messages are
 * read from Ingredients. Cross-off and quantity commands search Directions. Cross-off state lives
 * in crossedOffIndexes, which RestoreCrossedOff refills from a comma-separated string; Load does
 * not clear it.
 */
namespace Recipes;

public class RecipeSession
{
    public IReadOnlyList<string> Ingredients { get; private set; } = [];
    public IReadOnlyList<int> IngredientIndices => lineIndexes;
    public IReadOnlyList<string> ValidIngredients { get; private set; } = [];
    public IReadOnlyList<string> Directions { get; private set; } = [];
    /// <summary>
    /// -1 means no step is selected; otherwise this is an index into Ingredients, not a position in
    /// lineIndexes.
    /// </summary>
    public int CurrentIndex { get; set; } = -1;
    /// <summary>
    /// -1 when CurrentIndex is not one of the recorded lines, which includes the unselected state.
    /// </summary>
    public int CurrentPosition => lineIndexes.IndexOf(CurrentIndex);
    /// <summary>
    /// Exposes the live set, so changes made by callers affect cross-off checks directly.
    /// </summary>
    public HashSet<int> CrossedOffIndices => crossedOffIndexes;
    public Fraction Scale
    {
        get => scaling;
        set => scaling = value;
    }

    public static bool IsIngredientLine(string text)
        => !string.IsNullOrWhiteSpace(text) && !WordMatcher.HasTrailingMarker(text);

    /// <summary>
    /// Renders the text to plain text with auto-links and typographic substitutions off, splits it
    /// into lines, and reports whether any line qualifies under IsIngredientLine.
    /// </summary>
    public static bool ContainsIngredient(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var lines = new DocumentRenderer {
            AutoLinks = false,
            Typographic = false,
        }
            .ToPlainText(text, RecipeField.Description, true, true)
            .Split('\n');
        return lines.Any(IsIngredientLine);
    }

    /// <summary>
    /// Rebuilds lineIndexes in ascending order. A step that was already selected is moved to the
    /// first recorded line at or after it, or to the last one; with lineIndexes [1,3,4],
    /// CurrentIndex 2 becomes 3 and 7 becomes 4.
    /// </summary>
    public void Load(IEnumerable<string> ingredients, IEnumerable<string> directions)
    {
        Ingredients = [.. ingredients.Select(WordMatcher.CleanText)];
        Directions = [.. directions.Select(WordMatcher.CleanText)];
        lineIndexes.Clear();

        for (var i = 0; i < Ingredients.Count; i++)
        {
            if (IsIngredientLine(Ingredients[i]))
            {
                lineIndexes.Add(i);
            }
        }

        ValidIngredients = [.. lineIndexes.Select(GetLineText)];

        if (CurrentIndex >= 0)
        {
            CurrentIndex = NextDirectionIndex(CurrentIndex);
        }
    }

    public void RestoreCrossedOff(string? crossedOffIngredients)
    {
        crossedOffIndexes.Clear();

        // int.TryParse skips entries that are not integers and accepts surrounding spaces, so "1,
        // 4,x" restores {1, 4}; entries are not range-checked.
        foreach (var value in (crossedOffIngredients ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(value, out var index))
            {
                crossedOffIndexes.Add(index);
            }
        }
    }

    public bool HasStep(string value)
        => WordMatcher.FindBestMatchIndex([.. Directions], value, _ => true).HasValue;

    public List<string> TakeStepNames(int limit = 90)
        => [.. WordMatcher.ExpandWords(Directions).Take(limit)];

    public CommandResult GoToStep(int? requestedStepIndex)
    {
        if (lineIndexes.Count == 0)
        {
            return Fail("This recipe doesn't have any steps.");
        }

        var index = 0;
        if (requestedStepIndex.HasValue)
        {
            var requested = requestedStepIndex.GetValueOrDefault();
            if (requested >= 0)
            {
                index = Math.Max(0, lineIndexes.IndexOf(NextDirectionIndex(requested)));
            }
        }

        var success = GoToStepIndex(index);
        success.AtStart = index == 0;
        return success;
    }

    public int SetCurrentIndex(int stepIndex)
    {
        // Returns -1 when there are no recorded lines, which also clears the selection.
        CurrentIndex = NextDirectionIndex(stepIndex);
        return CurrentIndex;
    }

    public CommandResult ExecuteCommand(SearchCriteria action)
    {
        switch (action.Owner)
        {
            case NutritionLabel.Calories:
                CommandResult success = GoToStepIndex(0);
                // AtStart is true only when the move succeeded.
                success.AtStart = success.StepIndex.HasValue;
                return success;
            case NutritionLabel.TotalFat:
                // With no valid current position, this starts at position 0.
                return GoToStepIndex(CurrentPosition < 0 ? 0 : CurrentPosition + 1);
            case NutritionLabel.SaturatedFat:
                // At position 0 this asks for -1, and with no position it asks for -2; both
                // produce the first-step message.
                return GoToStepIndex(CurrentPosition - 1);
            case NutritionLabel.TransFat:
                return CurrentPosition < 0
                    ? Fail("Say start cooking to first.")
                    : GoToStepIndex(CurrentPosition);
            case NutritionLabel.Cholesterol:
                // The step number is 1-based and bounded by ValidIngredients.Count, which equals
                // lineIndexes.Count; step 2 goes to position 1.
                if (action.MinServings is int stepNumber && stepNumber >= 1 && stepNumber <= ValidIngredients.Count)
                {
                    return GoToStepIndex(stepNumber - 1);
                }

                return Fail(ValidIngredients.Count == 0 ? "This recipe doesn't have any steps."
                    : Prompts.FormatCount(ValidIngredients.Count));
            case NutritionLabel.Sodium:
                return GoToStepIndex(ValidIngredients.Count - 1);
            case NutritionLabel.Carbohydrates:
                // IncludeDrafts makes a missing ingredient return an empty result instead of the
                // not-found message.
                return CrossOffIngredient(action.Keyword, crossedOff: true, action.IncludeDrafts);
            case NutritionLabel.Fiber:
                return CrossOffIngredient(action.Keyword, crossedOff: false, action.IncludeDrafts);
            case NutritionLabel.Sugars:
                if (action.SortOrder != null)
                {
                    return SetScale(action.SortOrder);
                }

                return Fail(ResourceStrings.Lookup(94583));
            case NutritionLabel.Protein:
                return SetScale(new Fraction(1));
            case NutritionLabel.VitaminD:
                // Lists the non-empty directions as a message-only result.
                return Fail(Prompts.DescribeIngredients([.. GetNonEmptySteps()]));
            case NutritionLabel.Calcium:
                return IngredientQuantity(action.Keyword);
            case NutritionLabel.Iron:
                // Ends the session, passing SelectedKey through as TimerName.
                return new CommandResult { IsFinished = true, TimerName = action.SelectedKey };
            case NutritionLabel.Potassium:
                return StartTimer(action.MaxRating);
            case NutritionLabel.Servings:
                return new CommandResult { IsListRequest = true };
            case NutritionLabel.Portion:
                return new CommandResult { IsHelp = true, Message = ResourceStrings.Lookup(94505) };
            default:
                return new CommandResult();
        }
    }

    public IEnumerable<string> GetNonEmptySteps()
        => Directions.Where(step => step.Length > 0 && !WordMatcher.HasTrailingMarker(step));

    /// <summary>
    /// Indices here refer to Directions. The filter prefers candidates whose state differs from the
    /// target, so crossing off favours an entry that is still in play.
    /// </summary>
    private CommandResult CrossOffIngredient(string? ingredientText, bool crossedOff, bool silentIfMissing)
    {
        if (string.IsNullOrWhiteSpace(ingredientText))
        {
            return Fail("Which ingredient? You can say something like, cross off the flour.");
        }

        var index = WordMatcher.FindBestMatchIndex(
            [.. Directions],
            ingredientText,
            candidate => crossedOffIndexes.Contains(candidate) != crossedOff);
        if (!index.HasValue)
        {
            return silentIfMissing
                ? new CommandResult()
                : Fail(Prompts.FormatNotFound(ingredientText));
        }

        var ingredient = Directions[index.Value];
        var target = crossedOff;

        if (crossedOffIndexes.Contains(index.Value) == target)
        {
            return Fail(target ? Prompts.FormatAlreadyCrossedOff(ingredient) : Prompts.FormatAlreadyUncrossed(ingredient));
        }

        if (target)
        {
            crossedOffIndexes.Add(index.Value);
        }
        else
        {
            crossedOffIndexes.Remove(index.Value);
        }

        return new CommandResult {
            IngredientIndex = index,
            IsCrossedOff = target,
            Message = target ? Prompts.FormatCrossedOff(ingredient) : Prompts.FormatUncrossed(ingredient),
        };
    }

    private CommandResult SetScale(Fraction scale)
    {
        // An unchanged scale returns only a message, with Scale left null on the result.
        if (Scale == scale)
        {
            return Fail(Prompts.FormatScalingUnchanged(scale));
        }

        Scale = scale;
        return new CommandResult {
            Scale = scale,
            Message = Prompts.FormatScaling(scale),
        };
    }

    private CommandResult IngredientQuantity(string? ingredientText)
    {
        if (string.IsNullOrWhiteSpace(ingredientText))
        {
            return Fail("Which ingredient? You can say something like, how much flour do I need.");
        }

        // The index from the match refers to this filtered list, not to Directions, so it is only
        // used to read back from steps.
        var steps = GetNonEmptySteps().ToList();
        var index = WordMatcher.FindBestMatchIndex(steps, ingredientText, _ => true);
        return Fail(!index.HasValue
            ? Prompts.FormatNotFound(ingredientText)
            : Prompts.FormatFound(steps[index.Value]));
    }

    private CommandResult StartTimer(double? seconds)
    {
        // With no spoken duration, the duration is parsed from the current step's text, and only
        // if a step is selected.
        if (!seconds.HasValue && CurrentIndex >= 0)
        {
            seconds = DurationParser.Instance.ParseDuration(Ingredients[CurrentIndex]);
        }

        // A null, zero or negative duration fails, because a lifted comparison with null is false.
        if (!(seconds > 0))
        {
            return Fail(ResourceStrings.Lookup(171171));
        }

        return new CommandResult { TimerSeconds = seconds };
    }

    /// <summary>
    /// Takes a position in lineIndexes. On success it moves CurrentIndex to the underlying line and
    /// returns that line's text.
    /// </summary>
    private CommandResult GoToStepIndex(int index)
    {
        if (lineIndexes.Count == 0)
        {
            return Fail(ResourceStrings.Lookup(94622));
        }

        if (index < 0)
        {
            return Fail("This is the first step of the recipe.");
        }

        if (index >= lineIndexes.Count)
        {
            return Fail("This is the last step of the recipe.");
        }

        CurrentIndex = lineIndexes[index];
        return new CommandResult {
            StepIndex = CurrentIndex,
            Message = Ingredients[CurrentIndex],
        };
    }

    /// <summary>
    /// Relies on lineIndexes being ascending: it returns the first recorded line at or after index,
    /// else the last one, or -1 when there are none.
    /// </summary>
    private int NextDirectionIndex(int index)
    {
        if (lineIndexes.Count == 0)
        {
            return -1;
        }

        foreach (var directionIndex in lineIndexes)
        {
            if (directionIndex >= index)
            {
                return directionIndex;
            }
        }

        return lineIndexes[lineIndexes.Count - 1];
    }

    /// <summary>
    /// Sets only Message. This is also used for informational replies such as quantities and step
    /// listings.
    /// </summary>
    private static CommandResult Fail(string message)
    {
        return new CommandResult { Message = message };
    }

    private string GetLineText(int index) => Ingredients[index];

    private readonly HashSet<int> crossedOffIndexes = [];
    /// <summary>
    /// Starts unscaled at 1; SetScale compares against this value.
    /// </summary>
    private Fraction scaling = new(1);
    private readonly List<int> lineIndexes = [];
}
