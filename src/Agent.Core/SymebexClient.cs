using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// Talks to Symebex. The client redeems a code for a session token, then uses that token
/// to report in and to pass on screen, console and chat requests.
/// </summary>
public sealed class SymebexClient
{
    public const string DefaultBaseUrl = "https://support.example";
    public const string AgentVersion = "agent-0.1";   // never claim a version we don't have

    private readonly HttpClient _http;

    public SymebexClient(string? baseUrl = null, HttpClient? http = null)
    {
        // A supplied HttpClient is changed here: its BaseAddress and Timeout are overwritten, and
        // both can only be set before its first request.
        _http = http ?? new HttpClient();
        // A trailing slash is forced so relative paths such as "api/v1/..." append to any path in
        // the base URL instead of replacing its last segment.
        _http.BaseAddress = new Uri((baseUrl ?? DefaultBaseUrl).TrimEnd('/') + "/");
        // Generous: through an agent the page may already be several round trips away.
        _http.Timeout = TimeSpan.FromSeconds(45);
    }

    /// <summary>Redeem a short code. Throws AgentException if the code is wrong, used, or expired.</summary>
    public async Task<SessionInfo> RedeemAsync(string code, string machineName, CancellationToken ct = default)
    {
        var body = new { code, machine_name = machineName, agent_version = AgentVersion };
        using var resp = await _http.PostAsJsonAsync("api/v1/field-agent/redeem", body, ct);
        // The body is read before the status check so error replies can give their "detail" text
        // to the exception.
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new AgentException(ExtractDetail(text, resp.StatusCode.ToString()));

        // A JSON "null" body deserializes to null and ends up as an AgentException, not a null
        // SessionInfo.
        return JsonSerializer.Deserialize<SessionInfo>(text)
               ?? throw new AgentException("The support system sent an empty reply.");
    }

    /// <summary>
    /// Report in. Returns the remote instructions (null if there are none).
    /// </summary>
    public async Task<RemoteControl?> HeartbeatAsync(
        string sessionToken, Heartbeat beat, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/field-agent/heartbeat")
        {
            Content = new StringContent(JsonSerializer.Serialize(beat), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Authorization", "Bearer " + sessionToken);

        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new AgentException(ExtractDetail(text, resp.StatusCode.ToString()));

        // Only the "remote" member is read. A successful reply without it, or one that is not
        // JSON, returns null rather than failing the beat.
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("remote", out var remote))
                return JsonSerializer.Deserialize<RemoteControl>(remote.GetRawText());
        }
        catch (JsonException) { /* a reply that is not JSON carries no instructions */ }
        return null;
    }

    /// <summary>Refresh the remote instructions without waiting for the next beat - used when the
    /// technician asks for the screen, so the answer arrives while they are watching.</summary>
    public async Task<RemoteControl?> RemoteAsync(
        string sessionToken, string action, string? mode = null, CancellationToken ct = default)
    {
        // "mode" is sent only when given, so the backend never sees an explicit null mode.
        object body = mode is null ? new { action } : new { action, mode };
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/field-agent/remote")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Authorization", "Bearer " + sessionToken);

        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new AgentException(ExtractDetail(text, resp.StatusCode.ToString()));

        return JsonSerializer.Deserialize<RemoteControl>(text);
    }

    /// <summary>Messages waiting for the technician. A quick read; null when the backend refuses.</summary>
    public async Task<ChatSummary?> ChatAsync(string sessionToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/v1/field-agent/chat");
        req.Headers.Add("Authorization", "Bearer " + sessionToken);

        using var resp = await _http.SendAsync(req, ct);
        // Any non-success status gives null here, so a caller cannot tell a refusal from an empty
        // inbox by the exception.
        if (!resp.IsSuccessStatusCode) return null;
        return JsonSerializer.Deserialize<ChatSummary>(await resp.Content.ReadAsStringAsync(ct));
    }

    // -------------------------------------------------- sending this computer's screen

    /// <summary>
    /// Tell the backend where this computer's screen can be reached, or why it cannot.
    /// </summary>
    public async Task ScreenAsync(
        string sessionToken, string host, int port, string password,
        string? error = null, CancellationToken ct = default)
    {
        var body = new { host, port, password, error };
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/field-agent/screen")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Authorization", "Bearer " + sessionToken);

        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new AgentException(ExtractDetail(
                await resp.Content.ReadAsStringAsync(ct), resp.StatusCode.ToString()));
    }

    // -------------------------------------------------------------- the serial console

    /// <summary>
    /// Ask the backend to claim a serial port for this visit, or close it with "stop".
    /// </summary>
    public async Task<ConsoleLink> ConsoleAsync(
        string sessionToken, string action, string? portName = null, int baud = 9600,
        CancellationToken ct = default)
    {
        // "stop" sends only the action, so port_name and baud are left out rather than sent with
        // their default values.
        object body = action == "stop"
            ? new { action }
            : new { action, port_name = portName, baud };
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/field-agent/console")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Authorization", "Bearer " + sessionToken);

        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new AgentException(ExtractDetail(text, resp.StatusCode.ToString()));

        return JsonSerializer.Deserialize<ConsoleLink>(text)!;
    }

    /// <summary>Revoke the session. An already rejected token counts as done.</summary>
    public async Task DisconnectAsync(string sessionToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/field-agent/disconnect");
        req.Headers.Add("Authorization", "Bearer " + sessionToken);
        using var resp = await _http.SendAsync(req, ct);
        // 401 means the token is already revoked or expired, which is the state disconnect is
        // meant to reach.
        if (!resp.IsSuccessStatusCode && resp.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            throw new AgentException(ExtractDetail(await resp.Content.ReadAsStringAsync(ct), resp.StatusCode.ToString()));
    }

    /// <summary>
    /// Order of preference: a string "detail", then the raw JSON of a non-string "detail", then the
    /// trimmed body, then the status name when the body is blank.
    /// </summary>
    private static string ExtractDetail(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
                return detail.ValueKind == JsonValueKind.String
                    ? detail.GetString() ?? fallback
                    : detail.ToString();
        }
        catch (JsonException) { /* plain-text error body */ }
        // A JSON body without "detail" also ends up here and is returned whole.
        return string.IsNullOrWhiteSpace(body) ? fallback : body.Trim();
    }
}
