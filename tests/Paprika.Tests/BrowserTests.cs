using Recipes;
using Xunit;

namespace Paprika.Tests;

public class BrowserTests
{
    // Importing a page reads the extractor's page data: the first complete recipe and the best image.
    [Fact]
    public void PageDataGivesTheCompleteRecipeAndBestImage()
    {
        var page = PageData.FromJson(@"{
            ""recipes"": [
                { ""name"": ""Draft"", ""ingredients"": [""salt""], ""instructions"": [] },
                { ""name"": ""Soup"", ""ingredients"": [""water""], ""instructions"": [""Boil.""] } ],
            ""images"": [
                { ""url"": ""https://site.example/big.jpg"", ""width"": 2000, ""height"": 2000, ""score"": 1 },
                { ""url"": ""https://site.example/best.jpg"", ""width"": 10, ""height"": 10, ""score"": 5 } ],
            ""pageURL"": ""https://www.site.example/soup"" }");

        Assert.Equal("Soup", page.FirstRecipe.Name);
        Assert.Equal("https://site.example/best.jpg", page.BestImageUrl);
        Assert.Null(PageData.FromJson("  "));
    }

    [Fact]
    public void SocialSitesAreMatchedByDomainNotBySuffix()
    {
        Assert.True(PageData.IsFacebookUrl("https://m.facebook.com/post/1"));
        Assert.True(PageData.IsFacebookUrl("https://www.instagram.com/p/1"));
        Assert.False(PageData.IsFacebookUrl("https://notfacebook.com/post"));
        Assert.False(PageData.IsFacebookUrl("facebook.com/relative"));
    }
}
