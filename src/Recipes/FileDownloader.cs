/*
 * Streams an HTTP response body to a file in 81,920-byte chunks. It reports whole-number percent
 * progress when the server sends a content length. Any failure, including cancellation, deletes
 * the partial file and rethrows.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Recipes
{
    /// <summary>
    /// FileDownload
    /// HttpClientの共有、プッシュベースの進捗報告
    /// </summary>
    internal static class FileDownloader
    {
        private const int BufferSize = 81920;

        public static async Task DownloadAsync(
            HttpClient client,
            Uri uri,
            string destinationPath,
            IProgress<int>? progress,
            CancellationToken cancellationToken)
        {
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // chunk by chunk and is not buffered in memory first.
                using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength;
                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var fileStream = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    useAsync: true);

                var buffer = new byte[BufferSize];
                long totalRead = 0;
                int lastReported = -1;

                while (true)
                {
                    var read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                    if (read == 0)
                        break;

                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    totalRead += read;

                    // Without a positive Content-Length, no progress is reported at all.
                    if (totalBytes is > 0)
                    {
                        // Example: of 1,000,000 bytes, the value after the first 81,920 is 8.
                        // Later chunks that leave it at 8 are not reported again.
                        var percent = (int)(totalRead * 100 / totalBytes.Value);
                        if (percent != lastReported)
                        {
                            lastReported = percent;
                            progress?.Report(percent);
                        }
                    }
                }
            }
            catch
            {
                // The using declarations end with the try block, so the file stream is already
                // closed here and the delete can succeed. A failed delete is ignored so that the
                // original exception is the one rethrown.
                try { File.Delete(destinationPath); } catch { }
                throw;
            }
        }
    }
}
