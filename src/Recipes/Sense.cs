namespace Recipes
{
    /// <summary>
    /// Represents a sense with its markers and glosses.
    /// </summary>
    public class Sense
    {
        private System.Collections.Generic.List<string> markers;
        private System.Collections.Generic.List<string> glosses;
        private bool isPrimary;

        /// <summary>
        /// Gets or sets the list of markers of the sense.
        /// </summary>
        public System.Collections.Generic.List<string> Markers
        {
            get { return markers; }
            set { markers = value; }
        }

        /// <summary>
        /// Gets or sets the list of glosses of the sense.
        /// </summary>
        public System.Collections.Generic.List<string> Glosses
        {
            get { return this.glosses; }
            set { this.glosses = value; }
        }

        /// <summary>
        /// Gets or sets whether this is the primary sense.
        /// </summary>
        public bool IsPrimary
        {
            get { return isPrimary; }
            set { isPrimary = value; }
        }

        /// <summary>
        /// Gets the string representation of the glosses.
        /// </summary>
        public string GlossKey
        {
            get { return string.Join(ResourceStrings.Lookup(6084), this.Glosses); }
        }

        /// <summary>
        /// Gets the string representation of the markers.
        /// </summary>
        public string MarkerKey
        {
            get { return string.Join(ResourceStrings.Lookup(6137), Markers); }
        }

        public Sense(System.Collections.Generic.List<string> markers, System.Collections.Generic.List<string> glosses, bool isPrimary = false)
        {
            Markers = markers;
            this.Glosses = glosses;
            IsPrimary = isPrimary;
        }

        /// <summary>
        /// Checks if this sense's primary flag, markers and resolved glosses equal another sense's.
        /// </summary>
        public bool SameAs(Sense other)
        {
            // The cheaper checks run first, so the index is only touched when the primary flag and
            // markers already match.
            if (IsPrimary != other.IsPrimary)
            {
                return false;
            }
            // Markers are compared as sets, so order and repeated markers do not matter.
            if (!new System.Collections.Generic.HashSet<string>(Markers).SetEquals(new System.Collections.Generic.HashSet<string>(other.Markers)))
            {
                return false;
            }
            // Glosses are first resolved to primary entry names, so two different variant
            // spellings of the same entry count as equal. This reads the shared index and loads it
            // on first use.
            var ownGlosses = EntryIndex.Instance.ResolveNames(this.Glosses);
            var otherGlosses = EntryIndex.Instance.ResolveNames(other.Glosses);
            if (!new System.Collections.Generic.HashSet<string>(ownGlosses).SetEquals(new System.Collections.Generic.HashSet<string>(otherGlosses)))
            {
                return false;
            }
            return true;
        }
    }
}
