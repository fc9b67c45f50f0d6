/*
 * Holds one recipient's email address. The share dialog creates these from typed text.
 */
namespace Recipes;

public class Contact
{
    public string? Email { get; set; }
}
