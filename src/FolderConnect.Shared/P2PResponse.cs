/*
 * Replies to a peer request; only Success is required, and Error, Entries and Length default to
 * null.
 */
namespace FolderConnect.Shared;

public sealed record P2PResponse(
    bool Success,
    string? Error = null,
    P2PEntry[]? Entries = null,
    long? Length = null);
