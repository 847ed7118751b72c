/*
 * Describes one peer operation on a path; NewName and Length are optional and stay null when not
 * given.
 */
namespace FolderConnect.Shared;

public sealed record P2PRequest(
    P2POperationType Type,
    string Path,
    string? NewName = null,
    long? Length = null);
