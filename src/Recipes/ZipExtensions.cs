/*
 * Extracts every entry of a ZIP archive under a target directory, refusing any entry whose
 * resolved path lands outside it.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Recipes
{
    public static class ZipExtensions
    {
        public static void ExtractToDirectory(this ZipArchive archive, string extractPath)
        {
            // An empty path means the current directory. The trailing separator stops prefix
            // matches on sibling folders, so "/out" does not accept "/out2/x".
            string basePath = Path.GetFullPath(extractPath == "" ? "." : extractPath);
            if (!Path.EndsInDirectorySeparator(basePath))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string entryDestinationPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                // Entries such as "../x" resolve outside the base and throw IOException. Entries
                // extracted before that one stay on disk.
                if (!entryDestinationPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Entry '{entry.FullName}' is outside the extraction directory.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(entryDestinationPath)!);
                // Entry names ending in a separator resolve to an empty file name and are created
                // as directories.
                if (Path.GetFileName(entryDestinationPath).Length == 0)
                {
                    Directory.CreateDirectory(entryDestinationPath);
                }
                else
                {
                    using FileStream fs = new FileStream(entryDestinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, false);
                    using var stream = entry.Open();
                    stream.CopyTo(fs);
                }
            }
        }

    }
}
