/*
 * Defines the shared enums for folder permissions, presence and peer operation kinds, each member
 * with an explicit numeric value.
 */
namespace FolderConnect.Shared;

/// <summary>
/// Each permission is its own bit, so sets combine with bitwise OR; for example, View | Download is
/// 3.
/// </summary>
[Flags]
public enum FolderPermissions
{
    None = 0,
    View = 1 << 0,
    Download = 1 << 1,
    Upload = 1 << 2,
    CreateFolder = 1 << 3,
    Rename = 1 << 4,
    Delete = 1 << 5,
    OpenRemote = 1 << 6
}

public enum PresenceStatus
{
    Offline = 0,
    Online = 1
}

public enum P2POperationType
{
    List = 0,
    Download = 1,
    Upload = 2,
    CreateFolder = 3,
    Rename = 4,
    Delete = 5
}
