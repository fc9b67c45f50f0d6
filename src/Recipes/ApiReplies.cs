using System;
using System.Collections.Generic;

namespace Recipes
{
    /// <summary>
    /// Calendar feed of the account, as the service returns it and AppSettings2.CalendarFeed2 keeps it.
    /// </summary>
    public class ImportSource2
    {
        public string Url { get; set; }

        public bool CombineMeals { get; set; }

        public string DisplayUrl => Url;
    }

    /// <summary>
    /// Profile of the signed-in account (ApiClient.GetProfileInfo).
    /// </summary>
    public class UserInfo
    {
        public bool IsVerified { get; set; }

        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Checkout or upgrade link for an offer (ApiClient.ExecuteRequest).
    /// </summary>
    public class LinkInfo
    {
        public string Url { get; set; }

        public string Title { get; set; }

        public bool IsHidden { get; set; }

        public bool IsActive { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// How the subscription of this install is managed (ApiClient.GetConfig).
    /// </summary>
    internal class ProductInfo
    {
        public KeyKind Kind { get; set; }

        public string Url { get; set; }

        public DateTime? ReleaseDate { get; set; }
    }

    /// <summary>
    /// Family group the account belongs to (ApiClient.ListUsers).
    /// </summary>
    public class FamilyMember
    {
        public string Uid { get; set; }

        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Family group and pending invites of the account (ApiClient.Login).
    /// </summary>
    public class FamilyInfo
    {
        public List<FamilyMember> Family { get; set; }

        public List<IngredientGroup2> Invites { get; set; }
    }

    /// <summary>
    /// Account invited to share with this one (ApiClient.ListFolders, ListTags).
    /// </summary>
    public class IngredientGroup2
    {
        public string Code { get; set; }

        public string email { get; set; }
    }
}
