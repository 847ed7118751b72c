/*
 * Runs a real P2PFileServer and P2PFileClient over TLS on loopback. Each test gets a fresh folder,
 * certificate and started server, and Dispose stops that server. Sessions are registered under
 * device "guest" with token "session" and connection id 42, which match the ConnectAsync defaults.
 * Other tests use a raw TcpClient and SslStream, or a hand-written host, to cut a transfer short.
 * The tests cover upload and download, refusals, bad credentials and revocation.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using FolderConnect.Client.Services;
using FolderConnect.Shared;
using static FolderConnect.Tests.TestSupport;

namespace FolderConnect.Tests;

/// <summary>
/// Host and guest on 127.0.0.1, joined as MainWindow.RespondAsync and ShowConnectionDecision join
/// them. No server: the API client is only there for a relay fallback, which dials a closed port.
/// </summary>
public sealed class PeerSessionTests : IDisposable
{
    /// <summary>
    /// The six permission flags joined, so sessions built with it refuse nothing on permission
    /// grounds.
    /// </summary>
    private const FolderPermissions All = FolderPermissions.View | FolderPermissions.Download | FolderPermissions.Upload
        | FolderPermissions.CreateFolder | FolderPermissions.Rename | FolderPermissions.Delete;

    private readonly string _folder = NewFolder();
    private readonly P2PFileServer _server = new(NewPeerCertificate());
    private readonly FolderConnectApiClient _noServer = new(new Uri("http://127.0.0.1:9"), new ClientSettingsStore());

    public PeerSessionTests() => _server.Start();

    public void Dispose() => _server.Stop();

    /// <summary>
    /// The thumbprint defaults to the server's own, so a test passes one only to make it mismatch;
    /// 42 must equal the connection id in the registered session.
    /// </summary>
    private Task<P2PFileClient> ConnectAsync(string sessionToken = "session", string? thumbprint = null) =>
        P2PFileClient.ConnectAsync($"127.0.0.1:{_server.Port}", thumbprint ?? _server.CertificateThumbprint,
            "guest", sessionToken, _noServer, 42);

    /// <summary>
    /// (byte)i wraps every 256 bytes (0, 1, …, 255, 0, …), so a chunk written at the wrong offset
    /// shows up in the byte comparisons.
    /// </summary>
    private string NewLocalFile(int length)
    {
        var path = Path.Combine(NewFolder(), "local.bin");
        File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)i).ToArray());
        return path;
    }

    [Fact]
    public async Task GuestWorksInTheSharedFolder()
    {
        var operations = new ConcurrentQueue<(int, string, string)>();
        _server.FileOperationCompleted += (_, connectionId, operation, fileName, _) => operations.Enqueue((connectionId, operation, fileName));
        // The handler is attached before the guest connects, so the later disconnect is caught.
        var disconnected = NextAsync<string>(handler => _server.GuestDisconnected += handler);
        _server.RegisterSession("guest", new HostedShareSession("session", _folder, All, 42));
        var source = NewLocalFile(100_000);
        var downloaded = Path.Combine(NewFolder(), "back.bin");

        var client = await ConnectAsync();
        await client.CreateFolderAsync("docs");
        // More than one 81920-byte buffer, so the length-bounded loops on both sides run twice.
        await client.UploadFileAsync("docs/up.bin", source);
        await client.DownloadFileAsync("docs/up.bin", downloaded);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(_folder, "docs", "up.bin")));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(downloaded));

        // The new name lands beside the old one, in docs.
        await client.RenameAsync("docs/up.bin", "moved.bin");
        Assert.True(File.Exists(Path.Combine(_folder, "docs", "moved.bin")));
        var listing = await client.ListDirectoryAsync("docs");
        // The size is still 100,000 after the rename, so the content moved with the name.
        Assert.Equal(("moved.bin", false, 100_000L), (listing.Single().Name, listing.Single().IsDirectory, listing.Single().Size));

        // "docs" still holds moved.bin here, so the delete has to remove a folder that is not
        // empty.
        await client.DeleteAsync("docs");
        Assert.False(Directory.Exists(Path.Combine(_folder, "docs")));
        Assert.Empty(await client.ListDirectoryAsync(""));

        await client.DisposeAsync();
        Assert.Equal("guest", await disconnected);
        // Reports carry only the file name ("up.bin", not "docs/up.bin"), and a rename reports the
        // new name. The listings produce no report, so there are five entries for the seven calls,
        // in call order.
        Assert.Equal(
            [(42, "CreateFolder", "docs"), (42, "Upload", "up.bin"), (42, "Download", "up.bin"), (42, "Rename", "moved.bin"), (42, "Delete", "docs")],
            operations);
    }

    [Fact]
    public async Task UploadCutShortKeepsNoFileAndReportsNothing()
    {
        var operations = 0;
        // Interlocked because the event may be raised on a server thread.
        _server.FileOperationCompleted += (_, _, _, _, _) => Interlocked.Increment(ref operations);
        var disconnected = NextAsync<string>(handler => _server.GuestDisconnected += handler);
        _server.RegisterSession("guest", new HostedShareSession("session", _folder, All, 42));

        // The guest's link drops after 10 of the 1000 bytes it announced.
        using (var tcp = new TcpClient())
        {
            await tcp.ConnectAsync(IPAddress.Loopback, _server.Port);
            // The callback accepts any certificate, which leaves out the thumbprint check that
            // P2PFileClient makes.
            await using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync("localhost");
            await P2PFraming.WriteMessageAsync(tls, new P2PAuthRequest("guest", "session"));
            Assert.True((await P2PFraming.ReadMessageAsync<P2PAuthResponse>(tls)).Success);
            await P2PFraming.WriteMessageAsync(tls, new P2PRequest(P2POperationType.Upload, "cut.bin", Length: 1000));
            Assert.True((await P2PFraming.ReadMessageAsync<P2PResponse>(tls)).Success);
            // Only 10 of the 1000 announced bytes are sent; leaving the using block closes the
            // socket mid-upload.
            await tls.WriteAsync(new byte[10]);
        }

        Assert.Equal("guest", await disconnected);
        // The partial upload must leave no file and raise no FileOperationCompleted.
        Assert.False(File.Exists(Path.Combine(_folder, "cut.bin")));
        Assert.Equal(0, operations);
    }

    [Fact]
    public async Task DownloadCutShortFails()
    {
        // A host whose link drops after 10 of the 1000 bytes it announced.
        var certificate = NewPeerCertificate();
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The fake host answers the auth and one request, announces 1000 bytes and sends 10.
        // Disposing the SslStream and TcpClient then ends the stream early.
        var host = Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            await using var tls = new SslStream(tcp.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            await P2PFraming.ReadMessageAsync<P2PAuthRequest>(tls);
            await P2PFraming.WriteMessageAsync(tls, new P2PAuthResponse(true, ""));
            await P2PFraming.ReadMessageAsync<P2PRequest>(tls);
            await P2PFraming.WriteMessageAsync(tls, new P2PResponse(true, Length: 1000));
            await tls.WriteAsync(new byte[10]);
        });

        await using var client = await P2PFileClient.ConnectAsync($"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}",
            certificate.Thumbprint, "guest", "session", _noServer, 42);
        // The test expects the short body to surface as EndOfStreamException rather than as a
        // truncated file.
        await Assert.ThrowsAsync<EndOfStreamException>(() => client.DownloadFileAsync("x.bin", Path.Combine(NewFolder(), "x.bin")));
        // Awaiting the host surfaces any exception raised on its side.
        await host;
    }

    [Fact]
    public async Task RefusalsWriteNothingAndKeepTheConnection()
    {
        // The session grants View only, so upload is refused.
        _server.RegisterSession("guest", new HostedShareSession("session", _folder, FolderPermissions.View, 42));
        await using var client = await ConnectAsync();

        // The host's refusal reaches the guest as an InvalidOperationException that carries the
        // host's message text.
        var upload = await Assert.ThrowsAsync<InvalidOperationException>(() => client.UploadFileAsync("x.bin", NewLocalFile(10)));
        Assert.Equal("Upload permission not granted.", upload.Message);
        Assert.False(File.Exists(Path.Combine(_folder, "x.bin")));

        var escape = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ListDirectoryAsync("../x"));
        Assert.Equal("Path escapes the shared folder.", escape.Message);
        // The connection still answers after two refusals.
        Assert.Empty(await client.ListDirectoryAsync(""));
    }

    [Fact]
    public async Task WrongTokenOrThumbprintFailsToConnect()
    {
        _server.RegisterSession("guest", new HostedShareSession("session", _folder, All, 42));

        // A wrong session token and a mismatched thumbprint both fail inside ConnectAsync with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectAsync(sessionToken: "other"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectAsync(thumbprint: new string('0', 40)));
    }

    [Fact]
    public async Task RevokingASessionDisconnectsTheGuest()
    {
        _server.RegisterSession("guest", new HostedShareSession("session", _folder, All, 42));
        await using var client = await ConnectAsync();
        // A first reply shows the connection is live on the host.
        await client.ListDirectoryAsync("");
        // The handler is attached only after the connection is known to be live.
        var disconnected = NextAsync<string>(handler => _server.GuestDisconnected += handler);

        _server.RevokeSession("guest");

        Assert.Equal("guest", await disconnected);
        // Any exception is accepted because the closed link can surface as more than one exception
        // type.
        await Assert.ThrowsAnyAsync<Exception>(() => client.ListDirectoryAsync(""));
    }
}
