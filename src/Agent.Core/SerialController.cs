using System.IO.Ports;
using System.Net.WebSockets;
using System.Text.Json.Serialization;

namespace Agent.Core;

/// <summary>A serial port on this computer.</summary>
public sealed class SerialPortInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

/// <summary>
/// Relays the equipment's serial console to the support console's socket, both ways.
/// </summary>
public sealed class SerialController
{
    private readonly Action<string> _log;
    private SerialPort? _port;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _stop;
    private Task? _relay;

    public SerialController(Action<string> log) => _log = log;

    public bool Sharing { get; private set; }
    public string? PortName { get; private set; }
    public int Baud { get; private set; }

    public static List<SerialPortInfo> Available() =>
        SerialPort.GetPortNames().Select(n => new SerialPortInfo { Name = n }).ToList();

    public async Task StartAsync(string portName, int baud, string wsUrl, string token, CancellationToken ct)
    {
        await StopAsync();
        try
        {
            _port = new SerialPort(portName, baud);
            _port.Open();
            _socket = new ClientWebSocket();
            _socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            await _socket.ConnectAsync(new Uri(wsUrl), ct);
        }
        catch
        {
            await StopAsync();
            throw;
        }

        PortName = portName;
        Baud = baud;
        Sharing = true;
        _stop = new CancellationTokenSource();
        _relay = RelayAsync(_port, _socket, _stop.Token);
    }

    /// <summary>Runs until stopped or until either side closes.</summary>
    private async Task RelayAsync(SerialPort port, ClientWebSocket socket, CancellationToken ct)
    {
        _log($"console: relaying {port.PortName} at {port.BaudRate} baud");
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var buffer = new byte[4096];
        var down = new byte[4096];

        var up = Task.Run(async () =>
        {
            int n;
            while ((n = await port.BaseStream.ReadAsync(buffer, ended.Token)) > 0)
                await socket.SendAsync(buffer.AsMemory(0, n), WebSocketMessageType.Binary, true, ended.Token);
        });
        var downTask = Task.Run(async () =>
        {
            while (true)
            {
                var r = await socket.ReceiveAsync(down.AsMemory(), ended.Token);
                if (r.MessageType == WebSocketMessageType.Close) return;
                await port.BaseStream.WriteAsync(down.AsMemory(0, r.Count), ended.Token);
            }
        });

        // Either side ending ends both.
        var first = await Task.WhenAny(up, downTask);
        ended.Cancel();
        Sharing = false;
        _log(first.IsFaulted && !ct.IsCancellationRequested
            ? $"console: relay ended - {first.Exception!.InnerException!.Message}"
            : "console: relay ended");
    }

    public async Task StopAsync()
    {
        _stop?.Cancel();
        _socket?.Dispose();
        _port?.Dispose();
        if (_relay is not null) await _relay;
        _stop?.Dispose();
        _stop = null;
        _relay = null;
        _socket = null;
        _port = null;
        Sharing = false;
        PortName = null;
        Baud = 0;
    }
}
