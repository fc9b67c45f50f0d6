/*
 * Carries the outcome of one session command: an optional spoken message, plus whichever step,
 * ingredient, scale, timer, list, help or finish fields that command set.
 */
namespace Recipes;

public class CommandResult
{
    public string? Message { get; set; }
    public int? StepIndex { get; set; }
    public bool AtStart { get; set; }
    public int? IngredientIndex { get; set; }
    public bool IsCrossedOff { get; set; }
    public Fraction? Scale { get; set; }
    public bool IsFinished { get; set; }
    public string? TimerName { get; set; }
    public double? TimerSeconds { get; set; }
    public bool IsListRequest { get; set; }
    public bool IsHelp { get; set; }
}
