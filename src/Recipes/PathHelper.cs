using System;
using System.IO;

namespace Recipes
{
    public static class PathHelper
    {
        /// <summary>
        /// True for a bare file name: not empty, no folder part, no character invalid in file
        /// names, not "." or "..".
        /// </summary>
        public static bool IsValidFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                return false;
            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && fileName.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
        }
    }
}
