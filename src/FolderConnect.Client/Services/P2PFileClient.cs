/*
 * Opens and drives a TLS session from a guest device to a host that shares files. ConnectAsync
 * tries each host endpoint directly and then asks the server for a relay. On each TCP connection
 * it accepts the TLS peer only by certificate thumbprint, then sends a framed P2PAuthRequest with
 * the session token; the first success becomes the client. After that, every operation is a framed
 * request answered by a framed P2PResponse, and one semaphore runs them one at a time. Downloads
 * and uploads stream raw file bytes on the same stream between those messages.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FolderConnect.Shared;

namespace FolderConnect.Client.Services;

public sealed class P2PFileClient : IAsyncDisposable
{
    private readonly TcpClient _tcpClient;
    private readonly SslStream _stream;
    private readonly SemaphoreSlim _lock = new(1, 1);

    private P2PFileClient(TcpClient tcpClient, SslStream stream)
    {
        _tcpClient = tcpClient;
        _stream = stream;
    }

    public static async Task<P2PFileClient> ConnectAsync(
        string hostEndpointsCsv,
        string certificateThumbprint,
        string guestDeviceId,
        string sessionToken,
        FolderConnectApiClient api,
        int connectionId,
        CancellationToken ct = default)
    {
        // Shared with the local TryAuthenticateAsync, so the final exception reports whichever
        // step failed last.
        Exception? lastError = null;

        foreach (var endpoint in hostEndpointsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var lastColon = endpoint.LastIndexOf(':');
            var host = endpoint[..lastColon];
            var port = int.Parse(endpoint[(lastColon + 1)..]);

            try
            {
                var tcpClient = new TcpClient();
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each direct attempt gets three seconds, and the linked source still honours the
                // caller's token.
                connectCts.CancelAfter(TimeSpan.FromSeconds(3));

                await tcpClient.ConnectAsync(host, port, connectCts.Token);

                // A null result means TLS or session authentication failed; the loop then moves on
                // to the next endpoint.
                var client = await TryAuthenticateAsync(tcpClient, host);
                if (client is not null)
                {
                    return client;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        try
        {
            // Reached only when the endpoint list is empty or every direct endpoint failed.
            var relay = await api.RequestRelayAsync(connectionId, ct);
            var tcpClient = new TcpClient();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(TimeSpan.FromSeconds(10));
            await tcpClient.ConnectAsync(api.ServerHost, relay.RelayPort, connectCts.Token);

            // This plain-text line goes out on the raw connection before the TLS handshake starts.
            var guestToken = $"GUEST:{relay.Token}\n";
            await tcpClient.GetStream().WriteAsync(Encoding.UTF8.GetBytes(guestToken), ct);

            var client = await TryAuthenticateAsync(tcpClient, api.ServerHost);
            if (client is not null)
            {
                return client;
            }
        }
        catch (Exception ex)
        {
            lastError = ex;
        }

        throw new InvalidOperationException("Could not reach the host directly or via relay.", lastError);

        async Task<P2PFileClient?> TryAuthenticateAsync(TcpClient tcpClient, string targetHost)
        {
            try
            {
                // Accepts the host only when its certificate's SHA-1 thumbprint matches, ignoring
                // case. Returning true overrides chain and name errors, so self-signed
                // certificates and the server name used for relayed connections still pass. With
                // leaveInnerStreamOpen false, disposing this stream also closes the TCP stream.
                var sslStream = new SslStream(
                    tcpClient.GetStream(),
                    false,
                    (_, certificate, _, _) =>
                        certificate is not null &&
                        new X509Certificate2(certificate).Thumbprint.Equals(
                            certificateThumbprint,
                            StringComparison.OrdinalIgnoreCase));

                await sslStream.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions { TargetHost = targetHost },
                    ct);

                // TLS alone is not enough: the host must also accept the guest id and session
                // token, and a refusal is thrown so the catch below records it.
                await P2PFraming.WriteMessageAsync(sslStream, new P2PAuthRequest(guestDeviceId, sessionToken), ct);
                var authResponse = await P2PFraming.ReadMessageAsync<P2PAuthResponse>(sslStream, ct);
                if (!authResponse.Success)
                {
                    throw new InvalidOperationException(authResponse.Error ?? "The host rejected this session.");
                }

                return new P2PFileClient(tcpClient, sslStream);
            }
            catch (Exception ex)
            {
                lastError = ex;
                return null;
            }
        }
    }

    public async Task<P2PEntry[]> ListDirectoryAsync(string path, CancellationToken ct = default)
    {
        var response = await SendAsync(new P2PRequest(P2POperationType.List, path, null, null), ct);
        EnsureSuccess(response);
        // A missing entry list is treated as an empty folder.
        return response.Entries ?? [];
    }

    public async Task DownloadFileAsync(string path, string destinationPath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // The lock is held for the whole transfer because raw file bytes follow the response on
        // the same stream; another request in between would corrupt both.
        await _lock.WaitAsync(ct);
        try
        {
            await P2PFraming.WriteMessageAsync(_stream, new P2PRequest(P2POperationType.Download, path, null, null), ct);
            var response = await P2PFraming.ReadMessageAsync<P2PResponse>(_stream, ct);
            EnsureSuccess(response);

            // Without a length, nothing is read and an empty destination file is created.
            var remaining = response.Length.GetValueOrDefault();
            await using var output = File.Create(destinationPath);
            var buffer = new byte[81920];
            long transferred = 0;
            while (remaining > 0)
            {
                // Never asks for more than remains, so bytes after the file stay on the stream;
                // for 100000 bytes the reads take at most 81920, then 18080.
                var read = await _stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct);
                // If the stream ends early, the download fails and the partial file stays on disk.
                if (read == 0)
                {
                    throw new EndOfStreamException("The host closed the connection before the whole file arrived.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                remaining -= read;
                transferred += read;
                progress?.Report(transferred);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UploadFileAsync(string path, string sourceFilePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        var length = new FileInfo(sourceFilePath).Length;

        await _lock.WaitAsync(ct);
        try
        {
            // The length goes in the request so the host knows how many raw bytes will follow.
            await P2PFraming.WriteMessageAsync(
                _stream,
                new P2PRequest(P2POperationType.Upload, path, null, length),
                ct);

            // The host answers before any bytes are sent; a refusal throws here and nothing is
            // streamed.
            var initialResponse = await P2PFraming.ReadMessageAsync<P2PResponse>(_stream, ct);
            EnsureSuccess(initialResponse);

            await using var input = File.OpenRead(sourceFilePath);
            var buffer = new byte[81920];
            long transferred = 0;
            while (await input.ReadAsync(buffer, ct) is var read and > 0)
            {
                await _stream.WriteAsync(buffer.AsMemory(0, read), ct);
                transferred += read;
                progress?.Report(transferred);
            }

            // A second response after the last byte tells whether the host accepted the whole
            // upload.
            var finalResponse = await P2PFraming.ReadMessageAsync<P2PResponse>(_stream, ct);
            EnsureSuccess(finalResponse);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task CreateFolderAsync(string path, CancellationToken ct = default)
    {
        var response = await SendAsync(new P2PRequest(P2POperationType.CreateFolder, path, null, null), ct);
        EnsureSuccess(response);
    }

    public async Task RenameAsync(string path, string newName, CancellationToken ct = default)
    {
        var response = await SendAsync(new P2PRequest(P2POperationType.Rename, path, newName, null), ct);
        EnsureSuccess(response);
    }

    public async Task DeleteAsync(string path, CancellationToken ct = default)
    {
        var response = await SendAsync(new P2PRequest(P2POperationType.Delete, path, null, null), ct);
        EnsureSuccess(response);
    }

    private async Task<P2PResponse> SendAsync(P2PRequest request, CancellationToken ct)
    {
        // Each request and its reply happen under the lock, so a reply cannot be matched to the
        // wrong request.
        await _lock.WaitAsync(ct);
        try
        {
            await P2PFraming.WriteMessageAsync(_stream, request, ct);
            return await P2PFraming.ReadMessageAsync<P2PResponse>(_stream, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    private static void EnsureSuccess(P2PResponse response)
    {
        if (!response.Success)
        {
            throw new InvalidOperationException(response.Error ?? "The host refused the request.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stream.DisposeAsync();
        _tcpClient.Dispose();
        _lock.Dispose();
    }
}
