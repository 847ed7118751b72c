using FolderConnect.Client.Services;
using FolderConnect.Shared;
using static FolderConnect.Tests.TestSupport;

namespace FolderConnect.Tests;

/// <summary>
/// xUnit shares one fixture instance across the collection and runs its tests one after another, so
/// they all use one server and its single relay port.
/// </summary>
[Collection("stand-in server")]
public sealed class ServerJobTests(StandInServerFixture server)
{
    [Fact]
    public async Task DeviceSetupRegistersAndLogsIn()
    {
        // No access token is set; register and login are the calls that work without one.
        var api = new FolderConnectApiClient(server.BaseAddress, new ClientSettingsStore());
        var registration = await api.RegisterAsync("test device");

        var login = await api.LoginAsync(registration.DeviceId, registration.Secret);
        // A wrong secret gives null rather than an exception.
        var refused = await api.LoginAsync(registration.DeviceId, registration.Secret + "x");

        Assert.False(string.IsNullOrEmpty(login?.AccessToken));
        Assert.Null(refused);
    }

    [Fact]
    public async Task GuestAsksWithTheCodeAndHostDecides()
    {
        var host = await server.SignInAsync();
        var guest = await server.SignInAsync();
        var permissions = FolderPermissions.View | FolderPermissions.Upload;
        var invitation = await host.Api.CreateInvitationAsync(permissions);

        // The handler is attached before the request is sent, so the pushed message cannot arrive
        // first.
        var requested = NextAsync<ConnectionRequestedMessage>(handler => host.Presence.ConnectionRequested += handler);
        var request = await guest.Api.RequestConnectionAsync(host.Id, invitation.Code);
        // The pushed message links the request id with the invitation id, the guest's device id
        // and the invitation's permissions.
        Assert.Equal(
            new ConnectionRequestedMessage(request.ConnectionRequestId, invitation.InvitationId, guest.Id, permissions),
            await requested);

        var approved = NextAsync<ConnectionDecidedMessage>(handler => guest.Presence.ConnectionDecided += handler);
        // Endpoints, token and thumbprint reach the guest unchanged in the decision, together with
        // the permissions.
        await host.Api.RespondToConnectionAsync(request.ConnectionRequestId, approve: true,
            hostEndpoints: "127.0.0.1:5000", sessionToken: "session", certificateThumbprint: "ABCDEF");
        Assert.Equal(
            new ConnectionDecidedMessage(request.ConnectionRequestId, host.Id, true, "127.0.0.1:5000", "session", "ABCDEF", permissions),
            await approved);

        var second = await guest.Api.RequestConnectionAsync(host.Id, invitation.Code);
        var rejected = NextAsync<ConnectionDecidedMessage>(handler => guest.Presence.ConnectionDecided += handler);
        await host.Api.RespondToConnectionAsync(second.ConnectionRequestId, approve: false);
        Assert.False((await rejected).Approved);

        var wrongCode = await Assert.ThrowsAsync<InvalidOperationException>(
            () => guest.Api.RequestConnectionAsync(host.Id, invitation.Code + "0"));
        Assert.Equal("No valid invitation with that code for this device.", wrongCode.Message);
    }

    [Fact]
    public async Task GuestReachesTheHostThroughTheRelay()
    {
        var host = await server.SignInAsync();
        var guest = await server.SignInAsync();
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "shared.txt"), "hello");
        var p2pServer = new P2PFileServer(NewPeerCertificate());
        p2pServer.Start();
        // As MainWindow.HandleRelayRequested does, on the server's host.
        host.Presence.RelaySessionRequested += message =>
            _ = p2pServer.ConnectViaRelayAsync("127.0.0.1", P2PRelayDefaults.Port, message.Token);

        var connectionId = await RequestAsync(host, guest, FolderPermissions.View);
        var decided = NextAsync<ConnectionDecidedMessage>(handler => guest.Presence.ConnectionDecided += handler);
        // The session is keyed by the guest's device id and carries the real connection id.
        p2pServer.RegisterSession(guest.Id, new HostedShareSession("session", folder, FolderPermissions.View, connectionId));
        // No direct endpoint: the guest has to go through the relay.
        await host.Api.RespondToConnectionAsync(connectionId, approve: true, hostEndpoints: "",
            sessionToken: "session", certificateThumbprint: p2pServer.CertificateThumbprint);
        var decision = await decided;

        // Bounded, so a relay that pairs no one fails the test rather than hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await using var client = await P2PFileClient.ConnectAsync(decision.HostEndpoints, decision.CertificateThumbprint,
            guest.Id, decision.SessionToken!, guest.Api, decision.ConnectionRequestId, timeout.Token);

        Assert.Equal(["shared.txt"], (await client.ListDirectoryAsync("")).Select(entry => entry.Name));
        p2pServer.Stop();
    }

    [Fact]
    public async Task OnlyTheHostReportsFileActivity()
    {
        var host = await server.SignInAsync();
        var guest = await server.SignInAsync();
        var connectionId = await RequestAsync(host, guest, FolderPermissions.View);

        // The connection is never approved, yet the host's report is accepted. The guest's report
        // for the same connection is refused and surfaces as InvalidOperationException.
        await host.Api.ReportFileActivityAsync(connectionId, "Download", "a.txt", 5);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => guest.Api.ReportFileActivityAsync(connectionId, "Download", "a.txt", 5));
    }

    /// <summary>
    /// Creates an invitation on the host and has the guest request it, returning the request id
    /// without approving it.
    /// </summary>
    private static async Task<int> RequestAsync(SignedInDevice host, SignedInDevice guest, FolderPermissions permissions)
    {
        var invitation = await host.Api.CreateInvitationAsync(permissions);
        return (await guest.Api.RequestConnectionAsync(host.Id, invitation.Code)).ConnectionRequestId;
    }
}
