/*
 * Describes one listing item by its name, a folder flag, a size and a last-modified time with
 * offset.
 */
namespace FolderConnect.Shared;

public sealed record P2PEntry(string Name, bool IsDirectory, long Size, DateTimeOffset ModifiedAt);
