using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Agent.Core;

/// <summary>
/// The background half of the agent. One instance owns the whole sequence —
/// redeem, join, adopt the address, heartbeat, chat, disconnect — so the UI
/// process can be a thin client of it.
///
/// <para><b>Sharing follows the cable.</b> The subnet of a connection to the
/// equipment is advertised while that connection carries an address, and
/// withdrawn when the connection goes.</para>
/// </summary>
public sealed class SessionManager : IAsyncDisposable
{
    private readonly SymebexClient _symebex;
    private readonly InternetGuard _guard;
    private readonly VncController _vnc;
    private readonly SerialController _serial;
    private readonly TailscaleController _tailscale = new();
    private readonly AddressManager _addresses = new();
    private readonly Action<string> _log;

    private SessionInfo? _session;
    private List<string> _sharing = new();
    private PendingRestore? _restore;
    private RemoteControl _remote = new();
    private CancellationTokenSource? _beat;
    private Task? _beatLoop;
    private int _heartbeats;
    private string? _lastError;
    private string? _equipmentIp;
    private string? _ourIp;
    private NetworkInspector.Reachability? _reach;
    private ChatSummary? _chat;
    private string? _vncPassword;

    public SessionManager(Action<string>? log = null, SymebexClient? symebex = null)
    {
        // A null log becomes a no-op, so every later _log call can skip its own null check.
        _log = log ?? (_ => { });
        _guard = new InternetGuard(_log);
        _vnc = new VncController(_log);
        // Called at construction so a screen-sharing grant left over from an earlier run does not
        // stay open before any session exists.
        _vnc.EnsureClosed();
        _serial = new SerialController(_log);
        _symebex = symebex ?? new SymebexClient();
    }

    public bool Connected => _session is not null;

    /// <summary>
    /// Start-up cleanup for a session that did not end by <c>StopAsync</c> —
    /// power loss, forced close.
    /// </summary>
    public async Task RecoverAsync(CancellationToken ct = default)
    {
        var restored = await _addresses.RestoreLeftoversAsync(ct);
        if (restored is not null)
            _log($"undid a network setting left by a previous session on {restored.InterfaceName}");
    }

