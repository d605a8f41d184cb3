using System.Net.NetworkInformation;

namespace Agent.Core;

/// <summary>
/// Keeps the adapter that gives the laptop its internet switched on during a session. Windows may
/// switch Wi-Fi off when a cable is plugged in, and the session's tailnet runs over it.
/// </summary>
public sealed class InternetGuard
{
    private readonly Action<string> _log;
    private string? _adapter;

    public InternetGuard(Action<string> log) => _log = log;

    /// <summary>Times the guard had to act this session.</summary>
    public int Events { get; private set; }
    public string? LastMessage { get; private set; }
    public DateTime? LastAt { get; private set; }

    /// <summary>The internet adapter named in the settings, if any.</summary>
    public static string? PreferredName() => AgentSettings.Read("internet-adapter");

    /// <summary>Switch the guarded adapter back on when it is not up. Runs on every heartbeat.</summary>
    public void Enforce()
    {
        // Chosen once a session: a switched-off adapter no longer carries the default route.
        _adapter ??= PreferredName() ?? SessionManager.DetectedInternetAdapter();
        if (_adapter is null) return;

        bool up = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
            string.Equals(n.Name, _adapter, StringComparison.OrdinalIgnoreCase) && n.OperationalStatus == OperationalStatus.Up);
        if (up) return;

        var (ok, output) = TailscaleController.RunTool("netsh", $"interface set interface name=\"{_adapter}\" admin=enabled");
        Events++;
        LastMessage = ok
            ? $"{_adapter} had been switched off; switched it back on."
            : $"{_adapter} has been switched off and could not be switched back on. {output.Trim()}";
        LastAt = DateTime.Now;
        _log(LastMessage);
    }

    /// <summary>The session is over: the next one chooses its adapter and counts from zero.</summary>
    public void Restore()
    {
        _adapter = null;
        Events = 0;
        LastMessage = null;
        LastAt = null;
    }
}
