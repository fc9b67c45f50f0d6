using System.Numerics;
using Recipes;
using Xunit;

namespace Paprika.Tests;

public class RecipesTests
{
    [Fact]
    public void WordSearchIgnoresAccentsAndCaseAndTakesTheLastWordAsPrefix()
    {
        Assert.True(SearchTokenizer.ContainsSequence("Crème Brûlée, with berries", "creme BRU"));
        Assert.False(SearchTokenizer.ContainsSequence("Crème Brûlée, with berries", "brulee creme"));
        Assert.False(SearchTokenizer.ContainsSequence("Crème Brûlée", ""));
        Assert.Equal(["naive", "cafe", "2"], SearchTokenizer.NormalizeWords("Naïve  CAFÉ-2"));
    }

    [Fact]
    public void SmartSearchFindsAFieldInNestedGroups()
    {
        var inner = new Group2(Group2.GroupLogic.Any, [new Term(new Condition(RecipeColumn.CookTime, RecipeFilterFlags.Vegetarian, FilterValue.FromNumber(20)))]);
        var group = new Group2(Group2.GroupLogic.All, [new Term(new Condition(RecipeColumn.Name, RecipeFilterFlags.Vegetarian, FilterValue.FromText("soup"))), new Term(inner)]);

        Assert.True(group.ContainsField(RecipeColumn.CookTime));
        Assert.False(group.ContainsField(RecipeColumn.Notes));
    }

    [Fact]
    public void NotesMarkdownRendersBoldAndItalicInsideAnEncodedParagraph()
    {
        var html = new DocumentRenderer().ToHtml("Stir **well** & *slowly*", RecipeField.Notes);

        Assert.Equal("<p class='para paraspacing-'>Stir <strong>well</strong> &amp; <em>slowly</em></p>", html);
    }

    [Fact]
    public void LineStartsDecideHeadingsAndListsAndLongNumbersRestartAtOne()
    {
        var renderer = new DocumentRenderer();

        Assert.StartsWith("<h2>", renderer.ToHtml("## Tips", RecipeField.Notes));
        Assert.Equal("<p class='para paraspacing-'>#Tips</p>", renderer.ToHtml("#Tips", RecipeField.Notes));
        Assert.StartsWith("<ol start=\"3\"", renderer.ToHtml("3. Chop", RecipeField.Notes));
        Assert.Equal("<ul><li class='para paraspacing-'>Chop</li></ul>", renderer.ToHtml("- Chop", RecipeField.Notes));
        Assert.Equal("<ol><li class='para paraspacing-'>x</li></ol>", renderer.ToHtml("1234567890. x", RecipeField.Notes));
    }

    // Text typed in the editor has Windows line breaks: a blank line starts a new paragraph, a single break does not.
    [Fact]
    public void BlankLinesSplitParagraphsWithWindowsLineBreaks()
    {
        var renderer = new DocumentRenderer();

        string twoParagraphs = renderer.ToHtml("Boil.\r\n\r\nServe.", RecipeField.Notes);
        Assert.Equal(2, twoParagraphs.Split("<p ").Length - 1);
        string oneParagraph = renderer.ToHtml("Boil.\r\nServe.", RecipeField.Notes);
        Assert.Equal(1, oneParagraph.Split("<p ").Length - 1);
    }

    [Fact]
    public void PlainTextDropsEmphasisMarkers()
    {
        var text = new DocumentRenderer().ToPlainText("Boil **water**, add *salt*", RecipeField.Title, true, true);

        Assert.Equal("Boil water, add salt", text);
    }

    [Fact]
    public void FractionArithmeticStaysExactInLowestTerms()
    {
        var sum = new Fraction(1, 6) + new Fraction(1, 4);
        Assert.Equal((new BigInteger(5), new BigInteger(12)), (sum.Numerator, sum.Denominator));
        Assert.Equal("1 1/2", (new Fraction(3, 4) * new Fraction(2)).ToMixedString());
        Assert.Equal("-3/2", new Fraction(6, -4).ToString());
        Assert.Equal("2/3", (new Fraction(1, 3) / new Fraction(1, 2)).ToString());
        Assert.Equal("3/4", Fraction.ParseNumber("0.75").ToString());
        Assert.Equal("123456789012345678901", Fraction.ParseNumber("123456789012345678901").ToString());
    }

