/*
 * Keeps a SignalR connection to the server's presence hub and turns hub messages and
 * connection-state changes into plain .NET events. Callers subscribe to the events, then call
 * ConnectAsync. Automatic reconnect is enabled, and each reconnecting, reconnected or closed
 * transition reports the current state through ConnectionStateChanged.
 */
using FolderConnect.Shared;
using Microsoft.AspNetCore.SignalR.Client;

namespace FolderConnect.Client.Services;

public sealed class PresenceClient : IAsyncDisposable
{
    private readonly HubConnection _connection;

    public event Action<PresenceMessage>? PresenceChanged;
    public event Action<HubConnectionState>? ConnectionStateChanged;
    public event Action<ConnectionRequestedMessage>? ConnectionRequested;
    public event Action<ConnectionDecidedMessage>? ConnectionDecided;
    public event Action<RelaySessionRequestedMessage>? RelaySessionRequested;

    public PresenceClient(Uri serverBaseAddress, string accessToken, ClientSettingsStore settingsStore)
    {
        _connection = new HubConnectionBuilder()
            .WithUrl(new Uri(serverBaseAddress, "/hubs/presence"), options =>
            {
                // The token captured at construction is sent on every connect and reconnect. A new
                // token needs a new instance.
                options.AccessTokenProvider = () => Task.FromResult<string?>(accessToken);
                options.HttpMessageHandlerFactory = _ => ServerCertificateTrust.CreateHandler(serverBaseAddress.ToString(), settingsStore);
            })
            .WithAutomaticReconnect()
            .Build();

        // Each hub method name maps to one event. Messages arriving before any handler is attached
        // are dropped.
        _connection.On<PresenceMessage>("presence", message => PresenceChanged?.Invoke(message));
        _connection.On<ConnectionRequestedMessage>("connection-requested", message => ConnectionRequested?.Invoke(message));
        _connection.On<ConnectionDecidedMessage>("connection-decided", message => ConnectionDecided?.Invoke(message));
        _connection.On<RelaySessionRequestedMessage>("relay-requested", message => RelaySessionRequested?.Invoke(message));

        _connection.Reconnected += _ =>
        {
            ConnectionStateChanged?.Invoke(_connection.State);
            return Task.CompletedTask;
        };
        _connection.Reconnecting += _ =>
        {
            ConnectionStateChanged?.Invoke(_connection.State);
            return Task.CompletedTask;
        };
        _connection.Closed += _ =>
        {
            ConnectionStateChanged?.Invoke(_connection.State);
            return Task.CompletedTask;
        };
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _connection.StartAsync(ct);
        // The state is reported once after the first start, because the reconnect and close
        // handlers only fire on later transitions.
        ConnectionStateChanged?.Invoke(_connection.State);
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
