using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recipes
{
    /// <summary>
    /// Image files of recipes and their photos, and image downloads.
    /// Files live in <c>&lt;recipe uid&gt;/&lt;file name&gt;</c> under <see cref="AppPaths.TempDirectory"/>,
    /// the folder the recipe pages are served from. New or edited files first go to a pending
    /// folder under the data root's Temp folder and are moved in when the recipe is saved
    /// (CommitSource, CommitItem, ReencodeStoredFileAsync);
    /// whatever is still pending at exit is discarded (ClearAllFiles).
    /// </summary>
    public class ImageService
    {
        /// <summary>EXIF orientation values (tag 0x0112).</summary>
        public enum ExifOrientation
        {
            Normal = 1,
            FlipHorizontal = 2,
            Rotate180 = 3,
            FlipVertical = 4,
            Transpose = 5,
            Rotate90 = 6,
            Transverse = 7,
            Rotate270 = 8
        }

        private const int ThumbnailMaxSize = 1024;
        private const int DefaultJpegQuality = 90;

        private static readonly Lazy<ImageService> instance = new Lazy<ImageService>(() => new ImageService());
        public static ImageService Instance => instance.Value;

        private readonly HttpClient http = new HttpClient();
        private readonly ConcurrentDictionary<string, CancellationTokenSource> pending = new ConcurrentDictionary<string, CancellationTokenSource>();
        private string userAgent;

        /// <summary>User agent sent with downloads; the import browser replaces it with its own.</summary>
        public string UserAgent
        {
            get => userAgent ?? ResourceStrings.Lookup(182219);
            set => userAgent = value;
        }

        private static string ImagesRoot => AppPaths.TempDirectory;

        private static string PendingRoot => Path.Combine(AppPaths.DataDirectory, "Temp", "Images");

        private static string StoredPath(string uid, string fileName) => Path.Combine(ImagesRoot, uid, fileName);

        private static string PendingPath(string uid, string fileName) => Path.Combine(PendingRoot, uid, fileName);

        private static string Existing(string path) => path != null && File.Exists(path) ? path : null;

        private static void Write(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        private static void Move(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Move(from, to, true);
        }

        private static void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        public static string FormatByteSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString(unit == 0 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + units[unit];
        }

        public string CreateUniqueName() => Guid.NewGuid().ToString().ToUpperInvariant() + ".jpg";

        public string ComputeSha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        #region Recipe image (the recipe's own picture, file name in Recipe4.Photo)

        /// <summary>Folder of the recipe's image files.</summary>
        public string BuildSourcePath(Recipe4 recipe) => Path.Combine(ImagesRoot, recipe.Uid);

        /// <summary>The recipe image's file (the pending one when <paramref name="pendingFile"/>), or null when missing.</summary>
        public string FindSourceFilePath(Recipe4 recipe, bool pendingFile)
        {
            if (recipe?.Photo == null)
                return null;
            return Existing(pendingFile ? PendingPath(recipe.Uid, recipe.Photo) : StoredPath(recipe.Uid, recipe.Photo));
        }

        public byte[] ReadSourceBytes(Recipe4 recipe, bool pendingFile)
        {
            string path = FindSourceFilePath(recipe, pendingFile);
            return path != null ? File.ReadAllBytes(path) : null;
        }

        public BitmapSource LoadSourceBitmap(Recipe4 recipe, bool pendingFile)
        {
            byte[] bytes = ReadSourceBytes(recipe, pendingFile);
            if (bytes == null)
                return null;
            try { return DecodeBitmap(bytes, 0); }
            catch (Exception ex) when (ex is NotSupportedException || ex is FileFormatException || ex is InvalidOperationException)
            {
                TraceLog.LogError("Unreadable image " + recipe.Photo, ex);
                return null;
            }
        }

        /// <summary>Stores downloaded bytes as the recipe image.</summary>
        public void SaveSourceBytes(byte[] bytes, Recipe4 recipe) => Write(StoredPath(recipe.Uid, recipe.Photo), bytes);

        public void StoreSourceBytes(byte[] bytes, string fileName, Recipe4 recipe) => Write(StoredPath(recipe.Uid, fileName), bytes);

        /// <summary>Moves a pending recipe image into the recipe's folder.</summary>
        public void CommitSource(Recipe4 recipe)
        {
            string path = FindSourceFilePath(recipe, true);
            if (path != null)
                Move(path, StoredPath(recipe.Uid, recipe.Photo));
        }

        /// <summary>Copies the image of <paramref name="from"/> as the pending image of <paramref name="to"/>.</summary>
        public void CopySourceFile(Recipe4 from, Recipe4 to)
        {
            string path = FindSourceFilePath(from, false) ?? FindSourceFilePath(from, true);
            if (path == null)
                return;
            string target = PendingPath(to.Uid, to.Photo);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(path, target, true);
        }

        /// <summary>Writes a thumbnail (at most ThumbnailMaxSize pixels a side) as a pending file; returns its hash.</summary>
        public async Task<string> SaveThumbnailAsync(byte[] bytes, string recipeUid, string fileName)
        {
            byte[] data = bytes;
            (int, int)? size = GetImagePixelSize(bytes);
            if (size.HasValue && Math.Max(size.Value.Item1, size.Value.Item2) > ThumbnailMaxSize)
                data = await EncodeJpegToArrayAsync(DecodeBitmap(bytes, ThumbnailMaxSize), DefaultJpegQuality, true);
            Write(PendingPath(recipeUid, fileName), data);
            return ComputeSha256Hex(data);
        }

        /// <summary>Makes the recipe image from a photo's file; false when the photo has no file.</summary>
        public async Task<bool> TryDownloadSourceAsync(RecipePhoto photo, Recipe4 recipe)
        {
            byte[] bytes = photo != null ? ReadCachedBytes(photo) : null;
            if (bytes == null)
                return false;
            string fileName = CreateUniqueName();
            recipe.PhotoHash = await SaveThumbnailAsync(bytes, recipe.Uid, fileName);
            recipe.Photo = fileName;
            recipe.PhotoLarge = photo.FileName;
            recipe.PhotoIsDownloaded = true;
            recipe.PhotoIsUploaded = false;
            return true;
        }

        /// <summary>Whether a click on the image should hint that it can be kept as a photo: the recipe image is no photo of the recipe.</summary>
        public bool IsNotDuplicate(Recipe4 recipe, List<RecipePhoto> photos)
        {
            return FindSourceFilePath(recipe, false) != null
                && !photos.Any(p => p.FileName == recipe.PhotoLarge || string.Equals(p.PhotoHash, recipe.PhotoHash, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Photos (RecipePhoto)

        public string FindLocalFilePath(RecipePhoto photo) => Existing(StoredPath(photo.RecipeUid, photo.FileName));

        /// <summary>The photo's newest file: the pending one, else the stored one; null when neither exists.</summary>
        public string FindCachedFilePath(RecipePhoto photo) => Existing(PendingPath(photo.RecipeUid, photo.FileName)) ?? FindLocalFilePath(photo);

        /// <summary>True when an edited (pending) file stands beside the stored one.</summary>
        public bool HasBothFiles(RecipePhoto photo) => Existing(PendingPath(photo.RecipeUid, photo.FileName)) != null && FindLocalFilePath(photo) != null;

        public byte[] ReadCachedBytes(RecipePhoto photo)
        {
            string path = FindCachedFilePath(photo);
            return path != null ? File.ReadAllBytes(path) : null;
        }

        public void SaveBytes(byte[] bytes, RecipePhoto photo) => Write(PendingPath(photo.RecipeUid, photo.FileName), bytes);

        public void CommitItem(RecipePhoto photo)
        {
            string path = Existing(PendingPath(photo.RecipeUid, photo.FileName));
            if (path != null)
                Move(path, StoredPath(photo.RecipeUid, photo.FileName));
        }

        /// <summary>Stores the photo's newest file as JPEG and returns the hash of what was stored.</summary>
        public async Task<string> ReencodeStoredFileAsync(RecipePhoto photo)
        {
            byte[] bytes = ReadCachedBytes(photo);
            if (bytes == null)
                return photo.PhotoHash;
            byte[] jpeg = await EncodeJpegToArrayAsync(DecodeBitmap(bytes, 0), DefaultJpegQuality, true);
            Write(StoredPath(photo.RecipeUid, photo.FileName), jpeg);
            Delete(PendingPath(photo.RecipeUid, photo.FileName));
            return ComputeSha256Hex(jpeg);
        }

        /// <summary>Copies a photo's file as the pending file of a new photo.</summary>
        public void CopyFile(RecipePhoto from, RecipePhoto to)
        {
            string path = FindCachedFilePath(from);
            if (path == null)
                return;
            string target = PendingPath(to.RecipeUid, to.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(path, target, true);
        }

        public void DeleteItemFile(RecipePhoto photo)
        {
            Delete(PendingPath(photo.RecipeUid, photo.FileName));
            Delete(StoredPath(photo.RecipeUid, photo.FileName));
        }

        public (int, int) GetCachedPixelSize(RecipePhoto photo)
        {
            byte[] bytes = ReadCachedBytes(photo);
            return (bytes != null ? GetImagePixelSize(bytes) : null) ?? (0, 0);
        }

        public BitmapSource LoadCachedBitmap(RecipePhoto photo, int maxSize)
        {
            byte[] bytes = ReadCachedBytes(photo);
            return bytes != null ? DecodeBitmap(bytes, maxSize) : null;
        }

        /// <summary>Writes image bytes as a pending photo file, turned upright when the orientation says so; returns the hash.</summary>
        public async Task<string> SaveImageBytesAsync(byte[] bytes, string recipeUid, string fileName, ExifOrientation orientation, bool background)
        {
            if (orientation != ExifOrientation.Normal)
                bytes = await EncodeJpegToArrayAsync(Orient(DecodeBitmap(bytes, 0), orientation), DefaultJpegQuality, background);
            Write(PendingPath(recipeUid, fileName), bytes);
            return ComputeSha256Hex(bytes);
        }

        public async Task<string> SaveImageBitmapAsync(BitmapSource bitmap, string recipeUid, string fileName, ExifOrientation orientation)
        {
            byte[] bytes = await EncodeJpegToArrayAsync(Orient(bitmap, orientation), DefaultJpegQuality, true);
            Write(PendingPath(recipeUid, fileName), bytes);
            return ComputeSha256Hex(bytes);
        }

        public async Task<string> SaveStreamAndHashAsync(Stream stream, RecipePhoto photo)
        {
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            byte[] bytes = buffer.ToArray();
            Write(PendingPath(photo.RecipeUid, photo.FileName), bytes);
            return ComputeSha256Hex(bytes);
        }

        #endregion

        #region Folders

        /// <summary>Deletes the recipe's working folder of pending image files; stored files stay.</summary>
        public void DeleteItemFolder(string recipeUid) => DeleteFolders(Path.Combine(PendingRoot, recipeUid));

        /// <summary>Deletes all image files of a deleted recipe, stored and pending.</summary>
        public void DeleteFolderByKey(string recipeUid) => DeleteFolders(Path.Combine(ImagesRoot, recipeUid), Path.Combine(PendingRoot, recipeUid));

        private static void DeleteFolders(params string[] dirs)
        {
            foreach (string dir in dirs)
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
        }

        /// <summary>Deletes the recipe image file, pending or stored.</summary>
        public void DeleteFile(string fileName, string recipeUid, bool pendingFile)
        {
            if (fileName != null)
                Delete(pendingFile ? PendingPath(recipeUid, fileName) : StoredPath(recipeUid, fileName));
        }

        private static string TagFolder(string recipeUid, string tag)
            => Path.Combine(ImagesRoot, recipeUid, "tags", Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(tag))).Substring(0, 16));

        /// <summary>Keeps a copy of a recipe image file in the folder of each tag, so a tag's image survives the recipe's image change.</summary>
        public void ShareFileAcrossFolders(string recipeUid, string fileName, IEnumerable<string> tags)
        {
            string source = Existing(PendingPath(recipeUid, fileName)) ?? Existing(StoredPath(recipeUid, fileName));
            if (source == null)
                return;
            foreach (string tag in tags)
            {
                string dir = TagFolder(recipeUid, tag);
                Directory.CreateDirectory(dir);
                File.Copy(source, Path.Combine(dir, fileName), true);
            }
        }

        /// <summary>Moves a tag's kept files back into the recipe's folder and drops the tag folder.</summary>
        public void ResolveFolderFiles(string recipeUid, string tag)
        {
            string dir = TagFolder(recipeUid, tag);
            if (!Directory.Exists(dir))
                return;
            foreach (string file in Directory.GetFiles(dir))
                Move(file, StoredPath(recipeUid, Path.GetFileName(file)));
            Directory.Delete(dir, true);
        }

        public void DeleteItemDirectory(string recipeUid, string tag)
        {
            string dir = TagFolder(recipeUid, tag);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>Drops every pending file (those of recipes never saved) and cancels downloads.</summary>
        public void ClearAllFiles()
        {
            foreach (var cts in pending.Values)
                cts.Cancel();
            try
            {
                if (Directory.Exists(PendingRoot))
                    Directory.Delete(PendingRoot, true);
            }
            catch (IOException ex)
            {
                TraceLog.LogError("Pending images not removed", ex);
            }
        }

        #endregion

        #region Downloads

        public Task<byte[]> DownloadBytesAsync(string url, CancellationToken? cancellationToken)
            => DownloadBytesWithReferrerAsync(url, null, null, cancellationToken);

        public Task<byte[]> DownloadBytesWithReferrerAsync(string url, CancellationToken? cancellationToken)
            => DownloadBytesWithReferrerAsync(url, null, null, cancellationToken);

        /// <summary>Downloads an image (http(s), data: or file: address), sending the page as referrer with its cookies.</summary>
        public async Task<byte[]> DownloadBytesWithReferrerAsync(string url, string referrer, string cookieHeader, CancellationToken? cancellationToken)
        {
            var uri = new Uri(url);
            if (uri.Scheme == "data")
            {
                int comma = url.IndexOf(',');
                string data = Uri.UnescapeDataString(url.Substring(comma + 1));
                return url.Substring(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase) ? Convert.FromBase64String(data) : System.Text.Encoding.UTF8.GetBytes(data);
            }
            if (uri.IsFile)
                return await File.ReadAllBytesAsync(uri.LocalPath, cancellationToken ?? CancellationToken.None);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (userAgent != null)
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            if (referrer != null)
                request.Headers.Referrer = new Uri(referrer);
            if (!string.IsNullOrEmpty(cookieHeader))
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
            using var response = await http.SendAsync(request, cancellationToken ?? CancellationToken.None);
            if (!response.IsSuccessStatusCode)
                throw new HttpStatusException((int)response.StatusCode, response.ReasonPhrase);
            return await response.Content.ReadAsByteArrayAsync(cancellationToken ?? CancellationToken.None);
        }

        public Task WriteBytesAsync(byte[] bytes, string path) => File.WriteAllBytesAsync(path, bytes);

        public bool IsPending(RecipePhoto photo) => pending.ContainsKey(photo.Uid);

        public void CancelOrRemovePending(RecipePhoto photo)
        {
            if (pending.TryRemove(photo.Uid, out var cts))
                cts.Cancel();
        }

        /// <summary>
        /// Downloads a synced photo's file from the sync server in the background, unless it is
        /// downloaded already (or <paramref name="retry"/> is false and it failed before). Progress
        /// is published as <see cref="ScheduleEntry"/>: Produce started, Dairy done, Meat failed.
        /// </summary>
        public void QueueForDownload(RecipePhoto photo, bool retry)
        {
            if (photo.IsDownloaded || (photo.IsDownloadErrored && !retry))
                return;
            var cts = new CancellationTokenSource();
            if (!pending.TryAdd(photo.Uid, cts))
                return;
            Publish(new ScheduleEntry(photo, AisleCategory.Produce), photo);
            Task.Run(async () =>
            {
                try
                {
                    byte[] bytes = await ApiClient.Instance.DownloadPhoto(photo.Uid, cts.Token);
                    Write(StoredPath(photo.RecipeUid, photo.FileName), bytes);
                    photo.IsDownloaded = true;
                    photo.IsDownloadErrored = false;
                    photo.DownloadError = null;
                    Stores.PhotoMapper.Save(photo, false);
                    Publish(new ScheduleEntry(photo, AisleCategory.Dairy), photo);
                }
                catch (Exception ex)
                {
                    if (cts.IsCancellationRequested)
                        return;
                    TraceLog.LogError("Photo download failed: " + photo.Uid, ex);
                    photo.IsDownloadErrored = true;
                    photo.DownloadError = ex.Message;
                    Stores.PhotoMapper.Save(photo, false);
                    Publish(new ScheduleEntry(photo, AisleCategory.Meat, ex.Message), photo);
                }
                finally
                {
                    pending.TryRemove(photo.Uid, out _);
                }
            });
        }

        private static void Publish(ScheduleEntry entry, RecipePhoto photo)
        {
            // Tagged with the photo's recipe: its listeners and the untagged ones hear it.
            MessageBus.Instance.Publish(entry, photo.RecipeUid);
        }

        #endregion

        #region Bitmaps (WPF imaging)

        public (int, int)? GetImagePixelSize(byte[] bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                return (frame.PixelWidth, frame.PixelHeight);
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is FileFormatException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>Decodes image bytes, scaled so the longer side is at most <paramref name="maxSize"/> (0: full size); frozen.</summary>
        public BitmapSource DecodeBitmap(byte[] bytes, int maxSize)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            if (maxSize > 0 && GetImagePixelSize(bytes) is (int width, int height) && Math.Max(width, height) > maxSize)
            {
                if (width >= height)
                    image.DecodePixelWidth = maxSize;
                else
                    image.DecodePixelHeight = maxSize;
            }
            image.EndInit();
            image.Freeze();
            return image;
        }

        private static BitmapSource Orient(BitmapSource bitmap, ExifOrientation orientation)
        {
            Transform transform = orientation switch
            {
                ExifOrientation.FlipHorizontal => new ScaleTransform(-1, 1),
                ExifOrientation.Rotate180 => new RotateTransform(180),
                ExifOrientation.FlipVertical => new ScaleTransform(1, -1),
                ExifOrientation.Transpose => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
                ExifOrientation.Rotate90 => new RotateTransform(90),
                ExifOrientation.Transverse => new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } },
                ExifOrientation.Rotate270 => new RotateTransform(270),
                _ => null
            };
            if (transform == null)
                return bitmap;
            var result = new TransformedBitmap(bitmap, transform);
            result.Freeze();
            return result;
        }

        /// <summary>JPEG quality for a picture: lower for very large ones when <paramref name="reduceLarge"/>.</summary>
        public int GetJpegQuality(BitmapSource bitmap, bool reduceLarge)
        {
            return reduceLarge && (long)bitmap.PixelWidth * bitmap.PixelHeight > 12_000_000L ? 80 : DefaultJpegQuality;
        }

        public Task<byte[]> EncodeJpegToArrayAsync(BitmapSource bitmap, int quality, bool background)
        {
            if (!background)
                return Task.FromResult(EncodeJpeg(bitmap, quality));
            if (bitmap.CanFreeze && !bitmap.IsFrozen)
                bitmap = (BitmapSource)bitmap.GetAsFrozen();
            return Task.Run(() => EncodeJpeg(bitmap, quality));
        }

        /// <summary>Encodes as JPEG, lowering the quality step by step until the result fits <paramref name="maxBytes"/>.</summary>
        public async Task<byte[]> EncodeJpegBytesAsync(BitmapSource bitmap, long maxBytes, int quality, bool background)
        {
            byte[] bytes = await EncodeJpegToArrayAsync(bitmap, quality, background);
            while (bytes.Length > maxBytes && quality > 30)
            {
                quality -= 10;
                bytes = await EncodeJpegToArrayAsync(bitmap, quality, background);
            }
            return bytes;
        }

        private static byte[] EncodeJpeg(BitmapSource bitmap, int quality)
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }

        #endregion
    }
}
