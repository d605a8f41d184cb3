/*
 * Checks the agent against a network namespace called equipment and stub files under
 * /tmp/agent-stubs: refusing a malformed address, reaching a device that only answers ARP, subnet
 * arithmetic, reading the SSID and rejecting an unknown action. The class joins the agent
 * collection, so its tests do not run in parallel with the others there. Each test that changes
 * the link or a stub restores it in finally.
 */
using Xunit;

namespace Agent.Core.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
[Collection("agent")]
public sealed class RulesTests(Agent agent)
{
    [Fact]
    public async Task MalformedDeviceAddressIsRefused()
    {
        await agent.Connect();
        try
        {
            var reply = await Agent.SetAddress("10.77.0");
            Assert.False(reply.Ok);
            Assert.Equal("That does not look like an address.", reply.Message);
            // The absence of an inet line on eq0 shows the refused address was never applied.
            Assert.DoesNotContain("inet ", Agent.Sh("ip -4 addr show eq0"));
        }
        finally { await agent.Disconnect(); }
    }

    [Fact]
    public async Task DeviceAnsweringOnlyArpIsReachable()
    {
        var mac = Agent.Sh("ip -n equipment -br link show eq0-device | awk '{print $3}'").Trim();
        // With ping ignored and the neighbour cache flushed, only a fresh ARP lookup can find the
        // device.
        Agent.Sh("ip netns exec equipment sysctl -qw net.ipv4.icmp_echo_ignore_all=1; ip neigh flush dev eq0");
        await agent.Connect();
        try
        {
            var state = (await Agent.SetAddress("10.77.0.50")).State!;
            Assert.True(state.EquipmentReachable);
            Assert.Equal($"on the wire at {mac}, but not answering ping", state.EquipmentDetail);
        }
        finally
        {
            // Re-enables echo so later tests see a device that answers ping.
            Agent.Sh("ip netns exec equipment sysctl -qw net.ipv4.icmp_echo_ignore_all=0");
            await agent.Disconnect();
        }
    }

    [Fact]
    public void CidrAndOurAddress()
    {
        Assert.Equal("10.77.0.0/24", NetworkInspector.ToCidr("10.77.0.50", 24));
        // Masking 200 to /25 keeps only the top bit of the last octet, giving 128.
        Assert.Equal("192.168.1.128/25", NetworkInspector.ToCidr("192.168.1.200", 25));
        Assert.Equal("0.0.0.0/0", NetworkInspector.ToCidr("192.168.1.200", 0));
        Assert.Equal("10.77.0.100", NetworkInspector.PickOurAddress("10.77.0.50"));
        // When the device already holds .100, the next host, .101, is picked.
        Assert.Equal("10.77.0.101", NetworkInspector.PickOurAddress("10.77.0.100"));
        Assert.Throws<AgentException>(() => NetworkInspector.PickOurAddress("10.77.0"));
    }

    [Fact]
    public void WifiSsidIsReadFromNetshAndNullWithoutWireless()
    {
        Assert.Equal("FieldLab-5G", NetworkInspector.WifiSsid());
        // Hiding the stub makes the machine look as if it has no wireless.
        File.Move("/tmp/agent-stubs/wifi-ssid", "/tmp/agent-stubs/wifi-ssid.off");
        try { Assert.Null(NetworkInspector.WifiSsid()); }
        finally { File.Move("/tmp/agent-stubs/wifi-ssid.off", "/tmp/agent-stubs/wifi-ssid"); }
    }

    [Fact]
    public async Task UnknownActionIsNamedInTheReply()
    {
        // Sent without connecting, since an unknown action is refused before any network work.
        var reply = await Agent.Send(new() { Action = "reboot" });
        Assert.False(reply.Ok);
        Assert.Contains("reboot", reply.Message);
    }
}
