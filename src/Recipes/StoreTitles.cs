/*
 * Gives ItemGrouping the same titles as NameSortKind: Name and Id share those two strings, and any
 * other value returns null.
 */
namespace Recipes;

public static class StoreTitles
{
    public static string GetTitle(this ItemGrouping grouping)
    {
        switch (grouping)
        {
            case ItemGrouping.Name:
                return Strings.Name;
            case ItemGrouping.Id:
                return Strings.SendSuccessText;
        }

        return null;
    }
}