    public async Task<AgentState> StartAsync(string code, CancellationToken ct = default)
    {
        // Only one session at a time; a second StartAsync must wait for StopAsync, because the
        // fields below hold the state of just one.
        if (_session is not null) throw new AgentException("A session is already running.");

        _session = await _symebex.RedeemAsync(code, Environment.MachineName, ct);
        _log($"redeemed: {_session.VisitTitle} @ {_session.SiteName}");

        // Sharing is decided before joining, so the first up already advertises whatever equipment
        // subnet is live.
        _sharing = await DecideSharingAsync(ct);

        bool ok; string output;
        // A join that throws or is cancelled fails like any other, so it is rolled back below too.
        try
        {
            (ok, output) = await _tailscale.UpAsync(
                _session.Tailscale.LoginServer, _session.Tailscale.AuthKey, _sharing, ct);
        }
        catch (Exception ex) { (ok, output) = (false, ex.Message); }
        if (!ok)
        {
            // Undo what was set up so far, so the next attempt starts clean.
            await RollbackAsync(ct);
            // Cleared after the rollback, which relies on the session state while it undoes the
            // setup.
            _session = null;
            throw new AgentException("Could not join the support network. " + output);
        }

        // Route approval looks this machine up by its name, so a mismatch is
        // worth a warning.
        var registered = await _tailscale.RegisteredHostNameAsync(ct);
        if (registered is not null && !string.Equals(registered, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            _log($"WARNING: reported {Environment.MachineName} but registered as {registered} - route approval will not find this machine");

        // Failing here does not abort the session — the heartbeat retries.
        try { _chat = await _symebex.ChatAsync(_session.SessionToken, ct); }
        catch (Exception) { }

        StartHeartbeat();
        return await StateAsync(ct);
    }

    /// <summary>
    /// The equipment connections worth sharing right now: those that carry an
    /// address and a subnet.
    /// </summary>
    private static List<string> LiveSharing(IEnumerable<EquipmentAdapter> eq) =>
        eq.Where(a => !a.NeedsAddress && a.Cidr is not null).Select(a => a.Cidr!).ToList();

    /// <summary>
    /// What to advertise right now. Read only.
    /// </summary>
    private async Task<List<string>> DecideSharingAsync(CancellationToken ct)
    {
        // Keeps the async signature while the body itself is synchronous.
        await Task.CompletedTask;
        var eq = NetworkInspector.EquipmentAdapters();
        var live = LiveSharing(eq);
        // Non-empty means at least one equipment connection has both an address and a subnet.
        if (live.Count > 0) { _log($"sharing {string.Join(", ", live)}"); return live; }

        if (eq.Any(a => a.NeedsAddress))
            _log("a cable is connected but the equipment gave out no address - waiting for one to be set");
        else
            _log("no equipment connection yet");

        // An empty list still joins the tailnet; the heartbeat's reconciliation adds routes once a
        // connection comes up.
        return new List<string>();
    }

    /// <summary>
    /// Put the chosen computer on the equipment's network.
    ///
    /// <para>This is the one action here that takes the technician off their
    /// own network, so it is never done on its own.</para>
    /// </summary>
    public async Task<AgentState> SetEquipmentAddressAsync(
        int interfaceIndex, string deviceIp, string? ourIpWanted = null, CancellationToken ct = default)
    {
        if (_session is null) throw new AgentException("No session is running.");

        var chosen = NetworkInspector.EquipmentAdapters().FirstOrDefault(a => a.Index == interfaceIndex)
                ?? throw new AgentException("That connection is no longer available.");

        var (ourIp, cidr) = await _addresses.AssignAsync(
            chosen.Index, chosen.Name, deviceIp, 24, ourIpWanted, ct);
        // Reloaded from what AssignAsync saved, so disconnect or the connection going away can put
        // the old settings back.
        _restore = await _addresses.LoadPendingAsync(ct);

        _equipmentIp = deviceIp;
        _ourIp = ourIp;
        _log($"this PC is now {ourIp}, sharing {cidr}");

        // Announced now rather than on the next reconciliation tick, so the
        // probe below already goes over it.
        _sharing = new List<string> { cidr };
        var (routesOk, routesOut) = await _tailscale.SetRoutesAsync(_sharing, ct);
        // A failure here is logged but does not undo the address, since the probe and later
        // reconciliation can still go ahead.
        if (!routesOk) _log($"could not advertise {cidr}: {routesOut}");

        // Probed with up to 5 attempts here, against 1 per heartbeat, because the address was set
        // only a moment ago.
        _reach = await NetworkInspector.ProbeAsync(deviceIp, ct, 5);
        _log(_reach.Reachable ? $"{deviceIp} {_reach.Detail}" : $"cannot reach {deviceIp} from {ourIp} - {_reach.Detail}");

        return await StateAsync(ct);
    }

    /// <summary>
    /// Pass a remote control action to the control plane and apply the answer.
    /// </summary>
    /// <exception cref="AgentException">There is no session to ask on.</exception>
    public async Task<AgentState> RemoteAsync(
        string action, string? mode = null, CancellationToken ct = default)
    {
        if (_session is null) throw new AgentException("No session is running.");

        var remote = await _symebex.RemoteAsync(_session.SessionToken, action, mode, ct);
        // A null answer keeps the last known state, and access is still re-applied to match it.
        if (remote is not null) _remote = remote;
        ApplyRemoteAccess();

        _log("remote control: " + _remote.State + (_remote.Who is null ? "" : $" ({_remote.Who})"));
        return await StateAsync(ct);
    }

    /// <summary>
    /// Open or close the serial link from this computer's port to the support
    /// console.
    /// </summary>
    /// <exception cref="AgentException">There is no session, no port was
    /// chosen, or the console service gave no link.</exception>
    public async Task<AgentState> ConsoleAsync(string action, string? portName, int baud, CancellationToken ct = default)
    {
        if (_session is null) throw new AgentException("No session is running.");

        if (action == "stop")
        {
            await _serial.StopAsync();
            // Release the link on the server side as well.
            try { await _symebex.ConsoleAsync(_session.SessionToken, "stop", null, 9600, ct); }
            catch (Exception ex) { _log($"could not release the console link: {ex.Message}"); }
            return await StateAsync(ct);
        }

        if (string.IsNullOrWhiteSpace(portName)) throw new AgentException("No port chosen.");

        // The link is asked for before the port is opened, because the server
        // names the socket to join and may refuse this computer.
        var link = await _symebex.ConsoleAsync(_session.SessionToken, "start", portName, baud, ct)
            ?? throw new AgentException("The console service did not answer.");
        // A link without a token cannot join the socket, so it is refused before the port is
        // opened.
        if (string.IsNullOrWhiteSpace(link.Token))
            throw new AgentException("The console service did not return a link.");

        var wsUrl = ConsoleSocketUrl(link.Url);
        try
        {
            await _serial.StartAsync(portName, baud, wsUrl, link.Token, ct);
        }
        catch
        {
            // The port did not open, so give the link back rather than leave
            // it held.
            try { await _symebex.ConsoleAsync(_session.SessionToken, "stop", null, 9600, ct); }
            catch (Exception) { }
            // The original exception is rethrown after the release attempt, whose own failure is
            // ignored.
            throw;
        }

        return await StateAsync(ct);
    }

    private static string ConsoleSocketUrl(string? sessionUrl)
    {
        // The socket is the stream endpoint on the same origin as the page.
        var baseUrl = string.IsNullOrWhiteSpace(sessionUrl) ? "https://app.remote-support.example" : new Uri(sessionUrl).GetLeftPart(UriPartial.Authority);
        return baseUrl.Replace("https://", "wss://").Replace("http://", "ws://") + "/api/v1/console/ws/engineer";
    }

    public async Task<AgentState> StateAsync(CancellationToken ct = default)
    {
        // Tailscale is only queried during a session; otherwise the address stays empty.
        var addrs = _session is null ? new List<string>() : await _tailscale.AddressesAsync(ct);
        var equipment = NetworkInspector.EquipmentAdapters();
        var sharingNow = LiveSharing(equipment);
        var internetName = InternetAdapterName();
        // Prefers a connection that already carries an address and subnet, and falls back to the
        // first one found.
        var useful = equipment.FirstOrDefault(a => !a.NeedsAddress && a.Cidr is not null) ?? equipment.FirstOrDefault();

        return new AgentState
        {
            Connected = _session is not null,
            TrackingCode = _session?.TrackingCode,
            VisitTitle = _session?.VisitTitle,
            SiteName = _session?.SiteName,
            TailnetIp = addrs.FirstOrDefault(),
            ExpiresAt = _session?.ExpiresAt,
            Sharing = sharingNow,
            Remote = _remote,
            ScreenReady = VncController.Installed,
            ConsoleState = _serial.Sharing ? "sharing" : "off",
            ConsolePort = _serial.PortName,
            ConsoleBaud = _serial.Baud,
            ConsolePorts = SerialController.Available(),
            ChatUrl = _chat?.Url ?? _session?.Chat.Url,
            ChatUnread = _chat?.Unread ?? 0,
            ChatLastSender = _chat?.LastSender,
            ChatLastAt = _chat?.LastAt,
            EquipmentIp = _equipmentIp,
            EquipmentReachable = _equipmentIp is null ? null : _reach?.Reachable,
            EquipmentDetail = _reach?.Detail,
            OurIp = _ourIp,
            AwaitingAddress = sharingNow.Count == 0 && equipment.Any(a => a.NeedsAddress),
            InternetAdapter = internetName,
            GuardEvents = _guard.Events,
            GuardMessage = _guard.LastMessage,
            GuardAt = _guard.LastAt?.ToString("o"),
            InternetCard = NetworkInspector.AdapterDescription(internetName),
            WifiSsid = NetworkInspector.WifiSsid(),
            EquipmentAdapter = useful?.Name,
            EquipmentCard = useful?.Description,
            Heartbeats = _heartbeats,
            LastError = _lastError,
        };
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Cancelled first so the heartbeat stops reconciling routes while they are being torn
        // down, and waited for, so that it changes nothing from here on.
        _beat?.Cancel();
        try { if (_beatLoop is not null) await _beatLoop; } catch (OperationCanceledException) { }
        _chat = null;
        _remote = new RemoteControl();

        // Tell the control plane first, while the credential works (and so
        // does the tailnet path that carries this request).
        if (_session is not null)
        {
            try { await _symebex.DisconnectAsync(_session.SessionToken, ct); }
            catch (Exception ex) { _log($"disconnect: {ex.Message}"); }
        }

        // Empty sharing takes the router rules down before leaving the tailnet.
        await RollbackAsync(ct);
        _session = null;
        // Reset here, since RollbackAsync clears routes in Tailscale but not this list.
        _sharing = new List<string>();
        // The address was put back, so the device is forgotten with it.
        _equipmentIp = null; _ourIp = null; _reach = null;
        _heartbeats = 0;
        _log("disconnected");
    }

    private async Task RollbackAsync(CancellationToken ct)
    {
        // Each step is wrapped on its own so that one failure still lets the rest of the teardown
        // run.
        try { await _tailscale.SetRoutesAsync(Array.Empty<string>(), ct); } catch { }
        try { await _tailscale.DownAsync(ct); } catch { }

        await _serial.StopAsync();

        _vnc.Revoke();
        _vncPassword = null;
        _guard.Restore();

        if (_restore is not null)
        {
            // Restores whatever AssignAsync changed on this session's connection. When that fails,
            // _restore and the saved record are kept, so start-up recovery tries again.
            if (!await _addresses.RestoreAsync(_restore, ct))
            {
                _log($"could not put the network settings on {_restore.InterfaceName} back");
                return;
            }
            _log($"network settings on {_restore.InterfaceName} put back");
            _restore = null;
        }

        // Restored explicitly, so start-up recovery is left with nothing to do
        // after an ordinary disconnect.
        await _addresses.ClearPendingAsync();
    }

    private async Task ReconcileSharingAsync(CancellationToken ct)
    {
        var live = LiveSharing(NetworkInspector.EquipmentAdapters());

        // Probed only while there is a connection to verify against, and
        // logged only when the answer changes.
        if (_equipmentIp is not null && live.Count > 0)
        {
            var now = await NetworkInspector.ProbeAsync(_equipmentIp, ct, attempts: 1);
            if (_reach is null || now.Reachable != _reach.Reachable)
                _log(now.Reachable ? $"{_equipmentIp} is answering now" : $"{_equipmentIp} stopped answering");
            _reach = now;
        }

        // Same set of subnets, so nothing needs to be announced; comparing counts and the one-way
        // Except is enough because LiveSharing yields distinct subnets per connection.
        if (live.Count == _sharing.Count && !live.Except(_sharing).Any()) return;

        var gone = _sharing.Except(live).ToList();
        var arrived = live.Except(_sharing).ToList();
        // Stored before the call, so a failed set is not retried until the live set changes again.
        _sharing = live;

        var (ok, output) = await _tailscale.SetRoutesAsync(_sharing, ct);
        if (!ok) { _log($"could not update advertised routes: {output}"); return; }
        if (gone.Count > 0) _log($"stopped sharing {string.Join(", ", gone)} - the connection went away");
        if (arrived.Count > 0) _log($"now sharing {string.Join(", ", arrived)}");

        // The address goes back when the connection does.
        if (_sharing.Count == 0 && _restore is not null)
        {
            // _restore is kept if restoring fails, so it can be tried again on disconnect.
            if (await _addresses.RestoreAsync(_restore, ct))
            {
                _log($"put {_restore.InterfaceName} back on DHCP");
                _restore = null;
            }
        }

        // Forgetting the device means the next reconciliation skips probing until a new address is
        // set.
        if (_sharing.Count == 0) { _equipmentIp = null; _ourIp = null; _reach = null; }
    }

    private void StartHeartbeat()
    {
        _beat = new CancellationTokenSource();
        var token = _beat.Token;

        _beatLoop = Task.Run(async () =>
        {
            // The loop also ends when the session is cleared, even without cancellation.
            while (!token.IsCancellationRequested && _session is not null)
            {
                try
                {
                    _guard.Enforce();
                    await ReconcileSharingAsync(token);

                    // Failing here must not cost the heartbeat: the session still
                    // works, and the next beat retries.
                    try
                    {
                        var chatNow = await _symebex.ChatAsync(_session.SessionToken, token);
                        // A null answer keeps the previous summary rather than blanking the chat.
                        _chat = chatNow ?? _chat;
                    }
                    catch (Exception) { }

                    // The remote control status travels here too, so a change
                    // is known on the very next beat.
                    var remote = await _symebex.HeartbeatAsync(_session.SessionToken, new Heartbeat
                    {
                        MachineName = Environment.MachineName,
                        AgentVersion = SymebexClient.AgentVersion,
                        Internet = new InternetStatus { Adapter = InternetAdapterName(), Quality = "unknown", Protected = false },
                        Sharing = _sharing,
                    }, token);
                    if (remote is not null)
                    {
                        // Open the dashboard once, when the team first asks to
                        // connect.
                        var askedBefore = _remote.State == "team_asked";
                        _remote = remote;
                        if (_remote.State == "team_asked" && !askedBefore) WakeDashboard();

                        ApplyRemoteAccess();
                    }

                    _heartbeats++;
                    _lastError = null;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { _lastError = ex.Message; }

                try { await Task.Delay(TimeSpan.FromSeconds(15), token); }
                catch (OperationCanceledException) { break; }
            }
        }, token);
    }

    private void ApplyRemoteAccess()
    {
        // Screen sharing stays open while the remote side is watching or
        // controlling.
        var wanted = _remote.State == "watching" || _remote.State == "controlling";

        // Granted only once per watching period; a null password marks it as not granted, so a
        // failed grant is tried again on the next call.
        if (wanted && _vncPassword is null)
        {
            _vncPassword = _vnc.Grant(_remote.Mode ?? "control");

            if (_session is not null)
            {
                // Fire-and-forget; PublishScreenAsync handles its own errors.
                if (_vncPassword is not null) _ = PublishScreenAsync();
                else _ = PublishScreenAsync("screen sharing could not be opened on this computer - see agent.log");
            }
        }
        else if (!wanted && _vncPassword is not null)
        {
            _vnc.Revoke();
            _vncPassword = null;
        }
    }

    private async Task PublishScreenAsync(string? error = null)
    {
        try
        {
            var ip = (await _tailscale.AddressesAsync()).FirstOrDefault();
            await _symebex.ScreenAsync(
                _session!.SessionToken,
                ip,
                5900,
                _vncPassword,
                error);
        }
        catch (Exception ex)
        {
            // Not fatal — the session goes on without screen sharing.
            _log($"could not publish the screen details: {ex.Message}");
        }
    }

    /// <summary>
    /// Open the dashboard so the pending request can be answered.
    /// </summary>
    private void WakeDashboard()
    {
        try
        {
            // One window only.
            if (Process.GetProcessesByName("Agent.Ui").Length > 0) return;

            var exe = AgentSettings.Read("dashboard-path")
                      ?? Path.Combine(AppContext.BaseDirectory, "Agent.Ui.exe");
            if (!File.Exists(exe)) { _log($"cannot open the dashboard: {exe} not found"); return; }

            // Started through explorer.exe, which opens the file through the shell.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{exe}\"") { UseShellExecute = true });
            _log("opened the dashboard so the request can be answered");
        }
        catch (Exception ex)
        {
            _log($"could not open the dashboard: {ex.Message}");
        }
    }

    private static string? InternetAdapterName()
        // A configured preference wins over the detected adapter.
        => InternetGuard.PreferredName() ?? DetectedInternetAdapter();

    /// <summary>
    /// An up adapter carrying the default route.
    /// </summary>
    internal static string? DetectedInternetAdapter()
    {
        var routed = NetworkInspector.DefaultRouteInterfaces();

        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up) continue;
            // Adapters whose IPv4 properties cannot be read are skipped rather than failing the
            // search.
            try { if (routed.Contains(n.GetIPProperties().GetIPv4Properties().Index)) return n.Name; }
            catch { }
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // Stops only a running session, so dispose after StopAsync does not call disconnect twice.
        if (_session is not null) await StopAsync();
        _beat?.Dispose();
    }
}
