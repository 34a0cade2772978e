/*
 * Fetches the Windows shell's icon for a file's extension and returns it as a WPF BitmapImage.
 * GetFileIcon asks SHGetFileInfo for an icon handle and converts it to a GDI+ bitmap.
 * BitmapToBitmapImage then re-encodes that bitmap as PNG in memory so WPF can load it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace RenlaVia.Model
{
    static class FileIconLoader
    {
        private const uint SHGFI_ICON = 0x000000100;     // get icon
        /// <summary>
        /// SHGFI_LARGEICON is zero, so the large and small requests differ only by the
        /// SHGFI_SMALLICON bit.
        /// </summary>
        private const uint SHGFI_LARGEICON = 0x000000000;     // get large icon
        private const uint SHGFI_SMALLICON = 0x000000001;     // get small icon
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;     // use passed dwFileAttribute
        private const uint FILE_ATTRIBUTE_NORMAL = 0x000000080;


        [DllImport("shell32.dll")]
        private static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            ref SHFILEINFO psfi,
            uint cbSizeFileInfo,
            uint uFlags
        );
        internal static BitmapImage GetFileIcon(string fileName, bool largeIcon)
        {
            var fileExtension = Path.GetExtension(fileName);
            // Only "*" plus the extension is passed, and SHGFI_USEFILEATTRIBUTES with
            // FILE_ATTRIBUTE_NORMAL lets the shell answer without the file existing. For example,
            // "report.pdf" is looked up as "*.pdf".
            fileName = "*" + fileExtension;
            var shinfo = new SHFILEINFO();
            if (largeIcon)
            {
                SHGetFileInfo(
                    fileName,
                    FILE_ATTRIBUTE_NORMAL,
                    ref shinfo,
                    (uint)Marshal.SizeOf(shinfo),
                    SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES
                );
            }
            else
            {
                SHGetFileInfo(
                    fileName,
                    FILE_ATTRIBUTE_NORMAL,
                    ref shinfo,
                    (uint)Marshal.SizeOf(shinfo),
                    SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES
                );
            }
            // Any failure turning the handle into a bitmap yields null. The shell's icon and the
            // bitmap are released once the image holds its own copy.
            try
            {
                using var bitmap = System.Drawing.Icon.FromHandle(shinfo.hIcon).ToBitmap();
                return BitmapToBitmapImage(bitmap);
            }
            catch
            {
                return null;
            }
            finally
            {
                RenlaVia.Utils.NativeMethods.DestroyIcon(shinfo.hIcon);
            }
        }

        private static BitmapImage BitmapToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            // The stream becomes the image's source and is not disposed here.
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            bi.StreamSource = stream;
            bi.EndInit();
            return bi;
        }
    }
}
