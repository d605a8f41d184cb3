using System.Text.Json.Serialization;

namespace Agent.Core;

/// <summary>What redeeming a visit code gives: the session token and how to join the tailnet.</summary>
public sealed class SessionInfo
{
    /// <summary>
    /// Default options match these names case-sensitively, so each JsonPropertyName must match the
    /// backend's spelling exactly. A reply without a token leaves an empty string, not null.
    /// </summary>
    [JsonPropertyName("session_token")] public string SessionToken { get; set; } = "";
    [JsonPropertyName("tracking_code")] public string? TrackingCode { get; set; }
    [JsonPropertyName("visit_title")] public string? VisitTitle { get; set; }
    [JsonPropertyName("site_name")] public string? SiteName { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    /// <summary>
    /// A missing member keeps this fresh object, but an explicit JSON null sets the property to
    /// null.
    /// </summary>
    [JsonPropertyName("tailscale")] public TailscaleJoin Tailscale { get; set; } = new();
    [JsonPropertyName("chat")] public ChatLink Chat { get; set; } = new();
}

public sealed class TailscaleJoin
{
    [JsonPropertyName("login_server")] public string LoginServer { get; set; } = "";
    [JsonPropertyName("auth_key")] public string? AuthKey { get; set; }
}

public sealed class ChatLink
{
    [JsonPropertyName("url")] public string? Url { get; set; }
}

public sealed class ChatSummary
{
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("unread")] public int Unread { get; set; }
    [JsonPropertyName("last_sender")] public string? LastSender { get; set; }
    [JsonPropertyName("last_at")] public string? LastAt { get; set; }
}

public sealed class ConsoleLink
{
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
}

public sealed class Heartbeat
{
    [JsonPropertyName("machine_name")] public string? MachineName { get; set; }
    [JsonPropertyName("agent_version")] public string? AgentVersion { get; set; }
    [JsonPropertyName("internet")] public InternetStatus? Internet { get; set; }
    /// <summary>
    /// Starts empty so a beat with nothing shared serializes as [] rather than null.
    /// </summary>
    [JsonPropertyName("sharing")] public List<string> Sharing { get; set; } = new();
}

public sealed class InternetStatus
{
    [JsonPropertyName("adapter")] public string? Adapter { get; set; }
    [JsonPropertyName("quality")] public string? Quality { get; set; }
    [JsonPropertyName("protected")] public bool Protected { get; set; }
}

/// <summary>
/// What the support team asked of this computer's screen: "off", "team_asked", "watching" or
/// "controlling"; Mode is "view" or "control".
/// </summary>
public sealed class RemoteControl
{
    /// <summary>
    /// A reply without "state" reads as "off".
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "off";
    [JsonPropertyName("who")] public string? Who { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
}
