/*
 * Turns a byte array into text by passing a MemoryStream over it to
 * StreamExtensions.DecompressToString.
 */
using System.IO;

namespace Recipes;

public static class ByteArrayExtensions
{
    public static string ReadText(this byte[] bytes)
    {
        using var memoryStream = new MemoryStream(bytes);
        return StreamExtensions.DecompressToString(memoryStream);
    }
}
