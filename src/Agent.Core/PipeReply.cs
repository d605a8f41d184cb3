using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Core;

/// <summary>
/// Sends one request to the service over the named pipe and reads its one reply.
/// </summary>
public static class PipeClient
{
    public const string PipeName = "priterix-field-agent";

    /// <summary>
    /// Returns a failed response instead of throwing when the service is absent, closes the pipe,
    /// or replies with JSON null.
    /// </summary>
    public static async Task<PipeResponse> SendAsync(PipeRequest request, int timeoutMs = 60000)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // ConnectAsync(int) waits up to 3 s, and only its timeout is turned into a message. Other
        // connect errors propagate.
        try { await pipe.ConnectAsync(3000); }
        catch (TimeoutException) { return PipeResponse.Fail("The Symebex Connect service is not running."); }

        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(request);
        // The request is sent as raw UTF-8 JSON with no length prefix or delimiter, so the service
        // reads one message per connection.
        await pipe.WriteAsync(payload);
        await pipe.FlushAsync();

        // The timeout covers only the read of the reply. When it elapses, CopyToAsync throws
        // OperationCanceledException to the caller.
        using var cts = new CancellationTokenSource(timeoutMs);
        using var buffer = new MemoryStream();
        // The reply is read until the service ends the pipe, however many reads that takes.
        await pipe.CopyToAsync(buffer, cts.Token);
        // Zero bytes means the service ended the pipe without answering.
        if (buffer.Length == 0) return PipeResponse.Fail("The service closed the connection.");

        return JsonSerializer.Deserialize<PipeResponse>(Encoding.UTF8.GetString(buffer.ToArray()))
               ?? PipeResponse.Fail("The service sent an empty reply.");
    }
}

/// <summary>
/// One request over the named pipe the tray and the service share.
/// </summary>
public sealed class PipeRequest
{
    [JsonPropertyName("action")] public string? Action { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("device_ip")] public string? DeviceIp { get; set; }
    [JsonPropertyName("our_ip")] public string? OurIp { get; set; }
    [JsonPropertyName("interface")] public int? InterfaceIndex { get; set; }

    // ----- remote screen
    [JsonPropertyName("mode")] public string? Mode { get; set; }

    // ----- serial console
    [JsonPropertyName("port_name")] public string? PortName { get; set; }       // e.g. "COM3"
    [JsonPropertyName("baud")] public int? Baud { get; set; }                    // e.g. 9600 / 115200

    /// <summary>
    /// Defaults to empty rather than null, so it always serializes as a string.
    /// </summary>
    [JsonPropertyName("command")] public string Command { get; set; } = "";
}

/// <summary>
/// The reply to one PipeRequest. Fail() builds the replies the client makes up itself when no real
/// one arrives.
/// </summary>
public sealed class PipeResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("state")] public AgentState? State { get; set; }
    [JsonPropertyName("adapters")] public List<EquipmentAdapter>? Adapters { get; set; }

    public static PipeResponse Fail(string message) => new() { Ok = false, Message = message };
}

/// <summary>
/// What the service reports about the current visit, the equipment and this machine.
/// </summary>
public sealed class AgentState
{
    [JsonPropertyName("connected")] public bool Connected { get; set; }
    [JsonPropertyName("tracking_code")] public string? TrackingCode { get; set; }
    [JsonPropertyName("visit_title")] public string? VisitTitle { get; set; }
    [JsonPropertyName("site_name")] public string? SiteName { get; set; }
    [JsonPropertyName("tailnet_ip")] public string? TailnetIp { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }

    [JsonPropertyName("awaiting_address")] public bool AwaitingAddress { get; set; }
    [JsonPropertyName("equipment_ip")] public string? EquipmentIp { get; set; }
    /// <summary>
    /// Null means the equipment has not been probed yet, as opposed to probed and not answering.
    /// </summary>
    [JsonPropertyName("equipment_reachable")] public bool? EquipmentReachable { get; set; }
    [JsonPropertyName("equipment_detail")] public string? EquipmentDetail { get; set; }
    [JsonPropertyName("our_ip")] public string? OurIp { get; set; }

    // ----- remote screen. What was asked of this computer, and what the technician is
    // being shown in Symebex right now.
    [JsonPropertyName("remote")] public RemoteControl Remote { get; set; } = new();
    /// <summary>
    /// Remote holds what was asked for. ScreenReady says whether the screen can actually be shown
    /// now.
    /// </summary>
    [JsonPropertyName("screen_ready")] public bool ScreenReady { get; set; }

    // ----- serial console
    [JsonPropertyName("console_state")] public string ConsoleState { get; set; } = "off";
    [JsonPropertyName("console_port")] public string? ConsolePort { get; set; }             // COM3
    [JsonPropertyName("console_baud")] public int ConsoleBaud { get; set; }
    /// <summary>
    /// Defaults to empty lists and "off", so a reply that omits these fields still reads as no
    /// console and no ports.
    /// </summary>
    [JsonPropertyName("console_ports")] public List<SerialPortInfo> ConsolePorts { get; set; } = new();

    // ----- the visit's Chat, surfaced where the technician already is.
    [JsonPropertyName("chat_url")] public string? ChatUrl { get; set; }
    [JsonPropertyName("chat_unread")] public int ChatUnread { get; set; }
    [JsonPropertyName("chat_last_sender")] public string? ChatLastSender { get; set; }
    [JsonPropertyName("chat_last_at")] public string? ChatLastAt { get; set; }

    // ----- the machine's own uplink and the Wi-Fi guard
    [JsonPropertyName("sharing")] public List<string> Sharing { get; set; } = new();
    [JsonPropertyName("internet_adapter")] public string? InternetAdapter { get; set; }
    [JsonPropertyName("internet_card")] public string? InternetCard { get; set; }      // "Intel(R) Wi-Fi 6E AX211 160MHz"
    [JsonPropertyName("wifi_ssid")] public string? WifiSsid { get; set; }
    [JsonPropertyName("guard_events")] public int GuardEvents { get; set; }            // times the wifi guard had to act this session
    [JsonPropertyName("guard_message")] public string? GuardMessage { get; set; }      // last thing it had to do, in plain English
    [JsonPropertyName("guard_at")] public string? GuardAt { get; set; }
    [JsonPropertyName("equipment_adapter")] public string? EquipmentAdapter { get; set; }
    [JsonPropertyName("equipment_card")] public string? EquipmentCard { get; set; }    // the hardware NAME of the cable's adapter

    [JsonPropertyName("heartbeats")] public int Heartbeats { get; set; }
    [JsonPropertyName("last_error")] public string? LastError { get; set; }
}
