// Stand-in for the FolderConnect server: the REST API that FolderConnectApiClient calls, the
// presence hub and the relay. A refusal answers with a plain-text body, which the client shows.
using FolderConnect.Shared;
using Microsoft.AspNetCore.SignalR;

namespace FolderConnect.Server;

public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<ServerState>();
        builder.Services.AddHostedService<Relay>();
        builder.Services.AddSignalR();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<ServerState>();
        var hub = app.Services.GetRequiredService<IHubContext<PresenceHub>>();

        // Everything but register and login needs a valid token, the hub included. The device it
        // names is kept for the endpoint, so the token is looked up once a request.
        app.Use(async (context, next) =>
        {
            var deviceId = state.DeviceOf(context);
            if (context.Request.Path.StartsWithSegments("/api/devices") || deviceId is not null)
            {
                context.Items["device"] = deviceId;
                await next();
                return;
            }
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        });

        static string Caller(HttpContext context) => (string)context.Items["device"]!;

        app.MapPost("/api/devices/register", (DeviceRegistrationRequest _) =>
        {
            var secret = ServerState.NewSecret();
            string deviceId;
            do deviceId = Random.Shared.Next(100_000_000, 1_000_000_000).ToString();
            while (!state.Secrets.TryAdd(deviceId, secret));
            return new DeviceRegistrationResponse(deviceId, secret);
        });

        app.MapPost("/api/devices/login", (DeviceLoginRequest request) =>
        {
            if (!state.Secrets.TryGetValue(request.DeviceId, out var secret) || secret != request.Secret)
            {
                return Results.Unauthorized();
            }
            var token = ServerState.NewSecret();
            var expiresAt = DateTimeOffset.UtcNow.AddHours(8);
            state.Tokens[token] = (request.DeviceId, expiresAt);
            return Results.Ok(new DeviceLoginResponse(token, expiresAt));
        });

        app.MapPost("/api/invitations", (CreateInvitationRequest request, HttpContext context) =>
        {
            var id = state.NextId();
            var code = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(3));
            var invitation = new Invitation(Caller(context), code, request.Permissions, DateTimeOffset.UtcNow.AddHours(24));
            state.Invitations[id] = invitation;
            return new CreateInvitationResponse(id, code, invitation.ExpiresAt);
        });

        app.MapPost("/api/connections/request", async (RequestConnectionRequest request, HttpContext context) =>
        {
            var match = state.Invitations.FirstOrDefault(pair =>
                pair.Value.HostDeviceId == request.HostDeviceId
                && pair.Value.Code == request.Code
                && pair.Value.ExpiresAt > DateTimeOffset.UtcNow);
            if (match.Value is null)
            {
                return Results.Text("No valid invitation with that code for this device.", statusCode: 400);
            }

            var id = state.NextId();
            var guestDeviceId = Caller(context);
            state.Connections[id] = new Connection(request.HostDeviceId, guestDeviceId, match.Value.Permissions);
            await hub.Clients.Group(request.HostDeviceId).SendAsync("connection-requested",
                new ConnectionRequestedMessage(id, match.Key, guestDeviceId, match.Value.Permissions));
            return Results.Ok(new RequestConnectionResponse(id));
        });

        app.MapPost("/api/connections/{id:int}/respond", async (int id, RespondToConnectionRequest request, HttpContext context) =>
        {
            if (!state.Connections.TryGetValue(id, out var connection) || connection.HostDeviceId != Caller(context))
            {
                return Results.Text("No such connection request for this device.", statusCode: 404);
            }

            state.Connections[id] = connection with { Approved = request.Approve };
            await hub.Clients.Group(connection.GuestDeviceId).SendAsync("connection-decided",
                new ConnectionDecidedMessage(id, connection.HostDeviceId, request.Approve, request.HostEndpoints ?? "",
                    request.SessionToken, request.CertificateThumbprint ?? "", connection.Permissions));
            return Results.Ok();
        });

        app.MapPost("/api/p2p/relay/request", async (RelayRequestRequest request, HttpContext context) =>
        {
            if (!state.Connections.TryGetValue(request.ConnectionId, out var connection)
                || connection.GuestDeviceId != Caller(context) || !connection.Approved)
            {
                return Results.Text("No approved connection for this device.", statusCode: 403);
            }

            var token = ServerState.NewSecret();
            state.RelayTokens[token] = new RelayPair();
            await hub.Clients.Group(connection.HostDeviceId).SendAsync("relay-requested", new RelaySessionRequestedMessage(token));
            return Results.Ok(new RelayRequestResponse(P2PRelayDefaults.Port, token));
        });

        app.MapPost("/api/audit/file-activity", (FileActivityReportRequest request, HttpContext context) =>
        {
            if (!state.Connections.TryGetValue(request.ConnectionId, out var connection) || connection.HostDeviceId != Caller(context))
            {
                return Results.Text("No such connection for this device.", statusCode: 403);
            }

            // Stands in for the server's dashboard.
            Console.WriteLine($"file activity: connection {request.ConnectionId} {request.OperationType} {request.FileName} {request.Bytes} bytes");
            return Results.Ok();
        });

        app.MapHub<PresenceHub>("/hubs/presence");
        return app;
    }
}
