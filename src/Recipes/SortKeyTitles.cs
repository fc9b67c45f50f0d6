/*
 * Gives NameSortKind values display titles: Name maps to Strings.Name, Id to
 * Strings.SendSuccessText, and any other value to null.
 */
namespace Recipes;

public static class SortKeyTitles
{
    public static string GetTitle(this NameSortKind kind)
    {
        switch (kind)
        {
            case NameSortKind.Name:
                return Strings.Name;
            case NameSortKind.Id:
                return Strings.SendSuccessText;
        }

        return null;
    }
}
