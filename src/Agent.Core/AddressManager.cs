using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Core;

/// <summary>
/// What must be put back on a connection whose address the agent set.
/// </summary>
public sealed class PendingRestore
{
    [JsonPropertyName("interface_name")] public string InterfaceName { get; set; } = "";
}

/// <summary>
/// Gives an equipment connection an address with netsh, and puts it back on DHCP. What must be put
/// back is saved before anything is changed, so a session ended by power loss or a killed service is
/// undone at the next start.
/// </summary>
public sealed class AddressManager
{
    private static string PendingFile => Path.Combine(AgentSettings.Folder, "pending-restore.json");

    public async Task<(string OurIp, string Cidr)> AssignAsync(
        int index, string name, string deviceIp, int prefixLength, string? ourIpWanted, CancellationToken ct)
    {
        var ourIp = ourIpWanted ?? NetworkInspector.PickOurAddress(deviceIp);

        Directory.CreateDirectory(AgentSettings.Folder);
        await File.WriteAllTextAsync(PendingFile, JsonSerializer.Serialize(new PendingRestore { InterfaceName = name }), ct);

        // The mask is the network part of an all-ones address. No gateway is set, so the default
        // route stays on the technician's own network.
        var mask = NetworkInspector.ToCidr("255.255.255.255", prefixLength).Split('/')[0];
        var (ok, output) = TailscaleController.RunTool(
            "netsh", $"interface ipv4 set address name=\"{name}\" static {ourIp} {mask}");
        if (!ok)
        {
            await ClearPendingAsync();
            throw new AgentException($"Could not set the address of {name}. {output.Trim()}");
        }
        return (ourIp, NetworkInspector.ToCidr(ourIp, prefixLength));
    }

    /// <summary>The saved PendingRestore, or null when there is none.</summary>
    public async Task<PendingRestore?> LoadPendingAsync(CancellationToken ct)
    {
        if (!File.Exists(PendingFile)) return null;
        return JsonSerializer.Deserialize<PendingRestore>(await File.ReadAllTextAsync(PendingFile, ct));
    }

    /// <summary>Put the connection back on DHCP; true when netsh did it.</summary>
    public Task<bool> RestoreAsync(PendingRestore restore, CancellationToken ct) =>
        Task.FromResult(TailscaleController.RunTool(
            "netsh", $"interface ipv4 set address name=\"{restore.InterfaceName}\" dhcp").Ok);

    public Task ClearPendingAsync()
    {
        if (File.Exists(PendingFile)) File.Delete(PendingFile);
        return Task.CompletedTask;
    }

    /// <summary>The PendingRestore a previous session left, now restored and cleared; null when none was left,
    /// or when netsh could not put it back and it is kept for the next start.</summary>
    public async Task<PendingRestore?> RestoreLeftoversAsync(CancellationToken ct)
    {
        var left = await LoadPendingAsync(ct);
        if (left is null) return null;
        if (!await RestoreAsync(left, ct)) return null;
        await ClearPendingAsync();
        return left;
    }
}
