/*
 * Exception carrying a record Id, formatted into its message through ImageService.FormatByteSize.
 */
namespace Recipes;

public class RecordException : System.Exception
{
    private readonly long id;

    public long Id => id;

    public RecordException(long id)
    {
        this.id = id;
    }

    public override string Message =>
        string.Format(Strings.CookbookSubtitleText, ImageService.FormatByteSize(Id));
}
