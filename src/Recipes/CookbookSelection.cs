/*
 * Holds either one cookbook or a set of cookbooks, built through OfOne or OfMany, and turns it
 * into a list on request.
 */
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes {

    public class CookbookSelection {
        private readonly Cookbook _cookbook;
        private readonly List<Cookbook> _cookbooks;

        private CookbookSelection(bool isSingle, Cookbook cookbook, List<Cookbook> cookbooks) {
            IsSingle = isSingle;
            _cookbook = cookbook;
            // A null set becomes an empty list, so Cookbooks can test Count without a null check.
            _cookbooks = cookbooks ?? new List<Cookbook>();
        }

        public static CookbookSelection OfOne(Cookbook cookbook) {
            return new CookbookSelection(isSingle: true, cookbook: cookbook, cookbooks: null);
        }

        public static CookbookSelection OfMany(IEnumerable<Cookbook> cookbooks) {
            return new CookbookSelection(isSingle: false, cookbook: null, cookbooks: cookbooks != null ? cookbooks.ToList() : null);
        }

        public bool IsSingle { get; }

        public Cookbook SingleCookbook {
            get { return IsSingle ? _cookbook : null; }
        }

        /// <summary>
        /// Each call builds a new list. A single selection gives that cookbook alone. A set is
        /// sorted by OrderFlag, so flags 3 then 1 come back as 1, 3. An empty set gives every
        /// cookbook from the store.
        /// </summary>
        public List<Cookbook> Cookbooks() {
            if (IsSingle) {
                return new List<Cookbook> { _cookbook };
            }
            if (_cookbooks.Count > 0) {
                return _cookbooks.OrderBy(c => c.OrderFlag).ToList();
            }
            return Stores.Cookbooks.FetchCookbooks().ToList();
        }
    }
}