    // Text typed in the editor has Windows line breaks; they come out as '\n', and the paragraph under a removed heading stays.
    [Fact]
    public void PlainTextOfWindowsLineBreaksKeepsTheParagraphUnderARemovedHeading()
    {
        var text = new DocumentRenderer().ToPlainText("## Pancakes\r\nMix **gently**.\r\n\r\n- flour\r\n- milk", RecipeField.Notes, true, true);

        Assert.Equal("Mix gently.\n- flour\n- milk", text);
    }

    // An extra blank line after a list gives a paragraph marker in plain text, as after a paragraph, not an HTML break.
    [Fact]
    public void PlainTextOfAListFollowedByExtraBlankLinesHasNoHtmlBreak()
    {
        var text = new DocumentRenderer().ToPlainText("- flour\r\n\r\n\r\nServe.", RecipeField.Notes, false, true);

        Assert.Equal("- flour\nServe.", text);
    }

    // Rule texts are split on '$' and whitespace; a part in angle brackets matches text, any other a mark name.
    [Fact]
    public void QuantityRuleTextSplitsIntoTextAndMarkKeys()
    {
        var rule = new Rule("MeasurementText", "<of> TextSplit");

        Assert.Equal([("of", ReminderKind.Recurring), ("TextSplit", ReminderKind.Once)], rule.Patterns.Select(k => (k.Text, k.Kind)));
    }

    // A last part "$:N" sets the rule's priority and is no pattern key.
    [Fact]
    public void QuantityRuleReadsItsPriorityFromTheLastPart()
    {
        var rule = new Rule("MeasurementText", "<of> TextSplit $:5");

        Assert.Equal(5, rule.Priority);
        Assert.Equal([("of", ReminderKind.Recurring), ("TextSplit", ReminderKind.Once)], rule.Patterns.Select(k => (k.Text, k.Kind)));
    }

    // Shortcuts are matched by their lower-cased token keys, one-word shortcuts too.
    [Fact]
    public void CitationIndexMatchesAOneWordShortcutByItsKey()
    {
        var index = new CitationIndex(["Pinch"]);
        var cursor = new TokenCursor2(new MarkupLineParser().ParseLines("a pinch of salt"));
        cursor.Advance(1);

        Assert.Equal(["pinch"], index.Match(cursor).Select(t => t.Key));
    }

    [Fact]
    public void LinkFinderReturnsAddressesWithoutTrailingPunctuation()
    {
        var links = LinkFinder.FindLinks("See www.example.com/pie, or https://a.example.org/x?y=1.");

        Assert.Equal([(4, 23, "www.example.com/pie", "http://www.example.com/pie"), (28, 55, "https://a.example.org/x?y=1", "https://a.example.org/x?y=1")], links);
    }

    // Categories are sorted in place by name; two categories may share a name.
    [Fact]
    public void SortingInPlaceKeepsEqualNamesTogether()
    {
        var names = new System.Collections.ObjectModel.ObservableCollection<string> { "Bread", "Soup", "Soup", "Bread" };

        ObservableCollectionExtensions.SortInPlace(names, StringComparer.Ordinal);

        Assert.Equal(["Bread", "Bread", "Soup", "Soup"], names);
    }
}

// ImageService reads AppPaths.CustomDataRoot, which CommandLineTests also sets.
[Collection(nameof(CommandLine))]
public class PhotoFolderTests
{
    // The recipe page is served from AppPaths.TempDirectory and addresses a photo as <recipe uid>/<file>.
    // Every save and close of the editor removes the recipe's working folder; saved photos stay until the recipe is deleted.
    [Fact]
    public void SavedPhotosSitWhereThePagesAreServedAndOutliveTheWorkingFolder()
    {
        string dataRoot = AppPaths.CustomDataRoot;
        AppPaths.CustomDataRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            string uid = Guid.NewGuid().ToString(), served = Path.Combine(AppPaths.TempDirectory, uid, "a.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(served));
            File.WriteAllBytes(served, [1]);

            ImageService.Instance.DeleteItemFolder(uid);
            Assert.True(File.Exists(served));

            ImageService.Instance.DeleteFolderByKey(uid);
            Assert.False(File.Exists(served));
        }
        finally
        {
            Directory.Delete(AppPaths.DataDirectory, true);
            AppPaths.CustomDataRoot = dataRoot;
        }
    }
}
