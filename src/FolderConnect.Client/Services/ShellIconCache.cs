/*
 * Looks up Windows shell type names and small icons for files and folders through SHGetFileInfo,
 * asking by name and attributes so no real file is needed. Each result is cached per lowercase
 * extension, and all directories share a single key. Icons are turned into frozen WPF images, and
 * the native icon handle is released straight after. Both caches are static dictionaries that last
 * for the process lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FolderConnect.Client.Services;

/// Shell icons and native type names, cached per file extension.
public static class ShellIconCache
{
    /// <summary>
    /// Keys are compared case-insensitively, on top of the ToLowerInvariant applied when each key
    /// is built.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> TypeNameCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Layout must match the native struct, with fixed 260- and 80-character buffers, because
    /// SHGetFileInfo fills it by reference and its marshalled size is passed as cbFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_TYPENAME = 0x400;
    private const uint SHGFI_SMALLICON = 0x1;
    /// <summary>
    /// With this flag the shell answers from the name and the attributes alone, so the made-up
    /// probe names below need not exist on disk.
    /// </summary>
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;

    public static string GetTypeName(string name, bool isDirectory)
    {
        // Example: "Report.PDF" gives the key ".pdf", and a name without an extension gives "".
        // Directories use a key that starts with a null character; GetExtension never returns
        // that, so folders cannot collide with any file key.
        string key = isDirectory ? "\0folder" : Path.GetExtension(name).ToLowerInvariant();
        if (TypeNameCache.TryGetValue(key, out string? cached)) return cached;

        var shinfo = new SHFILEINFO();
        // Only the extension and the attributes matter here, so a file probe is simply "file" plus
        // the key, for example "file.pdf".
        string probe = isDirectory ? "folder" : "file" + key;
        uint attrs = isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
        SHGetFileInfo(probe, attrs, ref shinfo, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES);

        // Fallback when the shell returns no name: directories become "File folder", ".pdf"
        // becomes "PDF File" once the dot is dropped, and an empty key becomes "File".
        string result = !string.IsNullOrWhiteSpace(shinfo.szTypeName)
            ? shinfo.szTypeName
            : isDirectory ? "File folder" : (key.Length > 1 ? key[1..].ToUpperInvariant() + " File" : "File");
        // Fallback names are cached as well, so the shell is asked at most once per key.
        TypeNameCache[key] = result;
        return result;
    }

    public static ImageSource GetIcon(string name, bool isDirectory)
    {
        // Uses the same key scheme as GetTypeName but fills a separate cache.
        string key = isDirectory ? "\0folder" : Path.GetExtension(name).ToLowerInvariant();
        if (Cache.TryGetValue(key, out ImageSource? cached)) return cached;

        var shinfo = new SHFILEINFO();
        string probe = isDirectory ? "folder" : "file" + key;
        uint attrs = isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
        IntPtr result = SHGetFileInfo(probe, attrs, ref shinfo, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);

        ImageSource image;
        // The call result and the icon handle must both be nonzero before a conversion is
        // attempted.
        if (result != IntPtr.Zero && shinfo.hIcon != IntPtr.Zero)
        {
            try
            {
                var source = Imaging.CreateBitmapSourceFromHIcon(shinfo.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it, which a shared static cache needs.
                source.Freeze();
                image = source;
            }
            finally
            {
                // The finally block releases the handle SHGetFileInfo returned even when
                // conversion throws.
                DestroyIcon(shinfo.hIcon);
            }
        }
        else
        {
            // On failure an empty DrawingImage is cached under the key, so that key is never
            // probed again.
            image = new DrawingImage();
        }

        Cache[key] = image;
        return image;
    }
}
