namespace FolderConnect.Shared;

/// <summary>
/// The first frame a guest sends after the TLS handshake.
/// </summary>
public sealed record P2PAuthRequest(string GuestDeviceId, string SessionToken);
