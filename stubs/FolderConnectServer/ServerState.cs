// Stand-in for the FolderConnect server: what it knows, kept in memory for the life of the process.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using FolderConnect.Shared;

namespace FolderConnect.Server;

public sealed record Invitation(string HostDeviceId, string Code, FolderPermissions Permissions, DateTimeOffset ExpiresAt);

public sealed record Connection(string HostDeviceId, string GuestDeviceId, FolderPermissions Permissions, bool Approved = false);

/// <summary>
/// The two sides of one relay token. Each side sets its own half when it dials in.
/// </summary>
public sealed class RelayPair
{
    public TaskCompletionSource<TcpClient> Host { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<TcpClient> Guest { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class ServerState
{
    private int _lastId;

    public ConcurrentDictionary<string, string> Secrets { get; } = new();
    public ConcurrentDictionary<string, (string DeviceId, DateTimeOffset ExpiresAt)> Tokens { get; } = new();
    public ConcurrentDictionary<int, Invitation> Invitations { get; } = new();
    public ConcurrentDictionary<int, Connection> Connections { get; } = new();
    public ConcurrentDictionary<string, RelayPair> RelayTokens { get; } = new();

    public int NextId() => Interlocked.Increment(ref _lastId);

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// The device that the request's unexpired bearer token names, from the Authorization header or,
    /// for the hub's WebSocket, the access_token query value.
    /// </summary>
    public string? DeviceOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : context.Request.Query["access_token"].ToString();
        return Tokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTimeOffset.UtcNow ? entry.DeviceId : null;
    }
}
