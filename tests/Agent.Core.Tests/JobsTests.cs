using System.Diagnostics;
using System.Text;
using Xunit;

namespace Agent.Core.Tests;

/// <summary>One test a job of shared/JOBS.md, run against the service that stubs/start runs.</summary>
[Collection("agent")]
public sealed class JobsTests(Agent agent)
{
    /// <summary>
    /// Assumes a Debug build for net10.0, found from the stubs folder.
    /// </summary>
    private static readonly string ServiceDll =
        Path.Combine(Agent.Stubs, "..", "src", "Agent.Service", "bin", "Debug", "net10.0", "Agent.Service.dll");

    [Fact]
    public void ClientModeGetsTheReplyOrSaysTheServiceIsNotRunning()
    {
        (int, string) Client(string? tmp)
        {
            // Exactly one argument puts the program in client mode.
            var psi = new ProcessStartInfo("dotnet", [ServiceDll, """{"action":"state"}"""]) { RedirectStandardOutput = true };
            // The pipe lives in the temp folder, so an empty one has no service behind it.
            if (tmp is not null) psi.Environment["TMPDIR"] = tmp;
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        var (code, output) = Client(null);
        Assert.Equal(0, code);
        // The client prints its reply indented, hence the space after the colon.
        Assert.Contains("\"connected\": false", output);

        (code, output) = Client(Directory.CreateTempSubdirectory().FullName);
        // A failed reply gives exit code 1.
        Assert.Equal(1, code);
        Assert.Contains("The Symebex Connect service is not running.", output);
    }

    [Fact]
    public async Task ConnectRedeemsTheCodeAndJoinsWithTheLiveSubnet()
    {
        var wrong = await Agent.Send(new() { Action = "connect", Code = "000000" });
        Assert.False(wrong.Ok);
        // The backend's 404 detail arrives as the reply message.
        Assert.Equal("That code is not valid.", wrong.Message);

        Agent.Sh("ip addr add 10.77.0.9/24 dev eq0");
        try
        {
            var tracking = await agent.Connect();
            var state = await Agent.State();
            Assert.True(state.Connected);
            Assert.Equal(tracking, state.TrackingCode);
            Assert.Equal("100.64.0.7", state.TailnetIp);
            Assert.Contains("up=yes", Agent.Kept("tailscale"));
            Assert.Contains("routes=10.77.0.0/24", Agent.Kept("tailscale"));
            Assert.True((await agent.Visit(tracking)).GetProperty("connected").GetBoolean());
        }
        finally
        {
            await agent.Disconnect();
            // Removes the address so later tests find eq0 with none.
            Agent.Sh("ip -4 addr flush dev eq0");
        }
    }

    [Fact]
    public async Task StateReportsTheVisitTheMachineAndItsHeartbeats()
    {
        var tracking = await agent.Connect();
        try
        {
            // Exactly 1 is expected. This relies on the second heartbeat, 15 s later, not having
            // come yet.
            var state = await Agent.Until(Agent.State, s => s.Heartbeats > 0);
            Assert.Equal("Packing line 3", state.VisitTitle);
            Assert.Equal("100.64.0.7", state.TailnetIp);
            Assert.Equal("eq0", state.EquipmentAdapter);
            // eq0 has no address in this test, so an address is awaited.
            Assert.True(state.AwaitingAddress);
            Assert.Empty(state.Sharing);
            Assert.NotNull(state.ConsolePorts);
            Assert.Contains(tracking, state.ChatUrl);
            Assert.Equal("wifi0", state.InternetAdapter);
            Assert.Equal("FieldLab-5G", state.WifiSsid);
            Assert.Equal(0, state.GuardEvents);
            Assert.Equal(1, state.Heartbeats);
        }
        finally { await agent.Disconnect(); }
    }

    [Fact]
    public async Task AdaptersListTheCableButNotLoopbackOrTheDefaultRoute()
    {
        var adapters = (await Agent.Send(new() { Action = "adapters" })).Adapters!;
        Assert.True(adapters.Single(a => a.Name == "eq0").NeedsAddress);
        var routed = Agent.Sh("ip -o route show default | awk '{print $5}'").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains("wifi0", routed);
        Assert.DoesNotContain(adapters, a => a.Name == "lo" || routed.Contains(a.Name));
    }

    [Fact]
    public async Task SetAddressPutsThisComputerOnTheEquipmentNetwork()
    {
        await agent.Connect();
        try
        {
            var state = (await Agent.SetAddress("10.77.0.50")).State!;
            Assert.Equal("10.77.0.100", state.OurIp);
            Assert.Equal(["10.77.0.0/24"], state.Sharing);
            Assert.True(state.EquipmentReachable);
            Assert.StartsWith("answered in", state.EquipmentDetail);
            Assert.Contains("inet 10.77.0.100/24", Agent.Sh("ip -4 addr show eq0"));
            Assert.Contains("routes=10.77.0.0/24", Agent.Kept("tailscale"));
        }
        finally { await agent.Disconnect(); }
    }

    [Fact]
    public async Task HeartbeatReportsAndSharingFollowsTheCable()
    {
        var tracking = await agent.Connect();
        try
        {
            await Agent.SetAddress("10.77.0.50");
            await agent.Support(tracking, "chat", new { sender = "Ana", text = "Looking at it now" });
            // Taking the far end of the cable down, inside the equipment namespace, must make the
            // agent stop sharing and release the address.
            Agent.Sh("ip -n equipment link set eq0-device down");

            var state = await Agent.Until(Agent.State, s => s.ChatUnread == 1 && s.Sharing.Count == 0);
            Assert.Equal("Ana", state.ChatLastSender);
            Assert.Empty(state.Sharing);
            Assert.Null(state.OurIp);
            // The visit changes only when a heartbeat lands, so it is polled separately.
            var visit = await Agent.Until(() => agent.Visit(tracking), v => v.GetProperty("heartbeats").GetInt32() >= 2);
            Assert.True(visit.GetProperty("heartbeats").GetInt32() >= 2);
            Assert.Equal(0, visit.GetProperty("sharing").GetArrayLength());
            // The last tailscale call cleared the advertised routes.
            Assert.Contains("routes=''", Agent.Kept("tailscale"));
            Assert.DoesNotContain("inet ", Agent.Sh("ip -4 addr show eq0"));
            Assert.Contains("put eq0 back on DHCP", Agent.Log);
        }
        finally
        {
            Agent.Sh("ip -n equipment link set eq0-device up");
            await agent.Disconnect();
        }
    }

    [Fact]
    public async Task TeamAskingOpensTheDashboardOnce()
    {
        // Clears earlier openings, so Single counts only this test's.
        File.Delete("/tmp/agent-stubs/dashboard-opened");
        var tracking = await agent.Connect();
        try
        {
            var first = await Agent.Until(Agent.State, s => s.Heartbeats > 0);
            await agent.Support(tracking, "remote", new { who = "Ana" });
            // Waits two heartbeats after the ask. A repeated opening would have shown up by then.
            var asked = await Agent.Until(Agent.State, s => s.Heartbeats > first.Heartbeats + 1);
            Assert.Equal("team_asked", asked.Remote.State);
            Assert.Single(Agent.Kept("dashboard-opened").Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
        finally { await agent.Disconnect(); }
    }

    [Fact]
    public async Task RemoteAllowRunsTheScreenServerAndStopEndsIt()
    {
        var tracking = await agent.Connect();
        try
        {
            var state = (await Agent.Send(new() { Action = "remote", Command = "allow", Mode = "view" })).State!;
            Assert.Equal("watching", state.Remote.State);
            Assert.NotEmpty(Agent.Sh("pgrep -x vncserver"));
            var kept = Agent.Kept("vnc");
            Assert.Contains("port=5900", kept);
            Assert.Contains("mode=view", kept);

            var screen = (await Agent.Until(() => agent.Visit(tracking), v => v.GetProperty("screen").ValueKind != System.Text.Json.JsonValueKind.Null))
                .GetProperty("screen");
            Assert.Equal("100.64.0.7", screen.GetProperty("host").GetString());
            Assert.Equal(5900, screen.GetProperty("port").GetInt32());
            // The trailing newline matches Grant writing the password as one line on standard
            // input.
            Assert.Contains("password=" + screen.GetProperty("password").GetString() + "\n", kept);

            state = (await Agent.Send(new() { Action = "remote", Command = "stop" })).State!;
            Assert.Equal("off", state.Remote.State);
            Assert.Empty(Agent.Sh("pgrep -x vncserver"));
        }
        finally { await agent.Disconnect(); }
    }

    [Fact]
    public async Task ConsoleRelaysTheSerialLineBothWays()
    {
        var tracking = await agent.Connect();
        try
        {
            var refused = await Agent.Send(new() { Action = "console", Command = "start" });
            Assert.Equal("No port chosen.", refused.Message);

            var state = (await Agent.Send(new() { Action = "console", Command = "start", PortName = "/tmp/ttyEQ0", Baud = 115200 })).State!;
            Assert.Equal("sharing", state.ConsoleState);
            Assert.Equal(115200, state.ConsoleBaud);

            // A buffer of one byte makes each write reach the device at once.
            using var device = new FileStream("/tmp/ttyEQ0-device", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            device.Write("Router> "u8);
            var visit = await Agent.Until(() => agent.Visit(tracking), v => v.GetProperty("console").GetString() == "Router> ");
            Assert.Equal("Router> ", visit.GetProperty("console").GetString());

            await agent.Support(tracking, "console", new { text = "show version\r" });
            var buffer = new byte[64];
            // The 10 second limit turns a missing relay into a failure instead of a hang.
            int n = await Task.Run(() => device.Read(buffer)).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("show version\r", Encoding.ASCII.GetString(buffer, 0, n));

            state = (await Agent.Send(new() { Action = "console", Command = "stop" })).State!;
            Assert.Equal("off", state.ConsoleState);
            Assert.Null(state.ConsolePort);
            // The backend sees the console close only after the socket is aborted, so it is
            // polled.
            visit = await Agent.Until(() => agent.Visit(tracking), v => !v.GetProperty("console_open").GetBoolean());
            Assert.False(visit.GetProperty("console_open").GetBoolean());
        }
        finally { await agent.Disconnect(); }
    }

    [Fact]
    public async Task GuardSwitchesTheInternetAdapterBackOn()
    {
        await agent.Connect();
        try
        {
            await Agent.Until(Agent.State, s => s.Heartbeats > 0);
            Agent.Sh("netsh interface set interface name=wifi0 admin=disabled");
            var state = await Agent.Until(Agent.State, s => s.GuardEvents > 0);
            Assert.Equal(1, state.GuardEvents);
            Assert.Contains("wifi0", state.GuardMessage);
            Assert.NotNull(state.GuardAt);
            Assert.Contains("state UP", Agent.Sh("ip link show wifi0"));
        }
        finally
        {
            Agent.Sh("netsh interface set interface name=wifi0 admin=enabled");
            await agent.Disconnect();
        }
    }

    [Fact]
    public async Task DisconnectUndoesTheWholeSession()
    {
        var tracking = await agent.Connect();
        await Agent.SetAddress("10.77.0.50");
        await Agent.Send(new() { Action = "remote", Command = "allow", Mode = "control" });
        // No baud is given, so the service uses its default of 9600.
        await Agent.Send(new() { Action = "console", Command = "start", PortName = "/tmp/ttyEQ0" });

        var state = (await Agent.Send(new() { Action = "disconnect" })).State!;
        Assert.False(state.Connected);
        Assert.Null(state.OurIp);
        Assert.Equal("off", state.ConsoleState);
        Assert.False((await agent.Visit(tracking)).GetProperty("connected").GetBoolean());
        Assert.Contains("up=no", Agent.Kept("tailscale"));
        Assert.Contains("routes=''", Agent.Kept("tailscale"));
        Assert.DoesNotContain("inet ", Agent.Sh("ip -4 addr show eq0"));
        Assert.Empty(Agent.Sh("pgrep -x vncserver"));

        // An address that cannot be put back, its adapter pulled out, is left for the next start.
        await agent.Connect();
        await Agent.SetAddress("10.77.0.50");
        // With eq0 gone, disconnect cannot put the address back.
        Agent.Sh("ip link del eq0");
        await agent.Disconnect();
        // Log length taken before the restart, so the assert reads only the new start's lines.
        var logged = Agent.Log.Length;
        agent.Stop();
        agent.Start();
        Assert.Contains("undid a network setting left by a previous session on eq0", Agent.Log[logged..]);
    }

    [Fact]
    public async Task StartAfterACrashPutsTheAddressBack()
    {
        await agent.Connect();
        await Agent.SetAddress("10.77.0.50");
        // SIGKILL leaves no chance for cleanup. The script then ends by itself, hence ask: false.
        Agent.Sh("pkill -KILL -f 'Agent.Service.dll$'");
        agent.Stop(ask: false);
        // The address outlives the crash, and only the next start removes it.
        Assert.Contains("inet 10.77.0.100/24", Agent.Sh("ip -4 addr show eq0"));

        agent.Start();
        Assert.DoesNotContain("inet ", Agent.Sh("ip -4 addr show eq0"));
        Assert.Contains("undid a network setting left by a previous session on eq0", Agent.Log);
        Assert.False((await Agent.State()).Connected);
    }
}
