/*
 * Wraps one HttpClient that talks JSON to the FolderConnect server, with certificate handling
 * taken from ServerCertificateTrust.CreateHandler, built from the server address and the settings
 * store. Callers register or log in first, then pass the returned token to SetAccessToken so the
 * later invitation, connection, relay and audit calls carry it as a bearer header. Failures
 * surface in three ways: registration throws HttpRequestException, login returns null, and the
 * remaining calls throw InvalidOperationException carrying the server's response text.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FolderConnect.Shared;

namespace FolderConnect.Client.Services;

public sealed class FolderConnectApiClient : IDisposable
{
    private readonly HttpClient _http;

    // Name (or IP) of the server, without scheme/port -- used to reach the relay.
    public string ServerHost { get; }

    public FolderConnectApiClient(Uri serverBaseAddress, ClientSettingsStore settingsStore)
    {
        var handler = ServerCertificateTrust.CreateHandler(serverBaseAddress.ToString(), settingsStore);
        _http = new HttpClient(handler) { BaseAddress = serverBaseAddress };
        // Only the host part is kept; P2PFileClient dials the relay at this host, on a port the
        // server hands out.
        ServerHost = serverBaseAddress.Host;
    }

    public async Task<DeviceRegistrationResponse> RegisterAsync(
        string displayName,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync(
            "/api/devices/register",
            new DeviceRegistrationRequest(displayName),
            ct);
        response.EnsureSuccessStatusCode();
        // The ! assumes a body is present; a JSON null body would still come back as null here.
        return (await response.Content.ReadFromJsonAsync<DeviceRegistrationResponse>(ct))!;
    }

    public async Task<DeviceLoginResponse?> LoginAsync(
        string deviceId,
        string secret,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync(
            "/api/devices/login",
            new DeviceLoginRequest(deviceId, secret),
            ct);
        // Any non-success status, such as rejected credentials, gives null instead of an
        // exception; network failures still throw.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<DeviceLoginResponse>(ct);
    }

    public void SetAccessToken(string accessToken)
    {
        // Sets the header on the shared client, so it applies to every later request until it is
        // replaced.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<CreateInvitationResponse> CreateInvitationAsync(
        FolderPermissions permissions,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync(
            "/api/invitations",
            new CreateInvitationRequest(permissions),
            ct);
        await EnsureSuccessAsync(response, ct);
        return (await response.Content.ReadFromJsonAsync<CreateInvitationResponse>(ct))!;
    }

    public async Task<RequestConnectionResponse> RequestConnectionAsync(
        string hostDeviceId,
        string code,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync(
            "/api/connections/request",
            new RequestConnectionRequest(hostDeviceId, code),
            ct);
        await EnsureSuccessAsync(response, ct);
        return (await response.Content.ReadFromJsonAsync<RequestConnectionResponse>(ct))!;
    }

    public async Task RespondToConnectionAsync(
        int connectionId,
        bool approve,
        string? hostEndpoints = null,
        string? sessionToken = null,
        string? certificateThumbprint = null,
        CancellationToken ct = default)
    {
        // Nothing is read back; success only needs a 2xx status.
        await EnsureSuccessAsync(
            await _http.PostAsJsonAsync(
                $"/api/connections/{connectionId}/respond",
                new RespondToConnectionRequest(approve, hostEndpoints, sessionToken, certificateThumbprint),
                ct),
            ct);
    }

    public async Task<RelayRequestResponse> RequestRelayAsync(
        int connectionId,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync(
            "/api/p2p/relay/request",
            new RelayRequestRequest(connectionId),
            ct);
        await EnsureSuccessAsync(response, ct);
        return (await response.Content.ReadFromJsonAsync<RelayRequestResponse>(ct))!;
    }

    public async Task ReportFileActivityAsync(
        int connectionId,
        string operationType,
        string? fileName,
        long? bytes,
        CancellationToken ct = default)
    {
        await EnsureSuccessAsync(
            await _http.PostAsJsonAsync(
                "/api/audit/file-activity",
                new FileActivityReportRequest(connectionId, operationType, fileName, bytes),
                ct),
            ct);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(ct);
        // Uses the response body as the message when it has text, otherwise the reason phrase; a
        // 404 with an empty body gives a message such as "Not Found".
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body);
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was given.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
