/*
 * Writes recipes into a ZIP archive, either to a file or to a memory stream, with one
 * gzip-compressed JSON entry per recipe. Both entry points share WriteEntries, which reloads each
 * recipe by Id from Stores.MealGroupService and serializes its export dictionary. WriteEntries
 * also reports progress and checks cancellation through ExportTaskBase.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Recipes
{
    internal class ZipExporter : ExportTaskBase
    {
        public int ExportToFile(IEnumerable<Recipe4> recipes, string destinationFile)
        {
            // The target will be a single ZIP file.
            using (ZipArchive archive = ZipFile.Open(destinationFile, ZipArchiveMode.Create, Encoding.UTF8))
            {
                WriteEntries(recipes, archive);
            }

            return base.Processed;
        }

        public MemoryStream ExportToStream(IEnumerable<Recipe4> recipes)
        {
            MemoryStream outputMemStream = new MemoryStream();

            // The target will be a single ZIP file.
            using (ZipArchive archive = new ZipArchive(outputMemStream, ZipArchiveMode.Create, true, Encoding.UTF8))
            {
                WriteEntries(recipes, archive);
            }

            // leaveOpen is true, so disposing the archive writes its central directory but keeps
            // outputMemStream readable. The copy starts at position 0, ready for the caller to
            // read.
            return new MemoryStream(outputMemStream.ToArray());
        }

        private void WriteEntries(IEnumerable<Recipe4> recipes, ZipArchive archive)
        {
            base.Total = recipes.Count();
            FileNameDeduplicator fileTitleManager = new FileNameDeduplicator();

            foreach (Recipe4 r in recipes)
            {
                base.ThrowIfCancelled();

                // Entries are deduplicated on the name without ".gz", so two "Pie" recipes give
                // "Pie.json.gz" and "Pie (2).json.gz".
                string fileTitle = fileTitleManager.UniqueFileName(r.FileTitle + ".json.gz");

                var paprikaHtmlExportNoPermaLink = Stores.MealGroupService.GetById(r.Id);
                var json = JsonConvert.SerializeObject(paprikaHtmlExportNoPermaLink.ToExportDictionary());
                // Entry data is gzip content stored inside a deflated ZIP entry, so readers must
                // gunzip each extracted entry.
                var compressed = json.CompressGzip();

                // Single ZIP file, with compressed files.
                ZipArchiveEntry zipArchiveEntry = archive.CreateEntry(fileTitle, CompressionLevel.Optimal);
                using (BinaryWriter writer = new BinaryWriter(zipArchiveEntry.Open()))
                {
                    writer.Write(compressed);
                }

                // A recipe is counted only after its entry is written. Cancellation leaves the
                // earlier entries in the archive, which is still disposed by the caller's using
                // block.
                base.Processed += 1;
            }
        }
    }
}
