// Stand-in for the FolderConnect server: the relay on P2PRelayDefaults.Port. Each connection opens
// with one text line: WHOAMI, HOST:<token> or GUEST:<token>.
using System.Net;
using System.Net.Sockets;
using System.Text;
using FolderConnect.Shared;

namespace FolderConnect.Server;

public sealed class Relay(ServerState state) : IHostedService
{
    // Loopback only, like the API in the start command: this stand-in serves this machine.
    private readonly TcpListener _listener = new(IPAddress.Loopback, P2PRelayDefaults.Port);

    public Task StartAsync(CancellationToken ct)
    {
        _listener.Start();
        _ = AcceptLoopAsync();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _listener.Stop();
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { break; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            var line = await ReadLineAsync(client.GetStream());
            if (line == "WHOAMI")
            {
                var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
                await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes($"{remote.Address}:{remote.Port}\n"));
                client.Dispose();
                return;
            }

            var colon = line.IndexOf(':');
            var role = colon < 0 ? "" : line[..colon];
            var token = line[(colon + 1)..];
            var half = !state.RelayTokens.TryGetValue(token, out var pair) ? null
                : role == "HOST" ? pair.Host
                : role == "GUEST" ? pair.Guest
                : null;
            // An unknown token, or a side that already came in, is closed.
            if (half is null || !half.TrySetResult(client))
            {
                client.Dispose();
                return;
            }

            var both = Task.WhenAll(pair!.Host.Task, pair.Guest.Task);
            var arrived = await Task.WhenAny(both, Task.Delay(TimeSpan.FromSeconds(30))) == both;
            // Used once: the token goes whether the partner came or not.
            state.RelayTokens.TryRemove(token, out _);
            if (!arrived)
            {
                client.Dispose();
                return;
            }

            // The host's side copies for both, until either side closes.
            if (role == "HOST")
            {
                using var host = pair.Host.Task.Result;
                using var guest = pair.Guest.Task.Result;
                await Task.WhenAny(
                    host.GetStream().CopyToAsync(guest.GetStream()),
                    guest.GetStream().CopyToAsync(host.GetStream()));
            }
        }
        catch (Exception)
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Reads a byte at a time, so the TLS bytes after the newline stay in the socket.
    /// </summary>
    private static async Task<string> ReadLineAsync(NetworkStream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1 && one[0] != '\n')
        {
            bytes.Add(one[0]);
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
