using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Recipes
{
    /// <summary>
    /// Folders and files of the application: the data root (or the one given with --data-dir),
    /// the folders under it, and the resources shipped with the program.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>Data root given on the command line (--data-dir); null when none was given.</summary>
        public static string CustomDataRoot { get; set; }

        public static bool HasCustomDataRoot => CustomDataRoot != null;

        /// <summary>Root of all user data: the custom root, else the per-user application data folder.</summary>
        public static string DataDirectory => CustomDataRoot != null
            ? Path.GetFullPath(CustomDataRoot)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Paprika");

        /// <summary>Folder of the database and the log file.</summary>
        public static string LogDirectory => DataDirectory;

        /// <summary>Folder of downloaded state such as the cached page-extractor manifest.</summary>
        public static string StateDirectory => Path.Combine(DataDirectory, "State");

        /// <summary>Folder the recipe pages are served from: the recipes' saved images, as &lt;recipe uid&gt;/&lt;file name&gt;.</summary>
        public static string TempDirectory => Path.Combine(DataDirectory, "Images");

        /// <summary>Folder of the recipe cache.</summary>
        public static string PluginDirectory => Path.Combine(DataDirectory, "Cache");

        /// <summary>Folder that exports are written to.</summary>
        public static string EmptyPath => Path.Combine(DataDirectory, "Exports");

        /// <summary>Folder of the embedded browser's files.</summary>
        public static string APP_CHROMIUM_HOME => Path.Combine(DataDirectory, "Browser");

        public static string DesktopDirectory => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>Folder the program runs from (model files and other shipped files).</summary>
        public static string BaseFilePath => AppContext.BaseDirectory;

        /// <summary>
        /// Opens a resource shipped with the program: an embedded resource whose name ends with
        /// <paramref name="name"/>, else a file of that name under the program folder.
        /// </summary>
        public static Stream GetResourceStream(string name)
        {
            var assembly = typeof(AppPaths).Assembly;
            string resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase) || n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            if (resource != null)
                return assembly.GetManifestResourceStream(resource);
            string path = Path.Combine(BaseFilePath, name);
            if (File.Exists(path))
                return File.OpenRead(path);
            throw new FileNotFoundException("Resource not found", name);
        }

        public static string ReadResourceText(string name)
        {
            using (var reader = new StreamReader(GetResourceStream(name)))
                return reader.ReadToEnd();
        }

        /// <summary>Writes a resource to <paramref name="destinationPath"/>, creating its folder.</summary>
        public static void ExtractResourceArchive(string name, string destinationPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath)));
            using (var source = GetResourceStream(name))
            using (var target = File.Create(destinationPath))
                source.CopyTo(target);
        }

        /// <summary>SHA-256 of a file as lower-case hex.</summary>
        public static string ComputeFileHash(string path)
        {
            using (var stream = File.OpenRead(path))
                return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
    }
}
