/*
 * Base of citation tree nodes; Copy yields null unless a subclass overrides it.
 */
namespace Recipes {
    public abstract class CitationNode {
        public virtual CitationNode Copy()
{
    return null;
}
 
        protected CitationNode() {
        }
    }
}
