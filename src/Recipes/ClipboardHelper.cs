/*
 * Wraps WPF clipboard reads and writes so callers get null, false or an error message instead of
 * an exception. GetText and ContainsText swallow only OutOfMemoryException, and ClearClipboard
 * swallows every exception. SetText and SetImage build a DataObject and pass it to
 * TrySetDataObject, which logs any failure and returns its message through errorMsg. SetImage
 * first encodes the bitmap as a DIB stream with CreateDibStream.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Recipes
{
    /// <summary>
    /// クリップボードの操作ユーティリティ
    /// ContainsTextがハンドルされていない
    /// Exceptionがスローされるので一括で使いやすくして吸収
    /// </summary>
    public static class ClipboardHelper
    {
        /// <summary>
        /// クリップボードからテキストを取得（取得できない場合はnull）
        /// </summary>
        public static string? GetText()
        {
            string? text = null;

            try
            {
                // Any exception other than OutOfMemoryException reaches the caller.
                text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (System.OutOfMemoryException)
            {
            }

            return text;
        }

        /// <summary>
        /// クリップボードにテキストが存在するかどうか
        /// (ContainsTextエラー吸収)
        /// </summary>
        public static bool ContainsText()
        {
            try
            {
                return Clipboard.ContainsText();
            }
            catch (System.OutOfMemoryException)
            {
            }

            return false;
        }

        /// <summary>
        /// クリップボードをクリアする（エラー吸収）
        /// </summary>
        public static void ClearClipboard()
        {
            try
            {
                Clipboard.Clear();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// クリップボードにテキストを設定
        /// </summary>
        public static bool SetText(string text, out string? errorMsg)
        {
            errorMsg = null;

            // Null or empty text counts as success and leaves the clipboard unchanged.
            if (string.IsNullOrEmpty(text))
                return true;

            var obj = new DataObject(DataFormats.UnicodeText, text, true);
            // copy is false here, so the text is not kept on the clipboard after the application
            // exits.
            return TrySetDataObject(obj, false, out errorMsg);
        }

        public static bool SetImage(BitmapSource image, out string? errorMsg)
        {
            errorMsg = null;

            if (image == null)
                return true;

            MemoryStream memoryStream;
            try
            {
                memoryStream = CreateDibStream(image);
            }
            catch (System.Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(118381) + ex.Message);
                errorMsg = ex.Message;
                return false;
            }

            DataObject dataObject = new DataObject();
            dataObject.SetData(DataFormats.Dib, memoryStream, false);

            // copy is true, so the image data stays on the clipboard after the application exits.
            return TrySetDataObject(dataObject, true, out errorMsg);
        }

        private static MemoryStream CreateDibStream(BitmapSource image)
        {
            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
            // Converting to Bgr24 drops any alpha channel, so the encoder writes a plain 24-bit
            // bitmap.
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr24, null, 0.0)));
            MemoryStream memoryStream = new MemoryStream();
            encoder.Save(memoryStream);
            // A BMP file starts with a 14-byte file header, and skipping it leaves the info header
            // and pixels that the DIB clipboard format expects. Length bounds the slice, not the
            // buffer size, because GetBuffer can return spare capacity. For example, a 1,000-byte
            // encoding gives a read-only stream over bytes 14 to 999, which is 986 bytes.
            return new MemoryStream(memoryStream.GetBuffer(), 14, (int)memoryStream.Length - 14, writable: false);
        }

        private static bool TrySetDataObject(DataObject data, bool copy, out string? errorMsg)
        {
            errorMsg = null;
            try
            {
                Clipboard.SetDataObject(data, copy);
                return true;
            }
            catch (System.Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(118276) + ex.Message);
                errorMsg = ex.Message;
                return false;
            }
        }
    }
}
