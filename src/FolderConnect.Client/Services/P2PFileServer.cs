/*
 * Runs the host side of a folder share. Guests reach it either on a TCP listener or through a
 * relay connection the host opens, and each connection goes through TLS, then a token check
 * against sessions registered by guest device id, then a loop of framed requests. Every request
 * path is confined to the shared folder before any permission check or file work, and each
 * completed operation raises FileOperationCompleted. Start must run before GetLocalEndpointsString
 * or DiscoverPublicEndpointAsync, because both use the port it assigns.
 */
using FolderConnect.Shared;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace FolderConnect.Client.Services;

/// <summary>
/// Authorizes one guest to one folder. A guest's auth request must carry this SessionToken, and
/// ConnectionId is passed back unchanged in completion events.
/// </summary>
public sealed record HostedShareSession(string SessionToken, string FolderPath, FolderPermissions Permissions, int ConnectionId);

public sealed class P2PFileServer
{
    /// <summary>
    /// Maps guest device id to the session that guest may open. Entries are added or replaced by
    /// RegisterSession and dropped by RevokeSession.
    /// </summary>
    private readonly ConcurrentDictionary<string, HostedShareSession> _sessions = new();
    /// <summary>
    /// Maps guest device id to its live connection, so RevokeSession can close it.
    /// HandleClientAsync adds the entry after authentication and removes it when serving ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, TcpClient> _activeConnections = new();
    private readonly X509Certificate2 _certificate;
    private TcpListener? _listener;
    /// <summary>
    /// Holds the address the relay reported, or null if discovery failed or never ran.
    /// </summary>
    private string? _publicEndpoint;

    public int Port { get; private set; }
    public string CertificateThumbprint => _certificate.Thumbprint;

    public event Action<string>? GuestConnected;
    public event Action<string>? GuestDisconnected;
    /// <summary>
    /// The arguments are guest device id, session ConnectionId, operation name, file name, and byte
    /// count, which is null for folder, rename and delete operations.
    /// </summary>
    public event Action<string, int, string, string, long?>? FileOperationCompleted;

    public P2PFileServer(X509Certificate2 certificate)
    {
        _certificate = certificate;
    }

    public void Start()
    {
        // Port 0 lets the operating system choose a free port, which is then read back into Port.
        _listener = new TcpListener(IPAddress.Any, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs unawaited. It ends when Stop disposes the listener.
        _ = AcceptLoopAsync(_listener);
    }

    public void Stop()
    {
        _listener?.Stop();
    }

    public void RegisterSession(string guestDeviceId, HostedShareSession session)
    {
        _sessions[guestDeviceId] = session;
    }

    public void RevokeSession(string guestDeviceId)
    {
        // Removing the session blocks new logins. Closing the socket makes the pending read in
        // ServeRequestsAsync fail, so that connection's cleanup removes it from
        // _activeConnections.
        _sessions.TryRemove(guestDeviceId, out _);
        if (_activeConnections.TryGetValue(guestDeviceId, out var client))
        {
            try { client.Close(); } catch { }
        }
    }

    public string GetLocalEndpointsString()
    {
        // Collects the IPv4, non-loopback addresses of interfaces that are up, each paired with
        // the listening port, so two such addresses yield two "address:port" items.
        var endpoints = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => $"{a.Address}:{Port}")
            .ToList();
        if (_publicEndpoint is not null)
        {
            endpoints.Add(_publicEndpoint);
        }
        // Returns a comma-separated list, or an empty string if no interface qualifies and no
        // public endpoint is known.
        return string.Join(',', endpoints);
    }

