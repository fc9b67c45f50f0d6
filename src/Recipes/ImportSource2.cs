namespace Recipes
{
    /// <summary>
    /// The meal-plan calendar feed of the sync account, as the server describes it: the feed
    /// address to subscribe to, the page that shows it, and whether past meals are included.
    /// </summary>
    public class ImportSource2
    {
        public string Url { get; set; }

        public string DisplayUrl { get; set; }

        public bool CombineMeals { get; set; }
    }
}
