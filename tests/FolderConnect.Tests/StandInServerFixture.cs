using FolderConnect.Client.Services;
using FolderConnect.Server;
using Microsoft.AspNetCore.Builder;

namespace FolderConnect.Tests;

public sealed record SignedInDevice(string Id, FolderConnectApiClient Api, PresenceClient Presence);

/// <summary>
/// One stand-in server on 127.0.0.1 for the whole run, its relay on P2PRelayDefaults.Port.
/// </summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    private readonly WebApplication _app = StandInServer.Build(["--urls", "http://127.0.0.1:0"]);
    private readonly ClientSettingsStore _settings = new();
    private readonly List<PresenceClient> _presenceClients = [];

    public Uri BaseAddress { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        BaseAddress = new Uri(_app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        // Open hub connections would hold the server's shutdown until its timeout.
        foreach (var presence in _presenceClients)
        {
            await presence.DisposeAsync();
        }
        await _app.StopAsync();
    }

    /// <summary>
    /// What MainWindow.StartAsync does for a new device: register, log in, set the token, join
    /// the presence hub.
    /// </summary>
    public async Task<SignedInDevice> SignInAsync()
    {
        var api = new FolderConnectApiClient(BaseAddress, _settings);
        var registration = await api.RegisterAsync("test device");
        var login = (await api.LoginAsync(registration.DeviceId, registration.Secret))!;
        api.SetAccessToken(login.AccessToken);
        var presence = new PresenceClient(BaseAddress, login.AccessToken, _settings);
        _presenceClients.Add(presence);
        await presence.ConnectAsync();
        return new SignedInDevice(registration.DeviceId, api, presence);
    }
}

[CollectionDefinition("stand-in server")]
public sealed class StandInServerCollection : ICollectionFixture<StandInServerFixture>;
