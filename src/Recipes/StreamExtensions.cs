using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Recipes;

public static class StreamExtensions
{
    /// <summary>
    ///     read all bytes from stream into memory
    /// </summary>
    public static byte[] ToByteArray(this Stream source)
    {
        using MemoryStream memoryStream = new();
        // Copies from the current position to the end; the source is not disposed.
        source.CopyTo(memoryStream);
        return memoryStream.ToArray();
    }

    /// <summary>
    ///     source is gzip format
    /// </summary>
    /// <param name="source">gzip compressed stream</param>
    /// <returns>decompressed UTF-8 text</returns>
    public static string DecompressToString(this Stream source)
    {
        using MemoryStream memoryStream = new();
        // The GZip stream is disposed before the buffer is read, and disposing it also disposes
        // source.
        using (GZipStream gZipStream = new(source, CompressionMode.Decompress)) gZipStream.CopyTo(memoryStream);
        // Decoded as UTF-8 whatever the original encoding was.
        return Encoding.UTF8.GetString(memoryStream.ToArray());
    }

    /// <summary>
    ///     split line by line
    /// </summary>
    public static IEnumerable<string> ReadLines(this Stream source, Encoding textEncoding = null)
    {
        using StreamReader reader = new(source, textEncoding ?? Encoding.UTF8);
        // Lazy: the reader, and with it the source stream, is disposed when enumeration completes
        // or is abandoned.
        for (string line; (line = reader.ReadLine()) != null;) yield return line;
    }
}
