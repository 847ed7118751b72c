/*
 * Exposes the relay's default port as a compile-time constant.
 */
namespace FolderConnect.Shared;

public static class P2PRelayDefaults
{
    /// <summary>
    /// Because this is const, callers get a copy of the value when they compile, so changing it
    /// means rebuilding them.
    /// </summary>
    public const int Port = 5091;
}
