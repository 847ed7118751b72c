/*
 * Holds an authentication outcome as a success flag and an error string, which is required and
 * non-nullable here.
 */
namespace FolderConnect.Shared;

public sealed record P2PAuthResponse(bool Success, string Error);
