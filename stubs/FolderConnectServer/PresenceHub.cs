// Stand-in for the FolderConnect server: the presence hub. Each connection joins the group named
// by its device id, so a message for a device goes to that group.
using FolderConnect.Shared;
using Microsoft.AspNetCore.SignalR;

namespace FolderConnect.Server;

public sealed class PresenceHub(ServerState state) : Hub
{
    public override async Task OnConnectedAsync()
    {
        // The token was checked before the hub was reached, so it names a device.
        var deviceId = state.DeviceOf(Context.GetHttpContext()!)!;
        Context.Items["device"] = deviceId;
        await Groups.AddToGroupAsync(Context.ConnectionId, deviceId);
        await Clients.Others.SendAsync("presence", new PresenceMessage(deviceId, PresenceStatus.Online, DateTimeOffset.UtcNow));
    }

    public override Task OnDisconnectedAsync(Exception? exception) =>
        Clients.Others.SendAsync("presence", new PresenceMessage((string)Context.Items["device"]!, PresenceStatus.Offline, DateTimeOffset.UtcNow));
}
