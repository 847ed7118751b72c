/*
 * Formats a byte count with 1024-based units and one decimal, so 1536 gives "1.5 KB"; negative
 * counts stay in bytes.
 */
namespace FolderConnect.Client.Services;

public static class FileSizeFormatter
{
    public static string Format(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:N1} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):N1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):N1} GB",
    };
}
