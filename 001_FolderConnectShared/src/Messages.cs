namespace FolderConnect.Shared;

/// <summary>
/// Each parameter name becomes a JSON property name, so renaming one changes the wire format.
/// </summary>
public sealed record DeviceRegistrationRequest(string DisplayName);
public sealed record DeviceRegistrationResponse(string DeviceId, string Secret);

public sealed record DeviceLoginRequest(string DeviceId, string Secret);
public sealed record DeviceLoginResponse(string AccessToken, DateTimeOffset ExpiresAt);

public sealed record PresenceMessage(string DeviceId, PresenceStatus Status, DateTimeOffset Timestamp);

public sealed record CreateInvitationRequest(FolderPermissions Permissions);
public sealed record CreateInvitationResponse(int InvitationId, string Code, DateTimeOffset ExpiresAt);

public sealed record RequestConnectionRequest(string HostDeviceId, string Code);
public sealed record RequestConnectionResponse(int ConnectionRequestId);

/// <summary>
/// The three connection details default to null, so a rejection can be built from Approve alone.
/// </summary>
public sealed record RespondToConnectionRequest(bool Approve, string? HostEndpoints = null, string? SessionToken = null, string? CertificateThumbprint = null);
