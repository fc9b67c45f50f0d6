/*
 * Makes file names unique within one instance by counting base names without extension, compared
 * case-insensitively. The first occurrence comes back unchanged; each repeat gets " (n)" before
 * its extension.
 */
using System.Collections.Generic;
using System.IO;

namespace Recipes
{
    internal class FileNameDeduplicator
    {
        private Dictionary<string, int> counts = new Dictionary<string, int>();
        public string UniqueFileName(string fileName)
        {
            string text = Path.GetFileNameWithoutExtension(fileName);
            string key = text.ToLower();
            string extension = Path.GetExtension(fileName);
            // A positive count means this base name was seen before. For example, "Soup.html"
            // stores 1 and is returned unchanged, then "soup.html" finds 1, stores 2 and returns
            // "soup (2).html".
            int value = this.counts.GetValueOrNull(key);

            if (value > 0)
            {
                this.counts[key] = value + 1;
                return $"{text} ({value + 1}){extension}";
            }

            this.counts[key] = 1;
            return fileName;
        }
    }
}