    public async Task DiscoverPublicEndpointAsync(string relayHost, int relayPort, CancellationToken ct = default)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The socket binds to the same local port as the listener, so the address the relay
            // sees should carry the port guests would connect to.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, Port));
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The four-second limit is linked to ct and covers only the connect. The write and
            // read use ct alone.
            connectCts.CancelAfter(TimeSpan.FromSeconds(4));
            await socket.ConnectAsync(relayHost, relayPort, connectCts.Token);
            await using var stream = new NetworkStream(socket, ownsSocket: false);
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes("WHOAMI\n"), ct);
            using var reader = new StreamReader(stream, leaveOpen: true);
            var response = await reader.ReadLineAsync(ct);
            // The relay's first reply line is taken as the public "address:port". An empty reply
            // clears it.
            _publicEndpoint = string.IsNullOrWhiteSpace(response) ? null : response.Trim();
        }
        catch
        {
            // Any failure leaves no public endpoint, so GetLocalEndpointsString falls back to
            // local addresses only.
            _publicEndpoint = null;
        }
    }

    /// <summary>
    /// Opens an outbound connection to the relay and announces it as a host with the token. The
    /// same socket is then served exactly like an accepted guest, with this side acting as the TLS
    /// server.
    /// </summary>
    public async Task ConnectViaRelayAsync(string relayHost, int relayPort, string token, CancellationToken ct = default)
    {
        var client = new TcpClient();
        // Connect failures propagate to the caller. Failures after the handoff are absorbed in
        // HandleClientAsync.
        await client.ConnectAsync(relayHost, relayPort, ct);
        var stream = client.GetStream();
        await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"HOST:{token}\n"), ct);
        _ = HandleClientAsync(client);
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            // Stop disposes the listener, which surfaces here as one of the two caught exceptions
            // and ends the loop.
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { break; }
            // Each connection is handled unawaited, so one slow guest does not block accepting
            // others.
            _ = HandleClientAsync(client);
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        using var disposableClient = client;
        using var sslStream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            // SslProtocols.None lets the operating system pick the protocol version. No client
            // certificate is requested, so guests are identified only by the auth message that
            // follows.
            await sslStream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.None
            });

            var auth = await P2PFraming.ReadMessageAsync<P2PAuthRequest>(sslStream);
            // Both the device id and the token must match a registered session. A wrong token for
            // a known device gets the same reply as an unknown device.
            if (!_sessions.TryGetValue(auth.GuestDeviceId, out var session) || session.SessionToken != auth.SessionToken)
            {
                await P2PFraming.WriteMessageAsync(sslStream, new P2PAuthResponse(false, "Unknown or expired session."));
                return;
            }

            await P2PFraming.WriteMessageAsync(sslStream, new P2PAuthResponse(true, ""));
            // Registered only after success, so RevokeSession never closes a connection that has
            // not authenticated.
            _activeConnections[auth.GuestDeviceId] = client;
            GuestConnected?.Invoke(auth.GuestDeviceId);
            try
            {
                // The finally runs for clean ends and for exceptions, so GuestDisconnected fires
                // exactly once for every GuestConnected.
                await ServeRequestsAsync(sslStream, session, auth.GuestDeviceId);
            }
            finally
            {
                _activeConnections.TryRemove(auth.GuestDeviceId, out _);
                GuestDisconnected?.Invoke(auth.GuestDeviceId);
            }
        }
        catch
        {
            // This endpoint is public. Failed TLS, malformed framing, or abrupt disconnects
            // must not surface outside this connection.
        }
    }

    private async Task ServeRequestsAsync(SslStream stream, HostedShareSession session, string guestDeviceId)
    {
        while (true)
        {
            P2PRequest request;
            // A clean end of stream stops serving. Other read errors propagate and end the
            // connection through HandleClientAsync.
            try { request = await P2PFraming.ReadMessageAsync<P2PRequest>(stream); }
            catch (EndOfStreamException) { break; }

            await HandleRequestAsync(stream, session, guestDeviceId, request);
        }
    }

    private async Task HandleRequestAsync(SslStream stream, HostedShareSession session, string guestDeviceId, P2PRequest request)
    {
        string resolvedPath;
        try
        {
            // Every request type is confined to the share first. An escaping path gets a failure
            // reply, and the connection stays open for further requests.
            resolvedPath = ResolvePath(session.FolderPath, request.Path);
        }
        catch (UnauthorizedAccessException ex)
        {
            await P2PFraming.WriteMessageAsync(stream, new P2PResponse(false, ex.Message));
            return;
        }

        switch (request.Type)
        {
            case P2POperationType.List:
                await HandleListAsync(stream, session, resolvedPath);
                break;
            case P2POperationType.Download:
                await HandleDownloadAsync(stream, session, guestDeviceId, resolvedPath);
                break;
            case P2POperationType.Upload:
                await HandleUploadAsync(stream, session, guestDeviceId, resolvedPath, request.Length.GetValueOrDefault());
                break;
            case P2POperationType.CreateFolder:
                await HandleSimpleOperationAsync(stream, session, guestDeviceId, FolderPermissions.CreateFolder, "CreateFolder", Path.GetFileName(resolvedPath), null,
                    () => Directory.CreateDirectory(resolvedPath));
                break;
            case P2POperationType.Rename:
                await HandleSimpleOperationAsync(stream, session, guestDeviceId, FolderPermissions.Rename, "Rename", request.NewName ?? Path.GetFileName(resolvedPath), null,
                    () =>
                    {
                        // The destination keeps the source's parent folder and replaces the name,
                        // so path "docs/a.txt" with NewName "b.txt" becomes "docs/b.txt". It is
                        // resolved again, so a NewName with ".." is rejected inside the operation
                        // and returned as a failure reply.
                        var destination = ResolvePath(session.FolderPath,
                            Path.Combine(Path.GetDirectoryName(request.Path) ?? "", request.NewName ?? ""));
                        if (Directory.Exists(resolvedPath)) Directory.Move(resolvedPath, destination);
                        else File.Move(resolvedPath, destination);
                    });
                break;
            case P2POperationType.Delete:
                await HandleSimpleOperationAsync(stream, session, guestDeviceId, FolderPermissions.Delete, "Delete", Path.GetFileName(resolvedPath), null,
                    () =>
                    {
                        // Directories are deleted with all their contents.
                        if (Directory.Exists(resolvedPath)) Directory.Delete(resolvedPath, recursive: true);
                        else File.Delete(resolvedPath);
                    });
                break;
        }
    }

    private static async Task HandleListAsync(SslStream stream, HostedShareSession session, string resolvedPath)
    {
        if (!session.Permissions.HasFlag(FolderPermissions.View))
        {
            await P2PFraming.WriteMessageAsync(stream, new P2PResponse(false, "View permission not granted."));
            return;
        }

        // Directories come first with length 0, then files. Errors from enumerating the path are
        // not caught here, so they end the connection through HandleClientAsync.
        var entries = new List<P2PEntry>();
        foreach (var dir in Directory.EnumerateDirectories(resolvedPath))
        {
            var di = new DirectoryInfo(dir);
            entries.Add(new P2PEntry(di.Name, true, 0, di.LastWriteTimeUtc));
        }
        foreach (var file in Directory.EnumerateFiles(resolvedPath))
        {
            var fi = new FileInfo(file);
            entries.Add(new P2PEntry(fi.Name, false, fi.Length, fi.LastWriteTimeUtc));
        }
        await P2PFraming.WriteMessageAsync(stream, new P2PResponse(true, Entries: entries.ToArray()));
    }

    private async Task HandleDownloadAsync(SslStream stream, HostedShareSession session, string guestDeviceId, string resolvedPath)
    {
        if (!session.Permissions.HasFlag(FolderPermissions.Download))
        {
            await P2PFraming.WriteMessageAsync(stream, new P2PResponse(false, "Download permission not granted."));
            return;
        }
        if (!File.Exists(resolvedPath))
        {
            await P2PFraming.WriteMessageAsync(stream, new P2PResponse(false, "File not found."));
            return;
        }

        var length = new FileInfo(resolvedPath).Length;
        // The success reply carries the byte count, and the raw file bytes follow it on the same
        // stream without framing. The guest must read exactly Length bytes before the next framed
        // message.
        await P2PFraming.WriteMessageAsync(stream, new P2PResponse(true, Length: length));
        await using var file = File.OpenRead(resolvedPath);
        await file.CopyToAsync(stream);
        FileOperationCompleted?.Invoke(
            guestDeviceId,
            session.ConnectionId,
            "Download",
            Path.GetFileName(resolvedPath),
            length);
    }

    private async Task HandleUploadAsync(SslStream stream, HostedShareSession session, string guestDeviceId, string resolvedPath, long length)
    {
        if (!session.Permissions.HasFlag(FolderPermissions.Upload))
        {
            await P2PFraming.WriteMessageAsync(stream, new P2PResponse(false, "Upload permission not granted."));
            return;
        }

        // This first success reply tells the guest to start sending. The second one, after all
        // bytes arrive, confirms the file was written.
        await P2PFraming.WriteMessageAsync(stream, new P2PResponse(true));
        // File.Create replaces any existing file at the path. A missing Length defaults to 0,
        // which produces an empty file.
        await using (var file = File.Create(resolvedPath))
        {
            var remaining = length;
            var buffer = new byte[81920];
            while (remaining > 0)
            {
                // Each read asks for at most the buffer size or the bytes still expected, so it
                // never consumes the next framed request. For example, 200000 bytes arrive as
                // reads of up to 81920, 81920 and 36160.
                var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)));
                // A zero read means the guest closed the stream. The partial file is removed, and the
                // throw ends this connection with no success reply and no completion event.
                if (read == 0)
                {
                    await file.DisposeAsync();
                    File.Delete(resolvedPath);
                    throw new EndOfStreamException("The guest closed the connection before the whole file arrived.");
                }
                await file.WriteAsync(buffer.AsMemory(0, read));
                remaining -= read;
            }
        }
        await P2PFraming.WriteMessageAsync(stream, new P2PResponse(true));
        FileOperationCompleted?.Invoke(
            guestDeviceId,
            session.ConnectionId,
            "Upload",
            Path.GetFileName(resolvedPath),
            length);
    }

    private async Task HandleSimpleOperationAsync(
        SslStream stream,
        HostedShareSession session,
        string guestDeviceId,
        FolderPermissions required,
        string operationType,
        string fileName,
        long? bytes,
        Action operation)
    {
        // Permission is checked before the operation runs. Exceptions from the operation become a
        // failure reply carrying their message, so the connection stays open.
        if (!session.Permissions.HasFlag(required))
        {
            await P2PFraming.WriteMessageAsync(stream, new P2PResponse(false, $"{required} permission not granted."));
            return;
        }
        try
        {
            operation();
            await P2PFraming.WriteMessageAsync(stream, new P2PResponse(true));
            FileOperationCompleted?.Invoke(
                guestDeviceId,
                session.ConnectionId,
                operationType,
                fileName,
                bytes);
        }
        catch (Exception ex)
        {
            await P2PFraming.WriteMessageAsync(stream, new P2PResponse(false, ex.Message));
        }
    }

    /// <summary>
    /// Every guest-supplied path is joined against the shared root and then
    /// checked to still live under it, so ".." or rooted paths cannot escape
    /// the folder the owner chose to share.
    /// </summary>
    private static string ResolvePath(string rootPath, string relativePath)
    {
        var root = Path.GetFullPath(rootPath);
        // Leading slashes are stripped so the request path is treated as relative. For example,
        // root "C:\share" and "/sub/f" give "C:\share\sub\f", while "../x" gives "C:\x" and is
        // rejected.
        var combined = Path.GetFullPath(Path.Combine(root, relativePath.TrimStart('/', '\\')));
        // Comparing against the root plus a separator keeps a sibling such as "C:\share2" from
        // passing the prefix test. An empty path resolves to the root itself, which is allowed.
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!combined.Equals(root, StringComparison.OrdinalIgnoreCase)
            && !combined.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Path escapes the shared folder.");
        }
        return combined;
    }
}
