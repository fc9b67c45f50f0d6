/*
 * Serves strings by integer key from a table that is read once, on first use, out of an embedded
 * resource of the executing assembly. Lookup and Get both go to the single ResourceTable instance,
 * whose dictionary keys come from each string's byte position in that resource.
 */
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace Recipes {
    internal sealed class ResourceStrings
    {
        public static string Lookup(int value)
        {
            return ResourceStrings.ResourceTable.Instance.Get(value);
        }
        // The other version's models (src/Paprika/Shared) read the table as StringResources.Get.
        public static string Get(int value) => Lookup(value);
        /// <summary>
        /// XORs every character of the fixed string with 138 and with value, walking from the last
        /// character to the first; the step expression in the loop equals 1. The table calls it
        /// with 0 to get the resource name.
        /// </summary>
        public static string XorDecode(int value)
        {
            var source = "ïâÎá".ToCharArray();
            int partsection = source.Length;

            while ((partsection -= unchecked(434040432 +212010947 - 646051378)) >= unchecked((int)0))
            {
                source[partsection] = (char)(source[partsection] ^ 138 ^ value);
            }

            return new string(source);
        }

        private sealed class ResourceTable
        {
            static private readonly ResourceStrings.StringLookup nameDecoder;
            static public readonly ResourceStrings.ResourceTable Instance;
            private Dictionary<int, string> table;
            /// <summary>
            /// nameDecoder must be assigned before Instance, because the instance constructor calls
            /// it.
            /// </summary>
            static ResourceTable()
            {
            nameDecoder = new ResourceStrings.StringLookup(ResourceStrings.XorDecode);
            Instance = new ResourceStrings.ResourceTable();
            }
            private ResourceTable()
            {
                // The resource stream is fetched by the decoded name and passed through afi.oyk
                // before it is read.
                Stream read = afi.oyk(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameDecoder.Invoke(0)));
                BinaryReader reader = new BinaryReader(read);

                this.table = new Dictionary<int, string>();

                long num = read.Length;

                // Each key is (position before the read + 83) XOR 36702, so the first string, at
                // position 0, gets key 36621. ReadString always consumes at least its length
                // prefix, so positions rise and keys never repeat.
                while (read.Position < num)
                {
                    table.Add(((int)read.Position + 83) ^ 36702, reader.ReadString());
                }
            }
            public string Get(int key)
            {
                // A key that is not in the table throws KeyNotFoundException.
                return table[key];
            }
        }
        private delegate string StringLookup(int value);
    }
}
