using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Agent.Core;

/// <summary>
/// Adapter and reachability checks done with .NET and, for ARP, iphlpapi. Kept free of UI
/// so both the engine and tests can use it.
/// </summary>
public static class NetworkInspector
{
    // ---------------------------------------------------------- which adapters are which

    /// <summary>
    /// Interface indexes that carry the default route. The equipment network must never be
    /// one of these - on a laptop especially, where that button is Wi-Fi and would drop the
    /// technician off their own network the moment the address is set.
    /// </summary>
    public static HashSet<int> DefaultRouteInterfaces()
    {
        var indexes = new HashSet<int>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            IPInterfaceProperties props;
            try { props = nic.GetIPProperties(); }
            catch { continue; }

            foreach (GatewayIPAddressInformation gw in props.GatewayAddresses)
            {
                if (gw.Address is { AddressFamily: AddressFamily.InterNetwork } && !gw.Address.Equals(IPAddress.Any))
                {
                    // Adding to a set makes a repeat index harmless.
                    try { indexes.Add(props.GetIPv4Properties().Index); break; }
                    catch { /* ipv6-only stack entry */ break; }
                }
            }
        }
        return indexes;
    }

    /// <summary>Every adapter that is up, except loopback, Tailscale and those carrying the default route.</summary>
    public static List<EquipmentAdapter> EquipmentAdapters()
    {
        HashSet<int> defaults = DefaultRouteInterfaces();
        var list = new List<EquipmentAdapter>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            // Loopback is a real interface but never a cable. Tailscale's is the uplink to the
            // office; offering it here would read its address as a device on the floor.
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (nic.Description.Contains("Tailscale", StringComparison.OrdinalIgnoreCase)) continue;

            IPInterfaceProperties props;
            int index;
            try { props = nic.GetIPProperties(); index = props.GetIPv4Properties().Index; }
            catch { continue; }

            // The IPv4 index is compared, the same kind of index DefaultRouteInterfaces collects.
            if (defaults.Contains(index)) continue;

            // Prefixes of 0 and 32 are skipped, since neither describes a shared link to a device.
            // The first remaining IPv4 address wins.
            UnicastIPAddressInformation? address =
                props.UnicastAddresses.FirstOrDefault(u =>
                    u.Address.AddressFamily == AddressFamily.InterNetwork && u.PrefixLength > 0 && u.PrefixLength < 32);

            string? ip = address?.Address.ToString();
            int prefix = address?.PrefixLength ?? 0;
            // No IPv4 address, or a link-local 169.254.x.x one with no DHCP or static setting,
            // both mean the adapter still needs an address. Cidr stays null then.
            bool needs = ip is null || ip.StartsWith("169.254.", StringComparison.Ordinal);

            list.Add(new EquipmentAdapter
            {
                Index = index,
                Name = nic.Name,
                Description = nic.Description,
                Address = ip,
                PrefixLength = prefix,
                Cidr = !needs && ip is not null ? ToCidr(ip, prefix) : null,
                NeedsAddress = needs,
            });
        }
        return list;
    }

    public static string ToCidr(string ip, int prefixLength)
    {
        // IPAddress.Parse throws on text that is not an address, and an IPv6 address would give 16
        // bytes, of which only the first four are read.
        byte[] b = IPAddress.Parse(ip).GetAddressBytes();
        int value = (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        // Prefix 0 is special-cased because C# masks a shift count to 5 bits, so -1 << 32 would
        // give all ones, not zero.
        uint mask = prefixLength == 0 ? 0u : (uint)(-1 << (32 - prefixLength));
        uint net = (uint)value & mask;
        return $"{net >> 24}.{(net >> 16) & 0xff}.{(net >> 8) & 0xff}.{net & 0xff}/{prefixLength}";
    }

    // --------------------------------------------------------- is the device there

    public static async Task<Reachability> ProbeAsync(string deviceIp, CancellationToken ct = default, int attempts = 1)
    {
        Reachability last = new() { Reachable = false, Detail = "not tried" };
        // Fewer than one attempt still runs once. Attempts are 1 s apart, and the last failure is
        // the one reported.
        for (int i = 0; i < Math.Max(1, attempts); i++)
        {
            // The delay observes ct, so cancelling between attempts throws TaskCanceledException.
            if (i > 0) await Task.Delay(1000, ct);
            last = await ProbeOnceAsync(deviceIp, ct);
            if (last.Reachable) return last;
        }
        return last;
    }

    private static async Task<Reachability> ProbeOnceAsync(string deviceIp, CancellationToken ct)
    {
        if (!IPAddress.TryParse(deviceIp, out IPAddress? ip))
            return new() { Reachable = false, Detail = "That is not an address." };

        // Ping first; ARP is the fallback.
        try
        {
            using var ping = new Ping();
            // The ping uses a 1500 ms timeout and does not take ct, so cancellation is checked
            // only after it returns.
            PingReply reply = await ping.SendPingAsync(ip, 1500);
            if (reply.Status == IPStatus.Success)
                return new() { Reachable = true, Detail = $"answered in {reply.RoundtripTime} ms" };
        }
        catch (Exception) { /* sandboxed or ICMP blocked - try ARP below */ }

        ct.ThrowIfCancellationRequested();

        // ARP works where ICMP is denied on the device itself: many labs and cameras answer
        // ARP and nothing else. SendARP returns the MAC even when there is no TCP/ICMP reply.
        uint dest = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
        byte[] mac = new byte[6];
        uint len = (uint)mac.Length;
        int rc = SendARP(dest, 0, mac, ref len);

        // SendARP returns 0 on success and sets len to the number of MAC bytes written, so only
        // that many are printed.
        if (rc == 0 && len > 0)
        {
            string hex = string.Join(":", mac.Take((int)len).Select(b => b.ToString("x2")));
            return new() { Reachable = true, Detail = $"on the wire at {hex}, but not answering ping" };
        }

        return new()
        {
            Reachable = false,
            Detail = "did not answer. Check the cable, and that this address is right.",
        };
    }

    /// <summary>
    /// Which Wi-Fi network this machine is on, if any, as netsh reports it.
    /// </summary>
    public static string? WifiSsid()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", "wlan show interfaces")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return null;
            string output = p.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so a full output pipe cannot block netsh.
            // The wait caps at 4 s.
            p.WaitForExit(4000);

            foreach (string line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = line.Trim();
                // "BSSID" lines also start with letters; require the exact key before the colon.
                int colon = trimmed.IndexOf(':');
                if (colon > 0 && trimmed[..colon].Trim().Equals("SSID", StringComparison.OrdinalIgnoreCase))
                {
                    string ssid = trimmed[(colon + 1)..].Trim();
                    // A present but blank SSID counts as not connected.
                    return string.IsNullOrWhiteSpace(ssid) ? null : ssid;
                }
            }
        }
        catch (Exception) { /* netsh missing or sandboxed - treat as not wireless */ }
        return null;
    }

    /// <summary>
    /// The hardware's own name for an adapter - "Intel(R) Wi-Fi 6E AX211 160MHz", not the
    /// "Wi-Fi" button the technician clicked. The tray shows this so they are told exactly
    /// which card is meant.
    /// </summary>
    public static string? AdapterDescription(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Names are compared case-insensitively. The first match wins, and an unknown name
            // gives null.
            if (string.Equals(nic.Name, name, StringComparison.OrdinalIgnoreCase))
                return nic.Description;
        }
        return null;
    }

    /// <summary>
    /// Pick this computer's own address when the device's won't do.
    /// Only the last octet changes: .100, or .101 if the device itself is .100.
    /// </summary>
    public static string PickOurAddress(string deviceIp)
    {
        // Only the count of parts is checked. int.Parse throws FormatException on a non-numeric
        // last part.
        var octets = deviceIp.Split('.');
        if (octets.Length != 4) throw new AgentException("That does not look like an address.");
        int last = int.Parse(octets[3]) == 100 ? 101 : 100;
        return $"{octets[0]}.{octets[1]}.{octets[2]}.{last}";
    }

    // ------------------------------------------------------------------ native calls

    [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
    private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint macAddrLen);

    /// <summary>Whether the device answered, and how, in plain words.</summary>
    public sealed class Reachability
    {
        public bool Reachable { get; init; }
        public string Detail { get; init; } = "";
    }
}
