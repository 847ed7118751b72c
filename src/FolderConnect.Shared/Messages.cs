/*
 * Immutable message records for a device-pairing flow. A device registers for an id and secret,
 * then trades them at login for an expiring access token. A host's invitation carries a code and
 * permissions, which a guest quotes with the host id when requesting a connection. The host's
 * answer comes back to the guest as a decision message.
 */
namespace FolderConnect.Shared;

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
/// Only Approve is required; a rejection can omit the other three fields, which then default to
/// null.
/// </summary>
public sealed record RespondToConnectionRequest(bool Approve, string? HostEndpoints = null, string? SessionToken = null, string? CertificateThumbprint = null);

public sealed record ConnectionRequestedMessage(int ConnectionRequestId, int InvitationId, string GuestDeviceId, FolderPermissions Permissions);

/// <summary>
/// SessionToken is set on approvals only; MainWindow reads it after checking Approved.
/// </summary>
public sealed record ConnectionDecidedMessage(
    int ConnectionRequestId,
    string HostDeviceId,
    bool Approved,
    string HostEndpoints,
    string? SessionToken,
    string CertificateThumbprint,
    FolderPermissions Permissions);

public sealed record RelaySessionRequestedMessage(string Token);

/// <summary>
/// The response returns a relay port and token for the given connection id.
/// </summary>
public sealed record RelayRequestRequest(int ConnectionId);
public sealed record RelayRequestResponse(int RelayPort, string Token);

/// <summary>
/// FileName and Bytes are nullable, so an operation can be reported without a file name or byte
/// count.
/// </summary>
public sealed record FileActivityReportRequest(int ConnectionId, string OperationType, string? FileName, long? Bytes);
